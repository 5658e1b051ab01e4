/*
 * Keeps one running instance per Windows user and routes protocol links to it. The process that
 * wins TryBecomeFirstInstance holds a named mutex for its lifetime and is the one that serves the
 * named pipe through Listen. Any other process picks its link with FindLink and passes it through
 * ForwardToRunningApp, which connects as a pipe client and writes the link as one line. Listen
 * reads one line per connection and hands it to a callback.
 */
using System.IO.Pipes;
using System.Linq;

namespace ZalbeTra.Client.App.Online;

/// <summary>
/// Getting a <c>zalbetra-exam:</c> link from the protocol handler to the one running instance.
///
/// <para>
/// Clicking the link launches a <em>second</em> process with the link as an argument. Instead of
/// starting its own session, that process hands the link to the running instance.
/// </para>
///
/// <para>
/// The pipe name is scoped to the Windows user, because a pipe is a kernel object and two accounts
/// on the same machine must not see each other.
/// </para>
/// </summary>
internal static class OnlineLinkDelivery
{
    /// <summary>
    /// Holding a reference keeps the owned mutex alive for the whole process; it stays null when
    /// another instance already holds it.
    /// </summary>
    private static System.Threading.Mutex? _firstInstance;

    // Per user, not per machine: a per-machine mutex would stop a second user of a shared computer
    // from opening the client at all.
    private static readonly string InstanceName = Environment.UserName;
    private static readonly string PipeName = $"ZalbeTraExamClient-online-{InstanceName}";

    // Past this the second process gives up instead of hanging: there may be no running
    // instance to take the link.
    private const int ForwardTimeoutMs = 30_000;

    /// <summary>
    /// Whether this process is the instance everyone else hands links to. Held for the whole run, so
    /// <see cref="ForwardToRunningApp"/> finds a listener for as long as it matters.
    /// </summary>
    public static bool TryBecomeFirstInstance()
    {
        // The out flag is true only for the process that created the mutex; a later process sees
        // an existing one and releases its handle at once.
        var mutex = new System.Threading.Mutex(true, $"ZalbeTraExamClient-first-{InstanceName}", out var first);
        if (first)
            _firstInstance = mutex;
        else
            mutex.Dispose();
        return first;
    }

    /// <summary>
    /// The <c>zalbetra-exam:</c> argument, if a link was passed rather than just "show the window".
    /// </summary>
    public static string? FindLink(string[] args) =>
        args.FirstOrDefault(a => a.StartsWith("zalbetra-exam:", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Gives a link to the running instance; a failure is logged.
    /// </summary>
    public static void ForwardToRunningApp(string link)
    {
        try
        {
            // "." means the local machine; the client only writes.
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Blocks for up to ForwardTimeoutMs and throws TimeoutException if no server accepts.
            pipe.Connect(ForwardTimeoutMs);
            // Disposal runs in reverse order, so the writer flushes the line before the pipe
            // closes.
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(link);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // Nobody took this link; record it rather than crash.
            Program.LogCrash("OnlineLinkDelivery", ex);
        }
    }

    /// <summary>Waits for links from later launches and hands each one to <paramref name="onLink"/>.</summary>
    public static void Listen(Action<string> onLink)
    {
        // Fire-and-forget: the loop runs for the rest of the process, and onLink is called on the
        // background task's thread, not the caller's.
        _ = Task.Run(async () =>
        {
            // Any exception not caught below, including one thrown by onLink, ends the task and
            // listening stops.
            while (true)
            {
                try
                {
                    // One connection at a time; a later link waits behind the current one.
                    using var pipe = new NamedPipeServerStream(
                        PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                    // A fresh server instance is created for every connection, because each is
                    // disposed when its iteration ends.
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe);
                    // Only the first line is read; a client that closes without sending a line
                    // yields null and is ignored.
                    var link = await reader.ReadLineAsync();
                    if (link is not null)
                        onLink(link);
                }
                catch (IOException)
                {
                    // A connection that died mid-read; fall through and serve the next one.
                    await Task.Delay(1000);
                }
                catch (UnauthorizedAccessException)
                {
                    // The pipe name is taken by something else. Stop rather than spin.
                    return;
                }
            }
        });
    }
}
