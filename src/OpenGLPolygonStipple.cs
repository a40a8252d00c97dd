using System;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// 32x32 polygon stipple masks (128 bytes each, as glPolygonStipple takes them) that let
    /// 25%, 50% or 75% of the pixels of a fill through.
    /// </summary>
    public static class OpenGLPolygonStipple
    {
        public enum StippleType
        {
            None
        }

        private static byte[] _Stipple25;
        private static byte[] _Stipple50;
        private static byte[] _Stipple75;

        public static byte[] Stipple25
        {
            get { Initialize(); return _Stipple25; }
        }

        public static byte[] Stipple50
        {
            get { Initialize(); return _Stipple50; }
        }

        public static byte[] Stipple75
        {
            get { Initialize(); return _Stipple75; }
        }

        /// <summary>
        /// Builds the masks once; later calls do nothing.
        /// </summary>
        public static void Initialize()
        {
            if (_Stipple25 != null)
                return;
            // Each row is 4 bytes. 25%: every other pixel of every other row; 50%: a checkerboard;
            // 75%: the inverse of 25%.
            _Stipple25 = new byte[128];
            _Stipple50 = new byte[128];
            _Stipple75 = new byte[128];
            for (int row = 0; row < 32; row++)
            {
                byte quarter = (row % 2 == 0) ? (byte)0xAA : (byte)0x00;
                byte half = (row % 2 == 0) ? (byte)0xAA : (byte)0x55;
                for (int col = 0; col < 4; col++)
                {
                    _Stipple25[row * 4 + col] = quarter;
                    _Stipple50[row * 4 + col] = half;
                    _Stipple75[row * 4 + col] = (byte)~quarter;
                }
            }
        }

        /// <summary>
        /// Returns the mask for a stipple type; None, the only one, gives a solid mask.
        /// </summary>
        public static byte[] Stipple(StippleType type)
        {
            byte[] solid = new byte[128];
            for (int i = 0; i < solid.Length; i++)
                solid[i] = 0xFF;
            return solid;
        }
    }
}
