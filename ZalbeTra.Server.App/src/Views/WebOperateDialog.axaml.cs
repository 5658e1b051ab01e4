/*
 * Code-behind for a dialog that switches browser-based operation on or off, rotates access codes
 * and shows them as QR codes. Each handler works only when the DataContext is a
 * WebOperateDialogViewModel and passes the real work to it. Enabling must pass a license check,
 * and disabling or rotating must be confirmed first.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

/// <summary>
/// Cho phép, đổi và quản lý điều hành qua trình duyệt.
/// </summary>
public partial class WebOperateDialog : Window
{
    public WebOperateDialog()
    {
        InitializeComponent();
        // Disposes the DataContext on close if it is disposable; a null or non-disposable one is
        // skipped.
        Closed += (_, _) => (DataContext as IDisposable)?.Dispose();
    }

    private async void OnToggle(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WebOperateDialogViewModel vm) return;
        // The checkbox has already flipped when this runs, so a refusal below sets it back to
        // vm.Enabled to keep it in step with the view model.
        var want = EnableBox.IsChecked == true;

        if (want && !await LicenseGate.RequireWebOperateAsync(this))
        {
            EnableBox.IsChecked = vm.Enabled;
            return;
        }
        if (!want && !await ConfirmDialog.AskAsync(this,
                "Tắt điều hành qua trình duyệt?",
                "Mọi người đang điều hành bằng trình duyệt sẽ bị đưa về trang đăng nhập và không ra lệnh được nữa.",
                "Tắt", danger: true))
        {
            EnableBox.IsChecked = vm.Enabled;
            return;
        }

        await vm.SetEnabledAsync(want);
    }

    private async void OnRotate(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WebOperateDialogViewModel vm) return;
        // Cancelling leaves every code unchanged.
        if (!await ConfirmDialog.AskAsync(this,
                "Đổi toàn bộ mã truy cập?",
                "Mã điều hành chung và mã của mọi phòng đều đổi. Mã cũ hết hiệu lực ngay, mọi người đang điều hành phải nhập mã mới.",
                "Đổi mã", danger: true)) return;

        await vm.RotateCodesAsync();
    }

    private void OnChiefQr(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WebOperateDialogViewModel vm) return;
        QrZoomDialog.Show(this, QrImages.Create(vm.ChiefLink),
            "Điều hành chung · " + vm.ChiefCode, "Quét để mở trang điều hành thi");
    }

    private void OnRoomQr(object? sender, RoutedEventArgs e)
    {
        // Each room row's button inherits its RoomCodeRow as DataContext, which identifies whose
        // link to encode.
        if ((sender as Control)?.DataContext is not RoomCodeRow row) return;
        QrZoomDialog.Show(this, QrImages.Create(row.Link),
            $"{row.RoomName} · {row.Code}", "Quét để mở trang điều hành thi");
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
