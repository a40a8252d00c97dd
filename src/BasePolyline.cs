using Galmevo.Utils;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// BasePolyline is the base implementation for lines and polygons<para/>
    /// <b>Persistence</b><br/>
    /// V5.2 – XmlExtendedReader/Writer based serialization
    /// </summary>
    [Serializable, XSerializable("BasePolyline")]
    public class BasePolyline : BaseEntity, ICoordinateList
    {
        protected PolylineClassType _PolylineType = PolylineClassType.Polyline;
        protected List<T3DVector> _Coords = new List<T3DVector>();

        /// <summary>
        /// BasePolyline
        /// </summary>
        public BasePolyline() : base() { }

        /// <summary>
        /// BasePolyline
        /// </summary>
        public BasePolyline(PolylineClassType atype) : base() { _PolylineType = atype; }

        /// <summary>
        /// BasePolyline
        /// </summary>
        public BasePolyline(PolylineClassType atype, ILayer layer) : this(atype) { Layer = layer; }

        /// <summary>
        /// PolylineType
        /// </summary>
        public PolylineClassType PolylineType { get { return _PolylineType; } set { _PolylineType = value; } }

        /// <summary>
        /// CoordsList
        /// </summary>
        public List<T3DVector> CoordsList { get { return _Coords; } set { _Coords = value; } }

        /// <summary>
        /// Count: number of vertexes
        /// </summary>
        public int Count { get { return _Coords.Count; } }

        /// <summary>
        /// DebugDump
        /// </summary>
        /// <param name="coords"></param>
        public static void DebugDump(List<T3DVector> coords)
        {
            // Builds one tab-separated X Y Z row per vertex at three decimals and replaces the
            // clipboard text with it; the clipboard needs an STA thread, so this must run on the
            // UI thread.
            string s = "";
            foreach (T3DVector t in coords)
                s += String.Format("{0:f3}\t{1:f3}\t{2:f3}", t.X, t.Y, t.Z) + Environment.NewLine;
            System.Windows.Forms.Clipboard.SetText(s);

        }

        /// <summary>
        /// DebugDump
        /// </summary>
        public override void DebugDump()
        {
            DebugDump(_Coords);
        }

        /// <summary>
        /// GetExtentPoints
        /// </summary>
        public override IEnumerable<T3DVector> GetExtentPoints()
        {
            // Extents come straight from the vertices, so an empty line yields no extent points.
            foreach (T3DVector coord in _Coords)
                yield return coord;
        }

        /// <summary>
        /// Returns a value indicating wether a point is inside this polygon.
        /// </summary>
        public bool Is2DPointInside(T3DVector p, double eps)
        {
            return EVGeometricAlgor.Is2DPtInside(_Coords, p, eps);
        }

        #region ICoordList Implementation

        /// <summary>
        /// returns overall length of polyline or perimeter of polygon. 
        /// </summary>
        public double LineLength()
        {
            double ret = 0;
            // Fewer than two vertices have no segment, so the length is zero, and a single-vertex
            // polygon is not closed onto itself.
            if (_Coords.Count < 2)
                return ret;
            for (int i = 0; i < _Coords.Count - 1; i++)
                ret += T3DVector.Distance3D(_Coords[i], _Coords[i + 1]);
            // polygons are implicitly closed (ie the last coordinate connects to the first)
            if (_PolylineType == PolylineClassType.Polygon)
                ret += T3DVector.Distance3D(_Coords[_Coords.Count - 1], _Coords[0]);
            return ret;
        }

        /// <summary>
        /// returns overall length of polyline or perimeter of polygon (2D distance). 
        /// </summary>
        public double LineLength2D()
        {
            // Same rule as LineLength but with Distance2D, so vertical change between vertices
            // adds nothing to the total.
            double ret = 0;
            if (_Coords.Count < 2)
                return ret;
            for (int i = 0; i < _Coords.Count - 1; i++)
                ret += T3DVector.Distance2D(_Coords[i], _Coords[i + 1]);
            // polygons are implicitly closed (ie the last coordinate connects to the first)
            if (_PolylineType == PolylineClassType.Polygon)
                ret += T3DVector.Distance2D(_Coords[_Coords.Count - 1], _Coords[0]);
            return ret;
        }

        /// <summary>
        /// returns a normalized vector onto this line (from dist along line)
        /// </summary>
        public PolarVector FindPointAlong(double dist)
        {
            // Zero or one vertex has no direction; one vertex returns a vector at that point with
            // angle arguments 0 and PI/2 and magnitude 1.
            if (_Coords.Count == 0)
                return new PolarVector();
            else if (_Coords.Count == 1)
                return new PolarVector(_Coords[0], 0, Math.PI / 2, 1);

            // Distances at or before the start clamp to the first segment, and distances at or
            // past the total length clamp to the last segment's end.
            if (dist <= 0)
            {
                PolarVector pv = new PolarVector(_Coords[0], _Coords[1]);
                pv.Normalize(); // do in this order (normalize creates new Start point, copying coords)
                return pv;
            }
            else if (dist >= LineLength())
            {
                // The vector keeps the last segment's direction but is moved to start on the final
                // vertex.
                PolarVector pv2 = new PolarVector(_Coords[_Coords.Count - 2], _Coords[_Coords.Count - 1]);
                pv2.StartPt.AssignData(_Coords[_Coords.Count - 1]);
                pv2.Normalize();
                return pv2;
            }
            // Walks the segments subtracting each length until the remaining distance falls inside
            // one. Example: lengths 3 and 4 with dist 5 gives segment 1 at fraction 2/4.
            double remain = dist;
            for (int i = 0; i < _Coords.Count - 1; i++)
            {
                double length = T3DVector.Distance3D(_Coords[i], _Coords[i + 1]);
                if (remain < length)
                {
                    PolarVector pv = new PolarVector(_Coords[i], _Coords[i + 1]);
                    // The point is placed by interpolation while the direction stays that of the
                    // whole segment; unlike the clamped cases no Normalize is called.
                    pv.StartPt.AssignData(T3DVector.FindIntermediate(_Coords[i], _Coords[i + 1], remain / length));
                    return pv;
                }
                else remain -= length;
            }
            // A polygon distance left over after the open segments lies on the closing edge; null
            // when the walk runs out before the total length and no closing edge applies.
            return PointOnClosingEdge(remain, T3DVector.Distance3D(_Coords[_Coords.Count - 1], _Coords[0]));
        }

        /// <summary>
        /// A polygon's point remain along its closing edge of the given length, or null for a
        /// polyline or a closing edge of no length.
        /// </summary>
        private PolarVector PointOnClosingEdge(double remain, double closing)
        {
            if (_PolylineType != PolylineClassType.Polygon || closing <= 0)
                return null;
            PolarVector pv = new PolarVector(_Coords[_Coords.Count - 1], _Coords[0]);
            pv.StartPt.AssignData(T3DVector.FindIntermediate(_Coords[_Coords.Count - 1], _Coords[0], Math.Min(remain / closing, 1)));
            return pv;
        }

        /// <summary>
        /// returns a normalized (2d only) vector onto this line (from dist along line)
        /// </summary>
        public PolarVector FindPointAlong2D(double dist)
        {
            if (_Coords.Count == 0)
                return new PolarVector();
            else if (_Coords.Count == 1)
                return new PolarVector(_Coords[0], 0, Math.PI / 2, 1);

            // Same clamping as FindPointAlong, but measured with 2D distances so it matches
            // LineLength2D.
            if (dist <= 0)
            {
                PolarVector pv = new PolarVector(_Coords[0], _Coords[1]);
                pv.Normalize();
                return pv;
            }
            else if (dist >= LineLength2D())
            {
                PolarVector pv2 = new PolarVector(_Coords[_Coords.Count - 2], _Coords[_Coords.Count - 1]);
                pv2.StartPt.AssignData(_Coords[_Coords.Count - 1]);
                pv2.Normalize();
                return pv2;
            }
            double remain = dist;
            for (int i = 0; i < _Coords.Count - 1; i++)
            {
                double length = T3DVector.Distance2D(_Coords[i], _Coords[i + 1]);
                if (remain < length)
                {
                    PolarVector pv = new PolarVector(_Coords[i], _Coords[i + 1]);
                    pv.StartPt.AssignData(T3DVector.FindIntermediate(_Coords[i], _Coords[i + 1], remain / length));
                    return pv;
                }
                else
                    remain -= length;
            }
            // A polygon distance left over after the open segments lies on the closing edge.
            return PointOnClosingEdge(remain, T3DVector.Distance2D(_Coords[_Coords.Count - 1], _Coords[0]));
        }

        /// <summary>
        /// returns segment, heading, pitch and length along segment at a particular distance from start of arc
        /// </summary>
        public void GetAngles(double dist, out int segment, out double horzAngle, out double elevAngle, out double length)
        {
            // With fewer than two vertices there is no segment to take angles from; all angles are
            // zero and length is LineLength, which is also zero here.
            if (_Coords.Count < 2)
            {
                segment = 0;
                horzAngle = 0;
                elevAngle = 0;
                length = LineLength();
                return;
            }
            // The angles are for the whole segment, and length is that segment's full length, not
            // the distance along it.
            if (dist <= 0)
            {
                segment = 0;
                T3DVector vec = new T3DVector(_Coords[0], _Coords[1]);
                horzAngle = vec.HorzAngle();
                // Elevation is taken as PI/2 minus the vertical angle. Example: a level segment
                // with a vertical angle of PI/2 gives an elevation of 0.
                elevAngle = (Math.PI / 2) - vec.VertAngle();
                length = vec.Magnitude();
                return;
            }
            else if (dist >= LineLength())
            {
                // Past the end, the answer is the last segment, whose index is Count - 2.
                segment = this._Coords.Count - 2;
                T3DVector vec = new T3DVector(_Coords[_Coords.Count - 2], _Coords[_Coords.Count - 1]);
                horzAngle = vec.HorzAngle();
                elevAngle = (Math.PI / 2) - vec.VertAngle();
                length = vec.Magnitude();
                return;
            }
            double remain = dist;
            for (int i = 0; i < _Coords.Count - 1; i++)
            {
                double thislength = T3DVector.Distance3D(_Coords[i], _Coords[i + 1]);
                if (remain < thislength)
                {
                    segment = i;
                    T3DVector vec = new T3DVector(_Coords[i], _Coords[i + 1]);
                    horzAngle = vec.HorzAngle();
                    elevAngle = (Math.PI / 2) - vec.VertAngle();
                    length = vec.Magnitude();
                    return;
                }
                else
                    remain -= thislength;
            }
            // Fallback when the walk ends without a match, such as a polygon distance on the
            // closing edge; it reports segment 0.
            segment = 0;
            horzAngle = 0;
            elevAngle = 0;
            length = LineLength();
        }

        /// <summary>
        /// Returns segment pointed to by distance-along value. This is the coordinate that the point
        /// marks out - the point past it will be this location + one segment
        /// </summary>
        public T3DVector GetStartOfSegment(double dist)
        {
            // Needs at least two vertices: the past-end branch reads index Count - 2, and the
            // first branch needs one vertex.
            if (dist <= 0)
            {
                return new T3DVector(_Coords[0]);
            }
            else if (dist >= LineLength())
                return new T3DVector(_Coords[this._Coords.Count - 2]);
            // Returns a copy of the segment's start vertex, so callers can change it without
            // moving the line.
            double remain = dist;
            for (int i = 0; i < _Coords.Count - 1; i++)
            {
                double length = T3DVector.Distance3D(_Coords[i], _Coords[i + 1]);
                if (remain < length)
                {
                    return new T3DVector(_Coords[i]);
                }
                else
                    remain -= length;
            }
            return new T3DVector(_Coords[_Coords.Count - 2]);
        }

        /// <summary>
        /// Returns distance along a segment for an arbitrary distance (might be more
        /// than one segment away)
        /// </summary>
        public double GetDistanceAlongSegment(double dist)
        {
            // Negative or zero distances are returned unchanged, so a point before the start stays
            // negative.
            if (dist <= 0)
            {
                return dist;
            }
            double length = 0;
            double remain = dist;
            for (int i = 0; i < _Coords.Count - 1; i++)
            {
                length = T3DVector.Distance3D(_Coords[i], _Coords[i + 1]);
                if (remain < length)
                {
                    return remain;
                }
                else
                    remain -= length;
            }
            // Past the end this adds back the last segment's length, giving the distance from the
            // start of the last segment. Example: lengths 3 and 4 with dist 9 gives 2 + 4 = 6.
            return remain + length;
        }

        /// <summary>
        /// transforms a campass shot (T3DTransform) onto this line at a particular distance from the start
        /// </summary>
        public T3DTransform MakeLCSTransform(double distance)
        {
            T3DTransform ret = new T3DTransform();
            int seg;
            double heading, pitch, length;

            // The transform is anchored on the start vertex of the segment, not on the exact point
            // at the distance.
            GetAngles(distance, out seg, out heading, out pitch, out length);

            // The order is pitch, then heading, then translation; changing it changes the
            // resulting frame.
            ret.RotateAboutY(-pitch); // in world coords - so do right to left
            ret.RotateAboutZ((Math.PI / 2 - (heading)));
            ret.Translate(_Coords[seg].X, _Coords[seg].Y, _Coords[seg].Z);
            ret.ReadyToUse();
            return ret;
        }

        /// <summary>
        /// transforms a campass shot (T3DTransform) onto this line at a particular distance from the start (2D only)
        /// </summary>
        public T3DTransform MakeLCSTransform2D(double distance)
        {
            T3DTransform ret = new T3DTransform();
            int seg;
            double heading, pitch, length;

            GetAngles(distance, out seg, out heading, out pitch, out length);

            // Heading only: pitch is ignored so the frame stays level, but the angles still come
            // from the 3D GetAngles.
            ret.RotateAboutZ((Math.PI / 2 - (heading)));
            ret.Translate(_Coords[seg].X, _Coords[seg].Y, _Coords[seg].Z);
            ret.ReadyToUse();
            return ret;
        }

        /// <summary>
        /// Finds the closest point on the polyline (2D only)
        /// </summary>
        public T3DVector FindClosestApproach(T3DVector refPt)
        {
            // Polygons check the closing edge too; the modulo wraps the last index back to vertex
            // 0.
            int coordCount = PolylineType == PolylineClassType.Polygon ? _Coords.Count : _Coords.Count - 1;
            // Returns null for an empty line, and also for a single-vertex polyline, because the
            // segment count is then zero.
            T3DVector ret = null;
            double closestApproach = double.MaxValue;

            for (int i = 0; i < coordCount; i++)
            {
                T3DVector closestPt = new T3DVector();
                double dist = EVGeometricAlgor.FindClosestApproachSegment(refPt, _Coords[i], _Coords[(i + 1) % _Coords.Count], closestPt);
                if (dist < closestApproach)
                {
                    closestApproach = dist;
                    ret = closestPt;
                }
            }

            return ret;
        }

        #endregion

        #region Information display

        /// <summary>
        /// AddInformation
        /// </summary>
        public override void AddInformation(List<string> info, int grip)
        {
            if (this._PolylineType == PolylineClassType.Polygon)
            {
                info.Add(String.Format(Properties.strResources.stPerimeterOfPolygon, Utils.UnitsMgr.DisplayStrWithUnits(LineLength(), Utils.UnitType.Distance, "f1")));
                // The 2D area is wrapped in Abs because its sign depends on vertex winding order.
                info.Add(String.Format(Properties.strResources.stAreaOfPolygon, Utils.UnitsMgr.DisplayStrWithUnits(Math.Abs(EVGeometricAlgor.Get2DArea(this._Coords)), Utils.UnitType.Area, "f0")));
            }
            base.AddInformation(info, grip);
        }

        #endregion

        #region Persistence

        /// <summary>
        /// ReadXml
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            // Reading must mirror WriteXml: base data first, then the BasePolyline wrapper with
            // LineType, then Coords, or existing files will not load.
            base.ReadXml(reader);
            // Only works with XmlExtendedReader; any other reader makes the cast null and the next
            // call throws.
            XmlExtendedReader xReader = reader as XmlExtendedReader;
            xReader.ReadWrapper();
            this._PolylineType = (PolylineClassType)xReader.ReadEnum("LineType", typeof(PolylineClassType));
            // Items are read into the current list without clearing it here.
            xReader.ReadList("Coords", _Coords);
            xReader.EndWrapper();
        }

        /// <summary>
        /// WriteXml
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            // Write order defines the file layout that ReadXml expects.
            base.WriteXml(writer);
            XmlExtendedWriter xWriter = writer as XmlExtendedWriter;
            xWriter.WriteWrapper("BasePolyline");
            xWriter.WriteValue("LineType", this._PolylineType);
            xWriter.WriteList("Coords", _Coords);
            xWriter.EndWrapper();
        }

        #endregion

        /// <summary>
        /// Deep copy assign from another C000X line object
        /// </summary>
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            // The source must be a BasePolyline; the check runs before the base copy so a wrong
            // type changes nothing.
            BasePolyline from = anObj as BasePolyline;
            if (from == null) throw new ArgumentException("Attempted AssignData from non BasePolyline object");

            base.AssignData(anObj, assignType);

            _PolylineType = from.PolylineType;
            // The vertices are deep-cloned so the two lines never share vertex objects.
            _Coords = AdapaUtils.DeepCloneList(from._Coords);
        }

        /// <summary>
        /// GetOrigin
        /// </summary>
        public override T3DVector GetOrigin()
        {
            if (CoordsList.Count > 0)
                return new T3DVector(CoordsList[0]);
            else
                return new T3DVector();
        }

        /// <summary>
        /// move the whole line (by a move and/or a scale)
        /// </summary>
        public override void TransformMove(T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotate, bool provUndo)
        {
            base.TransformMove(aMoveTrans, scale, angle, rotate, provUndo);
            // Vertices are changed in place through the move transform only; the scale, angle and
            // rotate arguments are passed only to the base.
            foreach (T3DVector vec in _Coords)
            {
                aMoveTrans.ApplyTransform(vec);
            }
            MovedFlag = true;
        }

        #region IGrippable Implementation

        /// <summary>
        /// Return an IEnumerator containing points.<para/>
        /// Must be implemented by all IGrippable objects.
        /// </summary>
        public override IEnumerable<T3DVector> Grips()
        {
            // Yields the live vertex objects, so a caller that edits a grip moves the vertex.
            foreach (T3DVector c in _Coords)
                yield return c;
        }

        /// <summary>
        /// DrawableGrips
        /// </summary>
        public IEnumerable<T3DVector> DrawableGrips()
        {
            // Larger lines are thinned for drawing: every vertex below 500, then every 10th, 100th
            // and 1000th. Example: 12000 vertices gives 120 grips.
            if (_Coords.Count < 500)
                foreach (T3DVector c in _Coords)
                    yield return c;
            else if (_Coords.Count < 5000)
            {
                for (int i = 0; i < _Coords.Count; i += 10)
                    yield return _Coords[i];
            }
            else if (_Coords.Count < 50000)
            {
                for (int i = 0; i < _Coords.Count; i += 100)
                    yield return _Coords[i];
            }
            else
            {
                for (int i = 0; i < _Coords.Count; i += 1000)
                    yield return _Coords[i];
            }
        }

        /// <summary>
        /// Get a point on the object specified by the grip value. <para/>
        /// Must be implemented by all IGrippable objects.
        /// </summary>
        public override T3DVector GetGrip(int grip)
        {
            // Out-of-range grips return null instead of throwing.
            if (grip >= 0 && grip < GripCount())
                return _Coords[grip];
            else
                return null;
        }

        /// <summary>
        /// Gets vertex number from grip (primarily overridden by VFPolygon)
        /// </summary>
        public int GetVertex(int grip)
        {
            if (grip >= 0 && grip < GripCount())
                return grip;
            return -1;
        }

        /// <summary>
        /// Returns number of grip points.<para/>
        /// Must be implemented by all IGrippable objects.
        /// </summary>
        public override int GripCount()
        {
            return _Coords.Count;
        }

        /// <summary>
        /// Move an object by the offset coordinates. If the grip value is -1, the object is moved as a whole.<para/>
        /// Implementation is required in all objects implementing the IMovable interface.
        /// </summary>
        public override void Move(T3DVector offset, int grip)
        {
            base.Move(offset, grip);
            // Grip -1 moves every vertex; any other grip moves one vertex in place.
            if (grip == -1)
            {
                foreach (T3DVector c in _Coords)
                    c.AddVector(offset);
            }
            else
            {
                // A grip out of range makes GetGrip return null, so this line then throws.
                GetGrip(grip).AddVector(offset);
            }
            AfterMove();
        }

        /// <summary>
        /// Return a text version of our data (for copy and paste). By default the class returns 3d coords for each grip.
        /// </summary>
        public override string CopyText()
        {
            string s = "";
            foreach (T3DVector c in _Coords)
            {
                if (s != "")
                    s += Environment.NewLine;
                // Each row also carries a point label and the layer name, so Layer must not be
                // null.
                s += String.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3}\t{4}", c.X, c.Y, c.Z, Properties.strResources.st3DPoint, Layer.Name);
            }
            return s;
        }

        #endregion
    }
}
