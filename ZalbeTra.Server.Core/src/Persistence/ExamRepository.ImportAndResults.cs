/*
 * Imports candidate lists, reads results and saved answers, stores answer batches and seeds demo
 * data against one SQLite exam database. Every write uses the shared _writeConn while holding
 * WriteLockAsync, and import and answer upserts also run inside a transaction. Write methods throw
 * InvalidOperationException while _writeConn is still null. Reads skip the lock and open their own
 * short-lived connection from _connectionString. The import first loads all existing candidates
 * and SBDs into memory, then updates or inserts row by row, keeping those maps in step with what
 * it writes.
 */
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Dapper;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository : IDisposable
{
    /// <summary>
    /// Returns counts of inserted, updated, renumbered and skipped rows. A row is matched to an
    /// existing candidate by subject id plus student code, so one student can hold one candidate
    /// per subject.
    /// </summary>
    public async Task<ImportResult> ImportCandidatesAsync(IReadOnlyList<NewCandidate> rows, CancellationToken ct = default)
    {
        if (_writeConn is null) throw new InvalidOperationException("Chưa InitializeAsync.");
        // An empty list returns all zeros without taking the write lock.
        if (rows.Count == 0) return new ImportResult(0, 0, 0, 0);
        using (await WriteLockAsync(ct))
        {

            // Dữ liệu hiện có: map sid|code → (id thí sinh, SBD hiện tại).
            var existing = new Dictionary<string, (long id, string sbd)>();
            // The inner join leaves out any candidate whose student row is missing, so such
            // candidates never match an incoming row and take the insert path.
            foreach (var r in await _writeConn.QueryAsync(
                 "SELECT c.id AS id, c.subject_id AS sid, c.sbd AS sbd, st.code AS code FROM candidate c JOIN student st ON st.id = c.student_id;"))
                existing[CandKey((int)r.sid, (string?)r.code)] = ((long)r.id, (string)r.sbd);

            // SBD đã dùng theo môn (để SBD mới không đụng SBD của người KHÁC).
            var usedSbd = new Dictionary<int, HashSet<string>>();
            // Holds the highest numeric SBD per subject as a starting point for NextSbd. For
            // example, "007" counts as 7, while "A12" fails to parse and is ignored. A subject
            // with no numeric SBD has no entry.
            var maxSeq = new Dictionary<int, int>();
            foreach (var r in await _writeConn.QueryAsync("SELECT subject_id AS sid, sbd FROM candidate;"))
            {
                int subj = (int)r.sid;
                string s = (string)r.sbd;
                Usable(usedSbd, subj).Add(s);
                if (int.TryParse(s, out int n) && n > (maxSeq.TryGetValue(subj, out var m) ? m : 0)) maxSeq[subj] = n;
            }

            // Candidate ids are handed out in memory from MAX(id)+1. The write lock keeps other
            // writes through these methods from taking the same id meanwhile.
            long nextId = await _writeConn.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(id),0) FROM candidate;") + 1;
            int inserted = 0, updated = 0, renumbered = 0, skipped = 0;

            // If any statement throws, the transaction is disposed without a commit, so none of
            // the batch is kept and no counts are returned.
            var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
            try
            {
                foreach (var row in rows)
                {
                    // Rows without a student code cannot be keyed, so they are only counted as
                    // skipped.
                    if (string.IsNullOrWhiteSpace(row.Code)) { skipped++; continue; }
                    // A missing name becomes "", which the UPDATE statements below treat as "keep
                    // the stored name".
                    string name = row.FullName?.Trim() ?? "";

                    // Upsert student theo code (student là thực thể của kỳ thi; nhiều SBD [nhiều môn] -> 1 student).
                    var stuId = await _writeConn.ExecuteScalarAsync<int?>("SELECT id FROM student WHERE code=@c;", new { c = row.Code.Trim() }, tx);
                    if (stuId is null)
                    {
                        // A new student id is taken as MAX(id)+1 inside the same transaction, so
                        // earlier inserts in this batch are already counted.
                        stuId = await _writeConn.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM student;", transaction: tx);
                        await _writeConn.ExecuteAsync("INSERT INTO student(id,code,full_name) VALUES(@id,@c,@n);",
                            new { id = stuId, c = row.Code.Trim(), n = name }, tx);
                    }
                    else
                    {
                        await _writeConn.ExecuteAsync(
                            "UPDATE student SET full_name = CASE WHEN @n <> '' THEN @n ELSE full_name END WHERE id=@id;",
                            new { id = stuId, n = name }, tx);
                    }

                    string key = CandKey(row.SubjectId, row.Code);
                    string? requested = row.Sbd?.Trim();

                    if (existing.TryGetValue(key, out var cur))
                    {
                        string sbd = cur.sbd;
                        // The SBD only changes when a non-empty SBD is requested that differs from
                        // the current one, ignoring case. A blank request, or one differing only
                        // in case, keeps the stored value.
                        if (!string.IsNullOrEmpty(requested)
                            && !string.Equals(requested, cur.sbd, StringComparison.OrdinalIgnoreCase))
                        {
                            // If the requested SBD is already held by another candidate of this
                            // subject, NextSbd generates a new one and the row counts as
                            // renumbered.
                            if (Usable(usedSbd, row.SubjectId).Contains(requested))
                            {
                                sbd = NextSbd(row.SubjectId, usedSbd, maxSeq);
                                renumbered++;
                            }
                            else
                            {
                                sbd = requested;
                                Usable(usedSbd, row.SubjectId).Add(requested);
                            }
                            // The old SBD is freed only after the new one is chosen. Later rows in
                            // the same import may then claim it.
                            Usable(usedSbd, row.SubjectId).Remove(cur.sbd);
                        }

                        // Cập nhật thí sinh của môn; student đã upsert riêng.
                        await _writeConn.ExecuteAsync(
                            """
                            UPDATE candidate SET
                                sbd       = @Sbd,
                                full_name = CASE WHEN @FullName <> '' THEN @FullName ELSE full_name END,
                                room_id   = COALESCE(@RoomId, room_id),
                                slot_id   = COALESCE(@SlotId, slot_id)
                            WHERE id = @Id;
                            """,
                            new { Id = cur.id, Sbd = sbd, FullName = name, row.RoomId, row.SlotId }, tx);
                        // Updating the map sends a later row with the same subject and code in
                        // this import to the update path, not to a second insert.
                        existing[key] = (cur.id, sbd);
                        updated++;
                    }
                    else
                    {
                        string sbd;
                        // A new candidate with no requested SBD gets a generated one and is not
                        // counted as renumbered. HashSet.Add returns false when the SBD is taken,
                        // which triggers renumbering.
                        if (string.IsNullOrEmpty(requested))
                            sbd = NextSbd(row.SubjectId, usedSbd, maxSeq);
                        else if (Usable(usedSbd, row.SubjectId).Add(requested))
                            sbd = requested;
                        else
                        {
                            sbd = NextSbd(row.SubjectId, usedSbd, maxSeq);
                            renumbered++;
                        }

                        long id = nextId++;
                        // New candidates start in status 'NotLogin' and link to the student found
                        // or created above.
                        await _writeConn.ExecuteAsync(
                            """
                            INSERT INTO candidate (id, sbd, full_name, subject_id, test_id, room_id, slot_id, status, student_id)
                            VALUES (@Id, @Sbd, @FullName, @SubjectId, @TestId, @RoomId, @SlotId, 'NotLogin', @Stu);
                            """,
                            new { Id = id, Sbd = sbd, FullName = name, row.SubjectId, row.TestId, row.RoomId, row.SlotId, Stu = stuId }, tx);
                        existing[key] = (id, sbd);
                        inserted++;
                    }
                }

                await tx.CommitAsync(ct);
                return new ImportResult(inserted, updated, renumbered, skipped);
            }
            finally { await tx.DisposeAsync(); }
        }
    }

    /// <summary>
    /// A null subjectId returns candidates of every subject. The inner join on subject drops
    /// candidates whose subject row is missing.
    /// </summary>
    public async Task<IReadOnlyList<ResultRow>> GetResultsAsync(int? subjectId = null, CancellationToken ct = default)
    {
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);

        var rows = await read.QueryAsync<ResultRow>(
            """
            SELECT c.sbd AS Sbd, c.full_name AS FullName, s.title AS SubjectTitle,
                   c.total_score AS Score, c.status AS Status
            FROM candidate c JOIN subject s ON s.id = c.subject_id
            """ + (subjectId is null ? string.Empty : " WHERE c.subject_id=@sid")
            + " ORDER BY c.sbd;",
            new { sid = subjectId });
        return rows.ToList();
    }

    /// <summary>
    /// Only candidates whose status is exactly 'Finished' are counted.
    /// </summary>
    public async Task<long> CountFinishedCandidatesAsync(CancellationToken ct = default)
    {
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        return await read.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM candidate WHERE status='Finished';");
    }

    /// <summary>
    /// Each tuple is cast to a nullable before FirstOrDefault, so a missing id yields null instead
    /// of a default tuple of (null, null).
    /// </summary>
    public async Task<(string status, double? score)?> GetCandidateResultAsync(long candidateId, CancellationToken ct = default)
    {
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        return (await read.QueryAsync<(string, double?)>(
            "SELECT status, total_score FROM candidate WHERE id=@id;", new { id = candidateId }))
            .Select(r => ((string, double?)?)r).FirstOrDefault();
    }

    public async Task UpsertAnswersAsync(IReadOnlyList<AnswerUpserted> batch, CancellationToken ct = default)
    {
        if (_writeConn is null) throw new InvalidOperationException("Chưa InitializeAsync.");
        // An empty batch returns before taking the lock or opening a transaction.
        if (batch.Count == 0) return;

        using var _wlock = await WriteLockAsync(ct);
        var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
        try
        {
            await UpsertAnswersCoreAsync(tx, batch);
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Must run inside the caller's write lock and transaction, because it uses _writeConn directly
    /// with the given tx.
    /// </summary>
    private Task UpsertAnswersCoreAsync(SqliteTransaction tx, IReadOnlyList<AnswerUpserted> batch)
    {
        // AnsweredUtc is stored as a round-trip ("o") ISO 8601 string. Dapper runs the statement
        // once for each element of this sequence.
        var rows = batch.Select(a => new
        {
            a.CandidateId,
            a.QuestionId,
            a.AnswersText,
            a.ClientSeq,
            AnsweredUtc = a.AnsweredUtc.ToString("o"),
        });

        // The WHERE clause makes updates last-writer-by-sequence: a stored row with client_seq 5
        // ignores an incoming 4 but accepts 5 or 6. An equal sequence overwrites. The ON CONFLICT
        // target needs a unique constraint on (candidate_id, question_id).
        return _writeConn!.ExecuteAsync(
            """
            INSERT INTO candidate_answer (candidate_id, question_id, answers_text, client_seq, answered_utc)
            VALUES (@CandidateId, @QuestionId, @AnswersText, @ClientSeq, @AnsweredUtc)
            ON CONFLICT(candidate_id, question_id) DO UPDATE SET
                answers_text = excluded.answers_text,
                client_seq   = excluded.client_seq,
                answered_utc = excluded.answered_utc
            WHERE excluded.client_seq >= candidate_answer.client_seq;
            """, rows, tx);
    }

    public async Task<long> CountAnswersAsync(CancellationToken ct = default)
    {
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        return await read.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM candidate_answer;");
    }

    /// <summary>
    /// Returns null when the candidate has not answered the question. The same nullable cast as in
    /// GetCandidateResultAsync keeps null apart from a default tuple.
    /// </summary>
    public async Task<(string answersText, long clientSeq)?> GetAnswerAsync(long candidateId, int questionId, CancellationToken ct = default)
    {
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        return (await read.QueryAsync<(string, long)>(
            "SELECT answers_text, client_seq FROM candidate_answer WHERE candidate_id=@c AND question_id=@q;",
            new { c = candidateId, q = questionId }))
            .Select(r => ((string, long)?)r).FirstOrDefault();
    }

    /// <summary>Dữ liệu mẫu nếu DB rỗng (để demo client). No-op nếu đã có môn.</summary>
    public async Task SeedSampleAsync(CancellationToken ct = default)
    {
        if (_writeConn is null) throw new InvalidOperationException("Chưa InitializeAsync.");
        using var _wlock = await WriteLockAsync(ct);
        // The subject count is checked while holding the write lock, so two concurrent seed calls
        // cannot both see an empty database. The fixed ids below would otherwise collide with
        // existing rows.
        if (await CountSubjectsAsync(ct) > 0) return;

        // The statements run without a transaction, so a failure partway through can leave some of
        // the tables seeded. Each seeded candidate's SBD equals its student's code.
        await _writeConn.ExecuteAsync(
            """
            INSERT INTO subject (id, title, time_mode, duration_sec, status)
            VALUES (1, 'Toán (demo)', 0, 1800, 'Testing');

            INSERT INTO test (id, code) VALUES (1, 'A01');

            INSERT INTO question (id, type, html, score, allowed_choices) VALUES
              (1, 0, '2 + 2 = 4 ?', 1, 0),
              (2, 1, 'Thủ đô của Việt Nam là?', 1, 0),
              (3, 2, 'Chọn các số chẵn:', 2, 3),
              (4, 3, 'Kết quả của 5 × 3 = ?', 1, 0),
              (5, 7, 'Màu phổ biến của lá cây?', 1, 0);

            INSERT INTO answer (id, question_id, html, display_index, is_corrected) VALUES
              (1, 1, 'Đúng', 0, 1),
              (2, 1, 'Sai', 1, 0),
              (3, 2, 'Hà Nội', 0, 1),
              (4, 2, 'TP. Hồ Chí Minh', 1, 0),
              (5, 2, 'Huế', 2, 0),
              (6, 3, '2', 0, 1),
              (7, 3, '3', 1, 0),
              (8, 3, '4', 2, 1),
              (9, 3, '5', 3, 0),
              (10, 4, '15', 0, 1),
              (11, 4, 'mười lăm', 1, 1),
              (12, 5, 'Xanh', 0, 1),
              (13, 5, 'Đỏ', 1, 0);

            INSERT INTO test_question (test_id, question_id, display_index) VALUES
              (1, 1, 0), (1, 2, 1), (1, 3, 2), (1, 4, 3), (1, 5, 4);

            -- Bất biến: MỌI thí sinh phải link tới một student (student của KỲ THI). Tạo student trước rồi link.
            INSERT INTO student (id, code, full_name) VALUES
              (1, 'SV001', 'Nguyễn Văn A'),
              (2, 'SV002', 'Trần Thị B');

            INSERT INTO candidate (id, sbd, full_name, subject_id, test_id, status, student_id) VALUES
              (1, 'SV001', 'Nguyễn Văn A', 1, 1, 'NotLogin', 1),
              (2, 'SV002', 'Trần Thị B', 1, 1, 'NotLogin', 2);
            """);
    }
}
