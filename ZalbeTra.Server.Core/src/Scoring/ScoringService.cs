using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core.Scoring;

/// <summary>
/// Chấm bài thi: chấm từng câu (kể cả câu nhóm), trừ điểm câu sai và đếm số câu đúng/sai.
/// Trả thêm (score, maxScore) cho từng node → UI hiện "5/6".
/// </summary>
public static class ScoringService
{
    /// <summary>
    /// Comma is not a separator because it may be a decimal mark.
    /// </summary>
    static readonly char[] PartScoreSeparators = { ' ', '\t', ';' };
    static readonly Regex TagRe = new("<[^>]+>", RegexOptions.Compiled);

    /// <summary>
    /// Chấm đệ quy một câu (có thể là nhóm).
    /// Trả (điểm đạt, điểm tối đa) cho node YC.
    /// </summary>
    public static (double score, double max) GradeTree(QuestionRecord node,
        IReadOnlyDictionary<int, string> answers, ExamCatalog catalog, string partScore = null, long candidateId = 0)
    {
        var children = catalog.ChildrenOf(node.Id);
        if (children.Count > 0)
        {
            double s = 0, m = 0;
            // A group's own answer is ignored; it scores the sum of its leaves, all under the same
            // partScore.
            foreach (var c in children) { var (a, b) = GradeTree(c, answers, catalog, partScore, candidateId); s += a; m += b; }
            return (s, m);
        }
        // A missing answer stays null and grades 0, except for essays.
        answers.TryGetValue(node.Id, out var raw);
        return (Grade(node, raw, partScore, catalog.ManualScore(candidateId, node.Id)), MaxScore(node, partScore));
    }

    /// <summary>Chấm cả bài của 1 thí sinh.  Trả (điểm, tối đa).</summary>
    public static (double score, double max) GradeAll(CandidateRecord c, IReadOnlyDictionary<int, string> answers, ExamCatalog catalog)
    {
        double score = 0, max = 0;
        foreach (var q in catalog.QuestionsFor(c))
        {
            var (s, m) = GradeTree(q, answers, catalog, catalog.PartScoreFor(c.TestId, q.Group), c.Id);
            score += s; max += m;
        }
        var penalty = WrongAnswerPenalty(c, answers, catalog);
        // Max is unchanged by the penalty.
        return (score - penalty.Deduction, max);
    }

    /// <summary>
    /// GIẢI THÍCH cho cách trừ điểm câu sai — hiển thị cho thí sinh để khỏi thắc mắc
    /// (thí sinh không hiểu tại sao bị trừ điểm). Trả null nếu không trừ.
    /// </summary>
    public static string WrongPenaltyNote(SubjectRecord subject)
    {
        var every = subject.WrongPenaltyEvery;
        if (every <= 0) return null;
        var rule = subject.WrongPenaltyGrouped
            ? $"cứ {every} câu trắc nghiệm một lựa chọn làm sai bị trừ điểm của 1 câu đúng"
            : $"mỗi câu trắc nghiệm một lựa chọn làm sai bị trừ 1/{every} điểm của câu đó";
        return $"Môn này trừ điểm câu sai: {rule}. Câu bỏ trống không bị trừ; bấm lại vào đáp án đang chọn để bỏ chọn.";
    }

    public readonly record struct WrongPenalty(int WrongCount, double Deduction);

    sealed record FillAlternative(int AnswerId, string Text, FillAnswerOptions Options);

    /// <summary>
    /// Số điểm bị trừ cho các câu trắc nghiệm một lựa chọn làm sai — dùng chung cho trang
    /// thí sinh và trang quản trị. Tự chốt trần bằng tổng điểm đạt được.
    /// </summary>
    public static WrongPenalty WrongAnswerPenalty(
        CandidateRecord c, IReadOnlyDictionary<int, string> answers, ExamCatalog catalog)
    {
        var subject = catalog.SubjectFor(c);
        var every = subject?.WrongPenaltyEvery ?? 0;
        if (subject == null || every <= 0) return default;

        int counted = 0, wrong = 0;
        double countedMax = 0, wrongMax = 0, earned = 0;

        foreach (var q in catalog.QuestionsFor(c))
            TallyWrongPenalty(q, catalog.PartScoreFor(c.TestId, q.Group), ref counted, ref countedMax,
                answers, ref earned, ref wrong, ref wrongMax, catalog);

        // Also keeps the averages below from dividing by zero.
        if (wrong == 0) return default;

        var deduction = subject.WrongPenaltyGrouped
            ? wrong / every * (countedMax / counted)
            : wrongMax / every;
        // The cap is the points earned on these same single-choice questions, so the deduction
        // never takes back more than they gave.
        return new WrongPenalty(wrong, Math.Min(deduction, earned));
    }

    // Đếm các câu trắc nghiệm một lựa chọn được xét trừ điểm, điểm đạt được và số câu sai.
    static void TallyWrongPenalty(QuestionRecord q, string partScore, ref int counted, ref double countedMax,
        IReadOnlyDictionary<int, string> answers, ref double earned, ref int wrong, ref double wrongMax, ExamCatalog catalog)
    {
        var children = catalog.ChildrenOf(q.Id);
        if (children.Count > 0)            // câu nhóm: xét từng câu con
        {
            foreach (var child in children) TallyWrongPenalty(child, partScore, ref counted, ref countedMax, answers, ref earned, ref wrong, ref wrongMax, catalog);
            return;
        }
        // Questions with a negative-score answer already deduct for wrong picks, so they are left
        // out here.
        if (q.Type != QuestionType.SingleChoice || q.Answers.Any(a => a.Score < 0)) return; // thang điểm riêng (đáp án điểm âm)
        var full = MaxScore(q, partScore);
        if (full <= 0) return;                               // câu không có điểm
        counted++; countedMax += full;
        answers.TryGetValue(q.Id, out var text);
        var ids = ParseIdList(text ?? "");
        // Không chọn đáp án nào thuộc câu thì cũng là bỏ trống.
        if (!ids.Any(id => q.Answers.Any(a => a.Id == id))) return;    // bỏ trống: không trừ
        var score = Grade(q, text, partScore);
        earned += score;
        // Only a score of zero or less counts as wrong; partial credit is not penalised.
        if (score <= 0) { wrong++; wrongMax += full; }       // sai hoàn toàn
    }

    /// <summary>(số câu đúng, số câu sai) của thí sinh — cũng dùng ở màn "Thông báo kết quả".</summary>
    public static (int correct, int wrong) AnswerCounts(CandidateRecord c, IReadOnlyDictionary<int, string> answers, ExamCatalog catalog)
    {
        int correct = 0, wrong = 0;
        foreach (var q in catalog.QuestionsFor(c))
            TallyAnswerCounts(q, catalog.PartScoreFor(c.TestId, q.Group), ref correct, ref wrong, answers, catalog);
        return (correct, wrong);
    }

    // Câu đạt điểm tối đa là đúng, còn lại là sai; câu bỏ trống, tự luận và câu không có điểm không tính.
    static void TallyAnswerCounts(QuestionRecord q, string partScore, ref int correct, ref int wrong,
        IReadOnlyDictionary<int, string> answers, ExamCatalog catalog)
    {
        var children = catalog.ChildrenOf(q.Id);
        if (children.Count > 0)
        {
            foreach (var child in children) TallyAnswerCounts(child, partScore, ref correct, ref wrong, answers, catalog);
            return;
        }
        if (q.Type is not (QuestionType.YesNo or QuestionType.SingleChoice or QuestionType.MultipleChoices
            or QuestionType.FillText or QuestionType.Choices)) return;
        var full = MaxScore(q, partScore);
        if (full <= 0) return;
        answers.TryGetValue(q.Id, out var text);
        if (string.IsNullOrWhiteSpace(text)) return;
        // Anything below full score, including partial credit, counts as wrong.
        if (Grade(q, text, partScore) >= full) correct++;
        else wrong++;
    }

    /// <summary>
    /// Chấm một câu.
    /// </summary>
    public static double Grade(QuestionRecord q, string answersText, string partScore = null, double? manualScore = null)
    {
        // Câu tự luận: KHÔNG tự chấm — GV cho điểm trên trang "Cho điểm tự luận".
        // Chưa có điểm chấm tay (manualScore==null) thì tính 0.
        if (q.Type == QuestionType.Essay)
        {
            var manual = manualScore ?? 0;
            // Math.Clamp throws when min > max, so the upper bound is kept at least 0.
            return Math.Clamp(manual, 0, Math.Max(0, MaxScore(q, partScore)));
        }
        // This check comes after the essay case so essays are graded without answer text.
        if (string.IsNullOrWhiteSpace(answersText)) return 0;
        if (q.Type == QuestionType.YesNo) return GradeYesNo(q, answersText, partScore);
        double raw = q.Type switch
        {
            QuestionType.MultipleChoices when q.DisplayType == QDisplay.Arrange
                => GradeArrange(q, answersText), // ghép từ
            QuestionType.SingleChoice or QuestionType.MultipleChoices or QuestionType.Choices => GradeChoices(q, answersText), // trắc nghiệm
            QuestionType.FillText => GradeFill(q, answersText),                 // điền từ
            _ => 0,
        };
        return raw * PartRatio(partScore);
    }

    /// <summary>Điểm tối đa của một câu = điểm câu × tỉ lệ bản chấm.</summary>
    public static double MaxScore(QuestionType type, double score, string partScore = null) =>
        score * PartRatio(partScore);
    /// <summary>
    /// Điểm tối đa của một câu, kể cả tỉ lệ bản chấm.  Dùng trên màn tiến độ
    /// để cột Max khớp với tiêu đề "Tổng điểm tối đa".  KHÔNG dùng giá trị lưu
    /// <see cref="QuestionRecord.MaxScore"/>: nó là điểm gốc của câu, bỏ qua
    /// bản chấm.
    /// </summary>
    public static double MaxScore(QuestionRecord q, string partScore = null) =>
        MaxScore(q.Type, q.Score, partScore);

    static double PartRatio(string partScore)
    {
        var parts = PartScoreTexts(partScore);
        // The last entry is the ratio. No entries or an unparseable last entry means 1.
        return parts.Length == 0 || !double.TryParse(parts[^1], NumberStyles.Any, CultureInfo.InvariantCulture, out var r)
            ? 1 : r;
    }

    // PartScore = "n n1 n2 …" : nRight, rồi điểm của câu khi có k đáp án đúng (k = 1..).
    // Tách theo khoảng trắng / tab / chấm phẩy; dấu thập phân kiểu Việt "0,5" vẫn đọc được.
    static double[] ScoreRules(string partScore)
    {
        var parts = PartScoreTexts(partScore);
        var rules = new double[parts.Length + 1];
        for (int i = 0; i < parts.Length; i++)
            rules[i + 1] = double.TryParse(parts[i], NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
        return rules;
    }

    // Tách "4 1 0.5 0.25 0.05" thành từng mục (dấu thập phân có thể là dấu phẩy).
    public static string[] PartScoreTexts(string partScore) =>
        string.IsNullOrWhiteSpace(partScore)
            ? Array.Empty<string>()
            : partScore.Split(PartScoreSeparators, StringSplitOptions.RemoveEmptyEntries)
                       .Select(t => t.Replace(',', '.')).ToArray();

    /// <summary>
    /// Chuẩn hoá text bản điểm để LƯU vào DB: các mục cách nhau
    /// bằng một dấu cách, dấu phẩy thập phân đổi thành dấu chấm.
    /// </summary>
    public static string NormalizePartScore(string partScore)
    {
        var parts = PartScoreTexts(partScore);
        return parts.Length == 0 ? null : string.Join(" ", parts);
    }

    // Trọng số của mỗi đáp án khi chấm: theo điểm của đáp án nếu tổng dương,
    // ngược lại mỗi đáp án = 1 và thang điểm là số đáp án.
    static Func<AnswerRecord, double> Weights(IReadOnlyCollection<AnswerRecord> pool, out double sum)
    {
        double s = pool.Sum(a => a.Score);
        // If the answers' scores sum to zero or less, every answer weighs 1.
        if (s > 0) { sum = s; return a => a.Score; }
        sum = pool.Count; return _ => 1;
    }

    static double GradeChoices(QuestionRecord q, string text)
    {
        var correct = q.Answers.Where(a => a.IsCorrected).ToList();
        if (correct.Count == 0) return 0;
        var weight = Weights(correct, out var sum);
        // Grouping keeps the first record for a duplicated id, where ToDictionary alone would
        // throw.
        var byId = q.Answers.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        double earned = 0;
        // Distinct stops a repeated id from earning twice.
        foreach (var id in ParseIdList(text).Distinct())
        {
            if (!byId.TryGetValue(id, out var a)) continue;
            // Correct picks share q.Score by weight. Example: Score 2, correct answers weighted 3
            // and 1: the first alone gives 2 × 3/4 = 1.5. Other picks add their own score
            // unscaled, so a negative distractor can take the result below zero.
            earned += a.IsCorrected ? q.Score * weight(a) / sum
                                    : a.Score;            // đáp án nhiễu (âm) trừ thẳng
        }
        return earned;
    }

    static double GradeArrange(QuestionRecord q, string text)
    {
        var stored = q.Answers.GroupBy(a => a.Id).Select(g => g.First())
                              .OrderBy(a => a.OrderInKey).ThenBy(a => a.Id).ToList();
        if (stored.Count == 0) return 0;

        var positions = ArrangeSlots.Positions(q.Html, stored.Count);

        if (positions != null)
        {
            // Thứ tự đúng: sắp các mảnh theo vị trí chỗ trống rồi so theo text đã chuẩn hoá,
            // để các mảnh trùng chữ đặt ở bất kỳ chỗ nào của chúng đều được tính đúng.
            var expected = stored
                .Select((a, i) => (Masked: MaskedPieceText(a), Pos: positions[i]))
                .OrderBy(x => x.Pos)
                .Select(x => x.Masked)
                .ToList();

            var byId = stored.ToDictionary(a => a.Id);
            var chosen = ParseIdList(text);
            int matched = 0;
            // Compared slot by slot. Picks beyond the slot count are ignored, and unfilled slots
            // earn nothing.
            for (int i = 0; i < expected.Count && i < chosen.Count; i++)
                if (byId.TryGetValue(chosen[i], out var a) && MaskedPieceText(a) == expected[i])
                    matched++;

            // Example: Score 3, 4 slots, 3 correct: 3 × 3/4 = 2.25.
            return q.Score * matched / expected.Count;
        }

        // Không xác định được chỗ trống trong câu: so cả chuỗi ghép, đúng hết mới có điểm.
        var correctText = ArrangeCorrectText(q);
        var answeredText = ArrangeAnsweredText(q, text);
        // An empty correct text never scores, even against an empty answer.
        return correctText.Length > 0 && answeredText == correctText ? q.Score : 0;
    }

    /// <summary>
    /// Chuỗi đáp án ĐÚNG của một câu sắp xếp, nối bằng dấu cách đúng thứ tự ghép
    /// vào câu, đã chuẩn hoá.
    /// </summary>
    public static string ArrangeCorrectText(QuestionRecord q) =>
        JoinPieces(q.Answers.OrderBy(a => a.OrderInKey).ThenBy(a => a.Id));

    /// <summary>
    /// Chuỗi đáp án ĐÃ chọn của một câu sắp xếp, nối bằng dấu cách theo thứ tự
    /// chọn, để so khớp với <see cref="ArrangeCorrectText"/> (cùng cách ghép).
    /// </summary>
    public static string ArrangeAnsweredText(QuestionRecord q, string text)
    {
        var byId = q.Answers.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        var picked = new List<AnswerRecord>();
        foreach (var part in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(part, out var id) && byId.TryGetValue(id, out var a)) picked.Add(a);
        return JoinPieces(picked);
    }

    static string JoinPieces(IEnumerable<AnswerRecord> pieces) =>
        Standardize(string.Join(" ", pieces.Select(a => RemoveHtmlTag(a.Html ?? "").Trim())));

    static double GradeYesNo(QuestionRecord q, string text, string partScore)
    {
        var answers = ParseAnswerMap(text, q);
        if (answers == null) // bản ghi định dạng cũ: CSV chỉ mục câu đúng
            return GradeChoices(q, text) * PartRatio(partScore);
        int total = q.Answers.Count;
        int correct = 0;
        foreach (var a in q.Answers)
            if (answers.TryGetValue(a.Id, out var v) && (a.IsCorrected && v == "1" || !a.IsCorrected && v == "0"))
                correct++;

        // Mặc định nhóm 4 ý: 4/3/2/1 ý đúng = 100/50/25/10%.
        // Số ý ≠ 4: tính theo tỉ lệ đúng/tổng.
        double fraction = total == 4
            ? correct switch { 4 => 1d, 3 => 0.5d, 2 => 0.25d, 1 => 0.1d, _ => 0d }
            : total > 0 ? (double)correct / total : 0;
        if (string.IsNullOrWhiteSpace(partScore))
            return q.Score * fraction; // không cấu hình bản chấm: giữ hành vi chuẩn

        // Thang cấu hình: thang có đủ mức cho số ý của nhóm thì tra thẳng theo
        // số ý đúng; thang có nhiều mức nhưng không khớp số ý thì quy về tỉ lệ.
        var rules = ScoreRules(partScore);
        var kMax = rules.Length - 1;
        if (kMax >= 2)
        {
            // When the scale has exactly one level per statement, the score is read straight from
            // rules[correct]. rules[0] is always 0, so no correct statements scores 0. Example:
            // "0.1 0.25 0.5 1" with 4 statements and 3 correct gives q.Score × 0.5.
            if (kMax == total) return q.Score * rules[correct];
            // When the level count differs from the statement count, the score is proportional.
            // MaxScore already includes the last entry as the ratio. Example: Score 1, "0.2 0.6
            // 1", 4 statements, 3 correct: 1 × 1 × 3/4 = 0.75.
            return total <= 0 ? 0 : MaxScore(q, partScore) * correct / total;
        }
        // Zero or one entry: a single entry scales the fraction, for example "0.5" halves it.
        return q.Score * (kMax == 1 ? rules[1] : 1d) * fraction;  // "điểm khi trúng hết"
    }

    static double GradeFill(QuestionRecord q, string text)
    {
        var stored = q.Answers.OrderBy(a => a.OrderInKey).ThenBy(a => a.Id).ToList();
        if (stored.Count == 0) return 0;
        var weight = Weights(stored, out var sum);
        var byId = stored.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());

        // Phương án hợp lệ theo từng đáp án: các biến thể (tách bằng "|") và tùy chọn ô.
        var acceptable = new List<FillAlternative>();
        foreach (var a in stored)
        {
            if (string.IsNullOrWhiteSpace(a.Html)) continue;
            var opts = FillAnswerOptions.Parse(a.FillOptions);
            // Variants are separated by '|'; variants that normalise to empty are dropped.
            foreach (var variant in FillMatching.FillPlainText(a.Html).Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var v = FillMatching.FillCompareText(variant);
                if (v.Length > 0) acceptable.Add(new FillAlternative(a.Id, v, opts));
            }
        }

        var map = ParseAnswerMap(text, q);
        // Bản ghi định dạng cũ (không phải JSON) thì chỉ chấm ô đầu.
        List<(int aid, string typed)> typings = map == null
            ? new() { (stored[0].Id, text.Trim()) }
            : map.Select(kv => (kv.Key, kv.Value)).ToList();

        var matched = new HashSet<int>();
        double earned = 0;
        foreach (var (aid, typed0) in typings)
        {
            // Keys that are not answers of this question are ignored.
            if (!byId.TryGetValue(aid, out var a)) continue;
            var typed = FillMatching.FillCompareText(FillMatching.FillPlainText(typed0));
            if (typed.Length == 0) continue;
            var hit = acceptable.FirstOrDefault(x =>
                (q.Mixable ? !matched.Contains(x.AnswerId) : x.AnswerId == aid)
                && FillMatching.FillMatches(x.Text, x.Options, typed));
            if (hit == null) continue;
            matched.Add(hit.AnswerId);
            // Credit uses the weight of the blank typed into, not the weight of the matched
            // answer.
            earned += q.Score * weight(a) / sum;
        }
        return earned;
    }

    /// <summary>
    /// Đáp án điền từ dưới dạng dễ đọc "a; b; c" cho màn quản lý.
    /// </summary>
    public static string FillAnswerText(QuestionRecord q, string text)
    {
        var map = ParseAnswerMap(text, q);
        if (map == null) return text.Trim(); // bản ghi định dạng cũ
        var blanks = ExamCatalog.ShownAnswers(q); // các ô, theo thứ tự hiển thị
        // If no shown blank matches a key, values are listed in map order. Otherwise there is one
        // entry per shown blank, with "_" where none was typed.
        List<string> shown = blanks.Count <= 0 || !map.Keys.Any(k => blanks.Any(a => a.Id == k))
            ? map.Values.Select(Shown).ToList()
            : blanks.Select(a => Shown(map.GetValueOrDefault(a.Id))).ToList();
        return string.Join("; ", shown);
    }

    // Ô trống hiện "_" để bảng đối chiếu vẫn thấy chỗ bỏ trống.
    static string Shown(string v) => string.IsNullOrWhiteSpace(v) ? "_" : v.Trim();

    internal static Dictionary<int, string> ParseAnswerMap(string text, QuestionRecord q)
    {
        text = text.Trim();
        // Null means a legacy non-JSON record; malformed JSON also returns null.
        if (text.Length == 0 || text[0] != '{') return null;
        try
        {
            var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(text);
            if (raw == null) return null;
            var map = new Dictionary<int, string>();
            foreach (var kv in raw)
                if (int.TryParse(kv.Key, out var idx)) map[idx] = kv.Value ?? "";
            return map;
        }
        catch { return null; }
    }

    static List<int> ParseIdList(string csv)
    {
        var ids = new List<int>();
        foreach (var t in csv.Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(t, out var id)) ids.Add(id);
        return ids;
    }

    internal static string MaskedPieceText(AnswerRecord a) => FillMatching.Standarlize(FillMatching.RemoveHtmlTag(a.Html ?? "").Trim());

    static string Standardize(string st)
    {
        if (string.IsNullOrWhiteSpace(st)) return "";
        var x = RemoveHtmlTag(st).Replace("&nbsp;", " ").Replace('’', '\'').Replace('‘', '\'')
                                 .Replace('”', '"').Replace('“', '"');
        while (x.Contains("  ")) x = x.Replace("  ", " ");
        while (x.Contains(", ")) x = x.Replace(", ", ",");
        while (x.Contains(" ,")) x = x.Replace(" ,", ",");
        while (x.Contains(". ")) x = x.Replace(". ", ".");
        while (x.Contains(" .")) x = x.Replace(" .", ".");
        // Example: "Hello , world ." becomes "Hello,world".
        x = x.Trim().TrimEnd(".,! ;~?/".ToCharArray()).Trim();
        if (x.Length > 0 && x[^1] == '.') x = x[..^1];
        return x;
    }

    static string RemoveHtmlTag(string html) =>
        WebUtility.HtmlDecode(TagRe.Replace(html ?? "", " ")).Replace('\u00A0', ' ');
}
