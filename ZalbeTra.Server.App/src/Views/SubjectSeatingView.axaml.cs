/*
 * Code-behind for the seating view: Export asks for a save location and writes the seating list
 * there through the view model, showing any error as a notice.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectSeatingView : UserControl
{
    public SubjectSeatingView() => InitializeComponent();

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SubjectSeatingViewModel vm || TopLevel.GetTopLevel(this) is not Window w) return;
        var file = await w.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Xuất danh sách xếp chỗ", SuggestedFileName = "xep-cho.xlsx", DefaultExtension = "xlsx",
        });
        // A cancelled picker, or a location without a local path, ends silently.
        if (file?.TryGetLocalPath() is not { } path) return;
        // ExportTo runs synchronously on the UI thread; its exceptions become the "Không xuất
        // được" notice.
        try { vm.ExportTo(path); }
        catch (Exception ex) { await ConfirmDialog.NotifyAsync(w, "Không xuất được", ex.Message, "Đã hiểu"); }
    }
}
