// Stand-in for MIConvexHull: the vertex/face/cell types and the 3D convex hull that
// src/Classes (D4Vertex.cs, EV3DConvexHull.cs, EV4Delaunay.cs, Clustering.cs) use. The hull is
// built incrementally (each point outside the hull so far removes the faces it sees and is joined
// to their horizon); faces are triangles wound anticlockwise seen from outside, with outward unit
// normals.
using System;
using System.Collections.Generic;

namespace MIConvexHull
{
    /// <summary>
    /// A point of a hull or triangulation; the first three coordinates are used.
    /// </summary>
    public interface IVertex
    {
        double[] Position { get; }
    }

    /// <summary>
    /// A triangle face of a convex hull.
    /// </summary>
    public abstract class ConvexFace<TVertex, TFace>
        where TVertex : IVertex
        where TFace : ConvexFace<TVertex, TFace>
    {
        public TVertex[] Vertices { get; set; }

        /// <summary>
        /// The outward unit normal.
        /// </summary>
        public double[] Normal { get; set; }
    }

    public class ConvexHull<TVertex, TFace>
        where TVertex : IVertex
        where TFace : ConvexFace<TVertex, TFace>, new()
    {
        /// <summary>
        /// The input points that are corners of the hull.
        /// </summary>
        public IEnumerable<TVertex> Points { get; internal set; }

        public IEnumerable<TFace> Faces { get; internal set; }
    }

    public static class ConvexHull
    {
        private class Face
        {
            public int A, B, C;
            public double[] N;
            public double D;
            public bool Dead;

            public Face(int a, int b, int c, double[][] p)
            {
                A = a;
                B = b;
                C = c;
                N = Geometry.Cross(Geometry.Sub(p[b], p[a]), Geometry.Sub(p[c], p[a]));
                double len = Math.Sqrt(Geometry.Dot(N, N));
                if (len > 0)
                {
                    N[0] /= len;
                    N[1] /= len;
                    N[2] /= len;
                }
                D = Geometry.Dot(N, p[a]);
            }

            public double Distance(double[] q)
            {
                return Geometry.Dot(N, q) - D;
            }
        }

        /// <summary>
        /// The convex hull of data: points within planeDistanceTolerance of a face plane count as
        /// on it. Throws ArgumentException for fewer than four points or points that are all in
        /// one plane.
        /// </summary>
        public static ConvexHull<TVertex, TFace> Create<TVertex, TFace>(IList<TVertex> data, double planeDistanceTolerance = 1e-10)
            where TVertex : IVertex
            where TFace : ConvexFace<TVertex, TFace>, new()
        {
            int n = data.Count;
            if (n < 4)
                throw new ArgumentException("A 3D convex hull needs at least four points.");
            double[][] p = new double[n][];
            for (int i = 0; i < n; i++)
                p[i] = new double[] { data[i].Position[0], data[i].Position[1], data[i].Position[2] };

            // The first tetrahedron: the lowest x, the point farthest from it, the point farthest
            // from their line and the point farthest from the plane of those three.
            int i0 = 0;
            for (int i = 1; i < n; i++)
                if (p[i][0] < p[i0][0])
                    i0 = i;
            int i1 = Farthest(n, i => Geometry.Length(Geometry.Sub(p[i], p[i0])));
            double[] dir = Geometry.Sub(p[i1], p[i0]);
            if (Geometry.Length(dir) <= planeDistanceTolerance)
                throw new ArgumentException("All points coincide.");
            int i2 = Farthest(n, i => Geometry.Length(Geometry.Cross(dir, Geometry.Sub(p[i], p[i0]))) / Geometry.Length(dir));
            if (Geometry.Length(Geometry.Cross(dir, Geometry.Sub(p[i2], p[i0]))) / Geometry.Length(dir) <= planeDistanceTolerance)
                throw new ArgumentException("All points are on one line.");
            Face basePlane = new Face(i0, i1, i2, p);
            int i3 = Farthest(n, i => Math.Abs(basePlane.Distance(p[i])));
            if (Math.Abs(basePlane.Distance(p[i3])) <= planeDistanceTolerance)
                throw new ArgumentException("All points are in one plane.");

            List<Face> faces = new List<Face>();
            int[] simplex = { i0, i1, i2, i3 };
            for (int k = 0; k < 4; k++)
            {
                int a = simplex[(k + 1) % 4], b = simplex[(k + 2) % 4], c = simplex[(k + 3) % 4];
                Face f = new Face(a, b, c, p);
                if (f.Distance(p[simplex[k]]) > 0)
                    f = new Face(a, c, b, p);
                faces.Add(f);
            }

            HashSet<long> visibleEdges = new HashSet<long>();
            List<Face> visible = new List<Face>();
            for (int i = 0; i < n; i++)
            {
                if (i == i0 || i == i1 || i == i2 || i == i3)
                    continue;
                visible.Clear();
                foreach (Face f in faces)
                    if (!f.Dead && f.Distance(p[i]) > planeDistanceTolerance)
                        visible.Add(f);
                if (visible.Count == 0)
                    continue;
                visibleEdges.Clear();
                foreach (Face f in visible)
                {
                    f.Dead = true;
                    visibleEdges.Add(EdgeKey(f.A, f.B, n));
                    visibleEdges.Add(EdgeKey(f.B, f.C, n));
                    visibleEdges.Add(EdgeKey(f.C, f.A, n));
                }
                // The horizon: edges of seen faces whose other face is not seen; the new face
                // keeps the edge's direction so it winds like its unseen neighbour.
                foreach (Face f in visible)
                {
                    int[] v = { f.A, f.B, f.C };
                    for (int k = 0; k < 3; k++)
                    {
                        int a = v[k], b = v[(k + 1) % 3];
                        if (!visibleEdges.Contains(EdgeKey(b, a, n)))
                            faces.Add(new Face(a, b, i, p));
                    }
                }
                faces.RemoveAll(f => f.Dead);
            }

            List<TFace> result = new List<TFace>();
            List<TVertex> points = new List<TVertex>();
            bool[] used = new bool[n];
            foreach (Face f in faces)
            {
                result.Add(new TFace { Vertices = new TVertex[] { data[f.A], data[f.B], data[f.C] }, Normal = f.N });
                foreach (int v in new[] { f.A, f.B, f.C })
                {
                    if (!used[v])
                    {
                        used[v] = true;
                        points.Add(data[v]);
                    }
                }
            }
            return new ConvexHull<TVertex, TFace> { Points = points, Faces = result };
        }

        private static int Farthest(int n, Func<int, double> distance)
        {
            int best = 0;
            double bestDist = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                double d = distance(i);
                if (d > bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        private static long EdgeKey(int a, int b, int n)
        {
            return (long)a * n + b;
        }
    }

    internal static class Geometry
    {
        public static double[] Sub(double[] a, double[] b)
        {
            return new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }

        public static double[] Cross(double[] a, double[] b)
        {
            return new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        public static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        public static double Length(double[] a)
        {
            return Math.Sqrt(Dot(a, a));
        }

        /// <summary>
        /// Six times the signed volume of tetrahedron abcd: positive when d is on the side of
        /// plane abc that its anticlockwise normal points to.
        /// </summary>
        public static double Orient(double[] a, double[] b, double[] c, double[] d)
        {
            return Dot(Cross(Sub(b, a), Sub(c, a)), Sub(d, a));
        }

        /// <summary>
        /// The determinant of the rows (p - e, |p - e|²) for p = a, b, c, d: its sign times that
        /// of Orient(a, b, c, d) is negative when e is inside the sphere through a, b, c, d.
        /// </summary>
        public static double InSphere(double[] a, double[] b, double[] c, double[] d, double[] e)
        {
            double aex = a[0] - e[0], aey = a[1] - e[1], aez = a[2] - e[2];
            double bex = b[0] - e[0], bey = b[1] - e[1], bez = b[2] - e[2];
            double cex = c[0] - e[0], cey = c[1] - e[1], cez = c[2] - e[2];
            double dex = d[0] - e[0], dey = d[1] - e[1], dez = d[2] - e[2];
            double ab = aex * bey - bex * aey, bc = bex * cey - cex * bey, cd = cex * dey - dex * cey;
            double da = dex * aey - aex * dey, ac = aex * cey - cex * aey, bd = bex * dey - dex * bey;
            double abc = aez * bc - bez * ac + cez * ab;
            double bcd = bez * cd - cez * bd + dez * bc;
            double cda = cez * da + dez * ac + aez * cd;
            double dab = dez * ab + aez * bd + bez * da;
            double alift = aex * aex + aey * aey + aez * aez, blift = bex * bex + bey * bey + bez * bez;
            double clift = cex * cex + cey * cey + cez * cez, dlift = dex * dex + dey * dey + dez * dez;
            return (dlift * abc - clift * dab) + (blift * cda - alift * bcd);
        }
    }
}
