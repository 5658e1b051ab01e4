using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core.Scoring;

/// <summary>Chấm điểm bài thi.</summary>
public static class ScoringService
{
    /// <summary>Chấm đệ quy: riêng điểm của nút, và điểm/tối đa cả cây (cho nhóm con).</summary>
    public static (double Score, double MaxScore) GradeTree(QuestionRecord node,
        IReadOnlyDictionary<int, string> answers, ExamCatalog catalog,
        string? partScore = null, long candidateId = 0)
    {
        var children = catalog.ChildrenOf(node.Id);
        if (children.Count > 0)
        {
            double score = 0, max = 0;
            foreach (var c in children)
            {
                var (cs, cm) = GradeTree(c, answers, catalog, partScore, candidateId);
                score += cs; max += cm;
            }
            return (score, max);
        }

        answers.TryGetValue(node.Id, out var text);
        var manual = catalog.ManualScore(candidateId, node.Id);
        return (Grade(node, text, partScore, manual), MaxScore(node, partScore));
    }

    /// <summary>Điểm thí sinh = tổng điểm câu hỏi tầng 0 (BasicQuestions.Score).</summary>
    public static (double Score, double MaxScore) GradeAll(CandidateRecord c,
        IReadOnlyDictionary<int, string> answers, ExamCatalog catalog)
    {
        double score = 0, max = 0;
        foreach (var q in catalog.QuestionsFor(c))
        {
            var (s, m) = GradeTree(q, answers, catalog, catalog.PartScoreFor(c.TestId, q.Group), c.Id);
            score += s; max += m;
        }
        return (score, max);
    }

    /// <summary>Tối đa của câu hỏi: Score nhân hệ số phần cuối PartScore (không có thì lấy Score).</summary>
    public static double MaxScore(QuestionType type, double score, string? partScore = null) =>
        score * PartRatio(partScore);

    public static double MaxScore(QuestionRecord q, string? partScore = null) =>
        MaxScore(q.Type, q.Score, partScore);

    /// <summary>Ký tự tách các phần của PartScore.</summary>
    private static readonly char[] PartScoreSeparators = [' ', '\t', ';'];

    /// <summary>Tách PartScore theo dấu cách/tab/chấm phẩy; dấu phẩy thập phân đổi thành dấu chấm.</summary>
    public static string[] PartScoreTexts(string? partScore) =>
        string.IsNullOrWhiteSpace(partScore)
            ? []
            : partScore.Split(PartScoreSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Replace(',', '.'))
                .ToArray();

    /// <summary>Chuẩn hóa để lưu: các phần nối bằng dấu cách; không có phần nào thì null.</summary>
    public static string? NormalizePartScore(string? partScore)
    {
        var parts = PartScoreTexts(partScore);
        return parts.Length == 0 ? null : string.Join(" ", parts);
    }

    /// <summary>Hệ số của nhóm gán: giá trị phần cuối PartScore; không có hoặc không đọc được thì 1.</summary>
    private static double PartRatio(string? partScore)
    {
        var parts = PartScoreTexts(partScore);
        // A PartScore whose last part does not parse falls back to a ratio of 1 rather than 0.
        return parts.Length > 0 && double.TryParse(parts[^1], NumberStyles.Any,
            CultureInfo.InvariantCulture, out var r) ? r : 1;
    }

    /// <summary>Thang điểm theo số vế đúng [0, phần1, phần2, ...].</summary>
    private static double[] ScoreRules(string? partScore)
    {
        var parts = PartScoreTexts(partScore);
        var rules = new double[parts.Length + 1];
        for (var i = 0; i < parts.Length; i++)
            rules[i + 1] = double.TryParse(parts[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
        return rules;
    }

    /// <summary>Chấm một câu hỏi theo loại câu, rồi nhân hệ số nhóm gán.</summary>
    public static double Grade(QuestionRecord q, string? answersText, string? partScore = null,
        double? manualScore = null)
    {
        if (q.Type == QuestionType.FileUpload)
            // Câu tự luận lấy điểm giáo viên, trần theo MaxScore của phần gán.
            return Math.Clamp(manualScore ?? 0, 0, Math.Max(0, MaxScore(q, partScore)));
        // Empty answers score 0 for every other type; uploads are handled first because their
        // score does not depend on the submitted text.
        if (string.IsNullOrWhiteSpace(answersText)) return 0;

        if (q.Type == QuestionType.YesNo) return GradeYesNo(q, answersText, partScore);

        double raw = q.Type switch
        {
            QuestionType.Arrange when q.DisplayType == 7 => GradeArrange(q, answersText),
            QuestionType.Single or QuestionType.Multi or QuestionType.Arrange => GradeChoices(q, answersText),
            QuestionType.Fill => GradeFill(q, answersText),
            _ => 0,
        };
        return raw * PartRatio(partScore);
    }

    /// <summary>
    /// When no answer in the pool has a positive Score, every answer gets weight 1 and the sum is
    /// the pool size, so the weights never divide by zero.
    /// </summary>
    private static Func<AnswerRecord, double> Weights(
        IReadOnlyCollection<AnswerRecord> pool, out double sum)
    {
        // AnswerScore là trọng số tuyệt đối — lấy tổng thực.
        // Trường hợp pool không có trọng số thì chia đều.
        var sumScore = pool.Sum(a => a.Score);
        if (sumScore > 0)
        {
            sum = sumScore;
            return a => a.Score;
        }
        sum = pool.Count;
        return _ => 1;
    }

    /// <summary>Trắc nghiệm: đáp án Đúng có trọng số tuyệt đối AnswerScore, đáp án Sai cộng Score của nó.</summary>
    private static double GradeChoices(QuestionRecord q, string text)
    {
        var correct = q.Answers.Where(a => a.IsCorrected).ToList();
        if (correct.Count == 0) return 0;
        // With correct answers weighted 1 and 3, picking only the second gives Score × 3 / 4.
        var w = Weights(correct, out double wsum);
        var byId = q.Answers.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        double total = 0;
        foreach (var id in ParseIdList(text).Distinct())
            if (byId.TryGetValue(id, out var a))
                total += a.IsCorrected ? q.Score * w(a) / wsum : a.Score;
        return total;
    }

    /// <summary>
    /// Sắp xếp: có vị trí khung trong q.Html thì chấm theo từng vị trí; không thì so nguyên văn
    /// chuỗi ghép đáp án đúng với chuỗi thí sinh chọn.
    /// </summary>
    private static double GradeArrange(QuestionRecord q, string text)
    {
        var pieces = q.Answers.GroupBy(a => a.Id).Select(g => g.First())
            .OrderBy(a => a.OrderInKey).ThenBy(a => a.Id).ToList();
        if (pieces.Count == 0) return 0;

        var positions = ArrangeSlots.Positions(q.Html, pieces.Count);
        if (positions != null)
        {
            // Mỗi mẩu gắn vị trí khung; thứ tự đúng là các mẩu sắp theo vị trí.
            var correctOrder = pieces.Select((a, i) => (Text: AnswerKey(a), Pos: positions[i]))
                .OrderBy(x => x.Pos).Select(x => x.Text).ToList();
            var byId = pieces.ToDictionary(a => a.Id);
            var attemptOrder = ParseIdList(text);
            int match = 0;
            // Comparison is by AnswerKey text rather than Id, so two pieces with identical text
            // are interchangeable. Extra or missing picks simply do not match.
            for (int i = 0; i < correctOrder.Count && i < attemptOrder.Count; i++)
                if (byId.TryGetValue(attemptOrder[i], out var attempt)
                    && AnswerKey(attempt) == correctOrder[i])
                    match++;
            // Partial credit is Score × matching places / pieces, so 3 of 4 in place gives 0.75 of
            // Score.
            return q.Score * match / correctOrder.Count;
        }

        var correct = ArrangeCorrectText(q);
        var answered = ArrangeAnsweredText(q, text);
        // An empty correct string never counts as a match, even when the candidate also picked
        // nothing readable.
        return correct.Length > 0 && answered == correct ? q.Score : 0;
    }

    /// <summary>
    /// Chuỗi đáp án đúng: các mẩu sắp theo OrderInKey rồi Id, ghép lại và chuẩn hóa.
    /// </summary>
    public static string ArrangeCorrectText(QuestionRecord q) =>
        JoinPieces(q.Answers.OrderBy(a => a.OrderInKey).ThenBy(a => a.Id));

    /// <summary>Chuỗi thí sinh chọn, theo đúng thứ tự CHỌN (không theo Id).</summary>
    public static string ArrangeAnsweredText(QuestionRecord q, string? text)
    {
        var byId = q.Answers.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        var picked = new List<AnswerRecord>();
        foreach (var tok in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(tok, out var id) && byId.TryGetValue(id, out var a))
                picked.Add(a);
        return JoinPieces(picked);
    }

    private static string JoinPieces(IEnumerable<AnswerRecord> pieces) =>
        Standardize(string.Join(" ", pieces.Select(a => RemoveHtmlTag(a.Html ?? "").Trim())));

    /// <summary>
    /// Đúng/Sai: đáp án nộp là map JSON {id vế → "0"/"1"}, điểm theo số vế đúng;
    /// không phải map thì lùi về chấm trắc nghiệm.
    /// </summary>
    private static double GradeYesNo(QuestionRecord q, string text, string? partScore)
    {
        var answered = ParseAnswerMap(text, q);
        // The fallback multiplies by PartRatio itself because Grade returns early for YesNo and
        // never applies the group ratio to this branch.
        if (answered == null) return GradeChoices(q, text) * PartRatio(partScore);

        int total = q.Answers.Count;
        int correct = 0;
        foreach (var a in q.Answers)
        {
            // Đáp án nộp là chuỗi "0"/"1".
            if (!answered.TryGetValue(a.Id, out var ans)) continue;
            if ((a.IsCorrected && ans == "1") || (!a.IsCorrected && ans == "0"))
                correct++;
        }
        // 4 vế: 4/3/2/1 vế đúng ăn 1, 0.5, 0.25, 0.1 tổng điểm; số vế khác thì theo tỉ lệ vế đúng.
        double ratio = total == 4
            ? correct switch { 4 => 1.0, 3 => 0.5, 2 => 0.25, 1 => 0.1, _ => 0.0 }
            : total > 0 ? (double)correct / total : 0.0;
        if (string.IsNullOrWhiteSpace(partScore)) return q.Score * ratio;

        // Thang vế trong PartScore: số phần khớp số vế thì lấy hệ số theo số vế đúng.
        var g = ScoreRules(partScore);
        int n = g.Length - 1;
        if (n >= 2)
        {
            // The scale is used per correct-statement count only when it has exactly one step per
            // statement, so g[correct] stays in range (correct never exceeds total). Example:
            // PartScore "0.1 0.25 0.5 1" on four statements with three right gives Score × 0.5.
            if (n == total) return q.Score * g[correct];
            // Thang không khớp số vế: điểm tối đa × số vế đúng/tổng số vế.
            if (total <= 0) return 0;
            // Here the last part of PartScore is the ratio, so with Score 2, last part 1.5, and 3
            // of 5 statements right the result is 3 × 3 / 5 = 1.8.
            return MaxScore(q, partScore) * correct / total;
        }

        // Một phần: nhân hệ số phần đó với tỉ lệ vế đúng.
        return q.Score * (n == 1 ? g[1] : 1) * ratio;
    }

    /// <summary>Điền vào chỗ: so từng ô đã nộp với các biến thể đáp án của bản ghi.</summary>
    private static double GradeFill(QuestionRecord q, string text)
    {
        var pool = q.Answers.OrderBy(a => a.OrderInKey).ThenBy(a => a.Id).ToList();
        if (pool.Count == 0) return 0;
        var w = Weights(pool, out double wsum);
        var byId = pool.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());

        // Kho đáp án là TẤT CẢ bản ghi; Content của mỗi bản ghi có thể chứa nhiều biến thể
        // ngăn bằng '|', kiểu nhập gắn theo bản ghi.
        var alternatives = new List<FillAlternative>();
        foreach (var p in pool)
        {
            if (string.IsNullOrWhiteSpace(p.Html)) continue;
            var options = FillAnswerOptions.Parse(p.FillOptions);
            foreach (var raw in FillMatching.FillPlainText(p.Html).Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var compare = FillMatching.FillCompareText(raw);
                if (compare.Length > 0) alternatives.Add(new FillAlternative(p.Id, compare, options));
            }
        }

        var answered = ParseAnswerMap(text, q);
        // Không có map theo ô → cả đoạn nộp chấm vào bản ghi đầu.
        var attempts = answered?.Select(kv => (AnswerId: kv.Key, Text: kv.Value))
            .ToList() ?? [(AnswerId: pool[0].Id, Text: text.Trim())];

        var matched = new HashSet<int>();
        double total = 0;
        foreach (var (aid, value) in attempts)
        {
            if (!byId.TryGetValue(aid, out var rec)) continue;
            var typed = FillMatching.FillCompareText(FillMatching.FillPlainText(value));
            if (typed.Length == 0) continue;
            var hit = alternatives.FirstOrDefault(x =>
                (q.Mixable ? !matched.Contains(x.AnswerId) : x.AnswerId == aid)
                && FillMatching.FillMatches(x.Text, x.Options, typed));
            if (hit == null) continue;
            matched.Add(hit.AnswerId);
            // The weight comes from the blank's own record, not from the record whose variant
            // matched, so a typed answer earns the points of the blank it was typed into.
            total += q.Score * w(rec) / wsum;
        }
        return total;
    }

    /// <summary>Chuỗi hiển thị đáp án Fill nộp, giữ đúng thứ tự ô (JSON map hay chuỗi thường).</summary>
    public static string FillAnswerText(QuestionRecord q, string? text)
    {
        var map = ParseAnswerMap(text, q);
        if (map == null) return (text ?? "").Trim();
        // Ô hiển thị của đề là những bản ghi không ẩn; map không chứa ô hiển thị nào thì
        // liệt kê mọi giá trị đã nộp.
        var blanks = ExamCatalog.ShownAnswers(q);
        // Values are ordered by the shown blanks only if at least one submitted key is a shown
        // blank; otherwise they follow the map's own order.
        var ordered = (blanks.Count <= 0 || !map.Keys.Any(k => blanks.Any(a => a.Id == k))
            ? map.Values.Select(v => ShownValue(v))
            : blanks.Select(a => ShownValue(map.GetValueOrDefault(a.Id)))).ToList();
        return string.Join("; ", ordered);
    }

    /// <summary>Đọc đáp án nộp dạng JSON {id bản ghi → giá trị}; không phải JSON thì null.</summary>
    internal static Dictionary<int, string>? ParseAnswerMap(string? text, QuestionRecord q)
    {
        text = (text ?? "").Trim();
        // Only text starting with '{' is treated as JSON; anything else, and any JSON that fails
        // to parse, returns null so callers grade it as plain text.
        if (text.Length == 0 || text[0] != '{') return null;
        try
        {
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(text);
            if (d == null) return null;
            var result = new Dictionary<int, string>();
            foreach (var (key, val) in d)
            {
                // Keys that are not integers are dropped, and a null value becomes an empty
                // string.
                if (int.TryParse(key, out var id)) result[id] = val ?? "";
            }
            return result;
        }
        catch (Exception) { return null; }
    }

    private static List<int> ParseIdList(string csv)
    {
        var result = new List<int>();
        // Tokens that do not parse as integers are skipped silently.
        foreach (var tok in csv.Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(tok, out var id)) result.Add(id);
        return result;
    }

    /// <summary>Chuẩn hóa so khớp: bỏ thẻ HTML, &nbsp;, dấu câu, một dấu chấm, gom khoảng trắng.</summary>
    private static string Standardize(string? st)
    {
        if (string.IsNullOrWhiteSpace(st)) return "";
        string s = RemoveHtmlTag(st).Replace("&nbsp;", " ")
            .Replace('’', '\'').Replace('‘', '\'')
            .Replace('”', '"').Replace('“', '"');
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        while (s.Contains(", ")) s = s.Replace(", ", ",");
        while (s.Contains(" ,")) s = s.Replace(" ,", ",");
        while (s.Contains(". ")) s = s.Replace(". ", ".");
        while (s.Contains(" .")) s = s.Replace(" .", ".");
        // Trailing punctuation is removed so answers differing only by a final full stop or
        // question mark compare equal.
        s = s.Trim().TrimEnd('.', ',', '!', ' ', ';', '~', '?', '/').Trim();
        // Once the trailing-character trim has run, a lone final dot can no longer remain; this
        // line only matters if that trim list changes.
        if (s.Length > 0 && s[^1] == '.') s = s[..^1];
        return s;
    }

    /// <summary>
    /// Tags are replaced by a space rather than removed so that words from adjacent elements stay
    /// separate.
    /// </summary>
    private static string RemoveHtmlTag(string? html) => WebUtility.HtmlDecode(TagRe.Replace(html ?? "", " "))
        .Replace('\u00A0', ' ');

    private static readonly Regex TagRe = new("<[^>]+>", RegexOptions.Compiled);

    /// <summary>Khóa so sánh một bản ghi: RemoveHtmlTag(Html) rồi Standarlize.</summary>
    internal static string AnswerKey(AnswerRecord a) => FillMatching.Standarlize(FillMatching.RemoveHtmlTag(a.Html ?? "").Trim());

    /// <summary>Giá trị rỗng hiển thị "_", còn lại cắt khoảng trắng.</summary>
    internal static string ShownValue(string? v) => string.IsNullOrWhiteSpace(v) ? "_" : v.Trim();

    private sealed record FillAlternative(int AnswerId, string Text, FillAnswerOptions Options);
}
