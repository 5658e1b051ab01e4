/*
 * Starts the desktop UI by building the main window around one view model, starting it and opening
 * any startup link. It routes links from later app launches onto the UI thread, logs unhandled UI
 * exceptions and disposes the view model on exit.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ZalbeTra.Client.App.Online;
using ZalbeTra.Client.App.ViewModels;
using ZalbeTra.Client.App.Views;

namespace ZalbeTra.Client.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Program.LogCrash("UI", e.Exception);
            // Only WebView2 initialization aborts are marked handled; every other UI exception is
            // logged and stays unhandled.
            e.Handled = ZalbeTra.Paper.WebViewNoise.IsWebView2InitAborted(e.Exception);
        };
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainWindowViewModel();
            desktop.MainWindow = new MainWindow { DataContext = vm };
            desktop.Exit += (_, _) => vm.Dispose();
            vm.Start();
            if (Program.StartupLink is { } link) vm.OpenLink(link);
            OnlineLinkDelivery.Listen(l => Dispatcher.UIThread.Post(() => vm.OpenLink(l)));
        }
        base.OnFrameworkInitializationCompleted();
    }
}
