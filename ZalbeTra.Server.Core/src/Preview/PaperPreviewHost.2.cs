using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ZalbeTra.Server.Core.Preview;

/// <summary>A tiny HttpListener that serves an assignment's rendered paper (the JS <c>renderWebPage</c> bundle) from a local dir
/// plus the imported exam's assets, bound to a free loopback port — so the browser can preview / print via its own renderer.</summary>
public sealed class PaperPreviewHost : IDisposable {
    private readonly string _webRoot;                            // web/dist-web — js/, lib/preview, and the source index.html
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>The imported course's assets/ directory, served at <c>/assets/&lt;name&gt;</c> ahead of <see cref="_webRoot"/>.</summary>
    public string? AssetRootDir { get; set; }
    public string? BaseUrl { get; private set; }                 // e.g. http://127.0.0.1:54321/

    public PaperPreviewHost(string webRoot) { _webRoot = webRoot; }

    public void Start() {
        // A second Start is a no-op while a listener exists, so BaseUrl stays stable.
        if (_listener != null) return;
        int port = FreeLoopbackPort();
        string baseUrl = $"http://127.0.0.1:{port}/";
        var http = new HttpListener();
        http.Prefixes.Add(baseUrl); http.Start();
        _listener = http; _cts = new CancellationTokenSource(); BaseUrl = baseUrl;
        _ = Task.Run(() => LoopAsync(http, _cts.Token));
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port; the socket is closed before HttpListener
    /// claims it, so another process could grab it in between.
    /// </summary>
    private static int FreeLoopbackPort() {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    private async Task LoopAsync(HttpListener listener, CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped by Dispose, and that ends the
            // loop.
            try { ctx = await listener.GetContextAsync(); } catch { break; }
            // The response is always closed, even after an error, so the browser never hangs on an
            // unfinished request.
            try { Serve(ctx); } catch { /* per-request failures are client errors; keep serving */ } finally { try { ctx.Response.Close(); } catch { } }
        }
    }

    /// <summary>Route by path: <c>/assets/&lt;name&gt;</c> → the imported exam's assets dir; else the web root. Both are
    /// path-confined.</summary>
    private void Serve(HttpListenerContext ctx) {
        // The path is unescaped before confinement, so encoded "../" sequences are resolved by
        // GetFullPath and caught by the prefix check below.
        string url = Uri.UnescapeDataString(ctx.Request.Url?.AbsolutePath ?? "/").TrimStart('/');
        bool isAsset = url.StartsWith("assets/", StringComparison.OrdinalIgnoreCase);
        string? root = isAsset ? AssetRootDir : _webRoot;
        if (root == null) { ctx.Response.StatusCode = 404; return; }
        // With isAsset, url still starts with "assets/", so the file resolves to
        // AssetRootDir/assets/<name>.
        string path = Path.GetFullPath(Path.Combine(root, url.Replace('/', Path.DirectorySeparatorChar)));
        // Comparing against root plus a trailing separator rejects sibling directories such as
        // "web2" when the root is "web".
        if (!path.StartsWith(Path.GetFullPath(root + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            { ctx.Response.StatusCode = 404; return; }
        // Only web-root files get CORS "*"; asset responses carry no such header.
        if (!isAsset) ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        ctx.Response.ContentType = ContentTypeOf(Path.GetExtension(path));
        using var fs = File.OpenRead(path);
        ctx.Response.ContentLength64 = fs.Length;
        fs.CopyTo(ctx.Response.OutputStream);
    }

    private static string ContentTypeOf(string ext) => ext.ToLowerInvariant() switch {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".mjs" or ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp", ".svg" => "image/svg+xml",
        ".mp3" => "audio/mpeg", ".m4a" => "audio/mp4", ".wav" => "audio/wav",
        ".mp4" => "video/mp4", ".woff" => "font/woff", ".woff2" => "font/woff2", ".ttf" => "font/ttf",
        _ => "application/octet-stream",
    };

    public void Dispose() {
        // Each teardown step is guarded separately so one failure doesn't skip the rest.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        _listener = null; BaseUrl = null;
    }
}
