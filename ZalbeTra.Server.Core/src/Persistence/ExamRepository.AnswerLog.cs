/*
 * Reads one candidate's answer log from SQLite into typed rows, ordered by ascending id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    public async Task<IReadOnlyList<AnswerLogRow>> LoadAnswerLogAsync(long candidateId, CancellationToken ct = default)
    {
        // Each call opens and disposes its own connection.
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        var rows = await read.QueryAsync("SELECT id, candidate_id, question_id, answers_text, client_seq, attempt, logged_utc FROM answer_log WHERE candidate_id=@c ORDER BY id;", new { c = candidateId });
        var list = new List<AnswerLogRow>();
        foreach (var r in rows)
            list.Add(new AnswerLogRow((long)r.id, (long)r.candidate_id, (int)(long)r.question_id, (string)r.answers_text, (long)r.client_seq, (int)(long)r.attempt, ParseUtc((string?)r.logged_utc) ?? DateTime.UtcNow));
        // A candidate with no logged answers yields an empty list.
        return list;
    }
}
