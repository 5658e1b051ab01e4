/*
 * Turns a candidate's stored answers into forms for review screens. It builds per-option detail
 * rows with labels, selection state and typed values, and short one-line summaries. It also builds
 * a timeline of logged answer rows, numbered by leaf question order. The timeline first walks the
 * catalog's question tree to number leaves, then loads the answer log from the repository and
 * marks each row with the time since the previous row, repeats within an attempt and attempt
 * changes. Besides this, the class holds server state and operator and manifest bookkeeping,
 * builds preview trees for imported questions, and serves practical-exam settings with defaults.
 */
using System.Text;
using AngleSharp;
using AngleSharp.Dom;
using System.Collections.Concurrent;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZalbeTra.Server.Core.Operate;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.Core.Discovery;
using ZalbeTra.Server.Core.Practical;
using ZalbeTra.Server.Core.Prefetch;
using ZalbeTra.Server.Core.Content;
using System.Threading.Channels;
using ZalbeTra.Shared.Prefetch;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Telemetry;
using ZalbeTra.Server.Core.Scoring;
// server-side scoring helpers

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>
    /// Builds one row per option in display order, or returns null for essays and for questions
    /// with no options. The raw answer is read either as a map parsed by ScoringService or as a
    /// comma-separated list of option ids. picked stays empty whenever a map parsed. For example,
    /// "3,x,7" gives picked {3,7}, and the non-numeric part is dropped.
    /// </summary>
    static IReadOnlyList<CandidateDetailOption>? BuildDetailOptions(QuestionRecord q, string? your)
    {
        if (q.Type is QuestionType.Essay || q.Answers.Count == 0) return null;
        var ordered = q.Answers.OrderBy(a => a.DisplayIndex).ToList();
        var map = string.IsNullOrWhiteSpace(your) ? null : ScoringService.ParseAnswerMap(your, q);
        var picked = string.IsNullOrWhiteSpace(your) || map is not null
            ? new HashSet<int>()
            : your.Split(',').Where(x => int.TryParse(x, out _)).Select(int.Parse).ToHashSet();
        var options = new List<CandidateDetailOption>(ordered.Count);
        for (var i = 0; i < ordered.Count; i++)
        {
            var a = ordered[i];
            // Labels come from the option's position, lower-case for YesNo. Positions past 25 all
            // share the last letter.
            var label = ((char)((q.Type == QuestionType.YesNo ? 'a' : 'A') + Math.Min(i, 25))).ToString();
            string? value = null;
            bool selected;
            if (q.Type == QuestionType.FillText)
            {
                // When no map parsed, the whole free text is attached to the first option only.
                value = map is null ? (i == 0 ? your : null) : map.TryGetValue(a.Id, out var v) ? v : null;
                selected = !string.IsNullOrWhiteSpace(value);
            }
            else if (q.Type == QuestionType.YesNo && map is not null)
            {
                value = map.TryGetValue(a.Id, out var v) ? v : null;
                // A YesNo option counts as selected only for the values "1" or "0". Any other
                // value is still shown but not marked selected.
                selected = value is "1" or "0";
            }
            else selected = picked.Contains(a.Id);
            options.Add(new CandidateDetailOption(label, a.Html, selected, a.IsCorrected, value));
        }
        return options;
    }

    static string? DescribeFillShort(QuestionRecord q, string text) => ScoringService.FillAnswerText(q, text);

    /// <summary>
    /// Returns null for blank text and a fixed text for essays, and hands fill and arranged
    /// questions to their own helpers. For a YesNo answer that parses as a map, it gives one
    /// character per option, e.g. values 1, 0 and missing give "ĐS–". Otherwise it lists the
    /// letters of the chosen ids, e.g. ids at positions 0 and 2 give "A, C". If no id matches, it
    /// falls back to DescribeAns.
    /// </summary>
    static string? DescribeAnsShort(QuestionRecord q, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (q.Type == QuestionType.FillText) return DescribeFillShort(q, text);
        if (q.Type is QuestionType.Essay) return "Đã trả lời";
        if (IsArrange(q)) return DescribeArranged(q, text);
        var ordered = q.Answers.OrderBy(a => a.DisplayIndex).ToList();
        static string Letter(int idx) => ((char)('A' + Math.Min(idx, 25))).ToString();
        if (q.Type == QuestionType.YesNo)
        {
            var map = ScoringService.ParseAnswerMap(text, q);
            if (map is not null)
            {
                var sb = new StringBuilder(ordered.Count);
                foreach (var a in ordered)
                {
                    map.TryGetValue(a.Id, out var v);
                    sb.Append(v == "1" ? 'Đ' : v == "0" ? 'S' : '–');
                }
                return sb.ToString();
            }
        }
        var picked = text.Split(',').Where(x => int.TryParse(x, out _)).Select(int.Parse).ToHashSet();
        var letters = new List<string>();
        for (var i = 0; i < ordered.Count; i++)
            if (picked.Contains(ordered[i].Id)) letters.Add(Letter(i));
        if (letters.Count <= 0) return DescribeAns(q, text);
        return string.Join(", ", letters);
    }

    public async Task<IReadOnlyList<AnswerTimelineEntry>> CandidateAnswerTimelineAsync(long id)
    {
        // Returns an empty list when the repository or catalog is not loaded or the candidate id
        // is unknown.
        if (_repo is null || _catalog is null || !_catalog.CandidatesById.TryGetValue(id, out var cand))
            return Array.Empty<AnswerTimelineEntry>();
        var numberOf = new Dictionary<int, int>();
        var n = 1;
        // Only leaf questions get numbers, and parents just recurse into their children in order.
        // A group of three children followed by a single question numbers 1, 2, 3, 4.
        void Number(QuestionRecord question)
        {
            var kids = _catalog!.ChildrenOf(question.Id);
            if (kids.Count > 0)
            {
                foreach (var k in kids) Number(k);
                return;
            }
            numberOf[question.Id] = n++;
        }
        foreach (var question in _catalog.QuestionsFor(cand)) Number(question);
        var log = await _repo.LoadAnswerLogAsync(id);
        var entries = new List<AnswerTimelineEntry>(log.Count);
        var seen = new HashSet<(int, int)>();
        // Seeding with the first row's attempt keeps the first row from being flagged as a new
        // attempt.
        var attempt = log.Count > 0 ? log[0].Attempt : 1;
        DateTime? prev = null;
        foreach (var row in log)
        {
            var newAttempt = row.Attempt != attempt;
            attempt = row.Attempt;
            _catalog.Questions.TryGetValue(row.QuestionId, out var q);
            var text = q is not null ? DescribeAns(q, row.AnswersText) ?? "" : row.AnswersText ?? "";
            // An empty description, such as a cleared answer, shows a fixed placeholder instead.
            if (string.IsNullOrWhiteSpace(text)) text = "(bỏ chọn)";
            var at = row.LoggedUtc.ToLocalTime();
            // The first row shows a dash. prev is never reset, so deltas also span the gap between
            // attempts.
            var delta = prev is { } p ? FormatDelta(at - p) : "—";
            // True when the same question already appeared earlier in the same attempt.
            var repeated = !seen.Add((row.Attempt, row.QuestionId));
            // Logged questions outside the candidate's numbered set get number 0.
            var number = numberOf.TryGetValue(row.QuestionId, out var num) ? num : 0;
            entries.Add(new AnswerTimelineEntry(at.ToString("HH:mm:ss"), number, text, row.Attempt, delta, repeated, newAttempt));
            prev = at;
        }
        return entries;
    }

    /// <summary>
    /// Examples: 45.6 s gives "46s" because the format rounds, 125 s gives "2m05s", and 3725 s
    /// gives "1h02m". Anything under one second, negative spans included, gives "0s".
    /// </summary>
    static string FormatDelta(TimeSpan t)
    {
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
    // Operator session store / login throttle / snapshot-write lock.
    readonly ConcurrentDictionary<string, OperatorIdentity> _operators = new();
    readonly SignInThrottle _operateThrottle = new(null);
    readonly object _operateSnapLock = new();
    readonly ConcurrentDictionary<(long Exam, int Vec), object> _manifestLocks = new();
    readonly ConcurrentDictionary<(long Exam, int Vec), long> _manifestSeq = new();
    readonly AssetHashCache _assetHashes = new();
    readonly AssetManifestHolder _manifestHolder = new();

    /// <summary>
    /// Recurses through child questions, numbering them from 1 within their parent. A parent's max
    /// score is the sum of its children's max scores, not its own score.
    /// </summary>
    internal static PaperPreviewQuestion YourAnswerPreview(ImportQuestion q, int number, string? partScore)
    {
        var opts = q.Answers.OrderBy(a => a.DisplayIndex)
            .Select(a => new PreviewAnswer(a.HtmlContent, a.IsCorrected, (double)a.Score)).ToList();
        var children = q.InverseParent.Count == 0
            ? null
            : q.InverseParent.Select((k, i) => YourAnswerPreview(k, i + 1, partScore)).ToList();
        var qType = (QuestionType)q.QuestionType;
        var max = children is null ? ScoringService.MaxScore(qType, (double)q.Score, partScore) : children.Sum(c => c.Score);
        return new PaperPreviewQuestion(number, qType, q.HtmlContent, max, opts, children,
            q.DisplayType, null, q.Code, q.ChildCols);
    }

    /// <summary>
    /// True only when the catalog has an entry for the id and that entry holds a value.
    /// </summary>
    bool HasTestParent(int id) => _catalog!.TestParent.TryGetValue(id, out var parent) && parent.HasValue;

    IResult PracticalSettings(HttpContext ctx)
    {
        // Requires auth. A missing subject or non-positive settings fall back to 60-second
        // autosave and a 50 MB file limit.
        if (!TryAuth(ctx, out _, out var subjectId)) return Results.Unauthorized();
        var subject = _catalogHolder.Current?.Subjects.GetValueOrDefault(subjectId);
        var ignore = PracticalDefaults.ParseIgnore(subject?.IgnorePatterns);
        return Results.Json(new
        {
            autosaveSec = subject is null || subject.AutosaveSec <= 0 ? 60 : subject.AutosaveSec,
            maxFileMb = subject is null || subject.MaxFileMb <= 0 ? 50 : subject.MaxFileMb,
            ignorePatterns = ignore,
            processBlacklist = PracticalDefaults.EffectiveBlacklist(subject?.AllowedApps),
        });
    }

    /// <summary>
    /// A question with children counts as practical if any descendant leaf is a practical-file
    /// question.
    /// </summary>
    bool HasPracticalFile(QuestionRecord q)
    {
        var kids = _catalog!.ChildrenOf(q.Id);
        if (kids.Count <= 0) return QDisplay.IsPracticalFile(q.Type, q.DisplayType);
        return kids.Any(HasPracticalFile);
    }

    sealed class ItemAgg
    {
        public int Examinees;
        public int Answered;
        public int Correct;
        public required QuestionRecord Q { get; init; }
        public required bool Scored { get; init; }
        public double? Max { get; set; }
        public readonly Dictionary<int, int> OptionCounts = new();
    }

    sealed record CandItem(int Qid, double Score, bool Correct, double PartFrac, IReadOnlySet<int> Chosen);
}
