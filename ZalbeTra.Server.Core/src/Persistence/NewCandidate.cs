/*
 * Immutable input for creating one candidate.
 */
namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// SlotId and Sbd may be left out, and both then default to null.
/// </summary>
public sealed record NewCandidate(string Code, string FullName, int SubjectId, int TestId, int? RoomId,
    int? SlotId = null, string? Sbd = null);
