/*
 * Drives the OpenGL view control through a GLView wrapper and checks what it renders, by reading
 * pixels from GetScreenBitmap at positions found with WorldToScreen. The tests cover layer colours
 * and hidden layers, zoom-all at large site coordinates, the empty-view text, screen-to-world
 * inversion, zoom steps with undo, the axis views, picking, the control state's XML round trip,
 * and copying one viewport into another control. Most tests start from AddPointAndPolyline, which
 * puts a red point and an L-shaped polyline on layer 1 and zooms to fit them. HasColourNear allows
 * a small pixel tolerance around each projected position.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Galmevo.EVLibrary;
using Galmevo.WinForms;
using OpenTK;
using Xunit;

namespace EVLibrary.Tests
{
    public class GLControlTests
    {
        private static readonly Color LayerColour = Color.Red;

        /// <summary>
        /// Adds a point at (10,20,0) and a polyline (0,0,0)-(40,0,0)-(40,30,0) on layer 1, in red,
        /// unselected, and zooms to them.
        /// </summary>
        internal static PointClass AddPointAndPolyline(GLView view)
        {
            // Layer 1 is given the test colour, so any red pixel found later must come from these
            // entities.
            ILayer layer = view.Owner.LayerManager.LayerByID(1);
            layer.LayerColor = LayerColour;
            PointClass point = new PointClass(new T3DVector(10, 20, 0), layer);
            view.Owner.AddEntity(point);
            view.Owner.AddEntity(new PolylineClass(PolylineClassType.Polyline, layer,
                new[] { new T3DVector(0, 0, 0), new T3DVector(40, 0, 0), new T3DVector(40, 30, 0) }));
            // The selection is cleared and the views are refreshed before ZoomAll, which runs
            // last.
            view.Owner.SelectNone(false);
            view.Owner.RefreshViews();
            view.Control.ZoomAll();
            return point;
        }

        private static bool HasColourNear(Bitmap bmp, Point p, Color colour)
        {
            // Searches the 5×5 square centred on p, skipping pixels outside the bitmap, and needs
            // an exact ARGB match. The margin absorbs the gap between WorldToScreen's rounded
            // point and the rasterised line or point.
            for (int x = p.X - 2; x <= p.X + 2; x++)
                for (int y = p.Y - 2; y <= p.Y + 2; y++)
                    if (x >= 0 && y >= 0 && x < bmp.Width && y < bmp.Height && bmp.GetPixel(x, y).ToArgb() == colour.ToArgb())
                        return true;
            return false;
        }

        private static Point Screen(GLView view, double x, double y, double z)
        {
            return view.Control.WorldToScreen(new T3DVector(x, y, z));
        }

        [Fact]
        public void VisibleLayerIsDrawnInItsColourAndHiddenLayerIsNot()
        {
            using (GLView view = new GLView())
            {
                PointClass point = AddPointAndPolyline(view);
                Bitmap bmp = view.Control.GetScreenBitmap();
                Assert.Equal(view.Control.ClientSize, bmp.Size);

                Assert.True(HasColourNear(bmp, view.Control.WorldToScreen(point.Coords), LayerColour));
                // (20,0,0) is the middle of the first segment and (40,15,0) the middle of the
                // second. (25,20,0) lies inside the bend, away from both lines and from the point
                // at (10,20,0), so it must be background white.
                Assert.True(HasColourNear(bmp, Screen(view, 20, 0, 0), LayerColour));
                Assert.True(HasColourNear(bmp, Screen(view, 40, 15, 0), LayerColour));
                Point empty = Screen(view, 25, 20, 0);
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(empty.X, empty.Y).ToArgb());

                // After the layer is hidden and the views are refreshed, the control holds no view
                // objects at all, and the red is gone from the point and the line.
                view.Owner.LayerManager.LayerByID(1).Visible = false;
                view.Owner.RefreshViews();
                bmp = view.Control.GetScreenBitmap();
                Assert.Empty(view.Control.ViewObjects);
                Assert.False(HasColourNear(bmp, view.Control.WorldToScreen(point.Coords), LayerColour));
                Assert.False(HasColourNear(bmp, Screen(view, 20, 0, 0), LayerColour));
            }
        }

        [Fact]
        public void FirstZoomAllFitsDataAtSiteCoordinates()
        {
            using (GLView view = new GLView())
            {
                ILayer layer = view.Owner.LayerManager.LayerByID(1);
                layer.LayerColor = LayerColour;
                // The coordinates are in the hundreds of thousands and millions, which tests that
                // the first ZoomAll fits data far from the origin. Both ends must project inside
                // the client area, and the midpoint must be drawn.
                T3DVector a = new T3DVector(391900, 6464500, 300), b = new T3DVector(391950, 6464540, 320);
                view.Owner.AddEntity(new PolylineClass(PolylineClassType.Polyline, layer, new[] { a, b }));
                view.Owner.RefreshViews();
                view.Control.ZoomAll();

                Assert.True(view.Control.ClientRectangle.Contains(view.Control.WorldToScreen(a)));
                Assert.True(view.Control.ClientRectangle.Contains(view.Control.WorldToScreen(b)));
                Assert.True(HasColourNear(view.Control.GetScreenBitmap(), view.Control.WorldToScreen(T3DVector.FindIntermediate(a, b, 0.5)), LayerColour));
            }
        }

        [Fact]
        public void ViewWithoutDataDrawsTheNoDataText()
        {
            using (GLView view = new GLView(attach: false))
            {
                Bitmap bmp = view.Control.GetScreenBitmap();
                bool drawn = false;
                // Any non-white pixel counts as drawn text. Both loops stop as soon as one is
                // found.
                for (int x = 0; x < bmp.Width && !drawn; x++)
                    for (int y = 0; y < bmp.Height && !drawn; y++)
                        drawn = bmp.GetPixel(x, y).ToArgb() != Color.White.ToArgb();
                Assert.True(drawn);
            }
        }

        [Fact]
        public void ScreenToWorldInvertsWorldToScreenInPlanView()
        {
            using (GLView view = new GLView())
            {
                PointClass point = AddPointAndPolyline(view);
                // One pixel in world units is the ortho scale spread over the shorter side of the
                // control. WorldToScreen rounds to whole pixels, so the round trip may miss by up
                // to that much.
                double worldPerPixel = view.Control.OrthoScale / Math.Min(view.Control.Width, view.Control.Height);

                T3DVector back = view.Control.ScreenToWorld(view.Control.WorldToScreen(point.Coords));

                Assert.InRange(back.X, point.Coords.X - worldPerPixel, point.Coords.X + worldPerPixel);
                Assert.InRange(back.Y, point.Coords.Y - worldPerPixel, point.Coords.Y + worldPerPixel);
                Assert.InRange(back.Z, -0.01, 0.01);
            }
        }

        [Fact]
        public void ZoomInAndOutChangeTheScaleAndUndoZoomRestoresIt()
        {
            using (GLView view = new GLView())
            {
                PointClass point = AddPointAndPolyline(view);
                EVOpenGLControl glc = view.Control;
                double scale = glc.OrthoScale;
                Point centre = glc.ScreenCentre;
                int offCentre = Math.Abs(glc.WorldToScreen(point.Coords).X - centre.X);

                // ZoomIn multiplies OrthoScale by 0.8 and ZoomOut by 1.2; a scale of 100 becomes
                // 80 or 120. A smaller scale magnifies, so the point moves away from the screen
                // centre. Each UndoZoom restores the scale from before the last zoom.
                glc.ZoomIn();
                Assert.Equal(scale * 0.8, glc.OrthoScale, 6);
                Assert.True(Math.Abs(glc.WorldToScreen(point.Coords).X - centre.X) > offCentre);
                glc.UndoZoom();
                Assert.Equal(scale, glc.OrthoScale, 6);

                glc.ZoomOut();
                Assert.Equal(scale * 1.2, glc.OrthoScale, 6);
                Assert.True(Math.Abs(glc.WorldToScreen(point.Coords).X - centre.X) < offCentre);
                glc.UndoZoom();
                Assert.Equal(scale, glc.OrthoScale, 6);
            }
        }

        private static void AssertEyeAlong(EVOpenGLControl glc, Vector3 eye, ViewAlignmentType alignment)
        {
            // The eye line is normalised before the comparison, so only its direction matters.
            // AxisAlignment must name the matching axis.
            Vector3 line = Vector3.Normalize(glc.Viewport.EyeLine);
            Assert.True((line - eye).Length < 0.001f, "eye line " + line);
            Assert.Equal(alignment, glc.AxisAlignment());
        }

        [Fact]
        public void RotateViewsAndSetViewByIndexGiveTheAxisViews()
        {
            using (GLView view = new GLView())
            {
                AddPointAndPolyline(view);
                EVOpenGLControl glc = view.Control;
                AssertEyeAlong(glc, Vector3.UnitZ, ViewAlignmentType.ZAxis);

                // From plan, each RotateViews step turns the view: first to an eye line of -Y with
                // +Z up, then to -X.
                glc.RotateViews();          // plan -> front elevation
                AssertEyeAlong(glc, -Vector3.UnitY, ViewAlignmentType.YAxis);
                Assert.True((glc.Viewport.EyeUpVector - Vector3.UnitZ).Length < 0.001f);
                glc.RotateViews();          // front -> side elevation
                AssertEyeAlong(glc, -Vector3.UnitX, ViewAlignmentType.XAxis);

                glc.SetViewByIndex(1);
                AssertEyeAlong(glc, Vector3.UnitZ, ViewAlignmentType.ZAxis);
                glc.SetViewByIndex(4);
                AssertEyeAlong(glc, Vector3.UnitX, ViewAlignmentType.XAxis);
                // Index 9 is out of range, so the view stays as index 4 left it.
                glc.SetViewByIndex(9);      // out of range: unchanged
                AssertEyeAlong(glc, Vector3.UnitX, ViewAlignmentType.XAxis);
            }
        }

        [Fact]
        public void TestPickObjectFindsThePointViewObject()
        {
            using (GLView view = new GLView())
            {
                PointClass point = AddPointAndPolyline(view);
                Point p = view.Control.WorldToScreen(point.Coords);

                // Picking at the point's screen position returns the ViewObject whose Entity is
                // the point. An empty spot returns false and sets picked to null.
                Assert.True(view.Control.TestPickObject(p.X, p.Y, out object picked, out object data, false));
                Assert.Same(view.Control.ViewObjects.Single(x => x.Entity == point), picked);

                Point empty = Screen(view, 25, 20, 0);
                Assert.False(view.Control.TestPickObject(empty.X, empty.Y, out picked, out data, false));
                Assert.Null(picked);
            }
        }

        [Fact]
        public void ControlStateRoundTripsThroughXml()
        {
            EVOpenGLControlState state = new EVOpenGLControlState(false);
            state.OrthoScale = 123.5;
            state.NearClipOrtho = 2;
            state.FarClipOrtho = 900;
            // Only the eye line and up vector are set. The check compares the read-back eye line
            // with the state's own rather than with UnitX, while the up vector must come back as
            // +Z.
            state.SetOrientation(Vector3.UnitX, Vector3.UnitZ);
            state.WorldCentre = new T3DVector(1, 2, 3);

            EVOpenGLControlState back = XmlUndoTests.ReadBack<EVOpenGLControlState>(state);

            Assert.False(back.Perspective);
            Assert.Equal(123.5, back.OrthoScale);
            Assert.Equal(2, back.NearClipOrtho);
            Assert.Equal(900, back.FarClipOrtho);
            Assert.True((back.EyeLine - state.EyeLine).Length < 0.001f);
            Assert.True((back.EyeUpVector - Vector3.UnitZ).Length < 0.001f);
            Assert.Equal(2, back.WorldCentre.Y);
        }

        [Fact]
        public void SetViewportFromOtherCopiesTheView()
        {
            using (GLView view = new GLView())
            {
                PointClass point = AddPointAndPolyline(view);
                // A non-default view index is chosen first, so copying the viewport has to carry
                // the orientation as well as the scale. Equal screen positions for the point show
                // that the mapping matches.
                view.Control.SetViewByIndex(2);
                EVOpenGLControl other = view.AddControl();

                other.SetViewportFromOther(view.Control);

                Assert.Equal(view.Control.OrthoScale, other.OrthoScale);
                Assert.True((other.Viewport.EyeLine - view.Control.Viewport.EyeLine).Length < 0.001f);
                Assert.Equal(view.Control.WorldToScreen(point.Coords), other.WorldToScreen(point.Coords));
            }
        }
    }
}
