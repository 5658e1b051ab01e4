/*
 * Modal window that makes an account with no recovery email enter one, closing either with the
 * saved email or with null on logout. AskAsync stores the caller's save callback, fills in the
 * reason text, focuses the email box once opened, and shows the window through
 * DialogTelemetry.ShowTracked. Both the Save button and Enter run one path: trim, validate, call
 * the callback, and close only when it reports no error.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.Core.Accounts;

namespace ZalbeTra.Server.App.Views;

/// <summary>
/// Bắt buộc nhập email khôi phục khi tài khoản chưa có.
/// </summary>
public partial class EmailRequiredDialog : Window
{
    private Func<string, Task<string?>>? _save; // trả null = OK, còn lại = thông báo lỗi

    public EmailRequiredDialog()
    {
        InitializeComponent();
    }

    /// <summary>Hiện dialog đến khi <paramref name="save"/> ghi lại thành công.</summary>
    public static Task<string?> AskAsync(Window owner, UserRecord user, Func<string, Task<string?>> save)
    {
        var d = new EmailRequiredDialog { _save = save };
        d.ReasonText.Text = $"Tài khoản “{user.Username}” chưa có email. Email dùng để nhận " +
                           "MÃ KHÔI PHỤC khi quên mật khẩu — thiếu email thì chỉ còn cách dùng mã " +
                           "khôi phục giấy (dễ thất lạc). Vui lòng nhập email để tiếp tục sử dụng phần mềm.";
        d.Opened += (_, _) => d.EmailBox.Focus();
        return DialogTelemetry.ShowTracked<string>(d, owner);
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
        => await SaveAsync();

    private async Task SaveAsync()
    {
        var email = (EmailBox.Text ?? "").Trim();
        if (!RecoveryMailClient.IsValidEmail(email)) { ShowError("Email không hợp lệ."); return; }
        // Disabled while the callback runs; the finally block re-enables it after an error message
        // or an exception.
        SaveBtn.IsEnabled = false;
        try
        {
            // With no callback set, a valid email counts as saved.
            var err = _save is null ? null : await _save(email);
            if (err is not null) { ShowError(err); return; }
            Close(email);
        }
        finally { SaveBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Logout closes with a null result, so no email is returned.
    /// </summary>
    private void OnLogout(object? sender, RoutedEventArgs e) => Close(null);

    private async void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter) await SaveAsync();
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.IsVisible = true;
    }
}
