using System.Text.RegularExpressions;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.Core.FormatImport;

/// <summary>
/// Media of a test lives in its own scope folder <c>&lt;root&gt;/assets/&lt;scope&gt;/</c>; its HTML refers to the
/// files as <c>assets/&lt;scope&gt;/&lt;file&gt;</c>. These helpers list, copy, move and delete a test's media.
/// </summary>
public static class TestAssetScope
{
    private static readonly Regex AssetRef = new(@"(?<attr>src|href)(?<eq>\s*=\s*)(?<q>[""'])assets/(?<ref>.*?)\k<q>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string AssetRoot(string root) => Path.Combine(root, "assets");
    public static string DirOf(string root, string scope) => Path.Combine(AssetRoot(root), scope);
    public static string PrefixOf(string scope) => "assets/" + scope;
    public static string ScopeOfTest(int testId) => "test_" + testId;
    public static string NewImportScope() => "imp_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>Paths (relative to the asset root, URL-decoded) of every asset the test's HTML refers to.</summary>
    public static IEnumerable<string> ReferencedAssets(ImportTest test)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var html in Htmls(test))
            foreach (Match m in AssetRef.Matches(html))
                set.Add(Uri.UnescapeDataString(m.Groups["ref"].Value));
        return set;
    }

    /// <summary>Copy the referenced assets from <paramref name="srcRoot"/> into scope <paramref name="scope"/> under
    /// <paramref name="dstRoot"/> and point the HTML at the copies.</summary>
    public static void CopyReferencedInto(ImportTest test, string srcRoot, string dstRoot, string scope)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var srcAssets = Path.GetFullPath(AssetRoot(srcRoot)) + Path.DirectorySeparatorChar;
        foreach (var rel in ReferencedAssets(test))
        {
            var src = Path.GetFullPath(Path.Combine(srcAssets, rel));
            if (!src.StartsWith(srcAssets, StringComparison.OrdinalIgnoreCase) || !File.Exists(src)) continue;
            var inScope = InScope(rel, test.AssetScope);
            var dst = Path.Combine(DirOf(dstRoot, scope), inScope);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            if (!string.Equals(Path.GetFullPath(dst), src, StringComparison.OrdinalIgnoreCase)) File.Copy(src, dst, true);
            map[rel] = scope + "/" + inScope.Replace('\\', '/');
        }
        Rewrite(test, map);
    }

    public static void DeleteScope(string root, string scope)
    {
        if (string.IsNullOrWhiteSpace(scope) || scope.Contains("..") || Path.IsPathRooted(scope)) return;
        var dir = DirOf(root, scope);
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { /* a locked file leaves the folder */ }
    }

    /// <summary>Move scope <paramref name="oldScope"/> to <paramref name="newScope"/> under <paramref name="root"/>,
    /// rewriting the test's references; returns the new scope.</summary>
    public static string Rename(ImportTest test, string root, string? oldScope, string newScope)
    {
        if (string.IsNullOrEmpty(oldScope) || oldScope == newScope) return newScope;
        var from = DirOf(root, oldScope);
        var to = DirOf(root, newScope);
        if (Directory.Exists(from))
        {
            if (Directory.Exists(to)) Directory.Delete(to, true);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            Directory.Move(from, to);
        }
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rel in ReferencedAssets(test))
            if (rel.StartsWith(oldScope + "/", StringComparison.OrdinalIgnoreCase))
                map[rel] = newScope + "/" + rel[(oldScope.Length + 1)..];
        Rewrite(test, map);
        return newScope;
    }

    private static string InScope(string rel, string? scope) =>
        !string.IsNullOrEmpty(scope) && rel.StartsWith(scope + "/", StringComparison.OrdinalIgnoreCase) ? rel[(scope.Length + 1)..] : rel;

    private static void Rewrite(ImportTest test, Dictionary<string, string> map)
    {
        if (map.Count == 0) return;
        TestImporter.RewriteHtml(test, html => string.IsNullOrEmpty(html) ? html! : AssetRef.Replace(html, m =>
            map.TryGetValue(Uri.UnescapeDataString(m.Groups["ref"].Value), out var to)
                ? $"{m.Groups["attr"].Value}{m.Groups["eq"].Value}{m.Groups["q"].Value}assets/{string.Join('/', to.Split('/').Select(Uri.EscapeDataString))}{m.Groups["q"].Value}"
                : m.Value));
    }

    private static IEnumerable<string> Htmls(ImportTest test)
    {
        IEnumerable<string?> Q(ImportQuestion q) =>
            new[] { q.HtmlContent, q.Note }.Concat(q.Answers.SelectMany(a => new[] { a.HtmlContent, a.Note }))
                .Concat(q.InverseParent.SelectMany(Q));
        return test.Questions.SelectMany(Q).Concat(test.Parts.Select(p => p.Html)).Where(h => !string.IsNullOrEmpty(h))!;
    }
}

/// <summary>File names for stored media.</summary>
public static class MediaFileName
{
    /// <summary>A file-system and URL safe form of <paramref name="fileName"/> that is not yet in
    /// <paramref name="used"/>; it is added to the set.</summary>
    public static string SafeUnique(string fileName, HashSet<string> used)
    {
        var bad = Path.GetInvalidFileNameChars();
        var safe = new string((fileName ?? "").Select(c => bad.Contains(c) || char.IsWhiteSpace(c) || "\"'<>#?%&/\\:".Contains(c) ? '_' : c).ToArray()).Trim('.', '_');
        if (safe.Length == 0) safe = "file";
        var stem = Path.GetFileNameWithoutExtension(safe);
        var ext = Path.GetExtension(safe);
        var name = safe;
        for (int i = 1; !used.Add(name); i++) name = $"{stem}_{i}{ext}";
        return name;
    }
}
