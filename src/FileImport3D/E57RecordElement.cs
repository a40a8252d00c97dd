/*
 * Parses the E57 XML elements that describe scaled values, poses and bounds. Each type's lookup by
 * name returns null for a missing optional child and throws FormatException for a missing
 * mandatory one; present children are read field by field through XmlHelpers. RigidBodyTransform
 * combines a Quaternion and a Translation into a 4x4 matrix, which E57Data3D.GetPoint applies to
 * each point.
 */
using System;
using System.Xml;
using System.Globalization;

namespace Galmevo.EVLibrary.FileImport3D
{
    /// <summary>
    /// The defaults give an unbounded range, scale 1 and offset 0, and are kept when the attributes
    /// are absent.
    /// </summary>
    class ScaledInteger
    {
        public Int64 minimum = Int64.MinValue;
        public Int64 maximum = Int64.MaxValue;
        public double scale = 1.0;
        public double offset = 0.0;
        public Int64 integerValue;

        public static ScaledInteger CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            var el = XmlHelpers.Get(parent, name);
            if (el == null)
            {
                if (mandatory) throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            return CreateFromXml(el);
        }

        public static ScaledInteger CreateFromXml(XmlElement el)
        {
            string type = XmlHelpers.GetAttribute(el, "type");
            // Throws unless the element's type attribute is exactly ScaledInteger.
            if (type != "ScaledInteger") throw new FormatException();
            ScaledInteger ret = new ScaledInteger();
            ret.minimum = XmlHelpers.GetAttribute(el, "minimum", false, ret.minimum);
            ret.maximum = XmlHelpers.GetAttribute(el, "maximum", false, ret.maximum);
            ret.scale = XmlHelpers.GetAttribute(el, "scale", false, ret.scale);
            ret.offset = XmlHelpers.GetAttribute(el, "offset", false, ret.offset);
            string value = el.InnerText;
            // Parsed with the invariant culture, so the text must be a plain integer regardless of
            // locale; anything else throws.
            ret.integerValue = Int64.Parse(value, CultureInfo.InvariantCulture);
            return ret;
        }

        /// <summary>
        /// Example: integerValue 1234, scale 0.01 and offset 5 give 12.34 + 5 = 17.34.
        /// </summary>
        public double Value { get => (integerValue * scale) + offset; }
    }

    class Translation
    {
        public double x;
        public double y;
        public double z;

        public static Translation CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            var el = XmlHelpers.Get(parent, name);
            if (el == null)
            {
                if (mandatory) throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            Translation ret = new Translation();
            ret.x = XmlHelpers.GetFloat(el, "x", true);
            ret.y = XmlHelpers.GetFloat(el, "y", true);
            ret.z = XmlHelpers.GetFloat(el, "z", true);
            return ret;
        }
    }

    class Quaternion
    {
        public double w;
        public double x;
        public double y;
        public double z;

        public static Quaternion CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            var el = XmlHelpers.Get(parent, name);
            if (el == null)
            {
                if (mandatory) throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            Quaternion ret = new Quaternion();
            ret.w = XmlHelpers.GetFloat(el, "w", true);
            ret.x = XmlHelpers.GetFloat(el, "x", true);
            ret.y = XmlHelpers.GetFloat(el, "y", true);
            ret.z = XmlHelpers.GetFloat(el, "z", true);
            return ret;
        }

        /// <summary>
        /// Builds a rotation matrix from the quaternion without normalising it: a unit quaternion
        /// gives a pure rotation, while a longer one also scales by its squared length. Example: w
        /// = 1 and x = y = z = 0 give the identity; w = 2 gives 4 on the diagonal.
        /// </summary>
        public double[,] Transform
        {
            get
            {
                double[,] ret = new double[3, 3]{
                    {(w * w) + (x * x) - (y * y) - (z * z),  2 * ((x * y) - (w * z)), 2 * ((x * z) + (w * y)) },
                  {2 * ((x * y) + (w * z)), (w * w) + (y * y) - (x * x) - (z * z),  2 * ((y * z) - (w * x)) },
                    {2 * ((x * z) - (w * y)), 2 * ((y * z) + (w * x)),(w * w) + (z * z) - (x * x) - (y * y) }};
                return ret;   
            }
        }
    }

    class RigidBodyTransform
    {
        Quaternion rotation;

        Translation translation;

        public double[,] _Transform;

        public static RigidBodyTransform CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            var el = XmlHelpers.Get(parent, name);
            if (el == null)
            {
                if (mandatory) throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            RigidBodyTransform ret = new RigidBodyTransform();
            ret.rotation = Quaternion.CreateFromXml(el, "rotation", false) ?? new Quaternion { w = 1 }; // no rotation: identity
            // Translation is mandatory, so a pose without it throws FormatException.
            ret.translation = Translation.CreateFromXml(el, "translation", true);
            // The matrix is built once here, and later reads use _Transform rather than rotation
            // or translation.
            ret.MakeTransform();
            return ret;
        }

        /// <summary>
        /// Lays out a homogeneous matrix: the rotation fills the upper-left 3x3 and the translation
        /// fills the last column. The bottom row reads 0, 0, 0, 1 because the new array is zeroed
        /// and [3,3] is set.
        /// </summary>
        void MakeTransform()
        {
            _Transform = new double[4, 4];
            var r = rotation.Transform;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    _Transform[i, j] = r[i, j];
                }
            }
            _Transform[0, 3] = translation.x;
            _Transform[1, 3] = translation.y;
            _Transform[2, 3] = translation.z;
            _Transform[3, 3] = 1;
        }
    }

    /// <summary>
    /// All six limits are mandatory children.
    /// </summary>
    class CartesianBounds
    {
        public double xMinimum;
        public double xMaximum;
        public double yMinimum;
        public double yMaximum;
        public double zMinimum;
        public double zMaximum;

        public static CartesianBounds CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            var el = XmlHelpers.Get(parent, name);
            if (el == null)
            {
                if (mandatory) throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            CartesianBounds ret = new CartesianBounds();
            ret.xMinimum = XmlHelpers.GetFloat(el, "xMinimum", true);
            ret.xMaximum = XmlHelpers.GetFloat(el, "xMaximum", true);
            ret.yMinimum = XmlHelpers.GetFloat(el, "yMinimum", true);
            ret.yMaximum = XmlHelpers.GetFloat(el, "yMaximum", true);
            ret.zMinimum = XmlHelpers.GetFloat(el, "zMinimum", true);
            ret.zMaximum = XmlHelpers.GetFloat(el, "zMaximum", true);
            return ret;
        }
    }

    class SphericalBounds
    {
        public double rangeMinimum;
        public double rangeMaximum;
        public double elevationMinimum;
        public double elevationMaximum;
        public double azimuthStart;
        public double azimuthEnd;

        public static SphericalBounds CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            var el = XmlHelpers.Get(parent, name);
            if (el == null)
            {
                if (mandatory) throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            SphericalBounds ret = new SphericalBounds();
            ret.rangeMinimum = XmlHelpers.GetFloat(el, "rangeMinimum", true);
            ret.rangeMaximum = XmlHelpers.GetFloat(el, "rangeMaximum", true);
            ret.elevationMinimum = XmlHelpers.GetFloat(el, "elevationMinimum", true);
            ret.elevationMaximum = XmlHelpers.GetFloat(el, "elevationMaximum", true);
            // Azimuth limits are optional and stay 0 when absent.
            ret.azimuthStart = XmlHelpers.GetFloat(el, "azimuthStart", false, ret.azimuthStart);
            ret.azimuthEnd = XmlHelpers.GetFloat(el, "azimuthEnd", false, ret.azimuthEnd);
            return ret;
        }
    }

    class IndexBounds
    {
        public Int64 rowMinimum;
        public Int64 rowMaximum;
        public Int64 columnMinimum;
        public Int64 columnMaximum;
        public Int64 returnMinimum;
        public Int64 returnMaximum;

        public static IndexBounds CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            var el = XmlHelpers.Get(parent, name);
            if (el == null)
            {
                if (mandatory) throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            IndexBounds ret = new IndexBounds();
            ret.rowMinimum = XmlHelpers.GetInt64(el, "rowMinimum");
            ret.rowMaximum = XmlHelpers.GetInt64(el, "rowMaximum");
            ret.columnMinimum = XmlHelpers.GetInt64(el, "columnMinimum");
            ret.columnMaximum = XmlHelpers.GetInt64(el, "columnMaximum");
            ret.returnMinimum = XmlHelpers.GetInt64(el, "returnMinimum");
            ret.returnMaximum = XmlHelpers.GetInt64(el, "returnMaximum");
            return ret;
        }
    }
}
