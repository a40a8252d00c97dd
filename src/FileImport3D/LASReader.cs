/*
 * Reads LAS point-cloud files and parses nested blocks from POD files. LASReader has two ways to
 * read. One loads every point at once: an optional ReadHeader call, then OpenFile. The other
 * streams points: BeginReadPoints, then repeated ReadNextPoint calls, then EndReadPoints. Both
 * share the cached _Header, and failures are recorded in IsValid and ErrorMesage instead of being
 * thrown to the caller. The POD classes all read from one shared PodFileReader: they handle known
 * start headers, skip unknown ones with PodFileIgnoreBlock, and stop at the end header that
 * carries their own block code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Properties;

namespace Galmevo.EVLibrary.FileImport3D
{
    #region " LASReader "

    /// <summary>
    /// Entry point for LAS reading; the other LAS classes here only consume bytes for it.
    /// </summary>
    public class LASReader
    {
        // main class for reading, use this one, rest are support

        // variables
        private LASHeader _Header;

        /// <summary>
        /// Starts true and is only ever set to false, so one failure stays visible for the rest of
        /// this instance's life.
        /// </summary>
        private bool _IsValid = true;
        private string _ErrorMesage = "";
        /// <summary>
        /// Filled only by ReadPointData, which clears it first, so each OpenFile call replaces the
        /// previous result.
        /// </summary>
        private List<T3DVector> _Points = new List<T3DVector>();
        private SPImportLasFile.StatusDelegate _StatusDelegate;
        private SPImportLasFile.StatusProgressDelegate _StatusProgressDelegate;
        private SPImportLasFile.IsCanceledDelegate _IsCanceled;

        // for points processing

        private System.IO.FileStream _FileStream;
        /// <summary>
        /// Stays open between BeginReadPoints and EndReadPoints; ReadNextPoint reads from it
        /// directly.
        /// </summary>
        private System.IO.BinaryReader _BinaryReader;
        /// <summary>
        /// Record decoder chosen by BeginReadPoints from the header's point format and reused for
        /// every ReadNextPoint call.
        /// </summary>
        private LASPointDataRecord _PointRecord;

        // properties

        public LASHeader Header
        {
            get { return _Header; }
        }

        public bool IsValid
        {
            get { return _IsValid; }
        }

        public string ErrorMesage
        {
            get { return _ErrorMesage; }
        }

        public SPImportLasFile.StatusDelegate StatusDelegate
        {
            get { return _StatusDelegate; }
            set { _StatusDelegate = value; }
        }

        public SPImportLasFile.StatusProgressDelegate StatusImmediateDelegate
        {
            get { return _StatusProgressDelegate; }
            set { _StatusProgressDelegate = value; }
        }

        public SPImportLasFile.IsCanceledDelegate IsCanceled
        {
            get { return _IsCanceled; }
            set { _IsCanceled = value; }
        }

        public List<T3DVector> Points
        {
            get { return _Points; }
        }

        // constructors

        public LASReader()
        { }

        // methods

        public void ReadHeader(string filename)
        {
            // A missing file is reported through the error state and status callback rather than
            // by letting FileStream throw.
            if (!File.Exists(filename))
            {
                _IsValid = false;
                _ErrorMesage = strResources.stLasFileDoesNotExist;
                WriteStatus(strResources.stLasErrorReadingHeader);
                WriteStatus(_ErrorMesage);
                return;
            }

            // FileShare.ReadWrite lets the file be opened even while another handle has it open
            // for writing.
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // ISO-8859-1 is a single-byte encoding, so ReadChars(n) consumes exactly n bytes;
                // the fixed-width text fields in the records depend on this.
                using (BinaryReader br = new BinaryReader(fs, Encoding.GetEncoding("iso-8859-1")))
                {
                    // The parsed header is cached in _Header, so a later OpenFile or
                    // BeginReadPoints call reuses it instead of parsing again.
                    _Header = new LASHeader(br);
                    if (!_Header.IsValid)
                    {
                        _IsValid = _Header.IsValid;
                        _ErrorMesage = _Header.ErrorMesage;
                        WriteStatus(strResources.stLasErrorReadingHeader);
                        WriteStatus(_ErrorMesage);
                        return;
                    }
                    WriteStatus(strResources.stLasFoundHeader);
                    WriteStatus(string.Format(strResources.stLasHeaderVersionFmt, _Header.Version.ToString(2)));
                    WriteStatus(string.Format(strResources.stLasHeaderNumPoints, _Header.Number_of_Points));
                }
            }
        }

        /// <summary>
        /// numPointsToKeep is passed on as a sampling step, not a count. With 10 and 25,000 points,
        /// indices 0, 10, 20, … are kept, giving 2,500 points. A 0 makes the modulo in
        /// ReadPointData throw, and that ends in the invalid state. A negative value is cast to a
        /// huge uint, so only point 0 is kept.
        /// </summary>
        public void OpenFile(string filename, bool readVariable, bool readExtended, int numPointsToKeep)
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (BinaryReader br = new BinaryReader(fs, Encoding.GetEncoding("iso-8859-1")))
                {
                    // When ReadHeader ran first, this fresh stream is never advanced past the
                    // header. That is harmless, because every section reader below seeks to an
                    // absolute offset taken from the header.
                    if (_Header == null)
                    {
                        _Header = new LASHeader(br);
                    }
                    if (!_Header.IsValid)
                    {
                        _IsValid = _Header.IsValid;
                        _ErrorMesage = _Header.ErrorMesage;
                        WriteStatus(strResources.stLasErrorReadingHeader);
                        WriteStatus(_ErrorMesage);
                        return;
                    }

                    if (readVariable)
                    {
                        ReadVariableLengthRecords(br);
                        if (!_IsValid)
                        {
                            WriteStatus(_ErrorMesage);
                            return;
                        }
                    }

                    ReadPointData(br, (uint) numPointsToKeep);
                    if (!_IsValid)
                    {
                        WriteStatus(_ErrorMesage);
                        return;
                    }

                    // Extended records are only read for version 1.3 or later. The read seeks to
                    // its own offset, so it does not depend on where point reading left the
                    // stream.
                    if (readExtended && _Header.Version.CompareTo(new Version(1, 3)) >= 0)
                    {
                        ReadExtendedVariableLengthRecords(br);
                        if (!_IsValid)
                        {
                            WriteStatus(_ErrorMesage);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each record object is built and then discarded. Apart from errors, the only effect of
        /// this pass is the status messages showing each record's end position.
        /// </summary>
        private void ReadExtendedVariableLengthRecords(BinaryReader reader)
        {
            try
            {
                // The status format receives the same position twice, presumably to show it in two
                // notations.
                reader.BaseStream.Seek((long) _Header.Start_of_first_Extended_Variable_Length_Record, SeekOrigin.Begin);
                WriteStatus(string.Format(strResources.stLasReadExtVariablePositionFmt, reader.BaseStream.Position, reader.BaseStream.Position));
                WriteStatus(string.Format(strResources.stLasNumExtVariableFmt,_Header.Number_of_Extended_Variable_Length_Records));
                for (int i = 0; i < (long) _Header.Number_of_Extended_Variable_Length_Records; i++)
                {
                    LASExtendVarLengthRecord record = new LASExtendVarLengthRecord(reader);
                    WriteStatus(string.Format(strResources.stLasReadAndPositionFmt, i, reader.BaseStream.Position));
                }
            }
            catch (Exception e)
            {
                _IsValid = false;
                _ErrorMesage = strResources.stLasErrorReadingExtendedVariable + e.Message;
            }
        }

        private void ReadVariableLengthRecords(BinaryReader reader)
        {
            try
            {
                reader.BaseStream.Seek((long) _Header.Start_of_first_Variable_Length_Record, SeekOrigin.Begin);
                WriteStatus(string.Format(strResources.stLasReadVariablePositionFmt, reader.BaseStream.Position, reader.BaseStream.Position));
                WriteStatus(string.Format(strResources.stLasNumVariableFmt, _Header.Number_of_Variable_Length_Records));
                // The int counter is widened to long for the comparison, so a large header count
                // does not change the comparison type.
                for (int i = 0; i < (long) _Header.Number_of_Variable_Length_Records; i++)
                {
                    // Stops early at end of stream, so a header count larger than what the file
                    // holds ends the loop instead of throwing.
                    if (reader.BaseStream.Position >= reader.BaseStream.Length) break;
                    // The record constructor reads its fixed fields and then seeks past its
                    // payload, leaving the stream at the next record.
                    LASVarLengthRecord variableLengthRecord = new LASVarLengthRecord(reader);
                    WriteStatus(string.Format(strResources.stLasReadAndPositionFmt, i, reader.BaseStream.Position));
                }
            }
            catch (Exception e)
            {
                _IsValid = false;
                _ErrorMesage = strResources.stLasErrorReadingVariable + e.Message;
            }
        }

        /// <summary>
        /// Any exception in this method, including a bad point format or a zero step, turns into
        /// IsValid false. Points added before the failure stay in _Points.
        /// </summary>
        private void ReadPointData(BinaryReader reader, uint includeEveryNth)
        {
            _Points.Clear();
            try
            {
                reader.BaseStream.Seek((long) _Header.Offset_to_point_data, SeekOrigin.Begin);
                WriteStatus(string.Format(strResources.stLasReadPointPositionFmt, reader.BaseStream.Position));
                WriteStatus(string.Format(strResources.stLasNumPointFmt, _Header.Number_of_Points));
                // Only files with version exactly 1.0 carry a two-byte signature before the point
                // data. A mismatch stops reading with a format error.
                if (_Header.Version.CompareTo(new Version(1, 0)) == 0)
                {
                    ushort startSignature = reader.ReadUInt16();
                    if (startSignature != 0xCCDD)
                    {
                        _IsValid = false;
                        _ErrorMesage = strResources.stLasFileFormatError;
                        return;
                    }
                }
                // One decoder instance is reused for every point; each ReadRecord overwrites its
                // X, Y and Z.
                LASPointDataRecord pointRecord = PointRecord();
                // Every record is read, even the skipped ones, because the stream must advance
                // past each of them. Cancellation is checked after each record, and on cancel the
                // points gathered so far remain in _Points.
                for (ulong i = 0; i < _Header.Number_of_Points; i++)
                {
                    pointRecord.ReadRecord(reader);
                    if (i % includeEveryNth == 0)
                    {
                        // Raw X, Y and Z values go through the header's per-axis scale methods
                        // before being stored.
                        _Points.Add(new T3DVector(_Header.ScaleX(pointRecord.X), _Header.ScaleY(pointRecord.Y), _Header.ScaleZ(pointRecord.Z)));
                        // Progress is reported once per 1,000 kept points, but the percentage is
                        // based on the raw index. With step 10 and 100,000 points, the 1,000th
                        // kept point is i = 9,990, which reports 9.99.
                        if (_Points.Count % 1000 == 0)
                        {
                            WriteStatusProgress((i * 100.0) / _Header.Number_of_Points);
                        }
                    }

                    // Can we abort this?
                    if (_IsCanceled != null && _IsCanceled()) break;
                }
            }
            catch (Exception e)
            {
                _IsValid = false;
                _ErrorMesage = strResources.stLasErrorReadingPoints + e.Message;
            }
        }

        /// <summary>
        /// Maps point formats 0–10 to their decoders; any other format throws. ReadPointData
        /// catches this, but BeginReadPoints has no try, so there it reaches the caller.
        /// </summary>
        private LASPointDataRecord PointRecord()
        {
            switch (_Header.Point_Data_Record_Format)
            {
                case 0: return new LASPointDataRecord_0();
                case 1: return new LASPointDataRecord_1();
                case 2: return new LASPointDataRecord_2();
                case 3: return new LASPointDataRecord_3();
                case 4: return new LASPointDataRecord_4();
                case 5: return new LASPointDataRecord_5();
                case 6: return new LASPointDataRecord_6();
                case 7: return new LASPointDataRecord_7();
                case 8: return new LASPointDataRecord_8();
                case 9: return new LASPointDataRecord_9();
                case 10: return new LASPointDataRecord_10();
            }
            throw new Exception("Invalid point record format");
        }

        /// <summary>
        /// Both status callbacks are optional; with no delegate set, messages are dropped.
        /// </summary>
        private void WriteStatus(string s)
        {
            if (_StatusDelegate != null) _StatusDelegate(s);
        }

        private void WriteStatusProgress(double d)
        {
            if (_StatusProgressDelegate != null) _StatusProgressDelegate(d);
        }

        /// <summary>
        /// On success, leaves the stream positioned at the first point record with _PointRecord
        /// ready. A missing file returns before anything is opened. Later failures return with the
        /// stream still open, so EndReadPoints is still needed.
        /// </summary>
        public void BeginReadPoints(string filename)
        {
            if (!File.Exists(filename))
            {
                _IsValid = false;
                _ErrorMesage = strResources.stLasFileDoesNotExist;
                WriteStatus(strResources.stLasErrorReadingHeader);
                WriteStatus(_ErrorMesage);
                return;
            }
            _FileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _BinaryReader = new BinaryReader(_FileStream, Encoding.GetEncoding("iso-8859-1"));

            if (_Header == null)
            {
                _Header = new LASHeader(_BinaryReader);
            }
            if (!_Header.IsValid)
            {
                _IsValid = _Header.IsValid;
                _ErrorMesage = _Header.ErrorMesage;
                WriteStatus(strResources.stLasErrorReadingHeader);
                WriteStatus(_ErrorMesage);
                return;
            }

            _BinaryReader.BaseStream.Seek((long)_Header.Offset_to_point_data, SeekOrigin.Begin);
            if (_Header.Version.CompareTo(new Version(1, 0)) == 0)
            {
                // Same version 1.0 signature check as ReadPointData. Reading it here also moves
                // the stream past the two bytes, so ReadNextPoint starts at the first record.
                ushort startSignature = _BinaryReader.ReadUInt16();
                if (startSignature != 0xCCDD)
                {
                    _IsValid = false;
                    _ErrorMesage =  strResources.stLasFileFormatError;
                    WriteStatus(strResources.stLasErrorReadingHeader);
                    WriteStatus(_ErrorMesage);
                    return;
                }
            }
            _PointRecord = PointRecord();
        }

        /// <summary>
        /// There is no end-of-data check here, so the caller must stop after
        /// Header.Number_of_Points calls. Reading past the end, or calling without a successful
        /// BeginReadPoints, throws inside the try and yields null with IsValid false.
        /// </summary>
        public T3DVector ReadNextPoint()
        {
            try
            {
                _PointRecord.ReadRecord(_BinaryReader);
                return new T3DVector(_Header.ScaleX(_PointRecord.X), _Header.ScaleY(_PointRecord.Y), _Header.ScaleZ(_PointRecord.Z));
            }
            catch (Exception e) 
            {
                _IsValid = false;
                _ErrorMesage = strResources.stLasErrorReadingPoints + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Each handle is closed only if BeginReadPoints created it, so this is safe to call after
        /// an early failure.
        /// </summary>
        public void EndReadPoints()
        {
            if (_BinaryReader != null)
            {
                _BinaryReader.Close();
                _BinaryReader.Dispose();
            }
            if (_FileStream != null)
            {
                _FileStream.Close();
                _FileStream.Dispose();
            }
        }
    }

    #endregion

    #region " LASVarLengthRecord "

    /// <summary>
    /// Reads one variable-length record header and skips its payload. Only the stream position
    /// matters to the caller.
    /// </summary>
    class LASVarLengthRecord
    {
        // reads some extra and unnecessary data

        ushort Record_Signature;     // 0xAABB
        string User_ID;              // user ID which create variabel length records
        ushort Record_ID;            // recordID assigned by the user ID above.
        ushort Record_Length_After_Header; // Part of the 54 bytes in header
        string Description;          // user def description

        /// <summary>
        /// Set by the constructor but never checked by ReadVariableLengthRecords, which discards
        /// the record.
        /// </summary>
        private bool _IsValid = true;
        private string _ErrorMesage = "";

        // properties

        public bool IsValid
        {
            get { return _IsValid; }
        }

        public string ErrorMesage
        {
            get { return _ErrorMesage; }
        }

        // constructors

        public LASVarLengthRecord()
        { }

        /// <summary>
        /// The fields read are 2 + 16 + 2 + 2 + 32 = 54 bytes of header, followed by
        /// Record_Length_After_Header bytes of payload.
        /// </summary>
        public LASVarLengthRecord(BinaryReader reader)
        {
            try
            {
                Record_Signature = reader.ReadUInt16();
                // On a signature mismatch only two bytes have been read, so the stream is left in
                // the middle of the record.
                if (Record_Signature != 0xAABB)
                {
                    _IsValid = false;
                    _ErrorMesage = "File format error in Variable Length Record";
                    return;
                }
                User_ID = new string(reader.ReadChars(16));
                Record_ID = reader.ReadUInt16();
                Record_Length_After_Header = reader.ReadUInt16();
                Description = new string(reader.ReadChars(32));
                // The payload is skipped with a relative seek rather than read.
                reader.BaseStream.Seek(Record_Length_After_Header, SeekOrigin.Current);
            }
            catch (Exception e)
            {
                _IsValid = false;
                _ErrorMesage = "Variable Length Record exception: " + e.Message;
            }
        }
    }

    #endregion

    #region " Pod File Camera "

    /// <summary>
    /// Reads the camera's child blocks until the end header for BLOCK_CAMERA. Construction assumes
    /// the camera's own start header has already been consumed.
    /// </summary>
    class PodFileCamera
    {
        private PodFileReader _br;

        private uint _TargetObjectIndex;
        private float _FieldOfView;
        private float _FarPlane;
        private float _NearPlane;
        private float[] _FovAnimation;

        /// <summary>
        /// The constructor reads the whole camera section at once, advancing the shared reader past
        /// it.
        /// </summary>
        public PodFileCamera(PodFileReader br)
        {
            _br = br;
            ReadFile();
        }

        private void ReadFile()
        {
            System.Console.WriteLine("Reading Camera");

            while (true)
            {
                bool isStart;
                uint blockID;
                int blockLength;
                // Each header says whether a block starts or ends, gives its ID, and gives the
                // number of payload bytes that follow it.
                _br.ReadHeader(out isStart, out blockID, out blockLength);
                if (isStart)
                {
                    switch (blockID)
                    {
                        case PodFileReader.BLOCK_CAMERA_TARGET_OBJECT_INDEX: _TargetObjectIndex = _br.ReadUnsignedInteger(blockLength); break;
                        case PodFileReader.BLOCK_CAMERA_FIELD_OF_VIEW: _FieldOfView = _br.ReadFloat(blockLength); break;
                        case PodFileReader.BLOCK_CAMERA_FAR_PLANE: _FarPlane = _br.ReadFloat(blockLength); break;
                        case PodFileReader.BLOCK_CAMERA_NEAR_PLANE: _NearPlane = _br.ReadFloat(blockLength); break;
                        case PodFileReader.BLOCK_CAMERA_FOV_ANIMATION: _FovAnimation = _br.ReadFloatArray(blockLength); break;
                        // Unknown start blocks are skipped together with anything nested inside
                        // them.
                        default:  new PodFileIgnoreBlock(_br, blockID, blockLength); break;
                    }
                }
                else
                {
                    // End headers' payload bytes are consumed too. Only the camera's own end
                    // marker stops the loop; end markers of children just pass.
                    _br.ReadBytes(blockLength);
                    if (blockID == PodFileReader.BLOCK_CAMERA)
                    {
                        break;
                    }
                }
            }
        }
    }

    #endregion

    #region " Pod File Data Block "

    /// <summary>
    /// Reads one typed data block. Which end header stops it is set by the caller, so one class
    /// serves several block kinds.
    /// </summary>
    class PodFileDataBlock
    {
        private PodFileReader _br;

        private uint _DataType;
        private uint _NumComponents;
        private uint _Stride;
        private byte _Offset;
        private byte[] _DataBlock;

        private bool _HasData;
        private bool _IsFloat;
        private bool _IsInt;
        private bool _IsArray;
        private bool _IsComplex;
        private int _DataSize;

        // Properties

        public byte Offset
        {
            get { return _Offset; }
        }

        public uint Stride
        {
            get { return _Stride; }
        }

        public bool HasData
        {
            get { return _HasData; }
        }

        public bool IsInt
        {
            get { return _IsInt; }
        }

        public bool IsFloat
        {
            get { return _IsFloat; }
        }

        public bool IsArray
        {
            get { return _IsArray; }
        }

        public bool IsComplex
        {
            get { return _IsComplex; }
        }
             
        // Methods

        public int GetData(int index)
        {
            // Elements are fixed-width, so the byte offset is index × size. With size 2 and index
            // 3, bytes 6–7 are read as a signed Int16. Single bytes come back unsigned, and any
            // other size reads four bytes.
            int i = index * _DataSize;
            if (_DataSize == 1)
            {
                return _DataBlock[i];
            }
            else if (_DataSize == 2)
            {
                return BitConverter.ToInt16(_DataBlock, i);
            }
            else
            {
                return BitConverter.ToInt32(_DataBlock, i);
            }
        }
        // Private Methods
        private void SetType()
        {
            // At most one flag is set per type code; codes not listed here leave all four flags
            // false.
            switch (_DataType)
            {
                case 1: _IsFloat = true;break;
                case 2:
                case 3:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:_IsInt = true;break;
                case 4:
                case 5:_IsArray = true;break;
                case 6:
                case 7:
                case 8:
                case 9:
                    _IsComplex = true;break;
            }
        }
        /// <summary>
        /// Codes not listed leave _DataSize unchanged.
        /// </summary>
        private void SetSize()
        {
            switch (_DataType)
            {
                case 1:
                case 2:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 17:
                    _DataSize = 4; break;
                case 3:
                case 11:
                case 12:
                case 16:
                    _DataSize = 2; break;
                case 10:
                case 13:
                case 14:
                case 15:
                    _DataSize = 1; break;
            }
        }
        public PodFileDataBlock(PodFileReader br,uint blockCode)
        {
            _br = br;
            ReadFile(blockCode);
        }
        private void ReadFile(uint blockCode)
        {
            while (true)
            {
                bool isStart;
                uint blockID;
                int blockLength;
                _br.ReadHeader(out isStart, out blockID, out blockLength);
                if (isStart)
                {
                    switch (blockID)
                    {
                        // Type flags and element size are derived as soon as the type block
                        // arrives, so GetData depends on this block having been seen.
                        case PodFileReader.BLOCK_POD_DATA_TYPE: _DataType = _br.ReadUnsignedInteger(blockLength); SetType(); SetSize();break;
                        case PodFileReader.BLOCK_NUM_COMPONENTS: _NumComponents = _br.ReadUnsignedInteger(blockLength);break;
                        case PodFileReader.BLOCK_STRIDE: _Stride = _br.ReadUnsignedInteger(blockLength); break;
                        case PodFileReader.BLOCK_DATA_BLOCK:
                            // Payload length decides the meaning: 1 or 4 bytes is an offset,
                            // anything else is raw data. A 4-byte value keeps only its low 8 bits
                            // in the byte field, so 300 becomes 44.
                            if (blockLength == 1) _Offset = _br.ReadByte();
                            else if (blockLength == 4) _Offset = (byte)_br.ReadUnsignedInteger(blockLength);
                            else
                            {
                                _DataBlock = _br.ReadBytes(blockLength);
                                _HasData = true;
                            }
                            break;
                        default: new PodFileIgnoreBlock(_br, blockID, blockLength); break;
                    }
                }
                else
                {
                    _br.ReadBytes(blockLength);
                    // Ends on the end header whose ID matches the code the caller passed; end
                    // headers of nested children are consumed and ignored.
                    if (blockID == blockCode)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the offset when no raw data was read, otherwise the data length in bytes.
        /// </summary>
        public override string ToString()
        {
            if(_DataBlock==null) return string.Format("DataType {0:d}, NumComponents {1:d}, Stride {2:d}, Offset {3:d}",
                                                      _DataType, _NumComponents, _Stride, _Offset);              
            return string.Format("DataType {0:d}, NumComponents {1:d}, Stride {2:d}, DataBlock {3:n0}",
                                 _DataType, _NumComponents, _Stride, _DataBlock.Length);
        }
    }

    #endregion

    #region " Pod File Ignore Block "

    /// <summary>
    /// Skips a block and everything nested in it, using only the start and end headers.
    /// </summary>
    class PodFileIgnoreBlock 
    {
        private PodFileReader _br;

        /// <summary>
        /// Construction does all the work; the object is discarded by its callers, who only need
        /// the stream advanced.
        /// </summary>
        public PodFileIgnoreBlock(PodFileReader br, uint blockCode, int length)
        {
            _br = br;
            ReadFile(true,blockCode, length);
        }

        private void ReadFile(bool isStart,uint blockCode, int length)
        {
            Stack<uint> openBlocks = new Stack<uint>();
            // Consumes the payload of the start header that the caller already read.
            _br.ReadBytes(length);
            while (true)
            {
                uint blockID;
                _br.ReadHeader(out isStart, out blockID, out length);
                if (isStart)
                {
                    // Descends into a nested start: the enclosing code is saved, and the new block
                    // becomes the one awaiting its end.
                    openBlocks.Push(blockCode);
                    blockCode = blockID;
                    _br.ReadBytes(length);
                }
                else
                {
                    _br.ReadBytes(length);
                    // Ignoring block A that contains B gives: start B pushes A; end B pops back to
                    // A; end A finds the stack empty and stops. End headers with other IDs are
                    // only consumed.
                    if (blockID == blockCode)
                    {
                        if (openBlocks.Count == 0)
                        {
                            break;
                        }
                        blockCode = openBlocks.Pop();
                    }
                }
            }
        }
    }

    #endregion
}
