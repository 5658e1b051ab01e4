/*
 * Code-behind for the student passwords view; it only loads the markup.
 */
using Avalonia.Controls;

namespace ZalbeTra.Server.App.Views;

public partial class StudentsPasswordView : UserControl
{
    public StudentsPasswordView() => InitializeComponent();
}
