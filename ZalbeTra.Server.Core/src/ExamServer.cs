using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Discovery;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Practical;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Time;
using Telemetry = ZalbeTra.Telemetry.Track;

namespace ZalbeTra.Server.Core;

/// <summary>
/// SignalR server for the exam kiosks and the admin page: live catalog, time adjustments,
/// subject start, dashboards and the per-question exam analysis.
/// </summary>
public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// Deleting an item is reported as raising alpha only when alpha-if-deleted beats alpha by more
    /// than this, so gains of 0.001 or less raise no issue.
    /// </summary>
    private const double AlphaGainEpsilon = 0.001;
    private WebApplication? _app;
    private DiscoveryResponder? _discovery;
    private ExamRepository? _repo;
    private IHubContext<ExamHub>? _hubContext;
    private PersistenceQueue? _queue;
    public const int MaxWrongPenaltyEvery = 100;  // sanity bound on Exam.WrongPenaltyEvery
    private Offline.ExportKeyProvider? _exportKeys;   // portable-export passphrases

    // Operate control.
    private const string OperateEnabledKey = "operate_enabled";
    private const string OperateGenerationKey = "operate_gen";
    private const int MaxAdjustMinutes = 180;   // sanity bound on a single operator add-time
    private const int MaxMessageLength = 500;   // a notice; generous but bounded
    private const int MaxOperatorNameLength = 40;   // the display name formatted into broadcasts / audit
    private bool _operateEnabled;
    private int _operateGeneration;
    private IHubContext<OperateHub>? _operateHub;
    /// <summary>
    /// Starts as an empty snapshot, so readers never see null before the first build.
    /// </summary>
    private Dashboard.DashboardSnapshot _operateSnap = new(new List<Dashboard.DashboardSubject>(), new List<Dashboard.DashboardCandidate>());
    private long _operateSnapAt;   // UTC ticks of the last snapshot build

    // The practical-paper template source.
    private PracticalTemplateSource? _templateSource;

    // Whether mobile clients may open the exam.
    private bool _allowMobile;

    /// <summary>
    /// The live catalog holder (immutable snapshots swapped atomically). Created up-front so the SignalR
    /// hubs can hold a stable reference to it and read the current snapshot per operation.
    /// </summary>
    private readonly CatalogHolder _catalogHolder = new CatalogHolder();

    // Aliased to the holder's current snapshot. Setting it also rebuilds the asset manifests in the same
    // turn a new catalog becomes visible.
    private ExamCatalog? _catalog
    {
        // Hubs read the holder per call, so a swap is seen by the next operation and never midway
        // through one.
        get => _catalogHolder.Current;
        set
        {
            _catalogHolder.Current = value;
            // Runs in the same setter so the manifests are rebuilt in the same turn a new catalog
            // becomes visible.
            RebuildAssetManifests();
        }
    }

    // SignalR group names: one per subject, per candidate and per student.
    public static string SubjectGroup(int subjectId) => $"subject:{subjectId}";
    public static string CandidateGroup(long candidateId) => $"candidate:{candidateId}";
    public static string StudentGroup(int studentId) => $"student:{studentId}";

    /// <summary>Tells the candidate's devices (its own group, and its student's group when known) that
    /// its subject assignment changed.</summary>
    private async Task NotifyMySubjectsChangedAsync(long candidateId)
    {
        // Does nothing before the server has a hub context and a catalog.
        if (_hubContext == null || _catalog == null) return;
        if (!_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;

        await _hubContext.Clients.Group(CandidateGroup(candidateId)).SendAsync("MySubjectsChanged", c.SubjectId);

        // The student's other devices are in the student group.
        if (c.StudentId is int sid)
            await _hubContext.Clients.Group(StudentGroup(sid)).SendAsync("MySubjectsChanged", c.SubjectId);
    }

    /// <summary>The read-only dashboard snapshot, built from the live catalog.</summary>
    public Dashboard.DashboardSnapshot BuildDashboard()
    {
        return _catalog is { } cat ? Dashboard.DashboardBuilder.Build(cat, State) : new Dashboard.DashboardSnapshot(Array.Empty<Dashboard.DashboardSubject>(), Array.Empty<Dashboard.DashboardCandidate>());
    }

    /// <summary>The per-subject overview, built from the live catalog.</summary>
    public Dashboard.SubjectsOverview BuildSubjects()
    {
        return _catalog is { } cat
            ? Dashboard.DashboardBuilder.BuildSubjects(cat, State)
            : new Dashboard.SubjectsOverview(Array.Empty<Dashboard.DashboardSubject>(), 0, 0, 0, 0);
    }

    /// <summary>Lazy rehydrate: loads this candidate's saved answers from the database into the live state,
    /// once per candidate and only when the state holds none yet.</summary>
    public static void HydrateAnswers(ServerState state, ExamRepository? repo, long candidateId)
    {
        if (repo == null) return;
        // The claim is taken before the state check, so a candidate that already has live answers
        // is never hydrated later either.
        if (!state.TryBeginHydration(candidateId)) return;
        // Older database rows never overwrite answers already held in the live state.
        if (state.HasAnswers(candidateId)) return;
        foreach (var row in repo.GetAnswerRowsForCandidate(candidateId))
            state.RestoreAnswer(row.CandidateId, row.QuestionId, row.AnswersText, row.ClientSeq);
    }

    /// <summary>The candidate's answers for viewing: the live state when it has any, else the database rows.</summary>
    public static IReadOnlyDictionary<int, string> AnswersForView(ServerState state, ExamRepository? repo, long candidateId)
    {
        // An empty live state falls through to the database.
        if (state.HasAnswers(candidateId)) return state.GetAnswers(candidateId);
        if (repo == null) return EmptyAnswers;
        var answers = new Dictionary<int, string>();
        foreach (var row in repo.GetAnswerRowsForCandidate(candidateId))
            answers[row.QuestionId] = row.AnswersText;
        return answers;
    }

    private static readonly IReadOnlyDictionary<int, string> EmptyAnswers = new Dictionary<int, string>();

    /// <summary>The question kinds the objective grader works (auto-marked).</summary>
    private static bool IsChoice(QuestionType t) => t is QuestionType.YesNo or QuestionType.SingleChoice
        or QuestionType.MultipleChoices;
    /// <summary>Choice and fill questions are auto-graded.</summary>
    private static bool IsGraded(QuestionType t) => IsChoice(t) || t == QuestionType.FillText;

    /// <summary>The student's SAVED answers for the analysis (live candidate first, else the DB).</summary>
    private async Task<IReadOnlyDictionary<long, IReadOnlyDictionary<int, string>>> AnswersForReportAsync(
        IReadOnlyList<CandidateRecord> cands)
    {
        var result = new Dictionary<long, IReadOnlyDictionary<int, string>>(cands.Count);
        var missing = new List<long>();
        foreach (var c in cands)
        {
            var live = State.GetAnswers(c.Id);
            if (live.Count > 0) result[c.Id] = live; else missing.Add(c.Id);
        }
        // With no repository, candidates without live answers are left out, and the caller treats
        // them as having no answers.
        if (missing.Count > 0 && _repo is not null)
        {
            var rows = await _repo.GetAnswersForCandidatesAsync(missing);
            foreach (var cid in missing)
                result[cid] = rows.TryGetValue(cid, out var d) ? d : EmptyAnswers;
        }
        return result;
    }

    private static string TypeText(QuestionType t) => t switch
    {
        QuestionType.YesNo => "Đúng/Sai",
        QuestionType.SingleChoice => "Chọn 1",
        QuestionType.MultipleChoices => "Chọn nhiều",
        QuestionType.FillText => "Điền",
        QuestionType.Essay => "Tự luận",
        QuestionType.Matching => "Ghép",
        QuestionType.Paragraph => "Đoạn văn",
        _ => "?"
    };

    /// <summary>
    /// Subject extra plus candidate extra, e.g. 300 s and 120 s give 420 s.
    /// </summary>
    private static SubjectTimeInfo CombinedTime(SubjectRecord s, CandidateRecord c)
        => s.Time with { ExtraSeconds = s.Time.ExtraSeconds + c.ExtraSeconds };

    /// <summary>Builds the analysis for one subject: overview, per-question difficulty/discrimination,
    /// option distribution, reliability (alpha, KR-20, α-if-deleted, SEM) and the score list, computed
    /// from the finished candidates' saved answers.</summary>
    public async Task<ExamAnalysisDto?> BuildExamAnalysisAsync(int subjectId)
    {
        if (_catalog is not { } cat) return null;

        var subj = cat.Subjects.GetValueOrDefault(subjectId);
        // Scored = FINISHED candidates only (submitted a graded result).
        var finished = cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId && c.Score != null).ToList();

        // Questions of the tests the finished candidates sat, in test order.
        var order = new List<int>();
        var agg = new Dictionary<int, ItemAgg>();
        // Tests go in id order, so the question order and each question's Max (taken from the
        // first test that holds it) are deterministic.
        foreach (var testId in finished.Select(c => c.TestId).Distinct().OrderBy(id => id))
            foreach (var q in cat.QuestionsOf(testId))
                AddItem(q, testId);

        // Per-candidate answers → per-item tallies and per-candidate item scores.
        var answersById = await AnswersForReportAsync(finished);
        var perCand = new Dictionary<long, Dictionary<int, CandItem>>(finished.Count);
        var totals = new Dictionary<long, double>(finished.Count);
        foreach (var c in finished)
        {
            // With no saved answers, every item is graded as unanswered.
            var ans = answersById.TryGetValue(c.Id, out var d) ? d : EmptyAnswers;
            var dict = new Dictionary<int, CandItem>();
            foreach (var q in cat.QuestionsFor(c))
                ScoreItem(q, ans, dict, cat.PartScoreFor(c.TestId, q.Group));
            // Totals are recomputed from the graded items, and item and option correlations use
            // them. The top/bottom groups rank by the stored Score.
            perCand[c.Id] = dict; totals[c.Id] = dict.Values.Sum(it => it.Score);
        }

        // Top/bottom 27% groups by score (rounded, at least one).
        var ranked = finished.OrderByDescending(c => c.Score ?? 0).ToList();
        // With 30 finished, 8.1 rounds to 8. With 1 finished, n is 1 and the same candidate is
        // both top and bottom, which gives an index of 0.
        var n = Math.Max(1, (int)Math.Round(ranked.Count * 0.27));
        var top = ranked.Take(n).ToList();
        // The descending list is read from the end, so the bottom group holds the lowest scores.
        var bottom = ranked.AsEnumerable().Reverse().Take(n).ToList();

        // Reliability item set = the scored questions.
        var relItems = order.Where(rid => agg[rid].Scored).ToList();
        var relIndex = new Dictionary<int, int>(relItems.Count);
        for (var i = 0; i < relItems.Count; i++) relIndex[relItems[i]] = i;
        var rel = CttStatistics.Reliability(
            finished.Select(c => relItems.Select(rid => perCand[c.Id].TryGetValue(rid, out var it) ? it.PartFrac : 0.0).ToArray()).ToList(), relItems.Count);
        // KR-20 over the dichotomous (correct / not correct) matrix.
        var kr20 = CttStatistics.Reliability(
            finished.Select(c => relItems.Select(rid => perCand[c.Id].TryGetValue(rid, out var it) && it.Correct ? 1.0 : 0.0).ToArray()).ToList(), relItems.Count).Alpha;
        // SEM = SD·√(1−α), e.g. SD 2 and α 0.75 give 1.0. The clamp keeps the root defined if α
        // exceeds 1.
        var sem = rel.Alpha.HasValue ? rel.TotalSd * Math.Sqrt(Math.Max(0, 1 - rel.Alpha.Value)) : (double?)null;

        // Per-answer-change counts, for the click analysis.
        var changeMap = new Dictionary<(long candId, int qid), int>();
        if (_repo is not null)
            foreach (var (cid, qid, cc) in await _repo.LoadAnswerChangeCountsAsync(finished.Select(c => c.Id).ToList()))
                changeMap[(cid, qid)] = cc;

        var items = new List<ItemAnalysisDto>(order.Count);
        var disp = 1;
        foreach (var rid in order)
        {
            var a = agg[rid];
            var q = a.Q;
            // Only candidates whose test contained this question count for its statistics.
            var cand = finished.Where(c => perCand[c.Id].ContainsKey(rid)).ToList();
            var totalScores = cand.Select(c => totals[c.Id]).ToList();

            var p = a.Examinees > 0 ? (double)a.Correct / a.Examinees : 0;
            // Upper minus lower proportion correct, in −1..1. For example, 6/8 − 2/8 = 0.5.
            var idx = FractionWhere(top, rid, it => it.Correct) - FractionWhere(bottom, rid, it => it.Correct);
            // This correlates the item score with a total that includes the item itself.
            double? rpb = a.Scored ? CttStatistics.Pearson(cand.Select(c => perCand[c.Id][rid].Score).ToList(), totalScores) : null;
            // Only scored items have an alpha-if-deleted value.
            double? delta = relIndex.TryGetValue(rid, out var ri) ? rel.AlphaIfDeleted[ri] : null;

            // Mean number of answer changes per candidate.
            double clicks = 0; int nClicks = 0;
            foreach (var c in cand)
                if (changeMap.TryGetValue((c.Id, perCand[c.Id][rid].Qid), out var cc)) { clicks += Math.Max(0, cc - 1); nClicks++; }
            var meanClicks = nClicks > 0 ? clicks / nClicks : 0;

            var options = new List<ItemOptionDto>();
            if (IsChoice(q.Type))
            {
                var idxO = 0;
                foreach (var o in q.Answers.OrderBy(x => x.DisplayIndex))
                {
                    var count = a.OptionCounts.GetValueOrDefault(o.Id);
                    // The denominator includes blank responders. For multiple-answer items the
                    // option percentages can add up to more than 100.
                    var optPct = a.Examinees > 0 ? count * 100.0 / a.Examinees : 0;
                    var optTop = FractionWhere(top, rid, it => it.Chosen.Contains(o.Id)) * 100.0;
                    var optBot = FractionWhere(bottom, rid, it => it.Chosen.Contains(o.Id)) * 100.0;
                    double? optR = a.Scored ? CttStatistics.Pearson(cand.Select(c => perCand[c.Id][rid].Chosen.Contains(o.Id) ? 1.0 : 0.0).ToList(), totalScores) : null;
                    // Unscored items and true/false items never get an option issue.
                    var issue = a.Scored && q.Type != QuestionType.YesNo ? CttStatistics.OptionIssue(o.IsCorrected, optPct, optR, a.Examinees) : null;
                    // Letters follow display order, not option id.
                    options.Add(new ItemOptionDto(((char)('A' + idxO++)).ToString(), Strip(o.Html), count, optPct, o.IsCorrected,
                        optTop, optBot, (optTop - optBot) / 100.0, optR, issue));
                }
            }

            DifficultyBand? band = null; DiscriminationBand? disc = null; ItemQuality? quality = null;
            var issues = new List<string>(); string rec = "";
            if (a.Scored && a.Examinees > 0)
            {
                // A Pearson result with no value counts as 0 for banding.
                var r = rpb.GetValueOrDefault();
                band = CttStatistics.Difficulty(p);
                disc = CttStatistics.Discrimination(r);
                quality = CttStatistics.Quality(p, r);
                issues.AddRange(CttStatistics.ItemIssues(p, r));
                if (delta is { } ifDeleted && rel.Alpha is { } alpha && ifDeleted > alpha + AlphaGainEpsilon)
                    issues.Add(CttStatistics.AlphaGainIssue(alpha, ifDeleted));
                foreach (var o in options) if (o.Issue != null) issues.Add("Phương án " + o.Label + ": " + o.Issue);
                rec = CttStatistics.Recommendation(quality.Value, options.Any(o => o.Issue != null));
            }

            items.Add(new ItemAnalysisDto(disp++, q.Code, q.Html, TypeText(q.Type), a.Max ?? q.Score,
                a.Examinees, a.Answered, a.Correct, p, idx, meanClicks, a.Scored, rpb, delta,
                band, disc, quality, rec, issues, issues.Count > 0, options));
        }

        // Score list + mean over the finished candidates.
        var scores = finished.Where(c => c.Score.HasValue).Select(c => c.Score!.Value).ToList();
        // The mean is 0 when nobody has finished.
        var mean = scores.DefaultIfEmpty(0).Average();

        // Fallback order: the subject maximum, then the largest raw maximum, then the top score
        // rounded up, then 10.
        double maxScore = subj?.MaxScore ?? 0;
        if (maxScore <= 0)
            maxScore = finished.Select(c => c.RawMax ?? 0).DefaultIfEmpty(0).Max();
        if (maxScore <= 0 && scores.Count > 0)
            maxScore = Math.Ceiling(scores.Max());
        if (maxScore <= 0) maxScore = 10;

        return new ExamAnalysisDto(subj?.Title ?? "", finished.Count, items.Count, mean,
            items, relItems.Count, rel.Alpha, kr20, sem, rel.TotalMean, rel.TotalSd, maxScore, scores);

        void AddItem(QuestionRecord q, int testId)
        {
            // A question shared by several tests is added once.
            if (agg.ContainsKey(q.Id)) return;
            order.Add(q.Id);
            agg[q.Id] = new ItemAgg { Q = q, Scored = IsGraded(q.Type), Max = ScoringService.MaxScore(q, cat.PartScoreFor(testId, q.Group)) };
        }

        void ScoreItem(QuestionRecord q, IReadOnlyDictionary<int, string> ans, Dictionary<int, CandItem> dict, string? partScore)
        {
            // Questions that AddItem did not register count in neither the tallies nor the totals.
            if (!agg.TryGetValue(q.Id, out var a)) return;
            ans.TryGetValue(q.Id, out var text);
            var graded = AnswerMath.Grade(q, text, partScore);
            dict[q.Id] = new CandItem(q.Id, graded.Score, graded.Correct, graded.PartFrac, graded.Chosen);
            // Examinees counts everyone given the question, whether or not they answered it.
            a.Examinees++;
            // Whitespace-only text counts as unanswered.
            if (!string.IsNullOrWhiteSpace(text)) a.Answered++;
            if (graded.Correct) a.Correct++;
            foreach (var id in graded.Chosen)
                a.OptionCounts[id] = a.OptionCounts.GetValueOrDefault(id) + 1;
        }

        double FractionWhere(List<CandidateRecord> group, int rid, Func<CandItem, bool> predicate)
        {
            // An empty group gives 0 instead of dividing by zero.
            if (group.Count == 0) return 0;
            return (double)group.Count(c => perCand[c.Id].TryGetValue(rid, out var it) && predicate(it)) / group.Count;
        }
    }

    public async Task AddTimeToSubjectAsync(int subjectId, int seconds)
    {
        if (_catalog is not { } cat) return;
        if (!cat.Subjects.TryGetValue(subjectId, out var s)) return;
        // Extra time adds to what is there, so repeated calls accumulate.
        s.Time = s.Time with { ExtraSeconds = s.Time.ExtraSeconds + seconds };
        _queue?.TryEnqueue(new SubjectUpdated(subjectId, s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc));
        // Every kiosk of the subject gets the new time.
        if (_hubContext != null)
        {
            await _hubContext.Clients.Group(SubjectGroup(subjectId)).SendAsync("TimeAdjusted", s.Time);
            // A candidate with extra time of its own then gets the subject time plus that extra.
            foreach (var c in cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId && c.ExtraSeconds != 0).ToList())
                await _hubContext.Clients.Group(CandidateGroup(c.Id)).SendAsync("TimeAdjusted", CombinedTime(s, c));
        }
        // 90 s logs as "2" minutes, because F0 rounds 1.5 up.
        State.Log($"Cộng {seconds / 60.0:F0} phút cho MÔN '{s.Title}' (extra={s.Time.ExtraSeconds}s).");
    }

    public async Task AddTimeToCandidateAsync(long candidateId, int seconds)
    {
        if (_catalog is not { } cat) return;
        if (!cat.CandidatesById.TryGetValue(candidateId, out var c)) return;
        if (!cat.Subjects.TryGetValue(c.SubjectId, out var s)) return;
        c.ExtraSeconds += seconds;
        _queue?.TryEnqueue(new CandidateExtraUpdated(candidateId, c.ExtraSeconds));
        // The candidate's devices get the subject time plus its own extra.
        if (_hubContext != null)
            await _hubContext.Clients.Group(CandidateGroup(candidateId)).SendAsync("TimeAdjusted", CombinedTime(s, c));
        State.Log($"Cộng {seconds / 60.0:F0} phút RIÊNG cho {c.Sbd} (extra cá nhân={c.ExtraSeconds}s).");
    }

    /// <summary>Whether a subject may be started now, and the reason when it may not.</summary>
    public (bool Ok, string Reason) CanStartSubject(int subjectId)
    {
        // Without a catalog the subject can never start.
        return _catalog is { } cat ? SubjectStartGate.Evaluate(cat, subjectId) : (false, "Chưa mở kỳ thi.");
    }

    /// <summary>Starts one subject when the start gate allows it, persists the status and tells all clients.</summary>
    public void StartSubject(int subjectId)
    {
        if (_catalog is not { } cat) return;
        if (!cat.Subjects.TryGetValue(subjectId, out var s)) return;
        var (can, why) = SubjectStartGate.Evaluate(cat, subjectId);
        if (!can) { State.Log("Từ chối mở thi môn '" + s.Title + "': " + why); return; }

        // This is read before the status is overwritten. Starting a subject that is already
        // Testing re-broadcasts its state but sends no telemetry.
        var firstStart = s.Status != "Testing";
        s.Status = "Testing";
        _queue?.TryEnqueue(new SubjectUpdated(subjectId, s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc));
        // Broadcast "Testing" to all clients. Fire-and-forget.
        if (_hubContext != null)
            _ = _hubContext.Clients.All.SendAsync("SubjectStateChanged", subjectId, s.Status);
        State.Log("BẮT ĐẦU thi môn '" + s.Title + "'.");
        if (firstStart)
        {
            // A telemetry failure is swallowed so it cannot undo a start that has already been
            // persisted and broadcast.
            try { Telemetry.Track.ExamStarted(CandidatesOf(subjectId).Count, 1); } catch { }
        }
    }
}
