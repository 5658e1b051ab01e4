/*
 * Builds an in-memory ExamCatalog from the exam database and holds two subject settings updates
 * plus small helpers for candidate numbering. LoadCatalogAsync reads every table inside one
 * transaction, in an order where lookups built earlier feed later rows: test_question before test,
 * answer before question, student before candidate. The I, NI, L, D, ND and S converters turn NULL
 * or DBNull into 0 or null, so missing columns never throw while mapping. The settings updates
 * take WriteLockAsync before opening a connection, while both loaders read without it.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using ZalbeTra.Server.Core.Content;
using ZalbeTra.Shared.Exam;
using ZalbeTra.Shared.Time;

namespace ZalbeTra.Server.Core.Persistence;

public sealed partial class ExamRepository
{
    /// <summary>Nạp toàn bộ kỳ thi (môn, đề, câu, đáp án, phần, phòng, ca, lịch, học sinh, thí sinh, điểm chấm tay)
    /// thành một <see cref="ExamCatalog"/> mới — đọc trong một giao dịch để mọi bảng cùng một thời điểm.</summary>
    public async Task<ExamCatalog> LoadCatalogAsync(CancellationToken ct = default)
    {
        // A connection that lives only for this load and is disposed when the method returns.
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        await using var tx = (SqliteTransaction)await read.BeginTransactionAsync(ct);
        // Each Dapper row also implements IDictionary<string, object?>, so columns from SELECT *
        // can be read by name.
        async Task<List<IDictionary<string, object?>>> Rows(string sql) =>
            (await read.QueryAsync(sql, transaction: tx)).Select(r => (IDictionary<string, object?>)r).ToList();
        var cat = new ExamCatalog();

        foreach (var r in await Rows("SELECT * FROM subject ORDER BY id;"))
        {
            var id = I(r["id"]);
            // auto_print keeps three states: NULL gives null, 0 gives false and any other number
            // true, while the other 0/1 flags here read NULL as false. TimeMode and LockdownChecks
            // are cast straight from the stored integers.
            cat.Subjects[id] = new SubjectRecord
            {
                Id = id,
                Title = S(r["title"]) ?? "",
                Time = new SubjectTimeInfo((TimeMode)I(r["time_mode"]), I(r["duration_sec"]),
                    ParseUtc(S(r["scheduled_start_utc"])), ParseUtc(S(r["scheduled_end_utc"])), I(r["extra_seconds"])),
                Status = S(r["status"]) ?? "",
                LatestJoinUtc = ParseUtc(S(r["latest_join_utc"])),
                PassScore = D(r["pass_score"]),
                MaxScore = D(r["max_score"]),
                RoundRule = I(r["round_rule"]),
                RoundDigit = I(r["round_digit"]),
                AutosaveSec = I(r["autosave_sec"]),
                MaxFileMb = I(r["max_file_mb"]),
                ViewScore = I(r["view_score"]),
                DisplayLayout = I(r["display_mode"]),
                PracticalMode = I(r["practical_mode"]) != 0,
                IgnorePatterns = S(r["ignore_patterns"]),
                AllowedApps = S(r["allowed_apps"]),
                AutoPrint = NI(r["auto_print"]) is int ap ? ap != 0 : null,
                KioskMode = I(r["kiosk_mode"]) != 0,
                WrongPenaltyEvery = I(r["wrong_penalty_every"]),
                WrongPenaltyGrouped = I(r["wrong_penalty_grouped"]) != 0,
                LockdownChecks = (LockdownChecks)I(r["lockdown_checks"]),
            };
        }

        // Question ids per test in display_index order, gathered before the test table so each
        // TestPaper can be given its list.
        var questionIds = new Dictionary<int, List<int>>();
        foreach (var r in await Rows("SELECT test_id, question_id FROM test_question ORDER BY test_id, display_index;"))
        {
            var tid = I(r["test_id"]);
            if (!questionIds.TryGetValue(tid, out var l)) questionIds[tid] = l = new List<int>();
            l.Add(I(r["question_id"]));
        }
        foreach (var r in await Rows("SELECT id, code, subject_id, name, parent_id, timing_scope, part_times, question_sec FROM test ORDER BY id;"))
        {
            var id = I(r["id"]);
            // A test with no test_question rows gets an empty list rather than null.
            cat.Tests[id] = new TestPaper(id, questionIds.TryGetValue(id, out var q) ? q : new List<int>());
            // A test whose subject_id is NULL is still in Tests but appears in no TestsBySubject
            // list.
            if (NI(r["subject_id"]) is int sid)
            {
                if (!cat.TestsBySubject.TryGetValue(sid, out var l)) cat.TestsBySubject[sid] = l = new List<int>();
                l.Add(id);
            }
            cat.TestCodes[id] = S(r["code"]) ?? "";
            // The name falls back to the code, and to "" when both are NULL.
            cat.TestNames[id] = S(r["name"]) ?? S(r["code"]) ?? "";
            // parent_id stays nullable, so a test without a parent maps to null, not 0.
            cat.TestParent[id] = NI(r["parent_id"]);
            cat.TestTimings[id] = new TestTimingInfo(I(r["timing_scope"]), S(r["part_times"]), I(r["question_sec"]));
        }
        foreach (var r in await Rows("SELECT * FROM test_part ORDER BY test_id, display_index;"))
        {
            var tid = I(r["test_id"]);
            if (!cat.PartsByTest.TryGetValue(tid, out var l)) cat.PartsByTest[tid] = l = new List<TestPartRecord>();
            l.Add(new TestPartRecord(tid, I(r["display_index"]), S(r["group_key"]) ?? "", S(r["html"]) ?? "", S(r["score"]),
                D(r["duration"]), I(r["question_type"]), I(r["layout_cols"]), I(r["fixed_order"]) != 0));
        }

        // Answers grouped per question in display_index order, with id breaking ties; this must
        // run before questions are read.
        var answers = new Dictionary<int, List<AnswerRecord>>();
        foreach (var r in await Rows("SELECT * FROM answer ORDER BY question_id, display_index, id;"))
        {
            var qid = I(r["question_id"]);
            if (!answers.TryGetValue(qid, out var l)) answers[qid] = l = new List<AnswerRecord>();
            l.Add(new AnswerRecord(I(r["id"]), S(r["html"]) ?? "", I(r["display_index"]), I(r["is_corrected"]) != 0,
                I(r["is_fixed"]) != 0, D(r["score"]), S(r["note"]), NI(r["source_answer_id"]), null, S(r["fill_options"])));
        }
        // Children are kept in id order, the order in which imports and clones insert them.
        foreach (var r in await Rows("SELECT * FROM question ORDER BY id;"))
        {
            var id = I(r["id"]);
            // A question with no answer rows gets an empty list.
            var q = new QuestionRecord(id, (QuestionType)I(r["type"]), S(r["html"]) ?? "", D(r["score"]), I(r["allowed_choices"]),
                NI(r["parent_id"]), answers.TryGetValue(id, out var a) ? a : new List<AnswerRecord>(),
                S(r["code"]), I(r["display_type"]), I(r["child_cols"]), S(r["question_group"]), S(r["note"]),
                NI(r["source_question_id"]), I(r["mix_children"]) != 0, I(r["mixable"]) != 0);
            cat.Questions[id] = q;
            // A question with a parent_id is also added to its parent's child list; the list is
            // keyed by id only, so the parent row does not have to be read first.
            if (q.ParentId is int pid)
            {
                if (!cat.ChildrenByParent.TryGetValue(pid, out var l)) cat.ChildrenByParent[pid] = l = new List<QuestionRecord>();
                l.Add(q);
            }
        }

        // Rooms and slots are keyed by id; schedules and test-slot links are kept as lists in read
        // order.
        foreach (var r in await Rows("SELECT * FROM room ORDER BY id;"))
            cat.Rooms[I(r["id"])] = new RoomRecord
            {
                Id = I(r["id"]), Name = S(r["name"]) ?? "", Capacity = I(r["capacity"]), Password = S(r["password"]),
                Rows = I(r["rows"]), Cols = I(r["cols"]), Layout = S(r["layout"]),
            };
        foreach (var r in await Rows("SELECT * FROM slot ORDER BY id;"))
            cat.Slots[I(r["id"])] = new SlotRecord { Id = I(r["id"]), Name = S(r["name"]) ?? "", SlotDate = S(r["slot_date"]), SlotTime = S(r["slot_time"]) };
        // A NULL slot_id gives SlotId null.
        foreach (var r in await Rows("SELECT * FROM schedule ORDER BY id;"))
            cat.Schedules.Add(new ScheduleRecord
            {
                Id = I(r["id"]), SubjectId = I(r["subject_id"]), RoomId = I(r["room_id"]), SlotId = NI(r["slot_id"]), Password = S(r["password"]),
            });
        foreach (var r in await Rows("SELECT test_id, slot_id FROM test_slot;"))
            cat.TestSlotLinks.Add((I(r["test_id"]), I(r["slot_id"])));

        // Students are read before candidates so each candidate can pick up its student's code.
        foreach (var r in await Rows("SELECT id, code, full_name, password, birthday, gender FROM student ORDER BY id;"))
        {
            var st = new StudentRecord
            {
                Id = I(r["id"]), Code = S(r["code"]) ?? "", FullName = S(r["full_name"]) ?? "",
                Password = S(r["password"]), Birthday = S(r["birthday"]), Gender = S(r["gender"]),
            };
            cat.Students[st.Id] = st;
            // The by-code index uses the trimmed code and keeps the lowest id on a clash, e.g.
            // "A01" and "A01 " both map to "A01" and the first one read wins.
            cat.StudentsByCode.TryAdd(st.Code.Trim(), st);
        }
        // SBD is unique only within a subject; the by-SBD lookup keeps the first subject's candidate.
        foreach (var r in await Rows("SELECT * FROM candidate ORDER BY subject_id, id;"))
        {
            // Status becomes "NotLogin" when NULL, and ND leaves unset score columns as null
            // rather than 0.
            var c = new CandidateRecord
            {
                Id = L(r["id"]), Sbd = S(r["sbd"]) ?? "", FullName = S(r["full_name"]) ?? "",
                SubjectId = I(r["subject_id"]), TestId = I(r["test_id"]), Status = S(r["status"]) ?? "NotLogin",
                StartUtc = ParseUtc(S(r["start_utc"])), FinishedUtc = ParseUtc(S(r["finished_utc"])),
                Score = ND(r["total_score"]), RawScore = ND(r["raw_score"]), RawMax = ND(r["raw_max"]), Percent = ND(r["percent"]),
                Penalty = I(r["penalty"]), PenaltyReason = S(r["penalty_reason"]), ExtraSeconds = I(r["extra_seconds"]),
                RoomId = NI(r["room_id"]), SeatNo = S(r["seat_no"]), StudentId = NI(r["student_id"]), SlotId = NI(r["slot_id"]),
            };
            // StudentCode stays unset when student_id is NULL or names no loaded student.
            if (c.StudentId is int stuId && cat.Students.TryGetValue(stuId, out var st)) c.StudentCode = st.Code;
            cat.CandidatesById[c.Id] = c;
            cat.CandidatesBySbd.TryAdd(c.Sbd.Trim(), c);
        }
        // Keyed by (candidate id, question id); if a pair appeared twice, the last row read would
        // win.
        foreach (var r in await Rows("SELECT candidate_id, question_id, score FROM manual_score;"))
            cat.ManualScores[(L(r["candidate_id"]), I(r["question_id"]))] = D(r["score"]);

        // Nothing was written; committing only ends the read transaction.
        await tx.CommitAsync(ct);
        return cat;
    }

    /// <summary>Mọi cặp (thí sinh, câu) đã có đáp án lưu.</summary>
    public async Task<IReadOnlyList<(long CandidateId, int QuestionId)>> LoadAnsweredQuestionIdsAsync(CancellationToken ct = default)
    {
        // Reads with its own connection, outside any transaction and without the write lock.
        await using var read = new SqliteConnection(_connectionString);
        await read.OpenAsync(ct);
        var rows = await read.QueryAsync("SELECT candidate_id, question_id FROM candidate_answer;");
        var list = new List<(long CandidateId, int QuestionId)>();
        // question_id arrives as long and is narrowed to int; candidate_id stays long.
        foreach (var r in rows) list.Add(((long)r.candidate_id, (int)(long)r.question_id));
        return list;
    }

    /// <summary>Trừ điểm câu sai của môn: cứ <paramref name="every"/> câu sai trừ 1 câu đúng (0 = tắt).</summary>
    public async Task UpdateSubjectWrongPenaltyAsync(int subjectId, int every, bool grouped, CancellationToken ct = default)
    {
        // The lock is declared before the connection, so the connection is disposed first and the
        // lock released last.
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        await c.ExecuteAsync("UPDATE subject SET wrong_penalty_every=@every, wrong_penalty_grouped=@g WHERE id=@id;",
            new { id = subjectId, every, g = grouped ? 1 : 0 });
    }

    /// <summary>Các kiểm tra khoá máy của môn (subject.lockdown_checks).</summary>
    public async Task UpdateSubjectLockdownChecksAsync(int subjectId, LockdownChecks checks, CancellationToken ct = default)
    {
        using var _lock = await WriteLockAsync(ct);
        await using var c = await OpenAsync(ct);
        // The flags are stored as their integer value, which LoadCatalogAsync casts back to
        // LockdownChecks.
        await c.ExecuteAsync("UPDATE subject SET lockdown_checks=@lc WHERE id=@id;", new { id = subjectId, lc = (int)checks });
    }

    // SBD helpers of ImportCandidatesAsync (.4.cs), over the per-subject sets of .12.cs.
    private struct Ctx
    {
        public Dictionary<int, HashSet<string>> usedSbd;
        public Dictionary<int, int> maxSeq;
    }

    /// <summary>
    /// A null code is passed on as "".
    /// </summary>
    private static string CandKey(int sid, string? code) => GeneratedSbdKey(sid, code ?? "");

    private static HashSet<string> Usable(Dictionary<int, HashSet<string>> used, int sid)
    {
        // Only usedSbd is filled; the struct goes to UsedSet by ref.
        var c = new Ctx { usedSbd = used };
        return UsedSet(sid, ref c);
    }

    private static string NextSbd(int sid, Dictionary<int, HashSet<string>> used, Dictionary<int, int> maxSeq)
    {
        // The caller's dictionaries are placed in the struct by reference, so any change
        // NextUnused makes to them is seen by the caller.
        var c = new Ctx { usedSbd = used, maxSeq = maxSeq };
        return NextUnused(sid, ref c);
    }

    private static int I(object? o) => o is null or DBNull ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);
    private static int? NI(object? o) => o is null or DBNull ? null : Convert.ToInt32(o, CultureInfo.InvariantCulture);
    private static long L(object? o) => o is null or DBNull ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture);
    private static double D(object? o) => o is null or DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);
    private static double? ND(object? o) => o is null or DBNull ? null : Convert.ToDouble(o, CultureInfo.InvariantCulture);
    private static string? S(object? o) => o is null or DBNull ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
}
