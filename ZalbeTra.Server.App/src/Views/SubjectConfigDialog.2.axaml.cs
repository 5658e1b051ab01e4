/*
 * Window code-behind whose Save closes the dialog only after the view model's save succeeds, while
 * Cancel always closes it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectConfigDialog : Window
{
    public SubjectConfigDialog()
    {
        InitializeComponent();
    }

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        // Without that view model as DataContext, nothing is saved and the window stays open.
        if (DataContext is SubjectConfigDialogViewModel vm && await vm.SaveAsync())
            Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
