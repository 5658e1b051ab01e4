/*
 * Splits one candidate's result on one test into a score row per part and two totals: essay
 * questions versus every other type. Each part's questions are walked recursively, and only leaves
 * (questions with no children) are graded. Grading goes through ScoringService with the part's
 * score setting and the candidate's manual score, so a group question counts only through its
 * children.
 */
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core;

/// <summary>Tách kết quả một bài theo phần đề, và theo câu tự luận/thực hành (chấm tay) với câu tự chấm.</summary>
public static class ResultBreakdown
{
    public readonly record struct Stats(int Answered, int Total, double Earned, double Max);

    public static (IReadOnlyList<PartScoreDto> Parts, Stats Practical, Stats Theory) Compute(
        ExamCatalog catalog, IReadOnlyDictionary<int, string> answers, int testId, long candidateId)
    {
        var parts = new List<PartScoreDto>();
        // Running totals across all parts: the p-prefixed ones collect Essay questions, the
        // t-prefixed ones all other types. The suffix a is answered, t total, e earned and m
        // maximum.
        int pa = 0, pt = 0, ta = 0, tt = 0;
        double pe = 0, pm = 0, te = 0, tm = 0;
        foreach (var (title, _, qids) in catalog.PartsOf(testId))
        {
            int count = 0, correct = 0;
            double earned = 0, max = 0;
            foreach (var qid in qids)
                if (catalog.Questions.TryGetValue(qid, out var q))
                    Walk(q, catalog.PartScoreFor(testId, q.Group));
            parts.Add(new PartScoreDto(title, count, correct, earned, max));

            void Walk(QuestionRecord q, string? partScore)
            {
                var kids = catalog.ChildrenOf(q.Id);
                if (kids.Count > 0) { foreach (var k in kids) Walk(k, partScore); return; }
                answers.TryGetValue(q.Id, out var text);
                var got = ScoringService.Grade(q, text, partScore, catalog.ManualScore(candidateId, q.Id));
                var qmax = ScoringService.MaxScore(q, partScore);
                var done = !string.IsNullOrWhiteSpace(text);
                count++; earned += got; max += qmax;
                // A leaf counts as correct only at full marks with a positive maximum: 0.5 of 1 is
                // not correct, and a zero-point question never is.
                if (qmax > 0 && got >= qmax) correct++;
                if (q.Type == QuestionType.Essay) { pt++; pe += got; pm += qmax; if (done) pa++; }
                else { tt++; te += got; tm += qmax; if (done) ta++; }
            }
        }
        return (parts, new Stats(pa, pt, pe, pm), new Stats(ta, tt, te, tm));
    }
}
