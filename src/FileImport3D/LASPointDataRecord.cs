using System;

namespace Galmevo.EVLibrary.FileImport3D
{
    /// <summary>
    /// Reads LAS file Point Data Record Block (per ASPRS LAS Specification v1.4 - R13)
    /// Source http://www.asprs.org/Committees/LIDAR/LAS-Project-Page.html
    /// </summary>
    class LASPointDataRecord
    {
        public int X;
        public int Y;
        public int Z;

        protected bool _IsValid = true;
        protected string _ErrorMesage = "";
        public LASPointDataRecord() { }
        public bool IsValid => _IsValid;
        public string ErrorMesage => _ErrorMesage;
        /// <summary>
        /// The base reads nothing. Subclasses must call base.ReadRecord before reading their own
        /// fields so the byte order matches the file.
        /// </summary>
        public virtual void ReadRecord(System.IO.BinaryReader reader) { }
    }
    #region each Point Data Record Formats
    /// <summary>
    /// Reads LAS file Point Data Record Format 0
    /// </summary>
    class LASPointDataRecord_0 : LASPointDataRecord
    {
        public ushort Intensity;
        byte Return_Number;
        byte Number_of_Returns;
        byte Scan_Direction_Flag;
        byte Edge_of_Flight_Line;
        byte Classification;
        byte Scan_Angle_Rank;
        byte User_Data;
        ushort Point_Source_ID;
        public LASPointDataRecord_0() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            base.ReadRecord(reader);
            // Only this format catches read errors. A failure in the fields added by subclasses,
            // or in formats 6 to 10, propagates to the caller instead.
            try
            {
                X = reader.ReadInt32();//(required)	4 bytes signed long Unscaled X position.* 2147483647
                Y = reader.ReadInt32();//(required)	4 bytes signed long Unscaled Y position.* 2147483647
                Z = reader.ReadInt32();//(required)	4 bytes signed long	Unscaled Z position.* 2147483647
                Intensity = reader.ReadUInt16();//(Optional)	2 bytes unsigned short The integer representing the reflectance (e.g., brightness) of the last return(unsigned) 65535
                                                //bit 1byte 00000111 Return_Number: The return number for this point. E.g. 1 to five for LAS 1.2 or 1 to 15 for LAS 1.3-r13
                byte b = reader.ReadByte();//(required)	3 bits unsigned 7
                // Mask 7 is 00000111, so the low three bits hold the return number. For example,
                // byte 0x49 gives return number 1 and number of returns 1.
                Return_Number = (byte)(b & 7);
                Number_of_Returns = (byte)((b & 56) >> 3);//bit 00111000 Number_of_Returns: 3 bits	3 bits unsigned	7
                Scan_Direction_Flag = (byte)((b & 64) >> 6);//bit 01000000 Scan_Direction_Flag: 1 bit 3 bits unsigned	7
                Edge_of_Flight_Line = (byte)((b & 128) >> 7);//bit 10000000 Edge_of_Flight_Line: 1 bit 3 bits unsigned	7
                Classification = reader.ReadByte();//(required)	1 byte unsigned char
                // Stored as a byte here, so a signed angle such as -90 reads as 166.
                Scan_Angle_Rank = reader.ReadByte();//(required)	1 byte, signed char	Integer representation of the rounded scan angle between -90 and + 90	degrees (-90 degrees is nadir).
                User_Data = reader.ReadByte();//(required)	1 byte, unsigned char This field may be used at the user’s discretion.
                Point_Source_ID = reader.ReadUInt16(); //(required)	2 bytes unsigned short	Indicates the file (origin) from which this point originated.
            }
            catch (Exception ex)
            {
                _IsValid = false;
                _ErrorMesage = "Point Data Record exception: " + ex.Message;
            }
        }
    }
    /// <summary>
    /// Reads LAS file Point Data Record Format 1
    /// </summary>
    class LASPointDataRecord_1 : LASPointDataRecord_0
    {
        double GPS_Time;
        public LASPointDataRecord_1() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            // GPS time follows the 20 base bytes, making a format 1 record 28 bytes long.
            base.ReadRecord(reader);
            GPS_Time = reader.ReadDouble(); //8 bytes double
        }
    }
    /// <summary>
    /// Reads LAS file Point Data Record Format 2
    /// </summary>
    class LASPointDataRecord_2 : LASPointDataRecord_0
    {
        ushort Red; //2 bytes unsigned short  0 65535 
        ushort Green; //2 bytes unsigned short  0 65535 
        ushort Blue; //2 bytes unsigned short  0 65535 
        public LASPointDataRecord_2() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            base.ReadRecord(reader);
            Red = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
            Green = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
            Blue = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
        }
    }
    /// <summary>
    /// Reads LAS file Point Data Record Format 3
    /// </summary>
    class LASPointDataRecord_3 : LASPointDataRecord_0
    {
        double GPS_Time;//The time tag value at which the point was acquired8 bytes floating point
        ushort Red; //2 bytes unsigned short  0 65535 
        ushort Green; //2 bytes unsigned short  0 65535 
        ushort Blue; //2 bytes unsigned short  0 65535 
        public LASPointDataRecord_3() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            // The order is base, then time, then RGB. Format 3 is 34 bytes long.
            base.ReadRecord(reader);
            GPS_Time = reader.ReadDouble(); //8 bytes double
            Red = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
            Green = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
            Blue = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
        }
    }
    /// <summary>
    /// Reads LAS file Point Data Record Format 4
    /// </summary>
    class LASPointDataRecord_4 : LASPointDataRecord_0
    {
        double GPS_Time;//The time tag value at which the point was acquired8 bytes floating point
                        //LASwaves
        byte Wave_Packet_Descriptor_Index;// 1 byte unsigned char  
        ulong Byte_offset_to_waveform_data;//8 bytes unsigned long long 
        uint Waveform_packet_size_in_bytes;// 4 bytesunsigned long  
        float Return_Point_Waveform_Location;//4 bytesfloating point
        float Xt; //4 bytesfloating point
        float Yt; //4 bytesfloating point
        float Zt; //4 bytesfloating point
        public LASPointDataRecord_4() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            // The 29 wave packet bytes follow GPS time. The full record is 57 bytes.
            base.ReadRecord(reader);
            GPS_Time = reader.ReadDouble(); //8 bytes double
            //LASwaves
            Wave_Packet_Descriptor_Index = reader.ReadByte();// 1 byte unsigned char  
            Byte_offset_to_waveform_data = reader.ReadUInt64();//8 bytes unsigned long long 
            Waveform_packet_size_in_bytes = reader.ReadUInt32();// 4 bytesunsigned long  
            Return_Point_Waveform_Location = reader.ReadSingle();//4 bytesfloating point
            Xt = reader.ReadSingle(); //4 bytesfloating point
            Yt = reader.ReadSingle(); //4 bytesfloating point
            Zt = reader.ReadSingle(); //4 bytesfloating point
        }
    }
    /// <summary>
    /// Reads LAS file Point Data Record Format 5
    /// </summary>
    class LASPointDataRecord_5 : LASPointDataRecord_0
    {
        double GPS_Time;//The time tag value at which the point was acquired8 bytes floating point
        ushort Red; //2 bytes unsigned short  0 65535 
        ushort Green; //2 bytes unsigned short  0 65535 
        ushort Blue; //2 bytes unsigned short  0 65535 
                     //LASwaves
        byte Wave_Packet_Descriptor_Index;// 1 byte unsigned char  
        ulong Byte_offset_to_waveform_data;//8 bytes unsigned long long 
        uint Waveform_packet_size_in_bytes;// 4 bytesunsigned long  
        float Return_Point_Waveform_Location;//4 bytesfloating point
        float Xt; //4 bytesfloating point
        float Yt; //4 bytesfloating point
        float Zt; //4 bytesfloating point
        public LASPointDataRecord_5() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            // The order is base, time, RGB and then the wave packet, for 63 bytes in total.
            base.ReadRecord(reader);
            GPS_Time = reader.ReadDouble(); //8 bytes double
            Red = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
            Green = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
            Blue = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
            //LASwaves
            Wave_Packet_Descriptor_Index = reader.ReadByte();// 1 byte unsigned char  
            Byte_offset_to_waveform_data = reader.ReadUInt64();//8 bytes unsigned long long 
            Waveform_packet_size_in_bytes = reader.ReadUInt32();// 4 bytesunsigned long  
            Return_Point_Waveform_Location = reader.ReadSingle();//4 bytesfloating point
            Xt = reader.ReadSingle(); //4 bytesfloating point
            Yt = reader.ReadSingle(); //4 bytesfloating point
            Zt = reader.ReadSingle(); //4 bytesfloating point
        }
    }
    /// <summary>
    /// Reads LAS file Point Data Record Format 6
    /// </summary>
    class LASPointDataRecord_6 : LASPointDataRecord
    {
        //4.3.6 Point Data Record Format 6
        //Point properties and content are discussed in the following subsections. Inclusion of a property or content is based on the Point Data Record Format.
        ushort Intensity;//2 bytes unsigned short
        byte Return_Number;//4 bits unsigned
        byte Number_of_Returns;//Number_of_Returns: 4 bits unsigned
        byte Classification_Flags;//4 bits
        byte Scanner_Channel;//2 bits	2 bits unsigned
        byte Scan_Direction_Flag;//Scan_Direction_Flag: 1 bit
        byte Edge_of_Flight_Line;//Edge_of_Flight_Line: 1 bit
        byte Classification;//1 byte, unsigned char
        byte User_Data;//1 byte, unsigned char
        short Scan_Angle;//2 bytes signed short
        ushort Point_Source_ID;//2 bytes, unsigned short
        double GPS_Time;//The time tag value at which the point was acquired8 bytesfloating point
        public LASPointDataRecord_6() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            base.ReadRecord(reader);
            X = reader.ReadInt32();//(required)	4 bytes signed long Unscaled X position.* 2147483647
            Y = reader.ReadInt32();//	4 bytes signed long	Unscaled Y position.* 2147483647
            Z = reader.ReadInt32();//	4 bytes signed long	Unscaled Z position.* 2147483647
            Intensity = reader.ReadUInt16();//	2 bytes, unsigned short
            byte b = reader.ReadByte();//	Return_Number: bit fields in 1 byte
            // Mask 15 takes the low four bits, so byte 0x21 gives a return number of 1.
            Return_Number = (byte)(b & 15);
            // The high four bits hold Number_of_Returns, so byte 0x21 gives 2 returns
            // here.
            Number_of_Returns = (byte)((b & 240) >> 4);
            b = reader.ReadByte();
            Classification_Flags = (byte)(b & 15);//4 bits
            // Mask 48 covers bits 4 and 5, shifted down by 4.
            Scanner_Channel = (byte)((b & 48) >> 4);//2 bits	2 bits unsigned
            Scan_Direction_Flag = (byte)((b & 64) >> 6);//Scan_Direction_Flag: 1 bit
            Edge_of_Flight_Line = (byte)((b & 128) >> 7);//	Edge_of_Flight_Line: 1 bit
            Classification = reader.ReadByte();//1 byte, unsigned char
            User_Data = reader.ReadByte();//	1 byte, unsigned char
            Scan_Angle = reader.ReadInt16();//2 bytes signed short
            Point_Source_ID = reader.ReadUInt16(); //2 bytes, unsigned short
            GPS_Time = reader.ReadDouble(); //8 bytes floating point
        }
    }
    /// <summary>
    /// Reads LAS file Point Data Record Format 7
    /// </summary>
    class LASPointDataRecord_7 : LASPointDataRecord_6
    {
        ushort Red; //2 bytes unsigned short  0 65535 
        ushort Green; //2 bytes unsigned short  0 65535 
        ushort Blue; //2 bytes unsigned short  0 65535 
        public LASPointDataRecord_7() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            // RGB follows GPS time, making format 7 a 36-byte record.
            base.ReadRecord(reader);
            Red = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
            Green = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
            Blue = reader.ReadUInt16(); //2 bytes unsigned short  0 65535 
        }
    }
    /// <summary>
    /// Reads LAS file Point Data Record Format 8
    /// </summary>
    class LASPointDataRecord_8 : LASPointDataRecord_7
    {
        ushort NIR;
        public LASPointDataRecord_8() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            // NIR comes after RGB, making format 8 a 38-byte record.
            base.ReadRecord(reader);
            NIR = reader.ReadUInt16();
        }
    }
    /// <summary>
    /// Reads LAS file Point Data Record Format 9
    /// </summary>
    class LASPointDataRecord_9 : LASPointDataRecord_6
    {

        //LASwaves
        byte Wave_Packet_Descriptor_Index;// 1 byte unsigned char  
        ulong Byte_offset_to_waveform_data;//8 bytes unsigned long long 
        uint Waveform_packet_size_in_bytes;// 4 bytesunsigned long  
        float Return_Point_Waveform_Location;//4 bytesfloating point
        float Xt; //4 bytesfloating point
        float Yt; //4 bytesfloating point
        float Zt; //4 bytesfloating point
        public LASPointDataRecord_9() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            // The wave packet follows the format 6 fields directly with no RGB, giving 59 bytes.
            base.ReadRecord(reader);
            //LASwaves
            Wave_Packet_Descriptor_Index = reader.ReadByte();// 1 byte unsigned char  
            Byte_offset_to_waveform_data = reader.ReadUInt64();//8 bytes unsigned long long 
            Waveform_packet_size_in_bytes = reader.ReadUInt32();// 4 bytesunsigned long  
            Return_Point_Waveform_Location = reader.ReadSingle();//4 bytesfloating point
            Xt = reader.ReadSingle(); //4 bytesfloating point
            Yt = reader.ReadSingle(); //4 bytesfloating point
            Zt = reader.ReadSingle(); //4 bytesfloating point
        }
    }
    /// <summary>
    /// Reads Point Data Record Format 10, which is format 8 followed by wave packet fields, for 67
    /// bytes in total.
    /// </summary>
    class LASPointDataRecord_10 : LASPointDataRecord_8
    {

        //LASwaves
        byte Wave_Packet_Descriptor_Index;// 1 byte unsigned char  
        ulong Byte_offset_to_waveform_data;//8 bytes unsigned long long 
        uint Waveform_packet_size_in_bytes;// 4 bytesunsigned long  
        float Return_Point_Waveform_Location;//4 bytesfloating point
        float Xt; //4 bytesfloating point
        float Yt; //4 bytesfloating point
        float Zt; //4 bytesfloating point
        public LASPointDataRecord_10() { }
        public override void ReadRecord(System.IO.BinaryReader reader)
        {
            base.ReadRecord(reader);
            //LASwaves
            Wave_Packet_Descriptor_Index = reader.ReadByte();// 1 byte unsigned char  
            Byte_offset_to_waveform_data = reader.ReadUInt64();//8 bytes unsigned long long 
            Waveform_packet_size_in_bytes = reader.ReadUInt32();// 4 bytesunsigned long  
            Return_Point_Waveform_Location = reader.ReadSingle();//4 bytesfloating point
            Xt = reader.ReadSingle(); //4 bytesfloating point
            Yt = reader.ReadSingle(); //4 bytesfloating point
            Zt = reader.ReadSingle(); //4 bytesfloating point
        }
    }
    #endregion
}
