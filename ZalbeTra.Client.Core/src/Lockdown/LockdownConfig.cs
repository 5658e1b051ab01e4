using System;
using System.IO;
using System.Text.Json;

namespace ZalbeTra.Client.Core.Lockdown;

/// <summary>
/// Cấu hình chế độ thi khóa máy, đọc từ file. Không có giao diện.
/// </summary>
/// <param name="SkipVmCheck">
/// Bỏ qua bước phát hiện máy ảo. Chỉ dùng trên máy thử nghiệm: đặt <c>"skipVmCheck": true</c> ở
/// <c>ZalbeTra/lockdown.json</c> trong CommonApplicationData (Windows) hoặc <c>/etc/zalbetra/lockdown.json</c>.
/// Không đặt trên máy thi thật.
/// </param>
public sealed record LockdownConfig(bool SkipVmCheck)
{
    /// <summary>Đọc config; thiếu file hoặc hỏng trả về mặc định.</summary>
    public static LockdownConfig Load()
    {
        // Windows reads from CommonApplicationData, every other OS from the fixed path under /etc,
        // so the file is shared by all users of the machine.
        var path = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalbeTra", "lockdown.json")
            : "/etc/zalbetra/lockdown.json";
        try
        {
            // A missing file counts the same as a file with no flag: the VM check stays on.
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : new LockdownConfig(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new LockdownConfig(false);
        }
    }

    /// <summary>
    /// Only a literal JSON true turns the skip on; a string "true", the number 1, a non-object root
    /// or bad JSON all give false.
    /// </summary>
    public static LockdownConfig Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Anything but JsonValueKind.True for skipVmCheck keeps the VM check on.
            return new LockdownConfig(doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("skipVmCheck", out var vm)
                && vm.ValueKind == JsonValueKind.True);
        }
        catch (JsonException)
        {
            return new LockdownConfig(false);
        }
    }
}
