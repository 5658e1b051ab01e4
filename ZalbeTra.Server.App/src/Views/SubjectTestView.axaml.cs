/*
 * Code-behind for a subject's test list. Each handler reads the page view model from DataContext
 * and finds the hosting Window. It then opens a modal dialog whose view model the page view model
 * builds, and most handlers call Reload once the dialog closes so the list shows any changes. Row
 * buttons get their SubjectTestSummary from the clicked control's Tag. Part editing opens one
 * dialog per part, collects the saved edits into one edit source, and writes that source once at
 * the end.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectTestView : UserControl
{
    public SubjectTestView() => InitializeComponent();

    private SubjectTestViewModel? Vm => DataContext as SubjectTestViewModel;

    private async void OnPick(object? sender, RoutedEventArgs e)
    {
        // The handler does nothing when DataContext is not the expected view model or the view is
        // not hosted in a Window, because ShowDialog needs an owner window.
        if (Vm is not { } vm || TopLevel.GetTopLevel(this) is not Window w) return;
        await new TestPickerDialog { DataContext = vm.BuildPicker() }.ShowDialog(w);
        vm.Reload();
    }

    /// <summary>
    /// All three import buttons share ImportAsync and differ only in the ImportSource they pass;
    /// the returned task is discarded.
    /// </summary>
    private void OnImportWord(object? sender, RoutedEventArgs e) => _ = ImportAsync(ImportSource.Word);
    private void OnImportTpk(object? sender, RoutedEventArgs e) => _ = ImportAsync(ImportSource.Tpk);
    private void OnImportQti(object? sender, RoutedEventArgs e) => _ = ImportAsync(ImportSource.Qti);

    private async Task ImportAsync(ImportSource source)
    {
        if (Vm is not { } vm || TopLevel.GetTopLevel(this) is not Window w) return;
        await new ImportTestDialog { DataContext = vm.BuildImport(source) }.ShowDialog(w);
        vm.Reload();
    }

    private async void OnVariants(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || (sender as Control)?.Tag is not SubjectTestSummary t || TopLevel.GetTopLevel(this) is not Window w) return;
        await new VariantsDialog { DataContext = vm.BuildVariants(t) }.ShowDialog(w);
        vm.Reload();
    }

    /// <summary>Sửa lần lượt từng phần của đề (nội dung chung + điểm); đóng không lưu thì bỏ qua phần đó.</summary>
    private async void OnEditParts(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || (sender as Control)?.Tag is not SubjectTestSummary t || TopLevel.GetTopLevel(this) is not Window w) return;
        // The edit source is disposed when the handler returns, after any save has finished.
        using var source = vm.BuildEditSource(t);
        // A test without parts gets a status message instead of an empty run of dialogs.
        if (source.Model.Parts.Count == 0) { vm.Status = $"Đề “{t.Name}” không chia phần."; return; }
        var changed = false;
        var n = 0;
        foreach (var part in source.Model.Parts.OrderBy(p => p.DisplayIndex))
        {
            // n counts parts in display order from 1, so the dialog for the third part gets 3.
            var dlg = vm.BuildPartEdit(part, ++n);
            await new PartEditDialog { DataContext = dlg }.ShowDialog(w);
            // Closing a dialog without saving leaves that part unchanged and moves on to the next
            // part.
            if (!dlg.Saved) continue;
            part.Html = dlg.Html; part.Score = dlg.Score; changed = true;
        }
        // The write happens only if at least one part dialog was saved, so cancelling every dialog
        // writes nothing.
        if (changed) await vm.SaveEditedAsync(source);
    }

    private async void OnPreview(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || (sender as Control)?.Tag is not SubjectTestSummary t || TopLevel.GetTopLevel(this) is not Window w) return;
        await new TestPreviewDialog { DataContext = vm.BuildPreview(t) }.ShowDialog(w);
    }
}
