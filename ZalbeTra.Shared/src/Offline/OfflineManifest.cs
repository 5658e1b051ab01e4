namespace ZalbeTra.Shared.Offline;

/// <summary>The plain part of an offline package: whose answers these are. Its bytes are the AAD of the answers.</summary>
public sealed record OfflineManifest(int Version, long CandidateId, int SubjectId, int Attempt);

public sealed record OfflineAnswer(int QuestionId, string? AnswersText, long ClientSeq);
