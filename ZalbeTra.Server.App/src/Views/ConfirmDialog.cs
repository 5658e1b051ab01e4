/*
 * Builds small modal windows in code: yes/no confirmations, plain notices, one-line text prompts,
 * an enlarged QR viewer, and a wrapper that records a feature-use event before showing a dialog.
 * ConfirmDialog.Build is the shared layout: a title heading, a wrapped message, an optional extra
 * control, then a right-aligned button row. The OK button closes the window with true and the
 * optional cancel button closes it with false. TextPromptDialog passes a TextBox as the extra
 * control and reads its text only after the dialog reports true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalbeTra.Server.App.Views;

/// <summary>Hộp hỏi/báo đơn giản (modal). Đóng bằng nút X = không đồng ý.</summary>
public static class ConfirmDialog
{
    public static async Task<bool> AskAsync(Window owner, string title, string message, string okText, bool danger = false)
        => await Build(title, message, okText, "Hủy", danger).ShowDialog<bool?>(owner) == true;

    public static Task NotifyAsync(Window owner, string title, string message, string okText)
        => Build(title, message, okText, null, false).ShowDialog<bool?>(owner);

    /// <summary>
    /// The extra control, when given, sits between the message and the buttons, so the caller can
    /// still read its state after ShowDialog completes. The window is returned unshown, and the
    /// caller is responsible for showing it.
    /// </summary>
    internal static Window Build(string title, string message, string okText, string? cancelText, bool danger, Control? extra = null)
    {
        var w = new Window
        {
            Title = title, Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var ok = new Button { Content = okText, IsDefault = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The style class picks the look: "danger" for destructive actions such as deletion,
        // otherwise "primary".
        ok.Classes.Add(danger ? "danger" : "primary");
        ok.Click += (_, _) => w.Close(true);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // IsCancel lets Escape trigger this button; the button exists only when a cancel text is
        // given.
        if (cancelText is not null)
        {
            var cancel = new Button { Content = cancelText, IsCancel = true, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
            cancel.Classes.Add("subtle");
            cancel.Click += (_, _) => w.Close(false);
            buttons.Children.Add(cancel);
        }
        // OK is added after cancel so it ends up rightmost in the row.
        buttons.Children.Add(ok);
        var head = new TextBlock { Text = title };
        head.Classes.Add("h2");
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 14 };
        panel.Children.Add(head);
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        if (extra is not null) panel.Children.Add(extra);
        panel.Children.Add(buttons);
        w.Content = panel;
        return w;
    }
}

/// <summary>Hỏi một dòng chữ.</summary>
public static class TextPromptDialog
{
    /// <summary>Mật khẩu cho gói .tpk khi xuất: null = hủy, "" = không đặt mật khẩu.</summary>
    public static async Task<string?> AskExportPasswordAsync(Window owner, string testName)
    {
        var box = new TextBox { PasswordChar = '●', Watermark = "Để trống nếu không cần mật khẩu" };
        var w = ConfirmDialog.Build("Xuất đề “" + testName + "”",
            "Đặt mật khẩu cho gói đề (người nhập gói phải có mật khẩu này).", "Xuất", "Hủy", false, box);
        // The box is read only on OK, and a null Text becomes "", so an empty answer (no password)
        // stays distinct from null (cancelled).
        return await w.ShowDialog<bool?>(owner) == true ? box.Text ?? "" : null;
    }

    /// <summary>Hỏi một dòng chữ; null = hủy.</summary>
    public static async Task<string?> AskAsync(Window owner, string title, string message, string initial = "", bool password = false)
    {
        var box = new TextBox { Text = initial };
        // Password mode only masks the input; the returned text is what was typed.
        if (password) box.PasswordChar = '●';
        var w = ConfirmDialog.Build(title, message, "OK", "Hủy", false, box);
        return await w.ShowDialog<bool?>(owner) == true ? box.Text ?? "" : null;
    }
}

/// <summary>Mã QR phóng to cho dễ quét.</summary>
public static class QrZoomDialog
{
    public static void Show(Window owner, Avalonia.Media.Imaging.Bitmap? image, string title) => Show(owner, image, title, "");

    public static void Show(Window owner, Avalonia.Media.Imaging.Bitmap? image, string title, string subtitle)
    {
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        // The white padded border gives the code a light background whatever the window theme is.
        panel.Children.Add(new Border { Background = Brushes.White, Padding = new Thickness(10), Child = new Image { Source = image, Width = 420, Height = 420 } });
        panel.Children.Add(new SelectableTextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        if (!string.IsNullOrEmpty(subtitle)) panel.Children.Add(new TextBlock { Text = subtitle, HorizontalAlignment = HorizontalAlignment.Center });
        // Show, unlike ShowDialog, is non-modal: the method returns at once and the owner stays
        // usable while the QR window is open.
        new Window { Title = title, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel }.Show(owner);
    }
}

/// <summary>Mở hộp thoại và ghi lại một sự kiện dùng tính năng (lỗi telemetry không chặn hộp thoại).</summary>
public static class DialogTelemetry
{
    public static async Task ShowTracked(Window dialog, Window? owner)
    {
        Track(dialog);
        // With an owner the dialog is modal, and awaiting ShowDialog completes when it closes.
        if (owner is not null) { await dialog.ShowDialog(owner); return; }
        // Without an owner, a TaskCompletionSource completed from Closed gives the same "wait
        // until closed" behaviour for a non-modal window. The handler is attached before Show so
        // that a quick close is not missed.
        var done = new TaskCompletionSource();
        dialog.Closed += (_, _) => done.TrySetResult();
        dialog.Show();
        await done.Task;
    }

    /// <summary>
    /// This overload requires an owner and hands back the value the dialog passes to Close.
    /// </summary>
    public static Task<T?> ShowTracked<T>(Window dialog, Window owner)
    {
        Track(dialog);
        return dialog.ShowDialog<T?>(owner);
    }

    private static void Track(Window dialog)
    {
        // The event name is a fixed prefix plus the window title, or the type name when the title
        // is null. Any exception from tracking is swallowed so the dialog still opens.
        try { ZalbeTra.Telemetry.Track.Feature("Hộp thoại · " + (dialog.Title ?? dialog.GetType().Name)); } catch { }
    }
}
