namespace ZalbeTra.Shared;

/// <summary>What a client machine reports of itself on every connect; Apps are the detected tools.</summary>
public sealed record MachineReportDto(
    string MachineName, string Os, string AppVersion, double FreeDiskGb, double MemoryGb, IReadOnlyList<string>? Apps);
