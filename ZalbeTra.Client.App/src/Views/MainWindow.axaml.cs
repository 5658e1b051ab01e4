using System;
using System.ComponentModel;
using Avalonia.Controls;
using ZalbeTra.Client.App.Kiosk;
using ZalbeTra.Client.App.ViewModels;

namespace ZalbeTra.Client.App.Views;

public partial class MainWindow : Window
{
    private MainWindowViewModel? _vm;

    public MainWindow()
    {
        // The layout is built in code (MainWindow.cs); there is no markup file.
        PopulateLayout(null!, this);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as MainWindowViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
    }

    /// <summary>Kiosk subjects and locked online pages: full screen, on top, out of screen captures.</summary>
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainWindowViewModel.IsKiosk) || _vm is null) return;
        var on = _vm.IsKiosk;
        WindowState = on ? WindowState.FullScreen : WindowState.Normal;
        Topmost = on;
        CaptureGuard.Set(this, on);
        KioskKeyboard.Set(on);
    }
}
