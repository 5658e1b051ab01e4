namespace ZalbeTra.Server.Core;

/// <summary>
/// Thư mục dùng chung của máy chủ cho mã máy, token bản quyền và mốc giờ (một thư mục cho mọi kỳ thi, mọi phiên bản):
/// ProgramData\ZalbeTra\Server trên Windows, thư mục dữ liệu của người dùng (XDG) ở nơi khác.
/// </summary>
public static class LicensePaths
{
    public static string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(OperatingSystem.IsWindows()
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "ZalbeTra", "Server");
}
