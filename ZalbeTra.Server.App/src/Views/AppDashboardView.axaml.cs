using Avalonia.Controls;
using Avalonia.Input;
using ZalbeTra.Server.App.ViewModels;
using System.Diagnostics;

namespace ZalbeTra.Server.App.Views;

public partial class AppDashboardView : UserControl
{
    // Tài liệu hướng dẫn tổ chức thi — đóng gói trong Docs/ của bản cài.
    private const string HelpDocFileName = "HuongDanToChucThi.pdf";

    public AppDashboardView() { InitializeComponent(); }

    /// <summary>Bấm mã QR ⇒ phóng to cho dễ quét.</summary>
    private void OnQrTapped(object? sender, PointerPressedEventArgs e)
    {
        // Dialogs need an owning Window; outside one, the tap is ignored.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        if (DataContext is AppDashboardViewModel vm)
            QrZoomDialog.Show(owner, vm.QrImage, vm.ServerAddress);
    }

    /// <summary>Kích hoạt/nâng cấp license ⇒ mở màn hình nhập khóa; đổi xong thì làm mới dashboard.</summary>
    private async void OnUpgrade(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // Awaited so the license is re-read only after the dialog closes.
        await DialogTelemetry.ShowTracked(new LicenseDialog(), owner);
        (DataContext as AppDashboardViewModel)?.RefreshLicense();
    }

    /// <summary>Mở tài liệu hướng dẫn tổ chức thi (PDF) bằng trình xem mặc định của hệ điều hành.</summary>
    private async void OnOpenHelpDoc(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Resolved from the install directory, not the working directory.
        var path = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Docs", HelpDocFileName);
        var owner = TopLevel.GetTopLevel(this) as Window;

        if (!System.IO.File.Exists(path))
        {
            if (owner is not null)
                await ConfirmDialog.NotifyAsync(owner, "Chưa có tài liệu hướng dẫn",
                    "Không tìm thấy tệp hướng dẫn trong bản cài đặt.\n\nĐây có thể là bản dựng thiếu tài liệu; vui lòng cập nhật lên bản mới nhất hoặc liên hệ hỗ trợ.", "Đã hiểu");
            return;
        }

        try
        {
            // UseShellExecute must be true so the OS hands the PDF to its default viewer;
            // otherwise Process.Start tries to run it as a program and throws.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            // Without an owner window, the failure passes silently.
            if (owner is not null)
                await ConfirmDialog.NotifyAsync(owner, "Không mở được tài liệu",
                    $"Không mở được tệp hướng dẫn.\n\nChi tiết: {ex.Message}", "Đã hiểu");
        }
    }
}
