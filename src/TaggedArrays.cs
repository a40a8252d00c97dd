using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// A Tagged3DVector is an encapsulated ID that is held per point
    /// This is used when trying to identify the point within the triangulation it forms.
    /// </summary>
    [XSerializable]
    public class Tagged3DVector : T3DVector, IXmlSerializable
    {
        #region Fields

        private DelPointID _FieldID;

        #endregion

        #region Construction

        /// <summary>
        /// Empty constructor required for Xml Serialization/Deserialization.
        /// Do not remove.
        /// </summary>
        public Tagged3DVector()
        {
        }

        ///<summary>
        /// Creates a T3DVector with the supplied components.
        ///</summary>
        ///<param name="ax">The x-asis component.</param>
        ///<param name="ay">The y-axis component.</param>
        ///<param name="az">The z-axis component.</param>
        ///<param name="id"></param>
        public Tagged3DVector(double ax, double ay, double az, DelPointID id) :
            base(ax, ay, az)
        {
            _FieldID = id;
        }

        ///<summary>
        /// Creates a T3DVector from the supplied T3DVector.
        ///</summary>
        ///<param name="p">A previously defined tagged vector.</param>
        public Tagged3DVector(T3DVector p, DelPointID id)
        {
            // Only the coordinates and the ID are copied from p, so any other state held by a
            // T3DVector starts at its defaults.
            AssignValues(p.X, p.Y, p.Z, id);
        }

        ///<summary>
        /// Creates a default T3DVector.
        ///</summary>
        public Tagged3DVector(DelPointID id)
        {
            _FieldID = id;
        }

        ///<summary>
        /// Creates a T3DVector from the supplied tagged vector.
        ///</summary>
        ///<param name="p">A previously defined tagged vector.</param>
        public Tagged3DVector(Tagged3DVector p)
        {
            // Copies the coordinates and FieldID of p; this is the copy constructor that GetWorldP
            // uses on a stored point.
            AssignValues(p.X, p.Y, p.Z, p._FieldID);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Defines the id of this specific point
        /// </summary>
        public DelPointID FieldID
        {
            get { return _FieldID; }
            set { _FieldID = value; }
        }
        #endregion

        #region Operations

        ///<summary>
        /// Assigns component values to this vector.
        ///</summary>
        ///<param name="x">The new x-value</param>
        ///<param name="y">The new y-value</param>
        ///<param name="z">The new z-value</param>
        ///<param name="id">New ID of this point</param>
        public void AssignValues(double x, double y, double z, DelPointID id)
        {
            base.AssignValues(x, y, z);
            _FieldID = id;
        }

        #endregion

        #region From IXmlSerializable

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The base vector must be read first, because FieldID is the element that follows the
        /// coordinates in the stream.
        /// </summary>
        void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
        {
            base.ReadXml(reader);
            // The reader is expected to be an XmlExtendedReader; with a plain XmlReader the cast
            // gives null and the next line throws.
            XmlExtendedReader xmlEr = reader as XmlExtendedReader;
            _FieldID = (DelPointID)xmlEr.ReadEnum("FieldID", typeof(DelPointID));
        }

        /// <summary>
        /// Writes in the same order ReadXml reads, coordinates first and FieldID after, so the two
        /// must be changed together.
        /// </summary>
        void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter xmlEw = writer as XmlExtendedWriter;
            xmlEw.WriteValue("FieldID", _FieldID);
        }

        #endregion

        #region From ICloneable

        /// <summary>
        /// Create a clone of this Tagged3DVector.
        /// </summary>
        /// <returns>A cloned new T3DVector.</returns>
        public override object Clone()
        {
            // Clone goes through AssignData, so a subclass's own fields are only copied if it
            // overrides AssignData.
            Tagged3DVector Result = (Tagged3DVector)Activator.CreateInstance(GetType());
            Result.AssignData(this, AssignDataType.Copy);
            return Result;
        }

        /// <summary>
        /// Throws ArgumentException unless the source is a Tagged3DVector, so a plain T3DVector
        /// cannot be assigned here.
        /// </summary>
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            Tagged3DVector fromObj = anObj as Tagged3DVector;
            if (fromObj == null)
            {
                throw new ArgumentException("Attempted AssignData from non Tagged3DVector object");
            }
            base.AssignData(fromObj, assignType);

            _FieldID = fromObj._FieldID;
        }

        #endregion
    }

    /// <summary>
    /// A tagged vector that carries an arbitrary object alongside it. The payload is not written by
    /// WriteXml, so it does not survive serialization.
    /// </summary>
    public class Tagged3DVectorPayload : Tagged3DVector
    {
        public object _Payload;

        public Tagged3DVectorPayload()
        { }
        /// <summary>
        /// Each point built this way is given DelPointID.Random rather than an ID chosen by the
        /// caller.
        /// </summary>
        public Tagged3DVectorPayload(T3DVector p, object data) : base(p, DelPointID.Random)
        {
            _Payload = data;
        }

        #region From ICloneable

        public override void AssignData(object anObj, AssignDataType assignType)
        {
            Tagged3DVectorPayload fromObj = anObj as Tagged3DVectorPayload;
            if (fromObj == null)
            {
                throw new ArgumentException("Attempted AssignData from non T3DVectorPayload object");
            }
            base.AssignData(anObj, assignType);

            // The payload reference is shared with the source, so the clone and the original point
            // to the same object.
            _Payload = fromObj._Payload;
        }

        #endregion
    }
}
