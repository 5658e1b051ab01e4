/*
 * Packs an ImportTest and its referenced asset files into a .tpk zip, encrypted when a password is
 * given. BuildZip keeps the assets that resolve inside the asset root and gives each a flat file
 * name. It then rewrites src/href attributes in a JSON clone of the test to those names and writes
 * questions.json, tests.json and the asset files as zip entries. Write either builds the zip
 * directly at outPath, or builds it in the temp folder, passes it to TpkCrypto.EncryptZip and
 * deletes the temporary zip afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.Core.FormatImport;

/// <summary>Ghi đề thi ra gói .tpk (zip, tùy chọn mã hóa bằng mật khẩu).</summary>
public static class TpkWriter
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    public static void Write(ImportTest test, string assetRootDir, string outPath, string? password = null)
    {
        string? outDir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);

        bool encrypt = !string.IsNullOrEmpty(password);
        // Without a password the zip is the final output. With one, the plain zip exists only as a
        // temp file, which the finally block removes even if encryption throws.
        string zipPath = encrypt
            ? Path.Combine(Path.GetTempPath(), "tpkw_" + Guid.NewGuid().ToString("N") + ".zip")
            : outPath;
        try
        {
            BuildZip(test, assetRootDir, zipPath);
            if (encrypt)
            {
                if (File.Exists(outPath)) File.Delete(outPath);
                TpkCrypto.EncryptZip(zipPath, outPath, password!, 1024 * 1024);
            }
        }
        finally
        {
            if (zipPath != outPath)
            {
                try { File.Delete(zipPath); } catch { }
            }
        }
    }

    private static void BuildZip(ImportTest test, string assetRootDir, string zipPath)
    {
        string root = TestAssetScope.AssetRoot(assetRootDir);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var flat = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The trailing separator keeps sibling folders from matching. With root /data/a the prefix
        // is /data/a/, so a path resolving to /data/ab/x.png is skipped.
        string rootPrefix = Path.GetFullPath(root + Path.DirectorySeparatorChar);
        foreach (string rel in TestAssetScope.ReferencedAssets(test))
        {
            string full = Path.GetFullPath(Path.Combine(root, rel));
            // Assets that resolve outside the root or don't exist are left out of flat, so their
            // references stay unchanged in the exported HTML.
            if (full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                flat[rel] = MediaFileName.SafeUnique(Path.GetFileName(rel), usedNames);
        }

        if (File.Exists(zipPath)) File.Delete(zipPath);
        using ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

        // The rewrite works on a JSON round-trip copy, so the caller's test keeps its original
        // asset paths.
        ImportTest copy = Clone(test);
        StripToBareNames(copy, flat);

        using (var w = new StreamWriter(zip.CreateEntry("questions.json").Open()))
            w.Write(JsonSerializer.Serialize(copy.Questions.Select<ImportQuestion, object>(ToJQuestion).ToList(), JsonOpts));

        using (var w = new StreamWriter(zip.CreateEntry("tests.json").Open()))
            w.Write(JsonSerializer.Serialize<object>(ToTestGroup(copy), JsonOpts));

        foreach (var (rel, name) in flat)
        {
            string src = Path.Combine(root, rel);
            using Stream entry = zip.CreateEntry(name).Open();
            using FileStream input = File.OpenRead(src);
            input.CopyTo(entry);
        }
    }

    /// <summary>
    /// The indexed Select gives top-level questions a 1-based Index. Children recurse through the
    /// same method, so each child's Index is its 1-based position among its siblings.
    /// </summary>
    private static object ToJQuestion(ImportQuestion q, int index) => new
    {
        Index = index + 1,
        q.Code,
        q.HtmlContent,
        q.QuestionType,
        q.DisplayType,
        q.ChildCols,
        q.MixChildren,
        q.Mixable,
        q.QuestionGroup,
        q.Note,
        q.Score,
        q.AllowedChoices,
        Answers = q.Answers.Select(a => new
        {
            a.HtmlContent,
            a.IsCorrected,
            a.IsFixed,
            a.Score,
            a.DisplayIndex,
            a.Note,
            a.FillOptions
        }).ToList(),
        Children = q.InverseParent.Select<ImportQuestion, object>(ToJQuestion).ToList()
    };

    /// <summary>
    /// TotalScore and Status are written as constant zeros. A part's Group is its GroupKey when
    /// that parses as an integer and otherwise its DisplayIndex: GroupKey "3" gives 3, while
    /// GroupKey "A" with DisplayIndex 2 gives 2.
    /// </summary>
    private static object ToTestGroup(ImportTest test) => new
    {
        test.Name,
        TotalScore = 0d,
        Status = (sbyte)0,
        test.TimingScope,
        test.PartTimes,
        test.QuestionSec,
        Parts = test.Parts.Select(p => new
        {
            Group = int.TryParse(p.GroupKey, out int g) ? g : p.DisplayIndex,
            p.DisplayIndex,
            p.Html,
            p.Score,
            p.Duration,
            p.QuestionType,
            p.LayoutCols,
            p.FixedOrder
        }).ToList()
    };

    /// <summary>Đổi src/href "assets/..." thành tên tệp phẳng trong gói.</summary>
    private static void StripToBareNames(ImportTest test, Dictionary<string, string> flat)
    {
        // With no collected assets there is nothing to map, so all HTML is left as it is.
        if (flat.Count == 0) return;
        // Matches src or href, any spacing around "=", and a quoted value starting with "assets/",
        // ending at the same quote character that opened it.
        var rx = new Regex("(?<attr>src|href)(?<eq>\\s*=\\s*)(?<q>[\"'])assets/(?<ref>.*?)\\k<q>", RegexOptions.IgnoreCase);

        string? Rewrite(string? html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            return rx.Replace(html, m =>
            {
                // The path after "assets/" is percent-decoded before lookup. For example,
                // src="assets/img%201.png" looks up the key "img 1.png" and, if mapped, becomes
                // src="<flat name>", keeping the attribute, spacing and quote style.
                string rel = Uri.UnescapeDataString(m.Groups["ref"].Value);
                // References that are not in flat are returned exactly as matched.
                if (!flat.TryGetValue(rel, out string? bare)) return m.Value;
                return $"{m.Groups["attr"].Value}{m.Groups["eq"].Value}{m.Groups["q"].Value}{bare}{m.Groups["q"].Value}";
            });
        }

        // Walks answers and child questions recursively, so nested HTML is rewritten too. Null
        // fields stay null.
        void RewriteQuestion(ImportQuestion q)
        {
            q.HtmlContent = Rewrite(q.HtmlContent)!;
            q.Note = Rewrite(q.Note)!;
            foreach (ImportAnswer a in q.Answers)
            {
                a.HtmlContent = Rewrite(a.HtmlContent)!;
                a.Note = Rewrite(a.Note)!;
            }
            foreach (ImportQuestion child in q.InverseParent)
                RewriteQuestion(child);
        }

        foreach (ImportQuestion q in test.Questions)
            RewriteQuestion(q);
        // Part HTML goes through the same rewrite as question and answer HTML.
        foreach (ImportPart p in test.Parts)
            p.Html = Rewrite(p.Html)!;
    }

    private static ImportTest Clone(ImportTest t) =>
        JsonSerializer.Deserialize<ImportTest>(JsonSerializer.Serialize(t, JsonOpts), JsonOpts)!;
}
