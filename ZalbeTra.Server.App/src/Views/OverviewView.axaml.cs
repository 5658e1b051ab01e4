/*
 * Code-behind for the overview page. Each of its two handlers asks OverviewViewModel for a dialog
 * view model and shows the machine-check or web-operation dialog modally over the hosting window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class OverviewView : UserControl
{
    public OverviewView() => InitializeComponent();

    private async void OnMachineCheck(object? sender, RoutedEventArgs e)
    {
        // Nothing opens when the view has no OverviewViewModel or is not inside a Window.
        if (DataContext is OverviewViewModel vm && TopLevel.GetTopLevel(this) is Window w)
            await new MachineCheckDialog { DataContext = vm.BuildMachineCheck() }.ShowDialog(w);
    }

    private async void OnWebOperate(object? sender, RoutedEventArgs e)
    {
        // The dialog disposes its view model when it closes.
        if (DataContext is OverviewViewModel vm && TopLevel.GetTopLevel(this) is Window w)
            await new WebOperateDialog { DataContext = vm.BuildWebOperate() }.ShowDialog(w);
    }
}
