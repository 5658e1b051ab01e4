namespace ZalbeTra.Shared.Exam;

/// <summary>One answer as the client sends it; ClientSeq orders the edits of one question.</summary>
public sealed record AnswerDto(long CandidateId, int QuestionId, string? AnswersText, long ClientSeq);

public sealed record AnswerAck(long Seq, bool Accepted);

/// <summary>Accepted is the count of answers taken; RetryAfterMs above 0 asks the client to send again later.</summary>
public sealed record BatchAck(long LastSeq, int Accepted, int RetryAfterMs, string? Rejected);

public sealed record PingResult(string Reply, long ServerUtcTicks);

public sealed record TimeSyncResult(long ClientSendTicks, long ServerUtcTicks);

public sealed record MySubjectsResult(bool Ok, string Message, IReadOnlyList<SubjectListItemDto> Subjects);

public sealed record SubjectListItemDto(
    int SubjectId, long CandidateId, string Title, string Sbd, string? RoomName,
    string SubjectStatus, string CandidateStatus, double? Score, DateTime? StartUtc,
    bool Openable = false, bool Viewable = false, bool Deletable = false, DateTime? ScheduledStartUtc = null);

public sealed record ResultDetailResult(bool Ok, string Message, ResultDetailDto? Detail);

public sealed record ResultDetailDto(
    long CandidateId, string SubjectTitle, string FullName, string Code, string Sbd,
    double Score, double MaxScore, double Percent, double PassScore, bool IsPassed,
    int AnsweredCount, int TotalCount, DateTime? FinishedUtc, int ViewScore,
    IReadOnlyList<ResultQuestionDto> Questions,
    double RawScore, double RawMaxScore, double Penalty, double FinalScore,
    IReadOnlyList<PartScoreDto>? Parts,
    int EssayAnswered, int EssayTotal, double EssayEarned, double EssayMax,
    int ChoiceAnswered, int ChoiceTotal, double ChoiceEarned, double ChoiceMax,
    int DurationSec, int WrongCount = 0, double WrongDeduction = 0);

public sealed record ResultQuestionDto(
    int Number, QuestionType Type, string? Html, string? YourAnswer, string? CorrectAnswer,
    double Score, double MaxScore, bool IsCorrect, bool Graded, IReadOnlyList<ResultQuestionDto>? Children);

public sealed record PartScoreDto(string? Name, int QuestionCount, int CorrectCount, double EarnedScore, double MaxScore);
