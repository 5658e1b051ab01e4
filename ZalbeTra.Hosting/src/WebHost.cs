using Avalonia.Controls;
using Avalonia.Platform;
using Microsoft.Web.WebView2.Core;

namespace ZalbeTra.Hosting;

/// <summary>
/// Message posted from page JavaScript to the host.
/// </summary>
public sealed class WebHostMessageEventArgs : EventArgs
{
    public WebHostMessageEventArgs(string body)
    {
        Body = body;
    }

    public string Body { get; }
}

/// <summary>
/// Optional kiosk policy for online exam delivery. Offline review/preview uses no policy.
/// </summary>
public sealed record LockedBrowsingOptions(
    string UserAgentSuffix,
    Func<Uri, bool> AllowNavigation,
    Action<Uri> NavigationBlocked,
    string RequestHeaderName,
    Func<string, string?> RequestHeaderValue,
    Func<string, bool> AllowMedia,
    Action MediaInUse);

/// <summary>
/// Process-wide switch read each time exam settings are applied; returning false keeps browser
/// tools off even when no exam is locked.
/// </summary>
public static class WebHostPolicy
{
    public static Func<bool> BrowserToolsAllowed { get; set; } = static () => true;
}

/// <summary>WebView2 native lock.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
static class LockedWebView2
{
    /// <summary>
    /// While the exam is locked, downloads are cancelled and new windows are swallowed.
    /// </summary>
    public static void WatchExam(CoreWebView2 core, Func<bool> isLocked)
    {
        core.DownloadStarting += (_, e) => { if (isLocked()) { e.Cancel = true; e.Handled = true; } };
        core.NewWindowRequested += (_, e) => { if (isLocked()) e.Handled = true; };
    }

    /// <summary>Browser accelerators, context menus and dev tools are only open when the exam is
    /// not locked and policy allows browser tools; menus and dev tools also need unlockedMenus.</summary>
    public static void SetExamSettings(CoreWebView2 core, bool on, bool unlockedMenus)
    {
        // Tools open only when the exam is not locked and policy allows it; accelerator keys
        // ignore unlockedMenus, so they can be on while menus stay off.
        bool open = !on && WebHostPolicy.BrowserToolsAllowed();
        core.Settings.AreBrowserAcceleratorKeysEnabled = open;
        core.Settings.AreDefaultContextMenusEnabled = open && unlockedMenus;
        core.Settings.AreDevToolsEnabled = open && unlockedMenus;
    }

    /// <summary>
    /// Attaches online-exam handlers to this core; each call adds handlers again, so call it once
    /// per core.
    /// </summary>
    public static void Apply(CoreWebView2 core, LockedBrowsingOptions options)
    {
        var settings = core.Settings;
        // Appends to the runtime's current user agent, separated by a space, so calling this twice
        // would append the suffix twice.
        settings.UserAgent = $"{settings.UserAgent} {options.UserAgentSuffix}";
        // Online exam baseline.
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;

        core.NavigationStarting += (_, e) =>
        {
            // A URI that does not parse as absolute is cancelled without calling
            // NavigationBlocked, so that callback only ever sees real URIs.
            var uri = Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) ? u : null;
            if (uri is not null && options.AllowNavigation(uri)) return;
            e.Cancel = true;
            if (uri is not null) options.NavigationBlocked(uri);
        };
        // Pop-ups are swallowed but their target loads in this view, and that navigation still
        // goes through the NavigationStarting check.
        core.NewWindowRequested += (_, e) => { e.Handled = true; core.Navigate(e.Uri); };
        core.DownloadStarting += (_, e) => { e.Cancel = true; e.Handled = true; };

        // Only top-level document requests get the header; subresources such as scripts and images
        // pass through unchanged.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Document);
        core.WebResourceRequested += (_, e) =>
        {
            var value = options.RequestHeaderValue(e.Request.Uri);
            if (value is not null) e.Request.Headers.SetHeader(options.RequestHeaderName, value);
        };

        core.PermissionRequested += (_, e) =>
        {
            bool media = e.PermissionKind is CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Microphone;
            // Only camera and microphone can ever be allowed; every other permission kind is
            // denied whatever AllowMedia says.
            e.State = media && options.AllowMedia(e.Uri)
                ? CoreWebView2PermissionState.Allow
                : CoreWebView2PermissionState.Deny;
            if (e.State == CoreWebView2PermissionState.Allow) options.MediaInUse();
        };
        try
        {
            // Display media is not the ordinary camera/mic request, but it is still media exposure.
            core.ScreenCaptureStarting += (_, e) =>
            {
                // Decided by the view's current Source, because this event's arguments are not
                // used for the page address.
                if (options.AllowMedia(core.Source)) options.MediaInUse(); else e.Cancel = true;
            };
        }
        // The screen-capture event is not available on every runtime; don't let it take the whole apply down.
        catch (Exception ex) when (ex is NotImplementedException or NotSupportedException
            or InvalidCastException or System.Runtime.InteropServices.COMException) { }
    }

}

/// <summary>
/// ZalbeTra-owned embedded web surface built on Avalonia's native WebView.
/// </summary>
public sealed class WebHost : Border, IWebHost
{
    public event EventHandler<WebHostMessageEventArgs>? WebMessageReceived;
    public event EventHandler? NavigationCompleted;
    public static event EventHandler<Exception>? InitializationFailed;

    /// <summary>
    /// The native view is created with the control and is its only child for its whole lifetime.
    /// </summary>
    private readonly NativeWebView _web = new();
    private LockedBrowsingOptions? _locked;
    // Wrapped CoreWebView2, kept so exam start/finish can toggle browser tools.
    private object? _lockedCore;
    /// <summary>
    /// Keeps only the latest URL asked for before the adapter exists; earlier ones are overwritten.
    /// </summary>
    private Uri? _pendingUrl;
    private Uri? _lastAllowed;       // locked browsing off Windows: the page to return to.
    // A page given as a string before the adapter exists; the native view drops it otherwise.
    private (string Html, Uri? BaseUri)? _pendingHtml;
    private bool _adapterReady;
    private bool _examLock;          // reported by the app host.

    public WebHost()
    {
        Child = _web;
        // The GTK view is a native child window drawn over every Avalonia overlay; offscreen mode
        // draws it inside the Avalonia scene so dialogs over a page stay visible.
        _web.EnvironmentRequested += (_, e) => { if (e is GtkWebViewEnvironmentRequestedEventArgs gtk) gtk.ExperimentalOffscreen = true; };
        _web.WebMessageReceived += (_, e) => WebMessageReceived?.Invoke(this, new WebHostMessageEventArgs(e.Body));
        _web.NavigationCompleted += (_, _) => NavigationCompleted?.Invoke(this, EventArgs.Empty);
        _web.AdapterCreated += (_, e) =>
        {
            // This handle check matches only the first-generation Windows handle, and only in that
            // case is the runtime prompt shown.
            if (OperatingSystem.IsWindows() && e.TryGetPlatformHandle() is IWindowsWebView1PlatformHandle)
                WebView2RuntimePrompt.ShowInBackground();
            ApplyLockedBrowsing(e);
        };
    }

    /// <summary>Shows the runtime install prompt early when WebView2 Runtime is missing.</summary>
    public static void PreWarm()
    {
        if (OperatingSystem.IsWindows() && !WebView2RuntimePrompt.IsRuntimeInstalled())
            WebView2RuntimePrompt.ShowInBackground();
    }

    /// <summary>
    /// Online-exam policy. The native WebView2 lock is attached on AdapterCreated.
    /// </summary>
    public void UseLockedBrowsing(LockedBrowsingOptions options)
    {
        _locked = options;
        // Affects only environments created after this call, so it must run before the adapter is
        // created for private mode to take effect.
        _web.EnvironmentRequested += (_, e) =>
        {
            if (e is WindowsWebView2EnvironmentRequestedEventArgs win)
                win.IsInPrivateModeEnabled = true;
            else if (e is GtkWebViewEnvironmentRequestedEventArgs gtk)
            {
                gtk.EphemeralDataManager = true;
                gtk.ApplicationNameForUserAgent = options.UserAgentSuffix;
            }
        };
        // On Windows the same policy is attached to CoreWebView2 in ApplyLockedBrowsing, so adding
        // these handlers too would run each check twice.
        if (OperatingSystem.IsWindows())
            return;
        // Generic fallback only; Windows uses the CoreWebView2 lock.
        _web.NavigationStarted += (_, e) =>
        {
            var uri = e.Request;
            // Unlike the Windows path, a null request is let through here rather than cancelled.
            if (uri is null || options.AllowNavigation(uri)) { _lastAllowed = uri ?? _lastAllowed; return; }
            e.Cancel = true;
            options.NavigationBlocked(uri);
            // The GTK view still loads a cancelled page: go back to the last allowed one.
            if (OperatingSystem.IsLinux() && _lastAllowed is { } back)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _web.Navigate(back));
        };
        _web.NewWindowRequested += (_, e) => { e.Handled = true; if (e.Request is { } uri) _web.Navigate(uri); };
        _web.WebResourceRequested += (_, e) =>
        {
            var value = options.RequestHeaderValue(e.Request.Uri.OriginalString);
            if (value is not null) e.Request.Headers.TrySet(options.RequestHeaderName, value);
        };
    }

    /// <summary>App-owned exam-state marker; on Windows it re-applies the browser-tool settings.</summary>
    public void SetExamLock(bool on)
    {
        // Stored even off Windows, where nothing else reads it; on Windows the WatchExam callback
        // reads it live.
        _examLock = on;
        if (OperatingSystem.IsWindows())
            LockedCoreWebView2.SetExamLock(_lockedCore, on);
    }

    /// <summary>Policy before first navigation. AdapterCreated gives a native platform
    /// handle for CoreWebView2 wrapping.</summary>
    private void ApplyLockedBrowsing(WebViewAdapterEventArgs e)
    {
        if (OperatingSystem.IsWindows())
            _lockedCore = _locked is null ? LockedCoreWebView2.WatchExam(e, () => _examLock) : LockedCoreWebView2.Apply(e, _locked);
        // Set before draining _pendingUrl so that later Navigate calls go straight to the view.
        _adapterReady = true;
        if (_pendingUrl is not null)
        {
            var url = _pendingUrl;
            _pendingUrl = null;
            _web.Navigate(url);
        }
        if (_pendingHtml is { } page)
        {
            _pendingHtml = null;
            _web.NavigateToString(page.Html, page.BaseUri);
        }
    }

    /// <summary>
    /// Deferred like Navigate until AdapterCreated; the latest request, page or address, wins.
    /// </summary>
    public void NavigateToString(string html, Uri? baseUri)
    {
        if (_adapterReady) _web.NavigateToString(html, baseUri);
        else { _pendingHtml = (html, baseUri); _pendingUrl = null; }
    }

    public void Navigate(Uri url)
    {
        if (_adapterReady) _web.Navigate(url);
        else { _pendingUrl = url; _pendingHtml = null; }   // deferred until AdapterCreated.
    }

    public async Task<string?> InvokeScript(string script)
    {
        // A navigation can race the read: null is the contract ("not available right now"),
        // callers just skip this read.
        try { return await _web.InvokeScript(script); }
        catch (InvalidOperationException) { return null; }
        catch (Exception ex) when (ex.GetType() == typeof(Exception)) { return null; }
    }

    /// <summary>Native WebView2 print on Windows, without a dialog; other platforms are not supported.</summary>
    public async Task<WebHostPrintStatus> PrintSilentlyAsync(string? printerName, bool landscape)
    {
        if (!OperatingSystem.IsWindows()) return WebHostPrintStatus.NotSupported;
        return await WebView2Print.PrintAsync(_web, printerName, landscape);
    }

    public async Task<Stream> PrintToPdfStreamAsync(bool landscape)
    {
        var settings = new WebViewPrintSettings
        {
            Orientation = landscape ? WebViewPrintOrientation.Landscape : WebViewPrintOrientation.Portrait
        };
        return await _web.PrintToPdfStreamAsync(settings);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static class LockedCoreWebView2
    {
        public static object? Apply(WebViewAdapterEventArgs e, LockedBrowsingOptions options)
        {
            var core = Wrap(e);
            if (core is null) return null;
            LockedWebView2.Apply(core, options);
            return core;
        }

        public static object? WatchExam(WebViewAdapterEventArgs e, Func<bool> isLocked)
        {
            var core = Wrap(e);
            if (core is null) return null;
            LockedWebView2.WatchExam(core, isLocked);
            // Applies the current lock state right away, not just on the next SetExamLock.
            LockedWebView2.SetExamSettings(core, isLocked(), true);
            return core;
        }

        public static void SetExamLock(object? core, bool on)
        {
            if (core is CoreWebView2 webView)
                LockedWebView2.SetExamSettings(webView, on, true);
        }

        static CoreWebView2? Wrap(WebViewAdapterEventArgs e)
        {
            if (e.TryGetPlatformHandle() is not IWindowsWebView2PlatformHandle handle
                || handle.CoreWebView2 == IntPtr.Zero)
                return null;
            // Wraps the existing native COM object; no new browser instance is created.
            return CoreWebView2.CreateFromComICoreWebView2(handle.CoreWebView2);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static class WebView2Print
    {
        public static async Task<WebHostPrintStatus> PrintAsync(NativeWebView web, string? printer, bool landscape)
        {
            if (web.TryGetPlatformHandle() is not IWindowsWebView2PlatformHandle handle
                || handle.CoreWebView2 == IntPtr.Zero)
                return WebHostPrintStatus.Failed;

            // Wrapping happens on every print, so this works whether or not locked browsing was
            // ever applied.
            var core = CoreWebView2.CreateFromComICoreWebView2(handle.CoreWebView2);
            var settings = core.Environment.CreatePrintSettings();
            settings.PrinterName = printer;                 // null = system default
            settings.ShouldPrintBackgrounds = true;         // quiz chrome/colors on paper
            settings.ShouldPrintHeaderAndFooter = false;    // no URL/page header

            // A4 page size in inches.
            settings.Orientation = landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
            settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
            // Millimetres divided by 25.4 give inches: 210 mm is about 8.27 in and 297 mm about
            // 11.69 in; Orientation alone rotates the page for landscape.
            settings.PageWidth = 210d / 25.4;
            settings.PageHeight = 297d / 25.4;

            return await core.PrintAsync(settings) switch
            {
                CoreWebView2PrintStatus.Succeeded => WebHostPrintStatus.Succeeded,
                CoreWebView2PrintStatus.PrinterUnavailable => WebHostPrintStatus.PrinterUnavailable,
                _ => WebHostPrintStatus.Failed
            };
        }
    }
}
