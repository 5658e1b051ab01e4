/*
 * Serves exam clients over SignalR: a connection first pings or logs in, which binds it to a
 * student, then joins a subject, which binds it to one candidate record and returns the whole exam
 * paper. Later answer saves, submission, exit and switch requests are accepted only while that
 * connection holds the candidate's session, and answer saves are also checked against the subject
 * timer plus a grace period. Shared state lives in the injected server state and the current
 * catalog. Storage writes go through the persistence queue with reserved slots, so a backed-up
 * queue turns work away early. Results are graded from stored answers, since the submit call
 * carries none.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Prefetch;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Prefetch;
using ZalbeTra.Shared.Time;

namespace ZalbeTra.Server.Core;

/// <summary>SignalR hub. Client → Server: Ping, Login, JoinSubject, SubmitAnswer, SubmitExam... Server → Client: SessionTakenOver + lệnh giám thị chờ gửi.</summary>
public sealed class ExamHub : Hub
{
    private readonly ServerState _state;
    private readonly PersistenceQueue _queue;
    private readonly IClock _clock;
    private readonly Content.CatalogHolder _catalogHolder;
    private readonly LicenseService _license;
    private readonly ExamRepository _repo;
    private readonly ZalbeTra.Server.Core.Offline.ExportKeyProvider _exportKeys;
    private readonly AssetManifestHolder _manifests;
    private readonly ZalbeTra.Server.Core.Practical.PracticalTemplateSource _templates;
    /// <summary>
    /// Every hub method reads the catalog through this property, so a call made before a catalog is
    /// loaded throws instead of working on null. Each read takes the holder's current value, so a
    /// replaced catalog is seen on the next access.
    /// </summary>
    private Content.ExamCatalog _catalog => _catalogHolder.Current ?? throw new InvalidOperationException("Catalog chưa sẵn sàng.");

    private const int AnswerGraceSeconds = 60; // bù độ trễ POST + thời gian gõ xong
    private const int QueueBusyRetryAfterMs = 2000; // tín hiệu cho client biết server đang tắc

    public ExamHub(ServerState state, PersistenceQueue queue, IClock clock, Content.CatalogHolder catalogHolder, LicenseService license, ExamRepository repo, ZalbeTra.Server.Core.Offline.ExportKeyProvider exportKeys, AssetManifestHolder manifests, ZalbeTra.Server.Core.Practical.PracticalTemplateSource templates)
    {
        _state = state;
        _queue = queue;
        _clock = clock;
        _catalogHolder = catalogHolder;
        _license = license;
        _repo = repo;
        _exportKeys = exportKeys;
        _manifests = manifests;
        _templates = templates;
    }

    public Task<PingResult> Ping(string clientName)
    {
        // A blank or missing name becomes a placeholder. Each ping re-registers the connection
        // with the current time, and the reply carries server ticks the client can compare with
        // its own.
        var name = string.IsNullOrWhiteSpace(clientName) ? "(không tên)" : clientName.Trim();
        _state.AddOrUpdate(new ConnectedClient(Context.ConnectionId, name, _clock.UtcNow));
        return Task.FromResult(new PingResult("pong", _clock.UtcNow.Ticks));
    }

    /// <summary>Đồng bộ giờ cho client. RTT & độ lệch được client tự tính.</summary>
    public Task<TimeSyncResult> SyncTime(long clientSendTicks)
        => Task.FromResult(new TimeSyncResult(clientSendTicks, _clock.UtcNow.Ticks));

    /// <summary>Đăng nhập kiểu kỳ thi cũ (SBD + máy), KHÔNG mật khẩu → chỉ dùng khi bật chế độ thử.</summary>
    public async Task<JoinExamResult> JoinExam(string sbd, string machineName, string clientId = "")
    {
        if (!_state.InsecureTestMode)
            return new JoinExamResult(false, "Đăng nhập bằng SBD đã tắt — dùng Mã thí sinh + mật khẩu.", null);
        var code = sbd?.Trim() ?? "";
        // This lookup is reached only in test mode. An unknown number is reported back with the
        // trimmed value the client sent.
        if (!_catalog.CandidatesBySbd.TryGetValue(code, out var c))
            return new JoinExamResult(false, $"SBD '{code}' không tồn tại.", null);
        return await BuildJoinAsync(c, machineName, clientId);
    }

    public Task<StudentLookupResult> LookupStudent(string code)
    {
        var key = code?.Trim() ?? "";
        if (!_catalog.StudentsByCode.TryGetValue(key, out var st))
            return Task.FromResult(new StudentLookupResult(false, $"Mã thí sinh '{key}' không tồn tại.", key, "", 0));
        // This is the number of candidate records the student has, the same records GetMySubjects
        // later lists one by one.
        var n = _catalog.CandidatesForStudent(st.Id).Count;
        return Task.FromResult(new StudentLookupResult(true, "OK", st.Code, st.FullName, n));
    }

    public async Task<LoginResult> Login(string code, string password, string machineName)
    {
        var key = code?.Trim() ?? "";
        // An unknown code and a wrong password give the same message, so the reply does not show
        // which one failed.
        if (!_catalog.StudentsByCode.TryGetValue(key, out var st)
            || !Accounts.StudentPasswords.Verify(st.Password, password))
            return new LoginResult(false, "Sai mã thí sinh hoặc mật khẩu.", null);
        // Later calls check this binding through TryGetAuthStudent. The student group lets server
        // code reach every connection of this student.
        _state.BindAuth(Context.ConnectionId, st.Id);
        await Groups.AddToGroupAsync(Context.ConnectionId, ExamServer.StudentGroup(st.Id));
        _state.Log($"Đăng nhập: {st.Code} — {st.FullName} ({machineName})");
        return new LoginResult(true, "OK", new StudentInfoDto(st.Id, st.Code, st.FullName));
    }

    /// <summary>Đăng nhập từ trình duyệt — giống Login nhưng chỉ khi GV mở 'Cho thi trên web'.</summary>
    public Task<LoginResult> WebLogin(string code, string password, string machineName)
        => _state.AllowMobile
            ? Login(code, password, machineName)
            : Task.FromResult(new LoginResult(false, "Kỳ thi này chưa cho phép thi qua web/điện thoại.", null));

    /// <summary>Trả ticket prefetch cho client đã login.</summary>
    public Task<string?> GetPrefetchTicket()
        => Task.FromResult(_state.TryGetAuthStudent(Context.ConnectionId, out var id) ? _state.BindPrefetchToken(id) : null);

    /// <summary>Client báo tiến độ prefetch để admin thấy in real-time.</summary>
    public Task ReportPrefetch(int subjectId, int percent)
    {
        // Progress from a connection that is not logged in, or for a subject the student does not
        // take, is dropped without error. Otherwise the percent is stored as sent, against the
        // candidate id.
        if (_state.TryGetAuthStudent(Context.ConnectionId, out var studentId)
            && _catalog.CandidateFor(studentId, subjectId) is { } c)
        {
            _state.SetPrefetchPercent(c.Id, percent);
        }
        return Task.CompletedTask;
    }

    /// <summary>Danh sách môn thi của thí sinh đã đăng nhập.</summary>

    public Task<MySubjectsResult> GetMySubjects()
    {
        if (!_state.TryGetAuthStudent(Context.ConnectionId, out var studentId))
            return Task.FromResult(new MySubjectsResult(false, "Chưa đăng nhập.", Array.Empty<SubjectListItemDto>()));

        var list = new List<SubjectListItemDto>();
        foreach (var c in _catalog.CandidatesForStudent(studentId))
        {
            var subject = _catalog.SubjectFor(c);
            if (subject == null) continue;
            // The room name is null when the candidate has no room or its room id is not in the
            // catalog.
            var roomName = c.RoomId is int rid && _catalog.Rooms.TryGetValue(rid, out var r) ? r.Name : null;
            // Only Suspension and Finished block a start on the candidate side. For example, a
            // subject in Ready with a candidate in Absent still gives true.
            bool canStart = (subject.Status == "Testing" || subject.Status == "Ready")
                            && (c.Status != "Suspension" && c.Status != "Finished");
            // Results are offered only after finishing and only when ViewScore allows any viewing;
            // only then is the score filled in, otherwise it is null.
            bool viewResult = c.Status == "Finished" && subject.ViewScore > 0;
            // Luyện thi khi môn đang ở trạng thái chuẩn bị
            bool canPractice = subject.Status == "Prepare"
                && c.Status is not ("Suspension" or "Finished" or "Absent");
            list.Add(new SubjectListItemDto(subject.Id, c.Id, subject.Title, c.Sbd, roomName, subject.Status, c.Status,
                viewResult ? c.Score : null, c.StartUtc, canStart, viewResult, canPractice, _catalog.ScheduledStartUtcFor(c)));
        }
        return Task.FromResult(new MySubjectsResult(true, "OK", list));
    }

    /// <summary>Vào thi 1 môn cụ thể (auth-based).
    /// isRebind: client nối lại sau khi mất kết nối — nếu máy khác đang giữ phiên thì bị từ chối.</summary>
    public async Task<JoinExamResult> JoinSubject(int subjectId, string machineName, string clientId = "", bool isRebind = false)
    {
        // This needs an earlier Login on this same connection. The candidate is found from the
        // bound student, so a client cannot join another student's subject by passing an id.
        if (!_state.TryGetAuthStudent(Context.ConnectionId, out var studentId))
            return new JoinExamResult(false, "Chưa đăng nhập.", null);
        var c = _catalog.CandidateFor(studentId, subjectId);
        if (c == null) return new JoinExamResult(false, "Bạn không có môn thi này.", null);
        return await BuildJoinAsync(c, machineName, clientId, isRebind);
    }

    /// <summary>Trả kết quả chi tiết của môn đã thi (auth-based, ownership check).</summary>
    public Task<ResultDetailResult> GetMyResult(int subjectId)
    {
        if (!_state.TryGetAuthStudent(Context.ConnectionId, out var studentId))
            return Task.FromResult(new ResultDetailResult(false, "Chưa đăng nhập.", null));
        var c = _catalog.CandidateFor(studentId, subjectId);
        if (c == null) return Task.FromResult(new ResultDetailResult(false, "Không có môn thi này.", null));
        var subject = _catalog.SubjectFor(c);
        if (subject == null) return Task.FromResult(new ResultDetailResult(false, "Không tìm thấy môn.", null));
        // Details are given only for finished candidates; before that the call answers false.
        if (c.Status != "Finished")
            return Task.FromResult(new ResultDetailResult(false, "Bạn chưa nộp bài môn này.", null));

        // Answers are read the same way SubmitExam reads them for grading.
        var answers = ExamServer.AnswersForView(_state, _repo, c.Id);

        // Không cho xem điểm: chỉ trả số câu đã làm / tổng số câu.
        if (subject.ViewScore <= 0)
        {
            // With ViewScore 0 or below only counts are sent, and every score field is zero with
            // an empty question list. For example, 18 answered out of 20 leaf questions gives done
            // 18 and tot 20.
            int done = 0, tot = 0;
            foreach (var q in _catalog.QuestionsFor(c))
                CountChoice(q, answers, ref done, ref tot);
            return Task.FromResult(new ResultDetailResult(true, "OK", new ResultDetailDto(
                c.Id, subject.Title, c.FullName, c.StudentCode, c.Sbd,
                0, 0, 0, subject.PassScore, false, done, tot, c.FinishedUtc, 0,
                Array.Empty<ResultQuestionDto>(), 0, 0, 0, 0, null, 0, 0, 0, 0, 0, 0, 0, 0, DurationSecOf(c))));
        }

        var qs = _catalog.QuestionsFor(c);
        // ViewScore works as levels: 1 gives totals only, 2 adds the per-question rows, and 3 also
        // puts the correct answers in each row.
        bool showBreakdown = subject.ViewScore >= 2, showAnswers = subject.ViewScore >= 3;
        var total = 0d; var max = 0d; int answered = 0; int leafCount = 0;
        var items = new List<ResultQuestionDto>();
        foreach (var q in qs)
        {
            // Every question is graded to build the totals even when its row is not shown.
            var row = BuildResultRow(q, _catalog.PartScoreFor(c.TestId, q.Group), ref answers, ref c,
                ref total, ref max, ref answered, ref leafCount, showAnswers);
            if (showBreakdown) items.Add(row);
        }
        // Evaluate converts the raw total to the subject's scale. FinalScore separately applies
        // the candidate's penalty, and pass or fail is judged on that final value.
        var (converted, convertedMax, percent) = ScoreFormula.Evaluate(total, max, subject);
        var final = ScoreFormula.FinalScore(total, max, c.Penalty, subject);
        // A PassScore of 0 or less means there is no pass mark, so passed stays false. For
        // example, PassScore 5 with a final of 4.75 also gives false.
        bool passed = subject.PassScore > 0 && final >= subject.PassScore;
        var (byPart, cls, idx) = Scoring.ResultBreakdown.Compute(_catalog, answers, c.TestId, c.Id);
        var dto = new ResultDetailDto(
            c.Id, subject.Title, c.FullName, c.StudentCode, c.Sbd,
            converted, convertedMax, Math.Round(percent, 1), subject.PassScore, passed,
            answered, leafCount, c.FinishedUtc, subject.ViewScore,
            items, total, max, c.Penalty, final, byPart,
            cls.Answered, cls.Total, cls.Earned, cls.Max,
            idx.Answered, idx.Total, idx.Earned, idx.Max, DurationSecOf(c));
        return Task.FromResult(new ResultDetailResult(true, "OK", dto));
    }

    /// <summary>Thời lượng làm bài theo <paramref name="c"/>. Mặc định 0 nếu thiếu mốc.</summary>
    private static int DurationSecOf(Content.CandidateRecord c)
    {
        // Zero is returned when either time is missing or the finish is not after the start. For
        // example, start 09:00:00 and finish 09:45:30 give 2730 seconds, and the int cast cuts off
        // any fraction.
        if (c.StartUtc is not { } s || c.FinishedUtc is not { } f || f <= s) return 0;
        return (int)(f - s).TotalSeconds;
    }

    /// <summary>Join dùng chung cho flow cũ (SBD) và flow mới (auth + subjectId).</summary>
    private async Task<JoinExamResult> BuildJoinAsync(Content.CandidateRecord c, string machineName, string clientId = "", bool isRebind = false)
    {
        var subject = _catalog.SubjectFor(c);
        if (subject == null) return new JoinExamResult(false, "Không tìm thấy môn thi của thí sinh.", null);

        // Checks run in a fixed order: subject state, suspension, the join deadline, the licence
        // limit, then the machine switch. Nothing is written until all of them pass. The deadline
        // applies only to candidates who never started, so a started candidate can still reconnect
        // after it.
        if (subject.Status is not ("Testing" or "Ready"))
            return new JoinExamResult(false, $"Môn '{subject.Title}' đã dừng / chưa mở thi.", null);
        if (c.Status == "Suspension")
            return new JoinExamResult(false, "Bạn đã bị đình chỉ. Liên hệ giám thị.", null);

        // Nếu chưa bắt đầu và quá giờ LatestJoin thì từ chối
        if (c.StartUtc == null && subject.LatestJoinUtc is { } latest && _clock.UtcNow > latest)
            return new JoinExamResult(false, $"Đã quá giờ vào thi môn '{subject.Title}'.", null);

        // Ràng buộc bản quyền: không vượt số thí sinh thi đồng thời.
        var online = _state.GetOnlineCandidates();
        // A candidate already in the online set is not counted again, so a reconnect does not hit
        // the limit. For example, with a limit of 30 and 30 online, only candidates not yet online
        // are refused.
        if (!online.Contains(c.Id) && online.Count >= _license.MaxConcurrent)
            return new JoinExamResult(false,
                $"Đã đạt số thí sinh thi đồng thời tối đa của bản quyền ({_license.MaxConcurrent}). Liên hệ nâng cấp gói.", null);

        // Phát hiện đổi máy: SBD đang thi ở một máy (clientId khác) → xin phép giám thị cấp máy mới.
        if (_state.TryGetActiveIdentity(c.Id, out var existing) && existing.ClientId != clientId)
        {
            // A rebinding client that finds another client id holding the session is told to stop
            // instead of taking it over.
            if (isRebind)
            {
                return new JoinExamResult(false, "__SWITCH_DENIED__", null);
            }
            // In kiosk mode a different machine needs approval: a stored denial for this client id
            // ends the join, otherwise a request is recorded and the client is told to wait.
            // Outside kiosk mode the switch is only logged and the join goes on, taking over the
            // session below.
            if (subject.KioskMode)
            {
                // Đã có yêu cầu và bị từ chối → báo client dừng hẳn.
                if (_state.TakeSwitchDenied(c.Id, clientId))
                    return new JoinExamResult(false, "__SWITCH_DENIED__", null);
                _state.AddOrUpdateSwitchRequest(c.Id, clientId, machineName, existing.MachineName);
                _state.Log($"Xin đổi máy: {c.Sbd} — '{existing.MachineName}' → '{machineName}' (chờ duyệt).");
                return new JoinExamResult(false, "__SWITCH_PENDING__", null);
            }
            _state.Log($"⚠ Đổi máy (tự động): {c.Sbd} — '{existing.MachineName}' → '{machineName}'.");
        }

        // Đánh dấu bắt đầu (và persist)
        if (c.StartUtc == null)
        {
            // The first successful join fixes the start time and marks the candidate Testing, in
            // memory and through the queue. Later joins keep the original start, so the timer does
            // not restart on reconnect.
            c.StartUtc = _clock.UtcNow;
            c.Status = "Testing";
            _queue.TryEnqueue(new CandidateStarted(c.Id, c.StartUtc.Value));
        }

        // BindSession returns the connection that held this candidate before, if there was one,
        // and that connection is told it was taken over.
        var oldConn = _state.BindSession(Context.ConnectionId, c.Id, clientId, machineName);
        if (oldConn != null)
        {
            await Clients.Client(oldConn).SendAsync("SessionTakenOver", $"SBD {c.Sbd} vừa đăng nhập ở máy khác ({machineName}).");
            _state.Log($"Kick phiên cũ của {c.Sbd} — đăng nhập mới từ {machineName}.");
        }
        // These groups let server code address everyone in a subject, or just this one candidate.
        await Groups.AddToGroupAsync(Context.ConnectionId, ExamServer.SubjectGroup(c.SubjectId));
        await Groups.AddToGroupAsync(Context.ConnectionId, ExamServer.CandidateGroup(c.Id));

        // Vá TestId nếu thí sinh chưa được gán mã đề hợp lệ → dùng đề gốc và lưu lại.
        var effTest = _catalog.EffectiveTestId(c);
        // When the catalog resolves a different test than the one stored, the record is updated in
        // memory and in the repository, so grading and later joins use the same test.
        if (effTest != c.TestId)
        {
            _state.Log($"Vá đề: {c.Sbd} chưa có mã đề hợp lệ → dùng đề gốc (test {effTest}).");
            c.TestId = effTest;
            await _repo.SetCandidatesTestAsync(new long[] { c.Id }, effTest);
        }

        // The paper's timer adds the candidate's own extra seconds to the subject's. For example,
        // 120 from the subject and 300 from the candidate give 420.
        var timeInfo = subject.Time with { ExtraSeconds = subject.Time.ExtraSeconds + c.ExtraSeconds };
        // Nạp đáp án đã lưu — reconnect giữa giờ thi không mất đáp án.
        ExamServer.HydrateAnswers(_state, _repo, c.Id);
        // Answers were hydrated into server state just before this, so GetAnswers includes what
        // was already saved in the repository.
        var questions = _catalog.QuestionsFor(c).Select(_catalog.ToDtoTree).ToList();
        var savedAnswers = _state.GetAnswers(c.Id)
            .Select(kv => new SavedAnswerDto(kv.Key, kv.Value)).ToList();

        var display = _catalog.BuildDisplay(subject, c);
        var attempt = _state.CurrentAttempt(c.Id);
        // The export key is derived from candidate, subject and current attempt. The release PIN
        // is derived from the subject alone.
        var exportKey = Convert.ToBase64String(_exportKeys.DeriveKey(c.Id, c.SubjectId, attempt));
        var releasePin = _exportKeys.DeriveReleasePin(c.SubjectId);
        var practical = BuildPracticalSession(c, subject);
        // Kiosk mode is turned off for the client whenever the subject has practical questions.
        bool kiosk = subject.KioskMode && practical == null;

        IReadOnlyDictionary<string, string>? keyMap = null;
        string? assetsVersion = null;
        // Asset keys are indexed by file hash. DistinctBy drops repeated hashes first, because
        // ToDictionary throws on a duplicate key, which happens when two files have identical
        // content.
        if (_manifests.Current.BySubject.TryGetValue(c.SubjectId, out var bundle))
        {
            assetsVersion = bundle.Version;
            keyMap = bundle.Files.DistinctBy(f => f.Sha256).ToDictionary(f => f.Sha256, f => Convert.ToBase64String(_exportKeys.DeriveAssetKey(c.SubjectId, f.Sha256)));
        }
        var paper = new ExamPaperDto(
            c.Id, c.FullName, subject.Title, timeInfo, c.StartUtc, questions, savedAnswers, display, kiosk, exportKey, attempt, releasePin, practical, keyMap, assetsVersion);
        _state.Log($"Vào thi: {c.Sbd} — {c.FullName} (môn {subject.Title}, {questions.Count} câu)");

        // Giám thị có thể đã gửi lệnh trước khi môn bắt đầu/thí sinh vào phòng — giờ mới có kết nối để nhận.
        foreach (var command in _state.TakePending(c.Id))
            await Clients.Caller.SendAsync(command.Method, command.Payload);

        return new JoinExamResult(true, "OK", paper);
    }

    /// <summary>Phiên thực hành: mỗi câu thực hành một thư mục CauN kèm file mẫu;
    /// null nếu môn không có câu thực hành.</summary>
    private PracticalSessionDto? BuildPracticalSession(Content.CandidateRecord c, Content.SubjectRecord subject)
    {
        var roots = new List<PracticalFolderDto>();
        // Folder names use the number the catalog pairs with each practical leaf, so the numbering
        // comes from the catalog, not from this loop.
        foreach (var (leaf, no) in _catalog.PracticalLeavesFor(c))
        {
            var templates = _templates.ListFor(_catalog, c, leaf);
            roots.Add(new PracticalFolderDto(leaf.Id, $"Cau{no}", Practical.PracticalTemplates.ToDtos(leaf.Id, templates)));
        }
        if (roots.Count == 0) return null; // không có câu thực hành → thi lý thuyết kiosk thường
        // An upload token is bound only when there is at least one practical folder.
        var token = _state.BindUploadToken(c.Id, c.SubjectId);
        var ignore = Practical.PracticalDefaults.ParseIgnore(subject.IgnorePatterns);
        // Zero or negative subject settings fall back to defaults. The autosave default reuses
        // AnswerGraceSeconds, so changing that constant also changes the autosave interval.
        return new PracticalSessionDto(token,
            subject.AutosaveSec <= 0 ? AnswerGraceSeconds : subject.AutosaveSec, // mặc định 60s
            subject.MaxFileMb <= 0 ? 50 : subject.MaxFileMb,                     // mặc định 50 MB
            ignore, roots, Practical.PracticalDefaults.EffectiveBlacklist(subject.AllowedApps));
    }

    /// <summary>Mô tả đáp án của thí sinh; null nếu bỏ trống.</summary>
    private static string? DescribeAnswer(Content.QuestionRecord q, string? text)
    {
        // Blank answers give null. Text questions are rendered by the scoring service; other types
        // are stored as comma-separated answer ids.
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (q.Type == Shared.Exam.QuestionType.Text) return Scoring.ScoringService.FillAnswerText(q, text);
        // Entries that are not integers become -1; for example "3, 7,x" gives {3, 7, -1}. The
        // names shown follow the order of q.Answers, not the order in the text.
        var ids = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var n) ? n : -1).ToHashSet();
        return string.Join(", ", q.Answers.Where(a => ids.Contains(a.Id)).Select(a => StripHtml(a.Html)));
    }

    /// <summary>Đáp án đúng của câu — Text: ghép "A; B"; loại khác: "A, B".</summary>
    private static string? DescribeCorrect(Content.QuestionRecord q)
        => string.Join(q.Type == Shared.Exam.QuestionType.Text ? "; " : ", ",
            q.Answers.Where(a => a.IsCorrected).Select(a => StripHtml(a.Html)));

    /// <summary>
    /// Tags are removed with a lazy pattern, so "&lt;b&gt;x&lt;/b&gt;" becomes "x". Entities are
    /// then decoded and spaces trimmed, and null or empty input gives an empty string.
    /// </summary>
    private static string? StripHtml(string? html)
        => string.IsNullOrEmpty(html) ? "" : System.Net.WebUtility.HtmlDecode(
            System.Text.RegularExpressions.Regex.Replace(html, "<.*?>", "")).Trim();

    /// <summary>Dùng chung cho mọi mutation của thí sinh: có session, đang thi, chưa hết giờ (cộng thời gian ân hạn).</summary>
    private bool TryGetWritableCandidate(out long candidateId, out string? rejected)
    {
        // The reason is set before each stage, so a failed check reports the stage it failed at:
        // no-session, closed, then expired. Null means the candidate is writable.
        rejected = "no-session";
        if (!_state.TryGetSessionCandidate(Context.ConnectionId, out candidateId) ||
            !_state.IsActiveSession(Context.ConnectionId, candidateId) ||
            !_catalog.CandidatesById.TryGetValue(candidateId, out var c))
            return false;

        rejected = "closed";
        var subject = _catalog.SubjectFor(c);
        if (subject == null || c.Status is "Suspension"
            or "Finished") return false;

        // AnswerGraceSeconds bù độ trễ POST (PersistenceQueue + SQLite) + thời gian gõ
        // xong nhưng chưa bấm nút.
        var timeInfo = subject.Time with { };
        // The with-copy leaves the subject's timing untouched while the grace is added here. For
        // example, subject 120, candidate 300 and grace 60 give 480 extra seconds.
        timeInfo.ExtraSeconds = subject.Time.ExtraSeconds + c.ExtraSeconds + AnswerGraceSeconds;
        rejected = "expired";
        if (SubjectClock.IsExpired(timeInfo, c.StartUtc, _clock.UtcNow)) return false;
        rejected = null;
        return true;
    }

    /// <summary>Lưu 1 đáp án. Drop sớm khi queue đầy (backpressure) để không chiếm RAM
    /// server khi tắc DB; thí sinh vẫn giữ đáp án trên máy của mình.</summary>
    public Task<AnswerAck> SubmitAnswer(AnswerDto dto)
    {
        // The reject reason is ignored here; outside test mode a failed check answers with
        // sequence 0 and false.
        if (!TryGetWritableCandidate(out var candidateId, out _))
        {
            // Chế độ thử (InsecureTestMode): cho thi tiếp dù phiên chưa gắn với thí sinh.
            if (!_state.InsecureTestMode) return Task.FromResult(new AnswerAck(0, false));
            candidateId = _state.TryGetSessionCandidate(Context.ConnectionId, out var sid) ? sid : dto.CandidateId;
        }
        // Two slots are reserved because a changed answer produces two queue items. A failed
        // reservation drops the answer before any state is touched.
        if (!_queue.TryReserveAnswers(2))
            return Task.FromResult(new AnswerAck(0, false)); // queue đầy → drop sớm, không tăng RAM
        // Giữ 2 slot; finally trả lại phần không dùng.
        int slotsUsed = 0;
        try
        {
            var (seq, changed) = _state.UpsertAnswer(candidateId, dto.QuestionId, dto.AnswersText, dto.ClientSeq);
            slotsUsed = EnqueueAnswer(candidateId, dto, changed);
            return Task.FromResult(new AnswerAck(seq, true));
        }
        finally
        {
            // Release runs even if the upsert throws. An unchanged answer uses 0 slots and returns
            // 2; a changed one uses 2 and returns 0.
            _queue.Release(2 - slotsUsed);
        }
    }

    /// <summary>Nhận 1 batch N đáp án. Giữ 2N slot để drop sớm khi queue tắc;
    /// finally trả lại phần không dùng.</summary>
    public Task<BatchAck> SubmitAnswerBatch(IReadOnlyList<AnswerDto> answers)
    {
        // Auth is checked once for the whole batch. When it passes, every answer is stored under
        // the session's candidate, whatever id the item carries.
        var authOk = TryGetWritableCandidate(out var sessionCid, out var rejected);

        // Chế độ thử: dùng phiên nếu có, không thì candidateId của từng dto.
        if (!authOk)
        {
            if (!_state.InsecureTestMode)
                return Task.FromResult(new BatchAck(0, 0, 0, rejected));
            if (_state.TryGetSessionCandidate(Context.ConnectionId, out var sid))
            {
                sessionCid = sid;
                authOk = true;
            }
        }

        // Reservation is all or nothing for the batch. For example, 5 answers reserve 10 slots,
        // and if 3 of them change, 6 slots are used and 4 released.
        var reserveQuota = answers.Count * 2;
        var slotsUsed = 0;
        // A full queue returns a retry-after hint instead of a reject reason, so the client can
        // resend the same batch later.
        if (!_queue.TryReserveAnswers(reserveQuota))
            return Task.FromResult(new BatchAck(0, 0, QueueBusyRetryAfterMs, null));

        try
        {
            long lastSeq = 0;
            foreach (var dto in answers)
            {
                var candidateId = authOk ? sessionCid : dto.CandidateId;
                var (seq, changed) = _state.UpsertAnswer(candidateId, dto.QuestionId, dto.AnswersText, dto.ClientSeq);
                // The ack carries one sequence number, the one from the last item in the batch.
                lastSeq = seq;
                slotsUsed += EnqueueAnswer(candidateId, dto, changed);
            }
            return Task.FromResult(new BatchAck(lastSeq, answers.Count, 0, null));
        }
        finally
        {
            _queue.Release(reserveQuota - slotsUsed);
        }
    }

    /// <summary>Enqueue <paramref name="dto"/> vào queue nếu <paramref name="changed"/>; trả slots đã dùng.</summary>
    private int EnqueueAnswer(long candidateId, AnswerDto dto, bool changed)
    {
        // Unchanged answers are neither persisted nor logged, which is why callers release their
        // unused slots.
        if (!changed) return 0;
        var at = _clock.UtcNow;
        var attempt = _state.CurrentAttempt(candidateId); // tag nhật ký theo lần thi
        // Upserted giữ đáp án hiện hành; Logged là nhật ký audit.
        _queue.EnqueueReserved(new AnswerUpserted(candidateId, dto.QuestionId, dto.AnswersText, dto.ClientSeq, at));
        _queue.EnqueueReserved(new AnswerLogged(candidateId, dto.QuestionId, dto.AnswersText, dto.ClientSeq, attempt, at));
        // The return value is the number of items enqueued, matching the two slots callers reserve
        // for each answer.
        return 2;
    }

    /// <summary>Nộp bài → chấm điểm từ đáp án đã lưu → ghi kết quả (điểm quy đổi, điểm thô, phần trăm).</summary>
    public Task<SubmitExamResult> SubmitExam()
    {
        // Submitting needs the active session for the candidate. Any failure returns false with
        // zero scores.
        if (!_state.TryGetSessionCandidate(Context.ConnectionId, out var cid)
            || !_state.IsActiveSession(Context.ConnectionId, cid)
            || !_catalog.CandidatesById.TryGetValue(cid, out var c))
            return Task.FromResult(new SubmitExamResult(false, 0, 0, 0, 0, 0));
        // Grading reads the stored answers, because the call carries none from the client.
        var answers = ExamServer.AnswersForView(_state, _repo, cid);
        var (raw, rawMax) = ScoringService.GradeAll(c, answers, _catalog);
        var subject = _catalog.SubjectFor(c)!;
        var (converted, max, percent) = ScoreFormula.Evaluate(raw, rawMax, subject);
        var finishedUtc = _clock.UtcNow;

        // Ghi kết quả qua TryFinalize — chỉ lần nộp đầu tiên được ghi.
        if (_state.TryFinalize(() => _catalog.CandidatesById.GetValueOrDefault(cid), cur =>
        {
            // The record changed here is the one fetched by the first lambda. All result fields
            // and the queue item are written inside this block.
            cur.Status = "Finished";
            cur.Score = converted;
            cur.RawScore = raw;
            cur.RawMax = rawMax;
            cur.Percent = percent;
            cur.FinishedUtc = finishedUtc;
            _queue.TryEnqueue(new CandidateFinished(cid, converted, finishedUtc, raw, rawMax, percent));
        }))
        {
            // Logging and notification happen only when this call did the finalizing.
            _state.Log($"Nộp bài: {c.Sbd} — quy đổi {converted}/{max} (thô {raw}/{rawMax})");
            _state.NotifyFinalized(cid);
        }
        // A pending exit request is cleared on every submission, repeated ones included.
        _state.RemoveExitRequest(cid);

        // A repeated submission still gets success, with scores freshly computed from the stored
        // answers, even though only the first result was recorded.
        return Task.FromResult(new SubmitExamResult(true, converted, max, raw, rawMax, percent));
    }

    /// <summary>Thí sinh xin thoát; chờ giám thị duyệt.</summary>
    public Task RequestExit()
    {
        if (_state.TryGetSessionCandidate(Context.ConnectionId, out var cid)
            && _catalog.CandidatesById.TryGetValue(cid, out var c))
        {
            // Only a connection with a session candidate can raise an exit request; otherwise the
            // call does nothing.
            _state.AddExitRequest(cid);
            _state.Log($"Xin thoát: {c.Sbd} — {c.FullName} (chờ giám thị duyệt).");
        }
        return Task.CompletedTask;
    }

    /// <summary>Thí sinh rút lại yêu cầu thoát.</summary>
    public Task CancelExit()
    {
        if (_state.TryGetSessionCandidate(Context.ConnectionId, out var cid))
            _state.RemoveExitRequest(cid);
        return Task.CompletedTask;
    }

    /// <summary>Thí sinh rút yêu cầu đổi máy.</summary>
    public Task CancelSwitch(int subjectId)
    {
        // This uses the logged-in student rather than the session. The machine waiting for
        // approval never reached BindSession, so it has no session, only a login.
        if (_state.TryGetAuthStudent(Context.ConnectionId, out var studentId)
            && _catalog.CandidateFor(studentId, subjectId) is { } c)
            _state.RemoveSwitchRequest(c.Id);
        return Task.CompletedTask;
    }

    public override Task OnConnectedAsync()
    {
        // Only the first eight characters of the connection id are logged.
        _state.Log($"Kết nối mới: {Context.ConnectionId[..8]}");
        return base.OnConnectedAsync();
    }

    public void ReportMachine(MachineReportDto report) => _state.SetMachineReport(Context.ConnectionId, report);

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _state.MarkMachineOffline(Context.ConnectionId); // giữ bản cuối + cảnh báo "mất kết nối"
        // Session, auth and client entries are all dropped, so a reconnecting client must log in
        // and join again on its new connection.
        _state.UnbindSession(Context.ConnectionId);
        _state.UnbindAuth(Context.ConnectionId);
        _state.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>Đếm câu đã làm / tổng số câu lá (câu nhóm đệ quy).</summary>
    private void CountChoice(Content.QuestionRecord q, IReadOnlyDictionary<int, string> answers, ref int done, ref int tot)
    {
        // A group question counts only through its leaves, and blank text counts as not answered.
        // For example, a group of three with two answered adds 3 to tot and 2 to done.
        var children = _catalog.ChildrenOf(q.Id);
        if (children.Count > 0) { foreach (var ch in children) CountChoice(ch, answers, ref done, ref tot); return; }
        tot++;
        if (answers.TryGetValue(q.Id, out var a) && !string.IsNullOrWhiteSpace(a)) done++;
    }

    /// <summary>Chấm + dựng 1 dòng kết quả (đệ quy cho câu nhóm).</summary>
    private ResultQuestionDto BuildResultRow(
        Content.QuestionRecord q, string? partScore,
        ref IReadOnlyDictionary<int, string> answers, ref Content.CandidateRecord c,
        ref double total, ref double max, ref int answered, ref int leafCount,
        bool showAnswers)
    {
        // Câu nhóm (nhiều câu con): KHÔNG chấm cụm; trả node + con lồng nhau.
        // Mã câu con trong nội dung câu nhóm được thay bằng số thứ tự.
        var children = _catalog.ChildrenOf(q.Id);
        if (children.Count > 0)
        {
            // A group takes the number its first leaf will get, because leafCount is not advanced
            // for the group itself. For example, after 4 leaves a group of three is numbered 5,
            // and its children 5, 6 and 7.
            var myNo = leafCount + 1;
            var childDtos = new List<ResultQuestionDto>();
            double score = 0, ms = 0;
            var html = q.Html ?? "";
            foreach (var ch in children)
            {
                var cr = BuildResultRow(ch, partScore, ref answers, ref c,
                    ref total, ref max, ref answered, ref leafCount, showAnswers);
                childDtos.Add(cr);
                score += cr.Score;
                ms += cr.MaxScore;
                // Each child's code in the group text is replaced by the number that child just
                // received.
                html = Shared.Exam.HtmlTokens.ReplaceCodeWithNumber(html, ch.Code, cr.Number);
            }
            // The group's score and maximum are the sums of its children's, and it is never marked
            // full or choice.
            return new ResultQuestionDto(myNo, q.Type, html, null, null,
                score, ms, false, false, childDtos);
        }
        var no = ++leafCount;
        answers.TryGetValue(q.Id, out var ans);
        if (!string.IsNullOrWhiteSpace(ans)) answered++;
        // Choice covers the question types ordered at or before Text in the enum, plus ScoreItem.
        var isChoice = q.Type <= Shared.Exam.QuestionType.Text
            || q.Type == Shared.Exam.QuestionType.ScoreItem;

        // Grading uses the part score and any manual score recorded for this candidate and
        // question.
        var earned = Scoring.ScoringService.Grade(q, ans, partScore, _catalog.ManualScore(c.Id, q.Id));
        total += earned;
        var qmax = Scoring.ScoringService.MaxScore(q, partScore);
        max += qmax;
        // A row counts as full marks only for a choice question with a positive maximum whose
        // earned score reaches that maximum.
        return new ResultQuestionDto(no, q.Type, q.Html,
            DescribeAnswer(q, ans), showAnswers ? DescribeCorrect(q) : null,
            earned, qmax, isChoice && qmax > 0 && earned >= qmax, isChoice, null);
    }
}
