/*
 * Draws a straight line entity in immediate-mode OpenGL for display, selection picking, grip
 * editing and snapping. Draw sets the layer colour and hands off to DrawLine, which applies the
 * layer's style and weight, emits both endpoints relative to the view origin, then restores a
 * solid 1-pixel pen. ShowSelection, DrawStretchOutline and Join all treat grip 0 as the start
 * point and grip 1 as the end point, so they must keep that numbering in step. Join treats any
 * other grip index as a request for the point on the line nearest the mouse.
 */
using Galmevo.Utils;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary
{
    public class EVSimpleLineViewObj : EVBaseViewObject, IViewObject
    {
        /// <summary>
        /// Entity is set in the constructor from a SimpleLineClass, which is what lets this cast
        /// hold.
        /// </summary>
        private SimpleLineClass _SimpleLine { get { return (SimpleLineClass)Entity; } }

        public EVSimpleLineViewObj(SimpleLineClass line, IDataView viewer)
        {
            Entity = line;
            Viewer = viewer;
        }

        public override void DrawForPicking()
        {
            // Lines on a frozen layer emit no geometry here, so they cannot be picked.
            if( ! Layer.Frozen)
            {
                // The selection name is registered before the vertices, so a hit on the segment
                // maps back to this object.
                glControl.AddSelectName(this);
                GL.Begin(PrimitiveType.Lines);
                GL.Vertex3(glControl.WorldToVector3(_SimpleLine.StartCoords));
                GL.Vertex3(glControl.WorldToVector3(_SimpleLine.EndCoords));
                GL.End();
            }
        }

        public override void Draw(Set<ViewObjectMode> mode)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);
            DrawLine();
        }

        public override void ShowSelection()
        {
            glControl.DrawGrip(_SimpleLine.StartCoords, Layer.Locked);
            glControl.DrawGrip(_SimpleLine.EndCoords, Layer.Locked);
        }

        /// <summary>
        /// Only the endpoint whose grip is being dragged moves by offset; an index other than 0 or
        /// 1 draws the line unmoved.
        /// </summary>
        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);
            var p1 = new T3DVector(_SimpleLine.StartCoords);
            if(gripIndex == 0)
            {
                p1.AddVector(offset);
            }

            var p2 = new T3DVector(_SimpleLine.EndCoords);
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
            var p1 = new T3DVector(_SimpleLine.StartCoords);
            p1.AddVector(offset);
            var p2 = new T3DVector(_SimpleLine.EndCoords);
            p2.AddVector(offset);
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(p1));
            GL.Vertex3(glControl.WorldToVector3(p2));
            GL.End();
        }

        public override bool Join(int mouseX, int mouseY, int targetGrip, ref T3DVector coords)
        {
            if (targetGrip == 0)
                coords.AssignData(_SimpleLine.StartCoords);
            else if (targetGrip == 1)
                coords.AssignData(_SimpleLine.EndCoords);
            else
            { // Mid-way
                // For any other grip the mouse is matched in screen space: both endpoints are
                // projected to screen points, and the closest approach of the mouse to that 2D
                // segment yields the fraction u along it.
                glControl.WorldToScreen(_SimpleLine.StartCoords.X, _SimpleLine.StartCoords.Y, _SimpleLine.StartCoords.Z, out System.Drawing.Point sp);
                glControl.WorldToScreen(_SimpleLine.EndCoords.X, _SimpleLine.EndCoords.Y, _SimpleLine.EndCoords.Z, out System.Drawing.Point ep);
                T3DVector v1 = new T3DVector(sp.X, sp.Y, 0);
                T3DVector v2 = new T3DVector(ep.X, ep.Y, 0);
                T3DVector p = new T3DVector(mouseX, mouseY, 0);
                EVGeometricAlgor.FindClosestApproachSegment(p, v1, v2, coords, out double u);
                // u is applied to the world endpoints, so the result lies on the 3D line; e.g.
                // start (0,0,0), end (8,4,0) and u = 0.25 give (2,1,0).
                coords.X = _SimpleLine.StartCoords.X + u * (_SimpleLine.EndCoords.X - _SimpleLine.StartCoords.X);
                coords.Y = _SimpleLine.StartCoords.Y + u * (_SimpleLine.EndCoords.Y - _SimpleLine.StartCoords.Y);
                coords.Z = _SimpleLine.StartCoords.Z + u * (_SimpleLine.EndCoords.Z - _SimpleLine.StartCoords.Z);
            }
            return true;
        }

        /// <summary>
        /// Every grip, including the mid-way case in Join, accepts a join.
        /// </summary>
        public override bool CanJoin(int grip) { return true; }

        private void DrawLine()
        {
            // Style and weight come from the layer and are reset afterwards, so later primitives
            // start from a solid 1-pixel line.
            glControl.SetLineStyle(Layer.LineStyle);
            GL.LineWidth(Layer.LineWeight);
            GL.Begin(PrimitiveType.Lines);
            // Vertices are given relative to glControl.Origin rather than in raw world
            // coordinates.
            GL.Vertex3(_SimpleLine.StartCoords.X - glControl.Origin.X,
                        _SimpleLine.StartCoords.Y - glControl.Origin.Y,
                        _SimpleLine.StartCoords.Z - glControl.Origin.Z);
            GL.Vertex3(_SimpleLine.EndCoords.X - glControl.Origin.X,
                        _SimpleLine.EndCoords.Y - glControl.Origin.Y,
                        _SimpleLine.EndCoords.Z - glControl.Origin.Z);
            GL.End();
            glControl.ResetLineStyle();
            GL.LineWidth(1);
        }
    }
}
