/*
 * Represents a 3D point or direction as three doubles in internal length units, with the Real*
 * properties and text methods converting through UnitsMgr. Many operations come in two forms.
 * Mutating ones such as Scale, AddVector and Normalize change this instance, while the operators
 * and methods such as Add, Sub, Multiply and Normalized return a new vector and leave their
 * operands alone. Helpers cover projection, rotation about an axis, angles, interpolation between
 * two points, and conversion to OpenTK's float Vector3 and to SoundLocation. T3DVectorPayload adds
 * an attached object, which the octree sees as the leaf object in place of the vector.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Galmevo.Utils;
using Galmevo.WinForms;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;
using OpenTK;

namespace Galmevo.EVLibrary
{
    [XSerializable]
    public class T3DVector : ICloneable, IXmlSerializable, IOctreeLeaf
    {
        /// <summary>
        /// Raw coordinates in internal units; X, Y and Z read and write them with no conversion.
        /// </summary>
        protected double xCoord, yCoord, zCoord;

        public double X { get { return xCoord; } set { xCoord = value; } }
        public double Y { get { return yCoord; } set { yCoord = value; } }
        public double Z { get { return zCoord; } set { zCoord = value; } }

        /// <summary>
        /// The getter converts from internal to external length units through UnitsMgr.Convert, and
        /// the setter converts back through ConvertExternal.
        /// </summary>
        public double RealX { get { return UnitsMgr.Convert(xCoord, UnitType.Length); } set { xCoord = UnitsMgr.ConvertExternal(value, UnitType.Length); } }
        public double RealY { get { return UnitsMgr.Convert(yCoord, UnitType.Length); } set { yCoord = UnitsMgr.ConvertExternal(value, UnitType.Length); } }
        public double RealZ { get { return UnitsMgr.Convert(zCoord, UnitType.Length); } set { zCoord = UnitsMgr.ConvertExternal(value, UnitType.Length); } }

        public T3DVector() { }
        public T3DVector(double ax, double ay, double az) { xCoord = ax; yCoord = ay; zCoord = az; }
        /// <summary>
        /// Z keeps its default of 0.
        /// </summary>
        public T3DVector(double ax, double ay) { xCoord = ax; yCoord = ay; }
        public T3DVector(T3DVector aPt) { xCoord = aPt.X; yCoord = aPt.Y; zCoord = aPt.Z; }
        /// <summary>
        /// Difference vector pointing from aPt1 to aPt2: (1, 2, 3) and (4, 6, 3) give (3, 4, 0).
        /// </summary>
        public T3DVector(T3DVector aPt1, T3DVector aPt2) { xCoord = aPt2.X - aPt1.X; yCoord = aPt2.Y - aPt1.Y; zCoord = aPt2.Z - aPt1.Z; }

        // returns a T3DVector from a Vector3
        public static T3DVector FromVector3(Vector3 v) { return new T3DVector(v.X, v.Y, v.Z); }

        public void Zero() { AssignValues(0.0, 0.0, 0.0); }

        /// <summary>
        /// Virtual, and Zero goes through it, so an override in a subclass also changes what Zero
        /// does.
        /// </summary>
        public virtual void AssignValues(double ax, double ay, double az) {
            xCoord = ax; yCoord = ay; zCoord = az;
        }
        public virtual void AssignValues(T3DVector v) {
            xCoord = v.X; yCoord = v.Y; zCoord = v.Z;
        }

        /// <summary>
        /// Each operator allocates a new vector and leaves both operands unchanged. Scalar
        /// multiplication is written with the scalar on the left.
        /// </summary>
        public static T3DVector operator +(T3DVector a, T3DVector b) { return new T3DVector(a.xCoord + b.xCoord, a.yCoord + b.yCoord, a.zCoord + b.zCoord); }
        public static T3DVector operator -(T3DVector a, T3DVector b) { return new T3DVector(a.xCoord - b.xCoord, a.yCoord - b.yCoord, a.zCoord - b.zCoord); }
        public static T3DVector operator *(double a, T3DVector b) { return new T3DVector(a * b.xCoord, a * b.yCoord, a * b.zCoord); }

        public void SetToXUnit() { xCoord = 1.0; yCoord = 0.0; zCoord = 0.0; }
        public void SetToYUnit() { xCoord = 0.0; yCoord = 1.0; zCoord = 0.0; }
        public void SetToZUnit() { xCoord = 0.0; yCoord = 0.0; zCoord = 1.0; }

        /// <summary>
        /// True when |cos θ| between the two vectors is within Tolerance of 1, so opposite
        /// directions also count: (1, 0, 0) and (-2, 0, 0) give dot -2 over magnitude 2, which is
        /// 1. A zero-length vector gives false.
        /// </summary>
        public bool Parallel(T3DVector aVector, double Tolerance) {
            double mag = aVector.Magnitude() * this.Magnitude();
            if (mag == 0)
                return false;
            double dmag = Math.Abs(this.DotProduct(aVector) / mag);
            return Math.Abs(dmag - 1.0) < Tolerance;
        }

        /// <summary>
        /// True when |cos θ| is below Tolerance. A zero-length vector gives false here too, so it
        /// is neither parallel nor perpendicular to anything.
        /// </summary>
        public bool Perpendicular(T3DVector aVector, double Tolerance) {
            double mag = aVector.Magnitude() * this.Magnitude();
            if (mag == 0)
                return false;
            double dmag = Math.Abs(this.DotProduct(aVector) / mag);
            return dmag < Tolerance;
        }

        public void AddVector(T3DVector VectorToAdd) { xCoord += VectorToAdd.xCoord; yCoord += VectorToAdd.yCoord; zCoord += VectorToAdd.zCoord; }
        public void AddOffset(double x, double y, double z) { xCoord += x; yCoord += y; zCoord += z; }
        public T3DVector Add(T3DVector vect) {
            var r = new T3DVector(this);
            r.AddVector(vect);
            return r;
        }
        public T3DVector Add(double x, double y, double z) {
            var r = new T3DVector(this);
            r.AddOffset(x, y, z);
            return r;
        }
        /// <summary>
        /// Adds this vector into the argument; this instance is unchanged. SubFromVector below
        /// likewise subtracts this from its argument.
        /// </summary>
        public void AddToVector(T3DVector VectorToAdd) { VectorToAdd.xCoord += xCoord; VectorToAdd.yCoord += yCoord; VectorToAdd.zCoord += zCoord; }
        /// <summary>
        /// Rotates counterclockwise in the XY plane by azimuth radians and leaves Z alone. (1, 0,
        /// z) with π/2 becomes (0, 1, z), which lowers HorzAngle from π/2 to 0.
        /// </summary>
        public void AddAzimuth(double azimuth) {
            double x = xCoord * Math.Cos(azimuth) - yCoord * Math.Sin(azimuth);
            double y = xCoord * Math.Sin(azimuth) + yCoord * Math.Cos(azimuth);
            xCoord = x;
            yCoord = y;
        }
        public void SubVector(T3DVector VectorToSub) { xCoord -= VectorToSub.xCoord; yCoord -= VectorToSub.yCoord; zCoord -= VectorToSub.zCoord; }
        public T3DVector Sub(T3DVector vect) {
            var r = new T3DVector(this);
            r.SubVector(vect);
            return r;
        }
        public void SubFromVector(T3DVector VectorFromSub) { VectorFromSub.xCoord -= xCoord; VectorFromSub.yCoord -= yCoord; VectorFromSub.zCoord -= zCoord; }
        public void Scale(double ScaleFactor) { xCoord *= ScaleFactor; yCoord *= ScaleFactor; zCoord *= ScaleFactor; }
        public T3DVector Multiply(double ScaleFactor) {
            var r = new T3DVector(this);
            r.X *= ScaleFactor;
            r.Y *= ScaleFactor;
            r.Z *= ScaleFactor;
            return r;
        }

        /// <summary>
        /// Squared length without the square root, for comparisons.
        /// </summary>
        public static double MagnitudeSqr(T3DVector v) { return v.xCoord * v.xCoord + v.yCoord * v.yCoord + v.zCoord * v.zCoord; }
        public double MagnitudeSqr() { return xCoord * xCoord + yCoord * yCoord + zCoord * zCoord; }
        public double Magnitude() { return Math.Sqrt(this.MagnitudeSqr()); }
        /// <summary>
        /// Length of the XY projection only.
        /// </summary>
        public double Magnitude2D() { return Math.Sqrt(xCoord * xCoord + yCoord * yCoord); }

        /// <summary>
        /// Angle from the +Z axis, from 0 to π: (0, 0, 5) gives 0 and (1, 0, -1) gives 3π/4. Any
        /// vector with z = 0, including the zero vector, returns π/2 directly.
        /// </summary>
        public double VertAngle() {
            if (zCoord == 0) return Math.PI / 2;
            return Math.Atan2(Math.Sqrt(xCoord * xCoord + yCoord * yCoord), zCoord);
        }

        /// <summary>
        /// Atan2 takes x first, so the angle is measured from +Y toward +X: (1, 0, 0) gives π/2 and
        /// (0, -1, 0) gives π.
        /// </summary>
        public double HorzAngle() { return Math.Atan2(xCoord, yCoord); }

        public double MagnOfDifference(T3DVector aVector) { return Magnitude(X - aVector.X, Y - aVector.Y, Z - aVector.Z); }

        public T3DVector Normalized() {
            T3DVector result = new T3DVector(xCoord, yCoord, zCoord);
            result.Normalize();
            return result;
        }

        /// <summary>
        /// A zero vector is left as zero rather than divided by zero. The overload below sets the
        /// length to scale instead of 1.
        /// </summary>
        public void Normalize() {
            double mag = this.Magnitude();
            if (mag != 0) {
                this.Scale(1.0 / mag);
            }
        }

        public void Normalize(double scale) {
            double mag = this.Magnitude();
            if (mag != 0) {
                this.Scale(scale / mag);
            }
        }

        /// <summary>
        /// Works on a copy, so this vector is unchanged; a zero vector yields a zero copy.
        /// </summary>
        public T3DVector UnitVector() {
            T3DVector result = new T3DVector(this);
            double mag = this.Magnitude();
            if (mag != 0) {
                result.Scale(1.0 / mag);
            }
            return result;
        }

        public T3DVector UnitVector(double scale) {
            T3DVector result = new T3DVector(this);
            double mag = this.Magnitude();
            if (mag != 0) {
                result.Scale(scale / mag);
            }
            return result;
        }

        public double DotProduct(T3DVector aVector) { return xCoord * aVector.xCoord + yCoord * aVector.yCoord + zCoord * aVector.zCoord; }

        /// <summary>
        /// Right-handed: X × Y = Z.
        /// </summary>
        public T3DVector CrossProduct(T3DVector aVector) {
            return new T3DVector(yCoord * aVector.zCoord - zCoord * aVector.yCoord, zCoord * aVector.xCoord - xCoord * aVector.zCoord, xCoord * aVector.yCoord - yCoord * aVector.xCoord);
        }

        /// <summary>
        /// Rotates this vector in place by angle radians, right-handed about axis, using the
        /// axis-angle formula. The part along the axis is kept, the perpendicular part is scaled by
        /// cos, and axis × v scaled by sin is added. For (1, 0, 0) about (0, 0, 1) by π/2 the three
        /// parts are 0, 0 and (0, 1, 0). The axis argument is copied, not changed. A zero axis
        /// reduces the result to cos(angle) times this vector.
        /// </summary>
        public void Rotate(T3DVector axis, double angle) {
            T3DVector v1 = new T3DVector();
            T3DVector v2 = new T3DVector();
            T3DVector v3 = new T3DVector();

            v1.AssignData(axis, AssignDataType.Regular);
            v1.Normalize();

            // The unit axis is saved here because v1 is scaled by the projection next and is then
            // no longer unit length.
            v3.AssignData(v1, AssignDataType.Regular);

            double cp = v1.DotProduct(this);
            v1.Scale(cp);

            v2.AssignData(this, AssignDataType.Regular);
            v2.SubVector(v1);
            v2.Scale(Math.Cos(angle));

            v3 = v3.CrossProduct(this);
            v3.Scale(Math.Sin(angle));

            AssignData(v1, AssignDataType.Regular);
            AddVector(v2);
            AddVector(v3);
        }

        /// <summary>
        /// Same formula as Rotate built from operators, with the roles of v2 and v3 swapped.
        /// </summary>
        public void RotateNew(T3DVector axis, double angle) {
            T3DVector v1 = new T3DVector(axis);
            v1.Normalize();

            T3DVector v2 = new T3DVector(v1);

            double cp = DotProduct(v1, this);
            v1.Scale(cp);

            T3DVector v3 = this - v1;
            v3.Scale(Math.Cos(angle));

            v2 = v2.CrossProduct(this);
            v2.Scale(Math.Sin(angle));

            AssignData(v1 + v3 + v2);
        }

        /// <summary>
        /// The angle is negated because CreateArbitraryRotate rotates by minus its argument, so
        /// this turns the same way as Rotate. The axis vector passed in is normalized in place by
        /// that call.
        /// </summary>
        public void Rotate2(T3DVector axis, double angle) {
            T3DTransMatrix m = T3DTransMatrix.CreateArbitraryRotate(axis, -angle);
            m.ApplyTo(this);
        }

        /// <summary>
        /// Each component is divided by a magnitude taken first, so Result may be this vector
        /// itself. A zero vector writes zero into Result.
        /// </summary>
        public void SetUnitVector(T3DVector Result) {
            double mag = this.Magnitude();
            if (mag != 0.0) {
                Result.xCoord = xCoord / mag;
                Result.yCoord = yCoord / mag;
                Result.zCoord = zCoord / mag;
            } else
                Result.Zero();
        }

        /// <summary>
        /// Writes the component of this along aVector: (3, 4, 0) onto (2, 0, 0) gives (3, 0, 0). A
        /// zero aVector copies this unchanged into Result, unlike NormalTo, which yields zero.
        /// </summary>
        public void ProjectOnto(T3DVector aVector, T3DVector Result) {
            double mag = aVector.Magnitude();
            if (mag > 0) {
                double x = aVector.X / mag; double y = aVector.Y / mag; double z = aVector.Z / mag;
                mag = X * x + Y * y + Z * z;
                Result.AssignValues(x * mag, y * mag, z * mag);
            } else
                Result.AssignData(this, Galmevo.Utils.UndoManager.AssignDataType.Regular);
        }

        /// <summary>
        /// Part of this perpendicular to aVector: (3, 4, 0) against (2, 0, 0) gives (0, 4, 0). A
        /// zero aVector returns a zero vector.
        /// </summary>
        public T3DVector NormalTo(T3DVector aVector) {
            double mag = aVector.Magnitude();
            if (mag > 0) {
                double x = aVector.X / mag; double y = aVector.Y / mag; double z = aVector.Z / mag;
                mag = X * x + Y * y + Z * z;
                return new T3DVector(X - x * mag, Y - y * mag, Z - z * mag);
            } else
                return new T3DVector();
        }

        public void NormalTo(T3DVector aVector, T3DVector Result) {
            double mag = aVector.Magnitude();
            if (mag > 0) {
                double x = aVector.X / mag; double y = aVector.Y / mag; double z = aVector.Z / mag;
                mag = X * x + Y * y + Z * z;
                Result.AssignValues(X - x * mag, Y - y * mag, Z - z * mag);
            } else
                Result.Zero();
        }

        /// <summary>
        /// Each component must differ by strictly less than Tolerance, so a tolerance of 0 never
        /// matches. This is an overload and does not override object.Equals.
        /// </summary>
        public bool Equals(T3DVector aVector, double Tolerance) {
            return Math.Abs(xCoord - aVector.xCoord) < Tolerance && Math.Abs(yCoord - aVector.yCoord) < Tolerance && Math.Abs(zCoord - aVector.zCoord) < Tolerance;
        }

        public static bool Equals(T3DVector aVector, T3DVector bVector, double Tolerance) { return aVector.Equals(bVector, Tolerance); }

        /// <summary>
        /// The format receives the three coordinates after UnitsMgr conversion, as arguments 0, 1
        /// and 2.
        /// </summary>
        public string asTextFmt(string FormatStr) { return string.Format(FormatStr, UnitsMgr.Convert(xCoord, UnitType.Length), UnitsMgr.Convert(yCoord, UnitType.Length), UnitsMgr.Convert(zCoord, UnitType.Length)); }
        public string asText() { return this.asTextFmt("{0:F1},{1:F1},{2:F1}"); }
        public override string ToString() { return this.asTextFmt("EVLibrary.T3DVector {0:F2},{1:F2},{2:F2}"); }
        /// <summary>
        /// Passes the raw internal coordinates, not converted ones.
        /// </summary>
        public string asCoordsText() { return UIEditControlsMgr.ShowCoords(null, X, Y, Z); }

        public static double Magnitude(double ax, double ay, double az) { return Math.Sqrt(ax * ax + ay * ay + az * az); }

        /// <summary>
        /// Each access builds a new instance, so callers may mutate the result freely.
        /// </summary>
        public static T3DVector ZeroVector { get { return new T3DVector(0.0, 0.0, 0.0); } }
        public static T3DVector XUnitVector { get { return new T3DVector(1.0, 0.0, 0.0); } }
        public static T3DVector YUnitVector { get { return new T3DVector(0.0, 1.0, 0.0); } }
        public static T3DVector ZUnitVector { get { return new T3DVector(0.0, 0.0, 1.0); } }

        public static T3DVector Add(T3DVector left, T3DVector right) {
            var r = new T3DVector(left);
            r.AddVector(right);
            return r;
        }

        public static T3DVector Subtract(T3DVector left, T3DVector right) {
            var r = new T3DVector(left);
            r.SubVector(right);
            return r;
        }

        /// <summary>
        /// Ignores Z; Distance3DSquared below skips the root for comparisons.
        /// </summary>
        public static double Distance2D(T3DVector apt, T3DVector bpt) { return Math.Sqrt(Math.Pow(apt.X - bpt.X, 2.0) + Math.Pow(apt.Y - bpt.Y, 2.0)); }
        public static double Distance3D(T3DVector apt, T3DVector bpt) { return Math.Sqrt(Math.Pow(apt.X - bpt.X, 2.0) + Math.Pow(apt.Y - bpt.Y, 2.0) + Math.Pow(apt.Z - bpt.Z, 2.0)); }
        public static double Distance3DSquared(T3DVector apt, T3DVector bpt) { return Math.Pow(apt.X - bpt.X, 2.0) + Math.Pow(apt.Y - bpt.Y, 2.0) + Math.Pow(apt.Z - bpt.Z, 2.0); }

        public static T3DVector CrossProduct(T3DVector aVector, T3DVector bVector) {
            return new T3DVector(aVector.yCoord * bVector.zCoord - aVector.zCoord * bVector.yCoord, aVector.zCoord * bVector.xCoord - aVector.xCoord * bVector.zCoord, aVector.xCoord * bVector.yCoord - aVector.yCoord * bVector.xCoord);
        }

        public static double DotProduct(T3DVector aVector, T3DVector bVector) { return aVector.xCoord * bVector.xCoord + aVector.yCoord * bVector.yCoord + aVector.zCoord * bVector.zCoord; }

        /// <summary>
        /// A zero bVector returns a copy of aVector.
        /// </summary>
        public static T3DVector Project(T3DVector aVector, T3DVector bVector) {
            double s = bVector.Magnitude();
            if (s > 0) {
                double x = bVector.X / s; double y = bVector.Y / s; double z = bVector.Z / s;
                s = aVector.X * x + aVector.Y * y + aVector.Z * z;
                return new T3DVector(x * s, y * s, z * s);
            }
            return new T3DVector(aVector);
        }

        /// <summary>
        /// Linear interpolation clamped to the segment: alpha ≤ 0 gives apt and alpha &gt; 1 gives
        /// bpt. With apt (0, 0, 0), bpt (10, 0, 0) and alpha 0.25 the result is (2.5, 0, 0).
        /// </summary>
        public static T3DVector FindIntermediate(T3DVector apt, T3DVector bpt, double alpha) {
            if (alpha <= 0) return new T3DVector(apt);
            if (alpha > 1) return new T3DVector(bpt);
            return new T3DVector(apt.X * (1.0 - alpha) + bpt.X * alpha, apt.Y * (1.0 - alpha) + bpt.Y * alpha, apt.Z * (1.0 - alpha) + bpt.Z * alpha);
        }

        /// <summary>
        /// Same clamping as FindIntermediate, computed as apt + alpha·(bpt − apt).
        /// </summary>
        public static T3DVector FindIntermediateOffset(T3DVector apt, T3DVector bpt, double alpha) {
            if (alpha <= 0) return new T3DVector(apt);
            if (alpha > 1) return new T3DVector(bpt);
            return apt + alpha * (bpt - apt);
        }

        /// <summary>
        /// No clamping, so alpha outside 0..1 extrapolates: 1.5 gives (15, 0, 0) and -0.5 gives
        /// (-5, 0, 0) for the points above.
        /// </summary>
        public static T3DVector FindIntermediateFull(T3DVector apt, T3DVector bpt, double alpha) {
            return new T3DVector(apt.X * (1.0 - alpha) + bpt.X * alpha, apt.Y * (1.0 - alpha) + bpt.Y * alpha, apt.Z * (1.0 - alpha) + bpt.Z * alpha);
        }

        /// <summary>
        /// step is a distance along the segment: with a distance of 10, step 4 gives alpha 0.4 and
        /// (4, 0, 0), while step 15 clamps to bpt. Points closer than 1e-6 give alpha 0 and return
        /// apt.
        /// </summary>
        public static T3DVector FindIntermediateAtStep(T3DVector apt, T3DVector bpt, double step) {
            var dist = T3DVector.Distance3D(apt, bpt);
            double alpha = dist < 1e-6 ? 0 : step / dist;
            return FindIntermediate(apt, bpt, alpha);
        }

        /// <summary>
        /// Unclamped variant: step 15 gives (15, 0, 0), and a negative step moves back past apt.
        /// </summary>
        public static T3DVector FindIntermediateAtStepFull(T3DVector apt, T3DVector bpt, double step) {
            var dist = T3DVector.Distance3D(apt, bpt);
            double alpha = dist < 1e-6 ? 0 : step / dist;
            return FindIntermediateFull(apt, bpt, alpha);
        }

        /// <summary>
        /// Narrows each coordinate to float, so precision drops to about seven significant digits.
        /// </summary>
        public Vector3 ToVector3() { return new Vector3((float)xCoord, (float)yCoord, (float)zCoord); }
        public SoundLocation ToSoundLocation() { return new SoundLocation(this.xCoord, this.yCoord, this.zCoord); }

        #region ICloneable Members

        public virtual void AssignData(object anObj) { AssignData(anObj, AssignDataType.Regular); }
        /// <summary>
        /// Copies only the three coordinates, through the X, Y and Z setters. A null or non-vector
        /// source throws ArgumentException.
        /// </summary>
        public virtual void AssignData(object anObj, AssignDataType assignType) {
            T3DVector sVect = anObj as T3DVector;
            if (sVect == null)
                throw new ArgumentException("Attempted AssignData from non T3DVector object");
            X = sVect.xCoord;
            Y = sVect.yCoord;
            Z = sVect.zCoord;
        }

        /// <summary>
        /// Always creates a plain T3DVector, even when called on a subclass, and copies only the
        /// coordinates.
        /// </summary>
        public virtual object Clone() {
            T3DVector aPt = new T3DVector();
            aPt.AssignData(this, AssignDataType.Regular);
            return aPt;
        }

        #endregion

        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema() {
            return null;
        }

        /// <summary>
        /// The reader must be an XmlExtendedReader. The names x, y and z must match WriteXml.
        /// </summary>
        public virtual void ReadXml(XmlReader reader) {
            var xml = reader as XmlExtendedReader;
            this.xCoord = xml.ReadDouble("x");
            this.yCoord = xml.ReadDouble("y");
            this.zCoord = xml.ReadDouble("z");
        }

        public virtual void WriteXml(XmlWriter writer) {
            var xml = writer as XmlExtendedWriter;
            xml.WriteValue("x", this.xCoord);
            xml.WriteValue("y", this.yCoord);
            xml.WriteValue("z", this.zCoord);
        }

        #endregion

        #region IOctreeLeaf Members

        /// <summary>
        /// The octree gets the vector itself; T3DVectorPayload overrides this to return its
        /// payload.
        /// </summary>
        public virtual object LeafObject { get { return this; } }

        /// <summary>
        /// Skips the division when the squared length is already within twice double machine
        /// epsilon (2^-52) of 1. A zero vector ends with NaN components from 0 divided by 0.
        /// </summary>
        public void normalize() {
            const double EPSILON = 2.2204460492503130808472633361816E-16;

            double mag = X*X + Y*Y + Z*Z;
            double mag1 = mag - 1.0;
            if (mag1 > 2 * EPSILON || mag1 < -2 * EPSILON) {
                mag = Math.Sqrt(mag);
                xCoord /= mag;
                yCoord /= mag;
                zCoord /= mag;
            }
        }


        /// <summary>
        /// Sets this to v1 − v2 without allocating. It works when this is v1 or v2, because each
        /// component reads only its own inputs.
        /// </summary>
        public void AssignFromSub(T3DVector v1, T3DVector v2) {
            xCoord = v1.xCoord - v2.xCoord; 
            yCoord = v1.yCoord - v2.yCoord; 
            zCoord = v1.zCoord - v2.zCoord;
        }

        /// <summary>
        /// The cross components go into locals first because this may be v1 or v2; writing xCoord
        /// early would change the inputs to crossY and crossZ.
        /// </summary>
        public void AssignFromCross(T3DVector v1, T3DVector v2) {
            double crossX = v1.yCoord * v2.zCoord - v1.zCoord * v2.yCoord;
            double crossY = v1.zCoord * v2.xCoord - v1.xCoord * v2.zCoord;
            double crossZ = v1.xCoord * v2.yCoord - v1.yCoord * v2.xCoord;
            xCoord = crossX;
            yCoord = crossY;
            zCoord = crossZ;
        }
      
        #endregion
    }

    /// <summary>
    /// A point carrying an arbitrary object, which the octree sees as the leaf object.
    /// </summary>
    public class T3DVectorPayload : T3DVector, IOctreeLeaf
    {
        /// <summary>
        /// AssignData copies the reference, so two instances then share one payload object.
        /// </summary>
        public object _Payload;

        public T3DVectorPayload() { }
        public T3DVectorPayload(T3DVector p, object data) : base(p) {
            _Payload = data;
        }

        /// <summary>
        /// The source must also be a T3DVectorPayload; a plain T3DVector throws ArgumentException
        /// before any field changes.
        /// </summary>
        public override void AssignData(object anObj, AssignDataType assignType) {
            var tmp = anObj as T3DVectorPayload;
            if (tmp == null)
                throw new ArgumentException("Attempted AssignData from non T3DVectorPayload object");
            base.AssignData(anObj, assignType);
            this._Payload = tmp._Payload;
        }

        /// <summary>
        /// With a payload, the coordinates appear to one decimal and are followed by a space and
        /// the payload's text. Without one, the base format is used.
        /// </summary>
        public override string ToString() {
            if (this._Payload == null)
                return base.ToString();
            else
                return this.asTextFmt("{0:F1},{1:F1},{2:F1} ") + this._Payload.ToString();
        }

        #region IOctreeLeaf Members

        /// <summary>
        /// May be null when no payload was given.
        /// </summary>
        public override object LeafObject { get { return this._Payload; } }

        #endregion
    }
}
