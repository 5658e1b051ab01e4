/*
 * Code-behind for the subject schedule: Pick rooms gets a picker view model from the subject view
 * model and shows it modally. Only when the picker reports a change are the added room names sent
 * back to be saved.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectScheduleView : UserControl
{
    public SubjectScheduleView() => InitializeComponent();

    private async void OnPickRooms(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SubjectScheduleViewModel vm || TopLevel.GetTopLevel(this) is not Window w) return;
        var picker = vm.BuildRoomPicker();
        await new RoomPickerDialog { DataContext = picker }.ShowDialog(w);
        // Changed guards against saving when the dialog was cancelled or nothing was added.
        if (picker.Changed) await vm.AddPickedRoomsAsync(picker.AddedNames);
    }
}
