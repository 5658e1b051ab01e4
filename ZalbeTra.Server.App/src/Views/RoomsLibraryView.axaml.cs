/*
 * Code-behind for the room library: each row's save and delete buttons carry their RoomLibRow in
 * Tag. Saving normalises the grid size and chooses a seat mask before the view model applies it;
 * deleting asks for confirmation first.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.Core.Seating;

namespace ZalbeTra.Server.App.Views;

public partial class RoomsLibraryView : UserControl
{
    public RoomsLibraryView() => InitializeComponent();

    private async void OnSaveGrid(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RoomsLibraryViewModel vm || (sender as Control)?.Tag is not RoomLibRow row) return;
        // Negative sizes are clamped to zero. For example rows -2 and cols 5 become 0 and 5, so
        // unless the stored mask fits that size, the layout becomes the empty string.
        int rows = Math.Max(0, row.Rows), cols = Math.Max(0, row.Cols);
        // A seat mask of the same size is kept; a new size starts with every seat on.
        var layout = RoomLayout.HasMask(row.Layout, rows, cols) ? row.Layout! : rows > 0 && cols > 0 ? RoomLayout.AllOn(rows, cols) : "";
        await vm.ApplyLayoutAsync(row, rows, cols, layout);
    }

    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not RoomsLibraryViewModel vm || (sender as Control)?.Tag is not RoomLibRow row || TopLevel.GetTopLevel(this) is not Window w) return;
        if (await ConfirmDialog.AskAsync(w, "Xóa phòng", $"Xóa phòng “{row.Name}” khỏi Thư viện?", "Xóa", danger: true))
            vm.DeleteCommand.Execute(row);
    }
}
