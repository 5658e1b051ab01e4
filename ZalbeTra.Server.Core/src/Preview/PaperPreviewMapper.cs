using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core.Preview;

/// <summary>
/// Maps a paper's parsed import tree (<see cref="ImportTest"/>) to <see cref="QuestionDto"/>s,
/// so the preview page renders the same numbering/structure a real paper does.
///
/// Every question of the paper is shown once, in stored order.
/// </summary>
public static class PaperPreviewMapper
{
    /// <summary>
    /// Top-level questions without a persisted id fall back to their 1-based position.
    /// </summary>
    public static IReadOnlyList<QuestionDto> ToDtos(ImportTest test) =>
        test.Questions.Select((q, i) => ToDto(q, i + 1)).ToList();

    /// <summary>The paper's part html keyed by the id of the first question of each group.
    /// <b>ToDto() drops the part association</b>, so this restores it by group key.
    ///
    /// A group key may recur, so parts are walked in display order and each group key is
    /// claimed once, by the first question carrying it.</summary>
    public static IReadOnlyDictionary<int, string> GroupHtmlByQuestionId(
        ImportTest test, IReadOnlyList<QuestionDto> dtos)
    {
        var byGroup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in test.Parts.OrderBy(p => p.DisplayIndex))
            if (!string.IsNullOrWhiteSpace(p.GroupKey)) byGroup[p.GroupKey] = p.Html;
        var html = new Dictionary<int, string>();
        if (byGroup.Count == 0) return html;
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in dtos)
        {
            var g = d.Group;
            // Only the first dto of each group, in dtos order, can get the html. Later ones are
            // skipped even when the first found no matching part.
            if (string.IsNullOrWhiteSpace(g) || !claimed.Add(g)) continue;
            if (byGroup.TryGetValue(g, out var h)) html[d.Id] = h;
        }
        return html;
    }

    private static QuestionDto ToDto(ZalbeTra.Server.Core.Persistence.ImportQuestion q, int fallbackId = 0)
    {
        // Rows without a persisted id get fallbackId; answers without one get id*100+i.
        int id = q.Id > 0 ? q.Id : fallbackId;
        var ordered = q.Answers.OrderBy(a => a.DisplayIndex).ToList();
        var answers = ordered.Select((a, i) =>
            new AnswerOptionDto(a.Id > 0 ? a.Id : id * 100 + i + 1, a.HtmlContent, a.DisplayIndex)).ToList();
        var children = q.InverseParent.Count == 0
            ? null
            : q.InverseParent.Select((c, i) => ToDto(c, id * 1000 + i + 1)).ToList();
        return new QuestionDto(id, (QuestionType)q.QuestionType, q.HtmlContent, (double)q.Score, q.AllowedChoices,
            answers, children, q.Code, q.DisplayType, q.ChildCols, q.QuestionGroup);
    }
}
