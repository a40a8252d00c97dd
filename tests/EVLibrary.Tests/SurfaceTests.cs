using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Classes;
using Xunit;

namespace EVLibrary.Tests
{
    public class SurfaceTests
    {
        // A tilted plane z = 10 + 0.5x + 0.25y sampled on a 1 m grid over 0..10.
        private static double PlaneZ(double x, double y) => 10 + 0.5 * x + 0.25 * y;

        private static List<T3DVector> PlanePoints()
        {
            var pts = new List<T3DVector>();
            for (int i = 0; i <= 10; i++)
                for (int j = 0; j <= 10; j++)
                    pts.Add(new T3DVector(i, j, PlaneZ(i, j)));
            return pts;
        }

        [Fact]
        public void TinOfPlane_GivesElevationVolumeAndStraightContour()
        {
            var tin = new EVDelaunay(PlanePoints(), true);

            var p = new T3DVector(3.3, 4.7, 0);
            int tri = -1;
            Assert.True(tin.CalcElevation(p, ref tri));
            Assert.Equal(PlaneZ(3.3, 4.7), p.Z, 9);

            // 100 m2 whose mean height is 13.75, so 8.75 m above level 5.
            Assert.Equal(875.0, tin.CalcVolume(5.0), 6);

            // Level 13 runs through grid points; it still comes out as one line on 0.5x + 0.25y = 3.
            List<ContourPolyline> contours = tin.CalcContours(13.0);
            Assert.Single(contours);
            Assert.True(contours[0].Line.Count > 2);
            Assert.All(contours[0].Line, q => Assert.Equal(3.0, 0.5 * q.X + 0.25 * q.Y, 4));

            // In a best-fit frame: the volume closed down to level 5 along the hull, either way round,
            // and a section through a surface point, every 0.1 m in order from hull to hull.
            EVRotatedDelaunay rotated = EVRotatedDelaunay.FromBestFitTransform(PlanePoints(), null, 0.01);
            List<T3DVector> hull = rotated.GetBoundaryPoints();
            Assert.Equal(875.0, rotated.CalcVolumeInBoundary(5.0, hull), 6);
            hull.Reverse();
            Assert.Equal(875.0, rotated.CalcVolumeInBoundary(5.0, hull), 6);
            var p1 = new T3DVector(5, 5, PlaneZ(5, 5));
            rotated.CreateSection(p1, 0.3, out List<T3DVector> section);
            Assert.Contains(section, q => T3DVector.Distance3D(q, p1) < 1e-9);
            Assert.All(section, q => Assert.Equal(PlaneZ(q.X, q.Y), q.Z, 9));
            Assert.All(Enumerable.Range(1, section.Count - 1), i => Assert.Equal(0.1, T3DVector.Distance3D(section[i - 1], section[i]), 9));
            Assert.All(new[] { section[0], section[section.Count - 1] }, q => Assert.InRange(Math.Min(Math.Min(q.X, q.Y), Math.Min(10 - q.X, 10 - q.Y)), 0.0, 0.1));

            // From a P1 off the surface the walk east finds the surface, and its first point too lies on it.
            var flat = new EVRotatedDelaunay(new T3DTransform(), PlanePoints());
            flat.CreateSection(new T3DVector(-5, 5, 0), Math.PI / 2, out List<T3DVector> fromOutside);
            Assert.InRange(fromOutside[0].X, 0.0, 0.1);
            Assert.All(fromOutside, q => Assert.Equal(PlaneZ(q.X, q.Y), q.Z, 9));

            // A level surface at height 0 gets a best-fit frame too.
            var level = EVRotatedDelaunay.FromBestFitTransform(PlanePoints().Select(q => new T3DVector(q.X, q.Y, 0)).ToList(), null, 0.01);
            var lp = new T3DVector(3.3, 4.7, 5);
            Assert.True(level.CalcElevation(lp, ref tri));
            Assert.Equal(0.0, lp.Z, 9);
        }

        [Fact]
        public void PointOutsideHull_HasNoElevation()
        {
            var tin = new EVDelaunay(PlanePoints(), false);
            var p = new T3DVector(12.0, 5.0, -1.0);
            int tri = -1;
            Assert.False(tin.PointWithinValid(p));
            Assert.False(tin.CalcElevation(p, ref tri));
            Assert.Equal(-1.0, p.Z);
        }

        [Fact]
        public void ConstraintEdge_StaysAnEdge()
        {
            var a = new T3DVector(0.35, 0.62, PlaneZ(0.35, 0.62));
            var b = new T3DVector(8.71, 3.93, PlaneZ(8.71, 3.93));
            var breakline = new PolylineClass();
            breakline.PolylineType = PolylineClassType.Polyline;
            breakline.CoordsList.Add(a);
            breakline.CoordsList.Add(b);

            EVRotatedDelaunay tin = EVRotatedDelaunay.FromBestFitTransform(PlanePoints(), new List<PolylineClass> { breakline }, 0.01);

            int ia = Nearest(tin, a), ib = Nearest(tin, b);
            Assert.Contains(tin.Triangles, t => t.IsValid() && new[] { t.GetV(1), t.GetV(2), t.GetV(3) }.Contains(ia)
                && new[] { t.GetV(1), t.GetV(2), t.GetV(3) }.Contains(ib));
        }

        private static int Nearest(EVDelaunay tin, T3DVector p)
        {
            return Enumerable.Range(0, tin.NumPoints).OrderBy(i => T3DVector.Distance3D(tin.GetWorldPoint(i), p)).First();
        }

        [Fact]
        public void EVIEBaseDelaunay_InterpolatesAndContoursPlane()
        {
            var del = new EVIEBaseDelaunay();
            del.SetDataRange(0, 0, 10, 10, 0);
            del.AddPoints(PlanePoints());

            Assert.Equal(PlaneZ(3.3, 4.7), del.InterpolateElevation(new T3DVector(3.3, 4.7, 0), -1), 9);
            Assert.Equal(-1.0, del.InterpolateElevation(new T3DVector(20, 20, 0), -1));

            // Level 12.6 meets no grid point: it crosses 11 rows, 5 columns and 5 cell diagonals.
            var lines = new List<EVPolyline>();
            del.CalcZContour(12.6, 1e-6, lines);
            Assert.Single(lines);
            Assert.Equal(21, lines[0].CoordsList.Count);
            Assert.All(lines[0].CoordsList, q => Assert.Equal(2.6, 0.5 * q.X + 0.25 * q.Y, 4));
        }

        [Fact]
        public void ConnectedMeshOfClosedBox_ValidatesAndGivesVolume()
        {
            // A 2 x 3 x 4 box, faces wound anticlockwise seen from outside.
            var v = new List<T3DVector>();
            foreach (var c in new[] { (0, 0, 0), (2, 0, 0), (2, 3, 0), (0, 3, 0), (0, 0, 4), (2, 0, 4), (2, 3, 4), (0, 3, 4) })
                v.Add(new T3DVector(c.Item1, c.Item2, c.Item3));
            int[][] quads = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            var faces = new List<EVMeshTriRef>();
            foreach (int[] q in quads)
            {
                faces.Add(new EVMeshTriRef(q[0], q[1], q[2]));
                faces.Add(new EVMeshTriRef(q[0], q[2], q[3]));
            }
            var mesh = new EVConnectedMesh(v, faces);
            mesh.ConnectMesh();

            Assert.True(mesh.Validate());
            Assert.All(faces, f => Assert.DoesNotContain(-1, f._Edges));
            Assert.Equal(24.0, mesh.GetVolume(), 9);

            // A copy has the same extents and hull.
            var copy = (EVConnectedMesh)mesh.Clone();
            var box = new T3DRectPrism();
            copy.GetExtents(box);
            Assert.Equal(new[] { 0.0, 0, 0, 2, 3, 4 }, new[] { box.MinX, box.MinY, box.MinZ, box.MaxX, box.MaxY, box.MaxZ });
            Assert.Equal(mesh.Grips().Count(), copy.Grips().Count());
        }

        [Fact]
        public void MarkoutPoint_SolvesSquareToSpacingTimesBurden()
        {
            var hole = new BHMarkoutPoint(new T3DVector(10, 20, 5), DelPointID.Random);
            hole.StartPoly(false);
            foreach (var c in new[] { (8, 18), (12, 18), (12, 22), (8, 22) })
                hole.AddPolyArea(new T3DVector(c.Item1, c.Item2, 0));
            hole.Solve();

            Assert.True(hole.ValidSolution);
            Assert.Equal(16.0, hole.GetPolyArea, 9);
            Assert.Equal(16.0, hole.Spacing * hole.Burden, 6);
            Assert.Equal(4, hole.RotatedRectangle.Count);
            Assert.All(hole.RotatedRectangle, c => Assert.Equal(5.0, c.Z, 9));

            // A concave area is ordered by bearing from the hole whatever order its points come in.
            hole.StartPoly(true);
            foreach (var c in new[] { (8, 18), (12, 18), (12, 22), (8, 22) })
                hole.AddPolyArea(new T3DVector(c.Item1, c.Item2, 0));
            hole.Solve();
            Assert.Equal(16.0, hole.GetPolyArea, 9);
        }

        [Fact]
        public void DistanceVoronoi_AreasOfHoleGridFillBoundary()
        {
            // A 3 x 3 pattern of holes, 2 m apart and slightly off grid, in a 6 x 6 m boundary.
            var holes = new List<BHMarkoutPoint>();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    holes.Add(new BHMarkoutPoint(new T3DVector(1 + 2 * i + 0.11 * Math.Sin(3 * i + j), 1 + 2 * j + 0.13 * Math.Cos(i + 2 * j), 0),
                        DelPointID.Random, "H" + i + j, 0.0, null));
            var boundary = new[] { (0, 0), (6, 0), (6, 6), (0, 6) }.Select(c => new Tagged3DVector(c.Item1, c.Item2, 0, DelPointID.Boundary)).ToList();

            var voronoi = new DistanceVoronoi(holes, boundary, 5.0);
            voronoi.CalcAllAreas();
            double[] areas = Enumerable.Range(0, 9).Select(i => voronoi.GetArea(i)).ToArray();

            Assert.All(areas, a => Assert.InRange(a, 2.0, 5.0));
            // Each area is found by probing to 0.1 m, and the corners nearer the boundary's own
            // vertices belong to no hole, so the sum is only close to the 36 m2.
            Assert.InRange(areas.Sum(), 0.85 * 36.0, 36.0 * 1.05);

            // The hull of the holes pushed out 1 m is much the same 6 x 6 m, less its cut corners;
            // the centre hole keeps its area.
            var offsetVoronoi = new DistanceVoronoi(holes, 1.0, 0.0, 5.0);
            offsetVoronoi.CalcAllAreas();
            double[] offsetAreas = Enumerable.Range(0, 9).Select(i => offsetVoronoi.GetArea(i)).ToArray();
            Assert.All(offsetAreas, a => Assert.InRange(a, 2.0, 5.0));
            Assert.Equal(areas[4], offsetAreas[4], 9);
            Assert.InRange(offsetAreas.Sum(), 0.75 * 36.0, 36.0);

            // A first query on an edge hole of a diagram without a boundary finds that hole.
            var unbounded = new DistanceVoronoi(holes, (IEnumerable<Tagged3DVector>)null, 5.0);
            Assert.Equal(7, unbounded.IndexOfClosest(holes[7]));
        }

        [Fact]
        public void ObjLoader_ReadsCubeAndReportsMalformedFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "evlib-obj-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string cube = Path.Combine(dir, "cube.obj");
                File.WriteAllLines(cube, new[]
                {
                    "# cube", "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1",
                    "f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8",
                });
                string error;
                EVObjectMesh mesh = EVObjectMeshLoader.Load(cube, false, out error);

                Assert.Equal("", error);
                Assert.Equal(8, mesh.Vertices.Length);
                Assert.Equal(6, mesh.Quads.Length);
                Assert.Empty(mesh.Triangles);
                Assert.Equal(new OpenTK.Vector3(1, 1, 1), mesh.Vertices[mesh.Quads[1].Index2].Vertex);

                string bad = Path.Combine(dir, "bad.obj");
                File.WriteAllLines(bad, new[] { "v 0 0 0", "v 1 x 0" });
                Assert.Null(EVObjectMeshLoader.Load(bad, false, out error));
                Assert.False(string.IsNullOrEmpty(error));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
