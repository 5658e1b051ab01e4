namespace ZalbeTra.Hosting;

/// <summary>
/// Result of a silent print request.
/// </summary>
public enum WebHostPrintStatus
{
    /// <summary>
    /// Off Windows, PrintSilentlyAsync returns NotSupported; Failed also covers a missing native
    /// handle.
    /// </summary>
    Succeeded,
    PrinterUnavailable,
    Failed,
    NotSupported
}

/// <summary>
/// ZalbeTra-owned visual host contract. Exam/editor/bridge code talks to this interface, not
/// Avalonia.Controls.WebView directly.
/// </summary>
public interface IWebHost
{
    void NavigateToString(string html, Uri? baseUri);
    void Navigate(Uri url);
    void UseLockedBrowsing(LockedBrowsingOptions options);
    void SetExamLock(bool on);
    /// <summary>
    /// Null means the script result is not available at the moment, for example during a
    /// navigation; callers should skip the read.
    /// </summary>
    Task<string?> InvokeScript(string script);

    event EventHandler<WebHostMessageEventArgs>? WebMessageReceived;
    event EventHandler? NavigationCompleted;

    Task<WebHostPrintStatus> PrintSilentlyAsync(string? printerName, bool landscape);
    Task<Stream> PrintToPdfStreamAsync(bool landscape);
}
