namespace ZalbeTra.Server.Core.Printing;

/// <summary>Per-test batcher. Decouples two rates: audit approvals arrive one at a time (fast as a clerk clicks), while printing
/// is deliberately paced so the assignment spooler can create a separate print job per exam. Collects candidate ids and releases
/// them when a test is "settled": <b>quiet</b> since the last arrival (a burst of approvals gets one sheet), <b>full</b> (a test
/// with many examinees doesn't sit waiting forever), or <b>too long</b> since the first one in this round (so a slow trickle still
/// prints). The driver calls <see cref="TakeDue"/> on a tick. Thread-safe. Pure logic, no I/O (the driver supplies the clock).</summary>
public sealed class PrintBatcher {
    private readonly object _gate = new();
    private readonly List<long> _ids = new();                 // pending, in arrival order
    private readonly HashSet<long> _waiting = new();          // membership guard against duplicate pushes
    private TimeSpan _quiet;
    private TimeSpan _maxWait;
    private int _maxBatch;
    private DateTime _firstUtc;                               // arrival of the first pending id of the current round
    private DateTime _lastUtc;                                // arrival of the most recent pending id

    public PrintBatcher(TimeSpan quiet, TimeSpan maxWait, int maxBatch) { Configure(quiet, maxWait, maxBatch); }

    public int Count { get { lock (_gate) return _ids.Count; } }

    public void Configure(TimeSpan quiet, TimeSpan maxWait, int maxBatch) {
        // A batch size below 1 would make every non-empty queue due at once and take nothing, so
        // it is clamped to 1.
        lock (_gate) { _quiet = quiet; _maxWait = maxWait; _maxBatch = Math.Max(1, maxBatch); }
    }

    /// <summary>Queue a candidate approved at <paramref name="nowUtc"/> (the driver's clock).</summary>
    public void Add(long candidateId, DateTime nowUtc) {
        lock (_gate) {
            // The HashSet makes a re-approved candidate a no-op, so it can't be printed twice or
            // restart the quiet timer.
            if (!_waiting.Add(candidateId)) return;          // already pending
            // Only the first id of an empty queue starts the maxWait clock; later arrivals move
            // only _lastUtc.
            if (_ids.Count == 0) _firstUtc = nowUtc;
            _ids.Add(candidateId);
            _lastUtc = nowUtc;
        }
    }

    /// <summary>Drain up to <c>MaxBatch</c> ids that are due at <paramref name="nowUtc"/>; empty if nothing is due. The remainder
    /// stays pending for the next call (the driver calls <see cref="TakeDue"/> again and gets another batch, never overlapping).</summary>
    public IReadOnlyList<long> TakeDue(DateTime nowUtc) {
        lock (_gate) {
            if (_ids.Count == 0) return Array.Empty<long>();
            // Any one trigger releases a batch: a full queue, quiet since the last arrival, or
            // maxWait since the round's first arrival. With quiet=5s, an id added at t=0 is due at
            // t=5s unless another arrives first.
            bool due = _ids.Count >= _maxBatch || nowUtc - _lastUtc >= _quiet || nowUtc - _firstUtc >= _maxWait;
            if (!due) return Array.Empty<long>();
            // Never more than maxBatch at once, so a 25-id backlog with maxBatch 10 drains as 10,
            // 10, 5 over three calls.
            return TakeCore(Math.Min(_ids.Count, _maxBatch), nowUtc);
        }
    }

    /// <summary>Drain everything pending regardless of readiness — used by the operator's manual "Print now".</summary>
    public IReadOnlyList<long> TakeAll() {
        lock (_gate)
            return _ids.Count == 0 ? Array.Empty<long>() : TakeCore(_ids.Count, _lastUtc);
    }

    /// <summary>Remove the first <paramref name="count"/> pending ids, starting the next round's <c>firstUtc</c> clock at
    /// <paramref name="nowUtc"/> (when nothing remains it's reset on the next <see cref="Add"/>). Caller holds <c>_gate</c>.</summary>
    private List<long> TakeCore(int count, DateTime nowUtc) {
        var list = _ids.GetRange(0, count); _ids.RemoveRange(0, count);
        foreach (var id in list) _waiting.Remove(id);
        // Leftovers start a new round at nowUtc, so they wait up to maxWait again instead of being
        // instantly due.
        if (_ids.Count > 0) _firstUtc = nowUtc;
        return list;
    }
}
