namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Represents a single answer log row retrieved from the SQLite database.
/// </summary>
/// <param name="Id">Unique identifier for the answer log row.</param>
/// <param name="CandidateId">Identifier of the candidate associated with this answer.</param>
/// <param name="QuestionId">Identifier of the question associated with this answer.</param>
/// <param name="AnswersText">The answer(s) text/value for the question.</param>
/// <param name="ClientSeq">Client-side sequence number for ordering answers.</param>
/// <param name="Attempt">Attempt number for the question.</param>
/// <param name="LoggedUtc">UTC timestamp when this answer was logged.</param>
public sealed record AnswerLogRow(
    long Id,
    long CandidateId,
    int QuestionId,
    string AnswersText,
    long ClientSeq,
    int Attempt,
    DateTime LoggedUtc);
