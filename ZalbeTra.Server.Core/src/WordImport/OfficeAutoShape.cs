/*
 * Draws Office auto shapes as black outlines on a Gdi.Graphics surface, working from one flat
 * float array. The constructor unpacks that array into fields: two corner points, a line width, a
 * shape type, a rotation, two flip flags and up to five adjust values. Draw builds a bounding
 * rectangle from the corners, moves the origin to its center and applies the flips and the
 * rotation. It then passes DrawAutoShape a rectangle centered on the origin, and a switch sends
 * each shape type to a private builder that makes a GraphicsPath from that rectangle and the
 * shared adjustValues list and strokes it. The Common Computes helpers supply line equations of
 * the form Ax + By + C = 0, parallel lines, line–line and line–ellipse intersections, and a circle
 * through three points.
 */
using System;
using System.Collections.Generic;

namespace ZalbeTra.Server.Core.WordImport
{
    /// <summary>
    /// Auto shape drawer
    /// </summary>
    public class OfficeAutoShape: Gdi.IGraphShape
    {
        /// <summary>
        /// The array given to the constructor. Entries 0–3 are two corner points (x0, y0, x1, y1);
        /// Draw and the connector branch of DrawAutoShape read them again at draw time.
        /// </summary>
        private float[] data;
        /// <summary>
        /// Width of the stroke pen that Draw creates. It is read from entry 4 and defaults to 1
        /// when the array is shorter.
        /// </summary>
        private float lineWidth;
        /// <summary>
        /// Entry 5 truncated to int and later cast to MsoAutoShapeType. A value that matches no
        /// case in DrawAutoShape draws nothing.
        /// </summary>
        private int shapeType;
        /// <summary>
        /// Entry 6, passed unchanged to RotateTransform. Draw skips the rotation when it is exactly
        /// 0.
        /// </summary>
        private float rotation;
        /// <summary>
        /// Entries 7 and 8 act as flip flags. Only the exact value 1 mirrors the shape; any other
        /// value, including 0.5 or -1, leaves it unflipped.
        /// </summary>
        private float flipX;
        private float flipY;
        /// <summary>
        /// Always holds at least one entry, because the constructor seeds a default. It holds at
        /// most five: one for each of entries 9–13 that exists. Builders that index [1] or [2]
        /// throw ArgumentOutOfRangeException when the data array was too short to supply those
        /// entries.
        /// </summary>
        private List<AdjustValue> adjustValues;
        /// <summary>
        /// The constructor fills both properties from the same data entry. Builders read RawValue
        /// as a fraction scaled by 100000, so 50000 means one half, and Pie, BlockArc, Chord and
        /// Arc read AngleValue as degrees.
        /// </summary>
        public class AdjustValue { public float RawValue { get; set; } public float AngleValue { get; set; } }

        /// <summary>
        /// Result of FitCircleToPoints. A Radius of 0 means the three input points were treated as
        /// collinear, and DrawFace then skips the mouth arc.
        /// </summary>
        private struct CircleFit
        {
            public float CenterX;
            public float CenterY;
            public float Radius;
        }

        /// <summary>
        /// Create a new Aouto shape by pload data
        /// </summary>
        /// <param name="data">the auto shape data.</param>
        public OfficeAutoShape(float[] data)
        {
            // Marks this object as a shape for the graph code that owns it. Type is a public
            // settable property, so callers can change it later.
            Type = Gdi.GraphType.Shape;
            this.data = data;
            // Each optional entry is read only when the array is long enough, so a 4-entry array
            // gives width 1, type 1, no rotation and no flips. A null array throws
            // NullReferenceException at data.Length.
            lineWidth = data.Length > 4 ? data[4] : 1f;
            shapeType = data.Length > 5 ? (int)data[5] : 1;
            rotation = data.Length > 6 ? data[6] : 0;
            flipX = data.Length > 7 ? data[7] : 0;
            flipY = data.Length > 8 ? data[8] : 0;
            // Seeds one default adjust value, so adjustValues[0] exists even with no adjust data.
            // Note that builders scale RawValue by 1/100000, so this default of 0.5 gives a
            // near-zero size: a 100-wide rect gets a skew of 0.0005.
            adjustValues = new List<AdjustValue>(){ new AdjustValue(){ RawValue = 0.5f, AngleValue=0.0f} };
            if (data.Length > 9)//adjustvalues
            {
                // Entry 9 replaces the seeded default instead of being added, so the list keeps
                // one entry per supplied value.
                adjustValues[0] = new AdjustValue() { RawValue = data[9], AngleValue = data[9] };
                // Entries 10–13 are appended in order, so the list count is min(data.Length, 14) −
                // 9. For example, a 12-entry array yields three adjust values, taken from entries
                // 9, 10 and 11.
                if (data.Length > 10)
                {
                    adjustValues.Add(new AdjustValue() { RawValue = data[10], AngleValue = data[10] });
                }
                if (data.Length > 11)
                {
                    adjustValues.Add(new AdjustValue() { RawValue = data[11], AngleValue = data[11] });
                }
                if (data.Length > 12)
                {
                    adjustValues.Add(new AdjustValue() { RawValue = data[12], AngleValue = data[12] });
                }
                if (data.Length > 13)
                {
                    adjustValues.Add(new AdjustValue() { RawValue = data[13], AngleValue = data[13] });
                }
            }
        }

        /// <summary>
        /// The Shape type.
        /// </summary>
        public Gdi.GraphType Type { get; set; }

        /// <summary>
        /// Draw the shape to specified graphics.
        /// </summary>
        /// <param name="g">Target graphics</param>
        /// <param name="centerX">The X of shape center.</param>
        /// <param name="centerY">The Y of shape center.</param>
        /// <param name="axis">Not used.</param>
        public void Draw(Gdi.Graphics g, float centerX, float centerY, Gdi.Axis axis)
        {
            // Min and max make the rectangle well-formed whichever corner was listed first. The
            // connector branch still compares the raw entries to recover the original direction.
            var x = Math.Min(data[0], data[2]);
            var y = Math.Min(data[1], data[3]);
            var x2 = Math.Max(data[0], data[2]);
            var y2 = Math.Max(data[1], data[3]);
            // The +1 widens and heightens by one unit. Worked example: corners (10,20) and (30,25)
            // give a rect at (10,20) with size 21×6. Draw throws IndexOutOfRangeException if data
            // has fewer than four entries.
            Gdi.RectangleF rect = new Gdi.RectangleF(x, y, x2 - x + 1, y2 - y + 1);
            // Saves the graphics state so that Restore at the end removes the translate, scale and
            // rotate again, leaving the caller's transform as it was for the next shape.
            var oldState = g.Save();
            //apply transform
            g.TranslateTransform(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            // The origin has already moved to the rect center, so mirroring with a negative scale
            // flips the shape in place instead of throwing it across the page.
            if (flipX == 1 || flipY == 1)
                g.ScaleTransform(flipX == 1 ? -1 : 1, flipY == 1 ? -1 : 1);
            // Rotation also pivots around the rect center, because the translation was applied
            // first.
            if (rotation != 0) g.RotateTransform(rotation);
            //draw the path
            using (var pen = new Gdi.Pen(Gdi.Color.Black, lineWidth))
            {
                // Every builder receives a rect centered on (0,0) with the original size. Builders
                // such as DrawStar4 and DrawSwimmingJunctionFlow rely on that, because they use
                // the origin or negated Y values as the center. The pen is disposed as soon as the
                // builder returns.
                DrawAutoShape(g, pen, new Gdi.RectangleF(-rect.Width / 2, -rect.Height / 2, rect.Width, rect.Height));
            }
            // Runs only after the builder returns normally. If a builder throws, for example on a
            // missing adjust value, the transforms stay applied on g.
            g.Restore(oldState);
        }

        /// <summary>
        /// Draw the path.
        /// </summary>
        /// <param name="g">Target graphics.</param>
        /// <param name="pen">Use pen.</param>
        /// <param name="rect">Rect, after rotation and filp.</param>
        public void DrawAutoShape(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Only the RightTriangle case passes these to the DrawPath helper. With fill off and
            // stroke on, that shape is outlined like the rest.
            var needFill = false; var needStroke = true;
            //see https://docs.microsoft.com/en-us/dotnet/api/system.drawing.drawing2d.graphicspath.addpath?view=netcore-3.1
            //see https://docs.microsoft.com/en-us/dotnet/api/system.drawing.graphics.drawpath?view=netcore-3.1
            switch ((MsoAutoShapeType)shapeType)
            {
                // Both connector types draw a single straight segment between the opposite corners
                // that the original points occupy. The comparisons of data[2] with data[0] and
                // data[3] with data[1] choose which corner of the normalized rect each end lands
                // on.
                case MsoAutoShapeType.StraightConnector1:
                case MsoAutoShapeType.BentConnector2:
                    using (var path = new Gdi.GraphicsPath())
                    {
                        path.StartFigure();
                        // The straight connector runs from the corner of point 0 to the corner of
                        // point 1. For example, if x1 < x0 it starts at rect.Right and ends at
                        // rect.X; the bent case traces the same segment in the opposite direction.
                        if ((MsoAutoShapeType)shapeType == MsoAutoShapeType.StraightConnector1)
                            path.AddLine(data[2] < data[0] ? rect.Right : rect.X, data[3] < data[1] ? rect.Bottom : rect.Y, data[2] < data[0] ? rect.X : rect.Right, data[3] < data[1] ? rect.Y : rect.Bottom);
                        else
                            path.AddLine(data[2] < data[0] ? rect.X : rect.Right, data[3] < data[1] ? rect.Y : rect.Bottom, data[2] < data[0] ? rect.Right : rect.X, data[3] < data[1] ? rect.Bottom : rect.Y);
                        // Strokes directly with the pen. The path is disposed when the using block
                        // ends.
                        g.DrawPath(pen, path);
                    }
                    break;
                case MsoAutoShapeType.Triangle:
                    DrawTriangle(g, pen, rect);
                    break;
                case MsoAutoShapeType.RightTriangle:
                    // The right angle sits at the bottom-left corner and the hypotenuse runs from
                    // the top-left to the bottom-right.
                    using (var path = new Gdi.GraphicsPath())
                    {
                        path.StartFigure();
                        path.AddLine(rect.X, rect.Y, rect.Right, rect.Bottom);
                        path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                        path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
                        path.CloseFigure();
                        // The only case that goes through the DrawPath helper, so the needFill and
                        // needStroke flags can affect it.
                        DrawPath(g, pen, path, needFill, needStroke);
                        break;
                    }
                case MsoAutoShapeType.Rectangle:
                    DrawRectangle(g, pen, rect); break;
                case MsoAutoShapeType.Diamond:
                    DrawDiamond(g, pen, rect); break;
                case MsoAutoShapeType.Parallelogram:
                    DrawParallelogram(g, pen, rect); break;
                case MsoAutoShapeType.Trapezoid:
                    DrawTrapezoid(g, pen, rect); break;
                case MsoAutoShapeType.Pentagon:
                    DrawPentagon(g, pen, rect); break;
                case MsoAutoShapeType.Hexagon:
                    DrawHexagon(g, pen, rect); break;
                case MsoAutoShapeType.Heptagon:
                    DrawHeptagon(g, pen, rect); break;
                case MsoAutoShapeType.Octagon:
                    DrawOctagon(g, pen, rect); break;
                case MsoAutoShapeType.Decagon:
                    DrawDecagon(g, pen, rect); break;
                case MsoAutoShapeType.Dodecagon:
                    DrawDodecagon(g, pen, rect); break;
                case MsoAutoShapeType.Star4:
                    DrawStar4(g, pen, rect); break;
                case MsoAutoShapeType.Star5:
                    DrawStar5(g, pen, rect); break;
                case MsoAutoShapeType.Star6:
                    DrawStar6(g, pen, rect); break;
                case MsoAutoShapeType.Star7:
                    DrawStar7(g, pen, rect); break;
                // RoundRect receives the shared list explicitly, because that builder takes its
                // adjust values as a parameter. This lets DrawAlternateProcessFlow call it with a
                // fixed list.
                case MsoAutoShapeType.RoundRect:
                    DrawRoundRect(g, pen, adjustValues, rect); break;
                case MsoAutoShapeType.RoundRight:
                    DrawRoundRightRect(g, pen, rect); break;
                case MsoAutoShapeType.RoundTopBottom:
                    DrawRoundTopBottomRect(g, pen, rect); break;
                // This builder and the others that index adjustValues[1] need at least eleven data
                // entries.
                case MsoAutoShapeType.RoundDiagonalTopBottom:
                    DrawRoundDiagonalRect(g, pen, rect); break;
                case MsoAutoShapeType.RoundLeftCutRight:
                    DrawRoundLeftCutRightRect(g, pen, rect); break;
                case MsoAutoShapeType.CutRight:
                    DrawCutRightRect(g, pen, rect); break;
                case MsoAutoShapeType.CutTopBottom:
                    DrawCutTopBottomRect(g, pen, rect); break;
                case MsoAutoShapeType.CutDiagonalTopBottom:
                    DrawCutDiagonalRect(g, pen, rect); break;
                case MsoAutoShapeType.Plaque:
                    DrawPlaque(g, pen, rect); break;
                case MsoAutoShapeType.Ellispe:
                    DrawEllipse(g, pen, rect); break;
                case MsoAutoShapeType.TearDrop:
                    DrawTearDrop(g, pen, rect); break;
                case MsoAutoShapeType.PentagonArrow:
                    DrawPentagonArrow(g, pen, rect); break;
                case MsoAutoShapeType.Chevron:
                    DrawChevronArrow(g, pen, rect); break;
                // Pie, BlockArc, Chord and Arc read AngleValue as degrees, unlike the other
                // builders, which scale RawValue by 1/100000.
                case MsoAutoShapeType.Pie:
                    DrawPie(g, pen, rect); break;
                case MsoAutoShapeType.BlockArc:
                    DrawBlockArc(g, pen, rect); break;
                case MsoAutoShapeType.Wheel:
                    DrawWheel(g, pen, rect); break;
                case MsoAutoShapeType.Forbidden:
                    DrawForbidden(g, pen, rect); break;
                case MsoAutoShapeType.Rightarrow:
                    DrawRightArrow(g, pen, rect); break;
                case MsoAutoShapeType.Leftarrow:
                    DrawLeftArrow(g, pen, rect); break;
                case MsoAutoShapeType.Uparrow:
                    DrawUpArrow(g, pen, rect); break;
                case MsoAutoShapeType.Downarrow:
                    DrawDownArrow(g, pen, rect); break;
                case MsoAutoShapeType.StripedRightarrow:
                    DrawStripedRightArrow(g, pen, rect); break;
                case MsoAutoShapeType.NotchedRightarrow:
                    DrawNotchedRightArrow(g, pen, rect); break;
                case MsoAutoShapeType.BentUparrow:
                    DrawBentUpArrow(g, pen, rect); break;
                case MsoAutoShapeType.LeftrightArrow:
                    DrawLeftRightArrow(g, pen, rect); break;
                case MsoAutoShapeType.UpdownArrow:
                    DrawUpDownArrow(g, pen, rect); break;
                case MsoAutoShapeType.LeftupArrow:
                    DrawLeftUpArrow(g, pen, rect); break;
                case MsoAutoShapeType.LeftRightUpArrow:
                    DrawLeftRightUpArrow(g, pen, rect); break;
                case MsoAutoShapeType.QuadArrow:
                    DrawQuadArrow(g, pen, rect); break;
                case MsoAutoShapeType.CalloutLeftArrow:
                    DrawCalloutLeftArrow(g, pen, rect); break;
                case MsoAutoShapeType.CalloutRightArrow:
                    DrawCalloutRightArrow(g, pen, rect); break;
                case MsoAutoShapeType.CalloutUpArrow:
                    DrawCalloutUpArrow(g, pen, rect); break;
                case MsoAutoShapeType.CalloutDownArrow:
                    DrawCalloutDownArrow(g, pen, rect); break;
                case MsoAutoShapeType.CalloutLeftrightArrow:
                    DrawCalloutLeftRightArrow(g, pen, rect); break;
                case MsoAutoShapeType.CalloutQuadArrow:
                    DrawCalloutQuadArrow(g, pen, rect); break;
                case MsoAutoShapeType.BentArrow:
                    DrawBentArrow(g, pen, rect); break;
                case MsoAutoShapeType.Uturnarrow:
                    DrawUTurnArrow(g, pen, rect); break;
                case MsoAutoShapeType.Circular:
                    DrawCircularRightArrow(g, pen, rect); break;
                case MsoAutoShapeType.CircularLeftArrow:
                    DrawCircularLeftArrow(g, pen, rect); break;
                case MsoAutoShapeType.Curvedrightarrow:
                    DrawCurvedRightArrow(g, pen, rect); break;
                case MsoAutoShapeType.CUrvedleftarrow:
                    DrawCurvedLeftArrow(g, pen, rect); break;
                case MsoAutoShapeType.CUrvedUparrow:
                    DrawCurvedUpArrow(g, pen, rect); break;
                case MsoAutoShapeType.Curveddownarrow:
                    DrawCurvedDownArrow(g, pen, rect); break;
                case MsoAutoShapeType.Cube:
                    DrawCube(g, pen, rect); break;
                case MsoAutoShapeType.Cylinder:
                    DrawCylinder(g, pen, rect); break;
                case MsoAutoShapeType.LightningBolt:
                    DrawLightningBolt(g, pen, rect); break;
                case MsoAutoShapeType.Heart:
                    DrawHeart(g, pen, rect); break;
                case MsoAutoShapeType.Sun:
                    DrawSun(g, pen, rect); break;
                case MsoAutoShapeType.Moon:
                    DrawMoon(g, pen, rect); break;
                case MsoAutoShapeType.SmileyFace:
                    DrawFace(g, pen, rect); break;
                case MsoAutoShapeType.Explosion1:
                    DrawExplosion8(g, pen, rect); break;
                case MsoAutoShapeType.Explosion2:
                    DrawExplosion14(g, pen, rect); break;
                case MsoAutoShapeType.BevelRect:
                    DrawBeveledRect(g, pen, rect); break;
                case MsoAutoShapeType.FoldedCorner:
                    DrawFoldedCornerRect(g, pen, rect); break;
                case MsoAutoShapeType.Frame:
                    DrawFrame(g, pen, rect); break;
                case MsoAutoShapeType.HalfFrame:
                    DrawHalfFrame(g, pen, rect); break;
                case MsoAutoShapeType.LShape:
                    DrawLShape(g, pen, rect); break;
                case MsoAutoShapeType.DiagStripe:
                    DrawDiagonalStripe(g, pen, rect); break;
                case MsoAutoShapeType.Chord:
                    DrawChord(g, pen, rect); break;
                case MsoAutoShapeType.Arc:
                    DrawArc(g, pen, rect); break;
                // The bracket builders also take the list as a parameter, but they read only its
                // first entry.
                case MsoAutoShapeType.LeftBracket:
                    DrawLeftBracket(g, pen, adjustValues, rect); break;
                case MsoAutoShapeType.RightBracket:
                    DrawRightBracket(g, pen, adjustValues, rect); break;
                case MsoAutoShapeType.LeftBrace:
                    DrawLeftBrace(g, pen, rect); break;
                case MsoAutoShapeType.RightBrace:
                    DrawRightBrace(g, pen, rect); break;
                // The call binds to the private overload taking (Graphics, Pen, RectangleF),
                // because its arguments match that signature.
                case MsoAutoShapeType.BracketPair:
                    DrawDoubleBracket(g, pen, rect); break;
                case MsoAutoShapeType.BracePair:
                    DrawDoubleBrace(g, pen, rect); break;
                case MsoAutoShapeType.Pyramid:
                    DrawPyramid(g, pen, rect); break;
                case MsoAutoShapeType.Tetrahedron:
                    DrawTetrahedron(g, pen, rect); break;
                case MsoAutoShapeType.Cone:
                    DrawCone(g, pen, rect); break;
                case MsoAutoShapeType.Cloud:
                    DrawClouds(g, pen, rect); break;
                case MsoAutoShapeType.Plus:
                    DrawCross(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartProcess:
                    DrawProcessFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartDecision:
                    DrawDecisionFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartInputOutput:
                    DrawDataFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartPredefinedProcess:
                    DrawPredefinedProcessFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartInternalStorage:
                    DrawInternalStorageFlow(g, pen, rect); break;
                // DrawDocumentFlow returns the y where its wavy bottom starts. Here the return
                // value is discarded; only DrawMultiDocumentFlow uses it.
                case MsoAutoShapeType.FlowChartDocument:
                    DrawDocumentFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartMultidocument:
                    DrawMultiDocumentFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartTerminator:
                    DrawTerminatorFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartPreparation:
                    DrawPreparationFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartManualInput:
                    DrawManualInputFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartManualOperation:
                    DrawManualOperationFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartConnector:
                    DrawConnectorFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartPunchedCard:
                    DrawCardFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartPunchedTape:
                    DrawPunchedTapeFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartSummingJunction:
                    DrawSwimmingJunctionFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartOr:
                    DrawOrFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartCollate:
                    DrawCollateFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartSort:
                    DrawSortFlow(g, pen, rect); break;
                // FlowChartExtract reuses the plain triangle: apex at top center, base along the
                // bottom.
                case MsoAutoShapeType.FlowChartExtract:
                    DrawTriangle(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartMerge:
                    DrawMergeFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartStoredData:
                    DrawStoredDataFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartSequentialAccessStorage:
                    DrawSequentialAccessStorageFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartMagneticDisk:
                    DrawMagneticDiskFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartDirectAccessStorage:
                    DrawDirectAccessStorageFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartDisplay:
                    DrawDisplayFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartDelay:
                    DrawDelayFlow(g, pen, rect); break;
                // Rounded rectangle with a fixed corner ratio instead of the shape's own adjust
                // value.
                case MsoAutoShapeType.FlowChartAlternateProcess:
                    DrawAlternateProcessFlow(g, pen, rect); break;
                case MsoAutoShapeType.FlowChartOffpageConnector:
                    DrawOffpageConnectorFlow(g, pen, rect); break;
                case MsoAutoShapeType.MathPlus:
                    DrawPlusSign(g, pen, rect); break;
                case MsoAutoShapeType.MathMinus:
                    DrawMinusSign(g, pen, rect); break;
                case MsoAutoShapeType.MathMultiply:
                    DrawMultiplicationSign(g, pen, rect); break;
                case MsoAutoShapeType.MathDivide:
                    DrawDivisionSign(g, pen, rect); break;
                case MsoAutoShapeType.MathEqual:
                    DrawEqualsSign(g, pen, rect); break;
                case MsoAutoShapeType.MathNotEqual:
                    DrawNotEqualsSign(g, pen, rect); break;
            }
        }


        #region private function

        // 辅助函数：绘制路径的填充和描边
        private void DrawPath(Gdi.Graphics g, Gdi.Pen pen, Gdi.GraphicsPath path, bool needFill, bool needStroke)
        {
            // Filling uses a fresh solid black brush, disposed immediately. Stroking uses the
            // caller's pen, which this helper does not dispose.
            if (needFill)
            {
                using (var brush = new Gdi.SolidBrush(Gdi.Color.Black))
                {
                    g.FillPath(brush, path);
                }
            }
            if (needStroke)
            {
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Isosceles triangle with its apex at the top center and its base along the bottom edge.
        /// No adjust value is read.
        /// </summary>
        private void DrawTriangle(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.CenterX(), rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawRectangle(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Draws the rect directly without building a path, using the caller's pen width.
            g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// Diamond through the midpoints of the four sides; the three segments after the first
        /// start where the previous one ended.
        /// </summary>
        private void DrawDiamond(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.CenterX(), rect.Bottom);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.CenterX(), rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawParallelogram(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Horizontal offset of the slanted sides, as a fraction of the width. Worked example:
            // width 200 and RawValue 25000 give skew 50, so the top edge runs from X+50 to Right
            // and the bottom edge from X to Right−50.
            float skew = rect.Width * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + skew, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.Right - skew, rect.Bottom);
                path.AddLine(rect.Right - skew, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X + skew, rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawTrapezoid(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The same skew is cut from both top corners, so the top edge is width − 2·skew long.
            // A RawValue above 50000 makes the top corners cross each other.
            float skew = rect.Width * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + skew, rect.Y, rect.Right - skew, rect.Y);
                path.AddLine(rect.Right - skew, rect.Y, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X + skew, rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawPentagon(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The vertical and horizontal insets are fixed fractions of the height and width; no
            // adjust value is read. The apex is at top center and the side vertices sit r1 above
            // the bottom.
            float r1 = 0.6235f * rect.Height;
            float r2 = 0.1893f * rect.Width;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.Bottom - r1);
                path.AddLine(rect.Right, rect.Bottom - r1, rect.Right - r2, rect.Bottom);
                path.AddLine(rect.Right - r2, rect.Bottom, rect.X + r2, rect.Bottom);
                path.AddLine(rect.X + r2, rect.Bottom, rect.X, rect.Bottom - r1);
                path.AddLine(rect.X, rect.Bottom - r1, rect.CenterX(), rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawHexagon(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Inset of the left and right points, derived from the height but capped at half the
            // width so the top vertices never pass each other. For example, height 100, width 60
            // and RawValue 50000 give 50, capped to 30.
            float skew = Math.Min(rect.Height * adjustValues[0].RawValue / 100000, rect.Width / 2);
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + skew, rect.Y, rect.Right - skew, rect.Y);
                path.AddLine(rect.Right - skew, rect.Y, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - skew, rect.Bottom);
                path.AddLine(rect.Right - skew, rect.Bottom, rect.X + skew, rect.Bottom);
                path.AddLine(rect.X + skew, rect.Bottom, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.X + skew, rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawHeptagon(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // r1 insets the bottom vertices horizontally and r2 is the distance of the side
            // vertices below the top; both are fixed fractions.
            float r1 = rect.Width * 0.27149f;
            float r2 = rect.Height * 0.6468f;
            // The upper-left vertex p is where the line from the top-left corner to the bottom
            // center crosses the line from the top center to the left edge a quarter of the way
            // down. Worked example for a 100×100 rect at the origin: y = 2x meets x + 2y = 50 at p
            // = (10,20).
            float[] line1 = GetLineEquation(new Gdi.PointF(rect.X, rect.Y), new Gdi.PointF(rect.CenterX(), rect.Bottom));
            float[] line2 = GetLineEquation(new Gdi.PointF(rect.CenterX(), rect.Y), new Gdi.PointF(rect.X, rect.Y + rect.Height / 4));
            var p = GetLineIntersection(line1, line2);
            // The upper-right vertex mirrors p across the vertical center line. In the worked
            // example p1 = (90,20).
            var p1 = new Gdi.PointF(rect.CenterX() + (rect.CenterX() - p.X), p.Y);
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.CenterX(), rect.Y, p1.X, p1.Y);
                path.AddLine(p1.X, p1.Y, rect.Right, rect.Y + r2);
                path.AddLine(rect.Right, rect.Y + r2, rect.Right - r1, rect.Bottom);
                path.AddLine(rect.Right - r1, rect.Bottom, rect.X + r1, rect.Bottom);
                path.AddLine(rect.X + r1, rect.Bottom, rect.X, rect.Y + r2);
                path.AddLine(rect.X, rect.Y + r2, p.X, p.Y);
                path.AddLine(p.X, p.Y, rect.CenterX(), rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Solves A1x + B1y + C1 = 0 together with A2x + B2y + C2 = 0 by elimination. It returns
        /// PointF.Empty, the point (0,0), when both lines are horizontal or when the eliminated
        /// coefficient is zero, that is, when the lines are parallel.
        /// </summary>
        private Gdi.PointF GetLineIntersection(float[] line1, float[] line2)
        {
            float A1 = line1[0], B1 = line1[1], C1 = line1[2];
            float A2 = line2[0], B2 = line2[1], C2 = line2[2];
            // A1 == 0 means line1 is horizontal at y = −C1/B1, so x is read from line2 directly.
            // That step divides by A2, which is why both-horizontal exits first.
            if (A1 == 0)
            {
                if (A2 == 0) return Gdi.PointF.Empty;
                var y = -C1 / B1;
                return new Gdi.PointF(-(B2 * y + C2) / A2, y);
            }
            // temp is B2 − A2·B1/A1, the y coefficient left after substituting x = −(B1y + C1)/A1
            // into line2. Worked example: lines {100,−50,0} and {25,50,−1250} give temp 62.5, then
            // Y = 1250/62.5 = 20 and X = 10.
            float temp = B2 - A2 * B1 / A1;
            if (temp == 0) return Gdi.PointF.Empty;
            var Y = (A2 * C1 / A1 - C2) / temp;
            var X = -(B1 * Y + C1) / A1;
            return new Gdi.PointF(X, Y);
        }

        private void DrawEllipse(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The ellipse is inscribed in the rect.
            g.DrawEllipse(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }

        private void DrawCutDiagonalRect(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Both cut sizes are fractions of the shorter side, so a wide shape keeps square
            // corner cuts. skew1 cuts the top-left and bottom-right corners; skew2 cuts the
            // top-right and bottom-left.
            float skew1 = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            float skew2 = Math.Min(rect.Width, rect.Height) * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y + skew1, rect.X + skew1, rect.Y);
                path.AddLine(rect.X + skew1, rect.Y, rect.Right - skew2, rect.Y);
                path.AddLine(rect.Right - skew2, rect.Y, rect.Right, rect.Y + skew2);
                path.AddLine(rect.Right, rect.Y + skew2, rect.Right, rect.Bottom - skew1);
                path.AddLine(rect.Right, rect.Bottom - skew1, rect.Right - skew1, rect.Bottom);
                path.AddLine(rect.Right - skew1, rect.Bottom, rect.X + skew2, rect.Bottom);
                path.AddLine(rect.X + skew2, rect.Bottom, rect.X, rect.Bottom - skew2);
                path.AddLine(rect.X, rect.Bottom - skew2, rect.X, rect.Y + skew1);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawOctagon(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // One inset serves both axes, taken from the height and capped at half the width. A
            // tall, narrow rect can therefore get vertical cuts that meet or pass each other,
            // since the cap does not consider the height.
            float skew = Math.Min(rect.Height * adjustValues[0].RawValue / 100000, rect.Width / 2);
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + skew, rect.Y, rect.Right - skew, rect.Y);
                path.AddLine(rect.Right - skew, rect.Y, rect.Right, rect.Y + skew);
                path.AddLine(rect.Right, rect.Y + skew, rect.Right, rect.Bottom - skew);
                path.AddLine(rect.Right, rect.Bottom - skew, rect.Right - skew, rect.Bottom);
                path.AddLine(rect.Right - skew, rect.Bottom, rect.X + skew, rect.Bottom);
                path.AddLine(rect.X + skew, rect.Bottom, rect.X, rect.Bottom - skew);
                path.AddLine(rect.X, rect.Bottom - skew, rect.X, rect.Y + skew);
                path.AddLine(rect.X, rect.Y + skew, rect.X + skew, rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawDecagon(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx1 and dx2 are horizontal insets of the top/bottom vertices and the shoulder
            // vertices; dy1 sets the shoulders' height. All are fixed fractions, so the ten
            // vertices scale with the rect and no adjust value is read.
            float dx1 = rect.Width * 0.35049f;
            float dy1 = rect.Height * 0.18849f;
            float dx2 = rect.Width * 0.097f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + dx1, rect.Y, rect.Right - dx1, rect.Y);
                path.AddLine(rect.Right - dx1, rect.Y, rect.Right - dx2, rect.Y + dy1);
                path.AddLine(rect.Right - dx2, rect.Y + dy1, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - dx2, rect.Bottom - dy1);
                path.AddLine(rect.Right - dx2, rect.Bottom - dy1, rect.Right - dx1, rect.Bottom);
                path.AddLine(rect.Right - dx1, rect.Bottom, rect.X + dx1, rect.Bottom);
                path.AddLine(rect.X + dx1, rect.Bottom, rect.X + dx2, rect.Bottom - dy1);
                path.AddLine(rect.X + dx2, rect.Bottom - dy1, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.X + dx2, rect.Y + dy1);
                path.AddLine(rect.X + dx2, rect.Y + dy1, rect.X + dx1, rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawDodecagon(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Same layout as the decagon but with vertical insets too: the twelve vertices lie on
            // the edges and at the four (dx2, dy2) shoulders near each corner.
            float dx1 = rect.Width * 0.35449f;
            float dy1 = rect.Height * 0.35449f;
            float dx2 = rect.Width * 0.117f;
            float dy2 = rect.Height * 0.117f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + dx1, rect.Y, rect.Right - dx1, rect.Y);
                path.AddLine(rect.Right - dx1, rect.Y, rect.Right - dx2, rect.Y + dy2);
                path.AddLine(rect.Right - dx2, rect.Y + dy2, rect.Right, rect.Y + dy1);
                path.AddLine(rect.Right, rect.Y + dy1, rect.Right, rect.Bottom - dy1);
                path.AddLine(rect.Right, rect.Bottom - dy1, rect.Right - dx2, rect.Bottom - dy2);
                path.AddLine(rect.Right - dx2, rect.Bottom - dy2, rect.Right - dx1, rect.Bottom);
                path.AddLine(rect.Right - dx1, rect.Bottom, rect.X + dx1, rect.Bottom);
                path.AddLine(rect.X + dx1, rect.Bottom, rect.X + dx2, rect.Bottom - dy2);
                path.AddLine(rect.X + dx2, rect.Bottom - dy2, rect.X, rect.Bottom - dy1);
                path.AddLine(rect.X, rect.Bottom - dy1, rect.X, rect.Y + dy1);
                path.AddLine(rect.X, rect.Y + dy1, rect.X + dx2, rect.Y + dy2);
                path.AddLine(rect.X + dx2, rect.Y + dy2, rect.X + dx1, rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawStar4(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // r1 scales the height by √2 and the adjust fraction. r2 computed on the next line
            // equals r1 whenever the height is nonzero, because the height cancels out.
            float r1 = (float)Math.Sqrt(2) * rect.Height * adjustValues[0].RawValue / 100000;
            float r2 = rect.Height * r1 / rect.Height;
            float[] center1 = GetLineEquation(new Gdi.PointF(rect.X, rect.Y), new Gdi.PointF(rect.Right, rect.Bottom));
            float[] center2 = GetLineEquation(new Gdi.PointF(rect.Right, rect.Y), new Gdi.PointF(rect.X, rect.Bottom));
            // Intersects the top-left-to-bottom-right diagonal with a circle of radius r1 centered
            // on the rect's center value. The result's [0] and [1] become inner vertices; if fewer
            // than two points come back, the indexing below throws.
            var p = GetLineEllipseIntersection(center1, rect.CenterY(), rect.CenterY(), r2, r1);
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // The two inner vertices not on the diagonal come from negating Y, which mirrors
                // the found points across y = 0. That is the rect's horizontal center line when
                // the rect comes from Draw, since Draw centers it on the origin.
                path.AddLine(rect.CenterX(), rect.Y, p[0].X, -p[0].Y);
                path.AddLine(p[0].X, -p[0].Y, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), p[0].X, p[0].Y);
                path.AddLine(p[0].X, p[0].Y, rect.CenterX(), rect.Bottom);

                path.AddLine(rect.CenterX(), rect.Bottom, p[1].X, -p[1].Y);
                path.AddLine(p[1].X, -p[1].Y, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), p[1].X, p[1].Y);
                path.AddLine(p[1].X, p[1].Y, rect.CenterX(), rect.Y);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawStar5(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // r is the factor that pushes each inner vertex away from its opposite tip; with the
            // default RawValue of 0.5 it is almost zero, collapsing the inner vertices onto
            // intPoint1.
            float r = 1.9483f * adjustValues[0].RawValue / 100000;
            float dx1 = 0.185f;
            float dy1 = 0.382f;
            float dx2 = 0.1227f;
            // dx3 insets the two bottom tips from the sides, dy3 places the left and right tips
            // below the top, and dx4 is used only to build the helper line below.
            float dx3 = dx1 * rect.Width;
            float dy3 = dy1 * rect.Height;
            float dx4 = dx2 * rect.Width;
            // Line from the top edge, inset dx4, to the lower-right tip. Its crossing with the
            // vertical center line gives intPoint1, the reference point from which all inner
            // vertices are placed.
            float[] center = GetLineEquation(new Gdi.PointF(rect.X + dx4, rect.Y), new Gdi.PointF(rect.Right - dx3, rect.Bottom));
            // {−1, 0, CenterX} encodes −x + CenterX = 0, that is, the vertical line x = CenterX.
            var intPoint1 = GetLineIntersection(center, new float[] { -1, 0, rect.CenterX() });
            //Vector 1 2 3 4 5 for lowleft right left upper-right lower-right
            Gdi.PointF vector1 = new Gdi.PointF((intPoint1.X - rect.X - dx3) * r, (intPoint1.Y - rect.Bottom) * r);
            // Each vector is intPoint1 minus one outer tip, scaled by r. Adding it to intPoint1
            // moves away from that tip, so the inner vertex between two adjacent tips lies on the
            // ray from the opposite tip through intPoint1.
            Gdi.PointF vector2 = new Gdi.PointF((intPoint1.X - rect.X) * r, (intPoint1.Y - rect.Y - dy3) * r);
            Gdi.PointF vector3 = new Gdi.PointF((intPoint1.X - rect.CenterX()) * r, (intPoint1.Y - rect.Y) * r);
            Gdi.PointF vector4 = new Gdi.PointF((intPoint1.X - rect.Right) * r, (intPoint1.Y - rect.Y - dy3) * r);
            Gdi.PointF vector5 = new Gdi.PointF((intPoint1.X - rect.Right + dx3) * r, (intPoint1.Y - rect.Bottom) * r);
            // Outer tips and inner vertices alternate clockwise from the top center: top, inner,
            // right, inner, lower-right, inner, lower-left, inner, left, inner.
            Gdi.PointF[] points = new Gdi.PointF[]
            {
                new Gdi.PointF(rect.CenterX(), rect.Y),
                new Gdi.PointF(intPoint1.X + vector1.X, intPoint1.Y + vector1.Y),
                new Gdi.PointF(rect.Right, rect.Y + dy3),
                new Gdi.PointF(intPoint1.X + vector2.X, intPoint1.Y + vector2.Y),
                new Gdi.PointF(rect.Right - dx3, rect.Bottom),
                new Gdi.PointF(intPoint1.X + vector3.X, intPoint1.Y + vector3.Y),
                new Gdi.PointF(rect.X + dx3, rect.Bottom),
                new Gdi.PointF(intPoint1.X + vector4.X, intPoint1.Y + vector4.Y),
                new Gdi.PointF(rect.X, rect.Y + dy3),
                new Gdi.PointF(intPoint1.X + vector5.X, intPoint1.Y + vector5.Y),
            };
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // AddLines joins the ten points in order, and CloseFigure adds the last edge back
                // to the top tip.
                path.AddLines(points);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawStar6(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            //adjust Y
            float r1 = rect.Height * adjustValues[0].RawValue / 100000;
            //adjust X
            float r2 = 1.1368f * rect.Width * adjustValues[0].RawValue / 100000;
            // Six outer tips: top and bottom centers, and points on the left and right edges a
            // quarter of the height from the top and bottom.
            Gdi.PointF p1 = new Gdi.PointF(rect.CenterX(), rect.Y);
            Gdi.PointF p2 = new Gdi.PointF(rect.Right, rect.Y + rect.Height / 4);
            Gdi.PointF p3 = new Gdi.PointF(rect.Right, rect.Bottom - rect.Height / 4);
            Gdi.PointF p4 = new Gdi.PointF(rect.CenterX(), rect.Bottom);
            Gdi.PointF p5 = new Gdi.PointF(rect.X, rect.Bottom - rect.Height / 4);
            Gdi.PointF p6 = new Gdi.PointF(rect.X, rect.Y + rect.Height / 4);
            // Line through the midpoint of edge p1–p2 and the midpoint of edge p4–p5. Both
            // midpoints are symmetric about the rect center, so the line passes through it; this
            // makes the C term zero in the intersection and the two roots opposite each other.
            float[] line = GetLineEquation(new Gdi.PointF((p2.X + p1.X) / 2, (p2.Y + p1.Y) / 2), new Gdi.PointF((p4.X + p5.X) / 2, (p4.Y + p5.Y) / 2));
            // Takes the root with the larger x on an ellipse of radii r2 (horizontal) and r1
            // (vertical). That is the inner vertex between p1 and p2; the other inner vertices
            // come from mirroring it.
            var p = GetLineEllipseIntersection(line, rect.CenterX(), rect.CenterY(), r2, r1)[0];
            // pp mirrors p across the horizontal center line, p0 through the center point, and p00
            // across the vertical center line. p8 and p80 are the inner vertices on the horizontal
            // axis at ±r2.
            var pp = new Gdi.PointF(p.X, 2 * rect.CenterY() - p.Y);
            var p0 = new Gdi.PointF(2 * rect.CenterX() - p.X, 2 * rect.CenterY() - p.Y);
            var p00 = new Gdi.PointF(2 * rect.CenterX() - p.X, p.Y);
            var p8 = new Gdi.PointF(rect.CenterX() + r2, rect.CenterY());
            var p80 = new Gdi.PointF(rect.CenterX() - r2, rect.CenterY());
            // Twelve points alternating outer tip and inner vertex, going clockwise from the top.
            Gdi.PointF[] pt = new Gdi.PointF[] { p1, p, p2, p8, p3, pp, p4, p0, p5, p80, p6, p00 };
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLines(pt);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        private void DrawStar7(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Vertical and horizontal radii of the inner vertices; the horizontal one carries an
            // extra fixed factor. Outer tips lie on the ellipse inscribed in the rect.
            float adjust1 = rect.Height * adjustValues[0].RawValue / 100000;
            float adjust1Wid = 1.01124f * rect.Width * adjustValues[0].RawValue / 100000;
            // One seventh of a full turn in radians, the angular step between tips. The start
            // angle −π/2 puts the first tip at the top center.
            float dgreeSacle = (float)Math.PI / 7 * 2;
            float degree = -(float)Math.PI / 2;
            Gdi.PointF temp;
            List<Gdi.PointF> list = new List<Gdi.PointF>();
            // Each pass adds one outer tip, then advances half a step and adds one inner vertex,
            // then advances the other half. The result is fourteen points alternating outer and
            // inner.
            for (int i = 0; i < 7; i++)
            {
                float tempX = rect.CenterX() + (float)Math.Cos(degree) * rect.Width / 2;
                float tempY = rect.CenterY() + (float)Math.Sin(degree) * rect.Height / 2;
                list.Add(new Gdi.PointF(tempX, tempY));
                degree += dgreeSacle / 2;
                temp = new Gdi.PointF(rect.CenterX() + (float)Math.Cos(degree) * adjust1Wid, rect.CenterY() + (float)Math.Sin(degree) * adjust1);
                list.Add(temp);
                degree += dgreeSacle / 2;
            }
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLines(list.ToArray());
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Finds where the line Ax + By + C = 0 meets the ellipse centered at (cx, cy) with
        /// horizontal semi-axis a and vertical semi-axis b. It returns an empty array when they
        /// miss, one point when the discriminant is exactly 0, and two points otherwise.
        /// </summary>
        private Gdi.PointF[] GetLineEllipseIntersection(float[] line, float cx, float cy, float a, float b)
        {
            float x, y, x1, y1, A, B, C;
            // B = 0 means a vertical line x = x0. Then y = cy ± b·√(1 − (x0 − cx)²/a²), and a
            // negative radicand means the line misses the ellipse.
            if (line[1] == 0)
            {
                if (line[0] == 0) return new Gdi.PointF[0];
                float x0 = -line[2] / line[0];
                float temp = 1 - (x0 - cx) * (x0 - cx) / (a * a);
                if (temp < 0) return new Gdi.PointF[0];
                y = (float)Math.Sqrt(temp * (b * b));
                y1 = -y + cy;
                y += cy;
                if (temp == 0)
                    return new Gdi.PointF[] { new Gdi.PointF(x0, y) };
                else
                    return new Gdi.PointF[] { new Gdi.PointF(x0, y), new Gdi.PointF(x0, y1) };
            }
            // Rewrites the line as y = Ax + B (the locals reuse the names A and B) and sets C =
            // A·cx + B − cy, so that y − cy = A·(x − cx) + C. Substituting into the ellipse gives
            // temp1·u² + 2·temp2·u + temp3 = 0 with u = x − cx.
            A = -line[0] / line[1];
            B = -line[2] / line[1];
            C = A * cx + B - cy;
            float temp1 = b * b + a * a * A * A;
            float temp2 = A * C * a * a;
            float temp3 = (C * C - b * b) * a * a;
            // Quarter of the quadratic's discriminant. It is compared to 0 exactly, so a tangent
            // line usually yields two nearly equal points rather than one.
            float temp4 = temp2 * temp2 - temp1 * temp3;
            if (temp4 < 0) return new Gdi.PointF[0];
            if (temp4 == 0)
            {
                x = -temp2 / temp1 + cx;
                y = A * x + B;
                return new Gdi.PointF[] { new Gdi.PointF(x, y) };
            }
            // Worked example: the line {1, −1, 0} against a unit circle at the origin gives temp1
            // = 2, temp2 = 0, temp3 = −1 and temp4 = 2. The roots are x = ±0.707, with y = x.
            temp4 = (float)Math.Sqrt(temp4);
            x = (-temp2 + temp4) / temp1 + cx;
            y = A * x + B;
            x1 = (-temp2 - temp4) / temp1 + cx;
            y1 = A * x1 + B;
            return new Gdi.PointF[] { new Gdi.PointF(x, y), new Gdi.PointF(x1, y1) };
        }

        /// <summary>
        /// Uses the passed list, not the field, so a caller can supply a fixed radius. Each corner
        /// arc has radius skew, a fraction of the shorter side; for example a 100×50 rect with
        /// RawValue 20000 gets skew 10 and 20×20 arc boxes.
        /// </summary>
        private void DrawRoundRect(Gdi.Graphics g, Gdi.Pen pen, List<AdjustValue> adjustValues, Gdi.RectangleF rect)
        {
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                //绘制左上角圆弧
                path.AddArc(rect.X, rect.Y, skew * 2, skew * 2, 180, 90);
                //绘制上边框
                path.AddLine(rect.X + skew, rect.Y, rect.Right - skew, rect.Y);
                //绘制右上角圆弧
                path.AddArc(rect.Right - skew * 2, rect.Y, skew * 2, skew * 2, 270, 90);
                //绘制右边框
                path.AddLine(rect.Right, rect.Y + skew, rect.Right, rect.Bottom - skew);
                //绘制右下角圆弧
                path.AddArc(rect.Right - skew * 2, rect.Bottom - skew * 2, skew * 2, skew * 2, 0, 90);
                //绘制下边框
                path.AddLine(rect.Right - skew, rect.Bottom, rect.X + skew, rect.Bottom);
                //绘制左下角圆弧
                path.AddArc(rect.X, rect.Bottom - skew * 2, skew * 2, skew * 2, 90, 90);
                //绘制左边框
                path.AddLine(rect.X, rect.Bottom - skew, rect.X, rect.Y + skew);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawRoundRightRect(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Only the top-right corner is rounded, with radius skew taken from the shorter side;
            // the other three corners stay square.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right - skew, rect.Y);
                //绘制右上角圆弧
                path.AddArc(rect.Right - skew * 2, rect.Y, skew * 2, skew * 2, 270, 90);
                //绘制右边框
                path.AddLine(rect.Right, rect.Y + skew, rect.Right, rect.Bottom);
                //绘制下边框
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawRoundTopBottomRect(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // skew1 rounds the two top corners and skew2 the two bottom corners. Reading
            // adjustValues[1] requires at least two adjust values.
            float skew1 = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            float skew2 = Math.Min(rect.Width, rect.Height) * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + skew1, rect.Y, rect.Right - skew1, rect.Y);
                //绘制右上角圆弧
                path.AddBezier(rect.Right - skew1, rect.Y, rect.Right, rect.Y, rect.Right, rect.Y + skew1, rect.Right, rect.Y + skew1);
                //绘制右边框
                path.AddLine(rect.Right, rect.Y + skew1, rect.Right, rect.Bottom - skew2);
                path.AddBezier(rect.Right, rect.Bottom - skew2, rect.Right, rect.Bottom, rect.Right - skew2, rect.Bottom, rect.Right - skew2, rect.Bottom);
                path.AddLine(rect.Right - skew2, rect.Bottom, rect.X + skew2, rect.Bottom);
                //绘制左下角圆弧
                path.AddBezier(rect.X + skew2, rect.Bottom, rect.X, rect.Bottom, rect.X, rect.Bottom - skew2, rect.X, rect.Bottom - skew2);
                //绘制左边框
                path.AddLine(rect.X, rect.Bottom - skew2, rect.X, rect.Y + skew1);
                path.AddBezier(rect.X, rect.Y + skew1, rect.X, rect.Y, rect.X + skew1, rect.Y, rect.X + skew1, rect.Y);
                path.CloseFigure(); // 闭合形状
                // Strokes with Gdi.Pens.Black rather than the pen argument, so this shape ignores
                // the lineWidth that Draw set up.
                g.DrawPath(Gdi.Pens.Black, path);
            }
        }

        private void DrawRoundDiagonalRect(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // skew1 rounds the top-left and bottom-right corners, skew2 the top-right and
            // bottom-left, both as fractions of the shorter side.
            float skew1 = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            float skew2 = Math.Min(rect.Width, rect.Height) * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + skew1, rect.Y, rect.Right - skew2, rect.Y);
                //绘制右上角圆弧
                path.AddBezier(rect.Right - skew2, rect.Y, rect.Right, rect.Y, rect.Right, rect.Y + skew2, rect.Right, rect.Y + skew2);
                //绘制右边框
                path.AddLine(rect.Right, rect.Y + skew2, rect.Right, rect.Bottom - skew1);
                path.AddBezier(rect.Right, rect.Bottom - skew1, rect.Right, rect.Bottom, rect.Right - skew1, rect.Bottom, rect.Right - skew1, rect.Bottom);
                path.AddLine(rect.Right - skew1, rect.Bottom, rect.X + skew2, rect.Bottom);
                //绘制左下角圆弧
                path.AddBezier(rect.X + skew2, rect.Bottom, rect.X, rect.Bottom, rect.X, rect.Bottom - skew2, rect.X, rect.Bottom - skew2);
                //绘制左边框
                path.AddLine(rect.X, rect.Bottom - skew2, rect.X, rect.Y + skew1);
                path.AddBezier(rect.X, rect.Y + skew1, rect.X, rect.Y, rect.X + skew1, rect.Y, rect.X + skew1, rect.Y);
                path.CloseFigure(); // 闭合形状
                // Like the top/bottom variant, this strokes with Gdi.Pens.Black instead of the pen
                // argument.
                g.DrawPath(Gdi.Pens.Black, path);
            }
        }

        private void DrawRoundLeftCutRightRect(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // skew1 is the radius of the rounded top-left corner; skew2 is the size of the
            // straight cut at the top-right corner.
            float skew1 = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            float skew2 = Math.Min(rect.Width, rect.Height) * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + skew1, rect.Y, rect.Right - skew2, rect.Y);
                path.AddLine(rect.Right - skew2, rect.Y, rect.Right, rect.Y + skew2);
                path.AddLine(rect.Right, rect.Y + skew2, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y + skew1);
                //绘制左上角圆弧
                path.AddArc(rect.X, rect.Y, skew1 * 2, skew1 * 2, 180, 90);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawCutRightRect(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // A single straight cut at the top-right corner, sized from the shorter side.
            float skew1 = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right - skew1, rect.Y);
                path.AddLine(rect.Right - skew1, rect.Y, rect.Right, rect.Y + skew1);
                path.AddLine(rect.Right, rect.Y + skew1, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawCutTopBottomRect(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // skew1 cuts both top corners and skew2 both bottom corners.
            float skew1 = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            float skew2 = Math.Min(rect.Width, rect.Height) * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y + skew1, rect.X + skew1, rect.Y);
                path.AddLine(rect.X + skew1, rect.Y, rect.Right - skew1, rect.Y);
                path.AddLine(rect.Right - skew1, rect.Y, rect.Right, rect.Y + skew1);
                path.AddLine(rect.Right, rect.Y + skew1, rect.Right, rect.Bottom - skew2);
                path.AddLine(rect.Right, rect.Bottom - skew2, rect.Right - skew2, rect.Bottom);
                path.AddLine(rect.Right - skew2, rect.Bottom, rect.X + skew2, rect.Bottom);
                path.AddLine(rect.X + skew2, rect.Bottom, rect.X, rect.Bottom - skew2);
                path.AddLine(rect.X, rect.Bottom - skew2, rect.X, rect.Y + skew1);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawPlaque(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Radius of the concave corner notches. Each arc's box is centered on a rect corner
            // and swept with a negative angle, so it bows into the shape.
            float skew1 = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                //绘制上边框
                path.AddLine(rect.X + skew1, rect.Y, rect.Right - skew1, rect.Y);
                //绘制右上角圆弧
                path.AddArc(rect.Right - skew1, rect.Y - skew1, skew1 * 2, skew1 * 2, 180, -90);
                //绘制右边框
                path.AddLine(rect.Right, rect.Y + skew1, rect.Right, rect.Bottom - skew1);
                //绘制右下角圆弧
                path.AddArc(rect.Right - skew1, rect.Bottom - skew1, skew1 * 2, skew1 * 2, 270, -90);
                //绘制下边框
                path.AddLine(rect.Right - skew1, rect.Bottom, rect.X + skew1, rect.Bottom);
                //绘制左下角圆弧
                path.AddArc(rect.X - skew1, rect.Bottom - skew1, skew1 * 2, skew1 * 2, 0, -90);
                //绘制左边框
                path.AddLine(rect.X, rect.Bottom - skew1, rect.X, rect.Y + skew1);
                //绘制左上角圆弧
                path.AddArc(rect.X - skew1, rect.Y - skew1, skew1 * 2, skew1 * 2, 90, -90);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawTearDrop(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                //绘制弧形部分
                Gdi.RectangleF arcRect = new Gdi.RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
                // Sweeps 270° from the right-middle point clockwise, so the arc ends at the top
                // center. The next line runs to the top-right corner, and CloseFigure drops back
                // to the arc's start, leaving a sharp point at top-right.
                path.AddArc(arcRect, 0, 270);
                //绘制直线部分
                path.AddLine(rect.X + rect.Width / 2, rect.Y, rect.Right, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawPentagonArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Depth of the pointed right end, taken from the shorter side; the left end stays
            // square.
            float skew1 = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right - skew1, rect.Y);
                path.AddLine(rect.Right - skew1, rect.Y, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - skew1, rect.Bottom);
                path.AddLine(rect.Right - skew1, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawChevronArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float skew1 = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            // Notch point: a line parallel to the upper head edge is drawn through the top-left
            // corner, and its x at the vertical center becomes the notch tip. Worked example: in a
            // rect from (0,0) to (100,50) with skew 25, the edge from (75,0) to (100,25) gives a
            // notch at (25,25).
            float[] lineParam = GetLineEquation(new Gdi.PointF(rect.Right - skew1, rect.Y), new Gdi.PointF(rect.Right, rect.CenterY()));
            lineParam = GetParallelLine(lineParam, rect.X, rect.Y);
            Gdi.PointF intersection = new Gdi.PointF(GetLineX(lineParam, rect.CenterY()), rect.CenterY());
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right - skew1, rect.Y);
                path.AddLine(rect.Right - skew1, rect.Y, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - skew1, rect.Bottom);
                path.AddLine(rect.Right - skew1, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, intersection.X, intersection.Y);
                path.AddLine(intersection.X, intersection.Y, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawPie(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // AngleValue is converted to radians and back to degrees for AddArc, so s and e act as
            // start and end angles in degrees. The sweep is e − s, which runs counterclockwise on
            // screen when e < s.
            float s = adjustValues[0].AngleValue * (float)Math.PI / 180; //起点
            float e = adjustValues[1].AngleValue * (float)Math.PI / 180; //结束点
            using (var path = new Gdi.GraphicsPath())
            {
                //arcRect 画圆椭圆的矩形
                //startAngle 起点
                //sweepAngle 圆心角
                path.StartFigure();
                // A zero-length line at the center makes the figure start there. The arc then
                // connects to it and CloseFigure returns to the center, giving two radii around
                // the wedge.
                path.AddLine(rect.CenterX(), rect.CenterY(), rect.CenterX(), rect.CenterY());
                path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, s * 180 / (float)Math.PI, (e - s) * 180 / (float)Math.PI);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawBlockArc(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float s = adjustValues[0].AngleValue * (float)Math.PI / 180; //起点
            float e = adjustValues[1].AngleValue * (float)Math.PI / 180; //结束点
            // Thickness of the band, as a fraction of the shorter side; this needs a third adjust
            // value (at least twelve data entries).
            float h = Math.Min(rect.Height, rect.Width) * adjustValues[2].RawValue / 100000;
            float sSin = (float)Math.Sin(s);
            float sCos = (float)Math.Cos(s);
            float eSin = (float)Math.Sin(e);
            float eCos = (float)Math.Cos(e);
            // The four band corners: outer and inner points at the start angle and at the end
            // angle. The inner points use semi-axes shortened by h, which matches the inner arc's
            // box inset.
            Gdi.PointF pointStart = new Gdi.PointF(rect.CenterX() + sCos * rect.Width / 2, rect.CenterY() + sSin * rect.Height / 2);
            Gdi.PointF pointStart2 = new Gdi.PointF(rect.CenterX() + sCos * (rect.Width / 2 - h), rect.CenterY() + sSin * (rect.Height / 2 - h));
            Gdi.PointF pointEnd = new Gdi.PointF(rect.CenterX() + eCos * rect.Width / 2, rect.CenterY() + eSin * rect.Height / 2);
            Gdi.PointF pointEnd2 = new Gdi.PointF(rect.CenterX() + eCos * (rect.Width / 2 - h), rect.CenterY() + eSin * (rect.Height / 2 - h));
            using (var path = new Gdi.GraphicsPath())
            {
                //arcRect 画圆椭圆的矩形
                //startAngle 起点
                //sweepAngle 圆心角
                path.StartFigure();
                // The outer arc goes from s to e, a line steps inward, the inner arc returns from
                // e to s, and a last line steps back out. Together they close the band.
                path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, s * 180 / (float)Math.PI, (e - s) * 180 / (float)Math.PI);
                path.AddLine(pointEnd.X, pointEnd.Y, pointEnd2.X, pointEnd2.Y);
                path.AddArc(rect.X + h, rect.Y + h, rect.Width - 2 * h, rect.Height - 2 * h, e * 180 / (float)Math.PI, (s - e) * 180 / (float)Math.PI);
                path.AddLine(pointStart2.X, pointStart2.Y, pointStart.X, pointStart.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawWheel(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Ring thickness, as a fraction of the shorter side. The inner ellipse is inset by r
            // on every side.
            float r = Math.Min(rect.Height, rect.Width) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                // Two separate closed figures, so stroking draws the outer and inner ellipses as
                // distinct rings.
                path.StartFigure();
                path.AddEllipse(rect.X, rect.Y, rect.Width, rect.Height);
                path.CloseFigure(); // 闭合形状
                path.StartFigure();
                path.AddEllipse(rect.X + r, rect.Y + r, rect.Width - 2 * r, rect.Height - 2 * r);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawForbidden(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // r is both the ring thickness and the width of the slash bar. The bar runs along the
            // top-left-to-bottom-right diagonal.
            float r = Math.Min(rect.Height, rect.Width) * adjustValues[0].RawValue / 100000;
            float[] line1 = GetLineEquation(new Gdi.PointF(rect.X, rect.Y), new Gdi.PointF(rect.Right, rect.Bottom));
            // Starts from the vector from the center to the bottom-right corner, which lies along
            // the diagonal. After the π/2 turn it is normalized to length r/2, so offsetP1 and
            // offsetP2 lie half a bar width on either side of the diagonal.
            Gdi.PointF offset = new Gdi.PointF(rect.Right - rect.CenterX(), rect.Bottom - rect.CenterY());
            offset = Gdi.MathUtils.RotatePoint(offset.X, offset.Y, 0, 0, (float)(Math.PI / 2));//这里通过坐标变换实现圆点与连线对称
            var r2 = (float)Math.Sqrt(offset.X * offset.X + offset.Y * offset.Y);
            offset.X = r * offset.X / (2 * r2);
            offset.Y = r * offset.Y / (2 * r2);
            Gdi.PointF offsetP1 = new Gdi.PointF(rect.CenterX() + offset.X, rect.CenterY() + offset.Y);
            Gdi.PointF offsetP2 = new Gdi.PointF(rect.CenterX() - offset.X, rect.CenterY() - offset.Y);
            // Lines parallel to the diagonal through those two offset points form the bar's long
            // edges.
            float[] line2 = GetParallelLine(line1, offsetP1.X, offsetP1.Y);
            float[] line3 = GetParallelLine(line1, offsetP2.X, offsetP2.Y);
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddEllipse(rect.X, rect.Y, rect.Width, rect.Height);
                path.CloseFigure();
                // Where each edge meets the inner ellipse, an arc of that ellipse is drawn between
                // the two hits. CloseFigure turns it into a D shape whose straight side is the bar
                // edge; an edge that misses the ellipse adds nothing.
                var intersect1 = GetLineEllipseIntersection(line2, rect.CenterX(), rect.CenterY(), rect.Width / 2 - r, rect.Height / 2 - r);
                if (intersect1.Length >= 2)
                {
                    // Atan2 gives the angles of the hit points about the center, and these become
                    // AddArc's start and sweep. The two halves swap start and end so that each arc
                    // stays on its own side of the bar.
                    float s = (float)Math.Atan2(intersect1[0].Y - rect.CenterY(), intersect1[0].X - rect.CenterX());
                    float e = (float)Math.Atan2(intersect1[1].Y - rect.CenterY(), intersect1[1].X - rect.CenterX());
                    path.StartFigure();
                    path.AddArc(rect.X + r, rect.Y + r, rect.Width - 2 * r, rect.Height - 2 * r, e * 180 / (float)Math.PI, (s - e) * 180 / (float)Math.PI);
                    path.CloseFigure(); // 闭合形状
                }
                var intersect2 = GetLineEllipseIntersection(line3, rect.CenterX(), rect.CenterY(), rect.Width / 2 - r, rect.Height / 2 - r);
                if (intersect2.Length >= 2)
                {
                    float s = (float)Math.Atan2(intersect2[0].Y - rect.CenterY(), intersect2[0].X - rect.CenterX());
                    float e = (float)Math.Atan2(intersect2[1].Y - rect.CenterY(), intersect2[1].X - rect.CenterX());
                    path.StartFigure();
                    path.AddArc(rect.X + r, rect.Y + r, rect.Width - 2 * r, rect.Height - 2 * r, s * 180 / (float)Math.PI, (e - s) * 180 / (float)Math.PI);
                    path.CloseFigure(); // 闭合形状
                }
                g.DrawPath(pen, path);
            }
        }

        private void DrawRightArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dy1 is the arrowhead length, from the height and the second adjust value. dxy is the
            // gap between the shaft and the top or bottom edge, so the shaft is RawValue/100000 of
            // the height thick. Worked example: height 100 and both values 50000 give dxy 25 and
            // dy1 50.
            float dy1 = rect.Height * adjustValues[1].RawValue / 100000;
            float dxy = rect.Height / 2 - rect.Height / 2 * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // The shaft runs from the left edge to the head base at Right − dy1, and the head
                // spans the full height.
                path.AddLine(rect.X, rect.Y + dxy, rect.Right - dy1, rect.Y + dxy);
                path.AddLine(rect.Right - dy1, rect.Y + dxy, rect.Right - dy1, rect.Y);
                path.AddLine(rect.Right - dy1, rect.Y, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - dy1, rect.Bottom);
                path.AddLine(rect.Right - dy1, rect.Bottom, rect.Right - dy1, rect.Bottom - dxy);
                path.AddLine(rect.Right - dy1, rect.Bottom - dxy, rect.X, rect.Bottom - dxy);
                path.AddLine(rect.X, rect.Bottom - dxy, rect.X, rect.Y + dxy);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawLeftArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Mirror of the right arrow: dx1 is the head length and dxy the shaft's inset from the
            // top and bottom, with the head at the left edge.
            float dx1 = rect.Height * adjustValues[1].RawValue / 100000;
            float dxy = rect.Height / 2 - rect.Height / 2 * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.Right, rect.Y + dxy, rect.X + dx1, rect.Y + dxy);
                path.AddLine(rect.X + dx1, rect.Y + dxy, rect.X + dx1, rect.Y);
                path.AddLine(rect.X + dx1, rect.Y, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.X + dx1, rect.Bottom);
                path.AddLine(rect.X + dx1, rect.Bottom, rect.X + dx1, rect.Bottom - dxy);
                path.AddLine(rect.X + dx1, rect.Bottom - dxy, rect.Right, rect.Bottom - dxy);
                path.AddLine(rect.Right, rect.Bottom - dxy, rect.Right, rect.Y + dxy);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawUpArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx1 insets the shaft from each side, so the shaft is the first adjust fraction of
            // the width. dy1, the head length, is also taken from the width, not the height.
            float dx1 = rect.Width / 2 - rect.Width / 2 * adjustValues[0].RawValue / 100000;
            float dy1 = rect.Width * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + dx1, rect.Bottom, rect.Right - dx1, rect.Bottom);
                path.AddLine(rect.Right - dx1, rect.Bottom, rect.Right - dx1, rect.Y + dy1);
                path.AddLine(rect.Right - dx1, rect.Y + dy1, rect.Right, rect.Y + dy1);
                path.AddLine(rect.Right, rect.Y + dy1, rect.CenterX(), rect.Y);
                path.AddLine(rect.CenterX(), rect.Y, rect.X, rect.Y + dy1);
                path.AddLine(rect.X, rect.Y + dy1, rect.X + dx1, rect.Y + dy1);
                path.AddLine(rect.X + dx1, rect.Y + dy1, rect.X + dx1, rect.Bottom);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawDownArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Mirror of the up arrow with the head at the bottom; both sizes again come from the
            // width.
            float dx1 = rect.Width / 2 - rect.Width / 2 * adjustValues[0].RawValue / 100000;
            float dy1 = rect.Width * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + dx1, rect.Y, rect.Right - dx1, rect.Y);
                path.AddLine(rect.Right - dx1, rect.Y, rect.Right - dx1, rect.Bottom - dy1);
                path.AddLine(rect.Right - dx1, rect.Bottom - dy1, rect.Right, rect.Bottom - dy1);
                path.AddLine(rect.Right, rect.Bottom - dy1, rect.CenterX(), rect.Bottom);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.Bottom - dy1);
                path.AddLine(rect.X, rect.Bottom - dy1, rect.X + dx1, rect.Bottom - dy1);
                path.AddLine(rect.X + dx1, rect.Bottom - dy1, rect.X + dx1, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawStripedRightArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Same head and shaft sizes as DrawRightArrow, plus dxya, a fixed fraction of the
            // width used as the stripe unit.
            float dx1 = rect.Height * adjustValues[1].RawValue / 100000;
            float dxy = rect.Height / 2 - rect.Height / 2 * adjustValues[0].RawValue / 100000;
            float dxya = 0.01946f * rect.Width;

            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // Two stripe rectangles sit at the left: the first dxya wide, the second 2·dxya
                // wide starting at 2·dxya. The arrow body then starts at 5·dxya, leaving a gap of
                // dxya after the second stripe.
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.Y + dxy, dxya, rect.Height - 2 * dxy));
                path.AddRectangle(new Gdi.RectangleF(rect.X + 2 * dxya, rect.Y + dxy, 2 * dxya, rect.Height - 2 * dxy));

                path.StartFigure();
                path.AddLine(rect.X + 5 * dxya, rect.Y + dxy, rect.Right - dx1, rect.Y + dxy);
                path.AddLine(rect.Right - dx1, rect.Y + dxy, rect.Right - dx1, rect.Y);
                path.AddLine(rect.Right - dx1, rect.Y, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - dx1, rect.Bottom);
                path.AddLine(rect.Right - dx1, rect.Bottom, rect.Right - dx1, rect.Bottom - dxy);
                path.AddLine(rect.Right - dx1, rect.Bottom - dxy, rect.X + 5 * dxya, rect.Bottom - dxy);
                path.AddLine(rect.X + 5 * dxya, rect.Bottom - dxy, rect.X + 5 * dxya, rect.Y + dxy);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawNotchedRightArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float dx1 = rect.Height * adjustValues[1].RawValue / 100000;  //箭头x
            float dxy = rect.Height / 2 - rect.Height / 2 * adjustValues[0].RawValue / 100000;  //箭头y
            // The notch tip is found like the chevron's: a line parallel to the upper head edge is
            // drawn through the top-left of the shaft, and its x at the vertical center becomes
            // the tip.
            float[] center = GetLineEquation(new Gdi.PointF(rect.Right - dx1, rect.Y), new Gdi.PointF(rect.Right, rect.CenterY()));
            center = GetParallelLine(center, rect.X, rect.Y + dxy);
            Gdi.PointF intPoint = new Gdi.PointF(GetLineX(center, rect.CenterY()), rect.CenterY());

            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y + dxy, rect.Right - dx1, rect.Y + dxy);
                path.AddLine(rect.Right - dx1, rect.Y + dxy, rect.Right - dx1, rect.Y);
                path.AddLine(rect.Right - dx1, rect.Y, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - dx1, rect.Bottom);
                path.AddLine(rect.Right - dx1, rect.Bottom, rect.Right - dx1, rect.Bottom - dxy);
                path.AddLine(rect.Right - dx1, rect.Bottom - dxy, rect.X, rect.Bottom - dxy);
                path.AddLine(rect.X, rect.Bottom - dxy, intPoint.X, intPoint.Y);
                path.AddLine(intPoint.X, intPoint.Y, rect.X, rect.Y + dxy);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawBentUpArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dy1 from the width is the shaft's inset from each side, and dx1 from the height is
            // the head's depth below the top. The head spans the full width with its tip at the
            // top center.
            float dy1 = rect.Width * adjustValues[0].RawValue / 100000;
            float dx1 = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + dy1, rect.Bottom, rect.X + dy1, rect.Y + dx1);
                path.AddLine(rect.X + dy1, rect.Y + dx1, rect.X, rect.Y + dx1);
                path.AddLine(rect.X, rect.Y + dx1, rect.CenterX(), rect.Y);
                path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.Y + dx1);
                path.AddLine(rect.Right, rect.Y + dx1, rect.Right - dy1, rect.Y + dx1);
                path.AddLine(rect.Right - dy1, rect.Y + dx1, rect.Right - dy1, rect.Bottom);
                path.AddLine(rect.Right - dy1, rect.Bottom, rect.X + dy1, rect.Bottom);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawLeftRightArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dy from the width is half the distance between the two head bases, which sit at
            // CenterX ± dy. dx from the height insets the shaft from the top and bottom.
            float dy = rect.Width * adjustValues[0].RawValue / 100000;
            float dx = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.CenterX() - dy, rect.Y + dx, rect.CenterX() - dy, rect.Y);
                path.AddLine(rect.CenterX() - dy, rect.Y, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.CenterX() - dy, rect.Bottom);
                path.AddLine(rect.CenterX() - dy, rect.Bottom, rect.CenterX() - dy, rect.Bottom - dx);
                path.AddLine(rect.CenterX() - dy, rect.Bottom - dx, rect.CenterX() + dy, rect.Bottom - dx);
                path.AddLine(rect.CenterX() + dy, rect.Bottom - dx, rect.CenterX() + dy, rect.Bottom);
                path.AddLine(rect.CenterX() + dy, rect.Bottom, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.CenterX() + dy, rect.Y);
                path.AddLine(rect.CenterX() + dy, rect.Y, rect.CenterX() + dy, rect.Y + dx);
                path.AddLine(rect.CenterX() + dy, rect.Y + dx, rect.CenterX() - dy, rect.Y + dx);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawUpDownArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dy from the width insets the shaft from both sides; dx from the height is half the
            // distance between the head bases at CenterY ± dx.
            float dy = rect.Width * adjustValues[0].RawValue / 100000;
            float dx = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + dy, rect.CenterY() - dx, rect.X, rect.CenterY() - dx);
                path.AddLine(rect.X, rect.CenterY() - dx, rect.CenterX(), rect.Y);
                path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.CenterY() - dx);
                path.AddLine(rect.Right, rect.CenterY() - dx, rect.Right - dy, rect.CenterY() - dx);
                path.AddLine(rect.Right - dy, rect.CenterY() - dx, rect.Right - dy, rect.CenterY() + dx);
                path.AddLine(rect.Right - dy, rect.CenterY() + dx, rect.Right, rect.CenterY() + dx);
                path.AddLine(rect.Right, rect.CenterY() + dx, rect.CenterX(), rect.Bottom);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.CenterY() + dx);
                path.AddLine(rect.X, rect.CenterY() + dx, rect.X + dy, rect.CenterY() + dx);
                path.AddLine(rect.X + dy, rect.CenterY() + dx, rect.X + dy, rect.CenterY() - dx);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawLeftUpArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx and dy set the shaft inset from the right and bottom edges. The heads are 2·dx
            // long at the left and 2·dy tall at the top; each head's tip is at half its shaft
            // thickness.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // The path is built as a series of chained segments, and some of them restart at
                // points not equal to the previous end.
                path.AddLine(rect.Right - dx, rect.Bottom - dy, rect.X + 2 * dx, rect.Bottom - dy);
                path.AddLine(rect.X + 2 * dx, rect.Bottom - dy, rect.X + 2 * dx, rect.Bottom);
                path.AddLine(rect.X + 2 * dx, rect.Bottom, rect.X, rect.Bottom - dy / 2);
                path.AddLine(rect.X, rect.Bottom - dy / 2, rect.X + 2 * dx, rect.Bottom - dy);
                path.AddLine(rect.Right - dx, rect.Bottom - dy, rect.Right - dx, rect.Y + 2 * dy);
                path.AddLine(rect.Right - dx, rect.Y + 2 * dy, rect.Right, rect.Y + 2 * dy);
                path.AddLine(rect.Right, rect.Y + 2 * dy, rect.Right - dx / 2, rect.Y);
                path.AddLine(rect.Right - dx / 2, rect.Y, rect.Right - dx, rect.Y + 2 * dy);
                path.AddLine(rect.Right - dx, rect.Y + 2 * dy, rect.Right - dx, rect.Bottom - dy);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawLeftRightUpArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx from the width sets the vertical shaft's half width and dy from the height sets
            // the bottom heads' span. The top head sits 2·dy below the top and is 4·dx wide.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.CenterX() + dx, rect.Bottom - dy, rect.CenterX() + dx, rect.Bottom);
                path.AddLine(rect.CenterX() + dx, rect.Bottom, rect.Right, rect.Bottom - dy / 2);
                path.AddLine(rect.Right, rect.Bottom - dy / 2, rect.CenterX() + dx, rect.Bottom - dy);
                path.AddLine(rect.CenterX() - dx, rect.Bottom - dy, rect.CenterX() - dx, rect.Bottom);
                path.AddLine(rect.CenterX() - dx, rect.Bottom, rect.X, rect.Bottom - dy / 2);
                path.AddLine(rect.X, rect.Bottom - dy / 2, rect.CenterX() - dx, rect.Bottom - dy);
                path.AddLine(rect.CenterX() + dx, rect.Bottom - dy, rect.CenterX() + dx, rect.Y + 2 * dy);
                path.AddLine(rect.CenterX() + dx, rect.Y + 2 * dy, rect.CenterX() + 2 * dx, rect.Y + 2 * dy);
                path.AddLine(rect.CenterX() + 2 * dx, rect.Y + 2 * dy, rect.CenterX(), rect.Y);
                path.AddLine(rect.CenterX(), rect.Y, rect.CenterX() - 2 * dx, rect.Y + 2 * dy);
                path.AddLine(rect.CenterX() - 2 * dx, rect.Y + 2 * dy, rect.CenterX() - dx, rect.Y + 2 * dy);
                path.AddLine(rect.CenterX() - dx, rect.Y + 2 * dy, rect.CenterX() - dx, rect.Bottom - dy);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawQuadArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx and dy are the shaft half-widths. Each head is 2·dx or 2·dy deep and twice as
            // wide as its shaft, and the 24 segments trace the outline clockwise from the
            // upper-right shaft corner.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.CenterX() + dx, rect.CenterY() - dy, rect.Right - 2 * dx, rect.CenterY() - dy);
                path.AddLine(rect.Right - 2 * dx, rect.CenterY() - dy, rect.Right - 2 * dx, rect.CenterY() - 2 * dy);
                path.AddLine(rect.Right - 2 * dx, rect.CenterY() - 2 * dy, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - 2 * dx, rect.CenterY() + 2 * dy);
                path.AddLine(rect.Right - 2 * dx, rect.CenterY() + 2 * dy, rect.Right - 2 * dx, rect.CenterY() + dy);
                path.AddLine(rect.Right - 2 * dx, rect.CenterY() + dy, rect.CenterX() + dx, rect.CenterY() + dy);
                path.AddLine(rect.CenterX() + dx, rect.CenterY() + dy, rect.CenterX() + dx, rect.Bottom - 2 * dy);
                path.AddLine(rect.CenterX() + dx, rect.Bottom - 2 * dy, rect.CenterX() + 2 * dx, rect.Bottom - 2 * dy);
                path.AddLine(rect.CenterX() + 2 * dx, rect.Bottom - 2 * dy, rect.CenterX(), rect.Bottom);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.CenterX() - 2 * dx, rect.Bottom - 2 * dy);
                path.AddLine(rect.CenterX() - 2 * dx, rect.Bottom - 2 * dy, rect.CenterX() - dx, rect.Bottom - 2 * dy);
                path.AddLine(rect.CenterX() - dx, rect.Bottom - 2 * dy, rect.CenterX() - dx, rect.CenterY() + dy);
                path.AddLine(rect.CenterX() - dx, rect.CenterY() + dy, rect.X + 2 * dx, rect.CenterY() + dy);
                path.AddLine(rect.X + 2 * dx, rect.CenterY() + dy, rect.X + 2 * dx, rect.CenterY() + 2 * dy);
                path.AddLine(rect.X + 2 * dx, rect.CenterY() + 2 * dy, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.X + 2 * dx, rect.CenterY() - 2 * dy);
                path.AddLine(rect.X + 2 * dx, rect.CenterY() - 2 * dy, rect.X + 2 * dx, rect.CenterY() - dy);
                path.AddLine(rect.X + 2 * dx, rect.CenterY() - dy, rect.CenterX() - dx, rect.CenterY() - dy);
                path.AddLine(rect.CenterX() - dx, rect.CenterY() - dy, rect.CenterX() - dx, rect.Y + 2 * dy);
                path.AddLine(rect.CenterX() - dx, rect.Y + 2 * dy, rect.CenterX() - 2 * dx, rect.Y + 2 * dy);
                path.AddLine(rect.CenterX() - 2 * dx, rect.Y + 2 * dy, rect.CenterX(), rect.Y);
                path.AddLine(rect.CenterX(), rect.Y, rect.CenterX() + 2 * dx, rect.Y + 2 * dy);
                path.AddLine(rect.CenterX() + 2 * dx, rect.Y + 2 * dy, rect.CenterX() + dx, rect.Y + 2 * dy);
                path.AddLine(rect.CenterX() + dx, rect.Y + 2 * dy, rect.CenterX() + dx, rect.CenterY() - dy);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawCalloutLeftArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The text box takes the width from X + dx to Right. The head is dx deep and its base
            // spans 2·dy around the vertical center.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.Right, rect.Y, rect.X + dx, rect.Y);
                path.AddLine(rect.X + dx, rect.Y, rect.X + dx, rect.CenterY() - dy);
                path.AddLine(rect.X + dx, rect.CenterY() - dy, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.X + dx, rect.CenterY() + dy);
                path.AddLine(rect.X + dx, rect.CenterY() + dy, rect.X + dx, rect.Bottom);
                path.AddLine(rect.X + dx, rect.Bottom, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.Right, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawCalloutRightArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Mirror of the left callout: box from X to Right − dx, head on the right.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right - dx, rect.Y);
                path.AddLine(rect.Right - dx, rect.Y, rect.Right - dx, rect.CenterY() - dy);
                path.AddLine(rect.Right - dx, rect.CenterY() - dy, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - dx, rect.CenterY() + dy);
                path.AddLine(rect.Right - dx, rect.CenterY() + dy, rect.Right - dx, rect.Bottom);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawCalloutUpArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Head on top: the box starts dy below the top and the head base spans CenterX ± dx.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y + dy);
                path.AddLine(rect.X, rect.Y + dy, rect.CenterX() - dx, rect.Y + dy);
                path.AddLine(rect.CenterX() - dx, rect.Y + dy, rect.CenterX(), rect.Y);
                path.AddLine(rect.CenterX(), rect.Y, rect.CenterX() + dx, rect.Y + dy);
                path.AddLine(rect.CenterX() + dx, rect.Y + dy, rect.Right, rect.Y + dy);
                path.AddLine(rect.Right, rect.Y + dy, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawCalloutDownArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Head at the bottom: the box ends dy above the bottom and the head tip is at the
            // bottom center.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.X, rect.Bottom - dy);
                path.AddLine(rect.X, rect.Bottom - dy, rect.CenterX() - dx, rect.Bottom - dy);
                path.AddLine(rect.CenterX() - dx, rect.Bottom - dy, rect.CenterX(), rect.Bottom);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.CenterX() + dx, rect.Bottom - dy);
                path.AddLine(rect.CenterX() + dx, rect.Bottom - dy, rect.Right, rect.Bottom - dy);
                path.AddLine(rect.Right, rect.Bottom - dy, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawCalloutLeftRightArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Central box between CenterX ± dx over the full height, with heads at both side edges
            // whose bases span CenterY ± dy.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.CenterX() - dx, rect.Y, rect.CenterX() - dx, rect.CenterY() - dy);
                path.AddLine(rect.CenterX() - dx, rect.CenterY() - dy, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.CenterX() - dx, rect.CenterY() + dy);
                path.AddLine(rect.CenterX() - dx, rect.CenterY() + dy, rect.CenterX() - dx, rect.Bottom);
                path.AddLine(rect.CenterX() + dx, rect.Bottom, rect.CenterX() + dx, rect.CenterY() + dy);
                path.AddLine(rect.CenterX() + dx, rect.CenterY() + dy, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.CenterX() + dx, rect.CenterY() - dy);
                path.AddLine(rect.CenterX() + dx, rect.CenterY() - dy, rect.CenterX() + dx, rect.Y);
                path.AddLine(rect.CenterX() + dx, rect.Y, rect.CenterX() - dx, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Four heads with tips at the midpoints of the edges, joined by diagonal segments through
        /// points at ±dx and ±dy around the center. The outline has sixteen segments.
        /// </summary>
        private void DrawCalloutQuadArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.CenterY(), rect.CenterX() - dx, rect.CenterY() - dy);
                path.AddLine(rect.CenterX() - dx, rect.CenterY() - dy, rect.CenterX() - dx, rect.CenterY() - dy / 2);
                path.AddLine(rect.CenterX() - dx, rect.CenterY() - dy / 2, rect.CenterX() - dx / 2, rect.CenterY() - dy);
                path.AddLine(rect.CenterX() - dx / 2, rect.CenterY() - dy, rect.CenterX(), rect.Y);
                path.AddLine(rect.CenterX(), rect.Y, rect.CenterX() + dx / 2, rect.CenterY() - dy);
                path.AddLine(rect.CenterX() + dx / 2, rect.CenterY() - dy, rect.CenterX() + dx, rect.CenterY() - dy / 2);
                path.AddLine(rect.CenterX() + dx, rect.CenterY() - dy / 2, rect.CenterX() + dx, rect.CenterY() - dy);
                path.AddLine(rect.CenterX() + dx, rect.CenterY() - dy, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.CenterX() + dx, rect.CenterY() + dy);
                path.AddLine(rect.CenterX() + dx, rect.CenterY() + dy, rect.CenterX() + dx, rect.CenterY() + dy / 2);
                path.AddLine(rect.CenterX() + dx, rect.CenterY() + dy / 2, rect.CenterX() + dx / 2, rect.CenterY() + dy);
                path.AddLine(rect.CenterX() + dx / 2, rect.CenterY() + dy, rect.CenterX(), rect.Bottom);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.CenterX() - dx / 2, rect.CenterY() + dy);
                path.AddLine(rect.CenterX() - dx / 2, rect.CenterY() + dy, rect.CenterX() - dx, rect.CenterY() + dy / 2);
                path.AddLine(rect.CenterX() - dx, rect.CenterY() + dy / 2, rect.CenterX() - dx, rect.CenterY() + dy);
                path.AddLine(rect.CenterX() - dx, rect.CenterY() + dy, rect.X, rect.CenterY());
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawBentArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx is the corner radius and the head size, as a fraction of the shorter side. The
            // figure is left open.
            float dx = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                //绘制左上角圆弧
                path.AddArc(rect.X, rect.Y, 2 * dx, 2 * dx, 180, 90);
                path.AddLine(rect.X + dx, rect.Y, rect.Right - dx, rect.Y);
                path.AddLine(rect.Right - dx, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.Right - dx, rect.Y + dx);
                path.AddLine(rect.Right - dx, rect.Y + dx, rect.Right - dx, rect.Y);
                g.DrawPath(pen, path);
            }
        }

        private void DrawUTurnArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx shrinks the arc box from the right and bottom; dy, half of dx, is the height of
            // each barb around the vertical center.
            float dx = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            float dy = dx * 0.5f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // The upper half of the ellipse in the shrunken box forms the bend. Its right end
                // meets the barbs near Right − dx.
                path.AddArc(rect.X, rect.Y, rect.Width - 2 * dx, rect.Height - 2 * dx, 180, 180);
                path.AddLine(rect.Right - dx, rect.CenterY(), rect.Right, rect.CenterY() - dy);
                path.AddLine(rect.Right, rect.CenterY() - dy, rect.Right - dx, rect.CenterY());
                path.AddLine(rect.Right - dx, rect.CenterY(), rect.Right, rect.CenterY() + dy);
                g.DrawPath(pen, path);
            }
        }

        private void DrawCircularRightArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The arrowhead position uses radius dx, half the shorter side, and the barb length dy
            // is 0.3 of that. The arc itself spans the full rect.
            float dx = Math.Min(rect.Width, rect.Height) / 2;
            float dy = dx * 0.3f;
            //角度
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // Sweeps 300° clockwise from the right-middle point, leaving a 60° gap before the
                // start.
                path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, 0, 300);
                var p = new Gdi.PointF(rect.CenterX() + dx * (float)Math.Cos(5.235987755982989), rect.CenterY() + dx * (float)Math.Sin(5.235987755982989));
                // The barb goes out dy from p at a fixed angle and then back to p, so it is drawn
                // as a single stroke.
                path.AddLine(p.X, p.Y, p.X + dy * (float)Math.Cos(3.6651914291880923), p.Y + dy * (float)Math.Sin(3.6651914291880923));
                path.AddLine(p.X + dy * (float)Math.Cos(3.6651914291880923), p.Y + dy * (float)Math.Sin(3.6651914291880923), p.X, p.Y);
                g.DrawPath(pen, path);
            }
        }

        private void DrawCircularLeftArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float dx = Math.Min(rect.Width, rect.Height) / 2;
            float dy = dx * 0.3f;
            //角度
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // Mirror of the right version: a 300° arc swept counterclockwise from the
                // left-middle point, ending at −120°. The barb at p points toward −30°.
                path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, 180, -300);
                var p = new Gdi.PointF(rect.CenterX() + dx * (float)Math.Cos(-120d / 180 * Math.PI), rect.CenterY() + dx * (float)Math.Sin(-120d / 180 * Math.PI));
                path.AddLine(p.X, p.Y, p.X + dy * (float)Math.Cos(-30d / 180 * Math.PI), p.Y + dy * (float)Math.Sin(-30d / 180 * Math.PI));
                path.AddLine(p.X + dy * (float)Math.Cos(-30d / 180 * Math.PI), p.Y + dy * (float)Math.Sin(-30d / 180 * Math.PI), p.X, p.Y);
                g.DrawPath(pen, path);
            }
        }

        private void DrawCurvedRightArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx sets both the Bézier's control-point inset and the head depth. The curve runs
            // from the bottom-left corner to the tip at the right-middle point.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddBezier(rect.X, rect.Bottom, rect.X + dx, rect.Y, rect.Right - dx, rect.Y, rect.Right, rect.CenterY());
                // The head is a closed four-point outline around the tip: from the tip to (Right −
                // dx, Y), to a notch at Right − dx/2, to (Right − dx, Bottom) and back.
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - dx, rect.Y);
                path.AddLine(rect.Right - dx, rect.Y, rect.Right - dx / 2, rect.CenterY());
                path.AddLine(rect.Right - dx / 2, rect.CenterY(), rect.Right - dx, rect.Bottom);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.Right, rect.CenterY());
                g.DrawPath(pen, path);
            }
        }

        private void DrawCurvedLeftArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Mirror of the curved right arrow, with the curve from the bottom-right corner to the
            // tip at the left-middle point.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddBezier(rect.Right, rect.Bottom, rect.Right - dx, rect.Y, rect.X + dx, rect.Y, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.X + dx, rect.Y);
                path.AddLine(rect.X + dx, rect.Y, rect.X + dx / 2, rect.CenterY());
                path.AddLine(rect.X + dx / 2, rect.CenterY(), rect.X + dx, rect.Bottom);
                path.AddLine(rect.X + dx, rect.Bottom, rect.X, rect.CenterY());
                g.DrawPath(pen, path);
            }
        }

        private void DrawCurvedUpArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The curve runs from the bottom-right corner to the tip at the top center, with
            // control points on the left edge at dy from the top and bottom. The head sits between
            // the top and Y + dy.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddBezier(rect.Right, rect.Bottom, rect.X, rect.Bottom - dy, rect.X, rect.Y + dy, rect.CenterX(), rect.Y);
                path.AddLine(rect.CenterX(), rect.Y, rect.X, rect.Y + dy);
                path.AddLine(rect.X, rect.Y + dy, rect.CenterX(), rect.Y + dy / 2);
                path.AddLine(rect.CenterX(), rect.Y + dy / 2, rect.Right, rect.Y + dy);
                path.AddLine(rect.Right, rect.Y + dy, rect.CenterX(), rect.Y);
                g.DrawPath(pen, path);
            }
        }

        private void DrawCurvedDownArrow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Mirror of the curved up arrow: from the top-right corner to the tip at the bottom
            // center.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddBezier(rect.Right, rect.Y, rect.X, rect.Y + dy, rect.X, rect.Bottom - dy, rect.CenterX(), rect.Bottom);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.Bottom - dy);
                path.AddLine(rect.X, rect.Bottom - dy, rect.CenterX(), rect.Bottom - dy / 2);
                path.AddLine(rect.CenterX(), rect.Bottom - dy / 2, rect.Right, rect.Bottom - dy);
                path.AddLine(rect.Right, rect.Bottom - dy, rect.CenterX(), rect.Bottom);
                g.DrawPath(pen, path);
            }
        }

        private void DrawCube(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Depth of the receding faces, from the height. Both pens are black, 1 unit wide, and
            // created here, so the cube ignores lineWidth.
            float dx = rect.Height * adjustValues[0].RawValue / 100000;
            Gdi.Pen penWhite = new Gdi.Pen(Gdi.Color.Black, 1);
            Gdi.Pen penDash = new Gdi.Pen(Gdi.Color.Black, 1);
            penDash.DashPattern = new float[] { 10, 4 };
            using (var path = new Gdi.GraphicsPath())
            {
                // Dashed hidden edges: from the back-bottom-left corner at (X + dx, Bottom − dx)
                // up to the top, across to the right, and diagonally to the front-bottom-left
                // corner.
                path.AddLine(rect.X + dx, rect.Y, rect.X + dx, rect.Bottom - dx);
                path.AddLine(rect.X + dx, rect.Bottom - dx, rect.Right, rect.Bottom - dx);
                path.AddLine(rect.X + dx, rect.Bottom - dx, rect.X, rect.Bottom);
                g.DrawPath(penDash, path);
            }
            using (var path = new Gdi.GraphicsPath())
            {
                // Solid front face, offset down by dx and narrowed by dx, followed by the visible
                // top and right-side edges as one chained figure.
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.Y + dx, rect.Width - dx, rect.Height - dx));
                path.StartFigure();
                path.AddLine(rect.X, rect.Y + dx, rect.X + dx, rect.Y);
                path.AddLine(rect.X + dx, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.Right - dx, rect.Y + dx);
                path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom - dx);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.Right - dx, rect.Y + dx);
                g.DrawPath(penWhite, path);
            }
            penWhite.Dispose();
            penDash.Dispose();
        }

        private void DrawCylinder(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Half the cap ellipse's height, because the divisor is 200000: caps are 2·dy tall.
            // For example, height 100 and RawValue 50000 give dy 25 and 50-tall caps.
            float dy = rect.Height * adjustValues[0].RawValue / 200000;
            Gdi.Pen penWhite = new Gdi.Pen(Gdi.Color.Black, 1);
            Gdi.Pen penDash = new Gdi.Pen(Gdi.Color.Black, 1);
            penDash.DashPattern = new float[] { 10, 4 };
            using (var path = new Gdi.GraphicsPath())
            {
                // The upper half of the bottom ellipse is hidden behind the body, so it is dashed.
                path.AddArc(rect.X, rect.Bottom - 2 * dy, rect.Width, dy * 2, 180, 180);
                g.DrawPath(penDash, path);
            }
            using (var path = new Gdi.GraphicsPath())
            {
                // Solid front half of the bottom cap, left side, and the upper half of the top
                // cap. The right side goes in a new figure so it is not chained to the cap's end
                // point.
                path.AddArc(rect.X, rect.Bottom - 2 * dy, rect.Width, dy * 2, 0, 180);
                path.AddLine(rect.X, rect.Y + dy, rect.X, rect.Bottom - dy);
                path.AddArc(rect.X, rect.Y, rect.Width, dy * 2, 180, 180);
                path.StartFigure();
                path.AddLine(rect.Right, rect.Y + dy, rect.Right, rect.Bottom - dy);
                g.DrawPath(penWhite, path);
            }
            using (var path = new Gdi.GraphicsPath())
            {
                // The lower half of the top cap goes in its own path, so the top cap shows as a
                // full ellipse.
                path.AddArc(rect.X, rect.Y, rect.Width, dy * 2, 0, 180);
                g.DrawPath(penWhite, path);
            }
            penWhite.Dispose();
            penDash.Dispose();
        }

        private void DrawLightningBolt(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Six-vertex zigzag made of fixed fractions of the width and height, closed back to
            // the top center; no adjust value is read.
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.CenterX(), rect.Y, rect.X + rect.Width * 0.25f, rect.CenterY());
                path.AddLine(rect.X + rect.Width * 0.25f, rect.CenterY(), rect.CenterX() - rect.Width * 0.1f, rect.CenterY());
                path.AddLine(rect.CenterX() - rect.Width * 0.1f, rect.CenterY(), rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.CenterX() + rect.Width * 0.2f, rect.CenterY() + rect.Height * 0.2f);
                path.AddLine(rect.CenterX() + rect.Width * 0.2f, rect.CenterY() + rect.Height * 0.2f, rect.CenterX(), rect.CenterY() + rect.Height * 0.2f);
                path.AddLine(rect.CenterX(), rect.CenterY() + rect.Height * 0.2f, rect.Right, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawHeart(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float dx = rect.CenterX();
            float dy = rect.CenterY();
            // Uses half the shorter side so the heart keeps its proportions in non-square rects.
            // Two cubic Béziers mirror each other about the vertical center, meeting at the bottom
            // tip and at a dip r/4 above the center.
            float r = Math.Min(rect.Width, rect.Height) / 2;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddBezier(dx, dy + r, dx - r, dy, dx - r, dy - r / 2, dx, dy - r / 4);
                path.AddBezier(dx, dy - r / 4, dx + r, dy - r / 2, dx + r, dy, dx, dy + r);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawSun(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx is the horizontal radius of the central disc: half the width minus the adjust
            // fraction of the width. dy scales it by the aspect ratio, and non-positive results
            // fall back to a quarter of each side. Worked example: width 100 and RawValue 25000
            // give dx 25.
            float dx = rect.Width / 2 - (rect.Width * adjustValues[0].RawValue / 100000);
            float dy = rect.Height * dx / rect.Width;
            if (dx <= 0) dx = rect.Width / 4;
            if (dy <= 0) dy = rect.Height / 4;
            Gdi.PointF[] p1 = new Gdi.PointF[8], p2 = new Gdi.PointF[8];
            float d = 0;
            // p1 holds eight ray tips on the inscribed ellipse at 45° steps from angle 0. p2 holds
            // eight inner points on the disc's ellipse, each offset by 22.5°.
            for (int i = 0; i < 8; i++)
            {
                var d1 = (float)Math.Sin(d);
                var d2 = (float)Math.Cos(d);
                var dd = d + (float)Math.PI / 8;
                var d3 = (float)Math.Sin(dd);
                var d4 = (float)Math.Cos(dd);
                p1[i] = new Gdi.PointF(rect.CenterX() + rect.Width * d2 / 2, rect.CenterY() + rect.Height * d1 / 2);
                p2[i] = new Gdi.PointF(rect.CenterX() + dx * d4, rect.CenterY() + dy * d3);
                d += (float)Math.PI / 4;
            }
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddEllipse(rect.CenterX() - dx, rect.CenterY() - dy, dx * 2, dy * 2);
                path.CloseFigure();
                // Each ray is a closed triangle: from tip p1[i] to 74 % of the way toward the
                // previous inner point p2[j], then to 74 % toward p2[i]. Index j wraps from 0 to
                // 7.
                for (int i = 0; i < 8; i++)
                {
                    var j = i == 0 ? 7 : i - 1;
                    var p = new Gdi.PointF(p2[j].X - p1[i].X, p2[j].Y - p1[i].Y);
                    var pp = new Gdi.PointF(p2[i].X - p1[i].X, p2[i].Y - p1[i].Y);
                    path.StartFigure();
                    path.AddLine(p1[i].X, p1[i].Y, p1[i].X + 0.74f * p.X, p1[i].Y + 0.74f * p.Y);
                    path.AddLine(p1[i].X + 0.74f * p.X, p1[i].Y + 0.74f * p.Y, p1[i].X + 0.74f * pp.X, p1[i].Y + 0.74f * pp.Y);
                    path.CloseFigure();
                }
                g.DrawPath(pen, path);
            }
        }

        private void DrawMoon(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // r is the horizontal radius of the inner curve: the width minus the adjust fraction
            // of it, floored at 1. Worked example: width 100 and RawValue 50000 give r 50.
            float r = rect.Width - (rect.Width * adjustValues[0].RawValue / 100000);
            if (r < 1) r = 1;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // The outer edge is the left half of an ellipse twice the rect's width centered on
                // the right edge, so it spans the full rect. The inner edge is the left half of an
                // ellipse of horizontal radius r on the same center, traced back upward.
                path.AddArc(rect.Right - rect.Width, rect.CenterY() - rect.Height / 2, rect.Width * 2, rect.Height, 90, 180);
                path.AddArc(rect.Right - r, rect.CenterY() - rect.Height / 2, r * 2, rect.Height, 270, -180);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawFace(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Vertical offset of the smile's middle point from the corner points, from the height
            // and the first adjust value; a negative value flips the curve.
            float adj = rect.Height * adjustValues[0].RawValue / 100000;
            Gdi.PointF p1 = new Gdi.PointF(rect.X + rect.Width / 4, rect.Bottom - rect.Height / 4);
            Gdi.PointF p2 = new Gdi.PointF(rect.X + 3 * rect.Width / 4, rect.Bottom - rect.Height / 4);
            Gdi.PointF p3 = new Gdi.PointF((p1.X + p2.X) / 2, p1.Y + adj);
            // The mouth circle passes through the two corners at a quarter and three quarters of
            // the width, a quarter of the height above the bottom, and through the middle point
            // shifted by adj.
            CircleFit fit = FitCircleToPoints(p1.X, p1.Y, p3.X, p3.Y, p2.X, p2.Y);
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddEllipse(rect.X, rect.Y, rect.Width, rect.Height);
                path.CloseFigure();
                if (fit.Radius > 0)
                {
                    // The arc's center is moved by half the radius opposite to adj's sign, and the
                    // sweep is trimmed by 3° at each end. So the drawn mouth is flatter than the
                    // fitted circle and need not pass through the three points. A zero adj is
                    // treated as positive.
                    float s = Math.Sign(adj);
                    if (s == 0) s = 1;
                    float adjR = fit.CenterY - s * fit.Radius * 0.5f;
                    float sa = (float)(Math.Atan2(p1.Y - adjR, p1.X - fit.CenterX) * 180 / Math.PI) + s * 3;
                    float swa = (float)(Math.Atan2(p2.Y - adjR, p2.X - fit.CenterX) * 180 / Math.PI) - s * 3 - sa;
                    path.StartFigure();
                    path.AddArc(fit.CenterX - fit.Radius, adjR - fit.Radius, fit.Radius * 2, fit.Radius * 2, sa, swa);
                }
                path.StartFigure();
                // Eyes are circles whose radius is 6 % of the width and height, centered 35 % in
                // from each side and 35 % down from the top.
                path.AddEllipse(rect.X + rect.Width * 0.35f - rect.Width * 0.06f, rect.Y + rect.Height * 0.35f - rect.Height * 0.06f, rect.Width * 0.06f * 2, rect.Height * 0.06f * 2);
                path.StartFigure();
                path.AddEllipse(rect.Right - rect.Width * 0.35f - rect.Width * 0.06f, rect.Y + rect.Height * 0.35f - rect.Height * 0.06f, rect.Width * 0.06f * 2, rect.Height * 0.06f * 2);
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Returns the circle through three points by intersecting the perpendicular bisectors of
        /// the first two edges. The two bisector equations are 2a·x + 2b·y = o2 − o1 and 2c·x +
        /// 2d·y = o3 − o2.
        /// </summary>
        private static CircleFit FitCircleToPoints(float x1, float y1, float x2, float y2, float x3, float y3)
        {
            // 计算三角形两边的垂直平分线的交点
            float a = x2 - x1;
            float b = y2 - y1;
            float c = x3 - x2;
            float d = y3 - y2;

            // 确保线性方程不为零
            float e = 2 * (a * d - b * c);
            // e is twice the cross product of the edges and acts as the determinant. Near zero the
            // points are collinear, so the result has radius 0 and sits at the midpoint of the
            // outer points.
            if (Math.Abs(e) < 0.0001f)
            {
                // 如果三点共线，则近似求解
                return new CircleFit()
                {
                    CenterX = (x1 + x3) / 2,
                    CenterY = (y1 + y3) / 2,
                    Radius = 0
                };
            }

            // 计算圆心
            float o1 = x1 * x1 + y1 * y1;
            float o2 = x2 * x2 + y2 * y2;
            float o3 = x3 * x3 + y3 * y3;

            // Cramer's rule on the bisector equations. Worked example: points (0,0), (1,1), (2,0)
            // give e = −4, center (1,0) and radius 1.
            float centerX = (d * (o2 - o1) - b * (o3 - o2)) / e;
            float centerY = (a * (o3 - o2) - c * (o2 - o1)) / e;

            float radius = (float)Math.Sqrt(((x1 - centerX) * (x1 - centerX)) + ((y1 - centerY) * (y1 - centerY)));
            return new CircleFit()
            {
                CenterX = centerX,
                CenterY = centerY,
                Radius = radius
            };
        }

        private void DrawExplosion8(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The radius comes from the shorter side, so the burst stays circular in non-square
            // rects. Sixteen points at 22.5° steps alternate between the full radius and half of
            // it, starting at the right-middle point.
            float a = Math.Min(rect.Width, rect.Height) / 2;
            Gdi.PointF[] pt = new Gdi.PointF[16];
            for (int i = 0; i < 16; i++)
            {
                var z = (float)(i * Math.PI / 8);
                var b = i % 2 == 0 ? a : a * 0.5f;
                pt[i] = new Gdi.PointF(rect.CenterX() + b * (float)Math.Cos(z), rect.CenterY() + b * (float)Math.Sin(z));
            }
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLines(pt);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawExplosion14(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Same construction with twenty-eight points at π/14 steps, inner points at 40 % of
            // the radius.
            float a = Math.Min(rect.Width, rect.Height) / 2;
            Gdi.PointF[] pt = new Gdi.PointF[28];
            for (int i = 0; i < 28; i++)
            {
                var z = (float)(i * Math.PI / 14);
                var b = i % 2 == 0 ? a : a * 0.4f;
                pt[i] = new Gdi.PointF(rect.CenterX() + b * (float)Math.Cos(z), rect.CenterY() + b * (float)Math.Sin(z));
            }
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLines(pt);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawBeveledRect(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // All four corners get an equal chamfer taken from the shorter side. Only the outline
            // is drawn, without an inner bevel face.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + skew, rect.Y, rect.Right - skew, rect.Y);
                path.AddLine(rect.Right - skew, rect.Y, rect.Right, rect.Y + skew);
                path.AddLine(rect.Right, rect.Y + skew, rect.Right, rect.Bottom - skew);
                path.AddLine(rect.Right, rect.Bottom - skew, rect.Right - skew, rect.Bottom);
                path.AddLine(rect.Right - skew, rect.Bottom, rect.X + skew, rect.Bottom);
                path.AddLine(rect.X + skew, rect.Bottom, rect.X, rect.Bottom - skew);
                path.AddLine(rect.X, rect.Bottom - skew, rect.X, rect.Y + skew);
                path.AddLine(rect.X, rect.Y + skew, rect.X + skew, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawFoldedCornerRect(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The outline cuts the top-right corner by skew. A second, open figure draws the
            // fold's inner L from the cut's start down and across to the right edge.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right - skew, rect.Y);
                path.AddLine(rect.Right - skew, rect.Y, rect.Right, rect.Y + skew);
                path.AddLine(rect.Right, rect.Y + skew, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
                path.StartFigure();
                path.AddLine(rect.Right - skew, rect.Y, rect.Right - skew, rect.Y + skew);
                path.AddLine(rect.Right - skew, rect.Y + skew, rect.Right, rect.Y + skew);
                g.DrawPath(pen, path);
            }
        }

        private void DrawFrame(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Border thickness from the shorter side. The inner rectangle is inset by dx and
            // shrinks by 2·dx each way, so a thickness above half the shorter side makes its size
            // negative.
            float dx = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.Y, rect.Width, rect.Height));
                path.AddRectangle(new Gdi.RectangleF(rect.X + dx, rect.Y + dx, rect.Width - 2 * dx, rect.Height - 2 * dx));
                g.DrawPath(pen, path);
            }
        }

        private void DrawHalfFrame(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // skew2 is the top bar's thickness. skew3, the left bar's thickness, falls back to
            // skew2 when only one adjust value exists; this is the only builder that checks the
            // count.
            float skew1 = Math.Min(rect.Width, rect.Height);
            float skew2 = skew1 * adjustValues[0].RawValue / 100000;
            float skew3 = adjustValues.Count > 1 ? skew1 * adjustValues[1].RawValue / 100000 : skew2;
            // The inner ends of both bars are cut along the anti-diagonal from top-right to
            // bottom-left. intPt1 is its x at the top bar's lower edge, and intPt2 is its y at the
            // left bar's inner edge. Worked example: in a 100×100 rect at the origin with both
            // thicknesses 20, the line x + y = 100 gives 80 for both.
            float[] center = GetLineEquation(new Gdi.PointF(rect.Right, rect.Y), new Gdi.PointF(rect.X, rect.Bottom));
            float intPt1 = GetLineX(center, rect.Y + skew2);
            float intPt2 = GetLineY(center, skew3 + rect.X);
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, intPt1, rect.Y + skew2);
                path.AddLine(intPt1, rect.Y + skew2, rect.X + skew3, rect.Y + skew2);
                path.AddLine(rect.X + skew3, rect.Y + skew2, rect.X + skew3, intPt2);
                path.AddLine(rect.X + skew3, intPt2, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawLShape(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float skew1 = Math.Min(rect.Width, rect.Height);
            // skew2 is the y offset of the step, so the bottom bar is min·adj0 thick. skew3 sets
            // the vertical bar's width to min·adj1, or min·adj0 with one value. Worked example:
            // 100×80 and both values 25000 give a 20-unit bar and a step at y 60.
            float skew2 = rect.Height - skew1 * adjustValues[0].RawValue / 100000;
            float skew3 = rect.Width - (adjustValues.Count > 1 ? skew1 * adjustValues[1].RawValue / 100000 : skew1 * adjustValues[0].RawValue / 100000);
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right - skew3, rect.Y);
                path.AddLine(rect.Right - skew3, rect.Y, rect.Right - skew3, rect.Y + skew2);
                path.AddLine(rect.Right - skew3, rect.Y + skew2, rect.Right, rect.Y + skew2);
                path.AddLine(rect.Right, rect.Y + skew2, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawDiagonalStripe(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // The stripe's lower edge is the anti-diagonal from bottom-left to top-right. Its
                // upper edge is a parallel through the left edge at ay, which ends on the top edge
                // at intPt. Worked example: in a 100×100 rect at the origin with RawValue 50000,
                // ay is 50 and intPt is 50.
                float[] line = GetLineEquation(new Gdi.PointF(rect.X, rect.Bottom), new Gdi.PointF(rect.Right, rect.Y));
                float ay = rect.Y + rect.Height * adjustValues[0].RawValue / 100000;
                line = GetParallelLine(line, rect.X, ay);
                float intPt = GetLineX(line, rect.Y);
                path.StartFigure();
                path.AddLine(intPt, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, ay);
                path.AddLine(rect.X, ay, intPt, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawChord(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float s = adjustValues[0].AngleValue * (float)Math.PI / 180; //起点
            float e = adjustValues[1].AngleValue * (float)Math.PI / 180; //结束点
            using (var path = new Gdi.GraphicsPath())
            {
                //arcRect 画圆椭圆的矩形
                //startAngle 起点
                //sweepAngle 圆心角
                path.StartFigure();
                path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, s * 180 / (float)Math.PI, (e - s) * 180 / (float)Math.PI);
                // CloseFigure joins the arc's ends with a straight line, which forms the chord.
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawArc(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float s = adjustValues[0].AngleValue * (float)Math.PI / 180; //起点
            float e = adjustValues[1].AngleValue * (float)Math.PI / 180; //结束点
            using (var path = new Gdi.GraphicsPath())
            {
                //arcRect 画圆椭圆的矩形
                //startAngle 起点
                //sweepAngle 圆心角
                path.StartFigure();
                // Same arc as the chord but left open, so only the curved segment is stroked.
                path.AddArc(rect.X, rect.Y, rect.Width, rect.Height, s * 180 / (float)Math.PI, (e - s) * 180 / (float)Math.PI);
                g.DrawPath(pen, path);
            }
        }

        public void DrawDoubleBracket(Gdi.Graphics graphics, AdjustValue[] adjustValues, Gdi.RectangleF rect)
        {
            // Places a left bracket at the left edge and a right bracket at the right edge, each
            // as wide as the corner radius, in one path. It strokes with Gdi.Pens.Black and reads
            // the radius from the array argument, not from the field.
            float adjustedRadius = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            var graphicsPath = new Gdi.GraphicsPath();
            DrawLeftBracketPath(graphicsPath, adjustedRadius, new Gdi.RectangleF(rect.X, rect.Y, adjustedRadius, rect.Height));
            DrawRightBracketPath(graphicsPath, adjustedRadius, new Gdi.RectangleF(rect.Right - adjustedRadius, rect.Y, adjustedRadius, rect.Height));
            graphics.DrawPath(Gdi.Pens.Black, graphicsPath);
        }

        /// <summary>
        /// Appends an open left bracket to an existing path. Each corner is a Bézier whose first
        /// control point is the corner itself and whose second matches its end, curving over radius
        /// vertically and over the full rect width horizontally.
        /// </summary>
        private void DrawLeftBracketPath(Gdi.GraphicsPath path, float radius, Gdi.RectangleF rect)
        {
            path.StartFigure();
            // A zero-length line at the top-right starts the new figure there, so the first curve
            // begins at the bracket's upper tip.
            path.AddLine(rect.Right, rect.Y, rect.Right, rect.Y);
            path.AddBezier(rect.Right, rect.Y, rect.X, rect.Y, rect.X, rect.Y + radius, rect.X, rect.Y + radius);
            path.AddLine(rect.X, rect.Y + radius, rect.X, rect.Bottom - radius);
            path.AddBezier(rect.X, rect.Bottom - radius, rect.X, rect.Bottom, rect.Right, rect.Bottom, rect.Right, rect.Bottom);
        }

        public void DrawLeftBracket(Gdi.Graphics graphics, Gdi.Pen pen, List<AdjustValue> adjustValues, Gdi.RectangleF rect)
        {
            // Corner height as a fraction of the shorter side; the bracket spans the rect's whole
            // width.
            float adjustedRadius = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            var graphicsPath = new Gdi.GraphicsPath();
            DrawLeftBracketPath(graphicsPath, adjustedRadius, rect);
            graphics.DrawPath(pen, graphicsPath);
        }

        /// <summary>
        /// Mirror of DrawLeftBracketPath: it starts at the top-left and its vertical stroke runs
        /// along the right edge.
        /// </summary>
        private void DrawRightBracketPath(Gdi.GraphicsPath path, float radius, Gdi.RectangleF rect)
        {
            path.StartFigure();
            path.AddLine(rect.X, rect.Y, rect.X, rect.Y);
            path.AddBezier(rect.X, rect.Y, rect.Right, rect.Y, rect.Right, rect.Y + radius, rect.Right, rect.Y + radius);
            path.AddLine(rect.Right, rect.Y + radius, rect.Right, rect.Bottom - radius);
            path.AddBezier(rect.Right, rect.Bottom - radius, rect.Right, rect.Bottom, rect.X, rect.Bottom, rect.X, rect.Bottom);
        }

        public void DrawRightBracket(Gdi.Graphics graphics, Gdi.Pen pen, List<AdjustValue> adjustValues, Gdi.RectangleF rect)
        {
            float adjustedRadius = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            var graphicsPath = new Gdi.GraphicsPath();
            DrawRightBracketPath(graphicsPath, adjustedRadius, rect);
            graphics.DrawPath(pen, graphicsPath);
        }

        private void DrawLeftBrace(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // skew1, twice the adjusted size, is used as the arc radius, and each arc box is
            // 2·skew1 wide. Straight runs connect the top hook, the pointed middle at the left
            // edge and the bottom hook.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            float skew1 = skew * 2;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.Right - skew, rect.Y, rect.CenterX(), rect.Y);
                path.AddArc(rect.CenterX() - skew1, rect.Y, skew1 * 2, skew1 * 2, -90, 90);
                path.AddLine(rect.CenterX() - skew1, rect.Y + skew1, rect.CenterX() - skew1, rect.CenterY() - skew1);
                path.AddArc(rect.X, rect.CenterY() - skew1, skew1 * 2, skew1 * 2, 180, -90);
                path.AddArc(rect.X, rect.CenterY(), skew1 * 2, skew1 * 2, 90, -90);
                path.AddLine(rect.CenterX() - skew1, rect.CenterY() + skew1, rect.CenterX() - skew1, rect.Bottom - skew1);
                path.AddArc(rect.CenterX() - skew1, rect.Bottom - skew1 * 2, skew1 * 2, skew1 * 2, 180, 90);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.Right - skew, rect.Bottom);
                g.DrawPath(pen, path);
            }
        }

        private void DrawRightBrace(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Mirror of the left brace, with the middle point on the right edge; the top and
            // bottom runs start skew in from the left.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            float skew1 = skew * 2;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + skew, rect.Y, rect.CenterX(), rect.Y);
                path.AddArc(rect.CenterX(), rect.Y, skew1 * 2, skew1 * 2, -90, -90);
                path.AddLine(rect.CenterX() + skew1, rect.Y + skew1, rect.CenterX() + skew1, rect.CenterY() - skew1);
                path.AddArc(rect.Right - skew1 * 2, rect.CenterY() - skew1, skew1 * 2, skew1 * 2, 0, 90);
                path.AddArc(rect.Right - skew1 * 2, rect.CenterY(), skew1 * 2, skew1 * 2, -90, 90);
                path.AddLine(rect.CenterX() + skew1, rect.CenterY() + skew1, rect.CenterX() + skew1, rect.Bottom - skew1);
                path.AddArc(rect.CenterX(), rect.Bottom - skew1 * 2, skew1 * 2, skew1 * 2, 0, 90);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.X + skew, rect.Bottom);
                g.DrawPath(pen, path);
            }
        }

        private void DrawDoubleBracket(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Draws two open, chamfered left-bracket outlines. The second is inset by skew1, which
            // is 1.5·skew, on its left, top and bottom, and its horizontal runs are shortened by
            // skew1 on the right.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            float skew1 = skew * 1.5f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.Right - skew, rect.Y, rect.X + skew, rect.Y);
                path.AddLine(rect.X + skew, rect.Y, rect.X, rect.Y + skew);
                path.AddLine(rect.X, rect.Y + skew, rect.X, rect.Bottom - skew);
                path.AddLine(rect.X, rect.Bottom - skew, rect.X + skew, rect.Bottom);
                path.AddLine(rect.X + skew, rect.Bottom, rect.Right - skew, rect.Bottom);
                path.StartFigure();
                path.AddLine(rect.Right - skew - skew1, rect.Y + skew1, rect.X + skew + skew1, rect.Y + skew1);
                path.AddLine(rect.X + skew + skew1, rect.Y + skew1, rect.X + skew1, rect.Y + skew + skew1);
                path.AddLine(rect.X + skew1, rect.Y + skew + skew1, rect.X + skew1, rect.Bottom - skew - skew1);
                path.AddLine(rect.X + skew1, rect.Bottom - skew - skew1, rect.X + skew + skew1, rect.Bottom - skew1);
                path.AddLine(rect.X + skew + skew1, rect.Bottom - skew1, rect.Right - skew - skew1, rect.Bottom - skew1);
                g.DrawPath(pen, path);
            }
        }

        private void DrawDoubleBrace(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The half-width gap is twice the adjusted size. Each brace gets half the width minus
            // that gap, so the two braces are 4·(min·adj) apart around the vertical center.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000 * 2;
            using (var path = new Gdi.GraphicsPath())
            {
                DrawLeftBrace(g, pen, new Gdi.RectangleF(rect.X, rect.Y, rect.Width / 2 - skew, rect.Height));
                DrawRightBrace(g, pen, new Gdi.RectangleF(rect.CenterX() + skew, rect.Y, rect.Width / 2 - skew, rect.Height));
            }
        }

        private void DrawPyramid(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx, dy and dyy come from three adjust values, so this builder needs at least twelve
            // data entries. The apex is at (X + dyy, Y) and the hidden back corner at (X + dx,
            // Bottom − dy).
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            float dyy = rect.Width * adjustValues[2].RawValue / 100000;
            Gdi.Pen penWhite = new Gdi.Pen(Gdi.Color.Black, 1);
            Gdi.Pen penDash = new Gdi.Pen(Gdi.Color.Black, 1);
            penDash.DashPattern = new float[] { 10, 4 };
            using (var path = new Gdi.GraphicsPath())
            {
                // Dashed hidden edges from the apex and from the back corner to the right base
                // point and the front-left corner.
                path.AddLine(rect.X + dyy, rect.Y, rect.X + dx, rect.Bottom - dy); //中间的线
                path.AddLine(rect.X + dx, rect.Bottom - dy, rect.Right, rect.Bottom - dy);
                path.StartFigure();
                path.AddLine(rect.X + dx, rect.Bottom - dy, rect.X, rect.Bottom);
                g.DrawPath(penDash, path);
            }
            using (var path = new Gdi.GraphicsPath())
            {
                // Two solid visible faces, each a closed chain back to the apex: the front face
                // down to (X, Bottom) and (Right − dx, Bottom), then the right face through
                // (Right, Bottom − dy).
                path.AddLine(rect.X + dyy, rect.Y, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.Right - dx, rect.Bottom);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.X + dyy, rect.Y);
                path.StartFigure();
                path.AddLine(rect.X + dyy, rect.Y, rect.Right, rect.Bottom - dy);
                path.AddLine(rect.Right, rect.Bottom - dy, rect.Right - dx, rect.Bottom);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.X + dyy, rect.Y);
                g.DrawPath(penWhite, path);
            }
            penWhite.Dispose();
            penDash.Dispose();
        }

        private void DrawTetrahedron(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Same three adjust values as the pyramid. The hidden vertex at (X + dx, Bottom − dy)
            // is joined by dashed lines to the apex and both base corners.
            float dx = rect.Width * adjustValues[0].RawValue / 100000;
            float dy = rect.Height * adjustValues[1].RawValue / 100000;
            float dyy = rect.Width * adjustValues[2].RawValue / 100000;
            Gdi.Pen penWhite = new Gdi.Pen(Gdi.Color.Black, 1);
            Gdi.Pen penDash = new Gdi.Pen(Gdi.Color.Black, 1);
            penDash.DashPattern = new float[] { 10, 4 };
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddLine(rect.X + dyy, rect.Y, rect.X + dx, rect.Bottom - dy); //中间的线
                path.AddLine(rect.X + dx, rect.Bottom - dy, rect.Right, rect.Bottom);
                path.StartFigure();
                path.AddLine(rect.X + dx, rect.Bottom - dy, rect.X, rect.Bottom);
                g.DrawPath(penDash, path);
            }
            using (var path = new Gdi.GraphicsPath())
            {
                // The visible outline is one triangle from the apex to the two bottom corners.
                path.AddLine(rect.X + dyy, rect.Y, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X + dyy, rect.Y);
                g.DrawPath(penWhite, path);
            }
            penWhite.Dispose();
            penDash.Dispose();
        }

        private void DrawCone(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Height of the base ellipse, taken from the width.
            float skew = rect.Width * adjustValues[0].RawValue / 100000;
            Gdi.Pen penWhite = new Gdi.Pen(Gdi.Color.Black, 1);
            Gdi.Pen penDash = new Gdi.Pen(Gdi.Color.Black, 1);
            penDash.DashPattern = new float[] { 10, 4 };
            using (var path = new Gdi.GraphicsPath())
            {
                // The upper half of the base ellipse is dashed as hidden; the lower half is solid.
                path.AddArc(rect.X, rect.Bottom - skew, rect.Width, skew, 180, 180);
                g.DrawPath(penDash, path);
            }
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddArc(rect.X, rect.Bottom - skew, rect.Width, skew, 0, 180);
                // The sides run from the ellipse's left and right ends, at half its height above
                // the bottom, to the apex at the top center.
                path.AddLine(rect.X, rect.Bottom - skew / 2, rect.X + rect.Width / 2, rect.Y);
                path.AddLine(rect.X + rect.Width / 2, rect.Y, rect.Right, rect.Bottom - skew / 2);
                g.DrawPath(penWhite, path);
            }
            penWhite.Dispose();
            penDash.Dispose();
        }

        private void DrawClouds(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The four bumps are arcs with radius a sixth of the shorter side, placed at fixed
            // offsets. CloseFigure joins the last bump back to the first; no adjust value is read.
            float skew = Math.Min(rect.Width, rect.Height) / 6;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddArc(rect.X, rect.CenterY() - skew, skew * 2, skew * 2, 90, 180);
                path.AddArc(rect.X + skew, rect.CenterY() - skew * 2, skew * 2, skew * 2, 180, -180);
                path.AddArc(rect.CenterX(), rect.CenterY() - skew * 1.5f, skew * 2, skew * 2, 180, -180);
                path.AddArc(rect.Right - skew * 3, rect.CenterY() - skew, skew * 2, skew * 2, 90, -180);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawCross(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Bar thickness from the shorter side. The two full-length rectangles are added
            // separately, so their crossing lines are stroked too.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.CenterY() - skew / 2, rect.Width, skew));
                path.AddRectangle(new Gdi.RectangleF(rect.CenterX() - skew / 2, rect.Y, skew, rect.Height));
                g.DrawPath(pen, path);
            }
        }

        private void DrawProcessFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // A plain rectangle path over the whole rect.
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.Y, rect.Width, rect.Height));
                g.DrawPath(pen, path);
            }
        }

        private void DrawDecisionFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // 绘制菱形
                path.AddLine(rect.CenterX(), rect.Y, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.CenterX(), rect.Bottom);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.CenterX(), rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// The top edge starts dx in from the left and the bottom edge ends dx short of the
        /// right, so the vertices stay inside the rect.
        /// </summary>
        private void DrawDataFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The horizontal offset is fixed at a fifth of the width; no adjust value is read.
            float dx = rect.Width * 0.2f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // 绘制梯形
                path.AddLine(rect.X + dx, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.Right - dx, rect.Bottom);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X + dx, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawPredefinedProcessFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float dx = rect.Width * 0.1f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.Y, rect.Width, rect.Height));
                path.StartFigure();
                path.AddLine(rect.X + dx, rect.Y, rect.X + dx, rect.Bottom);
                path.StartFigure();
                path.AddLine(rect.Right - dx, rect.Y, rect.Right - dx, rect.Bottom);
                g.DrawPath(pen, path);
            }
        }

        private void DrawInternalStorageFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float dx = rect.Width * 0.1f;
            float dy = rect.Height * 0.1f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.Y, rect.Width, rect.Height));
                path.StartFigure();
                path.AddLine(rect.X, rect.Y + dy, rect.Right, rect.Y + dy);
                path.StartFigure();
                path.AddLine(rect.X + dx, rect.Y, rect.X + dx, rect.Bottom);
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Returns rect.Bottom − dy, the y where the right edge ends and the wavy bottom begins, so
        /// DrawMultiDocumentFlow can align the back pages with it.
        /// </summary>
        private float DrawDocumentFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float dy = rect.Height * 0.22f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom - dy);
                // The wave runs from the lower-right end of the right edge to the left edge at
                // dy/2 above the bottom. CloseFigure then draws the left edge back up to the
                // top-left.
                path.AddBezier(rect.Right, rect.Bottom - dy, rect.X + rect.Width / 2, rect.Bottom - dy, rect.X + rect.Width / 2, rect.Bottom, rect.X, rect.Bottom - dy / 2);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
            return rect.Bottom - dy;
        }

        private void DrawMultiDocumentFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The front page is shifted down by 2·dy and narrowed by 2·dx. Two back pages each
            // step up by dy and right by dx, and their right edges stop dy and 2·dy above the
            // front page's wave. Worked example: a 100×100 rect at the origin gives pdf 82.4.
            float dy = rect.Height * 0.1f;
            float dx = rect.Width * 0.1f;
            float pdf = DrawDocumentFlow(g, pen, new Gdi.RectangleF(rect.X, rect.Y + 2 * dy, rect.Width - 2 * dx, rect.Height - 2 * dy));
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                path.AddLine(rect.X + dx, rect.Y + 2 * dy, rect.X + dx, rect.Y + dy);
                path.AddLine(rect.X + dx, rect.Y + dy, rect.Right - dx, rect.Y + dy);
                path.AddLine(rect.Right - dx, rect.Y + dy, rect.Right - dx, pdf - dy);
                path.AddLine(rect.Right - dx, pdf - dy, rect.Right - 2 * dx, pdf - dy);
                path.AddLine(rect.Right - 2 * dx, pdf - dy, rect.Right - 2 * dx, rect.Y + 2 * dy);
                path.AddLine(rect.Right - 2 * dx, rect.Y + 2 * dy, rect.X + dx, rect.Y + 2 * dy);

                path.StartFigure();
                path.AddLine(rect.X + 2 * dx, rect.Y + dy, rect.X + 2 * dx, rect.Y);
                path.AddLine(rect.X + 2 * dx, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.Right, pdf - 2 * dy);
                path.AddLine(rect.Right, pdf - 2 * dy, rect.Right - dx, pdf - 2 * dy);
                path.AddLine(rect.Right - dx, pdf - 2 * dy, rect.Right - dx, rect.Y + dy);
                path.AddLine(rect.Right - dx, rect.Y + dy, rect.X + 2 * dx, rect.Y + dy);

                g.DrawPath(pen, path);
            }
        }

        private void DrawTerminatorFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // The rounded ends are half-circles with diameter equal to the height, so the
                // straight top and bottom run Height/2 in from each side.
                float dx = rect.Height / 2;
                path.StartFigure();
                path.AddArc(rect.X, rect.Y, rect.Height, rect.Height, 90, 180);
                path.AddLine(rect.X + dx, rect.Y, rect.Right - dx, rect.Y);
                path.AddArc(rect.Right - rect.Height, rect.Y, rect.Height, rect.Height, 270, 180);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.X + dx, rect.Bottom);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawPreparationFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // The side points are inset horizontally by 30 % of the height, so the slant
                // depends on the height, not the width.
                float dx = rect.Height * 0.3f;
                path.StartFigure();
                path.AddLine(rect.X + dx, rect.Y, rect.Right - dx, rect.Y);
                path.AddLine(rect.Right - dx, rect.Y, rect.Right, rect.CenterY());
                path.AddLine(rect.Right, rect.CenterY(), rect.Right - dx, rect.Bottom);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.X + dx, rect.Bottom);
                path.AddLine(rect.X + dx, rect.Bottom, rect.X, rect.CenterY());
                path.AddLine(rect.X, rect.CenterY(), rect.X + dx, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawManualInputFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // The top edge slants from 20 % of the height below the top-left up to the
                // top-right corner.
                float dx = rect.Height * 0.2f;
                path.StartFigure();
                path.AddLine(rect.X, rect.Y + dx, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y + dx);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawManualOperationFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // Inverted trapezoid: the bottom edge is inset by a fifth of the width on each
                // side.
                float dx = rect.Width * 0.2f;
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.Right - dx, rect.Bottom);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.X + dx, rect.Bottom);
                path.AddLine(rect.X + dx, rect.Bottom, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawConnectorFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // Ellipse path filling the rect, used for the flowchart connector.
                path.AddEllipse(rect.X, rect.Y, rect.Width, rect.Height);
                g.DrawPath(pen, path);
            }
        }

        private void DrawCardFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // The top-left corner is cut by 20 % of the height, equally in x and y.
                float dx = rect.Height * 0.2f;
                path.StartFigure();
                path.AddLine(rect.X, rect.Y + dx, rect.X + dx, rect.Y);
                path.AddLine(rect.X + dx, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X, rect.Y + dx);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawPunchedTapeFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // The top and bottom edges are waves made of two half-ellipses, each half the width
            // and dy tall, so the wave amplitude is dy/2.
            float dy = rect.Height * 0.2f;
            using (var path = new Gdi.GraphicsPath())
            {
                // The first half bows downward (negative sweep from 180°) and the second upward,
                // forming one S. The bottom repeats the pattern from right to left.
                path.AddArc(rect.X, rect.Y, rect.Width / 2, dy, 180, -180);
                path.AddArc(rect.X + rect.Width / 2, rect.Y, rect.Width / 2, dy, 180, 180);
                path.AddLine(rect.Right, rect.Y + dy / 2, rect.Right, rect.Bottom - dy / 2);
                path.AddArc(rect.X + rect.Width / 2, rect.Bottom - dy, rect.Width / 2, dy, 0, -180);
                path.AddArc(rect.X + 0 * rect.Width / 4f, rect.Bottom - dy, rect.Width / 2, dy, 0, 180);
                path.AddLine(rect.X, rect.Bottom - dy / 2, rect.X, rect.Y + dy / 2);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawSwimmingJunctionFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {

            // The first line runs from (0,0) to the bottom-right corner. Draw centers the rect on
            // the origin, so (0,0) is the rect center and this is the main diagonal; the second
            // line is the anti-diagonal.
            float[] xLine = GetLineEquation(new Gdi.PointF(0, 0), new Gdi.PointF(rect.Right, rect.Bottom));
            float[] yLine = GetLineEquation(new Gdi.PointF(rect.Right, rect.Y), new Gdi.PointF(rect.X, rect.Bottom));
            // Uses the variant that returns null instead of an empty array when a line misses,
            // hence the null checks below.
            Gdi.PointF[] xPoints = GetLineEllipseIntersect(xLine, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, rect.Width / 2, rect.Height / 2);
            Gdi.PointF[] yPoints = GetLineEllipseIntersect(yLine, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, rect.Width / 2, rect.Height / 2);
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddEllipse(rect);
                // Each diagonal is drawn as a chord between its two hits on the ellipse, inside a
                // new figure so it does not join the ellipse outline.
                if (xPoints != null && xPoints.Length == 2)
                {
                    path.StartFigure();
                    path.AddLine(xPoints[0].X, xPoints[0].Y, xPoints[1].X, xPoints[1].Y);
                }
                if (yPoints != null && yPoints.Length == 2)
                {
                    path.StartFigure();
                    path.AddLine(yPoints[0].X, yPoints[0].Y, yPoints[1].X, yPoints[1].Y);
                }
                g.DrawPath(pen, path);
            }
        }

        private void DrawOrFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // Ellipse plus a vertical and a horizontal line through the center, each in its
                // own figure.
                path.AddEllipse(rect);
                path.StartFigure();
                path.AddLine(rect.X + rect.Width / 2, rect.Y, rect.X + rect.Width / 2, rect.Bottom);
                path.StartFigure();
                path.AddLine(rect.X, rect.Y + rect.Height / 2, rect.Right, rect.Y + rect.Height / 2);
                g.DrawPath(pen, path);
            }
        }

        private void DrawCollateFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // Hourglass: two triangles meeting at the rect center, traced as one closed figure
                // through the four corners.
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                path.AddLine(rect.X + rect.Width / 2, rect.Y + rect.Height / 2, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X, rect.Bottom);
                path.AddLine(rect.X, rect.Bottom, rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                path.AddLine(rect.X + rect.Width / 2, rect.Y + rect.Height / 2, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawSortFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // A diamond split by a horizontal line; the path crosses that middle line twice
                // and is left open.
                path.StartFigure();
                path.AddLine(rect.X, rect.Y + rect.Height / 2, rect.X + rect.Width / 2, rect.Y);
                path.AddLine(rect.X + rect.Width / 2, rect.Y, rect.Right, rect.Y + rect.Height / 2);
                path.AddLine(rect.Right, rect.Y + rect.Height / 2, rect.X, rect.Y + rect.Height / 2);
                path.AddLine(rect.X, rect.Y + rect.Height / 2, rect.X + rect.Width / 2, rect.Bottom);
                path.AddLine(rect.X + rect.Width / 2, rect.Bottom, rect.Right, rect.Y + rect.Height / 2);
                path.AddLine(rect.Right, rect.Y + rect.Height / 2, rect.X, rect.Y + rect.Height / 2);
                g.DrawPath(pen, path);
            }
        }

        private void DrawMergeFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // Downward triangle with its base along the top edge and its apex at the bottom
                // center.
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.CenterX(), rect.Bottom);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawStoredDataFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // dx is a fixed fraction of the width. The right side is a Bézier whose controls lie
            // dx inside the right edge, so it curves inward; the left side's controls lie on the
            // left edge, so it curves outward.
            float dx = rect.Width * 0.1699f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddLine(rect.X + dx, rect.Y, rect.Right - dx, rect.Y);
                path.AddBezier(rect.Right, rect.Y, rect.Right - dx, rect.Y, rect.Right - dx, rect.Bottom, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X + dx, rect.Bottom);
                path.AddBezier(rect.X + dx, rect.Bottom, rect.X, rect.Bottom, rect.X, rect.Y, rect.X + dx, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawSequentialAccessStorageFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // a is the angle whose sine is 1 − 2·dy/H. On the inscribed ellipse's parametric form
            // that angle gives the point dy above the bottom, and dx is its x. Worked example: H =
            // 100 gives dy 16.99 and a ≈ 41.3°.
            float dy = rect.Height * 0.1699f;
            float a = (float)Math.Asin((1 - 2 * dy / rect.Height));
            float dx = rect.X + rect.Width / 2 + rect.Width * (float)Math.Cos(a) / 2;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // The tail runs from the ellipse at height Bottom − dy to the right edge, down to
                // the bottom, then left to the bottom center.
                path.AddLine(dx, rect.Bottom - dy, rect.Right, rect.Bottom - dy);
                path.AddLine(rect.Right, rect.Bottom - dy, rect.Right, rect.Bottom);
                path.AddLine(rect.Right, rect.Bottom, rect.X + rect.Width / 2, rect.Bottom);
                var r = new Gdi.RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
                // The arc starts at 90°, the bottom center where the tail ended, and sweeps 270°
                // plus a. It ends back near the tail's start.
                path.AddArc(r, 90, (float)(270 + a * 180 / Math.PI));
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawMagneticDiskFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Cap height 2·dy, with dy a fixed fraction of the height.
            float dy = rect.Height * 0.1679f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.StartFigure();
                // Outline: right side, lower half of the bottom cap, left side, upper half of the
                // top cap. The full top ellipse is then drawn separately.
                path.AddLine(rect.Right, rect.Y + dy, rect.Right, rect.Bottom - dy);
                var rc = new Gdi.RectangleF(rect.X, rect.Bottom - 2 * dy, rect.Width, 2 * dy);
                path.AddArc(rc, 0, 180);
                path.AddLine(rect.X, rect.Bottom - dy, rect.X, rect.Y + dy);
                var rt = new Gdi.RectangleF(rect.X, rect.Y, rect.Width, 2 * dy);
                path.AddArc(rt, 180, 180);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
                g.DrawEllipse(pen, rt);
            }
        }

        private void DrawDirectAccessStorageFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // Horizontal cylinder. dx is half the cap width, and the right cap's box ends at
                // the right edge.
                float dx = rect.Width * 0.1679f;
                var rc = new Gdi.RectangleF(rect.Right - 2 * dx, rect.Y, 2 * dx, rect.Height);
                path.AddArc(rc, 270, 180);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.X, rect.Bottom);
                // The left cap's box sits just outside the rect, ending at rect.X, so the left
                // bulge extends beyond the rect's left edge.
                var rr = new Gdi.RectangleF(rect.X - 2 * dx, rect.Y, 2 * dx, rect.Height);
                path.AddArc(rr, 90, 180);
                path.AddLine(rect.X - dx, rect.Y, rect.Right - dx, rect.Y);
                g.DrawPath(pen, path);
                // The left half of the right cap is drawn in a second path as the visible rim of
                // the end face.
                Gdi.GraphicsPath path2 = new Gdi.GraphicsPath();
                path2.StartFigure();
                path2.AddArc(rc, 90, 180);
                g.DrawPath(pen, path2);
            }
        }

        private void DrawDisplayFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // The right end is a half-ellipse 2·dx wide. The left end is a point at the
                // vertical center, dx left of the straight edges' start.
                float dx = rect.Width * 0.1679f;
                var rc = new Gdi.RectangleF(rect.Right - 2 * dx, rect.Y, 2 * dx, rect.Height);
                path.AddArc(rc, 270, 180);
                path.AddLine(rect.Right - dx, rect.Bottom, rect.X + dx, rect.Bottom);
                path.AddLine(rect.X + dx, rect.Bottom, rect.X, rect.Y + rect.Height / 2);
                path.AddLine(rect.X, rect.Y + rect.Height / 2, rect.X + dx, rect.Y);
                path.AddLine(rect.X + dx, rect.Y, rect.Right - dx, rect.Y);
                g.DrawPath(pen, path);
            }
        }

        private void DrawDelayFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // D shape: the top edge runs to the center, the right half of the ellipse
                // inscribed in the whole rect curves down, and the bottom edge returns to X.
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.X + rect.Width / 2, rect.Y);
                var rc = new Gdi.RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
                path.AddArc(rc, 270, 180);
                path.AddLine(rect.X + rect.Width / 2, rect.Bottom, rect.X, rect.Bottom);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawAlternateProcessFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // A fixed RawValue of 20000 makes the corner radius 20 % of the shorter side. This
            // overrides the shape's own adjust values.
            DrawRoundRect(g, pen, new List<AdjustValue>() { new AdjustValue() { RawValue = 20000 } }, rect);
        }

        private void DrawOffpageConnectorFlow(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            using (var path = new Gdi.GraphicsPath())
            {
                // The sides come down to 30 % of the height above the bottom, then slant to a
                // point at the bottom center.
                path.StartFigure();
                path.AddLine(rect.X, rect.Y, rect.Right, rect.Y);
                path.AddLine(rect.Right, rect.Y, rect.Right, rect.Bottom - rect.Height * 0.3f);
                path.AddLine(rect.Right, rect.Bottom - rect.Height * 0.3f, rect.CenterX(), rect.Bottom);
                path.AddLine(rect.CenterX(), rect.Bottom, rect.X, rect.Bottom - rect.Height * 0.3f);
                path.AddLine(rect.X, rect.Bottom - rect.Height * 0.3f, rect.X, rect.Y);
                path.CloseFigure(); // 闭合形状
                g.DrawPath(pen, path);
            }
        }

        private void DrawPlusSign(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Same construction as DrawCross: two full-length bars of thickness skew whose
            // crossing lines are also stroked.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.CenterY() - skew / 2, rect.Width, skew));
                path.AddRectangle(new Gdi.RectangleF(rect.CenterX() - skew / 2, rect.Y, skew, rect.Height));
                g.DrawPath(pen, path);
            }
        }

        private void DrawMinusSign(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // One horizontal bar of thickness skew across the full width, centered vertically.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.CenterY() - skew / 2, rect.Width, skew));
                g.DrawPath(pen, path);
            }
        }

        private void DrawMultiplicationSign(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            // a and b are half of skew resolved along 45°. Each polygon offsets the end points of
            // one diagonal by (±a, ∓b), making a bar about skew wide for square rects. The bars
            // extend slightly past the rect corners.
            double a2 = Math.PI / 4;
            using (var path = new Gdi.GraphicsPath())
            {
                float a = (float)(skew * Math.Cos(a2) / 2), b = (float)(skew * Math.Sin(a2) / 2);
                path.AddPolygon(new Gdi.PointF[] { new Gdi.PointF(rect.X - a, rect.Y + b),
                                new Gdi.PointF(rect.X + a, rect.Y - b),
                                new Gdi.PointF(rect.Right + a, rect.Bottom - b),
                                new Gdi.PointF(rect.Right - a, rect.Bottom + b) });
                path.AddPolygon(new Gdi.PointF[] { new Gdi.PointF(rect.Right - a, rect.Y + b),
                                new Gdi.PointF(rect.Right + a, rect.Y - b),
                                new Gdi.PointF(rect.X + a, rect.Bottom - b),
                                new Gdi.PointF(rect.X - a, rect.Bottom + b) });
                g.DrawPath(pen, path);
            }
        }

        private void DrawDivisionSign(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            // The dots are circles of radius skew, centered a quarter of the height above and
            // below the center. The bar is skew thick.
            float rad = skew;
            float r2 = rect.Height / 4;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.CenterY() - skew / 2, rect.Width, skew));
                path.AddEllipse(rect.CenterX() - rad, rect.CenterY() - r2 - rad, rad * 2, rad * 2);
                path.AddEllipse(rect.CenterX() - rad, rect.CenterY() + r2 - rad, rad * 2, rad * 2);
                g.DrawPath(pen, path);
            }
        }

        private void DrawEqualsSign(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            // The two bars, each skew thick, are separated by a gap of skew1 = 1.5·skew centered
            // on CenterY. Worked example: skew 10 puts the bars from −17.5 to −7.5 and from 7.5 to
            // 17.5 around the center.
            float skew1 = skew * 1.5f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.CenterY() - skew1 / 2 - skew, rect.Width, skew));
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.CenterY() + skew1 / 2, rect.Width, skew));
                g.DrawPath(pen, path);
            }
        }

        private void DrawNotEqualsSign(Gdi.Graphics g, Gdi.Pen pen, Gdi.RectangleF rect)
        {
            // Same two bars as the equals sign, plus a slash polygon from a quarter width in at
            // the top to a quarter width in from the right at the bottom.
            float skew = Math.Min(rect.Width, rect.Height) * adjustValues[0].RawValue / 100000;
            float skew1 = skew * 1.5f;
            using (var path = new Gdi.GraphicsPath())
            {
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.CenterY() - skew1 / 2 - skew, rect.Width, skew));
                path.AddRectangle(new Gdi.RectangleF(rect.X, rect.CenterY() + skew1 / 2, rect.Width, skew));
                // The slash's end points are offset by half of skew resolved along 30°, which sets
                // the slash's apparent thickness.
                double a2 = Math.PI / 6;
                float a = (float)(skew * Math.Cos(a2) / 2), b = (float)(skew * Math.Sin(a2) / 2);
                path.AddPolygon(new Gdi.PointF[] { new Gdi.PointF(rect.X + rect.Width / 4 - a, rect.Y + b),
                                new Gdi.PointF(rect.X + rect.Width / 4 + a, rect.Y - b),
                                new Gdi.PointF(rect.Right - rect.Width / 4 + a, rect.Bottom - b),
                                new Gdi.PointF(rect.Right - rect.Width / 4 - a, rect.Bottom + b) });
                g.DrawPath(pen, path);
            }
        }

        #endregion

        #region Common Computes

        /// <summary>
        /// Returns a line parallel to the given one through (x, y): A and B are kept and C is
        /// recomputed as −Ax − By. The input is cloned first so the caller's array stays unchanged.
        /// </summary>
        private float[] GetParallelLine(float[] line,  float x, float y)
        {
            float[] newLine = (float[])line.Clone();
            newLine[2] = -x * newLine[0] - y * newLine[1];
            return newLine;
        }

        private float GetLineX(float[] line, float y)
        {
            // Solves Ax + By + C = 0 for x at the given y. A horizontal line (A = 0) divides by
            // zero and yields an infinite or NaN value.
            return -line[2] / line[0] - line[1] * y / line[0];
        }

        private float GetLineY(float[] line, float x)
        {
            // Solves Ax + By + C = 0 for y at the given x. A vertical line (B = 0) divides by
            // zero.
            return -line[2] / line[1] - line[0] * x / line[1];
        }

        /// <summary>
        /// Builds the line through two points as {dy, −dx, dx·y0 − dy·x0}, which satisfies Ax + By
        /// + C = 0 at both points. Worked example: (0,0) and (2,2) give {2, −2, 0}, that is, x = y.
        /// Equal points give {0, 0, 0}.
        /// </summary>
        private float[] GetLineEquation(Gdi.PointF p0, Gdi.PointF p1)
        {
            float A = p1.X - p0.X;
            float B = p1.Y - p0.Y;
            float C = A * p0.Y - B * p0.X;
            return new float[] { B, -A, C };
        }

        /// <summary>
        /// Same algebra as GetLineEllipseIntersection. The difference is the miss case: this
        /// variant returns null rather than an empty array when the line misses or is degenerate,
        /// so callers must check for null before reading Length.
        /// </summary>
        private Gdi.PointF[] GetLineEllipseIntersect(float[] line, float cx, float cy, float a, float b)
        {
            float x, y, x1, y1, A, B, C;
            if (line[1] == 0)
            {
                if (line[0] == 0) return null;
                float x0 = -line[2] / line[0];
                float temp = 1 - (x0 - cx) * (x0 - cx) / (a * a);
                if (temp < 0) return null;
                // The vertical-line roots are written as ±√temp·b around cy, which equals the
                // other method's √(temp·b²).
                y = (float)(Math.Sqrt(temp) * b) + cy;
                y1 = -(float)(Math.Sqrt(temp) * b) + cy;
                if (temp == 0)
                    return new Gdi.PointF[] { new Gdi.PointF(x0, y) };
                else
                    return new Gdi.PointF[] { new Gdi.PointF(x0, y), new Gdi.PointF(x0, y1) };
            }
            A = -line[0] / line[1];
            B = -line[2] / line[1];
            C = A * cx + B - cy;
            float temp1 = b * b + a * a * A * A;
            float temp2 = A * C * a * a;
            float temp3 = (C * C - b * b) * a * a;
            float temp4 = temp2 * temp2 - temp1 * temp3;
            // The miss and tangent tests use exact comparisons with zero, as in the other method.
            if (temp4 < 0) return null;
            if (temp4 == 0)
            {
                x = -temp2 / temp1 + cx;
                y = A * x + B;
                return new Gdi.PointF[] { new Gdi.PointF(x, y) };
            }
            temp4 = (float)Math.Sqrt(temp4);
            x = (-temp2 + temp4) / temp1 + cx;
            y = A * x + B;
            x1 = (-temp2 - temp4) / temp1 + cx;
            y1 = A * x1 + B;
            return new Gdi.PointF[] { new Gdi.PointF(x, y), new Gdi.PointF(x1, y1) };
        }
        #endregion
    }
}
