/*
 * Code-behind for the room picker: Add closes with true only when AddSelectedAsync reports success
 * and otherwise leaves the dialog open; Cancel closes with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class RoomPickerDialog : Window
{
    public RoomPickerDialog() => InitializeComponent();

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        if (DataContext is RoomPickerDialogViewModel vm && await vm.AddSelectedAsync()) Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
