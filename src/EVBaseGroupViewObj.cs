/*
 * Wraps a group entity and its children. The constructor creates a view object for each sub-entity
 * and sets each child's Group to this wrapper. Picking, drawing and drag outlines are forwarded to
 * those children. Selection and dragging also draw a dashed rectangle around the screen positions
 * of the children's grips, padded by 20 pixels. A group cannot be joined, draws no stretch outline
 * and reports no grip hit (-1). Dispose passes disposal on to the children.
 */
using System;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using System.Drawing;
using Matrix = OpenTK.Matrix4;
using Vector3 = OpenTK.Vector3;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    public class EVBaseGroupViewObj : EVBaseViewObject, IViewObject
    {
        private IViewObject[] _SubViewObjects;

        BaseGroupEntity _Group
        {
            get { return Entity as BaseGroupEntity;} 
        }

        public EVBaseGroupViewObj(BaseGroupEntity group, IDataView viewer)
        {
            Entity = group;
            Viewer = viewer;
            // The array is sized from SubEntities at construction time, and each slot is filled
            // with that sub-entity's own view object.
            _SubViewObjects = new EVBaseViewObject[_Group.SubEntities.Count];
            for (int i = 0; i < _Group.SubEntities.Count; i++)
            {
                _SubViewObjects[i] = _Group.SubEntities[i].GetViewObject(Viewer);
                _SubViewObjects[i].Group = this;
            }
        }        
        public override void DrawForPicking()
        {
            // A frozen group forwards nothing, so none of its children can be picked through it.
            if (!Layer.Frozen)
            {
                foreach (IViewObject vo in _SubViewObjects)
                {
                    vo.DrawForPicking();
                }
            }
        }
        public override void Draw(Set<ViewObjectMode> mode)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);
            foreach (IViewObject vo in _SubViewObjects)
            {
                vo.Draw(mode);
            }
            BaseGroupEntity g = _Group;
            while (g.Group != null)
            {
                g = g.Group as BaseGroupEntity;                
            }
        }
        public override void ShowSelection()
        {
            // Locked layers use the locked grip colour, so the selection box shows that the group
            // cannot be edited.
            if (Layer.Locked)
                GL.Color3(glControl.GetColor(glControl.GRIP_LOCKED_COLOR));
            else
                GL.Color3(glControl.GetColor(glControl.GRIP_COLOR));
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
            GL.LineWidth(1f);

            // A zero offset draws the box around the children's current positions.
            DrawGroup2D(new T3DVector(0, 0, 0));            
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
        }

        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
        }
        public override void DrawDragOutline(T3DVector offset)
        {
            if (Layer.Locked)
                GL.Color3(glControl.GetColor(glControl.GRIP_LOCKED_COLOR));
            else
                GL.Color3(glControl.GetColor(glControl.GRIP_COLOR));
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
            GL.LineWidth(1f);

            // DrawGroup wraps the box in the 2D graphics setup; afterwards each child draws its
            // own drag outline with the same offset, so the contents move along with the box.
            DrawGroup(offset);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
            foreach (IViewObject vo in _SubViewObjects)
            {
                vo.DrawDragOutline(offset);
            }

        }

        public override bool Join(int mouseX, int mouseY, int targetGrip, ref T3DVector coords)
        {
            return false;
        }
        public override bool CanJoin(int grip)
        {
            return false;
        }
        public override int CheckGrips(int mouseX, int mouseY)
        {
            return -1;
        }

        /// <summary>
        /// p1 starts at int.MaxValue and p2 at int.MinValue, so the first grip sets both corners.
        /// If no sub-entity has any grip, p1.X stays at MaxValue and a small placeholder box from
        /// (-10,-10) to (0,0) is returned. Otherwise the box is padded by 20 pixels on each side;
        /// for example, grips at (100,50) and (200,80) give (80,30) to (220,100).
        /// </summary>
        protected void GetExtents(T3DVector offset, out System.Drawing.Point p1, out System.Drawing.Point p2)
        {
            p1 = new Point(int.MaxValue, int.MaxValue);
            p2 = new Point(int.MinValue, int.MinValue);
            foreach (BaseEntity obj in _Group.SubEntities)
            {
                foreach (T3DVector v in obj.Grips())
                {
                    Point p;
                    glControl.WorldToGLScreen(v.Add(offset), out p);
                    p1.X = Math.Min(p.X, p1.X);
                    p1.Y = Math.Min(p.Y, p1.Y);
                    p2.X = Math.Max(p.X, p2.X);
                    p2.Y = Math.Max(p.Y, p2.Y);
                }
            }
            if (p1.X == int.MaxValue)
            {
                p1.X = -10;
                p1.Y = -10;
                p2.X = 0;
                p2.Y = 0;
            }
            else
            {
                p1.X -= 20;
                p1.Y -= 20;
                p2.X += 20;
                p2.Y += 20;
            }
        }
        protected virtual void DrawGroup2D(T3DVector offset)
        {
            System.Drawing.Point p1, p2;

            GetExtents(offset, out p1, out p2);

            // Five vertices in a line strip, returning to p1, close the rectangle.
            GL.Begin(PrimitiveType.LineStrip);
            GL.Vertex2(p1.X, p1.Y);
            GL.Vertex2(p1.X, p2.Y);
            GL.Vertex2(p2.X, p2.Y);
            GL.Vertex2(p2.X, p1.Y);
            GL.Vertex2(p1.X, p1.Y);
            GL.End();
        }
        protected virtual void DrawGroup(T3DVector offset)
        {

            glControl.Prepare2DGraphics();
            DrawGroup2D(offset);
            glControl.End2DGraphics();

        }



        protected override void Dispose(bool disposing)
        {
            // Only children that derive from EVBaseViewObject are disposed.
            foreach (IViewObject vo in _SubViewObjects)
            {
                if (vo is EVBaseViewObject)
                    (vo as EVBaseViewObject).Dispose();
            }
        }
    }
}
