/*
 * Manages the app's data folder: the constructor creates the exams directory and opens the shared
 * library database, and each exam lives in its own subfolder holding its database file. Exams are
 * listed from subfolders that actually contain that file, newest first. Creating and importing
 * both get a folder from NewFolder, which cleans up the name. Imports then try RenameQuiet to
 * adopt the name stored in the package, and they delete the half-built folder if the import
 * throws. Rename, delete and cleanup clear all SQLite connection pools before touching the folder,
 * so pooled connections are closed first.
 */
using ZalbeTra.Server.Core.FormatImport;
using ZalbeTra.Server.Core.Library;
using ZalbeTra.Server.Core.Packaging;
using ZalbeTra.Server.Core.Persistence;
using ZalbeTra.Server.App;

namespace ZalbeTra.Server.App.Hosting;

/// <summary>
/// Dữ liệu của app: thư mục dữ liệu (biến môi trường ZALBETRA_DATA, mặc định LocalApplicationData/ZalbeTra),
/// thư viện dùng chung (data.db) và các kỳ thi, mỗi kỳ một thư mục exams/&lt;tên kỳ thi&gt;/exam.db.
/// </summary>
public sealed class AppContext
{
    public const string DataEnv = "ZALBETRA_DATA";
    public string DataDir { get; }
    public string ExamsDir => Path.Combine(DataDir, "exams");
    public string LibraryDbPath => Path.Combine(DataDir, "data.db");
    public LibraryRepository Library { get; }
    public LibraryTestStore Tests { get; }

    /// <summary>
    /// A null dataDir falls back to DefaultDataDir. CreateDirectory also creates DataDir as the
    /// parent of the exams folder. Library and Tests are both opened on the same data.db path.
    /// </summary>
    public AppContext(string? dataDir = null)
    {
        DataDir = dataDir ?? DefaultDataDir();
        Directory.CreateDirectory(ExamsDir);
        Library = new LibraryRepository(LibraryDbPath);
        Tests = new LibraryTestStore(LibraryDbPath);
    }

    public static string DefaultDataDir()
    {
        var env = Environment.GetEnvironmentVariable(DataEnv);
        // An empty or whitespace-only environment value is ignored, and the per-user local
        // application data folder is used instead.
        return !string.IsNullOrWhiteSpace(env) ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeTra");
    }

    public IReadOnlyList<ExamEntry> ListExams()
    {
        // Covers the case where the exams folder was removed after construction; the result is an
        // empty list rather than an exception.
        if (!Directory.Exists(ExamsDir)) return [];
        // Subfolders without the database file are skipped. Ordering is by the folder's creation
        // time, newest first.
        return Directory.GetDirectories(ExamsDir)
            .Where(d => File.Exists(Path.Combine(d, ExamEntry.DbFile)))
            .Select(d => new ExamEntry(d))
            .OrderByDescending(e => e.Created)
            .ToList();
    }

    public async Task<ExamEntry> CreateEmptyAsync(string name)
    {
        // exact: true makes an existing folder of the same cleaned name throw, instead of
        // receiving a " (2)" suffix.
        var dir = NewFolder(name, exact: true);
        var repo = new ExamRepository(Path.Combine(dir, ExamEntry.DbFile));
        // The repository is used only to create the database; it is disposed before the entry is
        // returned.
        await repo.InitializeAsync();
        repo.Dispose();
        return new ExamEntry(dir);
    }

    public ExamEntry RenameExam(ExamEntry e, string name)
    {
        // Rejects characters that are invalid in folder names, and names made only of dots and
        // spaces such as ".." or "  ".
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Trim('.', ' ').Length == 0)
            throw new InvalidOperationException("Tên kỳ thi có ký tự không dùng được trong tên thư mục.");
        // The duplicate check ignores case and skips the exam itself, so renaming "toan" to "Toan"
        // passes this check.
        if (ListExams().Any(x => x.Folder != e.Folder && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Đã có kỳ thi tên “{name}”.");
        var dir = Path.Combine(ExamsDir, name);
        // Closes pooled SQLite connections before the folder is moved.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A case-only rename goes through a temporary name, since some file systems ignore case.
        if (string.Equals(dir, e.Folder, StringComparison.OrdinalIgnoreCase) && dir != e.Folder)
        {
            // For example, a folder "Thi" becomes "Thi~3f9a1c" and then "THI"; six hex characters
            // of a new GUID keep the temporary name distinct.
            var tmp = e.Folder + "~" + Guid.NewGuid().ToString("N")[..6];
            Directory.Move(e.Folder, tmp);
            Directory.Move(tmp, dir);
        }
        else if (dir != e.Folder) Directory.Move(e.Folder, dir);
        return new ExamEntry(dir);
    }

    public async Task DeleteExamAsync(ExamEntry e)
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // The recursive delete runs on a thread-pool thread. Pools were cleared just before it.
        await Task.Run(() => Directory.Delete(e.Folder, recursive: true));
    }

    public Task ExportArchiveAsync(ExamEntry e, string path) => ExamPackage.ExportAsync(e.DbPath, path);

    public async Task<(ExamEntry Exam, EpkImportResult Summary)> ImportEpkAsync(string path, string? password)
    {
        // The folder is first named after the archive file without its extension, with a numeric
        // suffix if that name is taken.
        var dir = NewFolder(Path.GetFileNameWithoutExtension(path));
        try
        {
            // A null password is passed on as an empty string.
            var r = await EpkImporter.ImportAsync(path, password ?? "", Path.Combine(dir, ExamEntry.DbFile));
            return (RenameQuiet(new ExamEntry(dir), r.ExamName), r);
        }
        catch { TryDelete(dir); throw; }
    }

    public async Task<ExamEntry> ImportArchiveAsync(string path)
    {
        var dir = NewFolder(Path.GetFileNameWithoutExtension(path));
        try
        {
            var r = await ExamPackage.ImportAsync(path, Path.Combine(dir, ExamEntry.DbFile));
            return RenameQuiet(new ExamEntry(dir), r.ExamName);
        }
        catch { TryDelete(dir); throw; }
    }

    /// <summary>Đặt tên kỳ thi vừa nhập theo tên trong gói; tên không dùng được hoặc đã có thì giữ tên thư mục.</summary>
    private ExamEntry RenameQuiet(ExamEntry e, string? name)
    {
        // Null, blank or unchanged names keep the entry as it is, and any rename failure (bad
        // characters, duplicate name, move error) is swallowed. The exam then keeps its folder
        // name.
        try { return string.IsNullOrWhiteSpace(name) || name == e.Name ? e : RenameExam(e, name.Trim()); }
        catch { return e; }
    }

    /// <summary>Thư mục mới mang tên kỳ thi (ký tự không hợp lệ thành "_"); thêm " (2)"… nếu trùng, trừ khi <paramref name="exact"/>.</summary>
    private string NewFolder(string name, bool exact = false)
    {
        // Invalid characters become "_", then leading and trailing dots and spaces are trimmed.
        // For example, "HK1/2024." becomes "HK1_2024".
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
        // A name that ends up empty gets a fixed default name.
        if (safe.Length == 0) safe = "Kỳ thi";
        var dir = Path.Combine(ExamsDir, safe);
        if (exact && Directory.Exists(dir)) throw new InvalidOperationException($"Đã có kỳ thi tên “{safe}”.");
        // If "Toán" exists the loop tries "Toán (2)", then "Toán (3)", until a free name is found.
        // With exact, this loop never runs, because the check above already threw.
        for (var n = 2; Directory.Exists(dir); n++) dir = Path.Combine(ExamsDir, $"{safe} ({n})");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Cleanup is best effort and all errors are swallowed. The import methods call it from a catch
    /// block just before rethrowing the original exception.
    /// </summary>
    private static void TryDelete(string dir) { try { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); Directory.Delete(dir, true); } catch { } }
}
