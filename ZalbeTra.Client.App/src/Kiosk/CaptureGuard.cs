using Avalonia.Controls;
using Avalonia.Platform;
using System.Runtime.InteropServices;

namespace ZalbeTra.Client.App.Kiosk;

/// <summary>
/// Keeps a window out of screenshots, recordings and remote-desktop frames by setting
/// its display affinity.
/// </summary>
internal static class CaptureGuard
{
    /// <summary>No display affinity; the window is captured normally.</summary>
    private const uint WdaNone = 0x0;

    /// <summary>The window shows only on a monitor; available on every supported Windows version.</summary>
    private const uint WdaMonitor = 0x1;

    /// <summary>
    /// Omits the window from every capture. Windows 10 version 2004 (build 19041) and
    /// later; where the call fails, <see cref="WdaMonitor"/> is used.
    /// </summary>
    private const uint WdaExcludeFromCapture = 0x11;

    private const int Windows10Build2004 = 19041;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    /// <summary>
    /// Applies or clears display affinity and reports whether it stuck.
    /// </summary>
    /// <remarks>
    /// Off Windows, or when the window has no native handle, nothing is done and
    /// <c>true</c> is returned.
    /// </remarks>
    public static bool Set(Window window, bool on)
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        IPlatformHandle? handle = window.TryGetPlatformHandle();
        // A missing handle object and a zero handle are treated alike.
        nint hwnd = handle?.Handle ?? nint.Zero;
        if (hwnd == nint.Zero)
        {
            return true;
        }

        if (!on)
        {
            // Clearing returns the raw call result, so false means the affinity may still be set.
            return SetWindowDisplayAffinity(hwnd, WdaNone);
        }

        // Below build 19041 the exclude flag is not tried; on newer builds a failed call still
        // falls back to monitor-only affinity.
        if (Environment.OSVersion.Version.Build >= Windows10Build2004 &&
            SetWindowDisplayAffinity(hwnd, WdaExcludeFromCapture))
        {
            return true;
        }

        // The result of this fallback is the final result, so false means neither affinity was
        // applied.
        return SetWindowDisplayAffinity(hwnd, WdaMonitor);
    }
}
