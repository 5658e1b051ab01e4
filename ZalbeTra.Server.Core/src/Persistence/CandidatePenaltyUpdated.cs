namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Event that applies a penalty to a candidate and optionally updates
/// the raw score, percentage and completion status of the result.
/// </summary>
/// <param name="CandidateId">Identifier of the candidate to update.</param>
/// <param name="Penalty">Amount of penalty.</param>
/// <param name="Reason">Human-readable reason for the penalty.</param>
/// <param name="Status">New status string.</param>
/// <param name="WriteScore">If true, explicitly persists the Score.</param>
/// <param name="Score">The score to persist when WriteScore is true.</param>
/// <param name="RawScore">Optional raw value to override the current raw score.</param>
/// <param name="RawMax">Optional raw max value to override the current raw max score.</param>
/// <param name="Percent">Optional percent value to override the current percent.</param>
/// <param name="FinishedUtc">UTC timestamp for when the exam was finished.</param>
public sealed record CandidatePenaltyUpdated(
    long CandidateId,
    int Penalty,
    string Reason,
    string Status,
    bool WriteScore = false,
    double? Score = null,
    double? RawScore = null,
    double? RawMax = null,
    double? Percent = null,
    DateTime? FinishedUtc = null
) : PersistEvent;
