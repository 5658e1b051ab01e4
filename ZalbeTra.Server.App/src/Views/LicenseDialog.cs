/*
 * Shows and changes the server licence held by the shared LicenseService. The activate button
 * installs a pasted token, and the file button installs the text of a chosen file. Both then call
 * ShowState, which re-reads the plan, licence state, concurrent-candidate limit and expiry from
 * the service and puts a result message under the token box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.Views;

/// <summary>
/// Bản quyền của máy chủ: gói hiện tại, mã máy, hạn dùng; kích hoạt bằng mã hoặc file bản quyền.
/// Mọi kiểm tra do LicenseService làm (chữ ký, mã máy, hạn).
/// </summary>
public sealed class LicenseDialog : Window
{
    /// <summary>
    /// _state holds the licence summary that ShowState rebuilds; _msg holds the last action's
    /// message.
    /// </summary>
    private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _msg = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _token = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, Watermark = "Dán mã kích hoạt vào đây" };

    public LicenseDialog()
    {
        Title = "Bản quyền"; Width = 520; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var head = new TextBlock { Text = "Bản quyền máy chủ thi" };
        head.Classes.Add("h2");
        // The text is selectable so the machine id can be copied out.
        var machine = new SelectableTextBlock { Text = "Mã máy: " + LicenseService.Shared.MachineId, TextWrapping = TextWrapping.Wrap };
        var activate = new Button { Content = "Kích hoạt mã" };
        activate.Classes.Add("primary");
        activate.Click += (_, _) =>
        {
            // Blank or whitespace-only input is ignored, with no message shown.
            if (string.IsNullOrWhiteSpace(_token.Text)) return;
            LicenseService.Shared.InstallToken(_token.Text);
            // After installing, success is judged by IsLicensed. Otherwise the service's
            // RejectReason is shown, or a generic message when there is none.
            ShowState(LicenseService.Shared.IsLicensed ? "Đã kích hoạt." : LicenseService.Shared.RejectReason ?? "Mã không hợp lệ.");
        };
        var file = new Button { Content = "Chọn file bản quyền…" };
        file.Classes.Add("secondary");
        file.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Chọn file bản quyền", AllowMultiple = false });
            if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
            // InstallFromFile takes the whole file as text and returns an error message, or null
            // on success.
            var err = LicenseService.Shared.InstallFromFile(await File.ReadAllTextAsync(path));
            ShowState(err ?? "Đã cài file bản quyền.");
        };
        var close = new Button { Content = "Đóng", IsCancel = true };
        close.Classes.Add("subtle");
        close.Click += (_, _) => Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.AddRange([file, activate, close]);
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        panel.Children.AddRange([head, _state, machine, _token, _msg, buttons]);
        Content = panel;
        // Runs once at construction so the current licence is visible at once, with an empty
        // message.
        ShowState("");
    }

    private void ShowState(string message)
    {
        var l = LicenseService.Shared;
        _state.Text = $"Gói hiện tại: {l.PlanName}" + (l.IsLicensed ? " (đã kích hoạt)" : " (chưa kích hoạt)")
            + $"\nTối đa {l.MaxConcurrent} thí sinh thi cùng lúc"
            + (l.ExpiresAt is { } e ? $"\nHạn dùng: {e:dd/MM/yyyy}" : "");
        _msg.Text = message;
    }
}
