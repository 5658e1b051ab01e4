namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Projection of a row in the EPK CAUHOI (question) table, exposed to the C# side.
/// <c>Html</c>, <c>Code</c>, <c>QuestionGroup</c> and <c>Note</c> may be null.
/// </summary>
public sealed record EpkQuestionRow(
    int Id,
    int Type,
    string? Html,
    double Score,
    int AllowedChoices,
    int? ParentId,
    string? Code,
    int DisplayType,
    int ChildCols,
    string? QuestionGroup,
    string? Note,
    int ChildCount,
    int MixChildren,
    int Mixable,
    int? SourceQuestionId);
