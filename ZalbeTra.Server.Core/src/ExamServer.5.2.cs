/*
 * Builds read-only views of one candidate's graded work. These are an answer sheet with one row
 * per leaf question, a detail list in which parent questions become headers spanning their leaf
 * numbers, and a chronological timeline of answer revisions read from the answer log. Each view
 * walks the candidate's question tree from the loaded catalog, numbering leaves in paper order by
 * recursion, and grades each leaf through ScoringService together with any manual score. Describer
 * helpers turn stored answer text into readable text or option letters: comma-separated answer
 * ids, parsed answer maps, or order sequences. The mobile-connection setting is loaded and saved
 * here, and practical-exam configuration is served over HTTP.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Telemetry = ZalbeTra.Telemetry.Telemetry;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Monitoring;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Server.Core.Practical;
using ZalbeTra.Server.Core.Network;
using ZalbeTra.Server.Core.Prefetch;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Protocol;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// Returns null when no catalog is loaded or the id is unknown; otherwise the sheet is filled
    /// by the local Add, which shares the counters and the row list declared below.
    /// </summary>
    public AnswerSheetDto? AnswerSheet(long id) {

        if (_catalog is null || !_catalog.CandidatesById.TryGetValue(id, out var c)) return null;
        var subject = _catalog.SubjectFor(c);
        var studentCode = c.StudentCode;
        string? studentBirthday = null;
        // A linked student record takes precedence: its code replaces the candidate's own code,
        // and it is the only source of the birthday.
        if (c.StudentId is { } sid && _catalog.Students.TryGetValue(sid, out var st)) { studentCode = st.Code; studentBirthday = st.Birthday; }
        string? roomName = c.RoomId is { } rid && _catalog.Rooms.TryGetValue(rid, out var rm) ? rm.Name : null;
        string? slotName = c.SlotId is { } sl && _catalog.Slots.TryGetValue(sl, out var slot) ? slot.Name : null;
        var testName = _catalog.TestNames.TryGetValue(c.TestId, out var tn) ? tn : "";
        // An empty or missing test code falls back to the test name, which itself may be "".
        var testCode = _catalog.TestCodes.TryGetValue(c.TestId, out var tc) && tc.Length > 0 ? tc : testName;
        var answers = AnswersForView(State, _repo, id);
        var questions = _catalog.QuestionsFor(c);
        double total = 0, max = 0; int answered = 0, leafCount = 0;
        List<AnswerSheetRowDto> rows = new();
        // Each top-level question looks up the part score for its group, and every descendant
        // inherits that same part score.
        foreach (var q in questions) Add(q, _catalog.PartScoreFor(c.TestId, q.Group));
        // Without a subject the sheet shows 2 decimal digits; final score then falls back to the
        // raw stored score.
        int digits = subject == null ? 2 : ZalbeTra.Shared.Exam.ScoreRounding.DisplayDigits(subject.RoundRule, subject.RoundDigit);
        double? finalScore = subject is not null ? ZalbeTra.Server.Core.Scoring.ScoreFormula.FinalScore(c, subject) : c.Score;
        return new AnswerSheetDto(c.Id, c.Sbd, c.FullName, studentCode, studentBirthday, subject?.Title ?? "", roomName, slotName, c.SeatNo,
            testName, testCode, c.Status, c.Score, finalScore, max, answered, leafCount, digits, c.Penalty, c.FinishedUtc, rows);

        // parents recurse into their children; every leaf becomes one numbered row
        void Add(QuestionRecord node, string? partScore)
        {
            var kids = _catalog.ChildrenOf(node.Id);
            if (kids.Count > 0) { foreach (var k in kids) Add(k, partScore); return; }
            // Pre-increment makes the first leaf "1", and leafCount ends up equal to the number of
            // rows.
            var number = (++leafCount).ToString();
            answers.TryGetValue(node.Id, out var your);
            bool hasAns = !string.IsNullOrWhiteSpace(your);
            if (hasAns) answered++;
            // The full-marks flag is only set for auto-graded types with a positive maximum, e.g.
            // 1.0 of 1.0 is flagged, while a question worth 0 never is.
            bool auto = node.Type is QuestionType.TrueFalse or QuestionType.Single or QuestionType.Multi or QuestionType.Fill or QuestionType.ShortAnswer;
            double got = ScoringService.Grade(node, your, partScore, _catalog.ManualScore(c.Id, node.Id));
            total += got;
            double qmax = ScoringService.MaxScore(node, partScore);
            max += qmax;
            rows.Add(new AnswerSheetRowDto(number, DescribeAnsShort(node, your) ?? "", got, qmax, auto && qmax > 0 && got >= qmax, auto, hasAns));
        }
    }


    /// <summary>Whether mobile connections are accepted (persisted as a setting, mirrored into <c>State.AllowMobile</c>).</summary>
    public bool AllowMobile => _allowMobile;

    /// <summary>Load persisted web settings (e.g. the mobile toggle) from the database.</summary>
    public async Task LoadWebSettingsAsync()
    {
        // Without a repository the current field value is kept and only mirrored into State.
        if (_repo is not null)
        {
            var v = await _repo.GetSettingAsync("allow_mobile");
            // Only the exact stored value "1" enables mobile; a missing setting or any other value
            // means off.
            _allowMobile = v == "1";
        }
        State.AllowMobile = _allowMobile;
    }

    /// <summary>Enable/disable mobile connections (default off).</summary>
    public async Task SetAllowMobileAsync(bool value)
    {
        // Without a repository nothing changes, neither the field nor State.
        if (_repo is null) return;
        // The setting is written before the in-memory values, so if the write throws, memory still
        // matches the stored value.
        await _repo.SetSettingAsync("allow_mobile", value ? "1" : "0");
        _allowMobile = value;
        State.AllowMobile = value;
    }


    // ---- answer remark (review) support ----
    private static string Strip(string? s) => string.IsNullOrEmpty(s) ? "" : System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(s, @"<.*?>", "")).Trim();

    /// <summary>
    /// Blank text yields null despite the return type, so callers coalesce with ??. Ids are
    /// filtered to integers and output follows q.Answers order rather than submitted order, e.g.
    /// "3,x,1" keeps ids 3 and 1.
    /// </summary>
    private static string DescribeAns(QuestionRecord q, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null!;
        if (q.Type == QuestionType.Fill) return ScoringService.FillAnswerText(q, text);
        if (IsArrange(q)) return DescribeArranged(q, text);
        var ids = text.Split(',').Where(x => int.TryParse(x, out _)).Select(int.Parse).ToHashSet();
        return string.Join(", ", q.Answers.Where(a => ids.Contains(a.Id)).Select(a => Strip(a.Html)));
    }
    /// <summary>
    /// Ordering questions show the key sequence, sorted by OrderInKey with Id breaking ties and
    /// joined by spaces; other types list the correct options joined by commas.
    /// </summary>
    private static string DescribeCorrect(QuestionRecord q)
    {
        if (!IsArrange(q)) return string.Join(", ", q.Answers.Where(a => a.IsCorrected).Select(a => Strip(a.Html)));
        return string.Join(" ", q.Answers.OrderBy(a => a.OrderInKey).ThenBy(a => a.Id).Select(a => Strip(a.Html)));
    }

    /// <summary>
    /// Ordering ("arrange") questions are Multi questions whose DisplayType is 7.
    /// </summary>
    private static bool IsArrange(QuestionRecord q) => q.Type == QuestionType.Multi && q.DisplayType == 7;

    /// <summary>Order-exercise answer rendered in the candidate's submitted order (CSV id sequence).</summary>
    private static string DescribeArranged(QuestionRecord q, string? text)
    {
        // Grouping by id keeps the first answer when ids repeat, so building the dictionary cannot
        // throw on duplicates.
        var byId = q.Answers.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        // Keeps the candidate's submitted order; non-numeric or unknown ids are dropped and
        // repeated ids repeat.
        return string.Join(" ", text!.Split(',').Select(x => int.TryParse(x, out var id) && byId.TryGetValue(id, out var a) ? Strip(a.Html) : null).Where(x => x != null));
    }

    /// <summary>
    /// Returns null for essay or practical questions and for questions without options. When the
    /// answer parses as a map, the selected-id set stays empty and per-option values come from the
    /// map instead.
    /// </summary>
    private static IReadOnlyList<CandidateDetailOption>? BuildDetailOptions(QuestionRecord q, string? your)
    {
        if (q.Type is QuestionType.Essay or QuestionType.Practical || q.Answers.Count == 0) return null;
        var ans = q.Answers.OrderBy(a => a.DisplayIndex).ToList();
        var tFF = string.IsNullOrWhiteSpace(your) ? null : ScoringService.ParseAnswerMap(your, q);
        var sel = string.IsNullOrWhiteSpace(your) || tFF is not null ? new HashSet<int>() : your!.Split(',').Where(x => int.TryParse(x, out _)).Select(int.Parse).ToHashSet();
        var opts = new List<CandidateDetailOption>(ans.Count);
        for (int i = 0; i < ans.Count; i++)
        {
            var a = ans[i];
            // True/false options use lowercase letters, others uppercase; indexes past 25 all show
            // 'Z', e.g. index 30 → "Z".
            string letter = ((char)((q.Type == QuestionType.TrueFalse ? 'a' : 'A') + System.Math.Min(i, 25))).ToString();
            string? tf = null; bool isSel;
            if (q.Type == QuestionType.Fill)
            {
                // Without a parsed map, the whole fill answer is attached to the first option
                // only.
                tf = tFF is null ? (i == 0 ? your : null) : (tFF.TryGetValue(a.Id, out var v) ? v : null);
                isSel = !string.IsNullOrWhiteSpace(tf);
            }
            else if (q.Type == QuestionType.TrueFalse && tFF is not null)
            { tf = tFF.TryGetValue(a.Id, out var v) ? v : null; isSel = tf == "1" || tf == "0"; }
            else isSel = sel.Contains(a.Id);
            // The option HTML is passed unstripped here, unlike the text describers, which strip
            // tags.
            opts.Add(new CandidateDetailOption(letter, a.Html, isSel, a.IsCorrected, tf));
        }
        return opts;
    }

    /// <summary>
    /// Read through Current, which may be null, so WritePracticalConfig falls back to defaults when
    /// no catalog is held.
    /// </summary>
    private readonly CatalogHolder _catalogHolder = new();

    private static string DescribeFillShort(QuestionRecord q, string text) => ZalbeTra.Server.Core.Scoring.ScoringService.FillAnswerText(q, text);
    /// <summary>
    /// Short answer form for the answer sheet. True/false maps become one character per option in
    /// display order ('1' → 'Đ', '0' → 'S', otherwise '–'), e.g. three options with values 1, 0 and
    /// none give "ĐS–". Other types become letters by display position, e.g. display ids 7, 4, 9
    /// and text "9,7" give "A, C"; when no letter matches, the longer DescribeAns text is used.
    /// </summary>
    private static string? DescribeAnsShort(QuestionRecord q, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (q.Type == QuestionType.Fill) return DescribeFillShort(q, text);
        if (q.Type is QuestionType.Essay or QuestionType.Practical) return "Đã trả lời";   // essay: no option to echo
        if (IsArrange(q)) return DescribeArranged(q, text);                    // order chips in submitted order
        var byIdAll = q.Answers.OrderBy(a => a.DisplayIndex).ToList();
        string Letter(int idx) => ((char)('A' + System.Math.Min(idx, 25))).ToString();
        if (q.Type == QuestionType.TrueFalse)
        {
            var mapTF = ZalbeTra.Server.Core.Scoring.ScoringService.ParseAnswerMap(text, q);
            if (mapTF is not null)
            {
                var sb = new System.Text.StringBuilder(byIdAll.Count);
                foreach (var a in byIdAll) { mapTF.TryGetValue(a.Id, out var v); sb.Append(v == "1" ? 'Đ' : v == "0" ? 'S' : '–'); }
                return sb.ToString();
            }
        }
        var sel = text.Split(',').Where(x => int.TryParse(x, out _)).Select(int.Parse).ToHashSet();
        var letters = new List<string>();
        for (int i = 0; i < byIdAll.Count; i++) if (sel.Contains(byIdAll[i].Id)) letters.Add(Letter(i));
        return letters.Count > 0 ? string.Join(", ", letters) : DescribeAns(q, text);
    }

    /// <summary>Timeline of answer revisions for one candidate (session), oldest → newest. Needs the DB.</summary>
    public async Task<IReadOnlyList<AnswerTimelineEntry>> CandidateAnswerTimelineAsync(long id)
    {
        // Returns an empty list when the repository, the catalog or the candidate is missing.
        if (_repo is null || _catalog is null || !_catalog.CandidatesById.TryGetValue(id, out var c)) return Array.Empty<AnswerTimelineEntry>();
        // Leaf numbers start at 1 so they match the answer-sheet and detail numbering.
        var numberOf = new Dictionary<int, int>(); int n = 1;
        foreach (var q in _catalog.QuestionsFor(c)) AssignLeaves(q);
        var rows = await _repo.LoadAnswerLogAsync(id);
        var list = new List<AnswerTimelineEntry>(rows.Count);
        // Rows are chronological: the first sighting of (attempt, question) is a save, later ones are re-edits.
        var seen = new HashSet<(int, int)>();
        // Starting from the first row's attempt keeps the first row from being marked as a new
        // attempt.
        int curAttempt = rows.Count > 0 ? rows[0].Attempt : 1;
        System.DateTime? prev = null;
        foreach (var r in rows)
        {
            var isNewAttempt = r.Attempt != curAttempt;   // candidate reopened the sheet → session separator
            curAttempt = r.Attempt;
            _catalog.Questions.TryGetValue(r.QuestionId, out var q);
            // A question missing from the catalog shows its raw stored text.
            var ans = q is not null ? (DescribeAns(q, r.AnswersText) ?? "") : (r.AnswersText ?? "");
            // An empty described answer means the candidate cleared their choice, so a placeholder
            // is shown.
            if (string.IsNullOrWhiteSpace(ans)) ans = "(bỏ chọn)";
            var at = r.LoggedUtc.ToLocalTime();
            // delta since the previous logged change (none for the first row)
            var delta = prev is { } p ? FormatDelta(at - p) : "—";
            prev = at;
            var reEdit = !seen.Add((r.Attempt, r.QuestionId));   // seen before → this is a modification, not the first save
            // Number 0 marks a logged question that is not among this candidate's leaves.
            var number = numberOf.TryGetValue(r.QuestionId, out var nq) ? nq : 0;
            list.Add(new AnswerTimelineEntry(at.ToString("HH:mm:ss"), number, ans, r.Attempt, delta, reEdit, isNewAttempt));
        }
        return list;

        // leaves are numbered in paper order; parents only recurse
        void AssignLeaves(QuestionRecord node)
        {
            var kids = _catalog.ChildrenOf(node.Id);
            if (kids.Count > 0) { foreach (var k in kids) AssignLeaves(k); return; }
            numberOf[node.Id] = n++;
        }
    }

    /// <summary>Compact human delta string: "0s", "Xs", "XmYYs", "XhYYm".</summary>
    private static string FormatDelta(System.TimeSpan t)
    {
        // Worked examples: 0.4s → "0s"; 42.6s → "43s" because the "0" format rounds; 125s →
        // "2m05s"; 3725s → "1h02m".
        if (t.TotalSeconds < 1) return "0s";
        if (t.TotalMinutes < 1) return $"{t.TotalSeconds:0}s";
        if (t.TotalHours < 1) return $"{(int)t.TotalMinutes}m{t.Seconds:00}s";
        return $"{(int)t.TotalHours}h{t.Minutes:00}m";
    }

    public string ExamName { get; set; } = "ZalbeTra Exam";

    public ServerState State { get; } = new();

    public WriteStats WriteStats { get; } = new();

    public string DbPath { get; private set; } = "";

    public bool AnnounceOnLan { get; init; } = true;

    private readonly ConcurrentDictionary<(long, int), object> _manifestLocks = new();
    private readonly ConcurrentDictionary<(long, int), long> _manifestSeq = new();
    private readonly AssetHashCache _assetHashes = new();
    private readonly AssetManifestHolder _manifestHolder = new();

    public ExamServer()
    {
    }

    /// <summary>
    /// Shared empty map for code paths that have no stored answers.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> EmptyAnswers = new Dictionary<int, string>();

    /// <summary>
    /// Builds a preview tree recursively: children are numbered from 1 within their parent and
    /// inherit its part score. A parent's score is the sum of its children's scores, and a leaf's
    /// score comes from MaxScore.
    /// </summary>
    internal static PaperPreviewQuestion ToPreview(ImportQuestion q, int number, string? partScore)
    {
        var ans = q.Answers.OrderBy(a => a.DisplayIndex)
            .Select(a => new PreviewAnswer(a.HtmlContent, a.IsCorrected, (double)a.Score)).ToList();
        var kids = q.InverseParent.Count == 0 ? null : q.InverseParent.Select((k, i) => ToPreview(k, i + 1, partScore)).ToList();
        var qt = (QuestionType)q.QuestionType;
        double qs = kids is null ? ScoringService.MaxScore(qt, (double)q.Score, partScore) : kids.Sum(c => c.Score);
        return new PaperPreviewQuestion(number, qt, q.HtmlContent, qs, ans, kids, q.DisplayType, null, q.Code, q.ChildCols);
    }

    /// <summary>
    /// True only when TestParent has an entry for the id and its value is non-null.
    /// </summary>
    private bool IsParentNode(int id) => _catalog.TestParent.TryGetValue(id, out var p) && p is not null;

    /// <summary>Practical config: autosave cadence, upload cap, ignore patterns and allowed apps.</summary>
    private IResult WritePracticalConfig(HttpContext ctx)
    {
        // Failed authentication returns 401; the subject id from TryAuth selects the subject
        // settings.
        if (!TryAuth(ctx, out _, out var subjectId)) return Results.Unauthorized();
        var c = _catalogHolder.Current;
        var s = c?.Subjects.GetValueOrDefault(subjectId);
        var ignore = PracticalDefaults.ParseIgnore(s?.IgnorePatterns);
        // A missing subject or a non-positive value falls back to 60 seconds for autosave and 50
        // MB for the upload cap.
        return Results.Json(new
        {
            autosaveSec = (s is null || s.AutosaveSec <= 0) ? 60 : s.AutosaveSec,
            maxFileMb = (s is null || s.MaxFileMb <= 0) ? 50 : s.MaxFileMb,
            ignore,
            allowedApps = PracticalDefaults.EffectiveBlacklist(s?.AllowedApps),
        });
    }

    /// <summary>
    /// Only leaves are tested for being practical file questions; a parent qualifies if any leaf
    /// beneath it does.
    /// </summary>
    private bool AnyDescendantPractical(QuestionRecord q)
    {
        var kids = _catalog.ChildrenOf(q.Id);
        if (kids.Count == 0) return QDisplay.IsPracticalFile(q.Type, q.DisplayType);
        return kids.Any(AnyDescendantPractical);
    }

    /// <summary>
    /// Passed by ref through the AddDetail recursion so the counters and totals accumulate; passing
    /// this struct by value would lose every update.
    /// </summary>
    private struct DetailAgg
    {
        public CandidateRecord C;
        public IReadOnlyDictionary<int, string> Answers;
        public List<CandidateDetailItem> Items;
        public int LeafCount;
        public int Answered;
        public double Total;
        public double Max;
    }

    // parents add a header item spanning their leaf numbers, then recurse; leaves add a graded item
    private void AddDetail(QuestionRecord q, string? partScore, ref DetailAgg a)
    {
        var kids = _catalog.ChildrenOf(q.Id);
        if (kids.Count > 0)
        {
            // The header spans the leaves below it, e.g. with 4 leaves already numbered and 3
            // leaves under this parent, the range is "5-7".
            int first = a.LeafCount + 1;
            int last = first + _catalog.LeafCountOf(q) - 1;
            var html = q.Html ?? "";
            int next = first;
            foreach (var k in kids)
            {
                // Each child's code in the parent HTML becomes that child's first leaf number,
                // then advances by the child's leaf count.
                html = HtmlTokens.ReplaceCodeWithNumber(html, k.Code, next);
                next += _catalog.LeafCountOf(k);
            }
            // The header is added before recursing, so it precedes its own leaves in the list.
            a.Items.Add(new CandidateDetailItem(first, html, null, null, 0, 0, false, false, $"{first}-{last}", false, false, 0, null, QuestionType.Single, null, 0));
            foreach (var k in kids) AddDetail(k, partScore, ref a);
            return;
        }
        // As in the answer sheet, the pre-increment numbers leaves from 1 in paper order.
        int number = ++a.LeafCount;
        a.Answers.TryGetValue(q.Id, out var your);
        if (!string.IsNullOrWhiteSpace(your)) a.Answered++;
        bool auto = q.Type is QuestionType.TrueFalse or QuestionType.Single or QuestionType.Multi or QuestionType.Fill or QuestionType.ShortAnswer;
        double got = ScoringService.Grade(q, your, partScore, _catalog.ManualScore(a.C.Id, q.Id));
        a.Total += got;
        double qmax = ScoringService.MaxScore(q, partScore);
        a.Max += qmax;
        // Practical file leaves list the uploaded files and the question id instead of answer text
        // and options; DisplayType 2 sets the second flag.
        if (QDisplay.IsPracticalFile(q.Type, q.DisplayType))
        {
            bool displayTwo = q.DisplayType == 2;
            var files = PracticalFilesFor(a.C.SubjectId, a.C.Id, q.Id);
            a.Items.Add(new CandidateDetailItem(number, q.Html, null, null, got, qmax, false, auto, null, true, displayTwo, q.Id, files, QuestionType.Single, null, 0));
            return;
        }
        // Essay and practical answers are shown as raw text; other types are described from their
        // option ids.
        var yourText = q.Type is QuestionType.Essay or QuestionType.Practical ? your : DescribeAns(q, your);
        a.Items.Add(new CandidateDetailItem(number, q.Html, yourText, DescribeCorrect(q), got, qmax, auto && qmax > 0 && got >= qmax, auto, null, false, false, 0, null, q.Type, BuildDetailOptions(q, your), q.ChildCols));
    }

    private sealed partial class ItemAgg
    {
        public int Examinees;
        public int Answered;
        public int Correct;
        public required QuestionRecord Q { get; init; }
    }
}
