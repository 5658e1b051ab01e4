using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ZalbeTra.Client.App.ViewModels;

namespace ZalbeTra.Client.App.Views;

/// <summary>Màn cuối: điểm + chấm chọn từng câu theo đáp-án-server + diễn giải.</summary>
public partial class ResultView : UserControl
{
    private MainWindowViewModel? _vm;

    public ResultView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous view model first, so an old one can no longer trigger renders
        // here after the DataContext changes.
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as MainWindowViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
        // Render at once, because the new view model's current state raises no change event.
        RenderReview();
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties feed the rendered page. Other changes are ignored so the web view
        // is not reloaded for nothing.
        if (e.PropertyName is nameof(MainWindowViewModel.HasReviewQuestions)
            or nameof(MainWindowViewModel.QuestionFontSize)
            or nameof(MainWindowViewModel.ResultDetail))
            RenderReview();
    }

    /// <summary>
    /// Render the result page via the shared <see cref="ResultHtmlBuilder"/>. Questions scale
    /// with <see cref="MainWindowViewModel.QuestionFontSize"/>.
    /// </summary>
    private void RenderReview()
    {
        if (_vm is null || !_vm.HasScore)
        {
            // No score yet — a plain empty surface rather than a stale page.
            ReviewWeb.NavigateToString("<!DOCTYPE html><html><body style=\"background:#F4F6FA;margin:0\"></body></html>", null);
            return;
        }

        // Pass the server's base URL so relative links in the page resolve against the
        // answer server rather than about:blank.
        var html = ResultHtmlBuilder.BuildResultPage(_vm, _vm.QuestionFontSize, _vm.WebBaseUrl);
        // The same absolute server URL is used as the document's base when navigating.
        var baseUri = System.Uri.TryCreate(_vm.WebBaseUrl, System.UriKind.Absolute, out var parsed) ? parsed : null;
        // When WebBaseUrl is not an absolute URI, the page loads with no base.
        ReviewWeb.NavigateToString(html, baseUri);
    }
}
