/*
 * Shows a student analysis report in an embedded web view. On load and on refresh it first shows a
 * placeholder page, then compiles HTML through the view model and displays it with the license
 * copy guard applied. Printing compiles the report again, and a saved organization config reloads
 * org data before refreshing.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.Printing;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class StudentAnalysisDialog : Window
{
    private StudentAnalysisViewModel? Vm => DataContext as StudentAnalysisViewModel;

    public StudentAnalysisDialog()
    {
        InitializeComponent();
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (Vm == null) return;
        // The placeholder goes in before the await, so the view has content while CompileAsync
        // runs.
        PreviewWeb.NavigateToString(
            "<!DOCTYPE html><html><body style=\"font:14px 'Segoe UI';padding:20px;color:#6B7280\">Đang phân tích…</body></html>", null);
        var html = await Vm.CompileAsync();
        PreviewWeb.NavigateToString(LicenseGate.ApplyCopyGuard(html), null);
    }

    private async void OnRefresh(object? sender, RoutedEventArgs e) => await RefreshAsync();

    private async void OnPrint(object? sender, RoutedEventArgs e)
    {
        // The license check comes before the view model check, so the license prompt can appear
        // even with no view model.
        if (!await LicenseGate.RequireExportReportAsync(this)) return;
        if (Vm == null) return;
        var html = await Vm.CompileAsync();
        await WebPrint.NavigateAndPrintAsync(PreviewWeb, LicenseGate.ApplyCopyGuard(html));
    }

    private async void OnOrgConfig(object? sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm == null) return;
        var ovm = new OrgConfigViewModel();
        var dlg = new OrgConfigDialog { DataContext = ovm };
        await DialogTelemetry.ShowTracked(dlg, this);
        // Only a saved config reloads the org data and rebuilds the preview; closing the dialog
        // without saving leaves the report as it was.
        if (ovm.Saved)
        {
            vm.ReloadOrg();
            await RefreshAsync();
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
