/*
 * Displays a text entity in an OpenGL view by drawing its string once into a bitmap, uploading
 * that bitmap as a texture, and mapping it onto a quad spanned by the entity's Coords, xAxis and
 * yAxis. The constructor builds the texture only for an EVOpenGLControl viewer, and
 * FreeGlResources deletes it. Picking, selection grips and the drag, stretch and rotate outlines
 * all draw that same rectangle, with Coords as one corner, xAxis along the text and yAxis
 * subtracted to reach the opposite edge.
 */
using System;
using System.Drawing;
using Galmevo.Utils;
using OpenTK;
using System.Drawing.Imaging;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary
{
    public class EVTextViewObj : EVBaseViewObject, IViewObject
    {
        private TextClass _Text
        {
            get { return (TextClass)this.Entity; }
        }
        /// <summary>
        /// Stays 0 when the viewer is not an EVOpenGLControl, which FreeGlResources uses to skip
        /// deletion.
        /// </summary>
        private readonly int _TextTexture;
        /// <summary>
        /// Real pixel size of the uploaded bitmap, which can be larger than the text size;
        /// RenderText needs it to scale the quad.
        /// </summary>
        private Size _BitmapSize;

        public EVTextViewObj(TextClass text, IDataView viewer)
        {
            // Entity must be set before InitialiseTexture, which reads the text, font, size and
            // colour through it.
            Entity = text;
            Viewer = viewer;
            if (viewer is EVOpenGLControl)
            {
                _TextTexture = GL.GenTexture();
                InitialiseTexture();
            }
        }

        public override void FreeGlResources()
        {
            base.FreeGlResources();
            if (_TextTexture != 0)
                GL.DeleteTexture(_TextTexture);
        }

        public override void DrawForPicking()
        {
            // Frozen layers get no pick name, so their text cannot be selected.
            if (Layer.Frozen) return;

            this.glControl.AddSelectName(this, null);

            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Begin(PrimitiveType.Polygon);
            GL.Vertex3(glControl.WorldToVector3(_Text.Coords));
            GL.Vertex3(glControl.WorldToVector3(_Text.Coords - _Text.yAxis));
            GL.Vertex3(glControl.WorldToVector3(_Text.Coords + _Text.xAxis - _Text.yAxis));
            GL.Vertex3(glControl.WorldToVector3(_Text.Coords + _Text.xAxis));
            GL.End();
        }

        public override void Draw(Set<ViewObjectMode> mode)
        {
            RenderText();
        }

        public override void ShowSelection()
        {
            // Narrowing the depth range to 0..0.9 draws the grips nearer than the text so they are
            // not hidden by it; the full range is restored afterwards.
            GL.DepthRange(0, 0.9);
            glControl.DrawGrip(_Text.Coords, Layer.Locked);
            glControl.DrawGrip(_Text.Coords + _Text.xAxis, Layer.Locked);
            GL.DepthRange(0, 1);
        }

        public override void DrawRotateOutline(double offset, T3DVector normal, T3DTransform trans)
        {
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth(1);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Enable(EnableCap.PolygonOffsetFill);
            GL.PolygonOffset(-1, -1);
            GL.Begin(PrimitiveType.Polygon);

            T3DVector coord = new T3DVector(_Text.Coords);
            trans.ApplyTransform(coord);
            GL.Vertex3(glControl.WorldToVector3(coord));
            GL.Vertex3(glControl.WorldToVector3(coord - _Text.yAxis));
            GL.Vertex3(glControl.WorldToVector3(coord + _Text.xAxis - _Text.yAxis));
            GL.Vertex3(glControl.WorldToVector3(coord + _Text.xAxis));

            GL.End();
            GL.Disable(EnableCap.LineStipple);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
        }

        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
            // Grip 0 sits at Coords and moves the whole text; the other grip, at Coords + xAxis,
            // turns it.
            if (gripIndex == 0)
            {
                DrawDragOutline(offset);
            }
            else
            {
                // Rotate text
                T3DVector xAxis = _Text.xAxis + offset;
                xAxis.Scale(_Text.xAxis.Magnitude() / xAxis.Magnitude());

                // The height axis is rebuilt perpendicular to the new xAxis within the text plane,
                // keeping the original height.
                T3DVector yAxis = _Text.Normal.CrossProduct(xAxis);
                yAxis.Normalize();
                yAxis.Scale(_Text.yAxis.Magnitude());

                GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
                GL.LineWidth(1);
                glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
                GL.Enable(EnableCap.PolygonOffsetFill);
                GL.PolygonOffset(-1, -1);
                GL.Begin(PrimitiveType.Polygon);
                GL.Vertex3(glControl.WorldToVector3(_Text.Coords));
                GL.Vertex3(glControl.WorldToVector3(_Text.Coords - yAxis));
                GL.Vertex3(glControl.WorldToVector3(_Text.Coords + xAxis - yAxis));
                GL.Vertex3(glControl.WorldToVector3(_Text.Coords + xAxis));
                GL.End();
                glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
                GL.Disable(EnableCap.PolygonOffsetFill);
            }
        }

        public override void DrawDragOutline(T3DVector offset)
        {
            T3DVector coord = T3DVector.Add(_Text.Coords, offset);

            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth(1);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Enable(EnableCap.PolygonOffsetFill);
            GL.PolygonOffset(-1, -1);
            GL.Begin(PrimitiveType.Polygon);
            GL.Vertex3(glControl.WorldToVector3(coord));
            GL.Vertex3(glControl.WorldToVector3(coord - _Text.yAxis));
            GL.Vertex3(glControl.WorldToVector3(coord + _Text.xAxis - _Text.yAxis));
            GL.Vertex3(glControl.WorldToVector3(coord + _Text.xAxis));
            GL.End();
            GL.Disable(EnableCap.LineStipple);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
        }

        private void RenderText()
        {
            T3DVector xAxis = new T3DVector(_Text.xAxis);
            // The quad is widened by bitmap size over text size so that the texture edges land
            // outside the text: text 100x20 padded to a 128x32 bitmap scales xAxis by 1.28 and
            // yAxis by 1.6, and the glyphs keep their original extent.
            xAxis.Scale(_BitmapSize.Width / _Text._TextSizeF.Width);
            T3DVector yAxis = new T3DVector(_Text.yAxis);
            yAxis.Scale(_BitmapSize.Height / _Text._TextSizeF.Height);

            // Alpha blending lets the transparent bitmap background show what lies behind, so only
            // the glyph pixels cover it.
            GL.Color4(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            T3DVector coord = new T3DVector(_Text.Coords);

            GL.Enable(EnableCap.Texture2D);
            GL.BindTexture(TextureTarget.Texture2D, _TextTexture);

            GL.Begin(PrimitiveType.Quads);
            // Texture row t=0 is the bitmap's top row, so t=0 goes at Coords and t=1 at Coords
            // minus yAxis, keeping the text upright.
            GL.TexCoord2(0f, 1f);
            GL.Vertex3(glControl.WorldToVector3(T3DVector.Subtract(coord, yAxis)));
            GL.TexCoord2(1f, 1f);
            GL.Vertex3(glControl.WorldToVector3(T3DVector.Subtract(T3DVector.Add(coord, xAxis), yAxis)));
            GL.TexCoord2(1f, 0f);
            GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(coord, xAxis)));
            GL.TexCoord2(0f, 0f);
            GL.Vertex3(glControl.WorldToVector3(coord));
            GL.End();

            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Texture2D);
        }

        private void InitialiseTexture()
        {
            // Without non-power-of-two support each side is rounded up, for example 100x20 to
            // 128x32; otherwise the size is rounded to the nearest integer, and a side under 0.5
            // becomes 0, which the Bitmap constructor rejects.
            var bitmap = glControl.SupportsNonPowerOfTwo
                                ? new Bitmap(Convert.ToInt32(_Text._TextSizeF.Width),
                                             Convert.ToInt32(_Text._TextSizeF.Height),
                                             System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                                : new Bitmap(Convert.ToInt32(MathHelper.NextPowerOfTwo(_Text._TextSizeF.Width)),
                                             Convert.ToInt32(MathHelper.NextPowerOfTwo(_Text._TextSizeF.Height)),
                                             System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Keeps the padded size for RenderText after the bitmap is disposed.
            _BitmapSize = bitmap.Size;

            using (var gfx = Graphics.FromImage(bitmap))
            {
                Brush TextBrush = new SolidBrush(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
                // A transparent clear leaves alpha 0 everywhere except the glyphs, which the
                // blending in RenderText relies on.
                gfx.Clear(Color.Transparent);
                gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                gfx.DrawString(_Text.Text, _Text.TextFont, TextBrush, 0, 0);
            }

            GL.BindTexture(TextureTarget.Texture2D, _TextTexture);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMagFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                                                     System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // GDI+ keeps 32bppArgb pixels in memory as B,G,R,A bytes, which is why the upload
            // reads them as Bgra.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, bitmap.Width, bitmap.Height, 0,
                          OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
            bitmap.UnlockBits(data);
            // TexImage2D has already copied the pixels into the texture, so the bitmap can be
            // released here.
            bitmap.Dispose();
        }
    }
}
