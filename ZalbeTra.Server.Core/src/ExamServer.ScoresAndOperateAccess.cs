/*
 * Builds hand-marking score sheets, saves clamped manual marks and regrades submitted candidates,
 * and controls browser-based "operate" access to the server. Manual marks go first to the
 * repository, then into the catalog's ManualScores, and then RegradeFinished recomputes the
 * candidate's scores and queues an update event. Operate access codes are derived from the export
 * keys plus _operateGeneration, so increasing the generation changes every code at once. Signed-in
 * operators are kept in _operators, keyed by connection id, and are cleared whenever access is
 * turned off or the codes are rotated. The dashboard snapshot that operators see is cached under
 * _operateSnapLock.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.SignalR;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Dashboard;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared.Offline;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// Returns null when there is no catalog or the subject is unknown. Root tests must pass both
    /// filters and are sorted by id, so each root's index r stays stable between calls.
    /// </summary>
    public ScoreEntrySheet? ScoreEntrySheetFor(int subjectId)
    {
        if (_catalog?.Subjects.GetValueOrDefault(subjectId) is not { } subj) return null;

        var roots = (_catalog.TestsBySubject.GetValueOrDefault(subjectId) ?? new List<int>())
            .Where(id => IsScoreEntryTest(subjectId, id))
            .Where(id => IsScoreEntryRoot(subjectId, id))
            .OrderBy(id => id)
            .ToList();
        var questions = new List<ScoreEntryQuestion>();
        for (var r = 0; r < roots.Count; r++)
        {
            // The counter restarts at zero for each root and is passed by ref, so the numbering of
            // questions runs within one root test only.
            var n = 0;
            foreach (var q in _catalog.QuestionsOf(roots[r]))
                AddScoreEntryQuestions(questions, q, r, ref n);
        }

        // Only leaves whose key (the source question id, or else the leaf's own id) appears on the
        // sheet carry a manual mark into a row.
        var keys = questions.Select(q => q.Key).ToHashSet();
        var rows = new Dictionary<long, ScoreEntryCandidate>();
        // An empty answer set is enough here because GradeAll is called only for its maximum
        // (Item2), not for a score.
        var noAnswers = new Dictionary<int, string>();
        foreach (var c in _catalog.CandidatesById.Values.Where(c => IsScoreEntryCandidate(subjectId, roots, c)))
        {
            var manual = new Dictionary<int, double?>();
            foreach (var (leaf, _, _) in ManualLeaves(c))
            {
                var key = leaf.SourceQuestionId ?? leaf.Id;
                if (keys.Contains(key))
                    manual[key] = _catalog.ManualScore(c.Id, leaf.Id);
            }
            var max = ScoringService.GradeAll(c, noAnswers, _catalog).Item2;
            // The automatic part is the raw score minus the manual marks, with a null mark counted
            // as 0. For example, raw 7.5 with manual marks 2 and null gives 5.5. It is null when
            // the candidate has no raw score.
            double? auto = c.RawScore is { } raw
                ? raw - manual.Values.Sum(v => v.GetValueOrDefault())
                : null;
            rows[c.Id] = new ScoreEntryCandidate(auto, max, c.Penalty, manual);
        }
        return new ScoreEntrySheet(questions, rows, subj.MaxScore, subj.RoundRule, subj.RoundDigit, subj.PassScore);
    }

    /// <summary>
    /// Practical leaves are flagged true and essay-editor leaves false; the middle value is passed
    /// through unchanged.
    /// </summary>
    private IEnumerable<(QuestionRecord, int, bool)> ManualLeaves(CandidateRecord c)
        => _catalog!.PracticalLeavesFor(c).Select(x => (x.Item1, x.Item2, true))
            .Concat(_catalog.EssayEditorLeavesFor(c).Select(x => (x.Item1, x.Item2, false)));

    /// <summary>
    /// Each mark is (candidateId, questionId, score). Unknown candidates and questions that are not
    /// manual leaves of that candidate are skipped. A score is clamped to [0, max], where max is
    /// the leaf maximum floored at 0: with max 2, a score of 3.5 becomes 2 and -1 becomes 0. A null
    /// score clears the mark.
    /// </summary>
    public async Task SaveManualScoresAsync(IReadOnlyList<(long, int, double?)> marks)
    {
        if (_repo is null || _catalog is null) return;
        var accepted = new List<(long, int, double?)>();
        foreach (var (candidateId, question, score) in marks)
        {
            if (!_catalog.CandidatesById.TryGetValue(candidateId, out var c)) continue;
            var leaf = ManualLeaves(c).FirstOrDefault(x => x.Item1.Id == question);
            if (leaf.Item1 is null) continue;
            var max = Math.Max(0d, _catalog.LeafMaxScore(c.TestId, leaf.Item1));
            accepted.Add((candidateId, question, score.HasValue ? Math.Clamp(score.Value, 0d, max) : null));
        }

        // The marks are persisted before the in-memory catalog changes, so if the save throws,
        // ManualScores stays as it was.
        await _repo.SaveManualScoresAsync(accepted);
        foreach (var (candidateId, question, score) in accepted)
        {
            if (score is { } value)
                _catalog.ManualScores[(candidateId, question)] = value;
            else
                _catalog.ManualScores.TryRemove((candidateId, question), out _);
        }
        // Each affected candidate is regraded once, however many of its marks changed.
        foreach (var id in accepted.Select(x => x.Item1).Distinct())
            await RegradeFinishedAsync(id);
        State.Log($"Lưu {accepted.Count} điểm chấm tay.");
    }

    private async Task RegradeFinishedAsync(long candidateId)
    {
        // The candidate's machine is notified only when a regrade actually happened.
        if (RegradeFinished(candidateId))
            await NotifyMySubjectsChangedAsync(candidateId);
    }

    /// <summary>
    /// Only Finished or Suspension candidates that match the filter are considered. A failed
    /// notification is logged and does not stop the others, because the regrade has already been
    /// applied. Returns how many candidates were regraded.
    /// </summary>
    private async Task<int> RegradeFinishedWhereAsync(Func<CandidateRecord, bool> match)
    {
        if (_catalog is null) return 0;
        var ids = _catalog.CandidatesById.Values
            .Where(c => (c.Status is "Finished" or "Suspension") && match(c))
            .Select(c => c.Id)
            .ToList();
        // ToList regrades every candidate before any notification is awaited.
        var regraded = ids.Where(RegradeFinished).ToList();
        foreach (var id in regraded)
        {
            try
            {
                await NotifyMySubjectsChangedAsync(id);
            }
            catch (Exception e)
            {
                State.Log($"Đã chấm lại nhưng báo máy thí sinh #{id} lỗi: {e.Message}");
            }
        }
        if (regraded.Count > 0)
            State.Log($"Chấm lại {regraded.Count} bài đã nộp theo đề/công thức điểm mới.");
        return regraded.Count;
    }

    /// <summary>
    /// Returns false when the candidate is missing, not submitted, or has no subject. Otherwise it
    /// stores the new raw, max, percent and converted score and queues them together with the
    /// current penalty.
    /// </summary>
    private bool RegradeFinished(long candidateId)
    {
        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return false;
        if (c.Status is not ("Finished" or "Suspension")) return false;
        if (_catalog.SubjectFor(c) is not { } subj) return false;

        var (raw, max) = GradeCurrent(c);
        c.RawScore = raw;
        c.RawMax = max;
        c.Percent = ScoreFormula.Percent(raw, max);
        c.Score = ScoreFormula.Converted(raw, max, subj);
        _queue?.TryEnqueue(new CandidatePenaltyUpdated(candidateId, c.Penalty, c.PenaltyReason, c.Status, true,
            c.Score, raw, max, c.Percent, c.FinishedUtc));
        return true;
    }

    private OfflineImportResult ApplyOfflineLocked(CandidateRecord c, SubjectRecord subj, OfflinePayload payload, int attempt)
    {
        // Stored answers are loaded first, so UpsertAnswer compares each offline answer against
        // the current state.
        HydrateAnswers(State, _repo, c.Id);
        foreach (var a in payload.Answers)
        {
            // Only answers that UpsertAnswer accepts are queued, both as the current answer and as
            // a log entry tagged with the import attempt.
            if (!State.UpsertAnswer(c.Id, a.QuestionId, a.AnswersText, a.ClientSeq).Item2) continue;
            var now = DateTime.UtcNow;
            _queue?.TryEnqueue(new AnswerUpserted(c.Id, a.QuestionId, a.AnswersText, a.ClientSeq, now));
            _queue?.TryEnqueue(new AnswerLogged(c.Id, a.QuestionId, a.AnswersText, a.ClientSeq, attempt, now));
        }

        // Grading uses the full answer view, which includes answers stored before the import, not
        // just the payload.
        var answers = AnswersForView(State, _repo, c.Id);
        var (raw, max) = ScoringService.GradeAll(c, answers, _catalog);
        var (score, scale, percent) = ScoreFormula.Evaluate(raw, max, subj);
        var finished = DateTime.UtcNow;
        c.Status = "Finished";
        c.Score = score;
        c.RawScore = raw;
        c.RawMax = max;
        c.Percent = percent;
        c.FinishedUtc = finished;
        _queue?.TryEnqueue(new CandidateFinished(c.Id, score, finished, raw, max, percent));
        State.NotifyFinalized(c.Id);

        // The answered count covers non-blank payload answers only.
        var answered = payload.Answers.Count(a => !string.IsNullOrWhiteSpace(a.AnswersText));
        State.Log($"NHẬP FILE NỘP OFFLINE: {c.Sbd} — {c.FullName} (môn {subj.Title}): {answered}/{payload.Answers.Count} câu, quy đổi {score}/{scale} (thô {raw}/{max}).");
        return new OfflineImportResult(true, "OK", c.Sbd, c.FullName, subj.Title, score, scale, raw, max, answered);
    }

    public bool OperateLicensed => LicenseService.Shared.IsLicensed || State.InsecureTestMode;

    public bool OperateEnabled => _operateEnabled;

    /// <summary>
    /// Empty when there are no export keys; SameCode never matches an empty code, so the chief
    /// cannot sign in then.
    /// </summary>
    public string OperateChiefCode => _exportKeys?.DeriveOperateCode("chief", _operateGeneration) ?? "";

    public IReadOnlyList<Operate.OperateRoomCode> OperateRoomCodes()
        => Rooms().Select(r => new Operate.OperateRoomCode(r.Id, r.Name, RoomCode(r.Id))).ToList();

    public IReadOnlyList<Operate.OperatorIdentity> OperatorsOnline() => _operators.Values.ToList();

    private string RoomCode(int roomId)
        => _exportKeys?.DeriveOperateCode($"room:{roomId}", _operateGeneration) ?? "";

    private async Task LoadOperateSettingsAsync()
    {
        if (_repo is null) return; // chưa có CSDL — không quyết định gì ở đây
        // Access is enabled only for the stored value "1"; a missing or unparsable generation
        // falls back to 0.
        _operateEnabled = await _repo.GetSettingAsync(OperateEnabledKey) == "1";
        _operateGeneration = int.TryParse(await _repo.GetSettingAsync(OperateGenerationKey), out var g) ? g : 0;
    }

    /// <summary>Bật/tắt điều hành qua trình duyệt. Tắt đi thì đá mọi phiên đang đăng nhập.</summary>
    public async Task SetOperateEnabledAsync(bool value)
    {
        if (_repo is null) return;
        await _repo.SetSettingAsync(OperateEnabledKey, value ? "1" : "0");
        _operateEnabled = value;
        State.Log(value ? "Bật điều hành qua trình duyệt." : "Tắt điều hành qua trình duyệt.");
        if (!value) await SignOutAllOperatorsAsync("Máy chủ đã tắt điều hành qua trình duyệt.");
    }

    /// <summary>Đổi toàn bộ mã truy cập trang điều hành; mọi phiên đang đăng nhập bị đá.</summary>
    public async Task RotateOperateCodesAsync()
    {
        if (_repo is null) return;
        // The new generation is persisted before it takes effect in memory. Every session is then
        // signed out, because the old codes no longer match.
        var next = _operateGeneration + 1;
        await _repo.SetSettingAsync(OperateGenerationKey, next.ToString());
        _operateGeneration = next;
        State.Log("Đổi mã truy cập trang điều hành.");
        await SignOutAllOperatorsAsync("Mã truy cập đã được đổi. Hãy nhập mã mới.");
    }

    private async Task SignOutAllOperatorsAsync(string reason)
    {
        // The broadcast goes to every client on the operate hub, including ones that never signed
        // in.
        _operators.Clear();
        if (_operateHub is not null)
            await _operateHub.Clients.All.SendAsync("SignedOut", reason);
    }

    /// <summary>
    /// Checks run in order: enabled, licensed, name, throttle, code. The name is trimmed and cut to
    /// MaxOperatorNameLength before the empty check. The throttle is keyed by IP, and all clients
    /// without an IP share the "?" bucket. A wrong code counts as a failure; a right one resets the
    /// count.
    /// </summary>
    internal Operate.OperateSignInResult OperateSignIn(
        string connectionId, string? remoteIp, string code, string name)
    {
        if (!_operateEnabled)
            return new Operate.OperateSignInResult(false, "Điều hành qua trình duyệt đang tắt trên máy chủ.", "", "", "", "");
        if (!OperateLicensed)
            return new Operate.OperateSignInResult(false, "Gói bản quyền hiện tại không có điều hành qua trình duyệt.", "", "", "", "");
        var cleaned = (name ?? "").Trim();
        if (cleaned.Length > MaxOperatorNameLength) cleaned = cleaned[..MaxOperatorNameLength];
        if (cleaned.Length == 0)
            return new Operate.OperateSignInResult(false, "Hãy nhập tên của bạn để máy chủ ghi lại ai đã thao tác.", "", "", "", "");
        var ip = remoteIp ?? "?";
        if (_operateThrottle.IsBlocked(ip, out var wait))
            return new Operate.OperateSignInResult(false, $"Nhập sai quá nhiều lần. Thử lại sau {wait} giây.", "", "", "", "");

        var normalized = Operate.OperateCodes.Normalize(code);
        var who = MatchOperateCode(normalized, cleaned);
        if (who is null)
        {
            _operateThrottle.Fail(ip);
            State.Log($"[Điều hành web] Nhập sai mã truy cập từ {ip} ({cleaned}).");
            return new Operate.OperateSignInResult(false, "Mã truy cập không đúng.", "", "", "", "");
        }
        _operateThrottle.Reset(ip);
        // Signing in again on the same connection replaces the earlier identity.
        _operators[connectionId] = who;
        State.Log($"[Điều hành web] {who.Label} đăng nhập từ {ip}.");
        return new Operate.OperateSignInResult(true, "OK",
            who.Role == Operate.OperatorRole.Chief ? "chief" : "room",
            who.RoomName, ExamName, cleaned);
    }

    private Operate.OperatorIdentity? MatchOperateCode(string code, string name)
    {
        // The chief code is checked first. Among rooms, the first match is kept while the loop
        // still visits every room.
        if (code.Length != Operate.OperateCodes.Length) return null;
        if (SameCode(code, OperateChiefCode))
            return new Operate.OperatorIdentity(Operate.OperatorRole.Chief, null, "", name);
        Operate.OperatorIdentity? result = null;
        foreach (var r in Rooms())
            if (SameCode(code, RoomCode(r.Id)) && result is null)
                result = new Operate.OperatorIdentity(Operate.OperatorRole.Room, r.Id, r.Name, name);
        return result;
    }

    /// <summary>
    /// Compares the ASCII bytes with FixedTimeEquals, which returns false when the lengths differ.
    /// </summary>
    private static bool SameCode(string a, string b)
        => b.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));

    internal void OperateSignOut(string connectionId)
    {
        if (_operators.TryRemove(connectionId, out var who))
            State.Log("[Điều hành web] " + who.Label + " đã thoát.");
    }

    internal Operate.OperatorIdentity? OperatorOf(string connectionId)
    {
        // Enabled and licensed are rechecked on every lookup, so existing sessions lose access as
        // soon as either stops holding.
        if (!_operateEnabled || !OperateLicensed) return null;
        return _operators.TryGetValue(connectionId, out var who) ? who : null;
    }

    private DashboardSnapshot OperateSnapshot()
    {
        lock (_operateSnapLock)
        {
            var tick = Environment.TickCount64;
            // The snapshot is rebuilt at most once per 1000 ms of TickCount64; the lock lets only
            // one caller build at a time.
            if (_operateSnap is null || tick - _operateSnapAt >= 1000)
            {
                _operateSnap = BuildDashboard();
                _operateSnapAt = tick;
            }
            return _operateSnap;
        }
    }

    private void InvalidateOperateSnapshot()
    { lock (_operateSnapLock) _operateSnap = null; }

    /// <summary>
    /// The chief sees every row; a room operator sees only rows whose room equals theirs, so rows
    /// with a null room are excluded.
    /// </summary>
    private static bool InScope(Operate.OperatorIdentity who, int? roomId)
        => who.Role == Operate.OperatorRole.Chief || (who.RoomId is { } id && roomId == id);

    /// <summary>
    /// Counts the total, not logged in, testing online, testing offline and finished; any other
    /// status appears only in the total.
    /// </summary>
    private static Operate.OperateSubjectDto ToSubjectDto(DashboardSubject s, IReadOnlyCollection<DashboardCandidate> rows)
        => new(s.Id, s.Title, s.Status, s.DurationMin, s.ModeText, s.ExtraMin, rows.Count,
            rows.Count(c => c.Status == "NotLogin"),
            rows.Count(c => c.Status == "Testing" && c.Online),
            rows.Count(c => c.Status == "Testing" && !c.Online),
            rows.Count(c => c.Status == "Finished"));

    internal IReadOnlyList<Operate.OperateSubjectDto> OperateSubjects(Operate.OperatorIdentity who)
    {
        var snapshot = OperateSnapshot();
        var list = new List<Operate.OperateSubjectDto>();
        foreach (var s in snapshot.Subjects)
        {
            var rows = snapshot.Candidates.Where(c => c.SubjectId == s.Id && InScope(who, c.RoomId)).ToList();
            // Room operators skip subjects with no candidates in their room, while the chief sees
            // every subject, even an empty one.
            if (who.Role == Operate.OperatorRole.Room && rows.Count == 0) continue;
            list.Add(ToSubjectDto(s, rows));
        }
        return list;
    }
}
