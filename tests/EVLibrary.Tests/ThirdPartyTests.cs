/*
 * Tests polygon work on 3D points through ClipperInterface: union, intersection, difference,
 * offset, polyline clipping, cleaning and point-in-polygon. Each clipping test checks that Z
 * values carry through the 2D clipping. The shared squares A and B, the Poly builder and the XY
 * shoelace Area supply the inputs and measure the results. Further tests cover the 3D convex hull,
 * the Delaunay tetrahedra, a triangle edge test, a concave hull of collinear points, and grouping
 * hull faces into planes. The hull and tetrahedra tests read the MIConvexHull results from private
 * fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Clipper;
using MIConvexHull;
using Xunit;

namespace EVLibrary.Tests
{
    /// <summary>Polygon clipping (ClipperInterface), the 3D convex hull, the Delaunay tetrahedra and face grouping.</summary>
    public class ThirdPartyTests
    {
        /// <summary>
        /// Reads the arguments in threes as x, y, z. A count that is not a multiple of three throws
        /// on the last partial triple.
        /// </summary>
        private static List<T3DVector> Poly(params double[] xyz)
        {
            var ret = new List<T3DVector>();
            for (int i = 0; i < xyz.Length; i += 3)
                ret.Add(new T3DVector(xyz[i], xyz[i + 1], xyz[i + 2]));
            return ret;
        }

        // Square A lies on the tilted plane z = x; square B is flat at z = 20 and overlaps A's top right quarter.
        private static readonly List<T3DVector> A = Poly(0, 0, 0, 10, 0, 10, 10, 10, 10, 0, 10, 0);
        /// <summary>
        /// The overlap with A is 5..10 by 5..10, which is 25. So the union is 100 + 100 − 25 = 175
        /// and A less B is 75.
        /// </summary>
        private static readonly List<T3DVector> B = Poly(5, 5, 20, 15, 5, 20, 15, 15, 20, 5, 15, 20);

        /// <summary>
        /// Shoelace formula in XY only. The absolute value makes either winding give a positive
        /// area; A gives 100.
        /// </summary>
        private static double Area(List<T3DVector> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
                a += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
            return Math.Abs(a / 2);
        }

        /// <summary>Input vertices keep their Z.</summary>
        private static void AssertZ(List<List<T3DVector>> result)
        {
            // Output vertices that match no input in XY, such as the crossing points, are skipped
            // rather than checked.
            foreach (T3DVector v in result.SelectMany(p => p))
            {
                // A is searched before B; no XY position is shared between them, so each vertex
                // matches at most one input.
                T3DVector input = A.Concat(B).FirstOrDefault(q => Math.Abs(q.X - v.X) < 1e-4 && Math.Abs(q.Y - v.Y) < 1e-4);
                if (input != null)
                    Assert.Equal(input.Z, v.Z, 3);
            }
        }

        [Fact]
        public void UnionIntersectionAndDifferenceOfTwoSquaresCarryZ()
        {
            var union = ClipperInterface.Union(A, B);
            var inter = ClipperInterface.Intersection(A, B);
            var diff = ClipperInterface.Difference(A, B);

            Assert.Single(union);
            Assert.Equal(175, Area(union[0]), 3);
            // The union outline has 8 vertices: A's corners (0,0), (10,0) and (0,10), B's corners
            // (15,5), (15,15) and (5,15), and the two crossings.
            Assert.Equal(8, union[0].Count);
            Assert.Single(inter);
            Assert.Equal(25, Area(inter[0]), 3);
            Assert.Single(diff);
            Assert.Equal(75, Area(diff[0]), 3);
            AssertZ(union);
            AssertZ(inter);
            AssertZ(diff);
            // The two crossing points are new vertices.
            Assert.Contains(inter[0], v => Math.Abs(v.X - 10) < 1e-4 && Math.Abs(v.Y - 5) < 1e-4);
            Assert.Contains(inter[0], v => Math.Abs(v.X - 5) < 1e-4 && Math.Abs(v.Y - 10) < 1e-4);
        }

        [Fact]
        public void OffsetGrowsTheSquareAndTakesZFromTheNearestEdge()
        {
            // Growing the 10 m square by 1 m gives 12 x 12 = 144. Keeping 4 vertices means the
            // corners stay square rather than rounded.
            var grown = ClipperInterface.Offset(A, true, 1.0);

            Assert.Single(grown);
            Assert.Equal(4, grown[0].Count);
            Assert.Equal(144, Area(grown[0]), 3);
            foreach (T3DVector v in grown[0])
            {
                // Every corner lies 6 from the centre (5,5) along x or y, on the square from −1 to
                // 11.
                Assert.Equal(6, Math.Max(Math.Abs(v.X - 5), Math.Abs(v.Y - 5)), 3);
                // A corner at x = −1 gets Z 0 and one at x = 11 gets Z 10. This matches Z = x
                // clamped to A's range 0..10.
                Assert.Equal(Math.Max(0, Math.Min(10, v.X)), v.Z, 3);
            }
            var shrunk = ClipperInterface.Offset(A, true, -1.0);
            // Shrinking by 1 m leaves 8 x 8 = 64.
            Assert.Equal(64, Area(shrunk[0]), 3);
        }

        [Fact]
        public void PolylineCrossingAPolygonTakesZFromTheLineOrThePolygon()
        {
            // The line climbs from z 0 at x -5 to z 100 at x 15; it crosses A's edges at x 0 and x 10.
            var line = Poly(-5, 5, 0, 15, 5, 100);

            // On the line z = 5(x + 5), so the crossings at x 0 and x 10 have line Z 25 and 75.
            // The plane z = x gives 0 and 10 there.
            var own = ClipperInterface.IntersectPolygonPolyline(A, line, false);
            var polygon = ClipperInterface.IntersectPolygonPolyline(A, line, false, true);

            Assert.Single(own);
            // Sorting by X makes the check independent of the direction of the output piece.
            Assert.Equal(new[] { 25.0, 75.0 }, own[0].OrderBy(v => v.X).Select(v => Math.Round(v.Z, 3)));
            Assert.Equal(new[] { 0.0, 10.0 }, polygon[0].OrderBy(v => v.X).Select(v => Math.Round(v.Z, 3)));
            // A closed subject gives the closed overlap.
            var closed = ClipperInterface.IntersectPolygonPolyline(A, B, true);
            // Here B acts as a closed subject, so the result is their 25 m2 overlap.
            Assert.Single(closed);
            Assert.Equal(25, Area(closed[0]), 3);
        }

        [Fact]
        public void CleanPolygonDropsNearlyCollinearVerticesAndKeepsZ()
        {
            // The vertex (5, 0.001) sits 0.001 off A's bottom edge, inside the 0.01 tolerance used
            // below.
            var dirty = Poly(0, 0, 1, 5, 0.001, 2, 10, 0, 3, 10, 10, 4, 0, 10, 5);

            var clean = ClipperInterface.CleanPolygon(dirty, 0.01);

            // Five vertices in, four out: only the near-collinear one is dropped.
            Assert.Equal(4, clean.Count);
            Assert.DoesNotContain(clean, v => Math.Abs(v.X - 5) < 1e-3);
            Assert.Contains(clean, v => Math.Abs(v.X - 10) < 1e-4 && Math.Abs(v.Y - 10) < 1e-4 && Math.Abs(v.Z - 4) < 1e-3);
        }

        [Fact]
        public void PointInPolygonCountsTheEdgeAsInside()
        {
            var pip = new ClipperPointInPolygon(A);

            Assert.True(pip.PointInPolygon(new T3DVector(3, 4, 0)));
            Assert.False(pip.PointInPolygon(new T3DVector(12, 4, 0)));
            // (10,4) lies on A's right edge, and it still counts as inside.
            Assert.True(pip.PointInPolygon(new T3DVector(10, 4, 0)));
        }

        /// <summary>
        /// Builds the 8 corners of a box from the origin, with x varying slowest.
        /// </summary>
        private static List<T3DVector> BoxCorners(double sx, double sy, double sz)
        {
            var ret = new List<T3DVector>();
            foreach (double x in new[] { 0, sx })
                foreach (double y in new[] { 0, sy })
                    foreach (double z in new[] { 0, sz })
                        ret.Add(new T3DVector(x, y, z));
            return ret;
        }

        /// <summary>
        /// The private field must keep the name "_ConvexHull". If it does not, GetField returns
        /// null and the test throws instead of checking.
        /// </summary>
        private static List<D4Face> HullFaces(EV3DConvexHull hull)
        {
            var field = typeof(EV3DConvexHull).GetField("_ConvexHull", BindingFlags.NonPublic | BindingFlags.Instance);
            return ((ConvexHull<D4Vertex, D4Face>)field.GetValue(hull)).Faces.ToList();
        }

        [Fact]
        public void HullOfACubeWithInnerPointsHasTwelveOutwardFacesAndVolumeOne()
        {
            // The fixed seed makes the inner points, and so the test, repeatable.
            var rand = new Random(5);
            var points = BoxCorners(1, 1, 1);
            // The inner points stay within 0.1..0.9, strictly inside the cube. The hull therefore
            // has only the 8 corners and 6 square faces of 2 triangles, giving 12.
            for (int i = 0; i < 30; i++)
                points.Add(new T3DVector(0.1 + rand.NextDouble() * 0.8, 0.1 + rand.NextDouble() * 0.8, 0.1 + rand.NextDouble() * 0.8));

            var hull = new EV3DConvexHull(points);

            var triangles = hull.GetHullFaces().ToList();
            Assert.Equal(12, triangles.Count);
            var centre = new T3DVector(0.5, 0.5, 0.5);
            foreach (D4Face f in HullFaces(hull))
            {
                T3DVector mid = f.ToSimpleTriangle().MidPoint;
                // A positive dot product of (face midpoint − centre) with the normal means the
                // normal points outward.
                Assert.True((mid.X - centre.X) * f.Normal[0] + (mid.Y - centre.Y) * f.Normal[1] + (mid.Z - centre.Z) * f.Normal[2] > 0);
            }
            Assert.Equal(1.0, hull.Volume(), 9);
            Assert.Equal(1.0, EV3DConvexHull.Calculate3DVolumeFromHull(points), 9);
            // Points in one plane have no hull: the volume is reported as 0.
            Assert.Equal(0, EV3DConvexHull.Calculate3DVolumeFromHull(Poly(0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0)));
        }

        [Fact]
        public void DelaunayTetrahedraHaveEmptyCircumspheresAndFillTheHull()
        {
            var rand = new Random(11);
            var points = new List<T3DVector>();
            for (int i = 0; i < 40; i++)
                points.Add(new T3DVector(rand.NextDouble() * 10, rand.NextDouble() * 10, rand.NextDouble() * 10));

            var delaunay = new EV4Delaunay(points);

            // Same reflection rule as HullFaces: the field name "_Triangulation" must match.
            var field = typeof(EV4Delaunay).GetField("_Triangulation", BindingFlags.NonPublic | BindingFlags.Instance);
            var cells = ((ITriangulation<D4Vertex, D4Tetrahedron>)field.GetValue(delaunay)).Cells.ToList();
            Assert.NotEmpty(cells);
            double volume = 0;
            foreach (D4Tetrahedron cell in cells)
            {
                T3DVector[] v = cell.Vertices.Select(D4Vertex.ToT3DVector).ToArray();
                // The absolute value is taken because a cell's vertex order can give a negative
                // signed volume.
                volume += Math.Abs(EVGeometricAlgor.TetrahedronVolume(v[0], v[1], v[2], v[3]));
                T3DVector c = CircumCentre(v);
                double r = T3DVector.Distance3D(c, v[0]);
                foreach (T3DVector p in points)
                    Assert.True(T3DVector.Distance3D(c, p) >= r * (1 - 1e-9));
                Assert.Equal(4, cell.Faces().Count());
            }
            // The cell volumes summing to the hull volume shows the cells fill the hull without
            // gaps or overlaps.
            Assert.Equal(EV3DConvexHull.Calculate3DVolumeFromHull(points), volume, 6);
        }

        [Fact]
        public void TriangleEdgeTestUsesTheEdgeNumberingOfTheOutOverload()
        {
            var t = new SimpleTriangle(new T3DVector(0, 0, 0), new T3DVector(1, 0, 0), new T3DVector(0, 1, 0));
            // The point fails only the edge along y = 0, between the first two vertices.
            var below = new T3DVector(0.5, -0.5, 0);

            Assert.False(t.IsWithin(below, out int edge));
            Assert.Equal(0, edge);
            Assert.False(t.IsWithin(below, edge));
            // The int overload answers false for edge 0 and true for edge 1. So it uses the same
            // numbering that the out overload reported.
            Assert.True(t.IsWithin(below, 1));
        }

        [Fact]
        public void ConcaveHullOfPointsOnALineIsEmpty()
        {
            Assert.Empty(EVGeometricAlgor.GetConcaveHullX(Poly(0, 0, 0, 1, 1, 0, 2, 2, 0, 3, 3, 0, 4, 4, 0), 3));
        }

        /// <summary>The point equidistant from four points: 2(vi - v0)·c = |vi|² - |v0|².</summary>
        private static T3DVector CircumCentre(T3DVector[] v)
        {
            // Each row holds 2(vi − v0) in the first three columns and |vi|² − |v0|² in the last.
            double[,] m = new double[3, 4];
            for (int i = 0; i < 3; i++)
            {
                T3DVector d = v[i + 1] - v[0];
                m[i, 0] = 2 * d.X;
                m[i, 1] = 2 * d.Y;
                m[i, 2] = 2 * d.Z;
                m[i, 3] = T3DVector.MagnitudeSqr(v[i + 1]) - T3DVector.MagnitudeSqr(v[0]);
            }
            // A 3x3 determinant of columns a, b and c, expanded along the first row.
            Func<int, int, int, double> det = (a, b, c) =>
                m[0, a] * (m[1, b] * m[2, c] - m[1, c] * m[2, b]) - m[0, b] * (m[1, a] * m[2, c] - m[1, c] * m[2, a]) + m[0, c] * (m[1, a] * m[2, b] - m[1, b] * m[2, a]);
            double den = det(0, 1, 2);
            // Cramer's rule: each coordinate swaps its column for the right-hand column 3 and
            // divides by the determinant of the coefficients.
            return new T3DVector(det(3, 1, 2) / den, det(0, 3, 2) / den, det(0, 1, 3) / den);
        }

        [Fact]
        public void FacesOfABoxGroupIntoSixPlanesByTheAngleBetweenThem()
        {
            // The 2 x 3 x 4 box has faces of 6, 8 and 12 m2, each face twice, each split into two
            // triangles.
            var faces = HullFaces(new EV3DConvexHull(BoxCorners(2, 3, 4)));

            var planes = new List<List<D4Face>>();
            foreach (D4Face f in faces)
            {
                // A face joins the first group whose first face it meets at under 1e-6 rad.
                // Opposite faces are half a turn apart, so they never merge.
                var plane = planes.FirstOrDefault(p => D4FaceHelpers.AngleBetweenFaces(p[0], f) < 1e-6);
                if (plane == null)
                    planes.Add(plane = new List<D4Face>());
                plane.Add(f);
            }

            Assert.Equal(6, planes.Count);
            Assert.All(planes, p => Assert.Equal(2, p.Count));
            Assert.Equal(new[] { 6.0, 6.0, 8.0, 8.0, 12.0, 12.0 },
                planes.Select(p => Math.Round(p.Sum(f => f.ToSimpleTriangle().Area), 6)).OrderBy(a => a));
            // Opposite faces of the box are half a turn apart.
            Assert.Equal(Math.PI, planes.Max(p => D4FaceHelpers.AngleBetweenFaces(planes[0][0], p[0])), 6);
        }
    }
}
