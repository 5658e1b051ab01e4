using System.Threading;

namespace ZalbeTra.Client.Core;

// Hẹn giờ thực thi: mỗi lần Schedule sẽ huỷ lần chờ trước, reset lại cửa sổ.
// Thread-safe; Failed phải callback từ background thread (caller tự marshal UI).
public sealed class Debouncer : IDisposable
{
    private readonly TimeSpan _delay;
    private CancellationTokenSource? _cts;
    private Func<Task>? _pending;
    private readonly object _lock = new();

    public Debouncer(TimeSpan delay) => _delay = delay;

    public event Action<Exception>? Failed;

    public void Schedule(Func<Task> action)
    {
        lock (_lock)
        {
            _pending = action;
            // Cancelling the old token ends the earlier wait. Only the last Schedule within the
            // delay window runs.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
        }

        _ = WaitThenRun(_cts.Token);
    }

    private async Task WaitThenRun(CancellationToken ct)
    {
        try { await Task.Delay(_delay, ct); }
        catch (OperationCanceledException) { return; }

        // This covers a cancel that lands just as the delay completes.
        if (ct.IsCancellationRequested) return;

        // This runs on a thread-pool thread, and any failure is raised through Failed rather than
        // thrown.
        try { await FlushAsync(); }
        catch (Exception ex) { Failed?.Invoke(ex); }
    }

    // Thi xong thì KHÔNG ĐƯỢC đợi cửa sổ debounce nữa — đẩy thẳng đi.
    public async Task FlushAsync()
    {
        Func<Task>? action;
        lock (_lock)
        {
            // Cancelling the timer and clearing _pending here stops the same action from running
            // twice.
            _cts?.Cancel();
            action = _pending;
            _pending = null;
        }

        // This runs outside the lock, so Schedule is not blocked. Exceptions go to whoever called
        // FlushAsync.
        if (action != null) await action();
    }

    public void Dispose()
    {
        lock (_lock) _cts?.Cancel();
        _cts?.Dispose();
    }
}
