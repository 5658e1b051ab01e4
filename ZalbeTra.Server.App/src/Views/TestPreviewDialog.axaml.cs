/*
 * Window that renders the view model's Html in an embedded web view and renders it again whenever
 * the Html property changes.
 */
using System.ComponentModel;
using Avalonia.Controls;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class TestPreviewDialog : Window
{
    public TestPreviewDialog()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not TestPreviewDialogViewModel vm) return;
            Show(vm);
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(TestPreviewDialogViewModel.Html)) Show(vm); };
        };
    }

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    /// <summary>
    /// BaseUri is passed with the HTML so that relative asset paths in the page resolve against it.
    /// </summary>
    private void Show(TestPreviewDialogViewModel vm) => PreviewWeb.NavigateToString(vm.Html, vm.BaseUri);
}
