/*
 * Reads and writes candidate answer data in a SQLite exam store through Dapper. Each read opens
 * its own short-lived connection from _connectionString. Writes use the shared _writeConn, which
 * must already exist, and are serialized by WriteLockAsync. WriteBatchAsync sorts a mixed batch of
 * persist events by type and applies every group inside one transaction, so a failure in any group
 * rolls back the whole batch. AppendAnswerLogAsync and WriteBatchAsync both use
 * AppendAnswerLogCoreAsync, which expects the caller to hold the lock and an open transaction.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    /// <summary>Đọc đáp án đã lưu theo từng ứng viên.</summary>
    public async Task<IReadOnlyDictionary<long, IReadOnlyDictionary<int, string>>> GetAnswersForCandidatesAsync(
        IReadOnlyList<long> candidateIds,
        CancellationToken ct = default)
    {
        // Holds mutable inner dictionaries while rows arrive, and is copied into the returned map
        // at the end.
        var acc = new Dictionary<long, Dictionary<int, string>>();
        if (candidateIds.Count == 0)
        {
            // An empty id list returns an empty map without opening a connection or running a
            // query with an empty IN list.
            return new Dictionary<long, IReadOnlyDictionary<int, string>>();
        }

        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        // Dapper expands each id into its own SQLite parameter, so ids go in chunks of 900 to stay
        // under SQLite's bound-parameter limit; for example, 2000 ids run three queries of 900,
        // 900 and 200.
        foreach (var eligible in candidateIds.Chunk(900))
        {
            var rows = await read.QueryAsync(
                    "SELECT candidate_id, question_id, answers_text FROM candidate_answer WHERE candidate_id IN @ids;",
                    new { ids = eligible });
            // Candidates with no stored rows get no entry in the result, not an empty dictionary.
            foreach (dynamic row in rows)
            {
                var cid = (long)row.candidate_id;
                if (!acc.TryGetValue(cid, out var inner))
                {
                    acc[cid] = inner = new Dictionary<int, string>();
                }

                // SQLite returns integers as long, so question_id is unboxed as long before
                // narrowing to int. If two rows share a candidate and question, the later row read
                // overwrites the earlier one.
                inner[(int)(long)row.question_id] = (string)row.answers_text;
            }
        }
        // The copy is needed because a Dictionary<long, Dictionary<int, string>> cannot be used
        // directly as a map with IReadOnlyDictionary values.
        var done = new Dictionary<long, IReadOnlyDictionary<int, string>>(acc.Count);
        foreach (var kv in acc)
        {
            done[kv.Key] = kv.Value;
        }

        return done;
    }

    /// <summary>Ghi log đổi đáp án vào <c>answer_log</c>.</summary>
    public async Task AppendAnswerLogAsync(IReadOnlyList<AnswerLogged> batch, CancellationToken ct = default)
    {
        if (_writeConn is null)
        {
            throw new InvalidOperationException("Chưa InitializeAsync.");
        }
        if (batch.Count == 0)
        {
            return;
        }

        // The lock is held until the method returns, so it covers the commit and the transaction's
        // disposal.
        using var ownGuard = await WriteLockAsync(ct);
        var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
        try
        {
            // If the insert throws, the commit is skipped and disposing the uncommitted
            // transaction rolls it back.
            await AppendAnswerLogCoreAsync(tx, batch);
            await tx.CommitAsync(ct);
        }
        finally
        {
            if (tx is not null)
            {
                await tx.DisposeAsync();
            }
        }
    }

    private Task AppendAnswerLogCoreAsync(SqliteTransaction tx, IReadOnlyList<AnswerLogged> batch)
    {
        // LoggedUtc is stored as round-trip "o" text. Dapper runs the INSERT once for each element
        // of rows.
        var rows = batch.Select(a => new
        {
            CandidateId = a.CandidateId,
            QuestionId = a.QuestionId,
            AnswersText = a.AnswersText,
            ClientSeq = a.ClientSeq,
            Attempt = a.Attempt,
            LoggedUtc = a.LoggedUtc.ToString("o"),
        });
        // The null-forgiving operator relies on both public callers checking _writeConn before
        // they take the lock.
        return _writeConn!.ExecuteAsync(
            """
            INSERT INTO answer_log (candidate_id, question_id, answers_text, client_seq, attempt, logged_utc)
            VALUES (@CandidateId, @QuestionId, @AnswersText, @ClientSeq, @Attempt, @LoggedUtc);
            """,
            rows,
            tx);
    }

    /// <summary>Ghi batch (candidate_start + answer + answer_log + subject + candidate extra + finished + penalty) trong 1 transaction.</summary>
    public async Task WriteBatchAsync(IReadOnlyList<PersistEvent> batch, CancellationToken ct = default)
    {
        if (_writeConn is null)
        {
            throw new InvalidOperationException("Chưa InitializeAsync.");
        }
        if (batch.Count == 0)
        {
            return;
        }

        using var guard = await WriteLockAsync(ct);

        // Each event type is applied as its own group in the fixed order below, whatever order the
        // events had in the batch. Event types not listed here are not written.
        var answers = batch.OfType<AnswerUpserted>().ToList();
        var answerLogs = batch.OfType<AnswerLogged>().ToList();
        var finished = batch.OfType<CandidateFinished>().ToList();
        var started = batch.OfType<CandidateStarted>().ToList();
        var subjects = batch.OfType<SubjectUpdated>().ToList();
        var candExtra = batch.OfType<CandidateExtraUpdated>().ToList();
        var penalties = batch.OfType<CandidatePenaltyUpdated>().ToList();

        var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
        try
        {
            if (started.Count > 0)
            {
                await UpdateCandidateStartsCoreAsync(tx, started);
            }
            if (answers.Count > 0)
            {
                await UpsertAnswersCoreAsync(tx, answers);
            }
            if (answerLogs.Count > 0)
            {
                await AppendAnswerLogCoreAsync(tx, answerLogs);
            }
            if (subjects.Count > 0)
            {
                await UpdateSubjectsCoreAsync(tx, subjects);
            }
            if (candExtra.Count > 0)
            {
                await UpdateCandidateExtraCoreAsync(tx, candExtra);
            }
            if (finished.Count > 0)
            {
                await UpdateCandidateResultsCoreAsync(tx, finished);
            }
            if (penalties.Count > 0)
            {
                await UpdateCandidatePenaltiesCoreAsync(tx, penalties);
            }
            // One commit covers every group, so a failure in any group leaves nothing from this
            // batch written.
            await tx.CommitAsync(ct);
        }
        finally
        {
            if (tx is not null)
            {
                await tx.DisposeAsync();
            }
        }
    }

    /// <summary>Tải <c>attempt</c> lớn nhất đã từng dùng theo ứng viên.</summary>
    public async Task<IReadOnlyList<(long CandidateId, int Attempt)>> LoadMaxAttemptsAsync(
        CancellationToken ct = default)
    {
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        // Returns one row for each candidate that has any answer_log row. Candidates with no log
        // rows are absent.
        var rows = await read
            .QueryAsync("SELECT candidate_id, MAX(attempt) AS attempt FROM answer_log GROUP BY candidate_id;");
        var rowsList = new List<(long CandidateId, int Attempt)>();
        foreach (dynamic row in rows)
        {
            // MAX(attempt) comes back as long and is narrowed to int.
            rowsList.Add(((long)row.candidate_id, (int)(long)row.attempt));
        }

        return rowsList;
    }

    /// <summary>Đếm số lần đổi đáp án theo (candidate, question).</summary>
    public async Task<IReadOnlyList<(long CandidateId, int QuestionId, int Count)>> LoadAnswerChangeCountsAsync(
        IReadOnlyList<long> candidateIds,
        CancellationToken ct = default)
    {
        if (candidateIds.Count == 0)
        {
            return Array.Empty<(long, int, int)>();
        }

        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        // All ids are bound in this single query. Only (candidate, question) pairs with at least
        // one log row appear in the result.
        var rows = await read
            .QueryAsync(
                "SELECT candidate_id, question_id, COUNT(*) AS c FROM answer_log WHERE candidate_id IN @ids GROUP BY candidate_id, question_id;",
                new { ids = candidateIds });
        var rowsList = new List<(long CandidateId, int QuestionId, int Count)>();
        foreach (dynamic row in rows)
        {
            rowsList.Add(((long)row.candidate_id, (int)(long)row.question_id, (int)(long)row.c));
        }

        return rowsList;
    }
}
