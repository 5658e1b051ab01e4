/*
 * Reads and writes the candidate, student, room and slot tables of an SQLite database through
 * Dapper: full edits of one candidate with its linked student, bulk changes keyed by candidate id,
 * per-code student field updates, password generation, and room and slot insert and delete. Each
 * public method does all its work inside the scope returned by WriteLockAsync and opens its own
 * connection with OpenAsync, disposing it before the scope ends. Edits that must land together run
 * in one SqliteTransaction committed last. Most other methods send single statements that commit
 * on their own. A candidate reaches its student through candidate.student_id, which several
 * methods follow with a subquery.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ZalbeTra.Server.Core.Persistence
{
    /// <summary>
    /// Repository của Server: toàn bộ người thi, phiên làm bài, điểm chấm tập trung về đây.
    /// </summary>
    public sealed partial class ExamRepository : IDisposable
    {
        /// <summary>
        /// Writes the candidate fields, then updates the linked student or creates and links one.
        /// Passing testId 0 or less keeps the current test_id. A blank code falls back to sbd, so
        /// code "" with sbd "A01" gives the student code "A01".
        /// </summary>
        public async Task UpdateCandidateFullAsync(long id, string sbd,
            string fullName, string code, string birthday,
            int? roomId, int? slotId, int testId, string? gender = null, CancellationToken ct = default)
        {
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            // The candidate update and the student update or link share this transaction, so if an
            // exception skips CommitAsync, disposing the uncommitted transaction rolls both back.
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            await c.ExecuteAsync(
                "UPDATE candidate SET sbd=@sbd, full_name=@name, room_id=@room, slot_id=@slot, test_id=CASE WHEN @tid>0 THEN @tid ELSE test_id END WHERE id=@id;",
                new { id, sbd, name = fullName, room = roomId, slot = slotId, tid = testId }, tx);
            // Read inside the same transaction, after the candidate update, so it sees the current
            // link.
            var stu = await c.ExecuteScalarAsync<int?>("SELECT student_id FROM candidate WHERE id=@id;", new { id }, tx);
            if (stu.HasValue)
            {
                await c.ExecuteAsync(
                    "UPDATE student SET code=@code, full_name=@name, birthday=@b WHERE id=@sid;",
                    new { sid = stu.Value, code = string.IsNullOrWhiteSpace(code) ? sbd : code, name = fullName, b = birthday }, tx);
                // Giới tính chỉ cập nhật khi thực sự được gửi (null=không đụng).
                if (gender != null)
                    await c.ExecuteAsync(
                        "UPDATE student SET gender=@g WHERE id=@sid;",
                        new { sid = stu.Value, g = gender }, tx);
            }
            else
            {
                // Runs on the same connection and transaction. The returned id is stored in
                // candidate.student_id below, so the next edit of this candidate takes the update
                // branch instead.
                var newStu = await UpsertStudentAsync(c,
                    string.IsNullOrWhiteSpace(code) ? sbd : code, fullName, birthday, tx);
                // Same rule as the update branch: a null gender leaves the column as it is.
                if (gender != null)
                    await c.ExecuteAsync("UPDATE student SET gender=@g WHERE id=@stu;",
                        new { g = gender, stu = newStu }, tx);
                await c.ExecuteAsync("UPDATE candidate SET student_id=@stu WHERE id=@id;",
                    new { id, stu = newStu }, tx);
            }
            await tx.CommitAsync(ct);
            } // WriteLock
        }

        public async Task DeleteCandidatesAsync(IReadOnlyList<long> ids, CancellationToken ct = default)
        {
            if (ids.Count == 0) return;
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            await c.ExecuteAsync("DELETE FROM candidate WHERE id IN @ids;", new { ids });
            }
        }

        /// <summary>Xóa bài làm (câu trả lời/điểm chấm tay) nhưng GIỮ thí sinh → chưa thi, để thi lại.</summary>
        public async Task ClearCandidateAttemptAsync(long id, CancellationToken ct = default)
        {
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            // These three statements run without a transaction, so each one commits on its own.
            await c.ExecuteAsync("DELETE FROM candidate_answer WHERE candidate_id=@id;", new { id });
            // Xóa điểm chấm tay để thi lại chấm lại từ đầu hoàn toàn.
            await c.ExecuteAsync("DELETE FROM manual_score WHERE candidate_id=@id;", new { id });
            // Puts the candidate back to the state before login: status NotLogin, times and scores
            // NULL, and penalty reset to 0.
            await c.ExecuteAsync(
                "UPDATE candidate SET status='NotLogin', start_utc=NULL, finished_utc=NULL, total_score=NULL, raw_score=NULL, raw_max=NULL, percent=NULL, penalty=0, penalty_reason=NULL WHERE id=@id;",
                new { id });
            }
        }

        /// <summary>
        /// A null roomId clears the room of every listed candidate.
        /// </summary>
        public async Task AssignRoomAsync(IReadOnlyList<long> ids, int? roomId, CancellationToken ct = default)
        {
            if (ids.Count == 0) return;
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            await c.ExecuteAsync("UPDATE candidate SET room_id=@room WHERE id IN @ids;", new { ids, room = roomId });
            }
        }

        /// <summary>
        /// Unlike UpdateCandidateFullAsync, testId is written as given, including 0.
        /// </summary>
        public async Task SetCandidatesTestAsync(IReadOnlyList<long> ids, int testId, CancellationToken ct = default)
        {
            if (ids.Count == 0) return;
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            await c.ExecuteAsync("UPDATE candidate SET test_id=@t WHERE id IN @ids;", new { ids, t = testId });
            }
        }

        /// <summary>
        /// Null or empty passwords are stored as NULL. The subquery skips candidates with no linked
        /// student.
        /// </summary>
        public async Task SetPasswordForCandidatesAsync(IReadOnlyList<long> ids, string? password, CancellationToken ct = default)
        {
            if (ids.Count == 0) return;
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            await c.ExecuteAsync("UPDATE student SET password=@p WHERE id IN (SELECT student_id FROM candidate WHERE id IN @ids AND student_id IS NOT NULL);", new { ids, p = string.IsNullOrEmpty(password) ? null : password });
            }
        }

        /// <summary>
        /// Copies each linked student's own code column into its password column, inside SQLite.
        /// </summary>
        public async Task SetPasswordToCodeForCandidatesAsync(IReadOnlyList<long> ids, CancellationToken ct = default)
        {
            if (ids.Count == 0) return;
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            await c.ExecuteAsync("UPDATE student SET password=code WHERE id IN (SELECT student_id FROM candidate WHERE id IN @ids AND student_id IS NOT NULL);", new { ids });
            }
        }

        /// <summary>
        /// Matches students by code, so a code with no student changes nothing. If a code appears
        /// twice, the later item wins because items are applied in order in one transaction.
        /// </summary>
        public async Task SetStudentBirthdaysAsync(IReadOnlyList<(string code, string? birthday)> items, CancellationToken ct = default)
        {
            if (items.Count == 0) return;
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            foreach (var (code, birthday) in items)
                await c.ExecuteAsync("UPDATE student SET birthday=@b WHERE code=@code;", new { code, b = birthday }, tx);
            await tx.CommitAsync(ct);
            }
        }

        /// <summary>
        /// Same per-code pattern as SetStudentBirthdaysAsync. A null password is written as NULL.
        /// </summary>
        public async Task SetStudentPasswordsAsync(IReadOnlyList<(string code, string? password)> items, CancellationToken ct = default)
        {
            if (items.Count == 0) return;
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            foreach (var (code, password) in items)
                await c.ExecuteAsync("UPDATE student SET password=@p WHERE code=@code;", new { code, p = password }, tx);
            await tx.CommitAsync(ct);
            }
        }

        /// <summary>
        /// Same per-code pattern. A null gender is written as NULL here, unlike in
        /// UpdateCandidateFullAsync.
        /// </summary>
        public async Task SetStudentGendersAsync(IReadOnlyList<(string code, string? gender)> items, CancellationToken ct = default)
        {
            if (items.Count == 0) return;
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            foreach (var (code, gender) in items)
                await c.ExecuteAsync("UPDATE student SET gender=@g WHERE code=@code;", new { code, g = gender }, tx);
            await tx.CommitAsync(ct);
            }
        }

        /// <summary>
        /// Picks targets by priority: non-empty candidateIds first, then non-empty studentIds,
        /// otherwise every student. It then sets passwords by mode and returns how many rows it
        /// updated. The target query runs before the transaction begins.
        /// </summary>
        public async Task<int> ApplyPasswordModeAsync(
            PasswordMode mode, string? fixedValue, int randomLength, bool overwrite,
            IReadOnlyList<int>? studentIds = null, IReadOnlyList<long>? candidateIds = null, CancellationToken ct = default)
        {
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            IEnumerable<dynamic> targets;
            if (candidateIds is { Count: > 0 })
                targets = await c.QueryAsync(
                    "SELECT id, code, birthday, password FROM student WHERE id IN (SELECT student_id FROM candidate WHERE id IN @ids AND student_id IS NOT NULL);",
                    new { ids = candidateIds });
            else if (studentIds is { Count: > 0 })
                targets = await c.QueryAsync("SELECT id, code, birthday, password FROM student WHERE id IN @ids;", new { ids = studentIds });
            else
                targets = await c.QueryAsync("SELECT id, code, birthday, password FROM student;");

            // A randomLength of 0 or less means 6 characters.
            var len = randomLength <= 0 ? 6 : randomLength;
            int n = 0;

            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            foreach (var r in targets)
            {
                // SQLite returns integer columns as long, so the id is unboxed as long before
                // narrowing to int.
                int id = (int)(long)r.id;
                string? code = (string?)r.code;
                string? birthday = (string?)r.birthday;
                string? cur = (string?)r.password;
                // With overwrite false, a student who already has a non-empty password is skipped
                // and not counted.
                if (!overwrite && !string.IsNullOrEmpty(cur)) continue; // giữ mật khẩu đã có

                // Fixed ignores code and birthday. Code reuses the student code. Birthday depends
                // on FormatBirthday. Random draws a fresh value per student.
                string? newPass = mode switch
                {
                    PasswordMode.Fixed => string.IsNullOrEmpty(fixedValue) ? null : fixedValue,
                    PasswordMode.Code => code,
                    PasswordMode.Birthday => FormatBirthday(birthday),
                    PasswordMode.Random => RandomPassword(len),
                    _ => null
                };
                // Null or empty results skip the row without counting it. Examples are Fixed with
                // an empty fixedValue, Code with a null code, an unusable birthday, or an unlisted
                // mode.
                if (string.IsNullOrEmpty(newPass)) continue;

                await c.ExecuteAsync("UPDATE student SET password=@p WHERE id=@id;", new { id, p = newPass }, tx);
                n++;
            }
            await tx.CommitAsync(ct);
            return n;
            } // WriteLock
        }

        /// <summary>
        /// Tries vi-VN parsing first, then the invariant culture, and formats a hit as ddMMyyyy.
        /// For example, "5/3/2008" parses day-first under vi-VN and becomes "05032008".
        /// </summary>
        private static string? FormatBirthday(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Thử parse ngày theo culture vi-VN (thường là dd/MM/yyyy).
            if (DateTime.TryParse(raw, System.Globalization.CultureInfo.GetCultureInfo("vi-VN"),
                                  System.Globalization.DateTimeStyles.None, out var d) ||
                DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.None, out d))
                return d.ToString("ddMMyyyy");
            // Fallback: bóc chữ số, nối lại.
            var digits = new System.Text.StringBuilder();
            // A string neither culture parses is reduced to its digits. The result is kept only if
            // at least 4 digits remain, otherwise null is returned, so the caller skips that
            // student.
            foreach (var ch in raw) if (char.IsDigit(ch)) digits.Append(ch);
            return digits.Length >= 4 ? digits.ToString() : null;
        }

        /// <summary>
        /// Builds len characters, each drawn on its own from the alphabet below with the
        /// cryptographic RandomNumberGenerator.GetInt32, uniform over the alphabet length.
        /// </summary>
        private static string RandomPassword(int len)
        {
            const string chars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz"; // bỏ ký tự dễ nhầm
            var chArr = new char[len];
            for (int i = 0; i < len; i++) chArr[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            return new string(chArr);
        }

        /// <summary>
        /// The id is the current maximum plus 1, or 1 on an empty table, so ids 1, 2, 5 give 6. The
        /// select and insert are separate statements inside the write-lock scope. The new id is
        /// returned.
        /// </summary>
        public async Task<int> InsertRoomAsync(string name, int capacity, string? password, int rows = 0, int cols = 0, string? layout = null, CancellationToken ct = default)
        {
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            var id = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM room;");
            await c.ExecuteAsync("INSERT INTO room(id,name,capacity,password,rows,cols,layout) VALUES(@id,@n,@cap,@p,@r,@cl,@lay);",
                new { id, n = name, cap = capacity, p = password, r = rows, cl = cols, lay = layout });
            return id;
            }
        }

        /// <summary>
        /// Changes only name, capacity and password. Rows, cols and layout set at insert are left
        /// as they were.
        /// </summary>
        public async Task UpdateRoomAsync(int id, string name, int capacity, string? password, CancellationToken ct = default)
        {
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            await c.ExecuteAsync("UPDATE room SET name=@n, capacity=@cap, password=@p WHERE id=@id;",
                new { id, n = name, cap = capacity, p = password });
            }
        }

        /// <summary>
        /// Sent as one batch with no explicit transaction. Candidates are detached and their
        /// schedule rows deleted before the room row goes.
        /// </summary>
        public async Task DeleteRoomAsync(int id, CancellationToken ct = default)
        {
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            await c.ExecuteAsync("UPDATE candidate SET room_id=NULL WHERE room_id=@id; DELETE FROM schedule WHERE room_id=@id; DELETE FROM room WHERE id=@id;", new { id });
            }
        }

        /// <summary>
        /// Takes its id the same way as InsertRoomAsync. The date and time strings are stored
        /// exactly as passed.
        /// </summary>
        public async Task<int> InsertSlotAsync(string name, string date, string time, CancellationToken ct = default)
        {
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            var id = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM slot;");
            await c.ExecuteAsync("INSERT INTO slot(id,name,slot_date,slot_time) VALUES(@id,@n,@d,@t);", new { id, n = name, d = date, t = time });
            return id;
            }
        }

        public async Task DeleteSlotAsync(int id, CancellationToken ct = default)
        {
            using (await WriteLockAsync(ct)) {
            await using var c = await OpenAsync(ct);
            // Candidates are unlinked and schedule and test_slot rows go first, then the slot they reference.
            await c.ExecuteAsync("UPDATE candidate SET slot_id=NULL WHERE slot_id=@id; DELETE FROM schedule WHERE slot_id=@id; DELETE FROM test_slot WHERE slot_id=@id; DELETE FROM slot WHERE id=@id;", new { id });
            }
        }
    }
}
