/*
 * Reads parts of an E57 point-cloud file in two ways. Records described in XML (intensity and
 * color limits, line groups, points) are built from child elements found through XmlHelpers.
 * Binary section and packet headers are read in order from an E57BinaryReader. Each CreateFromXml
 * returns null when an optional element is missing and throws FormatException when a mandatory one
 * is missing; otherwise it fills each field from a child, passing the field's initial value and a
 * required flag. BasePacketHeader.CreateFromReader reads the common prefix and hands the same
 * reader to the subclass constructor that matches the section byte, so the reader must sit at a
 * packet start. Prototype describes one compressed-vector field and derives its bit width from its
 * type and bounds.
 */
using System;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;

namespace Galmevo.EVLibrary.FileImport3D
{
    /// <summary>
    /// Intensity bounds read from an XML element. Both children are requested as required, and the
    /// initial value 0 is passed as the current value.
    /// </summary>
    internal class IntensityLimits
    {
        public double intensityMinimum;
        public double intensityMaximum;

        public static IntensityLimits CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            XmlElement element = XmlHelpers.Get(parent, name);
            if (element == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            IntensityLimits ret = new IntensityLimits();
            ret.intensityMinimum = XmlHelpers.GetUnknownFloat(element, "intensityMinimum", true, ret.intensityMinimum);
            ret.intensityMaximum = XmlHelpers.GetUnknownFloat(element, "intensityMaximum", true, ret.intensityMaximum);
            return ret;
        }
    }

    /// <summary>
    /// Minimum and maximum for each of the three color channels. All six children are requested as
    /// required.
    /// </summary>
    internal class ColorLimits
    {
        public double colorRedMinimum;
        public double colorRedMaximum;
        public double colorGreenMinimum;
        public double colorGreenMaximum;
        public double colorBlueMinimum;
        public double colorBlueMaximum;

        public static ColorLimits CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            XmlElement element = XmlHelpers.Get(parent, name);
            if (element == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            ColorLimits ret = new ColorLimits();
            ret.colorRedMinimum = XmlHelpers.GetUnknownFloat(element, "colorRedMinimum", true, ret.colorRedMinimum);
            ret.colorRedMaximum = XmlHelpers.GetUnknownFloat(element, "colorRedMaximum", true, ret.colorRedMaximum);
            ret.colorGreenMinimum = XmlHelpers.GetUnknownFloat(element, "colorGreenMinimum", true, ret.colorGreenMinimum);
            ret.colorGreenMaximum = XmlHelpers.GetUnknownFloat(element, "colorGreenMaximum", true, ret.colorGreenMaximum);
            ret.colorBlueMinimum = XmlHelpers.GetUnknownFloat(element, "colorBlueMinimum", true, ret.colorBlueMinimum);
            ret.colorBlueMaximum = XmlHelpers.GetUnknownFloat(element, "colorBlueMaximum", true, ret.colorBlueMaximum);
            return ret;
        }
    }

    /// <summary>
    /// Line group read from XML. Only idElementValue is requested as required; the count, the start
    /// index and both nested bounds are optional.
    /// </summary>
    internal class LineGroupRecord
    {
        public static LineGroupRecord CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            XmlElement element = XmlHelpers.Get(parent, name);
            if (element == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            LineGroupRecord ret = new LineGroupRecord();
            ret.idElementValue = XmlHelpers.GetInt64(element, "idElementValue", true, ret.idElementValue);
            ret.startPointIndex = XmlHelpers.GetInt64(element, "startPointIndex", false, ret.startPointIndex);
            ret.pointCount = XmlHelpers.GetInt64(element, "pointCount", false, ret.pointCount);
            // The nested bounds pass false for mandatory, so an absent child does not abort
            // parsing of the line group.
            ret.cartesianBounds = CartesianBounds.CreateFromXml(element, "cartesianBounds", false);
            ret.sphericalBounds = SphericalBounds.CreateFromXml(element, "sphericalBounds", false);
            return ret;
        }

        public long idElementValue;
        public long startPointIndex;
        /// <summary>
        /// The initializer runs when CreateFromXml constructs the object, so 1 is the value passed
        /// to GetInt64 for pointCount.
        /// </summary>
        public long pointCount = 1;
        public CartesianBounds cartesianBounds;
        public SphericalBounds sphericalBounds;
    }

    /// <summary>
    /// One point read from XML. Every child is requested as optional, so each field keeps its
    /// initializer when the call passes it through.
    /// </summary>
    internal class PointRecord
    {
        public static PointRecord CreateFromXml(XmlElement parent, string name, bool mandatory)
        {
            XmlElement element = XmlHelpers.Get(parent, name);
            if (element == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return null;
            }
            PointRecord ret = new PointRecord();
            ret.cartesianX = XmlHelpers.GetUnknownFloat(element, "cartesianX", false, ret.cartesianX);
            ret.cartesianY = XmlHelpers.GetUnknownFloat(element, "cartesianY", false, ret.cartesianY);
            ret.cartesianZ = XmlHelpers.GetUnknownFloat(element, "cartesianZ", false, ret.cartesianZ);
            ret.cartesianInvalidState = XmlHelpers.GetBool(element, "cartesianInvalidState", false, ret.cartesianInvalidState);
            ret.sphericalRange = XmlHelpers.GetUnknownFloat(element, "sphericalRange", false, ret.sphericalRange);
            ret.sphericalAzimuth = XmlHelpers.GetUnknownFloat(element, "sphericalAzimuth", false, ret.sphericalAzimuth);
            ret.sphericalElevation = XmlHelpers.GetUnknownFloat(element, "sphericalElevation", false, ret.sphericalElevation);
            ret.sphericalInvalidState = XmlHelpers.GetBool(element, "sphericalInvalidState", false, ret.sphericalInvalidState);
            ret.rowIndex = XmlHelpers.GetUInt32(element, "rowIndex", false, ret.rowIndex);
            ret.columnIndex = XmlHelpers.GetUInt32(element, "columnIndex", false, ret.columnIndex);
            // The byte cast keeps only the low 8 bits of the UInt32, so in an unchecked context
            // 257 becomes 1. The ushort casts for the color channels below keep the low 16 bits in
            // the same way.
            ret.returnIndex = (byte)XmlHelpers.GetUInt32(element, "returnIndex", false, ret.returnIndex);
            ret.returnCount = (byte)XmlHelpers.GetUInt32(element, "returnCount", false, ret.returnCount);
            ret.timeStamp = XmlHelpers.GetFloat(element, "timeStamp", false, ret.timeStamp);
            ret.isTimeStampInvalid = XmlHelpers.GetBool(element, "isTimeStampInvalid", false, ret.isTimeStampInvalid);
            ret.intensity = XmlHelpers.GetFloat(element, "intensity", false, ret.intensity);
            ret.isIntensityInvalid = XmlHelpers.GetBool(element, "isIntensityInvalid", false, ret.isIntensityInvalid);
            ret.colorRed = (ushort)XmlHelpers.GetUInt32(element, "colorRed", false, ret.colorRed);
            ret.colorGreen = (ushort)XmlHelpers.GetUInt32(element, "colorGreen", false, ret.colorGreen);
            ret.colorBlue = (ushort)XmlHelpers.GetUInt32(element, "colorBlue", false, ret.colorBlue);
            ret.isColorInvalid = XmlHelpers.GetBool(element, "isColorInvalid", false, ret.isColorInvalid);
            return ret;
        }

        /// <summary>
        /// Formats only the Cartesian coordinates, each to three decimals, using the current
        /// culture. For example, 1.23456 becomes "1.235".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0:f3}, {1:f3}, {2:f3}", cartesianX, cartesianY, cartesianZ);
        }

        /// <summary>
        /// Coordinates start at double.MinValue, and both angles and the range start at the same
        /// value.
        /// </summary>
        public double cartesianX = double.MinValue;
        public double cartesianY = double.MinValue;
        public double cartesianZ = double.MinValue;
        public bool cartesianInvalidState = false;
        public double sphericalRange = double.MinValue;
        public double sphericalAzimuth = double.MinValue;
        public double sphericalElevation = double.MinValue;
        public bool sphericalInvalidState = false;
        public UInt32 rowIndex = 0;
        public UInt32 columnIndex = 0;
        public byte returnIndex = 0;
        public byte returnCount = 0;
        public double timeStamp = 0.0;
        public bool isTimeStampInvalid = false;
        public double intensity = 0.0;
        public bool isIntensityInvalid = false;
        public UInt16 colorRed = 0;
        public UInt16 colorGreen = 0;
        public UInt16 colorBlue = 0;
        public bool isColorInvalid = false;

        /// <summary>
        /// Converts the spherical fields to Cartesian form, with elevation measured from the XY
        /// plane and angles in radians as Math.Sin and Math.Cos expect. For range 2, elevation 0
        /// and azimuth π/2, the result is X≈0, Y=2, Z=0.
        /// </summary>
        public double locationPolarX => sphericalRange * Math.Cos(sphericalElevation) * Math.Cos(sphericalAzimuth);
        public double locationPolarY => sphericalRange * Math.Cos(sphericalElevation) * Math.Sin(sphericalAzimuth);
        public double locationPolarZ => sphericalRange * Math.Sin(sphericalElevation);
    }

    internal class E57Utility
    {
        public static int E57_COMPRESSED_VECTOR_SECTION = 1;
    }

    internal class CompressedVectorHeader
    {
        public byte section;
        public byte[] reserved;
        public ulong sectionLength;
        public ulong dataStartOffset;
        public ulong indexStartOffset;

        /// <summary>
        /// Reads a fixed 32-byte header in this order: 1 section byte, 7 reserved bytes, then three
        /// 8-byte unsigned values.
        /// </summary>
        public static CompressedVectorHeader CreateFromReader(E57BinaryReader br)
        {
            CompressedVectorHeader ret = new CompressedVectorHeader();
            ret.section = br.ReadByte();
            ret.reserved = br.ReadBytes(7);
            ret.sectionLength = br.ReadUInt64();
            ret.dataStartOffset = br.ReadUInt64();
            ret.indexStartOffset = br.ReadUInt64();
            return ret;
        }
    }

    internal class BasePacketHeader
    {
        /// <summary>
        /// Section values that CreateFromReader compares against the first byte of each packet.
        /// </summary>
        public static int E57_INDEX_PACKET = 0;
        public static int E57_DATA_PACKET = 1;
        public static int E57_IGNORED_PACKET = 2;

        public byte section;
        public byte reserved;
        /// <summary>
        /// Kept private so that callers read the length only through PacketLength.
        /// </summary>
        private UInt16 packetLengthMinus1;

        /// <summary>
        /// The header stores the length minus one, so a stored value of 0 means a 1-byte packet.
        /// </summary>
        public UInt32 PacketLength => packetLengthMinus1 + 1u;

        public BasePacketHeader(byte s, byte r, UInt16 p)
        {
            section = s;
            reserved = r;
            packetLengthMinus1 = p;
        }

        /// <summary>
        /// Reads the 4-byte prefix (section, reserved, length minus one), then lets the subclass
        /// constructor continue reading. Any section byte other than 0 or 1 yields an
        /// IgnoredPacketHeader, which reads nothing more, so the packet body stays unread.
        /// </summary>
        public static BasePacketHeader CreateFromReader(E57BinaryReader br)
        {
            byte section = br.ReadByte();
            byte reserved = br.ReadByte();
            UInt16 packetLengthMinus1 = br.ReadUInt16();
            if (section == E57_INDEX_PACKET)
                return new IndexPacketHeader(br, section, reserved, packetLengthMinus1);
            if (section == E57_DATA_PACKET)
                return new DataPacketHeader(br, section, reserved, packetLengthMinus1);
            return new IgnoredPacketHeader(br, section, reserved, packetLengthMinus1);
        }
    }

    /// <summary>
    /// After the 4-byte prefix this reads 2 + 1 + 9 more bytes, so an index packet header takes 16
    /// bytes in all.
    /// </summary>
    internal class IndexPacketHeader : BasePacketHeader
    {
        public UInt16 entryCount;
        public byte indexLevel;
        public byte[] reserved1;

        public IndexPacketHeader(E57BinaryReader br, byte s, byte r, UInt16 p)
          : base(s, r, p)
        {
            entryCount = br.ReadUInt16();
            indexLevel = br.ReadByte();
            reserved1 = br.ReadBytes(9);
        }
    }

    internal class DataPacketHeader : BasePacketHeader
    {
        public byte packetFlags;
        public UInt16 byteStreamCount;
        public UInt16[] byteStreamLength;

        public DataPacketHeader(E57BinaryReader br, byte s, byte r, UInt16 p)
          : base(s, r, p)
        {
            // In a data packet the second prefix byte carries the packet flags, so the flags are
            // copied from the value the base stored as reserved.
            packetFlags = reserved;
            // Reads a stream count, then one 16-bit length per stream. A count of 3 reads 6 more
            // bytes, giving a 12-byte header; a count of 0 leaves an empty array.
            byteStreamCount = br.ReadUInt16();
            byteStreamLength = new UInt16[byteStreamCount];
            for (int i = 0; i < byteStreamCount; i++)
                byteStreamLength[i] = br.ReadUInt16();
        }
    }

    internal class IgnoredPacketHeader : BasePacketHeader
    {
        public IgnoredPacketHeader(E57BinaryReader br, byte s, byte r, UInt16 p)
          : base(s, r, p)
        {
        }
    }

    internal class IndexPacketAddressEntries
    {
        public ulong chunkRecordIndex;
        public ulong packetOffset;

        /// <summary>
        /// Reads two 8-byte unsigned values, 16 bytes per entry. Unlike the headers above, it takes
        /// a plain BinaryReader.
        /// </summary>
        public static IndexPacketAddressEntries CreateFromReader(BinaryReader br)
        {
            IndexPacketAddressEntries ret = new IndexPacketAddressEntries();
            ret.chunkRecordIndex = br.ReadUInt64();
            ret.packetOffset = br.ReadUInt64();
            return ret;
        }
    }

    /// <summary>
    /// Describes one field of a compressed vector. The bounds default to the full int and double
    /// ranges and the scale defaults to 1, so SetNumBits falls back to its widest choices unless
    /// the bounds are narrowed.
    /// </summary>
    internal class Prototype
    {
        public PrototypeType _Type;
        public string _FieldName;
        public bool _IsSingle;
        public double _Offset;
        public int _NumBits;
        public int _IntMinimum = int.MinValue;
        public int _IntMaximum = int.MaxValue;
        public double _FloatMinimum = double.MinValue;
        public double _FloatMaximum = double.MaxValue;
        public double _Scale = 1;

        public Prototype(PrototypeType type, string fieldName)
        {
            _Type = type;
            _FieldName = fieldName;
        }

        /// <summary>
        /// FromString throws ArgumentException for any type name other than the four it knows. For
        /// single-precision fields, the float bounds are narrowed to the Single range.
        /// </summary>
        public Prototype(string type, string fieldName, bool isSingle)
        {
            _Type = FromString(type);
            _FieldName = fieldName;
            _IsSingle = isSingle;
            if (_IsSingle)
            {
                _FloatMinimum = Single.MinValue;
                _FloatMaximum = Single.MaxValue;
            }
        }

        PrototypeType FromString(string s)
        {
            if (s == "Integer")
                return PrototypeType.Integer;
            if (s == "ScaledInteger")
                return PrototypeType.ScaledInteger;
            if (s == "Float")
                return PrototypeType.Float;
            if (s == "String")
                return PrototypeType.String;
            throw new ArgumentException();
        }

        /// <summary>
        /// Sets _NumBits from _Type and the current bounds, so it has to be called after the bounds
        /// are set. Each type matches at most one branch.
        /// </summary>
        public void SetNumBits()
        {
            if (_Type == PrototypeType.Float)
            {
                // Float values are stored at full single- or double-precision width, whatever the
                // declared bounds.
                _NumBits = _IsSingle ? 32 : 64;
            }
            if (_Type == PrototypeType.Integer || _Type == PrototypeType.ScaledInteger)
            {
                // If either integer bound is still at its extreme default, the width is fixed at
                // 32 bits.
                if (_IntMinimum == Int32.MinValue || _IntMaximum == Int32.MaxValue)
                { 
                    _NumBits = 32;
                }
                else
                { 
                    // The width is the smallest bit count that covers every value from min to max.
                    // For 0..255, log2(256) = 8 gives 8 bits; for -10..10, log2(21) ≈ 4.39 rounds
                    // up to 5; when min equals max, log2(1) = 0 gives 0 bits.
                    _NumBits = Convert.ToInt32(Math.Ceiling(Math.Log(_IntMaximum - _IntMinimum + 1.0, 2)));
                }
            }
            if (_Type == PrototypeType.String)
            {
                // String fields get no bit width here.
                _NumBits = 0;
            }
        }
    }
}
