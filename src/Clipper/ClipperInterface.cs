/*
 * Wraps ClipperLib for lists of T3DVector. Each public call builds one ClipperScaler over all its
 * inputs, converts them to integer paths, runs a single Clipper or ClipperOffset operation and
 * converts the results back with the same scaler. Union, Intersection and Difference share
 * Operation with even-odd filling, while UnionMany uses non-zero filling. IntersectPolygonPolyline
 * and UnionMany install Z-fill callbacks, which set elevation at new intersection vertices by
 * interpolating along one crossing edge with the parameter from GetLambda.
 */
using ClipperLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galmevo.EVLibrary.Clipper
{
    public class ClipperInterface
    {
        private static List<List<T3DVector>> Operation(List<T3DVector> subject, List<T3DVector> clip, ClipType clipType)
        {
            // Both inputs are included before either is converted so they share one midpoint and
            // scale. Converting after a single Include would place the two paths in different
            // frames.
            ClipperScaler scaler = new ClipperScaler();
            scaler.Include(subject);
            scaler.Include(clip);

            ClipperLib.Clipper clipper = new ClipperLib.Clipper();
            clipper.AddPath(scaler.ToPath(subject), PolyType.ptSubject, true);
            clipper.AddPath(scaler.ToPath(clip), PolyType.ptClip, true);

            List<List<IntPoint>> result = new List<List<IntPoint>>();
            // Even-odd filling treats a region as inside when it is crossed by an odd number of
            // edges, so self-overlapping parts of one path flip between inside and outside.
            clipper.Execute(clipType, result, PolyFillType.pftEvenOdd);

            List<List<T3DVector>> result2 = new List<List<T3DVector>>();
            foreach (List<IntPoint> pts in result)
            {
                result2.Add(scaler.FromPath(pts));
            }
            return result2;
        }

        public static List<List<T3DVector>> IntersectPolygonPolyline(List<T3DVector> polygon, List<T3DVector> polyline, bool closed, bool usePolygonElevation = false)
        {
            ClipperScaler scaler = new ClipperScaler();
            scaler.Include(polygon);
            scaler.Include(polyline);

            ClipperLib.Clipper clipper = new ClipperLib.Clipper();
            if (usePolygonElevation)
            {
                // ZFillCallback1 interpolates Z along the second edge that Clipper passes, and
                // ZFillCallback2 along the first.
                clipper.ZFillFunction = ZFillCallback1;
            }
            else
            {
                clipper.ZFillFunction = ZFillCallback2;
            }

            clipper.AddPath(scaler.ToPath(polygon), PolyType.ptClip, true);
            // Clipper accepts open paths only as subjects, so the polyline is the subject and the
            // polygon is the clip.
            clipper.AddPath(scaler.ToPath(polyline), PolyType.ptSubject, closed);

            // A PolyTree result keeps open and closed result paths apart, which the extraction
            // below relies on.
            PolyTree result = new PolyTree();
            clipper.Execute(ClipType.ctIntersection, result, PolyFillType.pftEvenOdd);

            // Open paths are read from the tree for an open polyline, closed paths for a closed one.
            List<List<IntPoint>> result2 = closed ? ClipperLib.Clipper.ClosedPathsFromPolyTree(result) : ClipperLib.Clipper.OpenPathsFromPolyTree(result);
            List<List<T3DVector>> result3 = new List<List<T3DVector>>();
            foreach (List<IntPoint> pts in result2)
            {
                result3.Add(scaler.FromPath(pts));
            }
            return result3;
        }

        public static List<List<T3DVector>> Offset(List<T3DVector> subject, bool closedLine, double delta, bool rounded = false)
        {
            ClipperScaler scaler = new ClipperScaler();
            scaler.Include(subject);

            // The miter limit is 2 and the default arc tolerance of 0.25 is in integer units. A
            // rounded offset replaces that tolerance with one given in input units.
            ClipperOffset co = new ClipperOffset(2.0, 0.25);
            if (rounded)
            {
                // With an input extent of 100, the scale is 20,000, so 0.1 becomes an arc
                // tolerance of 2,000 integer units.
                co.ArcTolerance = scaler.ScaleDouble(0.1);
            }
            co.AddPath(scaler.ToPath(subject),
                       (rounded ? JoinType.jtRound : JoinType.jtMiter),
                       (closedLine ? EndType.etClosedPolygon : EndType.etOpenButt));

            List<List<IntPoint>> result = new List<List<IntPoint>>();
            // The delta is scaled the same way, so 1.5 with that extent becomes 30,000. Output may
            // extend past the input bounding box, and it is mapped back with the same scaler.
            co.Execute(ref result, scaler.ScaleDouble(delta));

            List<List<T3DVector>> result2 = new List<List<T3DVector>>();
            foreach (List<IntPoint> pts in result)
            {
                result2.Add(scaler.FromPath(pts));
            }
            return result2;
        }

        public static List<List<T3DVector>> Offset(List<List<T3DVector>> subjects, bool closedLine, double delta, bool rounded = false)
        {
            ClipperScaler scaler = new ClipperScaler();
            foreach (List<T3DVector> item in subjects)
                scaler.Include(item);

            ClipperOffset co = new ClipperOffset(2.0, 0.25);
            if (rounded)
            {
                // The several-path version uses 0.05 input units as the arc tolerance, scaled like
                // the delta.
                co.ArcTolerance = scaler.ScaleDouble(0.05);
            }
            foreach (List<T3DVector> item in subjects)
            {
                co.AddPath(scaler.ToPath(item),
                           (rounded ? JoinType.jtRound : JoinType.jtMiter),
                           (closedLine ? EndType.etClosedPolygon : EndType.etOpenButt));
            }

            List<List<IntPoint>> result = new List<List<IntPoint>>();
            co.Execute(ref result, scaler.ScaleDouble(delta));

            List<List<T3DVector>> result2 = new List<List<T3DVector>>();
            foreach (List<IntPoint> pts in result)
            {
                result2.Add(scaler.FromPath(pts));
            }
            return result2;
        }

        public static List<T3DVector> CleanPolygon(List<T3DVector> subject, double tolerance)
        {
            // The scaler is built from the subject alone, and the tolerance is converted to an
            // integer distance in the same frame.
            ClipperScaler scaler = new ClipperScaler(subject);
            return scaler.FromPath(
                ClipperLib.Clipper.CleanPolygon(scaler.ToPath(subject), scaler.ScaleDouble(tolerance)));
        }

        /// <summary>
        /// Writes each path's vertices to the console with three decimals. The IntPoint overloads
        /// print scaled integer coordinates, not input units.
        /// </summary>
        private static void Dump(List<List<IntPoint>> ps)
        {
            Console.WriteLine("Start paths");
            foreach (List<IntPoint> p in ps)
            {
                Dump(p);
            }
        }

        private static void Dump(List<IntPoint> p)
        {
            Console.WriteLine("Start");
            foreach (IntPoint pt in p)
            {
                Console.WriteLine(string.Format("{0:f3}, {1:f3}, {2:f3}", pt.X, pt.Y, pt.Z));
            }
        }

        private static void Dump(List<List<T3DVector>> ps)
        {
            Console.WriteLine("Start paths");
            foreach (List<T3DVector> p in ps)
            {
                Dump(p);
            }
        }

        private static void Dump(List<T3DVector> p)
        {
            Console.WriteLine("Start");
            foreach (T3DVector pt in p)
            {
                Console.WriteLine(string.Format("{0:f3}, {1:f3}, {2:f3}", pt.X, pt.Y, pt.Z));
            }
        }

        /// <summary>
        /// GetLambda gives the position of the intersection along bot2→top2, and Z is blended
        /// between those two endpoints. For example, bot2.Z 0, top2.Z 100 and lambda 0.25 give 25,
        /// and Convert.ToInt64 then rounds to the nearest whole number.
        /// </summary>
        public static void ZFillCallback1(IntPoint bot1, IntPoint top1, IntPoint bot2, IntPoint top2,
            ref IntPoint pt)
        {
            double lambda = GetLambda(bot2.X, bot2.Y, top2.X, top2.Y, bot1.X, bot1.Y, top1.X, top1.Y);

            double z = (double)top2.Z * lambda + (double)bot2.Z * (1 - lambda);
            pt.Z = Convert.ToInt64(z);
        }

        public static void ZFillCallback2(IntPoint bot1, IntPoint top1, IntPoint bot2, IntPoint top2,
            ref IntPoint pt)
        {
            double lambda = GetLambda(bot1.X, bot1.Y, top1.X, top1.Y, bot2.X, bot2.Y, top2.X, top2.Y);

            double z = (double)top1.Z * lambda + (double)bot1.Z * (1 - lambda);
            pt.Z = Convert.ToInt64(z);
        }

        /// <summary>
        /// Solves p1 + t(p2 − p1) = q1 + s(q2 − q1) for t with 2D cross products. For example,
        /// (0,0)→(10,0) against (4,−5)→(4,5) gives denom 100, numerator 40 and t 0.4. When the
        /// lines are parallel, the result is 0, so the callbacks fall back to the bottom endpoint's
        /// Z. In scaled integer coordinates, the 0.00001 tolerance catches only exactly parallel
        /// edges.
        /// </summary>
        public static double GetLambda(double x1, double y1, double x2, double y2, double u1, double v1, double u2, double v2)
        {
            double denom = (x2 - x1) * (v2 - v1) - (u2 - u1) * (y2 - y1);
            if (Math.Abs(denom) <= 0.00001) /* tolerance */
            {
                return 0;
            }
            return ((u1 - x1) * (v2 - v1) - (u2 - u1) * (v1 - y1)) / denom;
        }

        public static List<List<T3DVector>> Union(List<T3DVector> subject, List<T3DVector> clip)
        {
            return Operation(subject, clip, ClipType.ctUnion);
        }

        public static List<List<T3DVector>> UnionMany(List<EVPolyline> subject)
        {
            // subject is a list of polygons
            var scaler = new ClipperScaler();
            foreach (var poly in subject)
            {
                scaler.Include(poly.CoordsList);
            }

            var clipper = new ClipperLib.Clipper();
            // Elevation at vertices created where polygons cross comes from the second edge
            // Clipper reports.
            clipper.ZFillFunction = ZFillCallback1;

            foreach (var poly in subject)
            {
                var subj = scaler.ToPath(poly.CoordsList);
                clipper.AddPath(subj, PolyType.ptSubject, true);
            }

            var result = new List<List<IntPoint>>();
            // With non-zero filling, overlapping polygons of the same winding merge into one
            // region. Where opposite windings cancel, the region counts as outside.
            clipper.Execute(ClipType.ctUnion, result, PolyFillType.pftNonZero);

            return result.Select(x => scaler.FromPath(x)).ToList();
        }

        public static List<List<T3DVector>> Intersection(List<T3DVector> subject, List<T3DVector> clip)
        {
            return Operation(subject, clip, ClipType.ctIntersection);
        }

        public static List<List<T3DVector>> Difference(List<T3DVector> subject, List<T3DVector> clip)
        {
            return Operation(subject, clip, ClipType.ctDifference);
        }
    }
}
