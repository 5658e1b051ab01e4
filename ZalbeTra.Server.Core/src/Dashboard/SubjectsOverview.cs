namespace ZalbeTra.Server.Core.Dashboard;

/// <summary>Обзор предметов — только список + общая статистика, без кандидатов.</summary>
public sealed record SubjectsOverview(
    IReadOnlyList<DashboardSubject> Subjects,
    int TotalCandidates,
    int OnlineCount,
    int NoRoomCount,
    int DisconnectedCount);
