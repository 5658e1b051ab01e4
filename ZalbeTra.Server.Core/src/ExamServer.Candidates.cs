using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Offline;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Scoring;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
	/// <summary>
	/// Chốt giờ vào thi của môn (null = bỏ chốt). Lưu bằng PersistenceQueue, đồng thời cập nhật luôn
	/// cache đang mở.
	/// </summary>
	public void SetSubjectLatestJoin(int subjectId, DateTime? latestJoinUtc)
	{
		// An unknown subject or a missing catalog makes this a silent no-op. The cache is updated
		// before the write is queued.
		if (_catalog == null || !_catalog.Subjects.TryGetValue(subjectId, out var s)) return;
		s.LatestJoinUtc = latestJoinUtc;
		// The update carries the current status and extra seconds together with the new join time.
		_queue?.TryEnqueue(new SubjectUpdated(subjectId, s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc));
		State.Log($"Chốt giờ vào môn '{s.Title}': {latestJoinUtc?.ToLocalTime():HH:mm:ss}");
	}

	/// <summary>Gửi lệnh tới 1 thí sinh (qua SignalR nếu còn máy giữ phiên; không — đẩy vào hàng chờ, client tới sẽ nhận khi reconnect).</summary>
	private async Task SendCandidateCommandAsync(long candidateId, string method, string payload)
	{
		// Without a hub context the command is dropped, not queued.
		if (_hubContext == null) return;
		// Online candidates get the command immediately through their per-candidate group.
		// Otherwise it waits in the queue for the reconnect.
		if (State.IsOnline(candidateId))
			await _hubContext.Clients.Group(CandidateGroup(candidateId)).SendAsync(method, payload);
		else
			State.EnqueueCommand(candidateId, method, payload);
	}

	public Task ForceCollectCandidateAsync(long candidateId, string reason = "Giám thị thu bài")
		=> SendCandidateCommandAsync(candidateId, "ForceCollect", reason);

	public Task MessageCandidateAsync(long candidateId, string text)
		=> SendCandidateCommandAsync(candidateId, "Message", text);

	/// <summary>Chấm điểm theo bài giải NGAY LÚC NÀY (tách khỏi chốt ghi DB). raw/rawMax = tổng điểm đáp án đúng / tổng điểm trọng số.</summary>
	private (double raw, double rawMax) GradeCurrent(CandidateRecord c)
	{
		// With no catalog, this grades as (0, 0).
		if (_catalog == null) return (0, 0);
		var ans = AnswersForView(State, _repo, c.Id);
		return ScoringService.GradeAll(c, ans, _catalog);
	}

	/// <summary>Đặt (hoặc nâng) bậc trừ điểm cho 1 thí sinh — clamp 0..MaxWrongPenaltyEvery. Bỏ xử lý: <see cref="ClearPenalty"/>.</summary>
	public async Task ApplyPenaltyAsync(long candidateId, int penaltyPercent, string reason = "")
	{
		if (_catalog == null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
		// Math.Max keeps any level already applied, so a later, lower request never lowers it;
		// only ClearPenalty, ResetCandidate on a suspension, or RetakeCandidateAsync bring it back
		// to 0. For example, current 50 with request 25 stays 50, and request 75 raises it to 75,
		// within the clamp bounds.
		var level = Math.Clamp(Math.Max(c.Penalty, penaltyPercent), 0, MaxWrongPenaltyEvery); // không hạ bậc đã áp; 0..100%
		c.Penalty = level;
		if (!string.IsNullOrWhiteSpace(reason)) c.PenaltyReason = reason.Trim();
		// The write is queued before messaging, so the stored level does not depend on the
		// candidate being online. False leaves the stored score untouched.
		_queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, level, c.PenaltyReason, c.Status, false, null, null, null, null, null));
		// A level of 50 or more is labelled a warning. Anything lower, including 0, is labelled a
		// reprimand.
		var lvl = level >= 50 ? "Cảnh cáo" : "Khiển trách";
		var msg = $"{lvl} vi phạm quy chế: trừ {level}% điểm." + (string.IsNullOrWhiteSpace(reason) ? "" : $" Lý do: {reason.Trim()}");
		await MessageCandidateAsync(candidateId, msg);
		await NotifyMySubjectsChangedAsync(candidateId);
		State.Log($"Xử lý vi phạm {c.Sbd}: trừ {level}% điểm." + (string.IsNullOrWhiteSpace(reason) ? "" : $" ({reason.Trim()})"));
	}

	public async Task ApplyPenaltyAsync(IEnumerable<long> ids, int penaltyPercent, string reason = "")
	{
		foreach (var id in ids) await ApplyPenaltyAsync(id, penaltyPercent, reason);
	}

	/// <summary>
	/// Bỏ xử lý vi phạm: về KHÔNG vi phạm (Penalty = 0). Nếu đang đình chỉ → tình trạng về lại
	/// "Testing"/"NotLogin" và xóa điểm đã chốt.
	/// </summary>
	public void ClearPenalty(long candidateId)
	{
		if (_catalog == null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
		// Status is read before anything changes, because only a suspension carries a finalized
		// score that clearing must undo.
		var wasSuspended = c.Status == "Suspension";
		c.Penalty = 0; c.PenaltyReason = null;
		if (wasSuspended)
		{
			// Còn phiên thi (StartUtc) = đang làm, trở lại "Testing"; chưa vào thi = "NotLogin".
			c.Status = c.StartUtc.HasValue ? "Testing" : "NotLogin";
			// These fields are emptied to match the empty scores written by the queued update
			// below.
			c.Score = null; c.RawScore = null; c.RawMax = null; c.Percent = null; c.FinishedUtc = null;
			_queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 0, null, c.Status, true, null, null, null, null, null)); // ghi điểm rỗng xuống DB
		}
		else
			_queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 0, null, c.Status, false, null, null, null, null, null));
		NotifyMySubjectsChangedAsync(candidateId);
		State.Log($"Bỏ xử lý vi phạm {c.Sbd} — về không vi phạm.");
	}

	/// <summary>
	/// Dừng thi KHÔNG trừ điểm: cắt giờ + thu bài, nhưng CHẤM ĐIỂM gốc (chấm theo bài giải,
	/// không nhân hệ số vi phạm). Chốt 'Finished' + điểm gốc — KHÔNG set Penalty (≠ cảnh cáo/khiển trách).
	/// </summary>
	public async Task StopCandidateNoPenaltyAsync(long candidateId, string reason = "Giám thị dừng thi")
	{
		if (_catalog == null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
		var subj = _catalog.SubjectFor(c);
		// Finished and Suspension already hold a final score, and grading them here would
		// overwrite it. Without a subject nothing is graded, but ForceCollect is still sent.
		if (c.Status != "Finished" && c.Status != "Suspension" && subj != null)
		{
			// Grading happens outside TryFinalize, so the delegate only assigns values that were
			// already computed. NotifyFinalized runs only when TryFinalize reports that it did the
			// finalizing.
			var (raw, rawMax) = GradeCurrent(c);
			var percent = ScoreFormula.Percent(raw, rawMax);
			var score = ScoreFormula.Converted(raw, rawMax, subj); // không nhân hệ số vi phạm
			// A single timestamp is taken up front so FinishedUtc and the logged result refer to
			// the same moment.
			var finishedUtc = DateTime.UtcNow;
			if (State.TryFinalize(() => c, x =>
				{
					x.Score = score; x.RawScore = raw; x.RawMax = rawMax; x.Percent = percent;
					x.FinishedUtc = finishedUtc;
					x.Status = "Finished";
					_queue?.TryEnqueue(new CandidateFinished(candidateId, score, finishedUtc, raw, rawMax, percent));
				}))
				State.NotifyFinalized(candidateId);
		}
		// Sent whatever the status, so an already finished candidate is still collected. An
		// offline candidate gets it queued.
		await SendCandidateCommandAsync(candidateId, "ForceCollect", reason);
		await NotifyMySubjectsChangedAsync(candidateId);
		// For a candidate who was already finished, this logs the earlier score, not a new one.
		State.Log($"Dừng thi (không trừ điểm) {c.Sbd} — chốt điểm gốc {c.Score}. {reason}");
	}

	/// <summary>Dừng thi không trừ điểm cho nhiều thí sinh.</summary>
	public async Task StopCandidatesNoPenaltyAsync(IEnumerable<long> ids, string reason = "Giám thị dừng thi")
	{
		foreach (var id in ids) await StopCandidateNoPenaltyAsync(id, reason);
	}

	/// <summary>
	/// Cho thí sinh đăng nhập lại: hủy đình chỉ (bỏ trừ điểm, xóa điểm đã chốt). Còn phiên thi → về lại
	/// "Đang thi"; chưa vào thi → "Chưa đăng nhập".
	/// </summary>
	public void ResetCandidate(long candidateId)
	{
		if (_catalog == null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
		var wasSuspended = c.Status == "Suspension";
		var oldStatus = c.Status;
		// The status is recomputed for every prior status, including Finished and Absent. Only a
		// suspension also wipes the penalty and the scores. Other changes persist the existing
		// penalty unchanged.
		c.Status = c.StartUtc.HasValue ? "Testing" : "NotLogin"; // quay lại trạng thái truy xuất được
		if (wasSuspended)
		{
			c.Penalty = 0; c.PenaltyReason = null;
			c.Score = null; c.RawScore = null; c.RawMax = null; c.Percent = null;
			c.FinishedUtc = null;
			_queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, 0, null, c.Status, true, null, null, null, null, null)); // ghi điểm rỗng xuống DB
		}
		else if (oldStatus != c.Status)
			_queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, c.Penalty, c.PenaltyReason, c.Status, false, null, null, null, null, null));
		// The machine is released only when the candidate is offline. An online session keeps its
		// binding.
		State.ReleaseMachineIfOffline(candidateId); // trở thành "chưa đăng nhập" → máy cũ RÃ KHÓA (trả tự do)
		State.Log($"Cho phép {c.Sbd} đăng nhập lại.");
		NotifyMySubjectsChangedAsync(candidateId);
	}

	/// <summary>
	/// Làm lại từ đầu: xóa BÀI LÀM (đáp án + điểm) nhưng GIỮ NHẬT KÝ SỰ KIỆN (join/quit/bắt đầu/nộp) để
	/// TRẠM GIÁM SÁT biết thí sinh đã có lần "bắt đầu" — đếm lần bắt đầu = số lần thí sinh đã làm. Trả về
	/// trạng thái "chưa đăng nhập"; thí sinh phải đăng nhập lại mới được thi lại.
	/// </summary>
	public async Task RetakeCandidateAsync(long candidateId)
	{
		if (_catalog == null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
		// Xóa bài & giao dịch, đặt lại tiến độ & máy
		var cleared = State.ClearAnswersFor(candidateId);
		var attempt = State.BumpAttempt(candidateId);
		c.Status = "NotLogin"; c.StartUtc = null; c.FinishedUtc = null; c.Score = null;
		c.RawScore = null; c.RawMax = null; c.Percent = null; c.Penalty = 0; c.PenaltyReason = null;
		State.ReleaseMachineIfOffline(candidateId);
		// GIỮ NHẬT KÝ SỰ KIỆN (join/start/quit/finish) để trạm giám sát biết thí sinh đã có lần 'bắt đầu' — đếm lần bắt đầu = số lần thí sinh
		// đã làm; lần sau 'bắt đầu' (attempt + 1) là lần mới.
		foreach (var key in _catalog.ManualScores.Keys.Where(k => k.Item1 == candidateId).ToList())
			_catalog.ManualScores.TryRemove(key, out _);
		if (_repo != null) await _repo.ClearCandidateAttemptAsync(candidateId); // xóa bài làm & giao dịch; giữ nhật ký sự kiện
		await MessageCandidateAsync(candidateId, "Giám thị đã xóa bài làm. Bạn được làm lại từ đầu — vui lòng đăng nhập lại.");
		await NotifyMySubjectsChangedAsync(candidateId);
		// The attempt number is the value returned by BumpAttempt.
		State.Log($"Xóa bài & cho làm lại: {c.Sbd} — lần làm #{attempt} (xóa {cleared} đáp án, giữ nhật ký lần cũ).");
	}

	/// <summary>Cộng thời gian cho nhiều thí sinh.</summary>
	public async Task AddTimeToCandidatesAsync(IEnumerable<long> ids, int seconds)
	{
		foreach (var id in ids) await AddTimeToCandidateAsync(id, seconds);
	}

	/// <summary>Cưỡng chế thu bài cho nhiều thí sinh.</summary>
	public async Task ForceCollectCandidatesAsync(IEnumerable<long> ids, string reason = "Giám thị thu bài")
	{
		foreach (var id in ids) await ForceCollectCandidateAsync(id, reason);
	}

	/// <summary>Nhắn tin cho nhiều thí sinh.</summary>
	public async Task MessageCandidatesAsync(IEnumerable<long> ids, string text)
	{
		foreach (var id in ids) await MessageCandidateAsync(id, text);
	}

	/// <summary>Đình chỉ nhiều thí sinh.</summary>
	public async Task SuspendCandidatesAsync(IEnumerable<long> ids, string reason = "Vi phạm quy chế")
	{
		foreach (var id in ids) await SuspendCandidateAsync(id, reason);
	}

	/// <summary>Khôi phục phiên nhiều thí sinh.</summary>
	public void ResetCandidates(IEnumerable<long> ids)
	{
		foreach (var id in ids) ResetCandidate(id);
	}

	/// <summary>Mã nhả giấy thi của môn. Rỗng nếu server chưa mở cơ sở dữ liệu.</summary>
	public string ReleasePin(int subjectId) => _exportKeys?.DeriveReleasePin(subjectId) ?? "";

	/// <summary>Thí sinh đang có yêu cầu thoát — để giám thị biết trước khi duyệt.</summary>
	public IReadOnlyList<ExamExitRequest> ExitRequestsFor(int subjectId)
	{
		if (_catalog == null) return Array.Empty<ExamExitRequest>();

		var rows = new List<ExamExitRequest>();
		foreach (var cid in State.ExitRequestIds)
			if (_catalog.CandidatesById.TryGetValue(cid, out var c) && c.SubjectId == subjectId)
				rows.Add(new ExamExitRequest(c.Id, c.Sbd, c.FullName, State.IsOnline(c.Id)));
		// Ordinal case-insensitive sorting by Sbd gives a stable order whatever order the request
		// set is in.
		return rows.OrderBy(r => r.Sbd, StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>Duyệt thoát — nhả máy + cho thoát CHƯA NỘP: huỷ yêu cầu + đá phiên máy đang giữ và báo "ExitApproved" cho máy đó.</summary>
	public async Task ApproveExitAsync(long candidateId)
	{
		// The request is removed even when no machine is bound. In that case clientId is null and
		// no message is sent.
		State.RemoveExitRequest(candidateId);
		var sbd = _catalog?.CandidatesById.TryGetValue(candidateId, out var c) == true ? c.Sbd : candidateId.ToString();
		var clientId = State.ForceUnbindActive(candidateId);
		if (clientId != null && _hubContext != null)
			await _hubContext.Clients.Client(clientId).SendAsync("ExitApproved", "Giám thị đã đồng ý cho bạn thoát.");
		State.Log($"Duyệt thoát (nhả máy, chưa nộp): {sbd}.");
	}

	/// <summary>Duyệt thoát nhiều thí sinh.</summary>
	public async Task ApproveExitAsync(IEnumerable<long> ids)
	{
		foreach (var id in ids) await ApproveExitAsync(id);
	}

	/// <summary>Yêu cầu đổi máy đang chờ duyệt của môn.</summary>
	public IReadOnlyList<ExamSwitchRequest> SwitchRequestsFor(int subjectId)
	{
		if (_catalog == null) return Array.Empty<ExamSwitchRequest>();

		var rows = new List<ExamSwitchRequest>();
		foreach (var cid in State.SwitchRequestIds)
			if (_catalog.CandidatesById.TryGetValue(cid, out var c) && c.SubjectId == subjectId && State.TryGetSwitchRequest(cid, out var sw))
				rows.Add(new ExamSwitchRequest(c.Id, c.Sbd, c.FullName, sw.FromMachine, sw.ToMachine));
		return rows.OrderBy(r => r.Sbd, StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>Duyệt đổi máy — gỡ khóa máy NGAY + đá phiên máy cũ; thí sinh vào lại máy mới thi tiếp.</summary>
	public async Task ApproveSwitchAsync(long candidateId)
	{
		var sbd = _catalog?.CandidatesById.TryGetValue(candidateId, out var c) == true ? c.Sbd : candidateId.ToString();
		// The old machine is unbound before the request is removed. Only that old client receives
		// SessionTakenOver.
		var clientId = State.ForceUnbindActive(candidateId);
		State.RemoveSwitchRequest(candidateId);
		if (clientId != null && _hubContext != null)
			await _hubContext.Clients.Client(clientId).SendAsync("SessionTakenOver", "Giám thị đã cho bạn chuyển sang máy khác. Máy này đã khóa.");
		State.Log($"Duyệt đổi máy: {sbd}.");
	}

	/// <summary>Duyệt đổi máy nhiều thí sinh.</summary>
	public async Task ApproveSwitchAsync(IEnumerable<long> ids)
	{
		foreach (var id in ids) await ApproveSwitchAsync(id);
	}

	/// <summary>Từ chối yêu cầu đổi máy — ghi nhận từ chối theo máy xin.</summary>
	public void RejectSwitch(long candidateId)
	{
		if (!State.TryGetSwitchRequest(candidateId, out var sw)) return;
		// The denial is recorded against the requesting client id, ToClientId, not against the
		// candidate as a whole.
		State.MarkSwitchDenied(candidateId, sw.ToClientId);
		var sbd = _catalog?.CandidatesById.TryGetValue(candidateId, out var c) == true ? c.Sbd : candidateId.ToString();
		State.Log($"Từ chối đổi máy: {sbd}.");
	}

	/// <summary>Đánh dấu NHIỀU thí sinh vắng thi — chỉ đổi trạng thái (Absent).</summary>
	public void MarkAbsent(IEnumerable<long> ids)
	{
		if (_catalog == null) return;
		foreach (var id in ids)
			if (_catalog.CandidatesById.TryGetValue(id, out var c))
			{
				c.Status = "Absent";
				_queue?.TryEnqueue(new CandidatePenaltyUpdated(id, c.Penalty, c.PenaltyReason, c.Status, false, null, null, null, null, null));
			}
	}

	/// <summary>Nhập thí sinh từ Excel: cột 0 = số báo danh, cột 1 = họ tên.</summary>
	public async Task<ImportResult> ImportCandidatesFromExcelAsync(string path, int subjectId)
	{
		if (_repo == null) return new ImportResult(0, 0, 0, 0);
		var testId = 0;
		var items = ExcelHelper.ReadGrid(path, null, 2)
			.Where(r => r.Length >= 2 && !string.IsNullOrWhiteSpace(r[0]))
			.Select(r => new NewCandidate(r[0].Trim(), r[1].Trim(), subjectId, testId, null, null, null))
			.ToList();
		var res = await _repo.ImportCandidatesAsync(items);
		// The reload makes the cache see the imported rows. The repository's counts are returned
		// unchanged.
		await ReloadAsync();
		return res;
	}

	/// <summary>Học sinh + số kì thi đã/đang làm.</summary>
	public Task<IReadOnlyList<StudentStatRow>> GetStudentsWithStatsAsync()
		=> _repo != null ? _repo.GetStudentsWithStatsAsync() : Task.FromResult<IReadOnlyList<StudentStatRow>>(Array.Empty<StudentStatRow>());

	/// <summary>Đặt mật khẩu cho 1 học sinh rồi tải lại cơ sở dữ liệu.</summary>
	public async Task SetStudentPasswordAsync(int studentId, string password)
	{
		if (_repo == null) return;
		await _repo.SetStudentPasswordAsync(studentId, password);
		await ReloadAsync();
	}

	/// <summary>Đặt mật khẩu = mã học sinh cho mọi học sinh chưa có mật khẩu (hoặc ghi đè nếu overwrite).</summary>
	public async Task<int> SetDefaultPasswordsToCodeAsync(bool overwrite)
	{
		if (_repo == null) return 0;
		var n = await _repo.SetDefaultPasswordsToCodeAsync(overwrite);
		await ReloadAsync();
		return n;
	}

	/// <summary>Đặt mật khẩu theo MODE cho tập học sinh; overwrite false = chỉ đặt cho ô còn trống.</summary>
	public async Task<int> SetStudentsPasswordByModeAsync(IReadOnlyList<int> studentIds, PasswordMode mode, string fixedValue, int randomLength, bool overwrite)
	{
		if (_repo == null) return 0;
		var n = await _repo.ApplyPasswordModeAsync(mode, fixedValue, randomLength, overwrite, studentIds: studentIds);
		await ReloadAsync();
		return n;
	}

	/// <summary>Đặt mật khẩu theo MODE cho các thí sinh (luôn ghi đè) rồi tải lại cơ sở dữ liệu.</summary>
	public async Task<int> SetCandidatesPasswordByModeAsync(IReadOnlyList<long> candidateIds, PasswordMode mode, string fixedValue, int randomLength)
	{
		// An empty list returns 0 without touching the repository or reloading. This path always
		// overwrites existing passwords.
		if (_repo == null || candidateIds.Count == 0) return 0;
		var n = await _repo.ApplyPasswordModeAsync(mode, fixedValue, randomLength, true, candidateIds: candidateIds);
		await ReloadAsync();
		return n;
	}

	/// <summary>Cập nhật ngưỡng đậu, chế độ xem điểm và thang điểm của môn.</summary>
	public async Task UpdateSubjectResultConfigAsync(int subjectId, double passScore, int viewScore, double maxScore)
	{
		if (_repo == null) return;
		var s = Subject(subjectId);
		// The old MaxScore is read before ReloadAsync replaces the cache. An unknown subject
		// counts as changed, so finished papers are still regraded. The regrade runs after the
		// reload so it uses the new scale.
		var scaleChanged = s == null || s.MaxScore != maxScore;
		await _repo.UpdateSubjectResultConfigAsync(subjectId, passScore, viewScore, maxScore);
		await ReloadAsync();
		if (scaleChanged)
			await RegradeFinishedWhereAsync(c => c.SubjectId == subjectId); // đổi thang → bài đã chốt chấm lại
	}

	/// <summary>Cập nhật công thức điểm của môn: thang tối đa + kiểu làm tròn (0=số chữ số, 1=0.5, 2=1).</summary>
	public async Task UpdateSubjectScoreFormulaAsync(int subjectId, double maxScore, int roundRule, int roundDigit)
	{
		if (_repo == null) return;
		var s = Subject(subjectId);
		// Same ordering as the result config update: compare against the cached values before the
		// reload, then regrade against the reloaded rules.
		var formulaChanged = s == null || s.MaxScore != maxScore || s.RoundRule != roundRule || s.RoundDigit != roundDigit;
		await _repo.UpdateSubjectScoreFormulaAsync(subjectId, maxScore, roundRule, roundDigit);
		await ReloadAsync();
		if (formulaChanged)
			await RegradeFinishedWhereAsync(c => c.SubjectId == subjectId);
		State.Log($"Cập nhật công thức điểm môn #{subjectId}: thang {maxScore:0.##}, làm tròn kiểu {roundRule}{(roundRule == 0 ? $" ({roundDigit} chữ số)" : "")}.");
	}

	/// <summary>Trừ điểm câu sai (0=tắt, x=cứ x câu sai trừ 1 câu đúng). Trả về kết quả chấm lại các bài đã chốt của môn (0 nếu không đổi gì).</summary>
	public async Task<int> UpdateSubjectWrongPenaltyAsync(int subjectId, int every, bool grouped)
	{
		if (_repo == null || Subject(subjectId) is not { } s) return 0;
		// Out-of-range values are clamped rather than rejected. For example, every = 3 means each
		// 3 wrong answers cancel one correct answer.
		every = Math.Clamp(every, 0, MaxWrongPenaltyEvery);
		// Forcing grouped off when every is 0 makes every disabled setting compare equal to the
		// stored one. The no-change check then returns 0 without a database write or a regrade.
		if (every == 0) grouped = false; // tắt: không còn nhóm để đòi đủ
		if (s.WrongPenaltyEvery == every && s.WrongPenaltyGrouped == grouped) return 0;
		await _repo.UpdateSubjectWrongPenaltyAsync(subjectId, every, grouped);
		await ReloadAsync();
		State.Log(every > 0 ? $"Trừ điểm câu sai môn #{subjectId}: cứ {every} câu sai trừ 1 câu đúng ({(grouped ? "đủ nhóm mới trừ" : "theo tỉ lệ")})." : $"Tắt trừ điểm câu sai môn #{subjectId}.");
		// Only papers whose rules actually changed reach this point. The return value is the
		// regrade result.
		return await RegradeFinishedWhereAsync(c => c.SubjectId == subjectId); // điểm bài ĐÃ CHỐT chấm lại theo cấu hình mới
	}

	/// <summary>Số bài ĐÃ CHỐT/ĐÌNH CHỈ của 1 môn trong cache.</summary>
	public int FinalizedCount(int subjectId)
	{
		// The catalog is read once so the null check and the query use the same instance.
		var cat = _catalog;
		return cat == null ? 0
			: cat.CandidatesById.Values.Count(c => c.SubjectId == subjectId && (c.Status == "Finished" || c.Status == "Suspension"));
	}
}
