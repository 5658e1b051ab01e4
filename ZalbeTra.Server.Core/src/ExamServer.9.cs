/*
 * Builds a per-subject item analysis from finished candidates' marked answers, looks up candidate
 * answers, pushes SignalR notifications and adds exam time. Most methods first check `_catalog`
 * and return early, or return an empty result, when no catalog is loaded. Answers come from the
 * in-memory `State` first and from `_repo` only when memory has none. Time changes and subject
 * starts update the catalog record in place. They then queue a persistence event through `_queue`
 * when one exists and broadcast to the subject, candidate or student groups built by the
 * group-name helpers.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Discovery;
using ZalbeTra.Server.Core.Dashboard;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Printing;
using System.Runtime.InteropServices;
using ZalbeTra.Server.Core.Offline;
using ZalbeTra.Server.Core.Practical;
using ZalbeTra.Server.Core.Sanctions;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared.Discovery;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Hubs;
using ZalbeTra.Shared.Time;
using DocumentFormat.OpenXml.Wordprocessing;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace ZalbeTra.Server.Core;

/// <summary>
/// Exam server: hosts the SignalR hub and exposes a stats dashboard snapshot.
/// </summary>
public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// An item is flagged only when its alpha-if-deleted beats the overall alpha by more than this
    /// margin. For example, with an overall alpha of 0.800, an item at 0.8005 is not flagged and an
    /// item at 0.802 is.
    /// </summary>
    private const double AlphaGainEpsilon = 0.001;

    private WebApplication? _app;
    private DiscoveryResponder? _discovery;
    private ExamRepository? _repo;
    /// <summary>
    /// Null means nothing is broadcast; every send below is guarded by a null check.
    /// </summary>
    private IHubContext<ExamHub>? _hubContext;
    /// <summary>
    /// Null means changes stay in memory only; callers use `?.TryEnqueue`.
    /// </summary>
    private PersistenceQueue? _queue;
    private ExportKeyProvider? _exportKeys;
    private PracticalTemplateSource? _templateSource;
    private bool _allowMobile;

    /// <summary>
    /// Only these four types get per-option rows in the analysis. Dien, TuLuan, Ghep and DoanVan do
    /// not.
    /// </summary>
    private static bool IsChoice(QuestionType t) => t is QuestionType.DungSai or QuestionType.Chon1 or QuestionType.ChonN or QuestionType.Chon1MultiAnswer;

    /// <summary>
    /// Choice types plus Dien; TuLuan, Ghep and DoanVan fall outside this set.
    /// </summary>
    private static bool IsGraded(QuestionType t) => IsChoice(t) || t == QuestionType.Dien;

    /// <summary>
    /// In-memory answers win. Candidates with none in memory are fetched from the repository in a
    /// single batch call. When `_repo` is null, those candidates are left out of the result, so
    /// callers must fall back with `TryGetValue`.
    /// </summary>
    private async Task<IReadOnlyDictionary<long, IReadOnlyDictionary<int, string>>> AnswersForReportAsync(
        IReadOnlyList<CandidateRecord> cands)
    {
        var result = new Dictionary<long, IReadOnlyDictionary<int, string>>(cands.Count);
        var missing = new List<long>();
        foreach (var c in cands)
        {
            // An empty dictionary here also covers a candidate who really answered nothing; such a
            // candidate still goes to the database lookup.
            var d = State.GetAnswers(c.Id);
            if (d.Count > 0) result[c.Id] = d;
            else missing.Add(c.Id);
        }
        if (missing.Count > 0 && _repo != null)
        {
            var loaded = await _repo.GetAnswersForCandidatesAsync(missing);
            foreach (var id in missing)
                result[id] = loaded.TryGetValue(id, out var d) ? d : EmptyAnswers;
        }
        return result;
    }

    /// <summary>
    /// Chon1MultiAnswer shares the "Chọn 1" label with Chon1, and any other type shows "?".
    /// </summary>
    private static string TypeText(QuestionType t) => t switch
    {
        QuestionType.DungSai => "Đúng/Sai",
        QuestionType.Chon1 or QuestionType.Chon1MultiAnswer => "Chọn 1",
        QuestionType.ChonN => "Chọn nhiều",
        QuestionType.Dien => "Điền",
        QuestionType.TuLuan => "Tự luận",
        QuestionType.Ghep => "Ghép",
        QuestionType.DoanVan => "Đoạn văn",
        _ => "?",
    };

    /// <summary>
    /// Returns null when no catalog is loaded. Only candidates of the subject with `IsDone` are
    /// analysed. The steps are: collect questions, re-mark every candidate, form 27% upper and
    /// lower groups, compute reliability, then build one row per question, followed by the score
    /// distribution.
    /// </summary>
    public async Task<ExamAnalysisDto?> BuildExamAnalysisAsync(int subjectId)
    {
        if (_catalog == null) return null;
        var cat = _catalog;
        var subj = cat.Subjects.GetValueOrDefault(subjectId);
        var finished = cat.CandidatesById.Values.Where(c => c.SubjectId == subjectId && c.IsDone).ToList();

        // Union of all affected papers' questions, ordered by paper.
        var order = new List<int>();
        var agg = new Dictionary<int, ItemAgg>();
        // Papers are walked in ascending `TestId` order. A question shared by several papers is
        // kept once and tied to the first paper on which it appears.
        foreach (var pid in finished.Select(c => c.TestId).Distinct().OrderBy(id => id))
            foreach (var q in cat.QuestionsOf(pid))
            {
                if (agg.ContainsKey(q.Id)) continue;
                order.Add(q.Id);
                agg[q.Id] = new ItemAgg(q, pid);
            }

        var finishedAnswers = await AnswersForReportAsync(finished);
        var perCand = new Dictionary<long, Dictionary<int, CandItem>>(finished.Count);
        var totals = new Dictionary<long, double>(finished.Count);
        foreach (var c in finished)
        {
            var ans = finishedAnswers.TryGetValue(c.Id, out var d) ? d : EmptyAnswers;
            var candItems = new Dictionary<int, CandItem>();
            foreach (var q in cat.QuestionsFor(c))
                MarkQuestion(q, ans, candItems, cat.PartScoreFor(c.TestId, q.Group));
            perCand[c.Id] = candItems;
            // This total is the sum of the re-marked item scores, not `c.Score`. It is the
            // criterion for the point-biserial correlations below.
            totals[c.Id] = candItems.Values.Sum(it => it.Score);
        }

        // Ranking for the upper and lower groups uses the stored `Score`, with null counted as 0.
        var ranked = finished.OrderByDescending(c => c.Score ?? 0d).ToList();
        // The group size is 27% of finished candidates, rounded, with a minimum of 1. For example,
        // 40 candidates gives 10.8, so 11, and 10 candidates gives 2.7, so 3. With no candidates,
        // `Take` simply yields empty groups.
        var gsize = Math.Max(1, (int)Math.Round(ranked.Count * 0.27));
        var top = ranked.Take(gsize).ToList();
        // Taken from the end of the ranking. With a single candidate, that candidate sits in both
        // groups.
        var bottom = ranked.AsEnumerable().Reverse().Take(gsize).ToList();

        // Reliability over the objective items.
        var relItems = order.Where(id => RelevantTypes.Contains(agg[id].Q.Type)).ToList();
        var relIndex = new Dictionary<int, int>(relItems.Count);
        for (var i = 0; i < relItems.Count; i++) relIndex[relItems[i]] = i;
        // This matrix holds raw item scores, with 0 for an item missing from a candidate's paper.
        // The alpha computed from the right-answer 0/1 matrix below amounts to KR-20.
        List<double[]> MatrixOf(IEnumerable<CandidateRecord> cs) =>
            cs.Select(c => relItems.Select(id => perCand[c.Id].GetValueOrDefault(id)?.Score ?? 0d).ToArray()).ToList();
        List<double[]> MatrixCorrect(IEnumerable<CandidateRecord> cs) =>
            cs.Select(c => relItems.Select(id => perCand[c.Id].GetValueOrDefault(id)?.Correct == true ? 1d : 0d).ToArray()).ToList();
        var rel = CttStatistics.Reliability(MatrixOf(finished), relItems.Count);
        var kr20 = CttStatistics.Reliability(MatrixCorrect(finished), relItems.Count).Alpha;
        // SEM = SD·√(1−α); clamping keeps the root defined when α exceeds 1. For example, SD 2.0
        // and α 0.75 give 2·0.5 = 1.0. SEM is null when alpha is.
        double? sem = rel.Alpha is { } a ? rel.TotalSd * Math.Sqrt(Math.Max(0, 1 - a)) : null;

        var changeMap = new Dictionary<(long bc, int be), int>();
        if (_repo != null)
        {
            var sc = await _repo.LoadAnswerChangeCountsAsync(finished.Select(c => c.Id).ToList());
            foreach (var (bc, be, br) in sc) changeMap[(bc, be)] = br;
        }

        var items = new List<ItemAnalysisDto>(order.Count);
        var stt = 1;
        foreach (var rid in order)
        {
            var a2 = agg[rid];
            var q = a2.Q;
            // Only candidates whose paper carried this question. Their re-marked totals become the
            // correlation criterion.
            var binary = finished.Where(c => perCand[c.Id].GetValueOrDefault(rid) is not null).ToList();
            var binScores = binary.Select(c => totals[c.Id]).ToList();

            // `p` is the share of examinees marked correct, and 0 when nobody sat the item.
            var p = a2.Examinees > 0 ? (double)a2.Correct / a2.Examinees : 0;
            // Upper-lower index: the value of `MeanScore` on the correct flag in the top group
            // minus that in the bottom group.
            var discrim = MeanScore(top, rid, it => it.Correct) - MeanScore(bottom, rid, it => it.Correct);
            // Point-biserial between item score and total, computed only for scored items; it is
            // null otherwise.
            var pb = a2.Scored ? CttStatistics.Pearson(binary.Select(c => perCand[c.Id][rid].Score).ToList(), binScores) : null;
            // Alpha-if-deleted exists only for items included in the reliability set.
            double? aif = relIndex.TryGetValue(rid, out var ri) ? rel.AlphaIfDeleted[ri] : (double?)null;

            var sumP = 0d; var numSwap = 0;
            foreach (var c in binary)
                if (changeMap.TryGetValue((c.Id, perCand[c.Id][rid].Qid), out var br))
                { sumP += Math.Max(0, br - 1); numSwap++; }
            var avgChange = numSwap > 0 ? sumP / numSwap : 0d;

            var options = new List<ItemOptionDto>();
            if (IsChoice(q.Type))
            {
                var idx = 0;
                // Labels A, B, C… follow `DisplayIndex` order, not option id order.
                foreach (var o in q.Answers.OrderBy(x => x.DisplayIndex))
                {
                    var n = a2.OptionCounts.GetValueOrDefault(o.Id);
                    var oPct = a2.Examinees > 0 ? n * 100.0 / a2.Examinees : 0;
                    var oTop = MeanScore(top, rid, it => it.OptionId == o.Id) * 100.0;
                    var oBot = MeanScore(bottom, rid, it => it.OptionId == o.Id) * 100.0;
                    var oPb = a2.Scored ? CttStatistics.Pearson(binary.Select(c => perCand[c.Id][rid].OptionId == o.Id ? 1d : 0d).ToList(), binScores) : null;
                    // No option-level issue is raised for true/false items or for unscored items.
                    var oIssue = a2.Scored && q.Type != QuestionType.DungSai
                        ? CttStatistics.OptionIssue(o.IsCorrected, oPct, oPb, a2.Examinees) : null;
                    // The option discrimination turns the two group percentages back into a
                    // fraction. For example, 60% in the top group and 20% in the bottom group give
                    // 0.40.
                    options.Add(new ItemOptionDto(((char)('A' + idx++)).ToString(), Strip(o.Html), n, oPct, o.IsCorrected, oTop, oBot, (oTop - oBot) / 100.0, oPb, oIssue));
                }
            }

            DifficultyBand? diff = null; DiscriminationBand? band = null; ItemQuality? quality = null;
            var issues = new List<string>(); string rec = "";
            // Bands, quality and issues are set only for scored items with at least one examinee.
            // A null point-biserial is treated as 0.
            if (a2.Scored && a2.Examinees > 0)
            {
                diff = CttStatistics.Difficulty(p);
                band = CttStatistics.Discrimination(pb.GetValueOrDefault());
                quality = CttStatistics.Quality(p, pb.GetValueOrDefault());
                issues.AddRange(CttStatistics.ItemIssues(p, pb.GetValueOrDefault()));
                if (aif is { } g && rel.Alpha is { } relAfter && g > relAfter + AlphaGainEpsilon)
                    issues.Add(CttStatistics.AlphaGainIssue(relAfter, g));
                foreach (var o in options)
                    if (o.Issue is not null) issues.Add($"Phương án {o.Label}: {o.Issue}");
                // `quality` was just assigned above, so the null-forgiving access holds inside
                // this branch.
                rec = CttStatistics.Recommendation(quality!.Value, options.Any(o => o.Issue is not null));
            }

            items.Add(new ItemAnalysisDto(
                stt++, q.Code, q.Html, TypeText(q.Type), a2.Max ?? q.Score, a2.Examinees, a2.Answered, a2.Correct, p, discrim,
                avgChange, a2.Scored, pb, aif, diff, band, quality, rec, issues, issues.Count > 0, options));
        }

        // Distribution + stats.
        var finScore = finished.Where(c => c.Score is not null).Select(c => c.Score!.Value).ToList();
        // Candidates with a null score are excluded; the average is 0 when none remain.
        var avg = finScore.DefaultIfEmpty(0).Average();
        var maxScore = subj?.MaxScore ?? 0;
        // The maximum is chosen in this order: subject maximum, then highest `RawMax`, then the
        // best score rounded up, then 10. For example, with no subject maximum, no `RawMax` and a
        // best score of 8.4, the maximum becomes 9.
        if (maxScore <= 0) maxScore = finished.Select(c => c.RawMax ?? 0).DefaultIfEmpty(0).Max();
        if (maxScore <= 0 && finScore.Count > 0) maxScore = Math.Ceiling(finScore.Max());
        if (maxScore <= 0) maxScore = 10;

        return new ExamAnalysisDto(
            subj?.Title ?? "", finished.Count, items.Count, avg, items, relItems.Count,
            rel.Alpha, kr20, sem, rel.TotalMean, rel.TotalSd, maxScore, finScore);
    }

    /// <summary>
    /// Reads go through `_catalogHolder`. Every assignment, including assigning null, also rebuilds
    /// the asset manifests.
    /// </summary>
    private ExamCatalog? _catalog
    {
        get => _catalogHolder.Current;
        set
        {
            _catalogHolder.Current = value;
            RebuildAssetManifests();
        }
    }

    /// <summary>
    /// These strings are the SignalR group names that every targeted send in this class addresses.
    /// </summary>
    public static string SubjectGroup(int subjectId) => $"subject:{subjectId}";
    public static string CandidateGroup(long candidateId) => $"candidate:{candidateId}";
    public static string StudentGroup(int studentId) => $"student:{studentId}";

    /// <summary>
    /// Does nothing without a hub, a catalog or a known candidate. When the candidate is linked to
    /// a student, the student group is notified as well.
    /// </summary>
    private async Task NotifyMySubjectsChangedAsync(long candidateId)
    {
        if (_hubContext == null || _catalog == null) return;
        if (!_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        await _hubContext.Clients.Group(CandidateGroup(candidateId))
            .SendAsync("MySubjectsChanged", c.SubjectId);
        if (c.StudentId is { } sid)
            await _hubContext.Clients.Group(StudentGroup(sid)).SendAsync("MySubjectsChanged", c.SubjectId);
    }

    /// <summary>
    /// Returns empty collections instead of null when no catalog is loaded.
    /// </summary>
    public DashboardSnapshot BuildDashboard() => _catalog != null
        ? DashboardBuilder.Build(_catalog, State)
        : new DashboardSnapshot(Array.Empty<DashboardSubject>(), Array.Empty<DashboardCandidate>());

    public SubjectsOverview BuildSubjects() => _catalog != null
        ? DashboardBuilder.BuildSubjects(_catalog, State)
        : new SubjectsOverview(Array.Empty<DashboardSubject>(), 0, 0, 0, 0);

    /// <summary>
    /// Lazy load: reads a candidate's per-question answers from the DB once, unless they are already in memory.
    /// </summary>
    public static void HydrateAnswers(ServerState state, ExamRepository? repo, long candidateId)
    {
        if (repo == null) return;
        // The hydration gate is checked before the in-memory check, so a candidate passes through
        // here at most as far as the gate allows.
        if (!state.TryBeginHydration(candidateId)) return;   // another thread owns it / already hydrated
        if (state.HasAnswers(candidateId)) return;           // answers already in memory — keep them
        foreach (var r in repo.GetAnswerRowsForCandidate(candidateId))
            state.RestoreAnswer(r.CandidateId, r.QuestionId, r.AnswersText, r.ClientSeq);
    }

    /// <summary>
    /// Read-only: answers loaded from the database are returned in a fresh dictionary each call and
    /// are not stored in `state`. A repeated question id keeps the last row's text.
    /// </summary>
    public static IReadOnlyDictionary<int, string> AnswersForView(ServerState state, ExamRepository? repo, long candidateId)
    {
        if (state.HasAnswers(candidateId)) return state.GetAnswers(candidateId);
        if (repo == null) return EmptyAnswers;
        var d = new Dictionary<int, string>();
        foreach (var r in repo.GetAnswerRowsForCandidate(candidateId)) d[r.QuestionId] = r.AnswersText;
        return d;
    }

    /// <summary>
    /// `with` builds a new value and leaves `s.Time` as it is. For example, a subject extra of 300
    /// s plus a candidate extra of 120 s gives 420 s.
    /// </summary>
    private static SubjectTimeInfo CombinedTime(SubjectRecord s, CandidateRecord c) =>
        s.Time with { ExtraSeconds = s.Time.ExtraSeconds + c.ExtraSeconds };

    /// <summary>Add extra time to a whole SUBJECT (everyone in it).</summary>
    public async Task AddTimeToSubjectAsync(int subjectId, int seconds)
    {
        if (_catalog == null || !_catalog.Subjects.TryGetValue(subjectId, out var s)) return;
        // `seconds` is added as given, so a negative value reduces the extra time.
        s.Time = s.Time with { ExtraSeconds = s.Time.ExtraSeconds + seconds };
        // The persisted event carries the new subject total, not the added amount.
        _queue?.TryEnqueue(new SubjectUpdated(subjectId, s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc));
        if (_hubContext != null)
        {
            await _hubContext.Clients.Group(SubjectGroup(subjectId)).SendAsync("TimeAdjusted", s.Time);
            // Candidates with a personal extra get their combined time after the subject-wide
            // message. `ToList` fixes the set before the awaits.
            foreach (var c in _catalog.CandidatesById.Values.Where(c => c.SubjectId == subjectId && c.ExtraSeconds != 0).ToList())
                await _hubContext.Clients.Group(CandidateGroup(c.Id)).SendAsync("TimeAdjusted", CombinedTime(s, c));
        }
        // Minutes are shown with no decimals; for example, 300 s appears as 5.
        State.Log($"Cộng {seconds / 60.0:F0} phút cho MÔN '{s.Title}' (extra={s.Time.ExtraSeconds}s).");
    }

    /// <summary>Add extra time to ONE candidate only; combines with the subject extra via CombinedTime.</summary>
    public async Task AddTimeToCandidateAsync(long candidateId, int seconds)
    {
        if (_catalog == null) return;
        if (!_catalog.CandidatesById.TryGetValue(candidateId, out var c)) return;
        if (!_catalog.Subjects.TryGetValue(c.SubjectId, out var s)) return;
        // The personal extra accumulates, and the queued event carries the new total.
        c.ExtraSeconds += seconds;
        _queue?.TryEnqueue(new CandidateExtraUpdated(candidateId, c.ExtraSeconds));
        if (_hubContext != null)
            await _hubContext.Clients.Group(CandidateGroup(candidateId)).SendAsync("TimeAdjusted", CombinedTime(s, c));
        State.Log($"Cộng {seconds / 60.0:F0} phút RIÊNG cho {c.Sbd} (extra cá nhân={c.ExtraSeconds}s).");
    }

    /// <summary>True + "" if the subject may start, otherwise false + the reason.</summary>
    public (bool Allowed, string Reason) CanStartSubject(int subjectId) =>
        _catalog != null ? SubjectStartGate.Evaluate(_catalog, subjectId) : (false, "Chưa mở kỳ thi.");

    public void StartSubject(int subjectId)
    {
        if (_catalog == null || !_catalog.Subjects.TryGetValue(subjectId, out var s)) return;
        // Gate: refuse unless the subject passes the start checks.
        var (ok, why) = SubjectStartGate.Evaluate(_catalog, subjectId);
        if (!ok) { State.Log($"Từ chối mở thi môn '{s.Title}': {why}"); return; }
        // Captures whether the subject was already Testing before overwriting the status, so
        // telemetry is sent only on the first start.
        var fromPending = s.Status == "Testing";   // already Testing ⇒ don't double-count
        s.Status = "Testing";
        _queue?.TryEnqueue(new SubjectUpdated(subjectId, s.Status, s.Time.ExtraSeconds, s.LatestJoinUtc));
        if (_hubContext != null)
            _ = _hubContext.Clients.All.SendAsync("SubjectStateChanged", subjectId, s.Status);
        State.Log($"BẮT ĐẦU thi môn '{s.Title}'.");
        // Telemetry exceptions are swallowed so they cannot interrupt the start.
        if (!fromPending) try { ZalbeTra.Telemetry.Track.ExamStarted(CandidatesOf(subjectId).Count, 1); } catch { }
    }
}
