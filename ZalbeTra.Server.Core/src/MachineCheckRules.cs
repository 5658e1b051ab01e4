using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalbeTra.Server.Core;

/// <summary>
/// Quy tắc kiểm tra máy thi: cảnh báo mất kết nối, lệch phiên bản, thiếu ổ đĩa hoặc RAM.
/// </summary>
public static class MachineCheckRules
{
    public const double MinFreeDiskGb = 2;
    public const double MinMemoryGb = 2;

    /// <summary>Phiên bản app nhiều máy dùng nhất — null nếu chưa máy nào báo phiên bản.</summary>
    public static string? CommonVersion(IEnumerable<ServerState.MachineEntry> machines) =>
        machines.Select(m => m.Report.AppVersion)
            .Where(v => v.Length > 0)
            .GroupBy(v => v)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .FirstOrDefault()?.Key;

    public static IReadOnlyList<string> Notes(ServerState.MachineEntry machine, string? commonVersion)
    {
        var notes = new List<string>();
        if (!machine.Online) notes.Add("Mất kết nối");
        // With no common version nothing is flagged. A machine reporting an empty version differs
        // from the common version and is flagged.
        if (commonVersion != null && machine.Report.AppVersion != commonVersion) notes.Add("Khác phiên bản đa số máy");
        var disk = machine.Report.FreeDiskGb;
        // A size of zero or less is taken as not reported and raises no note.
        if (disk > 0 && disk < MinFreeDiskGb) notes.Add("Ổ đĩa còn ít");
        var memory = machine.Report.MemoryGb;
        if (memory > 0 && memory < MinMemoryGb) notes.Add("RAM ít");
        return notes;
    }
}
