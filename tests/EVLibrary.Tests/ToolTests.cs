/*
 * Drives the design, select, view, grid and axes tools through a ViewFixture host. Each test
 * registers tools with the fixture's ToolManager and presses a bar item to make a tool current. It
 * then raises synthetic clicks, drags and keys on the OpenGL control and checks the entities,
 * selection, undo steps or view state that result. Expected positions come from the fixture's
 * World mapping of the same screen points, so the checks do not depend on the zoom the fixture
 * sets. Each test builds and disposes its own fixture, and disposal releases any Ctrl or Shift
 * left held.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraBars;
using Galmevo.EVLibrary;
using Xunit;

namespace EVLibrary.Tests
{
    /// <summary>
    /// Each tool's job driven through the ToolManager: its bar item is clicked, then mouse and key
    /// input is raised on the view.
    /// </summary>
    public class ToolTests
    {
        /// <summary>
        /// P1 to P4 trace a four-cornered outline inside the view; P1 and P2 also serve as the two
        /// clicks of the two-point tools and the circle's centre and rim.
        /// </summary>
        private static readonly Point P1 = new Point(80, 60), P2 = new Point(200, 70), P3 = new Point(190, 150), P4 = new Point(90, 140);

        /// <summary>
        /// Fails with both vectors spelled out when Equals rejects them at the given tolerance;
        /// 1e-6 suits points mapped straight from clicks, and looser values are passed where a
        /// rotation or pan adds rounding.
        /// </summary>
        private static void Near(T3DVector expected, T3DVector actual, double tolerance = 1e-6)
        {
            Assert.True(expected.Equals(actual, tolerance), $"expected {expected.X},{expected.Y},{expected.Z} got {actual.X},{actual.Y},{actual.Z}");
        }

        /// <summary>
        /// One case per design tool; the test below makes the tool, clicks, and compares the
        /// entity's points with the world points of the clicks.
        /// </summary>
        public static IEnumerable<object[]> DesignCases()
        {
            // Each string selects a branch of the switch in the theory below; "dimension" matches
            // no case and falls to its default branch.
            yield return new object[] { "point" };
            yield return new object[] { "polyline" };
            yield return new object[] { "polygon" };
            yield return new object[] { "line" };
            yield return new object[] { "arrow" };
            yield return new object[] { "circle" };
            yield return new object[] { "north" };
            yield return new object[] { "dimension" };
        }

        /// <summary>
        /// The switch sets, per kind, the tool, the expected entity type, the clicks and a
        /// projection of the entity's points; line and arrow keep the defaults of two clicks and a
        /// BaseLineObj start and end.
        /// </summary>
        [Theory]
        [MemberData(nameof(DesignCases))]
        public void DesignToolAddsItsEntityAtTheClicksAsOneUndoableStep(string kind)
        {
            using (ViewFixture f = new ViewFixture())
            {
                // The name only has to be unique among the fixture's bar items, for example
                // "mnupoint".
                BarButtonItem item = f.Item("mnu" + kind);
                // Only the dimension case replaces this layer, because its tool is handed a layer
                // explicitly.
                ILayer layer = f.Owner.LayerManager.DefaultLayer;
                Point[] clicks = { P1, P2 };
                // This default projection suits the line and arrow entities, which are read as
                // BaseLineObj start and end points.
                Func<BaseEntity, T3DVector[]> points = e => new[] { ((BaseLineObj)e).StartCoords, ((BaseLineObj)e).EndCoords };
                Type type;
                switch (kind)
                {
                    case "point": f.Add(new PointTool(item)); type = typeof(PointClass); clicks = new[] { P1 }; points = e => new[] { ((PointClass)e).Coords }; break;
                    case "polyline":
                    case "polygon":
                        // One PolylineTool class serves both kinds; the kind only chooses the
                        // PolylineClassType it is built with.
                        f.Add(new PolylineTool(item, kind == "polygon" ? PolylineClassType.Polygon : PolylineClassType.Polyline));
                        type = typeof(PolylineClass); clicks = new[] { P1, P2, P3, P4 }; points = e => ((PolylineClass)e).CoordsList.ToArray(); break;
                    case "line": f.Add(new SimpleLineTool(item)); type = typeof(SimpleLineClass); break;
                    case "arrow": f.Add(new ArrowTool(item)); type = typeof(ArrowClass); break;
                    case "circle":
                        // Only the centre is an expected point; the second click, at P2, sets the
                        // radius, which is checked separately after the entity is found.
                        f.Add(new CircleTool(item)); type = typeof(CircleClass); clicks = new[] { P1 };
                        points = e => new[] { ((CircleClass)e).Coords }; break;
                    // After this single click the tool hands control back to the select tool,
                    // which is asserted once the entity is checked.
                    case "north": f.Add(new EVNorthPointTool(item)); type = typeof(NorthPointClass); clicks = new[] { P1 }; points = e => new[] { ((NorthPointClass)e).Coords }; break;
                    default:
                        // The dimension tool is given layer 7 of the standard layers the fixture
                        // ensures, and its entity must land there rather than on the default
                        // layer.
                        layer = f.Owner.LayerManager.LayerByID(7);
                        f.Add(new MeasurementTool(item, true, layer)); type = typeof(EVDimensionClass);
                        points = e => new[] { ((EVDimensionClass)e).Coords, ((EVDimensionClass)e).EndCoords }; break;
                }
                // The expected world points are taken before any input; no view tool runs in this
                // test, so the mapping stays the same while the clicks are raised.
                T3DVector[] expected = clicks.Select(f.World).ToArray();
                // Pressing the item must make its tool current, so the current tool's Button is
                // compared with the pressed item.
                ViewFixture.Press(item);
                Assert.Equal(item, f.Tm.CurrentTool.Button);

                if (kind == "polyline" || kind == "polygon")
                {
                    // For four clicks this gives plain clicks at P1, P2 and P3; DoubleClick at P4
                    // first raises a plain click there, so the expected count of four means the
                    // finish must not add P4 twice.
                    foreach (Point p in clicks.Take(clicks.Length - 1))
                        f.Click(p);
                    f.DoubleClick(clicks.Last());
                }
                else if (kind == "circle")
                {
                    // The centre is placed at P1 and P2 marks the rim.
                    f.Click(P1);
                    f.Click(P2);
                }
                else
                    foreach (Point p in clicks)
                        f.Click(p);

                // Exactly one entity must exist, so no partial or duplicate entity was left
                // behind.
                BaseEntity entity = Assert.Single(f.Owner.Entities());
                Assert.IsType(type, entity);
                Assert.Same(layer, entity.Layer);
                T3DVector[] actual = points(entity);
                // The lengths are compared first so the indexed loop cannot run past either array.
                Assert.Equal(expected.Length, actual.Length);
                for (int i = 0; i < expected.Length; i++)
                    Near(expected[i], actual[i]);
                if (kind == "circle")
                    Assert.Equal(T3DVector.Distance3D(f.World(P1), f.World(P2)), ((CircleClass)entity).Radius, 6);
                if (kind == "north")
                    Assert.Same(f.Select, f.Tm.CurrentTool);

                // A single undo must remove the whole entity, which shows the tool committed its
                // addition as one step.
                f.Owner.UndoManager.Undo();
                Assert.Empty(f.Owner.Entities());

                if (kind == "circle")
                {
                    // A circle cancelled from the popup menu is not added when the tool is closed.
                    f.Click(P1);
                    f.MoveTo(P2);
                    // The cancel entry drops the circle in progress, then the close entry ends the
                    // tool; the fixture's SelectTool must be current afterward and nothing may
                    // have been added.
                    foreach (string caption in new[] { Galmevo.EVLibrary.Properties.strResources.stCancelEntry, Galmevo.EVLibrary.Properties.strResources.stCloseTool })
                    {
                        // The popup is shown again before each press; Single demands exactly one
                        // item with the caption, and the null guard skips links that carry no
                        // item.
                        f.Tm.ContextMenu.ShowPopup(f.Glc.PointToScreen(P2));
                        ViewFixture.Press(f.Tm.ContextMenu.ItemLinks.Select(l => l.Item).Single(i => i?.Caption == caption));
                    }
                    Assert.Same(f.Select, f.Tm.CurrentTool);
                    Assert.Empty(f.Owner.Entities());
                }
            }
        }

        /// <summary>
        /// DoubleClick includes a plain click, so the polyline receives one point at P1 and the
        /// polygon two (P1, P2), each one short of its minimum, and neither may produce an entity.
        /// </summary>
        [Fact]
        public void PolylineFinishNeedsTwoPointsAndAPolygonThree()
        {
            using (ViewFixture f = new ViewFixture())
            {
                BarButtonItem lineItem = f.Item("mnuPolylineTool"), polygonItem = f.Item("mnuPolygonTool");
                f.Add(new PolylineTool(lineItem, PolylineClassType.Polyline));
                f.Add(new PolylineTool(polygonItem, PolylineClassType.Polygon));

                ViewFixture.Press(lineItem);
                f.DoubleClick(P1);
                Assert.Empty(f.Owner.Entities());
                // The rejected finish must also leave the tool idle rather than waiting on a
                // pending entry.
                Assert.False(f.Tm.CurrentTool.ToolBusy());

                ViewFixture.Press(polygonItem);
                f.Click(P1);
                f.DoubleClick(P2);
                Assert.Empty(f.Owner.Entities());
            }
        }

        [Fact]
        public void TypedCoordinatesReachTheDesignTool()
        {
            using (ViewFixture f = new ViewFixture())
            {
                BarButtonItem item = f.Item("mnuPointTool");
                f.Add(new PointTool(item));
                ViewFixture.Press(item);
                // Turning ShowCoordinates on opens the coordinate box; DoEvents lets the form show
                // up in Application.OpenForms before it is looked up.
                f.Tm.ShowCoordinates = true;
                Application.DoEvents();
                Form box = Application.OpenForms.OfType<Galmevo.EVLibrary.Forms.frmCoordinateBox>().Single();
                // Reads a private instance field of the box by name, so the test can type
                // coordinates and press the mark button as a user would.
                T Field<T>(string name) => (T)box.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                Field<Galmevo.EVLibrary.Forms.ucCoordsEdit>("ucCoords").Coords = new T3DVector(1, 2, 3);
                Field<Button>("btnMark").PerformClick();
                // The point lands exactly at the typed (1, 2, 3), with no screen-to-world mapping
                // involved.
                Near(new T3DVector(1, 2, 3), ((PointClass)Assert.Single(f.Owner.Entities())).Coords);
            }
        }

        [Fact]
        public void SelectToolSelectsTogglesLassoesMovesRotatesAndDeletes()
        {
            using (ViewFixture f = new ViewFixture())
            {
                // pa and pb are the points a and b, l1 and l2 are the line's ends, lm is its
                // middle, and "to" lies 30 pixels above lm as a drag target.
                Point pa = P1, pb = new Point(230, 160), l1 = new Point(110, 140), l2 = new Point(190, 140), lm = new Point(150, 140), to = new Point(150, 110);
                ILayer layer = f.Owner.LayerManager.DefaultLayer;
                // b is drawn with the point tool, on the default layer as it comes (not unlocked by hand).
                BarButtonItem pointItem = f.Item("mnuPointTool");
                f.Add(new PointTool(pointItem));
                ViewFixture.Press(pointItem);
                f.Click(pb);
                ViewFixture.Press(f.Select.Button);
                // Point a is built directly; b is the only entity so far, the one the point tool
                // just added.
                PointClass a = new PointClass(f.World(pa), layer), b = (PointClass)Assert.Single(f.Owner.Entities());
                PolylineClass line = new PolylineClass(PolylineClassType.Polyline, layer, new[] { f.World(l1), f.World(l2) });
                foreach (BaseEntity e in new BaseEntity[] { a, line })
                    f.Owner.AddEntity(e);
                // Clearing the selection before the first click means each later selection comes
                // only from the clicks.
                f.Owner.SelectNone();
                f.Owner.RefreshViews();
                Func<BaseEntity[]> selected = () => f.Owner.Selected().ToArray();

                f.Click(pa);
                Assert.Equal(new BaseEntity[] { a }, selected());
                // SetKey makes Control.ModifierKeys report Ctrl, so the next click adds b to the
                // selection and clicking a again toggles a off, leaving only b.
                ViewFixture.SetKey(Keys.ControlKey, true);
                f.Click(pb);
                Assert.Equal(2, f.Owner.SelectionCount);
                f.Click(pa);
                ViewFixture.SetKey(Keys.ControlKey, false);
                Assert.Equal(new BaseEntity[] { b }, selected());
                // A click on empty space clears the selection.
                f.Click(new Point(270, 20));
                Assert.Empty(selected());

                // Lasso: press and drag to start it, click its corners, and cross its first side to close it.
                f.Drag(new Point(60, 40), new Point(120, 40));
                // The press at (60,40) dragged to (120,40) is the first side; the last segment,
                // from (60,90) to (70,20), crosses y=40 near x=67, inside that side, and closes a
                // box round pa (80,60) that excludes pb and the line.
                foreach (Point p in new[] { new Point(120, 40), new Point(120, 90), new Point(60, 90), new Point(70, 20) })
                    f.Click(p);
                Assert.Equal(new BaseEntity[] { a }, selected());

                // Drag the line's body: the whole selection moves by the dragged world offset.
                f.Click(lm);
                ViewFixture.SetKey(Keys.ControlKey, true);
                f.Click(pb);
                ViewFixture.SetKey(Keys.ControlKey, false);
                Assert.Equal(new BaseEntity[] { line, b }, selected());
                T3DVector bBefore = new T3DVector(b.Coords), offset = f.World(to);
                // SubVector leaves offset as World(to) minus World(lm), the world shift of a
                // 30-pixel upward drag.
                offset.SubVector(f.World(lm));
                f.Drag(lm, to);
                Near(bBefore.Add(offset), b.Coords);
                Near(f.World(l1).Add(offset), line.CoordsList[0]);
                // One undo must restore both moved entities, so the move was committed as a single
                // step.
                f.Owner.UndoManager.Undo();
                Near(bBefore, b.Coords);
                Near(f.World(l1), line.CoordsList[0]);

                // Shift-drag turns the line about its centre by the angle the pointer sweeps, a
                // quarter turn clockwise on screen here (left of the centre to above it), so the left
                // end goes to the top and the right end to the bottom, as one committed undo step: a
                // delete after it is undone alone.
                f.Click(lm);
                ViewFixture.SetKey(Keys.ShiftKey, true);
                // The drag starts 20 pixels left of the centre (150,140) and ends 20 pixels above
                // it. The line's ends, 40 pixels from the centre, therefore go to (150,100) and
                // (150,180); the 1e-3 tolerance absorbs rounding from the rotation.
                f.Drag(new Point(130, 140), new Point(150, 120));
                ViewFixture.SetKey(Keys.ShiftKey, false);
                Near(f.World(new Point(150, 100)), line.CoordsList[0], 1e-3);
                Near(f.World(new Point(150, 180)), line.CoordsList[1], 1e-3);
                // The first undo only revives the deleted line, which stays rotated; the second
                // undo then reverts the rotation.
                f.Key(Keys.Delete);
                f.Owner.UndoManager.Undo();
                Assert.Contains(line, f.Owner.Entities());
                Near(f.World(new Point(150, 100)), line.CoordsList[0], 1e-3);
                f.Owner.UndoManager.Undo();
                Near(f.World(l1), line.CoordsList[0]);

                f.Click(pa);
                f.Key(Keys.Delete);
                Assert.DoesNotContain(a, f.Owner.Entities());
                f.Owner.UndoManager.Undo();
                f.Owner.RefreshViews();
                Assert.Contains(a, f.Owner.Entities());

                // The same through the tool's popup menu: BeforePopup enables Delete for a selection.
                f.Click(pa);
                Assert.Equal(new BaseEntity[] { a }, selected());
                f.Tm.ContextMenu.ShowPopup(f.Glc.PointToScreen(pa));
                // Single finds exactly one popup entry whose caption is the Delete resource
                // string.
                BarItem delete = f.Tm.ContextMenu.ItemLinks.Select(l => l.Item).Single(i => i?.Caption == Galmevo.EVLibrary.Properties.strResources.stDelete);
                Assert.True(delete.Enabled);
                ViewFixture.Press(delete);
                Assert.DoesNotContain(a, f.Owner.Entities());
            }
        }

        [Fact]
        public void SelectToolDragOutlineOfATextLiesOverTheText()
        {
            using (ViewFixture f = new ViewFixture())
            {
                // The text is drawn down the screen from its anchor, and so is its dashed outline while dragged.
                f.Owner.LayerManager.DefaultLayer.LayerColor = Color.Red;
                f.Owner.AddEntity(new SimpleText(f.World(P1), f.Owner.LayerManager.DefaultLayer, "WWWW"));
                f.Owner.RefreshViews();
                f.Glc.GetScreenBitmap();
                // The point 10 pixels right of and 5 below the anchor lies on the text, so the
                // click selects it and the press starts a drag.
                Point on = new Point(P1.X + 10, P1.Y + 5);
                f.Click(on);
                f.Down(on);
                // Two moves with the left button held drag the outline 60 pixels down without a
                // release, so the bitmap shows the outline mid-drag.
                f.MoveTo(new Point(on.X, on.Y + 30), MouseButtons.Left);
                f.MoveTo(new Point(on.X, on.Y + 60), MouseButtons.Left);
                Bitmap bmp = f.Glc.GetScreenBitmap();
                // Looks for red in the four pixel columns P1.X-2 to P1.X+1, rows y0 up to y1-1.
                Func<int, int, bool> red = (y0, y1) => Enumerable.Range(P1.X - 2, 4).Any(x => Enumerable.Range(y0, y1 - y0).Any(y => bmp.GetPixel(x, y).ToArgb() == Color.Red.ToArgb()));
                // Red must appear 61 to 71 pixels below the original anchor, just below the anchor
                // moved 60 down, and none 48 to 58 below it, just above the moved anchor.
                Assert.True(red(P1.Y + 61, P1.Y + 72));
                Assert.False(red(P1.Y + 48, P1.Y + 59));
            }
        }

        [Fact]
        public void ViewToolsZoomPanAndStepBack()
        {
            using (ViewFixture f = new ViewFixture())
            {
                BarButtonItem zoom = f.Item("mnuZoomTool"), pan = f.Item("mnuPanTool");
                f.Add(new EVZoomTool(zoom));
                f.Add(new EVPanTool(pan));
                f.Add(new EVZoomAllTool(f.Bars.Items["mnuZoomAllTool"] as BarButtonItem));
                f.Add(new EVUndoZoomTool(f.Bars.Items["mnuUndoZoomTool"] as BarButtonItem));
                ILayer layer = f.Owner.LayerManager.DefaultLayer;
                // Two points at (-40,-40) and (40,40) lie inside the 100 by 100 area the fixture
                // zooms to, giving Zoom All something to frame.
                f.Owner.AddEntity(new PointClass(new T3DVector(-40, -40, 0), layer));
                f.Owner.AddEntity(new PointClass(new T3DVector(40, 40, 0), layer));
                f.Owner.RefreshViews();

                double scale = f.Glc.OrthoScale;
                // (110,95) is the centre of the drag rectangle from (70,60) to (150,130), where
                // the zoom must centre the view.
                T3DVector rectCentre = f.World(new Point(110, 95));
                ViewFixture.Press(zoom);
                Assert.Same(f.Tm.CurrentViewTool, f.Tm.AllTools().First(t => t is EVZoomTool));
                f.Drag(new Point(70, 60), new Point(150, 130));
                // An 80 by 70 pixel rectangle must more than halve the ortho scale.
                Assert.True(f.Glc.OrthoScale < scale / 2);
                T3DVector centre = f.World(f.Glc.ScreenCentre);
                Assert.True(Math.Abs(rectCentre.X - centre.X) < 0.5 && Math.Abs(rectCentre.Y - centre.Y) < 0.5);

                ViewFixture.Press(f.Bars.Items["mnuUndoZoomTool"]);
                // Undo Zoom must return the scale to its value before the rectangle zoom, to six
                // decimal places.
                Assert.Equal(scale, f.Glc.OrthoScale, 6);

                ViewFixture.Press(pan);
                // The pan tool's popup must list the plan-view item registered by the fixture's
                // constructor.
                Assert.Contains(f.Bars.Items["mnuViewPlanView"], f.Tm.ContextMenu.ItemLinks.Select(l => l.Item));
                T3DVector grabbed = f.World(new Point(70, 70));
                f.Drag(new Point(70, 70), new Point(130, 100));
                // Panning keeps the grabbed world point under the pointer, within 0.05 world
                // units.
                Near(grabbed, f.World(new Point(130, 100)), 0.05);

                ViewFixture.Press(pan);
                // Pressing the pan button a second time leaves no view tool current.
                Assert.Null(f.Tm.CurrentViewTool);
                // Zooming into a 40 by 40 pixel corner may push the points out of view; Zoom All
                // must bring both back inside the client area.
                f.Glc.ZoomToRect(new Rectangle(130, 80, 40, 40));
                ViewFixture.Press(f.Bars.Items["mnuZoomAllTool"]);
                foreach (BaseEntity e in f.Owner.Entities())
                    Assert.True(f.Glc.ClientRectangle.Contains(f.Glc.WorldToScreen(((PointClass)e).Coords)));
            }
        }

        [Fact]
        public void GridAndAxesToolsToggleTheViewAndTheirButtons()
        {
            using (ViewFixture f = new ViewFixture())
            {
                BarCheckItem grid = f.Item("mnuGridTool", new BarCheckItem(f.Bars, false));
                BarCheckItem axes = f.Item("mnuAxesTool", new BarCheckItem(f.Bars, false));
                f.Add(new EVGridTool(grid));
                f.Add(new EVAxesTool(axes));
                // Adding the tools must already sync each check item with the view's current flag.
                Assert.Equal(f.Glc.ShowAxes, axes.Checked);
                Assert.Equal(f.Glc.ShowGrid, grid.Checked);

                // For each pair, one press flips the view flag and the item's check state
                // together, and a second press restores the original flag.
                foreach (var (item, state) in new (BarCheckItem, Func<bool>)[] { (grid, () => f.Glc.ShowGrid), (axes, () => f.Glc.ShowAxes) })
                {
                    bool before = state();
                    ViewFixture.Press(item);
                    Assert.Equal(!before, state());
                    Assert.Equal(state(), item.Checked);
                    ViewFixture.Press(item);
                    Assert.Equal(before, state());
                }
            }
        }
    }
}
