using System.Text.RegularExpressions;
using Avalonia.Headless;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using ZalbeTra.Server.App;
using ZalbeTra.Server.App.Reports;
using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Scoring;
using Xunit;
using ServerAppContext = ZalbeTra.Server.App.Hosting.AppContext;

namespace ZalbeTra.Tests;

/// <summary>
/// Seating, passwords, variants, proctor actions, manual scores, statistics and table reports: the server app's
/// view models on an exam the app opens (AppState on ServerKit's sample exam), and the exam server's actions as a
/// joined client sees them. AppState listens on ServerAppEnv's fixed port, so this class joins ServerAppTests' collection.
/// </summary>
[Collection("Test collection for ZalbeTra.Tests.ServerAppTests")]
public class ServerAppJobsTests : IClassFixture<ServerAppEnv>
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ServerAppJobsTests).Assembly);
    private static Task Ui(Func<Task> body) => Session.Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    /// <summary>The sample exam changed by <paramref name="sql"/>, opened as the app opens an exam.</summary>
    private static async Task<AppState> OpenAsync(string sql)
    {
        var dir = Path.GetDirectoryName(await ServerKit.NewExamAsync(sql))!;
        return await AppState.OpenAsync(new ServerAppContext(Path.Combine(dir, "data")), new ExamEntry(dir));
    }

    private static string[] Query(AppState state, string sql)
    {
        using var c = new SqliteConnection($"Data Source={state.Entry.DbPath};Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        var rows = new List<string>();
        while (r.Read()) rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "" : r.GetValue(i).ToString())));
        return rows.ToArray();
    }

    /// <summary>Test 1 with two variants M01/M02 (same questions); rooms P101 (2×2, seat (1,0) without a machine) and
    /// P102 (1×3) scheduled for subject 1; students/candidates SV003..SV007 added to SV001/SV002: 7 candidates, 6 seats.</summary>
    private const string SeatingSql = """
        UPDATE test SET subject_id=1, name='Đề gốc';
        INSERT INTO test (id, code, subject_id, name, parent_id) VALUES (2, 'M01', 1, 'Mã 01', 1), (3, 'M02', 1, 'Mã 02', 1);
        INSERT INTO test_question (test_id, question_id, display_index) SELECT 2, question_id, display_index FROM test_question WHERE test_id=1;
        INSERT INTO test_question (test_id, question_id, display_index) SELECT 3, question_id, display_index FROM test_question WHERE test_id=1;
        INSERT INTO room (id, name, capacity, rows, cols, layout) VALUES (1, 'P101', 4, 2, 2, '1101'), (2, 'P102', 3, 1, 3, NULL);
        INSERT INTO schedule (id, subject_id, room_id) VALUES (1, 1, 1), (2, 1, 2);
        INSERT INTO student (id, code, full_name) VALUES (3, 'SV003', 'Lê C'), (4, 'SV004', 'Phạm D'), (5, 'SV005', 'Võ E'), (6, 'SV006', 'Đỗ F'), (7, 'SV007', 'Hồ G');
        INSERT INTO candidate (id, sbd, full_name, subject_id, test_id, status, student_id) SELECT id, code, full_name, 1, 1, 'NotLogin', id FROM student WHERE id > 2;
        """;

    [Fact]
    public Task Seating_arranges_candidates_by_sbd_into_open_seats_with_alternating_test_codes_and_exports() => Ui(async () =>
    {
        await using var state = await OpenAsync(SeatingSql);
        var vm = new SubjectSeatingViewModel(state, 1);
        Assert.Equal(new[] { "P101", "P102" }, vm.Rooms.Select(r => r.RoomName));
        Assert.All(vm.Rooms.SelectMany(r => r.Cells), c => Assert.False(c.Occupied));

        await vm.ArrangeCommand.ExecuteAsync(null);
        Assert.Equal("Đã xếp 6 thí sinh vào 2 phòng, 2 mã đề; 1 thí sinh chưa có chỗ (thiếu ghế).", vm.Status);
        static string Cells(RoomGridVm r) => string.Join(" ", r.Cells.Select(c => c.HasMachine ? $"{c.Sbd}:{c.Code}" : "x"));
        Assert.Equal("SV001:M01 SV002:M02 x SV003:M01", Cells(vm.Rooms[0]));   // code follows (row + col): neighbours differ
        Assert.Equal("SV004:M01 SV005:M02 SV006:M01", Cells(vm.Rooms[1]));
        var p101 = vm.Rooms[0].Cells;
        Assert.Same(p101[0].Background, p101[3].Background);                  // one colour per code
        Assert.NotSame(p101[0].Background, p101[1].Background);
        Assert.Equal(new[] { "SV001|1|0,0|2", "SV002|1|0,1|3", "SV003|1|1,1|2", "SV004|2|0,0|2", "SV005|2|0,1|3", "SV006|2|0,2|2", "SV007|||1" },
            Query(state, "SELECT sbd, room_id, seat_no, test_id FROM candidate ORDER BY sbd"));

        var xlsx = Path.Combine(Path.GetDirectoryName(state.Entry.DbPath)!, "bo-tri.xlsx");
        vm.ExportTo(xlsx);
        using (var wb = new XLWorkbook(xlsx))
            Assert.Equal(new[] { "SV001|P101|1|M01", "SV002|P101|2|M02", "SV003|P101|4|M01", "SV004|P102|1|M01", "SV005|P102|2|M02", "SV006|P102|3|M01", "SV007|||A01" },
                Enumerable.Range(2, 7).Select(r => string.Join("|", new[] { 2, 6, 7, 8 }.Select(c => wb.Worksheet(1).Cell(r, c).GetString()))));

        var p102 = vm.Rooms[1];
        p102.Rows = 2;                                                        // the grid grows to 2×3
        await vm.SaveGridCommand.ExecuteAsync(p102);
        Assert.Equal(("(lưới 2×3)", 6), (vm.Rooms[1].GridText, vm.Rooms[1].Cells.Count));
    });

    [Fact]
    public Task Password_modes_set_code_birthday_fixed_random_and_single_passwords_on_the_listed_students() => Ui(async () =>
    {
        await using var state = await OpenAsync("""
            UPDATE student SET birthday='03/04/2005' WHERE id=2;
            INSERT INTO student (id, code, full_name, password) VALUES (3, 'SV003', 'Phạm D', 'cu');
            """);
        string[] Passwords() => Query(state, "SELECT code || '=' || COALESCE(password, '') FROM student ORDER BY code");
        var vm = new StudentsPasswordViewModel(state);
        await vm.ReloadAsync();
        Assert.Equal("3 học sinh · 1 đã có mật khẩu", vm.Summary);

        await vm.ApplyModeCommand.ExecuteAsync(null);                         // default mode: the student code, empty ones only
        Assert.Equal("Đã đặt mật khẩu cho 2 học sinh.", vm.Status);
        Assert.Equal(new[] { "SV001=SV001", "SV002=SV002", "SV003=cu" }, Passwords());
        await using (var hub = await ServerKit.ConnectAsync(state.Server))
            Assert.True((await hub.LoginAsync("SV001", "SV001", "M1"))!.Ok);

        (vm.ModeIndex, vm.Overwrite) = (2, true);                             // birthday ddMMyyyy; no birthday → left alone
        await vm.ApplyModeCommand.ExecuteAsync(null);
        Assert.Equal("Đã đặt mật khẩu cho 1 học sinh.", vm.Status);
        Assert.Equal(new[] { "SV001=SV001", "SV002=03042005", "SV003=cu" }, Passwords());

        (vm.ModeIndex, vm.SearchText) = (0, "phạm");                          // fixed value, only the filtered row
        await vm.ApplyModeCommand.ExecuteAsync(null);
        Assert.Equal("Nhập mật khẩu dùng chung.", vm.Status);
        vm.FixedValue = " chung1 ";
        await vm.ApplyModeCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "SV001=SV001", "SV002=03042005", "SV003=chung1" }, Passwords());

        (vm.ModeIndex, vm.SearchText, vm.RandomLength) = (3, "", 3);          // random: at least 4 characters
        await vm.ApplyModeCommand.ExecuteAsync(null);
        Assert.Equal("Đã đặt mật khẩu cho 3 học sinh.", vm.Status);
        Assert.All(Passwords(), p => Assert.Matches("^SV00[123]=[2-9A-HJ-NP-Za-km-z]{4}$", p));

        var row = vm.Students.Single(s => s.Code == "SV002");
        row.NewPassword = " mk2 ";
        await vm.SetPasswordCommand.ExecuteAsync(row);
        Assert.Equal(("Đã đặt mật khẩu cho SV002.", true), (vm.Status, row.HasPassword));
        Assert.Contains("SV002=mk2", Passwords());
    });

    [Fact]
    public Task Variants_dialog_generates_shuffled_copies_renames_and_deletes_all_but_a_started_one() => Ui(async () =>
    {
        var state = await OpenAsync("UPDATE test SET subject_id=1, name='Đề gốc';");
        var db = state.Entry.DbPath;
        int kept;
        try
        {
            var vm = new VariantsDialogViewModel(state, 1);
            Assert.Equal(("Đề gốc", 0), (vm.RootName, vm.Variants.Count));
            vm.NumVariants = 0;
            await vm.GenerateCommand.ExecuteAsync(null);
            Assert.Equal("Số mã đề phải lớn hơn 0.", vm.Status);
            vm.NumVariants = 3;
            await vm.GenerateCommand.ExecuteAsync(null);
            Assert.Equal("✓ Đã tạo thêm 3 mã đề (hoán vị câu & đáp án).", vm.Status);
            Assert.Equal(3, vm.Variants.Select(v => v.Name).Distinct().Count());
            Assert.All(vm.Variants, v => Assert.Equal(5, v.Count));

            var row = vm.Variants[0];
            vm.BeginEditCommand.Execute(row);
            row.EditName = " Mã 101 ";
            await vm.ConfirmRenameCommand.ExecuteAsync(row);
            Assert.Equal("Đã đổi tên mã đề thành “Mã 101”.", vm.Status);
            await vm.DeleteVariantCommand.ExecuteAsync(vm.Variants.Single(v => v.Name == "Mã 101"));
            Assert.Equal(("Đã xóa Mã 101.", 2), (vm.Status, vm.Variants.Count));

            kept = vm.Variants[0].TestId;                                     // SV001 starts on this variant: it stays
            await state.Server.SetCandidatesTestAsync([1], kept);
            await using (var hub = await ServerKit.ConnectAsync(state.Server))
            {
                Assert.True((await hub.LoginAsync("SV001", "", "M1"))!.Ok);
                Assert.True((await hub.JoinSubjectAsync(1, "M1"))!.Ok);
            }
            vm.AllChecked = true;
            await vm.DeleteSelectedCommand.ExecuteAsync(null);
            Assert.Equal("Đã xóa 1 mã đề; bỏ qua 1 mã đề đã có thí sinh làm bài.", vm.Status);
            Assert.Equal(kept, Assert.Single(vm.Variants).TestId);
            Assert.True(vm.Changed);
        }
        finally { await state.DisposeAsync(); }

        // The variant left holds the root's questions, each with the same key, in its own order.
        var cat = await ServerKit.CatalogAsync(db);
        Assert.Equal(new[] { 1, kept }, cat.Tests.Keys.Order());
        string Key(int t) => string.Join("|", cat.Tests[t].QuestionIds.Select(q => cat.Questions[q])
            .Select(q => q.Html + ":" + string.Join(",", q.Answers.Where(a => a.IsCorrected).Select(a => a.Html).Order())).Order());
        Assert.Equal(Key(1), Key(kept));
        Assert.Empty(cat.Tests[1].QuestionIds.Intersect(cat.Tests[kept].QuestionIds));
        Assert.Equal(10, cat.Questions.Count);                                // the deleted variants' copies are gone
    });

    [Fact]
    public async Task Suspend_then_allow_relogin_then_stop_without_penalty_reach_the_client_and_the_database()
    {
        var db = await ServerKit.NewExamAsync();
        await using var server = await ServerKit.StartAsync(db);
        await using var hub = await ServerKit.ConnectAsync(server);
        var suspended = new TaskCompletionSource<string>();
        var collect = new TaskCompletionSource<string>();
        hub.Suspended += m => suspended.TrySetResult(m);
        hub.ForceCollect += m => collect.TrySetResult(m);
        Assert.True((await hub.LoginAsync("SV001", "", "M1"))!.Ok);
        Assert.True((await hub.JoinSubjectAsync(1, "M1"))!.Ok);
        Assert.Equal(1, (await hub.SubmitAnswerBatchAsync([new(1, 2, "3", 1)]))!.Accepted);   // 1 of 6
        var c = () => server.BuildDashboard().Candidates.Single(x => x.Id == 1);

        await server.SuspendCandidateAsync(1, "Quay cóp");
        Assert.Equal("Quay cóp", await suspended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(("Suspension", 100, 1d, 0d), (c().Status, c().Penalty, c().Score, c().FinalScore));
        Assert.Contains("đình chỉ", (await hub.JoinSubjectAsync(1, "M1"))!.Message);

        server.ResetCandidate(1);                                             // allow re-login: the suspension is lifted
        Assert.Equal(("Testing", 0, (double?)null), (c().Status, c().Penalty, c().Score));
        Assert.True((await hub.JoinSubjectAsync(1, "M1"))!.Ok);

        await server.StopCandidateNoPenaltyAsync(1, "Hết giờ phòng");
        Assert.Equal("Hết giờ phòng", await collect.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(("Finished", 0, 1d, 1d), (c().Status, c().Penalty, c().Score, c().FinalScore));
        await server.DisposeAsync();
        var stored = (await ServerKit.CatalogAsync(db)).CandidatesById[1];
        Assert.Equal(("Finished", 0, 1d, 6d), (stored.Status, stored.Penalty, stored.RawScore, stored.RawMax));
    }

    [Fact]
    public async Task Machine_switch_rejected_answers_denied_once_then_approved_moves_the_session()
    {
        await using var server = await ServerKit.StartAsync(await ServerKit.NewExamAsync());
        await using var first = await ServerKit.ConnectAsync(server);
        await using var second = await ServerKit.ConnectAsync(server);
        second.ClientId = "second-machine";
        var taken = new TaskCompletionSource<string>();
        first.SessionTakenOver += m => taken.TrySetResult(m);
        Assert.True((await first.LoginAsync("SV001", "", "M1"))!.Ok);
        Assert.True((await first.JoinSubjectAsync(1, "M1"))!.Ok);
        Assert.True((await second.LoginAsync("SV001", "", "M2"))!.Ok);

        Assert.Equal("__SWITCH_PENDING__", (await second.JoinSubjectAsync(1, "M2"))!.Message);
        var sw = Assert.Single(server.SwitchRequestsFor(1));
        Assert.Equal(("SV001", "M1", "M2"), (sw.Sbd, sw.FromMachine, sw.ToMachine));
        server.RejectSwitch(1);
        Assert.Empty(server.SwitchRequestsFor(1));
        Assert.Equal("__SWITCH_DENIED__", (await second.JoinSubjectAsync(1, "M2"))!.Message);
        Assert.Equal("__SWITCH_PENDING__", (await second.JoinSubjectAsync(1, "M2"))!.Message);   // asking again

        await server.ApproveSwitchAsync(1);
        Assert.NotEmpty(await taken.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(server.SwitchRequestsFor(1));
        Assert.True((await second.JoinSubjectAsync(1, "M2"))!.Ok);
        Assert.Equal("no-session", (await first.SubmitAnswerBatchAsync([new(1, 2, "3", 1)]))!.Rejected);
        Assert.Equal(1, (await second.SubmitAnswerBatchAsync([new(1, 2, "3", 1)]))!.Accepted);
    }

    [Fact]
    public Task Manual_scores_are_checked_saved_cleared_and_regrade_the_candidate_total() => Ui(async () =>
    {
        // SV001 finished with question 2 right (1) and an essay (question 6, max 2) waiting: 1 of 8 on a scale of 8.
        var state = await OpenAsync("""
            UPDATE subject SET max_score=8;
            INSERT INTO question (id, type, html, score, allowed_choices) VALUES (6, 4, 'Trình bày', 2, 0);
            INSERT INTO test_question (test_id, question_id, display_index) VALUES (1, 6, 5);
            UPDATE candidate SET status='Finished', total_score=1, raw_score=1, raw_max=8 WHERE id=1;
            INSERT INTO candidate_answer (candidate_id, question_id, answers_text, client_seq, answered_utc)
              VALUES (1, 2, '3', 1, '2026-01-01 08:10:00'), (1, 6, 'Bài làm', 2, '2026-01-01 08:20:00');
            """);
        var db = state.Entry.DbPath;
        try
        {
            var score = () => state.Snapshot().Candidates.Single(c => c.Id == 1).Score;
            var vm = new ManualScoreDialogViewModel(state, 1);
            Assert.Equal(new[] { "SV001 Câu 6 / 2", "SV002 Câu 6 (chưa có bài) / 2" }, vm.Rows.Select(r => $"{r.Sbd} {r.Cells.Single().Label} {r.Cells.Single().MaxText}"));
            var cell = vm.Rows[0].Cells.Single();
            cell.ScoreText = "3";
            Assert.False(await vm.SaveAsync());
            Assert.Equal("SV001 Nguyễn Văn A, Câu 6: điểm phải từ 0 đến 2.", vm.Status);
            Assert.Equal(1d, score());

            cell.ScoreText = "1,5";
            Assert.True(await vm.SaveAsync());
            Assert.Equal(2.5, score());                                       // 1 + 1.5 of 8, on a scale of 8
            vm = new ManualScoreDialogViewModel(state, 1);
            cell = vm.Rows[0].Cells.Single();
            Assert.Equal("1.5", cell.Original);
            cell.ScoreText = " ";                                             // a blank cell clears the mark
            Assert.True(await vm.SaveAsync());
            Assert.Equal(1d, score());

            var last = new ManualScoreDialogViewModel(state, 1);
            last.Rows[0].Cells.Single().ScoreText = "2";
            Assert.True(await last.SaveAsync());
            Assert.Equal(3d, score());
        }
        finally { await state.DisposeAsync(); }
        var cat = await ServerKit.CatalogAsync(db);
        Assert.Equal(2d, cat.ManualScores[(1L, 6)]);
        Assert.Equal((3d, 3d, 8d), (cat.CandidatesById[1].Score, cat.CandidatesById[1].RawScore, cat.CandidatesById[1].RawMax));
    });

    /// <summary>Subject 2 "Lý" (scale 3, pass 1.5), test 2 = questions 2 (key 3), 6 (key 14), 7 (key 16), one point each.
    /// Four finished candidates in a Guttman pattern: L1 3/3, L2 2/3 (misses 7), L3 1/3 (only 2), L4 0/3; L5 never came.
    /// Rooms P1 (L1, L2) and P2 (L3, L4, L5).</summary>
    private const string StatsSql = """
        INSERT INTO subject (id, title, time_mode, duration_sec, status, max_score, pass_score) VALUES (2, 'Lý', 0, 1800, 'Stopped', 3, 1.5);
        INSERT INTO test (id, code, subject_id, name) VALUES (2, 'B01', 2, 'Đề B');
        INSERT INTO question (id, type, html, score, allowed_choices) VALUES (6, 1, 'Câu sáu', 1, 0), (7, 1, 'Câu bảy', 1, 0);
        INSERT INTO answer (id, question_id, html, display_index, is_corrected) VALUES (14, 6, 'a', 0, 1), (15, 6, 'b', 1, 0), (16, 7, 'a', 0, 1), (17, 7, 'b', 1, 0);
        INSERT INTO test_question (test_id, question_id, display_index) VALUES (2, 2, 0), (2, 6, 1), (2, 7, 2);
        INSERT INTO room (id, name, capacity) VALUES (1, 'P1', 10), (2, 'P2', 10);
        INSERT INTO candidate (id, sbd, full_name, subject_id, test_id, status, total_score, raw_score, raw_max, room_id) VALUES
          (11, 'L1', 'An', 2, 2, 'Finished', 3, 3, 3, 1), (12, 'L2', 'Bình', 2, 2, 'Finished', 2, 2, 3, 1),
          (13, 'L3', 'Chi', 2, 2, 'Finished', 1, 1, 3, 2), (14, 'L4', 'Dũng', 2, 2, 'Finished', 0, 0, 3, 2),
          (15, 'L5', 'Giang', 2, 2, 'NotLogin', NULL, NULL, NULL, 2);
        INSERT INTO candidate_answer (candidate_id, question_id, answers_text, client_seq, answered_utc) VALUES
          (11, 2, '3', 1, '2026-01-01'), (11, 6, '14', 2, '2026-01-01'), (11, 7, '16', 3, '2026-01-01'),
          (12, 2, '3', 1, '2026-01-01'), (12, 6, '14', 2, '2026-01-01'), (12, 7, '17', 3, '2026-01-01'),
          (13, 2, '3', 1, '2026-01-01'), (13, 6, '15', 2, '2026-01-01'), (13, 7, '17', 3, '2026-01-01'),
          (14, 2, '4', 1, '2026-01-01'), (14, 6, '15', 2, '2026-01-01'), (14, 7, '17', 3, '2026-01-01');
        """;

    [Fact]
    public Task Item_analysis_and_subject_statistics_match_hand_computed_figures() => Ui(async () =>
    {
        await using var state = await OpenAsync(StatsSql);
        var d = (await state.Server.BuildExamAnalysisAsync(2))!;
        // Item variances 1/4, 1/3, 1/4; totals 3,2,1,0 with variance 5/3: α = 3/2·(1 − (5/6)/(5/3)) = 0.75 = KR-20;
        // SEM = √(5/3)·√0.25; α without item 2 or 7 = 2·(1 − (7/12)/(11/12)) = 8/11, without item 6 = 2·(1 − (1/2)/(2/3)) = 0.5.
        Assert.Equal((4, 3, 1.5, 3d), (d.FinishedCount, d.QuestionCount, d.AvgScore, d.MaxScore));
        Assert.Equal(0.75, d.CronbachAlpha!.Value, 9);
        Assert.Equal(0.75, d.Kr20!.Value, 9);
        Assert.Equal(Math.Sqrt(5 / 3.0) / 2, d.Sem!.Value, 9);
        Assert.Equal((1.5, Math.Round(Math.Sqrt(5 / 3.0), 9)), (d.RawMean, Math.Round(d.RawSd, 9)));
        var expected = new[]
        {   // p, r_pb (item with total), α if deleted, band; the 27% groups are L1 and L4, so D = 1 everywhere.
            (0.75, 1.5 / Math.Sqrt(3.75), 8 / 11.0, DifficultyBand.Easy),
            (0.5, 2 / Math.Sqrt(5), 0.5, DifficultyBand.Medium),
            (0.25, 1.5 / Math.Sqrt(3.75), 8 / 11.0, DifficultyBand.Hard),
        };
        for (var i = 0; i < 3; i++)
        {
            var it = d.Items[i];
            Assert.Equal(expected[i].Item1, it.PValue, 9);
            Assert.Equal(expected[i].Item2, it.PointBiserial!.Value, 9);
            Assert.Equal(expected[i].Item3, it.AlphaIfDeleted!.Value, 9);
            Assert.Equal((1d, expected[i].Item4, DiscriminationBand.VeryGood, ItemQuality.Excellent, "Giữ nguyên"),
                (it.Discrimination, it.DifficultyBand!.Value, it.DiscriminationBand!.Value, it.Quality!.Value, it.Recommendation));
            Assert.Empty(it.Issues);
        }
        Assert.Equal(new[] { "A 3 75 ✓", "B 1 25 ", "C 0 0 " }, d.Items[0].Options.Select(o => $"{o.Label} {o.Count} {o.Percent} {(o.IsCorrect ? "✓" : "")}"));
        Assert.Contains("Cronbach α: <b>0.75</b> · KR-20: <b>0.75</b> · SEM: <b>0.65</b>", await new AnalysisViewModel(state, 2).CompileAsync());

        // Statistics page: 5 candidates, 4 finished, mean 1.5, best 3 / worst 0, 2 of 4 reach 1.5; bins of 0.6 on the scale of 3.
        var html = new SubjectStatsViewModel(state, 2).Compile();
        foreach (var n in new[] { "5", "4", "0", "1", "1.5", "3 / 0", "1.5", "50%" })
            Assert.Contains($"<div class=\"n\">{n}</div>", html);
        Assert.Contains("<b>80%</b> (4/5)", html);
        Assert.Equal("1,1,0,1,1", string.Join(",", Regex.Matches(html, "text-anchor=\"middle\">(\\d+)</text>").Select(m => m.Groups[1].Value)));
        const string td = "</td><td style=\"text-align:center\">";
        Assert.Contains($"<tr><td>P1{td}2{td}2{td}2.5</td></tr>", html);
        Assert.Contains($"<tr><td>P2{td}3{td}2{td}0.5</td></tr>", html);
    });

    /// <summary>L6 sat test 3: question 2 and question 8 of part "Phần 2", which no one got right.</summary>
    [Fact]
    public Task Analyses_hold_when_candidates_sat_other_questions_and_no_one_got_a_part_right() => Ui(async () =>
    {
        await using var state = await OpenAsync(StatsSql + """
            INSERT INTO test (id, code, subject_id, name) VALUES (3, 'B02', 2, 'Đề C');
            INSERT INTO question (id, type, html, score, allowed_choices, question_group) VALUES (8, 1, 'Câu tám', 1, 0, 'Phần 2');
            INSERT INTO answer (id, question_id, html, display_index, is_corrected) VALUES (18, 8, 'a', 0, 1), (19, 8, 'b', 1, 0);
            INSERT INTO test_question (test_id, question_id, display_index) VALUES (3, 2, 0), (3, 8, 1);
            INSERT INTO candidate (id, sbd, full_name, subject_id, test_id, status, total_score, raw_score, raw_max, room_id) VALUES (16, 'L6', 'Hà', 2, 3, 'Finished', 1, 1, 2, 2);
            INSERT INTO candidate_answer (candidate_id, question_id, answers_text, client_seq, answered_utc) VALUES (16, 2, '3', 1, '2026-01-01'), (16, 8, '19', 2, '2026-01-01');
            """);
        Assert.Equal(4, (await state.Server.BuildExamAnalysisAsync(2))!.QuestionCount);
        Assert.Equal(0, (await state.Server.BuildStudentAnalysisAsync(2))!.CohortPercent["Phần 2"]);
    });

    [Fact]
    public Task Candidate_list_prints_a_page_per_room_with_its_own_count_and_score_sheet_marks_pass_and_fail() => Ui(async () =>
    {
        await using var state = await OpenAsync(StatsSql + "UPDATE candidate SET seat_no='0,1' WHERE id=12;");
        ReportStore.SaveOrg(new OrgConfig { Name = "Trường THPT Thử", ParentUnit = "Sở GD" });
        try
        {
            var list = new ReportDesignerViewModel(state, 2, new CandidateListSpec());
            var pages = TableReportCompiler.Pages(list.Spec, list.Definition, list.Data, ReportStore.LoadOrg());
            Assert.Equal(new[] { "P1: L1 L2", "P2: L3 L4 L5" }, pages.Select(p => p.Label + ": " + string.Join(" ", p.Rows.Select(r => r["Sbd"]))));
            Assert.Equal(new[] { "<p>Sĩ số: <b>2</b></p>", "<p>Sĩ số: <b>3</b></p>" }, pages.Select(p => p.FooterHtml));
            Assert.Contains("Phòng thi: P2", System.Net.WebUtility.HtmlDecode(pages[1].HeaderHtml));
            Assert.Contains("Trường THPT Thử", pages[0].HeaderHtml);
            Assert.Equal("H1C2", pages[0].Rows[1]["SeatNo"]);                // seat "0,1" of a room without a grid: row 1, column 2
            var html = await list.CompileAsync();
            Assert.Equal(2, Regex.Matches(html, "<div class=\"sheet\">").Count);
            var xlsx = Path.Combine(Path.GetDirectoryName(state.Entry.DbPath)!, "ds.xlsx");
            list.ExportExcel(xlsx);
            using (var wb = new XLWorkbook(xlsx))
            {
                var cells = wb.Worksheet(1).CellsUsed().Select(c => c.GetString()).ToList();
                Assert.Contains("Trường THPT Thử", cells);
                Assert.Contains("Phòng / ca", cells);
                Assert.Equal(3, cells.Count(s => s == "P2"));
            }

            var sheet = new ReportDesignerViewModel(state, 2, new ScoreSheetSpec());
            Assert.Equal(new[] { "L1 3.00 Đạt Đã nộp", "L2 2.00 Đạt Đã nộp", "L3 1.00 Không đạt Đã nộp", "L4 0.00 Không đạt Đã nộp", "L5   Chưa thi" },
                sheet.Data.Rows.Select(r => $"{r["Sbd"]} {r["Score"]} {r["Result"]} {r["Status"]}"));
            Assert.Equal("5", sheet.Data.Vars["SISO"]);
        }
        finally { ReportStore.SaveOrg(new OrgConfig()); }
    });
}
