using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalbeTra.Client.Core.Lockdown;

/// <summary>Các cách nhận biết máy, tách rời để test được mà không phải đổi hệ máy.</summary>
public sealed record LockdownProbes(
    System.Func<int> CountDisplays,
    System.Func<bool> IsRemoteSession,
    System.Func<string?> VirtualMachineName,
    System.Func<BannedAppScan> ScanApps);

/// <summary>
/// Giám sát trong lúc thi: hai màn hình trở lên, đăng nhập từ xa, máy ảo, và phần mềm bị cấm không đóng được.
/// Báo các phần mềm vừa bị đóng, và báo lý do chặn thi mỗi khi lý do đổi.
/// </summary>
public sealed class LockdownMonitor : System.IDisposable
{
    /// <summary>3 giây mỗi lần kiểm.</summary>
    private const int IntervalMs = 3000;
    /// <summary>
    /// Probes are injected so tests can fake displays, remote sessions, VMs and app scans.
    /// </summary>
    private readonly LockdownProbes _probes;
    private readonly System.Action<string> _onBlockChanged;
    private readonly System.Action<System.Collections.Generic.IReadOnlyList<string>> _onAppsClosed;
    private System.Threading.Timer? _timer;
    private readonly object _gate = new();
    /// <summary>
    /// Starting at an empty string means a first check with no reasons sends nothing; the callback
    /// only fires once a reason appears.
    /// </summary>
    private string _lastBlock = "";
    // Máy ảo không đổi giữa chừng nên kiểm một lần.
    private string? _virtualMachine;
    /// <summary>
    /// The flag keeps null (a real machine) apart from "not asked yet", so a clean result is not
    /// asked for again.
    /// </summary>
    private bool _virtualMachineChecked;
    private bool _disposed;

    public LockdownMonitor(
        LockdownProbes probes,
        System.Action<string> onBlockChanged,
        System.Action<System.Collections.Generic.IReadOnlyList<string>> onAppsClosed)
    {
        _probes = probes;
        _onBlockChanged = onBlockChanged;
        _onAppsClosed = onAppsClosed;
    }

    /// <summary>
    /// Due time 0 runs the first check right away; ??= makes a second Start a no-op.
    /// </summary>
    public void Start() => _timer ??= new System.Threading.Timer(_ => CheckNow(), null, 0, IntervalMs);

    /// <summary>
    /// Một lần kiểm. Bỏ qua nếu một lần kiểm khác đang chạy: việc đóng tiến trình có thể
    /// kéo dài hơn 3 giây, hai lần kiểm song song sẽ báo phần mềm "không đóng được" do chính mình chưa kịp đóng.
    /// </summary>
    public void CheckNow()
    {
        // TryEnter instead of lock: a tick that lands while another check runs is dropped, not
        // queued.
        if (!System.Threading.Monitor.TryEnter(_gate))
            return;
        try
        {
            // Checked inside the gate so a check that was waiting for Dispose reports nothing.
            if (_disposed)
                return;
            // The scan runs on every tick, even when the block text does not change, so closed
            // apps are still reported.
            var scan = _probes.ScanApps();
            if (scan.Closed.Count > 0)
                _onAppsClosed(scan.Closed);
            // Reasons are joined with newlines; an empty string means no block, and that change is
            // reported too.
            var block = string.Join("\n", Reasons(scan));
            // Only changes reach the callback, so the exam screen does not get the same reason
            // every 3 seconds.
            if (block == _lastBlock)
                return;
            _lastBlock = block;
            _onBlockChanged(block);
        }
        finally
        {
            System.Threading.Monitor.Exit(_gate);
        }
    }

    /// <summary>Các lý do đang chặn thi (rỗng là không chặn). Mỗi dòng chỉ cách xử lý.</summary>
    private IEnumerable<string> Reasons(BannedAppScan scan)
    {
        // Hai màn hình trở lên. Nhân bản hình (count = 1) không bị chặn.
        var displays = _probes.CountDisplays();
        // A count of -1 (not Windows) or 1 does not block.
        if (displays > 1)
            yield return $"Máy đang nối {displays} màn hình. Rút cáp màn hình phụ (màn hình ngoài, TV, máy chiếu), kể cả khi đang nhân bản hình.";
        if (_probes.IsRemoteSession())
            yield return "Máy đang được dùng qua Remote Desktop. Hãy thi trực tiếp trên máy.";
        // Máy ảo: báo giám thị chứ không gỡ được tại chỗ, và không kiểm lại.
        if (!_virtualMachineChecked)
        {
            _virtualMachine = _probes.VirtualMachineName();
            _virtualMachineChecked = true;
        }
        if (_virtualMachine != null)
            yield return $"Máy này là máy ảo ({_virtualMachine}). Báo giám thị hoặc kỹ thuật viên.";
        // Phần mềm bị cấm không đóng được.
        foreach (var app in scan.Stuck)
            yield return $"Không đóng được {app}. Báo giám thị hoặc kỹ thuật viên để tắt phần mềm này.";
    }

    /// <summary>
    /// Calling Dispose twice is harmless: the timer is null after the first call and the flag stays
    /// set.
    /// </summary>
    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        // Bỏ timer không chặn lần kiểm đang chạy dở; khóa này chờ lần đó về và đặt cờ để không còn lần kiểm nào
        // báo ra sau khi dispose xong.
        lock (_gate) _disposed = true;
    }
}
