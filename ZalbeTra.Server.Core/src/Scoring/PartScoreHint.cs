/*
 * Builds one hint line per distinct (item count, score) group of yes/no questions, giving the
 * score earned for 1 to n correct items. Each score comes from grading a synthetic question with
 * ScoringService.Grade under the given partScore.
 */
using ZalbeTra.Server.Core.Content;

namespace ZalbeTra.Server.Core.Scoring;

public static class PartScoreHint
{
    public static IReadOnlyList<string> YesNoLines(
        string partScore, IEnumerable<(int items, double score)> questions)
    {
        // Drops groups with no items and keeps duplicate pairs once, ordering by item count
        // descending, then by score.
        var groups = questions.Where(x => x.items > 0).Distinct().OrderByDescending(x => x.items)
            .ThenBy(x => x.score).ToList();
        // Titles show a group's score only when some group is worth other than 1 point.
        var mixed = groups.Any(g => g.score != 1);
        var lines = new List<string>(groups.Count);
        for (var i = 0; i < groups.Count; i++)
        {
            var (n, score) = groups[i];
            var title = i == 0 ? $"Câu đúng/sai {n} ý" : $"Câu {n} ý";
            if (mixed)
            {
                title += " (" + Format(score) + " điểm)";
            }

            var q = new QuestionRecord(1, ZalbeTra.Shared.Exam.QuestionType.YesNo, null, score, 0, null,
                Enumerable.Range(1, n).Select(id => new AnswerRecord(id, null, id - 1, id % 2 == 1, false, 0,
                    null, null, null, null)).ToList(),
                null, 0, 0, null, null, null, false, true);
            var steps = Enumerable.Range(1, n).Select(k =>
                Format(ScoringService.Grade(q, Marks(n, k), partScore, null)));
            lines.Add(title + ": đúng " + string.Join("/", Enumerable.Range(1, n)) +
                      " ý được " + string.Join(" · ", steps) + " điểm");
        }

        return lines;
    }

    public static string Format(double v) => ZalbeTra.Shared.Exam.PointsText.Number(v);

    private static string Marks(int n, int k) =>
        "{" + string.Join(",", Enumerable.Range(1, n).Select(i =>
        {
            var isT = i % 2 == 1;
            // For n=4 and k=2 the result is {"1":"1","2":"0","3":"0","4":"1"}: items up to k
            // follow the odd-is-true pattern of the synthetic answers, and later items give the
            // opposite.
            return "\"" + i + "\":\"" + ((i <= k ? isT : !isT) ? "1" : "0") + "\"";
        })) + "}";
}
