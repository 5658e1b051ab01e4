/*
 * Avalonia user control code-behind whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZalbeTra.Server.Core.Models;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectOperateView : UserControl
{
    public SubjectOperateView()
    {
        // Loads the paired markup, so its named controls exist only after this call.
        InitializeComponent();
    }
}
