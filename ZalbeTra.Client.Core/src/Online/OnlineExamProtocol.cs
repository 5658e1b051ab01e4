using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace ZalbeTra.Client.Core.Online
{
    /// <summary>
    /// The app side of the online-exam contract: entry parsing, deep links, request hashing,
    /// navigation and exit-code rules. Pure functions.
    /// </summary>
    public static class OnlineExamProtocol
    {
        /// <summary>The scheme a trainer link uses to start ZalbeTra Exam: zalbetra-exam://online?url={web address}.</summary>
        public const string Scheme = "zalbetra-exam";

        /// <summary>Header the app adds to its page requests, binding cookies to it.</summary>
        public const string HashHeader = "X-ZalbeTra-Exam-Hash";

        /// <summary>The User-Agent token a ZalbeTra Exam client carries for the server key.</summary>
        public const string UserAgentToken = "ZalbeTraExamClient";

        /// <summary>The HTTP site's manifest path — every gateway site serves one.</summary>
        public const string ManifestPath = "/.well-known/zalbetra-exam.json";

        /// <summary>The default web service a code-only entry resolves against (setting: environment variable ZALBETRA_ONLINE_SITE).</summary>
        public static readonly string DefaultSite = Environment.GetEnvironmentVariable("ZALBETRA_ONLINE_SITE") is { Length: > 0 } site ? site : "https://exam.example";

        /// <summary>The reserved lock meta the web page carries.</summary>
        public const string LockMetaName = "zalbetra-exam-lock";

        /// <summary>The share-screen lock mode.</summary>
        private const string LockShareScreen = "share-screen";

        /// <summary>The fixed app key — defense in depth behind TLS.</summary>
        private const string AppKey = "APP_KEY_PLACEHOLDER";
        // The marks a web address carries beyond the lowercase letters, digits and dashes of a subdomain label.
        private static readonly char[] AddressMarks = ['.', '/', ':', '?', '#'];

        /// <summary>
        /// True when the page's lock meta (its lock-mode value) locks — an unrecognized future
        /// mode locks too (fail closed); null or empty means no lock.
        /// </summary>
        public static bool IsLockedPage(string lockMode) => !string.IsNullOrEmpty(lockMode);

        /// <summary>True when the locked page allows screen sharing through the app.</summary>
        public static bool SharesScreen(string lockMode) => lockMode == LockShareScreen;

        /// <summary>
        /// Reads a full web address — https only, host required; one without a scheme gets
        /// https:// in front. Surrounding whitespace is trimmed; inner whitespace is refused.
        /// </summary>
        public static bool TryParseAddress(string? input, out Uri? address)
        {
            address = null;
            var value = (input ?? "").Trim();
            if (value.Length == 0 || value.Any(char.IsWhiteSpace)) return false;
            if (!value.Contains("://")) value = "https://" + value;
            if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed)) return false;
            if (parsed.Scheme != Uri.UriSchemeHttps || parsed.Host.Length == 0) return false;
            address = parsed;
            return true;
        }

        /// <summary>
        /// Reads the entry box as any accepted form: a full web address (holding a dot, slash,
        /// colon, question mark or hash), or an exam code — longer than six characters and
        /// starting with six digits — that turns into the exam login page of the given site.
        /// </summary>
        public static bool TryParseEntry(string? input, string defaultSite, out Uri? address)
        {
            address = null;
            // Normalize() composes Unicode to form C, so a code pasted in decomposed form reads
            // the same as one typed directly.
            var value = (input ?? "").Trim().Normalize();
            // Any address mark sends the input down the address path, so "123456.x" is read as a
            // host and never as a code.
            if (value.IndexOfAny(AddressMarks) >= 0) return TryParseAddress(value, out address);
            // A code needs at least seven characters and six leading ASCII digits: "123456" alone
            // is refused, "123456ab" passes.
            if (value.Length <= 6 || !value.Take(6).All(c => c >= '0' && c <= '9')) return false;
            address = new Uri(defaultSite.TrimEnd('/') + "/exam/login/" + Uri.EscapeDataString(value));
            return true;
        }

        /// <summary>Accepts a zalbetra-exam://online?url={encoded web address} link.</summary>
        public static bool TryParseDeepLink(string? link, out Uri? address)
        {
            address = null;
            // The scheme comparison is exact; Uri keeps schemes lowercase.
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.Scheme != Scheme) return false;
            if (!string.Equals(uri.Host, "online", StringComparison.OrdinalIgnoreCase)) return false;
            // The first url= pair wins; a link without one is refused.
            foreach (var pair in uri.Query.TrimStart('?').Split('&'))
            {
                if (pair.StartsWith("url=", StringComparison.OrdinalIgnoreCase))
                    return TryParseAddress(Uri.UnescapeDataString(pair["url=".Length..]), out address);
            }
            return false;
        }

        /// <summary>The request hash for a URL: lowercased host (no port) and the path with its query (no fragment) beside the fixed key.</summary>
        public static string RequestHash(string url)
        {
            var hash = url.IndexOf('#');
            if (hash >= 0) url = url[..hash];
            var afterScheme = url.IndexOf("://", StringComparison.Ordinal) + 3;
            var slash = url.IndexOf('/', afterScheme);
            var authority = slash < 0 ? url[afterScheme..] : url[afterScheme..slash];
            var colon = authority.LastIndexOf(':');
            var host = colon >= 0 ? authority[..colon] : authority;
            // An address with no path hashes as "/", matching the path a request for the bare host
            // carries.
            var path = slash < 0 ? "/" : url[slash..];
            return ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(host.ToLowerInvariant() + path + AppKey)));
        }

        // Uppercase two-digit hex per byte.
        private static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

        public static bool IsNavigationAllowed(Uri target, string siteHost, OnlineExamManifest manifest)
        {
            // about: and data: documents pass without a host check; every other scheme except
            // https is refused.
            if (target.Scheme == "about" || target.Scheme == "data") return true; // trusted init documents
            if (target.Scheme != Uri.UriSchemeHttps) return false;
            // Hosts must match exactly apart from case, with no subdomain matching; ports are not
            // compared.
            return IsSiteHost(target, siteHost) || manifest.AllowedHosts.Any(h => string.Equals(h, target.Host, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsSiteHost(Uri target, string siteHost) => string.Equals(target.Host, siteHost, StringComparison.OrdinalIgnoreCase);

        public static bool IsExamPage(Uri page, string siteHost, OnlineExamManifest manifest)
        {
            if (!IsSiteHost(page, siteHost)) return false;
            // A trailing slash is dropped, so "/exam/1/" compares as "/exam/1".
            var path = page.AbsolutePath.TrimEnd('/');
            // The added "/" makes "/exam" cover "/exam" and "/exam/1" but not "/examine".
            return manifest.ExamPaths.Any(p => path.Equals(p, StringComparison.OrdinalIgnoreCase)
                                               || path.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The exam-stop (UNLOCK) code — typing is normalized (case/punctuation-insensitive)
        /// and verified against the manifest's PBKDF2 verifier (salt:iterations:hash).
        /// </summary>
        public static bool VerifyExitCode(string? typed, string verifier)
        {
            // The verifier must split into exactly three parts with a positive iteration count;
            // anything else refuses every code.
            var parts = verifier.Split(':');
            if (parts.Length != 3 || !int.TryParse(parts[1], out var iterations) || iterations <= 0) return false;
            // Only letters and digits count, uppercased: "ab-12 cd" becomes "AB12CD".
            var normalized = new string((typed ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            // Input with no letters or digits never verifies.
            if (normalized.Length == 0) return false;
            try
            {
                var salt = Convert.FromBase64String(parts[0]);
                var expected = Convert.FromBase64String(parts[2]);
                using var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(normalized), salt, iterations, HashAlgorithmName.SHA256);
                // As many bytes are derived as the stored hash holds, and the comparison time does
                // not depend on where the bytes differ.
                return CryptographicOperations.FixedTimeEquals(pbkdf2.GetBytes(expected.Length), expected);
            }
            catch (FormatException) // a malformed verifier fails closed, not up the stack
            {
                return false;
            }
        }
    }
}
