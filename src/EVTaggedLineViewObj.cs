/*
 * Draws a line entity labelled with text at its midpoint, with optional perpendicular end marks,
 * and supports picking, grip editing and snapping the same way as a plain line. Picking, grips,
 * outlines and Join work on the world endpoints Coords (grip 0) and EndCoords (grip 1). Draw sets
 * the pen from the bold flag and the layer style, then DrawTaggedLine works in GL screen pixels.
 * It measures the label and, when the label fits, breaks the line around it and draws it rotated
 * to the line; otherwise it draws an unbroken line with no label.
 */
using System;
using Galmevo.Utils;
using OpenTK.Graphics.OpenGL;
using System.Drawing;

namespace Galmevo.EVLibrary
{
    public class EVTaggedLineViewObj : EVBaseViewObject, IViewObject
    {
        /// <summary>
        /// Entity is set in the constructor from a TaggedLineClass, which is what lets this cast
        /// hold.
        /// </summary>
        private TaggedLineClass _TaggedLine { get { return (TaggedLineClass)Entity; } }

        public EVTaggedLineViewObj(TaggedLineClass line, IDataView viewer)
        {
            Entity = line;
            Viewer = viewer;
        }

        public override void DrawForPicking()
        {
            // Lines on a frozen layer are left out of the pick pass.
            if( ! Layer.Frozen)
            {
                glControl.AddSelectName(this);
                GL.Begin(PrimitiveType.Lines);
                GL.Vertex3(glControl.WorldToVector3(_TaggedLine.Coords));
                GL.Vertex3(glControl.WorldToVector3(_TaggedLine.EndCoords));
                GL.End();
            }
        }

        public override void Draw(Set<ViewObjectMode> mode)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            // Bold lines are drawn two pixels wide and also get a bold label in DrawTaggedLine.
            GL.LineWidth(_TaggedLine.IsBold ? 2 : 1);
            glControl.SetLineStyle(Layer.LineStyle);
            DrawTaggedLine();
            glControl.ResetLineStyle();
        }

        public override void ShowSelection()
        {
            glControl.DrawGrip(_TaggedLine.Coords, Layer.Locked);
            glControl.DrawGrip(_TaggedLine.EndCoords, Layer.Locked);
        }

        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
            // Grip 0 moves Coords and grip 1 moves EndCoords; other indices draw the line in
            // place.
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);
            var p1 = new T3DVector(_TaggedLine.Coords);
            if(gripIndex == 0)
            {
                p1.AddVector(offset);
            }

            var p2 = new T3DVector(_TaggedLine.EndCoords);
            if(gripIndex == 1)
            {
                p2.AddVector(offset);
            }

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(p1));
            GL.Vertex3(glControl.WorldToVector3(p2));
            GL.End();
        }

        public override void DrawDragOutline(T3DVector offset)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);
            var p1 = new T3DVector(_TaggedLine.Coords);
            p1.AddVector(offset);
            var p2 = new T3DVector(_TaggedLine.EndCoords);
            p2.AddVector(offset);
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(p1));
            GL.Vertex3(glControl.WorldToVector3(p2));
            GL.End();
        }

        public override bool Join(int mouseX, int mouseY, int targetGrip, ref T3DVector coords)
        {
            if (targetGrip == 0)
                coords.AssignData(_TaggedLine.Coords);
            else if (targetGrip == 1)
                coords.AssignData(_TaggedLine.EndCoords);
            else
            { // Mid-way
                // Mid-way snapping: the mouse is matched against the screen projection of the
                // segment, and the resulting fraction u is applied to the world endpoints, so u =
                // 0.5 lands on the 3D midpoint.
                glControl.WorldToScreen(_TaggedLine.Coords.X, _TaggedLine.Coords.Y, _TaggedLine.Coords.Z, out System.Drawing.Point sp);
                glControl.WorldToScreen(_TaggedLine.EndCoords.X, _TaggedLine.EndCoords.Y, _TaggedLine.EndCoords.Z, out System.Drawing.Point ep);
                T3DVector v1 = new T3DVector(sp.X, sp.Y, 0);
                T3DVector v2 = new T3DVector(ep.X, ep.Y, 0);
                T3DVector p = new T3DVector(mouseX, mouseY, 0);
                EVGeometricAlgor.FindClosestApproachSegment(p, v1, v2, coords, out double u);
                coords.X = _TaggedLine.Coords.X + u * (_TaggedLine.EndCoords.X - _TaggedLine.Coords.X);
                coords.Y = _TaggedLine.Coords.Y + u * (_TaggedLine.EndCoords.Y - _TaggedLine.Coords.Y);
                coords.Z = _TaggedLine.Coords.Z + u * (_TaggedLine.EndCoords.Z - _TaggedLine.Coords.Z);
            }
            return true;
        }

        /// <summary>
        /// Any grip accepts a join.
        /// </summary>
        public override bool CanJoin(int grip) { return true; }

        private void DrawTaggedLine()
        {
            // Half-length in pixels of each end mark, which extends this far on both sides of the
            // line.
            float arrowSize = 4.0f;

            string lineText = _TaggedLine.DisplayText;
            // The label is measured in whatever print font is current; the bold font is only set
            // later, for drawing.
            RectangleF textSize = glControl.MeasureString(lineText);

            glControl.WorldToGLScreen(_TaggedLine.Coords.X, _TaggedLine.Coords.Y, _TaggedLine.Coords.Z, out Point startPoint);
            glControl.WorldToGLScreen(_TaggedLine.EndCoords.X, _TaggedLine.EndCoords.Y, _TaggedLine.EndCoords.Z, out Point endPoint);
            float dX = endPoint.X - startPoint.X;
            float dY = endPoint.Y - startPoint.Y;
            // d is the on-screen length in pixels, used to normalise the direction for the label
            // gap and the end marks.
            float d = (float)Math.Sqrt((dX * dX) + (dY * dY));

            // A line whose ends project to the same pixel draws nothing, which also keeps the
            // divisions by d below from dividing by zero.
            if (d == 0)
                return;

            // A non-null DrawColor overrides the layer colour set in Draw, for both the line and
            // the label.
            Color col = _TaggedLine.DrawColor ?? Layer.LayerColor;
            GL.Color3(glControl.GetColor(col));

            // The label is only drawn when it is narrower than the on-screen line.
            if (textSize.Width < Math.Sqrt((dX * dX) + (dY * dY)))
            {
                // (tX, tY) is half the text width along the line direction; e.g. a horizontal line
                // from (0,0) to (100,0) with 40-pixel text gives tX = 20, so the segments run 0 to
                // 30 and 70 to 100, leaving a 40-pixel gap centred on the midpoint.
                double tX = dX * textSize.Width / (2f * d);
                double tY = dY * textSize.Width / (2f * d);

                glControl.Prepare2DGraphics();

                // Lines mode pairs vertices, so these four make two segments on either side of the
                // gap, and each end mark adds one more pair.
                GL.Begin(PrimitiveType.Lines);
                GL.Vertex2(startPoint.X, startPoint.Y);
                GL.Vertex2(startPoint.X + 0.5 * dX - tX, startPoint.Y + 0.5 * dY - tY);
                GL.Vertex2(startPoint.X + 0.5 * dX + tX, startPoint.Y + 0.5 * dY + tY);
                GL.Vertex2(endPoint.X, endPoint.Y);

                // Each end mark runs along the unit normal (-dY/d, dX/d) from one side of its
                // endpoint to the other, so it is perpendicular to the line and 2 × arrowSize
                // pixels long.
                if (_TaggedLine.EndMarks)
                {
                    // arrow at end
                    GL.Vertex2(endPoint.X - (arrowSize * dY / d), endPoint.Y + (arrowSize * dX / d));
                    GL.Vertex2(endPoint.X + (arrowSize * dY / d), endPoint.Y - (arrowSize * dX / d));

                    // arrow at beginning
                    GL.Vertex2(startPoint.X - (arrowSize * dY / d), startPoint.Y + (arrowSize * dX / d));
                    GL.Vertex2(startPoint.X + (arrowSize * dY / d), startPoint.Y - (arrowSize * dX / d));
                }
                GL.End();
                // The sign product and absolute values fold the angle into -π/2..π/2, so the label
                // never reads upside down; e.g. dX = -10, dY = 10 gives -π/4, the same as the
                // reverse direction (10, -10).
                double ang = Math.Sign(dY) * Math.Sign(dX) * Math.Atan2(Math.Abs(dY), Math.Abs(dX));

                if(_TaggedLine.IsBold)
                {
                    glControl.SaveTextPrintFont();
                    // The bold font uses the control's current print size and is restored right
                    // after the label.
                    glControl.SetTextPrintFont(glControl.PrintFontSize, FontStyle.Bold);
                }
                // The label is centred on the integer midpoint of the screen endpoints and drawn
                // in the line colour over the background colour; the angle is negated for this
                // call.
                glControl.DrawStringCentredAbsAngle(lineText, (startPoint.X + endPoint.X) / 2, (startPoint.Y + endPoint.Y) / 2, glControl.GetColor(col), glControl.BackColor, -ang);
                if (_TaggedLine.IsBold)
                {
                    glControl.RestoreTextPrintFont();
                }
                glControl.End2DGraphics();
            }
            else
            {
                // When the label does not fit, the full line and any end marks are drawn and the
                // text is left out.
                glControl.Prepare2DGraphics();

                GL.Begin(PrimitiveType.Lines);
                GL.Vertex2(startPoint.X, startPoint.Y);
                GL.Vertex2(endPoint.X, endPoint.Y);

                if (_TaggedLine.EndMarks)
                {
                    // arrow at end
                    GL.Vertex2(endPoint.X - (arrowSize * dY / d), endPoint.Y + (arrowSize * dX / d));
                    GL.Vertex2(endPoint.X + (arrowSize * dY / d), endPoint.Y - (arrowSize * dX / d));

                    // arrow at beginning
                    GL.Vertex2(startPoint.X - (arrowSize * dY / d), startPoint.Y + (arrowSize * dX / d));
                    GL.Vertex2(startPoint.X + (arrowSize * dY / d), startPoint.Y - (arrowSize * dX / d));
                }
                GL.End();
                glControl.End2DGraphics();
            }
        }
    }
}
