/*
 * Serves the web operator console: it builds the per-subject view, produces printable reports,
 * starts or stops a whole subject, and applies actions to selected candidates. The Chief role sees
 * a whole subject, while other operators only reach candidates whose room passes InScope. Each
 * change checks role and scope, logs the operator's Label through State.Log, runs the server
 * operation, and then calls InvalidateOperateSnapshot so the next OperateSnapshot read reflects
 * it. All per-candidate actions go through OperateOnCandidatesAsync, which removes duplicate ids
 * and checks every id before any action runs.
 */
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Dashboard;
using ZalbeTra.Server.Core.Operate;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer
{
    /// <summary>Trạng thái rút gọn của một môn thi phía điều hành web.</summary>
    internal OperateSubjectState OperateSubject(OperatorIdentity who, int subjectId)
    {
        // Both the snapshot row and the catalog subject must exist. A null result means the caller
        // gets no view.
        var snapshot = OperateSnapshot();
        var row = snapshot.Subjects.FirstOrDefault(x => x.Id == subjectId);
        var subject = Subject(subjectId);
        if (row == null || subject == null) return null;

        var isChief = who.Role == OperatorRole.Chief;
        var candidates = snapshot.Candidates
            .Where(c => c.SubjectId == subjectId && InScope(who, c.RoomId)).ToList();
        // A non-chief operator with no candidates in their rooms gets the same null as for an
        // unknown subject. A chief still gets a state for a subject with zero candidates.
        if (!isChief && candidates.Count == 0) return null;

        // Exit and switch requests are limited to these ids, so an operator only sees requests
        // from their own rooms.
        var inScope = candidates.Select(c => c.Id).ToHashSet();
        // ExtraSeconds / 60 is integer division, so 150 seconds shows as 2 minutes. The final
        // score is only filled when a penalty above zero was applied.
        var cards = candidates.Select(c => new OperateCandidateDto(
                c.Id, c.Sbd, c.FullName, c.Code, c.RoomName, c.SlotName, c.SeatNo,
                c.TestName, CandidateStatusKey(c), c.AnsweredCount, c.QuestionCount,
                c.ExtraSeconds / 60, c.Penalty,
                c.Score.HasValue ? ScoreRounding.Format(c.Score.Value, c.ScoreDigits) : null,
                c.Penalty > 0 && c.FinalScore.HasValue
                    ? ScoreRounding.Format(c.FinalScore.Value, c.ScoreDigits) : null))
            .ToList();

        var exits = ExitRequestsFor(subjectId)
            .Where(r => inScope.Contains(r.Id))
            .Select(r => new OperateRequestDto(r.Id, r.Sbd, r.FullName, null, null))
            .ToList();
        var switches = SwitchRequestsFor(subjectId)
            .Where(r => inScope.Contains(r.Id))
            .Select(r => new OperateRequestDto(r.Id, r.Sbd, r.FullName, r.FromMachine, r.ToMachine))
            .ToList();

        // The gate is checked for everyone, but only a chief gets the start flag and the reason.
        // Starting is offered only when the gate passes and the subject is not already "Testing".
        var gate = CanStartSubject(subjectId);
        // The prefetch note appears only for a chief while the subject is in "Prepare", for
        // example "12/30 máy" when 12 of 30 candidate machines are ready.
        var note = isChief && row.Status == "Prepare" && candidates.Count > 0
            ? $"Tài nguyên đã tải sẵn: {row.PrefetchReady}/{candidates.Count} máy" : "";
        return new OperateSubjectState(
            ToSubjectDto(row, candidates),
            isChief,
            isChief && gate.Ok && row.Status != "Testing",
            isChief && !gate.Ok ? gate.Reason : "",
            subject.KioskMode,
            subject.KioskMode ? ReleasePin(subjectId) : "",
            note,
            cards, exits, switches);
    }

    /// <summary>
    /// A candidate who is "Testing" but offline becomes "Discon", and a "NotLogin" candidate who is
    /// online becomes "Waiting". Every other status passes through unchanged.
    /// </summary>
    private static string CandidateStatusKey(DashboardCandidate c) =>
        c.Status switch
        {
            // «Chờ phản hồi» theo đúng định nghĩa client: Testing + không online.
            "Testing" => c.Online ? "Testing" : "Discon",
            _ => c.Status == "NotLogin" && c.Online ? "Waiting" : c.Status,
        };

    /// <summary>Dựng báo cáo trên máy chủ. Được host nối vào; thiếu nó thì web trả lỗi.</summary>
    public Func<OperateReportRequest, OperateReportResult> OperateReportProvider { get; set; }

    /// <summary>In báo cáo cho dữ liệu trên máy chạy exam-server.</summary>
    internal OperateReportResult OperateReport(
        OperatorIdentity who, string kind, int subjectId, IReadOnlyList<long> ids)
    {
        // Without a loaded catalog the request fails with the same "subject not found" message.
        var subject = _catalog == null ? null : Subject(subjectId);
        if (subject == null) return new OperateReportResult(false, "Không tìm thấy môn thi.", "");
        if (!OperateReportKinds.IsKnown(kind))
            return new OperateReportResult(false, "Loại báo cáo không hợp lệ.", "");

        var isChief = who.Role == OperatorRole.Chief;
        // The whole-subject "stats" report is refused for non-chief roles before scope is even
        // computed.
        if (kind == "stats" && !isChief)
            return new OperateReportResult(false, "Thống kê cả môn chỉ dành cho điều hành chung.", "");
        var inScope = _catalog.CandidatesById.Values
            .Where(c => c.SubjectId == subjectId && InScope(who, c.RoomId)).ToList();
        if (!isChief && inScope.Count == 0)
            return new OperateReportResult(false, "Môn này không có thí sinh trong phạm vi của bạn.", "");

        // Danh sách thí sinh: rỗng = cả phạm vi, thứ tự SBD.
        var candidateIds = new List<long>();
        // Only "answer-sheet" fills candidateIds. Every other kind sends an empty list to the
        // provider.
        if (kind == "answer-sheet")
        {
            var allowed = inScope.Select(c => c.Id).ToHashSet();
            if (ids != null && ids.Count > 0)
            {
                // Duplicates are removed and the caller's order is kept. A single id outside the
                // allowed set rejects the whole request.
                candidateIds = ids.Distinct().ToList();
                if (candidateIds.Any(id => !allowed.Contains(id)))
                    return new OperateReportResult(false, "Có thí sinh không thuộc phạm vi của bạn.", "");
            }
            else
            {
                // Sorting uses ordinal case-insensitive comparison on Sbd, so "a01" and "A01" sort
                // together.
                candidateIds = inScope.OrderBy(c => c.Sbd, StringComparer.OrdinalIgnoreCase)
                    .Select(c => c.Id).ToList();
            }
        }

        // The provider is read once into a local, so the null check and the call use the same
        // delegate.
        var build = OperateReportProvider;
        if (build == null)
            return new OperateReportResult(false, "Máy chủ này chưa hỗ trợ in báo cáo qua trình duyệt.", "");
        State.Log($"[Điều hành web] {who.Label}: xem báo cáo {kind} môn '{subject.Title}'.");
        try
        {
            // A non-chief passes their own RoomName so the report is limited to that room. A chief
            // passes null.
            return build(new OperateReportRequest(kind, subjectId,
                isChief ? null : who.RoomName, candidateIds));
        }
        catch (Exception ex)
        {
            // The exception text goes only to the server log. The operator gets a generic message.
            State.Log($"[Điều hành web] Dựng báo cáo {kind} lỗi: {ex.Message}");
            return new OperateReportResult(false, "Không dựng được báo cáo. Hãy thử lại hoặc in trên máy chủ.", "");
        }
    }

    internal OperateResult OperateStartSubject(OperatorIdentity who, int subjectId)
    {
        // The checks run in order: role, existence, not already testing, then the start gate. Only
        // after all of them pass does StartSubject run.
        if (who.Role != OperatorRole.Chief)
            return new OperateResult(false, "Chỉ điều hành chung mới mở thi cho cả môn.");
        var subject = Subject(subjectId);
        if (subject == null) return new OperateResult(false, "Không tìm thấy môn thi.");
        if (subject.Status == "Testing") return new OperateResult(false, "Môn này đang thi.");
        var gate = CanStartSubject(subjectId);
        if (!gate.Ok) return new OperateResult(false, "Chưa thể bắt đầu: " + gate.Reason);
        State.Log($"[Điều hành web] {who.Label}: bắt đầu thi môn '{subject.Title}'.");
        StartSubject(subjectId);
        // The cached snapshot is dropped so the next OperateSubject call sees the new status.
        InvalidateOperateSnapshot();
        return new OperateResult(true, "Đã bắt đầu thi môn " + subject.Title + ".");
    }

    internal async Task<OperateResult> OperateStopSubjectAsync(OperatorIdentity who, int subjectId)
    {
        if (who.Role != OperatorRole.Chief)
            return new OperateResult(false, "Chỉ điều hành chung mới thu bài cả môn.");
        var subject = Subject(subjectId);
        if (subject == null) return new OperateResult(false, "Không tìm thấy môn thi.");
        if (subject.Status != "Testing")
            return new OperateResult(false, "Môn này không ở trạng thái đang thi.");
        State.Log($"[Điều hành web] {who.Label}: thu bài môn '{subject.Title}'.");
        // The stop is awaited before the snapshot is invalidated, so the next read shows
        // candidates after collection.
        await StopSubjectAsync(subjectId, "Điều hành thu bài");
        InvalidateOperateSnapshot();
        return new OperateResult(true, "Đã thu bài môn " + subject.Title + ".");
    }

    private async Task<OperateResult> OperateOnCandidatesAsync(
        OperatorIdentity who, IReadOnlyList<long> ids, string action,
        Func<List<long>, Task> run, Func<long, bool> extraCheck = null)
    {
        if (_catalog == null) return new OperateResult(false, "Kỳ thi chưa sẵn sàng.");
        if (ids == null || ids.Count == 0) return new OperateResult(false, "Chưa chọn thí sinh.");
        var list = ids.Distinct().ToList();
        // Validation is all-or-nothing. The first id that is unknown, out of scope, or fails
        // extraCheck aborts the call before run executes.
        foreach (var id in list)
        {
            if (!_catalog.CandidatesById.TryGetValue(id, out var c) || !InScope(who, c.RoomId))
                return new OperateResult(false, "Có thí sinh không thuộc phạm vi của bạn.");
            // extraCheck is used by the approve and reject actions to require that a request is
            // still pending.
            if (extraCheck != null && !extraCheck(id))
                return new OperateResult(false, "Yêu cầu này không còn chờ duyệt.");
        }
        // The log line is written before run executes, so it is recorded even if run throws.
        State.Log($"[Điều hành web] {who.Label}: {action} — {DescribeCandidates(list)}.");
        await run(list);
        InvalidateOperateSnapshot();
        return new OperateResult(true, $"{action}: {list.Count} thí sinh.");
    }

    /// <summary>Số báo danh để ghi vào log thì mới có ích; không tra được thì dùng mã.</summary>
    private string DescribeCandidates(List<long> ids)
    {
        // At most five entries are listed, using Sbd or the numeric id when the candidate is not
        // found. For example, 7 ids give "a, b, c, d, e và 2 thí sinh khác".
        var sample = string.Join(", ", ids.Take(5).Select(id =>
            _catalog != null && _catalog.CandidatesById.TryGetValue(id, out var c) ? c.Sbd : id.ToString()));
        return ids.Count <= 5 ? sample : $"{sample} và {ids.Count - 5} thí sinh khác";
    }

    internal Task<OperateResult> OperateAddTimeAsync(
        OperatorIdentity who, IReadOnlyList<long> ids, int minutes)
    {
        // Minutes must be nonzero and at most MaxAdjustMinutes in either direction. A negative
        // value subtracts time, and it is sent as seconds, so -5 becomes -300.
        if (minutes == 0 || Math.Abs(minutes) > MaxAdjustMinutes)
            return Task.FromResult(new OperateResult(false, $"Số phút phải từ 1 đến {MaxAdjustMinutes}."));
        var label = minutes > 0 ? $"Cộng {minutes} phút" : $"Trừ {-minutes} phút";
        return OperateOnCandidatesAsync(who, ids, label,
            list => AddTimeToCandidatesAsync(list, minutes * 60));
    }

    internal Task<OperateResult> OperateMessageAsync(
        OperatorIdentity who, IReadOnlyList<long> ids, string text)
    {
        // Null text counts as empty. Text longer than MaxMessageLength is cut rather than
        // rejected.
        var message = (text ?? "").Trim();
        if (message.Length == 0)
            return Task.FromResult(new OperateResult(false, "Chưa nhập nội dung tin nhắn."));
        if (message.Length > MaxMessageLength)
            message = message[..MaxMessageLength];
        return OperateOnCandidatesAsync(who, ids, "Nhắn tin",
            list => MessageCandidatesAsync(list, message));
    }

    internal Task<OperateResult> OperateForceCollectAsync(
        OperatorIdentity who, IReadOnlyList<long> ids)
        => OperateOnCandidatesAsync(who, ids, "Thu bài",
            list => ForceCollectCandidatesAsync(list, "Giám thị thu bài"));

    internal Task<OperateResult> OperateAllowReLoginAsync(
        OperatorIdentity who, IReadOnlyList<long> ids)
        => OperateOnCandidatesAsync(who, ids, "Cho vào lại", list =>
        {
            // ResetCandidates is synchronous, so its work is wrapped in a completed task to fit
            // the runner signature.
            ResetCandidates(list);
            return Task.CompletedTask;
        });

    internal Task<OperateResult> OperatePenaltyAsync(
        OperatorIdentity who, IReadOnlyList<long> ids, int percent)
    {
        // Only 25 and 50 are accepted. Each maps to its own label and is passed through as the
        // percent.
        if (percent != 25 && percent != 50)
            return Task.FromResult(new OperateResult(false, "Mức trừ điểm không hợp lệ."));
        var label = percent == 25 ? "Khiển trách (trừ 25%)" : "Cảnh cáo (trừ 50%)";
        return OperateOnCandidatesAsync(who, ids, label,
            list => ApplyPenaltyAsync(list, percent, ""));
    }

    internal Task<OperateResult> OperateStopNoPenaltyAsync(
        OperatorIdentity who, IReadOnlyList<long> ids)
        => OperateOnCandidatesAsync(who, ids, "Dừng thi không trừ điểm",
            list => StopCandidatesNoPenaltyAsync(list, "Giám thị dừng thi"));

    internal Task<OperateResult> OperateSuspendAsync(
        OperatorIdentity who, IReadOnlyList<long> ids)
        => OperateOnCandidatesAsync(who, ids, "Đình chỉ thi",
            list => SuspendCandidatesAsync(list, "Vi phạm quy chế"));

    internal Task<OperateResult> OperateApproveExitAsync(
        OperatorIdentity who, IReadOnlyList<long> ids)
        => OperateOnCandidatesAsync(who, ids, "Duyệt thoát",
            list => ApproveExitAsync(list),
            id => State.ExitRequestIds.Contains(id));

    internal Task<OperateResult> OperateApproveSwitchAsync(
        OperatorIdentity who, IReadOnlyList<long> ids)
        => OperateOnCandidatesAsync(who, ids, "Duyệt đổi máy",
            list => ApproveSwitchAsync(list),
            id => State.SwitchRequestIds.Contains(id));

    internal Task<OperateResult> OperateRejectSwitchAsync(
        OperatorIdentity who, long id)
        => OperateOnCandidatesAsync(who, new[] { id }, "Từ chối đổi máy",
            list =>
            {
                // Each rejection is synchronous and is applied one candidate at a time.
                foreach (var candidateId in list) RejectSwitch(candidateId);
                return Task.CompletedTask;
            },
            id => State.SwitchRequestIds.Contains(id));
}
