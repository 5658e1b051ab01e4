/*
 * Builds the result, review and settings views of the exam server from the in-memory catalog
 * (_catalog) and the database repository (_repo), either of which may be null, in which case
 * methods return null, 0 or skip the database step. Per-student analysis tallies each candidate's
 * answers by part and across the whole cohort. A POST endpoint relays client telemetry events into
 * the server's telemetry store. A repair pass reassigns test codes to match the questions
 * candidates actually answered, saves them, then regrades. Candidate detail, answer sheet and
 * answer counts all read answers through AnswersForView, and the static helpers turn stored answer
 * ids into readable text.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using ZalbeTra.Telemetry;

namespace ZalbeTra.Server.Core;

public sealed partial class ExamServer : IAsyncDisposable
{
    /// <summary>Đọc mã tải trước từ header <c>Authorization: Bearer</c> và đổi ra
    /// thí sinh tương ứng.</summary>
    private bool TryPrefetchAuth(HttpContext ctx, out int studentId)
    {
        // The out value is set first so it is assigned on every return path, including a failed
        // lookup.
        studentId = 0;
        string? h = ctx.Request.Headers["Authorization"].ToString();
        // The scheme check ignores case, so "bearer x" passes, while an empty header or any other
        // scheme fails.
        if (string.IsNullOrEmpty(h) || !h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return false;
        // The token is everything after the prefix, trimmed; whether it maps to a student is
        // decided by State.
        return State.TryResolvePrefetchToken(h["Bearer ".Length..].Trim(), out studentId);
    }

    public async Task<StudentAnalysisDto?> BuildStudentAnalysisAsync(int subjectId)
    {
        // No loaded exam means no analysis, so null is returned rather than an empty report.
        if (_catalog == null) return null;
        var subj = _catalog.Subjects.GetValueOrDefault(subjectId);
        var finished = _catalog.CandidatesById.Values.Where(c => IsAnalysisCandidate(c, subjectId)).ToList();
        // partOrder keeps parts in the order they are first met across all candidates, and
        // partSeen stops duplicates, so every row shares one column order.
        var partOrder = new List<string>();
        var partSeen = new HashSet<string>();
        var changeByCand = new Dictionary<long, int>();
        if (_repo != null)
            foreach (var (candId, _, changes) in await _repo.LoadAnswerChangeCountsAsync(finished.Select(c => c.Id).ToList()))
                changeByCand[candId] = changeByCand.GetValueOrDefault(candId) + Math.Max(0, changes - 1);
        var cohortCorrect = new Dictionary<string, int>();
        var cohortTotal = new Dictionary<string, int>();
        var rows = new List<StudentAnalysisRow>();
        // Answers for all candidates are loaded in one call; a candidate with none falls back to
        // EmptyAnswers.
        var reportAnswers = await AnswersForReportAsync(finished);
        foreach (var c in finished)
        {
            var answers = reportAnswers.TryGetValue(c.Id, out var found) ? found : EmptyAnswers;
            var pc = new Dictionary<string, int>();
            var pt = new Dictionary<string, int>();
            int blank = 0;
            // Questions with a blank group are pooled under one fallback part label; pc/pt hold
            // this candidate's tallies while the cohort dictionaries and the blank counter
            // accumulate through the ref and shared arguments.
            foreach (var q in _catalog.QuestionsFor(c))
                TallyAnalysisQuestion(q, string.IsNullOrWhiteSpace(q.Group) ? "Toàn bài" : q.Group.Trim(),
                    _catalog.PartScoreFor(c.TestId, q.Group), answers, pc, pt, ref blank,
                    partOrder, partSeen, cohortCorrect, cohortTotal);
            // Parts keep the shared order but only those this candidate actually had questions in.
            var parts = partOrder.Where(pt.ContainsKey).Select(p => AnalysisPart(p, pc, pt)).ToList();
            string strongest = "", weakest = "";
            // With a single part strongest and weakest stay empty; on ties the part earlier in the
            // order wins because the sort is stable.
            if (parts.Count > 1)
            {
                strongest = parts.OrderByDescending(x => x.Percent).First().Part;
                weakest = parts.OrderBy(x => x.Percent).First().Part;
            }
            // Time taken is null unless both timestamps exist and finish is after start.
            int? seconds = c.StartUtc is DateTime start && c.FinishedUtc is DateTime end && end > start
                ? (int)(end - start).TotalSeconds : null;
            rows.Add(new StudentAnalysisRow(c.Sbd, c.FullName, c.Score, parts, strongest, weakest,
                changeByCand.GetValueOrDefault(c.Id), blank, seconds));
        }
        var cohortPercent = new Dictionary<string, double>();
        foreach (var part in partOrder)
            cohortPercent[part] = cohortTotal.GetValueOrDefault(part) > 0 ? cohortCorrect.GetValueOrDefault(part) * 100d / cohortTotal[part] : 0d;
        // Ungraded rows sort as score 0 and so end up below any positive score.
        rows = rows.OrderByDescending(r => r.Score ?? 0).ToList();
        return new StudentAnalysisDto(subj?.Title ?? "", finished.Count, partOrder, cohortPercent, rows);
    }

    /// <summary>Máy của thí sinh gửi sự kiện telemetry lên — chuyển vào kho telemetry
    /// của máy chủ.</summary>
    void MapTelemetryEndpoint(IEndpointRouteBuilder app)
    {
        // The body is expected as {"events":[...]}; the reply lists the event ids that were taken
        // so the client knows which ones it can drop.
        app.MapPost("/telemetry/client", async (HttpContext ctx) =>
        {
            // Any exception, such as malformed JSON or a failure in ingestion, yields ok=false
            // with no accepted ids.
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                var root = doc.RootElement;
                // A body without an events array is answered as a success that accepted nothing.
                if (!root.TryGetProperty("events", out var arr) || arr.ValueKind != JsonValueKind.Array)
                    return Results.Json(new { ok = true, accepted = Array.Empty<string>() });
                var rows = new List<TelemetryRow>();
                var accepted = new List<string>();
                foreach (var ev in arr.EnumerateArray())
                {
                    string id = Str(ev, "event_id") ?? "", type = Str(ev, "type") ?? "";
                    // Events lacking an id or type are skipped and left out of the accepted list.
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(type)) continue;
                    accepted.Add(id);
                    // Relayed rows carry no license key; missing fields default to app "client",
                    // count 1, date part 0 and props "{}" when props is not an object.
                    rows.Add(new TelemetryRow {
                        EventId = id, Type = type,
                        App = Str(ev, "app") ?? "client", Version = Str(ev, "version") ?? "",
                        Os = Str(ev, "os") ?? "", MachineId = Str(ev, "machine_id") ?? "",
                        LicenseKey = null, TsLocal = Str(ev, "ts_local") ?? "",
                        DatePart = Int(ev, "date_part") ?? 0, Count = Int(ev, "count") ?? 1,
                        PropsJson = ev.TryGetProperty("props", out var p) && p.ValueKind == JsonValueKind.Object ? p.GetRawText() : "{}"
                    });
                }
                // All rows are ingested in one call after the loop.
                Track.IngestRelayed(rows);
                return Results.Json(new { ok = true, accepted });
            }
            catch { return Results.Json(new { ok = false, accepted = Array.Empty<string>() }); }
        });
    }

    /// <summary>
    /// Returns null when the element is not an object, the property is absent or the value is not a
    /// JSON string; numbers are not converted.
    /// </summary>
    static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Returns null for non-numbers and for numbers that do not fit Int32, such as 3.5 or
    /// 3000000000.
    /// </summary>
    static int? Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : null;

    /// <summary>Gán lại mã đề cho thí sinh theo những câu đã trả lời (mã đề chứa nhiều
    /// câu đã làm nhất) rồi chấm lại điểm.
    ///
    /// Trả số thí sinh đã sửa.</summary>
    async Task<int> RepairTestIdsFromAnswersAsync()
    {
        var repo = _repo; var cat = _catalog;
        if (repo == null || cat == null) return 0;
        // chỉ những câu ĐANG trong bài của mã đề mới đếm
        var questionSets = new Dictionary<int, HashSet<int>>();
        // Question-id sets are cached per test in questionSets, so each test's questions are
        // enumerated once per run.
        static HashSet<int> QIdsForTest(ZalbeTra.Server.Core.Content.ExamCatalog cat, Dictionary<int, HashSet<int>> qset, int testId)
        {
            if (qset.TryGetValue(testId, out var cached)) return cached;
            var set = new HashSet<int>();
            foreach (var q in cat.QuestionsOf(testId)) set.Add(q.Id);
            qset[testId] = set;
            return set;
        }
        var byCand = (await repo.LoadAnsweredQuestionIdsAsync()).GroupBy(a => a.CandidateId)
            .ToDictionary(g => g.Key, g => g.Select(a => a.QuestionId).ToList());
        var fixes = new List<(long CandidateId, int TestId)>();
        foreach (var c in cat.CandidatesById.Values)
        {
            // Candidates with no saved answers are left alone.
            if (!byCand.TryGetValue(c.Id, out var answered)) continue;
            int score(int testId)
            {
                var qset = QIdsForTest(cat, questionSets, testId);
                int n = 0; foreach (int qid in answered) if (qset.Contains(qid)) n++;
                return n;
            }
            int cur = score(c.TestId);
            // If every answered question belongs to the current test, there is nothing to repair.
            if (cur == answered.Count) continue;
            // bắt đầu từ mã đề đang gán, chỉ đi xa hơn khi có mã đề khác chứa nhiều hơn
            // HẲN — hòa điểm thì giữ nguyên mã đề đang gán
            int best = cur; int bestId = c.TestId;
            // Tests are tried in ascending id order and only a strictly higher count moves the
            // choice: with the current test matching 3 of 5 and tests 11 and 12 both matching 5,
            // test 11 is chosen.
            foreach (int testId in (cat.TestsBySubject.GetValueOrDefault(c.SubjectId) ?? new()).OrderBy(x => x))
            {
                int s = score(testId);
                if (s > best) { best = s; bestId = testId; }
            }
            if (bestId != c.TestId) fixes.Add((c.Id, bestId));
        }
        if (fixes.Count == 0) return 0;
        // The new assignments are saved before the in-memory candidates change and are regraded.
        await repo.SetCandidatesTestsAsync(fixes);
        foreach (var (candId, testId) in fixes)
        {
            cat.CandidatesById[candId].TestId = testId;
            RegradeFinished(candId);
        }
        State.Log($"Khôi phục mã đề theo bài đã làm cho {fixes.Count} thí sinh (mã đề đã bị gán lại sau khi thi) và chấm lại điểm.");
        return fixes.Count;
    }

    /// <summary>Bài làm chi tiết của thí sinh — cho trang giám sát (bấm vào đếm "đã
    /// làm X/Y" để xem chính xác những câu nào đã hoàn thành).
    /// <c>null</c> nếu không tìm thấy thí sinh / chưa nạp kỳ thi.</summary>
    public CandidateDetailDto? CandidateDetail(long id)
    {
        // Null when no exam is loaded or the id is unknown.
        if (_catalog == null || !_catalog.CandidatesById.TryGetValue(id, out var c)) return null;
        var subj = _catalog.SubjectFor(c);

        string code = c.StudentCode; string? birthday = null;
        // When the candidate links to a student record, that record's code and birthday replace
        // the candidate's stored code.
        if (c.StudentId is int sid && _catalog.Students.TryGetValue(sid, out var st)) { code = st.Code; birthday = st.Birthday; }
        string? room = c.RoomId is int rid && _catalog.Rooms.TryGetValue(rid, out var r) ? r.Name : null;
        string? shift = c.SlotId is int slid && _catalog.Slots.TryGetValue(slid, out var sh) ? sh.Name : null;
        string testName = _catalog.TestNames.TryGetValue(c.TestId, out var tn) ? tn : "";

        var answers = AnswersForView(State, _repo, id);
        var questions = _catalog.QuestionsFor(c);
        double total = 0, max = 0;
        int answered = 0, leafCount = 0;
        var items = new List<CandidateDetailItem>();
        foreach (var q in questions)
            AddDetailItem(c, q, _catalog.PartScoreFor(c.TestId, q.Group), answers, items, ref total, ref max, ref answered, ref leafCount);
        var wrongPenalty = ZalbeTra.Server.Core.Scoring.ScoringService.WrongAnswerPenalty(c, answers, _catalog);
        // Without a subject, two display digits are used and the raw stored score stands in for
        // the final score.
        int displayDigits = subj == null ? 2 : ZalbeTra.Shared.Exam.ScoreRounding.DisplayDigits(subj.RoundRule, subj.RoundDigit);
        double? effectiveScore = subj != null ? ZalbeTra.Server.Core.Scoring.ScoreFormula.FinalScore(c, subj) : c.Score;
        // The maximum is passed both raw and, when a subject exists, scaled by ScoreFormula.Scale.
        return new CandidateDetailDto(c.Id, c.Sbd, c.FullName, code, birthday, subj?.Title ?? "", room, shift, c.SeatNo,
            testName, c.Status, c.Score, max, answered, leafCount,
            items, displayDigits, c.Penalty, c.PenaltyReason, effectiveScore, State.IsOnline(c.Id),
            subj == null ? max : ZalbeTra.Server.Core.Scoring.ScoreFormula.Scale(subj, max),
            wrongPenalty.WrongCount, wrongPenalty.Deduction);
    }

    /// <summary>Phiếu trả lời của thí sinh — từng câu với đáp án đã chọn và đáp án đúng.
    /// <c>null</c> nếu không tìm thấy thí sinh / chưa nạp kỳ thi.</summary>
    public AnswerSheetDto? AnswerSheet(long id)
    {
        if (_catalog == null || !_catalog.CandidatesById.TryGetValue(id, out var c)) return null;
        var subj = _catalog.SubjectFor(c);
        string code = c.StudentCode; string? birthday = null;
        if (c.StudentId is int sid && _catalog.Students.TryGetValue(sid, out var st)) { code = st.Code; birthday = st.Birthday; }
        string? room = c.RoomId is int rid && _catalog.Rooms.TryGetValue(rid, out var r) ? r.Name : null;
        string? shift = c.SlotId is int slid && _catalog.Slots.TryGetValue(slid, out var sh) ? sh.Name : null;
        string testName = _catalog.TestNames.TryGetValue(c.TestId, out var tn) ? tn : "";
        // The test code falls back to the test name when absent or empty.
        string testCode = _catalog.TestCodes.TryGetValue(c.TestId, out var tc) && tc.Length > 0 ? tc : testName;

        var answers = AnswersForView(State, _repo, id);
        var questions = _catalog.QuestionsFor(c);
        double total = 0, max = 0;
        int answered = 0, leafCount = 0;
        var rows = new List<AnswerSheetRowDto>();
        foreach (var q in questions)
            AddSheetRow(c, q, _catalog.PartScoreFor(c.TestId, q.Group), answers, rows, ref total, ref max, ref answered, ref leafCount);

        var wrongPenalty = ZalbeTra.Server.Core.Scoring.ScoringService.WrongAnswerPenalty(c, answers, _catalog);
        int displayDigits = subj == null ? 2 : ZalbeTra.Shared.Exam.ScoreRounding.DisplayDigits(subj.RoundRule, subj.RoundDigit);
        double? effectiveScore = subj != null ? ZalbeTra.Server.Core.Scoring.ScoreFormula.FinalScore(c, subj) : c.Score;
        return new AnswerSheetDto(c.Id, c.Sbd, c.FullName, code, birthday, subj?.Title ?? "", room, shift, c.SeatNo,
            testName, testCode, c.Status, c.Score, effectiveScore, max, answered, leafCount, displayDigits,
            c.Penalty, c.FinishedUtc, rows, wrongPenalty.WrongCount, wrongPenalty.Deduction);
    }

    /// <summary>Đếm (số câu làm đúng, số đã làm) của thí sinh đã có điểm, dùng lại đường
    /// chấm bài — không ghi lại kết quả.</summary>
    public (int Correct, int Answered)? AnswerCounts(long id)
    {
        // Also null for a candidate not yet graded, since Score is null.
        if (_catalog == null || !_catalog.CandidatesById.TryGetValue(id, out var c) || c.Score == null) return null;
        var answers = AnswersForView(State, _repo, id);
        return ZalbeTra.Server.Core.Scoring.ScoringService.AnswerCounts(c, answers, _catalog);
    }

    public bool AllowMobile => _allowMobile;

    /// <summary>Nạp <c>allow_mobile</c> từ CSDL và đẩy vào trạng thái máy chủ.</summary>
    public async Task LoadWebSettingsAsync()
    {
        // Only the stored value "1" enables mobile; any other or missing value disables it.
        // Without a repository the current value is kept but still pushed to State.
        if (_repo != null) _allowMobile = (await _repo.GetSettingAsync("allow_mobile")) == "1";
        State.AllowMobile = _allowMobile;
    }

    /// <summary>Đổi thiết lập cho thí sinh thi từ điện thoại và lưu vào CSDL.</summary>
    public async Task SetAllowMobileAsync(bool value)
    {
        // Without a repository nothing changes, not even the in-memory flag.
        if (_repo == null) return;
        // The setting is stored before the in-memory copies change, so a failed write leaves them
        // untouched.
        await _repo.SetSettingAsync("allow_mobile", value ? "1" : "0");
        _allowMobile = value;
        State.AllowMobile = value;
    }

    /// <summary>Đáp án trả về bản người dùng nhìn thấy: bỏ thẻ HTML (DB lưu theo
    /// dạng rich text) và giải mã các thực thể HTML (&amp;nbsp;, &amp;gt;, &amp;#176;...).</summary>
    static string Strip(string? s)
    {
        // Null or empty input becomes an empty string.
        if (string.IsNullOrEmpty(s)) return "";
        // The non-greedy pattern removes each tag on its own. Decoding runs after stripping, so an
        // encoded "&lt;" in the text is not taken for a tag.
        return System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(s, "<.*?>", "")).Trim();
    }

    static string? DescribeAns(ZalbeTra.Server.Core.Content.QuestionRecord q, string text)
    {
        // A blank answer text means no answer and yields null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (q.Type == ZalbeTra.Shared.Exam.QuestionType.FillText) return ZalbeTra.Server.Core.Scoring.ScoringService.FillAnswerText(q, text);
        if (IsArrange(q)) return DescribeArranged(q, text);
        // Choice answers are comma-separated ids; non-numeric pieces are dropped and the chosen
        // answers are listed in the question's own answer order, not the order given.
        var ids = text.Split(',').Where(x => int.TryParse(x, out _)).Select(int.Parse).ToHashSet();
        return string.Join(", ", q.Answers.Where(a => ids.Contains(a.Id)).Select(a => Strip(a.Html)));
    }

    /// <summary>
    /// For arrange questions the key is all answers sorted by OrderInKey then Id, joined by spaces;
    /// otherwise only the answers marked correct, joined by commas.
    /// </summary>
    static string DescribeCorrect(ZalbeTra.Server.Core.Content.QuestionRecord q) =>
        IsArrange(q) ? string.Join(" ", q.Answers.OrderBy(a => a.OrderInKey).ThenBy(a => a.Id).Select(a => Strip(a.Html)))
        : string.Join(", ", q.Answers.Where(a => a.IsCorrected).Select(a => Strip(a.Html)));

    /// <summary>
    /// Arrange questions are multiple-choice questions with display type 7.
    /// </summary>
    static bool IsArrange(ZalbeTra.Server.Core.Content.QuestionRecord q) =>
        q.Type == ZalbeTra.Shared.Exam.QuestionType.MultipleChoices && q.DisplayType == 7;
    static string DescribeArranged(ZalbeTra.Server.Core.Content.QuestionRecord q, string text)
    {
        // Grouping first keeps duplicate answer ids from making ToDictionary throw; the first of
        // each is used.
        var byId = q.Answers.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        // Keeps the order the candidate gave and drops ids that are not numbers or not answers of
        // this question.
        return string.Join(" ", text.Split(',').Select(x => int.TryParse(x, out int i) && byId.TryGetValue(i, out var a) ? Strip(a.Html) : null).Where(x => x != null));
    }
}
