/*
 * Renders a circle entity as a line through its vertices, with an optional stippled fill, plus a
 * small screen-space cross at the centre when CentreCross is set. Drawing, picking and the
 * outlines all go through DrawCircle, which adds an offset to every vertex. Grip 0 is the centre.
 * Join snaps to the centre for grip 0; otherwise it snaps to the nearest point on any edge,
 * measured in screen pixels and mapped back to world coordinates.
 */
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using Matrix = OpenTK.Matrix4;
using Vector3 = OpenTK.Vector3;
using glpolygonmode = OpenTK.Graphics.OpenGL.PolygonMode;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    public class EVCircleViewObj : EVBaseViewObject, IViewObject
    {
        CircleClass _Circle
        {
            get { return Entity as CircleClass; }
        }
        public EVCircleViewObj(CircleClass circle, IDataView viewer)
        {
            Entity = circle;
            Viewer = viewer;
        }
        public override void DrawForPicking()
        {
            if (!Layer.Frozen)
            {
                // The circle is registered before its geometry is drawn, and with CentreCross a
                // centre point is drawn as well so the centre can also be picked.
                glControl.AddSelectName(this, null);
                T3DVector offset = new T3DVector();

                DrawCircle(offset);

                if (_Circle.CentreCross)
                {
                    GL.Begin(PrimitiveType.Points);
                    GL.Vertex3(glControl.WorldToVector3(_Circle.Coords));
                    GL.End();
                }
            }
        }
        public override void Draw(Set<ViewObjectMode> mode)
        {
            // The colour comes from the entity, which takes the black-and-white and
            // use-layer-colour settings of the control into account.
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth((float)Layer.LineWeight);
            T3DVector offset = new T3DVector();
            glControl.SetLineStyle(Layer.LineStyle);
            DrawCircle(offset);
            glControl.ResetLineStyle();
            if (_Circle.CentreCross)
                DrawPoint(_Circle.Coords);
            // The width is put back to 1 after drawing with the layer's line weight.
            GL.LineWidth(1);
        }
        public override void ShowSelection()
        {
            // The centre grip is shown only when CentreCross is set; the loop starts at 1 so the
            // centre is never drawn twice.
            if (_Circle.CentreCross)
                glControl.DrawGrip(_Circle.Coords, Layer.Locked);
            for (int i = 1; i < _Circle.GripCount(); i++)
                glControl.DrawGrip(_Circle.GetGrip(i), Layer.Locked);
        }

        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth(1);
            // The stretch outline ignores gripIndex and simply draws the whole circle shifted by
            // the offset.
            DrawCircle(offset);
        }

        public override void DrawDragOutline(T3DVector offset)
        {
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth(1f);
            DrawCircle(offset);
        }

        public override bool Join(int mouseX, int mouseY, int targetGrip, ref T3DVector coords)
        {
            // For any grip other than 0, each edge i→(i+1) mod VertexCount is projected to the
            // screen, including the edge from the last vertex back to the first. The edge nearest
            // the cursor wins, and its parameter tmp2 is used to interpolate in world space. min
            // starts at 1e16 so the first edge always sets coords. With no vertices the loop does
            // not run and coords is left as it was. It always returns true.
            if (targetGrip == 0)
                coords.AssignData(_Circle.Coords);
            else
            {
                T3DVector cursorPos = new T3DVector(mouseX, mouseY, 0);
                T3DVector p1 = new T3DVector(0, 0, 0);
                T3DVector p2 = new T3DVector(0, 0, 0);
                T3DVector tmp = new T3DVector(0, 0, 0);
                double tmp2;

                double min = 10000000000000000;
                for (int i = 0; i < _Circle.VertexCount; i++)
                {
                    T3DVector t1 = _Circle.GetVertex(i);
                    System.Drawing.Point s1 = glControl.WorldToScreen(t1);
                    int j = (i + 1) % _Circle.VertexCount;
                    T3DVector t2 = _Circle.GetVertex(j);
                    System.Drawing.Point s2 = glControl.WorldToScreen(t2);
                    p1.AssignValues(s1.X, s1.Y, 0);
                    p2.AssignValues(s2.X, s2.Y, 0);
                    double dist;
                    dist = EVGeometricAlgor.FindClosestApproachSegment(cursorPos, p1, p2, tmp, out tmp2);
                    if (dist < min)
                    {
                        min = dist;
                        coords.X = t1.X + tmp2 * (t2.X - t1.X);
                        coords.Y = t1.Y + tmp2 * (t2.Y - t1.Y);
                        coords.Z = t1.Z + tmp2 * (t2.Z - t1.Z);
                    }
                }
            }
            return true;
        }
        public override bool CanJoin(int grip)
        {
            return true;
        }
        private void DrawCircle(T3DVector offset)
        {
            T3DVector midPoint = new T3DVector();
            // For filled layers, the polygon is drawn with a 25% stipple and a positive polygon
            // offset so it sits behind coplanar lines. The outline is then drawn as a closed loop,
            // and the polygon mode is set back to Fill at the end.
            if (Layer.InFillPolygons)
            {
                GL.Enable(EnableCap.PolygonStipple);
                GL.PolygonStipple(OpenGLPolygonStipple.Stipple25);
                GL.PolygonMode(MaterialFace.FrontAndBack, glpolygonmode.Fill);
                GL.Enable(EnableCap.PolygonOffsetFill);
                GL.PolygonOffset(1f, 1f);
                GL.Begin(PrimitiveType.Polygon);
                for (int i = 0; i < _Circle.VertexCount; i++)
                    GL.Vertex3(glControl.WorldToVector3(_Circle.GetVertex(i) + offset));
                GL.End();
                GL.Disable(EnableCap.PolygonOffsetFill);
                GL.Disable(EnableCap.PolygonStipple);
                GL.PolygonMode(MaterialFace.FrontAndBack, glpolygonmode.Line);
                GL.Enable(EnableCap.PolygonOffsetLine);
                GL.PolygonOffset(-1f, -1f);
                GL.Begin(PrimitiveType.LineLoop);
                for (int i = 0; i < _Circle.VertexCount; i++)
                    GL.Vertex3(glControl.WorldToVector3(_Circle.GetVertex(i) + offset));
                GL.End();
                GL.Disable(EnableCap.PolygonOffsetLine);
                GL.PolygonMode(MaterialFace.FrontAndBack, glpolygonmode.Fill);
            }
            else
            {
                // Without fill, a complete circle is closed as a loop, while an incomplete one is
                // drawn as an open strip so no chord joins its ends.
                if (_Circle.IsComplete)
                    GL.Begin(PrimitiveType.LineLoop);
                else
                    GL.Begin(PrimitiveType.LineStrip);
                for (int i = 0; i < _Circle.VertexCount; i++)
                    GL.Vertex3(glControl.WorldToVector3(_Circle.GetVertex(i) + offset));
                GL.End();
            }
        }
        /// <summary>
        /// The point is converted to GL screen coordinates, and a cross reaching 2.5 pixels each
        /// way is drawn only when that conversion succeeds. The 2D graphics setup is ended in
        /// either case.
        /// </summary>
        private void DrawPoint(T3DVector p)
        {
            glControl.Prepare2DGraphics();
            float left, top;

            if (glControl.WorldToGLScreen(p.X, p.Y, p.Z,
                    out left,
                    out top))
            {
                GL.Begin(PrimitiveType.Lines);
                GL.Vertex2(left - 2.5, top);
                GL.Vertex2(left + 2.5, top);
                GL.Vertex2(left, top - 2.5);
                GL.Vertex2(left, top + 2.5);
                GL.End();
            }
            glControl.End2DGraphics();

        }
    }
}
