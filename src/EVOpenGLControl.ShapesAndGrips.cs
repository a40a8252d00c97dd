/*
 * Draws overlay shapes for the GL view in immediate mode: circles, pie charts, stippled circles
 * and triangles, and square edit grips, plus two helpers that classify the camera direction and
 * snap it to an axis-aligned orientation. Circle outlines are built by scaling rows of the
 * CircleData and SmoothCircleData unit tables by a radius and adding a centre. Filled shapes with
 * a border use a fill pass pushed back with polygon offset, then a line pass pulled forward, so
 * the border wins the depth test over its own fill. Many of the methods set the polygon mode back
 * to Fill before returning. Grips share the _GripOverlap dictionary, which counts how many grips
 * have landed on each screen pixel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using OpenTK.Graphics.OpenGL;


using OpenTK;

using Galmevo.EVLibrary.Classes;

namespace Galmevo.EVLibrary
{
    public partial class EVOpenGLControl : OpenTK.GLControl, IEditView, IDataView, IScalePrintViewport, DevExpress.XtraPrinting.IPrintable, DevExpress.XtraPrinting.IBasePrintable
    {
        /// <summary>
        /// Draws a circle centred on (x, y) at depth DRAW_GRIP_Z_OFFSET, either filled or as an
        /// outline, with one vertex per CircleData row.
        /// </summary>
        public void DrawCircle2D(float x, float y, float r, bool fill)
        {
            // The Polygon primitive below follows this mode, so one vertex loop serves both the
            // filled and the outline case.
            PolygonMode pm = fill ? PolygonMode.Fill : PolygonMode.Line;
            GL.PolygonMode(MaterialFace.FrontAndBack, pm);
            GL.Begin(PrimitiveType.Polygon);
            for (int i = 0; i < CircleData.GetLength(0); ++i)
            {
                // Each table row is scaled by r and moved to the centre, and half a unit is added
                // to both screen coordinates.
                GL.Vertex3((x + (CircleData[i, 0] * r)) + 0.5, (y + (CircleData[i, 1] * r)) + 0.5, DRAW_GRIP_Z_OFFSET);
            }
            GL.End();

            // In fill mode the state is already Fill, so it only needs restoring after an outline.
            if (!fill)
                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
        }

        /// <summary>
        /// Draws a disc that faces the camera: its points lie in the plane through the centre whose
        /// normal is the normalized eye vector.
        /// </summary>
        public void DrawPerpendicularCircle(T3DVector centre, double r, System.Drawing.Color borderColor, System.Drawing.Color innerColor)
        {
            List<T3DVector> points = GetGripLocations(centre, this.EyeVector.Normalized(), r);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Enable(EnableCap.PolygonOffsetFill);
            // A positive offset pushes the fill slightly back in depth, so the border drawn next
            // is not hidden by the fill it sits on.
            GL.PolygonOffset(1, 1);
            GL.Color4(innerColor);

            GL.Begin(PrimitiveType.Polygon);
            
            foreach (T3DVector p in points)
                GL.Vertex3(WorldToVector3(p));
            GL.End();

            GL.Disable(EnableCap.PolygonOffsetFill);
            
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Enable(EnableCap.PolygonOffsetLine);
            // A negative offset pulls the border lines toward the viewer.
            GL.PolygonOffset(-1, -1);
            GL.Color4(borderColor);
            GL.Begin(PrimitiveType.LineLoop);
            foreach (T3DVector p in points)
                GL.Vertex3(WorldToVector3(p));
            GL.End();

            GL.Disable(EnableCap.PolygonOffsetLine);

            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
        }

        /// <summary>
        /// Returns one world point per CircleData row, on a circle of the given radius in the plane
        /// through centre with the given normal. For example, a row (1, 0) with radius 2 gives
        /// centre + 2*v1.
        /// </summary>
        public List<T3DVector> GetGripLocations(T3DVector centre, T3DVector normal, double radius)
        {
            SimplePlane sp = new SimplePlane(normal, centre);
            T3DVector v1, v2;
            // v1 and v2 span the plane and act as its local x and y axes, so the table's two
            // columns are mapped onto them.
            sp.FindTwoOrthogonalVectors(out v1, out v2);
            List<T3DVector> result = new List<T3DVector>();
            for (int i = 0; i < CircleData.GetLength(0); i++)
            {
                result.Add(centre + radius * ((double)CircleData[i, 0] * v1 + (double)CircleData[i, 1] * v2));
            }
            return result;
        }

        /// <summary>
        /// Draws a circle in a plane of constant Z around p, using whatever polygon mode is
        /// current, so the caller decides whether it comes out filled or outlined.
        /// </summary>
        public void DrawWorldCircle(OpenTK.Vector3 p, float r)
        {
            GL.Begin(PrimitiveType.Polygon);
            for (int i = 0; i < CircleData.GetLength(0); ++i)
            {
                GL.Vertex3(p.X + (CircleData[i, 0] * r), p.Y + (CircleData[i, 1] * r), p.Z);
            }
            GL.End();
        }

        /// <summary>
        /// Same as DrawWorldCircle but forces Fill mode first, and leaves Fill set afterwards.
        /// </summary>
        public void DrawWorldCircleFill(OpenTK.Vector3 p, float r)
        {
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Begin(PrimitiveType.Polygon);
            for (int i = 0; i < CircleData.GetLength(0); ++i)
            {
                GL.Vertex3(p.X + (CircleData[i, 0] * r), p.Y + (CircleData[i, 1] * r), p.Z);
            }
            GL.End();
        }

        /// <summary>
        /// Draws every row of the finer SmoothCircleData table in the given colour, in the current
        /// polygon mode.
        /// </summary>
        public void DrawSmoothWorldCircleFill(OpenTK.Vector3 p, float r, Color color)
        {
            GL.Color4(color);
            GL.Begin(PrimitiveType.Polygon);
            for (int i = 0; i < SmoothCircleData.GetLength(0); ++i)
            {
                GL.Vertex3(p.X + (SmoothCircleData[i, 0] * r), p.Y + (SmoothCircleData[i, 1] * r), p.Z);
            }
            GL.End();
        }

        /// <summary>
        /// Draws a filled disc with a border in a separate colour, using the same offset pairing as
        /// DrawPerpendicularCircle so the border sits in front of the fill.
        /// </summary>
        public void DrawSmoothWorldCircleFillBound(OpenTK.Vector3 p, float r, Color borderColor, Color fillColor)
        {
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Enable(EnableCap.PolygonOffsetFill);
            GL.PolygonOffset(1, 1);
            GL.Color4(fillColor);
            GL.Begin(PrimitiveType.Polygon);
            for (int i = 0; i < 19; ++i) //Dont draw the "hole" in the circle this kills raytracing above 80%
            {
                GL.Vertex3(p.X + (SmoothCircleData[i, 0] * r), p.Y + (SmoothCircleData[i, 1] * r), p.Z);
            }
            GL.End();

            GL.Disable(EnableCap.PolygonOffsetFill);

            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Enable(EnableCap.PolygonOffsetLine);
            GL.PolygonOffset(-1, -1);
            GL.Color4(borderColor);
            GL.Begin(PrimitiveType.LineLoop);
            for (int i = 0; i < 19; ++i) //Dont draw the "hole" in the circle this kills raytracing above 80%
            {
                GL.Vertex3(p.X + (SmoothCircleData[i, 0] * r), p.Y + (SmoothCircleData[i, 1] * r), p.Z);
            }
            GL.End();

            GL.Disable(EnableCap.PolygonOffsetLine);
            
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
        }

        /// <summary>
        /// Draws a disc filled with a 32x32 stipple pattern, then outlines it in the same colour.
        /// </summary>
        public void DrawSmoothWorldCircleFill(OpenTK.Vector3 p, float r, Color color, byte[] stipple)
        {
            GL.Color4(color);
            GL.Enable(EnableCap.PolygonStipple);
            // The stipple applies only while PolygonStipple is enabled, so it is turned off again
            // before the outline pass.
            GL.PolygonStipple(stipple);
            GL.Begin(PrimitiveType.Polygon);
            for (int i = 0; i < 19; ++i) //Dont draw the "hole" in the circle this kills raytracing above 80%
            {
                GL.Vertex3(p.X + (SmoothCircleData[i, 0] * r), p.Y + (SmoothCircleData[i, 1] * r), p.Z);
            }
            GL.End();
            GL.Disable(EnableCap.PolygonStipple);
            // The outline is drawn with the Polygon primitive in Line mode rather than as a line
            // loop, so the edge is closed by the polygon itself.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Enable(EnableCap.PolygonOffsetLine);
            GL.PolygonOffset(-1, -1);
            ResetLineStyle(); //make sure we arent in dash mode otherwise we dont get a loop
            GL.LineWidth(1);
            // Color3 takes only the RGB parts, so the outline is opaque even when the fill colour
            // has a low alpha.
            GL.Color3(color);

            GL.Begin(PrimitiveType.Polygon); 
            for (int i = 0; i < 19; ++i) //Dont draw the "hole" in the circle this kills raytracing above 80%
            {
                GL.Vertex3(p.X + (SmoothCircleData[i, 0] * r), p.Y + (SmoothCircleData[i, 1] * r), p.Z);
            }
            GL.End();

            GL.Disable(EnableCap.PolygonOffsetLine);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
        }

        /// <summary>
        /// Draws a stippled triangle of radius r around p, rotated by angle in degrees, then
        /// outlines it the same way as the stippled circle.
        /// </summary>
        public void DrawWorldTriangleFill(OpenTK.Vector3 p, float r, Color color, byte[] stipple, float angle)
        {
            GL.Color4(color);
            GL.Enable(EnableCap.PolygonStipple);
            GL.PolygonStipple(stipple);

            // At angle 0, x = 1 and y = 0, which puts the apex at (p.X, p.Y + r) and the base
            // corners at (p.X -/+ 0.87r, p.Y - 0.5r). At angle 90, x = 0 and y = -1, which moves
            // the apex to (p.X - r, p.Y), so a positive angle turns the triangle
            // counter-clockwise.
            float x = (float)Math.Cos(angle * Math.PI / 180.0);
            float y = (float)-Math.Sin(angle * Math.PI / 180.0);

            GL.Begin(PrimitiveType.Polygon);
            GL.Vertex3(p.X + (y * r), p.Y + (x * r), p.Z);
            GL.Vertex3(p.X - (r * 0.87f * x) - (r * 0.5f * y), p.Y + (r * 0.87f * y) - (r * 0.5f * x), p.Z);
            GL.Vertex3(p.X + (r * 0.87f * x) - (r * 0.5f * y), p.Y - (r * 0.87f * y) - (r * 0.5f * x), p.Z);
            GL.End();
            GL.Disable(EnableCap.PolygonStipple);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Enable(EnableCap.PolygonOffsetLine);
            GL.PolygonOffset(-1, -1);
            ResetLineStyle(); //make sure we arent in dash mode otherwise we dont get a loop
            GL.LineWidth(1);
            GL.Color3(color);
            GL.Begin(PrimitiveType.Polygon);
            GL.Vertex3(p.X + (y * r), p.Y + (x * r), p.Z);
            GL.Vertex3(p.X - (r * 0.87f * x) - (r * 0.5f * y), p.Y + (r * 0.87f * y) - (r * 0.5f * x), p.Z);
            GL.Vertex3(p.X + (r * 0.87f * x) - (r * 0.5f * y), p.Y - (r * 0.87f * y) - (r * 0.5f * x), p.Z);
            GL.End();

            GL.Disable(EnableCap.PolygonOffsetLine);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
        }

        /// <summary>
        /// Enables standard alpha blending, where the source is weighted by its alpha and the
        /// destination by one minus that alpha. SetBlendOff undoes it.
        /// </summary>
        public void SetBlendOn()
        {
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha); 
        }

        public void SetBlendOff()
        {
            GL.Disable(EnableCap.Blend);
        }

        /// <summary>
        /// Draws a pie of nsegs equal slices around centre, slice n filled with colors[n], so
        /// colors needs at least nsegs entries. The circular border is drawn once at the end. With
        /// nsegs of zero only the border is drawn.
        /// </summary>
        public void DrawPie(T3DVector centre, double radius, int nsegs, Color[] colors, Color borderColor)
        {
            const double DEG_2_RAD = Math.PI / 180;
            // Arcs are stepped in 10-degree increments, expressed in radians.
            double step = 10d * DEG_2_RAD;

            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Enable(EnableCap.PolygonOffsetFill);
            GL.PolygonOffset(1, 1);
            OpenTK.Vector3 c = WorldToVector3(centre);

            for (int n = 0; n < nsegs; ++n)
            {
                // Slice n covers the fraction n/nsegs to (n+1)/nsegs of a full turn. For nsegs =
                // 4, slice 1 runs from pi/2 to pi.
                double startAng = Math.PI * 2 * (((double)n) / ((double)nsegs));
                double endAng = Math.PI * 2 * ((((double)n) + 1) / ((double)nsegs));
                // The number of 10-degree steps is rounded to the nearest integer. For a 90-degree
                // slice this is 9, which gives 10 arc vertices.
                int ntris = Convert.ToInt32((endAng - startAng) / step);
                if (startAng < 0) startAng += Math.PI * 2;
                if (endAng < 0) endAng += Math.PI * 2;

                GL.Color3(colors[n]);
                GL.Begin(PrimitiveType.Polygon);
                // The viewport's Z rotation angle is subtracted from every arc angle, so the slice
                // positions are measured against that rotation.
                double x = startAng - _Viewport.GetZRotateAngle();
                for (int t = 0; t < ntris + 1; ++t)
                {
                    GL.Vertex3(c.X + (Math.Cos(x) * radius), c.Y + (Math.Sin(x) * radius), c.Z);
                    x += step;
                    // Clamping makes the last arc vertex land exactly on the slice end, even when
                    // the span is not a whole number of steps.
                    x = Math.Min(endAng - _Viewport.GetZRotateAngle(), x);
                }
                // The centre vertex closes the polygon into a wedge.
                GL.Vertex3(c.X, c.Y, c.Z);
                GL.End();
            }

            GL.Disable(EnableCap.PolygonOffsetFill);

            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Enable(EnableCap.PolygonOffsetLine);
            GL.PolygonOffset(-1, -1);
            GL.Color4(borderColor);
            GL.Begin(PrimitiveType.LineLoop);
            for (int i = 0; i < 19; ++i) //Dont draw the "hole" in the circle this kills raytracing above 80%
            {
                GL.Vertex3(c.X + (SmoothCircleData[i, 0] * radius), c.Y + (SmoothCircleData[i, 1] * radius), c.Z);
            }
            GL.End();
            GL.Disable(EnableCap.PolygonOffsetLine);

            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
        }

        /// <summary>
        /// Draws a single stippled wedge from startAng to endAng in radians, then a solid line
        /// along its arc only; the radial edges are not outlined.
        /// </summary>
        public void DrawPie(T3DVector centre, double radius, double startAng, double endAng, Color color, byte[] stipple)
        {
            const double DEG_2_RAD = Math.PI / 180;
            double step = 10d * DEG_2_RAD;

            // The step count is taken from the angles as passed in, before they are wrapped below.
            // For example, 0 to pi/2 gives 9 steps and 10 arc vertices.
            int ntris = Convert.ToInt32((endAng - startAng) / step);
            GL.Color4(color);
            GL.Enable(EnableCap.PolygonStipple);
            GL.PolygonStipple(stipple);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);

            GL.Begin(PrimitiveType.Polygon);

            OpenTK.Vector3 c = WorldToVector3(centre);
            if (startAng < 0) startAng += Math.PI * 2;
            // When the end angle is smaller than the start, a full turn is added so the arc runs
            // counter-clockwise across zero.
            if (endAng < startAng) endAng += Math.PI * 2;
            double x = startAng;
            for (int t = 0; t < ntris + 1; ++t)
            {
                GL.Vertex3(c.X + (Math.Cos(x) * radius), c.Y + (Math.Sin(x) * radius), c.Z);
                x += step;
                x = Math.Min(endAng, x);
            }
            GL.Vertex3(c.X, c.Y, c.Z);
            GL.End();
            GL.Disable(EnableCap.PolygonStipple);
            ResetLineStyle(); //make sure we arent in dash mode otherwise we dont get a loop
            GL.Enable(EnableCap.PolygonOffsetLine);
            GL.PolygonOffset(-1, -1);
            GL.LineWidth(1);
            GL.Color3(color);

            // The outline retraces the same arc vertices as an open strip, without the centre
            // point.
            GL.Begin(PrimitiveType.LineStrip);
            x = startAng;
            for (int t = 0; t < ntris + 1; ++t)
            {
                GL.Vertex3(c.X + (Math.Cos(x) * radius), c.Y + (Math.Sin(x) * radius), c.Z);
                x += step;
                x = Math.Min(endAng, x);
            }
            GL.End();
            GL.Disable(EnableCap.PolygonOffsetLine);
        }


        /// <summary>
        /// Draws a solid grip at the screen position of a world point; nothing is drawn if the
        /// projection does not succeed.
        /// </summary>
        public void DrawGripFilled(T3DVector p, bool locked)
        {
            Point gripCentre;

            if (WorldToGLScreen(p.X, p.Y, p.Z, out gripCentre)) //if success
            {
                Color gripColor = locked ? GetColor(GRIP_LOCKED_COLOR) : GetColor(GRIP_COLOR);
                
                GL.Color3(gripColor);

                GL.MatrixMode(MatrixMode.Modelview);
                // Loading identity replaces the modelview so the grip can be placed at the
                // projected screen coordinates; push and pop keep the caller's matrix intact.
                GL.PushMatrix();
                GL.LoadIdentity();
                GL.Translate((float)gripCentre.X, (float)gripCentre.Y, DRAW_GRIP_Z_OFFSET);
                // The grip shape comes from a prebuilt display list, so only the translation
                // changes per call.
                GL.CallList(SOLID_GRIP_DISPLAY_LIST);
                GL.MatrixMode(MatrixMode.Modelview);
                GL.PopMatrix();
            }
        }
        /// <summary>
        /// Draws a grip and records it in _GripOverlap by screen pixel. The first grip at a pixel
        /// is drawn hollow; any later grip at the same pixel is drawn solid, so stacked grips look
        /// different from single ones.
        /// </summary>
        public void DrawGrip(T3DVector p, bool locked)
        {
            Point gripCentre;
            Color gripColor = locked ? GetColor(GRIP_LOCKED_COLOR) : GetColor(GRIP_COLOR);
            
            // The colour is set before the projection check, so it stays set even when no grip is
            // drawn.
            GL.Color3(gripColor);

            if (WorldToGLScreen(p.X, p.Y, p.Z, out gripCentre)) //if success
            {
                //Check overlapping grips
                if (_GripOverlap.ContainsKey(gripCentre))
                {
                    GL.MatrixMode(MatrixMode.Modelview);
                    GL.PushMatrix();
                    GL.LoadIdentity();
                    GL.Translate((float)gripCentre.X, (float)gripCentre.Y, DRAW_GRIP_Z_OFFSET);
                    GL.CallList(SOLID_GRIP_DISPLAY_LIST);
                    GL.MatrixMode(MatrixMode.Modelview);
                    GL.PopMatrix();
                    // The count for this pixel keeps growing for as long as the dictionary holds
                    // the entry.
                    _GripOverlap[gripCentre] += 1;
                }
                else
                {
                    GL.MatrixMode(MatrixMode.Modelview);
                    GL.PushMatrix();
                    GL.LoadIdentity();
                    GL.Translate((float)gripCentre.X, (float)gripCentre.Y, DRAW_GRIP_Z_OFFSET);
                    GL.CallList(HOLLOW_GRIP_DISPLAY_LIST);
                    GL.MatrixMode(MatrixMode.Modelview);
                    GL.PopMatrix();
                    _GripOverlap.Add(gripCentre, 1);
                }
            }
        }
        /// <summary>
        /// Screen-space version of DrawGrip for callers that already have the pixel position; it
        /// keeps the same overlap bookkeeping.
        /// </summary>
        public void DrawGrip(Point gripCentre, bool locked)
        {
            Color gripColor = GetColor(GRIP_COLOR);
            if (locked)
                gripColor = GetColor(GRIP_LOCKED_COLOR);
            
            GL.Color3(gripColor);

            if (_GripOverlap.ContainsKey(gripCentre))
            {
                GL.MatrixMode(MatrixMode.Modelview);
                GL.PushMatrix();
                GL.LoadIdentity();
                GL.Translate((float)gripCentre.X, (float)gripCentre.Y, DRAW_GRIP_Z_OFFSET);
                GL.CallList(SOLID_GRIP_DISPLAY_LIST);
                GL.MatrixMode(MatrixMode.Modelview);
                GL.PopMatrix();
                _GripOverlap[gripCentre] += 1;
            }
            else
            {
                GL.MatrixMode(MatrixMode.Modelview);
                GL.PushMatrix();
                // The hollow grip is drawn with 2-pixel lines. The width is then set to 1 rather
                // than restored to its earlier value.
                GL.LineWidth(2f);
                GL.LoadIdentity();
                GL.Translate((float)gripCentre.X, (float)gripCentre.Y, DRAW_GRIP_Z_OFFSET);
                GL.CallList(HOLLOW_GRIP_DISPLAY_LIST);
                GL.MatrixMode(MatrixMode.Modelview);
                GL.PopMatrix();
                _GripOverlap.Add(gripCentre, 1);
                GL.LineWidth(1f);
            }
        }



        /// <summary>
        /// Determines if viewport is aligned to 1 of the axis or not
        /// </summary>
        /// <returns>an enum representing the type of alignment</returns>
        public ViewAlignmentType AxisAlignment()
        {
            // Only the direction of the eye line matters, so it is normalized before the parallel
            // tests.
            Vector3 vEye = new Vector3(_Viewport.EyeLine);
            vEye.Normalize();
            // The tolerance of 0.1 is much looser than the 0.001 used in RotateViews, so nearly
            // aligned views also count as aligned here.
            if (IsParallel(Vector3.UnitX, vEye, 0.1))
            {
                return ViewAlignmentType.XAxis;
            }
            if (IsParallel(Vector3.UnitY, vEye, 0.1))
            {
                return ViewAlignmentType.YAxis;
            }
            if (IsParallel(Vector3.UnitZ, vEye, 0.1))
            {
                return ViewAlignmentType.ZAxis;
            }
            return ViewAlignmentType.Skewed;
        }

        /// <summary>
        /// Attempts to orientate the viewport so that one of the three primary axis is aligned on the screen. (Similar to six primary points of the hull) THis is only a 45 degree alignment
        /// </summary>
        public void RotateViews()
        {
            // Called before any orientation change, so the current transform state is pushed
            // first.
            PushTransformer();

            OpenTK.Vector3 vEye = new OpenTK.Vector3(_Viewport.EyeLine);
            vEye.Normalize();

            // right is the cross product of the up vector and the eye direction, and it is used
            // below to tell which way the view is turned about the eye axis.
            OpenTK.Vector3 right = OpenTK.Vector3.Cross(_Viewport.EyeUpVector, vEye);
            right.Normalize();

            ViewType newView = ViewType.Skew;

            // The branches are tested in order and the first match wins. A view not parallel to
            // any axis is Skew, whatever the other branches would say.
            if (!IsParallel(Vector3.UnitX, vEye, 0.001) && !IsParallel(Vector3.UnitY, vEye, 0.001) && !IsParallel(Vector3.UnitZ, vEye, 0.001))
            {
                newView = ViewType.Skew;
            }
            else if (IsParallel(Vector3.UnitZ, vEye, 0.001) && (!IsParallel(Vector3.UnitX, right, 0.001) && !IsParallel(Vector3.UnitY, right, 0.001)))
            {
                newView = ViewType.SkewPlan;
            }
            else if (IsParallel(Vector3.UnitZ, vEye, 0.001) && (IsParallel(Vector3.UnitX, right, 0.001) || IsParallel(Vector3.UnitY, right, 0.001)))
            {
                newView = ViewType.Plan;
            }
            else if (IsParallel(Vector3.UnitZ, right, 0.001) && !IsParallel(Vector3.UnitX, right, 0.001) && !IsParallel(Vector3.UnitY, right, 0.001))
            {
                newView = ViewType.Elev;
            }
            else if (IsParallel(Vector3.UnitY, vEye, 0.001) && Math.Abs(Vector3.Dot(Vector3.UnitX, right) - 1.0) < 0.001)
            {
                newView = ViewType.YAxisPlus;
            }
            else if (IsParallel(Vector3.UnitY, vEye, 0.001) && Math.Abs(Vector3.Dot(Vector3.UnitX, right) + 1.0) < 0.001)
            {
                newView = ViewType.YAxisMinus;
            }
            else if (IsParallel(Vector3.UnitX, vEye, 0.001) && Math.Abs(Vector3.Dot(Vector3.UnitY, right) - 1.0) < 0.001)
            {
                newView = ViewType.XAxisMinus;
            }
            else if (IsParallel(Vector3.UnitX, vEye, 0.001) && Math.Abs(Vector3.Dot(Vector3.UnitY, right) + 1.0) < 0.001)
            {
                newView = ViewType.XAxisPlus;
            }
            else
            {
                newView = ViewType.Skew;
            }



            switch (newView)
            {
                case ViewType.Skew:
                    // An eye direction with almost no Z component is treated as an elevation and
                    // gets the fixed X/Y orientation.
                    if (Math.Abs(OpenTK.Vector3.Dot(vEye, Vector3.UnitZ)) < 0.1) //Elevation
                    {
                        _Viewport.SetOrientation(Vector3.UnitX, Vector3.UnitY);
                    }
                    else
                    {
                        OpenTK.Vector3 v1 = new OpenTK.Vector3(right);
                        // right is flattened into the XY plane, and v2 is Z cross v1. For right =
                        // (0.6, 0.6, 0.5), v1 = (0.6, 0.6, 0) and v2 = (-0.6, 0.6, 0). v1 is not
                        // normalized again after its Z part is dropped.
                        v1.Z = 0;
                        OpenTK.Vector3 v2 = OpenTK.Vector3.Cross(OpenTK.Vector3.UnitZ, v1);
                        _Viewport.SetOrientation(v1, v2);
                    }
                    break;
                case ViewType.SkewPlan:
                    _Viewport.SetOrientation(right, vEye);
                    break;
                case ViewType.Elev:
                    _Viewport.SetOrientation(Vector3.UnitX, Vector3.UnitY);
                    break;
                case ViewType.Plan:
                    _Viewport.SetOrientation(OpenTK.Vector3.UnitX, OpenTK.Vector3.UnitZ);
                    break;
                case ViewType.YAxisPlus: //Top
                    _Viewport.SetOrientation(Vector3.Multiply(Vector3.UnitY, -1), OpenTK.Vector3.UnitZ);
                    break;
                case ViewType.XAxisPlus: //Right
                    _Viewport.SetOrientation(Vector3.Multiply(Vector3.UnitX, -1), OpenTK.Vector3.UnitZ);
                    break;
                case ViewType.YAxisMinus: //Bottom
                    _Viewport.SetOrientation(OpenTK.Vector3.UnitY, OpenTK.Vector3.UnitZ);
                    break;
                case ViewType.XAxisMinus: //Left
                    _Viewport.SetOrientation(Vector3.UnitX, Vector3.UnitY);
                    break;
            }

            // The projection is refreshed before listeners are told the viewport changed, and a
            // repaint is requested last.
            ProjectionChanged();
            if (_ViewportChanged != null)
                _ViewportChanged(this);
            this.Invalidate();
        }
    }
}
