// Stand-in for ClipperLib (Angus Johnson's Clipper, v6 API built with use_xyz): the types and
// members that src/Clipper/*.cs call. The clipping and offsetting are handed on to Clipper2
// (Clipper2Lib 2.0.0), which has no Z; the Z of every vertex is carried here: output vertices
// that are input vertices keep their Z, new vertices where two input edges cross get it from
// ZFillFunction (Z 0 when none is set), and offset vertices take the Z of the nearest point
// of the input paths.
using System;
using System.Collections.Generic;
using C2 = Clipper2Lib;

namespace ClipperLib
{
    public enum ClipType { ctIntersection, ctUnion, ctDifference }

    public enum PolyType { ptSubject, ptClip }

    public enum PolyFillType { pftEvenOdd, pftNonZero }

    public enum JoinType { jtRound, jtMiter }

    public enum EndType { etClosedPolygon, etOpenButt }

    /// <summary>
    /// An integer vertex with an elevation.
    /// </summary>
    public struct IntPoint
    {
        public long X;
        public long Y;
        public long Z;

        public IntPoint(long x, long y, long z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Truncates towards zero, as ClipperLib does.
        /// </summary>
        public IntPoint(double x, double y, double z)
        {
            X = (long)x;
            Y = (long)y;
            Z = (long)z;
        }
    }

    /// <summary>
    /// Called for a new vertex pt where edge bot1-top1 crosses edge bot2-top2; sets pt.Z.
    /// </summary>
    public delegate void ZFillCallback(IntPoint bot1, IntPoint top1, IntPoint bot2, IntPoint top2, ref IntPoint pt);

    /// <summary>
    /// The solution of Execute as a tree; its open and closed paths are read
    /// (OpenPathsFromPolyTree, ClosedPathsFromPolyTree).
    /// </summary>
    public class PolyTree
    {
        internal List<List<IntPoint>> _Open = new List<List<IntPoint>>();
        internal List<List<IntPoint>> _Closed = new List<List<IntPoint>>();
    }

    /// <summary>
    /// The input edges of one Clipper or ClipperOffset, used to give output vertices their Z.
    /// </summary>
    internal class ZEdges
    {
        private class Edge
        {
            public IntPoint A;
            public IntPoint B;
            public bool Clip;
        }

        // A new vertex is rounded to whole units by Clipper2, so it lies within this distance of
        // the edges that cross there.
        private const double EDGE_TOLERANCE = 2.0;

        private readonly Dictionary<long, Dictionary<long, long>> _Vertices = new Dictionary<long, Dictionary<long, long>>();
        private readonly List<Edge> _Edges = new List<Edge>();

        public void Add(List<IntPoint> path, bool clip, bool closed)
        {
            foreach (IntPoint pt in path)
            {
                Dictionary<long, long> row;
                if (!_Vertices.TryGetValue(pt.X, out row))
                {
                    row = new Dictionary<long, long>();
                    _Vertices.Add(pt.X, row);
                }
                if (!row.ContainsKey(pt.Y))
                    row.Add(pt.Y, pt.Z);
            }
            int n = path.Count;
            int count = closed ? n : n - 1;
            for (int i = 0; i < count; i++)
            {
                _Edges.Add(new Edge { A = path[i], B = path[(i + 1) % n], Clip = clip });
            }
        }

        public static C2.Path64 ToPath64(List<IntPoint> path)
        {
            C2.Path64 ret = new C2.Path64(path.Count);
            foreach (IntPoint pt in path)
                ret.Add(new C2.Point64(pt.X, pt.Y));
            return ret;
        }

        private bool TryGetVertexZ(long x, long y, out long z)
        {
            z = 0;
            Dictionary<long, long> row;
            return _Vertices.TryGetValue(x, out row) && row.TryGetValue(y, out z);
        }

        private static double DistanceSqr(Edge e, double x, double y, out double t)
        {
            double dx = e.B.X - e.A.X;
            double dy = e.B.Y - e.A.Y;
            double len = dx * dx + dy * dy;
            t = len > 0 ? ((x - e.A.X) * dx + (y - e.A.Y) * dy) / len : 0;
            t = Math.Max(0, Math.Min(1, t));
            double px = e.A.X + t * dx - x;
            double py = e.A.Y + t * dy - y;
            return px * px + py * py;
        }

        private static long InterpolateZ(Edge e, double t)
        {
            return Convert.ToInt64(e.A.Z + (e.B.Z - e.A.Z) * t);
        }

        /// <summary>
        /// Z of a vertex of a clipping solution: the input vertex's, or the fill callback's for a
        /// crossing of two input edges.
        /// </summary>
        public IntPoint ClipVertex(C2.Point64 p, ZFillCallback fill)
        {
            IntPoint ret = new IntPoint(p.X, p.Y, 0);
            long z;
            if (TryGetVertexZ(p.X, p.Y, out z))
            {
                ret.Z = z;
                return ret;
            }
            // The edges through the new vertex, nearest first: e1 is a subject edge (the first
            // one when all are clip edges), e2 a clip edge, else another subject edge.
            List<KeyValuePair<double, Edge>> near = new List<KeyValuePair<double, Edge>>();
            double t;
            foreach (Edge e in _Edges)
            {
                double d = DistanceSqr(e, p.X, p.Y, out t);
                if (d <= EDGE_TOLERANCE * EDGE_TOLERANCE)
                    near.Add(new KeyValuePair<double, Edge>(d, e));
            }
            if (near.Count == 0)
                return ret;
            near.Sort((a, b) => a.Key.CompareTo(b.Key));
            Edge e1 = near.Find(x => !x.Value.Clip).Value ?? near[0].Value;
            Edge e2 = near.Find(x => x.Value.Clip && x.Value != e1).Value ?? near.Find(x => x.Value != e1).Value;
            if (fill != null && e2 != null)
                fill(e1.A, e1.B, e2.A, e2.B, ref ret);
            return ret;
        }

        /// <summary>
        /// Z of an offset vertex: that of the nearest point of the input paths.
        /// </summary>
        public IntPoint OffsetVertex(C2.Point64 p)
        {
            IntPoint ret = new IntPoint(p.X, p.Y, 0);
            double best = double.MaxValue, t;
            foreach (Edge e in _Edges)
            {
                double d = DistanceSqr(e, p.X, p.Y, out t);
                if (d < best)
                {
                    best = d;
                    ret.Z = InterpolateZ(e, t);
                }
            }
            if (_Edges.Count == 0)
            {
                foreach (KeyValuePair<long, Dictionary<long, long>> row in _Vertices)
                {
                    foreach (KeyValuePair<long, long> v in row.Value)
                    {
                        double dx = row.Key - p.X, dy = v.Key - p.Y;
                        if (dx * dx + dy * dy < best)
                        {
                            best = dx * dx + dy * dy;
                            ret.Z = v.Value;
                        }
                    }
                }
            }
            return ret;
        }
    }

    public class Clipper
    {
        private readonly C2.Clipper64 _Clipper = new C2.Clipper64();
        private readonly ZEdges _ZEdges = new ZEdges();

        public ZFillCallback ZFillFunction { get; set; }

        /// <summary>
        /// Adds a path; note that ClipperLib's flag says closed where Clipper2's says open.
        /// </summary>
        public void AddPath(List<IntPoint> pg, PolyType polyType, bool Closed)
        {
            if (pg.Count < (Closed ? 3 : 2))
                return;
            C2.Path64 path = ZEdges.ToPath64(pg);
            if (polyType == PolyType.ptClip)
                _Clipper.AddClip(path);
            else if (Closed)
                _Clipper.AddSubject(path);
            else
                _Clipper.AddOpenSubject(path);
            _ZEdges.Add(pg, polyType == PolyType.ptClip, Closed);
        }

        private static C2.ClipType ToClipType(ClipType clipType)
        {
            switch (clipType)
            {
                case ClipType.ctIntersection: return C2.ClipType.Intersection;
                case ClipType.ctUnion: return C2.ClipType.Union;
                default: return C2.ClipType.Difference;
            }
        }

        private static C2.FillRule ToFillRule(PolyFillType fillType)
        {
            return fillType == PolyFillType.pftEvenOdd ? C2.FillRule.EvenOdd : C2.FillRule.NonZero;
        }

        private List<IntPoint> FromPath64(C2.Path64 path)
        {
            List<IntPoint> ret = new List<IntPoint>(path.Count);
            foreach (C2.Point64 pt in path)
                ret.Add(_ZEdges.ClipVertex(pt, ZFillFunction));
            return ret;
        }

        public void Execute(ClipType clipType, List<List<IntPoint>> solution, PolyFillType fillType)
        {
            C2.Paths64 closed = new C2.Paths64();
            _Clipper.Execute(ToClipType(clipType), ToFillRule(fillType), closed);
            solution.Clear();
            foreach (C2.Path64 path in closed)
                solution.Add(FromPath64(path));
        }

        public void Execute(ClipType clipType, PolyTree polytree, PolyFillType fillType)
        {
            C2.PolyTree64 tree = new C2.PolyTree64();
            C2.Paths64 open = new C2.Paths64();
            _Clipper.Execute(ToClipType(clipType), ToFillRule(fillType), tree, open);
            polytree._Open.Clear();
            foreach (C2.Path64 path in open)
                polytree._Open.Add(FromPath64(path));
            polytree._Closed.Clear();
            foreach (C2.Path64 path in C2.Clipper.PolyTreeToPaths64(tree))
                polytree._Closed.Add(FromPath64(path));
        }

        public static List<List<IntPoint>> OpenPathsFromPolyTree(PolyTree polytree)
        {
            return polytree._Open;
        }

        public static List<List<IntPoint>> ClosedPathsFromPolyTree(PolyTree polytree)
        {
            return polytree._Closed;
        }

        /// <summary>
        /// 0 outside, 1 inside, -1 on the boundary.
        /// </summary>
        public static int PointInPolygon(IntPoint pt, List<IntPoint> path)
        {
            switch (C2.Clipper.PointInPolygon(new C2.Point64(pt.X, pt.Y), ZEdges.ToPath64(path)))
            {
                case C2.PointInPolygonResult.IsInside: return 1;
                case C2.PointInPolygonResult.IsOn: return -1;
                default: return 0;
            }
        }

        /// <summary>
        /// Removes vertices closer than distance to a neighbour or to the line through their
        /// neighbours; the kept vertices keep their Z. Fewer than three left gives an empty path.
        /// </summary>
        public static List<IntPoint> CleanPolygon(List<IntPoint> path, double distance)
        {
            ZEdges z = new ZEdges();
            z.Add(path, false, true);
            C2.Path64 clean = C2.Clipper.SimplifyPath(C2.Clipper.StripDuplicates(ZEdges.ToPath64(path), true), distance, true);
            List<IntPoint> ret = new List<IntPoint>();
            if (clean.Count < 3)
                return ret;
            foreach (C2.Point64 pt in clean)
                ret.Add(z.ClipVertex(pt, null));
            return ret;
        }
    }

    public class ClipperOffset
    {
        private readonly C2.ClipperOffset _Offset;
        private readonly ZEdges _ZEdges = new ZEdges();

        public ClipperOffset(double miterLimit, double arcTolerance)
        {
            _Offset = new C2.ClipperOffset(miterLimit, arcTolerance, false, false);
        }

        public double ArcTolerance
        {
            get { return _Offset.ArcTolerance; }
            set { _Offset.ArcTolerance = value; }
        }

        public void AddPath(List<IntPoint> path, JoinType joinType, EndType endType)
        {
            if (path.Count == 0)
                return;
            bool closed = endType == EndType.etClosedPolygon;
            _Offset.AddPath(ZEdges.ToPath64(path),
                joinType == JoinType.jtRound ? C2.JoinType.Round : C2.JoinType.Miter,
                closed ? C2.EndType.Polygon : C2.EndType.Butt);
            _ZEdges.Add(path, false, closed);
        }

        public void Execute(ref List<List<IntPoint>> solution, double delta)
        {
            C2.Paths64 paths = new C2.Paths64();
            _Offset.Execute(delta, paths);
            solution.Clear();
            foreach (C2.Path64 path in paths)
            {
                List<IntPoint> pts = new List<IntPoint>(path.Count);
                foreach (C2.Point64 pt in path)
                    pts.Add(_ZEdges.OffsetVertex(pt));
                solution.Add(pts);
            }
        }
    }
}
