/*
 * Reads E57 point data. E57BinaryReader walks the paged file, skipping the four trailing bytes of
 * each 1024-byte page, and converts between physical and logical addresses. E57Data3D and
 * E57Points are first built from the XML section, which gives each scan's binary offset, its
 * record count and its per-field prototypes. E57Data3D.ProcessBinary then reads one packet after
 * another and appends each byte stream to the E57Buffer whose index matches the prototype's index.
 * E57Points decodes records from those buffers with bit-level reads, and GetPoint turns a record
 * into a position, applying the scan's pose when one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;

namespace Galmevo.EVLibrary.FileImport3D
{
    /// <summary>
    /// Logical addresses count only the first 1020 bytes of each physical page, and every read goes
    /// through ReadByte so the rest of the page is stepped over.
    /// </summary>
    class E57BinaryReader: IDisposable
    {
        /// <summary>
        /// All page constants derive from this exponent: 2^10 = 1024 physical bytes, a mask of 1023
        /// for the offset within a page, and 1020 logical bytes per page.
        /// </summary>
        static UInt16 physicalPageSizeLog2 = 10;
        static UInt16 physicalPageSize = (UInt16)(1 << physicalPageSizeLog2); // physical page size in bytes.
        static UInt64 physicalPageSizeMask = (UInt64)(physicalPageSize - 1); // 0x03FF
        static UInt16 logicalPageSize = (UInt16)(physicalPageSize - 4); // logical page size in bytes.

        BinaryReader Reader;

        public E57BinaryReader(System.IO.Stream fs)
        {
            Reader = new BinaryReader(fs);
        }

        /// <summary>
        /// Physical position saved by SetMarker. SeekPhysicalOffset and SeekLogicalOffset count
        /// from it, so SetMarker must be called at the start of the unit being measured.
        /// </summary>
        long Marker;

        public void SetMarker()
        {
            Marker = Reader.BaseStream.Position;
        }

        /// <summary>
        /// Compares against the physical position, so limit must be a physical address.
        /// </summary>
        public bool PastLimit(long limit)
        {
            return (Reader.BaseStream.Position > limit);
        }

        /// <summary>
        /// Absolute seek with no page translation, so the caller must pass a real file position.
        /// </summary>
        public void SeekPhysicalAddress(UInt64 absolute)
        {
            Reader.BaseStream.Seek((long)absolute, SeekOrigin.Begin);
        }

        public void SeekLogicalAddress(UInt64 logical)
        {
            Reader.BaseStream.Seek((long)logicalToPhysical(logical), SeekOrigin.Begin);
        }

        public void SeekPhysicalOffset(UInt64 absolute)
        {
            Reader.BaseStream.Seek(Marker + (long)absolute, SeekOrigin.Begin);
        }

        /// <summary>
        /// Converts the marker to logical space, adds the offset and converts back, so the trailing
        /// bytes of every page crossed are not counted. Example: a marker at physical 1000 (logical
        /// 1000) plus 30 gives logical 1030, which is physical 1024 + 6 = 1030.
        /// </summary>
        public void SeekLogicalOffset(UInt64 logicalOffset)
        {
            UInt64 logical = physicalToLogical((UInt64)Marker);
            logical += logicalOffset;
            Reader.BaseStream.Seek((long)logicalToPhysical(logical), SeekOrigin.Begin);
        }

        /// <summary>
        /// Multiplies the page number by 1020 and adds the offset within the page, clamped to 1020,
        /// so a position inside a page's last four bytes maps to the first logical byte of the next
        /// page. Example: physical 2050 is page 2, offset 2, giving 2042; physical 1022 gives 1020.
        /// </summary>
        public static UInt64 physicalToLogical(UInt64 physicalOffset)
        {
            UInt64 physicalPageNumber = physicalOffset >> physicalPageSizeLog2;
            UInt16 physicalPageOffset = (UInt16)(physicalOffset & physicalPageSizeMask);
            return physicalPageNumber * logicalPageSize + (UInt64)Math.Min(physicalPageOffset, logicalPageSize);
        }

        /// <summary>
        /// Splits the logical offset into whole 1020-byte pages and a remainder, then scales the
        /// pages back to 1024 bytes. Example: logical 2042 gives page 2, remainder 2, physical
        /// 2050; logical 1020 gives physical 1024.
        /// </summary>
        public static UInt64 logicalToPhysical(UInt64 logicalOffset)
        {
            UInt64 pageOffset = logicalOffset / logicalPageSize;
            UInt64 logicalOffsetWithinPage = logicalOffset - (pageOffset * logicalPageSize);
            return ((pageOffset * physicalPageSize) + (logicalOffsetWithinPage));
        }

        /// <summary>
        /// BinaryReader disposes its stream by default, so the FileStream is closed here as well.
        /// </summary>
        public void Dispose()
        {
            Reader.Dispose();
        }

        public byte ReadByte() // Returns the byte at current position from a logical stream
        {
            // Offset within the current physical page. A value of 1020 or more means the cursor
            // sits in the page's trailing four bytes.
            var pos = (UInt16)((UInt64)Reader.BaseStream.Position & physicalPageSizeMask);
            // Four bytes are skipped, which lands on the next page's first byte when the cursor is
            // exactly at offset 1020.
            if (pos >= logicalPageSize)
            {
                Reader.ReadBytes(4); // Crc always at end of page
            }
            return Reader.ReadByte();
        }


        /// <summary>
        /// Throws EndOfStreamException for a negative count, or for one larger than the physical
        /// bytes left in the stream, before anything is allocated or read.
        /// </summary>
        private void CheckLength(int n)
        {
            long remaining = Reader.BaseStream.Length - Reader.BaseStream.Position;
            if (n < 0 || n > remaining)
                throw new EndOfStreamException("Requested length exceeds the remaining file data");
        }

        /// <summary>
        /// Reads byte by byte through ReadByte, so a run that crosses a page end skips that page's
        /// trailing bytes.
        /// </summary>
        public byte[] ReadBytes(int n) // Returns n bytes at current position from a logical stream
        {
            CheckLength(n);
            byte[] bytes = new byte[n];
            for (int i = 0; i < n; i++)
            {
                bytes[i] = ReadByte();
            }
            return bytes;
        }

        /// <summary>
        /// Each byte becomes one char by its numeric value, with no text decoding. FileHeader uses
        /// this for the signature and E57Root for the XML section.
        /// </summary>
        public char[] ReadChars(int n) // Returns n bytes at current position from a logical stream
        {
            CheckLength(n);
            char[] chars = new char[n];
            for (int i = 0; i < n; i++)
            {
                chars[i] = (char)ReadByte();
            }
            return chars;
        }


        /// <summary>
        /// Multi-byte values are assembled through ReadBytes, so they may straddle a page end.
        /// BitConverter interprets them in the machine's byte order.
        /// </summary>
        public UInt16 ReadUInt16() // Returns U16 at current position from a logical stream
        {
            return (BitConverter.ToUInt16(ReadBytes(2), 0));
        }

        public UInt32 ReadUInt32() // Returns U32 at current position from a logical stream
        {
            return (BitConverter.ToUInt32(ReadBytes(4), 0));
        }

        public UInt64 ReadUInt64() // Returns U64 at current position from a logical stream
        {
            return (BitConverter.ToUInt64(ReadBytes(8), 0));
        }
    }

    /// <summary>
    /// Holds one byte stream with a read cursor made of a byte index (offset) and a bit index
    /// within that byte (bitnum). Bits are taken from the least significant end of each byte first,
    /// and _Finished turns true once the cursor reaches the end of the array.
    /// </summary>
    public class E57Buffer
    {
        public byte[] _Buffer;
        int offset;
        int bitnum;

        public bool _Finished;

        public E57Buffer(byte[] buffer)
        {
            _Buffer = buffer;
        }

        /// <summary>
        /// Grows the array by the new bytes and clears _Finished without moving the cursor, so
        /// reading resumes where the previous packet's data stopped. Earlier bytes are kept.
        /// </summary>
        public void Append(byte[] buffer)
        {
            var l = _Buffer.Length;
            System.Array.Resize(ref _Buffer, _Buffer.Length + buffer.Length);
            System.Array.Copy(buffer, 0, _Buffer, l, buffer.Length);
            _Finished = false;
        }

        public void Reset()
        {
            offset = 0; bitnum = 0;
            _Finished = false;
        }

        /// <summary>
        /// Reads a 4-byte single widened to double, or an 8-byte double, starting at the byte at
        /// offset. bitnum is neither used nor changed, so the read starts on a byte boundary even
        /// when bitnum is not zero.
        /// </summary>
        public double GetFloat(bool isSingle)
        {
            double ret;
            if (isSingle)
            {
                ret = (double)BitConverter.ToSingle(_Buffer, offset);
                offset += 4;
                if (offset >= _Buffer.Length) _Finished = true;
            }
            else
            {
                ret = BitConverter.ToDouble(_Buffer, offset);
                offset += 8;
                if (offset >= _Buffer.Length) _Finished = true;
            }
            return ret;
        }

        /// <summary>
        /// Assembles numBits bits, least significant first, into a non-negative value. Example:
        /// byte 0b00000110 with bitnum 0 and numBits 3 gives bits 0, 1, 1, so 0 + 2 + 4 = 6. The
        /// loop stops early once the array's last bit has been read, leaving the higher bits zero.
        /// </summary>
        public long GetInt(int numBits)
        {
            long ret = 0;
            byte mask = (byte)(1 << bitnum);
            for (int bitPos = 0; bitPos < numBits; bitPos++)
            {
                byte val = (byte)((_Buffer[offset] & mask) == 0 ? 0 : 1);
                ret += ((long)val << bitPos);
                Increment(1);
                mask = (byte)(1 << bitnum);
                
                if (_Finished) break;
            }
            return ret;
        }

        /// <summary>
        /// True when numBits bits are left, so a value that runs on into the next packet is not read in part.
        /// </summary>
        public bool HasBits(int numBits)
        {
            // Bits left equal the remaining bytes times 8, minus the bits already used in the
            // current byte. Example: length 10, offset 9 and bitnum 3 give 8 - 3 = 5.
            return ((long)(_Buffer.Length - offset) * 8) - bitnum >= numBits;
        }

        /// <summary>
        /// Rounds numBits up to whole bytes and throws FormatException if that many bytes are not
        /// left from offset. Bits are packed least significant first into each output byte.
        /// Example: 12 bits give a 2-byte array; the first byte is stored after bit 8 and the last
        /// four bits after the loop.
        /// </summary>
        byte[] GetBytes(uint numBits)
        {
            uint numBytes = numBits / 8;
            if (numBytes * 8 != numBits)
            {
                numBytes += 1;
            }
            if (offset > _Buffer.Length || numBytes > (uint)(_Buffer.Length - offset))
                throw new FormatException("String length exceeds the buffer data");
            byte[] ret = new byte[numBytes];
            byte val = 0;
            byte mask = (byte)(1 << bitnum);
            int index = 0;
            for (int bitPos = 0; bitPos < numBits; bitPos++)
            {
                byte newVal = (byte)((_Buffer[offset] & mask) == 0 ? 0 : 1);
                val += (byte)(newVal << (bitPos % 8));
                if (((bitPos + 1) % 8) == 0)
                {
                    ret[index] = val;
                    val = 0;
                    index += 1;
                }
                Increment(1);
                mask = (byte)(1 << bitnum);
                if (_Finished) break;
            }
            // A trailing partial byte is stored only when it is nonzero; otherwise the array
            // already holds zero there.
            if (val != 0)
                ret[index] = val;
            return ret;
        }

        /// <summary>
        /// Advances the bit cursor and carries into the next byte. The carry subtracts 8 once, so
        /// one call moves at most one byte, and _Finished is set when the byte index reaches the
        /// array end.
        /// </summary>
        void Increment(int n)
        {
            bitnum += n;
            if (bitnum >= 8)
            {
                bitnum -= 8;
                offset += 1;
                if (offset >= _Buffer.Length) _Finished = true;
            }
        }

        byte GetBit()
        {
            var b = _Buffer[offset];
            byte mask = (byte)(1 << bitnum);
            byte val = (byte)((b & mask) == 0 ? 0 : 1);
            Increment(1);
            return val;
        }

        /// <summary>
        /// The first bit picks the length prefix: 0 means a 7-bit byte count (0 to 127) and 1 means
        /// a 63-bit count. Example: bit 0 followed by a 7-bit value of 5 reads 40 bits, which are
        /// five bytes decoded as UTF-8.
        /// </summary>
        public string GetString()
        {
            byte bit = GetBit();
            if (bit == 0)
            {
                byte lengthBytes = (byte)GetInt(7);
                return System.Text.Encoding.UTF8.GetString(GetBytes((uint)lengthBytes * 8));
            }
            else
            {
                long lengthChars = GetInt(63);
                var a = GetBytes((uint)(lengthChars * 8));
                return System.Text.Encoding.UTF8.GetString(a);
            }
        }
    }

    class E57CompressedVector
    {
        public E57CompressedVector()
        {
        }
    }

    /// <summary>
    /// One scan: metadata and pose parsed from its XML element, plus the decoded point records and
    /// one E57Buffer per byte stream.
    /// </summary>
    class E57Data3D
    {
        public string name;
        public string guid;
        public string description;

        // Optional fields:
        public string sensorVendor;
        public string sensorModel;
        public string sensorSerialNumber;
        public string sensorHardwareVersion;
        public string sensorSoftwareVersion;
        public string sensorFirmwareVersion;
        public float temperature;
        public float relativeHumidity;
        public float atmosphericPressure;
        public DateTime acquisitionStart;
        public DateTime acquisitionEnd;
        public RigidBodyTransform pose;
        public IndexBounds indexBounds;
        public CartesianBounds cartesianBounds;
        public SphericalBounds sphericalBounds;
        public IntensityLimits intensityLimits;
        public ColorLimits colorLimits;
        List<string> originalGuids = new List<string>();

        E57Points points;
        public List<PointRecord> Points { get { return points.points; } }

        /// <summary>
        /// One buffer per byte stream, in packet order. The buffers are created on the first data
        /// packet and extended by later ones, and buffer i is read with Prototypes[i].
        /// </summary>
        List<E57Buffer> buffers = new List<E57Buffer>();

        public static E57Data3D CreateFromXml(XmlElement parent, string name)
        {
            var el = XmlHelpers.Get(parent, name);
            if (el == null) return null;
            return CreateFromXml(el);
        }

        /// <summary>
        /// Reads each field from its named child. Nested structures are passed mandatory false, so
        /// absent ones stay null, and the points element supplies the offset and record count that
        /// ProcessBinary needs.
        /// </summary>
        public static E57Data3D CreateFromXml(XmlElement el)
        {
            Console.WriteLine("Found 3D data...");
            E57Data3D ret = new();
            ret.name = XmlHelpers.GetString(el, "name");
            ret.guid = XmlHelpers.GetString(el, "guid", true);
            ret.description = XmlHelpers.GetString(el, "description");
            ret.sensorVendor = XmlHelpers.GetString(el, "sensorVendor");
            ret.sensorModel = XmlHelpers.GetString(el, "sensorModel");
            ret.sensorSerialNumber = XmlHelpers.GetString(el, "sensorSerialNumber");
            ret.sensorHardwareVersion = XmlHelpers.GetString(el, "sensorHardwareVersion");
            ret.sensorSoftwareVersion = XmlHelpers.GetString(el, "sensorSoftwareVersion");
            ret.sensorFirmwareVersion = XmlHelpers.GetString(el, "sensorFirmwareVersion");
            ret.temperature = (float)XmlHelpers.GetFloat(el, "temperature");
            ret.relativeHumidity = (float)XmlHelpers.GetFloat(el, "relativeHumidity");
            ret.atmosphericPressure = (float)XmlHelpers.GetFloat(el, "atmosphericPressure");
            ret.acquisitionStart = XmlHelpers.GetDateTime(el, "acquisitionStart");
            ret.acquisitionEnd = XmlHelpers.GetDateTime(el, "acquisitionEnd");
            ret.pose = RigidBodyTransform.CreateFromXml(el, "pose", false);
            ret.indexBounds = IndexBounds.CreateFromXml(el, "indexBounds", false);
            ret.cartesianBounds = CartesianBounds.CreateFromXml(el, "cartesianBounds", false);
            ret.sphericalBounds = SphericalBounds.CreateFromXml(el, "sphericalBounds", false);
            ret.intensityLimits = IntensityLimits.CreateFromXml(el, "intensityLimits", false);
            ret.colorLimits = ColorLimits.CreateFromXml(el, "colorLimits", false);
            ret.originalGuids = XmlHelpers.GetVector(el, "originalGuids");
            ret.points = E57Points.CreateFromXml(el, "points");
            return ret;
        }


        /// <summary>
        /// Must run after CreateFromXml, which sets points.fileOffset. Reads the compressed-vector
        /// header at that offset, jumps to its data start, then handles one packet per pass until
        /// recordCount records exist or IsCanceled returns true.
        /// </summary>
        public void ProcessBinary(E57Reader reader, E57BinaryReader br)
        {
            br.SeekPhysicalAddress(points.fileOffset);
            var header = CompressedVectorHeader.CreateFromReader(br);
            br.SeekPhysicalAddress(header.dataStartOffset);
            do
            {
                // Marks the packet start so that the header's PacketLength can be counted from it
                // at the end of the pass.
                br.SetMarker();
                BasePacketHeader bph = BasePacketHeader.CreateFromReader(br);
                if (bph is DataPacketHeader)
                {
                    DataPacketHeader dph = (bph as DataPacketHeader);
                    // Stream i of every packet is joined to buffer i, so the bits of a value split
                    // across two packets are read as one run.
                    if (buffers.Count == 0)
                    {
                        for (int i = 0; i < dph.byteStreamCount; i++)
                        {
                            buffers.Add(new E57Buffer(br.ReadBytes((int)dph.byteStreamLength[i])));
                        }
                    }
                    else
                    {
                        for (int i = 0; i < dph.byteStreamCount; i++)
                        {
                            buffers[i].Append(br.ReadBytes((int)dph.byteStreamLength[i]));
                        }
                    }
                    points.ProcessBinary(dph, buffers);
                }
                else if (bph is IndexPacketHeader)
                {
                    points.ProcessBinary(br, (bph as IndexPacketHeader));

                }
                // Moves to the next packet, PacketLength logical bytes after the marker, stepping
                // over the trailing bytes of any pages crossed.
                br.SeekLogicalOffset(bph.PacketLength);
                reader.StatusDelegate?.Invoke(string.Format("Processed {0:d} points", points.points.Count));
                // Percentage of expected records decoded so far; for example, 2500 of 10000 gives
                // 25.
                reader.StatusImmediateDelegate?.Invoke((points.points.Count * 100.0/points.recordCount));

            } while ((points.points.Count != (int)points.recordCount) && (reader.IsCanceled == null || !reader.IsCanceled.Invoke()));
        }

        /// <summary>
        /// A record counts as cartesian only when none of its three cartesian fields is
        /// double.MinValue; otherwise it counts as spherical when all three spherical fields are
        /// set. Null is returned when neither applies or when the chosen system's invalid-state
        /// flag is true.
        /// </summary>
        public T3DVector GetPoint(PointRecord rec)
        {
            T3DVector ret;
            if (rec.cartesianX != double.MinValue && rec.cartesianY != double.MinValue && rec.cartesianZ != double.MinValue)
            {
                if (!rec.cartesianInvalidState)
                {
                    ret = new T3DVector(rec.cartesianX, rec.cartesianY, rec.cartesianZ);
                }
                else
                {
                    return null;
                }
            }
            else if (rec.sphericalRange != double.MinValue && rec.sphericalAzimuth != double.MinValue && rec.sphericalElevation != double.MinValue)
            {
                if (!rec.sphericalInvalidState)
                {
                    ret = new T3DVector(rec.locationPolarX, rec.locationPolarY, rec.locationPolarZ);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

            if (pose == null) return ret;

            // The point is rotated by the upper-left 3x3 of the pose matrix and shifted by its
            // last column. Example: identity rotation with translation (1, 2, 3) moves (0, 0, 0)
            // to (1, 2, 3).
            double newX = ((pose._Transform[0, 0] * ret.X) + (pose._Transform[0, 1] * ret.Y) + (pose._Transform[0, 2] * ret.Z)) + pose._Transform[0, 3];
            double newY = ((pose._Transform[1, 0] * ret.X) + (pose._Transform[1, 1] * ret.Y) + (pose._Transform[1, 2] * ret.Z)) + pose._Transform[1, 3];
            double newZ = ((pose._Transform[2, 0] * ret.X) + (pose._Transform[2, 1] * ret.Y) + (pose._Transform[2, 2] * ret.Z)) + pose._Transform[2, 3];
            ret.X = newX;
            ret.Y = newY;
            ret.Z = newZ;

            return ret;
        }

    }

    /// <summary>
    /// Point layout for one scan: the prototype fields in XML order, the binary section's file
    /// offset and record count, and the decoded records.
    /// </summary>
    class E57Points
    {
        public List<Prototype> Prototypes = new List<Prototype>();
        public List<Codec> Codecs = new List<Codec>();
        public List<PointRecord> points = new List<PointRecord>();
        public UInt64 fileOffset;
        public UInt64 recordCount;

        public static E57Points CreateFromXml(XmlElement parent, string name)
        {
            var el = XmlHelpers.Get(parent, name);
            if (el == null) return null;
            return CreateFromXml(el);
        }

        /// <summary>
        /// Builds one Prototype per child of the prototype element, in document order, which fixes
        /// the byte stream each field is read from. A Float field is single only when its precision
        /// attribute says single; otherwise it is double. Limits and scaling are read only for the
        /// types that use them, and Prototype defaults are kept when attributes are missing.
        /// </summary>
        public static E57Points CreateFromXml(XmlElement el)
        {
            Console.WriteLine("Found point set...");
            E57Points ret = new();
            ret.fileOffset = XmlHelpers.GetAttribute(el, "fileOffset", true, 0ul);
            ret.recordCount = XmlHelpers.GetAttribute(el, "recordCount", true, 0ul);
            Console.WriteLine(string.Format("Expecting {0:d} points", ret.recordCount));
            var prot = XmlHelpers.Get(el, "prototype");
            foreach (XmlNode field in prot.ChildNodes)
            {
                string type = XmlHelpers.GetAttribute((XmlElement)field, "type");
                bool isSingle = ((type == "Float") && (XmlHelpers.GetAttribute((XmlElement)field, "precision", false, "double") == "single"));
                Prototype p = new(type, field.Name, isSingle);
                if ((p._Type == PrototypeType.Integer) || (p._Type == PrototypeType.ScaledInteger))
                {
                    p._IntMinimum = (int)XmlHelpers.GetAttribute((XmlElement)field, "minimum", false, (long)p._IntMinimum);
                    p._IntMaximum = (int)XmlHelpers.GetAttribute((XmlElement)field, "maximum", false, (long)p._IntMaximum);
                }
                if (p._Type == PrototypeType.Float)
                {
                    p._FloatMinimum = XmlHelpers.GetAttribute((XmlElement)field, "minimum", false, p._FloatMinimum);
                    p._FloatMaximum = XmlHelpers.GetAttribute((XmlElement)field, "maximum", false, p._FloatMaximum);
                }
                if (p._Type == PrototypeType.ScaledInteger)
                {
                    p._Scale = (float)XmlHelpers.GetAttribute((XmlElement)field, "scale", false, p._Scale);
                    p._Offset = (float)XmlHelpers.GetAttribute((XmlElement)field, "offset", false, p._Offset);
                }
                p.SetNumBits();
                ret.Prototypes.Add(p);
                Console.WriteLine("Found prototype " + p._FieldName);
            }
            var codecs = XmlHelpers.Get(el, "codecs");
            // Any child under codecs is rejected, so only files with an empty codecs element are
            // decoded.
            if (codecs.ChildNodes.Count > 0)
                throw new NotSupportedException("Non-standard codecs are not supported");
            return ret;
        }

        /// <summary>
        /// Decodes records until any stream reports the end, holds only part of its next value, or
        /// recordCount is reached; the record in progress when a stream ends is still added.
        /// </summary>
        public void ProcessBinary(DataPacketHeader header, List<E57Buffer> buffers)
        {
            if (Prototypes.Count == 0)
                throw new FormatException("Point prototype has no fields");
            bool finished = false;
            while (!finished && (ulong)points.Count < recordCount)
            {
                // Every field is checked before the record starts, so a packet never yields a
                // half-read record; the leftover bits wait in the buffer for the next packet's
                // Append.
                if (Prototypes.Where((p, i) => !buffers[i].HasBits(p._NumBits)).Any()) break;
                PointRecord point = new();
                for (int i = 0; i < Prototypes.Count; i++)
                {
                    var p = Prototypes[i];
                    if (p._Type == PrototypeType.Float)
                    {
                        SetField(point, p._FieldName, buffers[i].GetFloat(p._IsSingle));
                    }
                    else if (p._Type == PrototypeType.Integer)
                    {
                        // Integers are stored as an offset from the minimum. Example: minimum -100
                        // and raw 37 give -63.
                        SetField(point, p._FieldName, buffers[i].GetInt(p._NumBits) + p._IntMinimum);
                    }
                    else if (p._Type == PrototypeType.ScaledInteger)
                    {
                        // Scaled integers add the minimum, then apply scale and offset. Example:
                        // minimum 0, raw 1500, scale 0.001 and offset 0 give 1.5.
                        SetField(point, p._FieldName, buffers[i].GetInt(p._NumBits) + p._IntMinimum, p._Scale, p._Offset);
                    }
                    // Set when this field used the buffer's last bit or byte. The record is still
                    // completed and added, and then the outer loop stops.
                    if (buffers[i]._Finished)
                    {
                        finished = true;
                    }
                }
                points.Add(point);
            }
        }

        public void ProcessBinary(E57BinaryReader br, IndexPacketHeader header)
        {

        }

        /// <summary>
        /// Used for Integer fields. Names not listed are ignored, and invalid-state flags become
        /// true only for a value of exactly 1.
        /// </summary>
        void SetField(PointRecord p, string fieldName, long val)
        {
            if (fieldName == "cartesianX") p.cartesianX = val;
            else if (fieldName == "cartesianY") p.cartesianY = val;
            else if (fieldName == "cartesianZ") p.cartesianZ = val;
            else if (fieldName == "cartesianInvalidState") p.cartesianInvalidState = (val == 1);
            else if (fieldName == "sphericalRange") p.sphericalRange = val;
            else if (fieldName == "sphericalInvalidState") p.sphericalInvalidState = (val == 1);
        }

        /// <summary>
        /// Used for ScaledInteger fields: coordinates get val * scale + offset, and invalid states
        /// ignore scale and offset.
        /// </summary>
        void SetField(PointRecord p, string fieldName, long val, double scale, double offset)
        {
            if (fieldName == "cartesianX") p.cartesianX = (val * scale + offset);
            else if (fieldName == "cartesianY") p.cartesianY = val * scale + offset;
            else if (fieldName == "cartesianZ") p.cartesianZ = val * scale + offset;
            else if (fieldName == "cartesianInvalidState") p.cartesianInvalidState = (val == 1);
            else if (fieldName == "sphericalRange") p.sphericalRange = val * scale + offset;
            else if (fieldName == "sphericalAzimuth") p.sphericalAzimuth = val * scale + offset;
            else if (fieldName == "sphericalElevation") p.sphericalElevation = val * scale + offset;
        }

        /// <summary>
        /// Used for Float fields. Only coordinate names are mapped; any other name is ignored.
        /// </summary>
        void SetField(PointRecord p, string fieldName, double val)
        {
            if (fieldName == "cartesianX") p.cartesianX = val;
            else if (fieldName == "cartesianY") p.cartesianY = val;
            else if (fieldName == "cartesianZ") p.cartesianZ = val;
            else if (fieldName == "sphericalRange") p.sphericalRange = val;
            else if (fieldName == "sphericalAzimuth") p.sphericalAzimuth = val;
            else if (fieldName == "sphericalElevation") p.sphericalElevation = val;
        }
    }
}
