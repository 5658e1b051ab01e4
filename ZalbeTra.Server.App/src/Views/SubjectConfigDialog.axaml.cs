/*
 * Code-behind for a settings window whose save handler validates the view model, shows any error
 * in a notice, asks for confirmation when saving would regrade existing submissions, then saves
 * and closes only on success.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectConfigDialog : Window
{
    public SubjectConfigDialog() => InitializeComponent();

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        // Without the expected view model, saving does nothing and the window stays open.
        if (DataContext is not SubjectConfigDialogViewModel vm) return;

        string? err = vm.Validate();
        if (err is not null)
        {
            await ConfirmDialog.NotifyAsync(this, "Chưa lưu được", err, "Đã hiểu");
            return;
        }

        int attempts = vm.RegradeCountIfSaved();
        // A count of zero skips the prompt and saves directly.
        if (attempts > 0)
        {
            bool ok = await ConfirmDialog.AskAsync(this, "Chấm lại bài đã nộp?",
                $"Môn này đã có {attempts} bài nộp. Lưu quy tắc trừ điểm câu sai mới sẽ chấm lại " +
                $"{attempts} bài đó ngay, điểm đã có sẽ thay đổi. Thí sinh đang thi nhận quy tắc mới khi nộp bài.",
                "Lưu và chấm lại");
            if (!ok) return;
        }

        // A false result keeps the dialog open for retry or cancel.
        if (await vm.SaveAsync()) Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
