using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core;

/// <summary>Chấm một câu cho phân tích đề: điểm, đúng hoàn toàn, tỉ lệ điểm và các phương án đã chọn.</summary>
internal static class AnswerMath
{
    internal readonly record struct Graded(double Score, bool Correct, double PartFrac, IReadOnlySet<int> Chosen);

    public static Graded Grade(QuestionRecord q, string? text, string? partScore)
    {
        var score = ScoringService.Grade(q, text, partScore);
        var max = ScoringService.MaxScore(q, partScore);
        var chosen = new HashSet<int>();
        if (!string.IsNullOrWhiteSpace(text))
        {
            var ids = q.Answers.Select(a => a.Id).ToHashSet();
            // Đúng/Sai lưu dạng bản đồ {id:"1"|"0"}: phương án "được chọn" là phát biểu đánh Đúng.
            if (q.Type == QuestionType.YesNo && ScoringService.ParseAnswerMap(text, q) is { } map)
                chosen.UnionWith(map.Where(kv => kv.Value == "1").Select(kv => kv.Key));
            else
                foreach (var t in text.Split(','))
                    if (int.TryParse(t.Trim(), out var id) && ids.Contains(id)) chosen.Add(id);
        }
        return new Graded(score, max > 0 && score >= max, max > 0 ? score / max : 0, chosen);
    }
}

public sealed partial class ExamServer
{
    private static bool IsAutoGraded(QuestionType t) =>
        t is QuestionType.YesNo or QuestionType.SingleChoice or QuestionType.MultipleChoices or QuestionType.FillText;

    // ---- Bảng nhập điểm (ScoreEntrySheetFor) ----

    /// <summary>Đề của môn có câu hỏi.</summary>
    private bool IsScoreEntryTest(int subjectId, int testId) =>
        _catalog!.Tests.TryGetValue(testId, out var t) && t.QuestionIds.Count > 0;

    /// <summary>Đề gốc: không có đề cha trong cùng môn.</summary>
    private bool IsScoreEntryRoot(int subjectId, int testId) =>
        !(_catalog!.TestParent.TryGetValue(testId, out var p) && p is int pid
          && (_catalog.TestsBySubject.GetValueOrDefault(subjectId)?.Contains(pid) ?? false));

    /// <summary>Thí sinh của môn làm một trong các đề gốc (hoặc đề con của chúng).</summary>
    private bool IsScoreEntryCandidate(int subjectId, List<int> roots, CandidateRecord c) =>
        c.SubjectId == subjectId && roots.Contains(_catalog!.RootTestId(c.TestId));

    /// <summary>Một cột cho mỗi câu chấm tay (tự luận/nộp tệp), đánh số theo mọi câu lá của đề gốc;
    /// câu sao chép dùng chung cột của câu nguồn.</summary>
    private void AddScoreEntryQuestions(List<ScoreEntryQuestion> list, QuestionRecord q, int rootIndex, ref int n)
    {
        var kids = _catalog!.ChildrenOf(q.Id);
        if (kids.Count > 0)
        {
            foreach (var k in kids) AddScoreEntryQuestions(list, k, rootIndex, ref n);
            return;
        }
        n++;
        if (q.Type != QuestionType.Essay) return;
        var key = q.SourceQuestionId ?? q.Id;
        if (list.Any(x => x.Key == key)) return;
        var testId = _catalog.Tests.FirstOrDefault(t => t.Value.QuestionIds.Contains(TopOf(q).Id)).Key;
        list.Add(new ScoreEntryQuestion(key, rootIndex == 0 ? $"Câu{n}" : $"Đề{rootIndex + 1}-Câu{n}", _catalog.LeafMaxScore(testId, q)));
    }

    private QuestionRecord TopOf(QuestionRecord q)
    {
        for (var guard = 0; guard < 8 && q.ParentId is int pid && _catalog!.Questions.TryGetValue(pid, out var parent); guard++) q = parent;
        return q;
    }

    // ---- Phân tích thí sinh (BuildStudentAnalysisAsync) ----

    /// <summary>Thí sinh của môn đã nộp và có điểm.</summary>
    private static bool IsAnalysisCandidate(CandidateRecord c, int subjectId) => c.SubjectId == subjectId && c.Score != null;

    /// <summary>Đếm câu đúng/tổng theo phần cho một thí sinh và cả lớp; câu nhóm tính theo từng câu con,
    /// câu không có điểm bị bỏ qua.</summary>
    private void TallyAnalysisQuestion(QuestionRecord q, string partKey, string? partScore,
        IReadOnlyDictionary<int, string> answers, Dictionary<string, int> pc, Dictionary<string, int> pt, ref int blank,
        List<string> partOrder, HashSet<string> partSeen, Dictionary<string, int> cohortCorrect, Dictionary<string, int> cohortTotal)
    {
        var kids = _catalog!.ChildrenOf(q.Id);
        if (kids.Count > 0)
        {
            foreach (var k in kids)
                TallyAnalysisQuestion(k, partKey, partScore, answers, pc, pt, ref blank, partOrder, partSeen, cohortCorrect, cohortTotal);
            return;
        }
        var max = ScoringService.MaxScore(q, partScore);
        if (max <= 0) return;
        if (partSeen.Add(partKey)) partOrder.Add(partKey);
        pt[partKey] = pt.GetValueOrDefault(partKey) + 1;
        cohortTotal[partKey] = cohortTotal.GetValueOrDefault(partKey) + 1;
        answers.TryGetValue(q.Id, out var text);
        if (ScoringService.Grade(q, text, partScore) >= max)
        {
            pc[partKey] = pc.GetValueOrDefault(partKey) + 1;
            cohortCorrect[partKey] = cohortCorrect.GetValueOrDefault(partKey) + 1;
        }
        else if (string.IsNullOrWhiteSpace(text)) blank++;
    }

    private static StudentPartDto AnalysisPart(string p, Dictionary<string, int> pc, Dictionary<string, int> pt)
    {
        var total = pt.GetValueOrDefault(p);
        var correct = pc.GetValueOrDefault(p);
        return new StudentPartDto(p, correct, total, total > 0 ? correct * 100.0 / total : 0);
    }

    // ---- Bài làm chi tiết / phiếu trả lời ----

    /// <summary>Câu nhóm: một dòng tiêu đề trải số câu con rồi tới từng câu con; câu lá: một dòng đã chấm.</summary>
    private void AddDetailItem(CandidateRecord c, QuestionRecord q, string? partScore, IReadOnlyDictionary<int, string> answers,
        List<CandidateDetailItem> items, ref double total, ref double max, ref int answered, ref int leafCount)
    {
        var kids = _catalog!.ChildrenOf(q.Id);
        if (kids.Count > 0)
        {
            int first = leafCount + 1;
            int last = first + _catalog.LeafCountOf(q) - 1;
            var html = q.Html ?? "";
            int next = first;
            foreach (var k in kids)
            {
                // Mã câu con trong đề bài nhóm → số câu thí sinh nhìn thấy.
                html = HtmlTokens.ReplaceCodeWithNumber(html, k.Code, next);
                next += _catalog.LeafCountOf(k);
            }
            items.Add(new CandidateDetailItem(first, html, null, null, 0, 0, false, false, $"{first}-{last}", false, false, 0, null, QuestionType.SingleChoice, null, 0));
            foreach (var k in kids) AddDetailItem(c, k, partScore, answers, items, ref total, ref max, ref answered, ref leafCount);
            return;
        }
        int number = ++leafCount;
        answers.TryGetValue(q.Id, out var your);
        if (!string.IsNullOrWhiteSpace(your)) answered++;
        bool auto = IsAutoGraded(q.Type);
        double got = ScoringService.Grade(q, your, partScore, _catalog.ManualScore(c.Id, q.Id));
        total += got;
        double qmax = ScoringService.MaxScore(q, partScore);
        max += qmax;
        // Câu nộp tệp: liệt kê tệp đã nộp thay cho chữ trả lời (vẫn tính vào tổng điểm).
        if (QDisplay.IsPracticalFile(q.Type, q.DisplayType))
        {
            var files = PracticalFilesFor(c.SubjectId, c.Id, q.Id);
            items.Add(new CandidateDetailItem(number, q.Html, null, null, got, qmax, false, auto, null, true, q.DisplayType == 2, q.Id, files, QuestionType.SingleChoice, null, 0));
            return;
        }
        var yourText = q.Type == QuestionType.Essay ? your : your is null ? null : DescribeAns(q, your);
        items.Add(new CandidateDetailItem(number, q.Html, yourText, DescribeCorrect(q), got, qmax, auto && qmax > 0 && got >= qmax, auto,
            null, false, false, 0, null, q.Type, BuildDetailOptions(q, your), q.ChildCols));
    }

    /// <summary>Mỗi câu lá một dòng, đánh số 1..N theo thứ tự trên đề.</summary>
    private void AddSheetRow(CandidateRecord c, QuestionRecord q, string? partScore, IReadOnlyDictionary<int, string> answers,
        List<AnswerSheetRowDto> rows, ref double total, ref double max, ref int answered, ref int leafCount)
    {
        var kids = _catalog!.ChildrenOf(q.Id);
        if (kids.Count > 0)
        {
            foreach (var k in kids) AddSheetRow(c, k, partScore, answers, rows, ref total, ref max, ref answered, ref leafCount);
            return;
        }
        var number = (++leafCount).ToString();
        answers.TryGetValue(q.Id, out var your);
        bool hasAns = !string.IsNullOrWhiteSpace(your);
        if (hasAns) answered++;
        bool auto = IsAutoGraded(q.Type);
        double got = ScoringService.Grade(q, your, partScore, _catalog.ManualScore(c.Id, q.Id));
        total += got;
        double qmax = ScoringService.MaxScore(q, partScore);
        max += qmax;
        rows.Add(new AnswerSheetRowDto(number, DescribeAnsShort(q, your) ?? "", got, qmax, auto && qmax > 0 && got >= qmax, auto, hasAns));
    }
}
