using Microsoft.Win32;

namespace ZalbeTra.Client.Core;

// Định danh bền cho thiết bị thi. Windows + HKLM đọc phải máy-khác-thi phải giữ registry.
public static class ClientIdentity
{
    /// <summary>
    /// Cached after the first call, so a random fallback id stays the same for the rest of the
    /// process.
    /// </summary>
    private static string? _cached;

    public static string Get()
    {
        if (_cached != null) return _cached;

        return _cached = ReadMachineGuid() ?? ReadOrCreateFileId();
    }

    // HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid
    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 64-bit registry view lets a 32-bit process read the real key instead of the
            // WOW6432Node copy.
            using var root = RegistryKey
                .OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var v = root?.GetValue("MachineGuid") as string;
            // A blank value counts as missing, which sends the lookup to the file fallback.
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }
        catch
        {
            return null; // Không có quyền / GPO block — chuyển sang fallback.
        }
    }

    // Fallback: sinh GUID 1 lần vào %LocalAppData% (sống sót sau restart app, xoá app thì mất).
    private static string ReadOrCreateFileId()
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalbeTraExam");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "client_id.txt");

            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // An empty or whitespace-only file is treated as absent and gets overwritten with
                // a new id.
                if (!string.IsNullOrEmpty(existing)) return existing;
            }

            var fresh = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, fresh);
            return fresh;
        }
        catch
        {
            // If the file cannot be written, every process start gets a different id. The id is
            // cached, so it stays stable within one run.
            return Guid.NewGuid().ToString("N"); // Cùng lắm vỡ binding /rebind, không phải crash.
        }
    }
}
