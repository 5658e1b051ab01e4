/*
 * Builds in code a rounded, pill-shaped visual for one pending entry: a bordered horizontal row
 * showing the entry's name, a muted detail text and an approve button. The row reads its text from
 * the entry's own data context and its button command from the surrounding list's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectOperateView : UserControl
{
    public SubjectOperateView() => InitializeComponent();

    private Border BuildPendingItem()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 6, 6),
            Background = Brushes.White,
            BorderThickness = new Thickness(1)
        };
        // The border brush is set only when the "Border" resource is found; if the resource is not
        // a brush, the cast yields null.
        if (this.TryFindResource("Border", out var brush))
            border.BorderBrush = brush as IBrush;

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        border.Child = panel;

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(title);

        var detail = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("muted");
        panel.Children.Add(detail);

        var approve = new Button
        {
            Content = "Duyệt",
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 12
        };
        // The command comes from the nearest ItemsControl ancestor's DataContext, not from the
        // entry itself, so every row reaches the list-level ApproveCommand.
        approve.Bind(Button.CommandProperty, new Binding("DataContext.ApproveCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty binding passes the row's own DataContext, so the command receives the entry
        // being approved.
        approve.Bind(Button.CommandParameterProperty, new Binding());
        panel.Children.Add(approve);

        return border;
    }
}
