/*
 * Checks the server core's rules on real data. Grading of each question type uses a fixed
 * in-memory question set. Wrong-answer penalties and part timings are checked on catalogs loaded
 * from seeded temp databases. PersistenceQueue is tested for its capacity reservations and for
 * ordering writes by client sequence. An exam archive is exported and imported, and the two
 * catalogs are compared through a sorted text snapshot. The penalty theory shares one lazily built
 * catalog and sets the penalty fields on it before each case.
 */
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Packaging;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared.Exam;
using Xunit;

namespace ZalbeTra.Tests;

/// <summary>The server core's rules on real data: scoring, the write-behind queue, exam archives.</summary>
public class ServerRulesTests
{
    /// <summary>
    /// A builds an answer from an id, a correctness flag, optional html and optional FillOptions
    /// JSON. For fill blanks the html holds the accepted texts separated by "|". The id is passed
    /// twice, and the fifth argument is always false.
    /// </summary>
    static AnswerRecord A(int id, bool correct, string html = "", string? fill = null) => new(id, html, id, correct, false, FillOptions: fill);

    /// <summary>
    /// Scores are 1 for yes/no and single, and 2 for multiple and both fill questions; "fixed fill"
    /// differs from "fill" only in Mixable: false.
    /// </summary>
    static readonly Dictionary<string, QuestionRecord> Questions = new()
    {
        ["yesno"] = new(1, QuestionType.YesNo, "", 1, 0, null, [A(1, true), A(2, false), A(3, true), A(4, false)]),
        ["single"] = new(2, QuestionType.SingleChoice, "", 1, 0, null, [A(5, true), A(6, false)]),
        ["multi"] = new(3, QuestionType.MultipleChoices, "", 2, 0, null, [A(7, true), A(8, false), A(9, true)]),
        ["fill"] = new(4, QuestionType.FillText, "", 2, 0, null, [A(10, true, "Hà Nội|Ha Noi"), A(11, true, "3.14", """{"tol":0.01}""")]),
        ["fixed fill"] = new(5, QuestionType.FillText, "", 2, 0, null, [A(10, true, "Hà Nội|Ha Noi"), A(11, true, "3.14", """{"tol":0.01}""")], Mixable: false),
    };

    /// <summary>
    /// Multiple choice worth 2 with right answers 7 and 9 earns 1 per right pick, so "9" and "7,8"
    /// each give 1. Fill worth 2 earns 1 per blank: "ha  noi" matches "Ha Noi" and 3.145 lies
    /// within 0.01 of 3.14.
    /// </summary>
    [Theory]
    [InlineData("yesno", """{"1":"1","2":"0","3":"1","4":"1"}""", 0.5)]    // 3 of 4 statements
    [InlineData("yesno", """{"1":"1","2":"0"}""", 0.25)]                   // 2 of 4: a statement left blank is not right
    [InlineData("single", "5", 1)]
    [InlineData("single", "6", 0)]
    [InlineData("single", " ", 0)]
    [InlineData("multi", "7,9", 2)]
    [InlineData("multi", "9", 1)]
    [InlineData("multi", "7,8", 1)]                                        // a distractor worth 0 takes nothing
    [InlineData("multi", "7,7", 1)]                                        // a repeated pick counts once
    [InlineData("fill", """{"10":"ha  noi","11":"3.145"}""", 2)]           // variants, case, spacing, tolerance
    [InlineData("fill", """{"10":"Huế","11":"3.2"}""", 0)]
    [InlineData("fill", """{"11":"Hà Nội"}""", 1)]                         // a mixable question takes an answer in any blank
    [InlineData("fixed fill", """{"11":"Hà Nội"}""", 0)]                   // a fixed one only in its own blank
    [InlineData("fill", "Hà Nội", 1)]                                      // old plain text: first blank
    public void Grade_scores_each_question_type(string question, string answer, double expected)
        => Assert.Equal(expected, ScoringService.Grade(Questions[question], answer), 6);

    // Sample exam plus a second single-choice question 6 (answer 14 right, 15 wrong); question 2: answer 3 right, 4 wrong.
    static readonly Lazy<Task<ExamCatalog>> PenaltyCatalog = new(async () => await ServerKit.CatalogAsync(await ServerKit.NewExamAsync("""
        INSERT INTO question (id, type, html, score, allowed_choices) VALUES (6, 1, 'x', 1, 0);
        INSERT INTO answer (id, question_id, html, display_index, is_corrected) VALUES (14, 6, 'a', 0, 1), (15, 6, 'b', 1, 0);
        INSERT INTO test_question (test_id, question_id, display_index) VALUES (1, 6, 5);
        """)));

    [Theory]
    [InlineData(0, false, "3", "15", 0)]         // no penalty set
    [InlineData(2, false, "3", "15", 0.5)]       // each wrong loses 1/2 of its own score
    [InlineData(1, true, "3", "15", 1)]          // every 1 wrong costs one right answer
    [InlineData(2, true, "3", "15", 0)]          // every 2 wrong: one wrong costs nothing yet
    [InlineData(1, false, "4", "15", 0)]         // never more than the single-choice points earned
    [InlineData(1, false, "3", "", 0)]           // a blank is not wrong
    public async Task Wrong_answer_penalty_follows_the_subject_rule(int every, bool grouped, string q2, string q6, double deduction)
    {
        // Every case shares this catalog object, so each sets both penalty fields before grading
        // rather than relying on a previous case.
        var cat = await PenaltyCatalog.Value;
        var c = cat.CandidatesById[1];
        cat.Subjects[1].WrongPenaltyEvery = every;
        cat.Subjects[1].WrongPenaltyGrouped = grouped;
        var answers = new Dictionary<int, string> { [2] = q2, [6] = q6 };
        // With every 2, ungrouped, the wrong question 6 (worth 1) loses half its score, 0.5. With
        // every 1, grouped, one wrong cancels one right answer, 1. When question 2 is wrong too,
        // no single-choice points are earned, so the deduction is 0.
        Assert.Equal(deduction, ScoringService.WrongAnswerPenalty(c, answers, cat).Deduction, 6);
        // The total is question 2's earned point minus the deduction, since question 6 earns
        // nothing in any case.
        Assert.Equal((q2 == "3" ? 1 : 0) - deduction, ScoringService.GradeAll(c, answers, cat).score, 6);
        // The maximum is 7: the sample's 6 plus question 6's 1.
        Assert.Equal(7, ScoringService.GradeAll(c, answers, cat).max, 6);
    }

    [Fact]
    public async Task A_blank_part_time_leaves_that_part_on_the_default_and_later_parts_in_place()
    {
        // Questions split into parts A (question 1), B (question 2) and C (the rest); timing_scope
        // 1 with "600,,300" gives part times with the middle one blank.
        var cat = await ServerKit.CatalogAsync(await ServerKit.NewExamAsync("""
            UPDATE question SET question_group = CASE id WHEN 1 THEN 'A' WHEN 2 THEN 'B' ELSE 'C' END;
            UPDATE test SET timing_scope = 1, part_times = '600,,300' WHERE id = 1;
            """));
        var parts = cat.BuildDisplay(cat.Subjects[1], cat.CandidatesById[1]).Parts;
        // The blank middle part falls back to 1800 / 3 = 600 seconds, while the third keeps its
        // own 300.
        Assert.Equal([600, 1800 / 3, 300], parts.Select(p => p.DurationSec));
    }

    [Fact]
    public async Task Queue_writes_answers_by_client_seq_and_turns_away_answers_when_full()
    {
        using var repo = new ExamRepository(await ServerKit.NewExamAsync());
        await repo.InitializeAsync();
        // Capacity 4 bounds the answers that may be reserved at once.
        var queue = new PersistenceQueue(repo, capacity: 4);
        Assert.True(queue.TryReserveAnswers(3));
        Assert.False(queue.TryReserveAnswers(2));     // 3 + 2 > 4: the autosave is refused
        // Release returns reserved slots, so a reservation of all 4 then succeeds.
        queue.Release(3);
        Assert.True(queue.TryReserveAnswers(4));
        queue.Release(4);

        var now = DateTime.UtcNow;
        queue.TryEnqueue(new AnswerUpserted(1, 2, "3", 5, now));
        queue.TryEnqueue(new AnswerUpserted(1, 2, "4", 4, now));     // older seq arrives late: ignored
        queue.TryEnqueue(new AnswerUpserted(1, 3, "6", 1, now));
        // The finish is stored as status Finished with raw score 8, read back below.
        queue.TryEnqueue(new CandidateFinished(1, 8, now, 4, 5, 80));
        await queue.FlushAsync();
        // The flush kept sequence 5's "3" for question 2 and wrote two answer rows, one each for
        // questions 2 and 3.
        Assert.Equal(("3", 5L), await repo.GetAnswerAsync(1, 2));
        Assert.Equal(2, await repo.CountAnswersAsync());
        queue.TryEnqueue(new AnswerUpserted(1, 2, "5", 5, now));     // same seq (a resend) overwrites
        // StopAsync writes what is still queued; afterwards both enqueueing and reserving return
        // false.
        await queue.StopAsync();
        Assert.Equal(("5", 5L), await repo.GetAnswerAsync(1, 2));
        Assert.Equal(("Finished", (double?)8), (await repo.GetCandidateResultAsync(1))!.Value);
        Assert.False(queue.TryEnqueue(new CandidateStarted(2, now)));
        Assert.False(queue.TryReserveAnswers(1));
    }

    /// <summary>
    /// Each entity becomes one line, and the lines are sorted, so two catalogs compare equal
    /// whatever order their dictionaries enumerate in.
    /// </summary>
    static string Snapshot(ExamCatalog c) => string.Join("\n",
        c.Subjects.Values.Select(s => $"S{s.Id}|{s.Title}|{s.Status}|{s.Time.DurationSec}")
        .Concat(c.Tests.Values.Select(t => $"T{t.TestId}|{string.Join(",", t.QuestionIds)}"))
        .Concat(c.Questions.Values.Select(q => $"Q{q.Id}|{q.Type}|{q.Html}|{q.Score}|" + string.Join(",", q.Answers.Select(a => $"{a.Id}:{a.Html}:{a.IsCorrected}"))))
        .Concat(c.CandidatesById.Values.Select(x => $"C{x.Id}|{x.Sbd}|{x.FullName}|{x.SubjectId}|{x.TestId}|{x.StudentId}"))
        .Concat(c.Students.Values.Select(s => $"P{s.Id}|{s.Code}|{s.FullName}|{s.Password}"))
        .Order());

    [Fact]
    public async Task Exam_archive_restores_the_same_exam_and_refuses_a_wrong_password()
    {
        var source = await ServerKit.NewExamAsync("UPDATE student SET password='pw1' WHERE id=1;");
        var image = Path.Combine(Path.GetDirectoryName(source)!, "assets", "img", "a.png");
        Directory.CreateDirectory(Path.GetDirectoryName(image)!);
        await File.WriteAllBytesAsync(image, [1, 2, 3]);
        var archive = Path.Combine(ServerKit.TempDir(), "exam.zip");
        // The archive is protected by the password "secret" and takes in the assets folder beside
        // the database.
        await ExamPackage.ExportAsync(source, archive, "secret");

        var target = Path.Combine(ServerKit.TempDir(), "exam.db");
        // A wrong password must throw, with any exception type accepted; the correct import then
        // writes to the same target.
        await Assert.ThrowsAnyAsync<Exception>(() => ExamPackage.ImportAsync(archive, target, "wrong"));
        var (_, subjects, candidates) = await ExamPackage.ImportAsync(archive, target, "secret");
        // The import reports one subject and two candidates.
        Assert.Equal((1, 2), (subjects, candidates));
        Assert.Equal(Snapshot(await ServerKit.CatalogAsync(source)), Snapshot(await ServerKit.CatalogAsync(target)));
        // The asset comes back beside the imported database with the same bytes.
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(Path.Combine(Path.GetDirectoryName(target)!, "assets", "img", "a.png")));
    }
}
