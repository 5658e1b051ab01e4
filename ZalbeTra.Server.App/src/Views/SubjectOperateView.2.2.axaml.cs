/*
 * Builds the item templates in code for the view's lists: wrap panels that flow items onto new
 * rows, page chips, and a card for each pending choice. Each template binds display values to its
 * item, and takes its command from the DataContext of the nearest ItemsControl ancestor rather
 * than from the item. Page chips pass the item's Page as the command parameter, while the
 * pending-choice buttons pass the whole item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectOperateView : UserControl
{
    // Item layouts used by the lists of avares://ZalbeTra.Server.App/Views/SubjectOperateView.axaml
    private static class ItemTemplates
    {
        public static Control CreateChoicePagesPanel()
        {
            return new WrapPanel();
        }

        public static Control CreateChoicePageChip()
        {
            return CreatePageChip("PickChoicePageCommand");
        }

        public static Control CreateDisplayedPagesPanel()
        {
            return new WrapPanel();
        }

        public static Control CreateDisplayedPageChip()
        {
            return CreatePageChip("PickDisplayedCommand");
        }

        public static Control CreatePendingChoicesPanel()
        {
            return new WrapPanel();
        }

        public static Control CreatePendingChoiceItem()
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(14, 14, 14, 14),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 0, 6, 6),
                Background = new ImmutableSolidColorBrush(Colors.White),
                BorderThickness = new Thickness(1, 1, 1, 1)
            };
            // The brush comes from the "Border" resource as an observable, so it follows changes
            // to that resource instead of being fixed when the card is built.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Border"));

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            border.Child = row;

            var title = new TextBlock();
            row.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            title.VerticalAlignment = VerticalAlignment.Center;

            var current = new TextBlock();
            row.Children.Add(current);
            current.VerticalAlignment = VerticalAlignment.Center;
            current.Classes.Add("muted");
            // The format adds an arrow after the current summary, so "A" shows as "A →", followed
            // by the proposed summary in the next block.
            current.Bind(TextBlock.TextProperty, new Binding("ChoiceOptionSummary") { StringFormat = "{0} →" });

            var proposed = new TextBlock();
            row.Children.Add(proposed);
            proposed.Bind(TextBlock.TextProperty, new Binding("ChoiceControlSummary"));
            proposed.VerticalAlignment = VerticalAlignment.Center;
            proposed.FontWeight = FontWeight.SemiBold;

            var approve = new Button();
            row.Children.Add(approve);
            approve.Classes.Add("primary");
            approve.Content = "Duyệt";
            approve.Padding = new Thickness(8, 2, 8, 2);
            approve.FontSize = 12;
            approve.Bind(Button.CommandProperty, ListCommand("PickChoiceCommand"));
            // An empty Binding resolves to the item itself, so the command receives the pending
            // choice this card shows.
            approve.Bind(Button.CommandParameterProperty, new Binding());

            var reject = new Button();
            row.Children.Add(reject);
            reject.Content = "Từ chối";
            reject.Padding = new Thickness(8, 2, 8, 2);
            reject.FontSize = 12;
            // This button uses the same ancestor lookup as the approve button, but a different
            // command name.
            reject.Bind(Button.CommandProperty, ListCommand("RejectChoiceCommand"));
            reject.Bind(Button.CommandParameterProperty, new Binding());

            return border;
        }

        public static Control CreateItemsPanel()
        {
            return new WrapPanel();
        }

        private static Control CreatePageChip(string commandName)
        {
            var chip = new Button();
            chip.Classes.Add("statchip");
            // The "active" class is on only while the item's ActiveChoicePage is true, which lets
            // styles mark the current page.
            chip.BindClass("active", new Binding("ActiveChoicePage"), null);
            chip.Margin = new Thickness(0, 0, 8, 0);
            chip.Bind(ContentControl.ContentProperty, new Binding("ActivePill"));
            chip.Bind(Button.CommandProperty, ListCommand(commandName));
            // The parameter is the item's Page, not the whole item, so both chip kinds hand only
            // the page to their command.
            chip.Bind(Button.CommandParameterProperty, new Binding("Page"));
            return chip;
        }

        private static Binding ListCommand(string commandName)
        {
            // For "PickChoiceCommand" the path becomes "DataContext.PickChoiceCommand", looked up
            // on the enclosing ItemsControl, because the template's own DataContext is the list
            // item.
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            };
        }
    }
}
