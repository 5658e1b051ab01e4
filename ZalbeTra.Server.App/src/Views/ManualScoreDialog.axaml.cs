using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

/// <summary>
/// Hộp thoại giám thị nhập điểm chấm tay cho một thí sinh.
/// </summary>
public partial class ManualScoreDialog : Window
{
    public ManualScoreDialog() => InitializeComponent();

    /// <summary>
    /// async void is required by the event signature; the dialog closes only when the view model's
    /// SaveAsync reports success, so a failed save stays open.
    /// </summary>
    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ManualScoreDialogViewModel vm && await vm.SaveAsync())
        {
            Close();
        }
    }

    /// <summary>
    /// Cancel closes without saving.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close();
}
