namespace ZalbeTra.Server.Core.Dashboard;

/// <summary>Один предмет на экране проктора.</summary>
public sealed record DashboardSubject(
    int Id,
    string Title,
    int Total,
    int NotStarted,
    int Testing,
    int Finished,
    int Online,
    int Disconnected,
    string Status,
    int DurationMin,
    string ModeText,
    int ExtraMin,
    bool HasTest,
    bool ReadyToStart,
    string StartBlockReason,
    int PrefetchReady = 0);

/// <summary>Снимок состояния экрана проктора.</summary>
public sealed record DashboardSnapshot(
    IReadOnlyList<DashboardSubject> Subjects,
    IReadOnlyList<DashboardCandidate> Candidates);
