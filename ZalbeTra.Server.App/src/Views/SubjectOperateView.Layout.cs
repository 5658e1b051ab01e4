/*
 * Builds the subject view's whole control tree in code, with BuildLayout as the entry point. It
 * stacks a header card, an info line, status chips, slot and room chip rows and two request cards
 * at the top, and lets the roster card fill the rest. Almost every control binds to view-model
 * properties by path string, through the DataContext inherited from this control, so those strings
 * must match the view model's property and command names. Buttons either bind a command such as
 * FilterCommand or SortCommand, or hook Click to handlers in the partial class. Brushes and
 * converters come from application resources through Res.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using ZalbeTra.Server.App.ViewModels;
using ZalbeTra.Server.Core;

namespace ZalbeTra.Server.App.Views;

/// <summary>
/// One subject's candidate roster: header actions, status filter chips, machine-switch and exit
/// request panels, the candidate rows and a floating bulk-action bar for the checked rows.
/// </summary>
public partial class SubjectOperateView : UserControl
{
    private void BuildLayout()
    {
        // Registers the class-based styles (statchip, colhead, link, rows) on this control so the
        // chips, column headers and list items built below are styled by class.
        AddStyles();

        // A DockPanel fills its last child into the remaining space by default, so the roster card
        // added at the end takes everything below the top stack.
        var root = new DockPanel();
        Content = root;

        var top = new StackPanel { Spacing = 8 };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        top.Children.Add(BuildHeaderCard());

        var info = new TextBlock { Foreground = Res<IBrush>("MutedBrush"), FontSize = 12, Margin = new Thickness(2, 0, 0, 2) };
        info.Bind(TextBlock.TextProperty, new Binding("InfoText"));
        // The same InfoText binding drives both text and visibility, so the line disappears
        // entirely when InfoText is null or empty instead of leaving a blank gap.
        info.Bind(Visual.IsVisibleProperty, new Binding("InfoText") { Converter = StringConverters.IsNotNullOrEmpty });
        top.Children.Add(info);

        // Each chip sends its filter key as the FilterCommand parameter; the first chip passes
        // null. Each chip shows its own count property.
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        chips.Children.Add(StatusChip("IsFilterAll", null, "TotalCount", "Tất cả {0}"));
        chips.Children.Add(StatusChip("IsFilterFinished", "Finished", "FinishedCount", "Đã nộp {0}"));
        chips.Children.Add(StatusChip("IsFilterTesting", "Testing", "TestingCount", "Đang thi {0}"));
        var discon = StatusChip("IsFilterDiscon", "Discon", "DisconCount", "⚠ Mất kết nối {0}");
        // The Discon chip also gets the "alert" class while HasDiscon is true, which switches it
        // to the danger style registered in AddStyles.
        discon.BindClass("alert", new Binding("HasDiscon"), null!);
        chips.Children.Add(discon);
        chips.Children.Add(StatusChip("IsFilterNotLogin", "NotLogin", "NotLoginCount", "Chưa vào {0}"));
        top.Children.Add(chips);

        // Slot and room chip rows share one builder and stay hidden until HasSlotChips or
        // HasRoomChips is true.
        top.Children.Add(ChipFilterRow("Ca:", "HasSlotChips", "SlotChips", BuildSlotChipsPanel, BuildSlotChip));
        top.Children.Add(ChipFilterRow("Phòng:", "HasRoomChips", "RoomChips", BuildRoomChipsPanel, BuildRoomChip));

        // The item template ignores its data argument; BuildSwitchRequest builds an unbound row
        // that binds to the request through the DataContext the ItemsControl gives each item.
        top.Children.Add(RequestCard("DangerSoft", "DangerBrush", "HasSwitchRequests", "🔀 Đổi máy", "SwitchRequests",
            "ApproveAllSwitchesCommand", BuildSwitchRequestsPanel,
            new FuncDataTemplate<ExamSwitchRequest>((_, _) => BuildSwitchRequest())));

        var exits = RequestCard("WarnSoft", "WarnBrush", "HasExitRequests", "🚪 Xin thoát (chuyển máy)", "ExitRequests",
            "ApproveAllExitsCommand", BuildExitRequestsPanel,
            new FuncDataTemplate<ExamExitRequest>((_, _) => BuildExitRequest()));
        // The tooltip is set on the whole card, not just the title, so it shows anywhere over the
        // exit-request panel.
        ToolTip.SetTip(exits, "Duyệt = nhả máy đang ngồi (KHÔNG nộp bài). Thí sinh vẫn 'Đang thi', đăng nhập máy khác để làm tiếp.");
        top.Children.Add(exits);

        root.Children.Add(BuildRosterCard());
    }

    private void AddStyles()
    {
        // Base chip look. The background uses a DynamicResourceExtension, so it follows later
        // changes to the "Neutral" resource.
        Styles.Add(new Style(x => x.OfType<Button>().Class("statchip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Neutral")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Overrides the base chip while the "active" class is bound on. Avalonia applies matching
        // styles in the order they were added, so when the Discon chip is both active and alert,
        // the alert style added next wins for background and border.
        Styles.Add(new Style(x => x.OfType<Button>().Class("statchip").Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentSoft")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Accent")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("statchip").Class("alert"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("DangerSoft")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("DangerBrush")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            },
        });
        // Flat, left-aligned bold buttons with a hand cursor, used as clickable sort headers in
        // the roster.
        Styles.Add(new Style(x => x.OfType<Button>().Class("colhead"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentDark")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        // Pseudo-classes are matched through Class with the leading colon, so this recolours a
        // link button only while the pointer is over it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Accent")),
            },
        });
        // Targets the item containers of the ListBox carrying the "rows" class and tightens their
        // padding for a denser roster.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Child().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6)),
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
            },
        });
    }

    private Border BuildHeaderCard()
    {
        // The only star column (index 3) holds the summary and absorbs extra width. The Auto
        // columns before it sit left, and those after it are pushed to the right edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto,Auto") };
        var card = new Border { Child = grid };
        card.Classes.Add("card");

        var add = new Button { Content = "+ Thêm thí sinh" };
        add.Classes.Add("primary");
        add.Click += OnAddCandidate;
        ToolTip.SetTip(add, "Thêm thí sinh: thủ công, chọn từ thư viện, import Excel");
        Grid.SetColumn(add, 0);
        grid.Children.Add(add);

        var search = new TextBox { Width = 180, Margin = new Thickness(8, 0, 0, 0), Watermark = "🔍 Tìm" };
        search.Bind(TextBox.TextProperty, new Binding("SearchText"));
        Grid.SetColumn(search, 1);
        grid.Children.Add(search);

        var exitCode = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF795548)),
        };
        // StringFormat builds the badge text from ExitCode. The badge around it is shown only
        // while HasExitCode is true.
        exitCode.Bind(TextBlock.TextProperty, new Binding("ExitCode") { StringFormat = "🔑 Mã thoát: {0}" });
        var exitBadge = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 4),
            Margin = new Thickness(8, 0, 0, 0),
            Background = Res<IBrush>("WarnSoft"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = exitCode,
        };
        exitBadge.Bind(Visual.IsVisibleProperty, new Binding("HasExitCode"));
        ToolTip.SetTip(exitBadge, "Mã để thí sinh THOÁT khi MẤT MẠNG (đọc cho thí sinh). Online thì dùng nút Duyệt.");
        Grid.SetColumn(exitBadge, 2);
        grid.Children.Add(exitBadge);

        var summary = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
        };
        var counts = new TextBlock { Foreground = Res<IBrush>("Accent"), VerticalAlignment = VerticalAlignment.Center };
        counts.Bind(TextBlock.TextProperty, new Binding("SummaryText"));
        summary.Children.Add(counts);
        var readiness = new TextBlock
        {
            Foreground = Res<IBrush>("DangerBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        readiness.Bind(TextBlock.TextProperty, new Binding("ReadinessText"));
        // The readiness text is red and wraps within the star column; it appears only while
        // HasReadinessIssue is true.
        readiness.Bind(Visual.IsVisibleProperty, new Binding("HasReadinessIssue"));
        ToolTip.SetTip(readiness, "Đủ điều kiện mới mở thi được: có thí sinh, có đề; nếu nhiều ca/phòng thì mọi thí sinh phải được xếp.");
        summary.Children.Add(readiness);
        Grid.SetColumn(summary, 3);
        grid.Children.Add(summary);

        var distribute = new Button { Content = "🗓 Xếp lịch" };
        distribute.Click += OnDistribute;
        // The schedule button is hidden, not just disabled, while CanDistribute is false.
        distribute.Bind(Visual.IsVisibleProperty, new Binding("CanDistribute"));
        ToolTip.SetTip(distribute, "Phân bổ số lượng thí sinh vào từng Phòng × Ca (có >1 phòng và >1 ca)");
        Grid.SetColumn(distribute, 4);
        grid.Children.Add(distribute);

        var reports = new Button { Margin = new Thickness(8, 0, 0, 0) };
        reports.Classes.Add("secondary");
        // The reports button's label comes from ReportsLabel, so the view model can change it.
        reports.Bind(ContentControl.ContentProperty, new Binding("ReportsLabel"));
        reports.Click += OnReports;
        ToolTip.SetTip(reports, "In/xuất: bảng điểm, phiếu trả lời, danh sách, thống kê, phân tích, bài thực hành…");
        Grid.SetColumn(reports, 5);
        grid.Children.Add(reports);

        var start = new Button { Content = "▶ Bắt đầu thi", Margin = new Thickness(8, 0, 0, 0) };
        start.Bind(Button.CommandProperty, new Binding("StartCommand"));
        // Start and collect take columns 6 and 7 but bind to !IsRunning and IsRunning, so only one
        // is visible at a time. Start is also disabled until CanStart is true.
        start.Bind(InputElement.IsEnabledProperty, new Binding("CanStart"));
        start.Bind(Visual.IsVisibleProperty, new Binding("!IsRunning"));
        Grid.SetColumn(start, 6);
        grid.Children.Add(start);

        var collect = new Button { Content = "⏹ Thu bài môn", Margin = new Thickness(8, 0, 0, 0) };
        collect.Classes.Add("danger");
        collect.Bind(Button.CommandProperty, new Binding("CollectCommand"));
        collect.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
        Grid.SetColumn(collect, 7);
        grid.Children.Add(collect);

        return card;
    }

    private static Button StatusChip(string activePath, string? filter, string countPath, string format)
    {
        // CommandParameter is set in the initializer, so FilterCommand receives the filter key
        // (null for the "all" chip) on every click.
        var chip = new Button { CommandParameter = filter };
        chip.Classes.Add("statchip");
        chip.BindClass("active", new Binding(activePath), null!);
        chip.Bind(Button.CommandProperty, new Binding("FilterCommand"));
        // The count is formatted into the label. For example, format "Đã nộp {0}" with
        // FinishedCount 7 shows "Đã nộp 7".
        chip.Bind(ContentControl.ContentProperty, new Binding(countPath) { StringFormat = format });
        return chip;
    }

    private static StackPanel ChipFilterRow(string label, string visiblePath, string itemsPath, Func<Panel> panel, Func<Control> chip)
    {
        // The whole row, caption included, is hidden through visiblePath when there are no chips
        // to show.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

        var caption = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        caption.Classes.Add("muted");
        row.Children.Add(caption);

        // Each template call runs the given factory, so the items panel and every chip get fresh
        // controls. The chip factory receives no data and relies on the FilterChip item being its
        // DataContext.
        var list = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(panel),
            ItemTemplate = new FuncDataTemplate<FilterChip>((_, _) => chip()),
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        row.Children.Add(list);
        return row;
    }

    private static Border RequestCard(string softKey, string strongKey, string visiblePath, string title, string itemsPath,
        string approvePath, Func<Panel> panel, IDataTemplate template)
    {
        var dock = new DockPanel();
        // Soft and strong resource keys colour the card: the soft brush fills the background, and
        // the strong brush draws the border and the count badge.
        var card = new Border
        {
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 2),
            Background = Res<IBrush>(softKey),
            BorderBrush = Res<IBrush>(strongKey),
            Child = dock,
        };
        card.Classes.Add("card");
        // Visibility follows a flag such as HasSwitchRequests, so the card takes no space when it
        // has no requests.
        card.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

        var head = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 12, 0),
        };
        DockPanel.SetDock(head, Dock.Left);
        head.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        var count = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeight.SemiBold };
        // The count binds to the collection's Count, e.g. "SwitchRequests.Count", so it updates
        // only if that collection raises change notifications.
        count.Bind(TextBlock.TextProperty, new Binding(itemsPath + ".Count"));
        head.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2),
            Background = Res<IBrush>(strongKey),
            Child = count,
        });
        // The title is docked left and the approve button right; the list is added last and fills
        // the space between them.
        dock.Children.Add(head);

        var approve = new Button { Content = "✓ Duyệt tất cả", VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0) };
        approve.Classes.Add("primary");
        DockPanel.SetDock(approve, Dock.Right);
        // The approve-all button binds the command named by approvePath, so each card approves its
        // own request kind.
        approve.Bind(Button.CommandProperty, new Binding(approvePath));
        dock.Children.Add(approve);

        var list = new ItemsControl { ItemsPanel = new FuncTemplate<Panel>(panel), ItemTemplate = template };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        dock.Children.Add(list);
        return card;
    }

    private Border BuildRosterCard()
    {
        var dock = new DockPanel();
        var card = new Border { Padding = new Thickness(4), Margin = new Thickness(0, 4, 0, 0), Child = dock };
        card.Classes.Add("card");

        var header = new Grid { Margin = new Thickness(8, 2, 8, 6) };
        DockPanel.SetDock(header, Dock.Top);
        // Fixed columns: checkbox 32, SBD 80, then 70, 110, 90 and 150 for test, status, score and
        // actions, 532 pixels in all. Column 2 is a star column and takes whatever is left after
        // these and the two toggled columns.
        header.ColumnDefinitions.Add(new ColumnDefinition(32, GridUnitType.Pixel));
        header.ColumnDefinitions.Add(new ColumnDefinition(80, GridUnitType.Pixel));
        header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        // Room and slot columns get their widths through ToggledColumn, bound to ShowRoomColumn
        // and ShowSlotColumn.
        header.ColumnDefinitions.Add(ToggledColumn("ShowRoomColumn", header));
        header.ColumnDefinitions.Add(ToggledColumn("ShowSlotColumn", header));
        header.ColumnDefinitions.Add(new ColumnDefinition(70, GridUnitType.Pixel));
        header.ColumnDefinitions.Add(new ColumnDefinition(110, GridUnitType.Pixel));
        header.ColumnDefinitions.Add(new ColumnDefinition(90, GridUnitType.Pixel));
        header.ColumnDefinitions.Add(new ColumnDefinition(150, GridUnitType.Pixel));

        var checkAll = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // The header checkbox reacts to Click, not to a bound IsChecked, so only a user click
        // reaches OnHeaderCheck.
        checkAll.Click += OnHeaderCheck;
        Grid.SetColumn(checkAll, 0);
        header.Children.Add(checkAll);
        // Each header passes its sort key as the SortCommand parameter. The room and slot headers
        // also hide through their Show flags.
        header.Children.Add(SortHeader(1, "SBD", "Sbd", null));
        header.Children.Add(SortHeader(2, "Họ tên / Mã / MK", "FullName", null));
        header.Children.Add(SortHeader(3, "Phòng", "RoomName", "ShowRoomColumn"));
        header.Children.Add(SortHeader(4, "Ca", "SlotName", "ShowSlotColumn"));
        header.Children.Add(SortHeader(5, "Mã đề", "TestName", null));
        header.Children.Add(SortHeader(6, "Trạng thái", "Status", null));
        header.Children.Add(SortHeader(7, "Điểm", "Score", null));
        var actions = new TextBlock { Text = "Thao tác", FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(actions, 8);
        header.Children.Add(actions);
        dock.Children.Add(header);

        var rule = new Border { Height = 1, Background = Res<IBrush>("Border"), Margin = new Thickness(0, 0, 0, 2) };
        DockPanel.SetDock(rule, Dock.Top);
        dock.Children.Add(rule);

        // A plain Panel stacks its children in one cell, so the list, the empty-state block and
        // the selection bar overlap, with the bar floating over the bottom of the list.
        var body = new Panel();
        dock.Children.Add(body);

        var rows = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 0, 0, 72),
            ItemTemplate = new FuncDataTemplate<CandidateRowViewModel>((_, _) => BuildCandidateRow()),
        };
        rows.Classes.Add("rows");
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Participants"));
        body.Children.Add(rows);

        var empty = new StackPanel();
        empty.Classes.Add("empty-state");
        // The empty state's visibility comes from Participants.Count through the CountToEmpty
        // resource converter.
        empty.Bind(Visual.IsVisibleProperty, new Binding("Participants.Count") { Converter = Res<IValueConverter>("CountToEmpty") });
        var emptyIcon = new TextBlock { Text = "🧑\u200D🎓" };
        emptyIcon.Classes.Add("empty-icon");
        empty.Children.Add(emptyIcon);
        var emptyTitle = new TextBlock { Text = "Chưa có thí sinh" };
        emptyTitle.Classes.Add("empty-title");
        empty.Children.Add(emptyTitle);
        var emptySub = new TextBlock { Text = "Thêm thủ công hoặc Import Excel để đưa thí sinh vào môn này." };
        emptySub.Classes.Add("empty-sub");
        empty.Children.Add(emptySub);
        body.Children.Add(empty);

        // The selection bar is added last, so it draws above the list and the empty state.
        body.Children.Add(BuildSelectionBar());
        return card;
    }

    /// <summary>
    /// Builds a grid column whose width follows a boolean view-model property. The value "80" is
    /// passed to the BoolToColWidth resource as its parameter, and the header buttons for these
    /// columns are also hidden through SortHeader's visiblePath. A column has no DataContext of its
    /// own, so the binding reads it from the grid given as anchor.
    /// </summary>
    private static ColumnDefinition ToggledColumn(string visiblePath, Control anchor)
    {
        var column = new ColumnDefinition();
        IDisposable? bound = null;
        // The handler only runs when DataContext changes, so the width binding is created when the
        // header grid first inherits its DataContext after joining the tree.
        anchor.DataContextChanged += (_, _) =>
        {
            // Disposing the previous binding before rebinding keeps one width binding per column
            // as the DataContext changes.
            bound?.Dispose();
            // When DataContext becomes null, no new binding is made, and bound is reset to null.
            bound = anchor.DataContext is { } source ? column.Bind(ColumnDefinition.WidthProperty, new Binding(visiblePath)
            {
                Source = source,
                Converter = Res<IValueConverter>("BoolToColWidth"),
                ConverterParameter = "80",
            }) : null;
        };
        return column;
    }

    private static Button SortHeader(int column, string text, string sortKey, string? visiblePath)
    {
        // The sort key travels as CommandParameter; the click binds to the shared SortCommand.
        var button = new Button { Content = text, VerticalAlignment = VerticalAlignment.Center, CommandParameter = sortKey };
        button.Classes.Add("colhead");
        Grid.SetColumn(button, column);
        // Only the room and slot headers pass a visiblePath. The others are always shown.
        if (visiblePath is not null) button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        button.Bind(Button.CommandProperty, new Binding("SortCommand"));
        return button;
    }

    private Border BuildSelectionBar()
    {
        var bar = new WrapPanel();
        // Aligned bottom-centre with a 16-pixel bottom margin inside the overlapping body panel.
        // MaxWidth 900 makes the WrapPanel wrap buttons onto further lines instead of growing
        // wider.
        var floating = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16),
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(16),
            MaxWidth = 900,
            Background = Res<IBrush>("Surface"),
            BorderBrush = Res<IBrush>("Border"),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 8 24 0 #33101828"),
            Child = bar,
        };
        // The bar appears only while HasSelection is true, i.e. while rows are checked.
        floating.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));

        var selected = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeight.SemiBold };
        // The badge shows the checked count, e.g. SelectedCount 3 gives "✓ Đã chọn 3".
        selected.Bind(TextBlock.TextProperty, new Binding("SelectedCount") { StringFormat = "✓ Đã chọn {0}" });
        bar.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 5),
            Margin = new Thickness(0, 0, 12, 0),
            Background = Res<IBrush>("Accent"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = selected,
        });

        // Only the three assign buttons carry a visibility path (CanAssignRoom, CanAssignSlot,
        // CanAssignTest). The other bar buttons are always shown.
        bar.Children.Add(BarButton("🏫 Gán phòng", OnAssignRoom, "CanAssignRoom"));
        bar.Children.Add(BarButton("🕑 Gán ca", OnAssignSlot, "CanAssignSlot"));
        bar.Children.Add(BarButton("📝 Gán đề", OnAssignTest, "CanAssignTest"));
        bar.Children.Add(BarButton("± Thời gian", OnAdjustTime));
        bar.Children.Add(BarButton("🔑 Mật khẩu", OnSetPassword));
        bar.Children.Add(BarButton("✉ Nhắn tin", OnBulkMessage));
        // A 10-pixel right gap, instead of the default 6, spaces the last button of a group from
        // the separator after it.
        var sheets = BarButton("🖨 Phiếu trả lời", OnAnswerSheets, rightGap: 10);
        ToolTip.SetTip(sheets, "In phiếu trả lời cho thí sinh đã chọn & đã nộp bài (mỗi người 1 tờ)");
        bar.Children.Add(sheets);
        bar.Children.Add(BarSeparator());
        bar.Children.Add(BarButton("Thu bài", OnBulkCollect));
        bar.Children.Add(BarButton("Vào lại", OnBulkReLogin));

        // The penalty button has no Click handler; clicking it opens its MenuFlyout, and each
        // entry calls its own bulk handler.
        var penalty = new Button { Content = "⚠ Vi phạm ▾", Margin = new Thickness(0, 0, 6, 4) };
        penalty.Classes.Add("danger");
        ToolTip.SetTip(penalty, "Xử lý vi phạm hàng loạt cho thí sinh đã chọn");
        var menu = new MenuFlyout();
        menu.Items.Add(MenuEntry("Trừ 25% (Khiển trách)", OnBulkWarn25));
        menu.Items.Add(MenuEntry("Trừ 50% (Cảnh cáo)", OnBulkWarn50));
        menu.Items.Add(MenuEntry("Dừng — không trừ điểm", OnBulkStopNoMark));
        menu.Items.Add(MenuEntry("Đình chỉ (−100% điểm)", OnBulkSuspend));
        penalty.Flyout = menu;
        bar.Children.Add(penalty);

        // Delete also uses the wider gap before the separator and adds the "danger" class on top
        // of the plain button.
        var delete = BarButton("🗑 Xóa", OnDeleteSelected, rightGap: 10);
        delete.Classes.Add("danger");
        bar.Children.Add(delete);
        bar.Children.Add(BarSeparator());

        var clear = new Button { Content = "Bỏ chọn", Margin = new Thickness(0, 0, 0, 4) };
        // Clearing the selection goes through ClearSelectionCommand on the view model, not through
        // a view handler like the other bar buttons.
        clear.Bind(Button.CommandProperty, new Binding("ClearSelectionCommand"));
        bar.Children.Add(clear);

        return floating;
    }

    private static Button BarButton(string text, EventHandler<RoutedEventArgs> onClick, string? visiblePath = null, double rightGap = 6)
    {
        // The 4-pixel bottom margin spaces wrapped lines of the WrapPanel apart vertically.
        var button = new Button { Content = text, Margin = new Thickness(0, 0, rightGap, 4) };
        button.Click += onClick;
        if (visiblePath is not null) button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        return button;
    }

    /// <summary>
    /// A 1-pixel vertical rule in the "Border" brush, with a 10-pixel right gap, splits groups of
    /// bar buttons.
    /// </summary>
    private static Border BarSeparator() => new()
    {
        Width = 1,
        Height = 26,
        Background = Res<IBrush>("Border"),
        Margin = new Thickness(0, 0, 10, 4),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static MenuItem MenuEntry(string header, EventHandler<RoutedEventArgs> onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += onClick;
        return item;
    }

    /// <summary>
    /// Looks up an application-level resource once, when called. It returns null if there is no
    /// current Application, the key is missing or the value is not a T. Brushes set from it are not
    /// updated when the resource later changes, unlike the DynamicResourceExtension setters in
    /// AddStyles.
    /// </summary>
    private static T? Res<T>(string key) where T : class => Application.Current?.FindResource(key) as T;
}
