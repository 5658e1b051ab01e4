/*
 * Gathers a one-shot machine report. It covers the machine name, OS description, entry assembly
 * version, free disk and memory in gigabytes rounded to one decimal, and the tools whose
 * executables are found.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using ZalbeTra.Shared;

namespace ZalbeTra.Client.Core;

// Báo cáo máy thi gửi lên server mỗi lần kết nối: tên máy, HĐH, phiên bản app, đĩa trống, RAM,
// và các công cụ cài sẵn (Office, Python…) tìm được.
public static class MachineProbe
{
    /// <summary>
    /// A tool is reported when any one of its executable names is found.
    /// </summary>
    private static readonly (string App, string[] Exes)[] Tools =
    {
        ("Office", new[] { "winword", "soffice", "libreoffice" }),
        ("Python", new[] { "python", "python3" }),
    };

    public static MachineReportDto Collect()
    {
        double freeGb = 0;
        // Measures the drive holding LocalApplicationData, falling back to "/" when that path has
        // no root, and any failure leaves 0. Bytes are divided by 1e9, so 250,000,000,000 gives
        // 250.
        try { freeGb = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) is { Length: > 0 } r ? r : "/").AvailableFreeSpace / 1e9; }
        catch { }
        var memGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1e9;
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
        return new MachineReportDto(Environment.MachineName, RuntimeInformation.OSDescription, version,
            Math.Round(freeGb, 1), Math.Round(memGb, 1), Tools.Where(t => t.Exes.Any(OnPath)).Select(t => t.App).ToList());
    }

    private static bool OnPath(string exe)
    {
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        // On Windows, winword is also looked for in the Office16 folders under both Program Files
        // roots.
        if (OperatingSystem.IsWindows() && exe == "winword")
            foreach (var pf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
                dirs.Add(Path.Combine(Environment.GetFolderPath(pf), "Microsoft Office", "root", "Office16"));
        // Each directory is tried with the bare name and with ".exe" appended.
        return dirs.Any(d => File.Exists(Path.Combine(d, exe)) || File.Exists(Path.Combine(d, exe + ".exe")));
    }
}
