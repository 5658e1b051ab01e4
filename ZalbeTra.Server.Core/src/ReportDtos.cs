/*
 * Immutable positional records that carry the results of the server's reports: per-item and
 * per-option test statistics, per-student part breakdowns, a candidate's graded answers and answer
 * sheet, an answer timeline, a paper preview, seat-map cells and the outcome of saving a test.
 * They hold no logic of their own. Every value is computed by the code that constructs them, and
 * nested collections such as Items, Options, Rows and Parts are exposed only through read-only
 * interfaces.
 */
using ZalbeTra.Server.Core.Scoring;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Server.Core;

// Kết quả các báo cáo của ExamServer (phân tích đề, phân tích thí sinh, bài làm chi tiết,
// phiếu trả lời, nhật ký trả lời, xem trước đề, sơ đồ chỗ ngồi).

public sealed record ItemOptionDto(string Label, string Text, int Count, double Percent, bool IsCorrect,
    double TopPercent, double BottomPercent, double Discrimination, double? PointBiserial, string? Issue);

/// <summary>
/// Per-question statistics. The point-biserial, alpha-if-deleted, band and quality fields are
/// nullable, so any of them can be absent. Options nests the per-option rows.
/// </summary>
public sealed record ItemAnalysisDto(int Number, string? Code, string Html, string TypeText, double MaxScore,
    int Examinees, int Answered, int Correct, double PValue, double Discrimination, double AvgChanges, bool IsScored,
    double? PointBiserial, double? AlphaIfDeleted, DifficultyBand? DifficultyBand, DiscriminationBand? DiscriminationBand,
    ItemQuality? Quality, string Recommendation, IReadOnlyList<string> Issues, bool HasIssues, IReadOnlyList<ItemOptionDto> Options);

/// <summary>
/// Whole-test summary: the item rows, the reliability figures CronbachAlpha, Kr20 and Sem, which
/// are nullable and can be missing, and the raw score list Scores.
/// </summary>
public sealed record ExamAnalysisDto(string SubjectTitle, int FinishedCount, int QuestionCount, double AvgScore,
    IReadOnlyList<ItemAnalysisDto> Items, int ReliabilityItemCount, double? CronbachAlpha, double? Kr20, double? Sem,
    double RawMean, double RawSd, double MaxScore, IReadOnlyList<double> Scores);

public sealed record StudentAnalysisRow(string Sbd, string FullName, double? Score, IReadOnlyList<StudentPartDto> Parts,
    string StrongPart, string WeakPart, int TotalChanges, int Blank, int? DurationSec);

public sealed record StudentAnalysisDto(string SubjectTitle, int FinishedCount, IReadOnlyList<string> PartNames,
    IReadOnlyDictionary<string, double> CohortPercent, IReadOnlyList<StudentAnalysisRow> Students);

public sealed record CandidateDetailOption(string Letter, string Html, bool IsSelected, bool IsCorrect, string? YourValue);

public sealed record CandidateDetailItem(int Number, string Html, string? YourAnswer, string? CorrectAnswer, double Score,
    double MaxScore, bool IsCorrect, bool Graded, string? NumberLabel, bool IsPractical, bool IsAudio, int QuestionId,
    IReadOnlyList<PracticalFileDto>? Files, QuestionType Type, IReadOnlyList<CandidateDetailOption>? Options, int Cols);

public sealed record CandidateDetailDto(long Id, string Sbd, string FullName, string Code, string? Birthday,
    string SubjectTitle, string? RoomName, string? SlotName, string? SeatNo, string TestName, string Status, double? Score,
    double MaxScore, int Answered, int Total, IReadOnlyList<CandidateDetailItem> Items, int ScoreDigits, int Penalty,
    string? PenaltyReason, double? FinalScore, bool Online, double ScoreScale, int WrongCount, double WrongDeduction);

public sealed record AnswerSheetRowDto(string Number, string Answer, double Score, double MaxScore, bool Correct, bool Auto, bool HasAnswer);

/// <summary>
/// WrongCount and WrongDeduction are optional parameters that default to 0, so a construction that
/// omits them records no wrong-answer count and no deduction.
/// </summary>
public sealed record AnswerSheetDto(long Id, string Sbd, string FullName, string Code, string? Birthday, string SubjectTitle,
    string? RoomName, string? SlotName, string? SeatNo, string TestName, string TestCode, string Status, double? Score,
    double? FinalScore, double MaxScore, int Answered, int Total, int ScoreDigits, int Penalty, DateTime? FinishedUtc,
    IReadOnlyList<AnswerSheetRowDto> Rows, int WrongCount = 0, double WrongDeduction = 0);

public sealed record AnswerTimelineEntry(string Time, int Number, string Answer, int Attempt, string Delta, bool Changed, bool NewAttempt);

/// <summary>
/// Children is a nullable list of this same record type, so a preview question can nest
/// sub-questions to any depth.
/// </summary>
public sealed record PaperPreviewQuestion(int Number, QuestionType Type, string Html, double Score,
    IReadOnlyList<PreviewAnswer> Answers, IReadOnlyList<PaperPreviewQuestion>? Children, int DisplayType,
    string? YourAnswer, string? Code, int ChildCols);

public sealed record SeatCell(int Row, int Col, string? Sbd, string? Code, bool HasMachine);

public sealed record TestSaveResult(int ChangedQuestions, int VariantCount, int NotifiedClients, bool PushFailed);
