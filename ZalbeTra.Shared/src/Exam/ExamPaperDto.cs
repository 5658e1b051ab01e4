/*
 * Immutable records that carry an exam paper to a candidate: identity, subject timing, questions
 * and saved answers, with optional display layout, practical-session settings and asset keys.
 */
using ZalbeTra.Shared.Time;

namespace ZalbeTra.Shared.Exam;

public sealed record PracticalSessionDto(
    string Token, int AutosaveSec, int MaxFileMb,
    IReadOnlyList<string> IgnorePatterns,
    IReadOnlyList<PracticalFolderDto> Folders,
    IReadOnlyList<string> ProcessBlacklist
);

/// <summary>
/// Each part has its own duration in seconds and lists the questions it holds by id.
/// </summary>
public sealed record ExamPartDto(
    string Name,
    int DurationSec,
    IReadOnlyList<int> QuestionIds,
    string? Html = null
);

public sealed record ExamDisplayDto(
    ExamDisplayMode Mode,
    int PerQuestionSec,
    IReadOnlyList<ExamPartDto> Parts
);

/// <summary>
/// Omitted members default to kiosk mode on, the first attempt and all lockdown checks, while
/// Display and Practical stay null.
/// </summary>
public sealed record ExamPaperDto(
    long CandidateId,
    string CandidateName,
    string SubjectTitle,
    SubjectTimeInfo Time,
    DateTime? CandidateStartUtc,
    IReadOnlyList<QuestionDto> Questions,
    IReadOnlyList<SavedAnswerDto> SavedAnswers,
    ExamDisplayDto? Display = null,
    bool KioskMode = true,
    string? ExportKey = null,
    int Attempt = 1,
    string? ReleasePin = null,
    PracticalSessionDto? Practical = null,
    IReadOnlyDictionary<string, string>? AssetKeys = null,
    string? AssetVersion = null,
    string? ScoreNote = null,
    LockdownChecks LockdownChecks = LockdownChecks.All
);
