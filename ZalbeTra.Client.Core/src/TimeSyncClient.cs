using System.Diagnostics;

namespace ZalbeTra.Client.Core;

/// <summary>
/// Đồng bộ đồng hồ: ước tính offset so với server (ping-pong + bỏ mẫu RTT xấu),
/// rồi trả về "giờ server hiện tại" để tải trước/tăng tốc theo đúng mốc chung.
/// </summary>
public sealed class TimeSyncClient
{
    private readonly HubConnectionManager _hub;
    private bool _hasAnchor;
    private long _anchorStopwatchTicks;
    private DateTime _anchorServerUtc;

    public double LastRttMs { get; private set; }
    public double LastOffsetSeconds { get; private set; }
    public bool IsSynced { get { lock (_lock) return _hasAnchor; } }

    private readonly object _lock = new();

    public TimeSyncClient(HubConnectionManager hub) => _hub = hub;

    /// <summary>Giờ server ước tính (UTC) — dùng đồng hồ đơn điệu để không nhảy lùi khi NTP đổi giờ máy.</summary>
    public DateTime EstimateServerUtcNow()
    {
        lock (_lock)
        {
            // Until the first successful sync, this falls back to the local clock, so callers get
            // a value but not a server-aligned one.
            if (!_hasAnchor) return DateTime.UtcNow;
            // Elapsed time is measured with Stopwatch rather than the wall clock, so a change to
            // the system time does not shift the estimate.
            var elapsed = (Stopwatch.GetTimestamp() - _anchorStopwatchTicks) / (double)Stopwatch.Frequency;
            return _anchorServerUtc.AddSeconds(elapsed);
        }
    }

    /// <summary>Lấy <paramref name="samples"/> mẫu, giữ mẫu RTT nhỏ nhất (ít bị nghẽn mạng nhất).</summary>
    public async Task SyncAsync(int samples = 5, CancellationToken ct = default)
    {
        var bestRttSec = double.MaxValue;
        var bestAnchorServerUtc = default(DateTime);
        long bestAnchorTicks = 0;
        for (var i = 0; i < samples; i++)
        {
            var t0 = Stopwatch.GetTimestamp();
            var result = await _hub.SyncTimeAsync(t0, ct);
            var t1 = Stopwatch.GetTimestamp();
            // A null reply aborts the whole sync, even when earlier samples were good, and the
            // previous anchor is kept.
            if (result is null) return; // không nói chuyện được với server

            var rttSec = (t1 - t0) / (double)Stopwatch.Frequency;
            // Only a strictly smaller RTT replaces the best sample, so with equal RTTs the
            // earliest sample wins.
            if (rttSec >= bestRttSec) continue;

            var serverUtc = new DateTime(result.ServerUtcTicks, DateTimeKind.Utc);
            bestRttSec = rttSec;
            // The server stamp is assumed taken halfway through the round trip. Example: a 40 ms
            // RTT places the server time at t1 as stamp + 20 ms.
            bestAnchorServerUtc = serverUtc.AddSeconds(rttSec / 2); // giả định đi/về đối xứng
            bestAnchorTicks = t1;
        }

        // With samples <= 0 no sample is taken, and nothing changes.
        if (bestRttSec == double.MaxValue) return;
        lock (_lock)
        {
            _anchorServerUtc = bestAnchorServerUtc;
            _anchorStopwatchTicks = bestAnchorTicks;
            _hasAnchor = true;
            LastRttMs = bestRttSec * 1000;
            // The Locked variant is called here because _lock is already held.
            LastOffsetSeconds = (EstimateServerUtcNowLocked() - DateTime.UtcNow).TotalSeconds;
        }
    }

    /// <summary>
    /// This must be called with _lock held, since it reads the anchor fields without locking.
    /// </summary>
    private DateTime EstimateServerUtcNowLocked()
    {
        var elapsed = (Stopwatch.GetTimestamp() - _anchorStopwatchTicks) / (double)Stopwatch.Frequency;
        return _anchorServerUtc.AddSeconds(elapsed);
    }
}
