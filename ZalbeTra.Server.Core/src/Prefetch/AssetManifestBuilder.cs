using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Shared.Prefetch;

namespace ZalbeTra.Server.Core.Prefetch;

/// <summary>Everything the prefetch feature knows about the assets on disk, computed from the live <see cref="ExamCatalog"/>:
/// per-subject manifests (versioned so a client knows in O(1) whether its local copy is current) plus the reverse index a download
/// validation needs.</summary>
public sealed class AssetManifestSet {
    public AssetManifestSet(IReadOnlyDictionary<int, SubjectAssetManifest> bySubject,
                            IReadOnlyDictionary<string, IReadOnlyList<int>> subjectsByAsset) {
        BySubject = bySubject; SubjectsByAsset = subjectsByAsset;
    }
    public IReadOnlyDictionary<int, SubjectAssetManifest> BySubject { get; }

    /// <summary>filename (case-insensitive) → subjects referencing it. The authoritative answer to "is this file part of any
    /// subject's package?" — which is both what a manifest download is validated against and what gates that file's content.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> SubjectsByAsset { get; }

    public static readonly AssetManifestSet Empty = new(new Dictionary<int, SubjectAssetManifest>(),
        new Dictionary<string, IReadOnlyList<int>>());
}

/// <summary>Builds <see cref="AssetManifestSet"/> from the catalog and the assets directory.
///
/// Source of truth for a file's presence in a package is <b>HTML references only</b> — questions, answers and parts on the tests
/// a subject is assembled FROM (its <c>TestsBySubject</c> list; parts are taken from the root test via
/// <see cref="ExamCatalog.RootTestId"/>). References travel as relative <c>assets/&lt;name&gt;</c> paths; subjects with no
/// referenced asset get no manifest.</summary>
public static class AssetManifestBuilder {

    public static AssetManifestSet Build(ExamCatalog catalog, string assetDir, AssetHashCache? cache = null) {
        cache ??= new AssetHashCache();

        // 1. union of referenced filenames per subject, over every test it is assembled from
        var referencedBySubject = new Dictionary<int, SortedSet<string>>();
        // A subject's files are the union over all the tests it is assembled from; the SortedSet
        // removes case-insensitive duplicates.
        foreach (var (subjectId, testIds) in catalog.TestsBySubject) {
            var bag = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tid in testIds) CollectFromTest(catalog, tid, bag);
            // Subjects whose HTML references no asset get no manifest entry at all.
            if (bag.Count > 0) referencedBySubject[subjectId] = bag;
        }

        // 2. resolve to real files (files that don't exist can't be shipped)
        var bySubject = new Dictionary<int, SubjectAssetManifest>();
        var subjectsByAsset = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (subjectId, referenced) in referencedBySubject) {
            var files = new List<AssetEntry>(referenced.Count);
            foreach (var name in referenced) {
                var entry = cache.Describe(assetDir, name);
                // Missing or unreadable files are left out of both the manifest and the reverse
                // index, so AssetGate refuses them too.
                if (entry == null) continue;              // referenced but absent - the server can't ship it
                files.Add(entry);
                if (!subjectsByAsset.TryGetValue(name, out var owners)) subjectsByAsset[name] = owners = new List<int>();
                // The owner list stays free of duplicate subjects even if a name recurs.
                if (!owners.Contains(subjectId)) owners.Add(subjectId);
            }
            // Order is tier first (Image, Media, Document in enum order), then name, so
            // ComputeVersion hashes a deterministic sequence.
            files.Sort((a, b) => {
                int t = a.Tier.CompareTo(b.Tier);
                return t != 0 ? t : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            // The total size is the sum of existing files only, matching what a client can
            // actually download.
            bySubject[subjectId] = new SubjectAssetManifest(subjectId, ComputeVersion(files), files, files.Sum(f => f.Size));
        }
        return new AssetManifestSet(bySubject, subjectsByAsset.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<int>)kv.Value,
                                                                            StringComparer.OrdinalIgnoreCase));
    }

    /// <remarks>Every HTML column that can carry an <c>assets/&lt;file&gt;</c> reference: the root test's parts, and for every
    /// question — children recursively — its own body and every answer. Answer HTML must not be skipped: image options and
    /// matching-left/right items travel embedded in the answer row.</remarks>
    private static void CollectFromTest(ExamCatalog catalog, int testId, SortedSet<string> into) {
        // Parts live on the root test, so a derived test still picks up shared passages.
        if (catalog.PartsByTest.TryGetValue(catalog.RootTestId(testId), out var parts))
            foreach (var part in parts) Scan(part.Html, into);
        if (!catalog.Tests.TryGetValue(testId, out var test)) return;
        foreach (var qid in test.QuestionIds)
            if (catalog.Questions.TryGetValue(qid, out var q)) CollectFromQuestion(catalog, q, into);
    }

    private static void CollectFromQuestion(ExamCatalog catalog, QuestionRecord q, SortedSet<string> into) {
        Scan(q.Html, into);
        // answer.Html: image options and matching-left/right items travel embedded in the answer row
        foreach (var opt in q.Answers) Scan(opt.Html, into);
        foreach (var c in catalog.ChildrenOf(q.Id)) CollectFromQuestion(catalog, c, into);
    }

    internal static void ScanHtml(string html, ICollection<string> into) => Scan(html, into);

    /// <summary>
    /// The backreference \1 requires the closing quote to match the opening one; the lazy .*? stops
    /// at the first such quote, so a name can't contain that quote character.
    /// </summary>
    private static readonly Regex AssetRef = new(@"(?:src|href)\s*=\s*(""|')assets/(.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static void Scan(string? html, ICollection<string> into) {
        if (string.IsNullOrEmpty(html)) return;
        foreach (Match m in AssetRef.Matches(html)) {
            string raw = m.Groups[2].Value;
            if (raw.Length == 0) continue;
            // strip any ?query / #fragment the attribute may carry (the file still lives at the bare name)
            int cut = raw.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) raw = raw[..cut];
            // Unescaping happens before the safety check, so %2e%2e or %2F can't bypass it.
            string name = Uri.UnescapeDataString(raw);
            if (IsSafeRelative(name)) into.Add(name);
        }
    }

    /// <summary>Refs come from html an operator can edit, so a reference can be arbitrary text. Must not admit path traversal,
    /// empty segments, backslashes, drive/scheme colons or absolute forms. Dotfiles and spaces stay legal.</summary>
    internal static bool IsSafeRelative(string name) {
        if (string.IsNullOrEmpty(name)) return false;
        // The colon rule blocks drive letters like "C:" and schemes like "http:".
        if (name.Contains('\\') || name.Contains(':')) return false;
        if (name[0] == '/') return false;
        foreach (var seg in name.Split('/')) {
            // This also rejects a leading or trailing slash and "a//b".
            if (seg.Length == 0) return false;            // '//', leading or trailing '/'
            if (seg == "." || seg == "..") return false;
        }
        return true;
    }

    /// <summary>Digest of the sorted (name, sha256) pairs — changes exactly when a file's presence OR content changes.</summary>
    private static string ComputeVersion(List<AssetEntry> files) {
        // A subject whose referenced files are all missing still gets a stable version string.
        if (files.Count == 0) return "empty";
        var sb = new StringBuilder(files.Count * 80);          // name:sha256\n, already sorted
        foreach (var f in files) sb.Append(f.Name).Append(':').Append(f.Sha256).Append('\n');
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Only the first 6 bytes of the SHA-256 are kept, giving 12 hex characters; this is enough
        // to detect change, not a collision-proof id.
        return Convert.ToHexString(hash, 0, 6).ToLowerInvariant();   // 12 hex chars
    }

    internal static AssetTier TierOf(string name) {
        string ext = Path.GetExtension(name);
        // Extensions compare case-insensitively, so ".PNG" counts as an image; anything unknown is
        // Other.
        if (ImageExt.Contains(ext)) return AssetTier.Image;
        if (MediaExt.Contains(ext)) return AssetTier.Media;
        return AssetTier.Other;
    }

    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase) {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".svg"
    };
    private static readonly HashSet<string> MediaExt = new(StringComparer.OrdinalIgnoreCase) {
        ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".opus", ".mp4", ".webm", ".mov"
    };
}

/// <summary>Memoises file sha256 by (name, size, lastWriteUtc): hashing unchanged files is the expensive part of a rebuild.
/// A changed size or mtime rehashes.</summary>
public sealed class AssetHashCache {
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (long size, DateTime mtime, string sha)> _cache
        = new(StringComparer.OrdinalIgnoreCase);

    public AssetEntry? Describe(string assetDir, string name) {
        try {
            string full = Path.Combine(assetDir, name);
            var fi = new FileInfo(full);
            if (!fi.Exists) return null;
            // belt-and-braces confinement check; names are already Safe-checked by the reference scanner
            string baseDir = Path.GetFullPath(assetDir + Path.DirectorySeparatorChar);
            // Resolving the full path guards against any name that escapes assetDir even if it
            // passed the scanner.
            if (!Path.GetFullPath(full).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) return null;

            // A cache hit requires both size and mtime to match; a same-size edit within the mtime
            // resolution would keep a stale hash.
            if (_cache.TryGetValue(name, out var hit) && hit.size == fi.Length && hit.mtime == fi.LastWriteTimeUtc)
                return new AssetEntry(name, fi.Length, hit.sha, AssetManifestBuilder.TierOf(name));

            string sha;
            using (var stream = fi.OpenRead())
                sha = Convert.ToHexString(Net6Compat.Sha256(stream)).ToLowerInvariant();
            // The cache is keyed by name only, so a different assetDir with the same names would
            // share entries.
            _cache[name] = (fi.Length, fi.LastWriteTimeUtc, sha);
            return new AssetEntry(name, fi.Length, sha, AssetManifestBuilder.TierOf(name));
        } catch {
            return null;   // IO glitch on one file must not poison the whole manifest
        }
    }
}

/// <summary>The published manifest set, swapped atomically. <see cref="Current"/> is a reference swap, so a reader in the middle
/// of serving one manifest request sees a consistent snapshot.</summary>
public sealed class AssetManifestHolder {
    private volatile AssetManifestSet _current = AssetManifestSet.Empty;
    public AssetManifestSet Current { get => _current; set => _current = value; }
}

/// <summary>RFC 7233 single-range parsing for the resumable asset download (a client sends one <c>bytes=from-</c> range).</summary>
public static class RangeHeader {
    /// <returns>True when there is no header (serve everything as [0,total-1]) or a valid satisfiable range was parsed into
    /// [from,to]. False for an empty resource or an unparsable / unsatisfiable range.</returns>
    public static bool TryParse(string? header, long total, out long from, out long to) {
        from = 0; to = total - 1;
        // An empty resource can't satisfy any range, and to is set to 0 rather than -1.
        if (total <= 0) { to = 0; return false; }
        if (string.IsNullOrWhiteSpace(header)) return true;
        if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
        string spec = header[6..].Trim();
        if (spec.Contains(',')) return false;                   // single-range only
        int dash = spec.IndexOf('-');
        if (dash < 0) return false;
        string fromStr = spec[..dash].Trim(), toStr = spec[(dash + 1)..].Trim();
        if (fromStr.Length == 0) {                              // suffix range: the LAST n bytes
            if (!long.TryParse(toStr, out long n) || n <= 0) return false;
            // A suffix range larger than the file serves the whole file: total=100 with bytes=-500
            // gives [0,99].
            from = Math.Max(0, total - n); return true;
        }
        // A start at or past EOF is unsatisfiable; e.g. total=100 with bytes=100- fails.
        if (!long.TryParse(fromStr, out from) || from < 0 || from >= total) { from = 0; return false; }
        if (toStr.Length == 0) return true;                     // open-ended: bytes=N-
        if (!long.TryParse(toStr, out to) || to < from) { to = total - 1; return false; }
        // bytes=50-999 on 100 bytes yields [50,99].
        if (to >= total) to = total - 1;                        // RFC 7233: last-pos past EOF clamps, not unsatisfiable
        return true;
    }
}
