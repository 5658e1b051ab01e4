/*
 * Builds in code a rounded chip for one pending entry, showing its name and detail beside an
 * approve button. The text binds to the entry itself, while the button's command comes from
 * whichever ItemsControl hosts the chip, so that command receives the clicked entry.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZalbeTra.Server.Core.Models;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectOperateView : UserControl
{
    private Control BuildPendingItem()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 6, 6),
            Background = Brushes.White
        };
        // If the "Border" resource is missing or is not a brush, BorderBrush stays unset and the
        // one-pixel border shows no color.
        if (this.TryFindResource("Border", out var borderBrush))
            border.BorderBrush = borderBrush as IBrush;
        border.BorderThickness = new Thickness(1);

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        border.Child = panel;

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(nameText);

        var detailText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detailText.Classes.Add("muted");
        panel.Children.Add(detailText);

        var approveButton = new Button
        {
            Content = "Duyệt",
            Padding = new Thickness(8, 2, 8, 2),
            FontSize = 12
        };
        // The chip's DataContext is the entry, so the command path reads the DataContext of the
        // nearest ItemsControl ancestor instead.
        approveButton.Bind(Button.CommandProperty, new Binding("DataContext.ApproveCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A binding with no path passes the entry itself as the command parameter.
        approveButton.Bind(Button.CommandParameterProperty, new Binding());
        panel.Children.Add(approveButton);

        return border;
    }
}
