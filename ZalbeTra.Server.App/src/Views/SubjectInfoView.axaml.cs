/*
 * Code-behind for subject info: Config opens the configuration dialog modally, then calls
 * AfterConfigSaved once it closes, whether or not anything was saved.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectInfoView : UserControl
{
    public SubjectInfoView() => InitializeComponent();

    private async void OnConfig(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SubjectInfoViewModel vm || TopLevel.GetTopLevel(this) is not Window w) return;
        await new SubjectConfigDialog { DataContext = vm.BuildConfigDialog() }.ShowDialog(w);
        vm.AfterConfigSaved();
    }
}
