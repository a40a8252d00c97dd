/*
 * Changes the camera orientation of the OpenGL control, draws selection, outline, text, axis,
 * statistics and polygon overlays, and feeds print preview and printing. Every view-setting method
 * calls PushTransformer first, then changes _Viewport, then calls ProjectionChanged so that
 * _ModelViewMatrix is rebuilt from the new eye point, centre and up vector. Only
 * RotateViewsTunnels and SetViewByIndex also raise _ViewportChanged and call Invalidate. For
 * printing, PrintPreviewBitmap subscribes page and margin handlers for the life of the preview
 * dialog, and each of those rebuilds the document through _PrintableComponentLink.
 */
using System;
using System.Collections.Generic;
using System.Text;

using OpenTK;
using OpenTK.Graphics.OpenGL;
using System.Xml.Serialization;
using System.Drawing;
using Galmevo.Utils;
using System.ComponentModel;
using DevExpress.XtraPrinting;
using System.Windows.Forms;
using System.Xml.Schema;
using Galmevo.EVLibrary.TextPrinter.Graphics;

namespace Galmevo.EVLibrary
{
    public partial class EVOpenGLControl : GLControl, IEditView, IDataView, IScalePrintViewport, IPrintable
    {
        /// <summary>
        /// Works out which standard view the camera is in and switches to a fixed orientation
        /// chosen for that view. A skew or unrecognised view is reset to (UnitX, UnitY), the same
        /// orientation the Top case gives.
        /// </summary>
        private void RotateViewsTunnels()
        {
            PushTransformer();
            // The eye line and right vector are normalised so each dot product with a unit axis is
            // a cosine. A test such as |dot - 1| < 0.001 accepts alignment within about 2.5
            // degrees, since cos(2.56°) ≈ 0.999; the "+ 1" tests match the opposite direction.
            OpenTK.Vector3 eyeLine = new OpenTK.Vector3(_Viewport.EyeLine);
            eyeLine.Normalize();
            // The right vector is derived as up × eye line; the up vector itself is compared as
            // stored in _Viewport.
            OpenTK.Vector3 eyeRight = OpenTK.Vector3.Cross(_Viewport.EyeUpVector, eyeLine);
            eyeRight.Normalize();
            OpenTK.Vector3 tempEyeUp = _Viewport.EyeUpVector;
            // Stays Skew unless one of the five axis-aligned patterns below matches on all three
            // vectors.
            TunnelsViewType viewType = TunnelsViewType.Skew;
            //plan down
            if ((Math.Abs(Vector3.Dot(Vector3.UnitX, eyeRight) - 1) < 0.001) &&
                (Math.Abs(Vector3.Dot(Vector3.UnitY, tempEyeUp) - 1) < 0.001) &&
                (Math.Abs(Vector3.Dot(Vector3.UnitZ, eyeLine) - 1) < 0.001))
                viewType = TunnelsViewType.Plan;
            //Z-
            else if ((Math.Abs(Vector3.Dot(Vector3.UnitX, eyeLine) - 1) < 0.001) &&
                     (Math.Abs(Vector3.Dot(Vector3.UnitY, tempEyeUp) - 1) < 0.001) &&
                     (Math.Abs(Vector3.Dot(Vector3.UnitZ, eyeRight) + 1) < 0.001))
                viewType = TunnelsViewType.ZAxisMinus;
            //X- 
            else if ((Math.Abs(Vector3.Dot(Vector3.UnitX, eyeRight) + 1) < 0.001) &&
                     (Math.Abs(Vector3.Dot(Vector3.UnitY, tempEyeUp) - 1) < 0.001) &&
                     (Math.Abs(Vector3.Dot(Vector3.UnitZ, eyeLine) + 1) < 0.001))
                viewType = TunnelsViewType.XAxisMinus;
            //Z+
            else if ((Math.Abs(Vector3.Dot(Vector3.UnitX, eyeLine) + 1) < 0.001) &&
                     (Math.Abs(Vector3.Dot(Vector3.UnitY, tempEyeUp) - 1) < 0.001) &&
                     (Math.Abs(Vector3.Dot(Vector3.UnitZ, eyeRight) - 1) < 0.001))
                viewType = TunnelsViewType.ZAxisPlus;
            //vertical Y+
            else if ((Math.Abs(Vector3.Dot(Vector3.UnitX, eyeRight) - 1) < 0.001) &&
                     (Math.Abs(Vector3.Dot(Vector3.UnitY, eyeLine) - 1) < 0.001) &&
                     (Math.Abs(Vector3.Dot(Vector3.UnitZ, tempEyeUp) + 1) < 0.001))
                viewType = TunnelsViewType.Top;
            //Skew
            else
                viewType = TunnelsViewType.Skew;

            switch (viewType)
            {
                case TunnelsViewType.Skew:
                    _Viewport.SetOrientation(Vector3.UnitX, Vector3.UnitY);
                    break;
                case TunnelsViewType.Plan:
                    _Viewport.SetOrientation(Vector3.UnitZ * -1f, Vector3.UnitY);
                    break;
                case TunnelsViewType.ZAxisMinus:
                    _Viewport.SetOrientation(Vector3.UnitX * -1f, Vector3.UnitY);
                    break;
                case TunnelsViewType.XAxisMinus:
                    _Viewport.SetOrientation(Vector3.UnitZ, Vector3.UnitY);
                    break;
                case TunnelsViewType.ZAxisPlus:
                    _Viewport.SetOrientation(Vector3.UnitX, Vector3.UnitZ * -1f);
                    break;
                case TunnelsViewType.Top:
                    _Viewport.SetOrientation(Vector3.UnitX, Vector3.UnitY);
                    break;
            }
            // The matrix must be rebuilt before listeners are told and the control repaints,
            // otherwise they would see the old projection.
            ProjectionChanged();
            if (_ViewportChanged != null)
                _ViewportChanged(this);
           
            Invalidate();
        }

        public void SetViewByIndex(int index)
        {
            // Indices outside 1..5 return before PushTransformer, so a bad index leaves no side
            // effects. Index 1 gives the same orientation as the Skew reset in RotateViewsTunnels.
            if ((index < 1) || (index > 5)) return;
            PushTransformer();
            switch (index)
            {
                case 1:
                    _Viewport.SetOrientation(Vector3.UnitX, Vector3.UnitY);
                    break;
                case 2:
                    _Viewport.SetOrientation(Vector3.UnitY * -1f, Vector3.UnitZ);
                    break;
                case 3:
                    _Viewport.SetOrientation(Vector3.UnitX * -1f, Vector3.UnitZ);
                    break;
                case 4:
                    _Viewport.SetOrientation(Vector3.UnitY, Vector3.UnitZ);
                    break;
                case 5:
                    _Viewport.SetOrientation(Vector3.UnitX, Vector3.UnitZ);
                    break;
            }
            ProjectionChanged();
            if (_ViewportChanged != null)
                _ViewportChanged(this);

            Invalidate();
        }

        /// <summary>
        /// Unlike SetViewByIndex, this neither raises _ViewportChanged nor calls Invalidate; the
        /// same holds for the other bearing and eye-position setters below.
        /// </summary>
        public void SetViewPlanDown()
        {
            PushTransformer();
            _Viewport.SetViewPlanDown();
            ProjectionChanged();
        }


        public void SetViewElevSliceDir(double bearing)
        {

            PushTransformer();
            _Viewport.SetViewElevationSliceDir(bearing);
            ProjectionChanged();
        }


        public void UpdateEyePosition(double eyeElevation, double eyeBearing)
        {
            PushTransformer();
            _Viewport.UpdateEyePosition(eyeElevation, eyeBearing);
            ProjectionChanged();
        }

        /// <summary>
        /// The bearing is in radians because Math.Cos and Math.Sin are used. The two vectors are
        /// perpendicular, horizontal and of unit length. With bearing 0 they are (1,0,0) and
        /// (0,1,0), matching index 1. With bearing π/2 they are (0,-1,0) and (1,0,0), so the second
        /// vector turns from +Y toward +X as the bearing grows.
        /// </summary>
        public void SetViewPlanSliceDir(double bearing)
        {
            PushTransformer();
            _Viewport.SetOrientation(new Vector3((float)Math.Cos(bearing), -(float)Math.Sin(bearing), 0), 
                new Vector3((float)Math.Sin(bearing), (float)Math.Cos(bearing), 0));
            ProjectionChanged();
        }


        /// <summary>
        /// Keeps the current heading but levels the view to plan. That happens only when the eye
        /// line has a Z component above 0.1; otherwise the view falls back to the standard
        /// plan-down view. For example, a Z component of 0.05 takes the fallback.
        /// </summary>
        public void SetViewPlanSkew()
        {
            PushTransformer();
            OpenTK.Vector3 eyeLine = new OpenTK.Vector3(_Viewport.EyeLine);
            eyeLine.Normalize();
            OpenTK.Vector3 eyeRight = OpenTK.Vector3.Cross(_Viewport.EyeUpVector, eyeLine);
            eyeRight.Normalize();
            if (OpenTK.Vector3.Dot(eyeLine, Vector3.UnitZ) > 0.1)
            {
                // Dropping Z leaves the right vector horizontal, and Z × right then gives a
                // horizontal up vector perpendicular to it.
                eyeRight.Z = 0;
                OpenTK.Vector3 eyeUp = OpenTK.Vector3.Cross(Vector3.UnitZ, eyeRight);
                _Viewport.SetOrientation(eyeRight, eyeUp);
                ProjectionChanged();
            }
            else
            {
                _Viewport.SetViewPlanDown();
                ProjectionChanged();
            }
        }

        /// <summary>
        /// Must run before a new naming pass so that indices from AddSelectName start again at 0
        /// and match _SelectionData positions.
        /// </summary>
        public void ClearSelectNames()
        {
            _SelectionData.Clear();
        }

        /// <summary>
        /// The new entry's index is both loaded as the GL name and encoded as the draw colour
        /// through Color.FromArgb(int), read as 0xAARRGGBB. Index 258 (0x102), for example, gives
        /// R=0, G=1, B=2 with alpha 0, so either a selection hit or a pixel colour leads back to
        /// the list entry.
        /// </summary>
        public void AddSelectName(object anObject, object data)
        {
            _SelectionData.Add(new SelectData(anObject, data));
            GL.LoadName(_SelectionData.Count - 1);
            GL.Color3(Color.FromArgb(_SelectionData.Count - 1));
        }

        /// <summary>
        /// Converts the four corners from GL screen coordinates to points on the clip plane and
        /// fills them as one quad, going left-bottom, left-top, right-top, right-bottom. Polygon
        /// mode is left at Fill.
        /// </summary>
        public void DrawSelectionRectangle(System.Drawing.Rectangle glbounds)
        {
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Begin(PrimitiveType.Quads);
            OpenTK.Vector3 scrnCoords;
            GLScreenToClipPlane(glbounds.Left, glbounds.Bottom, out scrnCoords);
            GL.Vertex3(scrnCoords);
            GLScreenToClipPlane(glbounds.Left, glbounds.Top, out scrnCoords);
            GL.Vertex3(scrnCoords);
            GLScreenToClipPlane(glbounds.Right, glbounds.Top, out scrnCoords);
            GL.Vertex3(scrnCoords);
            GLScreenToClipPlane(glbounds.Right, glbounds.Bottom, out scrnCoords);
            GL.Vertex3(scrnCoords);
            GL.End();
        }

        /// <summary>
        /// Only entities that are selected and not immobile get an outline; the rotate and stretch
        /// variants below use the same filter.
        /// </summary>
        public void DrawDragOutlines(T3DVector offset)
        {
            foreach (EVBaseViewObject anObj in _ViewObjects)
                if (anObj.Entity.Selected && !anObj.Entity.Immobile)
                    anObj.DrawDragOutline(offset);
        }

        public void DrawRotateOutlines(double _RotateOffset, T3DVector normal, T3DTransform trans)
        {
            foreach (EVBaseViewObject anObj in _ViewObjects)
                if (anObj.Entity.Selected && !anObj.Entity.Immobile)
                    anObj.DrawRotateOutline(_RotateOffset, normal, trans);
        }

        public void DrawStretchOutlines(T3DVector offset, int grip)
        {
            // Note that DrawStretchOutline takes the grip first and the offset second, the reverse
            // of this method's parameters.
            foreach (EVBaseViewObject anObj in _ViewObjects)
                if (anObj.Entity.Selected && !anObj.Entity.Immobile)
                    anObj.DrawStretchOutline(grip, offset);
        }

        /// <summary>
        /// Draw an orientated string at a particular point in space. This routine draws the string
        /// into a bitmap, changes the bitmap to a texture then draws the texture in the 3d environment
        /// </summary>
        public void RenderText(string stringToRender, Font font, Color color, T3DVector coords, T3DVector normal, T3DVector upVector, double lineHeight, out double upSize, out T3DVector xAxis)
        {
            // This first bitmap is only used to measure the text; MeasureString wraps it at the
            // bitmap's 1024-pixel width.
            int defaultwidth = 1024;
            int defaultheight = 500;
            System.Drawing.Color bkcolor = Color.FromArgb(0, Color.White);   //make background transparent

            //Create a bitmap for font rendering.
            Bitmap bmp = new Bitmap(defaultwidth, defaultheight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            //Determine number of lines in string
            SizeF size;
            int lineCount;
            using (Graphics gfx = Graphics.FromImage(bmp))
            {
                size = gfx.MeasureString(stringToRender, font, bmp.Width);
                // The line count is the measured block height divided by the height of a single
                // "A", rounded. A block 45 px high with a 15 px "A" gives 3 lines.
                lineCount = System.Convert.ToInt32(Math.Round(size.Height / gfx.MeasureString("A", font).Height));
            }
            //Create a bitmap of the correct size
            Size texsize = new Size(System.Convert.ToInt32(MathHelper.NextPowerOfTwo(size.Width)),
                                     System.Convert.ToInt32(MathHelper.NextPowerOfTwo(size.Height)));
            bmp = new Bitmap(texsize.Width, texsize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics gfx = Graphics.FromImage(bmp))
            {
                System.Drawing.Brush brush = new SolidBrush(color);
                // Clearing to transparent white leaves alpha only where glyphs are drawn, and the
                // SrcAlpha blend below depends on that.
                gfx.Clear(bkcolor);
                gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                gfx.DrawString(stringToRender, font, brush, 0, 0);
            }
            // Turn on texturing

            GL.Enable(EnableCap.Texture2D);

            // Generate a texture index, then bind it for future operations.

            int texture = GL.GenTexture();
            // A fresh texture is made on every call and deleted after the quad is drawn, so
            // nothing is cached between calls.
            GL.BindTexture(TextureTarget.Texture2D, texture);

            // Set texture parameters - filtering.
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)All.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)All.Linear);

            // Format32bppArgb is stored as B,G,R,A bytes in memory on little-endian machines,
            // which is why the upload below declares Bgra.
            System.Drawing.Imaging.BitmapData data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, bmp.Width, bmp.Height, 0,
                OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);

            bmp.UnlockBits(data);

            // Calculate size of texture in world coordinates, preserving aspect ratio.
            float upvec = (float)(bmp.Height * lineHeight * lineCount / size.Height);
            float xvec = (float)(bmp.Width * upvec / bmp.Height);
            // The text runs along up × normal, so the baseline direction depends on the order of
            // the operands.
            xAxis = upVector.CrossProduct(normal);
            xAxis.Normalize();

            T3DVector upAxis = new T3DVector(upVector); //new vector as upvector is used later to produce the orientation
            upAxis.Scale(upvec);
            xAxis.Scale(xvec);

            GL.Color4(GetColor(color));    //label color
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.Begin(PrimitiveType.Quads);

            // Vertex.TexCoord is the position on the texture with which this vertex is associated.
            GL.TexCoord2(0.0f, 1.0f);
            // Texture coordinate (0,0) is the first bitmap row, which is the top of the text, at
            // coords. The quad therefore hangs down along -upAxis and extends right along xAxis,
            // and coords is the top-left corner of the label.
            GL.Vertex3(coords.X - upAxis.X, coords.Y - upAxis.Y, coords.Z - upAxis.Z);
            GL.TexCoord2(1.0f, 1.0f);
            GL.Vertex3(coords.X - upAxis.X + xAxis.X, coords.Y - upAxis.Y + xAxis.Y, coords.Z - upAxis.Z + xAxis.Z);
            GL.TexCoord2(1.0f, 0.0f);
            GL.Vertex3(coords.X + xAxis.X, coords.Y + xAxis.Y, coords.Z + xAxis.Z);
            GL.TexCoord2(0.0f, 0.0f);
            GL.Vertex3(coords.X, coords.Y, coords.Z);

            GL.End();
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Texture2D);
            GL.DeleteTexture(texture);
            // The out values describe only the text, not the padding. In the example, upSize =
            // 8.53·45/64 = 6 (lineHeight × lineCount), and xAxis is cut from 68.3 to 68.3·300/512
            // ≈ 40.
            upSize = upvec * size.Height / texsize.Height;
            xAxis.Scale(size.Width / texsize.Width);
        }

        /// <summary>
        /// Unprojects the four client-area corners in the order (0,0), (W-1,0), (W-1,H-1), (0,H-1),
        /// so the points follow the rectangle's edge in turn and can be drawn as a loop.
        /// </summary>
        public T3DVector[] GetVisibleExtents()
        {
            T3DVector[] viewExtents = new T3DVector[4];
            for (int i = 0; i < viewExtents.Length; ++i)
                viewExtents[i] = new T3DVector();
            GLScreenToWorld(0, 0, viewExtents[0]);
            GLScreenToWorld(this.Width - 1, 0, viewExtents[1]);
            GLScreenToWorld(this.Width - 1, this.Height - 1, viewExtents[2]);
            GLScreenToWorld(0, this.Height - 1, viewExtents[3]);
            return viewExtents;
        }

        /// <summary>
        /// Returns quietly while there is no viewport. The origin is pushed into the viewport
        /// before the look-at matrix is built from its eye point, centre and up vector.
        /// </summary>
        public void ProjectionChanged()
        {
            if (_Viewport == null)
                return;
            _Viewport.WorldOrigin = _CoordinateOrigin;
            _ModelViewMatrix = OpenTK.Matrix4.LookAt(_Viewport.EyePoint, _Viewport.CentreView, _Viewport.EyeUpVector);
        }

        /// <summary>
        /// Subscribes the handlers only for the duration of the modal preview and removes them once
        /// it closes, so repeated previews do not stack duplicate handlers.
        /// </summary>
        public void PrintPreviewBitmap(DevExpress.XtraPrinting.PrintingSystem printingSystem1, IWin32Window parentWindow)
        {
            DoPaint();//before any print draw the bitmap out first in case it was a save bitmap to write
            printingSystem1.PreviewFormEx.PrintControl.ExecCommand(PrintingSystemCommand.FitToPage);
            printingSystem1.PageSettingsChanged += printingSystem1_PageSettingsChanged;
            printingSystem1.AfterMarginsChange += printingSystem1_AfterMarginsChange;
            PrintableComponentLink link = new PrintableComponentLink(printingSystem1);
            link.Component = this;
            link.ShowPreviewDialog(parentWindow);
            printingSystem1.PageSettingsChanged -= printingSystem1_PageSettingsChanged;
            printingSystem1.AfterMarginsChange -= printingSystem1_AfterMarginsChange;
        }


        /// <summary>
        /// A page-settings change regenerates the whole document; margin changes do the same below.
        /// </summary>
        void printingSystem1_PageSettingsChanged(object sender, EventArgs e)
        {

            CreateDocument(sender as PrintingSystem);

        }

        void printingSystem1_AfterMarginsChange(object sender, MarginsChangeEventArgs e)
        {
            CreateDocument(sender as DevExpress.XtraPrinting.PrintingSystem);
        }

        /// <summary>
        /// Begin and End bracket the rebuild so the printing system treats it as one document
        /// update.
        /// </summary>
        void CreateDocument(PrintingSystem printingSystem1)
        {
            printingSystem1.Begin();
            _PrintableComponentLink.CreateDocument();
            printingSystem1.End();
        }

        #region Printing

        /// <summary>
        /// Draws the four ViewExtents points as a red screen-space loop with a cross at its middle.
        /// Each tick's half-length is 5% of an edge: corners at x=100 and x=500 give tickHalfX = 20
        /// and midx = 300.
        /// </summary>
        private void DisplayViewExtents()
        {
            if (ViewExtents == null)
                return;
            GL.Color3(Color.Red);
            Prepare2DGraphics();
            GL.Begin(PrimitiveType.LineLoop);
            Point GLscreenCoords;
            WorldToGLScreen(ViewExtents[0].X, ViewExtents[0].Y, ViewExtents[0].Z, out GLscreenCoords);
            GL.Vertex2(GLscreenCoords.X, GLscreenCoords.Y);
            Point GLscreenCoords1;
            WorldToGLScreen(ViewExtents[1].X, ViewExtents[1].Y, ViewExtents[1].Z, out GLscreenCoords1);
            GL.Vertex2(GLscreenCoords1.X, GLscreenCoords1.Y);
            Point GLscreenCoords2;
            WorldToGLScreen(ViewExtents[2].X, ViewExtents[2].Y, ViewExtents[2].Z, out GLscreenCoords2);
            GL.Vertex2(GLscreenCoords2.X, GLscreenCoords2.Y);
            Point GLscreenCoords3;
            WorldToGLScreen(ViewExtents[3].X, ViewExtents[3].Y, ViewExtents[3].Z, out GLscreenCoords3);
            GL.Vertex2(GLscreenCoords3.X, GLscreenCoords3.Y);
            GL.End();
            int tickHalfX = Convert.ToInt32(0.05 * (GLscreenCoords1.X - GLscreenCoords.X));
            int tickHalfY = Convert.ToInt32(0.05 * (GLscreenCoords2.Y - GLscreenCoords1.Y));
            int midx = (GLscreenCoords1.X + GLscreenCoords.X) / 2, midy = (GLscreenCoords1.Y + GLscreenCoords2.Y) / 2;
            GL.Begin(PrimitiveType.Lines);
            GL.Vertex2(midx - tickHalfX, midy);
            GL.Vertex2(midx + tickHalfX, midy);
            GL.Vertex2(midx, midy - tickHalfY);
            GL.Vertex2(midx, midy + tickHalfY);
            GL.End();
            End2DGraphics();
        }


        private void DisplayAxes()
        {

            // Draws the axis gizmo in a 100×100 corner viewport with its own 3×3 orthographic
            // projection. The camera sits 15 units along the eye direction looking at the origin,
            // so it copies the main view's orientation but not its position or zoom.
            GL.MatrixMode(MatrixMode.Projection);
            GL.PushMatrix();
            Matrix4 axisProjMatrix = Matrix4.CreateOrthographic(3, 3, 3, 20);
            GL.LoadMatrix(ref axisProjMatrix);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            OpenTK.Vector3 centrePoint = new OpenTK.Vector3(0, 0, 0);
            OpenTK.Vector3 eyeline = OpenTK.Vector3.Subtract(Viewport.EyePoint, Viewport.CentreView);
            eyeline.Normalize();
            Matrix4 modelMatrix = OpenTK.Matrix4.LookAt(OpenTK.Vector3.Multiply(eyeline, 15),
                centrePoint, Viewport.EyeUpVector);
            GL.LoadMatrix(ref modelMatrix);
            //new display creates an new viewport so we cancel it out but then need to scale down
            //as it is just in the corner
            GL.Viewport(0, 0, 100, 100);
            float scaleF = 0.8f;
            // The 0.8 scale affects only the drawn display list, not the matrix passed to
            // gluProject. Because the origin projects to the viewport centre, each label lands at
            // the unscaled tip, 1.25 times the drawn axis length from the centre, matching the
            // factor PrintAxes uses.
            GL.Scale(scaleF, scaleF, scaleF);
            int[] viewport = new int[] { 0, 0, 100, 100 };
            OpenTK.Vector3 winCoords2;
            bool worked = OpenGLHelperClass.gluProject(OpenTK.Vector3.UnitX, modelMatrix, axisProjMatrix, viewport, out winCoords2);
            OpenTK.Vector3 winCoords3;
            worked = OpenGLHelperClass.gluProject(OpenTK.Vector3.UnitY, modelMatrix, axisProjMatrix, viewport, out winCoords3);
            OpenTK.Vector3 winCoords4;
            worked = OpenGLHelperClass.gluProject(OpenTK.Vector3.UnitZ, modelMatrix, axisProjMatrix, viewport, out winCoords4);

            GL.CallList(AXES_DISPLAY_LIST);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PopMatrix();
            GL.Viewport(0, 0, this.Width, this.Height);

            GL.MatrixMode(MatrixMode.Projection);
            GL.PopMatrix();
            GL.MatrixMode(MatrixMode.Modelview);
            GL.LineWidth(1);
            // The extents of "X" are used to centre all three letters.
            TextExtents teT = _TextPrinter.Measure("X", _TextPrintFont);
            Prepare2DGraphics();
            _TextPrinter.Begin();
            winCoords2.X -= (teT.BoundingBox.Width / 2);
            // Projected window Y grows upward while the 2D text space grows downward, so Y is
            // flipped against the control height before each label is centred on its tip.
            winCoords2.Y = this.Height - winCoords2.Y - (teT.BoundingBox.Height / 2);
            GL.Translate(winCoords2);
            _TextPrinter.Print("X", _TextPrintFont, Color.Red);
            _TextPrinter.End();
            _TextPrinter.Begin();
            winCoords3.X -= (teT.BoundingBox.Width / 2);
            winCoords3.Y = this.Height - winCoords3.Y - (teT.BoundingBox.Height / 2);
            GL.Translate(winCoords3);
            _TextPrinter.Print("Y", _TextPrintFont, Color.Green);
            _TextPrinter.End();
            _TextPrinter.Begin();
            winCoords4.X -= (teT.BoundingBox.Width / 2);
            winCoords4.Y = this.Height - winCoords4.Y - (teT.BoundingBox.Height / 2);
            GL.Translate(winCoords4);
            _TextPrinter.Print("Z", _TextPrintFont, Color.Blue);
            _TextPrinter.End();
            End2DGraphics();
            CheckError("after DisplayAxes");
        }

        /// <summary>
        /// Grid printing is handed to the grid object, which receives this control as well as the
        /// page viewport.
        /// </summary>
        public void PrintGrid(System.Drawing.Graphics gr, System.Drawing.RectangleF rect, IScalePrintViewport viewport)
        {
            this._GridObject.Print(gr, rect, viewport, this);
        }

        public void PrintAxes(Graphics gr, RectangleF rect, bool blackAndWhite, double offsetFromBase, bool newPrint)
        {
            // The gizmo square is 100 pixels converted to document units, or exactly 100 when
            // newPrint is set.
            float axisDim = GraphicsUnitConverter.Convert(100, GraphicsUnit.Pixel, GraphicsUnit.Document); //device dependent
            if (newPrint) 
                axisDim = 100;
            // Uses the same projection and camera as DisplayAxes so the printed gizmo matches the
            // one on screen.
            Matrix4 axisProjMatrix = Matrix4.CreateOrthographic(3, 3, 3, 20);
            OpenTK.Vector3 centrePoint = new OpenTK.Vector3(0, 0, 0);

            OpenTK.Vector3 eyeline = OpenTK.Vector3.Subtract(Viewport.EyePoint, Viewport.CentreView);
            eyeline.Normalize();
            Matrix4 modelMatrix = OpenTK.Matrix4.LookAt(OpenTK.Vector3.Multiply(eyeline, 15),
                centrePoint, Viewport.EyeUpVector);
            int[] viewport = new int[] { 0, 0, (int)axisDim, (int)axisDim };
            OpenTK.Vector3 zeroCoords2;
            bool worked = OpenGLHelperClass.gluProject(OpenTK.Vector3.Zero, modelMatrix, axisProjMatrix, viewport, out zeroCoords2);
            // The gizmo square sits at the rectangle's left edge with its bottom raised by
            // offsetFromBase. Projected Y is subtracted from the bottom because window Y grows
            // upward and GDI+ Y grows downward.
            PointF centre = new PointF(rect.Left, rect.Bottom - (float)offsetFromBase);
            SizeF teT = gr.MeasureString("X", _TextPrintFont);

            // Projected coordinates are offsets from the square's lower-left corner. At 100 units,
            // the origin projects to (50,50) and a unit axis lies at most about 33 units from it,
            // since 3 world units span the square.
            PointF origin = new PointF(centre.X + zeroCoords2.X, centre.Y - zeroCoords2.Y);
            OpenTK.Vector3 winCoords2;
            worked = OpenGLHelperClass.gluProject(OpenTK.Vector3.UnitX, modelMatrix, axisProjMatrix, viewport, out winCoords2);
            gr.DrawLine(System.Drawing.Pens.Red, origin, new PointF(centre.X + winCoords2.X, centre.Y - winCoords2.Y));
            // Each label is centred 1.25 times along its axis vector from the origin, so it clears
            // the end of the line.
            gr.DrawString("X", _TextPrintFont, Brushes.Red, new PointF(
                origin.X + ((winCoords2.X - zeroCoords2.X) * 1.25f) - teT.Width / 2,
                origin.Y - ((winCoords2.Y - zeroCoords2.Y) * 1.25f) - teT.Height / 2));
            OpenTK.Vector3 winCoords3;
            worked = OpenGLHelperClass.gluProject(OpenTK.Vector3.UnitY, modelMatrix, axisProjMatrix, viewport, out winCoords3);
            gr.DrawLine(System.Drawing.Pens.Green, origin, new PointF(centre.X + winCoords3.X, centre.Y - winCoords3.Y));
            gr.DrawString("Y", _TextPrintFont, Brushes.Green, new PointF(
                origin.X + ((winCoords3.X - zeroCoords2.X) * 1.25f) - teT.Width / 2,
                origin.Y - ((winCoords3.Y - zeroCoords2.Y) * 1.25f) - teT.Height / 2));
            OpenTK.Vector3 winCoords5;
            worked = OpenGLHelperClass.gluProject(OpenTK.Vector3.UnitZ, modelMatrix, axisProjMatrix, viewport, out winCoords5);
            gr.DrawLine(System.Drawing.Pens.Blue, origin, new PointF(centre.X + winCoords5.X, centre.Y - winCoords5.Y));
            gr.DrawString("Z", _TextPrintFont, Brushes.Blue, new PointF(
                origin.X + ((winCoords5.X - zeroCoords2.X) * 1.25f) - teT.Width / 2,
                origin.Y - ((winCoords5.Y - zeroCoords2.Y) * 1.25f) - teT.Height / 2));
        }

        #endregion Printing

        #region DisplayStats

        private void DisplayFramesPerSec()
        {
            Prepare2DGraphics();
            // Frames per second come from 1000 / elapsed milliseconds, with the elapsed time
            // clamped to at least 1 ms to avoid dividing by zero, so the shown value never exceeds
            // 1000. For example, 16 ms shows "62.50".
            double fps = (1000.0 / Math.Max(_Stopwatch.ElapsedMilliseconds, 1));
            string output = fps.ToString("f2");
            TextExtents te = _TextPrinter.Measure(output, _TextPrintFont);
            _TextPrinter.Begin();
            // The text is right-aligned with a 5-pixel margin at the top of the control.
            GL.Translate(this.Width - te.BoundingBox.Width - 5, 0, 0);
            _TextPrinter.Print(output, _TextPrintFont, System.Drawing.Color.Red, RectangleF.Empty, _TextPrinterOptions);
            _TextPrinter.End();
            End2DGraphics();
        }

        private void DisplayAvailableRAM()
        {
            // Nothing is drawn when no RAM counter exists.
            if (ramCounter == null)
                return;
            Prepare2DGraphics();
            string output = string.Format("{0:N0} Mb", ramCounter.NextValue());
            TextExtents te = _TextPrinter.Measure(output, _TextPrintFont);
            _TextPrinter.Begin();
            // Placed in the bottom-right corner, 5 pixels in from the right and 2 up from the
            // bottom.
            GL.Translate(this.Width - te.BoundingBox.Width - 5, this.Height - te.BoundingBox.Height - 2, 0);
            _TextPrinter.Print(output, _TextPrintFont, System.Drawing.Color.Red, RectangleF.Empty, _TextPrinterOptions);
            _TextPrinter.End();
            End2DGraphics();
        }

        #endregion DisplayStats


        /// <summary>
        /// The GL Polygon primitive renders correctly only for convex outlines. Fill alpha takes
        /// effect through the SrcAlpha blend.
        /// </summary>
        public void DrawFilledConvexPolygon(List<T3DVector> coords, Color borderColor, Color fillColor)
        {
            GL.Enable(EnableCap.Blend);
            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Enable(EnableCap.PolygonOffsetFill);
            // A positive offset pushes the fill back in depth so that lines coplanar with it are
            // not hidden by it.
            GL.PolygonOffset(1, 1);
            GL.Color4(fillColor);
            GL.Begin(PrimitiveType.Polygon);
            foreach (T3DVector coord in coords)
                GL.Vertex3(WorldToVector3(coord));
            GL.End();
            GL.Disable(EnableCap.PolygonOffsetFill);
            // The border is drawn as a line loop over the same points with a negative offset, then
            // fill mode and blending are reset before returning.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Enable(EnableCap.PolygonOffsetLine);
            GL.PolygonOffset(-1, -1);
            GL.Color4(borderColor);
            GL.Begin(PrimitiveType.LineLoop);
            foreach (T3DVector coord in coords)
                GL.Vertex3(WorldToVector3(coord));
            GL.End();
            GL.Disable(EnableCap.PolygonOffsetLine);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Disable(EnableCap.Blend);
        }
    }
}
