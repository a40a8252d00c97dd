/*
 * Exposes the control's camera, data-extent, display-flag, print-font and texture-capability state
 * as properties, mostly hidden from the designer, and holds the code that renders one frame. Draw
 * clears the buffers and loads _ProjectionMatrix and _ModelViewMatrix. It then renders the view
 * objects, selection highlights, grid, axes and overlays, and swaps buffers. SetupViewport has to
 * rebuild _ProjectionMatrix after any change to perspective mode, clip planes or control size, or
 * Draw keeps using a stale projection. DoPaint makes the GL context current before drawing and
 * swallows every exception. The screen-capture methods paint first and then read the framebuffer
 * back with ReadPixels, flipping the rows to GDI+ order.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using OpenTK;
using System.Drawing;
using System.Drawing.Imaging;
using Galmevo.Utils;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Properties;
using System.ComponentModel;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// Implementation of OpenGL control
    /// </summary>
    public partial class EVOpenGLControl : GLControl, IEditView, IDataView, IScalePrintViewport, DevExpress.XtraPrinting.IPrintable
	{

        #region Properties

        // basic drawing object information
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public T3DVector ScreenNormal
		{
			get
			{
				// Eye position minus view centre, not normalised, so its length is the eye
				// distance; for example, eye (0,0,10) and centre (0,0,0) give (0,0,10).
				Vector3 v = Vector3.Subtract(_Viewport.EyePoint, _Viewport.CentreView);
				return new T3DVector(v.X, v.Y, v.Z);
			}
		}

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public T3DVector UpVector
        {
            get
            {
				return new T3DVector(_Viewport.EyeUpVector.X, _Viewport.EyeUpVector.Y, _Viewport.EyeUpVector.Z);
			}
			set
			{
				// Components are narrowed from double to float, so precision beyond single is
				// lost; ProjectionChanged is called only after the new vector is stored.
				_Viewport.EyeUpVector = new Vector3((float)value.X, (float)value.Y, (float)value.Z);
				ProjectionChanged();
			}
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public T3DRectPrism DataExtents
        {
            get
            {
				return _DataExtents;
			}
        }

        [Browsable(false)]
        [DefaultValue(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool NoDataToDisplay
        {
            get
            {
				return _NoDataToDisplay;
			}
			set
			{
				// Draw reads this flag every frame; when true it shows the no-data message instead
				// of any view object.
				_NoDataToDisplay = value;
			}
        }

        [Browsable(false)]
        [DefaultValue(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool DataExceedance{
            get
            {
                // Only the Z range is tested; for example, MinZ -100 and MaxZ 5000 compare a range
                // of 5100 against DATA_EXCEEDANCE, and the X and Y extents are ignored.
                return _DataExtents.MaxZ - _DataExtents.MinZ > DATA_EXCEEDANCE;
            }
        }

        [Browsable(false)]
        [DefaultValue(ZoomMode.Full)]
        public ZoomMode Zoomable
        {
            get
            {
				return _Zoomable;
			}
			set
			{
				_Zoomable = value;
			}
        }

        [Browsable(false)]
        [DefaultValue(false)]
        public bool ReverseDrawOrder
        {
            get
            {
				return _RevDrawOrder;
			}
			set
			{
				// Draw uses this to pick _RevViewObjects instead of _ViewObjects when drawing
				// selection highlights.
				_RevDrawOrder = value;
			}
        }

        [Browsable(false)]
        [DefaultValue(false)]
        public bool BlackAndWhite
        {
            get
            {
				return _BlackAndWhite;
			}
			set
			{
				// GetColor and GetBackgroundColor convert every colour to grey while this is set.
				_BlackAndWhite = value;
			}
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Set<ViewObjectMode> ViewMode
        {
            get
            {
				return _ViewMode;
			}
			set
			{
				// The set is kept by reference, and Draw adds and removes DrawFast on it in place,
				// so a caller that shares the set sees those changes.
				_ViewMode = value;
			}
        }

        [Browsable(false)]
        [DefaultValue(10.0f)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public float MinimumZoomSize
        {
            get
            {
				return _MinimumZoomSize;
			}
			set
			{
				_MinimumZoomSize = value;
			}
        }

        [Browsable(false)]
        public int ScreenWidth
        {
            get
            {
				return this.Width;
			}
        }

        [Browsable(false)]
        public int ScreenHeight
        {
            get
            {
				return this.Height;
			}
        }
        #region Camera Properties
        // Set coordinate origin for 3D field drawing object (used when drawing by converting world coords to local coords)
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public T3DVector Origin
        {
            get
            {
                return _CoordinateOrigin;
            }
            set
            {
                _CoordinateOrigin = value;
            }
        }
        
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public T3DVector EyeVector
        {
            get
            {
                return new T3DVector(_Viewport.EyePoint.X, _Viewport.EyePoint.Y, _Viewport.EyePoint.Z);
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public T3DVector CentreView
        {

            get
            {
                return new T3DVector(_Viewport.CentreView.X, _Viewport.CentreView.Y, _Viewport.CentreView.Z);
			}
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public T3DVector WorldCentre
        {
            get
            {
				// CentreView returns local coordinates; this converts the same point back to world
				// coordinates through the viewport.
				return this.Viewport.ConvertFromLocal(this.Viewport.CentreView);
			}
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public T3DVector WorldViewer
        {
            get
            {
				return this.Viewport.ConvertFromLocal(this.Viewport.EyePoint);
            
			}
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Point ScreenCentre
        {
            get
            {
				// Integer division, so an odd size rounds down; for example, a width of 801 gives
				// 400.
				return new Point(Width / 2, Height / 2);
			}
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public EVOpenGLControlState Viewport
        {
            get
            {
				return _Viewport;
			}
			set
			{
				_Viewport = value;
			}
        }

		[Browsable(false)]
		public bool Perspective
		{
			get
			{
				// Returns false rather than throwing when no viewport state is attached.
				return _Viewport != null ? _Viewport.Perspective : false;
			}
			set
			{
				// The guard is needed because SetupViewport dereferences _Viewport; without a
				// viewport the new value is silently dropped.
				if (_Viewport != null)
				{
					_Viewport.Perspective = value;
					SetupViewport();
				}
			}
		}

		#endregion

		[Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public List<EVBaseViewObject> ViewObjects
        {
            get
            {
				// Returns the live list, so adding or removing items changes what the next Draw
				// renders.
				return _ViewObjects;
			}
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public AfterRenderDelegate BeforeRender
        {
            get
            {
				// Invoked in Draw before RenderDataFast; it is skipped whenever the no-data
				// message is shown instead of the data.
				return _BeforeRender;
			}
			set
			{
				_BeforeRender = value;
			}
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public AfterRenderDelegate AfterRender
        {
            get
            {
				// Invoked after the grid, grade lines, axes and overview extents are drawn, and
				// before the tool manager's AfterRender.
				return _AfterRender;
			}
			set
			{
				_AfterRender = value;
			}
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public GetViewObjectsDelegate GetViewObjectsDelegate
        {
            get
            {
				return _GetViewObjects;
			}
			set
			{
				_GetViewObjects = value;
			}
        }

        #region Print settings
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public float PrintFontSize
        {
            get
            {
				return _TextPrintFont.Size;
			}
			set
			{
				// The font is replaced only when the size really changes; the family-name
				// constructor yields regular style, so set the size before PrintFontStyle.
				if (_TextPrintFont.Size != value)
					_TextPrintFont = new System.Drawing.Font(_TextPrintFont.FontFamily.Name, value);
			}
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public FontStyle PrintFontStyle
        {
            get
            {
				return _TextPrintFont.Style;
			}
			set
			{
				// This Font constructor keeps the family and size of the current font and changes
				// only the style.
				if( _TextPrintFont.Style != value )
					_TextPrintFont = new System.Drawing.Font(_TextPrintFont, value);
			}
        }
        #endregion

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool SupportsNonPowerOfTwo
		{
			get
			{
				return _SupportsNonPowerOfTwo;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int MaxTextureSize
		{
			get
			{
				return _MaxTextureSize;
			}
		}

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ITextureProvider TextureProvider
		{
			get{
				return _TextureProvider;
			}
			set{
				_TextureProvider = value;
			}
		}
        #endregion
        #region Public Utility Methods
        /// <summary>
        /// Immediate-mode drawing that needs a current context inside a frame; each point is
        /// converted by WorldToVector3 before being emitted.
        /// </summary>
        public void DrawPolygon(IEnumerable<T3DVector> points, Color color, OpenGLPolygonStipple.StippleType stipple = OpenGLPolygonStipple.StippleType.None)
        {
            GL.Color3(color);
            // Stipple is enabled only for this polygon and disabled under the same condition
            // afterwards, so the pattern does not carry over to later drawing.
            if (stipple != OpenGLPolygonStipple.StippleType.None)
            {
                GL.Enable(EnableCap.PolygonStipple);
                GL.PolygonStipple(OpenGLPolygonStipple.Stipple(stipple));
            }

            GL.Begin(PrimitiveType.Polygon);
            foreach (T3DVector p in points)
                GL.Vertex3(WorldToVector3(p));
            GL.End();
            if (stipple != OpenGLPolygonStipple.StippleType.None)
                GL.Disable(EnableCap.PolygonStipple);

        }
        public void DrawUnfilledPolygon(IEnumerable<T3DVector> points, Color color)
        {
            // Polygon mode stays at Line after this returns, and DrawPolygon does not set it, so a
            // filled polygon drawn next needs the mode set back to Fill.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Color3(color);

            GL.Begin(PrimitiveType.Polygon);
            foreach (T3DVector p in points)
                GL.Vertex3(WorldToVector3(p));
            GL.End();
        }

        public float Dpi()
        {
            // Each call creates and disposes a Graphics for the control and reports only the
            // horizontal DPI.
            using (Graphics g = this.CreateGraphics())
            {
                return g.DpiX;
            }
        }

		// Snap the given point to the current grid settings
		public void SnapPointToGrid(T3DVector point)
		{
			// Delegates to the grid object and passes this control so the grid can read the
			// current view.
			_GridObject.SnapPointToGrid(this, point);
		}

		// Preserve the current print font (if no metafile resolution is being used, printoutdata will hammer the print font - need to do some better handling of this)
        public void SaveTextPrintFont()
        {
            // Stores a reference only; RestoreTextPrintFont puts back whatever font was last saved
            // here.
            _SaveTextPrintFont = _TextPrintFont;
        }

        public void RestoreTextPrintFont()
        {
            _TextPrintFont = _SaveTextPrintFont;
        }

        // Specify another font style to use for drawing text
        public void SetTextPrintFont(float size, FontStyle style)
        {
            // Keeps the current family but replaces size and style together, unlike PrintFontSize,
            // which resets the style.
            _TextPrintFont = new Font(_TextPrintFont.FontFamily, size, style);
        }

		// Specify another set of clip planes to use for drawing (used to resolve zBuffer problems - depth buffer precision on orthographic
		// view goes haywire when near/far clip planes are very close in orders of magnitude to various coordinate points in view
		// This is triggered where the view is set to some arbitrary position in bearing/pitch/roll (azimuth/declination).
        public void SetClipPlanes(double nearClip, double farClip)
        {
            // Both planes are scaled by Z_COMPRESSION because SetupViewport scales eye Z by the
            // same factor k before the orthographic clip. A depth z lands between near·k and far·k
            // exactly when it lies between nearClip and farClip.
            _Viewport.NearClipOrtho = nearClip * Z_COMPRESSION;
            _Viewport.FarClipOrtho = farClip * Z_COMPRESSION;
            SetupViewport();

            // Listeners are notified only after the projection has been rebuilt, so they read the
            // new matrix.
            _ViewportChanged?.Invoke(this);
        }

        public T3DTransform GetTransform()
        {
            return _Viewport.GetTransform();
        }

        public bool ThumbnailCallback()
        {
            // Passed as the abort callback that GetThumbnailImage requires.
            return true;
        }

        public Image GetThumbnail()
        {
            try
            {
                // Repaints the full frame, then scales it to 128 by 128 whatever the control's
                // aspect ratio.
                Image img = GetScreenBitmap().GetThumbnailImage(128, 128, new Image.GetThumbnailImageAbort(ThumbnailCallback), IntPtr.Zero);

                return img;
            }
            catch (Exception)
            {
                // Any failure, including a missing GL context, gives null instead of an exception.
                return null;
            }
        }

        public void CopyToClipboard()
        {
            // Repaints before copying, so the clipboard receives the current frame.
            Clipboard.SetImage(GetScreenBitmap());
        }
        #endregion
        #region Internal utility methods
		public Bitmap GetScreenBitmap(BaseEntity entity)
		{
			// Renders only the given entity's view objects, then reads back the framebuffer.
			DoPaint(entity);
			return GetScreenBitmapNoPaint();
		}

		public Bitmap GetScreenBitmap()
		{
			DoPaint();
			return GetScreenBitmapNoPaint();
		}

        private Bitmap GetScreenBitmapNoPaint()
		{
			// ReadPixels needs a current context; without one this throws instead of reading an
			// undefined buffer.
			if (OpenTK.Graphics.GraphicsContext.CurrentContext == null)
			{
				throw new OpenTK.Graphics.GraphicsContextMissingException();
			}

			// With the default GL pack alignment of 4, GL rows and 24bpp GDI+ rows share the same
			// padded stride; for example, a width of 101 gives 303 bytes padded to 304 in both.
			Bitmap bmp = new System.Drawing.Bitmap(this.Width, this.Height);
			System.Drawing.Imaging.BitmapData data = bmp.LockBits(this.ClientRectangle, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
			// Bgr with unsigned bytes matches the blue, green, red byte order of a 24bpp GDI+
			// bitmap.
			OpenTK.Graphics.OpenGL.GL.ReadPixels(0, 0, this.Width, this.Height, OpenTK.Graphics.OpenGL.PixelFormat.Bgr, OpenTK.Graphics.OpenGL.PixelType.UnsignedByte, data.Scan0);
			bmp.UnlockBits(data);

			// GL returns the bottom row first. Rotating 180 degrees and then flipping X amounts to
			// a vertical flip, which puts row zero at the top.
			bmp.RotateFlip(RotateFlipType.Rotate180FlipX);
			return bmp;
		}

		public Bitmap GetScreenBitmap(System.Drawing.Rectangle rect)
		{
			DoPaint();

			if (OpenTK.Graphics.GraphicsContext.CurrentContext == null)
			{
				throw new OpenTK.Graphics.GraphicsContextMissingException();
			}

			// The full-frame bitmap is disposed on exit; only the cropped outBmp is returned, and
			// the caller owns it.
			using (Bitmap bmp = new System.Drawing.Bitmap(this.Width, this.Height))
			{
				System.Drawing.Imaging.BitmapData data = bmp.LockBits(this.ClientRectangle, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
				OpenTK.Graphics.OpenGL.GL.ReadPixels(0, 0, this.Width, this.Height, OpenTK.Graphics.OpenGL.PixelFormat.Bgr, OpenTK.Graphics.OpenGL.PixelType.UnsignedByte, data.Scan0);
				bmp.UnlockBits(data);

				bmp.RotateFlip(RotateFlipType.Rotate180FlipX);

				Bitmap outBmp = new Bitmap(rect.Width, rect.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
				using (Graphics g = Graphics.FromImage(outBmp))
				{
					// Copies the rect region at a 1:1 pixel scale; any part of rect outside the
					// control leaves those pixels of outBmp unfilled.
					g.DrawImage(bmp, new Rectangle(0, 0, rect.Width, rect.Height), rect, GraphicsUnit.Pixel);
				}
				return outBmp;
			}
		}

		// Must always be called after any change to
		// Perspective/Ortho or Angle, theta or phi or their transforms
		// or window resize (but the BearingCamera calls it for us).
        public void SetupViewport()
        {
            // The perspective projection takes its view angle in radians and needs a positive near
            // clip below the far clip; for example, an 800 by 600 control gives an aspect ratio of
            // 1.333.
            if (_Viewport.Perspective)
            {
				_ProjectionMatrix = Matrix4.CreatePerspectiveFieldOfView(
				   (float)_Viewport.ViewAngle,	// view angle
				   (float)Width / (float)Height,// aspect ratio
				   (float)_Viewport.NearClip,	// z near
				   (float)_Viewport.FarClip);	// z far
			}
			else
			{
				// The orthographic box size comes from ViewportXScale and ViewportYScale and uses
				// the separate ortho clip planes set by SetClipPlanes.
				_ProjectionMatrix = OpenTK.Matrix4.CreateOrthographic((float)ViewportXScale(), (float)ViewportYScale(), (float)_Viewport.NearClipOrtho, (float)_Viewport.FarClipOrtho);
				// Pre-multiplying the scale compresses eye Z by Z_COMPRESSION before the
				// orthographic clip, matching the scaling done in SetClipPlanes.
				_ProjectionMatrix = OpenTK.Matrix4.Mult(OpenTK.Matrix4.CreateScale(1, 1, Z_COMPRESSION), _ProjectionMatrix);
			}

			// Records the window rectangle, origin plus pixel size, that matches the GL.Viewport
			// call made in Draw.
			_ViewportMatrix[0] = 0;					// window coordinates
			_ViewportMatrix[1] = 0;
			_ViewportMatrix[2] = this.Width;	// Width of window
			_ViewportMatrix[3] = this.Height;	// Height of window
        }

        public void ResizeWindow()
        {
            // Rebuilds the projection for the new aspect ratio before notifying listeners.
            SetupViewport();

            _ViewportChanged?.Invoke(this);
        }

        public void SetViewportFromOther(EVOpenGLControl parentGlControl)
        {
            // Copies the camera from the other control, rebuilds the projection and calls
            // ProjectionChanged; listeners are notified last.
            _Viewport.SetFromOtherViewport(parentGlControl.Viewport);
            SetupViewport();
            ProjectionChanged();

            _ViewportChanged?.Invoke(this);
        }

        public void DoPaint()
        {
            try
            {
                // The context has to be made current because several controls can draw on one
                // thread; a failure here leaves the previous frame on screen.
                base.MakeCurrent();
                this.Draw();
            }
            catch
            {
            }
        }

		public void DoPaint(BaseEntity entity)
		{
			try
			{
				base.MakeCurrent();
				// Sets the clear colour and swaps buffers, then makes the context current again
				// before drawing only the entity's objects.
				GL.ClearColor(this.BackColor);
				this.SwapBuffers();
				base.MakeCurrent();
				this.Draw(entity);
			}
			catch
			{
			}
		}
  

		void DrawForSelection(bool selectedOnly)
		{
			// Clears to white and loads the same matrices as Draw. No SwapBuffers is called, so
			// the picking image never appears on screen.
			GL.ClearColor(Color.White);
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);

			GL.Enable(EnableCap.DepthTest);
			GL.Enable(EnableCap.Blend);
			GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
			GL.RenderMode(RenderingMode.Render);

			//Init OpenGL
			GL.Viewport(0, 0, this.Width, this.Height);
			GL.MatrixMode(MatrixMode.Projection);
			GL.LoadMatrix(ref _ProjectionMatrix);
			GL.MatrixMode(MatrixMode.Modelview);
			GL.LoadMatrix(ref _ModelViewMatrix);

			RenderDataForPicking(selectedOnly, false);
			GL.Flush();

		}

		private void Draw(BaseEntity entity)
		{
			if (this.DesignMode)
				return;

			// Read from user settings on every frame, defaulting to false when the setting is
			// absent.
			_UseLayerColor = AppUtils.UserData.asBool("General/UseLayerColors", false);
			CheckError("begin draw");

			GL.ClearColor(this.BackColor);
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);

			GL.Enable(EnableCap.DepthTest);
			GL.Enable(EnableCap.Blend);
			GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
			GL.RenderMode(RenderingMode.Render);

			//Init OpenGL
			GL.Viewport(0, 0, this.Width, this.Height);
			GL.MatrixMode(MatrixMode.Projection);
			GL.LoadMatrix(ref _ProjectionMatrix);
			GL.MatrixMode(MatrixMode.Modelview);
			GL.LoadMatrix(ref _ModelViewMatrix);

			// Only view objects whose Entity equals the argument are drawn; selection, grid and
			// overlays are all skipped.
			foreach (EVBaseViewObject obj in _ViewObjects)
				if (obj.Entity == entity)
					obj.Draw(_ViewMode);
			GL.Flush();
            this.SwapBuffers();
		}

		private void Draw()
		{
			if (this.DesignMode)
				return;

			_Stopwatch.Start();

			_UseLayerColor = AppUtils.UserData.asBool("General/UseLayerColors", false);
			CheckError("begin draw");

			GL.ClearColor(this.BackColor);
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);

			GL.Enable(EnableCap.DepthTest);
			GL.Enable(EnableCap.Blend);
			GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
			GL.RenderMode(RenderingMode.Render);

            //Init OpenGL
			GL.Viewport(0, 0, this.Width, this.Height);
			GL.MatrixMode(MatrixMode.Projection);
			GL.LoadMatrix(ref _ProjectionMatrix);
			GL.MatrixMode(MatrixMode.Modelview);
			GL.LoadMatrix(ref _ModelViewMatrix);

			// With no owner, or with the flag set, only the red centred message is drawn, and the
			// render callbacks, view objects and overlays are skipped.
			if (_Owner == null || _NoDataToDisplay)
			{
				Prepare2DGraphics();

				RectangleF rect = MeasureString(strResources.stNoDataToDisplay);
				// For example, Left 0, Width 800 and a text width of 200 give x = 300.
				// Convert.ToInt16 rounds the value, and it throws if the value falls outside the
				// short range, which DoPaint then swallows.
				DrawString(strResources.stNoDataToDisplay, new Point((int)Convert.ToInt16(Left + Width / 2 - rect.Width / 2), (int)Convert.ToInt16(Top + Height / 2 - rect.Height / 2)), Color.Red);

				End2DGraphics();
			}
			else
			{
				#region Draw and render view objects
				// pre render
				_BeforeRender?.Invoke(this);

				_GripOverlap.Clear();

				// In Full mode, DrawFast is added while dragging or zooming. The removal below
				// checks _Dragging only, so a frame drawn while only zooming leaves DrawFast in
				// ViewMode.
				if (ViewMode.Contains(ViewObjectMode.Full))
				{
					if (_Dragging || _Zooming)
						ViewMode.Add(ViewObjectMode.DrawFast);
				}

				RenderDataFast(ViewMode);

				if (ViewMode.Contains(ViewObjectMode.DrawFast) && _Dragging)
					ViewMode.Remove(ViewObjectMode.DrawFast);

				// Selection highlights are drawn in 2D with depth testing off so they sit over the
				// geometry; thumbnail and overview modes skip them.
				if (!ViewMode.Contains(ViewObjectMode.Thumbnail) && !ViewMode.Contains(ViewObjectMode.Overview))
				{
					GL.Disable(EnableCap.DepthTest);
					Prepare2DGraphics();
					
                    if (!_RevDrawOrder)
                    {
                        foreach (EVBaseViewObject obj in _ViewObjects)
                            if (obj.Entity.Selected)
                                obj.ShowSelection();
                    }
                    else
                    {
                        foreach (EVBaseViewObject obj in _RevViewObjects)
                            if (obj.Entity.Selected)
                                obj.ShowSelection();
                    }

                    End2DGraphics();
					GL.Enable(EnableCap.DepthTest);
				}

				// Grid, grade lines, optional axes and overview extents are drawn after the
				// selection pass, in that order.
				_GridObject.DisplayGrid(this);
				DisplayGradeLines();

                if (_ShowAxes)
                    DisplayAxes();

                if (ViewMode.Contains(ViewObjectMode.Overview))
					DisplayViewExtents();

				_AfterRender?.Invoke(this);

				if (_ToolManager != null)
					_ToolManager.AfterRender(this);

                // flash vertex position after vertex move on screen
				if (_FlashState > 0 && _FlashState % 2 == 1)
				{
					Prepare2DGraphics();
					GL.Color3(Color.Blue);
					GL.LineWidth(2f);

					Point pt;
					if (WorldToGLScreen(_FlashCoords, out pt))
					{
						int size = 6 + _FlashState;
						// The depth range is narrowed so the square sits in front of the scene,
						// then restored to the full range at once.
						GL.DepthRange(0.0, 0.9);
						GL.Begin(PrimitiveType.LineLoop);
						GL.Vertex2(pt.X - size, pt.Y - size);
						GL.Vertex2(pt.X + size, pt.Y - size);
						GL.Vertex2(pt.X + size, pt.Y + size);
						GL.Vertex2(pt.X - size, pt.Y + size);
						GL.End();
						GL.DepthRange(0.0, 1.0);
					}

					End2DGraphics();
					GL.LineWidth(1f);
				}
				#endregion
			}
            
			GL.Flush();

			// swap the double buffer
			this.SwapBuffers();

			// Uses the no-paint readback so that capturing a frame does not call back into Draw.
			if (AviRecorder.Recording)
			{
				AviRecorder.Instance.SaveImage(GetScreenBitmapNoPaint());
			}

		}

		/// <summary>
		/// Drains every queued GL error flag and logs each one with the label; it returns true only
		/// when none was pending.
		/// </summary>
		public static bool CheckError(string s)
		{
			bool no_error = true;
			OpenTK.Graphics.OpenGL.ErrorCode errorCode = GL.GetError();
			while (errorCode != OpenTK.Graphics.OpenGL.ErrorCode.NoError)
			{
				no_error = false;
				 AppUtils.LogError(String.Format("OpenGL error [{0}] {1}", s, errorCode.ToString()));
                errorCode = GL.GetError();
            }

			return no_error;
		}

        //currently used to draw click-drag rectangle
		public void DrawSelectRectangle(Rectangle r)
		{
			Prepare2DGraphics();
			GL.Color3(1.0f / 2.0f, 1.0f / 2.0f, 1.0f / 2.0f);
			SetLineStyle(BaseLayer.LayerLineStyle.Dotted);
			GL.LineWidth(1f);
			GL.Begin(PrimitiveType.LineLoop);
			// Window coordinates run top-down while the 2D GL space runs bottom-up; for example,
			// Height 600 and Top 100 give y = 500.
			GL.Vertex3(r.Left, Height - r.Top, 1);
			GL.Vertex3(r.Right, Height - r.Top, 1);
			GL.Vertex3(r.Right, Height - r.Bottom, 1);
			GL.Vertex3(r.Left, Height - r.Bottom, 1);
			GL.End();
			// Restoring Solid disables line stipple so that later lines are not dotted.
			SetLineStyle(BaseLayer.LayerLineStyle.Solid);
			End2DGraphics();
		}

        public Color GetColor(ILayer layer)
		{
			return GetColor(layer.LayerColor);
		}

		// convert color to displayed color (white -> black if black background etc)
        public Color GetColor(Color color)
        {
            // Only an exact ARGB match for opaque black becomes white, so semi-transparent black
            // is left unchanged; the grey conversion then applies to the result.
            if (_BlackBackground)
            {
                if (color.ToArgb() == Color.Black.ToArgb())
                    return Color.White;
            }
            if (_BlackAndWhite)
                return Utilities.ColorToGray(color);
            return color;
        }

        // return correct background color
        public Color GetBackgroundColor()
        {
            // Depends only on _BlackBackground; black-and-white mode does not affect this
            // overload.
            if (!_BlackBackground)
                return Color.White;
            return Color.Black;
        }

        // convert color to displayed background color (black -> white if black background etc)
        public Color GetBackgroundColor(Color color)
        {
            // Mirrors GetColor: opaque white becomes black on a black background, and then grey
            // conversion applies in black-and-white mode.
            if (_BlackBackground)
            {
                if (color.ToArgb() == Color.White.ToArgb())
                    return Color.Black;
            }
            if (_BlackAndWhite)
                return Utilities.ColorToGray(color);
            return color;
        }
        #region Some generic utility methods

        // winforms dash pattern helpers
        public static System.Drawing.Drawing2D.DashStyle DashStyleFromLayerLineStyle(BaseLayer.LayerLineStyle style)
		{
			// Maps layer line styles to GDI+ dash styles; unknown values fall back to Solid.
			switch (style)
			{
				case BaseLayer.LayerLineStyle.Dashed:
					return System.Drawing.Drawing2D.DashStyle.Dash;
				case BaseLayer.LayerLineStyle.Dotted:
					return System.Drawing.Drawing2D.DashStyle.Dot;
				case BaseLayer.LayerLineStyle.DotDash:
					return System.Drawing.Drawing2D.DashStyle.DashDot;
				case BaseLayer.LayerLineStyle.Solid:
				default:
					return System.Drawing.Drawing2D.DashStyle.Solid;
			}
		}

		// winforms custom dash pattern helpers
		public static Pen CustomDashPen(Color color, float width, BaseLayer.LayerLineStyle style)
		{
			// GDI+ multiplies dash pattern entries by the pen width; for example, Dashed with
			// width 2 gives dashes and gaps of 40 pixels each. The caller owns the returned pen.
			const float scale = 1.0f;

			Pen pen = new Pen(color, width);
			switch (style)
			{
				case BaseLayer.LayerLineStyle.Dashed:
					float[] dashValsA = { 20 * scale, 20 * scale };
					pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
					pen.DashPattern = dashValsA;

					break;
				case BaseLayer.LayerLineStyle.Dotted:
					float[] dashValsB = { 5 * scale, 5 * scale };
					pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
					pen.DashPattern = dashValsB;
					break;
				case BaseLayer.LayerLineStyle.DotDash:
					// The pattern alternates on and off lengths: 5 on, 10 off, 20 on, 10 off.
					float[] dashValsC = { 5 * scale, 10 * scale, 20 * scale, 10 * scale};
					pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
					pen.DashPattern = dashValsC;
					break;
				case BaseLayer.LayerLineStyle.Solid:
				default:
					break;

			}

			return pen;
		}

		// OpenGL 
		public void SetLineStyle(BaseLayer.LayerLineStyle style)
		{
			// Uses a repeat factor of 1 with 16-bit stipple patterns. The GL state stays set until
			// the next call, and Solid or unknown styles disable it.
			switch (style)
			{
				case BaseLayer.LayerLineStyle.Dashed:
					GL.LineStipple(1, STIPPLE_DASH);
					GL.Enable(EnableCap.LineStipple);
					break;
				case BaseLayer.LayerLineStyle.Dotted:
					GL.LineStipple(1, STIPPLE_DOT);
					GL.Enable(EnableCap.LineStipple);
					break;
				case BaseLayer.LayerLineStyle.DotDash:
					GL.LineStipple(1, STIPPLE_DOT_DASH);
					GL.Enable(EnableCap.LineStipple);
					break;
				case BaseLayer.LayerLineStyle.Solid:
				default:
					GL.Disable(EnableCap.LineStipple);
					break;
			}
		}
        #endregion

        #endregion
    }
}
