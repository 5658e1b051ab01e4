/*
 * Shows the exam screen and keeps it in step with the MainWindowViewModel in its DataContext. On
 * PageChanged it rebuilds the page HTML, and on ScrollToQuestionRequested it scrolls the page.
 * Messages from the page go to the view model's OnPageMessage on the UI thread. A scroll requested
 * before the page has loaded is kept in _pendingScroll and tried again when navigation completes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalbeTra.Client.App.ViewModels;
using ZalbeTra.Hosting;
using ZalbeTra.Paper;

namespace ZalbeTra.Client.App.Views;

/// <summary>
/// The exam screen: a bar (title, clock, pages, scratch pad, leave, submit), the question
/// navigator, and the page of questions rendered by QuestionHtmlBuilder in a WebHost. Answers
/// come back as page messages and go to the view model.
/// </summary>
public sealed class ExamView : UserControl
{
    private readonly WebHost _web = new();
    /// <summary>
    /// The view model this view is subscribed to; it is replaced on each DataContext change.
    /// </summary>
    private MainWindowViewModel? _vm;
    /// <summary>
    /// Id of a question whose scroll the page has not yet confirmed. It is cleared when the script
    /// reports success or when it is retried after a navigation.
    /// </summary>
    private int? _pendingScroll;

    /// <summary>
    /// Navigator buttons use the OkSoft brush once their question is answered, and Surface
    /// otherwise.
    /// </summary>
    private static readonly IValueConverter AnsweredBrush = new FuncValueConverter<bool, IBrush?>(a => a ? AppBrushes.Get("OkSoft") : AppBrushes.Get("Surface"));
    private static readonly IValueConverter FlagText = new FuncValueConverter<bool, string>(f => f ? "⚑" : "");

    public ExamView()
    {
        // Both web host handlers post their work to the UI thread before touching the view model
        // or the web host.
        _web.WebMessageReceived += (_, e) => Dispatcher.UIThread.Post(() => _vm?.OnPageMessage(e.Body));
        // After each navigation, a pending scroll is cleared and tried once on the new page.
        _web.NavigationCompleted += (_, _) => Dispatcher.UIThread.Post(() => { if (_pendingScroll is { } id) { _pendingScroll = null; Scroll(id); } });

        var navigator = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Questions"),
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<QuestionViewModel>((_, _) => new Button
            {
                Width = 52,
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(2, 4),
                BorderBrush = AppBrushes.Get("Border"),
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                [!Button.BackgroundProperty] = new Binding("IsAnswered") { Converter = AnsweredBrush },
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { FontSize = 12, [!TextBlock.TextProperty] = new Binding("DisplayLabel") },
                        new TextBlock { FontSize = 12, Foreground = AppBrushes.Get("FlagBrush"), [!TextBlock.TextProperty] = new Binding("IsFlagged") { Converter = FlagText } }
                    }
                },
                [!Button.CommandProperty] = new Binding("DataContext.GoToQuestionCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                },
                [!Button.CommandParameterProperty] = new Binding()
            })
        };

        var scratch = new Button { Classes = { "ghost" }, Content = "🧽 Nháp" };
        // Each click opens a new scratch window owned by the main window. Nothing happens when the
        // view is not inside a Window.
        scratch.Click += (_, _) => { if (TopLevel.GetTopLevel(this) is Window owner) new ScratchWindow().Show(owner); };

        var bar = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Classes = { "card" },
            Padding = new Thickness(14, 8),
            Margin = new Thickness(0, 0, 0, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                ColumnSpacing = 12,
                Children =
                {
                    new TextBlock { Classes = { "h2" }, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, [!TextBlock.TextProperty] = new Binding("ExamTitle") },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1, FontSize = 22, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center,
                        FontFamily = new FontFamily("Consolas,monospace"), Foreground = AppBrushes.Get("Accent"),
                        [!TextBlock.TextProperty] = new Binding("TimeLeftText")
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2, Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("HasPages"),
                        Children =
                        {
                            new Button { Classes = { "subtle" }, Content = "◀", [!Button.CommandProperty] = new Binding("PrevPageCommand") },
                            new TextBlock { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding("PageText") },
                            new Button { Classes = { "subtle" }, Content = "▶", [!Button.CommandProperty] = new Binding("NextPageCommand") }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 3, Orientation = Orientation.Horizontal, Spacing = 8,
                        Children =
                        {
                            scratch,
                            new Button { Classes = { "ghost" }, Content = "🚪 Xin thoát", [!Button.CommandProperty] = new Binding("LeaveTransferCommand") },
                            new Button { Classes = { "primary" }, Content = "Nộp bài", [!Button.CommandProperty] = new Binding("SubmitCommand") }
                        }
                    }
                }
            }
        };

        Content = new DockPanel
        {
            Children =
            {
                bar,
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Left,
                    Classes = { "card" },
                    Width = 200,
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 10, 0),
                    Child = new DockPanel
                    {
                        Children =
                        {
                            new TextBlock { [DockPanel.DockProperty] = Dock.Top, Classes = { "muted" }, Text = "Câu hỏi", Margin = new Thickness(0, 0, 0, 6) },
                            new ScrollViewer { Content = navigator }
                        }
                    }
                },
                new Border { ClipToBounds = true, CornerRadius = new CornerRadius(12), Child = _web }
            }
        };
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Handlers are removed from the previous view model first, so that view model no longer
        // triggers renders or scrolls in this view.
        if (_vm is not null) { _vm.PageChanged -= Render; _vm.ScrollToQuestionRequested -= OnScrollRequested; }
        _vm = DataContext as MainWindowViewModel;
        if (_vm is not null) { _vm.PageChanged += Render; _vm.ScrollToQuestionRequested += OnScrollRequested; }
    }

    private void Render()
    {
        if (_vm is null) return;
        // The page HTML comes from the current page, the font size, the asset base URL and the
        // part headers.
        var html = QuestionHtmlBuilder.BuildMany(_vm.CurrentPage, _vm.QuestionFontSize, _vm.WebBaseUrl, true, 0, _vm.PartHeaders);
        // The soft caret script goes just before the closing body tag, so it loads after the
        // question markup.
        html = html.Replace("</body>", SoftCaret.ScriptTag + "</body>");
        if (_vm.IsHighContrast)
            html = html.Replace("</head>", "<style>html{filter:contrast(1.6)}body{background:#fff;color:#000}</style></head>");
        // A relative or missing WebBaseUrl gives no base URI, and the page then loads without one.
        var baseUri = Uri.TryCreate(_vm.WebBaseUrl, UriKind.Absolute, out var parsed) ? parsed : null;
        _web.NavigateToString(html, baseUri);
    }

    private void OnScrollRequested(int id)
    {
        // The id is stored before trying, so a scroll requested while a new page is still loading
        // is retried when navigation completes.
        _pendingScroll = id;
        Scroll(id);
    }

    private async void Scroll(int id)
    {
        // The script first checks that window.__scrollToQ exists. Before the page script has
        // loaded it returns something other than "true", and the id stays pending.
        var done = await _web.InvokeScript($"window.__scrollToQ && window.__scrollToQ({id})");
        if (done == "true") _pendingScroll = null;
    }
}
