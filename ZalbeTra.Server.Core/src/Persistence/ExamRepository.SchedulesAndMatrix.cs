/*
 * Stores and reads exam schedules and matrix rows in SQLite. SaveSchedulesAsync replaces one
 * subject's schedules in a single transaction under the write lock. The read queries open their
 * own short-lived connections. Dispose checkpoints the WAL on the shared write connection only if
 * it gets the write gate at once, then disposes that connection and the gate.
 */
using Microsoft.Data.Sqlite;
using Dapper;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    public async Task SaveSchedulesAsync(int subjectId,
        IReadOnlyList<(int room, int? slot, string password)> items,
        CancellationToken ct = default)
    {
        // The lock stays held until the method returns, so it covers the delete, the id lookup and
        // every insert.
        using var _ = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);

        // Replace the schedules for this subject wholesale.
        await c.ExecuteAsync("DELETE FROM schedule WHERE subject_id=@sid;", new { sid = subjectId }, tx);

        // Ids continue from the table-wide maximum: if the highest id is 7, the items get 8, 9 and
        // so on, and an empty table starts at 1. An empty list only deletes.
        var nextId = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM schedule;", transaction: tx);
        foreach (var (room, slot, password) in items)
        {
            await c.ExecuteAsync(
                "INSERT INTO schedule(id,subject_id,room_id,slot_id,password) VALUES(@id,@sid,@room,@slot,@p);",
                new { id = nextId++, sid = subjectId, room, slot, p = password }, tx);
        }
        // Disposing an uncommitted transaction rolls it back, so a failure here keeps the old
        // schedules.
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Matrix view rows: one per candidate×subject, re-queried on demand.
    /// </summary>
    public async Task<IReadOnlyList<MatrixRow>> GetMatrixRowsAsync(CancellationToken ct = default)
    {
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        // A linked student's code and name take priority over the candidate's own, and the LEFT
        // JOIN keeps candidates that have no student.
        var rows = await read.QueryAsync(@"SELECT COALESCE(st.code, c.sbd) AS code,
       COALESCE(st.full_name, c.full_name) AS name,
       c.subject_id AS sid, s.title AS title,
       c.total_score AS score, c.status AS status
FROM candidate c
JOIN subject s ON s.id = c.subject_id
LEFT JOIN student st ON st.id = c.student_id
ORDER BY code, c.subject_id;");
        var list = new List<MatrixRow>();
        // SQLite returns integers as long, hence the double cast, and a null name becomes "".
        foreach (var r in rows)
            list.Add(new MatrixRow((string)r.code, (string?)r.name ?? "", (int)(long)r.sid,
                (string?)r.title, r.score is null ? null : (double)r.score, (string)r.status));
        return list;
    }

    public async Task<long> CountSubjectsAsync(CancellationToken ct = default)
    {
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        return await read.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM subject;");
    }

    /// <summary>
    /// Null or unparsable text yields null, and RoundtripKind keeps the UTC or offset kind.
    /// </summary>
    private static DateTime? ParseUtc(string? s) =>
        DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;

    public void Dispose()
    {
        // Checkpoint the WAL on graceful exit so the DB is self-contained in its single
        // file for backup/move-to-USB. Best-effort: never let this block shutdown.
        var gateTaken = false;
        // A zero timeout means a busy gate skips the checkpoint rather than blocking.
        try { gateTaken = _writeGate.Wait(0); } catch { }
        try
        {
            if (gateTaken && _writeConn is { State: System.Data.ConnectionState.Open } cp)
                _ = cp.Execute("PRAGMA wal_checkpoint(TRUNCATE);");
        }
        catch { }
        finally
        {
            if (gateTaken) { try { _writeGate.Release(); } catch { } }
        }
        // This runs even when the checkpoint was skipped or failed.
        try { _writeConn?.Dispose(); } catch { }
        _writeConn = null;
        _writeGate.Dispose();
    }
}
