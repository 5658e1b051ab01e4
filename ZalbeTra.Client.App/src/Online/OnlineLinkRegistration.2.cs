using Microsoft.Win32;

namespace ZalbeTra.Client.App.Online;

/// <summary>
/// Registers the <c>zalbetra-exam:</c> URL scheme for the current user so that opening
/// a join link launches this Client with the link on its command line.
/// </summary>
/// <remarks>
/// Written to HKEY_CURRENT_USER, not HKEY_CLASSES_ROOT, so it needs no elevation.
/// </remarks>
internal static class OnlineLinkRegistration
{
    private const string KeyPath = @"Software\Classes\zalbetra-exam";

    public static void Ensure()
    {
        // Registry.CurrentUser is Windows-only, so other platforms skip registration.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        string? exe = Environment.ProcessPath;
        // Without a process path there is no executable to put in the open command.
        if (exe is null)
        {
            return;
        }

        try
        {
            using var root = Registry.CurrentUser.CreateSubKey(KeyPath);
            root.SetValue(string.Empty, "URL:ZalbeTra Exam");
            // An empty "URL Protocol" value is what marks the key as a URL scheme handler.
            root.SetValue("URL Protocol", string.Empty);

            using var command = root.CreateSubKey(@"shell\open\command");
            // Both the path and %1 are quoted so spaces in either survive, and the link arrives as
            // one argument for FindLink.
            command.SetValue(string.Empty, "\"" + exe + "\" \"%1\"");
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Best effort: failing to register the scheme must not stop the app from starting.
            Program.LogCrash("OnlineLinkRegistration", ex);
        }
    }

    public static void Remove()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // Passing throwOnMissingSubKey false makes removal a no-op when the scheme was never
            // registered.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (
            ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Best effort: a leftover key is ignored.
        }
    }
}
