/*
 * Builds the dashboard's state once, in the constructor. The server address and QR code come from
 * the local IPv4 address and the default port, the licence text comes from the shared licence
 * service, and the firewall state comes from a netsh probe. The counts load afterwards without
 * being awaited. Navigation and exam creation are passed to callbacks from the owner. The firewall
 * command probes again when it finishes, so the warning reflects the result.
 */
using System.Diagnostics;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalbeTra.Server.Core;
using AppContext = ZalbeTra.Server.App.Hosting.AppContext;

namespace ZalbeTra.Server.App.ViewModels;

/// <summary>Trang chủ của app: bản quyền, số liệu, địa chỉ máy chủ + QR, tình trạng hệ thống.</summary>
public sealed partial class AppDashboardViewModel : ViewModelBase
{
    /// <summary>
    /// The probe and the add command use the same rule name, so a rule added here is the one the
    /// probe finds.
    /// </summary>
    private const string FirewallRuleName = "ZalbeTra Server";
    private readonly AppContext _app;
    private readonly Action<string> _navigate;
    private readonly Func<Task> _createExam;

    [ObservableProperty] private string _licenseTitle = "";
    [ObservableProperty] private string _licenseDetail = "";
    [ObservableProperty] private string _licenseExpiry = "";
    [ObservableProperty] private string _licenseWarning = "";
    [ObservableProperty] private bool _hasLicenseWarning;
    [ObservableProperty] private string _upgradeButtonText = "";
    [ObservableProperty] private bool _canUpgrade;
    [ObservableProperty] private bool _showContactAdmin;
    [ObservableProperty] private bool _isActivated;

    [ObservableProperty] private int _examCount;
    [ObservableProperty] private int _roomCount;
    [ObservableProperty] private int _studentCount;
    [ObservableProperty] private bool _hasNoExams;
    /// <summary>
    /// This is always true, so the configure tile is never disabled by this view model.
    /// </summary>
    public bool CanConfigure => true;

    public string ServerAddress { get; }
    public Bitmap? QrImage { get; }
    public string ServerStatusText { get; }
    public string NetworkStatusText { get; }
    [ObservableProperty] private string _storageStatusText = "";
    /// <summary>
    /// ToString(3) gives major.minor.build. The fixed text is used only when the assembly has no
    /// version.
    /// </summary>
    public string VersionText { get; } = "Phiên bản " + (typeof(AppDashboardViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    [ObservableProperty] private string? _firewallWarning;
    [ObservableProperty] private bool _firewallBlocked;
    [ObservableProperty] private bool _isFixingFirewall;

    public AppDashboardViewModel(AppContext app, Action<string> navigate, Func<Task> createExam)
    {
        _app = app; _navigate = navigate; _createExam = createExam;
        var ips = LanAddress.GetCandidates();
        ServerAddress = $"http://{LanAddress.GetLocalIPv4()}:{AppState.DefaultPort}";
        QrImage = QrImages.Create(ServerAddress);
        ServerStatusText = "🟢 Máy chủ sẵn sàng — mở một kỳ thi để nhận thí sinh";
        // An empty candidate list gives a warning instead of an empty address list.
        NetworkStatusText = ips.Count == 0 ? "⚠ Không thấy card mạng LAN nào đang bật" : $"🌐 Mạng LAN: {string.Join(", ", ips.Select(i => i.Ip))}";
        RefreshLicense();
        ApplyFirewall(ProbeFirewall());
        // This is not awaited, so the constructor returns at once. The counts and storage text
        // appear later through property-change notifications.
        _ = LoadCountsAsync();
    }

    /// <summary>Đọc lại trạng thái bản quyền từ LicenseService (sau khi kích hoạt/gia hạn).</summary>
    public void RefreshLicense()
    {
        var l = LicenseService.Shared;
        l.Refresh();
        LicenseTitle = l.IsLicensed ? $"Gói {l.PlanName}" : $"Gói {l.PlanName} (chưa kích hoạt)";
        LicenseDetail = $"Tối đa {l.MaxConcurrent} thí sinh thi cùng lúc · Mã máy: {l.MachineId}";
        // The expiry line is empty when there is no expiry date. The remaining-days part is added
        // only when DaysLeft has a value.
        LicenseExpiry = l.ExpiresAt is { } exp ? $"Hạn dùng: {exp:dd/MM/yyyy}" + (l.DaysLeft is { } d ? $" (còn {d} ngày)" : "") : "";
        // Warnings are chosen in priority order: an expiry date comes first, then a reject reason,
        // then a licence with 30 or fewer days left. A null DaysLeft does not match the pattern.
        // For example, 30 days left gives a warning and 31 days gives none.
        LicenseWarning = l.ExpiredOn is { } ex ? $"Bản quyền đã hết hạn ngày {ex:dd/MM/yyyy}; máy chủ chạy ở gói miễn phí."
            : !string.IsNullOrEmpty(l.RejectReason) ? l.RejectReason!
            : l.IsLicensed && l.DaysLeft is <= 30 ? $"Bản quyền sắp hết hạn (còn {l.DaysLeft} ngày)."
            : "";
        HasLicenseWarning = LicenseWarning.Length > 0;
        // Any warning allows upgrading, even for a licensed install. For example, a licence with
        // 10 days left gives CanUpgrade true and IsActivated false.
        CanUpgrade = !l.IsLicensed || HasLicenseWarning;
        UpgradeButtonText = l.IsLicensed ? "Gia hạn / đổi gói" : "Kích hoạt bản quyền";
        IsActivated = l.IsLicensed && !CanUpgrade;
        ShowContactAdmin = false;
    }

    private async Task LoadCountsAsync()
    {
        ExamCount = _app.ListExams().Count;
        HasNoExams = ExamCount == 0;
        try
        {
            // Free space is read for the drive that holds the full data directory path. Any
            // failure in that lookup falls back to the "cannot read" text.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_app.DataDir))!);
            // Bytes are divided by 1024 three times, so 53,687,091,200 bytes shows as 50 GB, with
            // at most one decimal place.
            StorageStatusText = $"💾 Ổ dữ liệu còn trống {drive.AvailableFreeSpace / 1024.0 / 1024 / 1024:0.#} GB";
        }
        catch { StorageStatusText = "💾 Không đọc được dung lượng ổ dữ liệu"; }
        try
        {
            // If the library calls fail, the error is logged and the room and student counts stay
            // at their defaults.
            RoomCount = (await _app.Library.RoomsAsync()).Count;
            StudentCount = (await _app.Library.StudentsAsync("")).Count;
        }
        catch (Exception ex) { Program.LogCrash("dashboard", ex); }
    }

    [RelayCommand] private Task CreateExam() => _createExam();
    [RelayCommand] private void Navigate(string key) => _navigate(key);

    // ----- Tường lửa (chỉ Windows; nơi khác không dò được → không báo gì) -----
    private static FirewallState ProbeFirewall()
    {
        if (!OperatingSystem.IsWindows()) return FirewallState.Unknown;
        try
        {
            // netsh runs with no window and with its output redirected, so the rule listing can be
            // read.
            using var p = Process.Start(new ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{FirewallRuleName}\"")
                { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true });
            if (p is null) return FirewallState.Unknown;
            var text = p.StandardOutput.ReadToEnd();
            // Output is read to the end before the wait. If netsh is still running after 5
            // seconds, reading ExitCode throws, and the catch returns Unknown.
            p.WaitForExit(5000);
            // A nonzero exit code means NotAllowed. Output containing "Block", in any case, means
            // Blocked. Anything else means Open.
            return p.ExitCode != 0 ? FirewallState.NotAllowed
                : text.Contains("Block", StringComparison.OrdinalIgnoreCase) ? FirewallState.Blocked : FirewallState.Open;
        }
        catch { return FirewallState.Unknown; }
    }

    private void ApplyFirewall(FirewallState s)
    {
        // Only NotAllowed and Blocked raise the flag and a warning. Open and Unknown clear both.
        FirewallBlocked = s is FirewallState.NotAllowed or FirewallState.Blocked;
        FirewallWarning = s switch
        {
            FirewallState.NotAllowed => $"⚠ Tường lửa Windows chưa cho phép cổng {AppState.DefaultPort}: máy thí sinh có thể không kết nối được.",
            FirewallState.Blocked => $"⛔ Tường lửa Windows đang chặn cổng {AppState.DefaultPort}.",
            _ => null,
        };
    }

    [RelayCommand]
    private async Task AllowFirewall()
    {
        // The busy flag stops a second elevated netsh from starting while one is still pending.
        if (!OperatingSystem.IsWindows() || IsFixingFirewall) return;
        IsFixingFirewall = true;
        try
        {
            var args = $"advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow protocol=TCP localport={AppState.DefaultPort}";
            // The runas verb with shell execute asks for elevation. A refused or failed start
            // throws, and the exception is logged.
            using var p = Process.Start(new ProcessStartInfo("netsh", args) { UseShellExecute = true, Verb = "runas" });
            if (p is not null) await p.WaitForExitAsync();
        }
        catch (Exception ex) { Program.LogCrash("firewall", ex); }
        finally { IsFixingFirewall = false; ApplyFirewall(ProbeFirewall()); }
    }
}
