/*
 * Draws a text entity at its anchor point and keeps a world-space box around it for picking, grips
 * and drag outlines. RenderText draws the string, then converts its measured screen extent back
 * into the four corners held in _LastCorners. DrawForPicking fills a quad through those corners,
 * so picking uses the box from the most recent Draw. Each measurement is bracketed by saving,
 * setting and restoring the print font, so the text's own size and style apply without changing
 * the font used by other drawing.
 */
using System.Drawing;
using System;
using Galmevo.Utils;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary
{
    public class EVSimpleTextViewObj : EVBaseViewObject, IViewObject
    {
        private SimpleText _Text { get { return (SimpleText)Entity; } }
        /// <summary>
        /// World-space corners: 0 is the anchor, 1 is right by the text width, 2 is right and down
        /// by the height, and 3 is down; this order walks the quad's edges. Until the first
        /// RenderText they hold freshly constructed vectors.
        /// </summary>
        private T3DVector[] _LastCorners = new T3DVector[4];

        public EVSimpleTextViewObj(SimpleText text, IDataView viewer)
        {
            Entity = text;
            Viewer = viewer;
            for (int i = 0; i < 4; i++)
            {
                _LastCorners[i] = new T3DVector();
            }
        }

        public override void DrawForPicking()
        {
            if( ! Layer.Frozen)
            {
                glControl.AddSelectName(this);
                // Fill mode makes the whole box, not just its outline, a pick target.
                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
                glControl.SaveTextPrintFont();
                glControl.SetTextPrintFont(_Text.TextSize, _Text.TextStyle);
                RectangleF r = glControl.MeasureString(_Text.Text);
                glControl.RestoreTextPrintFont();
                GL.Begin(PrimitiveType.Quads);
                foreach (T3DVector tv in _LastCorners)
                {
                    GL.Vertex3(tv.X, tv.Y, tv.Z);
                }
                GL.End();
            }
        }

        public override void Draw(Set<ViewObjectMode> mode)
        {
            RenderText();
        }

        public override void ShowSelection()
        {
            // Compressing depth to 0..0.9 puts the grips in front of geometry drawn at the full
            // range; the range is restored at the end.
            GL.DepthRange(0, 0.9);

            glControl.DrawGrip(_Text.Coords, Entity.Layer.Locked);
            glControl.SaveTextPrintFont();
            glControl.SetTextPrintFont(_Text.TextSize, _Text.TextStyle);
            RectangleF r = glControl.MeasureString(_Text.Text);
            glControl.RestoreTextPrintFont();
            glControl.WorldToGLScreen(_Text.Coords, out Point gp);
            // The second grip sits at the anchor moved right by the measured text width.
            gp.Offset(Convert.ToInt32(r.Size.Width), 0);
            glControl.DrawGrip(gp, Entity.Layer.Locked);

            GL.DepthRange(0, 1);
        }

        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
            // Only the anchor grip moves the text; stretching grip 1 draws nothing.
            if (gripIndex == 0)
                DrawDragOutline(offset);
        }

        public override void DrawDragOutline(T3DVector offset)
        {
            T3DVector pos = T3DVector.Add(_Text.Coords, offset);

            glControl.SaveTextPrintFont();
            glControl.SetTextPrintFont(_Text.TextSize, _Text.TextStyle); 
            RectangleF r = glControl.MeasureString(_Text.Text);
            glControl.RestoreTextPrintFont();
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
            // Line polygon mode together with the dashed style turns the quad below into a dashed
            // outline of the text box.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);

            GL.Enable(EnableCap.PolygonOffsetFill);
            GL.PolygonOffset(-1, -1);
            // Between Prepare2DGraphics and End2DGraphics vertices are GL screen pixels, which is
            // why the moved anchor is converted first.
            glControl.Prepare2DGraphics();
            glControl.WorldToGLScreen(pos, out Point p);
            GL.Begin(PrimitiveType.Quads);
            GL.Vertex2(p.X, p.Y);
            GL.Vertex2(p.X + r.Width, p.Y);
            GL.Vertex2(p.X + r.Width, p.Y - r.Height);
            GL.Vertex2(p.X, p.Y - r.Height);
            GL.End();
            glControl.End2DGraphics();
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            // Pen style, polygon mode and offset are put back so later drawing is unaffected.
            GL.Disable(EnableCap.PolygonOffsetFill);
        }

        private void RenderText()
        {
            glControl.SaveTextPrintFont();
            glControl.SetTextPrintFont(_Text.TextSize, _Text.TextStyle);
            RectangleF r = glControl.MeasureString(_Text.Text);
            glControl.DrawString(_Text.Text, _Text.Coords.X, _Text.Coords.Y, _Text.Coords.Z, glControl.GetColor(_Text.Layer.LayerColor));
            glControl.RestoreTextPrintFont();

            // Truncate drops fractions, so a measured width of 52.7 gives 52 pixels.
            Rectangle rect = Rectangle.Truncate(r);
            glControl.WorldToGLScreen(_Text.Coords, out Point p1);
            // Corner 0 is copied directly; the others are pixel offsets from the anchor's screen
            // point converted back to world points.
            _LastCorners[0].AssignData(_Text.Coords);
            glControl.GLScreenToWorld(p1.X + rect.Width, p1.Y, _LastCorners[1]);
            glControl.GLScreenToWorld(p1.X + rect.Width, p1.Y - rect.Height, _LastCorners[2]);
            glControl.GLScreenToWorld(p1.X, p1.Y - rect.Height, _LastCorners[3]);
        }
    }
}
