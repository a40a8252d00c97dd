using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galmevo.Utils.IO;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// A breakline edge of a triangulation, between the data points v1 and v2, that must stay an
    /// edge of the triangles.
    /// </summary>
    [XSerializable]
    public class DelConstraint : IXmlSerializable, ICloneable
    {
        public int v1;
        public int v2;

        public DelConstraint()
        {
        }

        public DelConstraint(int av1, int av2)
        {
            v1 = av1;
            v2 = av2;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlExtendedReader r = reader as XmlExtendedReader;
            v1 = r.ReadInt("v1");
            v2 = r.ReadInt("v2");
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlExtendedWriter w = writer as XmlExtendedWriter;
            w.WriteValue("v1", v1);
            w.WriteValue("v2", v2);
        }

        public object Clone()
        {
            return new DelConstraint(v1, v2);
        }
    }

    /// <summary>
    /// How EVRotatedDelaunay.FromViewPoint tests points against its boundary: in world plan
    /// (PlanView) or in the viewing frame (ViewPoint).
    /// </summary>
    public enum PointFilter
    {
        PlanView,
        ViewPoint
    }

    /// <summary>
    /// Return codes shared by the surface routines.
    /// </summary>
    public static class EVUtils
    {
        public static class Constants
        {
            public const int OK = 0;
            public const int FAILED = 1;
        }
    }
}
