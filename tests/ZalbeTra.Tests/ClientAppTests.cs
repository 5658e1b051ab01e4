/*
 * Drives the client's MainWindowViewModel on Avalonia's headless UI thread against exam servers
 * and an OnlineExamSite started inside the tests. A module initializer points HOME, XDG_DATA_HOME,
 * the discovery address and the online site address at private values before other code in the
 * assembly reads them, and reserves the port the online test later binds. Each test body runs
 * through ClientAppKit.Ui, so view-model updates posted to the UI thread run between its awaits.
 * Servers are stopped through StopAsync or StopsOffUi so their shutdown does not block that
 * thread. LoginAsync chains the connect, code lookup and password steps that most tests start
 * from.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Avalonia.Headless;
using ZalbeTra.Client.App.ViewModels;
using ZalbeTra.Client.Core.Online;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Offline;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Offline;
using ZalbeTra.Stubs;
using Xunit;

namespace ZalbeTra.Tests;

/// <summary>The client app's view model on Avalonia's headless UI thread, against servers started in the test.</summary>
public static class ClientAppKit
{
    /// <summary>The assembly's one headless session (its AvaloniaTestApplication if any, else an empty application).</summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ClientAppKit).Assembly);

    /// <summary>Runs a test body on the headless UI thread, where the view model posts its updates.</summary>
    public static Task Ui(Func<Task> body) => Session.Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    /// <summary>The port the online-exam stand-in takes; exam codes resolve against it (ZALBETRA_ONLINE_SITE).</summary>
    public static int SitePort;

    /// <summary>
    /// Before anything reads them: the client's local stores (answers, remembered server, client id, the user
    /// certificate store) go to a fresh folder instead of the user's profile, discovery probes stay on this machine
    /// and exam codes resolve against the stand-in site.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // A new folder for each test run, so state the client stores under HOME never carries over
        // between runs or touches the real profile.
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zt-home-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // The offline test looks for its ZalbeTraExam submission file under this folder, so this
        // value and that lookup must agree.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("ZALBETRA_DISCOVERY_ADDRESS", "127.0.0.1");
        // Binding to port 0 lets the OS choose a free port. Stopping the listener frees the port
        // again so OnlineExamSite.Create can bind it later.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        SitePort = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // The scheme and port must match what the online test passes to OnlineExamSite.Create,
        // which serves HTTPS on SitePort.
        Environment.SetEnvironmentVariable("ZALBETRA_ONLINE_SITE", $"https://127.0.0.1:{SitePort}");
    }

    /// <summary>
    /// Polls every 50 ms for up to 20 s and fails with "timed out waiting for" plus what. Each
    /// await of the delay yields the UI thread, so pushes the view model posts there can run while
    /// it waits.
    /// </summary>
    public static async Task Until(Func<bool> done, string what)
    {
        // The condition is checked before the first delay, so a condition that already holds
        // returns at once.
        for (var end = DateTime.UtcNow.AddSeconds(20); !done(); await Task.Delay(50))
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
    }

    /// <summary>
    /// Stops an exam server off the UI thread: its shutdown blocks the calling thread while the clients close, and
    /// the in-process client's continuations run on the UI thread, so from there it waits out Kestrel's 30 s grace.
    /// </summary>
    public static Task StopAsync(ExamServer server) => Task.Run(async () => await server.DisposeAsync());

    /// <summary>
    /// Lets a test write "await using" on a server so its disposal at the end of the body also
    /// happens off the UI thread.
    /// </summary>
    public static IAsyncDisposable StopsOffUi(ExamServer server) => new Stopper(server);

    private sealed class Stopper(ExamServer server) : IAsyncDisposable
    {
        /// <summary>
        /// Wraps StopAsync's Task as the ValueTask that IAsyncDisposable requires.
        /// </summary>
        public ValueTask DisposeAsync() => new(StopAsync(server));
    }

    /// <summary>The app's start, the typed address, then both login steps, as the connect and login screens run them.</summary>
    public static async Task<MainWindowViewModel> LoginAsync(ExamServer server, string code, string password)
    {
        // The address is set before Start so that ConnectManualCommand targets this server.
        var vm = new MainWindowViewModel { ManualAddress = $"127.0.0.1:{server.Port}" };
        vm.Start();                                              // as the app does once its window is up
        await vm.ConnectManualCommand.ExecuteAsync(null);
        // ConnectError is passed as the assertion message, so a failed connect shows the client's
        // own reason.
        Assert.True(vm.IsLoginView, vm.ConnectError);
        vm.LoginCode = code;
        // Lookup has to succeed before LoginCommand, which sends the password for the looked-up
        // code.
        await vm.LookupCommand.ExecuteAsync(null);
        vm.LoginPassword = password;
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.True(vm.IsSubjectListView, vm.LoginError);
        return vm;
    }

    /// <summary>
    /// Serializes to the page's message shape, for example q 2 and v "3" give {"q":2,"v":"3"}.
    /// </summary>
    public static void Answer(MainWindowViewModel vm, int q, string v) => vm.OnPageMessage(JsonSerializer.Serialize(new { q, v }));
}

/// <summary>
/// The client's jobs through MainWindowViewModel. The view model scans for servers while its connect dialog is
/// open (UDP to 127.0.0.1:45454), so these run one at a time with ClientCoreTests' discovery test.
/// </summary>
[Collection("Test collection for ZalbeTra.Tests.ClientCoreTests")]
public class ClientAppTests
{
    [Fact]
    public Task Connect_by_typed_address_then_login_refusals_and_the_subject_list() => ClientAppKit.Ui(async () =>
    {
        // Gives student 1 the password pw1, so the wrong-password step below has a password to
        // miss.
        var db = await ServerKit.NewExamAsync("UPDATE student SET password='pw1' WHERE id=1;");
        var server = await ServerKit.StartAsync(db);
        await using var stop = ClientAppKit.StopsOffUi(server);
        // Nothing listens on port 1 of the loopback address, so the connect is refused and the
        // view stays off the login screen.
        using var vm = new MainWindowViewModel { ManualAddress = "127.0.0.1:1" };
        await vm.ConnectManualCommand.ExecuteAsync(null);
        Assert.Contains("từ chối kết nối", vm.ConnectError);
        Assert.False(vm.IsLoginView);

        vm.ManualAddress = $"127.0.0.1:{server.Port}";
        await vm.ConnectManualCommand.ExecuteAsync(null);
        // A successful connect also closes the connect dialog and reports the hub as reachable.
        Assert.True(vm.IsLoginView && vm.IsHubOk && !vm.IsConnectOpen, vm.ConnectError);

        // An unknown code fails the lookup, leaves IsCodeChecked false and sets an error.
        vm.LoginCode = "KHONGCO";
        await vm.LookupCommand.ExecuteAsync(null);
        Assert.False(vm.IsCodeChecked);
        Assert.NotNull(vm.LoginError);
        vm.LoginCode = "SV001";
        await vm.LookupCommand.ExecuteAsync(null);
        Assert.True(vm.IsCodeChecked, vm.LoginError);
        Assert.False(string.IsNullOrEmpty(vm.LookedUpName));
        vm.LoginPassword = "sai";
        // A wrong password keeps the subject list closed and sets LoginError.
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.False(vm.IsSubjectListView);
        Assert.NotNull(vm.LoginError);
        vm.LoginPassword = "pw1";
        await vm.LoginCommand.ExecuteAsync(null);
        Assert.True(vm.IsSubjectListView, vm.LoginError);
        // The exam has exactly one subject, with id 1, and it can be opened right away.
        Assert.Equal((1, true), (Assert.Single(vm.Subjects).SubjectId, vm.Subjects[0].Openable));
        Assert.NotNull(vm.CurrentUser);

        // Logging out returns to the login view and clears the subject list.
        vm.LogoutCommand.Execute(null);
        Assert.True(vm.IsLoginView);
        Assert.Empty(vm.Subjects);
    });

    [Fact]
    public Task Waiting_room_opens_the_exam_when_the_proctor_starts_the_subject() => ClientAppKit.Ui(async () =>
    {
        // Puts subject 1 in the Prepare status and attaches every test to it, so the subject is
        // listed but not yet openable.
        var server = await ServerKit.StartAsync(await ServerKit.NewExamAsync("UPDATE subject SET status='Prepare' WHERE id=1; UPDATE test SET subject_id=1;"));
        await using var stop = ClientAppKit.StopsOffUi(server);
        using var vm = await ClientAppKit.LoginAsync(server, "SV001", "");
        var item = Assert.Single(vm.Subjects);
        Assert.False(item.Openable);
        // Opening a subject that is not yet openable leads to the waiting room instead of the
        // exam.
        await vm.OpenSubjectCommand.ExecuteAsync(item);
        Assert.True(vm.IsWaitingView);
        Assert.Equal(item.Title, vm.WaitingTitle);
        // The first item is the verdict and the second is used as the failure message.
        var gate = server.CanStartSubject(1);
        Assert.True(gate.Item1, gate.Item2);
        server.StartSubject(1);
        // The switch to the exam arrives as a server push, so the test polls instead of asserting
        // at once.
        await ClientAppKit.Until(() => vm.IsExamView, "the exam after the subject started");
        Assert.Equal(5, vm.Questions.Count);
    });

    [Fact]
    public Task Page_answers_are_saved_then_submit_lists_the_unanswered_and_shows_the_servers_score() => ClientAppKit.Ui(async () =>
    {
        var server = await ServerKit.StartAsync(await ServerKit.NewExamAsync());
        await using var stop = ClientAppKit.StopsOffUi(server);
        using var vm = await ClientAppKit.LoginAsync(server, "SV001", "");
        await vm.OpenSubjectCommand.ExecuteAsync(vm.Subjects.Single());
        Assert.True(vm.IsExamView, vm.SubjectsMessage);
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, vm.Questions.Select(q => q.Id).Order());

        // Each question gets a different answer form: a JSON map, a single value sent twice (the
        // later "3" replaces "4"), a comma list, and a map with a text value.
        ClientAppKit.Answer(vm, 1, """{"1":"1","2":"0"}""");    // the page's {q,v} messages, as the exam page posts them
        ClientAppKit.Answer(vm, 2, "4");
        ClientAppKit.Answer(vm, 2, "3");
        ClientAppKit.Answer(vm, 3, "6,8");
        ClientAppKit.Answer(vm, 4, """{"10":"15","11":"mười lăm"}""");
        // A message with "f" instead of "v" only flags question 5, so it stays unanswered.
        vm.OnPageMessage("""{"q":5,"f":true}""");
        Assert.True(vm.Questions.Single(q => q.Id == 5).IsFlagged);

        // Submit first opens a confirmation that lists the unanswered questions. Question 5 is the
        // only one, and ConfirmSubmit is what actually sends.
        vm.SubmitCommand.Execute(null);
        Assert.True(vm.IsConfirmOpen);
        Assert.Equal(5, Assert.Single(vm.CheckIssues).Id);
        await vm.ConfirmSubmitCommand.ExecuteAsync(null);
        Assert.True(vm.IsResultView, vm.ConfirmMessage);
        // Four questions are answered, 1 to 4. The score pair is the server's figure over this
        // exam's data.
        Assert.Equal((5d, 6d, 4), (vm.ResultDetail!.RawScore, vm.ResultDetail.RawMaxScore, vm.ResultDetail.AnsweredCount));
        Assert.True(vm.ShowResultExit);
    });

    [Fact]
    public Task Answers_made_while_the_server_is_down_reach_it_after_the_reconnect_and_count() => ClientAppKit.Ui(async () =>
    {
        // The database and port are kept so a second server can take over the same exam at the
        // same address.
        var db = await ServerKit.NewExamAsync();
        var server = await ServerKit.StartAsync(db);
        await using var stop = ClientAppKit.StopsOffUi(server);
        var port = server.Port;
        using var vm = await ClientAppKit.LoginAsync(server, "SV001", "");
        await vm.OpenSubjectCommand.ExecuteAsync(vm.Subjects.Single());
        ClientAppKit.Answer(vm, 2, "3");
        await ClientAppKit.StopAsync(server);
        await ClientAppKit.Until(() => !vm.IsConnected, "the lost connection");
        // This answer is made while disconnected, so the client has to keep it until the
        // reconnect.
        ClientAppKit.Answer(vm, 3, "6,8");
        // A fresh ExamServer on the old port, which the client's automatic reconnect finds without
        // any user action.
        var again = new ExamServer { ExamName = "Thi thử" };
        await using var stopAgain = ClientAppKit.StopsOffUi(again);
        await again.StartAsync(db, port);
        await ClientAppKit.Until(() => vm.IsConnected, "the automatic reconnect");
        vm.SubmitCommand.Execute(null);
        // Retries every 300 ms for up to 20 s, because the confirmation can be turned away until
        // the client has rejoined the subject.
        for (var end = DateTime.UtcNow.AddSeconds(20); !vm.IsResultView && DateTime.UtcNow < end; await Task.Delay(300))
            await vm.ConfirmSubmitCommand.ExecuteAsync(null);    // "try again in a moment" until the rejoin is through
        Assert.True(vm.IsResultView, vm.ConfirmMessage);
        // Both answers count: question 2, sent before the outage, and question 3, made during it.
        Assert.Equal((3d, 2), (vm.ResultDetail!.RawScore, vm.ResultDetail.AnsweredCount));
    });

    [Fact]
    public Task Leave_by_the_proctors_approval_locks_the_machine() => ClientAppKit.Ui(async () =>
    {
        var server = await ServerKit.StartAsync(await ServerKit.NewExamAsync());
        await using var stop = ClientAppKit.StopsOffUi(server);
        using var vm = await ClientAppKit.LoginAsync(server, "SV001", "");
        await vm.OpenSubjectCommand.ExecuteAsync(vm.Subjects.Single());
        // While connected, leaving sends an exit request to the proctor and waits in a pending
        // state.
        await vm.LeaveTransferCommand.ExecuteAsync(null);
        Assert.True(vm.IsLeaveOpen && vm.IsLeavePending, vm.LeaveError);
        Assert.Equal("SV001", Assert.Single(server.ExitRequestsFor(1)).Sbd);
        await server.ApproveExitAsync(1);
        // The lock follows the proctor's approval asynchronously, so the test polls for it.
        await ClientAppKit.Until(() => vm.MainIsLocked, "the approved exit");
        Assert.True(vm.IsResultView && !vm.IsLeaveOpen);
    });

    [Fact]
    public Task Transfer_from_another_machine_waits_for_the_proctor_then_opens_the_exam_here() => ClientAppKit.Ui(async () =>
    {
        var server = await ServerKit.StartAsync(await ServerKit.NewExamAsync());
        await using var stop = ClientAppKit.StopsOffUi(server);
        // A second client logs in as the same candidate and joins subject 1 first, so opening the
        // subject in the view model becomes a transfer request.
        await using var first = await ServerKit.ConnectAsync(server);
        first.ClientId = "first-machine";
        Assert.True((await first.LoginAsync("SV001", "", "M1"))!.Ok);
        Assert.True((await first.JoinSubjectAsync(1, "M1"))!.Ok);
        using var vm = await ClientAppKit.LoginAsync(server, "SV001", "");
        await vm.OpenSubjectCommand.ExecuteAsync(vm.Subjects.Single());
        // The transfer dialog shows instead of the exam until the proctor decides.
        Assert.True(vm.IsTransferOpen && !vm.IsExamView);
        Assert.Single(server.SwitchRequestsFor(1));
        // The approval moves the exam to this machine, and the view model opens it on the server's
        // push.
        await server.ApproveSwitchAsync(1);
        await ClientAppKit.Until(() => vm.IsExamView && !vm.IsTransferOpen, "the exam on this machine after the approval");
        Assert.Equal(5, vm.Questions.Count);
    });

    [Fact]
    public Task After_an_approved_leave_the_edits_of_the_next_machine_replace_the_first_machines_answers() => ClientAppKit.Ui(async () =>
    {
        // Adds a sixth question of type 4 worth 2 points, listed after the five existing ones.
        var db = await ServerKit.NewExamAsync("""
            INSERT INTO question (id, type, html, score, allowed_choices) VALUES (6, 4, 'Trình bày', 2, 0);
            INSERT INTO test_question (test_id, question_id, display_index) VALUES (1, 6, 5);
            """);
        var server = await ServerKit.StartAsync(db);
        await using var stop = ClientAppKit.StopsOffUi(server);
        await using (var first = await ServerKit.ConnectAsync(server))
        {
            first.ClientId = "first-machine";
            Assert.True((await first.LoginAsync("SV001", "", "M1"))!.Ok);
            Assert.True((await first.JoinSubjectAsync(1, "M1"))!.Ok);
            List<AnswerDto> sent = [new(1, 2, "4", 3), new(1, 6, "<p>A</p>", 4)];   // its counter at 3 and 4
            // Both answers are new the first time, so both are accepted.
            Assert.Equal(2, (await first.SubmitAnswerBatchAsync(sent))!.Accepted);
            Assert.Equal(0, (await first.SubmitAnswerBatchAsync(sent))!.Accepted);  // a resend changes nothing
            // The exit is approved while the first client is still connected. The client is then
            // disposed at the end of the block.
            await server.ApproveExitAsync(1);
        }
        using var vm = await ClientAppKit.LoginAsync(server, "SV001", "");
        await vm.OpenSubjectCommand.ExecuteAsync(vm.Subjects.Single());
        Assert.True(vm.IsExamView, vm.SubjectsMessage);
        // The second machine answers the same questions differently, and its values are expected
        // to win.
        ClientAppKit.Answer(vm, 2, "5");
        ClientAppKit.Answer(vm, 6, "<p>B</p>");
        // Waits until the server's in-memory state holds the new text for question 6 of candidate
        // 1.
        await ClientAppKit.Until(() => server.State.GetAnswers(1).GetValueOrDefault(6) == "<p>B</p>", "this machine's answers on the server");
        await ClientAppKit.StopAsync(server);                    // writes what is queued
        // Reads the database directly, after the server has stopped, to check that the second
        // machine's answers were stored.
        using var repo = new ExamRepository(db);
        await repo.InitializeAsync();
        Assert.Equal(("5", "<p>B</p>"), ((await repo.GetAnswerAsync(1, 2))!.Value.answersText, (await repo.GetAnswerAsync(1, 6))!.Value.answersText));
    });

    [Fact]
    public Task Offline_leave_with_the_release_pin_writes_an_stsub_the_exam_key_opens() => ClientAppKit.Ui(async () =>
    {
        var server = await ServerKit.StartAsync(await ServerKit.NewExamAsync());
        await using var stop = ClientAppKit.StopsOffUi(server);
        // Both values are read while the server is running, because it is stopped partway through
        // the test.
        var (pin, dir) = (server.ReleasePin(1), server.ExamDir);
        // Candidate SV002 is the one the manifest below reports as candidate 2.
        using var vm = await ClientAppKit.LoginAsync(server, "SV002", "");
        await vm.OpenSubjectCommand.ExecuteAsync(vm.Subjects.Single());
        Assert.True(vm.IsExamView, vm.SubjectsMessage);
        ClientAppKit.Answer(vm, 2, "3");
        await ClientAppKit.StopAsync(server);                    // the server goes away mid-exam
        await ClientAppKit.Until(() => !vm.IsConnected, "the lost connection");
        // Opening and closing the server dialog while disconnected must leave the exam view in
        // place.
        vm.ChangeServerCommand.Execute(null);                    // "Đổi máy chủ" while the server is down, and back
        vm.CloseConnectDialogCommand.Execute(null);
        Assert.True(vm.IsExamView && !vm.IsConnectOpen);
        ClientAppKit.Answer(vm, 3, "6");                         // kept on this machine

        await vm.LeaveTransferCommand.ExecuteAsync(null);
        Assert.True(vm.IsLeaveOffline);
        // Picks a six-digit code that surely differs from the pin, whatever the pin is.
        vm.LeaveCode = "000000" == pin ? "111111" : "000000";
        vm.LeaveSubmitCommand.Execute(null);
        Assert.Equal("Mã giám thị không đúng.", vm.LeaveError);
        vm.LeaveCode = pin;
        vm.LeaveSubmitCommand.Execute(null);
        // The correct pin locks the machine without the server.
        Assert.True(vm.MainIsLocked, vm.LeaveError);
        // The file name carries the candidate and subject, 2 and 1, that the manifest check below
        // expects.
        var file = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "ZalbeTraExam"), "bai-thi-2-1" + OfflineSubmissionCodec.FileExtension).Single();
        // The key comes from the exam folder's ExportKeyProvider, so only that exam's key opens
        // the file.
        var payload = OfflineSubmissionCodec.Unpack(File.ReadAllBytes(file), ExportKeyProvider.LoadOrCreate(dir).DeriveKey(2, 1, 1), out var manifest);
        Assert.Equal((2L, 1), (manifest.CandidateId, manifest.SubjectId));
        // The file holds both the answer sent before the outage and the one kept only on this
        // machine.
        Assert.Equal(new[] { (2, "3"), (3, "6") }, payload.Answers.Select(a => (a.QuestionId, a.AnswersText!)).OrderBy(a => a.QuestionId));
    });

    [Fact]
    public Task Online_exam_opens_by_code_and_link_on_the_stand_in_site_and_leaves_only_with_the_exit_code() => ClientAppKit.Ui(async () =>
    {
        var pem = Path.Combine(Path.GetTempPath(), "zt-site-" + Guid.NewGuid().ToString("N") + ".pem");
        // The site stores its verifier over the exit code's letters and digits uppercased, so
        // "ab-12 cd" becomes AB12CD.
        await using var site = OnlineExamSite.Create(["--port", ClientAppKit.SitePort.ToString(), "--cert", pem, "--exit-code", "ab-12 cd"]);
        await site.StartAsync();
        // The site's self-signed certificate is trusted only for this test and removed again at
        // the end.
        using var trust = new X509Store(StoreName.Root, StoreLocation.CurrentUser);   // under the test's own HOME
        trust.Open(OpenFlags.ReadWrite);
        trust.Add(X509CertificateLoader.LoadCertificateFromFile(pem));
        // "12345" is not accepted as an exam code, so the view model sets an error and opens
        // nothing.
        using var vm = new MainWindowViewModel { OnlineEntry = "12345" };
        await vm.OpenOnlineCommand.ExecuteAsync(null);
        Assert.NotNull(vm.OnlineError);

        // This is the code the site's home page links to, and the client resolves it against
        // ZALBETRA_ONLINE_SITE.
        vm.OnlineEntry = "123456ab";
        await vm.OpenOnlineCommand.ExecuteAsync(null);
        Assert.True(vm.IsOnlineExamView, vm.OnlineError);
        var s = vm.OnlineSession!;
        Assert.Equal($"https://127.0.0.1:{ClientAppKit.SitePort}/exam/login/123456ab", s.StartAddress.ToString());
        Assert.True(s.IsExamPage(s.StartAddress));
        // The site's manifest lists no allowed hosts and only /exam as exam path, so a foreign
        // host is refused.
        Assert.False(s.IsNavigationAllowed(new Uri("https://blocked.invalid/")));
        using (var http = new HttpClient())                      // the site refuses its page with a wrong hash only
        {
            var wrong = new HttpRequestMessage(HttpMethod.Get, s.StartAddress);
            // The hash is computed over a different address, so the site's Checked compares it
            // with the real target and answers 403.
            wrong.Headers.Add(OnlineExamProtocol.HashHeader, s.RequestHeaderValue(s.StartAddress + "x"));
            Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(wrong)).StatusCode);
            var req = new HttpRequestMessage(HttpMethod.Get, s.StartAddress);
            req.Headers.Add(OnlineExamProtocol.HashHeader, s.RequestHeaderValue(s.StartAddress.ToString()));
            // The login page is built with locked set, so it carries the lock meta tag.
            Assert.Contains(OnlineExamProtocol.LockMetaName, await (await http.SendAsync(req)).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        }

        // A loaded page whose lock content is "exam" puts the client into kiosk mode.
        vm.OnOnlinePageLoaded(s.StartAddress, "exam");
        Assert.True(vm.IsKiosk);
        var link = OnlineExamProtocol.Scheme + "://online?url=" + Uri.EscapeDataString($"https://127.0.0.1:{ClientAppKit.SitePort}/exam/login/7654321x");
        vm.OpenLink(link);                                       // handed over by a second start: the locked exam stays
        Assert.True(vm.OnlineSession == s && !vm.IsConnectOpen);
        vm.ExitCommand.Execute(null);
        Assert.True(vm.IsExitOpen);
        // Normalized, this gives AB12CE, which differs from AB12CD in its last letter, so the exam
        // stays open.
        vm.ExitCode = "ab12ce";
        vm.ExitConfirmCommand.Execute(null);
        Assert.Equal("Mã thoát không đúng.", vm.ExitError);
        Assert.True(vm.IsOnlineExamView);
        // Spaces, hyphens and case are dropped, giving AB12CD, which matches, so kiosk mode ends
        // and the connect dialog returns.
        vm.ExitCode = "AB 12-CD";
        vm.ExitConfirmCommand.Execute(null);
        Assert.False(vm.IsOnlineExamView || vm.IsExitOpen || vm.IsKiosk);
        Assert.True(vm.IsConnectOpen);

        // With no locked exam open any more, the same link now opens its exam. This happens
        // asynchronously, hence the poll.
        vm.OpenLink(link);
        await ClientAppKit.Until(() => vm.IsOnlineExamView, "the exam page of the handed-over link");
        Assert.EndsWith("/exam/login/7654321x", vm.OnlineSession!.StartAddress.AbsolutePath);
        // Removes the certificate from the test's own store so it does not stay trusted after the
        // test.
        trust.Remove(X509CertificateLoader.LoadCertificateFromFile(pem));
    });
}
