using System.Security.Cryptography;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Data.Sqlite;
using ZalbeTra.Server.Core.Export;
using ZalbeTra.Server.Core.FormatImport;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.WordImport;
using Xunit;
using static ZalbeTra.Tests.ImportKit;
using M = DocumentFormat.OpenXml.Math;

namespace ZalbeTra.Tests;

/// <summary>The rules and branches the import/export jobs rest on.</summary>
public class ImportRuleTests : IDisposable
{
    private readonly string _dir = TempDir();
    public void Dispose() { SqliteConnection.ClearAllPools(); try { Directory.Delete(_dir, true); } catch { } }

    private static string Keys(ImportQuestion q) => string.Concat(q.Answers.Select(a => a.IsCorrected ? "1" : "0"));

    [Fact]
    public void Word_answer_marks_key_lines_and_list_numbers()
    {
        var docx = Docx(Path.Combine(_dir, "marks.docx"), (main, body) =>
        {
            body.Append(P("Câu 1: Gạch chân"), new Paragraph(R("A. p\t"), R("B", u: true), R(". q")));
            body.Append(P("Câu 2: Chữ đỏ"), new Paragraph(R("A", color: "FF0000"), R(". p")), P("B. q"));
            body.Append(P("Câu 3: Khoá ghi đè dấu *"), P("*A. p\tB. q\tC. r"), P("Đáp án: B, C"));
            body.Append(P("Câu 4: Đúng sai theo khoá"), P("*a) p"), P("b) q"), P("c) r"), P("Đáp án: a) S, b) Đ, c) Đ"));
            body.Append(P("Câu 5: Hai chỗ trống"), P("Đáp án: 1|một; 2"));
            var nums = main.AddNewPart<NumberingDefinitionsPart>();
            AbstractNum Abs(int id, NumberFormatValues f, string text) => new(new Level(new StartNumberingValue { Val = 1 }, new NumberingFormat { Val = f }, new LevelText { Val = text }) { LevelIndex = 0 }) { AbstractNumberId = id };
            nums.Numbering = new Numbering(Abs(1, NumberFormatValues.Decimal, "Câu %1."), Abs(2, NumberFormatValues.UpperLetter, "%1."),
                new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 }, new NumberingInstance(new AbstractNumId { Val = 2 }) { NumberID = 2 });
            Paragraph N(int id, string t) => new(new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = id })), R(t));
            body.Append(N(1, "Câu đánh số tự động"), N(2, "x"), N(2, "*y"));
        });

        var q = FossWordConverter.Convert(docx, Path.Combine(_dir, "a"), "assets/a").Questions;

        Assert.Equal(new sbyte[] { 1, 1, 2, 0, 3, 1 }, q.Select(x => x.QuestionType));
        Assert.Equal(new[] { "01", "10", "011", "011", "11", "01" }, q.Select(Keys));
        Assert.Equal(new[] { "1|một", "2" }, q[4].Answers.Select(a => a.HtmlContent));
        Assert.Equal(("Câu đánh số tự động", "y"), (q[5].HtmlContent!.Replace("<p>", "").Replace("</p>", ""), q[5].Answers[1].HtmlContent));
    }

    [Fact]
    public void Word_equation_fraction_keeps_a_several_token_term_in_one_row()
    {
        M.OfficeMath F(string num, string den) => new(new M.Fraction(new M.Numerator(new M.Run(new M.Text(num))), new M.Denominator(new M.Run(new M.Text(den)))));
        var docx = Docx(Path.Combine(_dir, "frac.docx"), (_, body) => body.Append(new Paragraph(R("Câu 1: Tính "), F("mv", "2"), R(" và "), F("a+b", "c−1"))));

        var html = FossWordConverter.Convert(docx, Path.Combine(_dir, "a"), "assets/a").Questions[0].HtmlContent;

        Assert.Contains("<mfrac><mrow><mi>m</mi><mi>v</mi></mrow><mn>2</mn></mfrac>", html);
        Assert.Contains("<mfrac><mrow><mi>a</mi><mo>+</mo><mi>b</mi></mrow><mrow><mi>c</mi><mo>−</mo><mn>1</mn></mrow></mfrac>", html);
    }

    [Fact]
    public void Word_test_converted_to_table_form_is_valid_and_reads_back_the_same()
    {
        var src = SampleDocx(_dir);
        var table = Path.Combine(_dir, "table.docx");

        Assert.Equal(7, FossWordConverter.ConvertToTableDocx(src, table));

        using (var d = WordprocessingDocument.Open(table, false)) Assert.Empty(new OpenXmlValidator().Validate(d));
        string Sig(ImportQuestion q) => $"{q.QuestionType}:{q.Score}:{Keys(q)}({string.Join(",", q.InverseParent.Select(Sig))})";
        var a = FossWordConverter.Convert(src, Path.Combine(_dir, "a"), "assets/a");
        var b = FossWordConverter.Convert(table, Path.Combine(_dir, "b"), "assets/b");
        Assert.Equal(a.Questions.Select(Sig), b.Questions.Select(Sig));
        Assert.Contains("<mfrac>", b.Questions[4].HtmlContent);
        Assert.Contains("<img src=\"assets/b/", b.Questions[5].HtmlContent);
    }

    [Fact]
    public async Task Word_file_without_questions_is_refused_and_leaves_no_assets()
    {
        var docx = Docx(Path.Combine(_dir, "none.docx"), (main, body) => body.Append(P("Chỉ có lời dẫn"), new Paragraph(Picture(main))));

        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => TestImporter.WordAsync(docx, _dir));

        Assert.StartsWith("Không tìm thấy câu hỏi nào", ex.Message);
        Assert.Empty(Directory.GetDirectories(TestAssetScope.AssetRoot(_dir)));
    }

    [Fact]
    public async Task Tpk_without_password_opens_with_none_and_a_locked_one_asks_for_it()
    {
        var test = new ImportTest { Name = "T", Questions = { new ImportQuestion { QuestionType = 4, HtmlContent = "<p>e</p>", Score = 1 } } };
        var plain = Path.Combine(_dir, "plain.tpk");
        var locked = Path.Combine(_dir, "locked.tpk");
        TpkWriter.Write(test, _dir, plain);
        TpkWriter.Write(test, _dir, locked, "pw");

        Assert.Equal("<p>e</p>", (await TestImporter.TpkAsync(plain, "", _dir)).Test.Questions.Single().HtmlContent);
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => TestImporter.TpkAsync(locked, "", _dir));
        Assert.Contains("hãy nhập mật khẩu", ex.Message);
    }

    [Fact]
    public void Tpk_cipher_spans_many_chunks_and_refuses_a_changed_one()
    {
        var zip = Path.Combine(_dir, "z.bin");
        var data = RandomNumberGenerator.GetBytes(1000);
        File.WriteAllBytes(zip, data);
        var enc = Path.Combine(_dir, "z.tpk");
        TpkCrypto.EncryptZip(zip, enc, "pw", chunkSize: 64);

        Assert.Equal(data, File.ReadAllBytes(TpkCrypto.DecryptToZip(enc, "pw", Path.Combine(_dir, "w"))));
        var bytes = File.ReadAllBytes(enc);
        bytes[49 + 3 * (64 + 16) + 5] ^= 1;                     // a byte inside the fourth chunk
        File.WriteAllBytes(enc, bytes);
        Assert.Throws<InvalidDataException>(() => TpkCrypto.DecryptToZip(enc, "pw", Path.Combine(_dir, "w")));
    }

    [Fact]
    public async Task Qti_item_with_blanks_mixed_interactions_or_none()
    {
        const string ns = "xmlns='http://www.imsglobal.org/xsd/imsqti_v2p1'";
        string Item(string id, string decl, string body) => $"<assessmentItem {ns} identifier='{id}'>{decl}<outcomeDeclaration identifier='SCORE'><defaultValue><value>4</value></defaultValue></outcomeDeclaration><itemBody>{body}</itemBody></assessmentItem>";
        string Decl(string id, string v) => $"<responseDeclaration identifier='{id}'><correctResponse><value>{v}</value></correctResponse></responseDeclaration>";
        var zip = Zip(Path.Combine(_dir, "q.zip"),
            ("a.xml", Item("a", Decl("R1", "1") + Decl("R2", "2"), "<p><textEntryInteraction responseIdentifier='R1'/> + <textEntryInteraction responseIdentifier='R2'/></p>")),
            ("b.xml", Item("b", Decl("C", "B"), "<p>Đọc</p><choiceInteraction responseIdentifier='C'><simpleChoice identifier='A'>x</simpleChoice><simpleChoice identifier='B'>y</simpleChoice></choiceInteraction><extendedTextInteraction responseIdentifier='E'><prompt>Viết</prompt></extendedTextInteraction>")),
            ("c.xml", Item("c", "", "<p>Chỉ có chữ</p>")));

        var r = await TestImporter.QtiAsync(zip, _dir);

        var (blanks, passage, none) = (r.Test.Questions[0], r.Test.Questions[1], r.Test.Questions[2]);
        Assert.Equal((3, "1;2"), ((int)blanks.QuestionType, string.Join(";", blanks.Answers.Select(a => a.HtmlContent))));
        Assert.Equal(2, blanks.HtmlContent!.Split("........").Length - 1);
        Assert.Equal((6, "<p>Đọc</p>"), ((int)passage.QuestionType, passage.HtmlContent));
        Assert.Equal(new[] { "1:2:01", "4:2:" }, passage.InverseParent.Select(c => $"{c.QuestionType}:{c.Score}:{Keys(c)}"));
        Assert.Equal("Viết", passage.InverseParent[1].HtmlContent);
        Assert.Equal((4, "<p>Chỉ có chữ</p>"), ((int)none.QuestionType, none.HtmlContent));
        Assert.Contains(r.Warnings, w => w.Contains("“c”"));
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, r.Test.Questions.SelectMany(q => q.InverseParent.Prepend(q)).Select(q => q.Id).Order());
    }

    [Fact]
    public async Task Epk_opens_unlocked_asks_for_a_missing_password_and_imports_only_into_a_new_exam()
    {
        using (var c = EpkReader.Open(ImportJobTests.EpkSample(_dir, null), "", Path.Combine(_dir, "w"))) Assert.Equal("Kỳ thi thử", c.Exam.Name);
        var ex = Assert.Throws<EpkPasswordException>(() => EpkReader.Open(ImportJobTests.EpkSample(_dir, "pw"), "", Path.Combine(_dir, "w")));
        Assert.Equal("Gói .epk có mật khẩu — hãy nhập mật khẩu.", ex.Message);
        Assert.Throws<InvalidDataException>(() => EpkReader.Open(ImportJobTests.EpkSample(_dir, null, withExams: false), "", Path.Combine(_dir, "w")));

        var db = Path.Combine(_dir, "exam", "exam.db");
        await EpkImporter.ImportAsync(ImportJobTests.EpkSample(_dir, null), "", db);
        await Assert.ThrowsAsync<InvalidOperationException>(() => EpkImporter.ImportAsync(ImportJobTests.EpkSample(_dir, null), "", db));
    }

    [Fact]
    public void Html_with_MathML_and_a_data_image_exports_as_Office_Math_and_an_image_part()
    {
        var bytes = HtmlToWordHelper.ToDocx("<p>Tính <math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mfrac><mi>a</mi><mn>2</mn></mfrac></math></p>"
            + $"<p><img src=\"data:image/png;base64,{Convert.ToBase64String(Png)}\"/><img src=\"http://example.invalid/x.png\"/></p>");

        using var doc = WordprocessingDocument.Open(new MemoryStream(bytes), false);
        Assert.Empty(new OpenXmlValidator().Validate(doc));
        Assert.Single(doc.MainDocumentPart!.Document.Body!.Descendants<DocumentFormat.OpenXml.Math.Fraction>());
        Assert.Single(doc.MainDocumentPart.ImageParts);
    }
}
