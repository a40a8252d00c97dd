/*
 * Builds a Motion-JPEG AVI file frame by frame, with one recording at a time held in the static
 * Instance. The first SaveImage fixes the frame size and writes the headers with placeholder
 * sizes. Each frame goes out as a JPEG '00dc' chunk and is noted in _Index. Stop calls Finish,
 * which appends the idx1 index, writes the real sizes and counts into the headers and closes the
 * file.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Galmevo.Utils
{
    /// <summary>
    /// Records the frames a view hands it into a Motion-JPEG AVI file. Nothing is recorded until
    /// Start is called; Stop finishes the file. Every frame has the size of the first one.
    /// </summary>
    public class AviRecorder
    {
        private static AviRecorder _Instance;

        private BinaryWriter _Writer;
        private int _FramesPerSecond;
        private Size _FrameSize;
        private long _MoviStart;
        /// <summary>
        /// Holds one entry per frame: its chunk's offset from the 'movi' tag and its JPEG length,
        /// which idx1 needs.
        /// </summary>
        private readonly List<KeyValuePair<int, int>> _Index = new List<KeyValuePair<int, int>>(); // offset, size

        /// <summary>
        /// The recording in progress; null when none is.
        /// </summary>
        public static AviRecorder Instance
        {
            get { return _Instance; }
        }

        public static bool Recording
        {
            get { return _Instance != null; }
        }

        public static void Start(string fileName, int framesPerSecond)
        {
            // Any recording already in progress is finished first, so its file is completed before
            // the new one starts.
            Stop();
            _Instance = new AviRecorder
            {
                _Writer = new BinaryWriter(File.Create(fileName)),
                _FramesPerSecond = framesPerSecond
            };
        }

        public static void Stop()
        {
            if (_Instance == null)
                return;
            _Instance.Finish();
            _Instance = null;
        }

        /// <summary>
        /// Adds the image as the next frame.
        /// </summary>
        public void SaveImage(Bitmap image)
        {
            if (_Index.Count == 0)
            {
                _FrameSize = image.Size;
                WriteHeaders();
            }
            byte[] jpeg;
            using (MemoryStream stream = new MemoryStream())
            {
                if (image.Size == _FrameSize)
                {
                    image.Save(stream, ImageFormat.Jpeg);
                }
                else
                {
                    using (Bitmap frame = new Bitmap(image, _FrameSize))
                        frame.Save(stream, ImageFormat.Jpeg);
                }
                jpeg = stream.ToArray();
            }
            // The offset is taken before the chunk header is written, so it points at the '00dc'
            // tag; the first frame's offset is 4, just past 'movi'.
            _Index.Add(new KeyValuePair<int, int>((int)(_Writer.BaseStream.Position - _MoviStart), jpeg.Length));
            Chunk("00dc", jpeg.Length);
            _Writer.Write(jpeg);
            // RIFF chunks start on even offsets, so an odd-length JPEG gets one pad byte that is
            // not counted in its size.
            if (jpeg.Length % 2 == 1)
                _Writer.Write((byte)0);
        }

        // RIFF 'AVI ' with hdrl (avih, strl: strh, strf) and the start of movi; the sizes and
        // counts are written by Finish.
        private void WriteHeaders()
        {
            Chunk("RIFF", 0);
            FourCC("AVI ");
            // The hdrl size is 4 for 'hdrl', plus 64 for avih (8 + 56), 12 for the strl LIST
            // header, 64 for strh and 48 for strf (8 + 40), giving 192.
            Chunk("LIST", 4 + 64 + 12 + 64 + 48);
            FourCC("hdrl");
            Chunk("avih", 56);
            // This is microseconds per frame: at 25 frames per second, 1000000 / 25 = 40000. The
            // total frame count at offset 48 stays 0 until Finish.
            Ints(1000000 / _FramesPerSecond, 0, 0, 0x10, 0, 0, 1, 0, _FrameSize.Width, _FrameSize.Height, 0, 0, 0, 0);
            Chunk("LIST", 4 + 64 + 48);
            FourCC("strl");
            Chunk("strh", 56);
            FourCC("vids");
            FourCC("MJPG");
            // Scale 1 and rate _FramesPerSecond give rate / scale frames per second. The length
            // field, at offset 140, is filled in by Finish.
            Ints(0, 0, 0, 1, _FramesPerSecond, 0, 0, 0, -1, 0);
            _Writer.Write((short)0);
            _Writer.Write((short)0);
            _Writer.Write((short)_FrameSize.Width);
            _Writer.Write((short)_FrameSize.Height);
            Chunk("strf", 40);
            Ints(40, _FrameSize.Width, _FrameSize.Height);
            _Writer.Write((short)1);
            _Writer.Write((short)24);
            FourCC("MJPG");
            Ints(_FrameSize.Width * _FrameSize.Height * 3, 0, 0, 0, 0);
            Chunk("LIST", 0);
            _MoviStart = _Writer.BaseStream.Position;
            FourCC("movi");
        }

        private void Finish()
        {
            // With no frames added, the headers were never written and the file is closed empty.
            if (_Index.Count > 0)
            {
                long moviEnd = _Writer.BaseStream.Position;
                Chunk("idx1", 16 * _Index.Count);
                foreach (KeyValuePair<int, int> entry in _Index)
                {
                    FourCC("00dc");
                    // 0x10 marks each frame as a key frame, since every MJPG frame is a complete
                    // JPEG.
                    Ints(0x10, entry.Key, entry.Value);
                }
                long end = _Writer.BaseStream.Position;
                Patch(4, end - 8);                              // RIFF size
                Patch(48, _Index.Count);                        // avih total frames
                Patch(140, _Index.Count);                       // strh length
                // The movi size runs from the 'movi' tag up to idx1, so it counts the tag and
                // every frame chunk with its padding.
                Patch(_MoviStart - 4, moviEnd - _MoviStart);    // movi size
            }
            _Writer.Close();
        }

        private void Patch(long position, long value)
        {
            _Writer.BaseStream.Position = position;
            _Writer.Write((int)value);
        }

        private void Chunk(string id, int size)
        {
            FourCC(id);
            _Writer.Write(size);
        }

        private void FourCC(string id)
        {
            _Writer.Write(Encoding.ASCII.GetBytes(id));
        }

        private void Ints(params int[] values)
        {
            foreach (int value in values)
                _Writer.Write(value);
        }
    }
}
