using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace ZalbeTra.Client.Core.Lockdown;

/// <summary>
/// Kiểm máy khi thi khóa máy: nhiều màn hình, đăng nhập từ xa (Remote Desktop), và máy ảo.
/// Mọi lời gọi Win32 đều an toàn trên OS khác Windows (trả giá trị rỗng).
/// </summary>
public static class MachineChecks
{
    /// <summary>
    /// QDC_ONLY_ACTIVE_PATHS flag value; it must match in both display-config calls.
    /// </summary>
    private const uint QdcOnlyActivePaths = 2;

    /// <summary>DISPLAYCONFIG_PATH_INFO là 72 byte, DISPLAYCONFIG_MODE_INFO là 64 byte.</summary>
    private const int DisplayConfigPathInfoSize = 72;
    /// <summary>
    /// The buffers are sized from these struct sizes, so a wrong size under-allocates what
    /// QueryDisplayConfig writes into.
    /// </summary>
    private const int DisplayConfigModeInfoSize = 64;
    /// <summary>
    /// SM_CMONITORS counts only visible monitors, so a mirrored display counts as one.
    /// </summary>
    private const int SmCMonitors = 80;
    /// <summary>
    /// SM_REMOTESESSION is non-zero in a Remote Desktop session.
    /// </summary>
    private const int SmRemoteSession = 0x1000;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, IntPtr paths, ref uint modeCount, IntPtr modes, IntPtr topology);

    /// <summary>
    /// Số màn hình: số đường hiển thị đang bật (QDC_ONLY_ACTIVE_PATHS). Nhân bản hình giữ 1 đường,
    /// mở rộng (extend) cho 2 đường trở lên. Không đọc được thì rơi về SM_CMONITORS.
    /// Trả -1 nếu không phải Windows.
    /// </summary>
    public static int CountDisplays()
    {
        if (!OperatingSystem.IsWindows())
            return -1;
        var paths = CountActiveDisplayPaths();
        // Zero or -1 from the path query falls back to the metric.
        return paths > 0 ? paths : GetSystemMetrics(SmCMonitors);
    }

    private static int CountActiveDisplayPaths()
    {
        try
        {
            // A non-zero return is a Win32 error code; -1 then leads to the fallback.
            if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out var pathCount, out var modeCount) != 0)
                return -1;
            // For example, 2 paths and 4 modes need 144 and 256 bytes.
            var paths = Marshal.AllocHGlobal((int)pathCount * DisplayConfigPathInfoSize);
            var modes = Marshal.AllocHGlobal((int)modeCount * DisplayConfigModeInfoSize);
            try
            {
                // Path count is read back after the query, because the display setup may change
                // between the two calls.
                return QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) == 0 ? (int)pathCount : -1;
            }
            finally
            {
                Marshal.FreeHGlobal(paths);
                Marshal.FreeHGlobal(modes);
            }
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
        {
            // Windows quá cũ chưa có, rơi về GetSystemMetrics.
            return -1;
        }
    }

    public static bool IsRemoteSession() =>
        OperatingSystem.IsWindows() && GetSystemMetrics(SmRemoteSession) != 0;

    /// <summary>
    /// Tên máy ảo nhận ra được (VirtualBox, VMware, Parallels, QEMU/KVM, Xen, Hyper-V); null nếu là máy thật.
    /// Đọc các chuỗi BIOS trong registry.
    /// </summary>
    public static string? VirtualMachineName()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            // A missing BIOS key counts as a real machine.
            return bios is null ? null : VirtualMachineName(
                bios.GetValue("SystemManufacturer") as string,
                bios.GetValue("SystemProductName") as string,
                bios.GetValue("BIOSVendor") as string);
        }
        catch (Exception e) when (e is SecurityException or IOException or UnauthorizedAccessException)
        {
            // If the registry can't be read, the machine counts as real rather than blocking the
            // exam.
            return null;
        }
    }

    /// <summary>
    /// Tách riêng để test: tìm trong cả ba trường BIOS theo bảng chuỗi định danh, không phân biệt hoa thường.
    /// </summary>
    public static string? VirtualMachineName(string? manufacturer, string? product, string? biosVendor)
    {
        // Joining the fields lets one search cover all three; a null field becomes empty.
        var bios = $"{manufacturer} | {product} | {biosVendor}";
        // Order matters: the first match wins, and "innotek" maps to VirtualBox too.
        foreach (var (needle, name) in new[]
        {
            ("VMware", "VMware"),
            ("VirtualBox", "VirtualBox"),
            ("innotek", "VirtualBox"),
            ("QEMU", "QEMU"),
            ("KVM", "KVM"),
            ("Parallels", "Parallels"),
            ("Xen", "Xen"),
            ("Virtual Machine", "Hyper-V"),
        })
        {
            // Matching is by substring, so a "Xen" or "KVM" anywhere in the joined text also
            // counts.
            if (bios.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return name;
        }
        return null;
    }
}
