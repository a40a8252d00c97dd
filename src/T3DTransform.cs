using System;
using System.Xml;
using System.Xml.Serialization;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// An affine 3D transform held as a T3DTransMatrix and its inverse. It follows the matrix's
    /// row-vector convention, so each Translate/Rotate/Scale call is multiplied on the right and
    /// acts after the calls made before it. ReadyToUse computes the inverse and marks the transform
    /// valid; the Translate/Rotate/Scale calls mark it invalid again.
    /// </summary>
    [XSerializable]
    public class T3DTransform : ICloneable, IXmlSerializable
    {
        protected T3DTransMatrix _Matrix = new T3DTransMatrix();
        protected T3DTransMatrix _Inverse = new T3DTransMatrix();
        protected bool _Valid;
        /// <summary>Called by ReadyToUse once the matrix and its inverse agree.</summary>
        protected Action<T3DTransform> _OnChange;

        public bool Valid { get { return _Valid; } }
        public T3DTransMatrix Matrix { get { return _Matrix; } }
        public T3DTransMatrix Inverse { get { return _Inverse; } }

        public T3DTransform()
        {
            _Matrix.Identity();
            _Inverse.Identity();
        }

        /// <summary>
        /// A viewing transform: the eye goes to the origin, the view direction (eye to centre)
        /// to -Z and the up vector to +Y, with X to the right, as gluLookAt does. Call ReadyToUse
        /// before use.
        /// </summary>
        public T3DTransform(T3DVector eye, T3DVector centre, T3DVector up) : this()
        {
            T3DVector f = new T3DVector(eye, centre);
            f.Normalize();
            T3DVector s = f.CrossProduct(up);
            s.Normalize();
            T3DVector u = s.CrossProduct(f);
            T3DVector back = new T3DVector(-f.X, -f.Y, -f.Z);
            _Matrix = new T3DTransMatrix(s, u, back);
            _Matrix._Coef[3, 0] = -s.DotProduct(eye);
            _Matrix._Coef[3, 1] = -u.DotProduct(eye);
            _Matrix._Coef[3, 2] = -back.DotProduct(eye);
        }

        /// <summary>
        /// An up vector for a view along normal: world Z made perpendicular to the normal, or world
        /// Y when the normal is vertical.
        /// </summary>
        public static T3DVector CreateUpVector(T3DVector eye, T3DVector normal)
        {
            T3DVector n = new T3DVector(normal);
            n.Normalize();
            T3DVector up = T3DVector.ZUnitVector.Clone() as T3DVector;
            if (Math.Abs(n.DotProduct(up)) > 0.999)
                up = T3DVector.YUnitVector.Clone() as T3DVector;
            double d = n.DotProduct(up);
            up = new T3DVector(up.X - d * n.X, up.Y - d * n.Y, up.Z - d * n.Z);
            up.Normalize();
            return up;
        }

        #region Building
        public void Translate(double x, double y, double z)
        {
            T3DTransMatrix m = new T3DTransMatrix();
            m.Translation(x, y, z);
            Combine(m);
        }

        public void Translate(T3DVector offset)
        {
            Translate(offset.X, offset.Y, offset.Z);
        }

        public void RotateAboutX(double angle)
        {
            T3DTransMatrix m = new T3DTransMatrix();
            m.Xrotation(angle);
            Combine(m);
        }

        public void RotateAboutY(double angle)
        {
            T3DTransMatrix m = new T3DTransMatrix();
            m.Yrotation(angle);
            Combine(m);
        }

        public void RotateAboutZ(double angle)
        {
            T3DTransMatrix m = new T3DTransMatrix();
            m.Zrotation(angle);
            Combine(m);
        }

        /// <summary>
        /// Rotation about axis through the origin, clockwise as seen from the axis tip (the opposite
        /// sense to T3DVector.Rotate): SelectTool measures its angle in window coordinates (y down)
        /// and turns about the screen normal, which points at the viewer, so the selection follows
        /// the pointer. The caller's axis is left unchanged.
        /// </summary>
        public void RotateAboutAxis(T3DVector axis, double angle)
        {
            // CreateArbitraryRotate negates the angle and normalizes its argument in place.
            Combine(T3DTransMatrix.CreateArbitraryRotate(new T3DVector(axis), angle));
        }

        public void Scale(double x, double y, double z)
        {
            T3DTransMatrix m = new T3DTransMatrix();
            m.Scaling(x, y, z);
            Combine(m);
        }

        private void Combine(T3DTransMatrix m)
        {
            _Matrix.MultiplyBy(m);
            _Valid = false;
        }

        /// <summary>Computes the inverse and marks the transform valid.</summary>
        public virtual void ReadyToUse()
        {
            _Matrix.CalcInverse(_Inverse);
            _Valid = true;
            _OnChange?.Invoke(this);
        }

        public void RaiseException(string message)
        {
            throw new InvalidTransformException(message);
        }
        #endregion

        #region Applying
        private void CheckValid()
        {
            if (!_Valid)
                RaiseException(Properties.strResources.stTransInvld);
        }

        /// <summary>Transforms the vector in place.</summary>
        public void ApplyTransform(T3DVector vector)
        {
            CheckValid();
            _Matrix.ApplyTo(vector);
        }

        /// <summary>Inverse-transforms the vector in place.</summary>
        public void ApplyInversion(T3DVector vector)
        {
            CheckValid();
            _Inverse.ApplyTo(vector);
        }

        public T3DVector Transform(T3DVector vector)
        {
            T3DVector result = new T3DVector();
            Transform(vector, result);
            return result;
        }

        /// <summary>Puts the transformed source into result; the two may be the same object.</summary>
        public void Transform(T3DVector source, T3DVector result)
        {
            CheckValid();
            Apply(_Matrix, source, result);
        }

        public T3DVector Invert(T3DVector vector)
        {
            T3DVector result = new T3DVector();
            Invert(vector, result);
            return result;
        }

        /// <summary>Puts the inverse-transformed source into result; the two may be the same object.</summary>
        public void Invert(T3DVector source, T3DVector result)
        {
            CheckValid();
            Apply(_Inverse, source, result);
        }

        private static void Apply(T3DTransMatrix m, T3DVector source, T3DVector result)
        {
            if (ReferenceEquals(source, result))
                m.ApplyTo(result);
            else
                m.Apply(source, result);
        }
        #endregion

        #region ICloneable, AssignData
        public virtual object Clone()
        {
            T3DTransform t = new T3DTransform();
            t.AssignData(this, AssignDataType.Undo);
            return t;
        }

        public virtual void AssignData(object anObj, AssignDataType assignType)
        {
            T3DTransform t = anObj as T3DTransform;
            if (t == null)
                throw new ArgumentException("Attempted AssignData from non T3DTransform object");
            _Matrix.AssignData(t._Matrix, assignType);
            _Inverse.AssignData(t._Inverse, assignType);
            _Valid = t._Valid;
        }
        #endregion

        #region IXmlSerializable
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public virtual void ReadXml(XmlReader reader)
        {
            XmlExtendedReader r = reader as XmlExtendedReader;
            _Matrix = (T3DTransMatrix)r.ReadObjectValue("Matrix");
            _Inverse = (T3DTransMatrix)r.ReadObjectValue("Inverse");
            _Valid = r.ReadBool("Valid", false);
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            XmlExtendedWriter w = writer as XmlExtendedWriter;
            w.WriteValue("Matrix", _Matrix);
            w.WriteValue("Inverse", _Inverse);
            w.WriteValue("Valid", _Valid);
        }
        #endregion
    }
}
