/*
 * Serializes an ImportTest into a .tpk package. Asset references that resolve to existing files
 * under the asset root are copied into the ZIP under flat names. A cloned test has its HTML
 * rewritten to those names before questions.json and tests.json are written, so the caller's
 * object stays unchanged. With a password, the ZIP is built in a temp file, handed to
 * TpkCrypto.EncryptZip, and the temp file is deleted.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Text.RegularExpressions;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.Core.FormatImport;

/// <summary>
/// Serialize a unified <see cref="ImportTest"/> back to a .tpk package: <c>questions.json</c>
/// + <c>tests.json</c> + the referenced asset files under bare names, then optionally encrypt with the shared TPK cipher.
/// </summary>
public static class TpkWriter
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    public static void Write(ImportTest test, string assetRootDir, string outPath, string? password = null)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Without a password the ZIP is written straight to outPath, so tmp equals outPath and the
        // finally block leaves it in place.
        var tmp = (password is { Length: > 0 })
            ? Path.Combine(Path.GetTempPath(), "tpkw_" + Guid.NewGuid().ToString("N") + ".zip")
            : outPath;
        try
        {
            BuildZip(test, assetRootDir, tmp);
            if (password is { Length: > 0 })
            {
                // The old output is removed before encryption starts, so a failed encryption
                // leaves no earlier package at outPath.
                if (File.Exists(outPath)) File.Delete(outPath);
                TpkCrypto.EncryptZip(tmp, outPath, password);
            }
        }
        finally
        {
            // The temp ZIP is removed even when building or encrypting throws, and a failed delete
            // is ignored so it cannot hide the original error.
            if (tmp != outPath) { try { File.Delete(tmp); } catch { } }
        }
    }

    private static void BuildZip(ImportTest test, string assetRootDir, string zipPath)
    {
        var root = TestAssetScope.AssetRoot(assetRootDir);
        // The two JSON names are reserved in the used-name set before any asset is named, so
        // SafeUnique receives them along with every name already given out.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "questions.json", "tests.json" };   // bare filenames inside package
        var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // imported ref -> bare
        foreach (var rel in TestAssetScope.ReferencedAssets(test))
        {
            var full = Path.GetFullPath(Path.Combine(root, rel));
            // References that resolve outside the root, or to missing files, are skipped, so their
            // HTML stays as written and no entry is added.
            if (!full.StartsWith(Path.GetFullPath(root + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) continue;
            if (!File.Exists(full)) continue;
            flat[rel] = MediaFileName.SafeUnique(Path.GetFileName(rel), names);
        }

        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var z = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        // Working on a JSON round-trip copy lets StripToBareNames change HTML fields without
        // touching the caller's test.
        var clone = Clone(test);
        StripToBareNames(clone, flat);
        // questions.json and tests.json
        using (var w = new StreamWriter(z.CreateEntry("questions.json").Open()))
            w.Write(JsonSerializer.Serialize(clone.Questions.Select(ToJQuestion).ToList(), JsonOpts));
        using (var w = new StreamWriter(z.CreateEntry("tests.json").Open()))
            w.Write(JsonSerializer.Serialize(ToTestGroup(clone), JsonOpts));
        // The entry name is the flat name picked above, matching what StripToBareNames put into
        // the HTML.
        foreach (var (imported, bare) in flat)
        {
            var full = Path.Combine(root, imported);
            using var dst = z.CreateEntry(bare).Open();
            using var src = File.OpenRead(full);
            src.CopyTo(dst);
        }
    }

    /// <summary>
    /// Select's index overload gives Id as a 1-based position in each list, so child questions are
    /// numbered again from 1 under their parent.
    /// </summary>
    private static object ToJQuestion(ImportQuestion q, int index) => new
    {
        Id = index + 1,
        Code = q.Code,
        HtmlContent = q.HtmlContent,
        QuestionType = q.QuestionType,
        DisplayType = q.DisplayType,
        ChildCols = q.ChildCols,
        MixChildren = q.MixChildren,
        Mixable = q.Mixable,
        QuestionGroup = q.QuestionGroup,
        Note = q.Note,
        Score = q.Score,
        AllowedChoices = q.AllowedChoices,
        Answers = q.Answers.Select(a => new
        {
            HtmlContent = a.HtmlContent, IsCorrected = a.IsCorrected, IsFixed = a.IsFixed,
            Score = a.Score, DisplayIndex = a.DisplayIndex, Note = a.Note, FillOptions = a.FillOptions
        }).ToList(),
        InverseParent = q.InverseParent.Select(ToJQuestion).ToList()
    };

    /// <summary>
    /// Duration and TimeMode are always written as zero; a part's Id is GroupKey when it parses as
    /// an int ("3" gives 3), otherwise its DisplayIndex.
    /// </summary>
    private static object ToTestGroup(ImportTest test) => new
    {
        Name = test.Name, Duration = 0.0, TimeMode = (sbyte)0,
        TimingScope = test.TimingScope, PartTimes = test.PartTimes, QuestionSec = test.QuestionSec,
        TestParts = test.Parts.Select(p => new
        {
            Id = int.TryParse(p.GroupKey, out var tp) ? tp : p.DisplayIndex, DisplayIndex = p.DisplayIndex,
            HtmlContent = p.Html, Score = p.Score, Duration = p.Duration,
            QuestionType = p.QuestionType, LayoutCols = p.LayoutCols,
            Fixed = p.FixedOrder
        }).ToList()
    };

    // Change hrefs/srcs in the HTML fragments into bare asset names
    private static void StripToBareNames(ImportTest test, Dictionary<string, string> flat)
    {
        // With no assets copied there is nothing to rewrite, so the regex is not built.
        if (flat.Count == 0) return;
        var rx = new Regex(@"(?<attr>src|href)(?<eq>\s*=\s*)(?<q>[""'])assets/(?<ref>.*?)\k<q>",
            RegexOptions.IgnoreCase);
        string F(string? html)
        {
            if (string.IsNullOrEmpty(html)) return html!;
            return rx.Replace(html, m =>
            {
                // The reference is unescaped before lookup, so it matches the key used for the
                // copied file; unmatched references are returned unchanged.
                var r = Uri.UnescapeDataString(m.Groups["ref"].Value);
                return flat.TryGetValue(r, out var bare)
                    ? $"{m.Groups["attr"].Value}{m.Groups["eq"].Value}{m.Groups["q"].Value}{bare}{m.Groups["q"].Value}"
                    : m.Value;
            });
        }
        // Walks question and answer HTML and notes, recursing into child questions at any depth,
        // and afterwards the part HTML.
        void Walk(ImportQuestion q)
        {
            q.HtmlContent = F(q.HtmlContent);
            q.Note = F(q.Note);
            foreach (var a in q.Answers) { a.HtmlContent = F(a.HtmlContent); a.Note = F(a.Note); }
            foreach (var c in q.InverseParent) Walk(c);
        }
        foreach (var q in test.Questions) Walk(q);
        foreach (var p in test.Parts) p.Html = F(p.Html);
    }

    private static ImportTest Clone(ImportTest t) =>
        JsonSerializer.Deserialize<ImportTest>(JsonSerializer.Serialize(t, JsonOpts), JsonOpts)!;
}
