/*
 * Loads the XAML resources and starts LAN presence. Then, on a classic desktop lifetime, it
 * creates the main window with its view model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.App.Views;

namespace ZalbeTra.Server.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Answers LAN discovery as "free" until an exam is opened.
        LanPresence.Start();
        // Under any other lifetime no window is created, though LanPresence has already started.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel(new Hosting.AppContext()) };
        base.OnFrameworkInitializationCompleted();
    }
}
