// Stand-in for the external online-exam site that the client's online exam opens (ZalbeTra.Client.Core/src/Online), which can't be
// had here. A tiny HTTPS site on 127.0.0.1 only: a self-signed certificate made at start (its PEM is written to
// --cert, so a run can trust it with SSL_CERT_FILE), the manifest at /.well-known/zalbetra-exam.json (site,
// examPaths, allowedHosts, exitCodeVerifier as salt:iterations:hash over the normalized --exit-code), and exam
// pages under /exam that refuse a request whose X-ZalbeTra-Exam-Hash is wrong (it should be SHA-256 over host, path
// with query and the app key, as OnlineExamProtocol.RequestHash). A request without the header is let in: the
// Linux web view (WebKitGTK) can't add request headers. Each exam's questions come from its code; the result
// page scores the answers the request carries.
// Run: dotnet run --project stubs/OnlineExamSite -- --port 5443 --cert /tmp/zalbetra-site.pem --exit-code ABC123
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Http.Features;

namespace ZalbeTra.Stubs;

public static class OnlineExamSite
{
    private const string HashHeader = "X-ZalbeTra-Exam-Hash";
    private const string AppKey = "APP_KEY_PLACEHOLDER";   // the client's fixed app key (OnlineExamProtocol)

    public static async Task Main(string[] args)
    {
        var app = Create(args);
        await app.StartAsync();
        Console.WriteLine($"Online-exam site on {app.Urls.First()} (certificate: {app.Configuration["cert"] ?? DefaultCert}); Ctrl+C stops it.");
        await app.WaitForShutdownAsync();
    }

    private static string DefaultCert => Path.Combine(Path.GetTempPath(), "zalbetra-online-site.pem");

    /// <summary>The site, not started: --port (5443; 0 picks one), --cert (PEM path), --exit-code (ABC123).</summary>
    public static WebApplication Create(string[] args)
    {
        var b = WebApplication.CreateSlimBuilder(args);
        var cfg = b.Configuration;
        var cert = MakeCertificate(cfg["cert"] ?? DefaultCert);
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(cfg["port"] ?? "5443"), o => o.UseHttps(cert)));
        var app = b.Build();
        var verifier = Verifier(cfg["exit-code"] ?? "ABC123");
        app.MapGet("/", () => Page("Trang thi trực tuyến", "<p>Mở kỳ thi bằng mã trong app ZalbeTra Exam, ví dụ <a href='/exam/login/123456ab'>123456ab</a>.</p>", locked: false));
        app.MapGet("/.well-known/zalbetra-exam.json", (HttpRequest r) => Results.Json(new
        {
            site = $"https://{r.Host}", examPaths = new[] { "/exam" }, allowedHosts = Array.Empty<string>(), exitCodeVerifier = verifier,
        }));
        app.MapGet("/exam/login/{code}", (HttpContext c, string code) => Checked(c, () =>
        {
            var qs = Questions(code).Select((q, i) => $"<p>Câu {i + 1}: {q.A} + {q.B} = <input name='q{i}' size='4'></p>");
            return Page("Kỳ thi " + code, $"<form method='get' action='/exam/{Uri.EscapeDataString(code)}/result'>{string.Concat(qs)}<button>Nộp bài</button></form>" +
                "<p><a href='https://blocked.invalid/'>Trang ngoài kỳ thi</a></p>", locked: true);
        }));
        app.MapGet("/exam/{code}/result", (HttpContext c, string code) => Checked(c, () =>
        {
            var qs = Questions(code);
            var right = qs.Where((q, i) => int.TryParse(c.Request.Query["q" + i], out var v) && v == q.A + q.B).Count();
            return Page("Kết quả " + code, $"<p>Đúng {right}/{qs.Length} câu.</p><p>Bấm Thoát để rời kỳ thi.</p>", locked: false);
        }));
        return app;
    }

    /// <summary>Exam pages refuse a request whose hash of its own address is wrong; one without the header is let in.</summary>
    private static IResult Checked(HttpContext c, Func<IResult> page)
    {
        var target = c.Features.Get<IHttpRequestFeature>()!.RawTarget;
        var expect = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(c.Request.Host.Host.ToLowerInvariant() + target + AppKey)));
        return !c.Request.Headers.ContainsKey(HashHeader) || c.Request.Headers[HashHeader] == expect ? page()
            : Results.Content(Html("Không mở được", "<p>Trang thi này chỉ mở bằng app ZalbeTra Exam.</p>", false), "text/html; charset=utf-8", statusCode: 403);
    }

    private static (int A, int B)[] Questions(string code)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(code));
        return Enumerable.Range(0, 3).Select(i => (h[2 * i] % 50 + 1, h[2 * i + 1] % 50 + 1)).ToArray();
    }

    private static IResult Page(string title, string body, bool locked) => Results.Content(Html(title, body, locked), "text/html; charset=utf-8");

    private static string Html(string title, string body, bool locked) =>
        $"<!DOCTYPE html><html><head><meta charset='utf-8'>{(locked ? "<meta name='zalbetra-exam-lock' content='exam'>" : "")}" +
        $"<title>{WebUtility.HtmlEncode(title)}</title></head><body style='font-family:sans-serif;padding:24px'><h2>{WebUtility.HtmlEncode(title)}</h2>{body}</body></html>";

    /// <summary>PBKDF2 verifier of the exit code, over its letters and digits uppercased: salt:iterations:hash.</summary>
    private static string Verifier(string code)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var normalized = new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(normalized), salt, 10000, HashAlgorithmName.SHA256, 32);
        return $"{Convert.ToBase64String(salt)}:10000:{Convert.ToBase64String(hash)}";
    }

    /// <summary>A self-signed certificate for 127.0.0.1 and localhost; its PEM goes to <paramref name="pemPath"/>.</summary>
    private static X509Certificate2 MakeCertificate(string pemPath)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pemPath))!);
        File.WriteAllText(pemPath, cert.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }
}
