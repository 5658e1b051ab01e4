/*
 * Shows the candidate's subjects as a scrolling list of cards built from the Subjects collection
 * on the DataContext. Each card binds to one SubjectListItemDto, and StateText turns its status
 * fields into a single status line. The card's two buttons reach the page's commands by climbing
 * to the ItemsControl, and they pass the item as the parameter. A refresh button heads the list,
 * and a warning banner appears above it whenever SubjectsMessage is not empty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ZalbeTra.Shared.Exam;

namespace ZalbeTra.Client.App.Views;

/// <summary>The candidate's subjects in this session: open one, wait for it, or view its result.</summary>
public sealed class SubjectListView : UserControl
{
    /// <summary>
    /// True for every status except the exact string "Finished", null included, so the enter button
    /// also shows for suspended and not-yet-open subjects.
    /// </summary>
    private static readonly IValueConverter NotFinished = new FuncValueConverter<string?, bool>(s => s != "Finished");

    /// <summary>
    /// Arms are tried top to bottom and the first match wins. So a finished or suspended subject
    /// never reads as open even when Openable is true, and an open subject with StartUtc reads as
    /// resumable. The schedule is shown in local time: 01:30 UTC on a UTC+7 machine gives 08:30.
    /// </summary>
    private static readonly IValueConverter StateText = new FuncValueConverter<SubjectListItemDto?, string>(s => s switch
    {
        null => "",
        { CandidateStatus: "Finished" } => s.Score is { } score ? $"Đã nộp bài — {PointsText.Points(score)}" : "Đã nộp bài",
        { CandidateStatus: "Suspension" } => "Đã bị đình chỉ",
        { Openable: true, StartUtc: not null } => "Đang làm dở — bấm để làm tiếp",
        { Openable: true } => "Đang mở — vào thi được",
        { ScheduledStartUtc: { } at } => $"Chưa mở — giờ thi {at.ToLocalTime():HH:mm dd/MM}",
        _ => "Chưa mở thi",
    });

    /// <summary>
    /// Inside the item template the DataContext is the item. This binding therefore walks up to the
    /// nearest ItemsControl and reads the named command from that control's DataContext, which is
    /// the page view model.
    /// </summary>
    private static Binding VmCommand(string name) => new("DataContext." + name)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
    };

    public SubjectListView()
    {
        // The template ignores its arguments and builds a new tree for each item, and its bindings
        // resolve against that item.
        var list = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Subjects"),
            ItemTemplate = new FuncDataTemplate<SubjectListItemDto>((_, _) => new Border
            {
                Classes = { "card" },
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(16, 12),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 12,
                    Children =
                    {
                        new StackPanel
                        {
                            // A missing or null RoomName prints as a dash: Sbd "012" with no room
                            // gives "SBD 012  •  —".
                            Spacing = 3,
                            Children =
                            {
                                new TextBlock { Classes = { "h2" }, [!TextBlock.TextProperty] = new Binding("Title") },
                                new TextBlock { Classes = { "muted" }, [!TextBlock.TextProperty] = new MultiBinding
                                {
                                    StringFormat = "SBD {0}  •  {1}",
                                    Bindings = { new Binding("Sbd"), new Binding("RoomName") { FallbackValue = "—", TargetNullValue = "—" } }
                                } },
                                new TextBlock { [!TextBlock.TextProperty] = new Binding(".") { Converter = StateText } }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new Button
                                {
                                    // Each button has its own visibility rule, so a card can show
                                    // both buttons, one or neither. Both send the item itself as
                                    // the command parameter through the empty Binding.
                                    Classes = { "ghost" }, Content = "Xem kết quả",
                                    [!Visual.IsVisibleProperty] = new Binding("Viewable"),
                                    [!Button.CommandProperty] = VmCommand("ViewResultCommand"),
                                    [!Button.CommandParameterProperty] = new Binding()
                                },
                                new Button
                                {
                                    Classes = { "primary" }, Content = "Vào thi",
                                    [!Visual.IsVisibleProperty] = new Binding("CandidateStatus") { Converter = NotFinished },
                                    [!Button.CommandProperty] = VmCommand("OpenSubjectCommand"),
                                    [!Button.CommandParameterProperty] = new Binding()
                                }
                            }
                        }
                    }
                }
            })
        };

        // The header and banner dock at the top, and the ScrollViewer, added last, fills the
        // remaining height. MaxWidth caps the whole column at 760.
        Content = new DockPanel
        {
            MaxWidth = 760,
            Children =
            {
                new Grid
                {
                    // Title in the star column, refresh button pinned to the right in the Auto
                    // column.
                    [DockPanel.DockProperty] = Dock.Top,
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 0, 0, 12),
                    Children =
                    {
                        new TextBlock { Classes = { "h1" }, Text = "Môn thi của bạn", VerticalAlignment = VerticalAlignment.Center },
                        new Button { [Grid.ColumnProperty] = 1, Classes = { "subtle" }, Content = "⟳ Làm mới", [!Button.CommandProperty] = new Binding("RefreshCommand") }
                    }
                },
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Background = AppBrushes.Get("WarnSoft"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10),
                    Margin = new Thickness(0, 0, 0, 12),
                    [!Visual.IsVisibleProperty] = new Binding("SubjectsMessage") { Converter = StringConverters.IsNotNullOrEmpty },
                    Child = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("SubjectsMessage") }
                },
                new ScrollViewer { Content = list }
            }
        };
    }
}
