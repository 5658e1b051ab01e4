using Avalonia.Controls;

namespace ZalbeTra.Client.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the markup layout; named controls stay null until this runs.
        InitializeComponent();
    }
}
