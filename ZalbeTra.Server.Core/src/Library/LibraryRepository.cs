/*
 * Stores the shared room and student library in one SQLite file, opening a new connection for each
 * call and closing it when the call ends. OpenAsync is the only way into the database, and the
 * first time it runs on an instance it creates the rooms and students tables, so callers need no
 * setup step. Rows are mapped to LibRoom and LibStudent records with SQLite's 64-bit integers
 * narrowed to int, and the student search filters in memory after a full read.
 */
using Microsoft.Data.Sqlite;
using Dapper;

namespace ZalbeTra.Server.Core.Library;

/// <summary>
/// Thư viện phòng thi và thí sinh dùng chung giữa các kỳ thi: bảng <c>rooms</c> và <c>students</c>
/// trong data.db của ứng dụng (cùng tệp với <see cref="LibraryTestStore"/>).
/// </summary>
public sealed class LibraryRepository
{
    /// <summary>
    /// Built once in the constructor; Pooling is off, so disposing a connection closes it rather
    /// than returning it to a pool.
    /// </summary>
    private readonly string _cs;
    /// <summary>
    /// Set only after the schema script succeeds; until then every open runs the CREATE TABLE IF
    /// NOT EXISTS statements again, which do nothing once the tables exist.
    /// </summary>
    private bool _schemaReady;

    public LibraryRepository(string appDbPath)
    {
        // ReadWriteCreate lets the first open create the file at appDbPath if it does not exist
        // yet.
        _cs = new SqliteConnectionStringBuilder
        {
            DataSource = appDbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
    }

    private async Task<SqliteConnection> OpenAsync()
    {
        var c = new SqliteConnection(_cs);
        await c.OpenAsync();
        if (!_schemaReady)
        {
            // students.code is UNIQUE, and the ON CONFLICT(code) upsert in AddStudentAsync depends
            // on that constraint; without it that statement would fail.
            await c.ExecuteAsync(
                """
                CREATE TABLE IF NOT EXISTS rooms(id INTEGER PRIMARY KEY, name TEXT NOT NULL, capacity INTEGER NOT NULL DEFAULT 0,
                    rows INTEGER NOT NULL DEFAULT 0, cols INTEGER NOT NULL DEFAULT 0, layout TEXT);
                CREATE TABLE IF NOT EXISTS students(id INTEGER PRIMARY KEY, code TEXT NOT NULL UNIQUE, full_name TEXT NOT NULL DEFAULT '',
                    grp TEXT, birthday TEXT, gender TEXT);
                """);
            _schemaReady = true;
        }
        return c;
    }

    // ---------------- Phòng ----------------

    public async Task<IReadOnlyList<LibRoom>> RoomsAsync()
    {
        await using var c = await OpenAsync();
        // Sorts by name ignoring ASCII case, then by id so rooms with equal names keep a stable
        // order. Dapper returns SQLite integers as long, which is why each is cast to long before
        // int.
        var rows = await c.QueryAsync("SELECT id,name,capacity,rows,cols,layout FROM rooms ORDER BY name COLLATE NOCASE, id;");
        return rows.Select(r => new LibRoom((int)(long)r.id, (string)r.name, (int)(long)r.capacity,
            (int)(long)r.rows, (int)(long)r.cols, (string?)r.layout)).ToList();
    }

    public async Task AddRoomAsync(string name, int capacity, int rows, int cols, string? layout)
    {
        await using var c = await OpenAsync();
        await c.ExecuteAsync("INSERT INTO rooms(name,capacity,rows,cols,layout) VALUES(@name,@capacity,@rows,@cols,@layout);",
            new { name, capacity, rows, cols, layout });
    }

    /// <summary>Thêm phòng nếu chưa có phòng cùng tên (không phân biệt hoa thường).</summary>
    public async Task AddRoomIfMissingAsync(string name, int capacity, int rows = 0, int cols = 0, string? layout = null)
    {
        await using var c = await OpenAsync();
        // The row is inserted only when no existing name matches under NOCASE, which folds only
        // ASCII letters: "A1" and "a1" count as the same room, but two names that differ only in
        // the case of an accented letter do not.
        await c.ExecuteAsync(
            """
            INSERT INTO rooms(name,capacity,rows,cols,layout) SELECT @name,@capacity,@rows,@cols,@layout
            WHERE NOT EXISTS(SELECT 1 FROM rooms WHERE name=@name COLLATE NOCASE);
            """,
            new { name, capacity, rows, cols, layout });
    }

    public async Task UpdateRoomAsync(int id, string name, int capacity, int rows, int cols, string? layout)
    {
        await using var c = await OpenAsync();
        await c.ExecuteAsync("UPDATE rooms SET name=@name, capacity=@capacity, rows=@rows, cols=@cols, layout=@layout WHERE id=@id;",
            new { id, name, capacity, rows, cols, layout });
    }

    public async Task DeleteRoomAsync(int id)
    {
        await using var c = await OpenAsync();
        await c.ExecuteAsync("DELETE FROM rooms WHERE id=@id;", new { id });
    }

    // ---------------- Thí sinh ----------------

    /// <summary>Danh sách thí sinh; search lọc theo mã, họ tên hoặc nhóm (không phân biệt hoa thường).</summary>
    public async Task<IReadOnlyList<LibStudent>> StudentsAsync(string? search)
    {
        await using var c = await OpenAsync();
        // Reads every student ordered by code; the search filter is applied afterwards in memory.
        var rows = await c.QueryAsync("SELECT id,code,full_name,grp,birthday,gender FROM students ORDER BY code;");
        // A NULL grp becomes "" so the Contains test below can run on Group without a null check.
        IEnumerable<LibStudent> q = rows.Select(r => new LibStudent((int)(long)r.id, (string)r.code, (string)r.full_name,
            (string?)r.grp ?? "", (string?)r.birthday, (string?)r.gender));
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Surrounding spaces are dropped and the match ignores case, so " 10a " matches a
            // student whose group is "10A1".
            var k = search.Trim();
            q = q.Where(s => s.Code.Contains(k, StringComparison.OrdinalIgnoreCase)
                || s.FullName.Contains(k, StringComparison.OrdinalIgnoreCase)
                || s.Group.Contains(k, StringComparison.OrdinalIgnoreCase));
        }
        return q.ToList();
    }

    /// <summary>Thêm thí sinh; mã đã có thì cập nhật thông tin của mã đó.</summary>
    public async Task AddStudentAsync(string code, string fullName, string? group, string? birthday, string? gender)
    {
        await using var c = await OpenAsync();
        // When the code already exists, that row keeps its id and takes the new name, group,
        // birthday and gender; otherwise a new row is added.
        await c.ExecuteAsync(
            """
            INSERT INTO students(code,full_name,grp,birthday,gender) VALUES(@code,@fullName,@group,@birthday,@gender)
            ON CONFLICT(code) DO UPDATE SET full_name=excluded.full_name, grp=excluded.grp,
                birthday=excluded.birthday, gender=excluded.gender;
            """,
            new { code, fullName, group, birthday, gender });
    }

    public async Task UpdateStudentAsync(int id, string code, string fullName, string? group, string? birthday, string? gender)
    {
        await using var c = await OpenAsync();
        // Setting code to one that another student already has breaks the UNIQUE constraint, and
        // the call throws.
        await c.ExecuteAsync(
            "UPDATE students SET code=@code, full_name=@fullName, grp=@group, birthday=@birthday, gender=@gender WHERE id=@id;",
            new { id, code, fullName, group, birthday, gender });
    }

    public async Task DeleteStudentAsync(int id)
    {
        await using var c = await OpenAsync();
        await c.ExecuteAsync("DELETE FROM students WHERE id=@id;", new { id });
    }

    public async Task<int> DeleteStudentsAsync(int[] ids)
    {
        await using var c = await OpenAsync();
        // Dapper expands @ids into one parameter per element; the result is the number of rows
        // actually deleted, so ids that no longer exist are not counted.
        return await c.ExecuteAsync("DELETE FROM students WHERE id IN @ids;", new { ids });
    }

    public async Task<int> SetStudentGroupAsync(int[] ids, string? group)
    {
        await using var c = await OpenAsync();
        // Returns how many students were updated; a null group clears grp for all of them.
        return await c.ExecuteAsync("UPDATE students SET grp=@group WHERE id IN @ids;", new { ids, group });
    }
}
