/*
 * Turns a Word test into an ImportTest, and can write any test it reads back out as a document of
 * labelled tables. Reading goes through the top-level body elements in order. HtmlWriter turns
 * each paragraph into a Para of formatted text pieces and objects such as pictures and equations.
 * FreeForm or TableForm then match the paragraph's plain text against the label patterns and drive
 * Builder, which holds the open part, passage, question and choice. Builder.Close fixes each
 * question's type once its lines end, and Finish names the test, types the parts and numbers the
 * questions. When HtmlWriter is given an equation list, it embeds pictures inline and keeps
 * equations as tokens, which ConvertToTableDocx later swaps back for the original Office Math.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.WordImport.Wmf;
using M = DocumentFormat.OpenXml.Math;

namespace ZalbeTra.Server.Core.WordImport;

/// <summary>
/// Reads a Word test (free form or table form) into an <see cref="ImportTest"/>, and writes the table form.
/// <para>Free form, one item per paragraph:</para>
/// <list type="bullet">
/// <item><c>PHẦN 1. …</c> starts a part; <c>Đoạn văn: …</c> starts a passage whose following questions are its
/// children, up to <c>Hết đoạn văn</c>, the next passage or the next part.</item>
/// <item><c>Câu 1 (0,5 điểm): …</c> starts a question (score optional, 1 by default); the paragraphs after it
/// are its text.</item>
/// <item><c>A. …</c>–<c>H. …</c> are choices (several may share a line, separated by tabs); the correct ones
/// are marked with <c>*</c> before the letter, or by an underlined or red letter. One correct choice makes a
/// single-choice question, more make a multiple-choice one.</item>
/// <item><c>a) …</c>–<c>h) …</c> are true/false statements, the true ones marked the same way.</item>
/// <item><c>Đáp án: x|y; z</c> makes a fill-in question: one blank per <c>;</c>, accepted variants split by
/// <c>|</c>. After choices it names the correct letters instead (<c>Đáp án: B</c>), after statements the
/// true/false marks in order (<c>Đáp án: Đ S Đ S</c>).</item>
/// <item>A question with none of these is an essay. <c>Lời giải: …</c> starts its note (solution).</item>
/// </list>
/// <para>Table form: one table per item whose first column holds the same labels (<c>Câu 1</c>,
/// <c>A</c>/<c>a</c>, <c>Đáp án</c>, <c>Lời giải</c>, <c>Đoạn văn</c>), the second the content, the third the
/// score (question row) or an <c>x</c> for a correct choice / true statement.</para>
/// Pictures go to the asset folder (WMF/EMF drawn to PNG, drawn shapes through <see cref="OfficeAutoShape"/>),
/// equations become MathML.
/// </summary>
public static class FossWordConverter
{
    public static ImportTest Convert(string docxPath, string assetDir, string assetPrefix)
    {
        using var doc = WordprocessingDocument.Open(docxPath, false);
        // With no equation list, the writer saves pictures as files under assetDir, links them as
        // assetPrefix/name, and turns equations into MathML; the document is closed when Convert
        // returns.
        var html = new HtmlWriter(doc.MainDocumentPart!, assetDir, assetPrefix, null);
        return Read(doc, html);
    }

    /// <summary>Writes the test of <paramref name="srcPath"/> in table form; returns the number of questions.</summary>
    public static int ConvertToTableDocx(string srcPath, string destPath)
    {
        // The source is read and closed before anything is written; only the cloned equations in
        // maths outlive it.
        ImportTest test;
        // Holds a deep clone of each equation met while reading; the token ⟦Mk⟧ left in the HTML
        // refers to index k of this list.
        var maths = new List<OpenXmlElement>();
        using (var doc = WordprocessingDocument.Open(srcPath, false))
            test = Read(doc, new HtmlWriter(doc.MainDocumentPart!, null, null, maths));

        // Builds the HTML of the whole table-form document, which HtmlToOpenXml later parses into
        // the new body.
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(test.Name)) sb.Append("<p><b>").Append(Enc(test.Name)).Append("</b></p>");
        // The question number runs across the whole test, passage children included: two
        // questions, then a passage of three, then one more are labelled Câu 1 to Câu 6.
        int n = 0;
        // The label and third column are plain text and get escaped; the content column is already
        // HTML and goes in as is, and an empty one becomes a non-breaking space.
        void Row(StringBuilder t, string label, string? content, string? third) =>
            t.Append("<tr><td style=\"width:80px\"><b>").Append(Enc(label)).Append("</b></td><td style=\"width:520px\">")
             .Append(string.IsNullOrEmpty(content) ? "&nbsp;" : content).Append("</td><td style=\"width:60px\">")
             .Append(Enc(third ?? "")).Append("</td></tr>");
        // Writes one table per question: the question row with its score written with up to three
        // decimals (0.5 gives "0.5", 1 gives "1"), then the answer rows, then the note row.
        void Question(ImportQuestion q)
        {
            var t = new StringBuilder("<table border=\"1\" style=\"width:100%\">");
            Row(t, "Câu " + (++n), q.HtmlContent, q.Score.ToString("0.###", CultureInfo.InvariantCulture));
            // For fill-in questions (type 3, set by Close when a key gave blanks), all blanks go
            // into one key row as plain text joined by "; ", so a blank stored as x|y reads back
            // as x|y. Other types get one lettered row per answer, lowercase for type 0 so the
            // reader treats them as statements again, with an x for a correct or true answer.
            if (q.QuestionType == 3)
                Row(t, "Đáp án", Enc(string.Join("; ", q.Answers.Select(a => PlainText(a.HtmlContent)))), null);
            else
                for (int i = 0; i < q.Answers.Count; i++)
                    Row(t, ((char)((q.QuestionType == 0 ? 'a' : 'A') + i)).ToString(), q.Answers[i].HtmlContent, q.Answers[i].IsCorrected ? "x" : "");
            if (!string.IsNullOrEmpty(q.Note)) Row(t, "Lời giải", q.Note, null);
            sb.Append(t).Append("</table><p></p>");
        }
        // Holds the group key of the part whose heading was written last, so each part's heading
        // appears once, before its first question.
        string? partKey = null;
        foreach (var q in test.Questions)
        {
            // A heading is written only when the question's group key names an existing part;
            // questions outside any part have a null key and get none.
            if (q.QuestionGroup != partKey && test.Parts.FirstOrDefault(p => p.GroupKey == q.QuestionGroup) is { } part)
            {
                partKey = q.QuestionGroup;
                // The heading uses the part's GroupKey, which Builder.Part sets to the part's
                // 1-based position, followed by the part's own HTML.
                sb.Append("<p><b>PHẦN ").Append(part.GroupKey).Append(".</b></p>").Append(part.Html);
            }
            // A passage (type 6) is written as a one-row Đoạn văn table, then its child questions,
            // then the Hết đoạn văn line that closes the group when the output is read back.
            if (q.QuestionType == 6)
            {
                sb.Append("<table border=\"1\" style=\"width:100%\">");
                Row(sb, "Đoạn văn", q.HtmlContent, null);
                sb.Append("</table><p></p>");
                foreach (var c in q.InverseParent) Question(c);
                sb.Append("<p>Hết đoạn văn</p>");
            }
            else Question(q);
        }

        // Creates the destination folder when the full path has one.
        var dir = Path.GetDirectoryName(Path.GetFullPath(destPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using (var outDoc = WordprocessingDocument.Create(destPath, WordprocessingDocumentType.Document))
        {
            var main = outDoc.AddMainDocumentPart();
            main.Document = new Document(new Body());
            // The HTML parser fills the body; equation tokens are still plain text inside its runs
            // at this point.
            new HtmlToOpenXml.HtmlConverter(main).ParseHtml(sb.ToString());
            // Equations were carried as tokens: put the original Office Math back in their place.
            foreach (var text in main.Document.Descendants<Text>().ToList())
            {
                // Only texts whose parent is a Run are rewritten, because the replacement runs and
                // equations are inserted before that run.
                var m = MathTokenRx.Match(text.Text);
                if (!m.Success || text.Parent is not Run run) continue;
                // Splitting on a pattern with one capture group alternates literal text (even
                // indexes) with captured indexes (odd): "a ⟦M0⟧ b" gives ["a ", "0", " b"].
                var parts = MathTokenRx.Split(text.Text);
                for (int i = 0; i < parts.Length; i++)
                {
                    // Literal pieces become new runs carrying a clone of the original run's
                    // formatting, with spaces preserved so the spacing around an equation is kept.
                    if (i % 2 == 0) { if (parts[i].Length > 0) run.InsertBeforeSelf(new Run(run.RunProperties?.CloneNode(true)!, new Text(parts[i]) { Space = SpaceProcessingModeValues.Preserve })); }
                    else if (int.TryParse(parts[i], out var k) && k < maths.Count) run.InsertBeforeSelf(maths[k].CloneNode(true));
                }
                // The original run is removed only after all its pieces are inserted before it, so
                // the text keeps its order.
                run.Remove();
            }
            // Sizes are in twentieths of a point: 11906 by 16838 is A4, with 851 (about 1.5 cm)
            // side margins and 1134 (2 cm) top and bottom.
            main.Document.Body!.AppendChild(new SectionProperties(
                new PageSize { Width = 11906, Height = 16838 }, new PageMargin { Left = 851, Right = 851, Top = 1134, Bottom = 1134, Header = 720, Footer = 720, Gutter = 0 }));
            main.Document.Save();
        }
        // Counts answerable questions: a passage counts its children, not itself, so two plain
        // questions and a passage of three give 5.
        return test.Questions.Sum(q => q.QuestionType == 6 ? q.InverseParent.Count : 1);
    }

    /// <summary>
    /// Matches the tokens that MathHtml writes in table-form mode; the capture is the index into
    /// the equation list.
    /// </summary>
    private static readonly Regex MathTokenRx = new(@"⟦M(\d+)⟧");

    // ------------------------------------------------------------------ reading

    private static readonly Regex PartRx = new(@"^\s*PHẦN\s+([0-9IVX]+)\s*[.:]?\s*", RegexOptions.IgnoreCase);
    private static readonly Regex GroupRx = new(@"^\s*Đoạn\s+văn\s*[.:]?\s*", RegexOptions.IgnoreCase);
    /// <summary>
    /// The \b makes "Hết đoạn văn" match only as whole words; FreeForm checks it before GroupRx.
    /// </summary>
    private static readonly Regex GroupEndRx = new(@"^\s*Hết\s+đoạn\s+văn\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 1 is the question number, group 2 an optional score in round or square brackets
    /// followed by điểm or đ, with a comma or dot decimal: "Câu 3 (0,5 điểm): Tính" gives "0,5".
    /// The match length is where the question text starts.
    /// </summary>
    private static readonly Regex QuestionRx = new(@"^\s*Câu\s*(\d+)\s*(?:[\(\[]\s*([\d.,]+)\s*(?:điểm|đ)\s*[\)\]])?\s*[.:]?\s*", RegexOptions.IgnoreCase);
    private static readonly Regex FillRx = new(@"^\s*Đáp\s+án\s*[.:]?\s*", RegexOptions.IgnoreCase);
    /// <summary>
    /// Hướng dẫn and Hướng dẫn chấm are accepted as note labels too.
    /// </summary>
    private static readonly Regex NoteRx = new(@"^\s*(?:Lời\s+giải|Hướng\s+dẫn(?:\s+chấm)?)\s*[.:]?\s*", RegexOptions.IgnoreCase);
    /// <summary>
    /// Groups 1–2 (star, letter) match choices like "A. ", groups 3–4 match statements like "a) ".
    /// Each must follow the line start, a tab or two or more spaces, so several options can share a
    /// line while a "B. " after a single space inside a sentence is not split off.
    /// </summary>
    private static readonly Regex OptionRx = new(@"(?<=^|\t|\s{2,})\s*(\*?)([A-H])\.\s|(?<=^|\t|\s{2,})\s*(\*?)([a-h])\)\s");
    /// <summary>
    /// A table is read as table form only when its first cell begins with a question, passage or
    /// part label; any other table is kept as content HTML.
    /// </summary>
    private static readonly Regex LabelCellRx = new(@"^\s*(?:Câu\s*\d+|Đoạn\s+văn|PHẦN\s+[0-9IVX]+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Only top-level body elements are walked. The paragraphs of a content control are all read in
    /// free form, including any inside tables nested in it.
    /// </summary>
    private static ImportTest Read(WordprocessingDocument doc, HtmlWriter html)
    {
        var b = new Builder();
        foreach (var el in doc.MainDocumentPart!.Document.Body!.ChildElements)
        {
            if (el is Paragraph p) FreeForm(html.Paragraph(p), b);
            else if (el is Table t)
            {
                // Only the first cell of the first row decides which way the table is read.
                var first = t.Elements<TableRow>().FirstOrDefault()?.Elements<TableCell>().FirstOrDefault();
                if (first != null && LabelCellRx.IsMatch(first.InnerText)) TableForm(t, html, b);
                else b.Content(html.Table(t));
            }
            else if (el is SdtBlock sdt)
                foreach (var sp in sdt.Descendants<Paragraph>()) FreeForm(html.Paragraph(sp), b);
        }
        // Finish closes the last open question before the test is returned.
        return b.Finish();
    }

    /// <summary>
    /// The order of the tests sets precedence. A paragraph starting with a part, passage or
    /// question label always starts one, even inside a note. Key, note and option lines count only
    /// while a question is open; otherwise they fall through to content.
    /// </summary>
    private static void FreeForm(Para p, Builder b)
    {
        var text = p.Text;
        Match m;
        // Blank paragraphs are dropped unless they hold a picture or equation, so an object-only
        // paragraph still becomes content.
        if (string.IsNullOrWhiteSpace(text) && !p.HasObjects) return;
        // Html(m.Length, text.Length) keeps only what follows the label, so "PHẦN 1. Trắc nghiệm"
        // gives the HTML of "Trắc nghiệm".
        if ((m = PartRx.Match(text)).Success) b.Part(m.Groups[1].Value, p.Html(m.Length, text.Length));
        else if (GroupEndRx.IsMatch(text)) b.GroupEnd();
        else if ((m = GroupRx.Match(text)).Success) b.Group(p.Html(m.Length, text.Length));
        else if ((m = QuestionRx.Match(text)).Success) b.Question(Score(m.Groups[2].Value), p.Html(m.Length, text.Length));
        else if ((m = FillRx.Match(text)).Success && b.HasQuestion) b.Fill(text[m.Length..]);
        else if ((m = NoteRx.Match(text)).Success && b.HasQuestion) b.Note(p.Html(m.Length, text.Length));
        else if (b.HasQuestion && OptionRx.Match(text) is { Success: true, Index: var i0 } && text[..i0].Trim().Length == 0)
        {
            // This branch runs only when the first option starts the line, with nothing but spaces
            // before it. Each option's text then runs to the start of the next match or the end of
            // the line.
            var ms = OptionRx.Matches(text);
            for (int i = 0; i < ms.Count; i++)
            {
                var o = ms[i];
                bool lower = o.Groups[4].Success;
                // The letter's own position is what Marked checks, so an underlined or red letter
                // marks the option even when its text is plain.
                var letterAt = o.Groups[lower ? 4 : 2].Index;
                bool star = o.Groups[lower ? 3 : 1].Value == "*";
                // With an automatic list number, the label piece ends in a tab and the text
                // follows it, so skipping spaces brings a star typed at the start of the text into
                // view.
                int start = o.Index + o.Length, end = i + 1 < ms.Count ? ms[i + 1].Index : text.Length;
                // An automatic list number comes before the text, so there the star leads the text.
                while (start < end && text[start] == ' ') start++;
                if (start < end && text[start] == '*') { star = true; start++; }
                // Options are written inline, without a paragraph wrapper.
                b.Option(lower, star || p.Marked(letterAt), p.Html(start, end, inline: true));
            }
        }
        else b.Content(p.Html(0, text.Length));
    }

    /// <summary>
    /// Reads one table row per item, using the first cell's text as the label, the second cell as
    /// the content and the third as a score or a correctness mark.
    /// </summary>
    private static void TableForm(Table t, HtmlWriter html, Builder b)
    {
        foreach (var row in t.Elements<TableRow>())
        {
            var cells = row.Elements<TableCell>().ToList();
            if (cells.Count == 0) continue;
            var label = cells[0].InnerText.Trim();
            // Cell gives the HTML of a cell, or "" when the row has fewer cells; Third gives the
            // plain text of the third cell.
            string Cell(int i) => i < cells.Count ? html.Cell(cells[i]) : "";
            string Third() => cells.Count > 2 ? cells[2].InnerText.Trim() : "";
            Match m;
            // Rows are routed with the same precedence as in free form, but key and note rows are
            // taken even when no question is open, and Builder then ignores them.
            if ((m = PartRx.Match(label)).Success) b.Part(m.Groups[1].Value, Cell(1));
            else if (GroupRx.IsMatch(label)) b.Group(Cell(1));
            else if (QuestionRx.Match(label) is { Success: true } qm)
                b.Question(Score(Third().Length > 0 ? Third() : qm.Groups[2].Value), Cell(1));
            else if (FillRx.IsMatch(label)) b.Fill(cells.Count > 1 ? cells[1].InnerText : "");
            else if (NoteRx.IsMatch(label)) b.Note(Cell(1));
            else if (Regex.IsMatch(label, @"^\*?[A-Ha-h][.)]?$"))
            {
                // A third cell of x, *, đ, đúng or true (any case) marks the option correct; so
                // does a star before the letter.
                var mark = Third().ToLowerInvariant();
                // The letter's case, read after any leading star, decides statement (lowercase) or
                // choice (uppercase).
                b.Option(char.IsLower(label.TrimStart('*')[0]), label.StartsWith('*') || mark is "x" or "*" or "đ" or "đúng" or "true", Cell(1));
            }
            else b.Content(Cell(1).Length > 0 ? Cell(1) : Cell(0));
        }
    }

    /// <summary>
    /// A comma becomes a dot before parsing. Unparsable, zero or negative values give 1: "0,5"
    /// gives 0.5, while "" and "0" give 1.
    /// </summary>
    private static float Score(string s) =>
        float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 1f;

    /// <summary>HTML-escapes only what must be (&amp;, &lt;, &gt;, quotes), keeping letters as they are.</summary>
    private static string Enc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Removes tags first and then decodes entities, so escaped angle brackets in the text come
    /// back as characters.
    /// </summary>
    private static string PlainText(string? html) =>
        WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]+>", "")).Trim();

    /// <summary>Collects the test while the paragraphs and tables are read.</summary>
    private sealed class Builder
    {
        /// <summary>
        /// The test being built; parts and top-level questions are added to it in reading order.
        /// </summary>
        private readonly ImportTest _t = new();
        private ImportPart? _part;
        /// <summary>
        /// _group is the open passage; _q is the open question, and every content, option, key and
        /// note line attaches to it until Close.
        /// </summary>
        private ImportQuestion? _group, _q;
        /// <summary>
        /// The last option added; continuation paragraphs are appended to it until a note or key
        /// line clears it.
        /// </summary>
        private ImportAnswer? _opt;
        /// <summary>
        /// Per-question flags, reset by Close. _lower is the case of the last option, _fill is set
        /// once a key gave blanks, and _inNote sends content to the note.
        /// </summary>
        private bool _lower, _fill, _inNote;
        /// <summary>
        /// Collects content seen before any part, passage or question; Finish uses only its first
        /// paragraph, as the test name.
        /// </summary>
        private readonly StringBuilder _preamble = new();

        public bool HasQuestion => _q != null;

        /// <summary>
        /// Ends the open question and any passage. The part's key is its 1-based count, not the
        /// label's number, and type 8 stays until Finish works out the real one.
        /// </summary>
        public void Part(string key, string html)
        {
            Close(); _group = null;
            var n = _t.Parts.Count + 1;
            _part = new ImportPart { DisplayIndex = n, GroupKey = n.ToString(CultureInfo.InvariantCulture), Html = html, QuestionType = 8 };
            _t.Parts.Add(_part);
        }

        /// <summary>
        /// Ends the open question and opens a passage at the top level of the test, in the current
        /// part if there is one; its questions are added as its children.
        /// </summary>
        public void Group(string html)
        {
            Close();
            _group = new ImportQuestion { QuestionType = 6, HtmlContent = html, QuestionGroup = _part?.GroupKey, Mixable = true };
            _t.Questions.Add(_group);
        }

        public void GroupEnd() { Close(); _group = null; }

        /// <summary>
        /// Closes the previous question. The new one becomes a child of the open passage, or else a
        /// top-level question, and its type is left for Close.
        /// </summary>
        public void Question(float score, string html)
        {
            Close();
            _q = new ImportQuestion { HtmlContent = html, Score = score, QuestionGroup = _part?.GroupKey };
            (_group?.InverseParent ?? _t.Questions).Add(_q);
        }

        public void Option(bool lower, bool correct, string html)
        {
            // With no open question, an option line is kept as content.
            if (_q == null) { Content(html); return; }
            // Each option overwrites _lower, so the case of the last option decides the question's
            // type, and an option also ends any note.
            _lower = lower; _inNote = false;
            _opt = new ImportAnswer { HtmlContent = html, IsCorrected = correct, DisplayIndex = _q.Answers.Count + 1 };
            _q.Answers.Add(_opt);
        }

        /// <summary>
        /// A key line means two things. Right after options it marks which are correct; otherwise,
        /// or once blanks exist, it adds blanks. Keys with no open question are ignored.
        /// </summary>
        public void Fill(string text)
        {
            if (_q == null) return;
            _opt = null; _inNote = false;
            if (_q.Answers.Count > 0 && !_fill)
            {
                // After choices or statements the key names them: "Đáp án: B" / "A, C" / "Đ S Đ S".
                if (_lower)
                {
                    // "a)" labels are blanked first, then Đúng, Sai, Đ or S are read in order: "a)
                    // Đ b) S c) Đ" marks statements 1 and 3 true and 2 false. Extra marks are
                    // ignored, and statements past the last mark keep their marks.
                    var marks = Regex.Matches(Regex.Replace(text, @"\b[a-h]\)", " "), @"\b(Đúng|Sai|Đ|S)\b", RegexOptions.IgnoreCase);
                    for (int i = 0; i < Math.Min(marks.Count, _q.Answers.Count); i++)
                        _q.Answers[i].IsCorrected = marks[i].Value.StartsWith("Đ", StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // Standalone letters A–H become 0-based indexes, and letters past the last
                    // option are dropped: "A, C" marks options 1 and 3 and unmarks the rest. When
                    // no letter is found, the marks are left as they were.
                    var letters = Regex.Matches(text, @"\b[A-H]\b").Select(m => m.Value[0] - 'A').Where(i => i < _q.Answers.Count).ToHashSet();
                    if (letters.Count > 0) for (int i = 0; i < _q.Answers.Count; i++) _q.Answers[i].IsCorrected = letters.Contains(i);
                }
                return;
            }
            // Once set, later key lines for this question add more blanks instead of marking
            // options.
            _fill = true;
            // "x|y; z" gives two blanks, "x|y" and "z", each trimmed, HTML-escaped and marked
            // correct; empty pieces between semicolons are skipped.
            foreach (var blank in text.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                _q.Answers.Add(new ImportAnswer { HtmlContent = Enc(blank), IsCorrected = true, DisplayIndex = _q.Answers.Count + 1 });
        }

        /// <summary>
        /// The note is appended to, and later content lines go to it until an option or key line
        /// ends it.
        /// </summary>
        public void Note(string html)
        {
            if (_q == null) return;
            _inNote = true; _opt = null;
            _q.Note += html;
        }

        /// <summary>
        /// Routes a line to the innermost open item: the note, then the last option, then the
        /// question text, then the passage, then the part, and otherwise the preamble.
        /// </summary>
        public void Content(string html)
        {
            if (string.IsNullOrEmpty(html)) return;
            if (_q != null)
            {
                if (_inNote) _q.Note += html;
                else if (_opt != null) _opt.HtmlContent += html;
                else _q.HtmlContent += html;
            }
            else if (_group != null) _group.HtmlContent += html;
            else if (_part != null) _part.Html += html;
            else _preamble.Append(html);
        }

        /// <summary>
        /// Settles the open question's type, in this order: 3 if blanks were given, 4 with no
        /// answers, 0 for lowercase statements, 2 with more than one correct choice (AllowedChoices
        /// set to that count), otherwise 1 with one allowed choice. Choices with no mark at all
        /// also give type 1.
        /// </summary>
        private void Close()
        {
            if (_q != null)
            {
                int correct = _q.Answers.Count(a => a.IsCorrected);
                if (_fill) _q.QuestionType = 3;
                else if (_q.Answers.Count == 0) _q.QuestionType = 4;
                else if (_lower) _q.QuestionType = 0;
                else if (correct > 1) { _q.QuestionType = 2; _q.AllowedChoices = (sbyte)correct; }
                else { _q.QuestionType = 1; _q.AllowedChoices = 1; }
            }
            // Clears the question and its flags, so lines after a passage or part heading no
            // longer attach to the previous question.
            _q = null; _opt = null; _lower = _fill = _inNote = false;
        }

        public ImportTest Finish()
        {
            Close();
            // The name is the plain text of the first paragraph of the preamble, cut to 200
            // characters; with no preamble the name is left unchanged.
            var first = Regex.Match(_preamble.ToString(), @"<p[^>]*>(.*?)</p>", RegexOptions.Singleline);
            var name = first.Success ? PlainText(first.Groups[1].Value) : "";
            if (name.Length > 0) _t.Name = name.Length > 200 ? name[..200] : name;
            foreach (var p in _t.Parts)
            {
                // A part's type is the one type shared by all its questions, looking inside
                // passages at their children; mixed types or an empty part give 8.
                var types = _t.Questions.Where(q => q.QuestionGroup == p.GroupKey)
                    .SelectMany(q => q.QuestionType == 6 ? q.InverseParent : new List<ImportQuestion> { q })
                    .Select(q => q.QuestionType).Distinct().ToList();
                p.QuestionType = (sbyte)(types.Count == 1 ? types[0] : 8);
            }
            // Ids are given depth-first from 1, with a passage before its children: a question and
            // then a passage with two children get 1, 2, 3 and 4.
            int id = 0;
            void Number(ImportQuestion q) { q.Id = ++id; foreach (var c in q.InverseParent) Number(c); }
            foreach (var q in _t.Questions) Number(q);
            return _t;
        }
    }

    // ------------------------------------------------------------------ paragraph → HTML

    /// <summary>One piece of a paragraph: formatted text, or an object (picture, equation) given as HTML.</summary>
    private sealed record Piece(string Text, string? Object, bool B, bool I, bool U, bool S, string? Va, string? Color);

    /// <summary>
    /// Holds a paragraph's pieces in order. Character positions count text only, so each object
    /// takes no space and sits between the characters around it.
    /// </summary>
    private sealed class Para
    {
        public readonly List<Piece> Pieces = new();
        public string? Align;
        public string Text => string.Concat(Pieces.Select(p => p.Text));
        public bool HasObjects => Pieces.Any(p => p.Object != null);

        /// <summary>True when the character at <paramref name="at"/> is underlined or red (a marked answer).</summary>
        public bool Marked(int at)
        {
            // Walks the pieces adding up text lengths until one contains the position; positions
            // past the end give false.
            int pos = 0;
            foreach (var p in Pieces)
            {
                if (at < pos + p.Text.Length) return p.U || p.Color is "FF0000" or "C00000" or "EE0000";
                pos += p.Text.Length;
            }
            return false;
        }

        /// <summary>HTML of the characters [from, to) (objects inside the range included).</summary>
        public string Html(int from, int to, bool inline = false)
        {
            var sb = new StringBuilder();
            int pos = 0;
            foreach (var p in Pieces)
            {
                // The overlap of the requested range with this piece's characters, as absolute
                // positions.
                int s = Math.Max(from, pos), e = Math.Min(to, pos + p.Text.Length);
                if (p.Object != null)
                {
                    // An object is kept when its position is inside the range. One exactly at the
                    // range end is also kept when the range ends at the paragraph's end, so a
                    // trailing picture is not lost. Cell passes int.MaxValue, which takes every
                    // object.
                    if (pos >= from && pos < to || pos == to && to == Text.Length) sb.Append(p.Object);
                }
                else if (e > s) sb.Append(Format(p, p.Text[(s - pos)..(e - pos)]));
                pos += p.Text.Length;
            }
            var inner = sb.ToString().Trim();
            // Tabs become &emsp; in Format, so both these and whitespace are stripped from the
            // ends; a label followed by a tab leaves no leading gap.
            inner = Regex.Replace(inner, @"^(?:&emsp;|\s)+|(?:&emsp;|\s)+$", "");
            if (inline) return inner;
            if (inner.Length == 0) return "";
            // Returns "" rather than an empty paragraph, and only center and right alignment
            // appear as a style.
            return Align is null ? $"<p>{inner}</p>" : $"<p style=\"text-align:{Align}\">{inner}</p>";
        }

        /// <summary>
        /// Wraps from the inside out: sup or sub, then b, i, u, s, with the color span outermost,
        /// so bold red "x" becomes &lt;span
        /// style="color:#FF0000"&gt;&lt;b&gt;x&lt;/b&gt;&lt;/span&gt;.
        /// </summary>
        private static string Format(Piece p, string text)
        {
            var s = Enc(text).Replace("\t", "&emsp;").Replace("\n", "<br/>");
            if (p.Va == "superscript") s = $"<sup>{s}</sup>";
            else if (p.Va == "subscript") s = $"<sub>{s}</sub>";
            if (p.B) s = $"<b>{s}</b>";
            if (p.I) s = $"<i>{s}</i>";
            if (p.U) s = $"<u>{s}</u>";
            if (p.S) s = $"<s>{s}</s>";
            if (p.Color != null) s = $"<span style=\"color:#{p.Color}\">{s}</span>";
            return s;
        }
    }

    private sealed class HtmlWriter
    {
        private readonly MainDocumentPart _main;
        private readonly string? _assetDir, _prefix;
        private readonly List<OpenXmlElement>? _maths;
        /// <summary>
        /// File names already handed out in this conversion, compared without case, passed to
        /// SafeUnique.
        /// </summary>
        private readonly HashSet<string> _used = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a relationship id to its saved file name, so a picture used twice is written once.
        /// </summary>
        private readonly Dictionary<string, string> _saved = new();

        /// <summary>With <paramref name="maths"/> set, pictures are embedded as data URIs and equations are kept
        /// as tokens into that list (table-form writing); otherwise pictures go to files and equations to MathML.</summary>
        public HtmlWriter(MainDocumentPart main, string? assetDir, string? prefix, List<OpenXmlElement>? maths)
        {
            _main = main; _assetDir = assetDir; _prefix = prefix; _maths = maths;
            if (assetDir != null) Directory.CreateDirectory(assetDir);
        }

        /// <summary>
        /// Paragraphs become block HTML using all their characters, nested tables become HTML
        /// tables, and other cell children are dropped.
        /// </summary>
        public string Cell(TableCell c) => string.Concat(c.ChildElements.Select(e => e switch
        {
            Paragraph p => Paragraph(p).Html(0, int.MaxValue),
            Table t => Table(t),
            _ => ""
        }));

        public string Table(Table t)
        {
            var sb = new StringBuilder("<table border=\"1\" style=\"border-collapse:collapse\">");
            foreach (var r in t.Elements<TableRow>())
            {
                sb.Append("<tr>");
                foreach (var c in r.Elements<TableCell>())
                {
                    // A horizontal span becomes colspan. Cells that continue a vertical merge are
                    // skipped and no rowspan is written, so the merged content shows only in its
                    // first row.
                    var span = c.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                    if (c.TableCellProperties?.VerticalMerge is { } vm && vm.Val?.Value != MergedCellValues.Restart) continue;
                    sb.Append(span > 1 ? $"<td colspan=\"{span}\">" : "<td>").Append(Cell(c)).Append("</td>");
                }
                sb.Append("</tr>");
            }
            return sb.Append("</table>").ToString();
        }

        public Para Paragraph(Paragraph p)
        {
            var para = new Para();
            // Only center and right justification are kept; any other value leaves the paragraph
            // unaligned.
            var jc = p.ParagraphProperties?.Justification?.Val?.Value;
            if (jc == JustificationValues.Center) para.Align = "center";
            else if (jc == JustificationValues.Right) para.Align = "right";
            // An automatic number is added as a leading text piece with a tab, so "Câu 3:" or "B."
            // from a list matches the same patterns as typed labels.
            if (ListLabel(p) is { Length: > 0 } label) para.Pieces.Add(new Piece(label + "\t", null, false, false, false, false, null, null));
            Walk(p, para, null);
            return para;
        }

        /// <summary>
        /// The current value of each (numbering instance, level) pair, kept across paragraphs for
        /// the whole document.
        /// </summary>
        private readonly Dictionary<(int Num, int Lvl), int> _counters = new();

        /// <summary>The text of an automatic list number (e.g. "Câu 3:" or "B."), so numbered questions and
        /// choices read like typed ones; bullets give nothing.</summary>
        private string? ListLabel(Paragraph p)
        {
            var numPr = p.ParagraphProperties?.NumberingProperties;
            // A missing or zero numbering id means the paragraph is not in a list.
            if (numPr?.NumberingId?.Val?.Value is not int numId || numId == 0) return null;
            int ilvl = numPr.NumberingLevelReference?.Val?.Value ?? 0;
            var numbering = _main.NumberingDefinitionsPart?.Numbering;
            // The instance's id leads to its abstract definition, and level formats and start
            // values are read only from that definition.
            var inst = numbering?.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
            var absId = inst?.AbstractNumId?.Val?.Value;
            var abs = numbering?.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == absId);
            if (abs == null) return null;
            Level? Lvl(int i) => abs.Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == i);
            var lvl = Lvl(ilvl);
            var fmt = lvl?.NumberingFormat?.Val?.Value;
            if (lvl == null || fmt == NumberFormatValues.Bullet || fmt == NumberFormatValues.None) return null;
            int start(int i) => Lvl(i)?.StartNumberingValue?.Val?.Value ?? 1;
            // The first paragraph at a level takes the level's start value (1 by default), and
            // later ones add one.
            _counters[(numId, ilvl)] = _counters.TryGetValue((numId, ilvl), out var c) ? c + 1 : start(ilvl);
            // Deeper levels of the same list are reset, so a sublist after a new parent item
            // starts again from its start value.
            foreach (var k in _counters.Keys.Where(k => k.Num == numId && k.Lvl > ilvl).ToList()) _counters.Remove(k);
            // Each %n in the level text is replaced by level n−1's value in its format: "Câu %1:"
            // with counter 3 gives "Câu 3:".
            return Regex.Replace(lvl.LevelText?.Val?.Value ?? "", @"%(\d)", m =>
            {
                int i = m.Groups[1].Value[0] - '1';
                int v = _counters.TryGetValue((numId, i), out var n) ? n : start(i);
                var f = Lvl(i)?.NumberingFormat?.Val?.Value;
                // Letters wrap after 26, so 27 gives "A" again; roman and decimal values are
                // written in full.
                return f == NumberFormatValues.UpperLetter ? ((char)('A' + (v - 1) % 26)).ToString()
                    : f == NumberFormatValues.LowerLetter ? ((char)('a' + (v - 1) % 26)).ToString()
                    : f == NumberFormatValues.UpperRoman ? Roman(v) : f == NumberFormatValues.LowerRoman ? Roman(v).ToLowerInvariant()
                    : v.ToString(CultureInfo.InvariantCulture);
            });
        }

        /// <summary>
        /// Greedy subtraction from the largest value: 14 gives "XIV", and 0 or less gives "".
        /// </summary>
        private static string Roman(int v)
        {
            var sb = new StringBuilder();
            foreach (var (n, r) in new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
                while (v >= n) { sb.Append(r); v -= n; }
            return sb.ToString();
        }

        /// <summary>
        /// Collects runs and equations in document order, and recurses into any other container so
        /// its runs are read too.
        /// </summary>
        private void Walk(OpenXmlElement parent, Para para, RunProperties? inherited)
        {
            foreach (var el in parent.ChildElements)
            {
                switch (el)
                {
                    case Run r: RunPieces(r, para); break;
                    case M.OfficeMath om: para.Pieces.Add(Obj(MathHtml(om))); break;
                    case M.Paragraph mp:
                        // Equations in a math paragraph are written as block MathML; inline ones
                        // are not.
                        foreach (var om in mp.Elements<M.OfficeMath>()) para.Pieces.Add(Obj(MathHtml(om, true)));
                        break;
                    case ParagraphProperties: case ProofError: case BookmarkStart: case BookmarkEnd: break;
                    default: Walk(el, para, inherited); break; // hyperlinks, smart tags, fields, inserted text
                }
            }
        }

        /// <summary>
        /// An object piece has empty text, so it never shifts character positions.
        /// </summary>
        private static Piece Obj(string html) => new("", html, false, false, false, false, null, null);

        private void RunPieces(Run r, Para para)
        {
            // Formatting comes only from the run's direct properties; styles are not consulted.
            var rp = r.RunProperties;
            // A toggle that is present without a value counts as on.
            bool On(OnOffType? t) => t != null && (t.Val is null || t.Val.Value);
            bool b = On(rp?.Bold), i = On(rp?.Italic), s = On(rp?.Strike);
            // An underline is on unless its value is None; an underline element with no value also
            // counts as on.
            bool u = rp?.Underline?.Val is { } uv ? uv.Value != UnderlineValues.None : rp?.Underline != null;
            var va = rp?.VerticalTextAlignment?.Val?.Value;
            string? vas = va == VerticalPositionValues.Superscript ? "superscript" : va == VerticalPositionValues.Subscript ? "subscript" : null;
            var color = rp?.Color?.Val?.Value;
            // Auto and black count as no color, and other colors are upper-cased so Marked can
            // compare them with the red values.
            if (color is null or "auto" or "000000") color = null; else color = color.ToUpperInvariant();
            Piece T(string text) => new(text, null, b, i, u, s, vas, color);
            foreach (var c in r.ChildElements)
            {
                switch (c)
                {
                    case Text t: para.Pieces.Add(T(t.Text)); break;
                    case TabChar: para.Pieces.Add(T("\t")); break;
                    case Break: para.Pieces.Add(T("\n")); break;
                    case CarriageReturn: para.Pieces.Add(T("\n")); break;
                    // Private-area codes are shifted down by 0xF000 (F061 becomes 0x61).
                    // Symbol-font codes under 256 go through SymbolText; anything else is taken as
                    // a Unicode code point.
                    case SymbolChar sym when sym.Char?.Value is { } hex && int.TryParse(hex, NumberStyles.HexNumber, null, out var code):
                        var ch = code >= 0xF000 ? code - 0xF000 : code;
                        para.Pieces.Add(T(sym.Font?.Value?.Contains("Symbol", StringComparison.OrdinalIgnoreCase) == true && ch < 256
                            ? SymbolText((byte)ch) : char.ConvertFromUtf32(ch)));
                        break;
                    case Drawing d: if (Picture(d) is { } img) para.Pieces.Add(Obj(img)); break;
                    case Picture pict: if (VmlPicture(pict) is { } vimg) para.Pieces.Add(Obj(vimg)); break;
                    case EmbeddedObject eo: if (VmlPicture(eo) is { } oimg) para.Pieces.Add(Obj(oimg)); break;
                    // Only the first branch that yields any picture is used, so a choice and its
                    // fallback do not both add the same image.
                    case AlternateContent ac:
                        // The first branch (choice, then fallback) that gives a picture is taken.
                        foreach (var branch in ac.ChildElements)
                        {
                            var imgs = branch.Descendants<Drawing>().Select(Picture)
                                .Concat(branch.Descendants<Picture>().Select(x => VmlPicture(x))).Where(x => x != null).ToList();
                            if (imgs.Count == 0) continue;
                            foreach (var img2 in imgs) para.Pieces.Add(Obj(img2!));
                            break;
                        }
                        break;
                }
            }
        }

        private static string SymbolText(byte b)
        {
            // Bytes A–Z and a–z index the two letter strings, the listed codes map to their
            // symbols, and any other byte becomes the character with the same code.
            const string up = "ΑΒΧΔΕΦΓΗΙϑΚΛΜΝΟΠΘΡΣΤΥςΩΞΨΖ", low = "αβχδεφγηιϕκλμνοπθρστυϖωξψζ";
            return b is >= 0x41 and <= 0x5A ? up[b - 0x41].ToString() : b is >= 0x61 and <= 0x7A ? low[b - 0x61].ToString()
                : b switch { 0xA3 => "≤", 0xB3 => "≥", 0xB9 => "≠", 0xB1 => "±", 0xB4 => "×", 0xB8 => "÷", 0xAE => "→", 0xDE => "⇒", 0xDB => "⇔",
                             0xA5 => "∞", 0xCE => "∈", 0xCF => "∉", 0xC6 => "∅", 0xC7 => "∩", 0xC8 => "∪", 0xCC => "⊂", 0xD6 => "√", 0xB0 => "°",
                             0xBB => "≈", 0xD0 => "∠", 0x5E => "⊥", 0x2D => "−", 0xB6 => "∂", 0xE5 => "∑", 0xF2 => "∫", _ => ((char)b).ToString() };
        }

        // ---------- pictures ----------

        private string? Picture(Drawing d)
        {
            // Extents are in EMUs at 9525 per pixel (96 dpi), so a width of 952500 gives 100 px; a
            // missing extent gives 0.
            var extent = d.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().FirstOrDefault();
            int w = (int)((extent?.Cx?.Value ?? 0) / 9525), h = (int)((extent?.Cy?.Value ?? 0) / 9525);
            var blip = d.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault();
            // An embedded picture is used when present; otherwise a preset shape is drawn, but
            // only when it has a size.
            if (blip?.Embed?.Value is { } rid) return Image(rid, w, h);
            // A drawn shape (no picture): draw its preset geometry.
            var geom = d.Descendants<DocumentFormat.OpenXml.Drawing.PresetGeometry>().FirstOrDefault();
            if (geom?.Preset?.InnerText is { Length: > 0 } prst && w > 0 && h > 0) return Shape(d, prst, w, h);
            return null;
        }

        private string? VmlPicture(OpenXmlElement holder)
        {
            // The image data and shape are found by local name, without checking the namespace.
            var data = holder.Descendants().FirstOrDefault(e => e.LocalName == "imagedata");
            var rid = data?.GetAttributes().FirstOrDefault(a => a.LocalName == "id").Value;
            if (string.IsNullOrEmpty(rid)) return null;
            var style = holder.Descendants().FirstOrDefault(e => e.LocalName == "shape")?.GetAttributes().FirstOrDefault(a => a.LocalName == "style").Value ?? "";
            // Reads width and height from the shape style: pt and unitless values are scaled by
            // 96/72, in by 96, px kept, so "width:72pt" gives 96; a missing value gives 0.
            int Pt(string name) => Regex.Match(style, name + @"\s*:\s*([\d.]+)(pt|in|px)?") is { Success: true } m
                && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                ? (int)Math.Round(m.Groups[2].Value switch { "in" => v * 96, "px" => v, _ => v * 96 / 72 }) : 0;
            return Image(rid, Pt("width"), Pt("height"));
        }

        private string? Image(string rid, int w, int h)
        {
            // A relationship that is not an image part gives no picture.
            if (_main.GetPartById(rid) is not ImagePart part) return null;
            byte[] bytes;
            using (var s = part.GetStream()) { using var ms = new MemoryStream(); s.CopyTo(ms); bytes = ms.ToArray(); }
            var type = part.ContentType.ToLowerInvariant();
            var ext = Path.GetExtension(part.Uri.OriginalString).ToLowerInvariant();
            if (type.Contains("wmf") || type.Contains("emf") || ext is ".wmf" or ".emf")
            {
                // WMF and EMF are drawn to PNG. If that fails, a [hình] placeholder is shown; if
                // the document gave no size, the rendered size is used.
                var png = type.Contains("emf") || ext == ".emf" ? WmfRenderer.RenderEmfToPng(bytes) : WmfRenderer.RenderToPng(bytes);
                if (png is null) return "<span>[hình]</span>";
                bytes = png.Value.Png; type = "image/png"; ext = ".png";
                if (w <= 0 || h <= 0) { w = png.Value.Width; h = png.Value.Height; }
            }
            return Img(bytes, type, ext, Path.GetFileNameWithoutExtension(part.Uri.OriginalString), w, h, rid);
        }

        private string Img(byte[] bytes, string type, string ext, string stem, int w, int h, string? key)
        {
            var size = w > 0 && h > 0 ? $" width=\"{w}\" height=\"{h}\"" : "";
            // In table-form mode the picture is embedded as a base64 data URI, and nothing is
            // written to disk.
            if (_maths != null) return $"<img src=\"data:{type};base64,{System.Convert.ToBase64String(bytes)}\"{size}/>";
            // Without a key (drawn shapes) a new file is written every time; with one, the file is
            // written once and its name reused.
            if (key is null || !_saved.TryGetValue(key, out var name))
            {
                name = MediaFileNameOf(stem + ext);
                File.WriteAllBytes(Path.Combine(_assetDir!, name), bytes);
                if (key != null) _saved[key] = name;
            }
            // The file name is URI-escaped after the prefix.
            return $"<img src=\"{_prefix}/{Uri.EscapeDataString(name)}\"{size}/>";
        }

        private string MediaFileNameOf(string name) => FormatImport.MediaFileName.SafeUnique(name, _used);

        /// <summary>
        /// Maps DrawingML preset names, compared without case, to the shape types OfficeAutoShape
        /// draws; other presets give no picture.
        /// </summary>
        private static readonly Dictionary<string, MsoAutoShapeType> Presets = new(StringComparer.OrdinalIgnoreCase)
        {
            ["rect"] = MsoAutoShapeType.Rectangle, ["roundRect"] = MsoAutoShapeType.RoundRect, ["ellipse"] = MsoAutoShapeType.Ellispe,
            ["diamond"] = MsoAutoShapeType.Diamond, ["triangle"] = MsoAutoShapeType.Triangle, ["rtTriangle"] = MsoAutoShapeType.RightTriangle,
            ["parallelogram"] = MsoAutoShapeType.Parallelogram, ["trapezoid"] = MsoAutoShapeType.Trapezoid, ["hexagon"] = MsoAutoShapeType.Hexagon,
            ["octagon"] = MsoAutoShapeType.Octagon, ["plus"] = MsoAutoShapeType.Plus, ["star5"] = MsoAutoShapeType.Star5,
            ["rightArrow"] = MsoAutoShapeType.Rightarrow, ["leftArrow"] = MsoAutoShapeType.Leftarrow, ["upArrow"] = MsoAutoShapeType.Uparrow,
            ["downArrow"] = MsoAutoShapeType.Downarrow, ["leftRightArrow"] = MsoAutoShapeType.LeftrightArrow, ["upDownArrow"] = MsoAutoShapeType.UpdownArrow,
            ["pentagon"] = MsoAutoShapeType.Pentagon, ["cube"] = MsoAutoShapeType.Cube, ["arc"] = MsoAutoShapeType.Arc, ["can"] = MsoAutoShapeType.Cylinder,
            ["heart"] = MsoAutoShapeType.Heart, ["sun"] = MsoAutoShapeType.Sun, ["moon"] = MsoAutoShapeType.Moon, ["line"] = MsoAutoShapeType.StraightConnector1,
            ["straightConnector1"] = MsoAutoShapeType.StraightConnector1, ["bentConnector2"] = MsoAutoShapeType.BentConnector2,
            ["pie"] = MsoAutoShapeType.Pie, ["chord"] = MsoAutoShapeType.Chord, ["frame"] = MsoAutoShapeType.Frame, ["cloud"] = MsoAutoShapeType.Cloud,
            ["flowChartProcess"] = MsoAutoShapeType.FlowChartProcess, ["flowChartDecision"] = MsoAutoShapeType.FlowChartDecision,
            ["flowChartTerminator"] = MsoAutoShapeType.FlowChartTerminator, ["flowChartConnector"] = MsoAutoShapeType.FlowChartConnector,
            ["smileyFace"] = MsoAutoShapeType.SmileyFace, ["decagon"] = MsoAutoShapeType.Decagon, ["heptagon"] = MsoAutoShapeType.Heptagon,
            ["dodecagon"] = MsoAutoShapeType.Dodecagon, ["chevron"] = MsoAutoShapeType.Chevron, ["foldedCorner"] = MsoAutoShapeType.FoldedCorner,
        };

        /// <summary>Draw a preset shape (outline) to a PNG with <see cref="OfficeAutoShape"/>.</summary>
        private string? Shape(Drawing d, string prst, int w, int h)
        {
            var key = char.ToLowerInvariant(prst[0]) + prst[1..];
            if (!Presets.TryGetValue(key, out var type)) return null;
            var xfrm = d.Descendants<DocumentFormat.OpenXml.Drawing.Transform2D>().FirstOrDefault();
            var ln = d.Descendants<DocumentFormat.OpenXml.Drawing.Outline>().FirstOrDefault();
            // Line width in pixels, at least 1, taking 9525 EMUs (1 px) when there is no outline
            // width.
            float lw = Math.Max(1f, (ln?.Width?.Value ?? 9525) / 9525f);
            // Holds the line width as an offset, the box's far corner, the line width, the shape
            // type, the rotation in degrees (DrawingML uses 60000 per degree, so 5400000 gives 90)
            // and the two flip flags.
            var data = new List<float> { lw, lw, w + lw, h + lw, lw, (int)type, (xfrm?.Rotation?.Value ?? 0) / 60000f,
                xfrm?.HorizontalFlip?.Value == true ? 1 : 0, xfrm?.VerticalFlip?.Value == true ? 1 : 0 };
            // Only guides of the form "val n" add adjust values, and at most five guides are read.
            foreach (var gd in d.Descendants<DocumentFormat.OpenXml.Drawing.ShapeGuide>().Take(5))
                if (gd.Formula?.Value is { } f && f.StartsWith("val ") && float.TryParse(f[4..], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) data.Add(v);
            // Adjust values the shape leaves out (an empty avLst) take a default, as the shapes read up to five.
            while (data.Count < 14) data.Add(type is MsoAutoShapeType.RoundRect ? 16667 : 25000);
            try
            {
                // The bitmap adds the line width on each side plus 2 pixels, and it starts
                // transparent.
                using var bmp = new SKBitmap(w + (int)(2 * lw) + 2, h + (int)(2 * lw) + 2);
                using (var canvas = new SKCanvas(bmp))
                {
                    canvas.Clear(SKColors.Transparent);
                    new OfficeAutoShape(data.ToArray()).Draw(new Gdi.Graphics(canvas), 0, 0, new Gdi.Axis());
                }
                using var img = SKImage.FromBitmap(bmp);
                using var png = img.Encode(SKEncodedImageFormat.Png, 90);
                // The encoded PNG goes through Img with no key, so each shape is saved separately.
                return Img(png.ToArray(), "image/png", ".png", "shape", bmp.Width, bmp.Height, null);
            }
            catch { return null; }
        }

        // ---------- equations ----------

        private string MathHtml(OpenXmlElement om, bool display = false)
        {
            // In table-form mode the equation is cloned into the list and replaced by an escaped
            // token holding its index, and no MathML is made.
            if (_maths != null)
            {
                _maths.Add(om.CloneNode(true));
                return Enc($"⟦M{_maths.Count - 1}⟧");
            }
            // The Office Math XML is parsed and converted by OmmlToMathMl; display equations get
            // display="block".
            var x = XElement.Parse(om.OuterXml);
            var body = OmmlToMathMl.Convert(x);
            return $"<math xmlns=\"http://www.w3.org/1998/Math/MathML\"{(display ? " display=\"block\"" : "")}>{body}</math>";
        }
    }
}
