using Avalonia.Controls;
using Avalonia.Interactivity;
using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectTestView : UserControl
{
    public SubjectTestView() => InitializeComponent();

    private SubjectTestViewModel? Vm => DataContext as SubjectTestViewModel;

    private async void OnPick(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || TopLevel.GetTopLevel(this) is not Window w) return;
        await new TestPickerDialog { DataContext = vm.BuildPicker() }.ShowDialog(w);
        vm.Reload();
    }

    private void OnImportWord(object? sender, RoutedEventArgs e) => _ = ImportAsync(ImportSource.Word);
    private void OnImportTpk(object? sender, RoutedEventArgs e) => _ = ImportAsync(ImportSource.Tpk);
    private void OnImportQti(object? sender, RoutedEventArgs e) => _ = ImportAsync(ImportSource.Qti);

    private async Task ImportAsync(ImportSource source)
    {
        if (Vm is not { } vm || TopLevel.GetTopLevel(this) is not Window w) return;
        await new ImportTestDialog { DataContext = vm.BuildImport(source) }.ShowDialog(w);
        vm.Reload();
    }

    private async void OnVariants(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || (sender as Control)?.Tag is not SubjectTestSummary t || TopLevel.GetTopLevel(this) is not Window w) return;
        await new VariantsDialog { DataContext = vm.BuildVariants(t) }.ShowDialog(w);
        vm.Reload();
    }

    private async void OnPreview(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || (sender as Control)?.Tag is not SubjectTestSummary t || TopLevel.GetTopLevel(this) is not Window w) return;
        await new TestPreviewDialog { DataContext = vm.BuildPreview(t) }.ShowDialog(w);
    }
}
