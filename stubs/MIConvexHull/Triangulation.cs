// Stand-in for MIConvexHull's Delaunay triangulation: the 3D Delaunay tetrahedralisation that
// src/Classes/EV4Delaunay.cs uses, built by Bowyer-Watson insertion into a tetrahedron enclosing
// all points (each point removes the tetrahedra whose circumsphere holds it and is joined to the
// faces of the hole), after which the tetrahedra touching the enclosing corners are dropped.
using System;
using System.Collections.Generic;

namespace MIConvexHull
{
    /// <summary>
    /// A tetrahedron of a triangulation.
    /// </summary>
    public abstract class TriangulationCell<TVertex, TCell>
        where TVertex : IVertex
        where TCell : TriangulationCell<TVertex, TCell>
    {
        public TVertex[] Vertices { get; set; }
    }

    public interface ITriangulation<TVertex, TCell>
        where TVertex : IVertex
        where TCell : TriangulationCell<TVertex, TCell>, new()
    {
        IEnumerable<TCell> Cells { get; }
    }

    public static class Triangulation
    {
        private class DelaunayTriangulation<TVertex, TCell> : ITriangulation<TVertex, TCell>
            where TVertex : IVertex
            where TCell : TriangulationCell<TVertex, TCell>, new()
        {
            public IEnumerable<TCell> Cells { get; set; }
        }

        private class Tet
        {
            public int[] V;
            public double[] Centre;
            public double Radius2;
            public bool Dead;

            public Tet(int a, int b, int c, int d, double[][] p)
            {
                V = new[] { a, b, c, d };
                // Centre c solves 2(pi - pa)·(c - pa) = |pi - pa|² for i = b, c, d.
                double[] u = Geometry.Sub(p[b], p[a]), v = Geometry.Sub(p[c], p[a]), w = Geometry.Sub(p[d], p[a]);
                double det = 2 * Geometry.Dot(u, Geometry.Cross(v, w));
                double[] vw = Geometry.Cross(v, w), wu = Geometry.Cross(w, u), uv = Geometry.Cross(u, v);
                double uu = Geometry.Dot(u, u), vv = Geometry.Dot(v, v), ww = Geometry.Dot(w, w);
                double[] x = new double[3];
                for (int k = 0; k < 3; k++)
                    x[k] = (uu * vw[k] + vv * wu[k] + ww * uv[k]) / det;
                Radius2 = Geometry.Dot(x, x);
                Centre = new[] { p[a][0] + x[0], p[a][1] + x[1], p[a][2] + x[2] };
            }

            public bool InSphere(double[] q, double[][] p)
            {
                // The centre decides unless q is near the sphere; there (and for the long thin
                // tetrahedra with a far corner, whose centre is imprecise) the sign of the lifted
                // determinant decides.
                double[] d = Geometry.Sub(q, Centre);
                double d2 = Geometry.Dot(d, d);
                if (d2 < Radius2 * (1 - 1e-6))
                    return true;
                if (d2 > Radius2 * (1 + 1e-6))
                    return false;
                return Geometry.InSphere(p[V[0]], p[V[1]], p[V[2]], p[V[3]], q) * Geometry.Orient(p[V[0]], p[V[1]], p[V[2]], p[V[3]]) < 0;
            }

            /// <summary>
            /// The face opposite corner k, and that corner.
            /// </summary>
            public int[] Face(int k)
            {
                return new[] { V[(k + 1) % 4], V[(k + 2) % 4], V[(k + 3) % 4] };
            }
        }

        /// <summary>
        /// The Delaunay tetrahedralisation of data (the first three coordinates of each point).
        /// Repeated points are used once.
        /// </summary>
        public static ITriangulation<TVertex, TCell> CreateDelaunay<TVertex, TCell>(IList<TVertex> data)
            where TVertex : IVertex
            where TCell : TriangulationCell<TVertex, TCell>, new()
        {
            int n = data.Count;
            double[][] p = new double[n + 4][];
            double[] min = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] max = { double.MinValue, double.MinValue, double.MinValue };
            for (int i = 0; i < n; i++)
            {
                p[i] = new double[] { data[i].Position[0], data[i].Position[1], data[i].Position[2] };
                for (int k = 0; k < 3; k++)
                {
                    min[k] = Math.Min(min[k], p[i][k]);
                    max[k] = Math.Max(max[k], p[i][k]);
                }
            }
            List<TCell> cells = new List<TCell>();
            if (n < 4)
                return new DelaunayTriangulation<TVertex, TCell> { Cells = cells };

            // The enclosing tetrahedron, far larger than the points' box. Farther corners would
            // keep more of the thinnest tetrahedra along the hull, but the circumspheres of the
            // tetrahedra touching them lose precision (checked: 1e4 gives wrong cells, 1e3 none);
            // at 1e3, 2000 random points lose under 0.01% of the hull's volume.
            double size = 1;
            for (int k = 0; k < 3; k++)
                size = Math.Max(size, max[k] - min[k]);
            size *= 1000;
            double[][] corners = { new double[] { 1, 1, 1 }, new double[] { 1, -1, -1 }, new double[] { -1, 1, -1 }, new double[] { -1, -1, 1 } };
            for (int k = 0; k < 4; k++)
            {
                p[n + k] = new double[3];
                for (int j = 0; j < 3; j++)
                    p[n + k][j] = (min[j] + max[j]) / 2 + corners[k][j] * size;
            }

            List<Tet> tets = new List<Tet>();
            Dictionary<long, List<Tet>> faceMap = new Dictionary<long, List<Tet>>();
            long m = n + 4;
            Func<int[], long> faceKey = f =>
            {
                int[] s = (int[])f.Clone();
                Array.Sort(s);
                return (s[0] * m + s[1]) * m + s[2];
            };
            Action<Tet> add = t =>
            {
                tets.Add(t);
                for (int k = 0; k < 4; k++)
                {
                    long key = faceKey(t.Face(k));
                    List<Tet> list;
                    if (!faceMap.TryGetValue(key, out list))
                        faceMap.Add(key, list = new List<Tet>(2));
                    list.Add(t);
                }
            };
            add(new Tet(n, n + 1, n + 2, n + 3, p));

            List<Tet> cavity = new List<Tet>();
            HashSet<Tet> inCavity = new HashSet<Tet>();
            for (int i = 0; i < n; i++)
            {
                // Start from the tetrahedron holding the point, then grow the hole through
                // neighbours whose circumsphere holds it.
                Tet start = null;
                foreach (Tet t in tets)
                {
                    if (t.Dead || !t.InSphere(p[i], p))
                        continue;
                    if (start == null)
                        start = t;
                    if (Contains(t, p[i], p))
                    {
                        start = t;
                        break;
                    }
                }
                if (start == null)
                    continue;
                cavity.Clear();
                inCavity.Clear();
                cavity.Add(start);
                inCavity.Add(start);
                for (int c = 0; c < cavity.Count; c++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        Tet other = Neighbour(cavity[c], k, faceMap, faceKey);
                        if (other != null && !inCavity.Contains(other) && other.InSphere(p[i], p))
                        {
                            cavity.Add(other);
                            inCavity.Add(other);
                        }
                    }
                }
                // Every boundary face of the hole must see the point from inside the hole, or
                // the new tetrahedra would be flat or overlap. Where one does not (rounding, or the
                // point on the face's plane), the tetrahedron behind the face is taken in if its
                // circumsphere holds the point or the point is in the face's own tetrahedron;
                // otherwise the face's tetrahedron is given back, and is not taken in again.
                bool changed = true;
                HashSet<Tet> givenBack = new HashSet<Tet>();
                while (changed)
                {
                    changed = false;
                    foreach (Tet t in cavity)
                    {
                        for (int k = 0; k < 4 && !changed; k++)
                        {
                            Tet other = Neighbour(t, k, faceMap, faceKey);
                            if (other != null && inCavity.Contains(other))
                                continue;
                            int[] f = t.Face(k);
                            double so = Geometry.Orient(p[f[0]], p[f[1]], p[f[2]], p[t.V[k]]);
                            double sp = Geometry.Orient(p[f[0]], p[f[1]], p[f[2]], p[i]);
                            if (so * sp > 0)
                                continue;
                            bool holds = Contains(t, p[i], p);
                            if (other != null && !givenBack.Contains(other) && (holds || other.InSphere(p[i], p)))
                            {
                                cavity.Add(other);
                                inCavity.Add(other);
                                changed = true;
                            }
                            else if (!holds)
                            {
                                cavity.Remove(t);
                                inCavity.Remove(t);
                                givenBack.Add(t);
                                changed = true;
                            }
                        }
                        if (changed)
                            break;
                    }
                }
                List<int[]> boundary = new List<int[]>();
                foreach (Tet t in cavity)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        Tet other = Neighbour(t, k, faceMap, faceKey);
                        if (other == null || !inCavity.Contains(other))
                            boundary.Add(t.Face(k));
                    }
                }
                foreach (Tet t in cavity)
                {
                    t.Dead = true;
                    for (int k = 0; k < 4; k++)
                        faceMap[faceKey(t.Face(k))].Remove(t);
                }
                foreach (int[] f in boundary)
                    add(new Tet(f[0], f[1], f[2], i, p));
                tets.RemoveAll(t => t.Dead);
            }

            foreach (Tet t in tets)
            {
                if (t.V[0] >= n || t.V[1] >= n || t.V[2] >= n || t.V[3] >= n)
                    continue;
                cells.Add(new TCell { Vertices = new TVertex[] { data[t.V[0]], data[t.V[1]], data[t.V[2]], data[t.V[3]] } });
            }
            return new DelaunayTriangulation<TVertex, TCell> { Cells = cells };
        }

        private static Tet Neighbour(Tet t, int k, Dictionary<long, List<Tet>> faceMap, Func<int[], long> faceKey)
        {
            foreach (Tet other in faceMap[faceKey(t.Face(k))])
                if (other != t)
                    return other;
            return null;
        }

        /// <summary>
        /// Whether q is inside or on tetrahedron t: on the same side of each face as the corner
        /// opposite it.
        /// </summary>
        private static bool Contains(Tet t, double[] q, double[][] p)
        {
            for (int k = 0; k < 4; k++)
            {
                int[] f = t.Face(k);
                double so = Geometry.Orient(p[f[0]], p[f[1]], p[f[2]], p[t.V[k]]);
                double sq = Geometry.Orient(p[f[0]], p[f[1]], p[f[2]], q);
                if (so * sq < 0)
                    return false;
            }
            return true;
        }
    }
}
