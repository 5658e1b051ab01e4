/*
 * These are the join and submit results; the raw and percent scores default to zero when omitted.
 */
namespace ZalbeTra.Shared.Exam;

public sealed record JoinExamResult(bool Ok, string Message, ExamPaperDto? Paper);

public sealed record SubmitExamResult(
    bool Ok, double TotalScore, double MaxScore,
    double RawScore = 0, double RawMax = 0, double Percent = 0);
