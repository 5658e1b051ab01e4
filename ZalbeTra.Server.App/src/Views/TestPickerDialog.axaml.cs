/*
 * Dialog window whose add handler asks its view model to add the selection, closing only on
 * success, while the close handler always closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class TestPickerDialog : Window
{
    public TestPickerDialog()
    {
        InitializeComponent();
    }

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as TestPickerDialogViewModel;
        // Stays open if the DataContext is not that view model or the add reports false.
        if (vm is not null && await vm.AddSelectedAsync())
            Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
