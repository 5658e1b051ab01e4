/*
 * Builds the visual tree for one candidate row as a nine-column Grid whose cells bind to
 * properties of the row's data context. The class and SoPhach columns can be hidden. Their widths
 * come from ShowClassColumn and ShowSbdColumn through the BoolToColWidth converter, and the same
 * flags bind the visibility of those cells' text. Every click handler is a method on the root
 * view, so all rows share one set of handlers. Row identity has to come from the sender, not from
 * anything captured here.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZalbeTra.Server.App.ViewModels;

namespace ZalbeTra.Server.App.Views;

public partial class SubjectOperateView : UserControl
{
 private partial class XamlClosure_30
 {
  /// <summary>
  /// Each call creates a fresh Grid with its own controls and bindings, so every item gets separate
  /// instances. The bindings have no explicit source, so they resolve against whatever DataContext
  /// the row receives.
  /// </summary>
  public static object Build_9(IServiceProvider serviceProvider)
  {
   var xamlIlContext = CreateContext(serviceProvider);
   var view = xamlIlContext.RootObject;
   // The converter is looked up through the root view's resource scope. The `as` cast yields null
   // when the resource is missing or is not an IValueConverter, and the two width bindings below
   // then run with no converter.
   var boolToColWidth = view.FindResource("BoolToColWidth") as IValueConverter;

   var grid = new Grid();
   // Columns are added in the fixed order 0 to 8, which every Grid.SetColumn call below relies on.
   // Inserting a definition here shifts the meaning of every later index.
   grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32.0, GridUnitType.Pixel) });
   grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80.0, GridUnitType.Pixel) });
   grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
   var classColumn = new ColumnDefinition();
   // The converter receives "80" as a string parameter along with the bool, and it decides the
   // width. The class text also binds IsVisible to the same flag, so hiding needs both the width
   // and the visibility binding.
   classColumn.Bind(ColumnDefinition.WidthProperty, new Binding("ShowClassColumn") { Converter = boolToColWidth, ConverterParameter = "80" });
   grid.ColumnDefinitions.Add(classColumn);
   var sbdColumn = new ColumnDefinition();
   // Column 4 is driven by ShowSbdColumn, but the cell placed there shows SoPhach. Sbd itself sits
   // in the always-visible column 1.
   sbdColumn.Bind(ColumnDefinition.WidthProperty, new Binding("ShowSbdColumn") { Converter = boolToColWidth, ConverterParameter = "80" });
   grid.ColumnDefinitions.Add(sbdColumn);
   grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70.0, GridUnitType.Pixel) });
   grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110.0, GridUnitType.Pixel) });
   grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90.0, GridUnitType.Pixel) });
   grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150.0, GridUnitType.Pixel) });

   var checkBox = new CheckBox();
   grid.Children.Add(checkBox);
   Grid.SetColumn(checkBox, 0);
   checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
   // This is hooked to Click rather than to an IsChecked change, so the handler runs on user
   // clicks. It does not run when the bound IsChecked value changes from code.
   checkBox.Click += view.OnRowChecked;
   checkBox.VerticalAlignment = VerticalAlignment.Center;

   var sbdText = new TextBlock();
   grid.Children.Add(sbdText);
   Grid.SetColumn(sbdText, 1);
   sbdText.Bind(TextBlock.TextProperty, new Binding("Sbd"));
   sbdText.VerticalAlignment = VerticalAlignment.Center;

   var namePanel = new StackPanel();
   grid.Children.Add(namePanel);
   Grid.SetColumn(namePanel, 2);
   namePanel.VerticalAlignment = VerticalAlignment.Center;
   namePanel.Spacing = 0.0;

   var nameLink = new Button();
   namePanel.Children.Add(nameLink);
   nameLink.Classes.Add("link");
   nameLink.Bind(ContentControl.ContentProperty, new Binding("Name"));
   // The name link and the row's "Quản lý" button both call OnRowDetail, so they open the same
   // detail action.
   nameLink.Click += view.OnRowDetail;
   ToolTip.SetTip(nameLink, "Xem chi tiết thí sinh");

   var roomText = new TextBlock();
   namePanel.Children.Add(roomText);
   roomText.Bind(TextBlock.TextProperty, new Binding("Room"));
   roomText.Classes.Add("muted");
   roomText.FontFamily = new FontFamily("Consolas,monospace");
   roomText.FontSize = 11.0;
   // Room has no column of its own; it appears under the name only when ShowRoomColumn is true.
   // Long values are trimmed with an ellipsis, and the full text is kept in the tooltip.
   roomText.Bind(Visual.IsVisibleProperty, new Binding("ShowRoomColumn"));
   roomText.TextTrimming = TextTrimming.CharacterEllipsis;
   roomText.Bind(ToolTip.TipProperty, new Binding("Room"));

   var classText = new TextBlock();
   grid.Children.Add(classText);
   Grid.SetColumn(classText, 3);
   classText.Bind(TextBlock.TextProperty, new Binding("MaLop"));
   classText.Bind(Visual.IsVisibleProperty, new Binding("ShowClassColumn"));
   classText.VerticalAlignment = VerticalAlignment.Center;

   var numText = new TextBlock();
   grid.Children.Add(numText);
   Grid.SetColumn(numText, 4);
   numText.Bind(TextBlock.TextProperty, new Binding("SoPhach"));
   numText.Bind(Visual.IsVisibleProperty, new Binding("ShowSbdColumn"));
   numText.VerticalAlignment = VerticalAlignment.Center;
   numText.Classes.Add("muted");

   var codeText = new TextBlock();
   grid.Children.Add(codeText);
   Grid.SetColumn(codeText, 5);
   codeText.Bind(TextBlock.TextProperty, new Binding("MaDe"));
   codeText.VerticalAlignment = VerticalAlignment.Center;
   codeText.Classes.Add("muted");

   var statusBorder = new Border();
   grid.Children.Add(statusBorder);
   Grid.SetColumn(statusBorder, 6);
   statusBorder.Classes.Add("pill");
   // The pill background is fixed. Status differences come only from the bound StatusDisplay text
   // and the StatusForeground brush.
   statusBorder.Background = new ImmutableSolidColorBrush(0xFFF1F3F6);
   statusBorder.HorizontalAlignment = HorizontalAlignment.Left;
   statusBorder.VerticalAlignment = VerticalAlignment.Center;

   var chipText = new TextBlock();
   statusBorder.Child = chipText;
   chipText.Bind(TextBlock.TextProperty, new Binding("StatusDisplay"));
   chipText.Bind(TextBlock.ForegroundProperty, new Binding("StatusForeground"));
   chipText.FontWeight = FontWeight.SemiBold;

   var penPanel = new StackPanel();
   grid.Children.Add(penPanel);
   Grid.SetColumn(penPanel, 7);
   penPanel.VerticalAlignment = VerticalAlignment.Center;
   penPanel.Spacing = 0.0;

   var thoText = new TextBlock();
   penPanel.Children.Add(thoText);
   thoText.Bind(TextBlock.TextProperty, new Binding("ExtraThoDisplay"));

   var vaoText = new TextBlock();
   penPanel.Children.Add(vaoText);
   vaoText.Bind(TextBlock.TextProperty, new Binding("ExtraVaoDisplay"));
   vaoText.Foreground = new ImmutableSolidColorBrush(0xFFC62828);
   vaoText.FontSize = 11.0;
   // The second penalty line shows only while IsVaoNegative is true, so the column normally holds
   // just the ExtraThoDisplay line.
   vaoText.Bind(Visual.IsVisibleProperty, new Binding("IsVaoNegative"));
   ToolTip.SetTip(vaoText, "Mức trừ do vi phạm quy chế → điểm cuối");

   var actionPanel = new StackPanel();
   grid.Children.Add(actionPanel);
   Grid.SetColumn(actionPanel, 8);
   actionPanel.Orientation = Orientation.Horizontal;
   actionPanel.Spacing = 6.0;
   actionPanel.VerticalAlignment = VerticalAlignment.Center;

   var editBtn = new Button();
   actionPanel.Children.Add(editBtn);
   editBtn.Content = "Sửa";
   editBtn.Padding = new Thickness(8.0, 3.0, 8.0, 3.0);
   editBtn.FontSize = 12.0;
   editBtn.VerticalContentAlignment = VerticalAlignment.Center;
   editBtn.Click += view.OnEditCandidate;

   var manageBtn = new Button();
   actionPanel.Children.Add(manageBtn);
   manageBtn.Content = "Quản lý";
   manageBtn.Padding = new Thickness(8.0, 3.0, 8.0, 3.0);
   manageBtn.FontSize = 12.0;
   manageBtn.VerticalContentAlignment = VerticalAlignment.Center;
   manageBtn.Click += view.OnRowDetail;
   ToolTip.SetTip(manageBtn, "Chi tiết & điều hành (cộng giờ, thu, vào lại, xử lý vi phạm…)");

   // The grid is returned as object and becomes the root of the generated row.
   return grid;
  }
 }
}
