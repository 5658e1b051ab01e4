/*
 * Declares immutable record types for score-entry sheets, per-candidate scoring inputs, offline
 * import outcomes and per-part student results; they hold data only, with no logic.
 */
namespace ZalbeTra.Server.Core;

public sealed record ScoreEntryQuestion(int Key, string Label, double MaxScore);

public sealed record ScoreEntryCandidate(double? AutoRaw, double RawMax, int Penalty, IReadOnlyDictionary<int, double?> Manual);

public sealed record ScoreEntrySheet(
    IReadOnlyList<ScoreEntryQuestion> Questions,
    IReadOnlyDictionary<long, ScoreEntryCandidate> Candidates,
    double MaxScore,
    int RoundRule,
    int RoundDigit,
    double PassScore);

/// <summary>
/// Only Ok and Message must be given; every other field defaults to an empty string or zero.
/// </summary>
public sealed record OfflineImportResult(
    bool Ok,
    string Message,
    string Sbd = "",
    string Name = "",
    string SubjectTitle = "",
    double Converted = 0,
    double Scale = 0,
    double Raw = 0,
    double RawMax = 0,
    int Answered = 0);

public sealed record StudentPartDto(string Part, int Correct, int Total, double Percent);
