using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace ZalbeTra.Server.Core.Preview;

/// <summary>
/// Minimal loopback HTTP server that feeds the paper preview page.
///
/// It serves the preview folder over http on 127.0.0.1 with permissive CORS, and accepts
/// asset uploads from the preview's editor, that is from pages of its own origin only.
///
/// Built on HttpListener with manual routing.
///
/// Serves, read-only, the web root passed to the constructor, plus /assets/ requests from
/// <see cref="AssetRootDir"/>. The port is ephemeral and lives for one run.
/// </summary>
public sealed class PaperPreviewHost : IDisposable
{
    private readonly string _webRoot;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Where asset uploads are written, and (when <see cref="Serve"/> sees an /assets/ URL)
    /// where those are read back from. Null when there is none, in which case uploads are
    /// refused outright and /assets/ requests are answered with 404.
    /// </summary>
    public string? AssetRootDir { get; set; }

    /// <summary>
    /// The subfolder uploads land in under [AssetRootDir]\assets; uploads are refused while
    /// it is empty.
    /// </summary>
    public string? UploadScope { get; set; }

    /// <summary>e.g. "http://127.0.0.1:51234/"; null until <see cref="Start"/> has run.</summary>
    public string? BaseUrl { get; private set; }

    public PaperPreviewHost(string webRoot)
    {
        _webRoot = webRoot;
    }

    public void Start()
    {
        // Start does nothing while running. After Dispose clears _listener, it can start again on
        // a new port.
        if (_listener != null) return;
        var port = FreeLoopbackPort();
        var baseUrl = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        _listener = listener;
        _cts = new CancellationTokenSource();
        BaseUrl = baseUrl;
        _ = Task.Run(() => LoopAsync(listener, _cts.Token));
    }

    /// <summary>Whatever free port the OS hands an ephemeral bind on the loopback address.</summary>
    private static int FreeLoopbackPort()
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.LocalEndPoint!).Port;
    }

    private async Task LoopAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            // Stop/Close in Dispose makes the pending GetContextAsync throw. That throw, not the
            // token alone, is what ends the loop.
            try { ctx = await listener.GetContextAsync(); }
            catch { break; } // listener stopped
            try
            {
                // The continue still runs the finally, so OPTIONS and POST responses are closed
                // too. Requests are awaited one at a time, so a long upload delays every other
                // request.
                if (ctx.Request.HttpMethod == "OPTIONS") { AnswerPreflight(ctx, BaseUrl); continue; }
                if (ctx.Request.HttpMethod == "POST") { await UploadAsync(ctx); continue; }
                Serve(ctx);
            }
            catch
            {
                // One bad request must not take the server down.
            }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }
    }

    /// <summary>Answers a CORS preflight from this server's own origin, including the
    /// Access-Control-Allow-Private-Network header that lets such a page call this loopback
    /// server. Any other origin is refused.</summary>
    private static void AnswerPreflight(HttpListenerContext ctx, string? baseUrl)
    {
        if (!IsOwnOrigin(ctx, baseUrl)) { ctx.Response.StatusCode = 403; return; }
        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        ctx.Response.Headers["Access-Control-Allow-Methods"] = "POST, GET, OPTIONS";
        ctx.Response.Headers["Access-Control-Allow-Headers"] = "*";
        ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
        ctx.Response.StatusCode = 204;
    }

    /// <summary>True when the request carries no Origin header or the origin of
    /// <paramref name="baseUrl"/>, as the editor's own page does.</summary>
    private static bool IsOwnOrigin(HttpListenerContext ctx, string? baseUrl) =>
        ctx.Request.Headers["Origin"] is not { } origin
        || (baseUrl != null && origin.Equals(baseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));

    /// <summary>Receives one or more files (multipart, one field each), writes them into
    /// [AssetRootDir]\assets\[UploadScope]\, and answers with their paper-root-relative
    /// "assets/&lt;scope>/&lt;file>" URLs as one JSON array in the same order they came in.
    /// Empty files are dropped. A bad request, or one from another origin, is refused before
    /// anything is written.</summary>
    private async Task UploadAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url?.AbsolutePath ?? "";
        // Scope is read once, so the directory and the returned URLs use the same value even if
        // UploadScope changes mid-request.
        var scope = UploadScope;
        if (!path.Equals("/editor/upload", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrEmpty(scope) || AssetRootDir == null)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        if (!IsOwnOrigin(ctx, BaseUrl))
        {
            ctx.Response.StatusCode = 403;
            return;
        }
        if (!MediaTypeHeaderValue.TryParse(ctx.Request.ContentType ?? "", out var contentType) ||
            !contentType.MediaType.Equals("multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        // The boundary parameter may arrive quoted, and MultipartReader needs it bare.
        var boundary = HeaderUtilities.RemoveQuotes(contentType.Boundary).Value;
        if (string.IsNullOrEmpty(boundary))
        {
            ctx.Response.StatusCode = 400;
            return;
        }

        var dir = Path.Combine(AssetRootDir, "assets", scope);
        Directory.CreateDirectory(dir);
        var urls = new List<string>();

        var reader = new MultipartReader(boundary, ctx.Request.InputStream);
        MultipartSection? section;
        while ((section = await reader.ReadNextSectionAsync()) != null)
        {
            // Sections without a file name, such as plain form fields, are skipped and produce no
            // URL.
            if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition!, out var disposition) ||
                (!disposition.FileName.HasValue && !disposition.FileNameStar.HasValue))
                continue;
            // The encoded filename* wins over filename. Only the extension of the client's name is
            // kept.
            var ext = Path.GetExtension(HeaderUtilities.RemoveQuotes(disposition.FileNameStar.HasValue ? disposition.FileNameStar : disposition.FileName).Value ?? "");
            // The extension may be at most 6 characters including the dot. "a.jpeg" keeps ".jpeg",
            // while "blob" or "a.verylong" becomes ".png".
            if (string.IsNullOrWhiteSpace(ext) || ext.Length > 6) ext = ".png";
            // A fresh GUID name means an upload never overwrites another upload or an existing
            // file.
            var name = "e" + Guid.NewGuid().ToString("N") + ext;
            var full = Path.Combine(dir, name);
            await using (var fs = File.Create(full))
                await section.Body.CopyToAsync(fs);
            // The file is written before its size is known, so an empty section's file is removed
            // afterwards.
            if (new FileInfo(full).Length == 0) File.Delete(full);
            else urls.Add("assets/" + scope + "/" + name);
        }

        // The body is an object, {"urls": [...]}, listing only the files that were kept.
        var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { urls }));
        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = json.Length;
        await ctx.Response.OutputStream.WriteAsync(json);
    }

    private void Serve(HttpListenerContext ctx)
    {
        // Unescaping first means %2e%2e arrives as ".." and is caught by the containment check
        // below.
        var requestPath = Uri.UnescapeDataString(ctx.Request.Url?.AbsolutePath ?? "/").TrimStart('/');
        // Requests under "assets/" are read from AssetRootDir, everything else from the web root.
        var fromAssetRoot = requestPath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase);
        // "assets/x" combines with AssetRootDir into AssetRootDir\assets\x, the same folder
        // uploads are written to.
        var root = fromAssetRoot ? AssetRootDir : _webRoot;
        if (root == null) { ctx.Response.StatusCode = 404; return; }

        // The root gets a trailing separator in the check below, so a sibling folder such as
        // "web2" does not pass a "web" prefix test.
        var filePath = Path.GetFullPath(Path.Combine(root, requestPath.Replace('/', Path.DirectorySeparatorChar)));
        // The containment check keeps a "..\" request from walking out of the folder.
        if (!filePath.StartsWith(Path.GetFullPath(root + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            || !File.Exists(filePath))
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        // Only files from the web root go out with the CORS header.
        if (!fromAssetRoot) ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        ctx.Response.ContentType = ContentTypeOf(Path.GetExtension(filePath));

        using var fs = File.OpenRead(filePath);
        ctx.Response.ContentLength64 = fs.Length;
        fs.CopyTo(ctx.Response.OutputStream);
    }

    /// <summary>
    /// Any extension not listed goes out as application/octet-stream.
    /// </summary>
    private static string ContentTypeOf(string ext) => ext.ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".mjs" or ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".wav" => "audio/wav",
        ".opus" or ".ogg" => "audio/ogg",
        ".aac" => "audio/aac",
        ".webm" => "audio/webm",
        ".mp4" => "video/mp4",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        _ => "application/octet-stream",
    };

    public void Dispose()
    {
        // Cancel first, so the loop sees the token when Stop makes its pending wait throw.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        _listener = null;
        BaseUrl = null;
    }
}
