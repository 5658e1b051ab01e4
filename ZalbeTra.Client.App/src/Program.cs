using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using ZalbeTra.Client.App.Online;
using ZalbeTra.Hosting;
using ZalbeTra.Paper;

namespace ZalbeTra.Client.App;

internal static class Program
{
    /// <summary>Link the app was started with (zalbetra-exam:…), handed to the view model once the window is up.</summary>
    internal static string? StartupLink;

    [STAThread]
    public static void Main(string[] args)
    {
        StartupLink = OnlineLinkDelivery.FindLink(args);
        // One window per user: a later start only hands its link over and leaves.
        if (!OnlineLinkDelivery.TryBecomeFirstInstance())
        {
            if (StartupLink != null) OnlineLinkDelivery.ForwardToRunningApp(StartupLink);
            return;
        }
        OnlineLinkRegistration.Ensure();

        AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) LogCrash("AppDomain", ex); };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            if (!WebViewNoise.IsWebView2InitAborted(e.Exception)) LogCrash("Task", e.Exception);
            e.SetObserved();
        };
        WebHost.PreWarm();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();

    /// <summary>Appends the error to %LocalAppData%/ZalbeTraExam/crash.log; never throws.</summary>
    public static void LogCrash(string area, Exception ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeTraExam");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {area}: {ex}{Environment.NewLine}");
        }
        catch { }
    }
}
