using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core.Preview;

/// <summary>Projects an <see cref="ImportTest"/> (the parsed paper) into the agent's wire types (<see cref="QuestionDto"/> /
/// <see cref="AnswerOptionDto"/>) so the published preview reproduces the 试卷预览 shape — questions in order, each with its own
/// choice layout and child questions (the renderer recurses over <c>childQuestions</c>).</summary>
public static class PaperPreviewMapper {
    /// <summary>
    /// Positions start at 1 so a question without a stored Id still gets a nonzero id.
    /// </summary>
    public static IReadOnlyList<QuestionDto> ToDtos(ImportTest test) =>
        test.Questions.Select((q, i) => ToDto(q, i + 1)).ToList();

    /// <summary>Shared-passage groups. Imported rows carry Group but no PartId, and shared-cloze/passage bodies are saved as
    /// parts with matching GroupKey. Attach each part body to the first question in that group.</summary>
    public static IReadOnlyDictionary<int, string> GroupHtmlByQuestionId(ImportTest test, IReadOnlyList<QuestionDto> dtos) {
        var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // When several parts share a GroupKey, the one with the highest DisplayIndex wins because
        // later writes overwrite earlier ones.
        foreach (var p in test.Parts.OrderBy(p => p.DisplayIndex)) {
            if (!string.IsNullOrWhiteSpace(p.GroupKey)) parts[p.GroupKey] = p.Html;
        }

        var map = new Dictionary<int, string>();
        if (parts.Count == 0) return map;
        var usedGroupFallback = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dto in dtos) {
            string? g = dto.Group;
            // usedGroupFallback.Add runs before the lookup, so only the first question seen in
            // each group can receive the body, in dto order.
            if (!string.IsNullOrWhiteSpace(g) && usedGroupFallback.Add(g) && parts.TryGetValue(g, out var html))
                map[dto.Id] = html;
        }
        return map;
    }

    private static QuestionDto ToDto(ImportQuestion q, int fallbackId = 0) {
        int qid = q.Id > 0 ? q.Id : fallbackId;
        var answers = q.Answers.OrderBy(a => a.DisplayIndex).Select((a, i) =>
            new AnswerOptionDto(a.Id > 0 ? a.Id : qid * 100 + i + 1, a.HtmlContent, a.DisplayIndex)).ToList();
        var children = q.InverseParent.Count == 0 ? (List<QuestionDto>?)null
            : q.InverseParent.Select((c, i) => ToDto(c, qid * 1000 + i + 1)).ToList();
        return new QuestionDto(
            qid, (QuestionType)q.QuestionType, q.HtmlContent, (double)q.Score, (int)q.AllowedChoices, answers, children,
            q.Code, (int)q.DisplayType, q.ChildCols, q.QuestionGroup);
    }
}
