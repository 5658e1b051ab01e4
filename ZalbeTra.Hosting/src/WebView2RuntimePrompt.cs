using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ZalbeTra.Hosting;

/// <summary>
/// Bundled Avalonia WebView needs Microsoft Edge WebView2 Runtime (Evergreen). A missing runtime
/// means exam pages may not work, so we surface a friendly one-time prompt pointing to
/// Microsoft's Evergreen download.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WebView2RuntimePrompt
{
    // Microsoft Edge WebView2 Runtime product GUID (EdgeUpdate / Clients / pv = version).
    const string ClientKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703"; // Evergreen, not Fixed
    const string DownloadPageUrl = "https://developer.microsoft.com/microsoft-edge/webview2/#download";

    /// <summary>
    /// Used as an atomic flag through Interlocked.Exchange, so concurrent callers show at most one
    /// prompt.
    /// </summary>
    static int _shown; // 1 = prompt already shown this process

    const uint MB_OK = 0x00000000, MB_YESNO = 0x00000004, MB_ICONWARNING = 0x00000030,
               MB_ICONINFORMATION = 0x00000040, MB_SETFOREGROUND = 0x00010000, MB_TOPMOST = 0x00040000;
    const int IDYES = 6;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr hwnd, string text, string caption, uint type);

    /// <summary>True once WebView2 Runtime (Evergreen machine or bundled fixed copy) is usable.</summary>
    public static bool IsRuntimeInstalled()
    {
        try
        {
            // A bundled copy next to the app works even if the machine-wide install is missing.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "WebView2Runtime", "msedgewebview2.exe")))
                return true;

            // Either hive is enough, because a per-user install writes to CurrentUser. The 32-bit
            // view is read even in 64-bit processes.
            return HasVersion(RegistryHive.LocalMachine) || HasVersion(RegistryHive.CurrentUser);
        }
        catch { return true; } // never spam on a registry hiccup
    }

    static bool HasVersion(RegistryHive hive)
    {
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32);
        using var key = baseKey.OpenSubKey(ClientKey);
        var pv = key?.GetValue("pv") as string;
        // A missing, empty or all-zero version means no usable runtime.
        return !string.IsNullOrEmpty(pv) && pv != "0.0.0.0";
    }

    /// <summary>Show the prompt off the calling thread.</summary>
    public static void ShowInBackground() => _ = Task.Run(ShowOnceAsync);

    static async Task ShowOnceAsync()
    {
        // Fire once per process, not per WebView instance.
        if (Interlocked.Exchange(ref _shown, 1) == 1) return;
        try
        {
            // Preferred: a bundled installer needs no network. Only offer the download when none exists.
            string? bundled = FindBundledInstaller();
            const uint titleType = MB_YESNO | MB_ICONWARNING;
            bool yes = Show(bundled is null
                ? "Máy này chưa có (hoặc bị hỏng) Microsoft Edge WebView2 Runtime.\n" +
                  "Thiếu thành phần này, đề có thể vẫn hiện nhưng ĐÁP ÁN KHÔNG ĐƯỢC GHI NHẬN.\n\n" +
                  "Tải và cài ngay bây giờ? (cần Internet, khoảng 1–2 phút)"
                : "Máy này chưa có (hoặc bị hỏng) Microsoft Edge WebView2 Runtime.\n" +
                  "Thiếu thành phần này, đề có thể vẫn hiện nhưng ĐÁP ÁN KHÔNG ĐƯỢC GHI NHẬN.\n\n" +
                  "Cài ngay bây giờ? (cần quyền quản trị)",
                titleType) == IDYES;
            if (!yes) return; // "later" — prompt only once per process anyway

            string? installer = bundled ?? await DownloadAsync();
            // Only the bundled installer asks for elevation; the downloaded bootstrapper runs
            // unelevated.
            bool ok = installer is null ? false : await RunAsync(installer, elevate: bundled is not null);
            // Exit is not checked, so installation is confirmed by checking the runtime again.
            if (ok && IsRuntimeInstalled())
            {
                Show("Đã cài xong WebView2 Runtime.\nHãy ĐÓNG và MỞ LẠI phần mềm trước khi làm bài.", MB_ICONINFORMATION);
                return;
            }
            OpenDownloadPage();
        }
        catch (Exception)
        {
            OpenDownloadPage(); // last resort
        }
    }

    /// <summary>First installer executable in the "WebView2Installer" folder next to the app.</summary>
    static string? FindBundledInstaller()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "WebView2Installer");
        if (!Directory.Exists(dir)) return null;
        // With several executables, the first one returned is used and the order is not defined.
        return Directory.GetFiles(dir, "*.exe").FirstOrDefault();
    }

    /// <summary>The Evergreen bootstrapper is a small native installer that downloads the runtime
    /// itself.</summary>
    static async Task<string?> DownloadAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            // Uses a fixed temp file name, so an earlier download is overwritten.
            var path = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
            File.WriteAllBytes(path, await http.GetByteArrayAsync(BootstrapperUrl));
            return path;
        }
        catch (Exception)
        {
            return null;
        }
    }

    static async Task<bool> RunAsync(string installer, bool elevate)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(installer, "/silent /install")
            {
                UseShellExecute = true,
            };
            if (elevate) psi.Verb = "runas"; // per-machine install needs UAC
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc is null) return false;
            await proc.WaitForExitAsync();
            // True means the process started and exited; the exit code is not checked.
            return true;
        }
        catch (Exception) // UAC declined, AV block, missing installer…
        {
            return false;
        }
    }

    static void OpenDownloadPage()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DownloadPageUrl)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // Browser unavailable — the dialog below still gives the manual steps.
        }
        Show("Chưa cài tự động được WebView2 Runtime.\n\n" +
             "Đã mở trang tải của Microsoft: chọn \"Evergreen Bootstrapper\" → tải về → chạy để cài, " +
             "rồi đóng và mở lại phần mềm.\n\nhttps://developer.microsoft.com/microsoft-edge/webview2/#download",
             MB_ICONWARNING);
    }

    /// <summary>
    /// Owner-less and topmost, so the box shows even though it is called from a background thread.
    /// </summary>
    static int Show(string text, uint type) =>
        MessageBoxW(IntPtr.Zero, text, "ZalbeTra", type | MB_TOPMOST | MB_SETFOREGROUND);
}
