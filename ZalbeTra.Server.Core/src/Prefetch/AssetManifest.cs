using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Shared.Prefetch;

namespace ZalbeTra.Server.Core.Prefetch;

/// <summary>
/// Per-subject media manifests: for each subject, the referenced asset files with their
/// size, sha256 and tier, plus a version derived from them, and for each asset file the
/// subjects that reference it.
/// </summary>
public sealed class AssetManifestSet
{
    public static readonly AssetManifestSet Empty =
        new(new Dictionary<int, SubjectAssetManifest>(), new Dictionary<string, IReadOnlyList<int>>());

    public AssetManifestSet(IReadOnlyDictionary<int, SubjectAssetManifest> bySubject,
                            IReadOnlyDictionary<string, IReadOnlyList<int>> subjectsByAsset)
    {
        BySubject = bySubject;
        SubjectsByAsset = subjectsByAsset;
    }

    public IReadOnlyDictionary<int, SubjectAssetManifest> BySubject { get; }

    /// <summary>
    /// asset file name → subjects that reference it. Built over the catalogue's raw
    /// subject rows (no status filtering), because <see cref="AssetGate"/> decides
    /// visibility per request.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> SubjectsByAsset { get; }
}

public static class AssetManifestBuilder
{
    public static AssetManifestSet Build(ExamCatalog catalog, string assetDir, AssetHashCache? cache = null)
    {
        cache ??= new AssetHashCache();

        // subject → set of file names referenced by any of its tests, walking
        // question/answer/part html.
        var names = new Dictionary<int, SortedSet<string>>();
        foreach (var (subjectId, tests) in catalog.TestsBySubject)
        {
            // The set is case-insensitive, so "A.png" and "a.png" collapse to one entry. Subjects
            // with no references get no manifest at all.
            var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var testId in tests) CollectFromTest(catalog, testId, set);
            if (set.Count > 0) names[subjectId] = set;
        }

        var bySubject = new Dictionary<int, SubjectAssetManifest>();
        var subjectsByAsset = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        foreach (var (subjectId, set) in names)
        {
            var files = new List<AssetEntry>(set.Count);
            foreach (var name in set)
            {
                var entry = cache.Describe(assetDir, name);
                if (entry == null) continue; // referenced but not on disk
                files.Add(entry);
                // Files missing on disk are also left out of SubjectsByAsset, so AssetGate reports
                // them as non-public.
                if (!subjectsByAsset.TryGetValue(name, out var owners))
                    subjectsByAsset[name] = owners = new List<int>();
                if (!owners.Contains(subjectId)) owners.Add(subjectId);
            }
            // Files are sorted by tier, then name. ComputeVersion hashes in this order, so the
            // same files always give the same version.
            files.Sort((a, b) =>
            {
                int c = a.Tier.CompareTo(b.Tier);
                return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            bySubject[subjectId] = new SubjectAssetManifest(subjectId, ComputeVersion(files), files, files.Sum(f => f.Size));
        }

        // The lookup keeps OrdinalIgnoreCase, so AssetGate finds a file whatever case the name
        // arrives in.
        return new AssetManifestSet(bySubject,
            subjectsByAsset.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<int>)kv.Value, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>The root test's parts, then the test's questions with their answers and
    /// child questions, walked recursively.</summary>
    private static void CollectFromTest(ExamCatalog catalog, int testId, SortedSet<string> into)
    {
        // Parts are looked up under RootTestId(testId), while questions are looked up under testId
        // itself.
        var rootId = catalog.RootTestId(testId);
        if (catalog.PartsByTest.TryGetValue(rootId, out var parts))
            foreach (var p in parts) Scan(p.Html, into);
        if (!catalog.Tests.TryGetValue(testId, out var t)) return;
        foreach (var qid in t.QuestionIds)
            if (catalog.Questions.TryGetValue(qid, out var q))
                CollectFromQuestion(catalog, q, into);
    }

    private static void CollectFromQuestion(ExamCatalog catalog, QuestionRecord q, SortedSet<string> into)
    {
        Scan(q.Html, into);
        foreach (var a in q.Answers) Scan(a.Html, into);
        foreach (var c in catalog.ChildrenOf(q.Id)) CollectFromQuestion(catalog, c, into);
    }

    // Picks up src="assets/…" and href="assets/…" references only.
    internal static void ScanHtml(string? html, ICollection<string> into) => Scan(html, into);

    private static void Scan(string? html, ICollection<string> into)
    {
        if (string.IsNullOrEmpty(html)) return;
        foreach (Match m in AssetRef.Matches(html))
        {
            // Group 2 is the text after "assets/" up to the matching quote. The lazy match stops
            // at the first such quote.
            var raw = m.Groups[2].Value;
            if (raw.Length == 0) continue;
            // Query and fragment are cut before unescaping, so an encoded %3F stays part of the
            // name.
            int cut = raw.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) raw = raw[..cut];
            // One pass only — a second pass would turn %2525 into %25.
            var name = Uri.UnescapeDataString(raw);
            if (IsSafeRelative(name)) into.Add(name);
        }
    }

    /// <summary>Reject empty names, "../" segments, "/abs/path", "C:\…" and backslashes,
    /// so referenced html can't make the manifest hash files outside the assets folder.</summary>
    internal static bool IsSafeRelative(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // A ':' anywhere is refused, which also rules out drive letters.
        if (name.Contains('\\') || name.Contains(':')) return false;
        if (name[0] == '/') return false;
        foreach (var seg in name.Split('/'))
        {
            // Empty segments refuse "a//b" and a trailing "/".
            if (seg.Length == 0) return false;
            if (seg == "." || seg == "..") return false;
        }
        return true;
    }

    private static string ComputeVersion(List<AssetEntry> files)
    {
        // "empty" comes back only when every referenced file of the subject was missing on disk.
        if (files.Count == 0) return "empty";
        var sb = new StringBuilder(files.Count * 80);
        foreach (var f in files) sb.Append(f.Name).Append(':').Append(f.Sha256).Append('\n');
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Only the first 6 digest bytes are used, giving 12 lowercase hex characters.
        return Convert.ToHexString(digest, 0, 6).ToLowerInvariant();
    }

    internal static AssetTier TierOf(string name)
    {
        var ext = Path.GetExtension(name);
        // Extensions compare case-insensitively. A name with no extension or an unknown one is a
        // Document.
        if (ImageExt.Contains(ext)) return AssetTier.Image;
        if (MediaExt.Contains(ext)) return AssetTier.Media;
        return AssetTier.Document;
    }

    private static readonly Regex AssetRef = new(
        @"(?:src|href)\s*=\s*(""|')assets/(.*?)\1",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly HashSet<string> ImageExt = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".svg" };
    private static readonly HashSet<string> MediaExt = new(StringComparer.OrdinalIgnoreCase)
        { ".mp3", ".wav", ".m4a", ".aac", ".ogg", ".opus", ".mp4", ".webm", ".mov" };
}

/// <summary>
/// sha256 of every referenced asset, cached while size+mtime hold still.
/// </summary>
public sealed class AssetHashCache
{
    private readonly ConcurrentDictionary<string, (long Size, DateTime Mtime, string Sha)> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public AssetEntry? Describe(string assetDir, string name)
    {
        try
        {
            var path = Path.Combine(assetDir, name);
            var fi = new FileInfo(path);
            if (!fi.Exists) return null;

            // Never describe a file that resolves outside the assets folder.
            var root = Path.GetFullPath(assetDir + Path.DirectorySeparatorChar);
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;

            // The cache is keyed by name only, and the path is not part of the key. A hit needs
            // both size and last-write time unchanged; otherwise the file is read and hashed
            // again.
            if (_cache.TryGetValue(name, out var hit) && hit.Size == fi.Length && hit.Mtime == fi.LastWriteTimeUtc)
                return new AssetEntry(name, fi.Length, hit.Sha, AssetManifestBuilder.TierOf(name));

            using var fs = fi.OpenRead();
            var sha = Convert.ToHexString(Net6Compat.Sha256(fs)).ToLowerInvariant();
            _cache[name] = (fi.Length, fi.LastWriteTimeUtc, sha);
            return new AssetEntry(name, fi.Length, sha, AssetManifestBuilder.TierOf(name));
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Atomic holder for the live manifest set. The set is immutable, so readers always see a
/// complete old or complete new snapshot.
/// </summary>
public sealed class AssetManifestHolder
{
    private volatile AssetManifestSet _current = AssetManifestSet.Empty;
    /// <summary>
    /// Take Current once per operation, because two reads may return different sets.
    /// </summary>
    public AssetManifestSet Current { get => _current; set => _current = value; }
}
