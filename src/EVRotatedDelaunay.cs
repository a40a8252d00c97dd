/*
 * Builds and queries a Delaunay surface in a rotated frame rather than in plain world coordinates.
 * Every input point, constraint vertex and query is first mapped through a T3DTransform. The base
 * EVDelaunay machinery then triangulates and searches in that frame, and results are mapped back
 * with the inverse before they are returned. The transform must be set before any point is
 * inserted, because the overridden extents, triangle factory and insert calls all read it. The
 * file also holds a set of small notification message classes and a selection struct that carry
 * data between parts of the application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK;
using System.Xml;
using System.Xml.Serialization;
using Galmevo.Utils.IO;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Clipper;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary
{
    public class EVRotatedDelaunay : EVDelaunay
    {
        #region Members
        /// <summary>
        /// The frame used for every stored point: _Pts holds transformed coordinates, and world
        /// values are recovered with its inverse. It stays null after the parameterless constructor
        /// until AssignData or ReadXml sets it.
        /// </summary>
        private T3DTransform _Transform;

        /// <summary>
        /// Read-only access to the frame. The instance is shared, not copied, so callers that
        /// change it also change how this surface maps its points.
        /// </summary>
        public T3DTransform Transformer
        {
            get { return _Transform; }
        }
        #endregion


        #region Constructors

        /// <summary>
        /// Leaves the transform null, so AfterBuild does nothing until Clone's AssignData or
        /// ReadXml supplies a frame.
        /// </summary>
        public EVRotatedDelaunay()
            : base()
        {
        }

        /// <summary>
        /// Builds the surface with a caller-supplied frame. When a boundary is given, the points
        /// are filtered by a 2D inside test on their world coordinates. Constraints are then
        /// inserted and clipped to that boundary. ReadyToUse is called before any Transform call,
        /// because GetExtents and InsertPoint both depend on it.
        /// </summary>
        public EVRotatedDelaunay(T3DTransform transform, List<T3DVector> points, List<PolylineClass> constraints, PolylineClass boundary, double accuracy)
        {
            _Transform = transform;
            _Transform.ReadyToUse();
            
            if (boundary != null)
            {
                List<T3DVector> pts = new List<T3DVector>();
                foreach (T3DVector pt in points)
                {
                    if (boundary.Is2DPointInside(pt, EVDelStruct.ISPOINTINSIDE_TOLERANCE))
                        pts.Add(pt);
                }
                // The extents include the constraint vertices as well as the kept points, so the
                // super triangles also enclose the vertices that CreateConstraints inserts later.
                SetupSuperTriangles(GetExtents(pts, constraints), 0.0);
                foreach (T3DVector pt in pts)
                {
                    int index;
                    // The insert index is not used here; only CreateConstraints needs the index
                    // that InsertPoint reports.
                    InsertPoint(new Tagged3DVector(Transform(pt), DelPointID.Random), out index);
                }
            }
            else
            {
                SetupSuperTriangles(GetExtents(points, constraints), 0.0);
                foreach (T3DVector pt in points)
                {
                    int index;
                    InsertPoint(new Tagged3DVector(Transform(pt), DelPointID.Random), out index);
                }
            }

            if (constraints != null)
            {
                CreateConstraints(constraints, boundary);
                // The second argument grows with the number of constraints: 4 constraint polylines
                // pass 200.
                CheckConstraints(accuracy, constraints.Count * 50);
            }
            // Sized after every point and constraint vertex has been inserted, so it matches the
            // final point count.
            _TriRef.FixArraySize(_Pts.Count);
            AfterBuild();
        }

        /// <summary>
        /// Same build as the boundary-aware constructor without point filtering or clipping. The
        /// sequence is materialised once for the extents and enumerated again for insertion, so it
        /// must yield the same points both times.
        /// </summary>
        public EVRotatedDelaunay(T3DTransform transform, IEnumerable<T3DVector> points, List<PolylineClass> constraints, double accuracy)
        {
            _Transform = transform;
            _Transform.ReadyToUse();

            SetupSuperTriangles(GetExtents(points.ToList(), constraints), 0.0);
            foreach (T3DVector pt in points)
            {
                int index;
                InsertPoint(new Tagged3DVector(Transform(pt), DelPointID.Random), out index);
            }

            if (constraints != null)
            {
                CreateConstraints(constraints, null);
                CheckConstraints(accuracy, constraints.Count * 50);
            }
            _TriRef.FixArraySize(_Pts.Count);
            AfterBuild();
        }

        /// <summary>
        /// Builds a frame that looks from eyePosition toward centreView with the given up vector.
        /// calcContours lets callers skip the default contour pass in AfterBuild.
        /// </summary>
        public EVRotatedDelaunay(List<T3DVector> points, T3DVector eyePosition, T3DVector centreView, T3DVector upVector, bool calcContours = true)
        {
            _Transform = new T3DTransform(eyePosition, centreView, upVector);
            _Transform.ReadyToUse();

            SetupSuperTriangles(GetExtents(points), 0.0);
            for (int i = 0; i < points.Count; ++i)
            {
                int index;
                InsertPoint(new Tagged3DVector(Transform(points[i]), DelPointID.Random), out index);
            }

            _TriRef.FixArraySize(_Pts.Count);
            AfterBuild(calcContours);
        }


        /// <summary>
        /// The best-fit frame is set first because GetExtents and Transform read _Transform.
        /// closestDistance is handed to the InsertPoint overload that takes a distance.
        /// </summary>
        public EVRotatedDelaunay(List<T3DVector> points, double closestDistance)
        {
            SetBestFitTransform(points);

            SetupSuperTriangles(GetExtents(points), 0.0);
            for (int i = 0; i < points.Count; ++i)
            {
                int index;
                InsertPoint(new Tagged3DVector(Transform(points[i]), DelPointID.Random), closestDistance, out index);
            }

            _TriRef.FixArraySize(_Pts.Count);
            AfterBuild();
        }


        /// <summary>
        /// Triangulates the points in a frame the caller has already chosen, with no constraints.
        /// </summary>
        public EVRotatedDelaunay(T3DTransform transform, List<T3DVector> points)
        {
            _Transform = transform;
            _Transform.ReadyToUse();

            SetupSuperTriangles(GetExtents(points), 0.0);
            for (int i = 0; i < points.Count; ++i)
            {
                int index;
                InsertPoint(new Tagged3DVector(Transform(points[i]), DelPointID.Random), out index);
            }

            _TriRef.FixArraySize(_Pts.Count);
            AfterBuild();
        }


        /// <summary>
        /// Collects the world coordinates of every point of another surface and rebuilds them in a
        /// best-fit frame, with no constraints and an accuracy of 0.1.
        /// </summary>
        public static EVRotatedDelaunay FromDelaunay(EVDelaunay delaunay)
        {
            List<T3DVector> pts = new List<T3DVector>();
            for (int i = 0; i < delaunay.NumPoints; i++)
                pts.Add(delaunay.GetWorldPoint(i));
            return FromBestFitTransform(pts, null, 0.1);
        }


        /// <summary>
        /// The plane fit uses both the points and all constraint vertices, but only the original
        /// points are passed to the constructor. The constraints go in separately there and are not
        /// clipped, because the boundary is null.
        /// </summary>
        public static EVRotatedDelaunay FromBestFitTransform(List<T3DVector> points, List<PolylineClass> constraints, double accuracy)
        {
            List<T3DVector> pts = new List<T3DVector>();
            foreach (T3DVector pt in points)
            {
                pts.Add(pt);
            }
            if (constraints != null)
            {
                foreach (PolylineClass pl in constraints)
                {
                    foreach (T3DVector pt in pl.CoordsList)
                    {
                        pts.Add(pt);
                    }
                }
            }
            T3DTransform bestFit = GetBestFitTransform(pts);

            return new EVRotatedDelaunay(bestFit, points, constraints, null, accuracy);
        }

        /// <summary>
        /// Filters points against the boundary in one of two ways. PlanView tests world XY
        /// positions against the world boundary. ViewPoint transforms the boundary and each point
        /// into the view frame and tests them there. Any other filter value keeps every point.
        /// After the build, each valid triangle whose midpoint lies outside the boundary, tested in
        /// the same space as the filter, is hidden.
        /// </summary>
        public static EVRotatedDelaunay FromViewPoint(List<T3DVector> points, List<PolylineClass> constraints, PolylineClass boundary, double accuracy,
            T3DVector eyePosition, T3DVector centreView, T3DVector upVector, PointFilter pointFilter)
        {
            T3DTransform transform = new T3DTransform(eyePosition, centreView, upVector);
            transform.ReadyToUse();
            IEnumerable<T3DVector> selectPoints = points;
            // transBoundary starts as the world boundary and is replaced by its transformed copy
            // only in the ViewPoint case. The second switch relies on that for the clipper.
            List<T3DVector> transBoundary = (boundary == null) ? null : boundary.CoordsList;
            if (boundary != null)
            {
                switch (pointFilter)
                {
                    case PointFilter.PlanView:
                        selectPoints = points.Where(x => boundary.Is2DPointInside(x, EVDelStruct.ISPOINTINSIDE_TOLERANCE)).ToList();
                        break;
                    case PointFilter.ViewPoint:
                        transBoundary = boundary.CoordsList.Select(x => transform.Transform(x)).ToList();
                        selectPoints = points.Where(x => EVGeometricAlgor.Is2DPtInside(transBoundary, transform.Transform(x), EVDelStruct.ISPOINTINSIDE_TOLERANCE)).ToList();
                        break;
                    
                }
            }
            // The boundary is not passed to the constructor, so constraints are inserted
            // unclipped; the boundary only acts through the point filter and the triangle hiding
            // below.
            EVRotatedDelaunay newDel = new EVRotatedDelaunay(transform, selectPoints, constraints, accuracy);
            newDel.HideTriangles();
            if (boundary != null)
            {
                switch (pointFilter)
                {
                    case PointFilter.PlanView:
                        ClipperPointInPolygon clipper = new ClipperPointInPolygon(boundary.CoordsList);
                        foreach (DelTriangle tri in newDel.Triangles.OfType<DelTriangle>())
                        {
                            // Triangle midpoints are in the transformed frame, so for the
                            // plan-view test they are mapped back to world before being compared
                            // with the world boundary.
                            if (tri.IsValid() && !clipper.PointInPolygon(newDel.InvTransform(tri.MidPt)))
                                tri.Hide();
                        }
                        break;
                    case PointFilter.ViewPoint:
                        clipper = new ClipperPointInPolygon(transBoundary);
                        foreach (DelTriangle tri in newDel.Triangles.OfType<DelTriangle>())
                        {
                            // In the ViewPoint case the boundary was already transformed, so the
                            // midpoint is compared directly.
                            if (tri.IsValid() && !clipper.PointInPolygon(tri.MidPt))
                                tri.Hide();
                        }
                        break;

                }
            }
            return newDel;
        }

        #endregion


        /// <summary>
        /// Returns early while no transform is set. Otherwise it recomputes normals, optional
        /// default contours, the average Z and the data extents. Every builder and ReadXml calls it
        /// last, after all points are in place.
        /// </summary>
        protected override void AfterBuild(bool calcContours = true)
        {
            if (_Transform == null)
                return;

            SetupNormals();
            if (calcContours)
            {
                CalcDefaultContours(false);
            }
            CalcAverageZ();
            CalcDataExtents();
        }


        #region calcs
        /// <summary>
        /// Plain volume is refused on the rotated surface; CalcRawVolume and CalcVolumeInBoundary
        /// give the supported alternatives.
        /// </summary>
        public override double CalcVolume(double ARef)
        {
            throw new ERotatedDelaunayInvalidMethod("CalcVolume");
        }


        /// <summary>
        /// Runs the base volume computation on the stored triangulation, whose points are held in
        /// the transformed frame.
        /// </summary>
        public double CalcRawVolume(double aRef)
        {
            return base.CalcVolume(aRef);
        }


        public override double CalcRawVolumeAboveY(double aRef, double yCutoff)
        {
            return base.CalcRawVolumeAboveY(aRef, yCutoff);
        }


        /// <summary>
        /// Valid indices run from 0 to _Pts.Count - 1. The stored normal is in the transformed
        /// frame and is mapped back to world before it is returned. Out-of-range indices give
        /// FAILED with a null vector.
        /// </summary>
        public override int AveNormalOffVertex(int vertexIndex, out PolarVector Vec)
        {
            if (vertexIndex >= 0 && vertexIndex < _Pts.Count)
            {
                Vec = InvTransform(_Normals[vertexIndex]);
                return OK;
            }
            
            Vec = null;
            return FAILED;
        }


        /// <summary>
        /// A lazy sequence. Each point is copied by the Tagged3DVector overload of InvTransform, so
        /// the stored points are never changed.
        /// </summary>
        public override IEnumerable<Tagged3DVector> WorldPoints()
        {
            foreach (Tagged3DVector pt in _Pts.DataPoints())
                yield return InvTransform(pt);
        }

        public override T3DVector GetWorldPoint(int pointIndex)
        {
            return InvTransform(_Pts.GetPt(pointIndex));
        }
        #endregion


        #region Basic
        /// <summary>
        /// All three overloads map points into the transformed frame before growing the box, so the
        /// extents, and the super triangles built from them, match the coordinates the
        /// triangulation actually stores.
        /// </summary>
        protected override T3DRectPrism GetExtents(IEnumerable<T3DVector> points)
        {
            T3DRectPrism retVal = new T3DRectPrism();
            foreach (T3DVector p in points)
            {
                retVal.Include(Transform(p));
            }

            return retVal;
        }

        protected override T3DRectPrism GetExtents(IEnumerable<Tagged3DVector> points)
        {
            T3DRectPrism retVal = new T3DRectPrism();
            foreach (T3DVector p in points)
            {
                retVal.Include(Transform(p));
            }

            return retVal;
        }

        /// <summary>
        /// Constraint vertices are included so their later insertion stays inside the super
        /// triangles. A null constraint list adds nothing.
        /// </summary>
        protected override T3DRectPrism GetExtents(List<T3DVector> points, List<PolylineClass> constraints)
        {
            T3DRectPrism retVal = new T3DRectPrism();
            foreach (T3DVector p in points)
            {
                retVal.Include(Transform(p));
            }
            if (constraints != null)
            {
                foreach (PolylineClass pl in constraints)
                {
                    foreach (T3DVector p in pl.CoordsList)
                    {
                        retVal.Include(Transform(p));
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Every triangle made by the base code is a WorldTriangle that knows its point owner and
        /// this frame. That is what lets it report world values such as WorldMinZ and WorldMaxZ for
        /// contouring.
        /// </summary>
        protected override BaseTriangle InitTri(int v1, int v2, int v3, int e1, int e2, int e3)
        {
            WorldTriangle t = new WorldTriangle();
            t.AssignValues(v1, v2, v3, e1, e2, e3, DelTriangle.STATE_DEFAULT);
            t.SetOwner(_Pts);
            t.SetTransform(_Transform);
            return t;
        }
        #endregion


        #region File IO

        /// <summary>
        /// Reads the base data first and the transform second, which matches the order WriteXml
        /// uses. Triangles loaded as a plain type are rebuilt as WorldTriangle with the same vertex
        /// and edge references. Every triangle is then given the loaded frame before AfterBuild
        /// recomputes the derived data.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);
            XmlExtendedReader extReader = reader as XmlExtendedReader;
            // The reader is cast to XmlExtendedReader, so only readers of that type can load this
            // object.
            _Transform = (T3DTransform)extReader.ReadObjectValue("Transform");
            for (int i = 0; i < _Tri.Count; ++i)
            {
                if (_Tri[i] is WorldTriangle)
                {
                    (_Tri[i] as WorldTriangle).SetTransform(_Transform);
                }
                else
                {
                    BaseTriangle oldTri = _Tri[i];
                    // The replacement gets STATE_DEFAULT from InitTri, so any state the loaded
                    // triangle had is not carried over.
                    _Tri[i] = InitTri(oldTri.GetV(1), oldTri.GetV(2), oldTri.GetV(3), oldTri.GetE(1), oldTri.GetE(2), oldTri.GetE(3));
                    (_Tri[i] as WorldTriangle).SetTransform(_Transform);
                }
            }
            AfterBuild();
        }

        /// <summary>
        /// The transform is written after the base data so ReadXml can read it back in the same
        /// order.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter extWriter = writer as XmlExtendedWriter;
            extWriter.WriteValue("Transform", _Transform);
        }

        #endregion


        #region Contouring

        /// <summary>
        /// Adds the index into _Tri of each valid triangle whose world Z range strictly straddles
        /// Level. For a triangle spanning 10 to 20, level 15 selects it, but level 10 or 20 does
        /// not.
        /// </summary>
        protected override void CalcContours_FillSource(List<int> Source, double Level)
        {
            for (int i = 0; i < _Tri.Count; ++i)
            {
                WorldTriangle tri = _Tri[i] as WorldTriangle;
                if (tri != null && tri.IsValid() && tri.WorldMinZ < Level && tri.WorldMaxZ > Level)
                {
                    Source.Add(i);

                }
            }
        }

        /// <summary>
        /// The vector goes into the frame, the intercept is found there, and the hit is mapped back
        /// to world; a miss returns null.
        /// </summary>
        public override T3DVector FindPlaneInterceptPoint(PolarVector vec)
        {
            PolarVector vp = Transform(vec);
            T3DVector retVal = InternalFindPlaneInterceptPoint(vp);
            if (retVal != null)
                return InvTransform(retVal);
            else
                return null;
        }

        /// <summary>
        /// Delegates to CalcElevationSpecial, which writes the fitted Z into p and keeps lastTri as
        /// the search seed.
        /// </summary>
        public override bool FitBestElevation(T3DVector p, double radius, int degree, bool Weighted, bool UseLocalOnly,
                                    ref int lastTri)
        {
            if (CalcElevationSpecial(p, ref lastTri))
                return true;
            return false;
        }


        /// <summary>
        /// The caller's point is overwritten through AssignData with the world form of the fitted
        /// point; the return code comes from FitLocalElevation unchanged.
        /// </summary>
        public override int FitLocalElevationWorld(T3DVector NewPt, double Radius, int Degree, bool Weighted, bool UseLocalOnly)
        {
            T3DVector p = Transform(NewPt);
            int retVal = FitLocalElevation(p, Radius, Degree, Weighted, UseLocalOnly);
            NewPt.AssignData(InvTransform(p));
            return retVal;
        }

        /// <summary>
        /// Gets the boundary in the transformed frame and returns a new list of the same points in
        /// world coordinates.
        /// </summary>
        public override List<T3DVector> GetBoundaryPoints()
        {
            List<T3DVector> srcPoints = InternalGetBoundaryPoints();
            List<T3DVector> retVal = new List<T3DVector>();
            foreach (T3DVector pt in srcPoints)
            {
                retVal.Add(InvTransform(pt));
            }
            return retVal;
        }

        #endregion


        #region ClickOps

        /// <summary>
        /// Posts a create-entity notification for a new point at p on layer 16.
        /// </summary>
        private void BroadcastPoint(T3DVector p)
        {
            PointClass newPlot = new PointClass();
            newPlot.Coords.AssignData(p);
            NotificationMgr.PostNotification(new NotificationCreateEntity(newPlot, 16));
        }

        #endregion


        #region CrossSection

        /// <summary>
        /// Works entirely in the transformed frame, so bearing is measured there, and walks in
        /// steps of 0.1. It first seeks a valid start point at P1 itself, then along the bearing,
        /// then against it, stopping each walk when TriLocP leaves the triangulation. From the
        /// start point it collects elevations forward, then backward by prepending. The list
        /// therefore runs from the far backward end to the far forward end, in world coordinates.
        /// It is null when no valid start exists.
        /// </summary>
        public override void CreateSection(T3DVector P1, double bearing, out List<T3DVector> resultCol)
        {
            T3DVector p1 = Transform(P1);
            double step = 0.1;
            int Tri1 = 0;
            // The search begins from triangle 0, and that seed is reset on every call.
            SetTriLocSeed(Tri1);

            // first try Elevation for the p1 point directly
            bool found;
            int vertRef;
            DelTriangle tVec;
            T3DVector p2 = new T3DVector(p1);
            // p2 is a copy, so P1 is never modified. When this succeeds, p2 already carries its
            // surface Z.
            found = CalcElevationLocal(p2, ref Tri1);
            if (!found)
            {
                // then try forward bearing
                PolarVector Vec = new PolarVector(p1, bearing, VECHORIZ, step);
                do
                {
                    p2 = Vec.EndPoint();
                    Tri1 = TriLocP(p2, out vertRef, out tVec);
                    // -1 means the step left the triangulation, so further steps in this direction
                    // cannot reach coverage.
                    if (Tri1 == -1)
                        break;
                    if (tVec.IsValid())
                        found = true;
                    Vec.Length += step;
                } while (!found);
            }

            // then try backward bearing
            if (!found)
            {
                PolarVector Vec = new PolarVector(p1, bearing + Math.PI, VECHORIZ, step);
                do
                {
                    p2 = Vec.EndPoint();
                    Tri1 = TriLocP(p2, out vertRef, out tVec);
                    if (Tri1 == -1)
                        break;
                    if (tVec.IsValid())
                        found = true;
                    Vec.Length += step;
                } while (!found);
            }

            // failed, don't know where else to go
            if (!found)
            {
                resultCol = null;
                return;
            }

            // otherwise expand outwards until we reach the end of the elevation coverage
            resultCol = new List<T3DVector>();
            CalcElevationLocal(p2, ref Tri1);   // a point found by the walks still has P1's Z
            resultCol.Add(InvTransform(p2));
            // Forward steps from the start point continue until CalcElevationLocal fails. Tri1 is
            // passed by ref, so each search starts where the last one ended.
            PolarVector vec2 = new PolarVector(p2, bearing, VECHORIZ, step);
            do
            {
                p2 = vec2.EndPoint();

                found = CalcElevationLocal(p2, ref Tri1);
                if (found)
                {
                    resultCol.Add(InvTransform(p2));
                    vec2.Length += step;
                }
            } while (found);

            // The backward walk starts from the first point found.
            vec2 = new PolarVector(vec2.StartPt, bearing + Math.PI, VECHORIZ, step);
            do
            {
                p2 = vec2.EndPoint();

                found = CalcElevationLocal(p2, ref Tri1);
                if (found)
                {
                    resultCol.Insert(0, InvTransform(p2));
                    vec2.Length += step;
                }
            } while (found);
        }


        /// <summary>
        /// Two-point sections are refused on the rotated surface.
        /// </summary>
        public override void CreateSection(T3DVector P1, T3DVector P2, out List<T3DVector> resultCol)
        {
            throw new ERotatedDelaunayInvalidMethod("public override void CreateSection( T3DVector P1, T3DVector P2, out List<T3DVector> resultCol )");
        }

        /// <summary>
        /// Samples the surface under the polyline at each vertex and every 5 units along each
        /// segment, in world distance. A 12-unit segment is sampled at its start, 5 and 10. An open
        /// polyline of 3 points walks 2 segments and then adds the last vertex separately. A closed
        /// one walks 3 segments, the last wrapping from poly[2] to poly[0]. Points with no
        /// intercept are skipped, so the result can be shorter than the sample count.
        /// </summary>
        public override void CreatePolySegment(List<T3DVector> poly, out List<T3DVector> resultCol, bool closePoly)
        {
            resultCol = new List<T3DVector>();
            int count = closePoly ? poly.Count : poly.Count - 1;
            int triFound = 0;
            T3DVector intP;
            // A single vector is reused for every sample; only its start is moved, and it is
            // transformed afresh each time.
            PolarVector Vec = new PolarVector(0, VECHORIZ + Math.PI / 2, 1.0);
            for (int i = 0; i < count; ++i)
            {
                T3DVector pA = poly[i];
                T3DVector pB = poly[(i + 1) % poly.Count];

                // intersect pA first;
                Vec.AssignStart(pA);
                // forwardOnly is false, so a hit on either side of the start point counts.
                // triFound carries the last found triangle into the next search.
                if (InternalFindLineIntercept(Transform(Vec), false, out intP, ref triFound) == OK)
                    resultCol.Add(InvTransform(intP));
                for (double dist = 5; dist < T3DVector.Distance3D(pA, pB); dist += 5)
                {
                    Vec.AssignStart(T3DVector.FindIntermediateAtStep(pA, pB, dist));
                    if (InternalFindLineIntercept(Transform(Vec), false, out intP, ref triFound) == OK)
                        resultCol.Add(InvTransform(intP));
                }
            }

            if (!closePoly)
            {
                Vec.AssignStart(poly[poly.Count - 1]);
                if (InternalFindLineIntercept(Transform(Vec), false, out intP, ref triFound) == OK)
                    resultCol.Add(InvTransform(intP));
            }
        }

        /// <summary>
        /// On success the hit is returned in world coordinates; any other code leaves intP null.
        /// </summary>
        public override int FindLineIntercept(PolarVector Vec, bool forwardOnly, out T3DVector intP, ref int triFound)
        {
            PolarVector vp = Transform(Vec);
            T3DVector ip;
            int retVal = InternalFindLineIntercept(vp, forwardOnly, out ip, ref triFound);
            if (retVal == EVUtils.Constants.OK)
                intP = InvTransform(ip);
            else
                intP = null;
            return retVal;
        }

        /// <summary>
        /// On failure resultCol is null, unlike CreateProfileSegmentNew, which returns an empty
        /// list.
        /// </summary>
        public override int FindPlaneIntercept(PolarVector vec, out List<T3DVector> resultCol)
        {
            PolarVector vp = Transform(vec);
            List<T3DVector> worldResultCol;
            int retVal = InternalFindPlaneIntercept(vp, out worldResultCol);
            if (retVal == OK)
            {
                resultCol = new List<T3DVector>();
                foreach (T3DVector v in worldResultCol)
                    resultCol.Add(InvTransform(v));
            }
            else
                resultCol = null;
            return retVal;
        }

        /// <summary>
        /// Both end points are mapped into the frame. The result list is always created, so on
        /// failure the caller gets an empty list, not null.
        /// </summary>
        public override int CreateProfileSegmentNew(T3DVector P1, T3DVector P2, out List<T3DVector> resultCol)
        {
            List<T3DVector> worldResultCol;
            int retVal = InternalCreateProfileSegmentNew(Transform(P1), Transform(P2), out worldResultCol);
            resultCol = new List<T3DVector>();
            if (retVal == OK)
            {
                foreach (T3DVector v in worldResultCol)
                    resultCol.Add(InvTransform(v));
            }
            return retVal;
        }
        #endregion


        #region Distance

        /// <summary>
        /// The three overloads map their line inputs into the frame and hand them to the matching
        /// internal routine.
        /// </summary>
        public override void DistanceFromLineToVertex(double maxSearchDist, T3DVector startPt, T3DVector endPt,
                                             out List<DistanceLineToVertexResultVal> setVals)
        {
            T3DVector sp1 = Transform(startPt);
            T3DVector ep1 = Transform(endPt);
            InternalDistanceFromLineToVertex(maxSearchDist, sp1, ep1, out setVals);
        }

        public override void DistanceFromLineToVertex(T3DVector startPt, T3DVector endPt, double limit, out List<DistanceLineToVertexResultVal> setVals)
        {
            T3DVector sp1 = Transform(startPt);
            T3DVector ep1 = Transform(endPt);
            InternalDistanceFromLineToVertex(sp1, ep1, limit, out setVals);
        }

        public override void DistanceFromLineToVertex(List<T3DVector> pts, double limit, out List<DistanceLineToVertexResultVal> setVals)
        {
            List<T3DVector> spts = pts.Select(x => Transform(x)).ToList();
            InternalDistanceFromLineToVertex(spts, limit, out setVals);
        }

        /// <summary>
        /// nearPt is mapped back to world before it is returned.
        /// </summary>
        public override double ClosestDistancePointToSurface(T3DVector p, double limit, out T3DVector nearPt)
        {
            T3DVector p1 = Transform(p);
            double retVal = InternalClosestDistancePointToSurface(p1, limit, out nearPt);
            nearPt = InvTransform(nearPt);
            return retVal;
        }

        #endregion


        #region Location
        /// <summary>
        /// True only when the world point falls on some triangle and that triangle is valid.
        /// </summary>
        public override bool PointWithinValid(T3DVector p)
        {
            int vertexRef;
            DelTriangle ptTri;
            int cTri = TriLocP(Transform(p), out vertexRef, out ptTri);
            return (cTri >= 0 && ptTri.IsValid());
        }

        /// <summary>
        /// Builds a unit vector at the point's world XY, with Z set to the average world Z so the
        /// line starts near the surface, and moves it into the frame. It then intersects the
        /// surface in both directions. Only APt.Z changes on success; on failure APt is left as it
        /// was.
        /// </summary>
        public override bool CalcElevation(T3DVector APt, ref int StartTri)
        {
            SetTriLocSeed(StartTri);

            T3DVector tempPt = new T3DVector(APt);
            tempPt.Z = _AverageWorldZ;
            PolarVector Vec = new PolarVector(tempPt, 0, Math.PI, 1.0);
            PolarVector vp = Transform(Vec);
            T3DVector intP;
            int ret = InternalFindLineIntercept(vp, false, out intP, ref StartTri);
            if (ret != OK || intP == null)
                return false;
            T3DVector endPoint = InvTransform(intP);
            APt.Z = endPoint.Z;
            return true;
        }

        /// <summary>
        /// When the direct lookup misses, for example just outside the edge, it retries at a point
        /// 0.1 toward WorldCentre and copies only that Z onto APt, keeping APt's X and Y. A null
        /// point returns false.
        /// </summary>
        public override bool CalcElevationSpecial(T3DVector APt, ref int StartTri)
        {
            if (APt == null)
                return false;
            if (CalcElevation(APt, ref StartTri))
                return true;
            T3DVector tempPt = T3DVector.FindIntermediateAtStep(APt, WorldCentre, 0.1);
            if (CalcElevation(tempPt, ref StartTri))
            {
                APt.Z = tempPt.Z;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both refused operations throw the same exception type, naming the method.
        /// </summary>
        public override bool CalcElevationSuper(T3DVector APt, ref int StartTri)
        {
            throw new ERotatedDelaunayInvalidMethod("CalcElevationSuper");
        }

        #endregion


        public override int CreateIntersection(EVDelaunay aDel, out List<T3DVector> aCol, bool newAlgorithm)
        {
            throw new ERotatedDelaunayInvalidMethod("CreateIntersection");
        }
        


        #region Other
        /// <summary>
        /// The profile is mapped into the frame so it can be compared with triangle midpoints,
        /// which are stored there. Triangles whose midpoint is outside it are hidden.
        /// </summary>
        public void HideExternalTriangles(List<T3DVector> profile)
        {
            List<T3DVector> transformProfile = new List<T3DVector>();
            foreach (T3DVector vec in profile)
                transformProfile.Add(_Transform.Transform(vec));
            foreach (BaseTriangle tri in _Tri)
            {
                if (!EVGeometricAlgor.Is2DPtInside(transformProfile, (tri as WorldTriangle).MidPt, EVDelStruct.ISPOINTINSIDE_TOLERANCE))
                {
                    tri.Hide();
                }
            }
        }

        /// <summary>
        /// Sums signed tetrahedron volumes from a centre at ARef height to every valid triangle in
        /// world coordinates. It then adds two tetrahedra per boundary edge that span the wall
        /// between the edge and its drop to ARef. Their sign follows the boundary's winding from
        /// Get2DArea. A 4-point boundary adds 8 wall terms, including the closing edge from the
        /// last point back to the first.
        /// </summary>
        public double CalcVolumeInBoundary(double ARef, List<T3DVector> boundary)
        {
            T3DVector centre = WorldCentre;
            centre.Z = ARef;
            double retVal = 0.0;
            for (int i = 0; i < _Tri.Count; ++i)
            {
                DelTriangle tri = (DelTriangle) _Tri[i];
                if (tri.IsValid())
                {
                    T3DVector a, b, c;
                    a = GetWorldPoint(tri.GetV(1));
                    b = GetWorldPoint(tri.GetV(2));
                    c = GetWorldPoint(tri.GetV(3));
                    retVal += EVGeometricAlgor.TetrahedronVolume(a.Sub(centre), b.Sub(centre), c.Sub(centre));
                }
            }

            // The boundary is in world coordinates, as the triangle points are.
            double orient = EVGeometricAlgor.Get2DArea(boundary) > 0.0 ? 1 : -1;
            for (int i = 0; i < boundary.Count; ++i)
            {
                T3DVector a = boundary[i], b = boundary[(i + 1) % boundary.Count];
                T3DVector an = new T3DVector(a); an.Z = ARef;
                T3DVector bn = new T3DVector(b); bn.Z = ARef;
                retVal += EVGeometricAlgor.TetrahedronVolume(a.Sub(centre), an.Sub(centre), bn.Sub(centre)) * orient;
                retVal += EVGeometricAlgor.TetrahedronVolume(b.Sub(centre), a.Sub(centre), bn.Sub(centre)) * orient;
            }

            return retVal;
        }

        protected override void CreateConstraints(List<PolylineClass> constraints, PolylineClass boundary)
        {
            if (constraints == null)
                return;
            // Contour polylines are skipped because they are not breaklines. A polygon is closed
            // by appending its first point to a copy of the constraint's point list.
            List<PolylineClass> filteredConstraints = constraints.Where(x => x.PolylineType != PolylineClassType.Contour).ToList();
            foreach (PolylineClass pl in filteredConstraints)
            {
                // Polylines with fewer than 2 points form no segment and are skipped.
                if (pl.CoordsList.Count >= 2)
                {
                    List<List<T3DVector>> pls;
                    // Clipping applies only with a real boundary of more than 2 points and never
                    // to the boundary polyline itself. One constraint can come back as several
                    // pieces.
                    if (boundary != null && boundary.CoordsList.Count > 2 && !ReferenceEquals(pl, boundary))
                        EVGeometricAlgor.ClipPolylinePolygon(boundary.CoordsList, pl.CoordsList, pl.PolylineType == PolylineClassType.Polygon, out pls, _Transform, EVDelStruct.ISPOINTINSIDE_TOLERANCE);
                    else
                    {
                        pls = new List<List<T3DVector>>();
                        pls.Add(new List<T3DVector>(pl.CoordsList));
                        if (pl.PolylineType == PolylineClassType.Polygon)
                            pls[0].Add(pls[0][0]);
                    }
                    foreach (List<T3DVector> poly in pls)
                    {
                        if (poly.Count >= 2)
                        {
                            T3DVector prevPt = poly[0];
                            int StartIndex;
                            // Each vertex is inserted in frame coordinates. When InsertPoint
                            // reports -1, the nearest existing vertex stands in so the chain still
                            // connects.
                            InsertPoint(new Tagged3DVector(Transform(prevPt), DelPointID.Random), out StartIndex);
                            if (StartIndex == -1)
                                StartIndex = FindIndexOfNearestEx(Transform(prevPt));
                            int EndIndex = StartIndex;
                            for (int ptIndex = 1; ptIndex < poly.Count; ++ptIndex)
                            {
                                T3DVector nextPt = poly[ptIndex];
                                InsertPoint(new Tagged3DVector(Transform(nextPt), DelPointID.Random), out EndIndex);
                                if (EndIndex == -1)
                                    EndIndex = FindIndexOfNearestEx(Transform(nextPt));
                                // Segments whose two ends resolve to the same vertex are dropped.
                                // A closed triangle polygon becomes 4 points and gives 3
                                // constraints.
                                if (StartIndex != EndIndex)
                                {
                                    DelConstraint newConst = new DelConstraint(StartIndex, EndIndex);
                                    _Constraints.Add(newConst);
                                }
                                prevPt = nextPt;
                                // The end of one segment becomes the start of the next, so each
                                // inner vertex is inserted only once.
                                StartIndex = EndIndex;
                            }

                        }
                    }
                }
            }
        }
        #endregion


        #region Transform Methods

        protected T3DVector Transform(T3DVector p)
        {
            return _Transform.Transform(p);
        }

        protected T3DVector InvTransform(T3DVector p)
        {
            return _Transform.Invert(p);
        }

        protected Tagged3DVector InvTransform(Tagged3DVector p)
        {
            Tagged3DVector retVal = new Tagged3DVector(p);
            _Transform.ApplyInversion(retVal);
            return retVal;
        }

        /// <summary>
        /// Transforms both end points rather than the angles, so the direction and length are
        /// recomputed in the new frame.
        /// </summary>
        protected PolarVector Transform(PolarVector v)
        {
            PolarVector retVal = new PolarVector();
            retVal.AssignStart(Transform(v.StartPt));
            retVal.AssignEnd(Transform(v.GetEndPoint()));
            return retVal;
        }

        protected PolarVector InvTransform(PolarVector v)
        {
            PolarVector retVal = new PolarVector();
            retVal.AssignStart(InvTransform(v.StartPt));
            retVal.AssignEnd(InvTransform(v.GetEndPoint()));
            return retVal;
        }


        /// <summary>
        /// Fits a plane through the points and places the eye one normal length from the centroid,
        /// looking back at it. The view axis therefore lies along the plane normal, and the fitted
        /// plane becomes the working plane of the triangulation.
        /// </summary>
        private static T3DTransform GetBestFitTransform(List<T3DVector> points)
        {
            T3DVector normal;
            T3DVector centroid;
            EVGeometricAlgor.OrthogonalPlaneFit(points, out normal, out centroid);
            T3DVector eye = centroid.Add(normal);
            T3DTransform bestFit = new T3DTransform(eye, centroid, T3DTransform.CreateUpVector(eye, normal));
            bestFit.ReadyToUse();
            return bestFit;
        }

        private void SetBestFitTransform(List<T3DVector> points)
        {
            _Transform = GetBestFitTransform(points);
        }
        #endregion
        #region support
        /// <summary>
        /// Creates an empty instance and fills it through AssignData, which sets the transform.
        /// </summary>
        public override object Clone()
        {
            EVRotatedDelaunay newObj = new EVRotatedDelaunay();
            newObj.AssignData(this, AssignDataType.NewObject);
            return newObj;
        }

        /// <summary>
        /// Only another EVRotatedDelaunay is accepted. The transform is cloned so the copy and the
        /// source never share a frame.
        /// </summary>
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            EVRotatedDelaunay aRot = anObj as EVRotatedDelaunay;
            if (aRot == null)
                throw new ArgumentException("Attempted AssignData from non EVRotatedDelaunay object");
            base.AssignData(anObj, assignType);
            _Transform = (T3DTransform)aRot._Transform.Clone();
        }
        #endregion
    }

    /// <summary>
    /// Carries the OpenGL control whose projection changed.
    /// </summary>
    public class NotificationOpenGLChangeProjection : NotificationMessage
    {
        public EVOpenGLControl _glControl;
        public NotificationOpenGLChangeProjection()
        {
        }
        public NotificationOpenGLChangeProjection(EVOpenGLControl glControl)
        {
            _glControl = glControl;
        }
    }
    public class NotificationFloatingWindow : NotificationMessage
    {
        public NotificationFloatingWindow()
        {
        }
    }
    public class NotificationSelectionChanged : NotificationMessage
    {
        public NotificationSelectionChanged()
        {
        }
    }
    /// <summary>
    /// Requests a new entity on a numbered layer; BroadcastPoint uses layer 16.
    /// </summary>
    public class NotificationCreateEntity : NotificationMessage
    {
        public BaseEntity _Entity;
        public int _LayerNum;
        public NotificationCreateEntity()
        {
        }

        public NotificationCreateEntity(BaseEntity entity, int layerNum)
        {
            _Entity = entity;
            _LayerNum = layerNum;
        }
    }
    public class NotificationAddDeleteEntity : NotificationMessage
    {
        public BaseEntity _Entity;
        public NotificationAddDeleteEntity()
        {
        }

        public NotificationAddDeleteEntity(BaseEntity entity)
        {
            _Entity = entity;
        }
    }
    public class NotificationMassAddDelete : NotificationMessage
    {
        public NotificationMassAddDelete()
        {
        }
    }
    public class NotificationShowHelp : NotificationMessage
    {
        public string _TopicId;
        public NotificationShowHelp()
        {
        }

        public NotificationShowHelp(string topicId)
        {
            _TopicId = topicId;
        }
    }
    public class NotificationDoubleClick : NotificationMessage
    {
        public BaseEntity _Entity;
        public NotificationDoubleClick()
        {
        }
        /// <summary>
        /// A null view object gives a null entity rather than an exception.
        /// </summary>
        public NotificationDoubleClick(EVBaseViewObject viewObj)
        {
            _Entity = viewObj == null ? null : viewObj.Entity;
        }
    }
    public class NotificationSnapToGrid : NotificationMessage
    {
        public bool _NewState;
        public NotificationSnapToGrid()
        {
        }

        public NotificationSnapToGrid(bool newState)
        {
            _NewState = newState;
        }
    }
    /// <summary>
    /// Carries the tool as a Type, not as an instance.
    /// </summary>
    public class NotificationSelectTool : NotificationMessage
    {
        public Type _Tool;
        public NotificationSelectTool()
        {
        }

        public NotificationSelectTool(Type tool)
        {
            _Tool = tool;
        }
    }

    /// <summary>
    /// Pairs a selected object with extra data of any type.
    /// </summary>
    public struct SelectData
    {
        public object Entity;
        public object Data;
        public SelectData(object anObject, object data)
        {
            Entity = anObject;
            Data = data;
        }
    }

}
