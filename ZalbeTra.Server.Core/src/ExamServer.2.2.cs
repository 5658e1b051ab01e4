using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Grading;
using ZalbeTra.Server.Core.Notifications;
using ZalbeTra.Server.Core.Offline;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared.Dtos;
using ZalbeTra.Shared.Live;
using QuestDto = ZalbeTra.Shared.Dtos.Question;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// Chốt "giờ vào môn muộn nhất" cho 1 môn trong chế độ chung phòng: cập nhật DB + RAM ngay,
    /// không reload catalog nên không cắt phiên làm bài của thí sinh đang online.
    /// (Đồng bộ — chỉ ghi DB online + biến RAM.)
    /// </summary>
    public void SetSubjectLatestJoin(int subjectId, DateTime? latestJoinUtc)
    {
        // Without a catalog, or for an unknown subject, the call does nothing.
        if (_catalog is null || !_catalog.Subjects.TryGetValue(subjectId, out var s)) return;
        // Only RAM and the queue are touched; the catalog is not reloaded, so online sessions
        // continue.
        s.LatestJoinUtc = latestJoinUtc;
        // The queue may be null, in which case only RAM changes. Status and extra seconds are
        // resent alongside the new time.
        _queue?.TryEnqueue(new SubjectUpdated(subjectId, s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc));
        // A null time logs an empty clock value.
        State.Log($"Chốt giờ vào môn '{s.Title}': {latestJoinUtc?.ToLocalTime():HH:mm:ss}");
    }

    // ----------------------------------------------------------------------
    // Candidate commands
    // ----------------------------------------------------------------------

    async Task SendCandidateCommandAsync(long candidateId, string method, string payload)
    {
        if (_hubContext is null) return;
        // Offline candidates get the command stored and delivered when they return. Without a hub
        // context, the command is neither sent nor stored.
        if (State.IsOnline(candidateId))
            await _hubContext.Clients.Group(CandidateGroup(candidateId)).SendAsync(method, payload);
        else
            State.EnqueueCommand(candidateId, method, payload);
    }

    public Task ForceCollectCandidateAsync(long candidateId,
        string reason = "Giám thị thu bài")
    {
        return SendCandidateCommandAsync(candidateId, "ForceCollect", reason);
    }

    public Task MessageCandidateAsync(long candidateId, string text)
    {
        return SendCandidateCommandAsync(candidateId, "Message", text);
    }

    /// <summary>Điểm hiện tại của thí sinh (theo đáp án hiện có) — dùng để chốt điểm khi dừng thi.</summary>
    (double raw, double rawMax) GradeCurrent(CandidateRecord c)
    {
        // With no catalog, the result is (0, 0).
        if (_catalog is null) return (0, 0);
        var answers = AnswersForView(State, _repo, c.Id);
        return ZalbeTra.Server.Core.Scoring.ScoringService.GradeAll(c, answers, _catalog);
    }

    public async Task ApplyPenaltyAsync(long candidateId, int penaltyPercent,
        string reason = "")
    {
        // Unknown candidates are ignored, and no message is sent.
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        // KỶ LUẬT = chỉ ghi mức trừ %: KHÔNG chạm điểm đã chấm. Chấm xong mới kỷ luật thì hiệu lực
        // ngay, không phải chấm lại.
        int level = Math.Clamp(Math.Max(c.Penalty, penaltyPercent), 0, 100);
        c.Penalty = level;
        if (!string.IsNullOrWhiteSpace(reason))
            c.PenaltyReason = reason.Trim();
        _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, level, c.PenaltyReason, c.Status));
        // A level of 50 or more is worded as "Cảnh cáo"; anything lower is worded as "Khiển
        // trách".
        string label = level >= 50 ? "Cảnh cáo" : "Khiển trách";
        string message = $"{label} vi phạm quy chế: trừ {level}% điểm."
            + (string.IsNullOrWhiteSpace(reason) ? "" : " Lý do: " + reason.Trim());
        await MessageCandidateAsync(candidateId, message);
        await NotifyMySubjectsChangedAsync(candidateId);
        State.Log($"Xử lý vi phạm {c.Sbd}: trừ {level}% điểm." + (string.IsNullOrWhiteSpace(reason) ? "" : $" ({reason.Trim()})"));
    }

    public async Task ApplyPenaltyAsync(IEnumerable<long> ids, int penaltyPercent,
        string reason = "")
    {
        // Candidates are processed one by one, in order. Each is awaited, so messages go out
        // sequentially.
        foreach (long id in ids)
            await ApplyPenaltyAsync(id, penaltyPercent, reason);
    }

    /// <summary>Bỏ xử lý vi phạm: về trạng thái chưa bị ký luật (trừ % = 0). Nếu đang bị đình chỉ thì cho thi lại
    /// (Testing nếu đã bắt đầu, còn lại NotLogin) và bỏ điểm cũ.</summary>
    public void ClearPenalty(long candidateId)
    {
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        bool wasSuspended = c.Status == "Suspension";
        c.Penalty = 0;
        c.PenaltyReason = null;
        if (wasSuspended)
        {
            // A lifted suspension goes back to Testing if the candidate had started, otherwise to
            // NotLogin. The old result is dropped, so a later finish grades afresh.
            c.Status = c.StartUtc.HasValue ? "Testing" : "NotLogin";
            c.Score = null; c.RawScore = null; c.RawMax = null; c.Percent = null; c.FinishedUtc = null;
            // The queued update carries clearScore so the persisted result is nulled to match RAM.
            _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 0, null, c.Status,
                clearScore: true, score: null, rawScore: null, rawMax: null, percent: null, finishedUtc: null));
        }
        else if (_queue is not null)
        {
            _queue.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 0, null, c.Status));
        }
        // Not awaited, so the method stays synchronous.
        NotifyMySubjectsChangedAsync(candidateId); // fire-and-forget; ClearPenalty giữ sync
        State.Log($"Bỏ xử lý vi phạm {c.Sbd} — về không vi phạm.");
    }

    /// <summary>DỪNG THI không xử lý vi phạm: chốt điểm theo bài ĐANG LÀM (chưa trừ % kỷ luật), gắn
    /// trạng thái Dừng thi (Suspension) để loại khỏi chấm điểm về sau, và thu bài
    /// ngay (nếu online) để thí sinh không làm tiếp. Khác kỷ luật (khiển trách/cảnh cáo/đình chỉ
    /// trừ % công bố): đây dùng khi "ngừng thi, dừng bài bình thường" — không kỷ luật.</summary>
    public async Task StopCandidateNoPenaltyAsync(long candidateId, string reason = "Giám thị dừng thi")
    {
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        var subject = _catalog.SubjectFor(c);
        // Candidates already Finished or Suspension, or with no subject, keep their existing
        // score. They still receive the collect command below.
        if (c.Status != "Finished" && c.Status != "Suspension" && subject is not null)
        {
            // Grading uses the answers as they stand and applies no penalty percent. It runs
            // outside the finalize delegate, so the delegate only assigns precomputed values.
            var (raw, rawMax) = GradeCurrent(c); // chưa trừ penalty — chống chế độ dừng KHÔNG trừ
            double percent = ScoreFormula.Percent(raw, rawMax);
            double score = ScoreFormula.Converted(raw, rawMax, subject);
            var finishedUtc = DateTime.UtcNow;
            // Every result field is written inside one delegate. The finalized notification is
            // sent only when TryFinalize reports success.
            if (State.TryFinalize(
                    () => _catalog!.CandidatesById[candidateId],
                    cand =>
                    {
                        cand.Status = "Suspension";
                        cand.Score = score;
                        cand.RawScore = raw;
                        cand.RawMax = rawMax;
                        cand.Percent = percent;
                        cand.FinishedUtc = finishedUtc;
                        cand.UpdatedAt = DateTime.Now;
                    }))
            {
                State.NotifyFinalized(candidateId);
            }
        }
        // Sent in every case, so a client that is still open stops working. If the candidate is
        // offline, the command is queued.
        await SendCandidateCommandAsync(candidateId, "ForceCollect", reason);
        await NotifyMySubjectsChangedAsync(candidateId);
        State.Log($"Dừng thi (không trừ điểm) {c.Sbd} — chốt điểm gốc {c.Score}. {reason}");
    }

    public async Task StopCandidatesNoPenaltyAsync(IEnumerable<long> ids, string reason = "Giám thị dừng thi")
    {
        foreach (long id in ids)
            await StopCandidateNoPenaltyAsync(id, reason);
    }

    /// <summary>Cho phép thí sinh đăng nhập lại (thường sau sự cố mất phiên): trạng thái về Testing nếu đã
    /// bắt đầu, còn lại NotLogin; nếu đang bị đình chỉ thì bỏ kỷ luật và điểm cũ.</summary>
    public void ResetCandidate(long candidateId)
    {
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        bool wasSuspended = c.Status == "Suspension";
        string previousStatus = c.Status;
        // The status is reset whatever it was before. A queue entry is written only when the
        // candidate was suspended or the status actually changed.
        c.Status = c.StartUtc.HasValue ? "Testing" : "NotLogin";
        if (wasSuspended)
        {
            c.Penalty = 0;
            c.PenaltyReason = null;
            c.Score = null; c.RawScore = null; c.RawMax = null; c.Percent = null; c.FinishedUtc = null;
            _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 0, null, c.Status,
                clearScore: true, score: null, rawScore: null, rawMax: null, percent: null, finishedUtc: null));
        }
        else if (previousStatus != c.Status)
        {
            // The penalty is carried over unchanged; only the status differs.
            _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, c.Penalty, c.PenaltyReason, c.Status));
        }
        State.Log($"Cho phép {c.Sbd} đăng nhập lại.");
        // Not awaited, so the method stays synchronous.
        NotifyMySubjectsChangedAsync(candidateId);
    }

    /// <summary>XÓA BÀI & CHO LÀM LẠI: coi như thí sinh CHƯA BẮT ĐẦU — xóa sạch đáp án, kết quả,
    /// chấm tay, điểm, trừ %, kỷ luật (trạng thái về NotLogin). Gửi thông báo cho thí sinh
    /// (đang offline thì nhận khi quay lại). Lịch sử lần làm cũ được giữ ở log.</summary>
    public async Task RetakeCandidateAsync(long candidateId)
    {
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        // Answers are cleared in memory and the attempt counter is bumped before the DB attempt is
        // cleared. The returned counts are used only for the log line.
        int cleared = State.ClearAnswersFor(candidateId);
        int attempt = State.BumpAttempt(candidateId);
        // Status and StartUtc are both reset, so the next login starts a fresh attempt rather than
        // resuming.
        c.Status = "NotLogin"; // NHẢ luôn lượt thi cũ (đăng nhập vào app là bắt đầu lượt mới) — chứ không treo Testing ảo
        c.StartUtc = null;
        c.FinishedUtc = null;
        c.Score = null;
        c.RawScore = null;
        c.RawMax = null;
        c.Percent = null;
        c.Penalty = 0;
        c.PenaltyReason = null;
        // The matching keys are copied with ToList before removal, so the dictionary is not
        // changed while its keys are being enumerated.
        foreach (var key in _catalog.ManualScores.Keys.Where(k => k.candidateId == candidateId).ToList())
            _catalog.ManualScores.TryRemove(key, out _);
        if (_repo is not null)
            await _repo.ClearCandidateAttemptAsync(candidateId);
        await MessageCandidateAsync(candidateId,
            "Giám thị đã xóa bài làm. Bạn được làm lại từ đầu — vui lòng đăng nhập lại.");
        await NotifyMySubjectsChangedAsync(candidateId);
        State.Log($"Xóa bài & cho làm lại: {c.Sbd} — lần làm #{attempt} (xóa {cleared} đáp án, giữ nhật ký lần cũ).");
    }

    public async Task AddTimeToCandidatesAsync(IEnumerable<long> ids, int seconds)
    {
        foreach (long id in ids)
            await AddTimeToCandidateAsync(id, seconds);
    }

    public async Task ForceCollectCandidatesAsync(IEnumerable<long> ids,
        string reason = "Giám thị thu bài")
    {
        foreach (long id in ids)
            await ForceCollectCandidateAsync(id, reason);
    }

    public async Task MessageCandidatesAsync(IEnumerable<long> ids, string text)
    {
        foreach (long id in ids)
            await MessageCandidateAsync(id, text);
    }

    public async Task SuspendCandidatesAsync(IEnumerable<long> ids,
        string reason = "Vi phạm quy chế")
    {
        foreach (long id in ids)
            await SuspendCandidateAsync(id, reason);
    }

    public void ResetCandidates(IEnumerable<long> ids)
    {
        foreach (long id in ids)
            ResetCandidate(id);
    }

    public string ReleasePin(int subjectId)
    {
        // Returns an empty string when no export keys are configured.
        return _exportKeys?.DeriveReleasePin(subjectId) ?? "";
    }

    // ----------------------------------------------------------------------
    // Phiếu ra ngoài (exit slip)
    // ----------------------------------------------------------------------

    public IReadOnlyList<ExamExitRequest> ExitRequestsFor(int subjectId)
    {
        if (_catalog is null) return Array.Empty<ExamExitRequest>();
        var list = new List<ExamExitRequest>();
        // Requests whose candidate is unknown or belongs to another subject are skipped.
        foreach (long cid in State.ExitRequestIds)
        {
            if (_catalog.CandidatesById.TryGetValue(cid, out var c) && c.SubjectId == subjectId)
                list.Add(new ExamExitRequest(c.Id, c.Sbd, c.FullName, State.IsOnline(c.Id)));
        }
        // Sorted by SBD ignoring case, so "a01" and "A01" sort together.
        return list.OrderBy(r => r.Sbd, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task ApproveExitAsync(long candidateId)
    {
        // The request is removed even if the candidate is not bound to any machine.
        State.RemoveExitRequest(candidateId);
        // When the catalog is missing or the id is unknown, the log shows the raw id instead of
        // the SBD.
        string sbd = _catalog?.CandidatesById.TryGetValue(candidateId, out var c) == true ? c!.Sbd : candidateId.ToString();
        // Duyệt phiếu = cho thoát ngoài: nhả máy nhưng CHƯA nộp bài — thí sinh đăng
        // nhập lại ở máy khác là tiếp tục cái bài dở.
        string? connId = State.ForceUnbindActive(candidateId);
        if (connId is not null && _hubContext is not null)
            await _hubContext.Clients.Client(connId).SendAsync("ExitApproved", "Giám thị đã đồng ý cho bạn thoát.");
        State.Log("Duyệt thoát (nhả máy, chưa nộp): " + sbd + ".");
    }

    public async Task ApproveExitAsync(IEnumerable<long> ids)
    {
        foreach (long id in ids) await ApproveExitAsync(id);
    }

    // ----------------------------------------------------------------------
    // Yêu cầu đổi máy
    // ----------------------------------------------------------------------

    public IReadOnlyList<ExamSwitchRequest> SwitchRequestsFor(int subjectId)
    {
        if (_catalog is null) return Array.Empty<ExamSwitchRequest>();
        var list = new List<ExamSwitchRequest>();
        foreach (long cid in State.SwitchRequestIds)
        {
            if (_catalog.CandidatesById.TryGetValue(cid, out var c) && c.SubjectId == subjectId)
                if (State.TryGetSwitchRequest(cid, out var r))
                    list.Add(new ExamSwitchRequest(c.Id, c.Sbd, c.FullName, r.FromMachine, r.ToMachine));
        }
        return list.OrderBy(r => r.Sbd, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task ApproveSwitchAsync(long candidateId)
    {
        string sbd = _catalog?.CandidatesById.TryGetValue(candidateId, out var c) == true ? c!.Sbd : candidateId.ToString();
        // The machine is unbound before the request is removed. The old machine receives
        // SessionTakenOver, not ExitApproved.
        string? connId = State.ForceUnbindActive(candidateId);
        State.RemoveSwitchRequest(candidateId);
        if (connId is not null && _hubContext is not null)
            await _hubContext.Clients.Client(connId).SendAsync("SessionTakenOver", "Giám thị đã cho bạn chuyển sang máy khác. Máy này đã khóa.");
        State.Log("Duyệt đổi máy: " + sbd + ".");
    }

    public async Task ApproveSwitchAsync(IEnumerable<long> ids)
    {
        foreach (long id in ids) await ApproveSwitchAsync(id);
    }

    public void RejectSwitch(long candidateId)
    {
        // If no switch request exists, `r` is the default value, and its ToClientId is still
        // passed along.
        State.TryGetSwitchRequest(candidateId, out var r);
        State.MarkSwitchDenied(candidateId, r.ToClientId);
        string sbd = _catalog?.CandidatesById.TryGetValue(candidateId, out var c) == true ? c!.Sbd : candidateId.ToString();
        State.Log("Từ chối đổi máy: " + sbd + ".");
    }

    /// <summary>Giám thị: đánh dấu vắng thi cho các thí sinh chỉ định.</summary>
    public void MarkAbsent(IEnumerable<long> ids)
    {
        if (_catalog is null) return;
        foreach (long id in ids)
        {
            // The status changes in RAM and is queued for storage; unknown ids are skipped.
            if (_catalog.CandidatesById.TryGetValue(id, out var c))
            {
                c.Status = "Absent";
                _queue?.TryEnqueue(new CandidatePenaltyUpdated(id, c.Penalty, c.PenaltyReason, c.Status));
            }
        }
    }

    /// <summary>Import thí sinh từ file Excel mẫu (2 cột: <c>SBD</c> | <c>Họ tên</c>) vào môn
    /// chỉ định. TestID = 0.</summary>
    public async Task<ImportResult> ImportCandidatesFromExcelAsync(string path, int subjectId)
    {
        // Without a repository, nothing is read and an all-zero result is returned.
        if (_repo is null) return new ImportResult(0, 0, 0, 0);
        int testId = 0;
        // Rows with fewer than two cells or a blank SBD are skipped, and both cells are trimmed.
        // Every imported candidate gets test id 0.
        var rows = ExcelHelper.ReadGrid(path)
            .Where(r => r.Length >= 2 && !string.IsNullOrWhiteSpace(r[0]))
            .Select(r => new NewCandidate(r[0].Trim(), r[1].Trim(), subjectId, testId))
            .ToList();
        var res = await _repo.ImportCandidatesAsync(rows);
        // Reloads the catalog so the new candidates appear in RAM. SetSubjectLatestJoin
        // deliberately avoids this kind of reload.
        await ReloadAsync();
        return res;
    }

    /// <summary>Danh sách thí sinh kèm số môn tham gia/số bị phạt (cho trang quản lý mật khẩu).</summary>
    public Task<IReadOnlyList<StudentStatRow>> GetStudentsWithStatsAsync()
        => _repo?.GetStudentsWithStatsAsync() ?? Task.FromResult<IReadOnlyList<StudentStatRow>>(Array.Empty<StudentStatRow>());

    /// <summary>Đặt mật khẩu login cho một thí sinh (lưu DB rồi nạp lại dữ liệu).</summary>
    public async Task SetStudentPasswordAsync(int studentId, string password)
    {
        if (_repo is null) return;
        await _repo.SetStudentPasswordAsync(studentId, password);
        await ReloadAsync();
    }

    /// <summary>Đặt mật khẩu mặc định = chính SBD cho mọi thí sinh (tùy chọn: chỉ những người đang trống).</summary>
    public async Task<int> SetDefaultPasswordsToCodeAsync(bool overwrite)
    {
        if (_repo is null) return 0;
        // When overwrite is false, only students with an empty password are changed. The count
        // comes from the repository.
        int n = await _repo.SetDefaultPasswordsToCodeAsync(overwrite);
        await ReloadAsync();
        return n;
    }

    /// <summary>Đặt mật khẩu cho THEO FILTER (đánh dấu chọn trên lưới): Cố định / theo SBD / ngẫu nhiên <paramref name="randomLength"/> ký tự. <paramref name="overwrite"/>=false thì CHỈ áp cho người đang trống mật khẩu. Trả số thí sinh được đặt.</summary>
    public async Task<int> SetStudentsPasswordByModeAsync(IReadOnlyList<int> studentIds, PasswordMode mode, string? fixedValue, int randomLength, bool overwrite)
    {
        if (_repo is null) return 0;
        // Only student ids are passed; the candidate-id filter is null.
        int n = await _repo.ApplyPasswordModeAsync(mode, fixedValue, randomLength, overwrite, studentIds, null);
        await ReloadAsync();
        return n;
    }

    /// <summary>Đặt mật khẩu cho các thí sinh TRONG MÔN (theo id candidate đang chọn). Trả số thí sinh được đặt.</summary>
    public async Task<int> SetCandidatesPasswordByModeAsync(IReadOnlyList<long> candidateIds, PasswordMode mode, string? fixedValue, int randomLength)
    {
        // An empty selection returns 0 without touching the DB or reloading.
        if (_repo is null || candidateIds.Count == 0) return 0;
        // Overwrite is always true here, so existing passwords of the selected candidates are
        // replaced.
        int n = await _repo.ApplyPasswordModeAsync(mode, fixedValue, randomLength, true, null, candidateIds);
        await ReloadAsync();
        return n;
    }

    // ---------------------------------------------------------------- cấu hình kết quả & chiết khấu

    /// <summary>Giám thị đổi điểm đạt / mức được xem điểm / thang điểm của môn (ghi DB + RAM).</summary>
    public async Task UpdateSubjectResultConfigAsync(int subjectId, double passScore, int viewScore, double maxScore)
    {
        if (_repo is null) return;
        var s = Subject(subjectId);
        // The scale is compared before the DB write and reload, while `s` still holds the old
        // value. A missing subject counts as a change, so the regrade still runs.
        bool scaleChanged = s is null || s.MaxScore != maxScore;
        await _repo.UpdateSubjectResultConfigAsync(subjectId, passScore, viewScore, maxScore);
        await ReloadAsync();
        if (scaleChanged)
            await RegradeFinishedWhereAsync(c => c.SubjectId == subjectId);
    }

    /// <summary>Tinh chỉnh thang điểm & làm tròn của môn: điểm tối đa + kiểu làm tròn + số chữ số.
    /// Ghi DB + RAM.</summary>
    public async Task UpdateSubjectScoreFormulaAsync(int subjectId, double maxScore, int roundRule, int roundDigit)
    {
        if (_repo is null) return;
        var s = Subject(subjectId);
        // Any of the three formula inputs changing triggers a regrade. The comparison must happen
        // before the reload, for the same reason as in the result-config method.
        bool formulaChanged = s is null || s.MaxScore != maxScore || s.RoundRule != roundRule || s.RoundDigit != roundDigit;
        await _repo.UpdateSubjectScoreFormulaAsync(subjectId, maxScore, roundRule, roundDigit);
        await ReloadAsync();
        if (formulaChanged)
            await RegradeFinishedWhereAsync(c => c.SubjectId == subjectId);
        // The digit count is shown only for round rule 0.
        State.Log($"Cập nhật công thức điểm môn #{subjectId}: thang {maxScore:0.##}, làm tròn kiểu {roundRule}{(roundRule == 0 ? $" ({roundDigit} chữ số)" : "")}.");
    }

}
