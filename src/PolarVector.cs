#region EXTERNALLY DEFINED STATICS   /////////////////////////////////////////////////////////////////////////////////////////////
#endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

#region USING DIRECTIVES    /////////////////////////////////////////////////////////////////////////////////////////////////////
using System;
using System.Xml;
using Galmevo.Utils;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;
#endregion  /////////////////////////////////////////////////////////////////////////////////////////////////////////////////

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// A radial vector with a start point and a length - the coordinates hold the unit direction
    /// </summary>
    [XSerializable]
    public class PolarVector : T3DVector
    {
        #region INTERNAL VARIABLE DEFINITIONS   ////////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Length is kept apart from the unit direction in the coordinates, so each end point is
        /// StartPt + direction * Length.
        /// </summary>
        private double _Length;
        /// <summary>
        /// The start point is created empty and later overwritten in place by AssignStart, so
        /// callers that hold StartPt keep seeing the current start.
        /// </summary>
        private T3DVector _StartPt = new T3DVector();
        #endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        #region CONSTRUCTORS  //////////////////////////////////////////////////////////////////////////////////////////////////////
        public PolarVector() { }
        public PolarVector(T3DVector aPt) : base(aPt) { }
        /// <summary>
        /// The angles are in radians. The vertical angle is measured from +Z, so 0 points straight
        /// up.
        /// </summary>
        public PolarVector(double ahorAngle, double averAngle, double len) { AssignFromAngles(ahorAngle, averAngle, len); }
        /// <summary>Used to create the Vector from its horizontal and vertical angles and its length.</summary>
        /// <param name="startPt">If not null, used to define the starting point for the vector.</param>
        /// <param name="ahorAngle">the horizontal angle</param>
        /// <param name="averAngle">the Vertical angle</param>
        /// <param name="len">the length</param>
        public PolarVector(T3DVector startPt, double ahorAngle, double averAngle, double len)
        {
            // With a null start point the start stays at the default T3DVector.
            if (startPt != null) { AssignStart(startPt); }
            AssignFromAngles(ahorAngle, averAngle, len);
        }
        public PolarVector(T3DVector startPt, T3DVector endPt)
        {
            // When both points are null the direction stays at the default coordinates and Length
            // stays 0.
            if (startPt != null) { AssignStart(startPt); }
            if (endPt != null) { AssignEnd(endPt); }
        }
        #endregion  ////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        #region PUBLIC PROPERTIES //////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>Start point of the Vector - the centre for the polar angles</summary>
        public T3DVector StartPt { get => _StartPt; }
        /// <summary>Alias for XCoord</summary>
        public double a { get => xCoord; }
        /// <summary>Alias for YCoord</summary>
        public double b { get => yCoord; }
        /// <summary>Alias for ZCoord</summary>
        public double c { get => zCoord; }
        /// <summary>The length of the vector</summary>
        public double Length { get => _Length; set => _Length = value; }
        #endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        #region METHODS   //////////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>Assignes StartPt to a copy of p</summary>
        public void AssignStart(T3DVector p)
        {
            // The values are copied field by field, so later changes to p do not move the start.
            StartPt.X = p.X;
            StartPt.Y = p.Y;
            StartPt.Z = p.Z;
        }
        /// <summary>Sets the end point based on radial values ax, ay and az</summary>
        public override void AssignValues(double ax, double ay, double az)
        {
            // The new values become the coordinates, and the length is their distance from
            // StartPt. The direction is not normalised here.
            base.AssignValues(ax, ay, az);      //call the super class for assignment code
            _Length = T3DVector.Magnitude(StartPt.X - ax, StartPt.Y - ay, StartPt.Z - az);   //calc the length based on the values assigned
        }
        public void AssignFromAngles(double ahorAngle, double averAngle, double len)
        {
            _Length = len;
            // Horizontal angle 0 points along +Y and angle π/2 points along +X, as with a compass
            // bearing. Example: hor = π/2 and ver = π/2 give (1, 0, 0).
            xCoord = System.Math.Sin(averAngle) * System.Math.Sin(ahorAngle);
            yCoord = System.Math.Sin(averAngle) * System.Math.Cos(ahorAngle);
            zCoord = System.Math.Cos(averAngle);
        }
        public void AssignEnd(T3DVector p)
        {
            // Length is taken first because it is the divisor that turns the offset into a unit
            // direction.
            _Length = T3DVector.Magnitude(StartPt.X - p.X, StartPt.Y - p.Y, StartPt.Z - p.Z);
            // An end within 1e-6 of the start would divide by nearly zero, so the direction is
            // zeroed instead. The end point then equals the start.
            if (System.Math.Abs(_Length) > 1e-6)
            {
                xCoord = (p.X - StartPt.X) / _Length;
                yCoord = (p.Y - StartPt.Y) / _Length;
                zCoord = (p.Z - StartPt.Z) / _Length;
            }
            else { xCoord = 0.0; yCoord = 0.0; zCoord = 0.0; };
        }
        /// <summary> Returns a copy of the internally uses point for the end of the vector.</summary>
        public void GetEndPoint(T3DVector Pt)
        {
            // This writes into the caller's point so no new object is allocated.
            Pt.X = StartPt.X + xCoord * _Length;
            Pt.Y = StartPt.Y + yCoord * _Length;
            Pt.Z = StartPt.Z + zCoord * _Length;
        }
        /// <summary> Returns a copy of the internally uses point for the end of the vector.</summary>
        public T3DVector GetEndPoint() { return new T3DVector(StartPt.X + xCoord * _Length, StartPt.Y + yCoord * _Length, StartPt.Z + zCoord * _Length); }
        /// <summary>
        /// The same direction and length are used, but they are measured from NewStart instead of
        /// StartPt.
        /// </summary>
        public void GetEndPointFromPt(T3DVector Pt, T3DVector NewStart)
        {
            Pt.X = NewStart.X + xCoord * _Length;
            Pt.Y = NewStart.Y + yCoord * _Length;
            Pt.Z = NewStart.Z + zCoord * _Length;
        }
        /// <summary> Returns a copy of the internally uses point for the end of the vector.</summary>
        public T3DVector EndPoint() { return new T3DVector(StartPt.X + xCoord * _Length, StartPt.Y + yCoord * _Length, StartPt.Z + zCoord * _Length); }
        /// <summary>
        /// d is measured along the unit direction, so d = Length gives the end point and a negative
        /// d goes back behind the start.
        /// </summary>
        public T3DVector GetPointAtDist(double d) { return new T3DVector(StartPt.X + xCoord * d, StartPt.Y + yCoord * d, StartPt.Z + zCoord * d); }
        /// <summary>Sets the point for the given distance</summary>
        public void SetPointAtDist(double d, T3DVector p) { p.AssignValues(StartPt.X + xCoord * d, StartPt.Y + yCoord * d, StartPt.Z + zCoord * d); }
        /// <summary> Returns the length of the horizontal component of the vector. i.e. the projection of the vector on the horizontal plane.</summary>
        public double HorzLength() { return _Length * System.Math.Sqrt(xCoord * xCoord + yCoord * yCoord); }
        /// <summary>
        /// The base class reads the direction coordinates first. Length and StartPt must then be
        /// read in the same order WriteXml writes them.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);  //note this reads from the coordinate part of info as well
            XmlExtendedReader r = reader as XmlExtendedReader;
            _Length = r.ReadDouble("Length");
            // This replaces the StartPt object itself, so any reference to the old StartPt no
            // longer follows this vector.
            _StartPt = (T3DVector)r.ReadObjectValue("StartPt");
        }
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter w = writer as XmlExtendedWriter;
            w.WriteValue("Length", _Length);
            w.WriteValue("StartPt", _StartPt);
        }
        /// <summary> As per IClonable, returns a deep copy of this polarvector.</summary>
        /// <returns>A deep copy of this polarvector.</returns>
        public override object Clone()
        {
            // Cloning goes through AssignData, so the start point is copied by value and not
            // shared with the source.
            PolarVector p = new PolarVector();
            p.AssignData(this, AssignDataType.Undo);
            return p;
        }
        /// <summary>As per UndoManager class description.</summary>
        public override void AssignData(object anObj)
        {
            AssignData(anObj, AssignDataType.Undo);
        }
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            // Only a PolarVector or a subclass is accepted. Any other object raises
            // ArgumentException.
            if (!(anObj is PolarVector aPolarVector))
            {
                throw new System.ArgumentException("Attempted AssignData from non PolarVector object");
            }
            base.AssignData(anObj, assignType);
            _Length = aPolarVector._Length;
            // The source start point is copied into the existing StartPt object rather than
            // shared.
            _StartPt.AssignData(aPolarVector._StartPt, assignType);
        }

        #endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
    }   // class vector
}
