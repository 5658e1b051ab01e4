using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Prefetch;

namespace ZalbeTra.Client.Core.Prefetch;

/// <summary>
/// Điều phối tải trước tài nguyên đề thi:
/// WebView ↔ <see cref="LocalAssetServer"/> cục bộ (kho đĩa + proxy ngược) ↔ server thi.
/// Tải trước nền theo từng môn (có jitter để các máy không đồng loạt);
/// tải phần chênh khi manifest đổi phiên bản.
/// </summary>
public sealed class PrefetchCoordinator : IDisposable
{
    private readonly PrefetchStore _store;
    private readonly Action<string>? _log;
    private readonly Dictionary<int, SubjectAssetManifest> _manifests = new();
    /// <summary>Mỗi môn chỉ chạy MỘT vòng tải trước tại một thời điểm (vòng nền khởi động + hub push).</summary>
    private readonly Dictionary<int, SemaphoreSlim> _gates = new();
    private readonly Random _rng = new();
    private LocalAssetServer? _local;
    private string? _serverBaseUrl;
    private string? _ticket;
    private CancellationTokenSource? _cts;
    private HubConnectionManager? _hub;

    /// <summary>Độ trễ ngẫu nhiên khi server báo tài nguyên môn đổi (tránh 100 máy đồng loạt).</summary>
    public TimeSpan PushJitter { get; set; } = TimeSpan.FromSeconds(20);
    /// <summary>Trễ trước vòng tải trước đầu tiên.</summary>
    public TimeSpan InitialJitter { get; set; } = TimeSpan.FromSeconds(5);

    public PrefetchCoordinator(PrefetchStore store, Action<string>? log = null)
    {
        _store = store;
        _log = log;
        // The store is reset at construction and again on every Start, so nothing from a previous
        // session is reused.
        _store.Reset(); // mỗi lần khởi động app là một phiên tải trước mới
    }

    /// <summary>Base URL WebView nên nạp trang thi: kho cục bộ nếu có, không thì gốc server.</summary>
    public string? WebBaseUrl => _local?.BaseUrl ?? _serverBaseUrl;

    /// <summary>(từ kho đĩa, từ server).</summary>
    public (int FromCache, int FromServer) Served =>
        _local is null ? (0, 0) : (_local.ServedFromCache, _local.ServedFromServer);

    /// <summary>(đường dẫn, số lần) request qua kho cục bộ.</summary>
    public IReadOnlyDictionary<string, int> RequestCounts => _local?.RequestCounts ?? new Dictionary<string, int>();
    public int ServedFromProxyCache => _local?.ServedFromProxyCache ?? 0;

    /// <summary>Bật kho cục bộ + trỏ nó về server thi. Không bật được thì WebView nạp thẳng
    /// <paramref name="serverBaseUrl"/>.</summary>
    public void Start(string serverBaseUrl)
    {
        // Start is idempotent for the same URL; a different URL tears everything down, including
        // the ticket and manifests.
        if (_local is not null && _serverBaseUrl == serverBaseUrl) return;
        Stop();
        _serverBaseUrl = serverBaseUrl;
        _store.Reset();
        try
        {
            var srv = new LocalAssetServer(_store, serverBaseUrl, _log);
            // If no port can be bound, _local stays null and WebBaseUrl falls back to the server
            // URL.
            if (srv.TryStart()) _local = srv; else srv.Dispose();
        }
        catch (Exception ex)
        {
            _log?.Invoke("Tải trước: không bật được server cục bộ — " + ex.Message);
            _local = null;
        }
    }

    /// <summary>
    /// Lấy ticket tải trước qua hub rồi chạy nền vòng tải trước cho các môn; lỗi chỉ ghi log.
    /// </summary>
    public async Task BeginAsync(HubConnectionManager hub, IReadOnlyList<int> subjectIds)
    {
        if (_local is null || _serverBaseUrl is null || subjectIds.Count == 0) return;
        try
        {
            _hub = hub;
            var newTicket = await hub.GetPrefetchTicketAsync();
            // An empty new ticket keeps the previous one, so a transient hub failure does not stop
            // prefetching.
            if (!string.IsNullOrEmpty(newTicket)) _ticket = newTicket;
            if (string.IsNullOrEmpty(_ticket)) return;

            // A new BeginAsync cancels the earlier background round before starting another.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            var ticket = _ticket;
            _ = Task.Run(() => RunAllAsync(ticket, subjectIds, InitialJitter, ct), ct);
        }
        catch (Exception ex)
        {
            _log?.Invoke("Tải trước: không khởi động được — " + ex.Message);
        }
    }

    /// <summary>Server phát PrefetchUpdated: chỉ kéo phần thay đổi (đổi phiên bản tài nguyên).</summary>
    public void OnManifestChanged(int subjectId, string version)
    {
        if (_local is null || string.IsNullOrEmpty(_ticket)) return;
        // A push whose version matches the known manifest is ignored. The check is repeated under
        // the gate in RunAllAsync because a concurrent round may finish first.
        lock (_manifests)
        {
            if (_manifests.TryGetValue(subjectId, out var known) && known.Version == version) return;
        }

        var ticket = _ticket!;
        // Without _cts, the pushed round cannot be cancelled by Stop.
        var ct = _cts?.Token ?? CancellationToken.None;
        _log?.Invoke($"Tải trước: tài nguyên môn {subjectId} đã đổi (phiên bản {version}) — tải phần chênh.");
        _ = Task.Run(() => RunAllAsync(ticket, new[] { subjectId }, PushJitter, ct, version), ct);
    }

    /// <summary>
    /// Tải trước tài nguyên cho từng môn với cùng một bộ tải.
    /// <paramref name="expectedVersion"/>: bỏ qua môn đã có đúng phiên bản đó.
    /// </summary>
    private async Task RunAllAsync(string ticket, IReadOnlyList<int> subjectIds,
        TimeSpan jitter, CancellationToken ct, string? expectedVersion = null)
    {
        try
        {
            // _serverBaseUrl is read when the task runs; Stop does not clear it, and Start
            // reassigns it.
            using var dl = new PrefetchDownloader(_serverBaseUrl!, ticket, _store, _log, _rng);
            foreach (var subjectId in subjectIds)
            {
                if (ct.IsCancellationRequested) break;
                var gate = GateFor(subjectId);
                // The gate serialises the startup round and push rounds for the same subject, so
                // two downloads never write one subject at once.
                await gate.WaitAsync(ct);
                try
                {
                    lock (_manifests)
                    {
                        if (expectedVersion is not null && _manifests.TryGetValue(subjectId, out var known) &&
                            known.Version == expectedVersion)
                            continue;
                    }
                    var result = await dl.RunAsync(subjectId, jitter, ct);
                    // Only the first subject waits the jitter delay; later subjects in the same
                    // round start immediately.
                    jitter = TimeSpan.Zero; // chỉ trễ vòng đầu; các môn sau không cần lại jitter
                    var manifest = await dl.FetchManifestAsync(subjectId, ct);
                    if (manifest is null) continue;
                    lock (_manifests) _manifests[subjectId] = manifest;
                    _local?.SetManifest(manifest);
                    // Progress is reported only when the manifest lists files. Percent is rounded,
                    // e.g. 99.5 becomes 100 under banker's rounding.
                    if (_hub is not null && manifest.Files.Count > 0)
                        await _hub.ReportPrefetchAsync(subjectId, (int)Math.Round(result.Percent), ct);
                }
                finally { gate.Release(); }
            }
        }
        catch (OperationCanceledException) { /* máy tắt app giữa chừng: dở phiên này, lần sau lại tải */ }
        catch (Exception ex) { _log?.Invoke("Tải trước: dừng giữa chừng — " + ex.Message); }
    }

    private SemaphoreSlim GateFor(int subjectId)
    {
        lock (_gates)
        {
            if (!_gates.TryGetValue(subjectId, out var gate))
                _gates[subjectId] = gate = new SemaphoreSlim(1, 1);
            return gate;
        }
    }

    /// <summary>Khi vào thi: nạp khoá của gói tải trước để nội dung trong kho giải mã được.</summary>
    public void UseKeys(ExamPaperDto? paper)
    {
        // Keys are dropped if the local server is not running; they are not stored for a later
        // Start.
        if (paper?.AssetKeys is null || _local is null) return;
        _local.SetKeys(paper.AssetKeys);
        _log?.Invoke($"Tải trước: nhận {paper.AssetKeys.Count} khoá tài nguyên khi vào thi.");
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        _local?.Dispose();
        _local = null;
        lock (_manifests) _manifests.Clear();
        _ticket = null;
        // Clearing the ticket makes OnManifestChanged a no-op until BeginAsync succeeds again.
        _store.Reset();
    }

    public void Dispose() => Stop();
}
