using System.Text.Json;

namespace ZalbeTra.Client.Core;

public sealed record RememberedServer(string Host, int Port, string Name);

public static class ConnectionStore
{
    /// <summary>
    /// This file sits in the same ZalbeTraExam folder as client_id.txt.
    /// </summary>
    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalbeTraExam", "connection.json");

    public static RememberedServer? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // A corrupt or unreadable file returns null, the same as no saved server. A file
            // holding JSON null also yields null.
            return JsonSerializer.Deserialize<RememberedServer>(File.ReadAllText(FilePath));
        }
        catch (Exception) { return null; }
    }

    public static void Save(RememberedServer server)
    {
        try
        {
            // All failures are swallowed, so a failed save only means the server must be entered
            // again on the next run.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(server));
        }
        catch (Exception) { /* Không để lỗi I/O làm chặn kết nối server. */ }
    }

    // Quên server đã lưu — lần chạy sau sẽ hiện hộp nhập thủ công.
    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (Exception) { /* best-effort */ }
    }
}
