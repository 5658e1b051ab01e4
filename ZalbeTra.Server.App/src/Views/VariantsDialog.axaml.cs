/*
 * Window that lists a root test and its variants; each row's preview button opens a preview
 * dialog, owned by this window, for that row's test id.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class VariantsDialog : Window
{
    public VariantsDialog() => InitializeComponent();

    private async void OnPreview(object? sender, RoutedEventArgs e)
    {
        if (DataContext is VariantsDialogViewModel vm && (sender as Control)?.Tag is VariantRowVm row)
            await new TestPreviewDialog { DataContext = vm.BuildPreview(row.TestId) }.ShowDialog(this);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
