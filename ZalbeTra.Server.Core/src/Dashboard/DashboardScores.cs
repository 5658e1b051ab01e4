namespace ZalbeTra.Server.Core.Dashboard;

/// <summary>Điểm dùng cho thống kê: điểm hiển thị (sau trừ điểm) của các thí sinh đã có điểm.</summary>
public static class DashboardScores
{
    public static IReadOnlyList<double> FinalScores(IEnumerable<DashboardCandidate> candidates)
        => candidates.Select(c => c.FinalScore ?? c.Score).OfType<double>().ToList();
}
