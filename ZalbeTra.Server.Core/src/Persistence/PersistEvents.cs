namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// A change of live exam state that the <see cref="PersistenceQueue"/> writes to the database in
/// batches (<see cref="ExamRepository.WriteBatchAsync"/>).
/// </summary>
public abstract record PersistEvent;

/// <summary>The latest saved answer of a candidate to one question (candidate_answer).</summary>
public sealed record AnswerUpserted(long CandidateId, int QuestionId, string AnswersText, long ClientSeq, DateTime AnsweredUtc) : PersistEvent;

/// <summary>One answer change in the candidate's history (answer_log).</summary>
public sealed record AnswerLogged(long CandidateId, int QuestionId, string AnswersText, long ClientSeq, int Attempt, DateTime LoggedUtc) : PersistEvent;

/// <summary>A candidate submitted and was graded.</summary>
public sealed record CandidateFinished(long CandidateId, double TotalScore, DateTime FinishedUtc, double? RawScore, double? RawMax, double? Percent) : PersistEvent;

/// <summary>A candidate started the test (first join).</summary>
public sealed record CandidateStarted(long CandidateId, DateTime StartUtc) : PersistEvent;

/// <summary>A subject's status, added time or join deadline changed.</summary>
public sealed record SubjectUpdated(int SubjectId, string Status, int ExtraSeconds, DateTime? LatestJoinUtc) : PersistEvent;

/// <summary>A candidate's own added time changed.</summary>
public sealed record CandidateExtraUpdated(long CandidateId, int ExtraSeconds) : PersistEvent;
