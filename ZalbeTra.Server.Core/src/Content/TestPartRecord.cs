namespace ZalbeTra.Server.Core.Content;

/// <summary>
/// Một phần của đề thi.
/// </summary>
public sealed record TestPartRecord(
    int TestId,
    int DisplayIndex,
    string GroupKey,
    string Html,
    string? Score = null,
    double Duration = 0,
    int QuestionType = 0,
    int LayoutCols = 0,
    bool FixedOrder = false);
