using Avalonia.Controls;
using ZalbeTra.Server.App.Views;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App;

/// <summary>
/// Hỏi LicenseService xem gói hiện tại có cho một tính năng; không có giấy phép hợp lệ thì từ chối
/// và (khi có cửa sổ) báo người dùng.
/// </summary>
public static class LicenseGate
{
    private static LicenseService L => LicenseService.Shared;

    public static bool CanExportReport { get { L.RefreshIfExpired(); return L.IsLicensed; } }
    public static bool CanWebOperate { get { L.RefreshIfExpired(); return L.IsLicensed; } }

    public static Task<bool> RequireExportReportAsync(Window? owner)
        => RequireAsync(CanExportReport, owner, "In/xuất báo cáo");

    public static Task<bool> RequireWebOperateAsync(Window owner)
        => RequireAsync(CanWebOperate, owner, "Điều hành thi qua trình duyệt");

    /// <summary>Gói miễn phí: báo cáo hiển thị nhưng không chọn/sao chép được.</summary>
    public static string ApplyCopyGuard(string html)
    {
        if (CanExportReport) return html;
        const string guard = "<style>html,body{-webkit-user-select:none;user-select:none}</style>"
            + "<script>document.addEventListener('copy',e=>e.preventDefault());document.addEventListener('contextmenu',e=>e.preventDefault());</script>";
        var i = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? html.Insert(i, guard) : guard + html;
    }

    private static async Task<bool> RequireAsync(bool allowed, Window? owner, string feature)
    {
        if (allowed) return true;
        if (owner is not null)
            await ConfirmDialog.NotifyAsync(owner, "Cần nâng cấp bản quyền",
                $"“{feature}” không có trong gói hiện tại ({L.PlanName}).\n\nKích hoạt bản quyền ở Dashboard (nút “Kích hoạt bản quyền”).", "Đã hiểu");
        return false;
    }
}
