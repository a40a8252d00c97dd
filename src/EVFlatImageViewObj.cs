/*
 * Displays a bitmap as a textured quad in world space, with corners TopLeft, TopLeft + xAxis,
 * BottomRight and TopLeft + yAxis. When the viewer is an EVOpenGLControl, the constructor creates
 * a texture and uploads a resized 32-bit copy of the image. Drawing then binds that texture with
 * alpha blending, and FreeGlResources deletes it. Picking draws the same four corners as a filled
 * polygon, on unfrozen layers only. Stretch and drag outlines draw nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

using OpenTK;
using OpenTK.Platform;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary
{
    public class EVFlatImageViewObj : EVBaseViewObject, IViewObject
    {
        private FlatImageClass _Image { get { return (FlatImageClass)Entity; } }

        /// <summary>
        /// Stays 0 when no texture was created, which FreeGlResources checks before deleting.
        /// </summary>
        private readonly int _ImageTexture;

        public EVFlatImageViewObj(FlatImageClass image, IDataView viewer)
        {
            Entity = image;
            Viewer = viewer;

            // Only an EVOpenGLControl viewer gets a texture; for any other viewer, _ImageTexture
            // keeps its default of 0.
            if (viewer is EVOpenGLControl)
            {
                _ImageTexture = GL.GenTexture();
                InitialiseTexture();
            }
        }

        public override void DrawForPicking()
        {
            if (!Layer.Frozen)
            {
                glControl.AddSelectName(this, null);

                // Fill mode makes the whole interior produce hits, not just the outline.
                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);

                GL.Begin(PrimitiveType.Polygon);
                GL.Vertex3(glControl.WorldToVector3(_Image.TopLeft));
                GL.Vertex3(glControl.WorldToVector3(_Image.TopLeft + _Image.xAxis));
                GL.Vertex3(glControl.WorldToVector3(_Image.BottomRight));
                GL.Vertex3(glControl.WorldToVector3(_Image.TopLeft + _Image.yAxis));
                GL.End();
            }
        }

        public override void Draw(Galmevo.Utils.Set<ViewObjectMode> mode)
        {
            RenderImage();
        }

        public override void ShowSelection()
        {
            glControl.DrawGrip(_Image.TopLeft, Layer.Locked);
            glControl.DrawGrip(_Image.TopLeft + _Image.xAxis, Layer.Locked);
            glControl.DrawGrip(_Image.TopLeft + _Image.yAxis, Layer.Locked);
            glControl.DrawGrip(_Image.BottomRight, Layer.Locked);
        }

        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
        }

        public override void DrawDragOutline(T3DVector offset)
        {
        }

        private void RenderImage()
        {
            // White leaves the texture colours untinted under the default modulate texture
            // environment.
            GL.Color4(Color.White);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);

            // Source-alpha blending lets the transparent parts of the image show what was drawn
            // behind it.
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);

            GL.Enable(EnableCap.Texture2D);
            GL.BindTexture(TextureTarget.Texture2D, _ImageTexture);

            GL.Begin(PrimitiveType.Quads);

            // The first row of the locked bitmap data is uploaded at t = 0, so the top of the
            // image lands on TopLeft.
            GL.TexCoord2(0, 0);
            GL.Vertex3(glControl.WorldToVector3(_Image.TopLeft));

            GL.TexCoord2(1, 0);
            GL.Vertex3(glControl.WorldToVector3(_Image.TopLeft + _Image.xAxis));

            GL.TexCoord2(1, 1);
            GL.Vertex3(glControl.WorldToVector3(_Image.BottomRight));

            GL.TexCoord2(0, 1);
            GL.Vertex3(glControl.WorldToVector3(_Image.TopLeft + _Image.yAxis));

            GL.End();

            // Turned off again so objects drawn later are neither textured nor blended.
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Texture2D);
        }

        private void InitialiseTexture()
        {
            int w, h;

            // Each size is capped at MaxTextureSize, and without non-power-of-two support it is
            // first rounded up. Example: a 1000×600 image becomes 1024×1024, or stays 1000×600
            // with support. The image is stretched to fill the texture, and the 0–1 texture
            // coordinates undo that stretch when it is drawn.
            if (glControl.SupportsNonPowerOfTwo)
            {
                w = Math.Min(glControl.MaxTextureSize, _Image.Image.Width);
                h = Math.Min(glControl.MaxTextureSize, _Image.Image.Height);
            }
            else
            {
                w = Math.Min(glControl.MaxTextureSize, MathHelper.NextPowerOfTwo(_Image.Image.Width));
                h = Math.Min(glControl.MaxTextureSize, MathHelper.NextPowerOfTwo(_Image.Image.Height));
            }

            // In memory, Format32bppArgb is B, G, R, A bytes on little-endian machines, which
            // matches the Bgra/UnsignedByte upload below.
            Bitmap resizedImage = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(resizedImage))
            {
                gfx.DrawImage(_Image.Image, 0, 0, resizedImage.Width, resizedImage.Height);
            }

            GL.BindTexture(TextureTarget.Texture2D, _ImageTexture);
            // A linear minifying filter needs no mipmaps. The GL default filter expects mipmaps,
            // which are never built here, so without this line the texture would be incomplete.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)All.Linear);

            BitmapData data = resizedImage.LockBits(new Rectangle(0, 0, resizedImage.Width, resizedImage.Height),
                ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, resizedImage.Width, resizedImage.Height, 0,
                OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
            // TexImage2D has already copied the pixels into GL, so the bitmap can be unlocked and
            // disposed.
            resizedImage.UnlockBits(data);

            resizedImage.Dispose();
        }

        public override void FreeGlResources()
        {
            base.FreeGlResources();

            if (_ImageTexture != 0) GL.DeleteTexture(_ImageTexture);
        }
    }
}
