/*
 * Draws a linear dimension between two world points: a line with end ticks and, when text is
 * wanted, the measured 3D distance formatted in the current units. Both endpoints are projected to
 * screen points, and drawing is done in 2D screen space between Prepare2DGraphics and
 * End2DGraphics. If either projection fails, nothing is drawn. When the label fits, the line is
 * split around the centred text. Otherwise advanced mode draws outside arrows with the text beside
 * them, and simple mode draws plain ticks. Picking, grips, stretch and drag outlines and joining
 * all work on the two endpoints, with grip 0 as the start and grip 1 as the end.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    public class EVDimensionViewObj : EVBaseViewObject, IViewObject
    {
        private EVDimensionClass _Dimension { get { return (EVDimensionClass)Entity; } }

        /// <summary>
        /// Half-length, in screen units, of the end ticks and of each arrowhead stroke.
        /// </summary>
        float HEAD_SIZE = 4;

        /// <summary>
        /// Half-length of the perpendicular extension ticks and length of the outward leaders in
        /// advanced mode; also sets how far the label is offset from the line.
        /// </summary>
        float LINE_SIZE = 10;

        public EVDimensionViewObj(EVDimensionClass dim, IDataView viewer)
        {
            Entity = dim;
            Viewer = viewer;
        }

        public override void DrawForPicking()
        {
            if (!Layer.Frozen)
            {
                glControl.AddSelectName(this, null);

                GL.Begin(PrimitiveType.Lines);
                GL.Vertex3(glControl.WorldToVector3(_Dimension.Coords));
                GL.Vertex3(glControl.WorldToVector3(_Dimension.EndCoords));
                GL.End();
            }
        }

        public override void Draw(Galmevo.Utils.Set<ViewObjectMode> mode)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);

            // Thumbnails get the line and ticks only, never the distance text.
            DrawDimension(!mode.Contains(ViewObjectMode.Thumbnail));
        }

        public override void ShowSelection()
        {
            glControl.DrawGrip(_Dimension.Coords, Layer.Locked);
            glControl.DrawGrip(_Dimension.EndCoords, Layer.Locked);
        }

        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);

            T3DVector c0 = new T3DVector(_Dimension.Coords);
            // Only the grip being stretched moves. With gripIndex 1, for example, the outline runs
            // from the stored start to the end plus the offset.
            if (gripIndex == 0)
                c0.AddVector(offset);

            T3DVector c1 = new T3DVector(_Dimension.EndCoords);
            if (gripIndex == 1)
                c1.AddVector(offset);

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(c0));
            GL.Vertex3(glControl.WorldToVector3(c1));
            GL.End();
        }

        public override void DrawDragOutline(T3DVector offset)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);

            T3DVector c0 = new T3DVector(_Dimension.Coords);
            c0.AddVector(offset);

            T3DVector c1 = new T3DVector(_Dimension.EndCoords);
            c1.AddVector(offset);

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(c0));
            GL.Vertex3(glControl.WorldToVector3(c1));
            GL.End();
        }

        /// <summary>
        /// Grips 0 and 1 snap to the exact endpoints. Any other grip value projects the mouse onto
        /// the segment in screen space and maps the resulting parameter back onto the world
        /// segment. The method reports a join in every case.
        /// </summary>
        public override bool Join(int mouseX, int mouseY, int targetGrip, ref T3DVector coords)
        {
            if (targetGrip == 0)
                coords.AssignData(_Dimension.Coords);
            else if (targetGrip == 1)
                coords.AssignData(_Dimension.EndCoords);
            else
            {
                Point p0, p1;
                glControl.WorldToScreen(_Dimension.Coords.X, _Dimension.Coords.Y, _Dimension.Coords.Z, out p0);
                glControl.WorldToScreen(_Dimension.EndCoords.X, _Dimension.EndCoords.Y, _Dimension.EndCoords.Z, out p1);

                T3DVector c0 = new T3DVector(p0.X, p0.Y, 0);
                T3DVector c1 = new T3DVector(p1.X, p1.Y, 0);
                T3DVector c = new T3DVector(mouseX, mouseY, 0);
                T3DVector o = new T3DVector(0, 0, 0);

                double s;
                EVGeometricAlgor.FindClosestApproachSegment(c, c0, c1, coords, out s);

                // The screen-space parameter s is applied to the world endpoints. For example, s =
                // 0.25 gives the point a quarter of the way from Coords to EndCoords.
                coords.X = _Dimension.Coords.X + (s * (_Dimension.EndCoords.X - _Dimension.Coords.X));
                coords.Y = _Dimension.Coords.Y + (s * (_Dimension.EndCoords.Y - _Dimension.Coords.Y));
                coords.Z = _Dimension.Coords.Z + (s * (_Dimension.EndCoords.Z - _Dimension.Coords.Z));
            }

            return true;
        }

        public override bool CanJoin(int grip)
        {
            return true;
        }

        private void DrawDimension(bool tryDrawText)
        {
            // The finally block runs End2DGraphics even when a projection fails and the method
            // returns early.
            glControl.Prepare2DGraphics();
            try
            {
                Point p0;
                if (!glControl.WorldToGLScreen(_Dimension.Coords.X, _Dimension.Coords.Y, _Dimension.Coords.Z, out p0))
                    return;

                Point p1;
                if (!glControl.WorldToGLScreen(_Dimension.EndCoords.X, _Dimension.EndCoords.Y, _Dimension.EndCoords.Z, out p1))
                    return;

                if (tryDrawText)
                {
                    double d = EVGeometricAlgor.Distance3D(_Dimension.Coords, _Dimension.EndCoords);
                    string s;
                    // Net effect: metric distances are formatted with "f1", and every imperial
                    // distance, in feet-and-inches or not, with "f2".
                    if (!UnitsMgr.IsMetric && UnitsMgr.ImperialFeetAndInches)
                        s = UnitsMgr.DisplayStrWithUnits(d, UnitType.Distance, "f2");
                    else
                    {
                        string f = UnitsMgr.IsMetric ? "f1" : "f2";
                        s = UnitsMgr.DisplayStrWithUnits(d, UnitType.Distance, f);
                    }

                    DrawWithText(p0, p1, s);
                }
                else
                    DrawSimpleNoText(p0, p1);
            }
            finally
            {
                glControl.End2DGraphics();
            }
        }

        private void DrawSimpleNoText(Point p1, Point p2)
        {
            // Zero on-screen length would divide by zero below, so nothing is drawn. Example: p1 =
            // (0,0) and p2 = (100,0) give d = 100, and the tick at p2 runs from (100,4) to
            // (100,-4).
            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            if (d == 0)
                return;

            // The layer style applies only to the main line; the ticks are drawn after the reset,
            // in the default style.
            glControl.SetLineStyle(Layer.LineStyle);

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex2(p1.X, p1.Y);
            GL.Vertex2(p2.X, p2.Y);
            GL.End();

            glControl.ResetLineStyle();

            GL.Begin(PrimitiveType.Lines);

            GL.Vertex2((p2.X) - HEAD_SIZE * dy / d, p2.Y + HEAD_SIZE * dx / d);
            GL.Vertex2((p2.X) + HEAD_SIZE * dy / d, p2.Y - HEAD_SIZE * dx / d);
            GL.Vertex2((p1.X) - HEAD_SIZE * dy / d, p1.Y + HEAD_SIZE * dx / d);
            GL.Vertex2((p1.X) + HEAD_SIZE * dy / d, p1.Y - HEAD_SIZE * dx / d);

            GL.End();
        }

        private void DrawAdvanced(Point p1, Point p2, string s)
        {
            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            if (d == 0)
                return;

            // From here on, (dx, dy) is a unit direction, so the size constants below are plain
            // screen distances.
            dx /= d;
            dy /= d;

            PointF pp = new PointF((p1.X + p2.X) / 2f, (p1.Y + p2.Y) / 2f);

            GL.Begin(PrimitiveType.Lines);

            // At p1, a perpendicular tick, then a leader of length LINE_SIZE on the side away from
            // p2, then two arrowhead strokes that meet at p1 and point toward p2.
            GL.Vertex2((p1.X) - dy * LINE_SIZE, p1.Y + dx * LINE_SIZE);
            GL.Vertex2((p1.X) + dy * LINE_SIZE, p1.Y - dx * LINE_SIZE);
            GL.Vertex2((p1.X) - dx * LINE_SIZE, p1.Y - dy * LINE_SIZE);
            GL.Vertex2(p1.X, p1.Y);

            GL.Vertex2((p1.X) - dy * HEAD_SIZE - dx * HEAD_SIZE, p1.Y + dx * HEAD_SIZE - dy * HEAD_SIZE);
            GL.Vertex2(p1.X, p1.Y);
            GL.Vertex2((p1.X) + dy * HEAD_SIZE - dx * HEAD_SIZE, p1.Y - dx * HEAD_SIZE - dy * HEAD_SIZE);
            GL.Vertex2(p1.X, p1.Y);

            // Mirror of the p1 geometry: the leader extends beyond p2 and the arrowhead points
            // back toward p1.
            GL.Vertex2((p2.X) - dy * LINE_SIZE, p2.Y + dx * LINE_SIZE);
            GL.Vertex2((p2.X) + dy * LINE_SIZE, p2.Y - dx * LINE_SIZE);
            GL.Vertex2((p2.X) + dx * LINE_SIZE, p2.Y + dy * LINE_SIZE);
            GL.Vertex2(p2.X, p2.Y);

            GL.Vertex2((p2.X) + dy * HEAD_SIZE + dx * HEAD_SIZE, p2.Y - dx * HEAD_SIZE + dy * HEAD_SIZE);
            GL.Vertex2(p2.X, p2.Y);
            GL.Vertex2((p2.X) - dy * HEAD_SIZE + dx * HEAD_SIZE, p2.Y + dx * HEAD_SIZE + dy * HEAD_SIZE);
            GL.Vertex2(p2.X, p2.Y);

            GL.End();

            RectangleF ss = glControl.MeasureString(s);
            SizeF offset;

            // Placement depends on slope, with a ratio of 5 (about 11 degrees from an axis).
            // Near-vertical lines shift the text by LINE_SIZE/2 in x and half its height in y.
            // Near-horizontal lines centre it in x and shift it LINE_SIZE/2 in y. Other lines move
            // it LINE_SIZE/2 along the perpendicular (dy, -dx) and centre the box. Example: dx =
            // 1, dy = 0 falls in the near-horizontal case.
            if (Math.Abs(dy) > 5 * Math.Abs(dx))
                offset = new SizeF(LINE_SIZE / 2, ss.Height / 2);
            else if (Math.Abs(dx) > 5 * Math.Abs(dy))
                offset = new SizeF(-ss.Width / 2, -LINE_SIZE / 2);
            else
                offset = new SizeF((dy * LINE_SIZE - ss.Width) / 2, (-dx * LINE_SIZE - ss.Height) / 2);

            glControl.DrawString(s, Point.Round(pp + offset), glControl.GetColor(Layer.LayerColor));
        }

        private void DrawWithText(Point p1, Point p2, string s)
        {
            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            float d = (float)Math.Sqrt(dx * dx + dy * dy);
            if (d == 0)
                return;

            RectangleF rect = glControl.MeasureString(s);
            // The second root equals d. A label whose box diagonal is at least the line length
            // cannot fit. For example, a 60×15 box (diagonal about 61.8) falls back on a 50-pixel
            // line.
            if (Math.Sqrt(rect.Width * rect.Width + rect.Height * rect.Height) >= Math.Sqrt(dx * dx + dy * dy))
            {
                if (_Dimension.AdvancedMode)
                    DrawAdvanced(p1, p2, s);
                else
                    DrawSimpleNoText(p1, p2);
                return;
            }

            // The x start is the midpoint minus half the text width, and y is the midpoint plus
            // half the height. Each sum is rounded to an int before the integer division by 2.
            glControl.DrawString(s, new Point(Convert.ToInt32(p1.X + p2.X - rect.Width) / 2, Convert.ToInt32(p1.Y + p2.Y + rect.Height) / 2), 
                glControl.GetColor(Layer.LayerColor));

            double rx, ry;
            // (rx, ry) runs from the midpoint to where the line direction leaves the text box, so
            // the gap in the line spans the label.
            GetRectIntercepts(rect, dx, dy, out rx, out ry);

            glControl.SetLineStyle(Layer.LineStyle);

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex2(p1.X, p1.Y);
            // Here dx and dy are the full, unnormalised deltas, so p1 + 0.5·(dx, dy) is the
            // midpoint. The two segments run from each end to the box edge on its side.
            GL.Vertex2(p1.X + 0.5 * dx - rx, p1.Y + 0.5 * dy - ry);
            GL.Vertex2(p1.X + 0.5 * dx + rx, p1.Y + 0.5 * dy + ry);
            GL.Vertex2(p2.X, p2.Y);
            GL.End();

            glControl.ResetLineStyle();
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex2((p2.X) - HEAD_SIZE * dy / d, p2.Y + HEAD_SIZE * dx / d);
            GL.Vertex2((p2.X) + HEAD_SIZE * dy / d, p2.Y - HEAD_SIZE * dx / d);
            GL.Vertex2((p1.X) - HEAD_SIZE * dy / d, p1.Y + HEAD_SIZE * dx / d);
            GL.Vertex2((p1.X) + HEAD_SIZE * dy / d, p1.Y - HEAD_SIZE * dx / d);
            GL.End();
        }

        /// <summary>
        /// Finds where a ray from the box centre along (a, b) leaves the box. If the ray is steeper
        /// than the box diagonal (|b|·w &gt; |a|·h), it meets the top or bottom edge at half the
        /// height; otherwise it meets a side at half the width. The final check flips the result to
        /// point along (a, b). Example: w = 60, h = 20, (a, b) = (-100, 0) first gives (30, 0),
        /// then flips to (-30, 0).
        /// </summary>
        private void GetRectIntercepts(RectangleF rect, double a, double b, out double xx, out double yy)
        {
            if (Math.Abs(b) * rect.Width > Math.Abs(a) * rect.Height)
            {
                xx = a * rect.Height / (2 * b);
                yy = rect.Height / 2;
            }
            else
            {
                xx = rect.Width / 2;
                yy = (b * rect.Width) / (2 * a);
            }

            if (a * rect.Height < -b * rect.Width)
            {
                xx = -xx;
                yy = -yy;
            }
        }
    }
}
