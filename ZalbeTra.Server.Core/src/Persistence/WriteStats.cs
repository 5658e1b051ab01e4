/*
 * Holds running totals for batched writes, read by monitoring code. Counters are updated through
 * Interlocked, and the other fields are read and written through Volatile so that readers on other
 * threads see current values.
 */
namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Counters for the batched write path: rows written, batches, the largest batch and
/// write errors with the last error message.
/// </summary>
public sealed class WriteStats
{
    private long _totalWritten;
    private long _batchCount;
    private int _largestBatch;
    private long _writeErrors;
    private string? _lastError;

    public long TotalWritten => Interlocked.Read(ref _totalWritten);
    public long BatchCount => Interlocked.Read(ref _batchCount);
    public int LargestBatch => Volatile.Read(ref _largestBatch);
    public long WriteErrors => Interlocked.Read(ref _writeErrors);
    public string? LastError => Volatile.Read(ref _lastError);

    public void RecordBatch(int size)
    {
        Interlocked.Add(ref _totalWritten, size);
        Interlocked.Increment(ref _batchCount);
        // The largest size is raised only when the new batch is bigger than the value read here.
        int cur = Volatile.Read(ref _largestBatch);
        if (size > cur) Volatile.Write(ref _largestBatch, size);
    }

    public void RecordError(Exception ex)
    {
        Interlocked.Increment(ref _writeErrors);
        // Only the most recent error is kept, prefixed with the local time of day.
        Volatile.Write(ref _lastError, $"{DateTime.Now:HH:mm:ss} {ex.GetType().Name}: {ex.Message}");
    }
}
