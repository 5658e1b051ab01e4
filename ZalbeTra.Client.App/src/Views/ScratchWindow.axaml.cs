using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ZalbeTra.Client.App.Views;

/// <summary>
/// Bảng nháp — học sinh vẽ nhanh bằng chuột/trackpad trên canvas; mỗi nét là
/// một Polyline. Cửa sổ nổi trên cùng và không hiện trên thanh tác vụ.
/// </summary>
public partial class ScratchWindow : Window
{
    private Color _color = Color.Parse("#111111");
    private double _thickness = 2.5;
    private bool _eraser;
    private readonly List<Polyline> _strokes = new();
    private Polyline? _current;

    public ScratchWindow() { InitializeComponent(); }

    private void OnColor(object? sender, RoutedEventArgs e)
    {
        var btn = (Button)sender!;
        _color = Color.Parse((string)btn.Tag!);
        _eraser = false;
        EraserBtn.IsChecked = false;
        foreach (var b in new[] { ClrBlack, ClrRed, ClrBlue, ClrGreen })
            b.Classes.Remove("sel");
        btn.Classes.Add("sel");
    }

    // Read from the sender: the markup's SelectedIndex raises this while SizeBox is still unset.
    private void OnSize(object? sender, SelectionChangedEventArgs e)
        => _thickness = ((ComboBox)sender!).SelectedIndex switch { 0 => 1.5, 2 => 4.5, _ => 2.5 };

    private void OnEraser(object? sender, RoutedEventArgs e) => _eraser = EraserBtn.IsChecked == true;

    private void OnUndo(object? sender, RoutedEventArgs e)
    {
        if (_strokes.Count == 0) return;
        var last = _strokes[^1];
        _strokes.RemoveAt(_strokes.Count - 1);
        Board.Children.Remove(last);
    }

    private void OnClear(object? sender, RoutedEventArgs e)
    {
        Board.Children.Clear();
        _strokes.Clear();
        // Dropping the current stroke stops a drag still in progress from adding points to a
        // removed line.
        _current = null;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var p = e.GetPosition(Board);
        // Eraser strokes are ordinary white polylines, 18 wide, painted over the ink, so undo
        // removes them like any other stroke.
        _current = new Polyline
        {
            Stroke = new SolidColorBrush(_eraser ? Colors.White : _color),
            StrokeThickness = _eraser ? 18 : _thickness,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Points = new Points { p }
        };
        Board.Children.Add(_current);
        _strokes.Add(_current);
        // Capture keeps move and release events on the board while the drag leaves it.
        e.Pointer.Capture(Board);
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        // Only a left-button drag extends the stroke.
        if (_current == null || !e.GetCurrentPoint(Board).Properties.IsLeftButtonPressed) return;
        // A new points list redraws the line; an added point alone is not redrawn.
        _current.Points = new Points(_current.Points) { e.GetPosition(Board) };
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _current = null;
        e.Pointer.Capture(null);
    }
}
