#region EXTERNALLY DEFINED STATICS   /////////////////////////////////////////////////////////////////////////////////////////////
#endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

#region USING DIRECTIVES    /////////////////////////////////////////////////////////////////////////////////////////////////////
using System;
using System.Xml;
using System.Xml.Serialization;
using Galmevo.Utils.IO;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;

#endregion  /////////////////////////////////////////////////////////////////////////////////////////////////////////////////

namespace Galmevo.EVLibrary
{
    #region CLASS : SurveyReading
    /// <summary>
    /// This is a PolarVector with the gallery profile and target height added. The display
    /// properties convert to and from the user's units through UnitsMgr.
    /// </summary>
    [XSerializable]
    public class SurveyReading : PolarVector, IXmlSerializable, ICloneable
    {

        #region CONSTRUCTORS  /////////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>Default Constructor</summary>
        public SurveyReading() { }

        /// <summary>Copy Constructor</summary>
        public SurveyReading(SurveyReading from) { if (from != null) { AssignData(from); } }

        /// <summary>
        /// Construct from associated Data values.
        /// All angles are in radians
        /// Converts from angle from veritcal (as measured by EoT Total station)
        /// to altitude angle as used by polar vector
        /// </summary>
        public SurveyReading(int profile, double horizAngle, double vertAngle, double length, double targetHeight)
        {
            _Profile = profile;
            // The instrument angle is used as given, counted from horizontal, while PolarVector
            // counts from vertical, so it is turned into π/2 − vertAngle. Example: a level sight
            // (0) gives π/2, which is a horizontal direction.
            AssignFromAngles(horizAngle, (Math.PI / 2.0) - vertAngle, length);
            _TargetHeight = targetHeight;
        }
        #endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        #region DATA DEFINITIONS  //////////////////////////////////////////////////////////////////////////////////////////////////  

        protected int _Profile;
        /// <summary>Identifies the gallery line that this reading part of.  1 to Max given marked galleries</summary>
        public int Profile { get => _Profile; set => _Profile = value; }

        protected double _TargetHeight;
        /// <summary>Height of the target from the floor - needed to calculate vertical when using vertical angle</summary>
        public double TargetHeight { get => _TargetHeight; set => _TargetHeight = value; }

        /// <summary>
        /// TargetHeight is stored in internal units. The X-suffixed property converts it to and
        /// from the display length unit.
        /// </summary>
        public double TargetHeightX { get => UnitsMgr.Convert(_TargetHeight, UnitType.Length); set => _TargetHeight = UnitsMgr.ConvertExternal(value, UnitType.Length); }

        /// <summary>
        /// The bearing is wrapped into range before unit conversion, so the displayed value does
        /// not depend on how the direction was set.
        /// </summary>
        public double HorizontalAngle { get => UnitsMgr.Convert(UnitsMgr.BearingAngleRange(HorzAngle()), UnitType.Angle); set => SetHorzAngle(UnitsMgr.ConvertExternal(value, UnitType.Angle)); }

        public double VerticalAngle { get => UnitsMgr.Convert(VertAngle(), UnitType.Angle); set => SetVertAngle(UnitsMgr.ConvertExternal(value, UnitType.Angle)); }


        /// <summary>
        /// This assumes the display angle unit is degrees, because it subtracts from the constant
        /// 90.
        /// </summary>
        public double VerticalAnglePolar { get => 90.0d - UnitsMgr.Convert(VertAngle(), UnitType.Angle); set => SetVertAngle(UnitsMgr.ConvertExternal(90.0 - value, UnitType.Angle)); }

        /// <summary>
        /// Setting Range changes only the length. The direction stays the same.
        /// </summary>
        public double Range { get => UnitsMgr.Convert(Length, UnitType.Length); set => Length = UnitsMgr.ConvertExternal(value, UnitType.Length); }

        /// <summary>
        /// Each Coord property builds a new end point, so reading all three costs three
        /// allocations.
        /// </summary>
        public double CoordX { get => EndPoint().X; }

        public double CoordY { get => EndPoint().Y; }

        public double CoordZ { get => EndPoint().Z; }

        #endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        #region METHODS   //////////////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Set the horizontal angle to a new value in radians - preserving vertical angle and range
        /// </summary>
        /// <param name="ha">new horizontal angle (radians)</param>
        public void SetHorzAngle(double ha) { AssignFromAngles(ha, VertAngle(), Length); }
        #endregion   ////////////////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Set the vertical angle to a new value in radians - preserving horizontal angle and range
        /// </summary>
        /// <param name="va">new vertical angle (radians)</param>
        public void SetVertAngle(double va) { AssignFromAngles(HorzAngle(), va, Length); }
        /// <summary>
        /// Set the vertical angle to a new value (as horizontal angle) in radians - preserving horizontal angle and range
        /// </summary>
        /// <param name="va">new vertical angle (radians)</param>
        public void SetVertAngleHoriz(double va) { AssignFromAngles(HorzAngle(), (Math.PI / 2.0) - va, Length); }

        #region XSerializable Implementation   //////////////////////////////////////////////////////////////////////////////////
        /// <summary>Required by IXmlSerializable (however is not used in this class)</summary>
        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema() => null;

        /// <summary>Required by IXmlSerializable </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // The PolarVector fields are read first, then Profile and TargetHeight, mirroring the
            // write order.
            base.ReadXml(reader);
            XmlExtendedReader r = reader as XmlExtendedReader;
            _Profile = r.ReadInt("Profile");
            _TargetHeight = r.ReadDouble("TargetHeight");
        }

        /// <summary>Required by IXmlSerializable </summary>
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter w = writer as XmlExtendedWriter;
            w.WriteValue("Profile", _Profile);
            w.WriteValue("TargetHeight", _TargetHeight);
        }
        #endregion  ////////////////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>Used for undo.  Note that is provided for PolarVector calls the PolarVector.AssignData method to
        /// avoid asking for additional data that cannot be passed in this method.  Use to assign part of this objects 
        /// data from anObj.</summary>
        public override void AssignData(object anObj)
        {
            // This overload always uses the Undo assign type.
            AssignData(anObj, AssignDataType.Undo);
        }
        /// <summary>As per UndoManager class description.</summary>
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            // Only another SurveyReading is accepted. A plain PolarVector is rejected.
            if (!(anObj is SurveyReading aReading))
            {
                throw new System.ArgumentException("Attempted AssignData from non SurveyReading object");
            }
            base.AssignData(anObj, assignType);
            _Profile = aReading._Profile;
            _TargetHeight = aReading._TargetHeight;
        }
        /// <summary> As per IClonable, returns a deep copy of this Survey Reading.</summary>
        /// <returns>A deep copy of this reading.</returns>
        public override object Clone()
        {
            // The clone is built through AssignData, so the start point and extra fields are
            // copied by value.
            SurveyReading p = new SurveyReading();
            p.AssignData(this, AssignDataType.Undo);
            return p;
        }
    }   //Class SurveyReading
    #endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
}
