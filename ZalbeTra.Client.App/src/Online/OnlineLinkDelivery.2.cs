using System.IO.Pipes;
using System.Linq;
using System.Threading;

namespace ZalbeTra.Client.App.Online;

/// <summary>
/// Locates a join link on the command line and hands it to an instance that is already
/// running, so that only one instance per user is active at a time.
/// </summary>
internal static class OnlineLinkDelivery
{
    // Per-user names: each signed-in user gets their own instance and pipe.
    private static readonly string InstanceName = Environment.UserName;
    /// <summary>
    /// The pipe name carries the user name, so a forwarded link only reaches an instance started by
    /// the same user.
    /// </summary>
    private static readonly string PipeName = "ZalbeTraExamClient-online-" + InstanceName;

    // Held for the lifetime of the process once this instance owns it.
    private static Mutex? _firstInstance;

    public static bool TryBecomeFirstInstance()
    {
        // Ownership is requested at construction; owns is true only if no other process of this
        // user already holds the named mutex.
        var mutex = new Mutex(true, "ZalbeTraExamClient-first-" + InstanceName, out var owns);
        if (owns)
        {
            // Kept in a static field so the mutex stays owned until the process exits; losing the
            // reference would let it be collected and released.
            _firstInstance = mutex;
        }
        else
        {
            mutex.Dispose();
        }

        return owns;
    }

    /// <summary>
    /// The scheme prefix is matched case-insensitively; returns null when no argument carries a
    /// link.
    /// </summary>
    public static string? FindLink(string[] args) =>
        args.FirstOrDefault(a => a.StartsWith("zalbetra-exam:", StringComparison.OrdinalIgnoreCase));

    private const int ForwardTimeoutMs = 30000;

    public static void ForwardToRunningApp(string link)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Blocks up to 30 seconds while the first instance is still starting and has no
            // listening pipe yet.
            pipe.Connect(ForwardTimeoutMs);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(link);
        }
        catch (Exception ex) when (
            ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // A link that cannot be forwarded is logged and dropped; this instance does not open
            // it itself.
            Program.LogCrash("OnlineLinkDelivery", ex);
        }
    }

    public static void Listen(Action<string> onLink)
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // One server instance at a time: a second sender waits until this connection
                    // is disposed and the loop creates the next pipe.
                    using var pipe = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe);
                    string? link = await reader.ReadLineAsync();
                    if (link is not null)
                    {
                        // Runs on the thread-pool task, not the UI thread, so onLink must marshal
                        // any UI work itself.
                        onLink(link);
                    }
                }
                catch (IOException)
                {
                    // A broken or failed connection pauses one second and listens again instead of
                    // ending the loop.
                    await Task.Delay(1000);
                }
                catch (UnauthorizedAccessException)
                {
                    // Access denied ends listening for good; further links are not received.
                    break;
                }
            }
        });
    }
}
