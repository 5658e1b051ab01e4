using System.Text.Json;

namespace ZalbeTra.Server.App.Printing;

/// <summary>
/// Disk log of the auto print chain: each sheet is marked pending when it is finalized and
/// marked printed after a successful print, so sheets not printed before the process ends are
/// found again at the next start. Stored in auto-print-log.json inside the exam folder.
/// Known trade-off: a kill between printing and the next flush leaves the sheet pending
/// → re-print on restart (duplicate over missing).
/// </summary>
public sealed class AutoPrintLog
{
    private readonly string? _path;
    private readonly Dictionary<long, bool> _printed;   // true = printed; false = pending
    /// <summary>
    /// ForgetFromPreviousSession uses this to avoid dropping ids that were finalized again during
    /// this run.
    /// </summary>
    private readonly HashSet<long> _markedThisSession = new();   // not leftovers from a previous session
    private bool _dirty;                                        // flushed by the pump tick — no sync disk I/O per sheet
    private readonly object _gate = new();

    public AutoPrintLog(string examDir)
    {
        // With no usable exam folder the log lives only in memory: SaveIfDirty writes nothing and
        // Load starts empty.
        _path = !string.IsNullOrWhiteSpace(examDir) && Directory.Exists(examDir)
            ? Path.Combine(examDir, "auto-print-log.json")
            : null;
        _printed = Load(_path);
    }

    public void MarkPending(long candidateId)
    {
        lock (_gate) { _printed[candidateId] = false; _markedThisSession.Add(candidateId); _dirty = true; }
    }

    public void MarkPrinted(IEnumerable<long> candidateIds)
    {
        lock (_gate)
        {
            foreach (var id in candidateIds) _printed[id] = true;
            _dirty = true;
        }
    }

    public bool IsPending(long candidateId)
    {
        lock (_gate) return _printed.TryGetValue(candidateId, out var printed) && !printed;
    }

    /// <summary>Sheets abandoned for good: out of the pending log, so the previous-session
    /// prompt doesn't keep re-adopting them.</summary>
    public void Forget(IEnumerable<long> candidateIds)
    {
        // The log only gets dirty if something was actually removed; ids that are not present are
        // ignored.
        lock (_gate) { foreach (var id in candidateIds) _dirty |= _printed.Remove(id); }
    }

    public IReadOnlyList<long> PendingIds()
    {
        lock (_gate) return _printed.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();
    }

    public void ForgetFromPreviousSession(IEnumerable<long> candidateIds)
    {
        lock (_gate) { foreach (var id in candidateIds) if (!_markedThisSession.Contains(id)) _dirty |= _printed.Remove(id); }
    }

    public void SaveIfDirty()
    {
        string json;
        // The snapshot is serialized under the lock, and the file is written outside it. A mark
        // made during the write sets _dirty again and goes out on the next save.
        lock (_gate) { if (!_dirty || _path == null) return; json = JsonSerializer.Serialize(_printed); _dirty = false; }   // write content == marks; a new mark simply re-dirties
        try
        {
            // Writing to a temporary file and then moving it means a crash mid-write leaves the
            // old file intact, not a truncated one.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            Program.LogCrash("auto-print-log", ex);   // disk problem: re-attempt on the next tick
            // Marked dirty again so the next tick retries the write; nothing is lost from memory.
            lock (_gate) _dirty = true;
        }
    }

    private static Dictionary<long, bool> Load(string? path)
    {
        try
        {
            if (path != null && File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<long, bool>>(File.ReadAllText(path)) ?? new();
        }
        catch { }
        return new();
    }
}
