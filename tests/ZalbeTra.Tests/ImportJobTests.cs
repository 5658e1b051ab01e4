/*
 * Runs the library's import and export paths end to end on temporary files: Word documents built
 * in code with the Open XML SDK, QTI zips, password-protected .tpk and .epk packages, and HTML
 * turned into a .docx. ImportKit makes the inputs, and Shape folds a parsed question tree into one
 * string so two trees can be compared. Each ImportJobTests instance works in its own temp
 * directory. Dispose clears the SQLite pools before deleting that directory, so no pooled
 * connection keeps the database file open.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Data.Sqlite;
using ZalbeTra.Server.Core.Export;
using ZalbeTra.Server.Core.FormatImport;
using ZalbeTra.Server.Core.Library;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.App.ViewModels;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using M = DocumentFormat.OpenXml.Math;

namespace ZalbeTra.Tests;

/// <summary>Inputs of the import jobs: Word files, zips, .epk packages.</summary>
internal static class ImportKit
{
    /// <summary>
    /// Image bytes used both as a Word picture and as package media; the tests check only that the
    /// image file gets written, never its content.
    /// </summary>
    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// Each call makes a new directory; ten hex characters of a GUID keep runs and tests apart.
    /// </summary>
    public static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zt_imp_" + Guid.NewGuid().ToString("N")[..10])).FullName;

    public static Run R(string t, bool u = false, string? color = null)
    {
        var rp = new RunProperties();
        if (u) rp.Append(new Underline { Val = UnderlineValues.Single });
        if (color != null) rp.Append(new Color { Val = color });
        // Preserve keeps the leading and trailing spaces of the text, such as the trailing space
        // in "Câu 5 (2 điểm): Tính ".
        var r = new Run(new Text(t) { Space = SpaceProcessingModeValues.Preserve });
        // Run properties must come first in a run, and they are added only when underline or color
        // was set.
        if (rp.HasChildren) r.PrependChild(rp);
        return r;
    }

    /// <summary>One paragraph per string; "\t" splits runs with a tab, as choices typed on one line.</summary>
    public static Paragraph P(string text) => new(text.Split('\t').SelectMany((s, i) => i == 0 ? new OpenXmlElement[] { R(s) } : new OpenXmlElement[] { new Run(new TabChar()), R(s) }));

    /// <summary>
    /// Creates the file, lets the caller fill the body, then saves; the document is closed on
    /// return, and the returned path lets the call sit inside other helpers.
    /// </summary>
    public static string Docx(string path, Action<MainDocumentPart, Body> fill)
    {
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new Document(new Body());
        fill(main, main.Document.Body!);
        main.Document.Save();
        return path;
    }

    public static Run Picture(MainDocumentPart main)
    {
        // The PNG goes into its own image part, and the drawing points at it through the
        // relationship id from GetIdOfPart.
        var img = main.AddImagePart(ImagePartType.Png);
        using (var s = new MemoryStream(Png)) img.FeedData(s);
        // The extent is in EMUs at 9525 per pixel, so the picture is 40 by 30 pixels.
        return new Run(new Drawing(new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = 40 * 9525, Cy = 30 * 9525 },
            new A.Graphic(new A.GraphicData(new A.Pictures.Picture(new A.Pictures.BlipFill(new A.Blip { Embed = main.GetIdOfPart(img) })))))));
    }

    /// <summary>Each question type, a passage with children, a picture, an equation.</summary>
    public static string SampleDocx(string dir) => Docx(Path.Combine(dir, "sample.docx"), (main, body) =>
    {
        // The lines follow the conventions the test's assertions rely on: "Câu n" opens a
        // question, "(0,5 điểm)" sets the score 0.5, "*" marks a correct choice, "PHẦN" opens a
        // new group, a tab separates choices typed on one line, and "Đáp án:" gives the fill-in
        // key.
        foreach (var line in new[] { "Đề thử", "PHẦN 1. Trắc nghiệm", "Câu 1 (0,5 điểm): Thủ đô của Việt Nam?", "*A. Hà Nội\tB. Huế",
                     "Câu 2: Số nguyên tố?", "*A. 2", "B. 4", "*C. 3", "Câu 3: Đúng hay sai?", "*a) 1 + 1 = 2", "b) 2 > 3",
                     "PHẦN 2. Tự luận", "Câu 4: 3 + 4 = ....", "Đáp án: 7|bảy" })
            body.Append(P(line));
        // Question 5 has no choices and holds an Office Math fraction, which is expected to come
        // out as MathML <mfrac> in an essay question.
        body.Append(new Paragraph(R("Câu 5 (2 điểm): Tính "), new M.OfficeMath(new M.Fraction(new M.Numerator(new M.Run(new M.Text("a"))), new M.Denominator(new M.Run(new M.Text("2")))))));
        // The "Lời giải" line becomes the note of the question before it.
        body.Append(P("Lời giải: Ta có a/2."));
        // The passage carries a picture; questions 6 and 7 become its children, up to the closing
        // "Hết đoạn văn".
        body.Append(new Paragraph(R("Đoạn văn: Đọc đoạn sau."), Picture(main)));
        foreach (var line in new[] { "Câu 6: Ý chính?", "*A. X\tB. Y", "Câu 7: Cảm nhận của em?", "Hết đoạn văn" }) body.Append(P(line));
    });

    public static string Zip(string path, params (string Name, object Content)[] entries)
    {
        // Each entry is either raw bytes or a string written as UTF-8.
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            using var s = z.CreateEntry(name).Open();
            s.Write(content as byte[] ?? System.Text.Encoding.UTF8.GetBytes((string)content));
        }
        return path;
    }

    /// <summary>A question tree as text, asset scopes folded.</summary>
    public static string Shape(ImportQuestion q) => Regex.Replace(
        $"{q.QuestionType}|{q.Score}|{q.AllowedChoices}|{q.QuestionGroup}|{q.HtmlContent}|{q.Note}|[{string.Join(",", q.Answers.Select(a => (a.IsCorrected ? "*" : "") + a.HtmlContent))}]({string.Join(";", q.InverseParent.Select(Shape))})",
        @"assets/[^/""]+/", "assets/S/");
}

public class ImportJobTests : IDisposable
{
    private readonly string _dir = ImportKit.TempDir();
    /// <summary>
    /// Pooled SQLite connections would keep the database file open, so they are cleared first; a
    /// failed delete is ignored.
    /// </summary>
    public void Dispose() { SqliteConnection.ClearAllPools(); try { Directory.Delete(_dir, true); } catch { } }

    [Fact]
    public async Task Word_test_is_read_into_the_library_with_types_keys_scores_and_picture()
    {
        var store = new LibraryTestStore(Path.Combine(_dir, "data.db"));
        var t = await store.ParseWordAsync(ImportKit.SampleDocx(_dir));

        Assert.Equal("Đề thử", t.Name);
        // The top-level types in document order are single 1, multiple 2, yes/no 0, fill-in 3,
        // essay 4 and passage 6.
        Assert.Equal(new sbyte[] { 1, 2, 0, 3, 4, 6 }, t.Questions.Select(q => q.QuestionType));
        var (single, multi, yesNo, fill, essay, passage) = (t.Questions[0], t.Questions[1], t.Questions[2], t.Questions[3], t.Questions[4], t.Questions[5]);
        Assert.Equal((0.5f, "*Hà Nội,Huế"), (single.Score, string.Join(",", single.Answers.Select(a => (a.IsCorrected ? "*" : "") + a.HtmlContent))));
        Assert.Equal((2, "*2,4,*3"), ((int)multi.AllowedChoices, string.Join(",", multi.Answers.Select(a => (a.IsCorrected ? "*" : "") + a.HtmlContent))));
        Assert.Equal(new[] { true, false }, yesNo.Answers.Select(a => a.IsCorrected));
        Assert.Equal("7|bảy", Assert.Single(fill.Answers, a => a.IsCorrected).HtmlContent);
        Assert.Equal(2f, essay.Score);
        Assert.Empty(essay.Answers);
        Assert.Contains("<mfrac>", essay.HtmlContent);
        Assert.Contains("Ta có a/2.", essay.Note);
        Assert.Equal(new sbyte[] { 1, 4 }, passage.InverseParent.Select(q => q.QuestionType));
        // Questions under the first PHẦN get group "1"; everything after the second, including the
        // passage, gets group "2".
        Assert.Equal(new[] { "1", "1", "1", "2", "2", "2" }, t.Questions.Select(q => q.QuestionGroup));
        // Before saving, a parsed picture sits under an assets/imp_<hex>/ folder below LibRoot.
        var img = Regex.Match(passage.HtmlContent!, @"src=""(assets/imp_[0-9a-f]+/[^""]+)""");
        Assert.True(File.Exists(Path.Combine(store.LibRoot, img.Groups[1].Value)));

        var (id, name) = await store.SaveParsedAsync(t, null, "Toán", "fallback", DateTime.UtcNow);
        var row = Assert.Single(await store.ListAsync());
        // The count of 8 is the six top-level questions plus the passage's two children.
        Assert.Equal((id, "Đề thử", 8, 7.5), (row.Id, row.Name, row.QuestionCount, row.MaxScore));
        // Saving moves the pictures out of the imp_ folder, which no longer exists, and the stored
        // HTML then points into assets/lib<id>/.
        Assert.False(Directory.Exists(Path.GetDirectoryName(Path.Combine(store.LibRoot, img.Groups[1].Value))));
        Assert.Contains("assets/lib" + id + "/", (await store.LoadAsync(id))!.Questions[5].HtmlContent);

        // A drawn arrow left at Word's default look (no adjust values) is drawn as a picture too.
        var arrow = new Run(new Drawing(new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
            new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent { Cx = 40 * 9525, Cy = 30 * 9525 },
            new A.Graphic(new A.GraphicData(new DocumentFormat.OpenXml.Office2010.Word.DrawingShape.WordprocessingShape(
                new DocumentFormat.OpenXml.Office2010.Word.DrawingShape.ShapeProperties(new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.RightArrow })))))));
        var shaped = await store.ParseWordAsync(ImportKit.Docx(Path.Combine(_dir, "arrow.docx"), (_, body) =>
            body.Append(new Paragraph(ImportKit.R("Câu 1: Hình nào? "), arrow), ImportKit.P("*A. X\tB. Y"))));
        // The arrow question's HTML must hold an image taken from a temporary imp_ folder.
        Assert.Contains("<img src=\"assets/imp_", Assert.Single(shaped.Questions).HtmlContent);
    }

    [Fact]
    public async Task Import_dialog_keeps_the_saved_tests_pictures_when_it_loads_the_next_file()
    {
        var store = new LibraryTestStore(Path.Combine(_dir, "data.db"));
        var dialog = new ImportTestDialogViewModel(new LibraryImportTarget(store, 0));
        // The same sample file is loaded and saved twice through one dialog.
        for (var i = 0; i < 2; i++)
        {
            await dialog.LoadFileAsync(ImportKit.SampleDocx(_dir));
            await dialog.SaveCommand.ExecuteAsync(null);
        }

        var tests = await store.ListAsync();
        Assert.Equal(2, tests.Count);
        // Each saved test must hold exactly one picture in its own asset scope, so loading the
        // second file neither removed nor shared the first test's picture.
        Assert.All(tests, t => Assert.Single(Directory.GetFiles(TestAssetScope.DirOf(store.LibRoot, LibraryTestStore.AssetScopeOf(t.Id)))));
    }

    [Fact]
    public async Task Library_test_exported_to_tpk_with_password_imports_back_the_same()
    {
        var store = new LibraryTestStore(Path.Combine(_dir, "data.db"));
        var (id, _) = await store.SaveParsedAsync(await store.ParseWordAsync(ImportKit.SampleDocx(_dir)), "Đề A", null, "x", DateTime.UtcNow);
        var tpk = Path.Combine(_dir, "out", "a.tpk");
        // The target folder "out" does not exist yet; the export succeeds, and the later parse
        // reads the file from there.
        Assert.True(await store.ExportTpkAsync(id, tpk, "pw"));

        // A wrong password throws InvalidDataException with one message that covers both a wrong
        // password and a damaged file.
        var bad = await Assert.ThrowsAsync<InvalidDataException>(() => store.ParseTpkAsync(tpk, "wrong"));
        Assert.Equal("Sai mật khẩu hoặc tệp .tpk hỏng.", bad.Message);

        var back = (await store.ParseTpkAsync(tpk, "pw")).Test;
        var saved = (await store.LoadAsync(id))!;
        // Shape folds asset folder names, so the trees compare equal even though the imported
        // pictures sit in another scope.
        Assert.Equal(saved.Questions.Select(ImportKit.Shape), back.Questions.Select(ImportKit.Shape));
        Assert.Equal(saved.Parts.Select(p => p.GroupKey + p.Html), back.Parts.Select(p => p.GroupKey + p.Html));
        // The imported test gets a scope of its own, holding its one picture.
        Assert.Single(Directory.GetFiles(TestAssetScope.DirOf(store.LibRoot, back.AssetScope!)));
    }

    [Fact]
    public async Task Qti_package_items_are_read_in_test_order_with_keys_scores_and_media()
    {
        // All test and item files use the QTI 2.1 namespace.
        const string ns = "xmlns='http://www.imsglobal.org/xsd/imsqti_v2p1'";
        // The manifest lists the items as i1 to i4, but test.xml refers to them as i2, i1, i3, i4;
        // the parsed order follows test.xml.
        var zip = ImportKit.Zip(Path.Combine(_dir, "q.zip"),
            ("imsmanifest.xml", "<manifest><metadata><lom><general><keyword><string>toan</string></keyword></general></lom></metadata><resources><resource href='test.xml'/><resource href='items/i1.xml'/><resource href='items/i2.xml'/><resource href='items/i3.xml'/><resource href='items/i4.xml'/></resources></manifest>"),
            ("test.xml", $"<assessmentTest {ns} title='Bài QTI'><timeLimits maxTime='1800'/><testPart><assessmentSection><assessmentItemRef href='items/i2.xml'/><assessmentItemRef href='items/i1.xml'/><assessmentItemRef href='items/i3.xml'/><assessmentItemRef href='items/i4.xml'/></assessmentSection></testPart></assessmentTest>"),
            ("items/i1.xml", $"<assessmentItem {ns} identifier='i1'><responseDeclaration identifier='R'><correctResponse><value>B</value></correctResponse></responseDeclaration><outcomeDeclaration identifier='SCORE'><defaultValue><value>2</value></defaultValue></outcomeDeclaration><itemBody><p>Pick <img src='../img/a.png'/></p><choiceInteraction responseIdentifier='R' maxChoices='1'><simpleChoice identifier='A'>x</simpleChoice><simpleChoice identifier='B'>y</simpleChoice></choiceInteraction></itemBody></assessmentItem>"),
            ("items/i2.xml", $"<assessmentItem {ns} identifier='i2'><responseDeclaration identifier='R'><correctResponse><value>A</value><value>C</value></correctResponse></responseDeclaration><itemBody><choiceInteraction responseIdentifier='R' maxChoices='0'><prompt>Chọn nhiều</prompt><simpleChoice identifier='A'>1</simpleChoice><simpleChoice identifier='B'>2</simpleChoice><simpleChoice identifier='C'>3</simpleChoice></choiceInteraction></itemBody></assessmentItem>"),
            ("items/i3.xml", $"<assessmentItem {ns} identifier='i3'><responseDeclaration identifier='R'><correctResponse><value>Paris</value></correctResponse><mapping><mapEntry mapKey='paris' mappedValue='1'/></mapping></responseDeclaration><itemBody><p>Capital: <textEntryInteraction responseIdentifier='R'/></p></itemBody></assessmentItem>"),
            ("items/i4.xml", $"<assessmentItem {ns} identifier='i4'><itemBody><p>Write an essay.</p><extendedTextInteraction responseIdentifier='R'/></itemBody></assessmentItem>"),
            ("img/a.png", ImportKit.Png));
        var store = new LibraryTestStore(Path.Combine(_dir, "data.db"));

        var r = await store.ParseQtiAsync(zip);

        // A maxTime of 1800 seconds reads as 30 minutes, and the keyword in the manifest's
        // metadata becomes the single tag.
        Assert.Equal(("Bài QTI", 30.0, "toan"), (r.Test.Name, r.DurationMinutes, string.Join(",", r.Tags)));
        Assert.Empty(r.Warnings);
        var q = r.Test.Questions;
        // i2 is multiple choice (2), i1 single choice (1), the text entry of i3 becomes fill-in
        // (3) and the extended text of i4 an essay (4).
        Assert.Equal(new sbyte[] { 2, 1, 3, 4 }, q.Select(x => x.QuestionType));
        // With maxChoices 0, the allowed count comes out as 2, the number of correct values.
        Assert.Equal((2, "*1,2,*3"), ((int)q[0].AllowedChoices, string.Join(",", q[0].Answers.Select(a => (a.IsCorrected ? "*" : "") + a.HtmlContent))));
        // The score 2 comes from the default value of i1's SCORE outcome.
        Assert.Equal((2f, "x,*y"), (q[1].Score, string.Join(",", q[1].Answers.Select(a => (a.IsCorrected ? "*" : "") + a.HtmlContent))));
        // The item's "../img/a.png", relative to items/, is rewritten to a path under LibRoot
        // where the copied file exists.
        var src = Regex.Match(q[1].HtmlContent!, @"src=""([^""]+)""").Groups[1].Value;
        Assert.True(File.Exists(Path.Combine(store.LibRoot, src)), src);
        // The correct response "Paris" and the mapping key "paris" are joined with "|" into one
        // accepted-answer string.
        Assert.Equal("Paris|paris", q[2].Answers.Single().HtmlContent);
        Assert.Equal(("<p>Write an essay.</p>", 0), (q[3].HtmlContent, q[3].Answers.Count));
    }

    [Fact]
    public async Task Epk_package_imports_into_a_new_exam_after_a_wrong_password()
    {
        var epk = EpkSample(_dir, "pw");
        var db = Path.Combine(_dir, "exam1", "exam.db");

        // The wrong password throws EpkPasswordException; the next import into the same database
        // path still succeeds.
        var ex = await Assert.ThrowsAsync<EpkPasswordException>(() => EpkImporter.ImportAsync(epk, "bad", db));
        Assert.Equal("Sai mật khẩu gói .epk.", ex.Message);

        var r = await EpkImporter.ImportAsync(epk, "pw", db);
        Assert.Equal(("Kỳ thi thử", 1, 1, 1, 1, 1, 1, 1), (r.ExamName, r.Subjects, r.Rooms, r.RootTests, r.Questions, r.Students, r.Candidates, r.MediaFiles));
        using var c = new SqliteConnection("Data Source=" + db);
        c.Open();
        long N(string sql) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; return (long)cmd.ExecuteScalar()!; }
        // The single question has two answer rows, the values "2" and "3".
        Assert.Equal((1L, 1L, 2L, 1L, 1L), (N("SELECT COUNT(*) FROM subject"), N("SELECT COUNT(*) FROM question"), N("SELECT COUNT(*) FROM answer"), N("SELECT COUNT(*) FROM candidate"), N("SELECT COUNT(*) FROM test_question")));
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT html FROM question";
        // The image src is rewritten to an assets/ path that is relative to the exam's own folder,
        // where the file is written.
        var img = Regex.Match((string)cmd.ExecuteScalar()!, @"src=""(assets/[^""]+)""").Groups[1].Value;
        Assert.True(File.Exists(Path.Combine(_dir, "exam1", img)), img);
    }

    /// <summary>
    /// Builds a plain .zip, and if a password is given, encrypts it with TpkCrypto into a .epk
    /// beside the zip; withExams false leaves out exams.json.
    /// </summary>
    internal static string EpkSample(string dir, string? password, bool withExams = true)
    {
        var entries = new List<(string, object)>
        {
            ("manifest.json", "{\"format\":\"epk\",\"version\":1,\"source\":\"t\",\"subjectIds\":[11]}"),
            ("files/img/a.png", ImportKit.Png)
        };
        // testParts and tests[].questions are JSON strings nested inside the JSON, so their quotes
        // are escaped.
        if (withExams) entries.Add(("exams.json", """
            {"id":1,"name":"Kỳ thi thử","subjects":[{"id":5,"name":"Toán"}],"examSubjects":[{"id":11,"subjectId":5,"title":"Toán 10","maxScore":10,"timeMode":0}],
             "rooms":[{"id":1,"roomName":"P1"}],"examSchedules":[{"id":1,"examSubjectId":11,"roomId":1}],
             "testGenerators":[{"id":3,"name":"Đề gốc","testParts":"[{\"id\":1,\"displayIndex\":1,\"questionType\":1}]"}],
             "tests":[{"id":100,"testGeneratorId":3,"questions":"[{\"id\":1000,\"partId\":1,\"answers\":[2000,2001]}]"}],
             "testQuestions":[{"testId":100,"questionId":1000,"partId":1,"displayIndex":1}],
             "testUsages":[{"examSubjectId":11,"testGeneratorId":3,"useTests":[{"id":100}]}],
             "questions":[{"id":1000,"questionType":1,"htmlContent":"<p>1+1=? <img src=\"img/a.png\"></p>","score":1,"allowedChoices":1}],
             "answers":[{"id":2000,"questionId":1000,"htmlContent":"2","displayIndex":1,"isCorrected":true},{"id":2001,"questionId":1000,"htmlContent":"3","displayIndex":2}],
             "students":[{"id":7,"code":"HS01","fullName":"Nguyễn Văn A"}],
             "candidates":[{"id":9,"examSubjectId":11,"studentId":7,"roomId":1,"testId":100}]}
            """));
        // A GUID file name lets several samples share one directory.
        var zip = ImportKit.Zip(Path.Combine(dir, Guid.NewGuid().ToString("N") + ".zip"), entries.ToArray());
        if (password is null) return zip;
        var epk = Path.ChangeExtension(zip, ".epk");
        TpkCrypto.EncryptZip(zip, epk, password);
        return epk;
    }

    [Fact]
    public void Html_exports_to_a_valid_docx_with_paragraph_bold_and_table()
    {
        var bytes = HtmlToWordHelper.ToDocx("<p>Xin chào <b>đậm</b></p><table border=\"1\"><tr><td>a</td><td>b</td></tr><tr><td>c</td><td>d</td></tr></table>");

        using var doc = WordprocessingDocument.Open(new MemoryStream(bytes), false);
        // The Open XML validator must report no errors for the generated package.
        Assert.Empty(new OpenXmlValidator().Validate(doc));
        var body = doc.MainDocumentPart!.Document.Body!;
        Assert.Contains(body.Descendants<Run>(), r => r.RunProperties?.Bold != null && r.InnerText == "đậm");
        var table = Assert.Single(body.Descendants<Table>());
        // A row's InnerText joins its cells, so "ab" and "cd" confirm both cells of each row in
        // order.
        Assert.Equal(new[] { "ab", "cd" }, table.Elements<TableRow>().Select(r => r.InnerText));
        Assert.StartsWith("Xin chào", body.Elements<Paragraph>().First().InnerText);
    }
}
