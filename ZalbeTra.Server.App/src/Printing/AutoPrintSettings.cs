/*
 * Keeps one lazily loaded, process-wide settings instance backed by a JSON file, with every value
 * normalized into range. Save writes the file, replaces the cached instance and raises Changed so
 * listeners re-read Current.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalbeTra.Server.App.Reports;

namespace ZalbeTra.Server.App.Printing;

/// <summary>
/// Auto-print of finished answer sheets. Persisted as auto-print.json in the report store folder
/// so it survives restarts. Without a PrinterName, print jobs wait and retry until one is chosen.
/// </summary>
public sealed class AutoPrintSettings
{
    public bool Enabled { get; set; } = false;
    public string? PrinterName { get; set; }
    public int QuietSeconds { get; set; } = 2;
    public int MaxWaitSeconds { get; set; } = 15;
    public int MaxBatch { get; set; } = 30;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(ReportStore.Dir, "auto-print.json");

    private static AutoPrintSettings? _current;
    public static event Action? Changed;
    /// <summary>
    /// The first read loads from disk; later reads reuse the cached instance until Save replaces
    /// it.
    /// </summary>
    public static AutoPrintSettings Current => _current ??= Load();

    public static void Save(AutoPrintSettings settings)
    {
        var normalized = settings.Normalized();
        // If the write throws, the cache is not replaced and Changed does not fire.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(normalized, JsonOpts));
        _current = normalized;
        Changed?.Invoke();
    }

    /// <summary>
    /// A shallow copy is independent here because every property is a value type or an immutable
    /// string.
    /// </summary>
    public AutoPrintSettings Clone() => (AutoPrintSettings)MemberwiseClone();

    private static AutoPrintSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return (JsonSerializer.Deserialize<AutoPrintSettings>(File.ReadAllText(FilePath)) ?? new AutoPrintSettings()).Normalized();
        }
        catch { }
        // A missing or unreadable file yields the defaults, which are already within the clamped
        // ranges.
        return new AutoPrintSettings();
    }

    private AutoPrintSettings Normalized()
    {
        var s = Clone();
        s.QuietSeconds = Math.Clamp(s.QuietSeconds, 1, 60);
        // Quiet is clamped first and is the lower bound here, so quiet 5 with max wait 2 gives max
        // wait 5.
        s.MaxWaitSeconds = Math.Clamp(s.MaxWaitSeconds, s.QuietSeconds, 600);
        s.MaxBatch = Math.Clamp(s.MaxBatch, 1, 50);
        s.PrinterName = string.IsNullOrWhiteSpace(s.PrinterName) ? null : s.PrinterName.Trim();
        return s;
    }
}
