using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// The points of a triangulation. Data points have indices 0..Count-1 in insertion order; the
    /// super-triangle corners are kept apart and have indices -1, -2, ... so that data indices are
    /// not shifted by them.
    /// </summary>
    [XSerializable]
    public class DelPointsArray : IXmlSerializable, ICloneable
    {
        private List<Tagged3DVector> _Points = new List<Tagged3DVector>();
        private List<Tagged3DVector> _SuperPoints = new List<Tagged3DVector>();

        public DelPointsArray()
        {
        }

        /// <summary>
        /// Number of data points (super corners are not counted).
        /// </summary>
        public int Count
        {
            get { return _Points.Count; }
        }

        /// <summary>
        /// The stored point itself (not a copy): index &gt;= 0 is a data point, -1 the first super
        /// corner, -2 the second, and so on.
        /// </summary>
        public Tagged3DVector GetPt(int index)
        {
            return index >= 0 ? _Points[index] : _SuperPoints[-index - 1];
        }

        /// <summary>
        /// Stores p itself and returns its data index.
        /// </summary>
        public int Add(Tagged3DVector p)
        {
            _Points.Add(p);
            return _Points.Count - 1;
        }

        /// <summary>
        /// Stores a super corner and returns its (negative) index.
        /// </summary>
        public int AddSuper(Tagged3DVector p)
        {
            _SuperPoints.Add(p);
            return -_SuperPoints.Count;
        }

        public void Clear()
        {
            _Points.Clear();
            _SuperPoints.Clear();
        }

        public IEnumerable<Tagged3DVector> DataPoints()
        {
            for (int i = 0; i < _Points.Count; i++)
                yield return _Points[i];
        }

        #region IXmlSerializable
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlExtendedReader r = reader as XmlExtendedReader;
            _Points.Clear();
            _SuperPoints.Clear();
            r.ReadList("Points", _Points);
            r.ReadList("SuperPoints", _SuperPoints);
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlExtendedWriter w = writer as XmlExtendedWriter;
            w.WriteList("Points", _Points);
            w.WriteList("SuperPoints", _SuperPoints);
        }
        #endregion

        #region ICloneable
        public object Clone()
        {
            DelPointsArray result = new DelPointsArray();
            result.AssignData(this, AssignDataType.Copy);
            return result;
        }

        /// <summary>
        /// Every point is cloned, so the copy keeps each point's own type (for example
        /// BHMarkoutPoint) without sharing it.
        /// </summary>
        public void AssignData(object anObj, AssignDataType assignType)
        {
            DelPointsArray other = anObj as DelPointsArray;
            if (other == null)
                throw new ArgumentException("Attempted AssignData from non DelPointsArray object");
            _Points = new List<Tagged3DVector>(other._Points.Count);
            foreach (Tagged3DVector p in other._Points)
                _Points.Add((Tagged3DVector)p.Clone());
            _SuperPoints = new List<Tagged3DVector>(other._SuperPoints.Count);
            foreach (Tagged3DVector p in other._SuperPoints)
                _SuperPoints.Add((Tagged3DVector)p.Clone());
        }
        #endregion
    }
}
