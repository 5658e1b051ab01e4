/*
 * Keeps library tests in a `lib_test` table of the application's SQLite database. Each row holds a
 * test's full content as JSON plus summary columns, and the test's assets live in a per-test
 * folder below `LibRoot`. The parse methods put assets under `LibRoot` in a temporary scope.
 * `SaveParsedAsync` then hands the test to `SaveAsync`, which copies the assets into scope
 * "lib<id>", and removes the temporary scope; `DiscardParsed` removes it instead. `LoadAsync`
 * rebuilds a test and resets its asset scope, and both check-out and export start from it. Every
 * operation opens its own unpooled connection, and the first open creates the table.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Dapper;
using ZalbeTra.Server.Core.FormatImport;
using ZalbeTra.Server.Core.Persistence;

namespace ZalbeTra.Server.Core.Library;

/// <summary>题目库里的一条试卷摘要（列表行）。</summary>
public record LibTest(int Id, string Name, string? SubjectLabel, int QuestionCount, double MaxScore, DateTime CreatedUtc);

/// <summary>
/// SQLite 题目库（存储照抄 PracticeStore：应用库同一 data.db、Dapper、content_json + 列，
/// 资源隔离到 {data}/library/lib_test_&lt;id&gt;/）。试卷由「格式导入」同一条流水线入库，
/// 导出 / 签出复用同一套导出与签出，确保三条路看见同一份数据。
/// </summary>
public sealed class LibraryTestStore
{
    private readonly string _cs;
    /// <summary>
    /// Set after the first open has run the idempotent `CREATE TABLE IF NOT EXISTS`, so later opens
    /// skip that statement for the life of this instance.
    /// </summary>
    private bool _schemaReady;
    public string LibRoot { get; }

    public LibraryTestStore(string appDbPath)
    {
        _cs = new SqliteConnectionStringBuilder
        {
            DataSource = appDbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false        // 照抄 PracticeStore：每次操作独立连接，避免共享/泄漏问题
        }.ToString();
        // `GetFullPath` comes first so a bare file name still has a directory. For example,
        // "data/data.db" gives "<current dir>/data/library".
        LibRoot = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(appDbPath))!, "library");
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct = default)
    {
        var c = new SqliteConnection(_cs);
        await c.OpenAsync(ct);
        if (!_schemaReady)
        {
            await c.ExecuteAsync(
                """
                CREATE TABLE IF NOT EXISTS lib_test(id INTEGER PRIMARY KEY, name TEXT NOT NULL, subject_label TEXT,
                    question_count INTEGER NOT NULL DEFAULT 0, max_score REAL NOT NULL DEFAULT 0,
                    created_utc TEXT NOT NULL, content_json TEXT NOT NULL);
                """);
            _schemaReady = true;
        }
        return c;
    }

    // ---------------- 题库（lib_test） ----------------

    private static string ScopeOf(int libTestId) => "lib" + libTestId;

    /// <summary>Tên thư mục tài nguyên của một đề trong thư viện (dưới <see cref="LibRoot"/>).</summary>
    public static string AssetScopeOf(int libTestId) => ScopeOf(libTestId);

    public async Task<IReadOnlyList<LibTest>> ListAsync(string? keyword = null, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // All rows are read, newest first with the higher id breaking ties, and the keyword filter
        // then runs in memory.
        var rows = await c.QueryAsync(
            "SELECT id,name,subject_label,question_count,max_score,created_utc FROM lib_test ORDER BY created_utc DESC, id DESC;");
        // SQLite integers arrive as `long`, hence the double casts. `RoundtripKind` keeps the UTC
        // kind written by the "O" format, and an unparsable date falls back to `UnixEpoch`.
        IEnumerable<LibTest> q = rows.Select(r => new LibTest(
            (int)(long)r.id, (string)r.name, (string?)r.subject_label, (int)(long)r.question_count, Convert.ToDouble(r.max_score),
            DateTime.TryParse((string)r.created_utc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : DateTime.UnixEpoch));
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var k = keyword.Trim();
            // The filter is a case-insensitive substring match on name or subject label, and a
            // null label counts as empty.
            q = q.Where(t => t.Name.Contains(k, StringComparison.OrdinalIgnoreCase) || (t.SubjectLabel ?? "").Contains(k, StringComparison.OrdinalIgnoreCase));
        }
        return q.ToList();
    }

    /// <summary>读出完整试卷（资源引用相对本库作用域）；不存在返回 null。</summary>
    public async Task<ImportTest?> LoadAsync(int libTestId, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        var json = await c.ExecuteScalarAsync<string>("SELECT content_json FROM lib_test WHERE id=@id;", new { id = libTestId });
        // No matching row gives a null scalar, so a missing id returns null.
        if (json is null) return null;
        // Stored JSON that deserializes to null still yields an empty test, not null.
        var test = JsonSerializer.Deserialize<ImportTest>(json, JsonOpts) ?? new ImportTest();
        // The scope is rebuilt from the id, overriding whatever scope the JSON holds.
        test.AssetScope = ScopeOf(libTestId);
        return test;
    }

    /// <summary>入库一份已解析好的试卷（本地 id 清零后重新编号）。返回新库内 id。</summary>
    public async Task<int> SaveAsync(ImportTest test, string name, string? subjectLabel, string sourceRoot,
        DateTime nowUtc, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // The next id is MAX+1, so an empty table starts at 1. Deleting the highest row lets its
        // id be used again: with rows 1, 2 and 3, deleting 3 makes the next save take 3.
        var id = await c.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(id),0)+1 FROM lib_test;");
        // This mutates the caller's test, zeroing its nested ids before it is stored.
        ClearLocalIds(test);
        // 把资源复制进入库作用域，json 里记的仍是相对路径
        TestAssetScope.CopyReferencedInto(test, sourceRoot, LibRoot, ScopeOf(id));
        // The scope and name are set before serializing, so the stored JSON records them.
        test.AssetScope = ScopeOf(id);
        test.Name = name;
        await c.ExecuteAsync(
            """
            INSERT INTO lib_test(id,name,subject_label,question_count,max_score,created_utc,content_json)
            VALUES(@id,@name,@label,@qc,@max,@created,@json);
            """,
            new { id, name, label = string.IsNullOrWhiteSpace(subjectLabel) ? null : subjectLabel.Trim(),
                  qc = CountQuestions(test), max = TotalScore(test), created = nowUtc.ToString("O"),
                  json = JsonSerializer.Serialize(test, JsonOpts) });
        return id;
    }

    /// <summary>
    /// Only name and label change here; question count, score and content stay as they were. The
    /// name is stored untrimmed.
    /// </summary>
    public async Task UpdateInfoAsync(int libTestId, string name, string? subjectLabel, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        await c.ExecuteAsync("UPDATE lib_test SET name=@n, subject_label=@l WHERE id=@id;",
            new { id = libTestId, n = name, l = string.IsNullOrWhiteSpace(subjectLabel) ? null : subjectLabel.Trim() });
    }

    /// <summary>Ghi lại nội dung đề đã sửa (giữ nguyên id và thư mục tài nguyên).</summary>
    public async Task UpdateContentAsync(int libTestId, ImportTest model, string name, CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // No assets are copied, so the model's asset references must already exist under this
        // test's library scope.
        model.AssetScope = ScopeOf(libTestId);
        model.Name = name;
        await c.ExecuteAsync(
            "UPDATE lib_test SET name=@name, question_count=@qc, max_score=@max, content_json=@json WHERE id=@id;",
            new { id = libTestId, name, qc = CountQuestions(model), max = TotalScore(model),
                  json = JsonSerializer.Serialize(model, JsonOpts) });
    }

    public async Task DeleteAsync(int libTestId, CancellationToken ct = default)
    {
        // The row is deleted and the connection disposed before the asset folder is removed.
        await using (var c = await OpenAsync(ct))
            await c.ExecuteAsync("DELETE FROM lib_test WHERE id=@id;", new { id = libTestId });
        TestAssetScope.DeleteScope(LibRoot, ScopeOf(libTestId));
    }

    /// <summary>签出一份副本给考试端（返回资源已复制到新作用域的试卷）。</summary>
    public async Task<ImportTest?> CheckOutAsync(int libTestId, string examDir, CancellationToken ct = default)
    {
        var test = await LoadAsync(libTestId, ct);
        if (test is null) return null;
        // The copy goes into a fresh scope under `examDir`, leaving the library's own assets
        // untouched.
        var scope = TestAssetScope.NewImportScope();
        TestAssetScope.CopyReferencedInto(test, LibRoot, examDir, scope);
        test.AssetScope = scope;
        return test;
    }

    // ---------------- 导出 ----------------

    /// <summary>把库里的一套导出为考试包（.tpk）。</summary>
    public async Task<bool> ExportTpkAsync(int libTestId, string outPath, string? password = null, CancellationToken ct = default)
    {
        var test = await LoadAsync(libTestId, ct);
        // A missing test returns false and writes nothing.
        if (test is null) return false;
        TpkWriter.Write(test, LibRoot, outPath, password);
        return true;
    }

    // ---------------- 格式解析（委托共享 TestImporter） ----------------

    /// <summary>解析 Word(.docx) → 内存 imp.Test（资源在库目录）；失败 Exception.Message 即原错。</summary>
    public Task<ImportTest> ParseWordAsync(string docxPath) =>
        TestImporter.WordAsync(docxPath, LibRoot);

    /// <summary>解析 QTI(.zip) → 内存 imp.Test + 标签列表；失败 Exception.Message 即原错。</summary>
    public Task<QtiImportResult> ParseQtiAsync(string qtiPath) =>
        TestImporter.QtiAsync(qtiPath, LibRoot);

    /// <summary>解析 Testpacker(.tpk) → 内存 imp.Test（含解密）；失败 Exception.Message 即原错。</summary>
    public Task<TpkImportResult> ParseTpkAsync(string tpkPath, string password) =>
        TestImporter.TpkAsync(tpkPath, password, LibRoot);

    /// <summary>匹配预检确认失败时丢弃解析产物（库作用域资源）。</summary>
    public void DiscardParsed(ImportTest test)
    {
        // A test without a scope owns no parsed assets, so nothing is deleted.
        if (!string.IsNullOrEmpty(test.AssetScope))
            TestAssetScope.DeleteScope(LibRoot, test.AssetScope);
    }

    /// <summary>入库一份已解析好、预检通过的试卷并删掉临时作用域。name 为空用试卷名再用 fallback。
    /// 返回 (libTestId, 实际名称)。</summary>
    public async Task<(int Id, string Name)> SaveParsedAsync(
        ImportTest test, string? name, string? subjectLabel, string fallbackName, DateTime nowUtc,
        CancellationToken ct = default)
    {
        // Captured before `SaveAsync` overwrites `AssetScope` with the permanent library scope.
        var tempScope = test.AssetScope;
        // Precedence is the trimmed explicit name, then the trimmed test name, then the fallback.
        // For example, name " " with test name "Quiz " gives "Quiz".
        var finalName = !string.IsNullOrWhiteSpace(name) ? name.Trim()
                      : !string.IsNullOrWhiteSpace(test.Name) ? test.Name.Trim() : fallbackName;
        // The source root is `LibRoot` because the parse methods placed the temporary assets
        // there.
        var id = await SaveAsync(test, finalName, subjectLabel, LibRoot, nowUtc, ct);

        // SaveAsync 已把资源复制进入库作用域，删掉解析临时作用域
        if (!string.IsNullOrEmpty(tempScope))
            TestAssetScope.DeleteScope(LibRoot, tempScope);
        return (id, finalName);
    }

    /// <summary>清零所有层级上的本地 id（题 / 问 / 选项），入库时重新编号。</summary>
    private static void ClearLocalIds(ImportTest test)
    {
        // Recurses through `InverseParent` so nested child questions and their answers are zeroed
        // too.
        void Clear(ImportQuestion q)
        {
            q.Id = 0;
            foreach (var a in q.Answers) a.Id = 0;
            foreach (var ch in q.InverseParent) Clear(ch);
        }
        foreach (var q in test.Questions) Clear(q);
    }

    /// <summary>
    /// Every node is counted, parents included: one group question with three children counts as 4.
    /// </summary>
    private static int CountQuestions(ImportTest test)
    {
        int n = 0;
        void Count(ImportQuestion q)
        {
            n++;
            foreach (var ch in q.InverseParent) Count(ch);
        }
        foreach (var q in test.Questions) Count(q);
        return n;
    }

    /// <summary>总分 = 所有叶子小题按所属分组分值计算的满分之和。</summary>
    private static double TotalScore(ImportTest test)
    {
        double s = 0;
        foreach (var q in test.Questions)
        {
            // The group is matched by trimmed `GroupKey` against trimmed `QuestionGroup`, with
            // null treated as empty, and the first match wins. With no match, a null part score is
            // passed.
            var part = test.Parts.FirstOrDefault(p => (p.GroupKey ?? "").Trim() == (q.QuestionGroup ?? "").Trim());
            Walk(q, part?.Score);
        }
        // The sum is rounded to four decimals before it is stored as `max_score`.
        return Math.Round(s, 4);

        void Walk(ImportQuestion q, string? partScore)
        {
            // Only leaf questions add to the total, and each leaf uses the part score found for
            // its top-level question.
            if (q.InverseParent.Count == 0)
                s += ZalbeTra.Server.Core.Scoring.ScoringService.MaxScore((ZalbeTra.Shared.Exam.QuestionType)(byte)q.QuestionType, (double)q.Score, partScore);
            else
                foreach (var ch in q.InverseParent) Walk(ch, partScore);
        }
    }

    /// <summary>
    /// Compact JSON keeps the `content_json` column small.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };
}
