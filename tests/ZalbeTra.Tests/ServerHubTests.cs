/*
 * Integration tests that build a throwaway SQLite exam from the repository's sample seed, start
 * the exam server on it over loopback, and drive it through the client core's hub connection, its
 * HTTP endpoints and offline-submission import. ServerKit holds the shared setup: every
 * NewExamAsync call makes a fresh temp folder, so tests never share a database, and any extra SQL
 * runs after seeding. StartAsync passes port 0, and tests then read the chosen port from
 * server.Port. Tests that inspect the database afterwards dispose the server first so that queued
 * writes reach the file. ServerDiscoveryTests joins another class's collection because both use
 * the same UDP discovery port.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using ZalbeTra.Client.Core;
using ZalbeTra.Client.Core.Prefetch;
using ZalbeTra.Server.Core;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Offline;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Shared.Offline;
using Xunit;

namespace ZalbeTra.Tests;

/// <summary>Exam databases made with the repository's own sample seed, and the exam server started on them.</summary>
static class ServerKit
{
    /// <summary>
    /// Each call creates a new folder under the system temp path, named with a fresh GUID in "N"
    /// format, so concurrent tests never collide on files.
    /// </summary>
    public static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zt-srv-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Sample exam: subject 1 "Toán (demo)" (Testing), test 1 with questions 1 yes/no, 2 single, 3 multiple,
    /// 4 fill, 5 choices; students SV001/SV002 as candidates 1 and 2. <paramref name="sql"/> changes it afterwards.</summary>
    public static async Task<string> NewExamAsync(string? sql = null)
    {
        var db = Path.Combine(TempDir(), "exam.db");
        // The repository is disposed before any extra SQL runs, so the seed is written and the
        // file released before a second connection opens it.
        using (var repo = new ExamRepository(db)) { await repo.InitializeAsync(); await repo.SeedSampleAsync(); }
        if (sql != null)
        {
            // Pooling=False makes disposing the connection close the file rather than park it in
            // the pool, so nothing stays open on the database when the server starts.
            using var c = new SqliteConnection($"Data Source={db};Pooling=False");
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            // Microsoft.Data.Sqlite runs every statement in CommandText in turn, so one call
            // applies a whole multi-statement script.
            cmd.ExecuteNonQuery();
        }
        return db;
    }

    public static async Task<ExamServer> StartAsync(string db, bool announce = false)
    {
        // ExamName is the text the LAN responder advertises, checked in ServerDiscoveryTests;
        // AnnounceOnLan stays false unless asked, so most tests leave the UDP port alone.
        var server = new ExamServer { ExamName = "Thi thử", AnnounceOnLan = announce };
        // Port 0 lets the operating system choose a free port, which callers read back from
        // server.Port.
        await server.StartAsync(db, 0);
        return server;
    }

    public static async Task<HubConnectionManager> ConnectAsync(ExamServer server)
    {
        var hub = new HubConnectionManager();
        await hub.ConnectAsync("127.0.0.1", server.Port);
        return hub;
    }

    public static async Task<ExamCatalog> CatalogAsync(string db)
    {
        // A separate repository is opened, initialized and disposed here, which lets tests read
        // what the server persisted after it has shut down.
        using var repo = new ExamRepository(db);
        await repo.InitializeAsync();
        return await repo.LoadCatalogAsync();
    }
}

/// <summary>The exam server on a temp exam, driven by the client core as the client app drives it.</summary>
public class ServerHubTests
{
    [Fact]
    public async Task Candidate_logs_in_joins_saves_submits_and_reads_result_stored_in_database()
    {
        var db = await ServerKit.NewExamAsync();
        await using var server = await ServerKit.StartAsync(db);
        await using (var hub = await ServerKit.ConnectAsync(server))
        {
            // The ping carries the machine name "M1" and must come back with "pong" before the
            // clock sync and login.
            Assert.Equal("pong", (await hub.PingAsync("M1"))!.Reply);
            var clock = new TimeSyncClient(hub);
            await clock.SyncAsync();
            Assert.True(clock.IsSynced);
            // Client and server run on the same machine, so the synced estimate of server time
            // must fall within five seconds of local UTC.
            Assert.InRange((clock.EstimateServerUtcNow() - DateTime.UtcNow).TotalSeconds, -5, 5);
            // In the sample seed SV001 logs in with an empty password.
            Assert.True((await hub.LoginAsync("SV001", "", "M1"))!.Ok);
            var item = Assert.Single((await hub.GetMySubjectsAsync())!.Subjects);
            // The single subject is openable because the sample subject is in Testing status, and
            // SV001 is candidate 1 on it.
            Assert.Equal((1, 1L, true), (item.SubjectId, item.CandidateId, item.Openable));

            var join = (await hub.JoinSubjectAsync(1, "M1"))!;
            Assert.True(join.Ok, join.Message);
            // Order() sorts the ids, so the check does not depend on the order in which the paper
            // lists its questions.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, join.Paper!.Questions.Select(q => q.Id).Order());

            // Answers are buffered in a local answer store in a folder of their own and sent to
            // the hub when flushed.
            using var session = new ExamClientSession(hub, new LocalAnswerStore(Path.Combine(ServerKit.TempDir(), "a.db")), TimeSpan.FromHours(1));
            session.Begin(join.Paper.CandidateId, join.Paper.Attempt);
            session.SetAnswer(1, """{"1":"1","2":"0"}""");      // yes/no: both statements right → 1
            session.SetAnswer(2, "4");                          // single: wrong, changed below
            session.SetAnswer(2, "3");                          // → 1
            session.SetAnswer(3, "6,8");                        // multiple: both right → 2
            session.SetAnswer(4, """{"10":"15","11":"mười lăm"}"""); // fill: both blanks → 1
            // FlushAsync sends everything pending; no answer may remain queued and none may come
            // back rejected.
            await session.FlushAsync();
            Assert.Equal(0, session.PendingCount);
            Assert.Null(session.LastRejected);

            var submit = (await hub.SubmitExamAsync())!;
            // Points earned are 1 + 1 + 2 + 1 = 5 across questions 1 to 4, while the paper is
            // worth 6 with question 5 left blank.
            Assert.Equal((true, 5d, 6d), (submit.Ok, submit.RawScore, submit.RawMax));
            var result = (await hub.GetMyResultAsync(1))!;
            Assert.True(result.Ok, result.Message);
            // AnsweredCount is 4 because question 5 was never answered.
            Assert.Equal((5d, 6d, 4), (result.Detail!.RawScore, result.Detail.RawMaxScore, result.Detail.AnsweredCount));
            // After the submit, any further batch is turned away with "closed", and question 2
            // keeps its stored "3", as checked below.
            Assert.Equal("closed", (await hub.SubmitAnswerBatchAsync([new(1, 2, "4", 99)]))!.Rejected);
            // The client's machine report reaches server state some time after connecting, so this
            // polls every 50 ms and fails after 10 seconds.
            for (var end = DateTime.UtcNow.AddSeconds(10); !server.State.Machines.Any(m => m.Report.MachineName == Environment.MachineName); await Task.Delay(50))
                Assert.True(DateTime.UtcNow < end, "no machine report");
        }
        await server.DisposeAsync();                            // writes what is queued

        var cat = await ServerKit.CatalogAsync(db);
        var c = cat.CandidatesById[1];
        // Status and scores read back from the database match the submit result, so the finish was
        // persisted.
        Assert.Equal(("Finished", 5d, 6d), (c.Status, c.RawScore, c.RawMax));
        Assert.NotNull(c.StartUtc);
        using var repo = new ExamRepository(db);
        await repo.InitializeAsync();
        var saved = (await repo.GetAnswersForCandidatesAsync(new List<long> { 1 }))[1];
        // Only questions 1 to 4 were saved, and question 2 holds its last value "3", not the
        // earlier "4".
        Assert.Equal(new[] { 1, 2, 3, 4 }, saved.Keys.Order());
        Assert.Equal("3", saved[2]);
    }

    [Fact]
    public async Task Server_restart_resumes_the_candidate_with_saved_answers()
    {
        var db = await ServerKit.NewExamAsync();
        // The start time from the first run is kept to compare after the restart.
        DateTime? started;
        // Leaving this block disposes both the hub and the server, standing in for a shutdown; the
        // database file stays behind.
        await using (var server = await ServerKit.StartAsync(db))
        await using (var hub = await ServerKit.ConnectAsync(server))
        {
            Assert.True((await hub.LoginAsync("SV002", "", "M2"))!.Ok);
            started = (await hub.JoinSubjectAsync(1, "M2"))!.Paper!.CandidateStartUtc;
            // Answers go straight to the hub without a client session, and both are accepted.
            Assert.Equal(2, (await hub.SubmitAnswerBatchAsync([new(2, 2, "4", 1), new(2, 4, "15", 2)]))!.Accepted);
        }
        // A second server opens the same database file.
        await using var again = await ServerKit.StartAsync(db);
        await using var back = await ServerKit.ConnectAsync(again);
        Assert.True((await back.LoginAsync("SV002", "", "M2"))!.Ok);
        var paper = (await back.JoinSubjectAsync(1, "M2"))!.Paper!;
        // Rejoining keeps the original start time rather than starting the candidate afresh.
        Assert.Equal(started, paper.CandidateStartUtc);
        Assert.Equal(new[] { (2, "4"), (4, "15") }, paper.SavedAnswers.Select(a => (a.QuestionId, a.AnswersText)).OrderBy(a => a.QuestionId));
    }

    [Fact]
    public async Task Login_and_join_refuse_wrong_password_closed_subject_free_tier_cap_and_other_machine()
    {
        // The script gives student 1 a password and adds subject 2 in Prepare status with a
        // candidate 3 for SV001 on it, so SV001 now sees two subjects.
        var db = await ServerKit.NewExamAsync("""
            UPDATE student SET password='pw1' WHERE id=1;
            INSERT INTO subject (id, title, time_mode, duration_sec, status) VALUES (2, 'Văn', 0, 1800, 'Prepare');
            INSERT INTO candidate (id, sbd, full_name, subject_id, test_id, status, student_id) VALUES (3, 'SV001', 'Nguyễn Văn A', 2, 1, 'NotLogin', 1);
            """);
        await using var server = await ServerKit.StartAsync(db);
        await using var hub = await ServerKit.ConnectAsync(server);
        Assert.False((await hub.LoginAsync("SV001", "pw2", "M1"))!.Ok);
        // A failed login leaves no session, so the subject list is refused as well.
        Assert.False((await hub.GetMySubjectsAsync())!.Ok);
        Assert.True((await hub.LoginAsync("SV001", "pw1", "M1"))!.Ok);
        Assert.Equal(2, (await hub.GetMySubjectsAsync())!.Subjects.Count);

        // Subject 2 is still in Prepare status, so joining it is refused.
        var closed = (await hub.JoinSubjectAsync(2, "M1"))!;
        Assert.False(closed.Ok);
        Assert.Contains("chưa mở thi", closed.Message);

        // Free tier: LicenseService allows 20 candidates at once; the 21st is turned away.
        Assert.False(LicenseService.Shared.IsLicensed);
        // FreeMaxConcurrent sessions are bound straight into server state under made-up connection
        // ids and candidate ids from 1000 upward, so the next join meets the cap.
        for (var i = 0; i < LicenseService.FreeMaxConcurrent; i++) server.State.BindSession("other-" + i, 1000 + i);
        var capped = (await hub.JoinSubjectAsync(1, "M1"))!;
        Assert.False(capped.Ok);
        Assert.Contains($"({LicenseService.FreeMaxConcurrent})", capped.Message);
        // Unbinding one of them frees a slot, and the same join then succeeds.
        server.State.UnbindSession("other-0");
        Assert.True((await hub.JoinSubjectAsync(1, "M1"))!.Ok);

        // The same candidate from another machine waits for the proctor; a rebind from there is refused.
        await using var second = await ServerKit.ConnectAsync(server);
        // A different ClientId makes the server see a second machine for the same candidate.
        second.ClientId = "second-machine";
        Assert.True((await second.LoginAsync("SV001", "pw1", "M2"))!.Ok);
        Assert.Equal("__SWITCH_PENDING__", (await second.JoinSubjectAsync(1, "M2"))!.Message);
        Assert.Equal("__SWITCH_DENIED__", (await second.JoinSubjectAsync(1, "M2", isRebind: true))!.Message);
    }

    [Fact]
    public async Task Exit_request_reaches_the_proctor_and_approval_releases_the_machine()
    {
        await using var server = await ServerKit.StartAsync(await ServerKit.NewExamAsync());
        await using var hub = await ServerKit.ConnectAsync(server);
        // The task completes when the server pushes ExitApproved; TrySetResult ignores any repeat
        // event.
        var approved = new TaskCompletionSource<string>();
        hub.ExitApproved += m => approved.TrySetResult(m);
        Assert.True((await hub.LoginAsync("SV001", "", "M1"))!.Ok);
        Assert.True((await hub.JoinSubjectAsync(1, "M1"))!.Ok);
        await hub.RequestExitAsync();
        // The pending request is listed with the candidate's SBD, and cancelling removes it.
        Assert.Equal("SV001", Assert.Single(server.ExitRequestsFor(1)).Sbd);
        await hub.CancelExitAsync();
        Assert.Empty(server.ExitRequestsFor(1));
        await hub.RequestExitAsync();
        // Approval pushes ExitApproved to the client, clears the request and ends the session, so
        // a later batch is rejected with "no-session".
        await server.ApproveExitAsync(1);
        // WaitAsync bounds the wait for the pushed event to 10 seconds.
        Assert.NotEmpty(await approved.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(server.ExitRequestsFor(1));
        Assert.Equal("no-session", (await hub.SubmitAnswerBatchAsync([new(1, 2, "3", 1)]))!.Rejected);
    }

    [Fact]
    public async Task Operate_console_sign_in_is_refused_on_the_free_tier()
    {
        await using var server = await ServerKit.StartAsync(await ServerKit.NewExamAsync());
        // The operate console must be enabled before its hub accepts connections.
        await server.SetOperateEnabledAsync(true);
        var op = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{server.Port}{OperateHub.Path}").Build();
        await op.StartAsync();
        // A plain SignalR client signs in with the chief code; without a license the result is
        // refused with a message about licensing.
        var r = await op.InvokeAsync<ZalbeTra.Server.Core.Operate.OperateSignInResult>("SignIn", server.OperateChiefCode, "Giám thị");
        await op.DisposeAsync();
        Assert.False(r.Ok);
        Assert.Contains("bản quyền", r.Message);
    }

    [Fact]
    public async Task Prefetch_hands_the_ticket_holder_the_subject_assets_encrypted_with_range()
    {
        // The script binds the test to subject 1 and makes question 2 refer to an image under
        // assets/img beside the database.
        var db = await ServerKit.NewExamAsync("""
            UPDATE test SET subject_id=1;
            UPDATE question SET html='Xem <img src="assets/img/map.png">' WHERE id=2;
            """);
        // 100,000 random bytes let the decrypted file and the range length be checked exactly.
        var bytes = RandomNumberGenerator.GetBytes(100_000);
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(db)!, "assets", "img"));
        await File.WriteAllBytesAsync(Path.Combine(Path.GetDirectoryName(db)!, "assets", "img", "map.png"), bytes);
        await using var server = await ServerKit.StartAsync(db);
        await using var hub = await ServerKit.ConnectAsync(server);
        // Before login no prefetch ticket is issued.
        Assert.Null(await hub.GetPrefetchTicketAsync());
        Assert.True((await hub.LoginAsync("SV001", "", "M1"))!.Ok);
        var ticket = (await hub.GetPrefetchTicketAsync())!;
        // Joining hands out exactly one asset key: the asset's hash and its key in base64.
        var (sha, key) = Assert.Single((await hub.JoinSubjectAsync(1, "M1"))!.Paper!.AssetKeys!);

        var url = $"http://127.0.0.1:{server.Port}";
        var store = new PrefetchStore(ServerKit.TempDir());
        // A made-up ticket gets no manifest.
        using (var forged = new PrefetchDownloader(url, "forged", store)) Assert.Null(await forged.FetchManifestAsync(1));
        using var dl = new PrefetchDownloader(url, ticket, store);
        // RunAsync for subject 1 with no delay downloads every asset, reaching 100 percent.
        Assert.Equal(100, (await dl.RunAsync(1, TimeSpan.Zero)).Percent);
        // The key from the paper decrypts the stored asset, and the plain file equals the original
        // bytes.
        Assert.True(store.Decrypt(sha, Convert.FromBase64String(key)));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(store.PlainPath(sha)!));

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", ticket);
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{url}/prefetch/asset?subject=1&name=img/map.png");
        // A range from byte 60,000 to the end returns 100,000 − 60,000 = 40,000 bytes with status
        // 206 Partial Content.
        req.Headers.Range = new(60_000, null);
        using var part = await http.SendAsync(req);
        Assert.Equal((System.Net.HttpStatusCode.PartialContent, 40_000L), (part.StatusCode, part.Content.Headers.ContentLength));
    }

    [Fact]
    public async Task Practical_upload_lands_in_the_candidates_folder_only_for_its_file_question()
    {
        // The script adds question 6 as a file question worth 2 and puts it on test 1, so the
        // paper's practical part lists exactly one folder, for question 6.
        var db = await ServerKit.NewExamAsync("""
            INSERT INTO question (id, type, html, score, allowed_choices, display_type) VALUES (6, 4, 'Nộp tệp', 2, 0, 5);
            INSERT INTO test_question (test_id, question_id, display_index) VALUES (1, 6, 5);
            """);
        await using var server = await ServerKit.StartAsync(db);
        await using var hub = await ServerKit.ConnectAsync(server);
        Assert.True((await hub.LoginAsync("SV001", "", "M1"))!.Ok);
        var practical = (await hub.JoinSubjectAsync(1, "M1"))!.Paper!.Practical!;
        Assert.Equal(6, Assert.Single(practical.Folders).QuestionId);

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}/practical/") };
        // "xin chào" is 8 characters, but "à" takes two bytes in UTF-8, so each upload is 9 bytes,
        // the size reported below.
        Task<HttpResponseMessage> Post(string query) => http.PostAsync("file?" + query, new ByteArrayContent("xin chào"u8.ToArray()));
        // Without the bearer token the upload is refused with 401.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await Post("qid=6&path=a.txt")).StatusCode);
        http.DefaultRequestHeaders.Authorization = new("Bearer", practical.Token);
        Assert.Contains("\"maxFileMb\":50", await http.GetStringAsync("config"));
        // Question 2 is not a file question, so uploads for it get 403.
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, (await Post("qid=2&path=a.txt")).StatusCode);
        // The upload succeeds, but it is stored as bai/a.txt, so the leading ".." segment is not
        // kept.
        Assert.True((await Post("qid=6&path=../bai/a.txt")).IsSuccessStatusCode);
        Assert.Equal(new PracticalFileDto("bai/a.txt", 9), Assert.Single(server.PracticalFilesFor(1, 1, 6)));
    }

    [Fact]
    public async Task Offline_stsub_is_graded_once_and_a_file_sealed_elsewhere_is_refused()
    {
        var db = await ServerKit.NewExamAsync();
        await using var server = await ServerKit.StartAsync(db);
        // The file lies in the server's exam folder and carries the codec's own extension.
        var file = Path.Combine(server.ExamDir, "bai-thi-1-1" + OfflineSubmissionCodec.FileExtension);
        // The three ids given to DeriveKey match the manifest's last three fields, so the server
        // can derive the same key when importing.
        var key = ExportKeyProvider.LoadOrCreate(server.ExamDir).DeriveKey(1, 1, 1);
        // Question 2 "3" earns 1 and question 3 "6" earns 1, while question 4 is blank: raw 2 of
        // 6, with 2 answered.
        var answers = new OfflinePayload([new OfflineAnswer(2, "3", 1), new OfflineAnswer(3, "6", 2), new OfflineAnswer(4, "", 3)]);
        await File.WriteAllBytesAsync(file, OfflineSubmissionCodec.Pack(new OfflineManifest(OfflineSubmissionCodec.CurrentVersion, 1, 1, 1), answers, key));

        var r = await server.ImportStdFileAsync(file);
        Assert.True(r.Ok, r.Message);
        Assert.Equal(("SV001", 2d, 6d, 2), (r.Sbd, r.Raw, r.RawMax, r.Answered));
        Assert.False((await server.ImportStdFileAsync(file)).Ok);   // already finished: no second grading

        var foreign = Path.Combine(server.ExamDir, "bai-thi-2-1" + OfflineSubmissionCodec.FileExtension);
        // This file is sealed with a random key instead of the derived one, so decryption fails;
        // the manifest names candidate 2, and that is why SV002 is reported.
        await File.WriteAllBytesAsync(foreign, OfflineSubmissionCodec.Pack(new OfflineManifest(1, 2, 1, 1), answers, RandomNumberGenerator.GetBytes(32)));
        var refused = await server.ImportStdFileAsync(foreign);
        Assert.False(refused.Ok);
        Assert.Equal("SV002", refused.Sbd);
        await server.DisposeAsync();                            // writes what is queued

        var cat = await ServerKit.CatalogAsync(db);
        Assert.Equal(("Finished", 2d), (cat.CandidatesById[1].Status, cat.CandidatesById[1].RawScore));
        // The refused import leaves candidate 2 in NotLogin status.
        Assert.Equal("NotLogin", cat.CandidatesById[2].Status);
    }
}

/// <summary>
/// The server's LAN discovery responder binds UDP 45454, which ClientCoreTests' discovery test binds too. xunit 2
/// names a class's own collection "Test collection for &lt;full class name&gt;", so naming that collection here
/// runs this class one test at a time with ClientCoreTests.
/// </summary>
[Collection("Test collection for ZalbeTra.Tests.ClientCoreTests")]
public class ServerDiscoveryTests
{
    [Fact]
    public async Task Responder_answers_the_client_probe_sent_to_loopback()
    {
        // The environment variable makes the client send its probe to loopback, where the
        // responder is listening.
        Environment.SetEnvironmentVariable(ServerDiscoveryClient.AddressEnv, "127.0.0.1");
        // announce: true starts the LAN responder, which ExamName feeds.
        await using var server = await ServerKit.StartAsync(await ServerKit.NewExamAsync(), announce: true);
        // Discovery listens for one second and must find exactly one offer.
        var offer = Assert.Single(await new ServerDiscoveryClient().DiscoverAsync(TimeSpan.FromSeconds(1)));
        Assert.Equal(("127.0.0.1", server.Port, "Thi thử"), (offer.Host, offer.Port, offer.ExamName));
    }
}
