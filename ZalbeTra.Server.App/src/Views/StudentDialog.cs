/*
 * Dialog window whose layout loads from XAML; cancel always closes it, while save closes it only
 * after the bound view model's save succeeds.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class StudentDialog : Avalonia.Controls.Window
{
    public StudentDialog()
    {
        AvaloniaXamlLoader.Load(this);
    }

    async void OnSave(object? sender, RoutedEventArgs e)
    {
        // Stays open if DataContext isn't a StudentDialogViewModel or SaveAsync returns false.
        if (DataContext is StudentDialogViewModel vm && await vm.SaveAsync())
            Close();
    }

    void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
