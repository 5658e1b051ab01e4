using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalbeTra.Client.Core.Online
{
    public sealed class OnlineExamOpenException : Exception
    {
        public OnlineExamOpenException(string message, Exception? inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// One opening of an exam site — start address, site host and its manifest read from the
    /// service's {site}/.well-known/zalbetra-exam.json, read on a GET that follows redirects
    /// (a failed status after redirects is "not a supporting site").
    /// </summary>
    public sealed class OnlineExamSession
    {
        /// <summary>
        /// One client for every opening; its 15 s timeout surfaces as TaskCanceledException and is
        /// reported as a connection failure.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private OnlineExamSession(Uri startAddress, OnlineExamManifest manifest)
        {
            StartAddress = startAddress;
            SiteHost = startAddress.Host;
            Manifest = manifest;
        }

        public Uri StartAddress { get; }
        public string SiteHost { get; }
        public OnlineExamManifest Manifest { get; }

        public static async Task<OnlineExamSession> OpenAsync(Uri address, CancellationToken ct = default)
        {
            var host = address.Host;
            // The absolute manifest path replaces the entry's path: ".../exam/login/123456ab" asks
            // for "/.well-known/zalbetra-exam.json" on the same host.
            var manifestAddress = new Uri(address, OnlineExamProtocol.ManifestPath);
            HttpResponseMessage response;
            // Cancellation through ct is caught too and reported the same way as a connection
            // failure.
            try { response = await Http.GetAsync(manifestAddress, ct); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                throw new OnlineExamOpenException($"Không kết nối được {host}. Kiểm tra kết nối Internet của máy này.", e);
            }
            using (response)
            {
                // A failed status and a manifest that does not parse both get the same
                // not-supported error.
                var manifest = response.IsSuccessStatusCode
                    ? OnlineExamManifest.Parse(await response.Content.ReadAsStringAsync())
                    : null;
                if (manifest is null) throw new OnlineExamOpenException($"{host} không phải trang thi hỗ trợ app ZalbeTra Exam. Kiểm tra lại địa chỉ giáo viên đưa.");
                var final = response.RequestMessage?.RequestUri;
                // After a redirect to another host, the start address moves to the final host and
                // port but keeps its path and query, so SiteHost names the site that served the
                // manifest.
                return new OnlineExamSession(final is null || final.Host == host ? address : new UriBuilder(address) { Host = final.Host, Port = final.IsDefaultPort ? -1 : final.Port }.Uri, manifest);
            }
        }

        public bool IsNavigationAllowed(Uri target) => OnlineExamProtocol.IsNavigationAllowed(target, SiteHost, Manifest);
        public bool IsExamPage(Uri page) => OnlineExamProtocol.IsExamPage(page, SiteHost, Manifest);

        /// <summary>
        /// The X-ZalbeTra-Exam-Hash to attach to a request of this URL — an exam service's own
        /// URLs bind the session cookie to its key; foreign URLs (page resources) get none.
        /// </summary>
        public string? RequestHeaderValue(string url)
        {
            // The original string is hashed, not the parsed Uri, so the header follows the exact
            // URL requested; a URL that does not parse gets no header.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && OnlineExamProtocol.IsSiteHost(uri, SiteHost)
                ? OnlineExamProtocol.RequestHash(url)
                : null;
        }

        /// <summary>May an origin's camera/microphone request be granted (the acting web origin)?</summary>
        public bool IsMediaAllowed(string? origin)
        {
            // A null or relative origin is refused; only the site host is granted, on any port.
            return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && OnlineExamProtocol.IsSiteHost(uri, SiteHost);
        }
    }
}
