using System;
using System.Collections.Generic;
using OpenTK;

namespace Galmevo.Utils
{
    /// <summary>
    /// Fills a planar polygon that does not cross itself, convex or not, lying in any plane in 3D,
    /// with triangles, by ear clipping. Triangles keep the winding of the input. No points are
    /// added, so Vertices is the input array, and repeated points (such as a closing point equal
    /// to the first) are left out of the triangles.
    /// </summary>
    public class OpenGLPolygonTessellatorLibTess
    {
        private Vector3[] _Vertices;
        private double[] _U;
        private double[] _V;
        private List<int> _Ring;
        private double _Tolerance;

        /// <summary>
        /// Three indices into Vertices per triangle.
        /// </summary>
        public List<int> Indices { get; private set; } = new List<int>();

        public Vector3[] Vertices
        {
            get { return _Vertices; }
        }

        /// <summary>
        /// Triangulates the polygon; false when it has fewer than three distinct points, no area,
        /// or edges that cross.
        /// </summary>
        public bool Triangulate(Vector3[] polygon)
        {
            _Vertices = polygon;
            Indices = new List<int>();

            _Ring = new List<int>();
            for (int i = 0; i < polygon.Length; i++)
            {
                if (_Ring.Count == 0 || polygon[i] != polygon[_Ring[_Ring.Count - 1]])
                    _Ring.Add(i);
            }
            while (_Ring.Count > 1 && polygon[_Ring[0]] == polygon[_Ring[_Ring.Count - 1]])
                _Ring.RemoveAt(_Ring.Count - 1);
            if (_Ring.Count < 3)
                return false;

            if (!Project() || CrossesItself())
                return false;

            int k = 0;
            int misses = 0;
            while (_Ring.Count > 3)
            {
                int count = _Ring.Count;
                k %= count;
                if (IsEar(k))
                {
                    Clip(k);
                    misses = 0;
                    // the vertex before the cut may have become an ear
                    k = (k + count - 2) % (count - 1);
                }
                else if (++misses >= count)
                {
                    // no proper ear: cut the straightest vertex if it is straight through
                    // (collinear, up to rounding); otherwise the polygon crosses itself
                    int straight = 0;
                    for (int j = 1; j < count; j++)
                    {
                        if (Math.Abs(Turn(j)) < Math.Abs(Turn(straight)))
                            straight = j;
                    }
                    if (Math.Abs(Turn(straight)) > _Tolerance)
                        return false;
                    Clip(straight);
                    misses = 0;
                }
                else
                {
                    k++;
                }
            }
            Indices.AddRange(_Ring);
            return true;
        }

        // Projects the points onto the coordinate plane most nearly parallel to the polygon, with
        // the axes ordered so that the polygon runs counter-clockwise in (u, v).
        private bool Project()
        {
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < _Ring.Count; i++)
            {
                Vector3 a = _Vertices[_Ring[i]];
                Vector3 b = _Vertices[_Ring[(i + 1) % _Ring.Count]];
                nx += ((double)a.Y - b.Y) * ((double)a.Z + b.Z);
                ny += ((double)a.Z - b.Z) * ((double)a.X + b.X);
                nz += ((double)a.X - b.X) * ((double)a.Y + b.Y);
            }
            double ax = Math.Abs(nx), ay = Math.Abs(ny), az = Math.Abs(nz);
            if (ax == 0 && ay == 0 && az == 0)
                return false;

            // a corner this flat counts as straight: 1e-9 of the squared size of the polygon
            _Tolerance = 1e-9 * (ax + ay + az);

            _U = new double[_Vertices.Length];
            _V = new double[_Vertices.Length];
            for (int i = 0; i < _Vertices.Length; i++)
            {
                Vector3 p = _Vertices[i];
                if (az >= ax && az >= ay)
                {
                    _U[i] = p.X;
                    _V[i] = nz > 0 ? p.Y : -p.Y;
                }
                else if (ax >= ay)
                {
                    _U[i] = p.Y;
                    _V[i] = nx > 0 ? p.Z : -p.Z;
                }
                else
                {
                    _U[i] = p.Z;
                    _V[i] = ny > 0 ? p.X : -p.X;
                }
            }
            return true;
        }

        // True when two edges that do not share a point cross each other.
        private bool CrossesItself()
        {
            int count = _Ring.Count;
            for (int i = 0; i < count; i++)
            {
                int a = _Ring[i], b = _Ring[(i + 1) % count];
                for (int j = i + 2; j < count; j++)
                {
                    if (i == 0 && j == count - 1)
                        continue;
                    int c = _Ring[j], d = _Ring[(j + 1) % count];
                    if (Math.Sign(Cross(a, b, c)) * Math.Sign(Cross(a, b, d)) < 0
                        && Math.Sign(Cross(c, d, a)) * Math.Sign(Cross(c, d, b)) < 0)
                        return true;
                }
            }
            return false;
        }

        // Twice the signed area of the corner at ring position k; positive where it turns left.
        private double Turn(int k)
        {
            int count = _Ring.Count;
            return Cross(_Ring[(k + count - 1) % count], _Ring[k], _Ring[(k + 1) % count]);
        }

        private double Cross(int a, int b, int c)
        {
            return (_U[b] - _U[a]) * (_V[c] - _V[a]) - (_V[b] - _V[a]) * (_U[c] - _U[a]);
        }

        private bool IsEar(int k)
        {
            if (Turn(k) <= 0)
                return false;
            int count = _Ring.Count;
            int a = _Ring[(k + count - 1) % count], b = _Ring[k], c = _Ring[(k + 1) % count];
            foreach (int p in _Ring)
            {
                if (p == a || p == b || p == c
                    || _Vertices[p] == _Vertices[a] || _Vertices[p] == _Vertices[b] || _Vertices[p] == _Vertices[c])
                    continue;
                if (Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0)
                    return false;
            }
            return true;
        }

        private void Clip(int k)
        {
            int count = _Ring.Count;
            Indices.Add(_Ring[(k + count - 1) % count]);
            Indices.Add(_Ring[k]);
            Indices.Add(_Ring[(k + 1) % count]);
            _Ring.RemoveAt(k);
        }
    }
}
