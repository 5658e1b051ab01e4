/*
 * Code-behind for a dialog window that saves its view model's data to a CSV file the user picks
 * through a save picker, and closes the dialog on request.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class MachineCheckDialog : Window
{
    public MachineCheckDialog()
    {
        InitializeComponent();
    }

    private async void OnExport(object? sender, RoutedEventArgs e)
    {
        // Export does nothing unless the DataContext is a MachineCheckDialogViewModel.
        if (DataContext is not MachineCheckDialogViewModel vm) return;

        var storage = StorageProvider;
        var opts = new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Xuất bảng kiểm tra phòng máy",
            SuggestedFileName = "kiem-tra-phong-may.csv",
            DefaultExtension = "csv"
        };
        var file = await storage.SaveFilePickerAsync(opts);
        // A cancelled picker or a file with no local path leaves path null, so nothing is written.
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path))
            await vm.ExportCsvAsync(path);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
