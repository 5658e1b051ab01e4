using System.IO;
using System.Net;
using System.Net.Http.Headers;
using ZalbeTra.Shared.Prefetch;

namespace ZalbeTra.Client.Core.Prefetch;

/// <summary>
/// Kho tải trước cục bộ: <b>lắng nghe cổng 5899 của chính máy học sinh</b> và phục vụ tài nguyên từ
/// kho đã giải mã đĩa; chỉ file nào chưa trong kho mới proxy ngược về server thi (phần còn lại vẫn tải bình thường).
///
/// Nhờ đó phần lớn tải WebView nằm trên máy học sinh — giảm nút thắt băng thông server khi cao điểm.
/// Cổng cố định khác 5000 (trang thi) nên origin cache localStorage/IndexedDB tách biệt.
/// </summary>
public sealed class LocalAssetServer : IDisposable
{
    public const int DefaultPort = 5899;

    private readonly PrefetchStore _store;
    private readonly HttpClient _upstream;
    private readonly Action<string>? _log;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;

    /// <summary>File phục vụ từ kho đĩa (đã giải mã) — để báo cáo biết tải trước có hiệu quả không.</summary>
    private int _servedFromCache;
    private int _servedFromServer;
    private int _servedFromProxyCache;
    /// <summary>Trần bộ nhớ cho proxy-cache: file media/manifest lớn không giữ (giữ tối đa 8MB × tổng 64MB RAM).</summary>
    private const long MaxCacheEntryBytes = 8L << 20;
    private const long MaxCacheTotalBytes = 64L << 20;
    /// <summary>
    /// The running total only ever grows; entries are never evicted, so once 64 MiB is reached no
    /// new paths are cached.
    /// </summary>
    private long _proxyCacheBytes;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _shaByName
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> _keyBySha
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _requestCounts
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Proxy-cache RAM: các request trùng URL chỉ lên server một lần; lần sau trả từ RAM.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (byte[] Body, string? ContentType)> _proxyCache
        = new(StringComparer.OrdinalIgnoreCase);

    public LocalAssetServer(PrefetchStore store, string upstreamBaseUrl, Action<string>? log = null)
    {
        _store = store;
        _log = log;
        _upstream = new HttpClient
        {
            BaseAddress = new Uri(upstreamBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(2),
        };
    }

    /// <summary>URL gốc máy học sinh trỏ WebView tới (vd "http://127.0.0.1:5899/").</summary>
    public string? BaseUrl { get; private set; }

    public int ServedFromCache => Volatile.Read(ref _servedFromCache);
    public int ServedFromServer => Volatile.Read(ref _servedFromServer);

    /// <summary>Số lần mỗi đường dẫn được request (theo AbsolutePath).</summary>
    public IReadOnlyDictionary<string, int> RequestCounts => _requestCounts;
    public int ServedFromProxyCache => Volatile.Read(ref _servedFromProxyCache);

    /// <summary>Nạp manifest của môn để biết tên file thuộc tài nguyên nào (SHA).</summary>
    public void SetManifest(SubjectAssetManifest manifest)
    {
        if (manifest is null) return;
        foreach (var f in manifest.Files) _shaByName[f.Name] = f.Sha256;
    }

    /// <summary>Nạp khoá giải mã tài nguyên nhận khi vào thi (SHA → key).</summary>
    public void SetKeys(IReadOnlyDictionary<string, string> keysBase64)
    {
        if (keysBase64 is null) return;
        foreach (var (sha, b64) in keysBase64)
            try { _keyBySha[sha] = Convert.FromBase64String(b64); } catch { /* khoá hỏng: bỏ qua */ }
    }

    /// <summary>
    /// Bật server trên cổng ưu tiên 5899; nếu bị chiếm thì thử cổng kế (tối đa 5 cổng).
    /// </summary>
    public bool TryStart(int port = DefaultPort)
    {
        // Five consecutive ports are tried, e.g. 5899 through 5903. Each failed listener is closed
        // before the next attempt.
        for (var p = port; p < port + 5; p++)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            try
            {
                listener.Start();
            }
            catch
            {
                listener.Close();
                continue;
            }
            _listener = listener;
            _cts = new CancellationTokenSource();
            BaseUrl = $"http://127.0.0.1:{p}/";
            // BaseUrl and _cts are set before the loop starts, so LoopAsync never sees them null.
            _ = Task.Run(() => LoopAsync(_cts.Token));
            _log?.Invoke("Kho tải trước phục vụ tại " + BaseUrl);
            return true;
        }
        _log?.Invoke("Không mở được server tải trước cục bộ — dùng thẳng địa chỉ server thi.");
        return false;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is { IsListening: true })
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // Each request runs on its own task, so a slow upstream fetch does not block accepting
            // new connections.
            _ = Task.Run(() => HandleAsync(ctx, ct), ct);
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var path = ctx.Request.Url?.AbsolutePath ?? "/";
        // Every request is counted, including failed ones and those later served by the proxy,
        // keyed by path only.
        _requestCounts.AddOrUpdate(path, 1, (_, n) => n + 1);
        try
        {
            // Trên kho đĩa chỉ có tài nguyên đề thi (/assets/); các đường dẫn khác proxy ngược.
            if (path.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase))
            {
                // The name is unescaped to match manifest names; lookups against _shaByName ignore
                // case.
                var name = Uri.UnescapeDataString(path["/assets/".Length..]);
                if (ResolveFromStore(name) is { } filePath)
                {
                    Interlocked.Increment(ref _servedFromCache);
                    ServeFile(ctx, name, filePath);
                    return;
                }
            }
            await ProxyAsync(ctx, ct);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"Kho tải trước: lỗi phục vụ {path} — {ex.Message}");
            // Setting the status can throw if headers were already sent mid-stream; then the
            // connection is simply left closed.
            try { ctx.Response.StatusCode = 502; ctx.Response.Close(); } catch { /* đã đóng */ }
        }
    }

    /// <summary>Trả đường dẫn file ĐÃ GIẢI MÃ cho tên file trong gói; null = chưa có trong kho.</summary>
    private string? ResolveFromStore(string name)
    {
        if (!_shaByName.TryGetValue(name, out var sha)) return null;
        // A file decrypted earlier is reused without needing its key again.
        if (_store.PlainPath(sha) is { } p) return p;
        // Chưa từng giải: cần đủ ciphertext + khoá (key chỉ có khi đã vào thi — xem PrefetchCoordinator.UseKeys).
        if (!_keyBySha.TryGetValue(sha, out var key)) return null;
        // Decryption happens lazily on the first request and leaves a plaintext copy in the store
        // for later requests.
        return _store.Decrypt(sha, key) ? _store.PlainPath(sha) : null;
    }

    private static void ServeFile(HttpListenerContext ctx, string name, string path)
    {
        // The whole file is read into memory; there is no Range support here, unlike the proxy
        // path.
        var body = File.ReadAllBytes(path);
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = ContentTypeOf(name);
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    /// <summary>
    /// Tài nguyên "dùng chung" của trang thi (editor/thư viện): chưa có trong kho → <b>tải từ server MỘT lần rồi cache RAM</b>,
    /// các lần sau dùng ngay.
    /// </summary>
    private static readonly string[] CacheablePrefixes = { "/editor/", "/lib/" };

    private static bool IsCacheable(string path) =>
        CacheablePrefixes.Any(p => path.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    private async Task ProxyAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var pathAndQuery = ctx.Request.Url?.PathAndQuery ?? "/";
        var pathOnly = ctx.Request.Url?.AbsolutePath ?? "/";
        // The CORS header is set before either branch so that both cache hits and upstream
        // responses carry it.
        if (IsCacheable(pathOnly))
        {
            // WebView tải module/worker của editor ở chế độ CORS; nội dung 2 prefix này là của chính app → mở CORS.
            ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        }
        // Proxy-cache (chỉ HTML/JS/worker trang thi): lần sau nhận thẳng từ RAM
        if (IsCacheable(pathOnly) && _proxyCache.TryGetValue(pathAndQuery, out var hit))
        {
            Interlocked.Increment(ref _servedFromProxyCache);
            ctx.Response.StatusCode = 200;
            if (hit.ContentType is not null) ctx.Response.ContentType = hit.ContentType;
            ctx.Response.ContentLength64 = hit.Body.Length;
            ctx.Response.OutputStream.Write(hit.Body, 0, hit.Body.Length);
            ctx.Response.Close();
            return;
        }
        Interlocked.Increment(ref _servedFromServer);

        // The leading slash is trimmed so the path resolves relative to BaseAddress. An absolute
        // path would drop any base path segment.
        using var req = new HttpRequestMessage(new HttpMethod(ctx.Request.HttpMethod), pathAndQuery.TrimStart('/'));
        // Range qua proxy: WebView stream media — bỏ Range là tải nguyên
        // cả file mỗi seek. Chuyển Range lên upstream và trả Content-Range/Accept-Ranges về.
        var rangeHeader = ctx.Request.Headers["Range"];
        var ranged = !string.IsNullOrEmpty(rangeHeader);
        if (ranged) req.Headers.TryAddWithoutValidation("Range", rangeHeader);
        if (ctx.Request.HasEntityBody && req.Method != HttpMethod.Get && req.Method != HttpMethod.Head)
        {
            // Đệm body vào RAM: HttpClient gửi kèm Content-Length từ đầu nên luôn POST fixed-length.
            var buffer = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(buffer, ct);
            buffer.Position = 0;
            req.Content = new StreamContent(buffer);
            if (!string.IsNullOrEmpty(ctx.Request.ContentType))
                req.Content.Headers.TryAddWithoutValidation("Content-Type", ctx.Request.ContentType);
        }

        // ResponseHeadersRead lets large bodies stream through without buffering the whole
        // response.
        using var resp = await _upstream.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        ctx.Response.StatusCode = (int)resp.StatusCode;
        var contentType = resp.Content.Headers.ContentType?.ToString();
        if (contentType is not null) ctx.Response.ContentType = contentType;
        if (resp.Content.Headers.ContentRange is { } cr)
            ctx.Response.Headers["Content-Range"] = cr.ToString();
        if (resp.Headers.AcceptRanges.Count > 0)
            ctx.Response.Headers["Accept-Ranges"] = string.Join(", ", resp.Headers.AcceptRanges);

        // The cap is checked before the add, so the total can overshoot 64 MiB by up to one 8 MiB
        // entry. A missing Content-Length counts as too large.
        var cacheEligible = IsCacheable(pathOnly) && !ranged && req.Method == HttpMethod.Get &&
            resp.StatusCode == HttpStatusCode.OK &&
            (resp.Content.Headers.ContentLength ?? long.MaxValue) <= MaxCacheEntryBytes &&
            Interlocked.Read(ref _proxyCacheBytes) < MaxCacheTotalBytes;
        if (cacheEligible)
        {
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            // When two concurrent misses race, only the first add is kept and counted. Both
            // clients still receive the body.
            if (_proxyCache.TryAdd(pathAndQuery, (bytes, contentType)))
                Interlocked.Add(ref _proxyCacheBytes, bytes.Length);
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes, ct);
        }
        else
        {
            // Without a Content-Length, HttpListener sends the body chunked.
            if (resp.Content.Headers.ContentLength is { } len) ctx.Response.ContentLength64 = len;
            await using var body = await resp.Content.ReadAsStreamAsync(ct);
            await body.CopyToAsync(ctx.Response.OutputStream, ct);
        }
        ctx.Response.Close();
    }

    private static string ContentTypeOf(string name) =>
        Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".svg" => "image/svg+xml",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".m4a" or ".aac" => "audio/mp4",
            ".ogg" or ".opus" => "audio/ogg",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            _ => "application/octet-stream",
        };

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); _listener?.Close(); } catch { }
        // HandleAsync tasks still running after this may fail on _upstream; their errors are
        // logged and answered with 502.
        _upstream.Dispose();
        BaseUrl = null;
    }
}
