/*
 * Runs HTML print, PDF and script jobs without showing any UI. A single off-screen window holding
 * a WebHost is created lazily on the first job and then reused. RunAsync lets only one job through
 * at a time and runs it on the UI thread. Each job first calls LoadAsync, which waits for
 * navigation and then polls a JavaScript readiness probe. The job then prints, captures PDF bytes,
 * or evaluates a script. CloseHost drops the window, so the next job builds a fresh one.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ZalbeTra.Hosting;

namespace ZalbeTra.Server.App.Printing;

/// <summary>
/// Outcome is the machine-readable result. NotSupported is reported with the PrinterUnavailable
/// outcome, and only Message tells the two cases apart.
/// </summary>
public sealed record PrintResult(bool Ok, string Message, PrintOutcome Outcome);

/// <summary>
/// In / dựng PDF không hiện hộp thoại: một cửa sổ ẩn giữ một <see cref="WebHost"/>, mỗi lần một việc.
/// In im lặng chỉ có trên Windows (WebView2); nơi khác WebHost trả NotSupported.
/// </summary>
public static class SilentPrinter
{
    /// <summary>
    /// All jobs share the one WebHost, so this semaphore allows only one job at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Used twice per load: once for the navigation wait and once for the probe loop, so a load can
    /// take up to about 60 seconds before failing.
    /// </summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(30);
    private static Window? _window;
    private static WebHost? _web;

    /// <summary>Máy in của hệ thống: Windows đọc danh sách thiết bị in của người dùng, nơi khác hỏi CUPS (lpstat).</summary>
    public static Task<IReadOnlyList<string>> ListPrintersAsync() => Task.Run<IReadOnlyList<string>>(() =>
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // On Windows, the value names under the user's Devices key are taken as printer
                // names and sorted by current culture. A missing key gives an empty list.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Devices");
                return key?.GetValueNames().OrderBy(n => n, StringComparer.CurrentCulture).ToList() ?? new List<string>();
            }
            // Elsewhere, each non-empty trimmed line printed by "lpstat -e" becomes one entry.
            using var p = Process.Start(new ProcessStartInfo("lpstat", "-e") { RedirectStandardOutput = true, UseShellExecute = false });
            if (p == null) return new List<string>();
            var text = p.StandardOutput.ReadToEnd();
            // Output is read to the end first; the wait for the process to exit is then capped at
            // 5 seconds.
            p.WaitForExit(5000);
            return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
        catch (Exception) { return new List<string>(); }
    });

    public static Task<PrintResult> PrintHtmlAsync(string html, string printerName, bool landscape) => RunAsync(async web =>
    {
        // Printing only waits for the document to finish loading; callers cannot supply their own
        // probe here.
        await LoadAsync(web, html, "document.readyState==='complete'");
        return await web.PrintSilentlyAsync(printerName, landscape) switch
        {
            WebHostPrintStatus.Succeeded => new PrintResult(true, "Đã in.", PrintOutcome.Printed),
            WebHostPrintStatus.PrinterUnavailable => new PrintResult(false, $"Máy in '{printerName}' không sẵn sàng.", PrintOutcome.PrinterUnavailable),
            WebHostPrintStatus.NotSupported => new PrintResult(false, "In tự động chỉ hỗ trợ trên Windows.", PrintOutcome.PrinterUnavailable),
            _ => new PrintResult(false, "In thất bại.", PrintOutcome.Failed),
        };
    });

    /// <summary>
    /// The caller supplies readyProbe, so a page that builds its content with scripts can signal
    /// when it is ready to be captured.
    /// </summary>
    public static Task<byte[]> RenderPdfAsync(string html, string readyProbe) => RunAsync(async web =>
    {
        await LoadAsync(web, html, readyProbe);
        await using var pdf = await web.PrintToPdfStreamAsync(false);
        using var ms = new MemoryStream();
        await pdf.CopyToAsync(ms);
        return ms.ToArray();
    });

    public static Task<string?> RenderScriptAsync(string html, string readyProbe, string script) => RunAsync(async web =>
    {
        await LoadAsync(web, html, readyProbe);
        // The script result is unwrapped, so a JSON string result comes back as plain text.
        return Unwrap(await web.InvokeScript(script));
    });

    public static void CloseHost()
    {
        _window?.Close();
        _window = null;
        _web = null;
    }

    private static async Task<T> RunAsync<T>(Func<WebHost, Task<T>> work)
    {
        await Gate.WaitAsync();
        try
        {
            // The window and the WebHost are UI controls, so creating them and running the job
            // happen on the UI thread.
            return await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (_web == null)
                {
                    _web = new WebHost();
                    // Placed at -20000,-20000, kept out of the taskbar and not activated, so the
                    // window stays off screen and does not take focus.
                    _window = new Window
                    {
                        Width = 900, Height = 1200, ShowInTaskbar = false, ShowActivated = false,
                        WindowStartupLocation = WindowStartupLocation.Manual, Position = new PixelPoint(-20000, -20000),
                        Content = _web, Title = "print-host",
                    };
                    _window.Show();
                }
                return await work(_web);
            });
        }
        finally { Gate.Release(); }
    }

    /// <summary>Nạp trang rồi chờ tới khi <paramref name="readyProbe"/> trả true (hết hạn thì báo lỗi).</summary>
    internal static async Task LoadAsync(WebHost web, string html, string readyProbe)
    {
        // The handler is attached before NavigateToString, so a completion that fires immediately
        // is still caught.
        var loaded = new TaskCompletionSource();
        void Done(object? s, EventArgs e) => loaded.TrySetResult();
        web.NavigationCompleted += Done;
        try
        {
            web.NavigateToString(html, null);
            // Waiting does not throw when the timeout passes. The probe loop below decides whether
            // the page is usable.
            await Task.WhenAny(loaded.Task, Task.Delay(ReadyTimeout));
        }
        finally { web.NavigationCompleted -= Done; }
        var until = DateTime.UtcNow + ReadyTimeout;
        // Polls every 100 ms. A boolean true returns the raw text "true", and a JSON string
        // "\"true\"" unwraps to the same text.
        while (Unwrap(await web.InvokeScript(readyProbe)) != "true")
        {
            // Throws after about 30 more seconds without a "true" answer from the probe.
            if (DateTime.UtcNow > until) throw new TimeoutException("Trang in không sẵn sàng.");
            await Task.Delay(100);
        }
    }

    /// <summary>Kết quả script có thể là chuỗi JSON ("\"...\""): trả về chuỗi thật.</summary>
    internal static string? Unwrap(string? result)
    {
        // Only results longer than one character that start with a quote are parsed. For example,
        // "\"Đã in\"" becomes Đã in, while 42 or true pass through unchanged, and malformed JSON
        // is returned as it is.
        if (result is { Length: > 1 } && result[0] == '"')
        {
            try { return JsonSerializer.Deserialize<string>(result); } catch (JsonException) { }
        }
        return result;
    }
}
