/*
 * Stores each candidate's answers and attempt number in a local SQLite file, in two tables keyed
 * by candidate. Every public method opens a fresh connection through Open, binds its values as
 * named parameters with Cmd, and disposes both before returning, so no connection stays open
 * between calls. Upsert and MarkSynced together drive GetUnsynced, which returns only the rows
 * still waiting to be sent.
 */
using Microsoft.Data.Sqlite;

namespace ZalbeTra.Client.Core;

// Kho đáp án cục bộ theo thí sinh (SQLite trong %LocalAppData%/ZalbeTraExam) — còn nguyên sau khi
// client khởi động lại; mỗi dòng mang client_seq và cờ đã đồng bộ.
public sealed class LocalAnswerStore
{
    /// <summary>
    /// QuestionId, AnswersText and ClientSeq map to the qid, text and seq columns; AnswersText is
    /// null when the stored text is NULL.
    /// </summary>
    public sealed record Row(int QuestionId, string? AnswersText, long ClientSeq);

    private readonly string _cs;

    public LocalAnswerStore(string? path = null)
    {
        // When no path is given, the default file lives under the user's local application data
        // folder.
        path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeTraExam", "answers.db");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _cs = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        // The IF NOT EXISTS clauses let every construction on an existing file reuse its tables
        // and rows.
        Exec("""
            CREATE TABLE IF NOT EXISTS answers(cand INTEGER NOT NULL, qid INTEGER NOT NULL, text TEXT, seq INTEGER NOT NULL,
                synced INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(cand, qid));
            CREATE TABLE IF NOT EXISTS attempts(cand INTEGER PRIMARY KEY, attempt INTEGER NOT NULL);
            """);
    }

    public int GetAttempt(long cand)
    {
        using var c = Open();
        using var cmd = Cmd(c, "SELECT attempt FROM attempts WHERE cand = $c", ("$c", cand));
        // ExecuteScalar yields null when the candidate has no row, so an unknown candidate reads
        // as attempt 0; SQLite returns integers as long.
        return cmd.ExecuteScalar() is long a ? (int)a : 0;
    }

    public void SetAttempt(long cand, int attempt) =>
        Exec("INSERT INTO attempts(cand, attempt) VALUES($c, $a) ON CONFLICT(cand) DO UPDATE SET attempt = excluded.attempt",
            ("$c", cand), ("$a", attempt));

    /// <summary>
    /// Only the answers are removed; the candidate's attempts row is kept.
    /// </summary>
    public void ClearCandidate(long cand) => Exec("DELETE FROM answers WHERE cand = $c", ("$c", cand));

    public IReadOnlyList<Row> GetAll(long cand) => Query("SELECT qid, text, seq FROM answers WHERE cand = $c ORDER BY qid", cand);

    /// <summary>
    /// Ordering by seq returns pending answers oldest edit first.
    /// </summary>
    public IReadOnlyList<Row> GetUnsynced(long cand) =>
        Query("SELECT qid, text, seq FROM answers WHERE cand = $c AND synced = 0 ORDER BY seq", cand);

    // Ghi đè đáp án câu hỏi với seq mới — luôn về trạng thái chưa đồng bộ.
    public void Upsert(long cand, int questionId, string? text, long seq) =>
        Exec("""
            INSERT INTO answers(cand, qid, text, seq, synced) VALUES($c, $q, $t, $s, 0)
            ON CONFLICT(cand, qid) DO UPDATE SET text = excluded.text, seq = excluded.seq, synced = 0
            """, ("$c", cand), ("$q", questionId), ("$t", (object?)text ?? DBNull.Value), ("$s", seq));

    // Chỉ đánh dấu khi seq lưu vẫn đúng seq đã gửi — đáp án sửa trong lúc gửi vẫn chưa đồng bộ.
    public void MarkSynced(long cand, int questionId, long seq) =>
        Exec("UPDATE answers SET synced = 1 WHERE cand = $c AND qid = $q AND seq = $s", ("$c", cand), ("$q", questionId), ("$s", seq));

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_cs);
        c.Open();
        return c;
    }

    private static SqliteCommand Cmd(SqliteConnection c, string sql, params (string Name, object Value)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // Values are bound by name; Upsert passes DBNull.Value for a null text so the column
        // stores NULL.
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        return cmd;
    }

    private void Exec(string sql, params (string, object)[] args)
    {
        using var c = Open();
        using var cmd = Cmd(c, sql, args);
        cmd.ExecuteNonQuery();
    }

    private IReadOnlyList<Row> Query(string sql, long cand)
    {
        using var c = Open();
        // Query binds only $c, so its SQL may use no other parameter.
        using var cmd = Cmd(c, sql, ("$c", cand));
        using var r = cmd.ExecuteReader();
        var rows = new List<Row>();
        while (r.Read()) rows.Add(new Row(r.GetInt32(0), r.IsDBNull(1) ? null : r.GetString(1), r.GetInt64(2)));
        return rows;
    }
}
