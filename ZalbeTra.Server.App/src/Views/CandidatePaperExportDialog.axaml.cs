/*
 * Shows an Avalonia dialog for exporting candidate papers to a ZIP: the user picks a save path,
 * the view model writes the archive, and a notice reports the written count and failures. While
 * the view model is busy, export clicks, the close button and window closing are all blocked. The
 * dialog closes itself only when at least one paper was written and none failed.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class CandidatePaperExportDialog : Window
{
    public CandidatePaperExportDialog()
    {
        InitializeComponent();
    }

    private CandidatePaperExportViewModel? Vm => DataContext as CandidatePaperExportViewModel;

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        // Ignoring clicks while busy keeps a second export from starting over a running one.
        if (vm == null || vm.IsBusy) return;

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Lưu bài làm thí sinh (ZIP)",
            SuggestedFileName = vm.SuggestedZipName,
            DefaultExtension = "zip",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("ZIP") { Patterns = new[] { "*.zip" } },
            },
        });

        var path = file?.TryGetLocalPath();
        // A cancelled picker, or a location with no local file path, ends the export silently.
        if (string.IsNullOrEmpty(path)) return;

        var (written, failed) = await vm.ExportAsync(path);
        string msg = written > 0 ? $"Đã xuất {written} bài làm vào:\n{path}" : "Không xuất được bài làm nào.";
        if (failed.Count > 0)
            msg += $"\n\n{failed.Count} thí sinh lỗi:\n" + string.Join("\n", failed.Take(8)) + (failed.Count > 8 ? "\n…" : "");
        await ConfirmDialog.NotifyAsync(this, written > 0 ? "Xuất bài làm xong" : "Xuất bài làm không thành công", msg, "OK");
        if (written > 0 && failed.Count == 0)
            Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm != null && vm.IsBusy) return;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        var vm = Vm;
        // Cancelling here also blocks closes from the title bar or system during an export, not
        // just the Close button.
        if (vm != null && vm.IsBusy) e.Cancel = true;
        base.OnClosing(e);
    }
}
