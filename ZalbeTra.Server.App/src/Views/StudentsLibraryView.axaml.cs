/*
 * Code-behind for the student library: buttons forward to StudentsLibraryViewModel and open
 * dialogs owned by the window that hosts this control. Add and edit share EditAsync. Single and
 * bulk deletes confirm first. Excel import picks a file, shows the import dialog the view model
 * builds, then refreshes the list.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class StudentsLibraryView : UserControl
{
    public StudentsLibraryView() => InitializeComponent();

    private StudentsLibraryViewModel? Vm => DataContext as StudentsLibraryViewModel;
    /// <summary>
    /// Null while the control is not inside a window; every handler that opens a dialog stops in
    /// that case.
    /// </summary>
    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    /// <summary>
    /// A null row opens the dialog for a new student. The list is reloaded after the dialog closes,
    /// whether the user saved or cancelled.
    /// </summary>
    private async Task EditAsync(StudentRow? row)
    {
        if (Vm is not { } vm || Owner is not { } w) return;
        await new StudentDialog { DataContext = new StudentDialogViewModel(vm.Library, row?.Student) }.ShowDialog(w);
        await vm.ReloadAsync();
    }

    private async void OnAddDialog(object? sender, RoutedEventArgs e) => await EditAsync(null);
    private async void OnEdit(object? sender, RoutedEventArgs e) => await EditAsync((sender as Control)?.Tag as StudentRow);

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || (sender as Control)?.Tag is not StudentRow row || Owner is not { } w) return;
        if (await ConfirmDialog.AskAsync(w, "Xóa học sinh", $"Xóa “{row.Code} – {row.FullName}” khỏi Thư viện?", "Xóa", danger: true))
            await vm.DeleteAsync(row);
    }

    private async void OnDeleteSelected(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } w) return;
        // The count in the prompt is read from the view model's current selection when the prompt
        // opens.
        if (await ConfirmDialog.AskAsync(w, "Xóa học sinh", $"Xóa {vm.SelectedCount} học sinh đã chọn khỏi Thư viện?", "Xóa", danger: true))
            await vm.DeleteSelectedAsync();
    }

    private async void OnBulkGroup(object? sender, RoutedEventArgs e) { if (Vm is { } vm) await vm.ApplyBulkGroupAsync(); }
    private void OnClearSelection(object? sender, RoutedEventArgs e) => Vm?.ClearSelection();

    private async void OnImportExcel(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || Owner is not { } w) return;
        var files = await w.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Chọn tệp Excel", AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Excel") { Patterns = ["*.xlsx"] }],
        });
        // A cancelled picker, or a file without a local path, returns before the refresh below
        // runs.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        // BuildImportDialog reads the file and may throw; the error is shown as a notice instead
        // of escaping the async void handler.
        try { await new ExcelImportDialog { DataContext = vm.BuildImportDialog(path) }.ShowDialog(w); }
        catch (Exception ex) { await ConfirmDialog.NotifyAsync(w, "Không đọc được tệp", ex.Message, "Đã hiểu"); }
        // The refresh runs after a finished import and after a read error alike.
        await vm.RefreshAfterImport();
    }
}
