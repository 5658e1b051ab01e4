/*
 * Turns a Word document, an encrypted .tpk package, or a QTI 2.1 file or zip into an ImportTest
 * whose media live in a new import scope folder under root. Each importer creates that scope
 * before it reads anything. It copies extracted media into the scope and points the test's
 * src/href values at the copies. On any exception it deletes the scope and rethrows, so a failed
 * import leaves no media behind. QTI items are ordered by their assessmentTest, converted into
 * single or group questions by QtiItem and FillChoice, and then numbered depth-first. RewriteHtml
 * is the shared walk over every HTML field of a test, and TestAssetScope uses it as well.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.WordImport;

namespace ZalbeTra.Server.Core.FormatImport;

/// <summary>Kết quả đọc gói .tpk: đề (tài nguyên trong một phạm vi mới) và cảnh báo.</summary>
public sealed record TpkImportResult(ImportTest Test, IReadOnlyList<string> Warnings, double DurationMinutes);

/// <summary>Kết quả đọc gói QTI: đề, cảnh báo, thời lượng (phút, 0 = không có) và danh sách nhãn.</summary>
public sealed record QtiImportResult(ImportTest Test, IReadOnlyList<string> Warnings, double DurationMinutes, IReadOnlyList<string> Tags);

/// <summary>
/// Đọc đề từ Word / .tpk / QTI vào <see cref="ImportTest"/>. Tài nguyên được chép vào một phạm vi tạm mới dưới
/// <c>root</c> (<see cref="TestAssetScope.NewImportScope"/>), ghi vào <see cref="ImportTest.AssetScope"/>; lỗi thì
/// phạm vi tạm bị xoá và Exception.Message là thông báo cho người dùng.
/// </summary>
public static class TestImporter
{
    /// <summary>
    /// The Word parser writes media straight into the scope passed to it. This method only records
    /// that scope on the test, defaults the name to the file name, and rejects a result with no
    /// questions.
    /// </summary>
    public static async Task<ImportTest> WordAsync(string docxPath, string root)
    {
        var scope = TestAssetScope.NewImportScope();
        try
        {
            var test = await new WordImportService().ParseAsync(docxPath, root, scope);
            test.AssetScope = scope;
            if (string.IsNullOrWhiteSpace(test.Name)) test.Name = Path.GetFileNameWithoutExtension(docxPath);
            // Throwing inside the try also sends this case through the scope cleanup below, unlike
            // the .tpk importer, where zero questions is only a warning.
            if (test.Questions.Count == 0) throw new InvalidDataException("Không tìm thấy câu hỏi nào (mỗi câu bắt đầu bằng “Câu 1”, “Câu 2”…).");
            return test;
        }
        catch { TestAssetScope.DeleteScope(root, scope); throw; }
    }

    // ------------------------------------------------------------------ TPK

    private static readonly JsonSerializerOptions TpkJson = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// Shape of tests.json. When that entry is absent the defaults apply: null name, zero duration,
    /// no timing values and no parts.
    /// </summary>
    private sealed class TpkTestGroup
    {
        public string? Name { get; set; }
        public double Duration { get; set; }
        public int TimingScope { get; set; }
        public string? PartTimes { get; set; }
        public int QuestionSec { get; set; }
        public List<TpkPart>? TestParts { get; set; }
    }

    private sealed class TpkPart
    {
        public int Id { get; set; }
        public int DisplayIndex { get; set; }
        public string? HtmlContent { get; set; }
        /// <summary>
        /// Kept as a raw JsonElement because the score may arrive as either a JSON string or a
        /// number; it is turned into text when the parts are mapped below.
        /// </summary>
        public JsonElement Score { get; set; }
        public float Duration { get; set; }
        public sbyte QuestionType { get; set; }
        public int LayoutCols { get; set; }
        public bool Fixed { get; set; }
    }

    /// <summary>Đọc gói .tpk do <see cref="TpkWriter"/> ghi (questions.json + tests.json + tệp phương tiện tên trần).</summary>
    public static Task<TpkImportResult> TpkAsync(string tpkPath, string password, string root) => Task.Run(() =>
    {
        // A unique temporary folder for the decrypted zip; the finally block deletes it whether
        // the import succeeds or fails.
        var work = Path.Combine(Path.GetTempPath(), "tpkr_" + Guid.NewGuid().ToString("N"));
        var scope = TestAssetScope.NewImportScope();
        try
        {
            // The password is handed to TpkCrypto together with the work folder, and the zip it
            // returns is read from disk.
            var zipPath = TpkCrypto.DecryptToZip(tpkPath, password, work);
            using var zip = ZipFile.OpenRead(zipPath);
            // questions.json is required, but a null deserialization result becomes an empty list.
            var qEntry = zip.GetEntry("questions.json") ?? throw new InvalidDataException("Gói .tpk thiếu questions.json.");
            List<ImportQuestion> questions;
            using (var s = qEntry.Open()) questions = JsonSerializer.Deserialize<List<ImportQuestion>>(s, TpkJson) ?? new();
            TpkTestGroup group = new();
            if (zip.GetEntry("tests.json") is { } tEntry)
                using (var s = tEntry.Open()) group = JsonSerializer.Deserialize<TpkTestGroup>(s, TpkJson) ?? new();

            // Part Id becomes GroupKey in invariant culture. A string Score is kept as is, a
            // numeric one keeps its raw JSON text (2.5 stays "2.5"), and any other kind becomes
            // null.
            var test = new ImportTest
            {
                Name = group.Name, Questions = questions, TimingScope = group.TimingScope,
                PartTimes = group.PartTimes, QuestionSec = group.QuestionSec,
                Parts = (group.TestParts ?? new()).Select(p => new ImportPart
                {
                    DisplayIndex = p.DisplayIndex, GroupKey = p.Id.ToString(CultureInfo.InvariantCulture), Html = p.HtmlContent,
                    Score = p.Score.ValueKind switch { JsonValueKind.String => p.Score.GetString(), JsonValueKind.Number => p.Score.GetRawText(), _ => null },
                    Duration = p.Duration, QuestionType = p.QuestionType, LayoutCols = p.LayoutCols, FixedOrder = p.Fixed
                }).ToList()
            };
            var warnings = new List<string>();
            // An empty package still imports, with a warning for the user.
            if (test.Questions.Count == 0) warnings.Add("Gói .tpk không có câu hỏi nào.");

            // Media sit at the zip root under bare names: copy them into the new scope and point the HTML at them.
            var dir = TestAssetScope.DirOf(root, scope);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only entries at the zip root are treated as media. Entries with a folder in the
            // path, a "..", an empty name or one of the two JSON names are skipped.
            foreach (var e in zip.Entries)
            {
                if (string.IsNullOrEmpty(e.Name) || e.FullName.Contains('/') || e.FullName.Contains('\\')
                    || e.Name is "questions.json" or "tests.json" || e.FullName.Contains("..")) continue;
                Directory.CreateDirectory(dir);
                // Names are sanitized and made unique without regard to case. For example, "a
                // b.png" becomes "a_b.png", and a later entry "a_b.png" then becomes "a_b_1.png".
                var name = MediaFileName.SafeUnique(e.Name, used);
                e.ExtractToFile(Path.Combine(dir, name), true);
                // Keyed by the original entry name so that HTML references, which use that name,
                // can find the stored copy.
                map[e.Name] = name;
            }
            // Reference values are URL-decoded before lookup, so "a%20b.png" matches the entry "a
            // b.png" and becomes "assets/<scope>/a_b.png". Values with no match return null and
            // stay unchanged.
            RewriteRefs(test, v => map.TryGetValue(Uri.UnescapeDataString(v), out var n) ? TestAssetScope.PrefixOf(scope) + "/" + Uri.EscapeDataString(n) : null);
            test.AssetScope = scope;
            return new TpkImportResult(test, warnings, group.Duration);
        }
        catch { TestAssetScope.DeleteScope(root, scope); throw; }
        finally { try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { } }
    });

    /// <summary>
    /// Captures the attribute name, spacing, quote and value so a replacement can rebuild the
    /// attribute with the same quote. A value cannot contain either quote character.
    /// </summary>
    private static readonly Regex RefRx = new(@"(?<attr>src|href)(?<eq>\s*=\s*)(?<q>[""'])(?<v>[^""']*)\k<q>", RegexOptions.IgnoreCase);

    /// <summary>Rewrite every src/href whose value <paramref name="map"/> knows (null = leave it).</summary>
    private static void RewriteRefs(ImportTest test, Func<string, string?> map)
        => RewriteHtml(test, html => string.IsNullOrEmpty(html) ? html! : RefRx.Replace(html, m =>
            map(m.Groups["v"].Value) is { } to ? $"{m.Groups["attr"].Value}{m.Groups["eq"].Value}{m.Groups["q"].Value}{to}{m.Groups["q"].Value}" : m.Value));

    /// <summary>Pass every HTML of a test (questions, answers, notes, parts) through <paramref name="F"/>.</summary>
    internal static void RewriteHtml(ImportTest test, Func<string?, string> F)
    {
        // Recurses through child questions, so the members of a group question are rewritten too.
        void Walk(ImportQuestion q)
        {
            q.HtmlContent = F(q.HtmlContent);
            q.Note = F(q.Note);
            foreach (var a in q.Answers) { a.HtmlContent = F(a.HtmlContent); a.Note = F(a.Note); }
            foreach (var c in q.InverseParent) Walk(c);
        }
        // F receives null for fields that are missing, and whatever it returns replaces the field.
        foreach (var q in test.Questions) Walk(q);
        foreach (var p in test.Parts) p.Html = F(p.Html);
    }

    // ------------------------------------------------------------------ QTI

    private static readonly XNamespace ImsCp = "http://www.imsglobal.org/xsd/imscp_v1p1";

    /// <summary>
    /// Đọc QTI 2.1 (một tệp .xml hoặc gói .zip có imsmanifest.xml): choiceInteraction (một / nhiều đáp án),
    /// textEntryInteraction (điền), extendedTextInteraction (tự luận). Một mục có nhiều tương tác thành câu
    /// chùm. Thời lượng lấy từ timeLimits@maxTime của assessmentTest, nhãn từ từ khoá trong manifest.
    /// </summary>
    public static Task<QtiImportResult> QtiAsync(string path, string root) => Task.Run(() =>
    {
        // The scope is stored on the test from the start, and the name defaults to the file name
        // until an assessmentTest title overrides it.
        var scope = TestAssetScope.NewImportScope();
        var test = new ImportTest { AssetScope = scope, Name = Path.GetFileNameWithoutExtension(path) };
        var warnings = new List<string>();
        var tags = new List<string>();
        double minutes = 0;
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps a resolved zip entry path to its rewritten URL, so a file referenced from several
        // places is extracted only once.
        var copied = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var dir = TestAssetScope.DirOf(root, scope);
        try
        {
            // The zip stays open while items are converted, because media are extracted lazily by
            // Media; the inner finally closes it before the result is returned.
            ZipArchive? zip = null;
            try
            {
                var docs = new List<(string Name, XDocument Doc)>();
                if (IsZip(path))
                {
                    zip = ZipFile.OpenRead(path);
                    var manifest = zip.GetEntry("imsmanifest.xml");
                    IEnumerable<string> names;
                    if (manifest != null)
                    {
                        XDocument mdoc;
                        using (var s = manifest.Open()) mdoc = XDocument.Load(s);
                        // Each keyword's text comes from a nested string element if there is one,
                        // otherwise from the keyword itself. It is trimmed, and empty or repeated
                        // tags are dropped.
                        tags.AddRange(mdoc.Descendants().Where(e => e.Name.LocalName == "keyword")
                            .Select(k => (k.Descendants().FirstOrDefault(x => x.Name.LocalName == "string")?.Value ?? k.Value).Trim())
                            .Where(k => k.Length > 0).Distinct());
                        // Without a manifest, every .xml entry in the zip is loaded, and each is
                        // classified by its root element below.
                        names = mdoc.Descendants().Where(e => e.Name.LocalName == "resource")
                            .Select(r => (string?)r.Attribute("href")).Where(h => h != null && h.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))!;
                    }
                    else names = zip.Entries.Where(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).Select(e => e.FullName);
                    foreach (var n in names.Distinct())
                    {
                        var e = zip.GetEntry(n);
                        // A manifest resource that is missing from the zip produces a warning, not
                        // a failure.
                        if (e == null) { warnings.Add("Thiếu tệp " + n + "."); continue; }
                        using var s = e.Open();
                        docs.Add((n, XDocument.Load(s)));
                    }
                }
                else docs.Add((Path.GetFileName(path), XDocument.Load(path)));

                // assessmentTest first: its order and time limit.
                var order = new List<string>();
                // If several assessmentTest documents are present, their item orders are appended
                // one after another, and the last title and time limit found win.
                foreach (var (name, d) in docs.Where(x => x.Doc.Root?.Name.LocalName == "assessmentTest"))
                {
                    if (!string.IsNullOrWhiteSpace((string?)d.Root!.Attribute("title"))) test.Name = (string)d.Root!.Attribute("title")!;
                    var max = d.Root.Descendants().FirstOrDefault(e => e.Name.LocalName == "timeLimits")?.Attribute("maxTime");
                    // maxTime is in seconds; for example, 5400 gives 90 minutes. The value stays 0
                    // when there is no limit.
                    if (max != null && double.TryParse(max.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var sec)) minutes = sec / 60;
                    // Item hrefs are resolved against the test file's folder so they compare equal
                    // to the entry names held in docs.
                    order.AddRange(d.Root.Descendants().Where(e => e.Name.LocalName == "assessmentItemRef")
                        .Select(r => Combine(name, (string?)r.Attribute("href") ?? "")));
                }
                var items = docs.Where(x => x.Doc.Root?.Name.LocalName == "assessmentItem").ToList();
                if (order.Count > 0)
                    items = items.OrderBy(x => order.IndexOf(x.Name) is var i && i >= 0 ? i : int.MaxValue).ToList();
                // Thrown inside the outer try, so the empty scope is deleted too.
                if (items.Count == 0) throw new InvalidDataException("Không tìm thấy assessmentItem nào trong tệp QTI.");

                foreach (var (name, d) in items)
                {
                    // Absolute URLs (anything with ':'), rooted paths, and every reference in a
                    // plain .xml import are returned unchanged.
                    string Media(string src)
                    {
                        if (zip == null || src.Contains(':') || src.StartsWith('/')) return src;
                        var full = Combine(name, src);
                        if (copied.TryGetValue(full, out var done)) return done;
                        var e = zip.GetEntry(full);
                        // A missing media file is reported and its reference is left as written.
                        if (e == null) { warnings.Add("Thiếu tệp " + full + "."); return src; }
                        Directory.CreateDirectory(dir);
                        var file = MediaFileName.SafeUnique(e.Name, used);
                        e.ExtractToFile(Path.Combine(dir, file), true);
                        return copied[full] = TestAssetScope.PrefixOf(scope) + "/" + Uri.EscapeDataString(file);
                    }
                    // QtiItem returns null for an item without an itemBody; that item is skipped
                    // after a warning.
                    var q = QtiItem(d.Root!, Media, warnings);
                    if (q != null) test.Questions.Add(q);
                }
                // Ids are assigned parent before children. A group with two children followed by
                // one single question is numbered 1, 2, 3, 4.
                int id = 0;
                void Number(ImportQuestion q) { q.Id = ++id; foreach (var c in q.InverseParent) Number(c); }
                foreach (var q in test.Questions) Number(q);
            }
            finally { zip?.Dispose(); }
            return new QtiImportResult(test, warnings, minutes, tags);
        }
        catch { TestAssetScope.DeleteScope(root, scope); throw; }
    });

    /// <summary>
    /// Detects a zip by its first two bytes "PK". An empty or one-byte file reads -1 and counts as
    /// plain XML.
    /// </summary>
    private static bool IsZip(string path)
    {
        using var fs = File.OpenRead(path);
        return fs.ReadByte() == 'P' && fs.ReadByte() == 'K';
    }

    /// <summary>
    /// Resolves rel against the folder of baseEntry. For example, "items/q1.xml" with
    /// "../img/a.png" gives "img/a.png". A ".." above the root is dropped, and the result is
    /// URL-decoded to match entry names.
    /// </summary>
    private static string Combine(string baseEntry, string rel)
    {
        var dir = baseEntry.Contains('/') ? baseEntry[..(baseEntry.LastIndexOf('/') + 1)] : "";
        var parts = new List<string>();
        foreach (var p in (dir + rel.Replace('\\', '/')).Split('/'))
        {
            if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (p.Length > 0 && p != ".") parts.Add(p);
        }
        return Uri.UnescapeDataString(string.Join('/', parts));
    }

    /// <summary>
    /// Only these interaction kinds are converted; any other element in the body stays as content.
    /// </summary>
    private static readonly HashSet<string> Interactions = new() { "choiceInteraction", "textEntryInteraction", "extendedTextInteraction" };

    private static ImportQuestion? QtiItem(XElement item, Func<string, string> media, List<string> warnings)
    {
        var title = (string?)item.Attribute("title") ?? (string?)item.Attribute("identifier") ?? "";
        var body = item.Elements().FirstOrDefault(e => e.Name.LocalName == "itemBody");
        if (body == null) { warnings.Add($"Mục “{title}” không có itemBody."); return null; }
        // Keyed by identifier. Two declarations with the same identifier make ToDictionary throw,
        // which fails the whole import.
        var responses = item.Elements().Where(e => e.Name.LocalName == "responseDeclaration")
            .ToDictionary(r => (string?)r.Attribute("identifier") ?? "", r => r);
        // Defaults to 1. The first SCORE or MAXSCORE declaration that has a value replaces it, and
        // only if the value parses as positive.
        float score = 1;
        var scoreDecl = item.Elements().FirstOrDefault(e => e.Name.LocalName == "outcomeDeclaration" && ((string?)e.Attribute("identifier") is "SCORE" or "MAXSCORE")
            && e.Descendants().Any(v => v.Name.LocalName == "value"));
        if (scoreDecl != null && float.TryParse(scoreDecl.Descendants().First(v => v.Name.LocalName == "value").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var sv) && sv > 0)
            score = sv;

        var inters = body.Descendants().Where(e => Interactions.Contains(e.Name.LocalName)).ToList();
        // An item with no supported interaction falls through to the essay branch below, where its
        // whole body becomes the question text.
        if (inters.Count == 0) { warnings.Add($"Mục “{title}” không có tương tác được hỗ trợ — nhập như câu tự luận."); }
        // Inline text entries in one sentence form one fill-in question with several blanks.
        bool allText = inters.Count > 0 && inters.All(i => i.Name.LocalName == "textEntryInteraction");
        // A single interaction, or any number of text entries only, gives one question; a mix of
        // several interactions gives a group.
        if (inters.Count <= 1 || allText)
        {
            var q = new ImportQuestion { Score = score };
            if (allText)
            {
                // Each blank becomes one correct answer listing its accepted spellings, joined by
                // "|". Correct values come first, then mapEntry keys, with case-sensitive
                // de-duplication; for example, "Paris", "paris", "Paris" gives "Paris|paris".
                q.QuestionType = 3;
                foreach (var ti in inters)
                {
                    var values = Correct(responses, ti);
                    var mapped = responses.TryGetValue((string?)ti.Attribute("responseIdentifier") ?? "", out var rd)
                        ? rd.Descendants().Where(e => e.Name.LocalName == "mapEntry").Select(m => (string?)m.Attribute("mapKey") ?? "") : Enumerable.Empty<string>();
                    var all = values.Concat(mapped).Where(v => v.Length > 0).Distinct().ToList();
                    q.Answers.Add(new ImportAnswer { HtmlContent = Enc(string.Join("|", all)), IsCorrected = true, DisplayIndex = q.Answers.Count + 1 });
                    // Mutates the item XML so the body rendered next shows dots where each blank
                    // was.
                    ti.ReplaceWith(new XText(" ........ "));
                }
                q.HtmlContent = Html(body.Nodes(), media);
            }
            else if (inters.Count == 1 && inters[0].Name.LocalName == "choiceInteraction") FillChoice(q, inters[0], responses, media, removeFrom: body);
            else
            {
                // Used for a lone extendedTextInteraction or an item without interactions; the
                // interactions are removed so only the surrounding body remains.
                q.QuestionType = 4;
                inters.ForEach(i => i.Remove());
                q.HtmlContent = Html(body.Nodes(), media);
            }
            return q;
        }
        // Several interactions: a passage with one child per interaction.
        var group = new ImportQuestion { QuestionType = 6 };
        // The item score is split evenly across the children; 3 interactions on a score of 1 gives
        // each child about 0.333.
        foreach (var i in inters)
        {
            var child = new ImportQuestion { Score = score / inters.Count };
            if (i.Name.LocalName == "choiceInteraction") FillChoice(child, i, responses, media, null);
            else if (i.Name.LocalName == "textEntryInteraction")
            {
                child.QuestionType = 3;
                // In a group, a text entry gets a placeholder stem, and only its correctResponse
                // values are accepted, not its mapEntry keys.
                child.HtmlContent = "<p>........</p>";
                child.Answers.Add(new ImportAnswer { HtmlContent = Enc(string.Join("|", Correct(responses, i))), IsCorrected = true, DisplayIndex = 1 });
            }
            else { child.QuestionType = 4; child.HtmlContent = Html(i.Elements().Where(e => e.Name.LocalName == "prompt").SelectMany(e => e.Nodes()), media); }
            group.InverseParent.Add(child);
            // Removing each interaction leaves only the shared passage in the body that becomes
            // the group's HTML.
            i.Remove();
        }
        group.HtmlContent = Html(body.Nodes(), media);
        return group;
    }

    private static void FillChoice(ImportQuestion q, XElement ci, Dictionary<string, XElement> responses, Func<string, string> media, XElement? removeFrom)
    {
        // Holds the identifiers of the correct choices, compared against each simpleChoice
        // identifier.
        var correct = Correct(responses, ci).ToHashSet();
        var prompt = ci.Elements().FirstOrDefault(e => e.Name.LocalName == "prompt");
        foreach (var c in ci.Elements().Where(e => e.Name.LocalName == "simpleChoice"))
            q.Answers.Add(new ImportAnswer
            {
                HtmlContent = Html(c.Nodes(), media), IsCorrected = correct.Contains((string?)c.Attribute("identifier") ?? ""),
                IsFixed = (string?)c.Attribute("fixed") == "true", DisplayIndex = q.Answers.Count + 1
            });
        // A missing or unparseable maxChoices counts as 1.
        int max = int.TryParse((string?)ci.Attribute("maxChoices"), out var m) ? m : 1;
        int nCorrect = q.Answers.Count(a => a.IsCorrected);
        // One allowed choice and at most one correct answer give a single-answer question.
        // Otherwise it is multiple-answer, allowing as many choices as there are correct ones, at
        // least 1; for example, maxChoices 4 with 2 correct allows 2.
        if (max == 1 && nCorrect <= 1) { q.QuestionType = 1; q.AllowedChoices = 1; }
        else { q.QuestionType = 2; q.AllowedChoices = (sbyte)Math.Max(1, nCorrect); }
        q.MixChildren = false;
        // Answers may be shuffled unless the interaction explicitly sets shuffle="false".
        q.Mixable = (string?)ci.Attribute("shuffle") != "false";
        var promptHtml = prompt != null ? Html(prompt.Nodes(), media) : "";
        // For a single question, the body text around the interaction comes first and the prompt
        // after it. Inside a group, the passage belongs to the parent, so only the prompt is used.
        if (removeFrom != null)
        {
            ci.Remove();
            q.HtmlContent = Html(removeFrom.Nodes(), media) + promptHtml;
        }
        else q.HtmlContent = promptHtml;
    }

    /// <summary>
    /// Trimmed values of every correctResponse child; an interaction whose responseIdentifier
    /// matches no declaration has none.
    /// </summary>
    private static IEnumerable<string> Correct(Dictionary<string, XElement> responses, XElement interaction) =>
        responses.TryGetValue((string?)interaction.Attribute("responseIdentifier") ?? "", out var rd)
            ? rd.Elements().Where(e => e.Name.LocalName == "correctResponse").SelectMany(c => c.Elements()).Select(v => v.Value.Trim())
            : Enumerable.Empty<string>();

    /// <summary>XHTML content of QTI as HTML without namespaces, media paths rewritten.</summary>
    private static string Html(IEnumerable<XNode> nodes, Func<string, string> media)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var n in nodes)
        {
            // Text is escaped again because XDocument has already decoded its entities.
            if (n is XText t) sb.Append(Enc(t.Value));
            else if (n is XElement e)
            {
                var name = e.Name.LocalName;
                // MathML is copied whole as XML, with namespaces removed, rather than rebuilt tag
                // by tag.
                if (name == "math") { sb.Append(StripNs(e)); continue; }
                sb.Append('<').Append(name);
                foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration))
                {
                    // Only src, href and data values go through the media mapper. On an object
                    // element, data is written out as src.
                    var v = a.Name.LocalName is "src" or "href" or "data" ? media(a.Value) : a.Value;
                    sb.Append(' ').Append(a.Name.LocalName == "data" && name == "object" ? "src" : a.Name.LocalName)
                      .Append("=\"").Append(Enc(v)).Append('"');
                }
                // These void elements are self-closed, and any children they have are not written.
                if (name is "img" or "br" or "hr") { sb.Append("/>"); continue; }
                sb.Append('>').Append(Html(e.Nodes(), media)).Append("</").Append(name).Append('>');
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// The ampersand is replaced first so the entities added afterwards are not escaped twice.
    /// Single quotes are left alone because Html always writes attributes in double quotes.
    /// </summary>
    private static string Enc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    private static string StripNs(XElement e)
    {
        // Works on a copy so renaming elements does not change the source document.
        var c = new XElement(e);
        foreach (var x in c.DescendantsAndSelf())
        {
            x.Name = x.Name.LocalName;
            x.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
        }
        return c.ToString(SaveOptions.DisableFormatting);
    }
}
