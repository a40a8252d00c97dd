/*
 * A triangulation triangle that answers height and contour queries in world coordinates. Each
 * vertex is read from _Pts through v[1], v[2] and v[3], then mapped with ApplyInversion of the
 * transform given to SetTransform. CalcSlopeAndPlane runs lazily while _CalcsDone is false; it
 * extends the base calculation with a world plane equation and a cached world Z range. Contour
 * tracing tests world edges with IntCheck and reports the crossed edge through Side. CompareTo
 * orders triangles by the cached world minimum Z.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galmevo.Utils.IO;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Vec = Galmevo.EVLibrary.T3DVector;
using MIConvexHull;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// This class is used to represent the three points the form each triangle within the triangulation
    /// It also contains level information and ways of extraction the z values
    /// </summary>
    [XSerializable]
    public class WorldTriangle : DelTriangle, IComparable
    {
        #region Construction

        /// <summary>
        /// Its inverse, applied through ApplyInversion, takes the stored vertices into world
        /// coordinates. Every world query dereferences it, so SetTransform must run first.
        /// </summary>
        protected T3DTransform _Transform;

        /// <summary>
        /// Used to identify when the slope/planeEq variables are valid;
        /// </summary>
        protected bool _WorldSlopeValid;
        /// <summary>
        /// World-space plane coefficients a, b, c, d. They are filled by CalcSlopeAndPlane only
        /// when the base triangle is valid.
        /// </summary>
        protected PlaneEquation _WorldPlaneEq;

        /// <summary>
        /// Cached by CalcSlopeAndPlane. IsContourWithin and CompareTo read these fields directly
        /// without triggering that calculation.
        /// </summary>
        protected double fWorldMinZ;
        protected double fWorldMaxZ;

        public WorldTriangle()
        {
        }

        #endregion

        #region Functional Properties

        ///<summary>
        ///Minimum world Z height on this tri.
        ///</summary>
        public double WorldMinZ
        {
            // Runs CalcSlopeAndPlane first if the base calculations have not been done.
            get { return GetWorldMinZ(); }
        }

        ///<summary>
        ///Maximum world Z height on this tri.
        ///</summary>
        public double WorldMaxZ
        {
            get { return GetWorldMaxZ(); }
        }

        #endregion

        #region Functional Methods

        public void SetTransform(T3DTransform transform)
        {
            _Transform = transform;
        }
        /// <summary>
        /// GetWorldP is used to retrieve one of the triangles points in world coordinates.
        /// </summary>
        /// <param name="i">The index number of the point on this tri.</param>
        /// <returns>A tagged point.</returns>
        public Tagged3DVector GetWorldP(int i)
        {
            // A new vector is built from the stored point before ApplyInversion, so the
            // triangulation's own point is not moved.
            var result = new Tagged3DVector(_Pts.GetPt(v[i]));
            _Transform.ApplyInversion(result);
            return result;
        }

        public override void GetWorldPlaneEq(out double a1, out double b1, out double c1, out double d1)
        {
            if (!_CalcsDone)
                CalcSlopeAndPlane();
            a1 = _WorldPlaneEq.a;
            b1 = _WorldPlaneEq.b;
            c1 = _WorldPlaneEq.c;
            d1 = _WorldPlaneEq.d;
        }

        protected double GetWorldMinZ()
        {
            if (!_CalcsDone)
                CalcSlopeAndPlane();
            return fWorldMinZ;
        }

        protected double GetWorldMaxZ()
        {
            if (!_CalcsDone)
                CalcSlopeAndPlane();
            return fWorldMaxZ;
        }

        protected override bool IntCheck2(Vec p1, Vec p2, double Level, out Vec p)
        {
            double t;
            bool result;
            // Solves a*x + b*y + c*Level = d along p1 + t*(p2 - p1): v1 is the residual at p1 and
            // v2 its change over the segment, so t = v1/v2. The sign tests accept t in (0, 1) when
            // v1 > 0 and in [0, 1) when v1 <= 0. A zero v2, where the segment runs parallel to the
            // level line, is rejected. Z is interpolated from the endpoints, not from the plane.
            double v1 = _WorldPlaneEq.d - _WorldPlaneEq.c * Level - _WorldPlaneEq.a * p1.X - _WorldPlaneEq.b * p1.Y;
            double v2 = _WorldPlaneEq.a * (p2.X - p1.X) + _WorldPlaneEq.b * (p2.Y - p1.Y);

            if (v1 > 0)
                result = ((v2 > 0) && (v1 < v2));
            else
                result = ((v2 < 0) && (v1 > v2));

            if (result)
            {
                t = v1 / v2;
                p = new T3DVector((p1.X + t * (p2.X - p1.X)),
                                      (p1.Y + t * (p2.Y - p1.Y)),
                                      (p1.Z + t * (p2.Z - p1.Z)));
            }
            else
                p = null;

            return result;
        }

        protected override bool IntCheck(Vec p1, Vec p2, double Level, out Vec p)
        {
            p = null;

            // Rejects a level outside the segment's Z span, and a segment lying flat at the level.
            // Together these rule out a zero divisor, since equal Z values that differ from Level
            // already fail the range test. Endpoints count as hits, and Z from 10 to 20 at Level
            // 12.5 gives a ratio of 0.25.
            if ((Level < Math.Min(p1.Z, p2.Z)) || (Level > Math.Max(p1.Z, p2.Z)))
                return false;
            else if ((Level == p1.Z) && (Level == p2.Z))
                return false;

            double ratio = (Level - p1.Z) / (p2.Z - p1.Z);
            p = p1 + ratio * (p2 - p1);
            return true;
        }

        public override bool NextTriContourIntercept(double Level, out Vec IntPt, ref int Side)
        {
            IntPt = null;

            if (!_CalcsDone)
                CalcSlopeAndPlane();

            // Side 0 starts a trace, and only edges v[1]-v[2] and v[2]-v[3] are tested. A level
            // that crosses v[3]-v[1] also lies within the Z span of one of those two edges,
            // because v[2] is either at or above the level or at or below it.
            if (Side == 0)
            {
                // Find first Side with intercept
                var t1 = new T3DVector(_Pts.GetPt(v[1]));
                _Transform.ApplyInversion(t1);
                var t2 = new T3DVector(_Pts.GetPt(v[2]));
                _Transform.ApplyInversion(t2);
                var t3 = new T3DVector(_Pts.GetPt(v[3]));
                _Transform.ApplyInversion(t3);
                if (IntCheck(t1, t2, Level, out IntPt))
                    Side = 1;
                else if (IntCheck(t2, t3, Level, out IntPt))
                    Side = 2;
                else
                    return false;
            }
            else
            {
                //found the next triangle
                var t1 = new T3DVector(_Pts.GetPt(v[EVDelStruct.Inc3[Side]]));
                // For a non-zero Side, the edges v[Inc3[Side]]-v[Dec3[Side]] and
                // v[Dec3[Side]]-v[Side] are tested in that order. Side becomes Inc3[Side] or
                // Dec3[Side] for whichever edge meets Level. The edge from v[Side] to
                // v[Inc3[Side]] is not tested.
                _Transform.ApplyInversion(t1);
                var t2 = new T3DVector(_Pts.GetPt(v[EVDelStruct.Dec3[Side]]));
                _Transform.ApplyInversion(t2);
                var t3 = new T3DVector(_Pts.GetPt(v[Side]));
                _Transform.ApplyInversion(t3);

                if (IntCheck(t1, t2, Level, out IntPt))
                    Side = EVDelStruct.Inc3[Side];
                else if (IntCheck(t2, t3, Level, out IntPt))
                    Side = EVDelStruct.Dec3[Side];
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Transforms all three vertices on each call. CalcSlopeAndPlane stores the result in
        /// fWorldMinZ, so later reads skip this work.
        /// </summary>
        protected double CalcWorldMinZ()
        {
            var t1 = new T3DVector(_Pts.GetPt(v[1]));
            _Transform.ApplyInversion(t1);
            var t2 = new T3DVector(_Pts.GetPt(v[2]));
            _Transform.ApplyInversion(t2);
            var t3 = new T3DVector(_Pts.GetPt(v[3]));
            _Transform.ApplyInversion(t3);

            if (t1.Z < t2.Z)
                return t1.Z < t3.Z ? t1.Z : t3.Z;
            else
                return t2.Z < t3.Z ? t2.Z : t3.Z;
        }

        /// <summary>
        /// Same vertex transform as CalcWorldMinZ, with the result cached in fWorldMaxZ.
        /// </summary>
        protected double CalcWorldMaxZ()
        {
            var t1 = new T3DVector(_Pts.GetPt(v[1]));
            _Transform.ApplyInversion(t1);
            var t2 = new T3DVector(_Pts.GetPt(v[2]));
            _Transform.ApplyInversion(t2);
            var t3 = new T3DVector(_Pts.GetPt(v[3]));
            _Transform.ApplyInversion(t3);
            if (t1.Z > t2.Z)
                return t1.Z > t3.Z ? t1.Z : t3.Z;
            else
                return t2.Z > t3.Z ? t2.Z : t3.Z;
        }

        protected override void CalcSlopeAndPlane()
        {
            base.CalcSlopeAndPlane();
            // The world plane and Z range are derived only for a valid triangle. Otherwise only
            // _WorldSlopeValid is cleared, and the earlier plane and range values stay.
            if (IsValid())
            {
                var t1 = new T3DVector(_Pts.GetPt(v[1]));
                _Transform.ApplyInversion(t1);
                var t2 = new T3DVector(_Pts.GetPt(v[2]));
                _Transform.ApplyInversion(t2);
                var t3 = new T3DVector(_Pts.GetPt(v[3]));
                _Transform.ApplyInversion(t3);
                // The plane is built from the transformed vertices, so it matches the world
                // coordinates that IntCheck and IsContourWithin work in.
                EVDelStruct.DoCalcSlopeAndPlane(t1.X, t1.Y, t1.Z, t2.X, t2.Y, t2.Z, t3.X, t3.Y, t3.Z, out _WorldSlopeValid, out _WorldPlaneEq);
                fWorldMinZ = CalcWorldMinZ();
                fWorldMaxZ = CalcWorldMaxZ();
            }
            else
                _WorldSlopeValid = false;
        }

        // returns 1 if the contour lies above the triangle
        // returns -1 if the contour lies below the triangle
        // returns 0 if the contour intersects the triangle
        public override int IsContourWithin(double CVal)
        {
            // Uses the cached range without calling CalcSlopeAndPlane, so an earlier world query
            // must have filled it. A level exactly equal to the min or max counts as intersecting
            // and returns 0.
            if (CVal > fWorldMaxZ)
                return 1;
            else if (CVal < fWorldMinZ)
                return -1;
            else
                return 0;
        }
        #endregion

        #region IXmlSerializable

        /// <summary>
        /// Adds nothing to the base XML. _Transform and the cached world values are neither read
        /// nor written here, so a loaded triangle needs SetTransform before any world query.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            XmlExtendedReader xmlEr = reader as XmlExtendedReader;
            base.ReadXml(reader);
        }

        public override void WriteXml(XmlWriter writer)
        {
            XmlExtendedWriter xmlEw = writer as XmlExtendedWriter;
            base.WriteXml(writer);
        }

        #endregion

        #region From ICloneable

        public override object Clone()
        {
            WorldTriangle result = new WorldTriangle();
            result.AssignData(this, AssignDataType.Copy);
            return result;
        }

        public override void AssignData(object anObj, AssignDataType assignType)
        {
            WorldTriangle fromObj = anObj as WorldTriangle;
            if (fromObj == null)
            {
                throw new ArgumentException("Attempted AssignData from non WorldTriangle object");
            }
            base.AssignData(anObj, assignType);
            // _Transform is assigned directly rather than cloned, and the plane and Z range are
            // copied as already computed.
            _Transform = fromObj._Transform;
            _WorldSlopeValid = fromObj._WorldSlopeValid;
            _WorldPlaneEq = fromObj._WorldPlaneEq;
            fWorldMinZ = fromObj.fWorldMinZ;
            fWorldMaxZ = fromObj.fWorldMaxZ;
        }
        #endregion

        #region IComparable
        int IComparable.CompareTo(Object obj)
        {
            if (!(obj is WorldTriangle))
                throw (new Exception("Cannot compare with non WorldTriangle object"));

            WorldTriangle tri = obj as WorldTriangle;
            // Orders by cached world minimum Z, lowest first: this at 5 and the other at 8 gives
            // diff 3 and returns -1. A NaN difference fails both tests and returns 1.
            var diff = tri.fWorldMinZ - this.fWorldMinZ;
            if (diff > 0)
                return -1;
            else if (diff == 0)
                return 0;
            return 1;
        }
        #endregion
    }
}
