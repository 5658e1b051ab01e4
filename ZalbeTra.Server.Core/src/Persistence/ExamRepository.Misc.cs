/*
 * Management and import writes over SQLite through Dapper: editing subject and test settings,
 * saving hand-entered essay scores, deleting a subject, and creating or updating students and
 * candidates. Every writing method takes WriteLockAsync before opening a connection, so those
 * writes run one after another. The statistics query opens its own connection from
 * _connectionString and takes no lock. Student and candidate ids are chosen as MAX(id)+1 inside
 * the locked call, and the import methods wrap that lookup and the insert in a single transaction
 * that is committed at the end.
 */
using Dapper;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository
{
    // ────── quản lý & dashboard (server-side) ──────

    /// <summary>Thống kê học sinh cho trang quản lý: số bài thi (candidate) + có mật khẩu + mật khẩu kiểu
    /// trực tuyến (pbkdf2) + ngày sinh.</summary>
    public async Task<IReadOnlyList<StudentStatRow>> GetStudentsWithStatsAsync(CancellationToken ct = default)
    {
        // A plain read: it opens a connection directly instead of through OpenAsync and does not
        // wait for the write lock.
        await using var read = new Microsoft.Data.Sqlite.SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        // The LEFT JOIN keeps students with no candidate rows, and COUNT(c.id) ignores the NULLs,
        // so they get 0. pw_online compares the first 7 or 15 characters with the two pbkdf2
        // prefixes. A NULL password makes that whole expression NULL, while has_pw is then plainly
        // 0.
        var q = await read.QueryAsync(@"SELECT st.id AS id, st.code AS code, st.full_name AS name, st.birthday AS birthday,
       (st.password IS NOT NULL AND st.password <> '') AS has_pw,
       (substr(st.password, 1, 7) = 'pbkdf2$' OR substr(st.password, 1, 15) = '$pbkdf2-sha256$') AS pw_online,
       COUNT(c.id) AS subj_count
FROM student st
LEFT JOIN candidate c ON c.student_id = st.id
GROUP BY st.id, st.code, st.full_name, st.birthday, st.password
ORDER BY st.code;");
        var list = new List<StudentStatRow>();
        // SQLite returns integers as long, hence the (int)(long) casts. pw_online is read as long?
        // so its NULL case becomes false, and a NULL full_name becomes "".
        foreach (var r in q)
            list.Add(new StudentStatRow((int)(long)r.id, (string)r.code, (string)r.name ?? "", (int)(long)r.subj_count,
                (long)r.has_pw != 0, (string)r.birthday, ((long?)r.pw_online).GetValueOrDefault() != 0));
        return list;
    }

    /// <summary>Sửa cấu hình thi của 1 môn (đợt thi).</summary>
    public async Task UpdateSubjectConfigAsync(int id, string title, int timeMode, int durationSec, string? latestJoinUtc, bool kioskMode, CancellationToken ct = default)
    {
        // The lock is taken before the connection opens and is held until the method returns.
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        // kioskMode is stored as 1 or 0, and a null latestJoinUtc writes NULL. An id with no
        // matching row changes nothing and raises no error.
        await c.ExecuteAsync("UPDATE subject SET title=@t, time_mode=@tm, duration_sec=@d, latest_join_utc=@lj, kiosk_mode=@km WHERE id=@id;",
            new { id, t = title, tm = timeMode, d = durationSec, lj = latestJoinUtc, km = kioskMode ? 1 : 0 });
    }

    /// <summary>Nhập điểm thi tự luận chấm tay (manual_score) theo danh sách (candidate_id, question_id, điểm).</summary>
    public async Task SaveManualScoresAsync(IReadOnlyList<(long CandidateId, int QuestionId, double? Score)> marks, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        // A null score removes the mark. Any other value is upserted, for example (5, 12, 7.5)
        // inserts a row or overwrites the score already stored for candidate 5 and question 12.
        // The ON CONFLICT target needs a unique key on (candidate_id, question_id).
        foreach (var (cid, qid, score) in marks)
        {
            if (score is null)
                await c.ExecuteAsync("DELETE FROM manual_score WHERE candidate_id=@candidate AND question_id=@question;",
                    new { candidate = cid, question = qid }, tx);
            else
                await c.ExecuteAsync(
                    "INSERT INTO manual_score(candidate_id,question_id,score) VALUES(@candidate,@question,@score) " +
                    "ON CONFLICT(candidate_id,question_id) DO UPDATE SET score=excluded.score;",
                    new { candidate = cid, question = qid, score }, tx);
        }
        // All marks in the list are committed together in one commit; an empty list commits an
        // empty transaction.
        await tx.CommitAsync(ct);
    }

    /// <summary>Cho/chặn in bài tự luận (auto_print);
    /// null = xoá ghi đè (dùng mặc định toàn cục).</summary>
    public async Task UpdateSubjectAutoPrintAsync(int id, bool? autoPrint, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        // Three states map to three stored values: true becomes 1, false becomes 0, and null
        // becomes NULL.
        await c.ExecuteAsync("UPDATE subject SET auto_print=@a WHERE id=@id;",
            new { id, a = autoPrint.HasValue ? (autoPrint.Value ? 1 : 0) : (int?)null });
    }

    /// <summary>Giới hạn app cho phép khi thi (subject.allowed_apps).</summary>
    public async Task UpdateSubjectAllowedAppsAsync(int id, string allowedApps, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await c.ExecuteAsync("UPDATE subject SET allowed_apps=@a WHERE id=@id;",
            new { id, a = allowedApps });
    }

    /// <summary>Bố cục kiosk (subject.display_mode).</summary>
    public async Task UpdateSubjectLayoutAsync(int id, int layout, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        // The layout value is stored in the display_mode column as given.
        await c.ExecuteAsync("UPDATE subject SET display_mode=@dm WHERE id=@id;", new { id, dm = layout });
    }

    /// <summary>
    /// Changes only duration_sec and leaves the other subject settings that
    /// UpdateSubjectConfigAsync writes untouched.
    /// </summary>
    public async Task SetSubjectDurationAsync(int id, int durationSec, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await c.ExecuteAsync("UPDATE subject SET duration_sec=@d WHERE id=@id;", new { id, d = durationSec });
    }

    /// <summary>Cấu hình giờ cho test gốc: timing_scope, part_times (rỗng = null), question_sec giây/câu.</summary>
    public async Task UpdateTestTimingAsync(int rootTestId, int scope, string? partTimes, int questionSec, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        // A partTimes value that is empty or only whitespace is stored as NULL rather than as an
        // empty string.
        await c.ExecuteAsync("UPDATE test SET timing_scope=@sc, part_times=@pt, question_sec=@qs WHERE id=@id;",
            new { id = rootTestId, sc = scope, pt = string.IsNullOrWhiteSpace(partTimes) ? null : partTimes, qs = questionSec });
    }

    /// <summary>Xoá đợt thi + thí sinh & lịch gắn kèm.</summary>
    public async Task DeleteSubjectAsync(int id, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        // The candidate and schedule rows for the subject are deleted before the subject row
        // itself, all in one command text.
        await c.ExecuteAsync(
            "DELETE FROM candidate WHERE subject_id=@id; DELETE FROM schedule WHERE subject_id=@id; DELETE FROM subject WHERE id=@id;", new { id });
    }

    // ────── học sinh & thí sinh ──────

    /// <summary>Tạo/tìm học sinh theo mã. Trả id student.</summary>
    private static async Task<int> EnsureStudentAsync(Microsoft.Data.Sqlite.SqliteConnection c,
        string code, string? name, Microsoft.Data.Sqlite.SqliteTransaction? tx = null)
    {
        // An existing student is returned as found, and its name is not updated here, unlike in
        // UpsertStudentAsync.
        var id = await c.ExecuteScalarAsync<int?>("SELECT id FROM student WHERE code=@code;", new { code }, tx);
        if (id.HasValue) return id.Value;
        // On an empty table this yields 1. Two callers would pick the same id if both ran this
        // before either inserted, which the caller's write lock and transaction prevent.
        var nid = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM student;", transaction: tx);
        await c.ExecuteAsync("INSERT INTO student(id,code,full_name) VALUES(@id,@code,@name);", new { id = nid, code, name }, tx);
        return nid;
    }

    /// <summary>Import thí sinh vào đợt + test, đồng bộ student theo mã.</summary>
    public async Task<long> InsertCandidateAsync(int subjectId, int testId, string sbd, string? fullName,
        string? studentCode, int? roomId, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // A blank studentCode falls back to the sbd. For example, studentCode " " with sbd "A01"
        // links the candidate to the student with code "A01".
        var stu = await EnsureStudentAsync(c, string.IsNullOrWhiteSpace(studentCode) ? sbd : studentCode!, fullName, tx);
        // The candidate id is chosen the same way, MAX+1 within the same transaction, and is
        // returned to the caller.
        var id = await c.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(id),0)+1 FROM candidate;", transaction: tx);
        // A new candidate always starts with status 'NotLogin'.
        await c.ExecuteAsync(
            "INSERT INTO candidate(id,sbd,full_name,subject_id,test_id,status,room_id,student_id) " +
            "VALUES(@id,@sbd,@name,@sid,@tid,'NotLogin',@room,@stu);",
            new { id, sbd, name = fullName, sid = subjectId, tid = testId, room = roomId, stu }, tx);
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// All three columns are overwritten, so passing null for sbd, fullName or roomId writes NULL
    /// rather than keeping the old value.
    /// </summary>
    public async Task UpdateCandidateAsync(long id, string? sbd, string? fullName, int? roomId, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await c.ExecuteAsync("UPDATE candidate SET sbd=@sbd, full_name=@name, room_id=@room WHERE id=@id;",
            new { id, sbd, name = fullName, room = roomId });
    }

    /// <summary>Thêm/sửa học sinh theo mã (tên + birthday).</summary>
    private static async Task<int> UpsertStudentAsync(Microsoft.Data.Sqlite.SqliteConnection c,
        string code, string? name, string? birthday, Microsoft.Data.Sqlite.SqliteTransaction? tx = null)
    {
        // When the code already exists, both full_name and birthday are overwritten, including
        // with NULL.
        var id = await c.ExecuteScalarAsync<int?>("SELECT id FROM student WHERE code=@code;", new { code }, tx);
        if (id.HasValue)
        {
            await c.ExecuteAsync("UPDATE student SET full_name=@n, birthday=@b WHERE id=@id;",
                new { id = id.Value, n = name, b = birthday }, tx);
            return id.Value;
        }
        var nid = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM student;", transaction: tx);
        await c.ExecuteAsync("INSERT INTO student(id,code,full_name,birthday) VALUES(@id,@code,@name,@b);",
            new { id = nid, code, name, b = birthday }, tx);
        return nid;
    }

    /// <summary>Import thí sinh đủ trường vào đợt + bài + slot, đồng bộ student (tên + birthday theo mã).</summary>
    public async Task<long> InsertCandidateFullAsync(int subjectId, int testId, string sbd, string? fullName,
        string? code, string? birthday, int? roomId, int? slotId, string? gender = null, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await c.BeginTransactionAsync(ct);
        // Same fallback as InsertCandidateAsync, but this path also refreshes the name and
        // birthday of an existing student.
        var stu = await UpsertStudentAsync(c, string.IsNullOrWhiteSpace(code) ? sbd : code!, fullName, birthday, tx);
        if (gender != null)  // truyền '' = xoá giới tính, không bỏ qua
            await c.ExecuteAsync("UPDATE student SET gender=@g WHERE id=@stu;", new { g = gender, stu }, tx);
        var id = await c.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(id),0)+1 FROM candidate;", transaction: tx);
        // Same insert as InsertCandidateAsync plus slot_id, which may be NULL.
        await c.ExecuteAsync(
            "INSERT INTO candidate(id,sbd,full_name,subject_id,test_id,status,room_id,slot_id,student_id) " +
            "VALUES(@id,@sbd,@name,@sid,@tid,'NotLogin',@room,@slot,@stu);",
            new { id, sbd, name = fullName, sid = subjectId, tid = testId, room = roomId, slot = slotId, stu }, tx);
        await tx.CommitAsync(ct);
        return id;
    }
}
