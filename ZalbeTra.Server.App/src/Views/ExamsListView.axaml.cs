/*
 * Code-behind for the exam list. Its handlers pick files or a save location through the window's
 * storage provider, ask for confirmation or a password where needed, and pass the result to
 * ExamsListViewModel. Row actions take the exam row from the Tag of the clicked control. Each
 * handler returns quietly when the view model, the owner window or the chosen path is missing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.Core.FormatImport;

namespace ZalbeTra.Server.App.Views;

public partial class ExamsListView : UserControl
{
    public ExamsListView() => InitializeComponent();

    private ExamsListViewModel? Vm => DataContext as ExamsListViewModel;
    /// <summary>
    /// The hosting window, which pickers and modal dialogs need; it is null while the view is not
    /// attached to a Window.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    private async Task<string?> PickFileAsync(string title, string pattern)
    {
        if (Owner is not { } w) return null;
        var files = await w.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title, AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(title) { Patterns = [pattern] }],
        });
        // TryGetLocalPath can return null for an item with no file-system path, and callers treat
        // that like a cancelled pick.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async void OnImportEpk(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || await PickFileAsync("Gói kỳ thi", "*.epk") is not { } path) return;
        // Starts as null so the first attempt runs without a password; only an
        // EpkPasswordException leads to a prompt.
        string? password = null;
        while (true)
        {
            try
            {
                // A null summary means there is nothing to report, so the summary dialog is
                // skipped.
                if (await vm.ImportEpkAsync(path, password) is { } summary) await EpkImportSummaryDialog.ShowAsync(Owner, summary);
                return;
            }
            catch (EpkPasswordException)
            {
                // Asks again until the password opens the package or the user cancels.
                if (Owner is not { } w) return;
                password = await TextPromptDialog.AskAsync(w, "Gói có mật khẩu",
                    password is null ? "Nhập mật khẩu của gói .epk:" : "Mật khẩu chưa đúng, nhập lại:", "", password: true);
                // Null means the prompt was cancelled. An empty string is still retried as a
                // password.
                if (password is null) return;
            }
        }
    }

    private async void OnImportArchive(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && await PickFileAsync("Bản lưu trữ kỳ thi", "*.zip") is { } path) await vm.ImportArchiveAsync(path);
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        // The exam row comes from the Tag of the clicked button; a sender without an
        // ExamRowViewModel tag does nothing.
        if (Vm is not { } vm || (sender as Control)?.Tag is not ExamRowViewModel row || Owner is not { } w) return;
        var file = await w.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Lưu trữ kỳ thi", SuggestedFileName = row.Name + ".zip", DefaultExtension = "zip",
        });
        // The suggested name is the exam name plus ".zip"; for example, an exam named "Hoc ky 1"
        // suggests "Hoc ky 1.zip".
        if (file?.TryGetLocalPath() is { } path) await vm.ExportArchiveAsync(row, path);
    }

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || (sender as Control)?.Tag is not ExamRowViewModel row || Owner is not { } w) return;
        // The exam is deleted only after confirmation in the danger-styled dialog; cancelling or
        // closing the window leaves it untouched.
        if (await ConfirmDialog.AskAsync(w, "Xóa kỳ thi",
                $"Xóa kỳ thi “{row.Name}” cùng toàn bộ dữ liệu (môn, thí sinh, bài làm)? Không hoàn tác được.", "Xóa", danger: true))
            await vm.DeleteCommand.ExecuteAsync(row);
    }
}
