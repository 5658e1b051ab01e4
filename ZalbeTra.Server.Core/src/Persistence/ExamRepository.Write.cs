/*
 * Writes to the exam SQLite database: it seeds a synthetic question bank, imports an exam package
 * in one go, and applies small admin edits to subjects and student passwords. Every writer first
 * takes WriteLockAsync, so writes never overlap. The seed and the import run their bulk inserts on
 * the shared _writeConn inside one transaction, and both act only while the subject table is still
 * empty. The smaller edits each open their own short-lived connection through OpenAsync.
 * _writeConn must have been set up before the bulk paths are called, or they throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using ZalbeTra.Server.Core.Packaging;

namespace ZalbeTra.Server.Core.Persistence;

// ── C.3.1 Ghi: import gói đề (nguyên tử) + seed nạp tải ───────────────────────
public partial class ExamRepository
{
    // ── Seed nạp tải: dựng ngân hàng tự sinh một lần (đo với CSDL thật) ───────
    public async Task SeedLoadAsync(int subjectCount, int perSubject, CancellationToken ct = default)
    {
        if (_writeConn is null) throw new InvalidOperationException("Chưa InitializeAsync.");
        using (await WriteLockAsync(ct))
        {
            // The emptiness check sits inside the write lock, so two callers cannot both see zero
            // subjects and seed twice; a second call simply returns.
            if (await CountSubjectsAsync(ct) > 0) return; // chỉ seed khi còn trống
            // If anything throws before CommitAsync, disposing the uncommitted SqliteTransaction
            // in finally rolls every insert back, so a partial seed is never left behind.
            var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
            try
            {
                // Môn: id 1..K (Testing, thời giờ 30').
                await _writeConn.ExecuteAsync(
                    "INSERT INTO subject (id,title,time_mode,duration_sec,status) VALUES (@Id,@Title,0,1800,'Testing');",
                    Enumerable.Range(1, subjectCount).Select(s => new { Id = s, Title = $"Môn {s}" }), tx);
                // Đề mẫu dùng chung + câu hỏi (một bộ: SC/MC/MR/FB/TF).
                await _writeConn.ExecuteAsync(@"INSERT INTO test (id, code) VALUES (1, 'A01');
INSERT INTO question (id, type, html, score, allowed_choices) VALUES
  (1, 0, '2 + 2 = 4 ?', 1, 0), (2, 1, 'Thủ đô Việt Nam?', 1, 0),
  (3, 2, 'Chọn số chẵn:', 2, 3), (4, 3, '5 × 3 = ?', 1, 0),
  (5, 7, 'Màu của lá?', 1, 0);
INSERT INTO answer (id, question_id, html, display_index, is_corrected) VALUES
  (1,1,'Đúng',0,1),(2,1,'Sai',1,0),
  (3,2,'Hà Nội',0,1),(4,2,'TP.HCM',1,0),(5,2,'Huế',2,0),
  (6,3,'2',0,1),(7,3,'3',1,0),(8,3,'4',2,1),(9,3,'5',3,0),
  (10,4,'15',0,1),(11,4,'mười lăm',1,1),
  (12,5,'Xanh',0,1),(13,5,'Đỏ',1,0);
INSERT INTO test_question (test_id, question_id, display_index) VALUES
  (1,1,0),(1,2,1),(1,3,2),(1,4,3),(1,5,4);", transaction: tx);
                // Phòng + suất.
                await _writeConn.ExecuteAsync(
                    @"INSERT INTO room (id,name,capacity,password) VALUES (1,'Phòng A1',40,'A1-2601'),(2,'Phòng A2',40,'A2-2602');
INSERT INTO slot (id,name,slot_date,slot_time) VALUES (1,'Ca sáng',NULL,'08:00');", transaction: tx);
                // Học sinh + ghi danh: mỗi HS thi đủ K môn (thí sinh K × perSubject).
                var stuCount = perSubject;
                // Dapper runs this INSERT once for each element of the sequence, all inside tx.
                await _writeConn.ExecuteAsync(
                    "INSERT INTO student (id,code,full_name) VALUES (@Id,@Code,@Name);",
                    Enumerable.Range(1, stuCount).Select(i => new { Id = i, Code = $"HS{i:D3}", Name = $"Học sinh {i}" }), tx);
                // Thí sinh: chỉ gán phòng (xen kẽ phòng 1 và 2 theo thứ tự thí sinh) — KHÔNG gán suất
                // (admin xếp suất qua ảnh sơ đồ phòng). Đa suất dự trù trong DB, tải dùng 1 suất.
                var candRows = new List<object>();
                // Candidate ids and SBD numbers run on across every student × subject pair, so
                // there are stuCount × subjectCount candidates in all.
                var cid = 1;
                for (var i = 1; i <= stuCount; i++)
                    for (var s = 1; s <= subjectCount; s++)
                    {
                        // The room alternates by candidate id, not by student. With 3 subjects and
                        // 2 students, student 1 gets cids 1–3 in rooms 1,2,1 and student 2 gets
                        // cids 4–6 in rooms 2,1,2; slot_id is left unset.
                        candRows.Add(new { Id = (long)cid, Sbd = $"SV{cid:D4}", Name = $"Học sinh {i}", SubjectId = s, StudentId = i, RoomId = (cid - 1) % 2 + 1 });
                        cid++;
                    }
                    
                // Every seeded candidate points at the single sample test 1 and starts in status
                // 'NotLogin'.
                await _writeConn.ExecuteAsync(
                    "INSERT INTO candidate (id,sbd,full_name,subject_id,test_id,status,student_id,room_id) VALUES (@Id,@Sbd,@Name,@SubjectId,1,'NotLogin',@StudentId,@RoomId);", candRows, tx);
                await tx.CommitAsync(ct);
            }
            finally { await tx.DisposeAsync(); }
        }
    }

    // ── Import gói đề: một giao dịch; kỳ thi mới phải trống ──────────────────
    public async Task WritePackageAsync(PackageData data, CancellationToken ct = default)
    {
        if (_writeConn is null) throw new InvalidOperationException("Chưa InitializeAsync.");
        using (await WriteLockAsync(ct))
        {
            // Unlike the seed, a non-empty database is an error here, so a package can only be
            // loaded into a blank exam.
            if (await CountSubjectsAsync(ct) > 0)
                throw new InvalidOperationException("Kỳ thi đã có môn — gói kỳ thi chỉ nạp vào một kỳ thi mới (trống).");
            var tx = (SqliteTransaction)await _writeConn.BeginTransactionAsync(ct);
            try
            {
                await _writeConn.ExecuteAsync(
                    @"INSERT INTO subject (id,title,time_mode,duration_sec,scheduled_start_utc,scheduled_end_utc,status,extra_seconds,latest_join_utc) VALUES (@Id,@Title,@TimeMode,@DurationSec,@Start,@End,@Status,@ExtraSec,@LatestJoin);",
                    data.Subjects, tx);
                await _writeConn.ExecuteAsync(
                    "INSERT INTO room (id,name,capacity,password) VALUES (@Id,@Name,@Capacity,@Password);", data.Rooms, tx);
                // Tests are inserted bare first and only then updated. That way every test row
                // already exists before any parent_id is set, even when a parent comes later in
                // data.Tests.
                await _writeConn.ExecuteAsync(
                    "INSERT INTO test (id,code) VALUES (@Id,'');", data.Tests, tx);
                await _writeConn.ExecuteAsync(
                    "UPDATE test SET subject_id=@SubjectId, name=@Name, parent_id=@ParentId WHERE id=@Id;", data.Tests, tx);
                // Quan hệ N-N đề–câu, rồi câu hỏi.
                var tqRows = data.Tests.SelectMany(t => t.QuestionIds.Select((qid, i) => new { TestId = t.Id, QuestionId = qid, DisplayIndex = i })).ToList();
                // display_index is each question's position in the test's QuestionIds list; for
                // example, [7,3,9] gives (7,0),(3,1),(9,2).
                await _writeConn.ExecuteAsync(
                    "INSERT INTO test_question (test_id,question_id,display_index) VALUES (@TestId,@QuestionId,@DisplayIndex);", tqRows, tx);
                await _writeConn.ExecuteAsync(
                    "INSERT INTO question (id,type,html,score,allowed_choices,parent_id) VALUES (@Id,@Type,@Html,@Score,@AllowedChoices,@ParentId);", data.Questions, tx);
                // Answers are flattened out of their questions, each keeping its owner's id, and
                // the booleans become 0/1 integers for SQLite.
                var ansRows = data.Questions.SelectMany(q => q.Answers.Select(a => new { a.Id, QuestionId = q.Id, a.Html, a.DisplayIndex, IsCorrected = a.IsCorrected ? 1 : 0, IsFixed = a.IsFixed ? 1 : 0 })).ToList();
                await _writeConn.ExecuteAsync(
                    "INSERT INTO answer (id,question_id,html,display_index,is_corrected,is_fixed) VALUES (@Id,@QuestionId,@Html,@DisplayIndex,@IsCorrected,@IsFixed);", ansRows, tx);
                // Bảng HS từ gói (thông tin + mật khẩu), rồi thí sinh — giữ studentId gói gửi theo
                // (HS chia sẻ giữa môn), fallback theo mã HS. HS thiếu trong gói (phòng tự sinh) → sinh id mới.
                var codeToStu = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // The package's student list is optional; without it, every candidate is matched
                // only by explicit StudentId or by creating a new student.
                if (data.Students != null && data.Students.Count > 0)
                {
                    await _writeConn.ExecuteAsync(
                        "INSERT INTO student (id,code,full_name,password,birthday,gender) VALUES (@Id,@Code,@FullName,@Password,@Birthday,@Gender);", data.Students, tx);
                    // Codes match without regard to case, and if a code appears twice, the later
                    // student's id wins.
                    foreach (var s in data.Students) codeToStu[s.Code] = s.Id;
                }
                // This is read after the package students are inserted, so newly generated student
                // ids always start above every imported id.
                var nextStu = await _writeConn.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0) FROM student;", transaction: tx);
                var candRows = new List<object>();
                foreach (var c in data.Candidates)
                {
                    int stuId;
                    // A student is resolved in this order: the StudentId the package sends, then a
                    // student whose code equals the candidate's Sbd, then a new student. For
                    // example, with max id 40, an unknown Sbd "X1" becomes student 41. It is added
                    // to the map, so the same Sbd in another subject reuses 41.
                    if (c.StudentId is int sid) stuId = sid;
                    else if (codeToStu.TryGetValue(c.Sbd, out var exist)) stuId = exist;
                    else
                    {
                        stuId = ++nextStu;
                        await _writeConn.ExecuteAsync("INSERT INTO student(id,code,full_name) VALUES(@id,@c,@n);",
                            new { id = stuId, c = c.Sbd, n = c.FullName }, tx);
                        codeToStu[c.Sbd] = stuId;
                    }
                    // Candidate rows are collected here and written in one batch after the loop;
                    // only the new students are inserted one at a time inside it.
                    candRows.Add(new { c.Id, c.Sbd, c.FullName, c.SubjectId, c.TestId, c.RoomId, c.SlotId, Stu = stuId });
                }
                await _writeConn.ExecuteAsync(
                    @"INSERT INTO candidate (id,sbd,full_name,subject_id,test_id,room_id,slot_id,status,student_id) VALUES (@Id,@Sbd,@FullName,@SubjectId,@TestId,@RoomId,@SlotId,'NotLogin',@Stu);", candRows, tx);
                // Subjects, tests, questions, answers, students and candidates all become visible
                // together, or, if anything failed, none of them do.
                await tx.CommitAsync(ct);
            }
            finally { await tx.DisposeAsync(); }
        }
    }

    // Mở một kết nối riêng (đọc/ghi) cho thao tác nhanh không cần giữ _writeConn.
    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        // The caller owns the returned open connection and must dispose it, as the methods below
        // do with await using.
        var c = new SqliteConnection(_connectionString);
        await c.OpenAsync(ct);
        return c;
    }

    // ── admin tạo mới môn (cấu hình thời giờ + điểm) ─────────────────────────
    public async Task<int> InsertSubjectAsync(string title, int timeMode, int durationSec, double maxScore, double passScore, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using var conn = await OpenAsync(ct);
            // The next id is MAX+1, so an empty table gives 1. This runs under the write lock, so
            // writers holding the lock cannot pick the same id.
            var id = await conn.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM subject;");
            // A new subject starts in 'Prepare' with no extra seconds and view_score 1, unlike
            // seeded subjects, which start as 'Testing'.
            await conn.ExecuteAsync(
                "INSERT INTO subject(id,title,time_mode,duration_sec,status,extra_seconds,max_score,pass_score,view_score) VALUES(@id,@t,@tm,@d,'Prepare',0,@max,@pass,1);",
                new { id, t = title, tm = timeMode, d = durationSec, max = maxScore, pass = passScore });
            return id;
        }
    }

    // ── admin cấu hình kết quả trả về (điểm qua môn, mức hiển thị) ────────────
    public async Task UpdateSubjectResultConfigAsync(int id, double passScore, int viewScore, double maxScore, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using var conn = await OpenAsync(ct);
            // An id that matches no row updates nothing and raises no error.
            await conn.ExecuteAsync("UPDATE subject SET pass_score=@pass, view_score=@vs, max_score=@max WHERE id=@id;",
                new { id, pass = passScore, vs = viewScore, max = maxScore });
        }
    }

    // ── công thức điểm: tổng điểm tối đa + quy tắc làm tròn ──────────────────
    public async Task UpdateSubjectScoreFormulaAsync(int id, double maxScore, int roundRule, int roundDigit, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using var conn = await OpenAsync(ct);
            // Only the maximum score and the rounding settings change; the pass score and view
            // level set by UpdateSubjectResultConfigAsync stay as they are.
            await conn.ExecuteAsync("UPDATE subject SET max_score=@max, round_rule=@rule, round_digit=@digit WHERE id=@id;",
                new { id, max = maxScore, rule = roundRule, digit = roundDigit });
        }
    }

    // ── admin đặt mật khẩu đăng nhập một HS ──────────────────────────────────
    public async Task SetStudentPasswordAsync(int studentId, string password, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using var conn = await OpenAsync(ct);
            // An empty or null password is stored as NULL, which counts as "no password" in
            // SetDefaultPasswordsToCodeAsync's non-overwrite filter.
            await conn.ExecuteAsync("UPDATE student SET password=@p WHERE id=@id;", new { id = studentId, p = string.IsNullOrEmpty(password) ? null : password });
        }
    }

    // ── đặt mật khẩu đăng nhập HS = mã HS ────────────────────────────────────
    // overwrite=true: ghi đè mọi HS; false: chỉ HS đang trống/null. Trả số HS bị đặt.
    public async Task<int> SetDefaultPasswordsToCodeAsync(bool overwrite, CancellationToken ct = default)
    {
        using (await WriteLockAsync(ct))
        {
            await using var conn = await OpenAsync(ct);
            // Without overwrite, only students whose password is NULL or an empty string get their
            // code; passwords already set stay unchanged.
            var sql = overwrite
                ? "UPDATE student SET password = code;"
                : "UPDATE student SET password = code WHERE password IS NULL OR password = '';";
            // ExecuteAsync returns the number of rows the UPDATE touched, which is the count of
            // students whose password was set.
            return await conn.ExecuteAsync(sql);
        }
    }
}
