/*
 * Wraps an image entity as a view object that shows the picture as a textured quad in an OpenGL
 * view, fills the same quad for picking, and draws dashed outlines while the image is dragged or
 * stretched. The rectangle is always built from Coords as one corner, with xAxis added and yAxis
 * subtracted, so Coords is the corner that shows texture row zero. When the viewer is an
 * EVOpenGLControl, the constructor creates one texture and uploads the bitmap into it once.
 * RenderImage then only binds that texture on each draw, and FreeGlResources deletes it.
 */
using Galmevo.Utils;
using OpenTK.Graphics.OpenGL;
using System;
using System.Drawing;

using DevExpress.XtraEditors;

using Galmevo.WinForms;
using System.Drawing.Imaging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using OpenTK;

namespace Galmevo.EVLibrary
{
	public class EVImageViewObj : EVBaseViewObject, IViewObject
	{
#region Constructors

        public EVImageViewObj(ImageClass image, IDataView viewer)
        {
            Entity = image;
            Viewer = viewer;

            // Only an OpenGL viewer gets a texture; for any other viewer _ImageTexture stays 0,
            // and GL.DeleteTexture in FreeGlResources ignores a 0 name.
            if (viewer is EVOpenGLControl)
            {
                // The texture name must exist before InitialiseTexture binds it and uploads pixels
                // into it.
                _ImageTexture = GL.GenTexture();

                InitialiseTexture();
            }
        }

        #endregion

#region Properties

        private ImageClass _Image
        {
            get { return (ImageClass)Entity; }
        }

        #endregion

        public override void DrawForPicking()
        {
            if (!Layer.Frozen)
            {
                glControl.AddSelectName(this, null);

                // The quad is filled rather than outlined, so a hit anywhere inside the image is
                // picked, not just on its border.
                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
                GL.Begin(PrimitiveType.Polygon);
                GL.Vertex3(glControl.WorldToVector3(_Image.Coords));
                GL.Vertex3(glControl.WorldToVector3(T3DVector.Subtract(_Image.Coords, _Image.yAxis)));
                GL.Vertex3(glControl.WorldToVector3(T3DVector.Subtract(T3DVector.Add(_Image.Coords, _Image.xAxis), _Image.yAxis)));
                GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(_Image.Coords, _Image.xAxis)));
                GL.End();
            }
        }

		public override void Draw(Set<ViewObjectMode> mode)
		{
			RenderImage();
			
			if (_Image.Selected) ShowSelection();
		}

		public override void ShowSelection()
        {
            // Grips sit on three corners: Coords, the end of xAxis and the end of -yAxis.
            // DrawStretchOutline treats index 1 as the xAxis stretch and any index other than -1,
            // 0 and 1 as the yAxis one.
            glControl.DrawGrip(_Image.Coords, Layer.Locked);
            glControl.DrawGrip(_Image.Coords.Add(_Image.xAxis), Layer.Locked);
            glControl.DrawGrip(_Image.Coords.Sub(_Image.yAxis), Layer.Locked);
		}

		/// <summary>
		/// Previews dragging grip gripIndex by offset without changing the entity. Index 0 or -1 is
		/// a plain move, index 1 scales width and height together, and any other index turns the
		/// image about Coords at constant size.
		/// </summary>
		public override void DrawStretchOutline(int gripIndex, T3DVector offset)
		{
            // Inside of entity test
            if (gripIndex == 0 || gripIndex == -1)
			{
				DrawDragOutline(offset);
			}
			else if (gripIndex == 1)
			{
                // Stretch XAxis
                T3DVector newXAxis = new T3DVector(_Image.xAxis);
                T3DVector temp = new T3DVector();
                // Only the part of the offset along xAxis counts, so motion across that axis does
                // not change the width.
                offset.ProjectOnto(_Image.xAxis, temp);
                newXAxis.AddVector(temp);

                T3DVector newYAxis = new T3DVector(_Image.yAxis);
                newYAxis.Normalize();
                // The height follows the new width through the entity's Height to Width ratio.
                // Example: Height 100, Width 200, an xAxis of length 10 and a projected offset of
                // 2 give a newXAxis of length 12 and a newYAxis of 12*100/200 = 6.
                newYAxis.Scale(newXAxis.Magnitude() * _Image.Height / _Image.Width);

                GL.Color3(glControl.GetColor(Layer.LayerColor));
                GL.LineWidth(1.0f);
                glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
                // The negative polygon offset pulls the dashed lines towards the viewer, so the
                // image drawn in the same plane does not hide them.
                GL.Enable(EnableCap.PolygonOffsetLine);
                GL.PolygonOffset(-1.0f, -1.0f);
                GL.Begin(PrimitiveType.Polygon);
                GL.Vertex3(glControl.WorldToVector3(_Image.Coords));
                GL.Vertex3(glControl.WorldToVector3(T3DVector.Subtract(_Image.Coords, newYAxis)));
                GL.Vertex3(glControl.WorldToVector3(T3DVector.Subtract(T3DVector.Add(_Image.Coords, newXAxis), newYAxis)));
                GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(_Image.Coords, newXAxis)));
                GL.End();
                glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
                GL.Disable(EnableCap.PolygonOffsetLine);
            }
			else
			{
                // Stretch YAxis
                T3DVector newYAxis = new T3DVector(_Image.yAxis);
                // The yAxis grip sits at Coords - yAxis, so -yAxis plus offset is the vector from
                // Coords to where that grip has been dragged.
                newYAxis.Scale(-1.0);
                newYAxis.AddVector(offset);
                // Rescaling to the old yAxis length keeps only the new direction, so this grip
                // rotates the image rather than resizing it.
                newYAxis.Scale(_Image.yAxis.Magnitude() / newYAxis.Magnitude());
                // The new width direction is the normal crossed with the new edge direction, set
                // to the old width, which keeps the corners right-angled and the size unchanged.
                T3DVector newXAxis = _Image.Normal.CrossProduct(newYAxis);
                newXAxis.Normalize();
                newXAxis.Scale(_Image.xAxis.Magnitude());

                GL.Color3(glControl.GetColor(Layer.LayerColor));
                GL.LineWidth(1.0f);
                glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
                GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
                GL.Enable(EnableCap.PolygonOffsetLine);
                GL.PolygonOffset(-1.0f, -1.0f);
                GL.Begin(PrimitiveType.Polygon);
                GL.Vertex3(glControl.WorldToVector3(_Image.Coords));
                // newYAxis here points from Coords towards the dragged grip, the old -yAxis sense,
                // so these vertices add it instead of subtracting it.
                GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(_Image.Coords, newYAxis)));
                GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(T3DVector.Add(_Image.Coords, newXAxis), newYAxis)));
                GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(_Image.Coords, newXAxis)));
                GL.End();
                glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
                GL.Disable(EnableCap.PolygonOffsetLine);
			}
		}

		public override void DrawDragOutline(T3DVector offset)
		{
			// This is the same rectangle as the picking quad, moved as a whole by offset.
			T3DVector newstart = T3DVector.Add(_Image.Coords, offset);

			GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1.0f);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Enable(EnableCap.PolygonOffsetLine);
            GL.PolygonOffset(-1.0f, -1.0f);
            GL.Begin(PrimitiveType.Polygon);
            GL.Vertex3(glControl.WorldToVector3(newstart));
			GL.Vertex3(glControl.WorldToVector3(T3DVector.Subtract(newstart, _Image.yAxis)));
			GL.Vertex3(glControl.WorldToVector3(T3DVector.Subtract(T3DVector.Add(newstart, _Image.xAxis), _Image.yAxis)));
			GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(newstart, _Image.xAxis)));
            GL.End();
            GL.Disable(EnableCap.LineStipple);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
        }

		private void RenderImage()
		{
			T3DVector xAxis = new T3DVector(_Image.xAxis);
			T3DVector yAxis = new T3DVector(_Image.yAxis);

			// White leaves the texture colours unchanged under GL's default modulate texture mode.
			// The blend function lets the bitmap's alpha show what lies behind it.
			GL.Color4(glControl.GetColor(Color.White));
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);

            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
			
			T3DVector pos = new T3DVector(_Image.Coords);
			GL.Enable(EnableCap.Texture2D);
			GL.BindTexture(TextureTarget.Texture2D, _ImageTexture);
			GL.Begin(PrimitiveType.Quads);
			// Texture row 0 holds the first bitmap row uploaded, which is the top of the picture.
			// Mapping t=0 to Coords and t=1 to Coords - yAxis therefore shows the image upright.
			GL.TexCoord2(0.0f, 1.0f);
			GL.Vertex3(glControl.WorldToVector3(T3DVector.Subtract(pos, yAxis)));
			GL.TexCoord2(1.0f, 1.0f);
			GL.Vertex3(glControl.WorldToVector3(T3DVector.Subtract(T3DVector.Add(pos, xAxis), yAxis)));
			GL.TexCoord2(1.0f, 0.0f);
			GL.Vertex3(glControl.WorldToVector3(T3DVector.Add(pos, xAxis)));
			GL.TexCoord2(0.0f, 0.0f);
			GL.Vertex3(glControl.WorldToVector3(pos));
			GL.End();
            // Blending and texturing are switched off so that later drawing is neither textured
            // nor blended.
            GL.Disable(EnableCap.Blend);
			GL.Disable(EnableCap.Texture2D);
		}

        private void InitialiseTexture()
        {
            Bitmap bmp;
            // Without non-power-of-two support, the bitmap is enlarged to the next powers of two
            // and the picture is stretched to fill it, so texture coordinates 0 to 1 still cover
            // the whole image. Example: a 300x200 image becomes a 512x256 bitmap.
            if (glControl.SupportsNonPowerOfTwo)
                bmp = new Bitmap(_Image.Image.Width, _Image.Image.Height, PixelFormat.Format32bppArgb);
            else
                bmp = new Bitmap(Convert.ToInt32(MathHelper.NextPowerOfTwo(_Image.Image.Width)),
                    Convert.ToInt32(MathHelper.NextPowerOfTwo(_Image.Image.Height)), PixelFormat.Format32bppArgb);

            // Redrawing into a new 32bpp ARGB bitmap gives one known pixel layout, whatever the
            // format of the source image.
            using (System.Drawing.Graphics gfx = System.Drawing.Graphics.FromImage(bmp))
                gfx.DrawImage(_Image.Image, 0, 0, bmp.Width, bmp.Height);
            BitmapData data;

            GL.BindTexture(TextureTarget.Texture2D, _ImageTexture);
            GL.TexParameter(
                TextureTarget.Texture2D,
                TextureParameterName.TextureMagFilter,
                (int)TextureMagFilter.Linear);
            // Linear minification without mipmaps is used because only level 0 is uploaded; the
            // default mipmapped filter would leave the texture incomplete.
            GL.TexParameter(
                TextureTarget.Texture2D,
                TextureParameterName.TextureMinFilter,
                (int)TextureMinFilter.Linear);
            data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            // 32bpp ARGB pixels lie in memory as blue, green, red and alpha bytes, hence the Bgra
            // format with unsigned bytes.
            GL.TexImage2D(TextureTarget.Texture2D, 0,
                PixelInternalFormat.Rgba,
                bmp.Width, bmp.Height, 0,
                OpenTK.Graphics.OpenGL.PixelFormat.Bgra,
                PixelType.UnsignedByte, data.Scan0);
            // GL.TexImage2D has already copied the pixels, so the bitmap can be unlocked and
            // disposed at once.
            bmp.UnlockBits(data);

            bmp.Dispose();
        }

        public override void FreeGlResources()
        {
            GL.DeleteTexture(_ImageTexture);
        }

        private int _ImageTexture = 0;
	}
}
