/*
 * Runs the server app's view models end to end on Avalonia's headless dispatcher, and checks what
 * they leave behind: pages, files, SQLite exam data and the live exam server. ServerAppEnv sets
 * the data folder and exam port in environment variables once. Each test then builds its own main
 * window view model over a per-test temp folder and moves between pages through navigation keys
 * and commands. The helpers chain in order. NewExamAsync opens an exam shell,
 * SubjectWithCandidateAsync adds a subject with an imported Word test and one candidate,
 * StartAndJoinAsync starts the subject and joins it through the client hub, and
 * SubmitHalfRightAsync submits. Tests that open an exam close it before returning, so the next
 * exam can use the same port.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using ZalbeTra.Client.Core;
using ZalbeTra.Server.App.Reports;
using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.Core.FormatImport;
using ZalbeTra.Server.Core.Library;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Time;
using Xunit;
using ServerAppContext = ZalbeTra.Server.App.Hosting.AppContext;
using ServerMainVm = ZalbeTra.Server.App.ViewModels.MainWindowViewModel;

namespace ZalbeTra.Tests;

/// <summary>
/// Process-wide settings of the server app, set once: the data folder (ZALBETRA_DATA, read by the report store)
/// and a free port outside the ephemeral range for the exam server (ZALBETRA_PORT; AppState has no "any port").
/// Every test keeps its own exams in its own AppContext folder and closes its exam before the next one opens.
/// </summary>
public sealed class ServerAppEnv
{
    /// <summary>
    /// xUnit builds this fixture before the class's first test, so both variables are set before
    /// any AppContext or exam server reads them.
    /// </summary>
    public ServerAppEnv()
    {
        // A fresh temp folder, so report files from earlier runs are never seen.
        Environment.SetEnvironmentVariable(ServerAppContext.DataEnv, ImportKit.TempDir());
        // Starts at a random port from 20000 to 28999 and walks upward. The loop has no upper
        // bound, so it can pass 29000 before it finds a free port.
        for (var p = Random.Shared.Next(20000, 29000); ; p++)
            try
            {
                // Start throws SocketException when the port is taken; the empty catch then moves
                // on to the next p.
                var l = new TcpListener(IPAddress.Any, p);
                // The listener is stopped at once, so the port is free again for the exam server
                // to bind.
                l.Start(); l.Stop();
                // Only a port that bound and released is published. Tests compare the server's
                // port and the dashboard address against this value.
                Environment.SetEnvironmentVariable("ZALBETRA_PORT", p.ToString());
                return;
            }
            catch (SocketException) { }
    }
}

/// <summary>The server app's jobs through its own view models, as its windows join them, on Avalonia's headless UI thread.</summary>
public class ServerAppTests : IClassFixture<ServerAppEnv>, IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance per test, so every test gets its own folder for exams,
    /// documents and archives.
    /// </summary>
    private readonly string _dir = ImportKit.TempDir();
    /// <summary>
    /// Pooled SQLite connections can keep exam.db files open, so the pools are cleared first.
    /// Otherwise the recursive delete could fail; any failure is ignored anyway.
    /// </summary>
    public void Dispose() { SqliteConnection.ClearAllPools(); try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>The assembly's one headless session: the view models' timers and bitmaps need Avalonia's UI thread.</summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ServerAppTests).Assembly);
    /// <summary>
    /// Dispatch runs a function with a result, so the body is wrapped to return a dummy 0.
    /// Exceptions from the body surface through the returned task and fail the test.
    /// </summary>
    private static Task Ui(Func<Task> body) => Session.Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    /// <summary>
    /// Polls every 50 ms for up to 20 seconds. The message builds on every poll, so what() runs
    /// each time and must be cheap and free of side effects.
    /// </summary>
    private static async Task Until(Func<bool> done, Func<string> what)
    {
        for (var end = DateTime.UtcNow.AddSeconds(20); !done(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "timed out: " + what());
    }

    /// <summary>Exams page → "create exam": the list creates "Kỳ thi N" and the window opens it in the shell.</summary>
    private async Task<(ServerMainVm Main, ExamShellViewModel Shell)> NewExamAsync()
    {
        // Each AppContext gets its own data folder under the test's temp dir. The fixture's
        // ZALBETRA_DATA value is separate from it.
        var main = new ServerMainVm(new ServerAppContext(Path.Combine(_dir, "data")));
        main.Navigate("exams");
        var list = Assert.IsType<ExamsListViewModel>(main.CurrentPage);
        await list.CreateExamCommand.ExecuteAsync(null);
        // The shell replaces the list page only after the exam opens, so this waits and shows the
        // list's status text on timeout.
        await Until(() => main.CurrentPage is ExamShellViewModel, () => list.Status);
        return (main, (ExamShellViewModel)main.CurrentPage!);
    }

    /// <summary>Two single-choice questions, the first key "2", the second key "4".</summary>
    private string Docx() => ImportKit.Docx(Path.Combine(_dir, "de.docx"), (_, body) =>
    {
        // A leading "*" marks the correct option, and a tab separates options on one line, giving
        // keys "2" and "4".
        foreach (var line in new[] { "Đề cộng", "Câu 1: 1 + 1 = ?", "*A. 2\tB. 3", "Câu 2: 2 + 2 = ?", "*A. 4\tB. 5" }) body.Append(ImportKit.P(line));
    });

    /// <summary>Subjects page → add subject (opens its detail); test tab → import the Word test; roster → add candidate TS01.</summary>
    private async Task<int> SubjectWithCandidateAsync(ExamShellViewModel shell)
    {
        shell.NavigateCommand.Execute("subjects");
        await Assert.IsType<SubjectsListViewModel>(shell.CurrentPage).AddSubjectCommand.ExecuteAsync(null);
        var detail = Assert.IsType<SubjectDetailViewModel>(shell.OpenSubjectPage);
        detail.SelectSubjectPageCommand.Execute("test");
        // Three steps are checked in order: load, then HasFile, then save. The Status text is the
        // assertion message at each step.
        var import = Assert.IsType<SubjectTestViewModel>(detail.SubjectPageContent).BuildImport(ImportSource.Word);
        await import.LoadFileAsync(Docx());
        Assert.True(import.HasFile, import.Status);
        await import.SaveCommand.ExecuteAsync(null);
        Assert.True(import.Saved, import.Status);
        // SaveAsync returns a success flag with an error text; success means (true, null).
        var cand = new CandidateDialogViewModel(shell.State, detail.SubjectId) { Sbd = "TS01", FullName = "Nguyễn Văn An" };
        // The candidate is added to the subject's roster, so the subject now has a test and a
        // candidate and can be started.
        Assert.Equal((true, (string?)null), await cand.SaveAsync());
        return detail.SubjectId;
    }

    /// <summary>Roster → start; the candidate joins from the client core on 127.0.0.1.</summary>
    private static async Task<(SubjectOperateViewModel Op, HubConnectionManager Hub, ExamPaperDto Paper)> StartAndJoinAsync(ExamShellViewModel shell)
    {
        var detail = shell.OpenSubjectPage!;
        detail.SelectSubjectPageCommand.Execute("operate");
        var op = Assert.IsType<SubjectOperateViewModel>(detail.SubjectPageContent);
        // CanStart depends on the subject's readiness; on failure ReadinessText says what is
        // missing.
        Assert.True(op.CanStart, op.ReadinessText);
        op.StartCommand.Execute(null);
        Assert.True(op.IsRunning);
        var hub = new HubConnectionManager();
        await hub.ConnectAsync("127.0.0.1", shell.State.Server.Port);
        // The password comes from the state snapshot, since the candidate dialog never set one.
        // Single() relies on the exam having exactly one candidate.
        var pw = shell.State.Snapshot().Candidates.Single().Password;
        Assert.True((await hub.LoginAsync("TS01", pw, "M1"))!.Ok);
        // The same "M1" string is passed to login and join. The returned paper carries the
        // candidate id and question ids used when answering.
        var join = (await hub.JoinSubjectAsync(op.SubjectId, "M1"))!;
        Assert.True(join.Ok, join.Message);
        return (op, hub, join.Paper!);
    }

    /// <summary>Answers question 1 right and question 2 wrong, then submits: 1 of 2.</summary>
    private static async Task SubmitHalfRightAsync(HubConnectionManager hub, ExamPaperDto paper)
    {
        // For the "1 + 1" question it picks the option whose HTML contains "2", the key. For the
        // other it picks "5", which is wrong against key "4". Single() throws if no option or
        // several options match.
        var ack = (await hub.SubmitAnswerBatchAsync(paper.Questions.Select(q => new AnswerDto(paper.CandidateId, q.Id,
            q.Options.Single(o => o.Html!.Contains(q.Html.Contains("1 + 1") ? "2" : "5")).Id.ToString(), q.Id)).ToList()))!;
        Assert.Equal(2, ack.Accepted);
        var submit = (await hub.SubmitExamAsync())!;
        // One right out of two gives a raw score of 1 and a raw max of 2.
        Assert.Equal((true, 1d, 2d), (submit.Ok, submit.RawScore, submit.RawMax));
    }

    [Fact]
    public Task Dashboard_shows_the_free_tier_without_a_licence_token() => Ui(async () =>
    {
        await Task.Yield();
        var main = new ServerMainVm(new ServerAppContext(Path.Combine(_dir, "data")));
        var dash = Assert.IsType<AppDashboardViewModel>(main.CurrentPage);
        Assert.True(main.IsDashboard);
        Assert.Contains("chưa kích hoạt", dash.LicenseTitle);
        // The detail text must quote the free tier's cap on concurrent candidates, taken from the
        // licence service constant.
        Assert.Contains($"Tối đa {ZalbeTra.Server.Core.LicenseService.FreeMaxConcurrent} thí sinh", dash.LicenseDetail);
        Assert.True(dash.CanUpgrade);
        Assert.False(dash.IsActivated);
        Assert.Equal("Kích hoạt bản quyền", dash.UpgradeButtonText);
        Assert.True(dash.HasNoExams);
        // The dashboard's address must end in the port the fixture published.
        Assert.EndsWith(":" + Environment.GetEnvironmentVariable("ZALBETRA_PORT"), dash.ServerAddress);
    });

    [Fact]
    public Task Exams_list_creates_opens_with_server_listening_then_renames_and_deletes() => Ui(async () =>
    {
        var (main, shell) = await NewExamAsync();
        Assert.Equal("Kỳ thi 1", shell.ExamName);
        Assert.True(main.IsExamOpen);
        Assert.Equal(int.Parse(Environment.GetEnvironmentVariable("ZALBETRA_PORT")!), shell.State.Server.Port);
        // This is SignalR's negotiate path for /hub/exam. Any status but 404 shows the hub is
        // mapped on the running server.
        using (var http = new HttpClient())
            Assert.True((await http.GetAsync($"http://127.0.0.1:{shell.State.Server.Port}/hub/exam/negotiate?negotiateVersion=1")).StatusCode != HttpStatusCode.NotFound);
        // "dashboard" comes last, so the shell ends on its overview page.
        foreach (var key in new[] { "subjects", "schedules", "students", "dashboard" })
        {
            shell.NavigateCommand.Execute(key);
            Assert.Equal(key, shell.ActiveKey);
        }
        Assert.IsType<OverviewViewModel>(shell.CurrentPage);

        // Leaving the shell closes the exam and shows the list, which happens asynchronously.
        shell.BackCommand.Execute(null);
        await Until(() => !main.IsExamOpen && main.CurrentPage is ExamsListViewModel, () => "back to the exams list");
        var list = (ExamsListViewModel)main.CurrentPage!;
        var row = Assert.Single(list.Exams);
        // The folder path is saved before renaming, so the test can check the old folder was moved
        // away.
        var oldFolder = row.Entry.Folder;

        list.BeginEditCommand.Execute(row);
        row.EditName = "Thi học kỳ";
        list.ConfirmRenameCommand.Execute(row);
        Assert.False(row.IsEditing, list.Status);
        Assert.Equal("Thi học kỳ", row.Name);
        // Renaming moves the exam folder: the old one is gone, and a folder named after the new
        // name holds exam.db.
        Assert.False(Directory.Exists(oldFolder));
        Assert.True(File.Exists(Path.Combine(main.App.ExamsDir, "Thi học kỳ", "exam.db")));

        await list.CreateExamCommand.ExecuteAsync(null);         // a second exam; the first stays closed
        await Until(() => main.CurrentPage is ExamShellViewModel, () => list.Status);
        await main.CloseExamAsync();
        list = Assert.IsType<ExamsListViewModel>(main.CurrentPage);
        // Order() makes the check independent of the list's order.
        Assert.Equal(new[] { "Kỳ thi 1", "Thi học kỳ" }, list.Exams.Select(e => e.Name).Order());

        await list.DeleteCommand.ExecuteAsync(list.Exams.Single(e => e.Name == "Thi học kỳ"));
        Assert.Equal("Kỳ thi 1", Assert.Single(list.Exams).Name);
        // Deleting removes both the list row and the exam's folder on disk.
        Assert.False(Directory.Exists(Path.Combine(main.App.ExamsDir, "Thi học kỳ")));
    });

    [Fact]
    public Task Exam_archive_export_then_restore_gives_the_same_subjects_candidates_tests_and_answers() => Ui(async () =>
    {
        var (main, shell) = await NewExamAsync();
        await SubjectWithCandidateAsync(shell);
        // The original's database path tells it apart from the restored copy once both are listed.
        var dbPath = shell.State.Entry.DbPath;
        await main.CloseExamAsync();
        var list = Assert.IsType<ExamsListViewModel>(main.CurrentPage);

        var zip = Path.Combine(_dir, "backup.zip");
        Assert.True(await list.ExportArchiveAsync(list.Exams.Single(), zip), list.Status);
        await list.ImportArchiveAsync(zip);
        Assert.StartsWith("Đã khôi phục", list.Status);
        Assert.Equal(2, list.Exams.Count);
        // The restored exam is the row whose database path differs from the original's.
        var restored = list.Exams.Single(e => e.Entry.DbPath != dbPath).Entry.DbPath;

        // Flattens the catalog to one sorted line per subject, candidate, test and question, with
        // "*" on correct answers. Ids are included, so matching dumps mean the restore kept ids as
        // well as content.
        static async Task<string[]> Dump(string db)
        {
            using var repo = new ExamRepository(db);
            await repo.InitializeAsync();
            var c = await repo.LoadCatalogAsync();
            return c.Subjects.Values.Select(s => $"S{s.Id}:{s.Title}:{s.Time.DurationSec}")
                .Concat(c.CandidatesById.Values.Select(x => $"C{x.Id}:{x.Sbd}:{x.FullName}:{x.SubjectId}:{x.TestId}"))
                .Concat(c.Tests.Values.Select(t => $"T{t.TestId}:{string.Join(",", t.QuestionIds)}"))
                .Concat(c.Questions.Values.Select(q => $"Q{q.Id}:{q.Html}:" + string.Join(",", q.Answers.Select(a => $"{a.Id}{(a.IsCorrected ? "*" : "")}{a.Html}"))))
                .Order().ToArray();
        }
        var before = await Dump(dbPath);
        // The dump must hold the candidate added through the dialog, and both imported questions.
        Assert.Contains(before, l => l.StartsWith("C") && l.Contains(":TS01:Nguyễn Văn An:"));
        Assert.Equal(2, before.Count(l => l.StartsWith("Q")));
        // Equal dumps mean the restored exam has the same subjects, candidates, tests and
        // questions.
        Assert.Equal(before, await Dump(restored));

        // The restored exam runs: its subject keeps its test (tab "Đề thi") and the roster can start it.
        list.OpenCommand.Execute(list.Exams.Single(e => e.Entry.DbPath == restored));
        await Until(() => main.CurrentPage is ExamShellViewModel, () => list.Status);
        shell = (ExamShellViewModel)main.CurrentPage!;
        try
        {
            shell.NavigateCommand.Execute("subjects");
            var subjects = Assert.IsType<SubjectsListViewModel>(shell.CurrentPage);
            subjects.OpenSubjectCommand.Execute(Assert.Single(subjects.Subjects));
            var detail = shell.OpenSubjectPage!;
            detail.SelectSubjectPageCommand.Execute("test");
            // The Word import saved its test as "Đề 1", and the archive kept it.
            Assert.Equal("Đề 1", Assert.Single(Assert.IsType<SubjectTestViewModel>(detail.SubjectPageContent).Tests).Name);
            detail.SelectSubjectPageCommand.Execute("operate");
            var op = Assert.IsType<SubjectOperateViewModel>(detail.SubjectPageContent);
            Assert.True(op.CanStart, op.ReadinessText);
        }
        finally { await main.CloseExamAsync(); }
    });

    [Fact]
    public Task Epk_import_from_the_exams_list_asks_again_on_a_wrong_password_and_reports_counts() => Ui(async () =>
    {
        var main = new ServerMainVm(new ServerAppContext(Path.Combine(_dir, "data")));
        main.Navigate("exams");
        var list = Assert.IsType<ExamsListViewModel>(main.CurrentPage);
        // The sample package from ImportJobTests is protected with the password "pw".
        var epk = ImportJobTests.EpkSample(_dir, "pw");

        // A wrong password throws to the caller. The list stays empty and Busy is cleared, so the
        // dialog can ask again.
        await Assert.ThrowsAsync<EpkPasswordException>(() => list.ImportEpkAsync(epk, "sai"));
        Assert.Empty(list.Exams);
        Assert.False(list.Busy);

        var r = await list.ImportEpkAsync(epk, "pw");
        Assert.NotNull(r);
        // Each count in the sample is one: subjects, rooms, questions, candidates and media files.
        Assert.Equal((1, 1, 1, 1, 1), (r!.Subjects, r.Rooms, r.Questions, r.Candidates, r.MediaFiles));
        Assert.Equal("Kỳ thi thử", Assert.Single(list.Exams).Name);
        Assert.Equal("Đã nhập “Kỳ thi thử”.", list.Status);
    });

    [Fact]
    public Task Subject_built_through_its_pages_runs_with_proctor_actions_reaching_server_and_client() => Ui(async () =>
    {
        var (main, shell) = await NewExamAsync();
        try
        {
            await SubjectWithCandidateAsync(shell);
            var (op, hub, paper) = await StartAndJoinAsync(shell);
            // Disposes the client connection at the end of the try block, before the finally
            // clause closes the exam.
            await using var _ = hub;
            // Each source keeps the first event only, since TrySetResult ignores later calls.
            var time = new TaskCompletionSource<SubjectTimeInfo>();
            var msg = new TaskCompletionSource<string>();
            hub.TimeAdjusted += t => time.TrySetResult(t);
            hub.Message += m => msg.TrySetResult(m);
            Assert.Equal(2, paper.Questions.Count);

            // Refresh fills Participants from the server, so the joined candidate shows as the one
            // testing row.
            op.Refresh();
            var row = Assert.Single(op.Participants);
            Assert.Equal((1, 1), (op.TotalCount, op.TestingCount));
            row.IsSelected = true;
            // SelectionChanged must follow the flag change; the time, message and penalty actions
            // then apply to the selected rows.
            op.SelectionChanged();
            // Five minutes are stored as 5 × 60 = 300 extra seconds on the candidate.
            await op.AddTimeAsync(5);
            await op.MessageAsync("Còn 10 phút");
            Assert.Equal(300, shell.State.Snapshot().Candidates.Single().ExtraSeconds);
            // The server pushes a time adjustment to the client, and the wait fails after 10
            // seconds.
            await time.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains("Còn 10 phút", await msg.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            await op.PenaltyAsync(20, "Dùng tài liệu");
            // The penalty value 20 is stored as given on the candidate; the reason text is not
            // checked.
            Assert.Equal(20, shell.State.Snapshot().Candidates.Single().Penalty);

            // Collecting ends the subject: the view stops running and the server reports it
            // "Stopped".
            await op.CollectCommand.ExecuteAsync(null);
            Assert.False(op.IsRunning);
            Assert.Equal("Stopped", shell.State.Server.Subject(op.SubjectId)!.Status);
        }
        finally { await main.CloseExamAsync(); }
    });

    [Fact]
    public Task Score_sheet_shows_the_submitted_score_and_a_scale_change_in_the_config_dialog_regrades() => Ui(async () =>
    {
        var (main, shell) = await NewExamAsync();
        try
        {
            var id = await SubjectWithCandidateAsync(shell);
            var (_, hub, paper) = await StartAndJoinAsync(shell);
            // The hub is disposed right after submitting, so the score sheet reads only stored
            // results.
            await using (hub) await SubmitHalfRightAsync(hub, paper);

            var sheet = new ReportDesignerViewModel(shell.State, id, new ScoreSheetSpec());
            var html = await sheet.CompileAsync();
            Assert.Contains("Nguyễn Văn An", html);
            var row = Assert.Single(sheet.Data.Rows);
            // One of two right on the default scale gives 1 / 2 × 10 = 5. The score text is parsed
            // with the invariant culture, so a "5" or "5.0" both pass.
            Assert.Equal(("TS01", 5d, "Đã nộp"), (row["Sbd"], double.Parse(row["Score"], System.Globalization.CultureInfo.InvariantCulture), row["Status"]));
            Assert.Contains(row["Score"], html);
            var xlsx = Path.Combine(_dir, "diem.xlsx");
            sheet.ExportExcel(xlsx);
            using (var wb = new XLWorkbook(xlsx))
                Assert.Contains(wb.Worksheet(1).CellsUsed(), c => c.GetString() == "TS01");

            // Scale 20 regrades the same 1 of 2 to 1 / 2 × 20 = 10.
            var cfg = new SubjectConfigDialogViewModel(shell.State, id) { ScaleText = "20" };
            Assert.Null(cfg.Validate());
            // One submitted candidate would be regraded by saving.
            Assert.Equal(1, cfg.RegradeCountIfSaved());
            Assert.True(await cfg.SaveAsync());
            // FinalScore counts if set; otherwise Score.
            Assert.Equal(10d, shell.State.Snapshot().Candidates.Single().FinalScore ?? shell.State.Snapshot().Candidates.Single().Score);
            Assert.Equal(20d, shell.State.Server.Subject(id)!.MaxScore);
        }
        finally { await main.CloseExamAsync(); }
    });

    [Fact]
    public Task Tests_library_imports_a_tpk_after_a_wrong_password() => Ui(async () =>
    {
        // A second library store in another folder supplies the .tpk package, so the import reads
        // a file from outside the app's library.
        var other = new LibraryTestStore(Path.Combine(_dir, "other", "data.db"));
        // Parses the Word test and saves it in the source store. The returned id selects it for
        // export.
        var (srcId, _) = await other.SaveParsedAsync(await other.ParseWordAsync(Docx()), "Đề cộng", null, "x", DateTime.UtcNow);
        var tpk = Path.Combine(_dir, "de.tpk");
        // The package is protected with "pw".
        Assert.True(await other.ExportTpkAsync(srcId, tpk, "pw"));

        var main = new ServerMainVm(new ServerAppContext(Path.Combine(_dir, "data")));
        main.Navigate("tests");
        var lib = Assert.IsType<TestsLibraryViewModel>(main.CurrentPage);
        var import = lib.BuildImport(ImportSource.Tpk);
        // An import built from the library page targets the library, not an exam subject.
        Assert.True(import.IsLibraryTarget);
        import.TpkPassword = "sai";
        await import.LoadFileAsync(tpk);
        Assert.False(import.HasFile);
        // A wrong password leaves no file loaded, and the status asks for the password.
        Assert.Contains("Sai mật khẩu", import.Status);

        import.TpkPassword = "pw";
        await import.LoadFileAsync(tpk);
        Assert.True(import.HasFile, import.Status);
        // Once loaded, the status gives the question count and the preview shows the first
        // question's text.
        Assert.Contains("2 câu", import.Status);
        Assert.Contains("1 + 1", import.PreviewHtml);
        import.TestName = "Đề cộng (nhập)";
        await import.SaveCommand.ExecuteAsync(null);
        Assert.True(import.Saved, import.Status);

        // The library list is stale until reloaded; after that it holds the saved test under its
        // new name.
        await lib.ReloadAsync();
        var row = Assert.Single(lib.Tests);
        Assert.Equal("Đề cộng (nhập)", row.Name);
        Assert.StartsWith("2 câu", row.Summary);
    });
}
