/*
 * Holds the device-context state that the WMF and EMF record players drive, and turns their
 * logical-coordinate drawing calls into device-space paths, text and images for a subclass.
 * Setters change the current State, and SaveDC and RestoreDC push and pop copies of it. Objects
 * live in an index table and are selected into the state. Each drawing call builds an SKPath in
 * logical units, or appends to the bracket path between BeginPath and FinishPath. Output then maps
 * the path through Matrix (world transform, then window/viewport or WMF frame mapping) before
 * calling the abstract Draw. BoundsGdi only measures the extent of what is drawn. SkiaGdi paints
 * onto a bitmap that it creates on first use, and it can be cropped to a prior bounds pass with
 * ApplyFit.
 */
using SkiaSharp;

namespace ZalbeTra.Server.Core.WordImport.Wmf
{
    /// <summary>
    /// The device a metafile plays into: GDI state (objects, pen, brush, font, colours, mapping, world transform,
    /// current point, path bracket) shared by the WMF and EMF parsers. Subclasses receive finished device-space
    /// paths and text.
    /// </summary>
    internal abstract class GdiTarget
    {
        /// <summary>
        /// Width is in logical units and 0 still draws at least one device pixel in Output. Null
        /// marks a pen that draws nothing. Dash values are multiples of the stroke width, and
        /// SkiaGdi scales them by it.
        /// </summary>
        internal sealed class GPen { public SKColor Color; public float Width; public bool Null; public float[]? Dash; }
        internal sealed class GBrush { public SKColor Color; public bool Null; }
        /// <summary>
        /// Height is in logical units; Text reads its sign as cell height or character height.
        /// Escapement is in tenths of a degree, and SkiaGdi divides it by 10 to rotate.
        /// </summary>
        internal sealed class GFont { public float Height; public bool Bold, Italic, Underline; public float Escapement; public string Face = "Arial"; public int Charset; }

        /// <summary>
        /// Every per-DC value sits in one class, so SaveDC can copy it in a single step.
        /// </summary>
        private sealed class State
        {
            /// <summary>
            /// Defaults: a black pen of width 0, a white brush, a 12-unit font, an opaque
            /// background, even-odd filling, map mode 1 and unit window and viewport extents.
            /// </summary>
            public GPen Pen = new() { Color = SKColors.Black, Width = 0 };
            public GBrush Brush = new() { Color = SKColors.White };
            public GFont Font = new() { Height = 12 };
            public SKColor TextColor = SKColors.Black, BkColor = SKColors.White;
            public bool Opaque = true, Winding;
            public uint TextAlign;
            public int MapMode = 1;
            public float WOx, WOy, WEx = 1, WEy = 1, VOx, VOy, VEx = 1, VEy = 1;
            public bool WindowSet;
            public SKMatrix World = SKMatrix.Identity;
            public SKPoint Cur;
            /// <summary>
            /// MemberwiseClone is shallow. A saved copy shares the same GPen, GBrush and GFont
            /// instances, so restoring brings back which objects were selected, while the matrix
            /// and point structs are copied by value.
            /// </summary>
            public State Clone() => (State)MemberwiseClone();
        }

        private State _s = new();
        private readonly Stack<State> _saved = new();
        /// <summary>
        /// Slot index to object. A null value still occupies its slot, and the lowest-free-slot
        /// rule in AddObject depends on the keys present.
        /// </summary>
        private readonly Dictionary<int, object?> _objects = new();
        /// <summary>
        /// The open path bracket; null outside BeginPath ... FinishPath, when drawing calls output
        /// immediately.
        /// </summary>
        private SKPath? _bracket;

        /// <summary>WMF: the picture frame in logical units (from the placeable header or the window); logical
        /// coordinates are mapped onto it at <see cref="WmfScale"/> pixels per unit.</summary>
        protected SKRect? WmfFrame;
        protected float WmfScale = 1;

        public GFont Font => _s.Font;
        public SKColor TextColor => _s.TextColor;
        /// <summary>
        /// Bit 1 updates and uses the current point; bits 2 and 4 choose the horizontal anchor and
        /// bits 8 and 16 the vertical one, as read by Text and Anchor.
        /// </summary>
        public uint TextAlign { get => _s.TextAlign; set => _s.TextAlign = value; }

        // ---------- set-up ----------

        public virtual void BeginWmf(SKRect frame, float pixelsPerUnit) { WmfFrame = frame; WmfScale = pixelsPerUnit; }
        public virtual void EmfHeader(SKRect boundsPx) { }

        public void SetMapMode(int m) => _s.MapMode = m;
        public void SetWindowOrg(float x, float y) { _s.WOx = x; _s.WOy = y; _s.WindowSet = true; }
        /// <summary>
        /// Zero extents are ignored, so Matrix never divides by a zero extent set here.
        /// SetWindowExt(0, 500) keeps WEx, sets WEy to 500 and still marks the window as set.
        /// </summary>
        public void SetWindowExt(float x, float y) { if (x != 0) _s.WEx = x; if (y != 0) _s.WEy = y; _s.WindowSet = true; }
        public void SetViewportOrg(float x, float y) { _s.VOx = x; _s.VOy = y; }
        public void SetViewportExt(float x, float y) { if (x != 0) _s.VEx = x; if (y != 0) _s.VEy = y; }
        public void SetWorld(SKMatrix m) => _s.World = m;
        public void ModifyWorld(SKMatrix m, int mode)
        {
            // Mode 1 resets to identity, 2 applies m before the current transform, 3 applies it
            // after, and 4 replaces the transform; any other mode leaves it unchanged.
            _s.World = mode switch
            {
                1 => SKMatrix.Identity,
                2 => SKMatrix.Concat(_s.World, m),   // left multiply: m applies first
                3 => SKMatrix.Concat(m, _s.World),
                4 => m,
                _ => _s.World
            };
        }
        public void SetTextColor(SKColor c) => _s.TextColor = c;
        public void SetBkColor(SKColor c) => _s.BkColor = c;
        /// <summary>
        /// Only mode 2 is opaque; every other value makes the background transparent.
        /// </summary>
        public void SetBkMode(int m) => _s.Opaque = m == 2;
        /// <summary>
        /// Mode 2 selects non-zero winding; any other value gives even-odd filling.
        /// </summary>
        public void SetPolyFill(int m) => _s.Winding = m == 2;
        public void SaveDC() => _saved.Push(_s.Clone());
        public void RestoreDC(int n)
        {
            // A negative n counts back from the latest save: -1 restores the most recent and -2
            // the one before it. Otherwise count is the stack depth minus n; with three saves and
            // n = 1 that is 2, so the top is discarded and the next one becomes current. The loop
            // leaves at least one entry to restore, and one state is popped whenever the stack is
            // not empty.
            int count = n < 0 ? -n : Math.Max(0, _saved.Count - n);
            for (int i = 0; i < count - 1 && _saved.Count > 1; i++) _saved.Pop();
            if (_saved.Count > 0) _s = _saved.Pop();
        }

        // ---------- objects ----------

        /// <summary>WMF: objects take the lowest free slot.</summary>
        public void AddObject(object? o)
        {
            // Objects take the lowest free index: with 0, 1 and 2 used and 1 deleted, the next
            // AddObject fills 1.
            int i = 0;
            while (_objects.ContainsKey(i)) i++;
            _objects[i] = o;
        }
        /// <summary>
        /// Stores at the index the record names, replacing any object already there.
        /// </summary>
        public void SetObject(int index, object? o) => _objects[index] = o;
        public void DeleteObject(int index) => _objects.Remove(index);
        public void SelectObject(int index)
        {
            // An unknown index leaves the current pen, brush and font unchanged.
            if (!_objects.TryGetValue(index, out var o)) return;
            Select(o);
        }
        private void Select(object? o)
        {
            // Anything other than a pen, brush or font, including null, is ignored.
            switch (o)
            {
                case GPen p: _s.Pen = p; break;
                case GBrush b: _s.Brush = b; break;
                case GFont f: _s.Font = f; break;
            }
        }
        /// <summary>EMF stock objects (index with the high bit set).</summary>
        public void SelectStock(int id) => Select(id switch
        {
            0 => new GBrush { Color = SKColors.White }, 1 => new GBrush { Color = new SKColor(192, 192, 192) },
            2 => new GBrush { Color = SKColors.Gray }, 3 => new GBrush { Color = new SKColor(64, 64, 64) },
            4 => new GBrush { Color = SKColors.Black }, 5 => new GBrush { Null = true },
            6 => new GPen { Color = SKColors.White }, 7 => new GPen { Color = SKColors.Black }, 8 => new GPen { Null = true },
            >= 10 and <= 17 => new GFont { Height = 16 },
            _ => null
        });

        // ---------- mapping ----------

        /// <summary>Logical → device (pixels of the picture).</summary>
        public SKMatrix Matrix
        {
            get
            {
                var s = _s;
                SKMatrix map;
                // WMF example: frame (0, 0, 1000, 500) at 0.1 pixels per unit with no window gives
                // sx = 1000 × 0.1 / 1000 = 0.1, so logical (1000, 500) lands at pixel (100, 50).
                if (WmfFrame is { } f)
                {
                    // WMF: the window (or, without one, the frame) is stretched onto the frame's pixels.
                    float ox = s.WindowSet ? s.WOx : f.Left, oy = s.WindowSet ? s.WOy : f.Top;
                    float ex = s.WindowSet ? s.WEx : f.Width, ey = s.WindowSet ? s.WEy : f.Height;
                    float sx = f.Width * WmfScale / ex, sy = f.Height * WmfScale / ey;
                    // The window is stretched onto the frame only when none is set, or when the
                    // map mode is 7 or 8. Any other mode with a window set maps straight through
                    // the frame at WmfScale, with the window ignored.
                    if (!s.WindowSet || s.MapMode is 7 or 8)
                        map = SKMatrix.CreateScaleTranslation(sx, sy, -ox * sx, -oy * sy);
                    else
                        map = SKMatrix.CreateScaleTranslation(WmfScale, WmfScale, -f.Left * WmfScale, -f.Top * WmfScale);
                }
                else
                {
                    // Map mode 1 and unknown modes keep one logical unit per pixel.
                    float sx = 1, sy = 1;
                    switch (s.MapMode)
                    {
                        // Modes 7 and 8 scale by viewport extent over window extent. Mode 7 then
                        // gives both axes the smaller magnitude and keeps their signs: VEx 200 /
                        // WEx 100 = 2 and VEy -50 / WEy 100 = -0.5 become 0.5 and -0.5.
                        case 7: case 8: sx = s.VEx / s.WEx; sy = s.VEy / s.WEy;
                            if (s.MapMode == 7) { var m = Math.Min(Math.Abs(sx), Math.Abs(sy)); sx = Math.Sign(sx) * m; sy = Math.Sign(sy) * m; }
                            break;
                        // The metric modes assume 96 pixels per inch and negate y so that logical
                        // y grows upwards: 100 units of 0.1 mm give about 37.8 pixels.
                        case 2: sx = 96 / 254f; sy = -sx; break;      // LOMETRIC (0.1 mm)
                        case 3: sx = 96 / 2540f; sy = -sx; break;     // HIMETRIC
                        case 4: sx = 0.96f; sy = -sx; break;          // LOENGLISH
                        case 5: sx = 0.096f; sy = -sx; break;         // HIENGLISH
                        case 6: sx = 96 / 1440f; sy = -sx; break;     // TWIPS
                    }
                    // Device = (logical − window origin) × scale + viewport origin: window origin
                    // 100, scale 2 and viewport origin 10 map logical 150 to 110.
                    map = SKMatrix.CreateScaleTranslation(sx, sy, s.VOx - s.WOx * sx, s.VOy - s.WOy * sy);
                }
                // The world transform applies first, in logical space, and the window/viewport or
                // frame mapping after it.
                return SKMatrix.Concat(map, s.World);
            }
        }

        /// <summary>
        /// The horizontal magnification taken from the x scale plus x skew, used to turn logical
        /// pen widths into pixels. It is floored at 1e-6 so it is never zero.
        /// </summary>
        private float DeviceScale => Math.Max(Math.Abs(Matrix.ScaleX) + Math.Abs(Matrix.SkewX), 1e-6f);

        // ---------- drawing ----------

        public void MoveTo(float x, float y)
        {
            _s.Cur = new SKPoint(x, y);
            // Inside a bracket, a move also starts a new contour in the bracket path.
            _bracket?.MoveTo(x, y);
        }

        public void LineTo(float x, float y)
        {
            // Inside a bracket a line only extends the bracket path and draws nothing yet.
            if (_bracket != null) { _bracket.LineTo(x, y); _s.Cur = new SKPoint(x, y); return; }
            using var p = new SKPath();
            p.MoveTo(_s.Cur); p.LineTo(x, y);
            _s.Cur = new SKPoint(x, y);
            // A lone line is stroked, never filled.
            Output(p, false, true);
        }

        public void Poly(IReadOnlyList<SKPoint> pts, bool closed, bool continueFromCurrent = false)
        {
            if (pts.Count == 0) return;
            var p = _bracket ?? new SKPath();
            // With continueFromCurrent every point is a line target from the current point; inside
            // a bracket no move is added, so the line continues from the bracket's last point.
            // Otherwise a new contour starts at pts[0].
            if (continueFromCurrent) { if (_bracket == null) p.MoveTo(_s.Cur); foreach (var q in pts) p.LineTo(q); }
            else { p.MoveTo(pts[0]); for (int i = 1; i < pts.Count; i++) p.LineTo(pts[i]); }
            if (closed) p.Close();
            _s.Cur = pts[^1];
            // Inside a bracket the path is the bracket itself, so it is neither output nor
            // disposed here.
            if (_bracket == null) { Output(p, closed, true); p.Dispose(); }
        }

        public void Bezier(IReadOnlyList<SKPoint> pts, bool continueFromCurrent)
        {
            var p = _bracket ?? new SKPath();
            int i = 0;
            if (continueFromCurrent) { if (_bracket == null) p.MoveTo(_s.Cur); }
            else if (pts.Count > 0) { p.MoveTo(pts[0]); i = 1; }
            // Cubic segments take three points each, and leftover points are ignored. Seven points
            // without continuing start at pts[0] and form segments 1–3 and 4–6; six points with
            // continuing also form two segments.
            for (; i + 2 < pts.Count; i += 3) p.CubicTo(pts[i], pts[i + 1], pts[i + 2]);
            // The current point becomes the last given point, even when that point ended up in no
            // segment.
            if (pts.Count > 0) _s.Cur = pts[^1];
            if (_bracket == null) { Output(p, false, true); p.Dispose(); }
        }

        /// <summary>
        /// Empty point lists are skipped, and the current point is not changed.
        /// </summary>
        public void PolyPoly(IReadOnlyList<IReadOnlyList<SKPoint>> polys, bool closed)
        {
            using var p = new SKPath();
            foreach (var pts in polys)
            {
                if (pts.Count == 0) continue;
                p.MoveTo(pts[0]);
                for (int i = 1; i < pts.Count; i++) p.LineTo(pts[i]);
                if (closed) p.Close();
            }
            if (_bracket != null) _bracket.AddPath(p); else Output(p, closed, true);
        }

        public void Rect(SKRect r, float rx = 0, float ry = 0)
        {
            using var p = new SKPath();
            r = r.Standardized;
            // rx and ry are the full width and height of the corner ellipse, halved here into
            // radii: rx 20 gives a 10-unit radius. Standardized turns an inverted rectangle the
            // right way round first.
            if (rx > 0 || ry > 0) p.AddRoundRect(r, rx / 2, ry / 2); else p.AddRect(r);
            if (_bracket != null) _bracket.AddPath(p); else Output(p, true, true);
        }

        public void Ellipse(SKRect r)
        {
            using var p = new SKPath();
            p.AddOval(r.Standardized);
            if (_bracket != null) _bracket.AddPath(p); else Output(p, true, true);
        }

        /// <summary>kind: 0 arc, 1 chord, 2 pie. Drawn counter-clockwise from the start radial to the end radial.</summary>
        public void Arc(SKRect r, SKPoint start, SKPoint end, int kind)
        {
            r = r.Standardized;
            if (r.Width <= 0 || r.Height <= 0) return;
            float cx = r.MidX, cy = r.MidY;
            // Dividing the offsets by the box size turns the radial points into parametric angles
            // on the ellipse, the convention ArcTo uses.
            float a1 = (float)(Math.Atan2((start.Y - cy) / r.Height, (start.X - cx) / r.Width) * 180 / Math.PI);
            float a2 = (float)(Math.Atan2((end.Y - cy) / r.Height, (end.X - cx) / r.Width) * 180 / Math.PI);
            float sweep = a2 - a1;
            // GDI arcs run counter-clockwise on screen, i.e. towards smaller angles in y-down space.
            if (sweep >= 0) sweep -= 360;
            using var p = new SKPath();
            // A pie begins at the centre; forceMoveTo false then draws the radial out to the arc,
            // and Close draws the one back. Arcs and chords start a new contour at the arc.
            if (kind == 2) p.MoveTo(cx, cy);
            p.ArcTo(r, a1, sweep, kind != 2);
            if (kind != 0) p.Close();
            // An open arc (kind 0) is stroked only; chords and pies are also filled.
            if (_bracket != null) _bracket.AddPath(p); else Output(p, kind != 0, true);
        }

        /// <summary>
        /// Starting a bracket discards any unfinished one.
        /// </summary>
        public void BeginPath() { _bracket?.Dispose(); _bracket = new SKPath(); }
        /// <summary>
        /// The bracket stays open after EndPath; only FinishPath consumes it.
        /// </summary>
        public void EndPath() { }
        public void CloseFigure() => _bracket?.Close();
        public void FinishPath(bool fill, bool stroke)
        {
            if (_bracket == null) return;
            // The bracket is detached before output, so it is drawn once and a second FinishPath
            // does nothing.
            var p = _bracket; _bracket = null;
            Output(p, fill, stroke);
            p.Dispose();
        }

        private void Output(SKPath logical, bool fill, bool stroke)
        {
            // A copy is transformed, so the logical path given by the caller, which may be the
            // bracket, is left unchanged.
            using var dev = new SKPath(logical);
            // The fill rule is the poly-fill mode in effect at output time, not at the time the
            // path was built.
            dev.FillType = _s.Winding ? SKPathFillType.Winding : SKPathFillType.EvenOdd;
            dev.Transform(Matrix);
            var brush = fill && !_s.Brush.Null ? _s.Brush.Color : (SKColor?)null;
            var pen = stroke && !_s.Pen.Null ? _s.Pen : null;
            // Nothing reaches Draw when filling is off or the brush is null and stroking is off or
            // the pen is null.
            if (brush is null && pen is null) return;
            // Logical pen width times DeviceScale, at least one pixel: width 3 at scale 0.1 gives
            // 0.3, which becomes 1.
            var width = pen is null ? 0 : Math.Max(1f, pen.Width * DeviceScale);
            Draw(dev, brush, pen?.Color, width, pen?.Dash);
        }

        /// <summary>Text at logical (x, y), or at the current point when TA_UPDATECP is set.</summary>
        public void Text(string s, float x, float y, float[]? dx = null)
        {
            if (string.IsNullOrEmpty(s)) return;
            // With bit 1 set, the text starts at the current point instead of (x, y) and the
            // current point moves on afterwards.
            bool updateCp = (_s.TextAlign & 1) != 0;
            if (updateCp) { x = _s.Cur.X; y = _s.Cur.Y; }
            var m = Matrix;
            var pos = m.MapPoint(x, y);
            // The font height is mapped through the y scale plus y skew, with at least one pixel.
            float size = Math.Max(1f, Math.Abs(_s.Font.Height * m.ScaleY) + Math.Abs(_s.Font.Height * m.SkewY));
            // A positive height is the cell height, a negative one the character height (cell ≈ 1.15 × em).
            if (_s.Font.Height > 0) size /= 1.15f;
            // Per-character advances are summed and scaled to device pixels; the subclass uses
            // this total instead of the measured width.
            float? advance = dx is { Length: > 0 } ? dx.Sum() * Math.Abs(m.ScaleX) : null;
            float w = DrawText(s, pos, size, _s.Font, _s.TextAlign, _s.TextColor, advance);
            // The device width is converted back to logical units, and only x advances.
            if (updateCp) _s.Cur = new SKPoint(_s.Cur.X + w / Math.Max(Math.Abs(m.ScaleX), 1e-6f), _s.Cur.Y);
        }

        public void Image(SKBitmap bmp, SKRect dest)
        {
            // MapRect gives the axis-aligned bounds of the mapped rectangle, so a rotated or
            // skewed destination becomes its bounding box.
            var r = Matrix.MapRect(dest.Standardized);
            DrawImage(bmp, r);
        }

        protected abstract void Draw(SKPath devicePath, SKColor? fill, SKColor? stroke, float strokeWidth, float[]? dash);
        /// <summary>Draws (or measures) text in device space; returns its width in device pixels.</summary>
        protected abstract float DrawText(string s, SKPoint pos, float size, GFont font, uint align, SKColor color, float? advance);
        protected abstract void DrawImage(SKBitmap bmp, SKRect dest);

        /// <summary>
        /// Falls back to the default typeface when SkiaSharp returns none for the family.
        /// </summary>
        protected static SKTypeface Typeface(GFont f) =>
            SKTypeface.FromFamilyName(f.Face, f.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
                f.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default;

        /// <summary>Where text starts (left, baseline) for the GDI alignment flags.</summary>
        protected static SKPoint Anchor(SKPoint pos, float width, SKFont font, uint align)
        {
            // Horizontal: align bits 6 centre the text on pos and 2 right-align it; otherwise pos
            // is the left edge. Vertical: 24 keeps pos as the baseline, 8 treats it as the bottom
            // (shifted by the descent), and otherwise it is the top (shifted down by the negative
            // ascent).
            float x = (align & 6) switch { 6 => pos.X - width / 2, 2 => pos.X - width, _ => pos.X };
            float y = (align & 24) switch { 24 => pos.Y, 8 => pos.Y - font.Metrics.Descent, _ => pos.Y - font.Metrics.Ascent };
            return new SKPoint(x, y);
        }
    }

    /// <summary>Collects the device-space extent of everything a metafile draws.</summary>
    internal sealed class BoundsGdi : GdiTarget
    {
        /// <summary>
        /// False until something is added; the extremes start at float.MaxValue and float.MinValue
        /// so the first rectangle replaces them.
        /// </summary>
        public bool Has { get; private set; }
        public float MinX { get; private set; } = float.MaxValue;
        public float MinY { get; private set; } = float.MaxValue;
        public float MaxX { get; private set; } = float.MinValue;
        public float MaxY { get; private set; } = float.MinValue;

        private void Add(SKRect r)
        {
            // Only an all-zero rectangle at the origin is skipped; any other rectangle, even an
            // empty one, counts.
            if (r.IsEmpty && r.Width == 0 && r.Height == 0 && r.Left == 0 && r.Top == 0) return;
            Has = true;
            MinX = Math.Min(MinX, r.Left); MinY = Math.Min(MinY, r.Top);
            MaxX = Math.Max(MaxX, r.Right); MaxY = Math.Max(MaxY, r.Bottom);
        }

        protected override void Draw(SKPath p, SKColor? fill, SKColor? stroke, float w, float[]? dash)
        {
            var b = p.Bounds;
            // Half the stroke width is added on each side, so thick outlines stay inside the
            // measured extent.
            b.Inflate(w / 2, w / 2);
            Add(b);
        }

        protected override float DrawText(string s, SKPoint pos, float size, GFont font, uint align, SKColor color, float? advance)
        {
            using var f = new SKFont(Typeface(font), size);
            // A given advance wins over the measured width, matching what SkiaGdi draws.
            var w = advance ?? SkiaCompat.MeasureText(f, s);
            var a = Anchor(pos, w, f, align);
            // Text spans from the ascent above to the descent below the anchored baseline.
            Add(new SKRect(a.X, a.Y + f.Metrics.Ascent, a.X + w, a.Y + f.Metrics.Descent));
            return w;
        }

        protected override void DrawImage(SKBitmap bmp, SKRect dest) => Add(dest);
    }

    /// <summary>Plays a metafile onto a bitmap.</summary>
    internal sealed class SkiaGdi : GdiTarget, IDisposable
    {
        /// <summary>
        /// The longest bitmap side in pixels; larger pictures are scaled down to fit.
        /// </summary>
        private const int MaxSide = 2000;
        private SKCanvas? _canvas;
        private SKRect? _fit;
        private SKRect? _header;

        public SKBitmap? Bitmap { get; private set; }
        public bool Drew { get; private set; }

        /// <summary>Crop the picture to the given device-space extent (from a bounds pass).</summary>
        public void ApplyFit(float minX, float minY, float maxX, float maxY) => _fit = new SKRect(minX, minY, maxX, maxY);

        public override void EmfHeader(SKRect boundsPx) => _header = boundsPx;

        /// <summary>
        /// The canvas is made on first draw. The area comes from ApplyFit, else the WMF frame in
        /// pixels, else the EMF header; with none of these, null is returned and every drawing call
        /// is skipped.
        /// </summary>
        private SKCanvas? Canvas()
        {
            if (_canvas != null) return _canvas;
            SKRect area;
            if (_fit is { } f) area = f;
            else if (WmfFrame is { } wf) area = new SKRect(0, 0, wf.Width * WmfScale, wf.Height * WmfScale);
            else if (_header is { } h) area = h;
            else return null;
            // One pixel is added so the right and bottom edges fit, and each side is at least 1.
            float w = Math.Max(1, area.Width + 1), h2 = Math.Max(1, area.Height + 1);
            // Pictures are only scaled down. An area of 4000 × 1000 gives 4001 × 1001 and scale
            // 2000 / 4001, so the bitmap is 2000 × 501.
            float scale = Math.Min(1f, MaxSide / Math.Max(w, h2));
            Bitmap = new SKBitmap((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h2 * scale));
            _canvas = new SKCanvas(Bitmap);
            _canvas.Clear(SKColors.Transparent);
            _canvas.Scale(scale);
            // Drawing coordinates are shifted so the area's top-left becomes the origin, then
            // scaled.
            _canvas.Translate(-area.Left, -area.Top);
            return _canvas;
        }

        protected override void Draw(SKPath p, SKColor? fill, SKColor? stroke, float w, float[]? dash)
        {
            var c = Canvas();
            if (c == null) return;
            // The fill is painted before the stroke, so the outline lies on top.
            if (fill is { } fc)
            {
                using var paint = new SKPaint { Color = fc, Style = SKPaintStyle.Fill, IsAntialias = true };
                c.DrawPath(p, paint);
            }
            if (stroke is { } sc)
            {
                using var paint = new SKPaint { Color = sc, Style = SKPaintStyle.Stroke, StrokeWidth = w, IsAntialias = true };
                // Dash values are multiples of the stroke width: {3, 1} at width 2 gives 6 on and
                // 2 off.
                if (dash is { Length: > 1 }) paint.PathEffect = SKPathEffect.CreateDash(dash.Select(d => d * w).ToArray(), 0);
                c.DrawPath(p, paint);
            }
            Drew = true;
        }

        protected override float DrawText(string s, SKPoint pos, float size, GFont font, uint align, SKColor color, float? advance)
        {
            using var f = new SKFont(Typeface(font), size);
            var w = SkiaCompat.MeasureText(f, s);
            var c = Canvas();
            // Without a canvas the width is still returned, so the current point can advance.
            if (c == null) return advance ?? w;
            var a = Anchor(pos, advance ?? w, f, align);
            using var paint = new SKPaint { Color = color, IsAntialias = true };
            c.Save();
            // Escapement rotates counter-clockwise around pos, the requested position before
            // alignment.
            if (font.Escapement != 0) c.RotateDegrees(-font.Escapement / 10f, pos.X, pos.Y);
            // When the metafile's advance differs from the measured width by more than half a
            // pixel, the run is stretched: measured 40 with advance 50 scales it by 1.25.
            if (advance is { } adv && w > 0 && Math.Abs(adv - w) > 0.5f)
            {
                // Keep the metafile's advance widths by stretching the run horizontally.
                c.Translate(a.X, a.Y); c.Scale(adv / w, 1);
                SkiaCompat.DrawText(c, s, 0, 0, SKTextAlign.Left, f, paint);
            }
            else SkiaCompat.DrawText(c, s, a.X, a.Y, SKTextAlign.Left, f, paint);
            if (font.Underline)
            {
                using var line = new SKPaint { Color = color, StrokeWidth = Math.Max(1, size / 15), IsAntialias = true };
                // The underline sits size/8 below the baseline and is size/15 thick, at least one
                // pixel.
                c.DrawLine(a.X, a.Y + size / 8, a.X + (advance ?? w), a.Y + size / 8, line);
            }
            // Restore undoes the rotation and the stretch for the next call.
            c.Restore();
            Drew = true;
            return advance ?? w;
        }

        protected override void DrawImage(SKBitmap bmp, SKRect dest)
        {
            var c = Canvas();
            if (c == null) return;
            using var img = SKImage.FromBitmap(bmp);
            SkiaCompat.DrawImageLinear(c, img, dest);
            Drew = true;
        }

        /// <summary>
        /// This also disposes the bitmap, so Bitmap can't be used after Dispose.
        /// </summary>
        public void Dispose() { _canvas?.Dispose(); Bitmap?.Dispose(); }
    }
}
