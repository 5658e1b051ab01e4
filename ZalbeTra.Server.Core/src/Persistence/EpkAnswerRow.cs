namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Projection of a row in the EPK PHUONGAN (answer choice) table, exposed to the C# side.
/// <c>Html</c>, <c>Note</c> and <c>FillOptions</c> may be null.
/// </summary>
public sealed record EpkAnswerRow(
    int Id,
    int QuestionId,
    string? Html,
    int DisplayIndex,
    int IsCorrected,
    int IsFixed,
    double Score,
    string? Note,
    string? FillOptions,
    int? SourceAnswerId);
