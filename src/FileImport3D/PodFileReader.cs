/*
 * Opens a POD file and drives its parsing. ReadFile wraps the file in a BinaryReader held in
 * _Reader and builds a PodFileRoot, and that constructor, together with the scene, mesh, node and
 * light parsers it creates, pulls every block through this same object. Each parser loops on
 * ReadHeader to get a start or end flag, a 31-bit block code and a byte length, then calls one of
 * the typed Read methods or skips bytes. The parsers also share two pieces of state: the stream
 * position, and the FloatAsFixed mode that the scene parser sets and ReadFloat uses.
 */
using System;
using System.IO;
using System.Drawing;

namespace Galmevo.EVLibrary.FileImport3D
{
    class PodFileReader
    {
        //  Block structure
        //  https://www.imgtec.com/developers/powervr-resources/developer-resources/documentation/ (download Whatsnew.pdf)
        //  https://www.imgtec.com/developers/powervr-resources/developer-resources/documentation/file-format-structure/
        //  Start of block flag:    0x80000000
        //  Block identifier:       LSBs of 32-bit block identifier from: DataBlockID.txt, see below
        //  Block size:             32-bit block size in bytes
        //  Block data:             1  ...  'Block size' bytes of data
        //  End of block flag:      0x00000000
        //  Block identifier:       LSBs of 32-bit block identifier from: DataBlockID.txt, see below
        //  Block size:             32-bit block size in bytes (32-bit block identifier from block start word + block size)

        //  Start flag:     BLOCK_BIT_START | code
        //  Start size:     0
        //  Block:          n bytes
        //  End flag:       BLOCK_BIT_END
        //  End block size: (0x80000000 | code) + n + 8
        //  Block ends with: End flag, then End block size


        //  PVR Data Block ID's
        //  Version 4.2

        public const uint BLOCK_VERSION = 1000;
        public const uint BLOCK_SCENE = 1001;
        public const uint BLOCK_EXPORT_OPTIONS = 1002;
        public const uint BLOCK_HISTORY = 1003;

        /// <summary>
        /// The 1000 group is read at file level by PodFileRoot. The 2000 group is handled by
        /// PodFileScene, 5000 by PodFileNode, 6000 by PodFileMesh and 7000 by PodFileLight.
        /// </summary>
        public const uint BLOCK_CLEAR_COLOUR = 2000;
        public const uint BLOCK_AMBIENT_COLOUR = 2001;
        public const uint BLOCK_NUM_CAMERAS = 2002;
        public const uint BLOCK_NUM_LIGHTS = 2003;
        public const uint BLOCK_NUM_MESHES = 2004;
        public const uint BLOCK_NUM_NODES = 2005;
        public const uint BLOCK_NUM_MESH_NODES = 2006;
        public const uint BLOCK_NUM_TEXTURES = 2007;
        public const uint BLOCK_NUM_MATERIALS = 2008;
        public const uint BLOCK_NUM_FRAMES = 2009;
        public const uint BLOCK_CAMERA = 2010;
        public const uint BLOCK_LIGHT = 2011;
        public const uint BLOCK_MESH = 2012;
        public const uint BLOCK_NODE = 2013;
        public const uint BLOCK_TEXTURE = 2014;
        public const uint BLOCK_MATERIAL = 2015;
        public const uint BLOCK_SCENE_FLAGS = 2016;
        public const uint BLOCK_FRAMES_PER_SEC = 2017;
        public const uint BLOCK_SCENE_USER_DATA = 2018;

        public const uint BLOCK_MATERIAL_NAME = 3000;
        public const uint BLOCK_DIFFUSE_TEXTURE_INDEX = 3001;
        public const uint BLOCK_MATERIAL_OPACITY = 3002;
        public const uint BLOCK_AMBIENT_COLOR = 3003;
        public const uint BLOCK_DIFFUSE_COLOR = 3004;
        public const uint BLOCK_SPECULAR_COLOR = 3005;
        public const uint BLOCK_SHININESS = 3006;
        public const uint BLOCK_EFFECT_FILENAME = 3007;
        public const uint BLOCK_EFFECT_NAME = 3008;
        public const uint BLOCK_AMBIENT_TEXTURE_INDEX = 3009;
        public const uint BLOCK_SPECULAR_COLOR_TEXTURE_INDEX = 3010;
        public const uint BLOCK_SPECULAR_LEVEL_TEXTURE_INDEX = 3011;
        public const uint BLOCK_BUMPMAP_TEXTURE_INDEX = 3012;
        public const uint BLOCK_EMMISSIVE_TEXTURE_INDEX = 3013;
        public const uint BLOCK_GLOSSINESS_TEXTURE_INDEX = 3014;
        public const uint BLOCK_OPACITY_TEXTURE_INDEX = 3015;
        public const uint BLOCK_REFLECTION_TEXTURE_INDEX = 3016;
        public const uint BLOCK_REFRACTION_TEXTURE_INDEX = 3017;
        public const uint BLOCK_BLENDING_RGB_SOURCE_VALUE = 3018;
        public const uint BLOCK_BLENDING_ALPHA_SOURCE_VALUE = 3019;
        public const uint BLOCK_BLENDING_RGB_DEST_VALUE = 3020;
        public const uint BLOCK_BLENDING_ALPHA_DEST_VALUE = 3021;
        public const uint BLOCK_BLENDING_RGB_OPERATION = 3022;
        public const uint BLOCK_BLENDING_ALPHA_OPERATION = 3023;
        public const uint BLOCK_BLENDING_RGBA_COLOR = 3024;
        public const uint BLOCK_BLENDING_FACTOR_ARRAY = 3025;
        public const uint BLOCK_BLENDING_MATERIAL_FLAGS = 3026;
        public const uint BLOCK_BLENDING_MATERIAL_USER_DATA = 3027;

        public const uint BLOCK_TEXTURE_NAME = 4000;

        public const uint BLOCK_NODE_INDEX = 5000;
        public const uint BLOCK_NODE_NAME = 5001;
        public const uint BLOCK_MATERIAL_INDEX = 5002;
        public const uint BLOCK_PARENT_INDEX = 5003;
        public const uint BLOCK_ANIMATION_POSITION = 5007;
        public const uint BLOCK_ANIMATION_ROTATION = 5008;
        public const uint BLOCK_ANIMATION_SCALE = 5009;
        public const uint BLOCK_ANIMATION_MATRIX = 5010;
        public const uint BLOCK_ANIMATION_FLAGS = 5012;
        public const uint BLOCK_ANIMATION_POSITION_INDEX = 5013;
        public const uint BLOCK_ANIMATION_ROTATION_INDEX = 5014;
        public const uint BLOCK_ANIMATION_SCALE_INDEX = 5015;
        public const uint BLOCK_ANIMATION_MATRIX_INDEX = 5016;
        public const uint BLOCK_NODE_USER_DATA = 5017;

        public const uint BLOCK_NUM_VERTICES = 6000;
        public const uint BLOCK_NUM_FACES = 6001;
        public const uint BLOCK_NUM_UVW_CHANNELS = 6002;
        public const uint BLOCK_VERTEX_INDEX_LIST = 6003;
        public const uint BLOCK_STRIP_LENGTH = 6004;
        public const uint BLOCK_NUM_STRIPS = 6005;
        public const uint BLOCK_VERTEX_LIST = 6006;
        public const uint BLOCK_NORMAL_LIST = 6007;
        public const uint BLOCK_TANGENT_LIST = 6008;
        public const uint BLOCK_BINORMAL_LIST = 6009;
        public const uint BLOCK_UVW_LIST = 6010;
        public const uint BLOCK_VERTEX_COLOR_LIST = 6011;
        public const uint BLOCK_BONE_INDEX_LIST = 6012;
        public const uint BLOCK_BONE_WEIGHTS = 6013;
        public const uint BLOCK_INTERLEAVED_DATA_LIST = 6014;
        public const uint BLOCK_BONE_BATCH_INDEX_LIST = 6015;
        public const uint BLOCK_NUM_BONE_INDICES_PER_BATCH = 6016;
        public const uint BLOCK_BONE_OFFSET_PER_BATCH = 6017;
        public const uint BLOCK_MAX_NUM_BONES_PER_BATCH = 6018;
        public const uint BLOCK_NUM_BONE_BATCHES = 6019;
        public const uint BLOCK_UNPACK_MATRIX = 6020;
        public const uint BLOCK_LIGHT_TARGET_OBJECT_INDEX = 7000;
        public const uint BLOCK_LIGHT_COLOR = 7001;
        public const uint BLOCK_LIGHT_TYPE = 7002;
        public const uint BLOCK_LIGHT_CONSTANT_ATTENUATION = 7003;
        public const uint BLOCK_CAMERA_TARGET_OBJECT_INDEX = 8000;
        public const uint BLOCK_CAMERA_FIELD_OF_VIEW = 8001;
        public const uint BLOCK_CAMERA_FAR_PLANE = 8002;
        public const uint BLOCK_CAMERA_NEAR_PLANE = 8003;
        public const uint BLOCK_CAMERA_FOV_ANIMATION = 8004;
        public const uint BLOCK_POD_DATA_TYPE = 9000;
        public const uint BLOCK_NUM_COMPONENTS = 9001;
        public const uint BLOCK_STRIDE = 9002;
        public const uint BLOCK_DATA_BLOCK = 9003;


        string _Filename;
        /// <summary>
        /// Set by ReadFile and disposed when it returns, so all block reads must happen inside the
        /// PodFileRoot constructor.
        /// </summary>
        BinaryReader _Reader;
        PodFileRoot _Root;

        private bool _IsValid = true;

        /// <summary>
        /// When true, ReadFloat treats each 4-byte value as 16.16 fixed point. The scene parser
        /// sets it from scene flag bit 0. ReadFile does not reset it, so it carries over if the
        /// same reader opens another file.
        /// </summary>
        bool _FloatAsFixed;

        /// <summary>
        /// Leaves no file open; ReadFile(string) must be called before any other read.
        /// </summary>
        public PodFileReader()
        {

        }

        public PodFileReader(string filename)
        {
            _Filename = filename;

            ReadFile();
        }

        /// <summary>
        /// True only once a root has been parsed whose scene reported a nonzero mesh count.
        /// </summary>
        public bool HasData
        {
            get { return (_Root != null) && _Root.HasData; }
        }

        public bool IsValid => _IsValid;

        public PodFileRoot Root
        {
            get { return _Root; }
        }

        public bool FloatAsFixed
        {
            get { return _FloatAsFixed; }
            set { _FloatAsFixed = value; }
        }

        void ReadFile()
        {
            Console.WriteLine("Opening " + _Filename);

            // FileShare.ReadWrite lets other processes keep the file open for writing while it is
            // parsed.
            using (FileStream fs = new FileStream(_Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (BinaryReader br = _Reader = new BinaryReader(fs))
            {
                // All parsing happens here. The root is kept, while the reader is closed on
                // leaving the using blocks.
                _Root = new PodFileRoot(this);
            }
        }

        public void ReadFile(string filename)
        {
            _Filename = filename;

            ReadFile();
        }

        /// <summary>
        /// Checked by PodFileRoot's loop; the nested parsers stop on their end headers instead.
        /// </summary>
        public bool EndOfFile
        {
            get { return _Reader.BaseStream.Position >= _Reader.BaseStream.Length; }
        }

        /// <summary>
        /// Reads an 8-byte header: first a 32-bit word whose top bit is clear for a block start and
        /// set for a block end, with the code in the low 31 bits, then a signed 32-bit length. For
        /// example, the word 0x800007DC gives isStart false and code 2012, which is BLOCK_MESH.
        /// </summary>
        public void ReadHeader(out bool isStart, out uint code, out int length)
        {
            byte[] blockBegin = _Reader.ReadBytes(8);

            if (blockBegin.Length < 8)
            {
                // Fewer than 8 bytes left means the file ends inside a header.
                throw new EndOfStreamException("Unexpected end of file in block header");
            }

            uint bbuint = BitConverter.ToUInt32(blockBegin, 0);
            isStart = (bbuint & 0x80000000) == 0;
            code = bbuint & 0x7FFFFFFF;

            length = BitConverter.ToInt32(blockBegin, 4);

            // A negative length, or one larger than the bytes left after the header, is rejected
            // before any caller tries to read that many bytes.
            if (length < 0 || length > _Reader.BaseStream.Length - _Reader.BaseStream.Position)
            {
                throw new InvalidDataException("Invalid block length " + length + " for block " + code);
            }
        }

        /// <summary>
        /// Always consumes 12 bytes, whatever length says: three floats scaled from 0..1 to 0..255.
        /// Convert.ToInt32 rounds to the nearest integer with ties to even, so 0.5 gives 127.5 and
        /// then 128. A component that rounds outside 0..255 makes Color.FromArgb throw
        /// ArgumentException.
        /// </summary>
        public Color ReadColour(int length)
        {
            // Pod file spec says this should be 3 x 32-bit floats = 12 bytes

            float r = (_Reader.ReadSingle() * 255);
            float g = (_Reader.ReadSingle() * 255);
            float b = (_Reader.ReadSingle() * 255);

            Color colour = Color.FromArgb(
                 Convert.ToInt32(r),
                 Convert.ToInt32(g),
                 Convert.ToInt32(b));

            return colour;
        }

        /// <summary>
        /// Consumes length bytes but converts only the first four, in the machine's byte order. A
        /// length under 4 makes BitConverter throw.
        /// </summary>
        public int ReadSignedInteger(int length)
        {
            return BitConverter.ToInt32(_Reader.ReadBytes(length), 0);
        }

        public uint ReadUnsignedInteger(int length)
        {
            return BitConverter.ToUInt32(_Reader.ReadBytes(length), 0);
        }

        /// <summary>
        /// Reads length characters using the BinaryReader's default UTF-8 decoding, which equals
        /// length bytes for ASCII text. Any trailing null characters stay in the string.
        /// </summary>
        public string ReadString(int length)
        {
            return new string(_Reader.ReadChars(length));
        }

        /// <summary>
        /// The length argument is not used: exactly 4 bytes are read. In fixed mode the divisor 2
        /// &lt;&lt; 15 is 65536, so a stored 98304 becomes 1.5.
        /// </summary>
        public float ReadFloat(int length)
        {
            if (_FloatAsFixed)
            {
                int l = _Reader.ReadInt32();

                return ((float)l) / (2 << 15);
            }
            else
            {
                return _Reader.ReadSingle();
            }
        }

        public float[] ReadFloatArray(int length)
        {
            // The count is length / 4, so a 64-byte block gives 16 floats. A remainder of 1 to 3
            // bytes is left unread.
            float[] rv = new float[length / 4];

            for (int i = 0; i < rv.Length; i++)
            {
                rv[i] = ReadFloat(length / 4);
            }

            return rv;
        }

        /// <summary>
        /// Sized the same way as ReadFloatArray, but always returns raw unsigned 32-bit values,
        /// whatever FloatAsFixed is set to.
        /// </summary>
        public uint[] ReadUIntArray(int length)
        {
            uint[] rv = new uint[length / 4];

            for (int i = 0; i < rv.Length; i++)
            {
                rv[i] = _Reader.ReadUInt32();
            }

            return rv;
        }

        public byte ReadByte()
        {
            return _Reader.ReadByte();
        }
        public byte[] ReadBytes(int length)
        {
            return _Reader.ReadBytes(length);
        }
    }
}
