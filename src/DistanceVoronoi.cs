using Galmevo.EVLibrary.Clipper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galmevo.EVLibrary
{
    /* This class generates Voronoi diagram using the Delaunay triangulation as a base. Voronoi diagram is represented
     * by the T3DPolygon object contained in BHMarkoutPoint object. I didn't use standard "Voronoi polygon" algorihtm
     * using triangle circumcenters as their centers are not the proper "driven-to" points. The shooting engine considers
     * the center of the local gravity to be the driven-to point. These alrogithms differ only in areas close to the perimeter
     * and in other special case: for example two boreholes close to each other will have proper straight line boundary
     * between them.*/

    public class DistanceVoronoi : EVDelaunay
    {
        public DistanceVoronoi()
            : base()
        { }

        /*
         * The polyOffset here is not user-selectable, same value is calculated on the shooting side.
         * Shooting needs this offset also for CheckForHoleOverlaps. The value is NOT saved in the PAAX problem.
         */
        public DistanceVoronoi(IEnumerable<BHMarkoutPoint> points, double polygonOffset, double defaultZ, double searchRadius)
        {
            _SearchRadius = searchRadius;
            // Only the first offset polygon is used as the boundary. Any others are ignored.
            List<EVPolyline> boundsList = MakeBounds((IEnumerable<T3DVector>)points, polygonOffset, defaultZ);
            if (boundsList == null || boundsList.Count == 0)
            {
                Initialize(points);
                return;
            }
            // polygonOffset==0 means the boundaryPoly represents the data extents. No other data boundary is used.
            Initialize(points, boundsList[0].CoordsList.Select(p => new Tagged3DVector(p, DelPointID.Boundary)).ToList());
        }
        /*
         * The boundaryPoly drives the blast. A hole outside boundaryPoly doesn't belong to this blast.
         * The polyOffset here is typically a combination of default and auto-determined value as in CalcSearchRadiusAndPolyOffset().
         */
        public DistanceVoronoi(IEnumerable<BHMarkoutPoint> points, IEnumerable<Tagged3DVector> boundaryPoly, double searchRadius)
        {
            _SearchRadius = searchRadius;
            if (boundaryPoly == null || boundaryPoly.Count() == 0)
            {
                Initialize(points);
                return;
            }
            // polygonOffset==0 means the boundaryPoly represents the data extents. No other data boundary is used.
            Initialize(points, boundaryPoly);
        }

        /// <summary>
        /// The polyOffset here is not user-selectable, same value is calculated on the shooting side, and passed
        /// to DistanceVoronoi constructor.
        /// Shooting needs this offset also for CheckForHoleOverlaps. The value is NOT saved in the PAAX problem.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="polygonOffset"></param>
        /// <param name="defaultZ"></param>
        /// <returns></returns>
        public static List<EVPolyline> MakeBounds(IEnumerable<T3DVector> points, double polygonOffset, double defaultZ)
        {
            /* Make sure the polygonOffset==0, so the boundary is a concave hull of the points
             * plus addional offset backwards that is equal to the toe parameter.
             * We use own method of finding concave hull because the ConcaveHull from Maxima library
             * sometimes cannot handle holes that are too close to each other.
             */
            double drill0 = -1;
            // drill0 of -1 is passed straight to the hull routine.
            var hullPts = EVDelaunay.GetConcaveHull_LongestEdge(points, drill0);
            // A null return here makes both callers build without a boundary.
            if (hullPts == null) return null;
            if (polygonOffset == 0)
            {
                // boundc to points is the same as boundc to toesUpperPoly. We just need correct axis.
                return new List<EVPolyline>(new EVPolyline[] { new EVPolyline(true, hullPts) });
            }
            // A negative or positive polygonOffset shrinks or grows the hull. The offset can split
            // the hull into several polygons, and Z is then replaced by defaultZ.
            var clippedPolys = ClipperInterface.Offset(hullPts, true, polygonOffset, false);
            List<EVPolyline> boundList = new List<EVPolyline>();
            foreach (var poly in clippedPolys)
            {
                boundList.Add(new EVPolyline(true, poly.Select(x => new T3DVector(x.X, x.Y, defaultZ))));
            }
            return boundList;
        }
        public void CalcAllAreas()
        {
            for (int index = 0; index < _Pts.Count; index++)
            {
                CalcOneArea(index);
            }
        }
        public double GetArea(int anIndex)
        {
            // Throws if the index is not a BHMarkoutPoint. An area that fails to compute is
            // retried on every call.
            BHMarkoutPoint thePoint = _Pts.GetPt(anIndex) as BHMarkoutPoint;
            if (!thePoint.ValidSolution)
                CalcOneArea(anIndex);
            return thePoint.GetPolyArea;
        }
        public IEnumerable<T3DVector> GridOverData(double spacing)
        {
            // Repeated addition can drift, so MaxX or MaxY may be skipped by a rounding error. A
            // spacing of zero or less never ends.
            for (double x = this._DataExtents.MinX; x <= this._DataExtents.MaxX; x += spacing)
            {
                for (double y = this._DataExtents.MinY; y <= this._DataExtents.MaxY; y += spacing)
                {
                    // Data beyond outline would cause exceptions in Voronoi construction
                    // This will also truncate the GridOverData to the outline
                    T3DVector gridPoint = new T3DVector(x, y, 0);
                    if (!IsPointInsideBlastBounds(gridPoint))
                        continue;
                    yield return gridPoint;
                }
            }
        }

        #region Voronoi construction

        private void Initialize(IEnumerable<BHMarkoutPoint> points)
        {
            SetupSuperTriangles(GetExtents(points), 0.0);
            foreach (BHMarkoutPoint p in points)
            {
                int ti = 0;
                InsertPoint(p, out ti);
            }
            // The triangle reference array is sized to the final point count, which includes the
            // boundary vertices.
            _TriRef.FixArraySize(_Pts.Count);
            AfterBuild(false);
        }
        private void Initialize(IEnumerable<BHMarkoutPoint> points, IEnumerable<Tagged3DVector> boundaryPoly)
        {
            // This throws on null before the null checks below, so a null boundaryPoly never
            // reaches them.
            _BoundaryPoly = boundaryPoly.ToList();
            var exts = new T3DRectPrism();
            exts.Include((IEnumerable<T3DVector>)points);
            if (boundaryPoly != null) { exts.Include((IEnumerable<T3DVector>)boundaryPoly); }
            SetupSuperTriangles(exts, 0.0);
            foreach (BHMarkoutPoint p in points)
            {
                int ti = 0;
                InsertPoint(p, out ti);
            }
            // Boundary vertices are inserted after the holes, so hole indices match their input
            // order.
            if (boundaryPoly != null)
            {
                foreach (Tagged3DVector p in boundaryPoly)
                {
                    int ti = 0;
                    InsertPoint(p, out ti);
                }
            }
            _TriRef.FixArraySize(_Pts.Count);
            AfterBuild(false);
        }

        #endregion

        /// <summary>
        /// Returns the index of the blasthole responsible for p, or -1 when p is outside the bounds
        /// or no hole qualifies. Points inside a triangle take the nearest vertex. Points in
        /// invalid or edge positions only accept holes that pass Rule1 or Rule2 along the
        /// barycentric bearing.
        /// </summary>
        public virtual int IndexOfClosest(T3DVector p)
        {
            if (!IsPointInsideBlastBounds(p))
                return -1;
            #region Original
            int findResult;
            DelTriangle startTri;
            int index;
            findResult = TriLocP(p, out index, out startTri);
            if (findResult == -1) return -1;
            if (index == 2)
            {
                int result = FindIndexOfNearest(p, startTri);
                // A nearest vertex that is a boundary or helper point rather than a hole means p
                // belongs to no hole.
                if (GetPt(result).FieldID != DelPointID.Random) return -1;
                return result;
            }
            // p is outside the triangle, but inside the possible to drill area
            // This field is shared state read by Rule1, Rule2 and WithinOverBreak, so it must be
            // set before they run. Because of this, the method is not reentrant.
            _PutPointInAreaVec = new PolarVector();
            _PutPointInAreaVec.StartPt.AssignData(p);
            // The direction at p is a blend of the vertex bearings weighted by barycentric
            // coordinates.
            _PutPointInAreaVec.AssignFromAngles(this.BarycentricBearing(startTri, p), EVDelStruct.VECHORIZ, 1.0);
            if (!startTri.IsValid() && !WithinOverBreak(p)) return -1;
            List<int> vertices = GetNearestVertices(startTri.FirstValidVertex(), VertexIsClose, p, _SearchRadius);
            if (vertices == null) return -1;
            List<VertDist> goodList = new List<VertDist>();
            foreach (int i in vertices)
            {
                Tagged3DVector pt = GetPt(i);
                if (IsBlasthole(pt))
                {
                    if (Rule1(p, pt) || Rule2(p, pt))
                        goodList.Add(new VertDist(i, EVGeometricAlgor.Distance2D(pt, p)));
                }
            }
            return Nearest(goodList);
            #endregion
        }

        private bool VertexIsClose(T3DVector p, object data, double limit)
        {
            return EVGeometricAlgor.Distance2D(p, data as T3DVector) < limit;
        }


        protected bool PointInValidTri(T3DVector p1)
        {
            int result;
            DelTriangle startTri;
            int index;
            result = TriLocP(p1, out index, out startTri);
            if (result == -1) return false;
            // index 2 from TriLocP is treated as inside even when the triangle itself is not
            // valid.
            return startTri.IsValid() || index == 2;
        }

        protected bool IsBlasthole(Tagged3DVector p1)
        {
            return p1.FieldID == DelPointID.Random;
        }

        protected bool Rule1(T3DVector thePt, Tagged3DVector p1)
        {
            // True when the hole lies behind p relative to the bearing, meaning the dot product is
            // negative.
            return (p1.X - thePt.X) * _PutPointInAreaVec.a + (p1.Y - thePt.Y) * _PutPointInAreaVec.b < 0.0;
        }
        protected bool Rule2(T3DVector thePt, Tagged3DVector p1)
        {
            // True when p lies ahead of the point _BackBreak along the bearing from the hole,
            // which allows holes slightly ahead of p within the back break.
            return (thePt.X - p1.X + _PutPointInAreaVec.a * _BackBreak) * _PutPointInAreaVec.a +
                (thePt.Y - p1.Y + _PutPointInAreaVec.b * _BackBreak) * _PutPointInAreaVec.b > 0.0;
        }
        protected virtual bool IsPointInsideBlastBounds(T3DVector thePt)
        {
            if (_BoundaryPoly == null) return true;
            if (EVGeometricAlgor.Is2DPtInside(_BoundaryPoly.Cast<T3DVector>().ToList(), thePt, 1e-05))
                return true;
            return false;
        }

        protected bool WithinOverBreak(T3DVector thePt)
        {
            // Tests sideways on both sides by _SideBreak and forwards by _BackBreak. If any offset
            // point falls in a valid triangle, p counts as reachable.
            if (PointInValidTri(new T3DVector(thePt.X + (_SideBreak) * _PutPointInAreaVec.b, thePt.Y - (_SideBreak) * _PutPointInAreaVec.a, 0.0))) return true;
            if (PointInValidTri(new T3DVector(thePt.X - (_SideBreak) * _PutPointInAreaVec.b, thePt.Y + (_SideBreak) * _PutPointInAreaVec.a, 0.0))) return true;
            if (PointInValidTri(new T3DVector(thePt.X + (_BackBreak) * _PutPointInAreaVec.a, thePt.Y + (_BackBreak) * _PutPointInAreaVec.b, 0.0))) return true;
            return false;
        }

        /// <summary>
        /// Strict comparisons mean ties go to the earlier entry in the two-element and default
        /// cases.
        /// </summary>
        protected int Nearest(List<VertDist> vertices)
        {
            int numv = vertices.Count;
            switch (numv)
            {
                case 0: return -1;
                case 1: return vertices[0]._Vert;
                case 2: if (vertices[0]._Dist < vertices[1]._Dist)
                        return vertices[0]._Vert;
                    else
                        return vertices[1]._Vert;
                case 3:
                    if (vertices[0]._Dist < vertices[1]._Dist)
                    {
                        if (vertices[2]._Dist < vertices[0]._Dist) return vertices[2]._Vert;
                        else return vertices[0]._Vert;
                    }
                    else
                    {
                        if (vertices[2]._Dist < vertices[1]._Dist) return vertices[2]._Vert;
                        else return vertices[1]._Vert;
                    }
                default:
                    VertDist closest = vertices[0];
                    foreach (VertDist v in vertices) { if (v._Dist < closest._Dist) closest = v; }
                    return closest._Vert;
            }
        }

        #region LostAttempt
        protected bool CalcOneArea(int vertexIndex)
        {
            Tagged3DVector v1 = _Pts.GetPt(vertexIndex);
            // Only blasthole points get a region. Boundary vertices and the super-triangle
            // vertices return false.
            if (!(v1 is BHMarkoutPoint) || v1.FieldID != DelPointID.Random) return false;
            BHMarkoutPoint theVertex = v1 as BHMarkoutPoint;

            // Any exception from the edge search, such as the iteration limit, clears the partial
            // polygon and reports false instead of leaving half an outline on the point.
            try
            {
                theVertex.StartPoly(true);
                // Stack of 3 points enough to find the edge
                Stack<CalcOne> stack = new Stack<CalcOne>();
                // Using the default back break is OK, the idea is to force the area search in the direction of decreasing Y
                double currentBackBreak = _BackBreak;
                // pt0 to the W
                T3DVector firstEdgePoint = CalcOneArea_FindEdge(theVertex, vertexIndex, 0.0, ref currentBackBreak);
                // The first bearing is just under 2π, not 0, so the pair with the closing 0.0
                // entry spans nearly a full turn and gets bisected. After the loop finishes, the
                // ring closes back to firstEdgePoint.
                stack.Push(new CalcOne(firstEdgePoint, 6.2731853071795864));

                // pt1 to the W+120
                T3DVector anEdgePoint = CalcOneArea_FindEdge(theVertex, vertexIndex, Math.PI * 4.0 / 3.0, ref currentBackBreak);
                stack.Push(new CalcOne(anEdgePoint, Math.PI * 4.0 / 3.0));

                // pt2 to the W+240
                anEdgePoint = CalcOneArea_FindEdge(theVertex, vertexIndex, Math.PI * 2.0 / 3.0, ref currentBackBreak);
                stack.Push(new CalcOne(anEdgePoint, Math.PI * 2.0 / 3.0));

                // pt3 is a duplicate of pt0
                stack.Push(new CalcOne(firstEdgePoint.Clone() as T3DVector, 0.0));
                // The stack holds edge points ordered by bearing. The loop pops the top point and
                // compares it with the next one. If their bearings differ by BEARING_TOL or more
                // and the midpoint probe adds a new corner, it pushes the probe and then the
                // popped point back, so that gap is bisected again. It stops when only the last
                // entry is left.
                while (stack.Count > 1)
                {
                    CalcOne pt0 = stack.Pop();
                    CalcOne pt1 = stack.Peek();
                    if (Math.Abs(pt0._Bearing - pt1._Bearing) < BEARING_TOL)
                        continue;
                    double midBearing = (pt0._Bearing + pt1._Bearing) / 2.0;
                    anEdgePoint = CalcOneArea_FindEdge(theVertex, vertexIndex, midBearing, ref currentBackBreak);
                    // If the new edge point lies within DIST_TOL of the midpoint of its
                    // neighbours, the boundary is straight there, so the gap is dropped without
                    // refining further.
                    if (CalcOneArea_CoLinear(pt0._Point, pt1._Point, anEdgePoint))
                        continue; // we probably reached an internal edge, which was not visible by this vertex
                    stack.Push(new CalcOne(anEdgePoint, midBearing));
                    stack.Push(pt0);
                }

                theVertex.Solve();
                return true;
            }
            catch (Exception)
            {
                theVertex.ClearPolygon();
                return false;
            }
        }

        protected double BarycentricBearing(DelTriangle aTri, T3DVector aPt)
        {
            double x = 0;
            double y = 0;
            double[] lambda = new double[3];

            // coords should always stay positive, since we are using Voronoi polygons, instead of circumcenters
            aTri.CalcBarycentricCoords(aPt, out lambda[0], out lambda[1], out lambda[2]);
            for (int i = 0; i < 3; i++)
            {
                // GetP is 1-based while lambda is 0-based. Only hole vertices contribute, so the
                // blend ignores boundary points.
                BHMarkoutPoint v1 = aTri.GetP(i + 1) as BHMarkoutPoint;
                if (v1 != null && v1.FieldID == DelPointID.Random)
                {
                    x += Math.Sin(v1.Bearing) * lambda[i];
                    y += Math.Cos(v1.Bearing) * lambda[i];
                }
            }
            bool noBearing;
            double theBearing = EVDelStruct.CalcBrg(x, y, out noBearing);

            // When the summed vector is too short to have a bearing, the bearing falls back to 0.
            return noBearing == true ? 0.0 : theBearing;
        }
        /// <summary>
        /// Finds the distance along the bearing where the closest hole stops being vertexIndex. The
        /// search grows outward by doubling from seed, then narrows by bisection to DIST_TOL. seed
        /// is updated so the next bearing starts near the last edge distance. Example: seed 0.5
        /// gives probes at 0.5, 1, 2, 4; if 4 lands on another hole, bisection then runs on the
        /// range [2, 4].
        /// </summary>
        protected T3DVector CalcOneArea_FindEdge(BHMarkoutPoint TheVertex, int vertexIndex, double bearing, ref double seed)
        {
            int maxIterations = 20;

            PolarVector vec = new PolarVector(bearing, EVDelStruct.VECHORIZ, 1.0);
            T3DVector unitDirectionVec = new T3DVector(vec.a, vec.b, 0.0);
            int i = 0;
            double closeEnough = 0.0;
            double backUp = seed;
            T3DVector test = TheVertex + backUp * unitDirectionVec;
            // IndexOfClosest returns -1 outside the blast bounds, so the boundary limits the
            // region in the same way a neighbouring hole does.
            while (IndexOfClosest(test) == vertexIndex)
            {
                closeEnough = backUp;
                backUp *= 2.0;
                test = TheVertex + backUp * unitDirectionVec;
                // Doubling is capped at 20 steps, so an unbounded direction throws instead of
                // looping forever.
                if (++i > maxIterations) throw new Exception(Galmevo.EVLibrary.Properties.strResources.stBHDelaunayTooManyIterations);
            }
            // OK, now we know the range
            i = 0;
            // Binary search the edge data
            while (backUp - closeEnough > DIST_TOL)
            {
                test = TheVertex + ((closeEnough + backUp) / 2.0) * unitDirectionVec;
                if (IndexOfClosest(test) == vertexIndex)
                {
                    closeEnough = (closeEnough + backUp) / 2.0;
                }
                else
            {
                    backUp = (closeEnough + backUp) / 2.0;
                }
                // Bisection is capped at 20 halvings too. From a 2^20·seed range this still ends
                // above DIST_TOL only if the range was very large.
                if (++i > maxIterations) throw new Exception(Galmevo.EVLibrary.Properties.strResources.stBHDelaunayTooManyIterations);
            }
            // The final probe is recorded as a polygon corner even when it lies just past the
            // edge. Its error is at most DIST_TOL.
            TheVertex.AddPolyArea(test);
            seed = backUp;
            return test;
        }
        private double Sqr(double a)
        {
            return a * a;
        }
        protected bool CalcOneArea_CoLinear(T3DVector p0, T3DVector p1, T3DVector p2)
        {
            // Checks to see if p2 is close to the midpoint of p0p1
            double cx = (p0.X + p1.X) / 2;
            double cy = (p0.Y + p1.Y) / 2;
            return (Sqr(p2.X - cx) + Sqr(p2.Y - cy)) < SQR_DIST_TOL;
        }
        #endregion LostAttempt

        #region Privates
        protected static readonly double DIST_TOL = 0.1;
        protected static readonly double SQR_DIST_TOL = DIST_TOL * DIST_TOL;
        protected PolarVector _PutPointInAreaVec;

        /// <summary>
        /// 5 degrees. Gaps between bearings narrower than this are not bisected further.
        /// </summary>
        protected static readonly double BEARING_TOL = 5 * Math.PI / 180;
        private List<Tagged3DVector> _BoundaryPoly;
        readonly double _SearchRadius;
        protected double _SideBreak = 0.5;
        protected double _BackBreak = 0.5;

        protected class VertDist
        {
            public int _Vert;
            public double _Dist;
            public VertDist(int vert, double dist) { _Vert = vert; _Dist = dist; }
        }
        protected class CalcOne
        {
            public T3DVector _Point;
            public double _Bearing;
            public CalcOne(T3DVector p, double bearing) { _Point = p; _Bearing = bearing; }
            public override string ToString()
            {
                return _Point.ToString() + " bearing=" + _Bearing.ToString("f2");
            }
        }
        #endregion Privates
    }
}
