/*
 * Draws screen-space overlays over the 3D view and moves the camera for picking, zooming, panning
 * and rotation. Each drawing method that emits vertices turns depth testing off, enters a 2D
 * projection with Prepare2DGraphics, and flips y as Height - y, because screen rows grow downward
 * while OpenGL 2D y grows upward. It then calls End2DGraphics and turns depth testing back on.
 * Picking either reads back pixel colours after a DrawForSelection pass, or runs OpenGL selection
 * mode. The zoom and re-centre methods call PushTransformer first, then edit _Viewport, then call
 * ProjectionChanged, Invalidate and _ViewportChanged, with SetupViewport in orthographic mode.
 */
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Galmevo.EVLibrary
{
    public partial class EVOpenGLControl: OpenTK.GLControl, IEditView, IDataView, IScalePrintViewport, DevExpress.XtraPrinting.IPrintable
    {
        #region Drawing
        /// <summary>
        /// Turns off OpenGL line stippling, so later lines draw solid whatever SetLineStyle last
        /// set.
        /// </summary>
        public void ResetLineStyle() => GL.Disable( EnableCap.LineStipple);
        /// <summary>
        /// Draws a band 4 pixels wide along p1-p2 with cross ticks, in screen pixels. Example:
        /// p1=(0,0), p2=(10,0) gives d=10, dx=1, dy=0, so the outline corners are (0,H-2),
        /// (10,H-2), (10,H+2), (0,H+2), and one tick is drawn at x=5.
        /// </summary>
        public void DrawTapeMeasure( Point p1, Point p2)
        {
            var width = 2;
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;
            var d = Math.Sqrt( dx * dx + dy * dy);
            // Segments of 2 pixels or less are skipped, which also keeps the division below away
            // from zero.
            if (d <= 2) return;
            // (dx, dy) is now the unit direction, and (-dy, dx) is the unit normal used to offset
            // the band edges by width pixels on each side.
            dx /= d; dy /= d;


            GL.Color3(Color.Navy);
            GL.LineWidth(1.0f);
            GL.Disable(EnableCap.DepthTest);

            Prepare2DGraphics();
            // The four vertices walk one edge out and the other edge back, so the line loop closes
            // into the band's outline.
            GL.Begin(PrimitiveType.LineLoop);
            GL.Vertex2(p1.X - dy * width, Height - (p1.Y + dx * width));
            GL.Vertex2(p2.X - dy * width, Height - (p2.Y + dx * width));
            GL.Vertex2(p2.X + dy * width, Height - (p2.Y - dx * width));
            GL.Vertex2(p1.X + dy * width, Height - (p1.Y - dx * width));
            GL.End();

            var gap = 5.0;
            var dash = 5.0;
            GL.Begin(PrimitiveType.Lines);
            // One tick spans the band at every dash step, starting at gap pixels from p1 and
            // stopping before p2. Both are 5, so a 23-pixel segment gets ticks at 5, 10, 15 and
            // 20.
            for (var position = gap; position < d; position += dash)
            {
                GL.Vertex2(p1.X + dx * position - dy * width, Height - (p1.Y + dy * position + dx * width));
                GL.Vertex2(p1.X + dx * position + dy * width, Height - (p1.Y + dy * position - dx * width));
            }
            GL.End();
            // Depth testing is restored here, before End2DGraphics, while the other drawing
            // methods restore it afterwards.
            GL.Enable(EnableCap.DepthTest);

            End2DGraphics();
        }

        /// <summary>
        /// Fills the polygon given by screen points as a single GL polygon, drawn over the scene
        /// because depth testing is off.
        /// </summary>
        public void Fill2DPolygon( List<Point> coords, Color color)
        {
            GL.Disable( EnableCap.DepthTest);
            Prepare2DGraphics();
            GL.Color3( color);
            // Fill mode is set for both faces, so the polygon shows whatever its winding order.
            GL.PolygonMode( MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Begin( PrimitiveType.Polygon);
            for (var i = 0; i < coords.Count; i++)
                GL.Vertex2( coords[i].X, Height - coords[i].Y);
            GL.End();
            End2DGraphics();
            GL.Enable( EnableCap.DepthTest);
        }

        /// <summary>
        /// The T3DVector overloads default to gray and a solid style, then convert each world point
        /// to a rounded screen point with WorldToScreen.
        /// </summary>
        public void DrawPolyline( IEnumerable<T3DVector> coords, int mode) => DrawPolyline( coords, mode, Color.Gray);
        public void DrawPolyline( IEnumerable<T3DVector> coords, int mode, Color color) => DrawPolyline( coords, mode, color, BaseLayer.LayerLineStyle.Solid);
        /// <summary>
        /// Select is lazy, so WorldToScreen runs while the main overload enumerates the points
        /// during drawing.
        /// </summary>
        public void DrawPolyline( IEnumerable<T3DVector> coords, int mode, Color color, BaseLayer.LayerLineStyle lineStyle) => DrawPolyline( coords.Select( x => Point.Round( WorldToScreen( x))), mode, color, lineStyle);
        /// <summary>
        /// The screen-point overloads without a style default to Dashed, unlike the world-point
        /// chain, which passes Solid.
        /// </summary>
        public void DrawPolyline( IEnumerable<Point> coords, int mode) => DrawPolyline( coords, mode, Color.Gray);
        public void DrawPolyline( IEnumerable<Point> coords, int mode, Color color, int width=1) => DrawPolyline( coords, mode, color, BaseLayer.LayerLineStyle.Dashed, width);
        public void DrawCircle(PointF coords, float radius, Color color, int width)
        {
            GL.Disable(EnableCap.DepthTest);
            Prepare2DGraphics();
            GL.Color3(color);
            GL.LineWidth(width);
            // The centre's y is flipped like the other overlays, and the radius is passed in
            // pixels.
            DrawCircle2D(coords.X, Height - coords.Y, radius, false);
            End2DGraphics();
            GL.Enable(EnableCap.DepthTest);
        }
        /// <summary>
        /// Mode 0 draws a 5-pixel cross at each point and ignores lineStyle. Mode 1 draws an open
        /// strip through the points. Any other mode closes the last point back to the first.
        /// </summary>
        public void DrawPolyline( IEnumerable<Point> coords, int mode, Color color, BaseLayer.LayerLineStyle lineStyle, int width=1)
        {
            GL.Disable( EnableCap.DepthTest);
            Prepare2DGraphics();
            GL.Color3( color);
            GL.LineWidth( width);
            if( mode == 0)
            {
                GL.Begin( PrimitiveType.Lines);
                foreach( var coord in coords)
                {
                    // Each point adds two separate segments, a horizontal and a vertical one, each
                    // 2.5 pixels either side of the point.
                    GL.Vertex2( coord.X - 2.5, Height - coord.Y);
                    GL.Vertex2( coord.X + 2.5, Height - coord.Y);
                    GL.Vertex2( coord.X, Height - coord.Y - 2.5);
                    GL.Vertex2( coord.X, Height - coord.Y + 2.5);
                }
                GL.End();
            }
            else if( mode == 1)
            {
                SetLineStyle( lineStyle);
                GL.Begin( PrimitiveType.LineStrip);
                foreach( var coord in coords)
                    GL.Vertex2( coord.X, Height - coord.Y);
                GL.End();
                // Solid is restored after the strip, so the dashed style does not leak into later
                // drawing.
                SetLineStyle( BaseLayer.LayerLineStyle.Solid);
            }
            else
            {
                SetLineStyle( lineStyle);
                GL.Begin( PrimitiveType.LineLoop);
                foreach( var coord in coords)
                    GL.Vertex2( coord.X, Height - coord.Y);
                GL.End();
                SetLineStyle( BaseLayer.LayerLineStyle.Solid);
            }
            End2DGraphics();
            GL.Enable( EnableCap.DepthTest);
        }

        /// <summary>
        /// Draws a light gray 12-pixel frame 6 pixels outside printArea, a caption centred below
        /// it, and a 2-pixel outline for each rectangle in boxes.
        /// </summary>
        public void DrawPrintPreview( Rectangle printArea, Rectangle[] boxes, string caption)
        {
            GL.Disable( EnableCap.DepthTest);
            GL.Disable( EnableCap.LineStipple);
            SetLineStyle( BaseLayer.LayerLineStyle.Solid);
            Prepare2DGraphics();
            GL.Color3( Color.LightGray);
            GL.LineWidth( 12);
            GL.Begin( PrimitiveType.Lines);
            // The horizontal bars run 6 pixels past each side. The vertical bars run 12 pixels
            // past top and bottom, so they cover the 6-pixel half-thickness of the horizontal bars
            // and the corners close.
            GL.Vertex2( printArea.Left - 6, Height - printArea.Top + 6);
            GL.Vertex2( printArea.Right + 6, Height - printArea.Top + 6);

            GL.Vertex2( printArea.Left - 6, Height - printArea.Bottom - 6);
            GL.Vertex2( printArea.Right + 6, Height - printArea.Bottom - 6);

            GL.Vertex2( printArea.Left - 6, Height - printArea.Top + 12);
            GL.Vertex2( printArea.Left - 6, Height - printArea.Bottom - 12);

            GL.Vertex2( printArea.Right + 6, Height - printArea.Top + 12);
            GL.Vertex2( printArea.Right + 6, Height - printArea.Bottom - 12);
            GL.End();

            // A null caption falls back to the resource text. An empty string is kept as it is.
            if( caption == null)
                caption = Properties.strResources.stPrintArea;
            var bnds = MeasureString( caption);

            // The caption is centred on the middle of printArea using its measured width. Example:
            // Left=100, Right=300 and a 50-pixel caption give x=(300+100-50)/2=175.
            DrawString( caption, new Point( (printArea.Right + printArea.Left - (int)bnds.Width)/2, Height - printArea.Bottom), Color.Black);
            // Each box is closed by repeating its first corner in a line strip.
            foreach( var box in boxes)
            {
                GL.LineWidth( 2);
                GL.Begin( PrimitiveType.LineStrip);
                GL.Vertex2( box.Left, Height - box.Top);
                GL.Vertex2( box.Right, Height - box.Top);
                GL.Vertex2( box.Right, Height - box.Bottom);
                GL.Vertex2( box.Left, Height - box.Bottom);
                GL.Vertex2( box.Left, Height - box.Top);
                GL.End();
            }
            End2DGraphics();
            GL.Enable( EnableCap.DepthTest);
        }

        #endregion

        #region Selections

        /// <summary>
        /// Builds a 13x13 window centred on p, in OpenGL row order: p.X-6 through p.X+6 is 13
        /// columns.
        /// </summary>
        public int SelectAtColorPicking( Point p, bool selectedOnly) => SelectAtColorPicking(new Rectangle(p.X - 6, Height - p.Y - 6, 13, 13), selectedOnly);

        /// <summary>
        /// Returns the smallest packed RGB value found under rect after a selection redraw, or -1
        /// when every pixel packs to 0xffffff.
        /// </summary>
        public int SelectAtColorPicking(Rectangle rect, bool selectedOnly)
        {
            // The GL context is made current before drawing and reading, because ReadPixels reads
            // from the current context.
            MakeCurrent();
            DrawForSelection( selectedOnly);
            var buffer = new Byte4[rect.Width * rect.Height];
            // The window is clamped so the read stays inside the control. Example: Left=-3 becomes
            // 0, and Left=795 in an 800-wide control becomes 787.
            var left = Math.Min(Math.Max(rect.Left, 0), Width - rect.Width);
            var top = Math.Min(Math.Max(rect.Top, 0), Height - rect.Height);
            GL.ReadPixels( left, top, rect.Width, rect.Height, PixelFormat.Rgba, PixelType.UnsignedByte, buffer);

            var result = int.MaxValue;
            for (var j = 0; j < rect.Height; j++)
            {
                for( var i = 0; i < rect.Width; i++)
                {
                    var index = i + j * rect.Width;
                    // Packs the pixel as R*65536 + G*256 + B, so R=0, G=1, B=2 gives 258. Alpha is
                    // ignored.
                    var pix = (buffer[index].R << 16) + (buffer[index].G << 8) + buffer[index].B;
                    // The minimum over all pixels wins, so any non-white pixel in the window
                    // outranks the 0xffffff value.
                    result = Math.Min(result, pix);
                }
            }

            return result == 0xffffff ? -1 : result;
        }

        /// <summary>
        /// Picks with OpenGL selection mode: the projection is narrowed to rect with gluPickMatrix,
        /// the selectable data is rendered, and the hit records are scanned.
        /// </summary>
        public int SelectAt(Rectangle rect, bool selectedOnly)
        {
            var result = -1;
            GL.SelectBuffer( BUF_SIZE, _SelectBuffer);
            GL.RenderMode( RenderingMode.Select);
            GL.InitNames();
            GL.PushName(0);
            // The projection matrix is pushed here and popped after rendering, so the pick matrix
            // does not outlive the call.
            GL.MatrixMode( MatrixMode.Projection);
            GL.PushMatrix();

            GL.LoadIdentity();
            // gluPickMatrix is applied before the stored projection is multiplied in, so only
            // primitives that fall within rect produce hits.
            OpenGLHelperClass.gluPickMatrix(rect.Left, rect.Top, rect.Width, rect.Height, _ViewportMatrix);
            GL.MultMatrix( ref _ProjectionMatrix);

            GL.MatrixMode( MatrixMode.Modelview);
            GL.PointSize( 2);

            RenderData( new Galmevo.Utils.Set<ViewObjectMode>( ViewObjectMode.Selection), selectedOnly, true);
            GL.Flush();

            GL.MatrixMode( MatrixMode.Projection);
            GL.PopMatrix();

            GL.MatrixMode( MatrixMode.Modelview);
            GL.Flush();
            // Switching back to Render mode returns the hit count, and the select buffer is valid
            // only after this call.
            var count = GL.RenderMode( RenderingMode.Render);
            var closest = uint.MaxValue;
            for( var i = 0; i < count; i++)
            {
                // Each hit is read as a four-entry record (name count, min depth, max depth,
                // name), which matches records that hold one name. The fourth entry is the name.
                var name = _SelectBuffer[i * 4 + 3];
                // The smallest name wins, not the nearest depth. With >=, a later hit with an
                // equal name replaces an earlier one.
                if( closest >= name)
                {
                    closest = (uint)name;
                    result = name;
                }
            }
            return result;
        }
        #endregion

        public void ZoomToRect( Rectangle dragRect)
        {
            // Drags narrower or shorter than 20 pixels are ignored, so an ordinary click does not
            // zoom.
            if( dragRect.Width < 20 || dragRect.Height < 20) return;

            PushTransformer();
            if (Perspective)
            {
                // In perspective, the new centre is the view-plane point under the rectangle's
                // middle, and only the eye distance changes.
                ScreenToViewPlane((dragRect.Left + dragRect.Right) / 2, (dragRect.Top + dragRect.Bottom) / 2, out var xCentre, out var yCentre, out var zCentre);
                _Viewport.WorldCentre.AssignValues( xCentre, yCentre, zCentre);
                // Cross-multiplying compares aspect ratios without division. The axis with the
                // tighter fit sets the new eye distance.
                if( dragRect.Width * Height > dragRect.Height * Width)
                    _Viewport.EyeDistance = (_Viewport.EyeDistance * dragRect.Width) / Width;
                else
                    _Viewport.EyeDistance = (_Viewport.EyeDistance * dragRect.Height) / Height;
            }
            else
            {
                // The rectangle's middle is flipped to OpenGL rows and unprojected at depth 0.
                var x = (dragRect.Left + dragRect.Right)/2;
                var y = Height - (dragRect.Top + dragRect.Bottom) / 2;
                OpenGLHelperClass.gluUnProject(x, y, 0, _ModelViewMatrix, _ProjectionMatrix, _ViewportMatrix, out var viewPoint);
                // a=|E|² and c=E·(viewPoint−CentreView). Subtracting E·c/a moves viewPoint along
                // the eye line onto the plane through CentreView perpendicular to it.
                double a = _Viewport.EyeLine.LengthSquared;
                double b = -OpenTK.Vector3.Dot( _Viewport.EyeLine, _Viewport.CentreView);
                double c = OpenTK.Vector3.Dot( _Viewport.EyeLine, viewPoint) + b;
                var newCentreView = new OpenTK.Vector3(
                    (float)(viewPoint.X - _Viewport.EyeLine.X * c / a),
                    (float)(viewPoint.Y - _Viewport.EyeLine.Y * c / a),
                    (float)(viewPoint.Z - _Viewport.EyeLine.Z * c / a));

                // CentreView works in coordinates relative to _CoordinateOrigin, so the origin is
                // added back to get a world centre.
                _Viewport.WorldCentre.AssignValues( newCentreView.X + _CoordinateOrigin.X, newCentreView.Y + _CoordinateOrigin.Y, newCentreView.Z + _CoordinateOrigin.Z);
                // The same aspect test as the perspective branch, applied to OrthoScale.
                if (dragRect.Width * Height > dragRect.Height * Width)
                    _Viewport.OrthoScale = (_Viewport.OrthoScale * dragRect.Width) / Width;
                else
                    _Viewport.OrthoScale = (_Viewport.OrthoScale * dragRect.Height) / Height;
                SetupViewport();
            }
            ProjectionChanged();
            _ViewportChanged?.Invoke( this);
        }

        /// <summary>
        /// Shifts the world centre by delta without calling PushTransformer, unlike the zoom
        /// methods.
        /// </summary>
        public void MoveCentreBy( T3DVector delta)
        {
            _Viewport.WorldCentre = _Viewport.WorldCentre.Add( delta);
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        /// <summary>
        /// Orthographic only: a perspective view throws.
        /// </summary>
        public void Pan( double deltaX, double deltaY)
        {
            if (Perspective)
                throw new Exception( "Perhaps the code above is correct for perspective mode?");

            // Pixel deltas are converted to view units by OrthoScale/Height. Example:
            // OrthoScale=100, Height=500, deltaX=50 pans by 10 units.
            _Viewport.OrthoPan( deltaX * _Viewport.OrthoScale / Height, deltaY * _Viewport.OrthoScale / Height);
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        /// <summary>
        /// Re-centres on centre. Perspective resets the eye distance to 200, while orthographic
        /// keeps its scale and rebuilds the viewport.
        /// </summary>
        public void SetCentreView( T3DVector centre)
        {
            PushTransformer();
            _Viewport.WorldCentre = centre;
            _Viewport.WorldOrigin = _Viewport.WorldOrigin;
            if( Perspective)
                _Viewport.EyeDistance = 200;
            else
                SetupViewport();
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        private void DebugOutput(string s, OpenTK.Vector3 v)
        {
            Console.WriteLine($@"{s}  {v.X}  {v.Y}  {v.Z}");
        }
        /// <summary>
        /// Orthographic only. The AppUtils.Full3DRotate setting chooses free rotation or rotation
        /// that keeps Z as the vertical axis.
        /// </summary>
        public void Rotate( double deltaX, double deltaY)
        {
            if (Perspective)
                throw new Exception("Perhaps the code above is correct for perspective mode?");

            if( Galmevo.WinForms.AppUtils.Full3DRotate)
                _Viewport.OrthoRotate( deltaX, deltaY);
            else
                _Viewport.OrthoRotateConstrained( deltaX, deltaY, OpenTK.Vector3.UnitZ);
            ProjectionChanged();
            _ViewportChanged?.Invoke( this);
            Invalidate();
        }

        /// <summary>
        /// Turns mouse deltas into camera rotation at 500 pixels per radian: vertical motion tilts
        /// about a horizontal axis, and horizontal motion turns about Z. It updates only EyePoint
        /// and EyeUpVector, and does not call ProjectionChanged, Invalidate or _ViewportChanged.
        /// </summary>
        public void RotateConstrained( double deltaX, double deltaY)
        {
            var pixelsPerRadian = 500;
            bool topFirst;

            var amountRadiansX = (float)(deltaY / pixelsPerRadian);
            var amountRadiansY = (float)(deltaX / pixelsPerRadian);

            // look runs from the centre to the eye, and its length viewSize is kept when the eye
            // is snapped onto the Z axis.
            var look = OpenTK.Vector3.Subtract( _Viewport.EyePoint, _Viewport.CentreView);
            var viewSize = look.Length;
            // The view counts as vertical when look is within about 2.6 degrees of the Z axis
            // (cosine 0.999). In that case Z cannot give a horizontal axis, so the current up
            // vector is used instead.
            if( Math.Abs( OpenTK.Vector3.Dot( OpenTK.Vector3.UnitZ, look)) > 0.999 * look.Length)
            {
                // Vertical down or up
                var axis = OpenTK.Vector3.Cross(_Viewport.EyeUpVector, look);
                axis.Normalize();

                // Horizontal rotation rotates about view plane
                topFirst = look.Z > 0.0;
                look = OpenTK.Vector3.Transform( look, OpenTK.Quaternion.FromAxisAngle( axis, -amountRadiansX));
                _Viewport.EyePoint = OpenTK.Vector3.Add( _Viewport.CentreView, look);

                // Vertical down or up rotates about Z axis
                var matRotZ = OpenTK.Matrix4.CreateRotationZ(-amountRadiansY);
                // The Z rotation is applied to the tilt axis only, so in this case a horizontal
                // drag turns the view through the up vector rather than moving the eye.
                axis = OpenTK.Vector3.Transform(axis, matRotZ.ExtractRotation());
                // A negative Z on look×axis means the up vector now points down, so the tilt
                // passed the pole. The eye is then placed exactly on the Z axis, at the same
                // distance and on its original side.
                if( OpenTK.Vector3.Cross( look, axis).Z < 0)
                {
                    if( topFirst)
                    {
                        look = OpenTK.Vector3.Multiply( OpenTK.Vector3.UnitZ, viewSize);
                        _Viewport.EyeUpVector = OpenTK.Vector3.Cross( look, axis);
                    }
                    else
                    {
                        look = OpenTK.Vector3.Multiply(OpenTK.Vector3.UnitZ, -viewSize);
                        _Viewport.EyeUpVector = OpenTK.Vector3.Cross(look, axis);
                    }
                    _Viewport.EyePoint = OpenTK.Vector3.Add( _Viewport.CentreView, look);
                }
                else
                    _Viewport.EyeUpVector = OpenTK.Vector3.Cross(look, axis);
            }
            else
            {
                // Horizontal rotation
                var axis = OpenTK.Vector3.Cross(OpenTK.Vector3.UnitZ, look);
                axis.Normalize();
                var matRotY = OpenTK.Matrix4.CreateFromAxisAngle(axis, -amountRadiansX);
                var matRotZ = OpenTK.Matrix4.CreateFromAxisAngle(OpenTK.Vector3.UnitZ, -amountRadiansY);
                // Tilt and turn are combined into one rotation before it is applied to look.
                var matRotYZ = OpenTK.Matrix4.Mult(matRotY, matRotZ);
                look = OpenTK.Vector3.Transform(look, matRotYZ.ExtractRotation());

                // If the tilt crosses the pole, the eye is clamped onto the Z axis, and the up
                // vector stays as it was.
                if (OpenTK.Vector3.Cross(look, axis).Z < 0)
                {
                    if (look.Z > 0)
                        look = OpenTK.Vector3.Multiply(OpenTK.Vector3.UnitZ, viewSize);
                    else
                        look = OpenTK.Vector3.Multiply(OpenTK.Vector3.UnitZ, -viewSize);
                    _Viewport.EyePoint = OpenTK.Vector3.Add(_Viewport.CentreView, look);
                }
                else
                {
                    _Viewport.EyePoint = OpenTK.Vector3.Add( _Viewport.CentreView, look);
                    _Viewport.EyeUpVector = OpenTK.Vector3.Cross(look, axis);
                }
            }
        }

        /// <summary>
        /// Rolls the camera about the eye line by pushing the up vector sideways by deltaX and
        /// renormalising it. Example: deltaX=1 tilts it by atan(1) = 45 degrees. rotX=1 leaves
        /// deltaX unscaled.
        /// </summary>
        public void RotateZ( double deltaX)
        {
            var rotX = 1;

            var eyeLine = OpenTK.Vector3.Subtract( _Viewport.EyePoint, _Viewport.CentreView);
            // The cross product of the eye line and the up vector is perpendicular to both, so
            // adding it turns up within the screen plane.
            var axis = OpenTK.Vector3.Cross( eyeLine, _Viewport.EyeUpVector);
            axis.Normalize();
            axis = OpenTK.Vector3.Multiply( axis, (float)(deltaX / rotX));
            _Viewport.EyeUpVector = OpenTK.Vector3.Add( _Viewport.EyeUpVector, axis);
            _Viewport.EyeUpVector.Normalize();
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        /// <summary>
        /// Rebuilds _DataExtents from scratch by letting each view object grow it. With no view
        /// objects it stays cleared.
        /// </summary>
        public void UpdateExtents()
        {
            _DataExtents.Clear();
            foreach( var viewObject in _ViewObjects)
                viewObject.GetExtents( _DataExtents);
        }

        /// <summary>
        /// amount below 1 zooms in and above 1 zooms out. The centre moves toward the point under
        /// the mouse by 1-amount, so that point keeps its place on screen. Example: amount=0.8
        /// gives a new centre of 0.8·C + 0.2·P.
        /// </summary>
        public void Zoom(double amount, Point mouseLocation)
        {
            PushTransformer();
            if (_Viewport.Perspective)
            {
                var vec = new T3DVector();
                // Perspective takes the mouse point from ScreenToWorld, while the orthographic
                // branch takes it from ScreenToViewPlane.
                ScreenToWorld( mouseLocation.X, mouseLocation.Y, vec);
                var invAmount = 1 - amount;
                _Viewport.WorldCentre.AssignValues( (float)(amount * _Viewport.WorldCentre.X + invAmount * vec.X),
                    (float)(amount * _Viewport.WorldCentre.Y + invAmount * vec.Y),
                    (float)(amount * _Viewport.WorldCentre.Z + invAmount * vec.Z));
                // The eye distance is rebuilt from the current eye line length rather than from
                // EyeDistance.
                _Viewport.EyeDistance = (float)(_Viewport.EyeLine.Length * amount);
            }
            else
            {
                // Only XyZoom mode follows the mouse in orthographic mode. Other modes scale about
                // the current centre.
                if (_Zoomable == ZoomMode.XyZoom)
                {
                    var vec = new T3DVector();
                    ScreenToViewPlane( mouseLocation.X, mouseLocation.Y, vec);
                    var invAmount = 1 - amount;
                    _Viewport.WorldCentre.AssignValues( (float)(amount * _Viewport.WorldCentre.X + invAmount * vec.X),
                        (float)(amount * _Viewport.WorldCentre.Y + invAmount * vec.Y),
                        (float)(amount * _Viewport.WorldCentre.Z + invAmount * vec.Z));
                    _Viewport.WorldOrigin = _Viewport.WorldOrigin;
                }
                _Viewport.OrthoScale = _Viewport.OrthoScale * amount;
                SetupViewport();
            }
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        /// <summary>
        /// Does the same steps as SetCentreView.
        /// </summary>
        public void ZoomTo( T3DVector centre)
        {
            PushTransformer();
            _Viewport.WorldCentre = centre;
            _Viewport.WorldOrigin = _Viewport.WorldOrigin;
            if( Perspective)
                _Viewport.EyeDistance = 200;
            else
                SetupViewport();
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        /// <summary>
        /// Scales eye distance or OrthoScale by amount without moving the centre.
        /// </summary>
        public void Zoom(double amount)
        {
            PushTransformer();
            if (_Viewport.Perspective)
                _Viewport.EyeDistance = _Viewport.EyeDistance * amount;
            else
            {
                _Viewport.OrthoScale = _Viewport.OrthoScale * amount;
                SetupViewport();
            }
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        /// <summary>
        /// Zooms in by a factor of 0.8. ZoomOut uses 1.2, so one of each leaves the scale at 0.96
        /// of where it started.
        /// </summary>
        public void ZoomIn()
        {
            PushTransformer();
            if (_Viewport.Perspective)
                _Viewport.EyeDistance = _Viewport.EyeDistance * 0.8;
            else
            {
                _Viewport.OrthoScale = _Viewport.OrthoScale * 0.8;
                SetupViewport();
            }
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        public void ZoomOut()
        {
            PushTransformer();
            if (_Viewport.Perspective)
                _Viewport.EyeDistance = _Viewport.EyeDistance * 1.2;
            else
            {
                _Viewport.OrthoScale = _Viewport.OrthoScale * 1.2;
                SetupViewport();
            }
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        /// <summary>
        /// Rebuilds _DataExtents only from extent points that lie between the orthographic clip
        /// planes once they are in eye space.
        /// </summary>
        public void UpdateExtentsClipPlanes()
        {
            // The clip distances are divided by Z_COMPRESSION and negated, because eye-space depth
            // in front of the camera is negative Z.
            var clip = new Classes.ZClippingPlanes( -Viewport.FarClipOrtho / Z_COMPRESSION, -Viewport.NearClipOrtho / Z_COMPRESSION);
            // EyeView position - just offsets and rotations, not the perspective projection (which is applied later)
            var trns = GetTransform();

            _DataExtents.Clear();
            foreach( var viewObject in _ViewObjects)
            {
                foreach( var vec in viewObject.GetExtentPoints())
                {
                    // The test uses the transformed point, but the untransformed world point is
                    // what is added.
                    if( clip.Within( trns.Transform( vec)))
                        _DataExtents.Include( vec);
                }
            }
        }

        /// <summary>
        /// Near below 2 and far above 9990 are treated as unclipped, so all data counts. Otherwise
        /// only the data within the clip range is fitted.
        /// </summary>
        public void ZoomAll()
        {
            if( _Viewport.NearClipOrtho < 2 && _Viewport.FarClipOrtho > 9990)
                UpdateExtents();
            else
                UpdateExtentsClipPlanes();
            ZoomAllAfterExtents();
        }

        private void ZoomAllAfterExtents()
        {
            PushTransformer();

            // The new centre is the middle of the extents box.
            _Viewport.WorldCentre = new T3DVector((_DataExtents.MinX + _DataExtents.MaxX) / 2, (_DataExtents.MinY + _DataExtents.MaxY) / 2, (_DataExtents.MinZ + _DataExtents.MaxZ) / 2);
            _Viewport.WorldOrigin = _Viewport.WorldOrigin;

            if( _Viewport.Perspective)
                ZoomAllPerspective();
            else
            {
                // A NaN eye point is replaced by one placed one unit along +Z from the centre.
                if( Single.IsNaN( _Viewport.EyePoint.X))
                    _Viewport.EyePoint = OpenTK.Vector3.Add( new OpenTK.Vector3( 0, 0, 1), _Viewport.CentreView);
                _Viewport.EyeDistance = 5000;   // Set magic distance so that offsets +/- N fall into clip planes
                _Viewport.NearClipOrtho = EVOpenGLControlState.ORTHO_NEAR_CLIP;
                _Viewport.FarClipOrtho = EVOpenGLControlState.ORTHO_FAR_CLIP;
                // The model-view matrix is rebuilt here because CheckExtent uses it to move the
                // corners into eye space.
                _ModelViewMatrix = OpenTK.Matrix4.LookAt( _Viewport.EyePoint, _Viewport.CentreView, _Viewport.EyeUpVector);

                var viewExtent = new T3DRectPrism();


                // All eight box corners are transformed, so viewExtent bounds the data as seen
                // from the camera and not along the world axes.
                CheckExtent( viewExtent, _DataExtents.MaxX, _DataExtents.MaxY, _DataExtents.MaxZ);
                CheckExtent( viewExtent, _DataExtents.MaxX, _DataExtents.MinY, _DataExtents.MaxZ);
                CheckExtent( viewExtent, _DataExtents.MinX, _DataExtents.MaxY, _DataExtents.MaxZ);
                CheckExtent( viewExtent, _DataExtents.MinX, _DataExtents.MinY, _DataExtents.MaxZ);
                CheckExtent( viewExtent, _DataExtents.MaxX, _DataExtents.MaxY, _DataExtents.MinZ);
                CheckExtent( viewExtent, _DataExtents.MaxX, _DataExtents.MinY, _DataExtents.MinZ);
                CheckExtent( viewExtent, _DataExtents.MinX, _DataExtents.MaxY, _DataExtents.MinZ);
                CheckExtent( viewExtent, _DataExtents.MinX, _DataExtents.MinY, _DataExtents.MinZ);
                ZoomAllOrtho( viewExtent);
                SetupViewport();
            }

            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        /// <summary>
        /// The extents passed in choose the centre and the fit. _DataExtents is still recomputed,
        /// and inflated by 0.5 when it is thinner than 1 unit. In perspective mode this only
        /// re-centres the view, without fitting the extents.
        /// </summary>
        public void ZoomAll( T3DRectPrism dataExtents)
        {
            UpdateExtents();
            // The extents are thickened only when X or Y is under 1 unit. Z is not tested.
            if( _DataExtents.XExtent < 1 || _DataExtents.YExtent < 1)
                _DataExtents.Inflate( 0.5);
            PushTransformer();

            _Viewport.WorldCentre = dataExtents.Centre();
            _Viewport.WorldOrigin = _Viewport.WorldOrigin;

            // Perspective views only get the new centre, then the usual notifications.
            if( _Viewport.Perspective)
            {
                ProjectionChanged();
                Invalidate();
                _ViewportChanged?.Invoke( this);
                return;
            }

            if( Single.IsNaN( _Viewport.EyePoint.X))
                _Viewport.EyePoint = OpenTK.Vector3.Add( new OpenTK.Vector3( 0, 0, 1), _Viewport.CentreView);
            _Viewport.EyeDistance = 5000;
            _Viewport.NearClipOrtho = EVOpenGLControlState.ORTHO_NEAR_CLIP;
            _Viewport.FarClipOrtho = EVOpenGLControlState.ORTHO_FAR_CLIP;
            _ModelViewMatrix = OpenTK.Matrix4.LookAt( _Viewport.EyePoint, _Viewport.CentreView, _Viewport.EyeUpVector);

            var viewExtent = new T3DRectPrism();

            // The corners come from the passed dataExtents, not from the recomputed _DataExtents.
            CheckExtent( viewExtent, dataExtents.MaxX, dataExtents.MaxY, dataExtents.MaxZ);
            CheckExtent( viewExtent, dataExtents.MaxX, dataExtents.MinY, dataExtents.MaxZ);
            CheckExtent( viewExtent, dataExtents.MinX, dataExtents.MaxY, dataExtents.MaxZ);
            CheckExtent( viewExtent, dataExtents.MinX, dataExtents.MinY, dataExtents.MaxZ);
            CheckExtent( viewExtent, dataExtents.MaxX, dataExtents.MaxY, dataExtents.MinZ);
            CheckExtent( viewExtent, dataExtents.MaxX, dataExtents.MinY, dataExtents.MinZ);
            CheckExtent( viewExtent, dataExtents.MinX, dataExtents.MaxY, dataExtents.MinZ);
            CheckExtent( viewExtent, dataExtents.MinX, dataExtents.MinY, dataExtents.MinZ);
            ZoomAllOrtho( viewExtent);
            SetupViewport();
            ProjectionChanged();
            Invalidate();
            _ViewportChanged?.Invoke( this);
        }

        /// <summary>
        /// Grows viewExtent by one world point mapped through the model-view matrix.
        /// </summary>
        private void CheckExtent( T3DRectPrism viewExtent, double x, double y, double z)
        {
            // WorldOrigin is subtracted before the transform and added back after it, so the
            // matrix acts on origin-relative coordinates. w=1 makes the matrix's translation
            // apply.
            var vec = new OpenTK.Vector4( (float)(x - _Viewport.WorldOrigin.X), (float)(y - _Viewport.WorldOrigin.Y), (float)(z - _Viewport.WorldOrigin.Z), 1f);
            vec = OpenTK.Vector4.Transform( vec, _ModelViewMatrix);
            viewExtent.Include( new T3DVector( Convert.ToDouble( vec.X) + _Viewport.WorldOrigin.X, Convert.ToDouble( vec.Y) + _Viewport.WorldOrigin.Y, Convert.ToDouble( vec.Z) + _Viewport.WorldOrigin.Z));
        }
    }
}
