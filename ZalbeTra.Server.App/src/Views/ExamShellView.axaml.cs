using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.Printing;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

/// <summary>
/// Shell phiên thi. Chứa sidebar (Tổng quan/Môn thi/Lịch thi/Thí sinh) + vùng nội dung.
/// </summary>
public partial class ExamShellView : UserControl
{
    public ExamShellView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This is null when DataContext is not the shell view model, so every handler then does
    /// nothing.
    /// </summary>
    private ExamShellViewModel? Vm => DataContext as ExamShellViewModel;

    /// <summary>
    /// Mở kỳ thi mà lần trước còn phiếu trả lời tự in chưa ra giấy (app bị tắt giữa chừng,
    /// máy in lỗi): hỏi in lại; không in thì coi như bỏ, không nhắc nữa. Nếu hiện chưa in được
    /// (chưa chọn máy in hoặc bản quyền không cho) thì chỉ báo, các phiếu vẫn được giữ lại.
    /// </summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (Vm?.AutoPrint is not { PreviousPending: { Count: > 0 } } printer) return;
        // The dialogs need an owner window; without one, nothing is asked and the pending sheets
        // are left untouched.
        if (TopLevel.GetTopLevel(this) is not Window w) return;
        var count = printer.PreviousPending.Count;
        // A missing printer is checked before the license, so only one reason is shown even when
        // both apply.
        string? skip = AutoPrintSettings.Current.PrinterName is null
            ? "chưa chọn máy in (bấm ô 🖨 Tự in ở đầu màn hình để chọn)"
            : (!LicenseGate.CanExportReport ? "gói bản quyền hiện tại không cho in báo cáo" : null);
        // When printing is blocked, return without dismissing, so the sheets stay pending and the
        // prompt comes back on the next open.
        if (skip is not null)
        {
            await ConfirmDialog.NotifyAsync(w, "Còn phiếu trả lời chưa in",
                $"Lần mở kỳ thi trước còn {count} phiếu trả lời tự in chưa ra giấy, nhưng hiện chưa in được vì {skip}.\n\n"
                + "Các phiếu này vẫn được giữ lại; khắc phục xong rồi mở lại kỳ thi để in.", "Đã hiểu");
            return;
        }
        // Declining dismisses the previous pending sheets for good, so this prompt never repeats
        // for them; only accepting prints them.
        if (await ConfirmDialog.AskAsync(w, "Còn phiếu trả lời chưa in",
                $"Lần mở kỳ thi trước còn {count} phiếu trả lời tự in chưa ra giấy "
                + "(app bị tắt giữa chừng hoặc máy in lỗi).\n\nIn ngay các phiếu này?", "In ngay"))
            printer.PrintPreviousPending();
        else
            printer.DismissPreviousPending();
    }

    private void OnAutoPrintPanelOpening(object? sender, EventArgs e) => Vm?.OpenAutoPrintPanel();

    private async void OnAutoPrintRefreshPrinters(object? sender, RoutedEventArgs e)
    {
        if (Vm?.AutoPrintConfig is { } c) await c.RefreshPrintersAsync();
    }

    private async void OnAutoPrintSave(object? sender, RoutedEventArgs e)
    {
        if (Vm?.AutoPrintConfig is { } c && TopLevel.GetTopLevel(this) is Window w) await c.SaveAsync(w);
    }

    private async void OnAutoPrintDiscardFailed(object? sender, RoutedEventArgs e)
    {
        if (Vm is null || TopLevel.GetTopLevel(this) is not Window w) return;
        var failed = Vm.AutoPrint.FailedCount;
        // With no failed sheets, skip the confirmation entirely.
        if (failed == 0) return;
        if (await ConfirmDialog.AskAsync(w, "Bỏ các phiếu in lỗi",
                $"Bỏ {failed} phiếu trả lời đang in lỗi? Các phiếu này sẽ không tự in nữa và không được nhắc lại.\n\n"
                + "Vẫn in lại được bằng 🖨 In/Xuất dữ liệu → 📝 Phiếu trả lời ở thẻ điều hành môn.", "Bỏ phiếu lỗi", danger: true))
            Vm.AutoPrint.DiscardFailed();
    }
}
