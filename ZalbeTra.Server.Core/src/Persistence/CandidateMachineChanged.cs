namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Event that indicates a candidate's associated machine has changed.
/// </summary>
/// <param name="CandidateId">Identifier of the candidate whose machine changed.</param>
/// <param name="ClientId">Client identifier associated with the machine.</param>
/// <param name="MachineName">Human-readable name of the machine.</param>
public sealed record CandidateMachineChanged(
    long CandidateId,
    string ClientId,
    string MachineName
) : PersistEvent;
