using System;
using System.Collections.Generic;
using System.Linq;

namespace Galmevo.EVLibrary.Classes
{
    /// <summary>
    /// static class that performs maths operations on two Delaunays, e.g. Min, Max, Difference
    /// Note that two surfaces can interact in complex ways so this is a 2D interaction
    /// </summary>
    public static class DelaunayMaths
    {
        enum DelaunayOperation { Min, Max };                    // assembles as a min surface or a max surface

        /// <summary>
        /// generates a new Delaunay that is the Min of two others
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static EVDelaunay Min(EVDelaunay a, EVDelaunay b)
        {
            return Operation(a, b, DelaunayOperation.Min);
        }
                
        /// <summary>
        /// generates a new Delaunay that is the Max of two others
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static EVDelaunay Max(EVDelaunay a, EVDelaunay b)
        {
            return Operation(a, b, DelaunayOperation.Max);
        }

        /// <summary>
        /// (the actual operation)
        /// Overlap needs handling precisely because the triangles often cross like this:
        /// 
        ///  a + + +b      c + + + d
        ///  +       +     +       +
        ///  +       +     +       +
        ///  +       +     +       +
        ///  + + + + + + + + + + + + +
        ///  a differs from b           c differs from d
        ///  This differencing gets complicated because of the complex structure of a 
        ///        constrained Delaunay
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="op"></param>
        /// <returns></returns>
        static EVDelaunay Operation(EVDelaunay a, EVDelaunay b, DelaunayOperation op)
        {
            // Intersection points are sampled from both surfaces and their Z holds the height
            // difference between them, not an elevation, so level 0 is where the two surfaces
            // cross.
            List<T3DVector> intersection = new List<T3DVector>();
            List<T3DVector> exclusive = new List<T3DVector>();

            // Every vertex of both inputs lands in exactly one of the two lists, so nothing from
            // the source surfaces is lost before the crossing points are added.
            FindOverlapPoints(a, b, intersection, exclusive);
            // This must run before the elevation lookups below, because it adds the
            // zero-difference points along the crossing line, which the loop below then resolves
            // to real elevations.
            FixOverlapPoints(intersection);

            // The same search hint is passed to both surfaces, so a lookup on b starts from an
            // index found on a.
            int indexA = -1;

            foreach (T3DVector p in intersection)
            {
                T3DVector pa = new T3DVector(p);
                T3DVector pb = new T3DVector(p);

                // A point is dropped only when either lookup fails, so a point one surface cannot
                // evaluate never reaches the result.
                if (a.CalcElevation(pa, ref indexA) && b.CalcElevation(pb, ref indexA))
                {
                    switch (op)
                    {
                        case DelaunayOperation.Min:
                            if (pa.Z < pb.Z)
                            {
                                exclusive.Add(pa);
                            }
                            else
                            {
                                exclusive.Add(pb);
                            }
                            break;
                        case DelaunayOperation.Max:
                            if (pa.Z > pb.Z)
                            {
                                exclusive.Add(pa);
                            }
                            else
                            {
                                exclusive.Add(pb);
                            }
                            break;
                    }
                }
            }

            // Duplicates are possible here, because a vertex shared by both inputs in the overlap
            // enters the intersection list once from each pass.
            return new EVDelaunay(exclusive, true);
        }

        /// <summary>
        /// does the Min or Max operation.
        /// For each point on a that is outside b, the z coord does not get changed
        /// For each overlapping point, both surfaces are intercepted and the appropriate intercept is found
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="op"></param>
        /// <returns></returns>
        static EVDelaunay OperationSimple(EVDelaunay a, EVDelaunay b, DelaunayOperation op)
        {
            // Both directions are run so that vertices of either surface appear in the result; a
            // shared location can be added twice.
            List<T3DVector> pts = new List<T3DVector>();

            DoOperation(a, b, op, pts);
            DoOperation(b, a, op, pts);
            return new EVDelaunay(pts, true);
        }

        static void DoOperation(EVDelaunay source, EVDelaunay target, DelaunayOperation op, List<T3DVector> pts)
        {
            int search = -1;

            foreach (T3DVector p in source.WorldPoints())
            {
                T3DVector px = new T3DVector(p);
                // Vertices outside the target's valid area keep their own elevation, because px is
                // still an unchanged copy of p at this point.
                if (target.PointWithinValid(p))
                {
                    if (target.CalcElevation(px, ref search))
                    {
                        switch (op)
                        {
                            case DelaunayOperation.Min:
                                // For Min, the lower of the target's elevation and the source's
                                // own Z is kept; for Max, the higher.
                                if (px.Z < p.Z)
                                    pts.Add(px);
                                else
                                    pts.Add(new T3DVector(p));
                                break;
                            case DelaunayOperation.Max:
                                if (px.Z > p.Z)
                                    pts.Add(px);
                                else
                                    pts.Add(new T3DVector(p));
                                break;
                        }
                    }
                    else
                        pts.Add(px);
                }
                else
                    pts.Add(px);
            }
        }

        /// <summary>
        /// adds points to "intersection" for points where both maps have a valid surface
        /// adds points to "exclusive" for points where only one map has a valid surface, and preserves that valid surface
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="intersection"></param>
        /// <param name="exclusive"></param>
        static void FindOverlapPoints(EVDelaunay a, EVDelaunay b,  List<T3DVector> intersection, List<T3DVector> exclusive)
        {
            // One search hint is shared across both loops and both surfaces.
            int index = -1;

            foreach (T3DVector p in a.WorldPoints())
            {
                T3DVector pb = new T3DVector(p);

                // if b has a valid surface covering this location
                if (b.PointWithinValid(pb) && b.CalcElevation(pb, ref index))
                {
                    // For example, an a-vertex at Z 12 over b at 10 is stored with Z = 2 at that
                    // XY position; the sign is always a minus b.
                    pb.Z = p.Z - pb.Z;                          // get difference for this point (but still store at the point, not the difference)
                    intersection.Add(pb);                       // handle specially later
                }
                else
                {
                    // pb is still a copy of p here, so a keeps its own elevation in areas where b
                    // is not valid.
                    exclusive.Add(pb);                          // b does not intersect a in this area, keep it anyway
                }
            }

            // handle all points in the other map per above rule
            foreach (T3DVector p in b.WorldPoints())
            {
                T3DVector pa = new T3DVector(p);

                if (a.PointWithinValid(p) && a.CalcElevation(pa, ref index))
                {
                    // The order of subtraction is the same as in the loop above (a minus b), so
                    // signs stay consistent across the intersection list.
                    pa.Z = pa.Z - p.Z;                          // point is point, height is height difference
                    intersection.Add(pa);
                }
                else
                {
                    exclusive.Add(p);                          // a does not intersect b in this area, keep it anyway
                }
            }
        }

        static void FixOverlapPoints(List<T3DVector> pts)
        {
            // With no overlap there are no crossing points to add.
            if (pts.Count == 0) return;

            // -1 is a count no triangulation can have, so the loop always runs at least once.
            int numPoints = -1;

            // Each pass triangulates the difference points again and splits triangles where they
            // cross zero. The loop stops when a pass adds no new vertex or finds no crossing, so a
            // rebuild that merges the new points leaves the count unchanged and ends the loop.
            while (true)
            {
                // generate an initial set of points
                EVDelaunay delNull = new EVDelaunay(pts, true);
                if (delNull.NumPoints == numPoints) break;              // nothing more to do!

                numPoints = delNull.NumPoints;

                List<int> candidates = FindTrianglesCrossingLevel(delNull, 0);

                if (candidates.Count == 0)
                    break;                                          // we are done, no more candidates - return

                foreach (int index in candidates)
                {
                    DelTriangle tri = (DelTriangle)delNull.Triangles[index];

                    T3DVector pta, ptb;
                    // A triangle that crosses zero should have two crossing edges; if only one is
                    // found, neither point is used.
                    bool res = IntCheck(tri, 0, out pta, out ptb);

                    if (res)
                    {
                        if (pta != null) pts.Add(pta);
                        if (ptb != null) pts.Add(ptb);
                    }
                }
            }
        }

        /// <summary>
        /// returns list of indices into triangle list where the triangle crosses the specified z level
        /// </summary>
        /// <param name="del"></param>
        /// <param name="Level"></param>
        /// <returns></returns>
        static List<int> FindTrianglesCrossingLevel(EVDelaunay del, double Level)
        {
            List<int> ints = new List<int>();

            for (int index = 0; index < del.NumTri; index++)
            {
                DelTriangle tri = (DelTriangle)del.Triangles[index];

                // Triangles without a valid elevation are skipped so their Z range cannot count as
                // a crossing.
                if (tri.IsValid())              // it has a valid elevation
                {
                    // crossing condition
                    if (tri.MinZ < Level && tri.MaxZ > Level)
                    {
                        ints.Add(index);
                    }
                }
            }

            return ints;
        }

        /// <summary>
        /// returns two points, one for each edge that crosses the specified level
        /// 
        /// </summary>
        /// <param name="tri"></param>
        /// <param name="level"></param>
        /// <param name="q1"></param>
        /// <param name="q2"></param>
        /// <returns></returns>
        static bool IntCheck(DelTriangle tri, double level, out T3DVector q1, out T3DVector q2)
        {
            q1 = null;
            q2 = null;

            // check edges against level
            T3DVector q;

            // Edges are checked in the order 1-2, 2-3, 3-1, and the method returns as soon as the
            // second crossing is found.
            if (Intercept(tri, tri.GetP(1), tri.GetP(2), level, out q))
            {
                q1 = q;
            }

            if (Intercept(tri, tri.GetP(2), tri.GetP(3), level, out q))
            {
                if (q1 == null)
                    q1 = q;
                else
                {
                    q2 = q;
                    return true;        // both points found, we are done!
                }
            }

            if (Intercept(tri, tri.GetP(3), tri.GetP(1), level, out q))
            {
                if (q1 == null)
                    q1 = q;
                else
                {
                    q2 = q;
                    return true;        // both points found, we are done!
                }
            }

            // if we are here then there were only one intersect
            return false;
        }

        /// <summary>
        /// returns true if this segment intersects the specified z plane
        /// if it intersects, returns T3DVector of the intersection, corresponding to the point of intersection on the triangle plane
        /// </summary>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="ints"></param>
        /// <returns></returns>
        static bool Intercept(DelTriangle tri, T3DVector p1, T3DVector p2, double level, out T3DVector q)
        {
            // if (min(Z1,Z2) <= 0) < max(Z1,Z2), then we intercept
            bool intercept = p1.Z < p2.Z ? (p1.Z <= level && p2.Z > level) : (p2.Z <= level && p1.Z > level);

            if (!intercept)
            {
                q = null;
                return false;
            }

            double A, B, C, D, dLnToLen;

            tri.GetPlaneEq(out A, out B, out C, out D);

            // This is the plane's rate of change along the edge in XY; a value near zero means the
            // edge runs along a contour of the plane and has no single crossing point.
            double denom = A * (p2.X - p1.X) + B * (p2.Y - p1.Y);

            if (Math.Abs(denom) < 1E-6)
            {
                q = null;
                return false;
            }

            // This is the fraction along p1 to p2 where the plane A*x + B*y + C*z = D reaches Z =
            // level; for example, 0.5 gives the edge midpoint.
            dLnToLen = (D - (C * level) - (A * p1.X) - (B * p1.Y)) / denom;

            q = new T3DVector(p1.X + (dLnToLen) * (p2.X - p1.X), p1.Y + (dLnToLen) * (p2.Y - p1.Y), p1.Z + (dLnToLen) * (p2.Z - p1.Z));

            return true;
        }
    }
}
