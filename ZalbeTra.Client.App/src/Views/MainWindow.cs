/*
 * Builds the whole main window in code: size, icon, title, a header and footer, six page views and
 * seven modal overlays. Every visibility, text and command is a named binding resolved against the
 * window's DataContext, so boolean properties such as IsExamView or IsConfirmOpen on that context
 * decide which page and which dialog are shown. The page views share one cell of a Panel, and the
 * overlays are stacked above the docked page layout in an outer Panel, so later overlays draw over
 * earlier ones. Brushes come from named resources through a small local helper. One monospace font
 * and one waiting colour are reused by the overlays that need them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using ZalbeTra.Paper;

namespace ZalbeTra.Client.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Assembles the complete control tree and assigns it to window.Content, replacing whatever
    /// content the window had. Each block below builds one region into a local variable. The final
    /// assignment nests the header, footer and views in a DockPanel and layers the overlays above
    /// it, so the local variables must all exist before that point. Nothing here reads the view
    /// model directly; every dynamic value arrives later through bindings once a DataContext is
    /// present.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, MainWindow window)
    {
        // FindResource walks up from the window into application resources, and the "as" cast
        // yields null both when the key is missing and when the resource is not a brush. A null
        // Background or Foreground simply leaves that element without its own paint rather than
        // failing.
        IBrush? Resource(string key) => window.FindResource(key) as IBrush;
        // One immutable brush is created once and shared by the "waiting for approval" pills in
        // the transfer and leave overlays, so both show the same colour without a resource lookup.
        var waitingBrush = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF795548));
        // Avalonia reads the comma-separated name as a fallback list: the first family installed
        // on the machine is used. The same instance is shared by the exit-code and leave-code
        // boxes so entered codes line up character by character.
        var monospace = new FontFamily("Consolas,monospace");

        // These fixed pixel sizes are the starting client size only; they are not minimums, so the
        // user can still resize the window.
        window.Width = 1040;
        window.Height = 760;
        // The avares scheme loads an asset embedded in the ZalbeTra.Client.App assembly.
        // AssetLoader.Open throws if that path is not embedded, which would stop the layout from
        // being built.
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://ZalbeTra.Client.App/Assets/logo.png")));
        // The indexer with the ! operator installs a binding on the window's own Title property,
        // so the title follows the DataContext's Title value instead of staying fixed.
        window[!Window.TitleProperty] = new Binding("Title");

        // The dot's appearance comes from style classes, not from properties set here, so the
        // stylesheet must define status-dot together with the ok, connecting and lost variants.
        var hubDot = new Ellipse
        {
            Classes = { "status-dot" },
            VerticalAlignment = VerticalAlignment.Center
        };
        // BindClass adds the class while the bound value is true and removes it while false. Each
        // of the three hub states toggles independently, so the view model is expected to keep
        // only one of them true at a time for the dot to show a single state.
        hubDot.BindClass("ok", new Binding("IsHubOk"), null);
        hubDot.BindClass("connecting", new Binding("IsHubConnecting"), null);
        hubDot.BindClass("lost", new Binding("IsHubLost"), null);

        // The header shows whenever the online exam view is not active; the "!" prefix in the
        // binding path negates the bool. With the footer's binding below, exactly one of the two
        // bars is visible for any value of IsOnlineExamView.
        var header = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Background = Resource("Surface"),
            BorderBrush = Resource("Border"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 10, 16, 10),
            [!Visual.IsVisibleProperty] = new Binding("!IsOnlineExamView"),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        // The grid's first column is star-sized and takes all spare width, so this
                        // title group stays left and the Auto column with the status cluster is
                        // pushed to the right edge.
                        [Grid.ColumnProperty] = 0,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Text = "📘", FontSize = 18 },
                            new TextBlock
                            {
                                Classes = { "h2" },
                                Text = "ZalbeTra Exam",
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 14,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // The signed-in user name and the logout button are bound to
                                // IsSubjectListView, so they appear only on the subject list and
                                // not during login, waiting or the exam.
                                [!TextBlock.TextProperty] = new Binding("CurrentUser"),
                                Classes = { "muted" },
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("IsSubjectListView")
                            },
                            new Button
                            {
                                Classes = { "subtle" },
                                Content = "Đăng xuất",
                                [!Button.CommandProperty] = new Binding("LogoutCommand"),
                                [!Visual.IsVisibleProperty] = new Binding("IsSubjectListView")
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 2,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("IsExamView"),
                                Children =
                                {
                                    new Button
                                    {
                                        // The text-size and high-contrast buttons appear only
                                        // while IsExamView is true. The labels carry no state; the
                                        // commands on the DataContext decide what changes, and the
                                        // tooltips give the Vietnamese meaning of each glyph.
                                        Classes = { "subtle" },
                                        Content = "A−",
                                        FontWeight = FontWeight.Bold,
                                        [!Button.CommandProperty] = new Binding("FontDownCommand"),
                                        [ToolTip.TipProperty] = "Thu nhỏ chữ"
                                    },
                                    new Button
                                    {
                                        Classes = { "subtle" },
                                        Content = "A+",
                                        FontWeight = FontWeight.Bold,
                                        [!Button.CommandProperty] = new Binding("FontUpCommand"),
                                        [ToolTip.TipProperty] = "Phóng to chữ"
                                    },
                                    new Button
                                    {
                                        Classes = { "subtle" },
                                        Content = "◐",
                                        [!Button.CommandProperty] = new Binding("HighContrastCommand"),
                                        [ToolTip.TipProperty] = "Tương phản cao"
                                    }
                                }
                            },
                            new Border
                            {
                                Classes = { "pill" },
                                Background = Resource("OkSoft"),
                                [!Visual.IsVisibleProperty] = new Binding("IsExamView"),
                                Child = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // This pill, shown only in the exam view, pairs a
                                            // fixed icon with OfflineModeText from the view model.
                                            // The text changes with the bound value, while the
                                            // pill's OkSoft background stays the same in every
                                            // state.
                                            Text = "💾",
                                            FontSize = 12,
                                            VerticalAlignment = VerticalAlignment.Center
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("OfflineModeText"),
                                            FontSize = 12,
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                }
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    hubDot,
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("HubStatus"),
                                        Classes = { "muted" },
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                }
                            },
                            new Button
                            {
                                Classes = { "subtle" },
                                Content = "Đổi máy chủ",
                                [!Button.CommandProperty] = new Binding("ChangeServerCommand"),
                                [!Visual.IsVisibleProperty] = new Binding("IsHubLost")
                            }
                        }
                    }
                }
            }
        };

        // The footer is the mirror image of the header: it shows only in the online exam view. It
        // is docked to the bottom and has a top border line, so it reads as a status bar below the
        // page content.
        var footer = new Border
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Background = Resource("Surface"),
            [!Visual.IsVisibleProperty] = new Binding("IsOnlineExamView"),
            BorderBrush = Resource("Border"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 3, 12, 3),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 12,
                Children =
                {
                    new StackPanel
                    {
                        // The left group holds the screen-sharing notice and the last-saved text.
                        // Because the group sits in the star column, the status message and the
                        // exit button keep their natural widths at the right.
                        [Grid.ColumnProperty] = 0,
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Border
                            {
                                // The sharing notice shows while DegradedMode is true. Its text is
                                // fixed and says the camera or screen is being shared with the
                                // proctor.
                                Classes = { "pill" },
                                Background = Resource("WarnSoft"),
                                [!Visual.IsVisibleProperty] = new Binding("DegradedMode"),
                                Child = new TextBlock
                                {
                                    Text = "Đang chia sẻ camera/màn hình với giám thị",
                                    FontSize = 12,
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LastSaved"),
                                Foreground = Resource("DangerBrush"),
                                FontSize = 12,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("LastSaved") { Converter = StringConverters.IsNotNullOrEmpty }
                            }
                        }
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("Status.StatusMessage") { FallbackValue = "" },
                        Classes = { "muted" },
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "subtle" },
                        Content = "Thoát",
                        Padding = new Thickness(10, 3, 10, 3),
                        FontSize = 13,
                        [!Button.CommandProperty] = new Binding("ExitCommand")
                    }
                }
            }
        };

        // All six page views sit in one Panel cell and overlap, each shown by its own flag. If the
        // view model raised two flags at once both would draw on top of each other, with the later
        // child in front, so the flags are expected to be mutually exclusive.
        var views = new Panel
        {
            Margin = new Thickness(16),
            Children =
            {
                new LoginView { [!Visual.IsVisibleProperty] = new Binding("IsLoginView") },
                new SubjectListView { [!Visual.IsVisibleProperty] = new Binding("IsSubjectListView") },
                new WaitingView { [!Visual.IsVisibleProperty] = new Binding("IsWaitingView") },
                new ExamView { [!Visual.IsVisibleProperty] = new Binding("IsExamView") },
                new ResultView { [!Visual.IsVisibleProperty] = new Binding("IsResultView") },
                new OnlineExamView { [!Visual.IsVisibleProperty] = new Binding("IsOnlineExamView") }
            }
        };

        // The scrim class presumably dims what lies behind. Here it wraps the ConnectView, which
        // gets no bindings of its own from this code and inherits the window's DataContext.
        var connectOverlay = new Border
        {
            Classes = { "scrim" },
            [!Visual.IsVisibleProperty] = new Binding("IsConnectOpen"),
            Child = new ConnectView()
        };

        // The confirm-submit dialog is a DockPanel card capped at 560 pixels high. The title is
        // docked top and the buttons bottom, and the last child, the issue area, fills the space
        // between, so a long issue list cannot push the buttons out of the card.
        var confirmOverlay = new Border
        {
            Classes = { "scrim" },
            [!Visual.IsVisibleProperty] = new Binding("IsConfirmOpen"),
            Child = new Border
            {
                Classes = { "card" },
                Width = 540,
                MaxHeight = 560,
                Padding = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new DockPanel
                {
                    Children =
                    {
                        new StackPanel
                        {
                            // ConfirmMessage is bound rather than fixed, so the view model
                            // supplies the summary line under the fixed heading "confirm
                            // submission".
                            [DockPanel.DockProperty] = Dock.Top,
                            Spacing = 6,
                            Margin = new Thickness(0, 0, 0, 12),
                            Children =
                            {
                                new TextBlock { Classes = { "h1" }, Text = "Xác nhận nộp bài" },
                                new TextBlock
                                {
                                    Classes = { "muted" },
                                    [!TextBlock.TextProperty] = new Binding("ConfirmMessage")
                                }
                            }
                        },
                        new Grid
                        {
                            [DockPanel.DockProperty] = Dock.Bottom,
                            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                            ColumnSpacing = 8,
                            Margin = new Thickness(0, 16, 0, 0),
                            Children =
                            {
                                new Button
                                {
                                    // In each dialog button row, column 0 is an empty star column,
                                    // so the two Auto columns push the secondary and primary
                                    // buttons to the right, with the primary one last.
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "ghost" },
                                    Content = "Quay lại",
                                    [!Button.CommandProperty] = new Binding("CancelConfirmCommand")
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "primary" },
                                    Content = "Nộp bài",
                                    [!Button.CommandProperty] = new Binding("ConfirmSubmitCommand")
                                }
                            }
                        },
                        new StackPanel
                        {
                            Spacing = 10,
                            Children =
                            {
                                new StackPanel
                                {
                                    // Shown only when HasCheckIssues is true. The pill further
                                    // down binds the negated flag, so the list of unanswered
                                    // questions and the "all answered" message replace each other
                                    // and never appear together.
                                    Spacing = 8,
                                    [!Visual.IsVisibleProperty] = new Binding("HasCheckIssues"),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The list scrolls past 280 pixels and wraps its
                                            // buttons. Each item is a QuestionViewModel whose
                                            // button reads "Câu" plus DisplayLabel, for example
                                            // "Câu 7" when DisplayLabel is 7. Inside the template
                                            // the DataContext is the question itself, so the
                                            // command binding climbs to the enclosing ItemsControl
                                            // to reach GoToIssueCommand on the window-level
                                            // context. The empty Binding() passes the question
                                            // object itself as the command parameter, so the
                                            // handler knows which question to jump to.
                                            Text = "⚠ Các câu chưa làm (bấm để tới):",
                                            Foreground = Resource("FlagBrush"),
                                            FontWeight = FontWeight.SemiBold
                                        },
                                        new ScrollViewer
                                        {
                                            MaxHeight = 280,
                                            Content = new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("CheckIssues"),
                                                ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
                                                ItemTemplate = new FuncDataTemplate<QuestionViewModel>((_, _) => new Button
                                                {
                                                    Classes = { "ghost" },
                                                    Margin = new Thickness(0, 0, 6, 6),
                                                    Padding = new Thickness(10, 4, 10, 4),
                                                    [!ContentControl.ContentProperty] = new Binding("DisplayLabel") { StringFormat = "Câu {0}" },
                                                    [!Button.CommandProperty] = new Binding("DataContext.GoToIssueCommand")
                                                    {
                                                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                                                    },
                                                    [!Button.CommandParameterProperty] = new Binding()
                                                })
                                            }
                                        }
                                    }
                                },
                                new Border
                                {
                                    Classes = { "pill" },
                                    Background = Resource("OkSoft"),
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    [!Visual.IsVisibleProperty] = new Binding("!HasCheckIssues"),
                                    Child = new TextBlock
                                    {
                                        Text = "✓ Bạn đã làm hết tất cả các câu.",
                                        Foreground = Resource("OkBrush")
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };

        // The transfer dialog has only fixed text and a cancel button. The move to this machine is
        // decided elsewhere, and the overlay stays up until IsTransferOpen turns false.
        var transferOverlay = new Border
        {
            Classes = { "scrim" },
            [!Visual.IsVisibleProperty] = new Binding("IsTransferOpen"),
            Child = new Border
            {
                Classes = { "card" },
                Width = 460,
                Padding = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Classes = { "h1" }, Text = "Chuyển máy thi" },
                        new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            Text = "Bạn đang thi ở một máy khác. Đã gửi yêu cầu CHUYỂN sang máy này — vui lòng chờ giám thị duyệt. Khi được duyệt, bài sẽ tự mở ở máy này."
                        },
                        new Border
                        {
                            Classes = { "pill" },
                            Background = Resource("WarnSoft"),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Child = new TextBlock
                            {
                                Text = "⏳ Đang chờ giám thị duyệt…",
                                Foreground = waitingBrush
                            }
                        },
                        new Button
                        {
                            Classes = { "ghost" },
                            Content = "Hủy",
                            HorizontalAlignment = HorizontalAlignment.Right,
                            [!Button.CommandProperty] = new Binding("CancelTransferViewCommand")
                        }
                    }
                }
            }
        };

        // UpdateVersion is placed into a sentence through StringFormat, so a value such as 2.1
        // shows as "Đã tải xong phiên bản 2.1..." without the view model building the text.
        var updateOverlay = new Border
        {
            Classes = { "scrim" },
            [!Visual.IsVisibleProperty] = new Binding("IsUpdateOpen"),
            Child = new Border
            {
                Classes = { "card" },
                Width = 460,
                Padding = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Classes = { "h1" }, Text = "Có bản cập nhật mới" },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            TextWrapping = TextWrapping.Wrap,
                            [!TextBlock.TextProperty] = new Binding("UpdateVersion")
                            {
                                StringFormat = "Đã tải xong phiên bản {0}. Bạn muốn cập nhật ngay hay để khi đóng ứng dụng?"
                            }
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                            ColumnSpacing = 8,
                            Children =
                            {
                                new Button
                                {
                                    // "Để khi đóng" (defer until close) and "Cập nhật ngay"
                                    // (update now) map to separate commands. Which path installs
                                    // the update and when is up to those commands.
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "ghost" },
                                    Content = "Để khi đóng",
                                    [!Button.CommandProperty] = new Binding("DeferUpdateCommand")
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "primary" },
                                    Content = "Cập nhật ngay",
                                    [!Button.CommandProperty] = new Binding("ApplyUpdateCommand")
                                }
                            }
                        }
                    }
                }
            }
        };

        // Unlike the other overlays, the lock screen uses the AppBg resource as its background
        // instead of the scrim class, so it paints the app's own background over the page rather
        // than a dimming layer.
        var singleLockOverlay = new Border
        {
            Background = Resource("AppBg"),
            [!Visual.IsVisibleProperty] = new Binding("IsSingleLockOpen"),
            Child = new Border
            {
                Classes = { "card" },
                MaxWidth = 560,
                Padding = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock
                        {
                            // The heading and its fixed reassurance text are constant, and only
                            // SingleLockMessage changes. The fixed text says the answers and the
                            // timer keep going and the exam reopens once the issue is resolved.
                            Classes = { "h1" },
                            Text = "Bài thi đang tạm khoá",
                            Foreground = Resource("DangerBrush")
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("SingleLockMessage"),
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 16
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            TextWrapping = TextWrapping.Wrap,
                            Text = "Bài làm vẫn được giữ nguyên, thời gian vẫn chạy. Xử lý xong, màn thi tự mở lại trong vài giây."
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children =
                            {
                                new Button
                                {
                                    // Which exit button the lock screen offers depends on the page
                                    // underneath. In the exam view it requests a leave or
                                    // transfer, and in the online exam view it runs ExitCommand.
                                    // If neither flag is true, the lock screen shows no button at
                                    // all.
                                    Classes = { "ghost" },
                                    Content = "Xin thoát",
                                    [!Button.CommandProperty] = new Binding("LeaveTransferCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("IsExamView")
                                },
                                new Button
                                {
                                    Classes = { "ghost" },
                                    Content = "Thoát",
                                    [!Button.CommandProperty] = new Binding("ExitCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("IsOnlineExamView")
                                }
                            }
                        }
                    }
                }
            }
        };

        // The exit dialog asks for the proctor's exit code. The box caps input at 12 characters,
        // the error line below shows only when ExitError is non-empty, and
        // StringConverters.IsNotNullOrEmpty collapses the line when there is nothing to report.
        var exitOverlay = new Border
        {
            Classes = { "scrim" },
            [!Visual.IsVisibleProperty] = new Binding("IsExitOpen"),
            Child = new Border
            {
                Classes = { "card" },
                Width = 460,
                Padding = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Classes = { "h1" }, Text = "Thoát khỏi bài thi" },
                        new TextBlock
                        {
                            TextWrapping = TextWrapping.Wrap,
                            Text = "Bài thi đang mở nên cần mã thoát của giám thị. Bài làm vẫn được lưu trên website; muốn làm tiếp thì vào lại trang thi."
                        },
                        new TextBox
                        {
                            Watermark = "Mã thoát",
                            [!TextBox.TextProperty] = new Binding("ExitCode"),
                            MaxLength = 12,
                            Width = 200,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            FontSize = 20,
                            FontFamily = monospace
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ExitError"),
                            Foreground = Resource("DangerBrush"),
                            TextWrapping = TextWrapping.Wrap,
                            [!Visual.IsVisibleProperty] = new Binding("ExitError") { Converter = StringConverters.IsNotNullOrEmpty }
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                            ColumnSpacing = 8,
                            Margin = new Thickness(0, 4, 0, 0),
                            Children =
                            {
                                new Button
                                {
                                    // IsDefault makes Enter activate the confirm button, so a
                                    // proctor can type the code and press Enter. The binding
                                    // itself checks nothing; ExitConfirmCommand decides whether
                                    // the code is accepted.
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "ghost" },
                                    Content = "Quay lại bài thi",
                                    [!Button.CommandProperty] = new Binding("ExitCancelCommand")
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "primary" },
                                    Content = "Thoát",
                                    IsDefault = true,
                                    [!Button.CommandProperty] = new Binding("ExitConfirmCommand")
                                }
                            }
                        }
                    }
                }
            }
        };

        // The leave dialog has two alternative bodies driven by IsLeavePending and IsLeaveOffline.
        // The pending body is a read-only wait notice. The offline body asks for a code, and the
        // submit button shares that flag, so submitting is possible only in the offline state.
        var leaveOverlay = new Border
        {
            Classes = { "scrim" },
            [!Visual.IsVisibleProperty] = new Binding("IsLeaveOpen"),
            Child = new Border
            {
                Classes = { "card" },
                Width = 460,
                Padding = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock { Classes = { "h1" }, Text = "Xin thoát để chuyển máy" },
                        new StackPanel
                        {
                            Spacing = 8,
                            [!Visual.IsVisibleProperty] = new Binding("IsLeavePending"),
                            Children =
                            {
                                new TextBlock
                                {
                                    // The pending text says that, once approved, this machine
                                    // locks without submitting and the candidate continues on
                                    // another machine. This overlay only shows that state and
                                    // starts no action itself.
                                    TextWrapping = TextWrapping.Wrap,
                                    Text = "Đã gửi yêu cầu tới giám thị. Khi được duyệt, máy này sẽ khóa (KHÔNG nộp bài) và bạn đăng nhập MÁY KHÁC để làm tiếp. Bài đang làm được giữ nguyên."
                                },
                                new Border
                                {
                                    Classes = { "pill" },
                                    Background = Resource("WarnSoft"),
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    Child = new TextBlock
                                    {
                                        Text = "⏳ Đang chờ giám thị duyệt…",
                                        Foreground = waitingBrush
                                    }
                                }
                            }
                        },
                        new StackPanel
                        {
                            Spacing = 8,
                            [!Visual.IsVisibleProperty] = new Binding("IsLeaveOffline"),
                            Children =
                            {
                                new TextBlock
                                {
                                    // With no server connection the text asks for a four-digit
                                    // proctor code to submit and exit, so the box caps input at 4
                                    // characters. MaxLength limits length only, not which
                                    // characters are allowed.
                                    TextWrapping = TextWrapping.Wrap,
                                    Foreground = Resource("DangerBrush"),
                                    Text = "Mất kết nối tới máy chủ — không thể chuyển máy lúc này. Nhập MÃ GIÁM THỊ để NỘP BÀI rồi thoát (hỏi giám thị):"
                                },
                                new TextBox
                                {
                                    Watermark = "Mã 4 số",
                                    [!TextBox.TextProperty] = new Binding("LeaveCode"),
                                    MaxLength = 4,
                                    Width = 140,
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    FontSize = 20,
                                    FontFamily = monospace
                                }
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("LeaveError"),
                            Foreground = Resource("DangerBrush"),
                            [!Visual.IsVisibleProperty] = new Binding("LeaveError") { Converter = StringConverters.IsNotNullOrEmpty }
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                            ColumnSpacing = 8,
                            Margin = new Thickness(0, 4, 0, 0),
                            Children =
                            {
                                new Button
                                {
                                    // "Đóng" (close) stays visible in both leave states, so the
                                    // candidate can always dismiss the dialog, while the primary
                                    // "Thoát" appears only with IsLeaveOffline.
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "ghost" },
                                    Content = "Đóng",
                                    [!Button.CommandProperty] = new Binding("CloseLeaveCommand")
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "primary" },
                                    Content = "Thoát",
                                    [!Button.CommandProperty] = new Binding("LeaveSubmitCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("IsLeaveOffline")
                                }
                            }
                        }
                    }
                }
            }
        };

        // Children of a Panel are drawn in order, so the docked page layout is at the bottom and
        // each overlay draws above the ones listed before it. If two overlay flags were true
        // together, the later one, for example leaveOverlay, would cover the earlier one.
        window.Content = new Panel
        {
            Children =
            {
                new DockPanel
                {
                    // DockPanel places children in this order, and its last child fills what is
                    // left. The header must come before the views, the footer must too, and views
                    // must stay last to take the remaining middle area.
                    Children = { header, footer, views }
                },
                connectOverlay,
                confirmOverlay,
                transferOverlay,
                updateOverlay,
                singleLockOverlay,
                exitOverlay,
                leaveOverlay
            }
        };

        // Gives the window its own name scope. None of the controls built here is registered by
        // name, so the scope holds no entries from this method.
        var nameScope = new NameScope();
        NameScope.SetNameScope(window, nameScope);
        // Complete marks the scope as finished, which lets any lookups waiting on that scope
        // resolve against its current, empty contents.
        nameScope.Complete();
    }
}
