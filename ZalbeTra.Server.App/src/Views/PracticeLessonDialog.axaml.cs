/*
 * Code-behind for an Avalonia dialog that lets the user pick local files and create a practice
 * lesson. Each handler works through the window's DataContext view model and does nothing if it is
 * another type, and the window closes on cancel or after a successful create.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class PracticeLessonDialog : Window
{
    public PracticeLessonDialog()
    {
        InitializeComponent();
    }

    private async void OnPickFiles(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PracticeLessonDialogViewModel vm) return;
        var paths = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Chọn tệp phát cho học sinh",
            AllowMultiple = true
        });
        // Picked items without a local path are dropped by OfType<string>.
        vm.AddFiles(paths.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    private async void OnCreate(object? sender, RoutedEventArgs e)
    {
        // The window stays open when CreateAsync returns false.
        if (DataContext is PracticeLessonDialogViewModel vm && await vm.CreateAsync())
            Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
