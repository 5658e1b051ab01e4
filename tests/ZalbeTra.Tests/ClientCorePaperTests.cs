/*
 * Checks the question view models that QuestionViewModel.Create builds from a QuestionDto: which
 * view model each type and display value maps to, the answer text each one sends through
 * AnswerChanged, and how Restore reads saved text back. Q makes one fixed question with options
 * 11, 12 and 13, so the expected answer strings can name those ids. Answers subscribes before a
 * test acts, so every emitted text is caught in order. The paragraph tests trace child numbering,
 * forwarding of child answers, locking, and the HTML page built for inline blanks.
 */
using ZalbeTra.Paper;
using ZalbeTra.Shared.Exam;
using Xunit;

namespace ZalbeTra.Tests;

public class ClientCorePaperTests
{
    /// <summary>
    /// Every built question has the same three options (ids 11, 12, 13 at display indexes 0 to 2),
    /// one allowed choice and no code; only the type, display, id and children change.
    /// </summary>
    static QuestionDto Q(QuestionType type, int display = 0, int id = 100, IReadOnlyList<QuestionDto>? children = null) =>
        new(id, type, "<p>q</p>", 1, 1, new[] { new AnswerOptionDto(11, "A", 0), new AnswerOptionDto(12, "B", 1), new AnswerOptionDto(13, "C", 2) },
            children, null, display, 1, null);

    static List<string?> Answers(QuestionViewModel vm)
    {
        // The list fills only after the handler is attached, so take it before setting answers;
        // the question id passed with each event is dropped.
        var list = new List<string?>();
        vm.AnswerChanged += (_, t) => list.Add(t);
        return list;
    }

    /// <summary>
    /// With display 0 the type alone decides; Matching shares the single-choice view model, and
    /// Essay splits three ways by its display value.
    /// </summary>
    [Theory]
    [InlineData(QuestionType.YesNo, 0, typeof(YesNoQuestionViewModel))]
    [InlineData(QuestionType.SingleChoice, 0, typeof(SingleChoiceQuestionViewModel))]
    [InlineData(QuestionType.MultipleChoices, 0, typeof(MultipleChoiceQuestionViewModel))]
    [InlineData(QuestionType.MultipleChoices, QDisplay.Arrange, typeof(ArrangeQuestionViewModel))]
    [InlineData(QuestionType.FillText, 0, typeof(FillTextQuestionViewModel))]
    [InlineData(QuestionType.Essay, 0, typeof(FillTextQuestionViewModel))]
    [InlineData(QuestionType.Essay, QDisplay.EssayFile, typeof(FileSubmissionQuestionViewModel))]
    [InlineData(QuestionType.Essay, QDisplay.EssayAudio, typeof(AudioRecordingQuestionViewModel))]
    [InlineData(QuestionType.Matching, 0, typeof(SingleChoiceQuestionViewModel))]
    public void Create_maps_type_and_display(QuestionType type, int display, Type expected) =>
        Assert.IsType(expected, QuestionViewModel.Create(1, Q(type, display)));

    [Fact]
    public void SingleChoice_emits_option_id_and_restores()
    {
        var vm = (SingleChoiceQuestionViewModel)QuestionViewModel.Create(1, Q(QuestionType.SingleChoice));
        var sent = Answers(vm);
        // Options[1] is the option with id 12, so "12" is the text sent.
        vm.Selected = vm.Options[1];
        Assert.Equal("12", sent.Last());
        vm.Restore("13");
        Assert.Equal(13, vm.Selected!.Id);
        // An empty saved answer clears the selection again.
        vm.Restore("");
        Assert.False(vm.IsAnswered);
    }

    [Fact]
    public void MultipleChoice_emits_csv_and_restores()
    {
        var vm = (MultipleChoiceQuestionViewModel)QuestionViewModel.Create(1, Q(QuestionType.MultipleChoices));
        var sent = Answers(vm);
        // Checked as 13 then 11, yet the sent text is "11,13": the expected string follows option
        // order, not the order of checking.
        vm.Options[2].IsChecked = true;
        vm.Options[0].IsChecked = true;
        Assert.Equal("11,13", sent.Last());
        // The unparsable "x" is skipped and the space after the comma is tolerated, so only 12
        // ends up checked.
        vm.Restore("12, x");
        Assert.Equal(new[] { 12 }, vm.Options.Where(o => o.IsChecked).Select(o => o.Id));
    }

    [Fact]
    public void YesNo_restores_json_map_and_emits_it()
    {
        var vm = (YesNoQuestionViewModel)QuestionViewModel.Create(1, Q(QuestionType.YesNo));
        var sent = Answers(vm);
        // The key "x" matches no option and is dropped, while the number 0 and the string "1" both
        // read as values; the text sent back writes 0 as "0". Option 13 stays null, and with it
        // the question does not count as answered. Restore sends exactly one text.
        vm.Restore("""{"11":"1","12":0,"x":"1"}""");
        Assert.Equal(new bool?[] { true, false, null }, vm.Statements.Select(s => s.Value));
        Assert.Equal("""{"11":"1","12":"0"}""", sent.Single());
        Assert.False(vm.IsAnswered);
    }

    [Fact]
    public void FillText_emits_text_and_reads_blanks()
    {
        var vm = (FillTextQuestionViewModel)QuestionViewModel.Create(1, Q(QuestionType.FillText));
        var sent = Answers(vm);
        // Every option id is a blank, and a blank with no restored text reads as an empty string.
        vm.Restore("""{"11":"one","12":"two"}""");
        Assert.Equal("""{"11":"one","12":"two"}""", sent.Single());
        Assert.Equal(new[] { 11, 12, 13 }, vm.BlankIds);
        Assert.Equal("two", vm.BlankText(12));
        Assert.Equal("", vm.BlankText(13));
    }

    [Fact]
    public void Arrange_and_file_answers_restore()
    {
        var arrange = (ArrangeQuestionViewModel)QuestionViewModel.Create(1, Q(QuestionType.MultipleChoices, QDisplay.Arrange));
        var sent = Answers(arrange);
        // Restoring an order sends that same order once.
        arrange.Restore("13,11,12");
        Assert.Equal("13,11,12", sent.Single());

        var file = (FileSubmissionQuestionViewModel)QuestionViewModel.Create(1, Q(QuestionType.Essay, QDisplay.EssayFile));
        // The count has to be a JSON number: the string "2" leaves the file question unanswered.
        file.Restore("""{"count":2}""");
        Assert.True(file.IsAnswered);
        file.Restore("""{"count":"2"}""");
        Assert.False(file.IsAnswered);
    }

    [Fact]
    public void Paragraph_numbers_children_by_leaves_and_forwards_their_answers()
    {
        // Numbering counts leaves from 5: the first child is 5, the inner paragraph takes 6 and 7
        // for its two children, so the fill-in child is 8 and the label spans 5-8.
        var inner = Q(QuestionType.Paragraph, id: 2, children: new[] { Q(QuestionType.SingleChoice, id: 3), Q(QuestionType.SingleChoice, id: 4) });
        var vm = (ParagraphQuestionViewModel)QuestionViewModel.Create(5, Q(QuestionType.Paragraph, children: new[] { Q(QuestionType.SingleChoice, id: 1), inner, Q(QuestionType.FillText, id: 6) }));
        Assert.Equal(new[] { 5, 6, 8 }, vm.Children.Select(c => c.Number));
        Assert.Equal("5-8", vm.DisplayLabel);
        var got = new List<(int, string)>();
        vm.AnswerChanged += (id, t) => got.Add((id, t));
        ((FillTextQuestionViewModel)vm.Children[2]).Text = "x";
        Assert.Equal((6, "x"), got.Single());
        // Locking the paragraph passes down to each child.
        vm.IsLocked = true;
        Assert.All(vm.Children, c => Assert.True(c.IsLocked));
    }

    [Fact]
    public void Paragraph_inlines_its_blanks_only_when_every_child_gets_an_inline_control()
    {
        // Blank children have empty HTML, a code, two allowed choices and options id*10 and
        // id*10+1, so question 7 has options 70 and 71.
        static QuestionDto Blank(int id, QuestionType type, string code) =>
            new(id, type, "", 1, 2, new[] { new AnswerOptionDto(id * 10, "X", 0), new AnswerOptionDto(id * 10 + 1, "Y", 1) }, null, code, 0, 1, null);
        // The paragraph text carries the tokens "(a)" and "(b)", which match the codes given to
        // the children.
        static string Page(params QuestionDto[] children) => ZalbeTra.Client.App.QuestionHtmlBuilder.Build(
            QuestionViewModel.Create(1, new QuestionDto(5, QuestionType.Paragraph, "<p>Một (a) hai (b).</p>", 1, 1, Array.Empty<AnswerOptionDto>(), children, null, 0, 1, null)), 16);

        // With a fill-in child and a single-choice child, question 7 is drawn as an inline select.
        Assert.Contains("class=\"sel-inline\" data-q=\"7\"", Page(Blank(6, QuestionType.FillText, "a"), Blank(7, QuestionType.SingleChoice, "b")));
        // A multiple-choice child is drawn as checkboxes named q7 instead, here the one for option
        // 71.
        var withMulti = Page(Blank(6, QuestionType.FillText, "a"), Blank(7, QuestionType.MultipleChoices, "b"));
        Assert.Contains("type=\"checkbox\" name=\"q7\" data-q=\"7\" value=\"71\"", withMulti);
    }

    [Fact]
    public void SoftCaret_script_is_embedded()
    {
        // The caret script is a ready script tag that reacts to selectionchange events.
        Assert.StartsWith("<script>", SoftCaret.ScriptTag);
        Assert.Contains("selectionchange", SoftCaret.ScriptTag);
    }
}
