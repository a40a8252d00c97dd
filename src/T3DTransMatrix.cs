/*
 * Holds a 4×4 double matrix for affine 3D transforms in row-vector form: a point (x, y, z, 1) is
 * multiplied on the left, so rows 0–2 carry the linear part and row 3 the translation. Identity,
 * Translation, Scaling and the axis rotations each overwrite the whole matrix. MultiplyBy composes
 * one transform after another, and the ApplyTo and Apply overloads transform vectors and points.
 * CalcInverse fills another matrix with the inverse, while AssignData, Clone and the XML members
 * copy or persist the sixteen coefficients.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;

namespace Galmevo.EVLibrary
{
    [XSerializable]
    public class T3DTransMatrix : ICloneable, IXmlSerializable
    {
        /// <summary>
        /// Indexed [row, column]. A new instance starts as all zeros, not identity, so call
        /// Identity or one of the builders before applying it.
        /// </summary>
        public double[,] _Coef = new double[4, 4];

        public T3DTransMatrix() { }

        /// <summary>
        /// Each vector fills a column, so after ApplyTo the new x is v1 dotted with the point, y
        /// uses v2 and z uses v3. Row 3 and column 3 get the identity part, so there is no
        /// translation.
        /// </summary>
        public T3DTransMatrix(T3DVector v1, T3DVector v2, T3DVector v3) {
            this._Coef[0, 0] = v1.X;
            this._Coef[1, 0] = v1.Y;
            this._Coef[2, 0] = v1.Z;
            this._Coef[3, 0] = 0.0;
            this._Coef[0, 1] = v2.X;
            this._Coef[1, 1] = v2.Y;
            this._Coef[2, 1] = v2.Z;
            this._Coef[3, 1] = 0.0;
            this._Coef[0, 2] = v3.X;
            this._Coef[1, 2] = v3.Y;
            this._Coef[2, 2] = v3.Z;
            this._Coef[3, 2] = 0.0;
            this._Coef[0, 3] = 0.0;
            this._Coef[1, 3] = 0.0;
            this._Coef[2, 3] = 0.0;
            this._Coef[3, 3] = 1.0;
        }

        public void Identity() {
            for (int row = 0; row < 4; row++) {
                for (int col = 0; col < 4; col++) {
                    if (row == col)
                        _Coef[row, col] = 1.0;
                    else
                        _Coef[row, col] = 0.0;
                }
            }
        }

        public void Zero() {
            for (int row = 0; row < 4; row++) {
                for (int col = 0; col < 4; col++) {
                    _Coef[row, col] = 0.0;
                }
            }
        }

        /// <summary>
        /// Lists all sixteen entries row by row, each to three decimals in the current culture and
        /// followed by a tab, so the string ends with a tab.
        /// </summary>
        public override string ToString() {
            string sRef = "";
            for (int i = 0; i < 4; i++) {
                for (int j = 0; j < 4; j++) {
                    sRef = sRef + _Coef[i, j].ToString("f3") + "\t";
                }
            }
            return sRef;
        }

        /// <summary>
        /// Replaces this matrix with this × aMatrix; in row-vector form the result applies this
        /// transform first and aMatrix second. Only columns 0–2 are recomputed. Column 3 keeps this
        /// matrix's values, which equals the full product whenever aMatrix's last column is (0, 0,
        /// 0, 1).
        /// </summary>
        public void MultiplyBy(T3DTransMatrix aMatrix) {
            // The product goes to a scratch array because every entry in row k still needs the old
            // values of that whole row.
            double[,] Result = new double[4, 4];
            for (int k = 0; k < 4; k++) {
                for (int j = 0; j < 3; j++) {
                    Result[k, j] = 0.0;
                    for (int i = 0; i < 4; i++) {
                        Result[k, j] += _Coef[k, i] * aMatrix._Coef[i, j];
                    }
                }
            }
            for (int k = 0; k < 4; k++) {
                for (int j = 0; j < 3; j++) {
                    _Coef[k, j] = Result[k, j];
                }
            }
        }

        /// <summary>
        /// Replaces the matrix. The offsets go into row 3, so ApplyTo adds them to x, y and z.
        /// </summary>
        public void Translation(double ax, double ay, double az) {
            Identity();
            _Coef[3, 0] = ax;
            _Coef[3, 1] = ay;
            _Coef[3, 2] = az;
        }

        /// <summary>
        /// Diagonal scale with no translation; a zero factor collapses that axis.
        /// </summary>
        public void Scaling(double ax, double ay, double az) {
            Zero();
            _Coef[0, 0] = ax;
            _Coef[1, 1] = ay;
            _Coef[2, 2] = az;
            _Coef[3, 3] = 1.0;
        }

        /// <summary>
        /// Right-handed rotation about X by angle radians: for angle π/2, ApplyTo sends (0, 1, 0)
        /// to (0, 0, 1).
        /// </summary>
        public void Xrotation(double angle) {
            Zero();
            _Coef[0, 0] = 1.0;
            _Coef[1, 1] = Math.Cos(angle);
            _Coef[2, 2] = _Coef[1, 1];
            _Coef[1, 2] = Math.Sin(angle);
            _Coef[2, 1] = -_Coef[1, 2];
            _Coef[3, 3] = 1.0;
        }

        /// <summary>
        /// Right-handed rotation about Y: for angle π/2, (0, 0, 1) goes to (1, 0, 0).
        /// </summary>
        public void Yrotation(double angle) {
            Zero();
            _Coef[1, 1] = 1.0;
            _Coef[0, 0] = Math.Cos(angle);
            _Coef[2, 2] = _Coef[0, 0];
            _Coef[2, 0] = Math.Sin(angle);
            _Coef[0, 2] = -_Coef[2, 0];
            _Coef[3, 3] = 1.0;
        }

        /// <summary>
        /// Right-handed rotation about Z: for angle π/2, (1, 0, 0) goes to (0, 1, 0).
        /// </summary>
        public void Zrotation(double angle) {
            Zero();
            _Coef[2, 2] = 1.0;
            _Coef[0, 0] = Math.Cos(angle);
            _Coef[1, 1] = _Coef[0, 0];
            _Coef[0, 1] = Math.Sin(angle);
            _Coef[1, 0] = -_Coef[0, 1];
            _Coef[3, 3] = 1.0;
        }

        /// <summary>
        /// Builds the axis-angle rotation matrix at -angle, so it turns points the opposite way to
        /// the builders above: with axis (0, 0, 1) it equals Zrotation(-angle). The axis is
        /// normalized in place, so the caller's vector ends with unit length. A zero axis stays
        /// zero and gives cos(angle) on the diagonal.
        /// </summary>
        public static T3DTransMatrix CreateArbitraryRotate(T3DVector axis, double angle) {
            double c = Math.Cos(-angle), s = Math.Sin(-angle), t;

            T3DVector v1, v2;

            t = 1.0 - c;
            axis.Normalize();

            // v1, v2 and v3 become columns 0–2 through the constructor, which adds no translation.
            v1 = new T3DVector(t * axis.X * axis.X + c, t * axis.X * axis.Y - s * axis.Z, t * axis.X * axis.Z + s * axis.Y);
            v2 = new T3DVector(t * axis.X * axis.Y + s * axis.Z, t * axis.Y * axis.Y + c, t * axis.Y * axis.Z - s * axis.X);
            var v3 = new T3DVector(t * axis.X * axis.Z - s * axis.Y, t * axis.Y * axis.Z + s * axis.X, t * axis.Z * axis.Z + c);

            return new T3DTransMatrix(v1, v2, v3);
        }

        /// <summary>
        /// Transforms aVector in place as a point, adding row 3's translation. All three results
        /// are computed before any field is written, because each one uses the old X, Y and Z.
        /// </summary>
        public void ApplyTo(T3DVector aVector) {
            double x = _Coef[0, 0] * aVector.X + _Coef[1, 0] * aVector.Y + _Coef[2, 0] * aVector.Z + _Coef[3, 0];
            double y = _Coef[0, 1] * aVector.X + _Coef[1, 1] * aVector.Y + _Coef[2, 1] * aVector.Z + _Coef[3, 1];
            double z = _Coef[0, 2] * aVector.X + _Coef[1, 2] * aVector.Y + _Coef[2, 2] * aVector.Z + _Coef[3, 2];
            aVector.X = x;
            aVector.Y = y;
            aVector.Z = z;
        }

        /// <summary>
        /// Copies of x and y are kept because aPt.x is overwritten before y is computed; z is read
        /// before it changes. Math.Round sends halves to the even neighbour, and Convert.ToInt32
        /// throws OverflowException outside the int range.
        /// </summary>
        public void ApplyTo(TXPoint aPt) {
            double hld1 = aPt.x;
            double hld2 = aPt.y;
            aPt.x = Convert.ToInt32(Math.Round(_Coef[0, 0] * hld1 + _Coef[1, 0] * hld2 + _Coef[2, 0] * aPt.z + _Coef[3, 0]));
            aPt.y = Convert.ToInt32(Math.Round(_Coef[0, 1] * hld1 + _Coef[1, 1] * hld2 + _Coef[2, 1] * aPt.z + _Coef[3, 1]));
            aPt.z = _Coef[0, 2] * hld1 + _Coef[1, 2] * hld2 + _Coef[2, 2] * aPt.z + _Coef[3, 2];
        }

        /// <summary>
        /// 2D form: the point is treated as having z = 0, so row 2 and column 2 play no part. ref
        /// is needed because Point is a struct.
        /// </summary>
        public void ApplyTo(ref System.Drawing.Point aPt) {
            double hld1 = aPt.X;
            double hld2 = aPt.Y;
            aPt.X = Convert.ToInt32(Math.Round(_Coef[0, 0] * hld1 + _Coef[1, 0] * hld2 + _Coef[3, 0]));
            aPt.Y = Convert.ToInt32(Math.Round(_Coef[0, 1] * hld1 + _Coef[1, 1] * hld2 + _Coef[3, 1]));
        }

        /// <summary>
        /// Writes the transformed point into Result and leaves aVector alone. Result must be a
        /// different object from aVector, because Result.X is written before aVector.X is read
        /// again for Y and Z.
        /// </summary>
        public void Apply(T3DVector aVector, T3DVector Result) {
            Result.X = _Coef[0, 0] * aVector.X + _Coef[1, 0] * aVector.Y + _Coef[2, 0] * aVector.Z + _Coef[3, 0];
            Result.Y = _Coef[0, 1] * aVector.X + _Coef[1, 1] * aVector.Y + _Coef[2, 1] * aVector.Z + _Coef[3, 1];
            Result.Z = _Coef[0, 2] * aVector.X + _Coef[1, 2] * aVector.Y + _Coef[2, 2] * aVector.Z + _Coef[3, 2];
        }

        /// <summary>
        /// Gauss-Jordan elimination with full pivoting, run in place on a copy of this matrix held
        /// in aInv; this matrix is not changed. Throws InvalidTransformException when no nonzero
        /// pivot remains, as happens for a singular matrix.
        /// </summary>
        public void CalcInverse(T3DTransMatrix aInv) {
            int[,] ipvt = new int[4, 2];
            // Counts how often each column has served as pivot; rows and columns with count 1 are
            // left out of later pivot searches.
            int[] done = new int[4];
            double[] diag = new double[4];

            aInv.AssignData(this, AssignDataType.Regular);

            double sign = 1.0;
            for (int i = 0; i < 4; i++)
                done[i] = 0;
            // Each pass picks the unpivoted entry of largest magnitude, so any pivot found is
            // nonzero.
            for (int k = 0; k < 4; k++) {
                double aMax = 0.0;
                int ik = -1, jk = -1;
                for (int i = 0; i < 4; i++) {
                    if (done[i] != 1) {
                        for (int j = 0; j < 4; j++) {
                            if (done[j] < 1) {
                                if (Math.Abs(aMax) < Math.Abs(aInv._Coef[i, j])) {
                                    ik = i;
                                    jk = j;
                                    aMax = aInv._Coef[i, j];
                                }
                            } else if (done[j] > 1) {
                                throw new InvalidTransformException("Matrix inversion error 1");
                            }
                        }
                    }
                }
                // jk stays -1 only when every remaining candidate is zero.
                if (jk == -1) {
                    throw new InvalidTransformException("Matrix inversion error 2");
                }

                done[jk] = done[jk] + 1;
                // Swaps rows ik and jk to move the pivot onto the diagonal; ipvt records the pair
                // so the matching column swap can be undone at the end.
                if (ik != jk) {
                    sign = -sign;
                    for (int j = 0; j < 4; j++) {
                        aMax = aInv._Coef[ik, j];
                        aInv._Coef[ik, j] = aInv._Coef[jk, j];
                        aInv._Coef[jk, j] = aMax;
                    }
                }
                ipvt[k, 0] = ik;
                ipvt[k, 1] = jk;
                diag[k] = aInv._Coef[jk, jk];
                sign *= diag[k];
                // Setting the pivot to 1 before dividing the row leaves 1/pivot in its place,
                // which builds the inverse in the same array.
                aInv._Coef[jk, jk] = 1.0;
                for (int j = 0; j < 4; j++) {
                    aInv._Coef[jk, j] = aInv._Coef[jk, j] / diag[k];
                }
                for (int i = 0; i < 4; i++) {
                    if (i != jk) {
                        // The pivot-column entry is saved and zeroed before the row update, so
                        // that slot ends as -entry/pivot, again building the inverse in place.
                        aMax = aInv._Coef[i, jk];
                        aInv._Coef[i, jk] = 0.0;
                        for (int j = 0; j < 4; j++) {
                            aInv._Coef[i, j] = aInv._Coef[i, j] - aInv._Coef[jk, j] * aMax;
                        }
                    }
                }
            }
            // Row swaps made during elimination become column swaps of the inverse, undone in
            // reverse pivot order.
            for (int k = 0; k < 4; k++) {
                int j = 3 - k;
                if (ipvt[j, 0] != ipvt[j, 1]) {
                    int i = ipvt[j, 0];
                    int jj = ipvt[j, 1];
                    for (int l = 0; l < 4; l++) {
                        double T = aInv._Coef[l, i];
                        aInv._Coef[l, i] = aInv._Coef[l, jj];
                        aInv._Coef[l, jj] = T;
                    }
                }
            }
        }

        #region ICloneable Members

        /// <summary>
        /// The new matrix gets its own array holding the same sixteen values.
        /// </summary>
        public object Clone() {
            T3DTransMatrix aMatrix = new T3DTransMatrix();
            aMatrix.AssignData(this, AssignDataType.Regular);
            return aMatrix;
        }

        #endregion

        #region IXmlSerializable Members

        public System.Xml.Schema.XmlSchema GetSchema() {
            return null;
        }

        /// <summary>
        /// The reader must be an XmlExtendedReader, and the element name "Coef" must match the one
        /// WriteXml uses.
        /// </summary>
        public void ReadXml(XmlReader reader) {
            var xml = reader as XmlExtendedReader;
            xml.ReadArray2<double>("Coef", ref this._Coef);
        }

        public void WriteXml(XmlWriter writer) {
            var xml = writer as XmlExtendedWriter;
            xml.WriteArray2("Coef", _Coef);
        }

        #endregion

        /// <summary>
        /// Copies all sixteen doubles in row-major order into this instance's existing array. A
        /// null or non-matrix source throws ArgumentException.
        /// </summary>
        public void AssignData(object anObj, AssignDataType assignType) {
            var sm = anObj as T3DTransMatrix;
            if (sm == null)
                throw new ArgumentException("Attempted AssignData from non T3DTransMatrix object");
            Array.Copy(sm._Coef, this._Coef, 4 * 4);
        }
    }
}
