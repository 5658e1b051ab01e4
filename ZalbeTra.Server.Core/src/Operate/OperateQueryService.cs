/*
 * Declares immutable positional records with value equality: a subject summary with candidate
 * counts per status, and one candidate's session details, progress and scores.
 */
namespace ZalbeTra.Server.Core.Operate;

public sealed record OperateSubjectDto(
    int Id,
    string Title,
    string Status,
    int DurationMin,
    string ModeText,
    int ExtraMin,
    int Total,
    int NotStarted,
    int Testing,
    int Disconnected,
    int Finished);

/// <summary>
/// Score and FinalScore are held as strings, not numbers.
/// </summary>
public sealed record OperateCandidateDto(
    long Id,
    string Sbd,
    string FullName,
    string Code,
    string Room,
    string Slot,
    string Seat,
    string TestName,
    string Status,
    int Answered,
    int Total,
    int ExtraMin,
    int Penalty,
    string Score,
    string FinalScore);
