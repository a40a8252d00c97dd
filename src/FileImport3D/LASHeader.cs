using System;
using System.Linq;

namespace Galmevo.EVLibrary.FileImport3D
{
    /// <summary>
    /// Reads an extended variable length record header and then seeks past its body, leaving the
    /// reader at the next record.
    /// </summary>
    class LASExtendVarLengthRecord
    {
        ushort Reserved;//2 bytes unsigned short The Reserved field is designed to enforce four-byte alignment of the VLR
        string User_ID;//16 bytes char[16] User ID for the record,ASCII string.
        ushort Record_ID;// 2 bytes unsigned short The Record ID is dependent upon the User ID
        ulong Record_Length_After_Header;//8 bytes unsigned long long The length of the record body following the end of the Record Header.
        string Description;//32 bytes char[32]	Optional description of this record ASCII string.
        public bool IsValid => _IsValid;
        public string ErrorMesage => _ErrorMesage;
        bool _IsValid = true;
        string _ErrorMesage = "";
        public LASExtendVarLengthRecord() { }
        public LASExtendVarLengthRecord(System.IO.BinaryReader reader)
        {
            try
            {
                Reserved = reader.ReadUInt16();
                // ReadChars decodes with the reader's encoding. With a multi-byte encoding, 16
                // chars may consume more than 16 bytes and misalign every later field.
                User_ID = new string(reader.ReadChars(16));
                Record_ID = reader.ReadUInt16();
                Record_Length_After_Header = reader.ReadUInt64();
                Description = new string(reader.ReadChars(32));
                //skip the data
                reader.BaseStream.Seek((long)Record_Length_After_Header, System.IO.SeekOrigin.Current);
            }
            catch (Exception ex)
            {
                _IsValid = false;
                _ErrorMesage = "Variable Length Record exception: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Reads LAS file Header Block (per ASPRS LAS Specification v1.4 - R13)
    /// Source http://www.asprs.org/Committees/LIDAR/LAS-Project-Page.html
    /// Version 1.0 is 227 bytes
    /// Version 1.3 is 235 bytes
    /// Version 1.4 is 375 bytes
    /// </summary>
    public class LASHeader
    {
        ushort _File_Source_ID;//2 bytes unsigned short
        ushort _Global_Encoding;//2 bytes unsigned short
        Guid _Project_ID;//16 bytes unsigned long
        byte _Version_Major;//1 byte unsigned char
        byte _Version_Minor;//1 byte unsigned char
        string _System_Identifier;//32 bytes char[32]
        string _Generating_Software;//32 bytes char[32]
        ushort _File_Creation_Day_of_Year;//2 bytes unsigned short (optional)
        ushort _File_Creation_Year;//2 bytes unsigned short (optional)
        ushort _Header_Size;//2 bytes unsigned short required REQ starting size	227
        uint _Offset_to_point_data;//4 bytes unsigned long required REQ
        uint _Number_of_Variable_Length_Records;//4 bytes unsigned long required REQ
        byte _Point_Data_Record_Format;//1 byte unsigned char required REQ
        ushort _Point_Data_Record_Length;//2 bytes unsigned short required REQ
        uint _Legacy_Number_of_point_records;//4 bytes unsigned long required REQ
        uint[] _Legacy_Number_of_points_by_return;//4 bytes unsigned long[5]	
        //the legacy number of points by return for return 1 through 5.
        //These values must be returned as zero if the value exceeds what can be handled in the legacy 32-bit counter.
        //This field is deprecated beginning with 1.4.
        double X_scale_factor;//8 bytes double required REQ
        double Y_scale_factor;//8 bytes double required REQ
        double Z_scale_factor;//8 bytes double required REQ
        public double X_offset;//8 bytes double required REQ
        public double Y_offset;//8 bytes double required REQ
        public double Z_offset;//8 bytes double required REQ
        public double Max_X;//8 bytes double required REQ
        public double Min_X;//8 bytes double required REQ
        public double Max_Y;//8 bytes double required REQ
        public double Min_Y;//8 bytes double required REQ
        public double Max_Z;//8 bytes double required REQ
        public double Min_Z;//8 bytes double required REQ
        ulong _Start_of_Waveform_Data_Packet_Record;//8 bytes unsigned long long (optional)
        ulong _Start_of_first_Extended_Variable_Length_Record;//8 bytes unsigned long long required REQ
        uint _Number_of_Extended_Variable_Length_Records;//4 bytes unsigned long required REQ
        ulong _Number_of_point_records;//8 bytes unsigned long long	required REQ
        ulong[] _Number_of_points_by_return;
        //15 * 8 bytes unsigned long long[15] required REQ
        //The number of points by return (Point Return Count). Return(i) is the number of points in the point record having the Number of Returns for each value of 
        //i, from 1 to 15.

        public bool IsValid => _IsValid;
        public string ErrorMesage => _ErrorMesage;
        public Version Version
        {
            get
            {
                return new System.Version((int)_Version_Major, (int)_Version_Minor);
            }
        }
        public uint Offset_to_point_data => _Offset_to_point_data;//should be used instead of _Header_Size when >= v1.1
        /// <summary>
        /// From version 1.4 the 64-bit count is used, and below that the 32-bit legacy count. A 1.4
        /// file whose header failed to read fully reports 0.
        /// </summary>
        public ulong Number_of_Points => (Version.CompareTo(new System.Version(1, 4)) >= 0) ? _Number_of_point_records : _Legacy_Number_of_point_records;
        //the "legacy" variable length records right behind the LAS header
        public ulong Start_of_first_Variable_Length_Record => _Header_Size;
        public uint Number_of_Variable_Length_Records => _Number_of_Variable_Length_Records;
        //the extended variable length record behind variable length records
        public ulong Start_of_first_Extended_Variable_Length_Record => _Start_of_first_Extended_Variable_Length_Record;
        public uint Number_of_Extended_Variable_Length_Records => _Number_of_Extended_Variable_Length_Records;
        public byte Point_Data_Record_Format => _Point_Data_Record_Format;

        bool _IsValid = true;
        string _ErrorMesage = "";
        public LASHeader() { }
        /// <summary>
        /// The blocks are read in order. Fields for 1.3 and 1.4 are appended after the 1.0 block,
        /// so the calls must not be reordered.
        /// </summary>
        public LASHeader(System.IO.BinaryReader reader)
        {
            try
            {
                //all
                ReadV1_0(reader);
                var v = new System.Version((int)_Version_Major, (int)_Version_Minor);
                if (v.CompareTo(new System.Version(1, 3)) >= 0) ReadV1_3(reader);
                if (v.CompareTo(new System.Version(1, 4)) >= 0) ReadV1_4(reader);
            }
            catch (Exception ex)
            {
                _IsValid = false;
                _ErrorMesage = "File header exception: " + ex.Message;
            }
        }
        void ReadV1_0(System.IO.BinaryReader reader)
        {

            // ReadChars decodes using the reader's encoding, so the reader must use a single-byte
            // encoding for the offsets to stay byte-exact.
            string LAS = new string(reader.ReadChars(4));//4 bytes char[4]
            if (LAS != "LASF")
            {
                _IsValid = false;
                _ErrorMesage = "File format error in Header";
                return;
            }
            _File_Source_ID = reader.ReadUInt16();//2 bytes unsigned short 
            _Global_Encoding = reader.ReadUInt16();//2 bytes unsigned short 
            // The 16 raw bytes go through the Guid(byte[]) constructor, which treats its first
            // three fields as little-endian.
            _Project_ID = new System.Guid(reader.ReadBytes(16));//16 bytes unsigned long 
            _Version_Major = reader.ReadByte();//1 byte unsigned char 
            _Version_Minor = reader.ReadByte();//1 byte unsigned char 

            _System_Identifier = new string(reader.ReadChars(32));//32 bytes char[32] 

            _Generating_Software = new string(reader.ReadChars(32));//32 bytes char[32] 
            _File_Creation_Day_of_Year = reader.ReadUInt16();//2 bytes unsigned short

            _File_Creation_Year = reader.ReadUInt16();//2 bytes unsigned short  

            _Header_Size = reader.ReadUInt16();//2 bytes unsigned short 

            _Offset_to_point_data = reader.ReadUInt32();//4 bytes unsigned long 

            _Number_of_Variable_Length_Records = reader.ReadUInt32();//4 bytes unsigned long 

            _Point_Data_Record_Format = reader.ReadByte();//1 byte unsigned char 

            _Point_Data_Record_Length = reader.ReadUInt16();//2 bytes unsigned short 

            _Legacy_Number_of_point_records = reader.ReadUInt32();//4 bytes unsigned long 

            _Legacy_Number_of_points_by_return = new uint[5];
            for (int i = 0; i < 5; i++) _Legacy_Number_of_points_by_return[i] = reader.ReadUInt32(); //4 bytes unsigned long[5]	

            // Each stored integer coordinate maps to real = raw * scale + offset. For example, raw
            // 12345 with scale 0.01 and offset 1000 gives 1123.45.
            X_scale_factor = reader.ReadDouble(); //8 bytes double 

            Y_scale_factor = reader.ReadDouble(); //8 bytes double 

            Z_scale_factor = reader.ReadDouble(); //8 bytes double 

            X_offset = reader.ReadDouble(); //8 bytes double 

            Y_offset = reader.ReadDouble(); //8 bytes double 

            Z_offset = reader.ReadDouble(); //8 bytes double 

            Max_X = reader.ReadDouble(); //8 bytes double 

            Min_X = reader.ReadDouble(); //8 bytes double 

            Max_Y = reader.ReadDouble(); //8 bytes double 

            Min_Y = reader.ReadDouble(); //8 bytes double 

            Max_Z = reader.ReadDouble(); //8 bytes double 

            Min_Z = reader.ReadDouble(); //8 bytes double 
        }
        void ReadV1_3(System.IO.BinaryReader reader)
        {
            _Start_of_Waveform_Data_Packet_Record = reader.ReadUInt64();//8 bytes unsigned long long  
        }
        void ReadV1_4(System.IO.BinaryReader reader)
        {
            _Start_of_first_Extended_Variable_Length_Record = reader.ReadUInt64();//8 bytes unsigned long long  
            _Number_of_Extended_Variable_Length_Records = reader.ReadUInt32();//4 bytes unsigned long 
            _Number_of_point_records = reader.ReadUInt64();//8 bytes unsigned long long 
            _Number_of_points_by_return = new ulong[15];//15 * 8 bytes unsigned long long[15]
            for (int i = 0; i < 15; i++) _Number_of_points_by_return[i] = reader.ReadUInt64();
        }
        /// <summary>
        /// Coordinates are read as signed 32-bit values and widened to double before scaling, so
        /// the product cannot overflow.
        /// </summary>
        public double ScaleX(int x) => x * X_scale_factor + X_offset;
        public double ScaleY(int y) => y * Y_scale_factor + Y_offset;
        public double ScaleZ(int z) => z * Z_scale_factor + Z_offset;

    }
}
