/*
 * Displays a fixed waiting card whose title, countdown and error line come from the DataContext.
 * The view has no logic of its own, so any change to what it shows must arrive through the view
 * model's properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalbeTra.Client.App.Views;

/// <summary>Waiting room: the subject is not open yet; it opens by itself when the proctor starts it.</summary>
public sealed class WaitingView : UserControl
{
    public WaitingView()
    {
        // The countdown is shown exactly as CountdownText supplies it, with no formatting applied
        // here. The error line uses DangerBrush and hides while WaitingMessage is null or empty.
        // The only control that acts is the back button, which is bound to CancelWaitCommand.
        Content = new Border
        {
            Classes = { "card" },
            Width = 480,
            Padding = new Thickness(32),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock { Text = "⏳", FontSize = 48, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Classes = { "h1" }, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("WaitingTitle") },
                    new TextBlock { FontSize = 20, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, [!TextBlock.TextProperty] = new Binding("CountdownText") },
                    new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = "Bài thi sẽ tự mở khi giám thị bắt đầu môn thi. Không cần bấm gì thêm." },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("WaitingMessage"),
                        Foreground = AppBrushes.Get("DangerBrush"),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("WaitingMessage") { Converter = StringConverters.IsNotNullOrEmpty }
                    },
                    new Button { Classes = { "ghost" }, Content = "◀ Về danh sách môn", HorizontalAlignment = HorizontalAlignment.Center, [!Button.CommandProperty] = new Binding("CancelWaitCommand") }
                }
            }
        };
    }
}
