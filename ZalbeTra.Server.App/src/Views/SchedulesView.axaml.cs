/*
 * Code-behind for the schedules view; it only loads the markup.
 */
using Avalonia.Controls;

namespace ZalbeTra.Server.App.Views;

public partial class SchedulesView : UserControl
{
    public SchedulesView() => InitializeComponent();
}
