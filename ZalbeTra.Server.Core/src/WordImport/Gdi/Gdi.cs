/*
 * A small GDI+-style drawing API (Graphics, Pen, SolidBrush, GraphicsPath, PointF, RectangleF,
 * Color) built on SkiaSharp, so the shape drawers can draw onto an SKCanvas. Graphics forwards
 * each call to the canvas. Pens and brushes each wrap an SKPaint that the caller disposes.
 * GraphicsPath tracks whether a figure is open, so that consecutive lines, arcs and curves connect
 * the way GDI+ connects them. Shapes implement IGraphShape and draw themselves around a centre
 * point.
 */
using SkiaSharp;

namespace ZalbeTra.Server.Core.WordImport.Gdi
{
    /// <summary>A GDI+-like drawing surface over an <see cref="SKCanvas"/>, with the members the shape drawers use.</summary>
    public sealed class Graphics
    {
        public Graphics(SKCanvas canvas) { Canvas = canvas; }
        public SKCanvas Canvas { get; }
        public int Save() => Canvas.Save();
        /// <summary>
        /// Pass the value returned by Save; RestoreToCount undoes that save and any made after it.
        /// </summary>
        public void Restore(int state) => Canvas.RestoreToCount(state);
        public void TranslateTransform(float dx, float dy) => Canvas.Translate(dx, dy);
        public void ScaleTransform(float sx, float sy) => Canvas.Scale(sx, sy);
        public void RotateTransform(float degrees) => Canvas.RotateDegrees(degrees);
        public void DrawPath(Pen pen, GraphicsPath path) => Canvas.DrawPath(path.Path, pen.Paint);
        public void FillPath(SolidBrush brush, GraphicsPath path) => Canvas.DrawPath(path.Path, brush.Paint);
        public void DrawRectangle(Pen pen, float x, float y, float w, float h) => Canvas.DrawRect(x, y, w, h, pen.Paint);
        /// <summary>
        /// GDI+ takes a width and a height, while Skia takes a left-top-right-bottom box, hence x +
        /// w and y + h.
        /// </summary>
        public void DrawEllipse(Pen pen, float x, float y, float w, float h) => Canvas.DrawOval(new SKRect(x, y, x + w, y + h), pen.Paint);
        public void DrawEllipse(Pen pen, RectangleF r) => DrawEllipse(pen, r.X, r.Y, r.Width, r.Height);
    }

    public readonly struct Color
    {
        public Color(SKColor value) { Value = value; }
        public SKColor Value { get; }
        public static Color Black => new(SKColors.Black);
        public static Color White => new(SKColors.White);
    }

    /// <summary>Stroke paint; <see cref="DashPattern"/> is in multiples of the width, as in GDI+.</summary>
    public sealed class Pen : IDisposable
    {
        private float[]? _dash;
        public Pen(Color color, float width)
        {
            // Pens stroke only and are antialiased. The width is set once here, because Width has
            // no setter.
            Paint = new SKPaint { Color = color.Value, StrokeWidth = width, Style = SKPaintStyle.Stroke, IsAntialias = true };
        }
        public SKPaint Paint { get; }
        public float Width => Paint.StrokeWidth;
        public float[]? DashPattern
        {
            get => _dash;
            set
            {
                _dash = value;
                // Dash lengths are multiplied by the stroke width, using at least 1. At width 2
                // the pattern {3, 1} becomes 6 on and 2 off; at width 0.5 it stays {3, 1}. A null
                // pattern or a single value removes the dash effect.
                var w = Math.Max(1f, Paint.StrokeWidth);
                Paint.PathEffect = value is { Length: > 1 } ? SKPathEffect.CreateDash(value.Select(v => v * w).ToArray(), 0) : null;
            }
        }
        public void Dispose() => Paint.Dispose();
    }

    public static class Pens
    {
        /// <summary>
        /// Each access builds a new Pen, which the caller owns and disposes.
        /// </summary>
        public static Pen Black => new(Color.Black, 1);
    }

    public sealed class SolidBrush : IDisposable
    {
        public SolidBrush(Color color) { Paint = new SKPaint { Color = color.Value, Style = SKPaintStyle.Fill, IsAntialias = true }; }
        public SKPaint Paint { get; }
        public void Dispose() => Paint.Dispose();
    }

    public struct PointF
    {
        public PointF(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
        public static PointF Empty => default;
        /// <summary>
        /// Lets System.Drawing points be passed wherever this type is expected.
        /// </summary>
        public static implicit operator PointF(System.Drawing.PointF p) => new(p.X, p.Y);
    }

    public struct RectangleF
    {
        public RectangleF(float x, float y, float width, float height) { X = x; Y = y; Width = width; Height = height; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float Right => X + Width;
        public float Bottom => Y + Height;
        public float CenterX() => X + Width / 2;
        public float CenterY() => Y + Height / 2;
        internal SKRect ToSk() => new(X, Y, X + Width, Y + Height);
    }

    /// <summary>
    /// Path with GDI+ figure rules: lines, arcs and curves join the open figure (a line is drawn from its last
    /// point), rectangles, ellipses and polygons are closed figures of their own; filled even-odd.
    /// </summary>
    public sealed class GraphicsPath : IDisposable
    {
        /// <summary>
        /// True while a figure is in progress. To continues the figure with a line, or starts a new
        /// contour with MoveTo when this is false.
        /// </summary>
        private bool _open;
        public SKPath Path { get; } = new() { FillType = SKPathFillType.EvenOdd };

        private void To(float x, float y)
        {
            if (_open) Path.LineTo(x, y); else { Path.MoveTo(x, y); _open = true; }
        }

        public void StartFigure() => _open = false;
        public void CloseFigure() { if (_open) Path.Close(); _open = false; }

        /// <summary>
        /// After AddLine the figure stays open at (x2, y2), so the next line, arc or curve joins
        /// there.
        /// </summary>
        public void AddLine(float x1, float y1, float x2, float y2) { To(x1, y1); Path.LineTo(x2, y2); }

        public void AddLines(PointF[] pts)
        {
            if (pts.Length == 0) return;
            To(pts[0].X, pts[0].Y);
            for (int i = 1; i < pts.Length; i++) Path.LineTo(pts[i].X, pts[i].Y);
        }

        public void AddBezier(float x1, float y1, float x2, float y2, float x3, float y3, float x4, float y4)
        {
            To(x1, y1);
            Path.CubicTo(x2, y2, x3, y3, x4, y4);
        }

        public void AddArc(RectangleF r, float startAngle, float sweepAngle) => AddArc(r.X, r.Y, r.Width, r.Height, startAngle, sweepAngle);

        public void AddArc(float x, float y, float w, float h, float startAngle, float sweepAngle)
        {
            if (w <= 0 || h <= 0) return;
            // GDI+ angles are measured on the ellipse as if it were a circle stretched to the box; Skia's arcTo
            // uses the same parametric convention, so the start point is taken from it.
            double a = startAngle * Math.PI / 180;
            // Start point on the ellipse. For the box (0, 0, 100, 50) with startAngle 90, a is
            // π/2, giving (50, 50): the bottom middle in y-down space.
            float sx = x + w / 2 + (float)(w / 2 * Math.Cos(a)), sy = y + h / 2 + (float)(h / 2 * Math.Sin(a));
            To(sx, sy);
            var rect = new SKRect(x, y, x + w, y + h);
            // A sweep of 360° or more is drawn as two 180° halves in the sweep's direction, so the
            // ellipse is traced once: a sweep of -400 gives two -180° arcs.
            if (Math.Abs(sweepAngle) >= 360)
            {
                Path.ArcTo(rect, startAngle, sweepAngle > 0 ? 180 : -180, false);
                Path.ArcTo(rect, startAngle + (sweepAngle > 0 ? 180 : -180), sweepAngle > 0 ? 180 : -180, false);
            }
            else Path.ArcTo(rect, startAngle, sweepAngle, false);
        }

        /// <summary>
        /// Closed shapes end the open figure, so a following line starts a new contour instead of
        /// joining the rectangle or ellipse.
        /// </summary>
        public void AddRectangle(RectangleF r) { Path.AddRect(r.ToSk()); _open = false; }
        public void AddEllipse(RectangleF r) { Path.AddOval(r.ToSk()); _open = false; }
        public void AddEllipse(float x, float y, float w, float h) => AddEllipse(new RectangleF(x, y, w, h));

        public void AddPolygon(PointF[] pts)
        {
            if (pts.Length == 0) return;
            // A polygon always begins its own contour with MoveTo, whatever figure is open.
            Path.MoveTo(pts[0].X, pts[0].Y);
            for (int i = 1; i < pts.Length; i++) Path.LineTo(pts[i].X, pts[i].Y);
            Path.Close();
            _open = false;
        }

        public void Dispose() => Path.Dispose();
    }

    public enum GraphType { Shape, Line, Text, Image }

    /// <summary>Axis of the drawing the shape sits in (unused by shapes).</summary>
    public sealed class Axis { }

    public interface IGraphShape
    {
        GraphType Type { get; set; }
        void Draw(Graphics g, float centerX, float centerY, Axis axis);
    }
}
