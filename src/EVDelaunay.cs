using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;
using Galmevo.EVLibrary.Classes;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// Vertex-to-triangle references of a triangulation: for each data point, the index of one
    /// triangle that uses it (-1 when unknown).
    /// </summary>
    public class DelTriRefArray : ICloneable
    {
        private List<int> _Ref = new List<int>();

        public int Get(int vertex)
        {
            return (vertex >= 0 && vertex < _Ref.Count) ? _Ref[vertex] : -1;
        }

        public void Set(int vertex, int tri)
        {
            if (vertex < 0)
                return;
            while (_Ref.Count <= vertex)
                _Ref.Add(-1);
            _Ref[vertex] = tri;
        }

        /// <summary>
        /// Makes the array hold exactly size entries, padding with -1.
        /// </summary>
        public void FixArraySize(int size)
        {
            if (_Ref.Count > size)
                _Ref.RemoveRange(size, _Ref.Count - size);
            while (_Ref.Count < size)
                _Ref.Add(-1);
        }

        public void Clear()
        {
            _Ref.Clear();
        }

        public object Clone()
        {
            DelTriRefArray result = new DelTriRefArray();
            result._Ref.AddRange(_Ref);
            return result;
        }
    }

    /// <summary>
    /// A triangulated surface (TIN): an incremental Delaunay triangulation, in plan (X/Y), of
    /// Tagged3DVector points. Construction starts with two super triangles covering the data
    /// extents; each point is then located and inserted with Lawson edge flips. Triangles that use
    /// a super corner, and hidden triangles, are not valid and are left out of every result.
    /// Breakline constraints are made edges by flipping the edges that cross them. Derived classes
    /// (EVRotatedDelaunay) store their points in another frame and override the world-facing
    /// members; the Internal* members work in the stored frame.
    /// </summary>
    [XSerializable]
    public class EVDelaunay : IXmlSerializable, ICloneable
    {
        #region Members
        protected const int OK = EVUtils.Constants.OK;
        protected const int FAILED = EVUtils.Constants.FAILED;
        /// <summary>
        /// Plan points closer than this are one point: the second one is not inserted.
        /// </summary>
        public const double DUPLICATE_TOLERANCE = 0.001;
        /// <summary>
        /// The super triangles reach this many data ranges beyond the data extents.
        /// </summary>
        const double SUPER_SCALE = 20.0;
        /// <summary>
        /// A contour level closer than this to a point's height is moved off it.
        /// </summary>
        const double CONTOUR_TOLERANCE = 1e-6;

        protected static double VECHORIZ
        {
            get { return EVDelStruct.VECHORIZ; }
        }

        protected DelPointsArray _Pts = new DelPointsArray();
        protected List<BaseTriangle> _Tri = new List<BaseTriangle>();
        protected DelTriRefArray _TriRef = new DelTriRefArray();
        protected List<DelConstraint> _Constraints = new List<DelConstraint>();
        /// <summary>
        /// One unit normal per data point, starting at the point, averaged over its valid
        /// triangles (in the stored frame).
        /// </summary>
        protected PolarVector[] _Normals = new PolarVector[0];
        /// <summary>
        /// World extents of the data points.
        /// </summary>
        protected T3DRectPrism _DataExtents = new T3DRectPrism();
        protected double _AverageWorldZ;
        /// <summary>
        /// Average Z of the data points in the stored frame.
        /// </summary>
        protected double _AverageFrameZ;
        protected List<ContourPolyline> _Contours = new List<ContourPolyline>();

        private int _TriLocSeed;
        private HashSet<long> _ConstraintEdges = new HashSet<long>();
        #endregion


        #region Constructors
        public EVDelaunay()
        {
        }

        /// <summary>
        /// Triangulates the points in plan. A point within DUPLICATE_TOLERANCE of an earlier one is
        /// skipped. Contour calculation can be skipped to save build time.
        /// </summary>
        public EVDelaunay(List<T3DVector> points, bool calcContours)
        {
            SetupSuperTriangles(GetExtents(points), 0.0);
            foreach (T3DVector pt in points)
            {
                int index;
                InsertPoint(new Tagged3DVector(pt, DelPointID.Random), out index);
            }
            _TriRef.FixArraySize(_Pts.Count);
            AfterBuild(calcContours);
        }
        #endregion


        #region Properties
        public int NumPoints
        {
            get { return _Pts.Count; }
        }

        public int NumTri
        {
            get { return _Tri.Count; }
        }

        /// <summary>
        /// Every triangle, valid or not, indexed as the neighbour indices of the triangles are.
        /// </summary>
        public List<BaseTriangle> Triangles
        {
            get { return _Tri; }
        }

        /// <summary>
        /// The centre of the world data extents, as a new vector each time.
        /// </summary>
        protected T3DVector WorldCentre
        {
            get
            {
                return new T3DVector((_DataExtents.MinX + _DataExtents.MaxX) / 2.0, (_DataExtents.MinY + _DataExtents.MaxY) / 2.0,
                    (_DataExtents.MinZ + _DataExtents.MaxZ) / 2.0);
            }
        }
        #endregion


        #region Build
        /// <summary>
        /// Clears the triangulation and makes two super triangles, a square reaching SUPER_SCALE
        /// data ranges beyond extents in every direction, with its corners at height superZ.
        /// </summary>
        protected void SetupSuperTriangles(T3DRectPrism extents, double superZ)
        {
            _Pts.Clear();
            _Tri.Clear();
            _TriRef.Clear();
            _Constraints.Clear();
            _ConstraintEdges.Clear();
            _Contours.Clear();
            _Normals = new PolarVector[0];
            _TriLocSeed = 0;

            double minX = 0.0, minY = 0.0, maxX = 0.0, maxY = 0.0;
            if (extents != null && extents.Valid)
            {
                minX = extents.MinX;
                minY = extents.MinY;
                maxX = extents.MaxX;
                maxY = extents.MaxY;
            }
            double cx = (minX + maxX) / 2.0;
            double cy = (minY + maxY) / 2.0;
            double size = Math.Max(1.0, Math.Max(maxX - minX, maxY - minY)) * SUPER_SCALE;

            // Corners -1..-4 run anticlockwise from the bottom left.
            _Pts.AddSuper(new Tagged3DVector(cx - size, cy - size, superZ, DelPointID.Super));
            _Pts.AddSuper(new Tagged3DVector(cx + size, cy - size, superZ, DelPointID.Super));
            _Pts.AddSuper(new Tagged3DVector(cx + size, cy + size, superZ, DelPointID.Super));
            _Pts.AddSuper(new Tagged3DVector(cx - size, cy + size, superZ, DelPointID.Super));
            _Tri.Add(InitTri(-1, -2, -3, -1, -1, 1));
            _Tri.Add(InitTri(-1, -3, -4, 0, -1, -1));
        }

        /// <summary>
        /// Makes a triangle for this surface. Derived surfaces give their own triangle type.
        /// </summary>
        protected virtual BaseTriangle InitTri(int v1, int v2, int v3, int e1, int e2, int e3)
        {
            DelTriangle t = new DelTriangle();
            t.AssignValues(v1, v2, v3, e1, e2, e3, DelTriangle.STATE_DEFAULT);
            t.SetOwner(_Pts);
            return t;
        }

        protected void InsertPoint(Tagged3DVector p, out int index)
        {
            InsertPoint(p, DUPLICATE_TOLERANCE, out index);
        }

        /// <summary>
        /// Adds p itself (not a copy) to the points and restores the Delaunay property around it;
        /// constraint edges are never flipped. index is the new point's index, or -1 when p was not
        /// added: it lies outside the super triangles, or within closestDistance (in plan) of an
        /// existing point.
        /// </summary>
        protected void InsertPoint(Tagged3DVector p, double closestDistance, out int index)
        {
            index = -1;
            int loc;
            DelTriangle located;
            int t = TriLocP(p, out loc, out located);
            if (t < 0)
                return;

            double tol = Math.Max(closestDistance, 1e-9);
            int nearest = FindIndexOfNearest(p, located);
            if (nearest >= 0 && EVGeometricAlgor.Distance2D(GetPt(nearest), p) < tol)
                return;

            index = _Pts.Add(p);
            BaseTriangle TI = _Tri[t];
            int vi = TI.v[1], vj = TI.v[2], vk = TI.v[3];
            int jtri = TI.e[2], ktri = TI.e[3];
            int n0 = _Tri.Count;
            int n1 = n0 + 1;

            // t becomes (p, vi, vj); n0 is (p, vj, vk) and n1 is (p, vk, vi).
            TI.AssignValues(index, vi, vj, n1, TI.e[1], n0, DelTriangle.STATE_DEFAULT);
            _Tri.Add(InitTri(index, vj, vk, t, jtri, n1));
            _Tri.Add(InitTri(index, vk, vi, n0, ktri, t));
            if (jtri > -1)
                _Tri[jtri].e[_Tri[jtri].SideOf(t)] = n0;
            if (ktri > -1)
                _Tri[ktri].e[_Tri[ktri].SideOf(t)] = n1;
            RefTri(t);
            RefTri(n0);
            RefTri(n1);

            Stack<int> stack = new Stack<int>();
            stack.Push(t);
            stack.Push(n0);
            stack.Push(n1);
            // Each stacked triangle has p at v[1]; its side 2 is tested against the triangle
            // beyond it.
            while (stack.Count > 0)
            {
                int ti = stack.Pop();
                BaseTriangle T = _Tri[ti];
                int itri = T.e[2];
                if (itri < 0)
                    continue;
                BaseTriangle O = _Tri[itri];
                int ichg = O.SideOf(ti);
                if (ichg == 0)
                    continue;
                int iip1 = EVDelStruct.Inc3[ichg];
                int iip2 = EVDelStruct.Inc3[iip1];
                int a = O.v[ichg], b = O.v[iip1], c = O.v[iip2];
                if (IsConstrainedEdge(a, b))
                    continue;
                if (!EVDelStruct.swap(GetPt(a), GetPt(b), GetPt(c), p))
                    continue;

                int ibi = O.e[iip1];
                int ibj = O.e[iip2];
                int ibk = T.e[3];
                T.SetV(3, c);
                T.SetE(2, ibi);
                T.SetE(3, itri);
                O.SetV(1, index);
                O.SetV(2, c);
                O.SetV(3, a);
                O.SetE(1, ti);
                O.SetE(2, ibj);
                O.SetE(3, ibk);
                if (ibi > -1)
                {
                    _Tri[ibi].e[_Tri[ibi].SideOf(itri)] = ti;
                    stack.Push(ti);
                }
                if (ibj > -1)
                    stack.Push(itri);
                if (ibk > -1)
                    _Tri[ibk].e[_Tri[ibk].SideOf(ti)] = itri;
                RefTri(ti);
                RefTri(itri);
            }
            _TriLocSeed = t;
        }

        private void RefTri(int t)
        {
            BaseTriangle tri = _Tri[t];
            for (int i = 1; i <= 3; i++)
                _TriRef.Set(tri.v[i], t);
        }

        private void RebuildTriRef()
        {
            _TriRef.Clear();
            for (int t = 0; t < _Tri.Count; t++)
                RefTri(t);
            _TriRef.FixArraySize(_Pts.Count);
        }

        /// <summary>
        /// Work done once the points are in: normals, the default contours, the average height and
        /// the extents.
        /// </summary>
        protected virtual void AfterBuild(bool calcContours = true)
        {
            SetupNormals();
            if (calcContours)
                CalcDefaultContours(false);
            CalcAverageZ();
            CalcDataExtents();
        }

        protected void SetupNormals()
        {
            int n = _Pts.Count;
            double[] nx = new double[n], ny = new double[n], nz = new double[n];
            foreach (BaseTriangle tri in _Tri)
            {
                if (!tri.IsValid())
                    continue;
                T3DVector a = GetPt(tri.v[1]), b = GetPt(tri.v[2]), c = GetPt(tri.v[3]);
                // The cross product of an anticlockwise plan triangle points up; its length is
                // twice the area, which weights the average.
                double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
                double wx = c.X - a.X, wy = c.Y - a.Y, wz = c.Z - a.Z;
                double cx = uy * wz - uz * wy, cy = uz * wx - ux * wz, cz = ux * wy - uy * wx;
                for (int i = 1; i <= 3; i++)
                {
                    nx[tri.v[i]] += cx;
                    ny[tri.v[i]] += cy;
                    nz[tri.v[i]] += cz;
                }
            }
            _Normals = new PolarVector[n];
            for (int i = 0; i < n; i++)
            {
                double len = Math.Sqrt(nx[i] * nx[i] + ny[i] * ny[i] + nz[i] * nz[i]);
                T3DVector start = GetPt(i);
                T3DVector end = len > 1e-12
                    ? new T3DVector(start.X + nx[i] / len, start.Y + ny[i] / len, start.Z + nz[i] / len)
                    : new T3DVector(start.X, start.Y, start.Z + 1.0);
                _Normals[i] = new PolarVector(start, end);
            }
        }

        protected void CalcAverageZ()
        {
            double sum = 0.0;
            int count = 0;
            foreach (Tagged3DVector p in WorldPoints())
            {
                sum += p.Z;
                count++;
            }
            _AverageWorldZ = count > 0 ? sum / count : 0.0;

            sum = 0.0;
            foreach (Tagged3DVector p in _Pts.DataPoints())
                sum += p.Z;
            _AverageFrameZ = count > 0 ? sum / count : 0.0;
        }

        protected void CalcDataExtents()
        {
            _DataExtents = new T3DRectPrism();
            foreach (Tagged3DVector p in WorldPoints())
                _DataExtents.Include(p);
        }

        protected virtual T3DRectPrism GetExtents(IEnumerable<T3DVector> points)
        {
            T3DRectPrism retVal = new T3DRectPrism();
            foreach (T3DVector p in points)
                retVal.Include(p);
            return retVal;
        }

        protected virtual T3DRectPrism GetExtents(IEnumerable<Tagged3DVector> points)
        {
            T3DRectPrism retVal = new T3DRectPrism();
            foreach (T3DVector p in points)
                retVal.Include(p);
            return retVal;
        }

        protected virtual T3DRectPrism GetExtents(List<T3DVector> points, List<PolylineClass> constraints)
        {
            T3DRectPrism retVal = GetExtents(points);
            if (constraints != null)
            {
                foreach (PolylineClass pl in constraints)
                {
                    foreach (T3DVector p in pl.CoordsList)
                        retVal.Include(p);
                }
            }
            return retVal;
        }
        #endregion


        #region Constraints
        private static long EdgeKey(int a, int b)
        {
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            return ((long)lo << 32) | (uint)hi;
        }

        protected bool IsConstrainedEdge(int a, int b)
        {
            return _ConstraintEdges.Count > 0 && _ConstraintEdges.Contains(EdgeKey(a, b));
        }

        /// <summary>
        /// Inserts the vertices of each polyline (a polygon is closed back to its first point) and
        /// records each of its segments as a constraint. Contour polylines are not breaklines and
        /// are skipped. The base surface does not clip to the boundary.
        /// </summary>
        protected virtual void CreateConstraints(List<PolylineClass> constraints, PolylineClass boundary)
        {
            if (constraints == null)
                return;
            foreach (PolylineClass pl in constraints)
            {
                if (pl.PolylineType == PolylineClassType.Contour || pl.CoordsList.Count < 2)
                    continue;
                List<T3DVector> poly = new List<T3DVector>(pl.CoordsList);
                if (pl.PolylineType == PolylineClassType.Polygon)
                    poly.Add(poly[0]);
                int startIndex = -1;
                for (int i = 0; i < poly.Count; i++)
                {
                    int endIndex;
                    InsertPoint(new Tagged3DVector(poly[i], DelPointID.Random), out endIndex);
                    if (endIndex == -1)
                        endIndex = FindIndexOfNearestEx(poly[i]);
                    if (i > 0 && startIndex >= 0 && endIndex >= 0 && startIndex != endIndex)
                        _Constraints.Add(new DelConstraint(startIndex, endIndex));
                    startIndex = endIndex;
                }
            }
        }

        /// <summary>
        /// Makes every constraint an edge of the triangulation by flipping the edges that cross
        /// it. A data point lying within accuracy of a constraint splits it in two at that point.
        /// Each constraint gets at most maxIterations rounds of flips. Returns the number of
        /// constraints that could not be made edges.
        /// </summary>
        protected int CheckConstraints(double accuracy, int maxIterations)
        {
            _ConstraintEdges.Clear();
            int failures = 0;
            double tol = Math.Max(accuracy, EVDelStruct.CONSTRAINT_TOLERANCE);
            for (int i = 0; i < _Constraints.Count; i++)
            {
                DelConstraint c = _Constraints[i];
                if (c.v1 < 0 || c.v2 < 0 || c.v1 == c.v2)
                    continue;
                int w = FindPointOnSegment(c.v1, c.v2, tol);
                if (w >= 0)
                {
                    _Constraints.Add(new DelConstraint(w, c.v2));
                    c.v2 = w;
                }
                if (EnforceEdge(c.v1, c.v2, Math.Max(1, maxIterations)))
                    _ConstraintEdges.Add(EdgeKey(c.v1, c.v2));
                else
                    failures++;
            }
            return failures;
        }

        /// <summary>
        /// A data point (other than a and b) within tol of the plan segment a-b and strictly
        /// between its ends, or -1.
        /// </summary>
        private int FindPointOnSegment(int a, int b, double tol)
        {
            T3DVector pa = GetPt(a), pb = GetPt(b);
            double dx = pb.X - pa.X, dy = pb.Y - pa.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 < 1e-18)
                return -1;
            int best = -1;
            double bestT = 2.0;
            for (int i = 0; i < _Pts.Count; i++)
            {
                if (i == a || i == b)
                    continue;
                T3DVector p = GetPt(i);
                double t = ((p.X - pa.X) * dx + (p.Y - pa.Y) * dy) / len2;
                if (t <= 0.0 || t >= 1.0)
                    continue;
                double perp = Math.Abs((p.X - pa.X) * dy - (p.Y - pa.Y) * dx) / Math.Sqrt(len2);
                if (perp < tol && t < bestT)
                {
                    best = i;
                    bestT = t;
                }
            }
            return best;
        }

        protected bool EdgeExists(int a, int b)
        {
            foreach (int t in TrianglesAroundVertex(a))
            {
                if (_Tri[t].SlotOf(b) != 0)
                    return true;
            }
            return false;
        }

        private bool EnforceEdge(int a, int b, int maxIterations)
        {
            T3DVector pa = GetPt(a), pb = GetPt(b);
            for (int iter = 0; iter < maxIterations; iter++)
            {
                if (EdgeExists(a, b))
                    return true;
                bool flipped = false;
                for (int t = 0; t < _Tri.Count; t++)
                {
                    BaseTriangle tri = _Tri[t];
                    for (int s = 1; s <= 3; s++)
                    {
                        int n = tri.e[s];
                        if (n < t)
                            continue;
                        int p = tri.v[s], q = tri.v[EVDelStruct.Inc3[s]];
                        if (p == a || p == b || q == a || q == b)
                            continue;
                        if (SegmentsCross(pa, pb, GetPt(p), GetPt(q)) && FlipEdge(t, s))
                        {
                            flipped = true;
                            break;
                        }
                    }
                }
                if (!flipped)
                    break;
            }
            return EdgeExists(a, b);
        }

        private static double Orient(T3DVector a, T3DVector b, T3DVector c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>
        /// True when the plan segments a-b and c-d cross at a point inside both.
        /// </summary>
        private static bool SegmentsCross(T3DVector a, T3DVector b, T3DVector c, T3DVector d)
        {
            double o1 = Orient(a, b, c), o2 = Orient(a, b, d), o3 = Orient(c, d, a), o4 = Orient(c, d, b);
            return ((o1 > 0 && o2 < 0) || (o1 < 0 && o2 > 0)) && ((o3 > 0 && o4 < 0) || (o3 < 0 && o4 > 0));
        }

        /// <summary>
        /// Flips side s of triangle t to the other diagonal of the quadrilateral it makes with its
        /// neighbour. Nothing is done (false) when there is no neighbour or the quadrilateral is
        /// not convex.
        /// </summary>
        protected bool FlipEdge(int t, int s)
        {
            BaseTriangle T = _Tri[t];
            int o = T.e[s];
            if (o < 0)
                return false;
            BaseTriangle O = _Tri[o];
            int so = O.SideOf(t);
            if (so == 0)
                return false;
            int a = T.v[s], b = T.v[EVDelStruct.Inc3[s]], c = T.v[EVDelStruct.Dec3[s]];
            int d = O.v[EVDelStruct.Dec3[so]];
            if (!SegmentsCross(GetPt(a), GetPt(b), GetPt(c), GetPt(d)))
                return false;
            int nT1 = T.e[EVDelStruct.Inc3[s]];   // across b-c
            int nT2 = T.e[EVDelStruct.Dec3[s]];   // across c-a
            int nO1 = O.e[EVDelStruct.Inc3[so]];  // across a-d
            int nO2 = O.e[EVDelStruct.Dec3[so]];  // across d-b
            T.AssignValues(c, a, d, nT2, nO1, o, T.State);
            O.AssignValues(d, b, c, nO2, nT1, t, O.State);
            if (nO1 > -1)
                _Tri[nO1].e[_Tri[nO1].SideOf(o)] = t;
            if (nT1 > -1)
                _Tri[nT1].e[_Tri[nT1].SideOf(t)] = o;
            RefTri(t);
            RefTri(o);
            return true;
        }
        #endregion


        #region Topology
        protected Tagged3DVector GetPt(int index)
        {
            return _Pts.GetPt(index);
        }

        protected void SetTriLocSeed(int triIndex)
        {
            if (triIndex >= 0 && triIndex < _Tri.Count)
                _TriLocSeed = triIndex;
        }

        /// <summary>
        /// Indices of the triangles that use vertex, found by turning around it from a referenced
        /// triangle.
        /// </summary>
        protected List<int> TrianglesAroundVertex(int vertex)
        {
            List<int> result = new List<int>();
            int t0 = _TriRef.Get(vertex);
            if (t0 < 0 || t0 >= _Tri.Count || _Tri[t0].SlotOf(vertex) == 0)
            {
                t0 = -1;
                for (int t = 0; t < _Tri.Count; t++)
                {
                    if (_Tri[t].SlotOf(vertex) != 0)
                    {
                        t0 = t;
                        _TriRef.Set(vertex, t);
                        break;
                    }
                }
                if (t0 < 0)
                    return result;
            }
            int cur = t0;
            int next;
            do
            {
                result.Add(cur);
                next = _Tri[cur].e[_Tri[cur].SlotOf(vertex)];
                if (next < 0)
                    break;
                cur = next;
            } while (cur != t0 && result.Count <= _Tri.Count);
            if (next < 0)
            {
                cur = t0;
                while (true)
                {
                    next = _Tri[cur].e[EVDelStruct.Dec3[_Tri[cur].SlotOf(vertex)]];
                    if (next < 0 || next == t0 || result.Contains(next))
                        break;
                    result.Add(next);
                    cur = next;
                }
            }
            return result;
        }

        /// <summary>
        /// The data points joined to vertex by an edge.
        /// </summary>
        protected List<int> VertexNeighbours(int vertex)
        {
            List<int> result = new List<int>();
            foreach (int t in TrianglesAroundVertex(vertex))
            {
                for (int i = 1; i <= 3; i++)
                {
                    int w = _Tri[t].v[i];
                    if (w >= 0 && w != vertex && !result.Contains(w))
                        result.Add(w);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the triangle that holds p in plan, walking from the last triangle found (see
        /// SetTriLocSeed). Returns its index, or -1 when p is outside the super triangles (tri is
        /// then null). location is 0 when p is on a vertex, 1 on a side and 2 inside.
        /// </summary>
        protected int TriLocP(T3DVector p, out int location, out DelTriangle tri)
        {
            location = -1;
            tri = null;
            if (_Tri.Count == 0)
                return -1;
            int t = (_TriLocSeed >= 0 && _TriLocSeed < _Tri.Count) ? _TriLocSeed : _Tri.Count - 1;
            int steps = 0;
            int maxSteps = 4 * _Tri.Count + 10;
            int e = 1;
            while (e <= 3)
            {
                BaseTriangle T = _Tri[t];
                T3DVector p1 = GetPt(T.v[e]);
                T3DVector p2 = GetPt(T.v[EVDelStruct.Inc3[e]]);
                if ((p1.Y - p.Y) * (p2.X - p.X) > (p1.X - p.X) * (p2.Y - p.Y))
                {
                    int n = T.e[e];
                    if (n < 0)
                        return -1;
                    t = n;
                    e = 1;
                    if (++steps > maxSteps)
                        return TriLocBruteForce(p, out location, out tri);
                }
                else
                    e++;
            }
            _TriLocSeed = t;
            tri = _Tri[t] as DelTriangle;
            location = LocationInTri(_Tri[t], p);
            return t;
        }

        private int TriLocBruteForce(T3DVector p, out int location, out DelTriangle tri)
        {
            for (int t = 0; t < _Tri.Count; t++)
            {
                BaseTriangle T = _Tri[t];
                bool inside = true;
                for (int e = 1; e <= 3 && inside; e++)
                {
                    T3DVector p1 = GetPt(T.v[e]);
                    T3DVector p2 = GetPt(T.v[EVDelStruct.Inc3[e]]);
                    inside = (p1.Y - p.Y) * (p2.X - p.X) <= (p1.X - p.X) * (p2.Y - p.Y);
                }
                if (inside)
                {
                    _TriLocSeed = t;
                    tri = T as DelTriangle;
                    location = LocationInTri(T, p);
                    return t;
                }
            }
            location = -1;
            tri = null;
            return -1;
        }

        private int LocationInTri(BaseTriangle T, T3DVector p)
        {
            double tol = EVDelStruct.TRILOC_TOLERANCE;
            for (int i = 1; i <= 3; i++)
            {
                if (EVGeometricAlgor.Distance2D(GetPt(T.v[i]), p) < tol)
                    return 0;
            }
            for (int i = 1; i <= 3; i++)
            {
                T3DVector p1 = GetPt(T.v[i]), p2 = GetPt(T.v[EVDelStruct.Inc3[i]]);
                double len = EVGeometricAlgor.Distance2D(p1, p2);
                if (len > 0 && Math.Abs(Orient(p1, p2, p)) / len < tol)
                    return 1;
            }
            return 2;
        }

        /// <summary>
        /// The data point nearest p in plan, starting from the vertices of tri and moving along
        /// edges while a neighbour is nearer. -1 when tri has only super corners.
        /// </summary>
        protected int FindIndexOfNearest(T3DVector p, DelTriangle tri)
        {
            if (tri == null)
                return -1;
            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 1; i <= 3; i++)
            {
                int w = tri.GetV(i);
                if (w < 0)
                    continue;
                double d = EVGeometricAlgor.Distance2D(GetPt(w), p);
                if (d < bestDist)
                {
                    best = w;
                    bestDist = d;
                }
            }
            if (best < 0)
                return -1;
            bool improved = true;
            while (improved)
            {
                improved = false;
                foreach (int w in VertexNeighbours(best))
                {
                    double d = EVGeometricAlgor.Distance2D(GetPt(w), p);
                    if (d < bestDist)
                    {
                        best = w;
                        bestDist = d;
                        improved = true;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// The data point nearest p in plan, wherever p lies; -1 when there are no points.
        /// </summary>
        protected int FindIndexOfNearestEx(T3DVector p)
        {
            int loc;
            DelTriangle tri;
            if (TriLocP(p, out loc, out tri) >= 0)
            {
                int result = FindIndexOfNearest(p, tri);
                if (result >= 0)
                    return result;
            }
            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < _Pts.Count; i++)
            {
                double d = EVGeometricAlgor.Distance2D(GetPt(i), p);
                if (d < bestDist)
                {
                    best = i;
                    bestDist = d;
                }
            }
            return best;
        }

        /// <summary>
        /// The data points reached from startVertex along edges through points that pass
        /// test(point, data, limit), startVertex included when it passes. Null when startVertex is
        /// not a data point.
        /// </summary>
        protected List<int> GetNearestVertices(int startVertex, Func<T3DVector, object, double, bool> test, T3DVector data, double limit)
        {
            if (startVertex < 0 || startVertex >= _Pts.Count)
                return null;
            List<int> result = new List<int>();
            HashSet<int> seen = new HashSet<int>();
            Queue<int> queue = new Queue<int>();
            seen.Add(startVertex);
            queue.Enqueue(startVertex);
            while (queue.Count > 0)
            {
                int w = queue.Dequeue();
                if (!test(GetPt(w), data, limit))
                    continue;
                result.Add(w);
                foreach (int n in VertexNeighbours(w))
                {
                    if (seen.Add(n))
                        queue.Enqueue(n);
                }
            }
            return result;
        }

        /// <summary>
        /// Each edge of the valid triangles once, as a pair of point indices.
        /// </summary>
        protected IEnumerable<KeyValuePair<int, int>> ValidEdges()
        {
            for (int t = 0; t < _Tri.Count; t++)
            {
                BaseTriangle tri = _Tri[t];
                for (int s = 1; s <= 3; s++)
                {
                    int n = tri.e[s];
                    bool thisValid = tri.IsValid();
                    bool otherValid = n >= 0 && _Tri[n].IsValid();
                    // An edge between two valid triangles is given by the lower-numbered one.
                    if (thisValid && (!otherValid || t < n))
                        yield return new KeyValuePair<int, int>(tri.v[s], tri.v[EVDelStruct.Inc3[s]]);
                }
            }
        }

        /// <summary>
        /// The edges of the valid triangles, in world coordinates.
        /// </summary>
        public IEnumerable<SimpleLineSegment> TriangleEdges()
        {
            foreach (KeyValuePair<int, int> edge in ValidEdges())
                yield return new SimpleLineSegment(GetWorldPoint(edge.Key), GetWorldPoint(edge.Value));
        }

        /// <summary>
        /// Hides the thin (sliver) triangles on the outside of the valid region, working inwards
        /// until the outermost valid triangles are not thin.
        /// </summary>
        public void HideTriangles()
        {
            bool changed = true;
            while (changed)
            {
                changed = false;
                for (int t = 0; t < _Tri.Count; t++)
                {
                    DelTriangle tri = _Tri[t] as DelTriangle;
                    if (tri == null || !tri.IsValid() || !tri.IsThin)
                        continue;
                    for (int s = 1; s <= 3; s++)
                    {
                        int n = tri.e[s];
                        if (n < 0 || !_Tri[n].IsValid())
                        {
                            tri.Hide();
                            changed = true;
                            break;
                        }
                    }
                }
            }
        }
        #endregion


        #region World points
        /// <summary>
        /// The data points in world coordinates, in index order (super corners excluded).
        /// </summary>
        public virtual IEnumerable<Tagged3DVector> WorldPoints()
        {
            return _Pts.DataPoints();
        }

        public virtual T3DVector GetWorldPoint(int pointIndex)
        {
            return _Pts.GetPt(pointIndex);
        }

        /// <summary>
        /// 0 (OK) with the averaged unit normal at the vertex, or 1 with null when the index is out
        /// of range.
        /// </summary>
        public virtual int AveNormalOffVertex(int vertexIndex, out PolarVector Vec)
        {
            if (vertexIndex >= 0 && vertexIndex < _Normals.Length)
            {
                Vec = (PolarVector)_Normals[vertexIndex].Clone();
                return OK;
            }
            Vec = null;
            return FAILED;
        }
        #endregion


        #region Volume
        /// <summary>
        /// Volume between the valid triangles and the level ARef, in plan prisms: positive where
        /// the surface is above ARef and negative below it.
        /// </summary>
        public virtual double CalcVolume(double ARef)
        {
            double sum = 0.0;
            foreach (BaseTriangle tri in _Tri)
            {
                DelTriangle dt = tri as DelTriangle;
                if (dt != null)
                    sum += dt.CalcVolume(ARef);
            }
            return sum;
        }

        /// <summary>
        /// As CalcVolume, counting only the part of each triangle at Y above yCutoff.
        /// </summary>
        public virtual double CalcRawVolumeAboveY(double aRef, double yCutoff)
        {
            double sum = 0.0;
            foreach (BaseTriangle tri in _Tri)
            {
                DelTriangle dt = tri as DelTriangle;
                if (dt != null)
                    sum += dt.CalcVolumeAboveY(aRef, yCutoff);
            }
            return sum;
        }
        #endregion


        #region Contours
        /// <summary>
        /// Contours at every multiple of a round interval (1, 2 or 5 times a power of ten) giving
        /// about ten levels over the world Z range. keepExisting adds them to the contours already
        /// held instead of replacing them.
        /// </summary>
        protected void CalcDefaultContours(bool keepExisting)
        {
            if (!keepExisting)
                _Contours.Clear();
            double minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (Tagged3DVector p in WorldPoints())
            {
                minZ = Math.Min(minZ, p.Z);
                maxZ = Math.Max(maxZ, p.Z);
            }
            if (maxZ <= minZ)
                return;
            double interval = RoundInterval((maxZ - minZ) / 10.0);
            long first = (long)Math.Ceiling(minZ / interval);
            for (long k = first; k * interval <= maxZ; k++)
                _Contours.AddRange(CalcContours(k * interval));
        }

        private static double RoundInterval(double raw)
        {
            double power = Math.Pow(10.0, Math.Floor(Math.Log10(raw)));
            double m = raw / power;
            if (m <= 1.0) return power;
            if (m <= 2.0) return 2.0 * power;
            if (m <= 5.0) return 5.0 * power;
            return 10.0 * power;
        }

        /// <summary>
        /// Indices of the valid triangles that the contour at Level crosses.
        /// </summary>
        protected virtual void CalcContours_FillSource(List<int> Source, double Level)
        {
            for (int i = 0; i < _Tri.Count; ++i)
            {
                DelTriangle tri = _Tri[i] as DelTriangle;
                if (tri != null && tri.IsValid() && tri.MinZ < Level && tri.MaxZ > Level)
                    Source.Add(i);
            }
        }

        /// <summary>
        /// The contour lines at Level, in world coordinates, each traced from triangle to
        /// neighbouring triangle. A line that comes back to its start is closed by repeating its
        /// first point; the others end at the edge of the valid triangles.
        /// </summary>
        public List<ContourPolyline> CalcContours(double Level)
        {
            // A level through a data point would split the line there, so it is moved up by a
            // hair's breadth until no point lies on it.
            List<double> heights = WorldPoints().Select(p => p.Z).ToList();
            for (int i = 0; i < 100 && heights.Any(z => Math.Abs(z - Level) < CONTOUR_TOLERANCE); i++)
                Level += 2.0 * CONTOUR_TOLERANCE;
            List<ContourPolyline> result = new List<ContourPolyline>();
            List<int> source = new List<int>();
            CalcContours_FillSource(source, Level);
            HashSet<int> remaining = new HashSet<int>(source);
            foreach (int start in source)
            {
                if (!remaining.Remove(start))
                    continue;
                DelTriangle st = (DelTriangle)_Tri[start];
                int sideA = 0;
                T3DVector pA, pB;
                if (!st.NextTriContourIntercept(Level, out pA, ref sideA))
                    continue;
                int sideB = sideA;
                if (!st.NextTriContourIntercept(Level, out pB, ref sideB))
                    continue;
                ContourPolyline line = new ContourPolyline();
                line.Line.Add(pA);
                line.Line.Add(pB);
                if (TraceContour(start, sideB, Level, remaining, line.Line, false))
                    line.Line.Add(new T3DVector(line.Line[0]));
                else
                    TraceContour(start, sideA, Level, remaining, line.Line, true);
                result.Add(line);
            }
            return result;
        }

        /// <summary>
        /// Follows the contour out of triangle start across side exitSide, adding each crossing
        /// to the end of line (or the front when atFront). True when it comes back into start.
        /// </summary>
        private bool TraceContour(int start, int exitSide, double Level, HashSet<int> remaining, List<T3DVector> line, bool atFront)
        {
            int cur = start;
            while (true)
            {
                int next = _Tri[cur].e[exitSide];
                if (next < 0)
                    return false;
                if (next == start)
                    return true;
                if (!remaining.Remove(next))
                    return false;
                DelTriangle nt = (DelTriangle)_Tri[next];
                int side = nt.SideOf(cur);
                T3DVector p;
                if (side == 0 || !nt.NextTriContourIntercept(Level, out p, ref side))
                    return false;
                if (atFront)
                    line.Insert(0, p);
                else
                    line.Add(p);
                cur = next;
                exitSide = side;
            }
        }
        #endregion


        #region Elevation
        /// <summary>
        /// Sets APt.Z from the valid triangle under it, in the stored frame. StartTri seeds the
        /// search and is set to the triangle found. False (APt unchanged) off the valid triangles.
        /// </summary>
        protected bool CalcElevationLocal(T3DVector APt, ref int StartTri)
        {
            SetTriLocSeed(StartTri);
            int loc;
            DelTriangle tri;
            int t = TriLocP(APt, out loc, out tri);
            if (t < 0 || tri == null || !tri.IsValid())
                return false;
            StartTri = t;
            return tri.CalcElevation(APt);
        }

        public virtual bool CalcElevation(T3DVector APt, ref int StartTri)
        {
            return CalcElevationLocal(APt, ref StartTri);
        }

        /// <summary>
        /// The elevation of a point that may sit on the outer edge (EVRotatedDelaunay retries inside).
        /// </summary>
        public virtual bool CalcElevationSpecial(T3DVector APt, ref int StartTri)
        {
            return CalcElevation(APt, ref StartTri);
        }

        /// <summary>
        /// Elevation from any triangle under the point, including those joined to the super
        /// corners and hidden ones.
        /// </summary>
        public virtual bool CalcElevationSuper(T3DVector APt, ref int StartTri)
        {
            SetTriLocSeed(StartTri);
            int loc;
            DelTriangle tri;
            int t = TriLocP(APt, out loc, out tri);
            if (t < 0 || tri == null)
                return false;
            StartTri = t;
            tri.CalcElevationSuper(APt);
            return true;
        }

        public virtual bool PointWithinValid(T3DVector p)
        {
            int loc;
            DelTriangle tri;
            int t = TriLocP(p, out loc, out tri);
            return t >= 0 && tri != null && tri.IsValid();
        }

        /// <summary>
        /// Elevation at p if it is on the surface, otherwise a local fit (see
        /// FitLocalElevationWorld).
        /// </summary>
        public virtual bool FitBestElevation(T3DVector p, double radius, int degree, bool Weighted, bool UseLocalOnly, ref int lastTri)
        {
            if (CalcElevation(p, ref lastTri))
                return true;
            return FitLocalElevationWorld(p, radius, degree, Weighted, UseLocalOnly) == OK;
        }

        public virtual int FitLocalElevationWorld(T3DVector NewPt, double Radius, int Degree, bool Weighted, bool UseLocalOnly)
        {
            return FitLocalElevation(NewPt, Radius, Degree, Weighted, UseLocalOnly);
        }

        /// <summary>
        /// Sets NewPt.Z from a least-squares fit to the data points within Radius in plan: the
        /// mean for Degree 0, a plane for 1 and a quadratic for 2 or more (a lower degree is used
        /// when there are too few points). Weighted weights each point by the inverse square of
        /// its distance. UseLocalOnly takes only the points joined by edges to the nearest point
        /// through points within Radius. Returns OK, or 1 when no point is within Radius.
        /// </summary>
        protected int FitLocalElevation(T3DVector NewPt, double Radius, int Degree, bool Weighted, bool UseLocalOnly)
        {
            List<int> indices;
            if (UseLocalOnly)
            {
                indices = GetNearestVertices(FindIndexOfNearestEx(NewPt),
                    (p, d, l) => EVGeometricAlgor.Distance2D(p, (T3DVector)d) <= l, NewPt, Radius);
            }
            else
            {
                indices = new List<int>();
                for (int i = 0; i < _Pts.Count; i++)
                {
                    if (EVGeometricAlgor.Distance2D(GetPt(i), NewPt) <= Radius)
                        indices.Add(i);
                }
            }
            if (indices == null || indices.Count == 0)
                return FAILED;

            int degree = Degree;
            if (degree >= 2 && indices.Count < 6)
                degree = 1;
            if (degree == 1 && indices.Count < 3)
                degree = 0;
            while (degree >= 0)
            {
                int nTerms = degree == 0 ? 1 : (degree == 1 ? 3 : 6);
                double[,] m = new double[nTerms, nTerms + 1];
                foreach (int i in indices)
                {
                    T3DVector p = GetPt(i);
                    double x = p.X - NewPt.X, y = p.Y - NewPt.Y;
                    double w = Weighted ? 1.0 / (x * x + y * y + 1e-6) : 1.0;
                    double[] f = { 1.0, x, y, x * x, x * y, y * y };
                    for (int r = 0; r < nTerms; r++)
                    {
                        for (int c = 0; c < nTerms; c++)
                            m[r, c] += w * f[r] * f[c];
                        m[r, nTerms] += w * f[r] * p.Z;
                    }
                }
                double[] coef;
                if (SolveLinear(m, nTerms, out coef))
                {
                    NewPt.Z = coef[0];
                    return OK;
                }
                degree = degree >= 2 ? 1 : degree - 1;
            }
            return FAILED;
        }

        /// <summary>
        /// Gaussian elimination with partial pivoting on the augmented n x (n+1) matrix m.
        /// </summary>
        private static bool SolveLinear(double[,] m, int n, out double[] x)
        {
            x = new double[n];
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < n; r++)
                {
                    if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col]))
                        pivot = r;
                }
                if (Math.Abs(m[pivot, col]) < 1e-12)
                    return false;
                if (pivot != col)
                {
                    for (int c = 0; c <= n; c++)
                    {
                        double tmp = m[col, c];
                        m[col, c] = m[pivot, c];
                        m[pivot, c] = tmp;
                    }
                }
                for (int r = col + 1; r < n; r++)
                {
                    double f = m[r, col] / m[col, col];
                    for (int c = col; c <= n; c++)
                        m[r, c] -= f * m[col, c];
                }
            }
            for (int r = n - 1; r >= 0; r--)
            {
                double sum = m[r, n];
                for (int c = r + 1; c < n; c++)
                    sum -= m[r, c] * x[c];
                x[r] = sum / m[r, r];
            }
            return true;
        }
        #endregion


        #region Intercepts
        /// <summary>
        /// Where the line through Vec.StartPt along Vec's direction meets a valid triangle, in the
        /// stored frame. With forwardOnly only points ahead of the start count. The triangle under
        /// the line (from triFound, the start point and the line's crossing of the average height)
        /// is tried first; otherwise the nearest intercept over all valid triangles is taken.
        /// Returns OK with intP and triFound set, or 1 with intP null.
        /// </summary>
        protected int InternalFindLineIntercept(PolarVector Vec, bool forwardOnly, out T3DVector intP, ref int triFound)
        {
            intP = null;
            T3DVector hit;
            double len;
            if (TestLineTri(triFound, Vec, forwardOnly, out hit, out len))
            {
                intP = hit;
                return OK;
            }
            // Guess the triangle from the point where the line reaches the average height, then
            // move to the triangle under each intercept found with the guessed triangle's plane.
            T3DVector guess = new T3DVector(Vec.StartPt);
            if (Math.Abs(Vec.c) > 1e-9)
            {
                double t0 = (_AverageFrameZ - Vec.StartPt.Z) / Vec.c;
                guess = new T3DVector(Vec.StartPt.X + Vec.a * t0, Vec.StartPt.Y + Vec.b * t0, _AverageFrameZ);
            }
            for (int iter = 0; iter < 8; iter++)
            {
                int loc;
                DelTriangle tri;
                int t = TriLocP(guess, out loc, out tri);
                if (t < 0 || tri == null || !tri.IsValid())
                    break;
                if (TestLineTri(t, Vec, forwardOnly, out hit, out len))
                {
                    intP = hit;
                    triFound = t;
                    return OK;
                }
                bool ok;
                T3DVector onPlane = new T3DVector();
                tri.VecIntercept(Vec, onPlane, out ok);
                if (!ok)
                    break;
                guess = onPlane;
            }

            double bestLen = double.MaxValue;
            for (int t = 0; t < _Tri.Count; t++)
            {
                if (TestLineTri(t, Vec, forwardOnly, out hit, out len) && Math.Abs(len) < bestLen)
                {
                    bestLen = Math.Abs(len);
                    intP = hit;
                    triFound = t;
                }
            }
            return intP != null ? OK : FAILED;
        }

        private bool TestLineTri(int t, PolarVector Vec, bool forwardOnly, out T3DVector hit, out double len)
        {
            hit = null;
            len = 0.0;
            if (t < 0 || t >= _Tri.Count)
                return false;
            DelTriangle tri = _Tri[t] as DelTriangle;
            if (tri == null || !tri.IsValid())
                return false;
            bool ok;
            T3DVector p = new T3DVector();
            len = tri.VecIntercept(Vec, p, out ok);
            if (!ok || (forwardOnly && len < 0.0) || !tri.IsWithin(p))
                return false;
            hit = p;
            return true;
        }

        /// <summary>
        /// The first point ahead of vec's start where it meets the surface, or null.
        /// </summary>
        protected T3DVector InternalFindPlaneInterceptPoint(PolarVector vec)
        {
            int tri = -1;
            T3DVector p;
            if (InternalFindLineIntercept(vec, true, out p, ref tri) == OK)
                return p;
            return null;
        }

        /// <summary>
        /// Where the plane through vec.StartPt with normal vec meets the valid triangles: one pair
        /// of points (a segment) per triangle crossed. OK when any triangle is crossed.
        /// </summary>
        protected int InternalFindPlaneIntercept(PolarVector vec, out List<T3DVector> resultCol)
        {
            resultCol = new List<T3DVector>();
            T3DVector s = vec.StartPt;
            foreach (BaseTriangle tri in _Tri)
            {
                if (!tri.IsValid())
                    continue;
                T3DVector[] p = { GetPt(tri.v[1]), GetPt(tri.v[2]), GetPt(tri.v[3]) };
                double[] d = new double[3];
                for (int i = 0; i < 3; i++)
                    d[i] = vec.a * (p[i].X - s.X) + vec.b * (p[i].Y - s.Y) + vec.c * (p[i].Z - s.Z);
                List<T3DVector> crossings = new List<T3DVector>();
                for (int i = 0; i < 3; i++)
                {
                    int j = (i + 1) % 3;
                    if ((d[i] < 0 && d[j] >= 0) || (d[i] >= 0 && d[j] < 0))
                        crossings.Add(T3DVector.FindIntermediateFull(p[i], p[j], d[i] / (d[i] - d[j])));
                }
                if (crossings.Count == 2)
                    resultCol.AddRange(crossings);
            }
            return resultCol.Count > 0 ? OK : FAILED;
        }

        /// <summary>
        /// The surface profile along the plan segment P1-P2: P1 and P2 where they are on the
        /// surface, and every crossing of a valid triangle edge, ordered from P1. OK when there is
        /// at least one point.
        /// </summary>
        protected int InternalCreateProfileSegmentNew(T3DVector P1, T3DVector P2, out List<T3DVector> resultCol)
        {
            List<KeyValuePair<double, T3DVector>> found = new List<KeyValuePair<double, T3DVector>>();
            double dx = P2.X - P1.X, dy = P2.Y - P1.Y;
            int seed = -1;
            T3DVector e1 = new T3DVector(P1);
            if (CalcElevationLocal(e1, ref seed))
                found.Add(new KeyValuePair<double, T3DVector>(0.0, e1));
            T3DVector e2 = new T3DVector(P2);
            if (CalcElevationLocal(e2, ref seed))
                found.Add(new KeyValuePair<double, T3DVector>(1.0, e2));
            foreach (KeyValuePair<int, int> edge in ValidEdges())
            {
                T3DVector a = GetPt(edge.Key), b = GetPt(edge.Value);
                double ex = b.X - a.X, ey = b.Y - a.Y;
                double den = dx * ey - dy * ex;
                if (Math.Abs(den) < 1e-12)
                    continue;
                double t = ((a.X - P1.X) * ey - (a.Y - P1.Y) * ex) / den;
                double u = ((a.X - P1.X) * dy - (a.Y - P1.Y) * dx) / den;
                if (t < 0.0 || t > 1.0 || u < 0.0 || u > 1.0)
                    continue;
                found.Add(new KeyValuePair<double, T3DVector>(t,
                    new T3DVector(P1.X + t * dx, P1.Y + t * dy, a.Z + u * (b.Z - a.Z))));
            }
            found.Sort((x, y) => x.Key.CompareTo(y.Key));
            resultCol = new List<T3DVector>();
            foreach (KeyValuePair<double, T3DVector> f in found)
            {
                if (resultCol.Count > 0 && EVGeometricAlgor.Distance2D(resultCol[resultCol.Count - 1], f.Value) < 1e-6)
                    continue;
                resultCol.Add(f.Value);
            }
            return resultCol.Count > 0 ? OK : FAILED;
        }

        /// <summary>
        /// The plan boundary of the valid triangles, anticlockwise. When they form several
        /// separate regions, the loop with the most points is given.
        /// </summary>
        protected List<T3DVector> InternalGetBoundaryPoints()
        {
            Dictionary<int, int> next = new Dictionary<int, int>();
            foreach (BaseTriangle tri in _Tri)
            {
                if (!tri.IsValid())
                    continue;
                for (int s = 1; s <= 3; s++)
                {
                    int n = tri.e[s];
                    if (n < 0 || !_Tri[n].IsValid())
                        next[tri.v[s]] = tri.v[EVDelStruct.Inc3[s]];
                }
            }
            List<int> bestLoop = new List<int>();
            HashSet<int> used = new HashSet<int>();
            foreach (int start in next.Keys)
            {
                if (used.Contains(start))
                    continue;
                List<int> loop = new List<int>();
                int cur = start;
                while (!used.Contains(cur) && next.ContainsKey(cur))
                {
                    used.Add(cur);
                    loop.Add(cur);
                    cur = next[cur];
                }
                if (loop.Count > bestLoop.Count)
                    bestLoop = loop;
            }
            return bestLoop.Select(i => new T3DVector(GetPt(i))).ToList();
        }

        public virtual T3DVector FindPlaneInterceptPoint(PolarVector vec)
        {
            return InternalFindPlaneInterceptPoint(vec);
        }

        public virtual List<T3DVector> GetBoundaryPoints()
        {
            return InternalGetBoundaryPoints();
        }

        public virtual int FindLineIntercept(PolarVector Vec, bool forwardOnly, out T3DVector intP, ref int triFound)
        {
            return InternalFindLineIntercept(Vec, forwardOnly, out intP, ref triFound);
        }

        public virtual int FindPlaneIntercept(PolarVector vec, out List<T3DVector> resultCol)
        {
            return InternalFindPlaneIntercept(vec, out resultCol);
        }

        public virtual int CreateProfileSegmentNew(T3DVector P1, T3DVector P2, out List<T3DVector> resultCol)
        {
            return InternalCreateProfileSegmentNew(P1, P2, out resultCol);
        }

        /// <summary>
        /// The profile through P1 along the bearing, across the whole surface, ordered in the
        /// bearing direction; null when the line misses the surface.
        /// </summary>
        public virtual void CreateSection(T3DVector P1, double bearing, out List<T3DVector> resultCol)
        {
            double reach = Math.Sqrt(EVDelStruct.Sqr(_DataExtents.MaxX - _DataExtents.MinX) + EVDelStruct.Sqr(_DataExtents.MaxY - _DataExtents.MinY))
                + EVGeometricAlgor.Distance2D(P1, WorldCentre) + 1.0;
            T3DVector ahead = new PolarVector(P1, bearing, VECHORIZ, reach).EndPoint();
            T3DVector behind = new PolarVector(P1, bearing + Math.PI, VECHORIZ, reach).EndPoint();
            if (InternalCreateProfileSegmentNew(behind, ahead, out resultCol) != OK)
                resultCol = null;
        }

        public virtual void CreateSection(T3DVector P1, T3DVector P2, out List<T3DVector> resultCol)
        {
            if (InternalCreateProfileSegmentNew(P1, P2, out resultCol) != OK)
                resultCol = null;
        }

        /// <summary>
        /// The profiles of the polyline's segments joined end to end; closePoly adds the segment
        /// from the last point back to the first.
        /// </summary>
        public virtual void CreatePolySegment(List<T3DVector> poly, out List<T3DVector> resultCol, bool closePoly)
        {
            resultCol = new List<T3DVector>();
            int count = closePoly ? poly.Count : poly.Count - 1;
            for (int i = 0; i < count; i++)
            {
                List<T3DVector> part;
                if (InternalCreateProfileSegmentNew(poly[i], poly[(i + 1) % poly.Count], out part) != OK)
                    continue;
                foreach (T3DVector p in part)
                {
                    if (resultCol.Count > 0 && EVGeometricAlgor.Distance2D(resultCol[resultCol.Count - 1], p) < 1e-6)
                        continue;
                    resultCol.Add(p);
                }
            }
        }

        /// <summary>
        /// Points where this surface and aDel cross: on each valid edge of this surface where the
        /// height difference to aDel changes sign. OK when any is found. newAlgorithm is not used.
        /// </summary>
        public virtual int CreateIntersection(EVDelaunay aDel, out List<T3DVector> aCol, bool newAlgorithm)
        {
            aCol = new List<T3DVector>();
            int seed = -1;
            foreach (KeyValuePair<int, int> edge in ValidEdges())
            {
                T3DVector a = GetWorldPoint(edge.Key), b = GetWorldPoint(edge.Value);
                T3DVector oa = new T3DVector(a), ob = new T3DVector(b);
                if (!aDel.CalcElevation(oa, ref seed) || !aDel.CalcElevation(ob, ref seed))
                    continue;
                double da = a.Z - oa.Z, db = b.Z - ob.Z;
                if ((da < 0 && db > 0) || (da > 0 && db < 0))
                    aCol.Add(T3DVector.FindIntermediateFull(a, b, da / (da - db)));
            }
            return aCol.Count > 0 ? OK : FAILED;
        }
        #endregion


        #region Distance
        private DistanceLineToVertexResultVal LineToVertex(int index, T3DVector startPt, T3DVector endPt)
        {
            T3DVector p = GetPt(index);
            double dx = endPt.X - startPt.X, dy = endPt.Y - startPt.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            DistanceLineToVertexResultVal r = new DistanceLineToVertexResultVal();
            r.VertexIndex = index;
            if (len < 1e-12)
            {
                r.DistAlongLine = 0.0;
                r.PerpDist = EVGeometricAlgor.Distance2D(p, startPt);
                r.InsideSeg = r.PerpDist < 1e-12;
                return r;
            }
            r.DistAlongLine = ((p.X - startPt.X) * dx + (p.Y - startPt.Y) * dy) / len;
            r.PerpDist = Math.Abs((p.X - startPt.X) * dy - (p.Y - startPt.Y) * dx) / len;
            r.InsideSeg = r.DistAlongLine >= 0.0 && r.DistAlongLine <= len;
            return r;
        }

        /// <summary>
        /// The data points within maxSearchDist (in plan) of the line through startPt and endPt,
        /// with their distances across and along it.
        /// </summary>
        protected void InternalDistanceFromLineToVertex(double maxSearchDist, T3DVector startPt, T3DVector endPt, out List<DistanceLineToVertexResultVal> setVals)
        {
            setVals = new List<DistanceLineToVertexResultVal>();
            for (int i = 0; i < _Pts.Count; i++)
            {
                DistanceLineToVertexResultVal r = LineToVertex(i, startPt, endPt);
                if (r.PerpDist <= maxSearchDist)
                    setVals.Add(r);
            }
        }

        /// <summary>
        /// The data points within limit (in plan) of the segment startPt-endPt whose foot lies on
        /// the segment.
        /// </summary>
        protected void InternalDistanceFromLineToVertex(T3DVector startPt, T3DVector endPt, double limit, out List<DistanceLineToVertexResultVal> setVals)
        {
            setVals = new List<DistanceLineToVertexResultVal>();
            for (int i = 0; i < _Pts.Count; i++)
            {
                DistanceLineToVertexResultVal r = LineToVertex(i, startPt, endPt);
                if (r.InsideSeg && r.PerpDist <= limit)
                    setVals.Add(r);
            }
        }

        /// <summary>
        /// The data points within limit (in plan) of the polyline, each measured to its nearest
        /// segment; DistAlongLine runs along the whole polyline.
        /// </summary>
        protected void InternalDistanceFromLineToVertex(List<T3DVector> pts, double limit, out List<DistanceLineToVertexResultVal> setVals)
        {
            setVals = new List<DistanceLineToVertexResultVal>();
            if (pts == null || pts.Count < 2)
                return;
            for (int i = 0; i < _Pts.Count; i++)
            {
                DistanceLineToVertexResultVal best = null;
                double along = 0.0;
                for (int s = 0; s + 1 < pts.Count; s++)
                {
                    DistanceLineToVertexResultVal r = LineToVertex(i, pts[s], pts[s + 1]);
                    double segLen = EVGeometricAlgor.Distance2D(pts[s], pts[s + 1]);
                    if (!r.InsideSeg)
                    {
                        // Beyond the ends the distance is to the nearer end point.
                        T3DVector end = r.DistAlongLine < 0.0 ? pts[s] : pts[s + 1];
                        r.PerpDist = EVGeometricAlgor.Distance2D(GetPt(i), end);
                    }
                    if (best == null || r.PerpDist < best.PerpDist)
                    {
                        r.DistAlongLine = along + Math.Max(0.0, Math.Min(segLen, r.DistAlongLine));
                        best = r;
                    }
                    along += segLen;
                }
                if (best != null && best.PerpDist <= limit)
                    setVals.Add(best);
            }
        }

        public virtual void DistanceFromLineToVertex(double maxSearchDist, T3DVector startPt, T3DVector endPt, out List<DistanceLineToVertexResultVal> setVals)
        {
            InternalDistanceFromLineToVertex(maxSearchDist, startPt, endPt, out setVals);
        }

        public virtual void DistanceFromLineToVertex(T3DVector startPt, T3DVector endPt, double limit, out List<DistanceLineToVertexResultVal> setVals)
        {
            InternalDistanceFromLineToVertex(startPt, endPt, limit, out setVals);
        }

        public virtual void DistanceFromLineToVertex(List<T3DVector> pts, double limit, out List<DistanceLineToVertexResultVal> setVals)
        {
            InternalDistanceFromLineToVertex(pts, limit, out setVals);
        }

        /// <summary>
        /// The 3D distance from p to the nearest point of the valid triangles within limit of it;
        /// -1, with nearPt a copy of p, when none is that close.
        /// </summary>
        protected double InternalClosestDistancePointToSurface(T3DVector p, double limit, out T3DVector nearPt)
        {
            nearPt = new T3DVector(p);
            double best = double.MaxValue;
            foreach (BaseTriangle tri in _Tri)
            {
                if (!tri.IsValid())
                    continue;
                T3DVector a = GetPt(tri.v[1]), b = GetPt(tri.v[2]), c = GetPt(tri.v[3]);
                if (p.X < Math.Min(a.X, Math.Min(b.X, c.X)) - limit || p.X > Math.Max(a.X, Math.Max(b.X, c.X)) + limit ||
                    p.Y < Math.Min(a.Y, Math.Min(b.Y, c.Y)) - limit || p.Y > Math.Max(a.Y, Math.Max(b.Y, c.Y)) + limit)
                    continue;
                T3DVector q = ClosestPointOnTriangle(p, a, b, c);
                double d = T3DVector.Distance3D(p, q);
                if (d <= limit && d < best)
                {
                    best = d;
                    nearPt = q;
                }
            }
            return best == double.MaxValue ? -1.0 : best;
        }

        /// <summary>
        /// The point of triangle abc nearest p (Ericson, Real-Time Collision Detection 5.1.5).
        /// </summary>
        private static T3DVector ClosestPointOnTriangle(T3DVector p, T3DVector a, T3DVector b, T3DVector c)
        {
            T3DVector ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab.DotProduct(ap), d2 = ac.DotProduct(ap);
            if (d1 <= 0 && d2 <= 0) return new T3DVector(a);
            T3DVector bp = p - b;
            double d3 = ab.DotProduct(bp), d4 = ac.DotProduct(bp);
            if (d3 >= 0 && d4 <= d3) return new T3DVector(b);
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + (d1 / (d1 - d3)) * ab;
            T3DVector cp = p - c;
            double d5 = ab.DotProduct(cp), d6 = ac.DotProduct(cp);
            if (d6 >= 0 && d5 <= d6) return new T3DVector(c);
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + (d2 / (d2 - d6)) * ac;
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + ((d4 - d3) / ((d4 - d3) + (d5 - d6))) * (c - b);
            double denom = 1.0 / (va + vb + vc);
            return a + (vb * denom) * ab + (vc * denom) * ac;
        }

        public virtual double ClosestDistancePointToSurface(T3DVector p, double limit, out T3DVector nearPt)
        {
            return InternalClosestDistancePointToSurface(p, limit, out nearPt);
        }
        #endregion


        #region Concave hull
        /// <summary>
        /// A concave outline of the points in plan: the points are triangulated, then outer
        /// triangles are removed while the edge they have on the outside is their longest edge and
        /// is longer than minEdge (minEdge &lt;= 0 means any length). A triangle whose inner corner
        /// is already on the outline is kept, so the outline stays one simple polygon. Returns the
        /// outline's points anticlockwise, or null for fewer than three points or no area.
        /// </summary>
        public static List<T3DVector> GetConcaveHull_LongestEdge(IEnumerable<T3DVector> points, double minEdge)
        {
            if (points == null)
                return null;
            List<T3DVector> pts = points.Select(p => new T3DVector(p)).ToList();
            if (pts.Count < 3)
                return null;
            EVDelaunay del = new EVDelaunay(pts, false);

            bool changed = true;
            while (changed)
            {
                changed = false;
                HashSet<int> onOutline = new HashSet<int>();
                foreach (BaseTriangle tri in del._Tri)
                {
                    if (!tri.IsValid())
                        continue;
                    for (int s = 1; s <= 3; s++)
                    {
                        int n = tri.e[s];
                        if (n < 0 || !del._Tri[n].IsValid())
                        {
                            onOutline.Add(tri.v[s]);
                            onOutline.Add(tri.v[EVDelStruct.Inc3[s]]);
                        }
                    }
                }
                foreach (BaseTriangle tri in del._Tri)
                {
                    if (!tri.IsValid())
                        continue;
                    int outside = 0, outsideSide = 0;
                    for (int s = 1; s <= 3; s++)
                    {
                        int n = tri.e[s];
                        if (n < 0 || !del._Tri[n].IsValid())
                        {
                            outside++;
                            outsideSide = s;
                        }
                    }
                    if (outside != 1)
                        continue;
                    int a = tri.v[outsideSide], b = tri.v[EVDelStruct.Inc3[outsideSide]], c = tri.v[EVDelStruct.Dec3[outsideSide]];
                    if (onOutline.Contains(c))
                        continue;
                    double lab = EVGeometricAlgor.Distance2D(del.GetPt(a), del.GetPt(b));
                    double lbc = EVGeometricAlgor.Distance2D(del.GetPt(b), del.GetPt(c));
                    double lca = EVGeometricAlgor.Distance2D(del.GetPt(c), del.GetPt(a));
                    if (lab >= lbc && lab >= lca && (minEdge <= 0 || lab > minEdge))
                    {
                        tri.Hide();
                        onOutline.Add(c);
                        changed = true;
                    }
                }
            }
            List<T3DVector> result = del.InternalGetBoundaryPoints();
            return result.Count >= 3 ? result : null;
        }
        #endregion


        #region IXmlSerializable
        public XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void ReadXml(XmlReader reader)
        {
            XmlExtendedReader r = reader as XmlExtendedReader;
            _Pts = (DelPointsArray)r.ReadObjectValue("Points");
            _Tri.Clear();
            r.ReadList("Triangles", _Tri);
            _Constraints.Clear();
            r.ReadList("Constraints", _Constraints);
            _TriLocSeed = r.ReadInt("TriLocSeed", 0);
            foreach (BaseTriangle tri in _Tri)
            {
                DelTriangle dt = tri as DelTriangle;
                if (dt != null)
                    dt.SetOwner(_Pts);
            }
            RebuildTriRef();
            _ConstraintEdges.Clear();
            foreach (DelConstraint c in _Constraints)
            {
                if (EdgeExists(c.v1, c.v2))
                    _ConstraintEdges.Add(EdgeKey(c.v1, c.v2));
            }
            AfterBuild();
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            XmlExtendedWriter w = writer as XmlExtendedWriter;
            w.WriteValue("Points", _Pts);
            w.WriteList("Triangles", _Tri);
            w.WriteList("Constraints", _Constraints);
            w.WriteValue("TriLocSeed", _TriLocSeed);
        }
        #endregion


        #region ICloneable
        public virtual object Clone()
        {
            EVDelaunay result = new EVDelaunay();
            result.AssignData(this, AssignDataType.NewObject);
            return result;
        }

        /// <summary>
        /// A deep copy: points, triangles (owned by the copied points), constraints, normals,
        /// contours and the calculated values.
        /// </summary>
        public virtual void AssignData(object anObj, AssignDataType assignType)
        {
            EVDelaunay other = anObj as EVDelaunay;
            if (other == null)
                throw new ArgumentException("Attempted AssignData from non EVDelaunay object");
            _Pts = (DelPointsArray)other._Pts.Clone();
            _Tri = new List<BaseTriangle>(other._Tri.Count);
            foreach (BaseTriangle tri in other._Tri)
            {
                BaseTriangle copy = (BaseTriangle)tri.Clone();
                DelTriangle dt = copy as DelTriangle;
                if (dt != null)
                    dt.SetOwner(_Pts);
                _Tri.Add(copy);
            }
            _TriRef = (DelTriRefArray)other._TriRef.Clone();
            _Constraints = other._Constraints.Select(c => (DelConstraint)c.Clone()).ToList();
            _ConstraintEdges = new HashSet<long>(other._ConstraintEdges);
            _Normals = other._Normals.Select(n => (PolarVector)n.Clone()).ToArray();
            _DataExtents = new T3DRectPrism();
            if (other._DataExtents.Valid)
            {
                _DataExtents.Include(new T3DVector(other._DataExtents.MinX, other._DataExtents.MinY, other._DataExtents.MinZ));
                _DataExtents.Include(new T3DVector(other._DataExtents.MaxX, other._DataExtents.MaxY, other._DataExtents.MaxZ));
            }
            _AverageWorldZ = other._AverageWorldZ;
            _AverageFrameZ = other._AverageFrameZ;
            _Contours = other._Contours.Select(c => (ContourPolyline)c.Clone()).ToList();
            _TriLocSeed = other._TriLocSeed;
        }
        #endregion
    }
}
