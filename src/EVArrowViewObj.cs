/*
 * Renders an arrow entity in the OpenGL view as a shaft from its start to its end coordinates,
 * plus a filled triangular head at the end. Draw hands off to DrawArrow, which draws the shaft and
 * then calls draw_arrow to build the head in world space, turned to face the viewer. Picking,
 * selection grips and the stretch, drag and rotate outlines all reuse the same two endpoints, with
 * grip 0 as the start and grip 1 as the end. Join snaps either to one of those endpoints or to the
 * point on the shaft nearest the cursor on screen.
 */
using System;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    public class EVArrowViewObj : EVBaseViewObject, IViewObject
    {
        /// <summary>
        /// Yields null when Entity is not an ArrowClass, because of the "as" cast.
        /// </summary>
        ArrowClass _Arrow { get 
                        { 
                            return Entity as ArrowClass; 
                            }}
        public EVArrowViewObj(ArrowClass arrow, IDataView viewer)
        {
            Entity = arrow;
            Viewer = viewer;
        }
        public override void DrawForPicking()
        {
            // Objects on a frozen layer draw nothing here, so they can never be picked.
            if (!Layer.Frozen)
            {
                glControl.AddSelectName(this, null);
                GL.Begin(PrimitiveType.Lines);
                GL.Vertex3(glControl.WorldToVector3(_Arrow.StartCoords));
                GL.Vertex3(glControl.WorldToVector3(_Arrow.EndCoords));
                GL.End();                
            }
        }
        public override void Draw(Set<ViewObjectMode> mode)
        {
            // The colour and width set here are replaced inside DrawArrow by the entity's drawing
            // colour and the layer's line weight.
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);
            DrawArrow();
        }

        public override void ShowSelection()
        {
            glControl.DrawGrip(_Arrow.StartCoords, Layer.Locked);
            glControl.DrawGrip(_Arrow.EndCoords, Layer.Locked);
        }

        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1f);
            T3DVector startP = new T3DVector(_Arrow.StartCoords);
            // Only the dragged grip moves: index 0 shifts the start, index 1 shifts the end, and
            // any other index draws the line unchanged.
            if (gripIndex == 0) startP.AddVector(offset);
            T3DVector endP = new T3DVector(_Arrow.EndCoords);
            if (gripIndex == 1) endP.AddVector(offset);

            //Annoying hack for openGL picking 
            GL.Disable(EnableCap.DepthTest);

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(startP));
            GL.Vertex3(glControl.WorldToVector3(endP));
            GL.End();

            // Depth testing is switched back on so the disable above covers only this outline.
            GL.Enable(EnableCap.DepthTest);
        }

        public override void DrawDragOutline(T3DVector offset)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1f);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
            T3DVector startP = new T3DVector(_Arrow.StartCoords);
            // A drag moves both endpoints by the same offset, so the dashed outline is the shaft
            // translated as a whole.
            startP.AddVector(offset);
            T3DVector endP = new T3DVector(_Arrow.EndCoords);
            endP.AddVector(offset);

            //Annoying hack for openGL picking 
            GL.Disable(EnableCap.DepthTest);

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(startP));
            GL.Vertex3(glControl.WorldToVector3(endP));
            GL.End();

            GL.Enable(EnableCap.DepthTest);
            // The solid style is restored so later drawing is not left dashed.
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
        }
        public override void DrawRotateOutline(double offset, T3DVector normal, T3DTransform trans)
        {                        
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
            T3DVector startP = new T3DVector(_Arrow.StartCoords);
            // Both endpoints go through the same transform, so the outline shows the shaft at its
            // rotated position.
            trans.ApplyTransform(startP);
            T3DVector endP = new T3DVector(_Arrow.EndCoords);
            trans.ApplyTransform(endP);

            //Annoying hack for openGL picking 
            GL.Disable(EnableCap.DepthTest);

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(startP));
            GL.Vertex3(glControl.WorldToVector3(endP));
            GL.End(); 

            GL.Enable(EnableCap.DepthTest);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
        }

        /// <summary>
        /// Grips 0 and 1 snap exactly to the start or the end; for any other grip, both endpoints
        /// are projected to screen pixels and the closest point to the mouse on that 2D segment is
        /// found. The code then uses d1 as the fraction along the segment from the start and
        /// applies it to the 3D endpoints. For example, with start (0,0,0), end (10,0,0) and d1 =
        /// 0.5, coords becomes (5,0,0). It always returns true.
        /// </summary>
        public override bool Join(int mouseX, int mouseY, int targetGrip, ref T3DVector coords)
        {
            //Convert the cursor point into a T3DVector to work out the joining position
            if (targetGrip == 0)
                coords.AssignData(_Arrow.StartCoords);
            else if (targetGrip == 1)
                coords.AssignData(_Arrow.EndCoords);
            else
            {

                System.Drawing.Point s;
                glControl.WorldToScreen(_Arrow.StartCoords.X, _Arrow.StartCoords.Y,
                                        _Arrow.StartCoords.Z, out s);
                System.Drawing.Point e;
                glControl.WorldToScreen(_Arrow.EndCoords.X, _Arrow.EndCoords.Y,
                                        _Arrow.EndCoords.Z, out e);

                T3DVector p1 = new T3DVector(s.X, s.Y, 0);
                T3DVector p2 = new T3DVector(e.X, e.Y, 0);
                T3DVector mousePos = new T3DVector(mouseX, mouseY, 0);
                T3DVector tmp = new T3DVector(0, 0, 0);
                double d1;

                EVGeometricAlgor.FindClosestApproachSegment(mousePos, p1, p2, coords, out d1);

                //Recalculate coords
                coords.X = _Arrow.StartCoords.X + d1 * (_Arrow.EndCoords.X - _Arrow.StartCoords.X);
                coords.Y = _Arrow.StartCoords.Y + d1 * (_Arrow.EndCoords.Y - _Arrow.StartCoords.Y);
                coords.Z = _Arrow.StartCoords.Z + d1 * (_Arrow.EndCoords.Z - _Arrow.StartCoords.Z);
            }   
            return true;
        }
        /// <summary>
        /// Every grip index is accepted for joining.
        /// </summary>
        public override bool CanJoin(int grip)
        {
            return true;
        }
        private void DrawArrow()
        {

            // The head size is doubled and divided by pixels per metre; with HeadSize 5 and 100
            // pixels per metre, h = 10 / 100 = 0.1.
            float h = (float)_Arrow.HeadSize*2 / (float)glControl.PixelsPerMetre();
            GL.Color3(glControl.GetColor(_Arrow.DrawingColor));
            glControl.SetLineStyle(Layer.LineStyle);
            GL.LineWidth((float)Layer.LineWeight);

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(_Arrow.StartCoords));
            GL.Vertex3(glControl.WorldToVector3(_Arrow.EndCoords));
            GL.End();
            // The line style is reset after the shaft and before the head triangle is drawn.
            glControl.ResetLineStyle();

            draw_arrow(h);
        }

        /// <summary>
        /// d is the unit direction from start to end. The eye vector has its component along d
        /// removed and is normalised again, so it is perpendicular to d. u = eye × d is then
        /// perpendicular to both, lying across the view. Each back corner of the head is the tip
        /// plus bh·(−0.866·d ± 0.5·u), which is bh away from the tip at 30° on either side of the
        /// shaft, since 0.866 and 0.5 are cos 30° and sin 30°. The two corners are therefore 60°
        /// apart, and the head is an equilateral triangle with side bh.
        /// </summary>
        void draw_arrow(double bh)
        {

            T3DVector d, u, v,eye;


            d = _Arrow.EndCoords.Sub(_Arrow.StartCoords);
            d.Normalize();
            eye = new T3DVector(glControl.EyeVector);
            eye.Normalize();
            double eyed = T3DVector.DotProduct(d, eye);
            T3DVector eyed2 = new T3DVector(d);
            eyed2.Scale(eyed);
            eye.SubVector(eyed2);
            eye.Normalize();
            u = eye.CrossProduct(d);

            //---- mimic 2D arrow across the plain formed by depth and across axis  ---
            v = new T3DVector((-bh * 0.866 * d.X + u.X * bh * 0.5),
                                (-bh * 0.866 * d.Y + u.Y * bh * 0.5),
                                (-bh * 0.866 * d.Z + u.Z * bh * 0.5));
            T3DVector v2 = new T3DVector((-bh * 0.866 * d.X - u.X * bh * 0.5),
                                (-bh * 0.866 * d.Y - u.Y * bh * 0.5),
                                (-bh * 0.866 * d.Z - u.Z * bh * 0.5));
            // Fill mode is set so the head is drawn as a solid triangle and not as an outline.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Begin(PrimitiveType.Triangles);
            GL.Vertex3(glControl.WorldToVector3(v.Add(_Arrow.EndCoords)));
            GL.Vertex3(glControl.WorldToVector3(v2.Add(_Arrow.EndCoords)));
            GL.Vertex3(glControl.WorldToVector3(_Arrow.EndCoords));
            GL.End();
        }



        /// <summary>
        /// A screen-space head: both endpoints are projected to GL screen pixels, and the triangle
        /// is built from the projected direction, with the back corners sz pixels behind the tip
        /// and spread sideways by ar·sz.
        /// </summary>
        [Obsolete]
        private void Draw2DArrowHead()
        {
            float sz = (float)_Arrow.HeadSize*2;
            float ar = 0.5f;
            glControl.Prepare2DGraphics();
            GL.Disable(EnableCap.DepthTest);
            // The finally block ends 2D mode and re-enables depth testing on every exit, including
            // the early return below.
            try
            {
                T3DVector p = new T3DVector(_Arrow.StartCoords);
                System.Drawing.Point ps;
                glControl.WorldToGLScreen(p.X, p.Y, p.Z, out ps);
                p = new T3DVector(_Arrow.EndCoords);
                System.Drawing.Point pe;
                glControl.WorldToGLScreen(p.X, p.Y, p.Z, out pe);
                float difX = pe.X - ps.X;
                float difY = pe.Y - ps.Y;
                float dist = (float)Math.Sqrt(difX * difX + difY * difY);
                // When both endpoints project to the same pixel there is no direction to
                // normalise, so nothing is drawn rather than dividing by zero.
                if (dist == 0)
                    return;
                difX /= dist;
                difY /= dist;

                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
                GL.Begin(PrimitiveType.Triangles);
                GL.Vertex2(pe.X - sz * (difX + difY * ar), pe.Y + sz * (difX * ar - difY));
                GL.Vertex2(pe.X - sz * (difX - difY * ar), pe.Y - sz * (difX * ar + difY));
                GL.Vertex2(pe.X, pe.Y);
                GL.End();
            }
            finally
            {
                glControl.End2DGraphics();
                GL.Enable(EnableCap.DepthTest);
            }
        }
    }
}
