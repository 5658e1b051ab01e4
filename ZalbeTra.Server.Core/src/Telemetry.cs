using System.Text.Json;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Telemetry;

/// <summary>Một sự kiện telemetry (của máy chủ hoặc do máy thí sinh gửi chuyển tiếp).</summary>
public sealed class TelemetryRow
{
    public string EventId { get; set; } = "";
    public string Type { get; set; } = "";
    public string App { get; set; } = "";
    public string Version { get; set; } = "";
    public string Os { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string? LicenseKey { get; set; }
    public string TsLocal { get; set; } = "";
    public int DatePart { get; set; }
    public int Count { get; set; } = 1;
    public string PropsJson { get; set; } = "{}";
}

/// <summary>
/// Telemetry: ghi sự kiện vào hộp thư đi cục bộ (telemetry.outbox.jsonl trong thư mục máy chủ),
/// chỉ khi <see cref="Enabled"/>. Không bao giờ ném lỗi; không có địa chỉ gửi đi.
/// </summary>
public static class Track
{
    private static readonly object Gate = new();
    public static bool Enabled { get; set; } = true;
    private static string OutboxPath => Path.Combine(LicensePaths.Dir, "telemetry.outbox.jsonl");

    public static void ExamStarted(int candidates, int subjects) =>
        Record("exam_started", JsonSerializer.Serialize(new { candidates, subjects }));

    public static void Feature(string name) => Record("feature", JsonSerializer.Serialize(new { name }));

    public static void IngestRelayed(IEnumerable<TelemetryRow> rows)
    {
        if (!Enabled) return;
        foreach (var r in rows) Write(r);
    }

    private static void Record(string type, string propsJson)
    {
        if (!Enabled) return;
        try
        {
            var now = DateTime.Now;
            Write(new TelemetryRow
            {
                EventId = Guid.NewGuid().ToString("N"), Type = type, App = "server",
                Version = typeof(Track).Assembly.GetName().Version?.ToString() ?? "",
                Os = Environment.OSVersion.ToString(), MachineId = MachineIdentity.Current,
                LicenseKey = LicenseService.Shared.LicenseKey, TsLocal = now.ToString("O"),
                DatePart = now.Year * 10000 + now.Month * 100 + now.Day, Count = 1, PropsJson = propsJson
            });
        }
        catch { }
    }

    private static void Write(TelemetryRow row)
    {
        try
        {
            var line = JsonSerializer.Serialize(row);
            lock (Gate)
            {
                Directory.CreateDirectory(LicensePaths.Dir);
                File.AppendAllText(OutboxPath, line + "\n");
            }
        }
        catch { }
    }
}

/// <summary>Đường dẫn tệp SQLite.</summary>
public static class SqlitePath
{
    /// <summary>Bỏ thuộc tính chỉ-đọc của tệp CSDL (và tệp -wal/-shm) để SQLite ghi được.</summary>
    public static void ClearReadOnly(string dbPath)
    {
        foreach (var p in new[] { dbPath, dbPath + "-wal", dbPath + "-shm" })
        {
            try
            {
                if (File.Exists(p) && File.GetAttributes(p).HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(p, File.GetAttributes(p) & ~FileAttributes.ReadOnly);
            }
            catch { }
        }
    }
}
