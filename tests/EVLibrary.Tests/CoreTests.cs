/*
 * Exercises the core drawing model without any view: the layer manager's groups, layers,
 * visibility and default layer; an entity owner's add, select and delete; the DXF text written by
 * points, polylines and dimensions; 3D transforms, line-local coordinates and survey readings; and
 * saving a spatial transform to an XML file. Most owner tests start from the Scene fixture, which
 * builds a small drawing on two layers and clears the selection. DXF output is checked by
 * splitting the written text into (group code, value) pairs with DxfGroups, then reading the first
 * value of a code with DxfValue. After changing layers, the tests call Update before they read
 * visibility or the default layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Classes;
using Galmevo.Utils;
using Xunit;

namespace EVLibrary.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Casts the owner's interface-typed LayerManager to BaseLayerManager, which is where the
        /// Ensure, Update, HideAll and ShowAll calls used below are found; any other manager type
        /// makes the cast throw InvalidCastException.
        /// </summary>
        private static BaseLayerManager Layers(BaseEntityOwner owner) => (BaseLayerManager)owner.LayerManager;

        /// <summary>Splits DXF text into (code, value) pairs.</summary>
        private static List<KeyValuePair<int, string>> DxfGroups(StringBuilder sb)
        {
            // Splitting only on CRLF means each group code and its value sit on alternate lines.
            // For example, "0\r\nPOINT\r\n8\r\nA\r\n" gives five pieces, the last one empty.
            string[] lines = sb.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            var groups = new List<KeyValuePair<int, string>>();
            // Stepping two lines at a time while i + 1 is in range drops a trailing odd piece. In
            // the example above, that leaves the pairs (0, "POINT") and (8, "A").
            for (int i = 0; i + 1 < lines.Length; i += 2)
                groups.Add(new KeyValuePair<int, string>(int.Parse(lines[i].Trim()), lines[i + 1]));
            return groups;
        }

        private static void AssertSameSet(IEnumerable<BaseEntity> expected, IEnumerable<BaseEntity> actual)
        {
            // Set equality ignores order and duplicates, so selection and entity enumerations can
            // come back in any order.
            Assert.True(new HashSet<BaseEntity>(expected).SetEquals(actual));
        }

        /// <summary>
        /// Returns only the first pair with that code and throws InvalidOperationException when the
        /// code is absent. Callers that need a later entity's group first skip ahead to that
        /// entity.
        /// </summary>
        private static string DxfValue(List<KeyValuePair<int, string>> groups, int code) => groups.First(g => g.Key == code).Value;

        #region Layers

        [Fact]
        public void LayerManager_EnsuresGroupsAndLayersOnce_AndFindsThemByIdAndName()
        {
            var owner = new BaseEntityOwner();
            var mgr = Layers(owner);

            // Group 5 with sort order 10, then layer 50 inside group 5. The layer needs its group
            // to exist first.
            ILayerGroup group = mgr.EnsureGroupExists(5, "Design", 10);
            ILayer layer = mgr.EnsureLayerExists(5, 50, "Pegs");

            // A second call returns what exists: the group takes the new sort order but keeps its name.
            Assert.Same(group, mgr.EnsureGroupExists(5, "Other", 20));
            Assert.Equal("Design", group.Name);
            Assert.Equal(20, group.SortOrder);
            Assert.Same(layer, mgr.EnsureLayerExists(5, 50, "Renamed"));
            Assert.Same(group, mgr.GroupByID(5));
            Assert.Contains(layer, group.Layers.Cast<ILayer>());

            // Layers are found both by numeric id and by exact name. The lookup by "pegs" shows
            // that name matching is case-sensitive, and an unknown id gives null rather than
            // throwing.
            Assert.Same(layer, mgr.LayerByID(50));
            Assert.Same(layer, mgr.LayerByName("Pegs"));
            Assert.Null(mgr.LayerByName("pegs"));
            Assert.Null(mgr.LayerByID(51));
        }

        [Fact]
        public void LayerManager_RefusesIdZeroAndLayersOfMissingGroups()
        {
            var mgr = Layers(new BaseEntityOwner());
            // Group 99 was never created, so a layer cannot be placed in it. An id of 0 is refused
            // for layers, for groups and for lookups alike.
            Assert.Throws<ArgumentException>(() => mgr.EnsureLayerExists(99, 51, "No group"));
            Assert.Throws<ArgumentException>(() => mgr.EnsureLayerExists(1, 0, "Custom"));
            Assert.Throws<ArgumentException>(() => mgr.EnsureGroupExists(0, "Custom", 1));
            Assert.Throws<ArgumentException>(() => mgr.LayerByID(0));
        }

        [Fact]
        public void LayerManager_DefaultLayerIsTheSurveyLayer_AndOnlyManagedLayersCanReplaceIt()
        {
            var mgr = Layers(new BaseEntityOwner());
            // Update runs before DefaultLayer is read, so the check sees the manager's settled
            // state on a fresh owner.
            mgr.Update();
            Assert.Same(mgr.LayerByID(SPLayerDefs.SURVEY_LAYER), mgr.DefaultLayer);

            mgr.EnsureGroupExists(5, "Design", 10);
            ILayer layer = mgr.EnsureLayerExists(5, 50, "Pegs");
            mgr.DefaultLayer = layer;
            Assert.Same(layer, mgr.DefaultLayer);
            // A layer built directly with new BaseLayer and never registered with this manager
            // cannot become the default, even though its id 60 is otherwise unused.
            Assert.Throws<InvalidOperationException>(() => mgr.DefaultLayer = new BaseLayer("Loose", 60));
        }

        [Fact]
        public void LayerManager_HideAllAndShowAll_ChangeTheVisibleLayers()
        {
            var mgr = Layers(new BaseEntityOwner());
            mgr.EnsureGroupExists(5, "Design", 10);
            ILayer layer = mgr.EnsureLayerExists(5, 50, "Pegs");

            // Visibility queries are made only after Update, so both the per-id check and
            // VisibleLayers reflect the HideAll or ShowAll call.
            mgr.HideAll();
            mgr.Update();
            Assert.False(mgr.IsLayerVisible(50));
            Assert.Empty(mgr.VisibleLayers);

            mgr.ShowAll();
            mgr.Update();
            Assert.True(mgr.IsLayerVisible(50));
            Assert.Contains(layer, mgr.VisibleLayers.Cast<ILayer>());
            // Id 51 does not exist, so it reports as not visible even after ShowAll.
            Assert.False(mgr.IsLayerVisible(51));
        }

        [Fact]
        public void SPLayerDefs_EnsureStandardLayers_AddsTheGroupsAndLayersOnce()
        {
            var mgr = Layers(new BaseEntityOwner());
            // Counting the layers between two calls proves the standard set is added only once;
            // the second call must leave the count unchanged.
            SPLayerDefs.EnsureSPStandardLayersPresent(mgr);
            int layerCount = mgr.EnumerateLayers().Count();
            SPLayerDefs.EnsureSPStandardLayersPresent(mgr);

            Assert.Equal(layerCount, mgr.EnumerateLayers().Count());
            ILayer collar = mgr.LayerByID(SPLayerDefs.COLLAR_LAYER);
            Assert.Equal(Galmevo.EVLibrary.Properties.strResources.stCollarLayerName, collar.Name);
            Assert.Contains(collar, mgr.GroupByID(SPLayerDefs.HOLES_GROUP).Layers.Cast<ILayer>());
            Assert.NotNull(mgr.GroupByID(SPLayerDefs.INIT_GROUP));
        }

        #endregion

        #region Owner: add, select, delete

        /// <summary>
        /// A shared drawing: group 5 holds layers 50 (A) and 51 (B). Points P1 at x 0 and P2 at x 1
        /// sit on A, P3 at x 2 sits on B, and a two-vertex polyline sits on A. That gives the like
        /// and exact selections different answers.
        /// </summary>
        private class Scene
        {
            public BaseEntityOwner Owner = new BaseEntityOwner();
            public ILayer A, B;
            public PointClass P1, P2, P3;
            public PolylineClass Line;

            public Scene()
            {
                var mgr = Layers(Owner);
                mgr.EnsureGroupExists(5, "Design", 10);
                A = mgr.EnsureLayerExists(5, 50, "A");
                B = mgr.EnsureLayerExists(5, 51, "B");
                P1 = new PointClass(new T3DVector(0, 0, 0), A);
                P2 = new PointClass(new T3DVector(1, 0, 0), A);
                P3 = new PointClass(new T3DVector(2, 0, 0), B);
                Line = new PolylineClass(PolylineClassType.Polyline, A, new[] { new T3DVector(0, 0, 0), new T3DVector(5, 5, 0) });
                foreach (BaseEntity e in new BaseEntity[] { P1, P2, P3, Line })
                    Owner.AddEntity(e);
                // Layers are updated after the entities are added, then the selection is cleared,
                // so every test starts with all layers current and nothing selected.
                mgr.Update();
                Owner.SelectNone();
            }

            /// <summary>
            /// Materialises the owner's current selection into an array for set comparisons.
            /// </summary>
            public BaseEntity[] Selection => Owner.Selected().ToArray();
        }

        [Fact]
        public void Owner_AddEntity_HoldsTheEntityInTheOwnerAndItsLayer()
        {
            var s = new Scene();
            Assert.Equal(4, s.Owner.Count);
            Assert.True(s.Owner.Contains(s.P3));
            AssertSameSet(new BaseEntity[] { s.P1, s.P2, s.P3, s.Line }, s.Owner.Entities());
            // Adding an entity also lists it on its layer and sets the entity's Owner
            // back-reference.
            Assert.Contains(s.P3, ((BaseLayer)s.B).Entities.Cast<BaseEntity>());
            Assert.Same(s.Owner, s.P3.Owner);
        }

        [Fact]
        public void Owner_SelectAllLikeExactAndInvert()
        {
            var s = new Scene();

            s.Owner.SelectAll();
            Assert.Equal(4, s.Owner.SelectionCount);

            // Like: every visible entity of the same class.
            s.Owner.SelectNone();
            // From one selected point, SelectLike takes all three points whatever their layer,
            // while SelectExact takes only P1 and P2, the points on layer A.
            s.Owner.Select(s.P1);
            s.Owner.SelectLike();
            AssertSameSet(new BaseEntity[] { s.P1, s.P2, s.P3 }, s.Selection);

            // Exact: the same class on the same layer.
            s.Owner.SelectNone();
            s.Owner.Select(s.P1);
            s.Owner.SelectExact();
            AssertSameSet(new BaseEntity[] { s.P1, s.P2 }, s.Selection);

            // Inverting the selection {P1, P2} among the four entities leaves P3 and the polyline.
            // Inverting a full selection leaves none.
            s.Owner.SelectInvert();
            AssertSameSet(new BaseEntity[] { s.P3, s.Line }, s.Selection);

            s.Owner.SelectAll();
            s.Owner.SelectInvert();
            Assert.Equal(0, s.Owner.SelectionCount);

            // Tab steps to the selected entities in the order they were selected.
            foreach (var e in new BaseEntity[] { s.P1, s.P2, s.P3 })
                s.Owner.Select(e, false);
            s.Owner.Deselect(s.P1);
            s.Owner.Select(s.Line, false);
            Assert.Equal(new BaseEntity[] { s.P2, s.P3, s.Line }.Select(e => e.GetOrigin().X),
                Enumerable.Range(0, 3).Select(i => s.Owner.MoveToSelected(i).X));
        }

        [Fact]
        public void Owner_EntitiesOnHiddenLayers_AreNotSelected()
        {
            var s = new Scene();
            // Hiding layer B and calling Update keeps P3 out of SelectAll, so only the three
            // entities on A are selected.
            s.B.Visible = false;
            Layers(s.Owner).Update();

            s.Owner.SelectAll();
            Assert.DoesNotContain(s.P3, s.Selection);
            Assert.Equal(3, s.Owner.SelectionCount);
        }

        [Fact]
        public void Owner_Delete_RemovesTheSelectedEntities()
        {
            var s = new Scene();
            // Select(s.Line, false) keeps P1 selected, so Delete removes two of the four entities
            // and leaves P2 and P3.
            s.Owner.Select(s.P1);
            s.Owner.Select(s.Line, false);

            s.Owner.Delete();

            Assert.Equal(2, s.Owner.Count);
            Assert.False(s.Owner.Contains(s.P1));
            Assert.False(s.Owner.Contains(s.Line));
            Assert.Equal(0, s.Owner.SelectionCount);
            // Deletion also takes the entity off its layer's list and clears the selection.
            Assert.DoesNotContain(s.P1, ((BaseLayer)s.A).Entities.Cast<BaseEntity>());
            Assert.True(s.Owner.Contains(s.P2));
        }

        #endregion

        #region DXF

        [Fact]
        public void WriteDXF_Point_WritesAPointEntity()
        {
            var s = new Scene();
            var sb = new StringBuilder();
            // The second argument to WriteDXF comes out as group 62, the DXF colour number. Here 5
            // is written as "5".
            new PointClass(new T3DVector(1.5, -2, 3), s.A).WriteDXF(sb, 5);

            var g = DxfGroups(sb);
            Assert.Equal(new[] { 0, 8, 62, 10, 20, 30 }, g.Select(x => x.Key));
            Assert.Equal("POINT", DxfValue(g, 0));
            Assert.Equal("A", DxfValue(g, 8));
            Assert.Equal("5", DxfValue(g, 62));
            // Coordinates are parsed with the invariant culture, so a decimal comma in the test
            // machine's locale cannot break the comparison of 1.5, -2 and 3.
            Assert.Equal(new[] { 1.5, -2, 3 }, new[] { 10, 20, 30 }.Select(c => double.Parse(DxfValue(g, c), System.Globalization.CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void WriteDXF_PolylineAndDimension_WriteVerticesAndALabelAlongTheLine()
        {
            var s = new Scene();
            var pts = new[] { new T3DVector(0, 0, 1), new T3DVector(4, 0, 1), new T3DVector(4, 3, 2) };
            var sbOpen = new StringBuilder();
            new PolylineClass(PolylineClassType.Polyline, s.A, pts).WriteDXF(sbOpen, 3);
            var sbClosed = new StringBuilder();
            new PolylineClass(PolylineClassType.Polygon, s.A, pts).WriteDXF(sbClosed, 3);

            var g = DxfGroups(sbOpen);
            // One POLYLINE header, one VERTEX per point and a closing SEQEND. Group 66 set to "1"
            // is the DXF flag that vertex entities follow.
            Assert.Equal(new[] { "POLYLINE", "VERTEX", "VERTEX", "VERTEX", "SEQEND" }, g.Where(x => x.Key == 0).Select(x => x.Value));
            Assert.Equal("1", DxfValue(g, 66));
            // Group 70 of the POLYLINE: 8 = 3D polyline, plus 1 when closed.
            Assert.Equal("8", DxfValue(g, 70));
            Assert.Equal("9", DxfValue(DxfGroups(sbClosed), 70));
            // The third vertex's coordinates.
            int third = Enumerable.Range(0, g.Count).Where(i => g[i].Key == 0 && g[i].Value == "VERTEX").ElementAt(2);
            var vertex = g.Skip(third).ToList();
            Assert.Equal(new[] { "4", "3", "2" }, new[] { 10, 20, 30 }.Select(c => DxfValue(vertex, c)));

            // A dimension along +X too short for its label (the advanced form): the label lies
            // along the line (rotation 0) and sits on it (vertical alignment 1, bottom).
            var sbDim = new StringBuilder();
            new EVDimensionClass(new T3DVector(0, 0, 0), new T3DVector(0.1, 0, 0), s.A) { AdvancedMode = true }.WriteDXF(sbDim, 3);
            // Skipping to the TEXT entity makes groups 50 (rotation) and 73 (vertical alignment)
            // come from the label, not from earlier entities of the dimension.
            var text = DxfGroups(sbDim).SkipWhile(x => x.Key != 0 || x.Value != "TEXT").ToList();
            Assert.Equal(0, double.Parse(DxfValue(text, 50), System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal("1", DxfValue(text, 73));
        }

        [Fact]
        public void WriteDXF_LayerNamesLoseCharactersDxfForbids()
        {
            var mgr = Layers(new BaseEntityOwner());
            mgr.EnsureGroupExists(5, "Design", 10);
            ILayer layer = mgr.EnsureLayerExists(5, 50, "Bench 3/North: pegs");
            var sb = new StringBuilder();
            new PointClass(new T3DVector(0, 0, 0), layer).WriteDXF(sb, 1);
            // Both the slash and the colon become underscores, while the spaces stay: "Bench
            // 3/North: pegs" is written as "Bench 3_North_ pegs".
            Assert.Equal("Bench 3_North_ pegs", DxfValue(DxfGroups(sb), 8));
        }

        #endregion

        #region Transforms and readings

        private static void AssertNear(double x, double y, double z, T3DVector v)
        {
            // Each component is compared to 9 decimal places, which absorbs floating rounding from
            // the sines and cosines.
            Assert.Equal(x, v.X, 9);
            Assert.Equal(y, v.Y, 9);
            Assert.Equal(z, v.Z, 9);
        }

        [Fact]
        public void T3DTransform_RotationAboutACentre_ThenInversion_GivesThePointBack()
        {
            // As SelectTool builds it: move the centre to the origin, rotate, move back.
            var centre = new T3DVector(10, 20, 0);
            var t = new T3DTransform();
            // Composes translate, rotate and translate back. For (11,20,5), moving by -centre
            // gives (1,0,5), the quarter turn gives (0,-1,5), and moving back gives (10,19,5).
            t.Translate(-centre.X, -centre.Y, -centre.Z);
            t.RotateAboutAxis(T3DVector.ZUnitVector, Math.PI / 2);
            t.Translate(centre);
            // The transform must be finalised with ReadyToUse before it can be applied; see
            // T3DTransform_IsUnusableUntilReadyToUse.
            t.ReadyToUse();

            var p = new T3DVector(11, 20, 5);
            // ApplyTransform and ApplyInversion change p in place, which is why the same vector is
            // checked after each call.
            t.ApplyTransform(p);
            AssertNear(10, 19, 5, p);   // clockwise seen from +Z: +X turns to -Y

            t.ApplyInversion(p);
            AssertNear(11, 20, 5, p);
        }

        [Fact]
        public void T3DTransform_CallsApplyInOrder_AndAnAxisRotationMatchesRotateAboutZ()
        {
            var t = new T3DTransform();
            // Steps apply in the order they are called. (1,0,0) turns to (0,1,0) and is then moved
            // to (100,1,0); Invert takes (100,1,0) back to (1,0,0).
            t.RotateAboutZ(Math.PI / 2);
            t.Translate(100, 0, 0);
            t.ReadyToUse();
            AssertNear(100, 1, 0, t.Transform(new T3DVector(1, 0, 0)));
            AssertNear(1, 0, 0, t.Invert(new T3DVector(100, 1, 0)));

            // The axis has length 2, not 1, so the test also shows RotateAboutAxis works from the
            // axis's direction only.
            var axis = new T3DVector(0, 0, 2);
            var u = new T3DTransform();
            u.RotateAboutAxis(axis, 0.3);
            u.ReadyToUse();
            var v = new T3DTransform();
            v.RotateAboutZ(-0.3);   // RotateAboutZ is right-handed, RotateAboutAxis the other way
            v.ReadyToUse();
            var q = new T3DVector(3, -1, 2);
            // Transform returns a new vector, so q stays the same for the comparison with u.
            var expected = v.Transform(q);
            AssertNear(expected.X, expected.Y, expected.Z, u.Transform(q));
            AssertNear(0, 0, 2, axis);   // the caller's axis is left as it was
        }

        [Fact]
        public void T3DTransform_IsUnusableUntilReadyToUse()
        {
            var t = new T3DTransform();
            t.Translate(1, 2, 3);
            // Valid stays false after Translate until ReadyToUse. Any later change, such as
            // RotateAboutX, makes the transform unusable again, so both ApplyTransform and Invert
            // throw InvalidTransformException.
            Assert.False(t.Valid);
            Assert.Throws<InvalidTransformException>(() => t.ApplyTransform(new T3DVector()));
            t.ReadyToUse();
            Assert.True(t.Valid);
            t.RotateAboutX(1.0);
            Assert.Throws<InvalidTransformException>(() => t.Invert(new T3DVector()));
        }

        [Fact]
        public void T3DTransform_ViewTransform_PutsTheEyeAtTheOriginLookingDownMinusZ()
        {
            // The arguments are eye (0,-10,0), target at the origin and up along +Z. The target
            // lies 10 from the eye along the line of sight, so it maps to (0,0,-10).
            var t = new T3DTransform(new T3DVector(0, -10, 0), new T3DVector(0, 0, 0), new T3DVector(0, 0, 1));
            t.ReadyToUse();
            AssertNear(0, 0, 0, t.Transform(new T3DVector(0, -10, 0)));
            AssertNear(0, 0, -10, t.Transform(new T3DVector(0, 0, 0)));
            AssertNear(0, 1, -10, t.Transform(new T3DVector(0, 0, 1)));   // up is +Y
            AssertNear(1, 0, -10, t.Transform(new T3DVector(1, 0, 0)));   // right is +X
        }

        [Fact]
        public void OrthoViewTrans_InvertsAScreenDisplacement_AndRoundTripsThroughXml()
        {
            var t = new T3DOrthoViewTrans { ScaleFactor = 2, Centre = new T3DVector(10, 20, 0), ViewPort = new System.Drawing.Rectangle(0, 0, 800, 600) };
            var d = new T3DVector();
            // The screen displacement (4,-6) at scale 2 becomes (2,3,0): each component is divided
            // by 2, and y changes sign.
            t.InvertScrnDisp(new TXPoint { x = 4, y = -6 }, d);
            AssertNear(2, 3, 0, d);   // screen y grows downward

            // After an XML round trip, the centre (10,20) still maps to the middle (400,300) of
            // the 800 by 600 viewport, and the scale is kept.
            var back = XmlUndoTests.ReadBack<T3DOrthoViewTrans>(t);
            AssertNear(400, 300, 0, back.Transform(new T3DVector(10, 20, 0)));
            Assert.Equal(2, back.ScaleFactor);

            // A clone keeps the viewport, so a change of scale still centres the view in it.
            var copy = (T3DOrthoViewTrans)t.Clone();
            // With the scale doubled on the clone, the centre still lands at (400,300). This holds
            // only because the clone carries the viewport across.
            copy.ScaleFactor = 4;
            AssertNear(400, 300, 0, copy.Transform(new T3DVector(10, 20, 0)));
        }

        [Fact]
        public void LineLocalCoordinates_GoThroughTheLineTransformAndBack()
        {
            // A line running north from (10,20,0): its local X axis points along it.
            var line = new SimpleLineClass(new T3DVector(10, 20, 0), new T3DVector(10, 30, 0));
            var world = new T3DVector();
            // GetWorldCoord reports success and fills world. Local (5,0,0) lies 5 along the line
            // from its start, at (10,25,0), and GetLocalCoords maps that point back to (5,0,0).
            Assert.True(line.GetWorldCoord(5, 0, 0, world));
            AssertNear(10, 25, 0, world);
            AssertNear(5, 0, 0, line.GetLocalCoords(world));
        }

        [Fact]
        public void SurveyReading_GivesTheXYZOfTheReading()
        {
            // Bearing 90° (east), 30° above level, 10 m, from (100, 200, 50).
            var r = new SurveyReading(1, Math.PI / 2, Math.PI / 6, 10.0, 1.5);
            r.AssignStart(new T3DVector(100, 200, 50));

            Assert.Equal(100 + 10 * Math.Cos(Math.PI / 6), r.CoordX, 9);
            Assert.Equal(200, r.CoordY, 9);
            Assert.Equal(55, r.CoordZ, 9);
            // Shown in degrees and metres.
            Assert.Equal(90, r.HorizontalAngle, 9);
            Assert.Equal(10, r.Range, 9);
        }

        #endregion

        [Fact]
        public void EVSpatialTransform_SaveToFileThenLoadFromFile_GivesTheSettingsBack()
        {
            // Only KnownPoint1 is set, so the load must leave KnownPoint2 null rather than
            // creating an empty point.
            var st = new EVSpatialTransform
            {
                KnownPoint1 = new EVSpatialTransformKnownPoint { Latitude = -31.95, Longitude = 115.86, Easting = 1000, Northing = 5000 },
                ElevationOffset = 12.5,
                WktTransform = "PROJCS[\"test\"]",
                UseThreeKnown = false
            };
            // A GUID in the name keeps concurrent test runs from sharing a file, and the finally
            // block deletes it even when an assertion fails.
            string file = Path.Combine(Path.GetTempPath(), "CoreTests-" + Guid.NewGuid() + ".xml");
            try
            {
                st.SaveToFile(file);
                EVSpatialTransform back = EVSpatialTransform.LoadFromFile(file);

                Assert.Equal(12.5, back.ElevationOffset);
                Assert.Equal("PROJCS[\"test\"]", back.WktTransform);
                Assert.False(back.UseThreeKnown);
                Assert.Equal(-31.95, back.KnownPoint1.Latitude);
                Assert.Equal(115.86, back.KnownPoint1.Longitude);
                Assert.Equal(1000, back.KnownPoint1.Easting);
                Assert.Equal(5000, back.KnownPoint1.Northing);
                Assert.Null(back.KnownPoint2);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
