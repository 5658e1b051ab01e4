/*
 * Avalonia user control code-behind; its constructor loads the control's XAML-defined content.
 */
using ZalbeTra.Client.App.ViewModels;

namespace ZalbeTra.Client.App.Views;

public partial class ConnectView : Avalonia.Controls.UserControl
{
    public ConnectView()
    {
        InitializeComponent();
    }
}
