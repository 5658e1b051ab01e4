/*
 * Writes or deletes the per-user registry keys that make Windows start this executable for
 * zalbetra-exam links. Ensure creates the class key with the URL Protocol marker and an open
 * command that runs the current binary with the link as its argument. Remove deletes the whole key
 * tree. Both do nothing outside Windows, and both return early or silently on registry errors.
 */
using Microsoft.Win32;

namespace ZalbeTra.Client.App.Online;

/// <summary>
/// Registers the <c>zalbetra-exam:</c> URL protocol for the current user, so a website's link opens
/// the client.
///
/// <para>
/// The registration is per user (HKCU), needs no elevation, and is redone every launch, so it
/// points at the binary actually running, whatever directory it is in.
/// </para>
/// </summary>
internal static class OnlineLinkRegistration
{
    private const string KeyPath = @"Software\Classes\zalbetra-exam";

    public static void Ensure()
    {
        if (!OperatingSystem.IsWindows())
            return;

        var exe = Environment.ProcessPath;
        // Without a known executable path there is no command to register.
        if (exe is null)
            return;

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            // The empty value name sets the key's default value.
            key.SetValue("", "URL:ZalbeTra Exam");
            key.SetValue("URL Protocol", "");

            using var command = key.CreateSubKey(@"shell\open\command");
            // Windows substitutes the clicked URL for %1, and it arrives as the argument that
            // FindLink looks for.
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Links just will not offer this client; nothing else is affected, so do not crash over it.
            Program.LogCrash("OnlineLinkRegistration", ex);
        }
    }

    public static void Remove()
    {
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            // Removing a registration that is not there is a no-op; errors are swallowed without
            // logging.
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
        }
    }
}
