/*
 * Converts between geographic coordinates and local 3D vectors, using either a fit through three
 * known points or a WKT definition, as chosen by UseThreeKnown. The working transformer is built
 * lazily and cached in _Transformer. ReadXml, AssignData and LoadFromFile call Invalidate so the
 * next use rebuilds it from the new settings. Each Transform and Inverse call goes through the
 * Transformer property, which throws InvalidOperationException when the configuration cannot
 * produce a transformer. Known points are small value holders that validate their own ranges.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Galmevo.Utils.IO;
using Galmevo.EVLibrary.Coordinates;
using System.Reflection;

namespace Galmevo.EVLibrary.Classes
{
  [XSerializable]
  public class EVSpatialTransform: IXmlSerializable, ICloneable, IEVGeoTransform
  {
    /// <summary>
    /// The control points used in three-point mode, each pairing latitude and longitude with
    /// easting and northing.
    /// </summary>
    public EVSpatialTransformKnownPoint KnownPoint1 { get; set; }
    public EVSpatialTransformKnownPoint KnownPoint2 { get; set; }
    public EVSpatialTransformKnownPoint KnownPoint3 { get; set; }

    public double ElevationOffset { get; set; }

    public string WktTransform { get; set; }
    /// <summary>
    /// Setting this or the other properties directly does not clear a cached transformer, so call
    /// Invalidate after changing them.
    /// </summary>
    public bool UseThreeKnown { get; set; } = true;

    /// <summary>
    /// Null means the transformer must be rebuilt on the next use of Transformer.
    /// </summary>
    private IEVGeoTransform _Transformer;

    public EVSpatialTransform()
    {
    }

    public IEVGeoTransform Transformer => GetTransformer();
    public bool IsValid => GetIsValid();

    /// <summary>
    /// Validity is tested by actually constructing the transformer, and on success the new instance
    /// is stored in _Transformer as a side effect. Any exception from the constructor is reported
    /// as false instead of being propagated.
    /// </summary>
    private bool GetIsValid()
    {
      if (UseThreeKnown) {
        if (KnownPoint1 == null || KnownPoint2 == null || KnownPoint3 == null)
          return false;

        if (!KnownPoint1.IsValid || !KnownPoint2.IsValid || !KnownPoint3.IsValid) {
          return false;
        }

        try {
          _Transformer = new LocalCartesianTransform(KnownPoint1.Latitude, KnownPoint1.Longitude, KnownPoint2.Latitude, KnownPoint2.Longitude,
              KnownPoint3.Latitude, KnownPoint3.Longitude, KnownPoint1.Easting, KnownPoint1.Northing, KnownPoint2.Easting, KnownPoint2.Northing, KnownPoint3.Easting, KnownPoint3.Northing, ElevationOffset);
        } catch {
          return false;
        }
      } else {
        if (string.IsNullOrWhiteSpace(WktTransform))
          return false;

        try {
          _Transformer = new WKTTransform(WktTransform, ElevationOffset);
        } catch {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Accepts an assembly when its lowercased simple name, the text before the first comma of
    /// FullName, contains any of the listed fragments. LoadFromFile uses this test to limit which
    /// assemblies' classes the reader registers.
    /// </summary>
    public static bool CheckAssemblyForLoad(Assembly asm)
    {
      string[] p = asm.FullName.Split(',');
      string a = p[0].ToLower();
      return a.Contains("adapa") || a.Contains("galmevo") || a.Contains("evlibrary") || a.Contains("commondesign");
    }

    public void SaveToFile(string filename)
    {
      using (Stream stm = new FileStream(filename, FileMode.Create)) {
        XmlExtendedWriter writer = new XmlExtendedWriter(stm, Encoding.UTF8);
        // Writes the whole object as the document root in UTF-8. FileMode.Create overwrites any
        // existing file.
        writer.WriteRoot(this);
        stm.Close();
      }
    }

    public static EVSpatialTransform LoadFromFile(string filename)
    {
      EVSpatialTransform result;
      using (Stream stm = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
        XmlExtendedReader reader = new XmlExtendedReader(stm);
        reader.AddDefaultClasses(CheckAssemblyForLoad);
        result = (EVSpatialTransform)reader.ReadRoot();
        stm.Close();
      }
      // Drops any transformer so it is rebuilt from the loaded points or WKT on first use.
      result.Invalidate();
      return result;
    }

    #region IXmlSerializable Members
    public XmlSchema GetSchema()
    {
      return null;
    }

    public void ReadXml(XmlReader reader)
    {
      XmlExtendedReader xreader = reader as XmlExtendedReader;
      // A point may come back null if null was stored. The scalar values keep their current values
      // when their element is absent.
      KnownPoint1 = (EVSpatialTransformKnownPoint)xreader.ReadObjectValue("KnownPoint1");
      KnownPoint2 = (EVSpatialTransformKnownPoint)xreader.ReadObjectValue("KnownPoint2");
      KnownPoint3 = (EVSpatialTransformKnownPoint)xreader.ReadObjectValue("KnownPoint3");
      ElevationOffset = xreader.ReadDouble("ElevationOffset", ElevationOffset);
      WktTransform = xreader.ReadString("WktTransform", WktTransform);
      // The key is spelled UseThreeKnwon here and in WriteXml. Both must stay identical, or loaded
      // files fall back to the current value.
      UseThreeKnown = xreader.ReadBool("UseThreeKnwon", UseThreeKnown);
      Invalidate();
    }

    public void WriteXml(XmlWriter writer)
    {
      XmlExtendedWriter xwriter = writer as XmlExtendedWriter;
      xwriter.WriteValue("KnownPoint1", KnownPoint1);
      xwriter.WriteValue("KnownPoint2", KnownPoint2);
      xwriter.WriteValue("KnownPoint3", KnownPoint3);
      xwriter.WriteValue("ElevationOffset", ElevationOffset);
      xwriter.WriteValue("WktTransform", WktTransform);
      xwriter.WriteValue("UseThreeKnwon", UseThreeKnown);
    }
    #endregion

    #region ICloneable Members

    public object Clone()
    {
      EVSpatialTransform o = new EVSpatialTransform();
      o.AssignData(this);
      return o;
    }

    #endregion

    #region ICloneable Members
    public void AssignData(object data)
    {

      EVSpatialTransform source = data as EVSpatialTransform;
      if (source == null)
        throw new System.ArgumentException("EVSpatialTransform.AssignData anObj is not a EVSpatialTransform");

      // Points are cloned so the copy and the source can be edited independently.
      KnownPoint1 = source.KnownPoint1 == null ? null : (EVSpatialTransformKnownPoint)source.KnownPoint1.Clone();
      KnownPoint2 = source.KnownPoint2 == null ? null : (EVSpatialTransformKnownPoint)source.KnownPoint2.Clone();
      KnownPoint3 = source.KnownPoint3 == null ? null : (EVSpatialTransformKnownPoint)source.KnownPoint3.Clone();
      ElevationOffset = source.ElevationOffset;
      WktTransform = source.WktTransform;
      UseThreeKnown = source.UseThreeKnown;
      Invalidate();
    }
    #endregion

    #region IEVGeoTransform Members

    public void Transform(EVGeoCoordinate input, T3DVector result)
    {
      Transformer.Transform(input, result);
    }

    public void Inverse(T3DVector input, EVGeoCoordinate result)
    {
      Transformer.Inverse(input, result);
    }

    public void Invalidate()
    {
      this._Transformer = null;
    }

    public T3DVector Transform(EVGeoCoordinate input)
    {
      // These overloads allocate the output object, fill it through Transformer and return it.
      T3DVector output = new T3DVector();
      Transformer.Transform(input, output);
      return output;
    }

    public EVGeoCoordinate Inverse(T3DVector input)
    {
      EVGeoCoordinate output = new EVGeoCoordinate();
      Transformer.Inverse(input, output);
      return output;
    }

    #endregion

    #region Privates 

    /// <summary>
    /// Returns the cached instance if there is one. In three-point mode the IsValid check also
    /// builds and caches an instance, and the block below then replaces it with a fresh one.
    /// Constructor errors in either mode are rethrown as InvalidOperationException with a message
    /// naming the problem.
    /// </summary>
    private IEVGeoTransform GetTransformer()
    {
      if (_Transformer != null)
        return _Transformer;

      if (UseThreeKnown) {

        if (!IsValid)
          throw new InvalidOperationException("Three known points not defined");

        try {
          _Transformer = new LocalCartesianTransform(KnownPoint1.Latitude, KnownPoint1.Longitude, KnownPoint2.Latitude, KnownPoint2.Longitude,
                           KnownPoint3.Latitude, KnownPoint3.Longitude, KnownPoint1.Easting, KnownPoint1.Northing, KnownPoint2.Easting, KnownPoint2.Northing, KnownPoint3.Easting, KnownPoint3.Northing, ElevationOffset);
        } catch {
          throw new InvalidOperationException("Geometry of three known points is invalid");
        }
      } else {
        // Blank or whitespace-only WKT is rejected before any parsing.
        if (string.IsNullOrWhiteSpace(WktTransform))
          throw new InvalidOperationException("WKT is empty");

        try {
          _Transformer = new WKTTransform(WktTransform, ElevationOffset);
        } catch {
          throw new InvalidOperationException("Unable to parse WKT");
        }
      }
      return _Transformer;
    }

    #endregion
  }

  /// <summary>
  /// A single control point that ties a geographic position to a planar easting and northing.
  /// </summary>
  [XSerializable]
  public class EVSpatialTransformKnownPoint : IXmlSerializable, ICloneable
  {
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Easting { get; set; }
    public double Northing { get; set; }

    public EVSpatialTransformKnownPoint()
    {
    }

    public override string ToString()
    {
      // Uses six decimals for degrees and two for planar values, e.g. "Lat 10.000000, Lon
      // 20.000000, E 500.00, N 750.00".
      return string.Format("Lat {0:F6}, Lon {1:F6}, E {2:F2}, N {3:F2}", this.Latitude, this.Longitude, this.Easting, this.Northing);
    }

    public bool IsValid
    {
      get
      {
        // Easting and northing both exactly zero count as unset, while (0, 5) passes. Latitude
        // must lie in [-90, 90] and longitude in [-180, 180], bounds included, so a latitude of 91
        // fails.
        if (Easting == 0 && Northing == 0)
          return false;

        if (Latitude > 90 || Latitude < -90 || Longitude > 180 || Longitude < -180)
          return false;

        return true;
      }
    }

    #region IXmlSerializable Members

    public XmlSchema GetSchema()
    {
      return null;
    }

    public void ReadXml(XmlReader reader)
    {
      XmlExtendedReader xreader = reader as XmlExtendedReader;
      // Each value keeps its current value when its element is absent.
      Latitude = xreader.ReadDouble("Latitude", Latitude);
      Longitude = xreader.ReadDouble("Longitude", Longitude);
      Easting = xreader.ReadDouble("Easting", Easting);
      Northing = xreader.ReadDouble("Northing", Northing);
    }

    public void WriteXml(XmlWriter writer)
    {

      XmlExtendedWriter xwriter = writer as XmlExtendedWriter;
      xwriter.WriteValue("Latitude", this.Latitude);
      xwriter.WriteValue("Longitude", this.Longitude);
      xwriter.WriteValue("Easting", this.Easting);
      xwriter.WriteValue("Northing", this.Northing);
    }
    #endregion

    #region ICloneable Members

    public object Clone()
    {
      EVSpatialTransformKnownPoint o = new EVSpatialTransformKnownPoint();
      o.AssignData(this);
      return o;
    }
    #endregion

    #region ICloneable Members

    public virtual void AssignData(object data)
    {

      // Throws for null or for any object of another type.
      EVSpatialTransformKnownPoint transformPoint =  data as EVSpatialTransformKnownPoint;
      if (transformPoint == null)
        throw new System.ArgumentException("EVSpatialTransformKnownPoint.AssignData anObj is not a EVSpatialTransformKnownPoint");

      this.Latitude = transformPoint.Latitude;
      this.Longitude = transformPoint.Longitude;
      this.Easting = transformPoint.Easting;
      this.Northing = transformPoint.Northing;
    }
    #endregion

  }
}
