/*
 * Entry point: logs unhandled exceptions and unobserved task exceptions to a crash file, then
 * starts Avalonia with the classic desktop lifetime.
 */
using Avalonia;

namespace ZalbeTra.Server.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) LogCrash("unhandled", ex); };
        // SetObserved is called after logging, so the task exception counts as observed.
        TaskScheduler.UnobservedTaskException += (_, e) => { LogCrash("task", e.Exception); e.SetObserved(); };
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    /// <summary>Ghi lỗi vào logs/crash.log trong thư mục dữ liệu; không bao giờ ném.</summary>
    public static void LogCrash(string tag, Exception ex)
    {
        try
        {
            // Uses DefaultDataDir rather than any AppContext instance, so a custom dataDir passed
            // to a constructor does not move the log.
            var dir = Path.Combine(Hosting.AppContext.DefaultDataDir(), "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {tag}: {ex}{Environment.NewLine}");
        }
        catch { }
    }
}
