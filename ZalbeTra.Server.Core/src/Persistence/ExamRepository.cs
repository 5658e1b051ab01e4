using Dapper;
using Microsoft.Data.Sqlite;

namespace ZalbeTra.Server.Core.Persistence;

/// <summary>
/// Kho SQLite của server — lưu TOÀN BỘ kỳ thi:
/// nạp từ gói .eam/.mdb (câu hỏi, đáp án, cấu trúc phòng, thí sinh) rồi phục vụ thí
/// sinh kiosk tải đề + nộp bài. Một instance = một kỳ thi (một file SQLite).
/// Kết nối SqliteConnection, các truy vấn qua Dapper. Dùng Microsoft.Data.Sqlite
/// thuần (cùng bộ nhị phân nguyên bản SQLitePCLRaw — KHÔNG thêm gói native riêng).
/// </summary>
public sealed partial class ExamRepository : IDisposable
{
    /// <summary>Chuỗi kết nối SQLite (Pooling=true — xem ctor).</summary>
    private readonly string _connectionString;

    /// <summary>Kết nối DUY NHẤT cho các ghi (migration khởi tạo + ghi kết quả).
    /// Được mở trong InitializeAsync và giữ mở suốt đời instance.</summary>
    private SqliteConnection? _writeConn;

    /// <summary>Chờ tới lượt ghi; dispose kết quả để nhả khoá.</summary>
    private async Task<IDisposable> WriteLockAsync(System.Threading.CancellationToken ct)
    {
        // If ct is cancelled, WaitAsync throws before the gate is taken, and no releaser is
        // returned, so nothing is owed back.
        await _writeGate.WaitAsync(ct);
        return new GateReleaser(_writeGate);
    }

    public string DbPath { get; }

    // Khoá ghi: mọi chỗ GHI vào DB này xếp hàng qua đây (một kết nối ghi duy nhất),
    // tránh hai lượt ghi tranh nhau busy_timeout 5s. Đọc KHÔNG xếp hàng — WAL.
    private readonly System.Threading.SemaphoreSlim _writeGate = new(1, 1);

    public ExamRepository(string dbPath)
    {
        DbPath = dbPath;
        // GetFullPath lets a bare file name resolve to the current directory. GetDirectoryName
        // returns null for a root path, which the check skips.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Dọn thuộc tính READONLY (vd. do restore từ CD/zip để lại) để mở kết nối
        // không ném SQLITE_READONLY_DIRECTORY.
        ZalbeTra.Telemetry.SqlitePath.ClearReadOnly(dbPath);

        // KHÔNG dùng ReadOnly: server ghi khi thí sinh nộp bài.
        // Pooling: kết nối đã mở được tái dùng từ pool.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true
        }.ToString();
    }

    /// <summary>Mở kết nối ghi, tạo/kiểm tra schema (idempotent) + PRAGMA, rồi nâng cấp schema in-place.</summary>
    public async Task InitializeAsync(System.Threading.CancellationToken ct = default)
    {
        _writeConn = new SqliteConnection(_connectionString);
        await _writeConn.OpenAsync(ct);
        var conn = _writeConn;
        const string sql = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous   = NORMAL;
            PRAGMA busy_timeout  = 5000;
            PRAGMA foreign_keys  = ON;

            CREATE TABLE IF NOT EXISTS subject (
                id INTEGER PRIMARY KEY,
                title TEXT NOT NULL,
                time_mode INTEGER NOT NULL,
                duration_sec INTEGER NOT NULL,
                scheduled_start_utc TEXT,
                scheduled_end_utc   TEXT,
                status TEXT NOT NULL,
                extra_seconds INTEGER NOT NULL DEFAULT 0,
                latest_join_utc TEXT
            );

            CREATE TABLE IF NOT EXISTS room (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                capacity INTEGER NOT NULL DEFAULT 50,
                password TEXT
            );

            CREATE TABLE IF NOT EXISTS slot (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                slot_date TEXT,
                slot_time TEXT
            );

            CREATE TABLE IF NOT EXISTS schedule (
                id INTEGER PRIMARY KEY,
                subject_id INTEGER NOT NULL,
                room_id INTEGER NOT NULL,
                slot_id INTEGER,
                password TEXT
            );

            CREATE TABLE IF NOT EXISTS student (
                id INTEGER PRIMARY KEY,
                code TEXT NOT NULL UNIQUE,
                full_name TEXT
            );

            CREATE TABLE IF NOT EXISTS candidate (
                id INTEGER PRIMARY KEY,
                sbd TEXT NOT NULL,
                full_name TEXT,
                subject_id INTEGER NOT NULL,
                test_id INTEGER NOT NULL,
                status TEXT NOT NULL,
                start_utc TEXT,
                finished_utc TEXT,
                total_score REAL,
                extra_seconds INTEGER NOT NULL DEFAULT 0,
                room_id INTEGER,
                seat_no TEXT,
                student_id INTEGER,
                -- SBD chỉ DUY NHẤT TRONG MỘT MÔN (nhãn hiển thị/xếp), KHÔNG unique toàn cục:
                -- một người (cùng mã) dự nhiều môn có thể mang cùng SBD.
                UNIQUE (subject_id, sbd)
            );

            CREATE TABLE IF NOT EXISTS test (
                id INTEGER PRIMARY KEY,
                code TEXT
            );

            CREATE TABLE IF NOT EXISTS test_question (
                test_id INTEGER NOT NULL,
                question_id INTEGER NOT NULL,
                display_index INTEGER NOT NULL,
                PRIMARY KEY (test_id, question_id)
            );

            CREATE TABLE IF NOT EXISTS question (
                id INTEGER PRIMARY KEY,
                type INTEGER NOT NULL,
                html TEXT,
                score REAL NOT NULL,
                allowed_choices INTEGER NOT NULL DEFAULT 0,
                parent_id INTEGER
            );

            -- PHẦN (GR) của đề: nội dung dùng chung (đoạn văn/hướng dẫn) cho một NHÓM câu.
            -- group_key khớp question.question_group → mã đề con (hoán vị) DÙNG CHUNG phần của ĐỀ GỐC
            -- qua tra theo group_key, nên chỉ lưu phần ở đề gốc (không nhân bản khi permute).
            CREATE TABLE IF NOT EXISTS test_part (
                test_id       INTEGER NOT NULL,
                display_index INTEGER NOT NULL,
                group_key     TEXT,
                html          TEXT,
                score         TEXT,
                duration      REAL NOT NULL DEFAULT 0,
                question_type INTEGER NOT NULL DEFAULT 0,
                layout_cols   INTEGER NOT NULL DEFAULT 0,
                fixed_order   INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (test_id, display_index)
            );

            CREATE TABLE IF NOT EXISTS answer (
                id INTEGER PRIMARY KEY,
                question_id INTEGER NOT NULL,
                html TEXT,
                display_index INTEGER NOT NULL,
                is_corrected INTEGER NOT NULL DEFAULT 0,
                is_fixed INTEGER NOT NULL DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS candidate_answer (
                candidate_id INTEGER NOT NULL,
                question_id  INTEGER NOT NULL,
                answers_text TEXT,
                client_seq   INTEGER NOT NULL,
                answered_utc TEXT NOT NULL,
                PRIMARY KEY (candidate_id, question_id)
            ) WITHOUT ROWID;

            CREATE TABLE IF NOT EXISTS manual_score (
                candidate_id INTEGER NOT NULL,
                question_id  INTEGER NOT NULL,
                score        REAL NOT NULL,
                PRIMARY KEY (candidate_id, question_id)
            ) WITHOUT ROWID;

            CREATE TABLE IF NOT EXISTS test_slot (
                test_id INTEGER NOT NULL,
                slot_id INTEGER NOT NULL,
                PRIMARY KEY (test_id, slot_id)
            );

            CREATE TABLE IF NOT EXISTS answer_log (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                candidate_id INTEGER NOT NULL,
                question_id  INTEGER NOT NULL,
                answers_text TEXT,
                client_seq   INTEGER NOT NULL,
                attempt      INTEGER NOT NULL DEFAULT 1,
                logged_utc   TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_answer_log_cand ON answer_log(candidate_id, id);

            -- Kỳ thi nạp từ gói .epk: id cục bộ → id trong gói (thí sinh, môn, đề, câu, đáp án, phòng, ca…) để ghi
            -- kết quả về đúng id của web. Một id gói có thể ứng nhiều id cục bộ (câu nhân bản ở mã đề con).
            CREATE TABLE IF NOT EXISTS package_source_id (
                kind       TEXT    NOT NULL,
                local_id   INTEGER NOT NULL,
                package_id INTEGER NOT NULL,
                PRIMARY KEY (kind, local_id)
            ) WITHOUT ROWID;
            CREATE TABLE IF NOT EXISTS package_meta (
                key   TEXT PRIMARY KEY,
                value TEXT
            );

            -- Tra cứu theo Môn: nạp thí sinh của một môn + tổng hợp dashboard (GROUP BY subject_id, status).
            -- Có index thì truy vấn môn thứ N nhanh như môn đầu (B-tree O(log N)) thay vì quét cạn bảng.
            CREATE INDEX IF NOT EXISTS ix_candidate_subject ON candidate(subject_id, status);
            CREATE INDEX IF NOT EXISTS ix_candidate_room    ON candidate(room_id);
            CREATE INDEX IF NOT EXISTS ix_candidate_student ON candidate(student_id);
            CREATE INDEX IF NOT EXISTS ix_schedule_subject  ON schedule(subject_id);
            CREATE INDEX IF NOT EXISTS ix_test_question_test ON test_question(test_id);
            """;
        // journal_mode = WAL is stored in the file, but busy_timeout and foreign_keys apply only
        // to the connection that runs them, here _writeConn.
        await conn.ExecuteAsync(sql);


        // Nâng cấp schema in-place (CREATE TABLE IF NOT EXISTS không đụng bảng đã có):
        // môn hiện lên ca nào tuỳ kỳ thi — test.subject_id (gắn test với môn) + test.name (nhãn cột).
        await TryAddColumnAsync(_writeConn, "test", "subject_id", "INTEGER");
        // test is created with only id and code, so every later test column, on new and old files
        // alike, comes from these ALTERs.
        await TryAddColumnAsync(_writeConn, "test", "name", "TEXT");
        await TryAddColumnAsync(_writeConn, "test", "parent_id", "INTEGER"); // mã đề HOÁN VỊ cùng đề → dùng chung bản ghi answer (không nhân bản)
        await TryAddColumnAsync(_writeConn, "room", "rows", "INTEGER");
        await TryAddColumnAsync(_writeConn, "room", "cols", "INTEGER");
        await TryAddColumnAsync(_writeConn, "room", "layout", "TEXT");
        // Chế độ kiosk của môn: MẶC ĐỊNH 1 = khoá cứng — gói cũ giữ nguyên hành vi.
        await TryAddColumnAsync(_writeConn, "subject", "kiosk_mode", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(_writeConn, "candidate", "slot_id", "INTEGER");
        await TryAddColumnAsync(_writeConn, "student", "password", "TEXT");
        // Ngày sinh + giới tính của thí sinh.
        await TryAddColumnAsync(_writeConn, "student", "birthday", "TEXT");
        await TryAddColumnAsync(_writeConn, "student", "gender", "TEXT");
        // Điểm đạt + cho xem điểm.
        await TryAddColumnAsync(_writeConn, "subject", "pass_score", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "subject", "view_score", "INTEGER NOT NULL DEFAULT 1");
        // Điểm tối đa của môn (0 = không có).
        await TryAddColumnAsync(_writeConn, "subject", "max_score", "REAL NOT NULL DEFAULT 0");
        // Quy tắc làm tròn điểm + số chữ số thập phân.
        await TryAddColumnAsync(_writeConn, "subject", "round_rule", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "subject", "round_digit", "INTEGER NOT NULL DEFAULT 2");
        // Điểm thô, điểm tối đa thô, phần trăm và cờ phạt của lượt thi.
        await TryAddColumnAsync(_writeConn, "candidate", "raw_score", "REAL");
        await TryAddColumnAsync(_writeConn, "candidate", "raw_max", "REAL");
        await TryAddColumnAsync(_writeConn, "candidate", "percent", "REAL");
        await TryAddColumnAsync(_writeConn, "candidate", "penalty", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "candidate", "penalty_reason", "TEXT");
        // Chế độ hiển thị của môn + thời gian theo phần/theo câu (display_mode cũ 3/4
        // được quy đổi ở migration user_version 1 bên dưới).
        await TryAddColumnAsync(_writeConn, "subject", "display_mode", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "subject", "part_times", "TEXT");
        await TryAddColumnAsync(_writeConn, "subject", "question_sec", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "subject", "practical_mode", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "subject", "autosave_sec", "INTEGER NOT NULL DEFAULT 60");
        await TryAddColumnAsync(_writeConn, "subject", "ignore_patterns", "TEXT");
        await TryAddColumnAsync(_writeConn, "subject", "max_file_mb", "INTEGER NOT NULL DEFAULT 50");
        await TryAddColumnAsync(_writeConn, "subject", "allowed_apps", "TEXT");
        await TryAddColumnAsync(_writeConn, "subject", "auto_print", "INTEGER");
        // Trừ điểm câu sai: cứ N câu sai trừ 1 câu đúng (0 = tắt); grouped = chỉ trừ khi đủ nhóm.
        await TryAddColumnAsync(_writeConn, "subject", "wrong_penalty_every", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "subject", "wrong_penalty_grouped", "INTEGER NOT NULL DEFAULT 0");
        // Các kiểm tra khoá máy khi thi (cờ LockdownChecks; 15 = tất cả).
        await TryAddColumnAsync(_writeConn, "subject", "lockdown_checks", "INTEGER NOT NULL DEFAULT 15");
        await TryAddColumnAsync(_writeConn, "test", "asset_scope", "TEXT");
        await TryAddColumnAsync(_writeConn, "test", "timing_scope", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "test", "part_times", "TEXT");
        await TryAddColumnAsync(_writeConn, "test", "question_sec", "INTEGER NOT NULL DEFAULT 0");
        // Mã câu hỏi.
        await TryAddColumnAsync(_writeConn, "question", "code", "TEXT");
        await TryAddColumnAsync(_writeConn, "question", "display_type", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "question", "child_cols", "INTEGER NOT NULL DEFAULT 0");
        // Khoá nhóm — khớp test_part.group_key.
        await TryAddColumnAsync(_writeConn, "question", "question_group", "TEXT");
        await TryAddColumnAsync(_writeConn, "question", "note", "TEXT");
        await TryAddColumnAsync(_writeConn, "question", "child_count", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "question", "mix_children", "INTEGER NOT NULL DEFAULT 0");
        // fixed_order is already in CREATE TABLE test_part, so this only matters for older files.
        // On a new file it fails and is ignored.
        await TryAddColumnAsync(_writeConn, "test_part", "fixed_order", "INTEGER NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "answer", "score", "REAL NOT NULL DEFAULT 0");
        await TryAddColumnAsync(_writeConn, "answer", "note", "TEXT");
        // Id câu/đáp án nguồn của bản nhân bản.
        await TryAddColumnAsync(_writeConn, "question", "source_question_id", "INTEGER");
        await TryAddColumnAsync(_writeConn, "answer", "source_answer_id", "INTEGER");
        await TryAddColumnAsync(_writeConn, "question", "mixable", "INTEGER NOT NULL DEFAULT 1");
        await TryAddColumnAsync(_writeConn, "answer", "fill_options", "TEXT");
        Microsoft.Data.Sqlite.SqliteConnection conn2 = _writeConn;
        // Copies the code of a cloned question from its source question. It only touches rows
        // whose code is NULL and whose source has a code, so rerunning on every startup changes
        // nothing twice. It needs the code and source_question_id columns added above.
        await conn2.ExecuteAsync("UPDATE question SET code = (SELECT s.code FROM question s WHERE s.id = question.source_question_id)\r\n" + " WHERE code IS NULL AND source_question_id IS NOT NULL\r\n" + "   AND (SELECT s.code FROM question s WHERE s.id = question.source_question_id) IS NOT NULL;");
        // This runs on every startup and only fills student_id where it is still NULL. It runs
        // before the user_version 2 rebuild, which copies student_id over unchanged.
        await RepairCandidateStudentLinksAsync(_writeConn);
        Microsoft.Data.Sqlite.SqliteConnection conn3 = _writeConn;
        if (await conn3.ExecuteScalarAsync<long>("PRAGMA user_version;") < 1)
        {
            Microsoft.Data.Sqlite.SqliteConnection conn4 = _writeConn;
            // Tests must be updated before subject.display_mode is remapped, because their filter
            // selects subjects still at display_mode 3 or 4. Swapped, no test would match. Only
            // root tests (parent_id NULL) get timing_scope and times. Setting user_version = 1 in
            // the same batch keeps this from running again.
            await conn4.ExecuteAsync("UPDATE test SET timing_scope = 1,\r\n" + "    part_times = (SELECT part_times FROM subject WHERE id = test.subject_id)\r\n" + "  WHERE parent_id IS NULL\r\n" + "    AND subject_id IN (SELECT id FROM subject WHERE display_mode = 3);\r\n" + "UPDATE test SET timing_scope = 2,\r\n" + "    question_sec = (SELECT question_sec FROM subject WHERE id = test.subject_id)\r\n" + "  WHERE parent_id IS NULL\r\n" + "    AND subject_id IN (SELECT id FROM subject WHERE display_mode = 4);\r\n" + "UPDATE subject SET display_mode = 1 WHERE display_mode = 3;\r\n" + "UPDATE subject SET display_mode = 2 WHERE display_mode = 4;\r\n" + "PRAGMA user_version = 1;");
        }
        Microsoft.Data.Sqlite.SqliteConnection conn5 = _writeConn;
        // user_version is read again because the block above may have just raised it to 1.
        if (await conn5.ExecuteScalarAsync<long>("PRAGMA user_version;") < 2)
        {
            // Dựng lại bảng candidate theo schema hiện hành (UNIQUE theo môn + SBD),
            // chép nguyên mọi dòng từ bảng cũ.
            Microsoft.Data.Sqlite.SqliteConnection conn6 = _writeConn;
            // Every database passes through this rebuild once, including a freshly created one,
            // since user_version starts at 0. Copying by an explicit column list needs every
            // column it names to already exist in candidate_old. That is why all candidate ALTERs
            // above run first. The old indexes are dropped with candidate_old and must be
            // recreated here.
            await conn6.ExecuteAsync("ALTER TABLE candidate RENAME TO candidate_old;\r\n" + "-- LƯU Ý: danh sách cột phải KHỚP ĐỦ schema hiện hành (các ALTER bên trên chạy TRƯỚC khối này\r\n" + "-- nên candidate_old luôn đã có penalty/penalty_reason). Từng thiếu 2 cột penalty → DB MỚI\r\n" + "-- nào cũng bị rớt cột ngay lần khởi tạo đầu ('no such column: penalty' khi nạp catalog).\r\n" + "CREATE TABLE candidate (\r\n" + "    id INTEGER PRIMARY KEY,\r\n" + "    sbd TEXT NOT NULL,\r\n" + "    full_name TEXT,\r\n" + "    subject_id INTEGER NOT NULL,\r\n" + "    test_id INTEGER NOT NULL,\r\n" + "    status TEXT NOT NULL,\r\n" + "    start_utc TEXT,\r\n" + "    finished_utc TEXT,\r\n" + "    total_score REAL,\r\n" + "    extra_seconds INTEGER NOT NULL DEFAULT 0,\r\n" + "    room_id INTEGER,\r\n" + "    seat_no TEXT,\r\n" + "    student_id INTEGER,\r\n" + "    slot_id INTEGER,\r\n" + "    raw_score REAL,\r\n" + "    raw_max REAL,\r\n" + "    percent REAL,\r\n" + "    penalty INTEGER NOT NULL DEFAULT 0,\r\n" + "    penalty_reason TEXT,\r\n" + "    UNIQUE (subject_id, sbd)\r\n" + ");\r\n" + "INSERT INTO candidate\r\n" + "    (id, sbd, full_name, subject_id, test_id, status, start_utc, finished_utc,\r\n" + "     total_score, extra_seconds, room_id, seat_no, student_id, slot_id, raw_score, raw_max, percent,\r\n" + "     penalty, penalty_reason)\r\n" + "SELECT\r\n" + "    id, sbd, full_name, subject_id, test_id, status, start_utc, finished_utc,\r\n" + "    total_score, extra_seconds, room_id, seat_no, student_id, slot_id, raw_score, raw_max, percent,\r\n" + "    penalty, penalty_reason\r\n" + "  FROM candidate_old;\r\n" + "DROP TABLE candidate_old;\r\n" + "CREATE INDEX IF NOT EXISTS ix_candidate_subject ON candidate(subject_id, status);\r\n" + "CREATE INDEX IF NOT EXISTS ix_candidate_room    ON candidate(room_id);\r\n" + "CREATE INDEX IF NOT EXISTS ix_candidate_student ON candidate(student_id);\r\n" + "PRAGMA user_version = 2;");
        }
        Microsoft.Data.Sqlite.SqliteConnection conn7 = _writeConn;
        // The index needs test.subject_id, which only exists after the ALTER above, so it cannot
        // sit in the main schema batch. ANALYZE refreshes planner statistics on each startup.
        await conn7.ExecuteAsync("CREATE INDEX IF NOT EXISTS ix_test_subject ON test(subject_id);\r\nANALYZE;");
    }

    /// <summary>Gắn candidate.student_id còn NULL: đối chiếu candidate.sbd với student.code;
    /// chưa có thì tạo student mới (id = MAX(id)+1, tên = họ tên thí sinh hoặc SBD).
    /// Idempotent, chạy mỗi lần khởi tạo.</summary>
    private static async Task RepairCandidateStudentLinksAsync(Microsoft.Data.Sqlite.SqliteConnection c, System.Threading.CancellationToken ct = default)
    {
        var rows = (await c.QueryAsync("SELECT id, sbd, full_name FROM candidate WHERE student_id IS NULL;")).ToList();
        if (rows.Count == 0)
        {
            return;
        }

        // If any lookup, insert or update throws, the commit is skipped and disposing rolls back.
        // No candidate is then left half-linked.
        var tx = await c.BeginTransactionAsync(ct);
        try
        {
            foreach (var r in rows)
            {
                string sbd = r.sbd;
                // A NULL full_name falls back to the SBD, so the student always gets a name.
                string name = (string)(r.full_name ?? sbd);
                // A student is looked up by code only. Candidates with the same SBD in different
                // subjects therefore share one student: the first creates it and later ones find
                // it.
                int? stuId = await c.ExecuteScalarAsync<int?>("SELECT id FROM student WHERE code=@c;", new
                {
                    c = sbd
                }, tx);
                if (!stuId.HasValue)
                {
                    // New ids continue from the highest one: an empty table gives 1, and ids 1, 2
                    // and 7 give 8. The read runs inside the transaction, so a student inserted
                    // for an earlier row is counted for the next.
                    stuId = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM student;", null, tx);
                    await c.ExecuteAsync("INSERT INTO student(id,code,full_name) VALUES(@id,@c,@n);", new
                    {
                        id = stuId,
                        c = sbd,
                        n = name
                    }, tx);
                }

                await c.ExecuteAsync("UPDATE candidate SET student_id=@s WHERE id=@id;", new
                {
                    s = stuId,
                    id = (long)r.id
                }, tx);
            }

            await tx.CommitAsync(ct);
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>ALTER TABLE ADD COLUMN idempotent — bỏ qua nếu cột đã tồn tại.</summary>
    private static async Task TryAddColumnAsync(Microsoft.Data.Sqlite.SqliteConnection c, string table, string column, string type)
    {
        try
        {
            // A duplicate column raises SqliteException, which is swallowed, so rerunning each
            // ALTER is harmless. SQLite only accepts ADD COLUMN ... NOT NULL with a non-null
            // default, which is why every NOT NULL column below carries a DEFAULT. Table and
            // column names are spliced into the SQL text, so they must stay constants.
            await c.ExecuteAsync($"ALTER TABLE {table} ADD COLUMN {column} {type};");
        }
        catch (SqliteException)
        {
        }
    }

    /// <summary>
    /// Ghi kết quả chấm của một lô thí sinh do client gửi lên — trong một
    /// transaction, qua khoá ghi.
    /// </summary>
    public async Task UpdateCandidateResultsAsync(IReadOnlyList<CandidateFinished> batch, CancellationToken ct = default)
    {
        // _writeConn is only set by InitializeAsync, so calling this earlier is rejected.
        if (_writeConn is null)
            throw new InvalidOperationException("Chưa InitializeAsync.");

        // An empty batch returns without taking the lock or opening a transaction.
        if (batch.Count == 0)
        {
            return;
        }

        // The lock covers the whole span from begin to commit. All writes share one connection,
        // and Microsoft.Data.Sqlite does not allow a second transaction on a connection that
        // already has one open.
        using (await WriteLockAsync(ct))
        {
            System.Data.Common.DbTransaction tx = await _writeConn.BeginTransactionAsync(ct);
            // BeginTransactionAsync on a SqliteConnection returns a SqliteTransaction, so the cast
            // holds.
            SqliteTransaction sqliteTx = (SqliteTransaction)tx;
            try {
                await UpdateCandidateResultsCoreAsync(sqliteTx, batch);
                await tx.CommitAsync(ct);
            } finally {
                // Disposing without a commit rolls back, so a failing batch writes none of its
                // rows.
                await tx.DisposeAsync();
            }
        }
    }
}
