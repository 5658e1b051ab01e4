/*
 * Code-behind for the Excel import window. Import closes it with true only when the view model's
 * import succeeds, so a failed import keeps the dialog open.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class ExcelImportDialog : Window
{
    public ExcelImportDialog() => InitializeComponent();

    private async void OnImport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ExcelImportDialogViewModel vm && await vm.ImportAsync()) Close(true);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close(false);
}
