using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Offline;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Prefetch;
using ZalbeTra.Server.Core.Practical;
using ZalbeTra.Server.Core.Accounts;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared;
using ZalbeTra.Shared.Time;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Prefetch;

namespace ZalbeTra.Server.Core;

/// <summary>
/// SignalR hub cho phía thí sinh (SBD/login, môn thi, đồng hồ, autosave, nộp,
/// thoát có kiểm soát, answer ledger, đổi máy).
/// </summary>
public sealed class ExamHub : Hub
{
    private readonly ServerState _state;
    private readonly PersistenceQueue _queue;
    private readonly IClock _clock;
    private readonly ZalbeTra.Server.Core.Content.CatalogHolder _catalogHolder;
    private ExamCatalog _catalog => _catalogHolder.Current ?? throw new InvalidOperationException("Catalog chưa sẵn sàng.");
    private readonly LicenseService _license;
    private readonly ExamRepository _repo;
    private readonly ExportKeyProvider _exportKeys;
    private readonly AssetManifestHolder _manifests;
    private readonly ZalbeTra.Server.Core.Practical.PracticalTemplateSource _templates;

    // Grace cho autosave tay gõ rồi nộp sát giờ.
    private const int AnswerGraceSeconds = 60;
    // Backpressure: Retry-After gợi ý khi queue persistence đầy (ms).
    private const int QueueBusyRetryAfterMs = 2000;

    public ExamHub(
        ServerState state,
        PersistenceQueue queue,
        IClock clock,
        ZalbeTra.Server.Core.Content.CatalogHolder catalogHolder,
        LicenseService license,
        ExamRepository repo,
        ExportKeyProvider exportKeys,
        AssetManifestHolder manifests,
        ZalbeTra.Server.Core.Practical.PracticalTemplateSource templates)
    {
        _state = state; _queue = queue; _clock = clock;
        _catalogHolder = catalogHolder;
        _license = license; _repo = repo; _exportKeys = exportKeys;
        _manifests = manifests;
        _templates = templates;
    }

    public Task<PingResult> Ping(string clientName)
    {
        var name = string.IsNullOrWhiteSpace(clientName) ? "(không tên)" : clientName.Trim();
        _state.AddOrUpdate(new ConnectedClient(Context.ConnectionId, name, _clock.UtcNow));
        return Task.FromResult(new PingResult("pong", _clock.UtcNow.Ticks));
    }

    /// <summary>
    /// NTP-lite: client gửi ticks UTC của nó, server trả cặp ticks —
    /// client tự tính offset = serverTicks + rtt/2 − receiptTicks. Mọi mốc thời gian nghiệp vụ
    /// (StartUtc/FinishedUtc) là UTC server-side.
    /// </summary>
    public Task<TimeSyncResult> SyncTime(long clientSendTicks) =>
        Task.FromResult(new TimeSyncResult(clientSendTicks, _clock.UtcNow.Ticks));

    /// <summary>Vào thi bằng SBD. Gắn phiên + đưa connection vào group (môn + thí sinh). Nhánh test tạm thời.</summary>
    public async Task<JoinExamResult> JoinExam(string sbd, string machineName, string clientId = "")
    {
        if (!_state.InsecureTestMode)
            return new JoinExamResult(false, "Đăng nhập bằng SBD đã tắt — dùng Mã thí sinh + mật khẩu.", null);
        var key = sbd?.Trim() ?? "";
        if (!_catalog.CandidatesBySbd.TryGetValue(key, out var cand))
            return new JoinExamResult(false, $"SBD '{key}' không tồn tại.", null);
        return await BuildJoinAsync(cand, machineName, clientId);
    }

    /// <summary>Bước 1 đăng nhập: tra mã thí sinh → họ tên. Không lộ mật khẩu.</summary>
    public Task<StudentLookupResult> LookupStudent(string code)
    {
        var key = code?.Trim() ?? "";
        if (!_catalog.StudentsByCode.TryGetValue(key, out var st))
            return Task.FromResult(new StudentLookupResult(false, $"Mã thí sinh '{key}' không tồn tại.", key, "", 0));
        var n = _catalog.CandidatesForStudent(st.Id).Count;
        return Task.FromResult(new StudentLookupResult(true, "OK", st.Code, st.FullName, n));
    }

    /// <summary>Bước 2: xác thực mã thí sinh + mật khẩu → gắn định danh + group của thí sinh.</summary>
    public async Task<LoginResult> Login(string code, string password, string machineName)
    {
        var key = code?.Trim() ?? "";
        if (!_catalog.StudentsByCode.TryGetValue(key, out var st)
            || !StudentPasswords.Verify(st.Password, password))
            return new LoginResult(false, "Sai mã thí sinh hoặc mật khẩu.", null);
        _state.BindAuth(Context.ConnectionId, st.Id);
        await Groups.AddToGroupAsync(Context.ConnectionId, ExamServer.StudentGroup(st.Id));
        _state.Log($"Đăng nhập: {st.Code} — {st.FullName} ({machineName})");
        return new LoginResult(true, "OK", new StudentInfoDto(st.Id, st.Code, st.FullName));
    }

    /// <summary>Đăng nhập qua web/điện thoại — chỉ khi kỳ thi cho phép.</summary>
    public Task<LoginResult> WebLogin(string code, string password, string machineName)
    {
        if (!_state.AllowMobile)
            return Task.FromResult(new LoginResult(false, "Kỳ thi này chưa cho phép thi qua web/điện thoại.", null));
        return Login(code, password, machineName);
    }

    /// <summary>Cấp ticket prefetch cho thí sinh đã đăng nhập; null nếu chưa đăng nhập.</summary>
    public Task<string?> GetPrefetchTicket() =>
        Task.FromResult(_state.TryGetAuthStudent(Context.ConnectionId, out var sid) ? _state.BindPrefetchToken(sid) : null);

    /// <summary>% tải hoàn tất của thí sinh với một môn.</summary>
    public Task ReportPrefetch(int subjectId, int percent)
    {
        if (_state.TryGetAuthStudent(Context.ConnectionId, out var sid))
        {
            var c = _catalog.CandidateFor(sid, subjectId);
            if (c != null) _state.SetPrefetchPercent(c.Id, percent);
        }
        return Task.CompletedTask;
    }

    /// <summary>Danh sách môn thi của thí sinh đã đăng nhập (nhiều môn 1 SBD).</summary>
    public Task<MySubjectsResult> GetMySubjects()
    {
        if (!_state.TryGetAuthStudent(Context.ConnectionId, out var studentId))
            return Task.FromResult(new MySubjectsResult(false, "Chưa đăng nhập.", System.Array.Empty<SubjectListItemDto>()));
        var list = new List<SubjectListItemDto>();
        foreach (var c in _catalog.CandidatesForStudent(studentId))
        {
            var subj = _catalog.SubjectFor(c);
            if (subj == null) continue;
            var roomName = c.RoomId is int rid && _catalog.Rooms.TryGetValue(rid, out var r) ? r.Name : null;
            var subjOpen = subj.Status is "Testing" or "Ready";
            var openable = subjOpen && c.Status is not ("Suspension" or "Finished");
            var viewable = c.Status == "Finished" && subj.ViewScore > 0;
            // Nút Xóa: chỉ khi môn đang Prepare và thí sinh chưa bị đình chỉ / nộp bài / vắng.
            var deletable = subj.Status == "Prepare" && c.Status is not ("Suspension" or "Finished" or "Absent");
            list.Add(new SubjectListItemDto(subj.Id, c.Id, subj.Title, c.Sbd, roomName,
                subj.Status, c.Status, viewable ? c.Score : null, c.StartUtc,
                Openable: openable, Viewable: viewable, Deletable: deletable,
                ScheduledStartUtc: _catalog.ScheduledStartUtcFor(c)));
        }
        return Task.FromResult(new MySubjectsResult(true, "OK", list));
    }

    /// <summary>Vào thi một môn cụ thể của thí sinh đã đăng nhập. isRebind=true: khác máy thì từ chối ngay.</summary>
    public async Task<JoinExamResult> JoinSubject(int subjectId, string machineName, string clientId = "", bool isRebind = false)
    {
        if (!_state.TryGetAuthStudent(Context.ConnectionId, out var studentId))
            return new JoinExamResult(false, "Chưa đăng nhập.", null);
        var c = _catalog.CandidateFor(studentId, subjectId);
        if (c == null)
            return new JoinExamResult(false, "Bạn không có môn thi này.", null);
        return await BuildJoinAsync(c, machineName, clientId, isRebind);
    }

    /// <summary>Kết quả sau thi của thí sinh đã đăng nhập, một môn: chi tiết câu + đáp án theo chế độ xem.</summary>
    public Task<ResultDetailResult> GetMyResult(int subjectId)
    {
        if (!_state.TryGetAuthStudent(Context.ConnectionId, out var studentId))
            return Task.FromResult(new ResultDetailResult(false, "Chưa đăng nhập.", null));
        var c = _catalog.CandidateFor(studentId, subjectId);
        if (c == null)
            return Task.FromResult(new ResultDetailResult(false, "Không có môn thi này.", null));
        var subj = _catalog.SubjectFor(c);
        if (subj == null)
            return Task.FromResult(new ResultDetailResult(false, "Không tìm thấy môn.", null));
        if (c.Status != "Finished")
            return Task.FromResult(new ResultDetailResult(false, "Bạn chưa nộp bài môn này.", null));

        var answers = ExamServer.AnswersForView(_state, _repo, c.Id);

        if (subj.ViewScore <= 0)
        {
            // Chế độ 0: chỉ thông báo tổng hợp, không chấm điểm/đáp án.
            int leaf = 0, done = 0;
            void CountLeaves(QuestionRecord q)
            {
                var kids = _catalog.ChildrenOf(q.Id);
                if (kids.Count > 0) { foreach (var k in kids) CountLeaves(k); return; }
                leaf++;
                if (answers.TryGetValue(q.Id, out var a) && !string.IsNullOrWhiteSpace(a)) done++;
            }
            foreach (var q in _catalog.QuestionsFor(c)) CountLeaves(q);
            var result0 = new ResultDetailDto(c.Id, subj.Title, c.FullName, c.StudentCode, c.Sbd,
                0, 0, 0, subj.PassScore, false, done, leaf, c.FinishedUtc,
                0, System.Array.Empty<ResultQuestionDto>(),
                0, 0, 0, 0, null,
                0, 0, 0, 0,
                0, 0, 0, 0,
                DurationSecOf(c), 0, 0);
            return Task.FromResult(new ResultDetailResult(true, "OK", result0));
        }

        var questions = _catalog.QuestionsFor(c);
        var showQuestions = subj.ViewScore >= 2;
        var showAnswers = subj.ViewScore >= 3;
        double total = 0, max = 0;
        int answered = 0, leafCount = 0;
        var dtos = new List<ResultQuestionDto>();
        foreach (var q in questions)
        {
            var dto = BuildResultNode(c, q, _catalog.PartScoreFor(c.TestId, q.Group), in answers, ref total, ref max, ref answered, ref leafCount, showAnswers);
            if (showQuestions) dtos.Add(dto);
        }

        // Trừ điểm sai đáp án trên tổng thô.
        var wrongPenalty = ScoringService.WrongAnswerPenalty(c, answers, _catalog);
        total -= wrongPenalty.Deduction;

        var (converted, maxScore, percent) = ScoreFormula.Evaluate(total, max, subj);
        var final = ScoreFormula.FinalScore(total, max, c.Penalty, subj);
        var passed = subj.PassScore > 0 && final >= subj.PassScore;
        var (partScores, practStats, theoryStats) = ResultBreakdown.Compute(_catalog, answers, c.TestId, c.Id);
        var result = new ResultDetailDto(c.Id, subj.Title, c.FullName, c.StudentCode, c.Sbd,
            converted, maxScore, Math.Round(percent, 1), subj.PassScore, passed,
            answered, leafCount, c.FinishedUtc, subj.ViewScore,
            dtos, total, max, c.Penalty, final,
            partScores,
            practStats.Answered, practStats.Total, practStats.Earned, practStats.Max,
            theoryStats.Answered, theoryStats.Total, theoryStats.Earned, theoryStats.Max,
            DurationSecOf(c), wrongPenalty.WrongCount, Math.Round(wrongPenalty.Deduction, 4));
        return Task.FromResult(new ResultDetailResult(true, "OK", result));
    }

    /// <summary>Giây làm bài (StartUtc→FinishedUtc), 0 nếu thiếu mốc.</summary>
    private static int DurationSecOf(CandidateRecord c) =>
        (c.StartUtc is { } s && c.FinishedUtc is { } f && f > s)
            ? (int)(f - s).TotalSeconds : 0;

    private async Task<JoinExamResult> BuildJoinAsync(ZalbeTra.Server.Core.Content.CandidateRecord c, string machineName, string clientId = "", bool isRebind = false)
    {
        var subject = _catalog.SubjectFor(c);
        if (subject == null)
            return new JoinExamResult(false, "Không tìm thấy môn thi của thí sinh.", null);
        // Chỉ vào thi được khi môn đang mở (Testing/Ready) — mọi nhánh (SBD test lẫn đa-môn) đều qua đây.
        if (subject.Status is not ("Testing" or "Ready"))
            return new JoinExamResult(false, $"Môn '{subject.Title}' đã dừng / chưa mở thi.", null);
        // Thí sinh bị đình chỉ thì không vào thi được nữa.
        if (c.Status == "Suspension")
            return new JoinExamResult(false, "Bạn đã bị đình chỉ. Liên hệ giám thị.", null);
        // Thí sinh chưa từng bắt đầu làm bài mà đã quá "giờ vào thi" → từ chối.
        // Đã từng làm rồi thì luôn cho vào tiếp tục.
        if (c.StartUtc == null && subject.LatestJoinUtc is DateTime latestJoin && _clock.UtcNow > latestJoin)
            return new JoinExamResult(false, $"Đã quá giờ vào thi môn '{subject.Title}'.", null);
        // Kiểm tra bản quyền: giới hạn số thí sinh thi đồng thời (chỉ khi thí sinh MỚI sẽ vào thi).
        var activeNow = _state.GetOnlineCandidates();
        if (!activeNow.Contains(c.Id) && activeNow.Count >= _license.MaxConcurrent)
            return new JoinExamResult(false, $"Đã đạt số thí sinh thi đồng thời tối đa của bản quyền ({_license.MaxConcurrent}). Liên hệ nâng cấp gói.", null);
        // Đổi máy:
        // - Cùng máy → cho vào, KHÔNG cần duyệt.
        // - Khác máy khi rebind hoặc đã bị từ chối → __SWITCH_DENIED__.
        // - Khác máy còn lại → ghi yêu cầu đổi máy cho giám thị + trả __SWITCH_PENDING__.
        if (_state.TryGetActiveIdentity(c.Id, out var ident) && !ident.IsSameMachine(clientId, machineName))
        {
            if (isRebind) return new JoinExamResult(false, "__SWITCH_DENIED__", null);

            if (_state.TakeSwitchDenied(c.Id, clientId))
                return new JoinExamResult(false, "__SWITCH_DENIED__", null);

            _state.AddOrUpdateSwitchRequest(c.Id, clientId, machineName, ident.MachineName);
            _state.Log($"Xin đổi máy: {c.Sbd} — '{ident.MachineName}' → '{machineName}' (chờ duyệt).");
            return new JoinExamResult(false, "__SWITCH_PENDING__", null);
        }

        // Tính "giờ bắt đầu thi": lần join đầu tiên = UTC-now; lần sau = giờ cũ (thí sinh tiếp tục).
        if (c.StartUtc == null)
        {
            // Persist qua queue nếu có thể.
            c.StartUtc = _clock.UtcNow;
            c.Status = "Testing";
            _queue.TryEnqueue(new CandidateStarted(c.Id, c.StartUtc.Value));
        }
        var previousConn = _state.BindSession(Context.ConnectionId, c.Id, clientId, machineName);
        _state.RemoveSwitchRequest(c.Id);
        if (previousConn != null)
        {
            await Clients.Client(previousConn).SendAsync("SessionTakenOver",
                $"SBD {c.Sbd} vừa đăng nhập ở máy khác ({machineName}).");
            _state.Log($"Kick phiên cũ của {c.Sbd} — đăng nhập mới từ {machineName}.");
        }
        await Groups.AddToGroupAsync(Context.ConnectionId, ExamServer.SubjectGroup(c.SubjectId));
        await Groups.AddToGroupAsync(Context.ConnectionId, ExamServer.CandidateGroup(c.Id));
        // Vá đề: thí sinh chưa có mã đề hợp lệ → gán đề gốc và ghi DB ngay (không chỉ ở bộ nhớ).
        var effTestId = _catalog.EffectiveTestId(c);
        if (effTestId != c.TestId)
        {
            _state.Log($"Vá đề: {c.Sbd} chưa có mã đề hợp lệ → dùng đề gốc (test {effTestId}).");
            c.TestId = effTestId;
            await _repo.SetCandidatesTestAsync(new[] { c.Id }, effTestId);
        }
        // Đồng hồ cá nhân: SubjectTimeInfo(SubjectTime + ExtraSeconds riêng của thí sinh).
        var timeInfo = subject.Time with { ExtraSeconds = subject.Time.ExtraSeconds + c.ExtraSeconds };
        // Khôi phục bài làm dở: hydrate cache từ SQLite nếu chưa có.
        ExamServer.HydrateAnswers(_state, _repo, c.Id);
        var questions = _catalog.QuestionsFor(c).Select(_catalog.ToDtoTree).ToList();
        var saved = _state.GetAnswers(c.Id).Select(kv => new SavedAnswerDto(kv.Key, kv.Value)).ToList();
        var display = _catalog.BuildDisplay(subject, c);
        var attempt = _state.CurrentAttempt(c.Id);
        var exportKey = Convert.ToBase64String(_exportKeys.DeriveKey(c.Id, c.SubjectId, attempt));
        var releasePin = _exportKeys.DeriveReleasePin(c.SubjectId);
        // Bài làm tay lấy từ các câu hỏi Practical của thí sinh.
        var practical = BuildPracticalSession(c, subject);
        // Có bài làm tay thì không bật kiosk (cửa sổ thi chiếm đủ màn hình sẽ đè mất giao diện nhập bài tay).
        var useKiosk = subject.KioskMode && practical is null;
        // Prefetch manifest cho môn của thí sinh — toàn bộ file.
        Dictionary<string, string>? prefetchFiles = null;
        string? prefetchVersion = null;
        if (_manifests.Current.BySubject.TryGetValue(c.SubjectId, out var pm))
        {
            prefetchVersion = pm.Version;
            // Một sha nhiều tên file → giữ một entry, key theo sha.
            prefetchFiles = pm.Files
                .DistinctBy(f => f.Sha256)
                .ToDictionary(f => f.Sha256, f => Convert.ToBase64String(_exportKeys.DeriveAssetKey(c.SubjectId, f.Sha256)));
        }
        var paper = new ExamPaperDto(c.Id, c.FullName, subject.Title, timeInfo, c.StartUtc,
            questions, saved, display, useKiosk, exportKey, attempt, releasePin, practical,
            prefetchFiles, prefetchVersion, ScoringService.WrongPenaltyNote(subject), subject.LockdownChecks);
        _state.Log($"Vào thi: {c.Sbd} — {c.FullName} (môn {subject.Title}, {questions.Count} câu)");
        // Bơm lệnh pending (giám thị gửi khi thí sinh chưa đăng nhập) trước khi trả kết quả Join.
        foreach (var cmd in _state.TakePending(c.Id))
            await Clients.Caller.SendAsync(cmd.Method, cmd.Payload);
        return new JoinExamResult(true, "OK", paper);
    }

    /// <summary>Bài làm tay của môn = leaf Question Practical; mỗi câu là một <b>thư mục</b> trên máy thí sinh.</summary>
    private PracticalSessionDto? BuildPracticalSession(ZalbeTra.Server.Core.Content.CandidateRecord c, SubjectRecord subject)
    {
        var folders = new List<PracticalFolderDto>();
        foreach (var (leaf, number) in _catalog.PracticalLeavesFor(c))
            folders.Add(new PracticalFolderDto(leaf.Id, $"Cau{number}",
                PracticalTemplates.ToDtos(leaf.Id, _templates.ListFor(_catalog, c, leaf))));
        if (folders.Count == 0) return null;
        var uploadToken = _state.BindUploadToken(c.Id, c.SubjectId);
        // AutosaveSec + MaxFileMb theo môn (mặc định 60 s / 50 MB khi chưa đặt).
        var autosaveSec = subject.AutosaveSec <= 0 ? AnswerGraceSeconds : subject.AutosaveSec;
        var maxFileMb = subject.MaxFileMb <= 0 ? 50 : subject.MaxFileMb;
        return new PracticalSessionDto(uploadToken, autosaveSec, maxFileMb, PracticalDefaults.ParseIgnore(subject.IgnorePatterns),
            folders, PracticalDefaults.EffectiveBlacklist(subject.AllowedApps));
    }

    private static string? DescribeAnswer(ZalbeTra.Server.Core.Content.QuestionRecord q, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (q.Type == QuestionType.FillText)
            return ScoringService.FillAnswerText(q, text);
        var ids = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var v) ? v : -1).ToHashSet();
        return string.Join(", ", q.Answers.Where(a => ids.Contains(a.Id)).Select(a => StripHtml(a.Html)));
    }

    private static string DescribeCorrect(ZalbeTra.Server.Core.Content.QuestionRecord q)
    {
        return string.Join(q.Type == QuestionType.FillText ? "; " : ", ",
            q.Answers.Where(a => a.IsCorrected).Select(a => StripHtml(a.Html)));
    }

    private static string StripHtml(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        var noTags = System.Text.RegularExpressions.Regex.Replace(html, "<.*?>", "");
        return WebUtility.HtmlDecode(noTags).Trim();
    }

    private bool TryGetWritableCandidate(out long candidateId, out string? rejected)
    {
        rejected = "no-session";
        if (!_state.TryGetSessionCandidate(Context.ConnectionId, out candidateId)
            || !_state.IsActiveSession(Context.ConnectionId, candidateId)
            || !_catalog.CandidatesById.TryGetValue(candidateId, out var cand))
            return false;
        rejected = "closed";
        if (_catalog.SubjectFor(cand) is not { } subject || cand.Status is "Suspension" or "Finished")
            return false;
        var deadline = subject.Time with
        {
            ExtraSeconds = subject.Time.ExtraSeconds + cand.ExtraSeconds + AnswerGraceSeconds
        };
        rejected = "expired";
        return !SubjectClock.IsExpired(deadline, cand.StartUtc, _clock.UtcNow) ? (rejected = null) == null : false;
    }

    /// <summary>Autosave một câu — buffer memory + persist async qua queue, trả seq để client cập nhật last-seq.</summary>
    public Task<AnswerAck> SubmitAnswer(AnswerDto dto)
    {
        if (!TryGetWritableCandidate(out var candidateId, out var rejected))
        {
            if (!_state.InsecureTestMode)
                return Task.FromResult(new AnswerAck(0, false));
            candidateId = _state.TryGetSessionCandidate(Context.ConnectionId, out var pinnedId) ? pinnedId : dto.CandidateId;
        }
        if (!_queue.TryReserveAnswers(2))
            return Task.FromResult(new AnswerAck(0, false));
        var n = 0;
        try
        {
            var (seq, changed) = _state.UpsertAnswer(candidateId, dto.QuestionId, dto.AnswersText, dto.ClientSeq);
            n = EnqueueAnswer(candidateId, dto, changed);
            return Task.FromResult(new AnswerAck(seq, true));
        }
        finally { _queue.Release(2 - n); }
    }

    /// <summary>Autosave đa ô (phút cuối) — MỘT message + ack gộp; mỗi entry vẫn là một dòng ledger.</summary>
    public Task<BatchAck> SubmitAnswerBatch(IReadOnlyList<AnswerDto> answers)
    {
        var passed = TryGetWritableCandidate(out var candidateId, out var rejected);
        if (!passed)
        {
            if (!_state.InsecureTestMode)
                return Task.FromResult(new BatchAck(0, 0, 0, rejected));
            if (_state.TryGetSessionCandidate(Context.ConnectionId, out var pinnedId))
            {
                candidateId = pinnedId;
                passed = true;
            }
        }
        var need = answers.Count * 2;
        var n = 0;
        if (!_queue.TryReserveAnswers(need))
            return Task.FromResult(new BatchAck(0, 0, QueueBusyRetryAfterMs, null));
        try
        {
            long lastSeq = 0;
            var applied = 0;
            foreach (var a in answers)
            {
                var cid = passed ? candidateId : a.CandidateId;
                var (seq, changed) = _state.UpsertAnswer(cid, a.QuestionId, a.AnswersText, a.ClientSeq);
                lastSeq = seq;
                if (changed) applied++;
                n += EnqueueAnswer(cid, a, changed);
            }
            return Task.FromResult(new BatchAck(lastSeq, applied, 0, null));
        }
        finally { _queue.Release(need - n); }
    }

    private int EnqueueAnswer(long candidateId, AnswerDto dto, bool changed)
    {
        if (!changed) return 0;
        var now = _clock.UtcNow;
        var attempt = _state.CurrentAttempt(candidateId);
        _queue.EnqueueReserved(new AnswerUpserted(candidateId, dto.QuestionId, dto.AnswersText, dto.ClientSeq, now));
        _queue.EnqueueReserved(new AnswerLogged(candidateId, dto.QuestionId, dto.AnswersText, dto.ClientSeq, attempt, now));
        return 2;
    }

    /// <summary>Nộp bài — chấm điểm rồi kết thúc phiên thi.</summary>
    public Task<SubmitExamResult> SubmitExam()
    {
        if (!_state.TryGetSessionCandidate(Context.ConnectionId, out var cid) ||
            !_state.IsActiveSession(Context.ConnectionId, cid) ||
            !_catalog.CandidatesById.TryGetValue(cid, out var cand))
        {
            return Task.FromResult(new SubmitExamResult(false, 0, 0, 0, 0, 0));
        }
        var answers = ExamServer.AnswersForView(_state, _repo, cid);
        var (raw, rawMax) = ZalbeTra.Server.Core.Scoring.ScoringService.GradeAll(cand, answers, _catalog);
        var subject = _catalog.SubjectFor(cand);
        var (converted, max, percent) = ScoreFormula.Evaluate(raw, rawMax, subject);
        var finishedUtc = _clock.UtcNow;
        // TryFinalize chỉ chốt Finished một lần; ghi trên reference hiện tại trong catalog.
        if (_state.TryFinalize(() => _catalog.CandidatesById.GetValueOrDefault(cid), cur =>
        {
            cur.Status = "Finished";
            cur.Score = converted;
            cur.RawScore = raw;
            cur.RawMax = rawMax;
            cur.Percent = percent;
            cur.FinishedUtc = finishedUtc;
            _queue.TryEnqueue(new CandidateFinished(cid, converted, finishedUtc, raw, rawMax, percent));
        }))
        {
            _state.Log($"Nộp bài: {cand.Sbd} — quy đổi {converted}/{max} (thô {raw}/{rawMax})");
            _state.NotifyFinalized(cid);
        }
        _state.RemoveExitRequest(cid);
        return Task.FromResult(new SubmitExamResult(true, converted, max, raw, rawMax, percent));
    }

    /// <summary>Thí sinh xin thoát giữa chừng → ghi xin thoát, chờ giám thị duyệt.</summary>
    public Task RequestExit()
    {
        if (_state.TryGetSessionCandidate(Context.ConnectionId, out var cid)
            && _catalog.CandidatesById.TryGetValue(cid, out var c))
        {
            _state.AddExitRequest(cid);
            _state.Log($"Xin thoát: {c.Sbd} — {c.FullName} (chờ giám thị duyệt).");
        }
        return Task.CompletedTask;
    }

    public Task CancelExit()
    {
        if (_state.TryGetSessionCandidate(Context.ConnectionId, out var cid)) _state.RemoveExitRequest(cid);
        return Task.CompletedTask;
    }

    /// <summary>Thí sinh bỏ đợi xin đổi máy.</summary>
    public Task CancelSwitch(int subjectId)
    {
        if (_state.TryGetAuthStudent(Context.ConnectionId, out var studentId)
            && _catalog.CandidateFor(studentId, subjectId) is { } c)
            _state.RemoveSwitchRequest(c.Id);
        return Task.CompletedTask;
    }

    public override Task OnConnectedAsync()
    {
        _state.Log("Kết nối mới: " + Context.ConnectionId[..8]);
        return base.OnConnectedAsync();
    }

    /// <summary>Bảng số liệu thiết bị: client đẩy khi vào thi.</summary>
    public void ReportMachine(MachineReportDto report) =>
        _state.SetMachineReport(Context.ConnectionId, report);

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        _state.MarkMachineOffline(Context.ConnectionId);
        _state.UnbindSession(Context.ConnectionId);
        _state.UnbindAuth(Context.ConnectionId);
        _state.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    private ZalbeTra.Shared.Exam.ResultQuestionDto BuildResultNode(
        ZalbeTra.Server.Core.Content.CandidateRecord c,
        ZalbeTra.Server.Core.Content.QuestionRecord q,
        string? partScore,
        in IReadOnlyDictionary<int, string> answers,
        ref double total, ref double max, ref int answered, ref int leafCount, bool showAnswers)
    {
        var children = _catalog.ChildrenOf(q.Id);
        if (children.Count > 0)
        {
            // Group: cộng điểm con của chính nó; trả tiêu đề + các con lồng nhau.
            var myNumber = leafCount + 1;
            var sub = new List<ResultQuestionDto>();
            double subScore = 0, subMax = 0;
            var groupHtml = q.Html ?? "";
            foreach (var child in children)
            {
                var node = BuildResultNode(c, child, partScore, in answers, ref total, ref max, ref answered, ref leafCount, showAnswers);
                sub.Add(node);
                subScore += node.Score;
                subMax += node.MaxScore;
                groupHtml = ZalbeTra.Shared.Exam.HtmlTokens.ReplaceCodeWithNumber(groupHtml, child.Code, node.Number);
            }
            return new ResultQuestionDto(myNumber, q.Type, groupHtml, null, null, subScore, subMax, false, false, sub);
        }

        var number = ++leafCount;
        answers.TryGetValue(q.Id, out var myAnswer);
        if (!string.IsNullOrWhiteSpace(myAnswer)) answered++;
        var isAutoGraded = q.Type <= QuestionType.FillText || q.Type == QuestionType.Choices;
        var s = ScoringService.Grade(q, myAnswer, partScore, _catalog.ManualScore(c.Id, q.Id));
        total += s;
        var maxScore = ScoringService.MaxScore(q, partScore);
        max += maxScore;
        // Đáp án đúng chỉ hiện ở chế độ Xem đáp án (3).
        return new ResultQuestionDto(number, q.Type, q.Html, DescribeAnswer(q, myAnswer),
            showAnswers ? DescribeCorrect(q) : null,
            s, maxScore,
            isAutoGraded && maxScore > 0 && s >= maxScore, isAutoGraded, null);
    }
}
