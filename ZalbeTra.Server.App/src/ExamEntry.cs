namespace ZalbeTra.Server.App;

/// <summary>
/// Một kỳ thi trong thư mục dữ liệu: tên kỳ thi là tên thư mục chứa exam.db (như gói lưu trữ ExamPackage đọc ra).
/// </summary>
public sealed record ExamEntry(string Folder)
{
    public const string DbFile = "exam.db";
    public string Name => Path.GetFileName(Folder);
    public string DbPath => Path.Combine(Folder, DbFile);
    public DateTime Created => Directory.GetCreationTime(Folder);
    public string Info
    {
        get
        {
            long size = 0;
            try { size = new FileInfo(DbPath).Length; } catch { }
            return $"Tạo {Created:dd/MM/yyyy HH:mm} · {size / 1024.0 / 1024.0:0.0} MB";
        }
    }
}
