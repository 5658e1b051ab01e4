using System.Threading.Channels;

namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Write-behind queue of live exam events. Hubs enqueue without waiting for SQLite; one background
/// writer drains whatever is queued into <see cref="ExamRepository.WriteBatchAsync"/>, one
/// transaction per batch. Answers reserve their slots first (<see cref="TryReserveAnswers"/>), so a
/// full backlog turns away autosaves (the client retries) instead of growing without bound. A batch
/// that fails is retried, not dropped.
/// </summary>
public sealed class PersistenceQueue : IAsyncDisposable
{
    private const int MaxBatch = 2000;

    private readonly ExamRepository _repo;
    private readonly WriteStats? _stats;
    private readonly int _capacity;
    private readonly Channel<PersistEvent> _channel = Channel.CreateUnbounded<PersistEvent>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly Task _writer;
    // Events queued or being written, plus answer slots reserved but not yet used.
    private int _pending;
    private volatile bool _stopping;

    public PersistenceQueue(ExamRepository repo, WriteStats? stats = null, int capacity = 50_000)
    {
        _repo = repo;
        _stats = stats;
        _capacity = capacity;
        _writer = Task.Run(WriteLoopAsync);
    }

    /// <summary>Queues an event. Never refused for a full backlog (status and results must not be
    /// lost); false only after the queue has been stopped.</summary>
    public bool TryEnqueue(PersistEvent e)
    {
        Interlocked.Increment(ref _pending);
        if (_channel.Writer.TryWrite(e)) return true;
        Interlocked.Decrement(ref _pending);
        return false;
    }

    /// <summary>Reserves room for <paramref name="slots"/> answer events; false when the backlog is full.</summary>
    public bool TryReserveAnswers(int slots)
    {
        if (slots <= 0) return true;
        if (_stopping) return false;
        while (true)
        {
            var cur = Volatile.Read(ref _pending);
            if (cur + slots > _capacity) return false;
            if (Interlocked.CompareExchange(ref _pending, cur + slots, cur) == cur) return true;
        }
    }

    /// <summary>Queues an event into a slot taken by <see cref="TryReserveAnswers"/>.</summary>
    public void EnqueueReserved(PersistEvent e)
    {
        // Only fails once the queue is stopped; the slot is then given back.
        if (!_channel.Writer.TryWrite(e)) Interlocked.Decrement(ref _pending);
    }

    /// <summary>Gives back reserved slots that were not used.</summary>
    public void Release(int slots)
    {
        if (slots > 0) Interlocked.Add(ref _pending, -slots);
    }

    /// <summary>Completes when every event queued before the call has been written.</summary>
    public Task FlushAsync()
    {
        var marker = new FlushMarker(new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        return _channel.Writer.TryWrite(marker) ? marker.Done.Task : _writer;
    }

    /// <summary>Stops taking events, writes what is queued and ends the writer.</summary>
    public async Task StopAsync()
    {
        _stopping = true;
        _channel.Writer.TryComplete();
        await _writer;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task WriteLoopAsync()
    {
        var reader = _channel.Reader;
        var batch = new List<PersistEvent>();
        while (await reader.WaitToReadAsync())
        {
            while (batch.Count < MaxBatch && reader.TryRead(out var e))
            {
                if (e is FlushMarker m)
                {
                    await WriteAsync(batch);
                    m.Done.TrySetResult();
                    continue;
                }
                batch.Add(e);
            }
            await WriteAsync(batch);
        }
    }

    private async Task WriteAsync(List<PersistEvent> batch)
    {
        if (batch.Count == 0) return;
        for (var failures = 0; ; failures++)
        {
            try
            {
                await _repo.WriteBatchAsync(batch);
                _stats?.RecordBatch(batch.Count);
                break;
            }
            catch (Exception ex)
            {
                _stats?.RecordError(ex);
                // While running, a failed batch is kept and retried (the database may be busy or
                // briefly locked). On stop, a few tries are made before giving up.
                if (_stopping && failures >= 3) break;
                await Task.Delay(Math.Min(5000, 200 * (failures + 1)));
            }
        }
        Interlocked.Add(ref _pending, -batch.Count);
        batch.Clear();
    }

    private sealed record FlushMarker(TaskCompletionSource Done) : PersistEvent;
}
