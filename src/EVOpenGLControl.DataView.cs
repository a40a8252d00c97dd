using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using DevExpress.XtraPrinting;
using Galmevo.Utils;
using TextAlignment = Galmevo.EVLibrary.TextPrinter.Graphics.TextAlignment;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// The control's glue: the model link (IDataView), the paint entry points, the
    /// world/screen conversions and the print viewport (IScalePrintViewport, IPrintable).
    /// Coordinates: "Screen" is the WinForms client area (origin top-left, y down); "GLScreen" is
    /// the GL window (origin bottom-left, y up); local GL coordinates are world coordinates less
    /// the coordinate origin (Origin), as WorldToVector3 gives them.
    /// </summary>
    public partial class EVOpenGLControl : GLControl, IEditView, IDataView, IScalePrintViewport, IPrintable
    {
        /// <summary>
        /// The default print scale, as the N of a 1:N map scale.
        /// </summary>
        public const double DEFAULT_PRINT_SCALE = 1000;
        public const float DEFAULT_TEXT_PRINT_FONT_SIZE = 8f;

        /// <summary>
        /// Number of on/off steps of the flash marker started by FlashMouseLocation.
        /// </summary>
        private const int FLASH_STEPS = 6;

        /// <summary>
        /// Client size the 2D display list and the projection were last built for.
        /// </summary>
        private Size _ViewportListSize = Size.Empty;

        /// <summary>
        /// Paper size (document units, 1/300 inch) given to the last SetPrintScale call.
        /// </summary>
        private Size _PrintPaperSize = Size.Empty;

        #region IDataView

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IEntityOwner DataOwner
        {
            get { return _Owner; }
            set
            {
                _Owner = value;
                Update(null);
                Invalidate();
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ToolManager ToolManager
        {
            get { return _ToolManager; }
            set { _ToolManager = value; }
        }

        /// <summary>
        /// Rebuilds the view object lists from the owner when the mask says the owner's data
        /// changed (a null mask, or an empty list, always rebuilds). The objects come from the
        /// GetViewObjectsDelegate when one is set, else from the owner, in draw order;
        /// _RevViewObjects holds them reversed. The old objects release their GL resources.
        /// </summary>
        public void Update(IInvalidationSet mask)
        {
            if (_Owner != null && mask != null && _ViewObjects.Count > 0 && !_Owner.NeedsUpdate(mask))
                return;

            List<EVBaseViewObject> newObjects = new List<EVBaseViewObject>();
            if (_Owner != null)
            {
                IEnumerable<EVBaseViewObject> source = _GetViewObjects != null ? _GetViewObjects(this) : _Owner.ViewObjects(this);
                if (source != null)
                    newObjects.AddRange(source.Where(x => x != null));
            }

            FreeViewObjects();
            _ViewObjects = newObjects;
            _RevViewObjects = new List<EVBaseViewObject>(newObjects);
            _RevViewObjects.Reverse();
            _ReDraw = true;
        }

        /// <summary>
        /// Disposes the current view objects; their GL resources can only be freed while the
        /// control has a context.
        /// </summary>
        private void FreeViewObjects()
        {
            if (_ViewObjects.Count == 0)
                return;
            if (IsHandleCreated && !IsDisposed)
            {
                try
                {
                    MakeCurrent();
                    foreach (EVBaseViewObject obj in _ViewObjects)
                        obj.Dispose();
                }
                catch (OpenTK.Graphics.GraphicsContextException)
                {
                }
            }
            _ViewObjects.Clear();
            _RevViewObjects.Clear();
        }

        /// <summary>
        /// Repaints the view through the message queue.
        /// </summary>
        public void RefreshView()
        {
            Invalidate();
        }

        /// <summary>
        /// Repaints the view now, without waiting for the message queue. The whole view is redrawn
        /// whatever region is given.
        /// </summary>
        public void RefreshViewImmediate(Region region = null)
        {
            DoPaint();
        }

        #endregion

        #region Painting

        protected override void OnPaint(PaintEventArgs e)
        {
            if (DesignMode || _Viewport == null)
            {
                base.OnPaint(e);
                return;
            }
            MakeCurrent();
            CheckViewportSize();
            DoPaint();
        }

        /// <summary>
        /// OnLoad (raised from here) makes the viewport and the display lists; the projection is
        /// then built for the current size, so the conversions work before the first paint.
        /// </summary>
        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            if (DesignMode || _Viewport == null || !IsHandleCreated)
                return;
            MakeCurrent();
            CheckViewportSize();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (DesignMode || _Viewport == null || !IsHandleCreated || Width <= 0 || Height <= 0)
                return;
            MakeCurrent();
            CheckViewportSize();
            _ViewportChanged?.Invoke(this);
            Invalidate();
        }

        /// <summary>
        /// Rebuilds the 2D display list, the projection and the model-view matrix when the client
        /// size differs from the one they were built for.
        /// </summary>
        private void CheckViewportSize()
        {
            if (_Viewport == null || Width <= 0 || Height <= 0 || _ViewportListSize == ClientSize)
                return;
            if (_DisplayListBase != 0)
            {
                MakeViewportDisplayList(Width, Height);
                _ViewportListSize = ClientSize;
            }
            SetupViewport();
            ProjectionChanged();
        }

        /// <summary>
        /// Draws the view objects in draw order (reversed when ReverseDrawOrder is set). Runs of
        /// objects that accelerate their drawing share one DrawFast batch, closed before the next
        /// ordinary object and at the end.
        /// </summary>
        public void RenderDataFast(Set<ViewObjectMode> mode)
        {
            int flags = 0;
            EVBaseViewObject batchOwner = null;
            foreach (EVBaseViewObject obj in _RevDrawOrder ? _RevViewObjects : _ViewObjects)
            {
                if (obj.AccelerateDraw())
                {
                    obj.DrawFast(mode, ref flags);
                    batchOwner = obj;
                }
                else
                {
                    if (batchOwner != null)
                    {
                        batchOwner.CloseDrawFast(ref flags);
                        batchOwner = null;
                        flags = 0;
                    }
                    obj.Draw(mode);
                }
            }
            if (batchOwner != null)
                batchOwner.CloseDrawFast(ref flags);
        }

        /// <summary>
        /// Draws each selectable view object, in draw order, in its picking form under a selection
        /// name. Its one caller, SelectAt, always asks for the selection form (forSelection).
        /// </summary>
        public void RenderData(Set<ViewObjectMode> mode, bool selectedOnly, bool forSelection)
        {
            ClearSelectNames();
            foreach (EVBaseViewObject obj in _RevDrawOrder ? _RevViewObjects : _ViewObjects)
            {
                if (selectedOnly && !obj.Entity.Selected)
                    continue;
                if (obj.Entity.UnSelectable)
                    continue;
                obj.DrawForPicking();
            }
        }

        /// <summary>
        /// Draws every pickable object in its picking colour: the colour is the object's index in
        /// the selection data (AddSelectName), read back by SelectAtColorPicking, where the
        /// smallest index under the cursor wins. Objects are numbered topmost first (the reverse
        /// of the draw order), so the object drawn on top is the one picked. Anything that could
        /// alter a colour (blending, dithering, smoothing, texturing, lighting) is switched off.
        /// </summary>
        public void RenderDataForPicking(bool selectedOnly, bool includeUnSelectable)
        {
            ClearSelectNames();
            GL.Disable(EnableCap.Blend);
            GL.Disable(EnableCap.Dither);
            GL.Disable(EnableCap.Lighting);
            GL.Disable(EnableCap.Texture2D);
            GL.Disable(EnableCap.PointSmooth);
            GL.Disable(EnableCap.LineSmooth);
            GL.Disable(EnableCap.PolygonSmooth);
            GL.Disable(EnableCap.Fog);
            GL.LineWidth(1f);
            GL.PointSize(2f);

            foreach (EVBaseViewObject obj in _RevDrawOrder ? _ViewObjects : _RevViewObjects)
            {
                if (!includeUnSelectable && obj.Entity.UnSelectable)
                    continue;
                if (selectedOnly && !obj.Entity.Selected)
                    continue;
                obj.DrawForPicking();
            }

            GL.Enable(EnableCap.Dither);
        }

        /// <summary>
        /// Switches to pixel drawing: origin at the bottom-left of the window, y up, one unit per
        /// pixel. Pairs with End2DGraphics.
        /// </summary>
        public void Prepare2DGraphics()
        {
            if (_DisplayListBase != 0 && _ViewportListSize == ClientSize)
            {
                GL.CallList(PREPARE_2D_GRAPHICS_LIST);
                return;
            }
            // Same as the display list, for a size it was not built for.
            GL.MatrixMode(MatrixMode.Projection);
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.Ortho(0.0, Width, 0.0, Height, -1.0, 1.0);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            GL.LoadIdentity();
        }

        public void End2DGraphics()
        {
            if (_DisplayListBase != 0)
            {
                GL.CallList(END_2D_GRAPHICS_LIST);
                return;
            }
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PopMatrix();
            GL.MatrixMode(MatrixMode.Projection);
            GL.PopMatrix();
        }

        /// <summary>
        /// Gives the object the next picking name and colour, with no extra data.
        /// </summary>
        public void AddSelectName(object anObject)
        {
            AddSelectName(anObject, null);
        }

        /// <summary>
        /// Draws a string centred on a world point, level on the screen.
        /// </summary>
        public void DrawStringTrue(string s, T3DVector p, Color color)
        {
            DrawStringTrue(s, p, color, null, 0, TextAlignment.Center, TextAlignment.Center);
        }

        /// <summary>
        /// Draws an open overlay polyline through client points (the select tool's lasso), in
        /// the default overlay colour and style.
        /// </summary>
        public void DrawPolyline(IEnumerable<Point> coords)
        {
            DrawPolyline(coords, 1);
        }

        /// <summary>
        /// Flash marker step: counts down and repaints; the marker shows on odd steps.
        /// </summary>
        private void OnFlashTimer(object sender, ElapsedEventArgs e)
        {
            if (_FlashState > 0)
                _FlashState--;
            Invalidate();
            if (_FlashState > 0)
                _FlashTimer.Start();
        }

        /// <summary>
        /// Ends a wheel zoom 300 ms after the last wheel notch and repaints in full detail.
        /// </summary>
        private void OnZoomTimer(object sender, ElapsedEventArgs e)
        {
            _Zooming = false;
            if (!_Dragging)
                _ViewMode.Remove(ViewObjectMode.DrawFast);
            Invalidate();
        }

        /// <summary>
        /// Flashes a square marker a few times at a world point (used to show a snap location).
        /// </summary>
        public void FlashMouseLocation(T3DVector refPoint)
        {
            if (refPoint == null)
                return;
            _FlashCoords.AssignValues(refPoint.X, refPoint.Y, refPoint.Z);
            _FlashState = FLASH_STEPS;
            _FlashTimer.Stop();
            _FlashTimer.Start();
            Invalidate();
        }

        #endregion

        #region Coordinates

        /// <summary>
        /// World coordinates to local GL coordinates (less the coordinate origin).
        /// </summary>
        public Vector3 WorldToVector3(T3DVector p)
        {
            return new Vector3((float)(p.X - _CoordinateOrigin.X), (float)(p.Y - _CoordinateOrigin.Y), (float)(p.Z - _CoordinateOrigin.Z));
        }

        public Vector3 WorldToVector3(double x, double y, double z)
        {
            return new Vector3((float)(x - _CoordinateOrigin.X), (float)(y - _CoordinateOrigin.Y), (float)(z - _CoordinateOrigin.Z));
        }

        /// <summary>
        /// World point to GL window coordinates (origin bottom-left). False when it has no
        /// projection.
        /// </summary>
        public bool WorldToGLScreen(double x, double y, double z, out float xs, out float ys)
        {
            Vector3 win;
            bool ok = OpenGLHelperClass.gluProject(WorldToVector3(x, y, z), _ModelViewMatrix, _ProjectionMatrix, _ViewportMatrix, out win);
            xs = win.X;
            ys = win.Y;
            return ok;
        }

        public bool WorldToGLScreen(double x, double y, double z, out Point p)
        {
            float xs, ys;
            bool ok = WorldToGLScreen(x, y, z, out xs, out ys);
            p = ok ? Point.Round(new PointF(xs, ys)) : Point.Empty;
            return ok;
        }

        public bool WorldToGLScreen(T3DVector coords, out Point p)
        {
            return WorldToGLScreen(coords.X, coords.Y, coords.Z, out p);
        }

        public PointF WorldToGLScreen(T3DVector coords)
        {
            float xs, ys;
            WorldToGLScreen(coords.X, coords.Y, coords.Z, out xs, out ys);
            return new PointF(xs, ys);
        }

        /// <summary>
        /// World point to client coordinates (origin top-left, y down). False when it has no
        /// projection.
        /// </summary>
        public bool WorldToScreen(double x, double y, double z, out float xs, out float ys)
        {
            bool ok = WorldToGLScreen(x, y, z, out xs, out ys);
            ys = Height - ys;
            return ok;
        }

        public bool WorldToScreen(T3DVector coords, out float xs, out float ys)
        {
            return WorldToScreen(coords.X, coords.Y, coords.Z, out xs, out ys);
        }

        public bool WorldToScreen(double x, double y, double z, out Point p)
        {
            float xs, ys;
            bool ok = WorldToScreen(x, y, z, out xs, out ys);
            p = ok ? Point.Round(new PointF(xs, ys)) : Point.Empty;
            return ok;
        }

        public Point WorldToScreen(T3DVector coords)
        {
            Point p;
            WorldToScreen(coords.X, coords.Y, coords.Z, out p);
            return p;
        }

        /// <summary>
        /// GL window point to local coordinates on the view plane: the plane through the view
        /// centre at right angles to the eye line. Worked in double from the inverse of the view
        /// matrices; false when they cannot be inverted.
        /// </summary>
        private bool GLScreenToLocal(double xs, double ys, double? windowZ, out Vector3d local)
        {
            local = Vector3d.Zero;
            if (_ViewportMatrix[2] <= 0 || _ViewportMatrix[3] <= 0)
                return false;
            Matrix4d m = Matrix4d.Mult(ToMatrix4d(_ModelViewMatrix), ToMatrix4d(_ProjectionMatrix));
            Matrix4d inv;
            try
            {
                inv = Matrix4d.Invert(m);
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            double ndcZ;
            if (windowZ.HasValue)
                ndcZ = 2.0 * windowZ.Value - 1.0;
            else
            {
                // Points of one window depth form a plane at right angles to the view axis, in
                // both projections, so the view centre's depth gives the view plane.
                Vector3 c = _Viewport.CentreView;
                Vector4d centre = Vector4d.Transform(new Vector4d(c.X, c.Y, c.Z, 1.0), m);
                if (centre.W == 0)
                    return false;
                ndcZ = centre.Z / centre.W;
            }

            Vector4d ndc = new Vector4d((xs - _ViewportMatrix[0]) * 2.0 / _ViewportMatrix[2] - 1.0,
                                        (ys - _ViewportMatrix[1]) * 2.0 / _ViewportMatrix[3] - 1.0,
                                        ndcZ, 1.0);
            Vector4d v = Vector4d.Transform(ndc, inv);
            if (v.W == 0)
                return false;
            local = new Vector3d(v.X / v.W, v.Y / v.W, v.Z / v.W);
            return true;
        }

        private static Matrix4d ToMatrix4d(Matrix4 m)
        {
            return new Matrix4d(ToVector4d(m.Row0), ToVector4d(m.Row1), ToVector4d(m.Row2), ToVector4d(m.Row3));
        }

        private static Vector4d ToVector4d(Vector4 v)
        {
            return new Vector4d(v.X, v.Y, v.Z, v.W);
        }

        /// <summary>
        /// GL window point (origin bottom-left) to the world point on the view plane.
        /// </summary>
        public void GLScreenToWorld(int xs, int ys, out double x, out double y, out double z)
        {
            Vector3d local;
            GLScreenToLocal(xs, ys, null, out local);
            x = local.X + _CoordinateOrigin.X;
            y = local.Y + _CoordinateOrigin.Y;
            z = local.Z + _CoordinateOrigin.Z;
        }

        public void GLScreenToWorld(int xs, int ys, T3DVector coords)
        {
            double x, y, z;
            GLScreenToWorld(xs, ys, out x, out y, out z);
            coords.AssignValues(x, y, z);
        }

        /// <summary>
        /// GL window point to local coordinates just inside the near clip plane, so a quad drawn
        /// there covers exactly that screen area in front of everything else.
        /// </summary>
        public void GLScreenToClipPlane(int xs, int ys, out Vector3 coords)
        {
            Vector3d local;
            GLScreenToLocal(xs, ys, 0.0001, out local);
            coords = new Vector3((float)local.X, (float)local.Y, (float)local.Z);
        }

        /// <summary>
        /// Client point (origin top-left) to the world point on the view plane.
        /// </summary>
        public void ScreenToViewPlane(int xs, int ys, out double x, out double y, out double z)
        {
            GLScreenToWorld(xs, Height - ys, out x, out y, out z);
        }

        public void ScreenToViewPlane(int xs, int ys, T3DVector coords)
        {
            double x, y, z;
            ScreenToViewPlane(xs, ys, out x, out y, out z);
            coords.AssignValues(x, y, z);
        }

        /// <summary>
        /// Client point (origin top-left) to world coordinates, on the view plane through the view
        /// centre. In plan view this is the inverse of WorldToScreen for points at the centre's
        /// height.
        /// </summary>
        public void ScreenToWorld(int xs, int ys, out double x, out double y, out double z)
        {
            ScreenToViewPlane(xs, ys, out x, out y, out z);
        }

        public void ScreenToWorld(int xs, int ys, T3DVector coords)
        {
            ScreenToViewPlane(xs, ys, coords);
        }

        public T3DVector ScreenToWorld(int xs, int ys)
        {
            T3DVector v = new T3DVector();
            ScreenToViewPlane(xs, ys, v);
            return v;
        }

        public T3DVector ScreenToWorld(Point p)
        {
            return ScreenToWorld(p.X, p.Y);
        }

        /// <summary>
        /// True when the two vectors are parallel or opposite: the sine of the angle between them
        /// is below the tolerance. A zero vector is parallel to nothing.
        /// </summary>
        public bool IsParallel(Vector3 a, Vector3 b, double tolerance)
        {
            if (a.LengthSquared == 0 || b.LengthSquared == 0)
                return false;
            return Vector3.Cross(Vector3.Normalize(a), Vector3.Normalize(b)).Length < tolerance;
        }

        /// <summary>
        /// Eye bearing and elevation angle (radians) of the current view.
        /// </summary>
        public void GetEyeAngles(ref double bearing, ref double angle)
        {
            double elevation, eyeBearing;
            _Viewport.GetEyeAngles(out elevation, out eyeBearing);
            bearing = eyeBearing;
            angle = elevation;
        }

        /// <summary>
        /// Places the eye at the given bearing and elevation (radians), keeping its distance. The
        /// up vector is the vertical seen from the eye, or the bearing direction when looking
        /// straight down or up.
        /// </summary>
        public void SetEyeAngles(double bearing, double angle)
        {
            PushTransformer();
            _Viewport.UpdateEyePosition(angle, bearing);
            Vector3 eye = Vector3.Normalize(_Viewport.EyeLine);
            Vector3 up = Vector3.Subtract(Vector3.UnitZ, Vector3.Multiply(eye, Vector3.Dot(Vector3.UnitZ, eye)));
            if (up.Length < 0.001f)
                up = new Vector3((float)Math.Sin(bearing), (float)Math.Cos(bearing), 0f);
            _Viewport.EyeUpVector = up;
            SetupViewport();
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke(this);
        }

        public bool SetMouseRefPoint(T3DVector refPoint)
        {
            return SetMouseRefPoint(refPoint, true);
        }

        /// <summary>
        /// Keeps the world reference point for the tools and, when asked, moves the mouse onto it.
        /// False when the point does not fall inside the view.
        /// </summary>
        public bool SetMouseRefPoint(T3DVector refPoint, bool moveMouse)
        {
            if (refPoint == null)
                return false;
            _ReferencePoint.AssignValues(refPoint.X, refPoint.Y, refPoint.Z);
            Point p;
            if (!WorldToScreen(refPoint.X, refPoint.Y, refPoint.Z, out p) || !ClientRectangle.Contains(p))
                return false;
            if (moveMouse)
                System.Windows.Forms.Cursor.Position = PointToScreen(p);
            return true;
        }

        /// <summary>
        /// Maps a client point to the print rectangle the same way WorldToRect maps world points.
        /// </summary>
        public Point ScreenToRect(PointF screen, Rectangle rect)
        {
            double ex = (screen.X - Width / 2.0) * ViewportXScale() / Width;
            double ey = (Height / 2.0 - screen.Y) * ViewportYScale() / Height;
            return ViewToRect(ex, ey, rect);
        }

        #endregion

        #region View settings

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Cursor ViewCursor
        {
            get { return Cursor; }
            set { Cursor = value; }
        }

        public void ToggleGrid()
        {
            ShowGrid = !ShowGrid;
            Invalidate();
        }

        #endregion

        #region IScalePrintViewport

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Font TextPrintFont
        {
            get { return _TextPrintFont; }
            set { _TextPrintFont = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool UseLayerColor
        {
            get { return _UseLayerColor; }
            set { _UseLayerColor = value; }
        }

        /// <summary>
        /// The map scale the user asked for, as the N of 1:N.
        /// </summary>
        [Browsable(false)]
        public double UserScale
        {
            get { return _UserScale; }
        }

        /// <summary>
        /// The map scale used to print, as the N of 1:N.
        /// </summary>
        [Browsable(false)]
        public double PrintScale
        {
            get { return _PrintScale; }
        }

        /// <summary>
        /// The view's rotation about Z (radians), for text drawn on paper.
        /// </summary>
        [Browsable(false)]
        public double ZRotateAngle
        {
            get { return _Viewport == null ? 0 : _Viewport.GetZRotateAngle(); }
        }

        public Color CheckPrintColor(Color color)
        {
            if (_BlackAndWhite)
                return Utilities.ColorToGray(color);
            return color;
        }

        /// <summary>
        /// Sets the 1:N print scale for paper of the given size (document units, 1/300 inch). A
        /// scale of zero or less fits the printed area (the print region, else the whole view) to
        /// the paper.
        /// </summary>
        public void SetPrintScale(double printScale, Size paperSize)
        {
            _PrintPaperSize = paperSize;
            if (printScale > 0)
            {
                _UserScale = printScale;
                _PrintScale = printScale;
                return;
            }
            double paperWidthMM = paperSize.Width * 25.4 / 300.0;
            double paperHeightMM = paperSize.Height * 25.4 / 300.0;
            double worldWidth, worldHeight;
            PrintRegionWorldSize(out worldWidth, out worldHeight);
            if (paperWidthMM <= 0 || paperHeightMM <= 0 || worldWidth <= 0 || worldHeight <= 0)
                return;
            _PrintScale = Math.Max(worldWidth * 1000.0 / paperWidthMM, worldHeight * 1000.0 / paperHeightMM);
            _UserScale = _PrintScale;
        }

        /// <summary>
        /// Sets the client rectangle to print (empty for the whole view). When a page height in
        /// mm is given, the scale is set so that the rectangle's height fills it.
        /// </summary>
        public void SetPrintRegion(Rectangle screenRect, Rectangle marginBounds, double pageHeightmm)
        {
            _PrinterScreenRect = screenRect;
            _PrinterMarginBounds = marginBounds;
            if (screenRect.IsEmpty || pageHeightmm <= 0)
                return;
            double worldWidth, worldHeight;
            PrintRegionWorldSize(out worldWidth, out worldHeight);
            if (worldHeight <= 0)
                return;
            _PrintScale = worldHeight * 1000.0 / pageHeightmm;
            _UserScale = _PrintScale;
        }

        /// <summary>
        /// Maps a world point onto the print rectangle: the point is taken into the view's frame
        /// (right and up on screen), relative to the centre of the print region, and scaled either
        /// at the print scale on the paper of the last SetPrintScale call or, without one, so that
        /// the region fits the rectangle. Y runs down the page.
        /// </summary>
        public Point WorldToRect(T3DVector coords, Rectangle rect)
        {
            Vector4 v = Vector4.Transform(new Vector4(WorldToVector3(coords), 1f), _ModelViewMatrix);
            return ViewToRect(v.X, v.Y, rect);
        }

        private Point ViewToRect(double ex, double ey, Rectangle rect)
        {
            double worldPerPixelX = Width > 0 ? ViewportXScale() / Width : 1;
            double worldPerPixelY = Height > 0 ? ViewportYScale() / Height : 1;
            double cx = 0, cy = 0;
            if (!_PrinterScreenRect.IsEmpty)
            {
                cx = (_PrinterScreenRect.Left + _PrinterScreenRect.Width / 2.0 - Width / 2.0) * worldPerPixelX;
                cy = (Height / 2.0 - (_PrinterScreenRect.Top + _PrinterScreenRect.Height / 2.0)) * worldPerPixelY;
            }

            double k;
            if (_PrintPaperSize.Width > 0 && _PrintScale > 0)
            {
                double paperWidthMM = _PrintPaperSize.Width * 25.4 / 300.0;
                k = 1000.0 / _PrintScale * rect.Width / paperWidthMM;
            }
            else
            {
                double worldWidth, worldHeight;
                PrintRegionWorldSize(out worldWidth, out worldHeight);
                k = (worldWidth > 0 && worldHeight > 0) ? Math.Min(rect.Width / worldWidth, rect.Height / worldHeight) : 1;
            }
            return new Point((int)Math.Round(rect.Left + rect.Width / 2.0 + (ex - cx) * k),
                             (int)Math.Round(rect.Top + rect.Height / 2.0 - (ey - cy) * k));
        }

        /// <summary>
        /// World width and height of the print region (the whole view when no region is set).
        /// </summary>
        private void PrintRegionWorldSize(out double width, out double height)
        {
            width = 0;
            height = 0;
            if (_Viewport == null || Width <= 0 || Height <= 0)
                return;
            if (_PrinterScreenRect.IsEmpty)
            {
                width = ViewportXScale();
                height = ViewportYScale();
            }
            else
            {
                width = _PrinterScreenRect.Width * ViewportXScale() / Width;
                height = _PrinterScreenRect.Height * ViewportYScale() / Height;
            }
        }

        #endregion

        #region IPrintable

        void IBasePrintable.Initialize(IPrintingSystem printingSystem, ILink link)
        {
            _PrintingSystem = printingSystem;
            _PrintableComponentLink = link;
        }

        void IBasePrintable.Finalize(IPrintingSystem printingSystem, ILink link)
        {
        }

        /// <summary>
        /// Draws the view, as a screen bitmap, into the link's Detail area: scaled to fit the
        /// page's client size with its aspect kept. Other areas stay empty.
        /// </summary>
        void IBasePrintable.CreateArea(string areaName, IBrickGraphics graph)
        {
            _BrickGraph = graph;
            if (areaName != "Detail")
                return;
            Bitmap bmp = GetScreenBitmap();
            SizeF page = new SizeF(bmp.Width, bmp.Height);
            BrickGraphics brickGraphics = graph as BrickGraphics;
            if (brickGraphics != null)
                page = brickGraphics.ClientPageSize;
            float k = Math.Min(page.Width / bmp.Width, page.Height / bmp.Height);
            ImageBrick brick = new ImageBrick();
            brick.Image = bmp;
            graph.DrawBrick(brick, new RectangleF(0, 0, bmp.Width * k, bmp.Height * k));
        }

        bool IBasePrintable.CreatesIntersectedBricks
        {
            get { return false; }
        }

        bool IPrintable.HasPropertyEditor()
        {
            return false;
        }

        UserControl IPrintable.PropertyEditorControl
        {
            get { return null; }
        }

        bool IPrintable.SupportsHelp()
        {
            return false;
        }

        void IPrintable.ShowHelp()
        {
        }

        void IPrintable.AcceptChanges()
        {
        }

        void IPrintable.RejectChanges()
        {
        }

        #endregion
    }
}
