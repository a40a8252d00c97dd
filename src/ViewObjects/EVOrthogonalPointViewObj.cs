/*
 * DrawAt draws the point for display and for drag and stretch outlines. It sets the colour and
 * line width, draws a cross at Coords plus an offset, then DrawLines adds the spacing and burden
 * segments shifted by the same offset. Normal drawing uses a zero offset and the entity's
 * DisplayColor, while outlines pass the mouse offset in the grip colour. Picking registers a
 * select name and draws only the two segments, never the cross. Only grip 0 moves, stretches or
 * joins.
 */
using Galmevo.Utils;
using Galmevo.EVLibrary.Entities;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary.ViewObjects
{
    /// <summary>
    /// View object of an orthogonal point: a cross at the point with its spacing and burden lines,
    /// green when the point is enabled and grey when it is not.
    /// </summary>
    public class EVOrthogonalPointViewObj : EVBaseViewObject, IViewObject
    {
        public EVOrthogonalPointViewObj(EVOrthogonalPoint point, IDataView viewer)
        {
            Entity = point;
            Viewer = viewer;
        }

        private EVOrthogonalPoint _Point
        {
            get { return (EVOrthogonalPoint)Entity; }
        }

        public override void Draw(Set<ViewObjectMode> mode)
        {
            DrawAt(new T3DVector(0, 0, 0), glControl.GetColor(_Point.DisplayColor));
        }

        public override void DrawForPicking()
        {
            if (Layer.Frozen)
                return;
            glControl.AddSelectName(this, null);
            // Only the segments are pickable; the cross is not drawn in this pass.
            DrawLines(new T3DVector(0, 0, 0));
        }

        public override void ShowSelection()
        {
            for (int i = 0; i < _Point.GripCount(); i++)
                glControl.DrawGrip(_Point.GetGrip(i), Layer.Locked);
        }

        public override void DrawDragOutline(T3DVector offset)
        {
            DrawAt(offset, glControl.GetColor(glControl.GRIP_COLOR));
        }

        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
            // Only the point itself moves; the spacing and burden ends follow it.
            if (gripIndex == 0)
                DrawAt(offset, glControl.GetColor(glControl.GRIP_COLOR));
        }

        public override bool CanJoin(int grip)
        {
            // Grip 0, the point itself, is the only grip other entities can join to.
            return grip == 0;
        }

        public override bool Join(int mouseX, int mouseY, int targetGrip, ref T3DVector coords)
        {
            // The mouse position and target grip are ignored: the join always snaps to the point's
            // own Coords and always succeeds.
            coords.AssignData(_Point.Coords);
            return true;
        }

        private void DrawAt(T3DVector offset, System.Drawing.Color color)
        {
            GL.Color3(color);
            GL.LineWidth(1.0f);
            glControl.DrawStandardCross(T3DVector.Add(_Point.Coords, offset));
            DrawLines(offset);
        }

        private void DrawLines(T3DVector offset)
        {
            // Lines mode pairs consecutive vertices: the first two draw the spacing segment and
            // the last two the burden segment.
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(_Point.Coords, offset)));
            GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(_Point.GetSpacingEnd(), offset)));
            GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(_Point.Coords, offset)));
            GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(_Point.GetBurdenEnd(), offset)));
            GL.End();
        }
    }
}
