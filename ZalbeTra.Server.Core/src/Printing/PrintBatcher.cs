namespace ZalbeTra.Server.Core.Printing;

/// <summary>
/// A print dispatcher's work queue.
/// 
/// Its sizing (quiet time, maximum wait, batch size) can be changed at any time through
/// <see cref="Configure"/>. Arriving candidates queue up (duplicates of one already
/// waiting are skipped) and a batch goes out when any one of:
/// <c>batchMax</c> have accumulated,
/// the queue has gone <c>quietMs</c> with nothing new, or
/// <c>maxWaitMs</c> have passed since the first of them (so a quietly trickling queue can
/// never wait indefinitely). Anything still pending at shutdown is handed out by
/// <see cref="TakeAll"/> regardless of the batch size.
/// </summary>
public sealed class PrintBatcher
{
    private readonly List<long> _ids = new();
    private readonly HashSet<long> _waiting = new();
    private readonly object _gate = new object();
    private TimeSpan _quiet;
    private TimeSpan _maxWait;
    private int _maxBatch;
    private DateTime _firstUtc;
    private DateTime _lastUtc;

    public PrintBatcher(TimeSpan quiet, TimeSpan maxWait, int maxBatch)
        => Configure(quiet, maxWait, maxBatch);

    public void Configure(TimeSpan quiet, TimeSpan maxWait, int maxBatch)
    {
        lock (_gate)
        {
            _quiet = quiet;
            _maxWait = maxWait;
            // Clamped to at least 1. With 0, TakeDue would take Min(count, 0) = 0 ids on every
            // call, and the queue would never drain.
            _maxBatch = Math.Max(1, maxBatch);
        }
    }

    /// <summary>Queue one candidate; a second add of an id already waiting is ignored.</summary>
    public void Add(long candidateId, DateTime nowUtc)
    {
        lock (_gate)
        {
            // _waiting mirrors _ids so duplicate checks are O(1). A rejected duplicate does not
            // refresh _lastUtc, so it cannot hold off the quiet timer. Once taken, an id may be
            // queued again.
            if (!_waiting.Add(candidateId)) return;
            if (_ids.Count == 0) _firstUtc = nowUtc;
            _ids.Add(candidateId);
            _lastUtc = nowUtc;
        }
    }

    public int Count
    {
        get { lock (_gate) return _ids.Count; }
    }

    /// <summary>Take one due batch (up to batchMax), or nothing if none is due yet.</summary>
    public IReadOnlyList<long> TakeDue(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (_ids.Count == 0) return Array.Empty<long>();
            bool full = _ids.Count >= _maxBatch;
            // Quiet is measured from the last accepted add, and a take does not move it. Example:
            // with quiet 2s, maxWait 10s and an add every second, quiet never fires, and overdue
            // releases the batch 10s after the first add.
            bool quiet = nowUtc - _lastUtc >= _quiet;
            bool overdue = nowUtc - _firstUtc >= _maxWait;
            if (!full && !quiet && !overdue) return Array.Empty<long>();
            return TakeCore(Math.Min(_ids.Count, _maxBatch), nowUtc);
        }
    }

    /// <summary>Everything still pending, for shutdown.</summary>
    public IReadOnlyList<long> TakeAll()
    {
        lock (_gate)
            return _ids.Count == 0 ? Array.Empty<long>() : TakeCore(_ids.Count, _lastUtc);
    }

    private List<long> TakeCore(int count, DateTime nowUtc)
    {
        var batch = _ids.GetRange(0, count);
        _ids.RemoveRange(0, count);
        foreach (var id in batch) _waiting.Remove(id);
        // What is left (if anything) starts its own max-wait clock now.
        if (_ids.Count > 0) _firstUtc = nowUtc;
        return batch;
    }
}
