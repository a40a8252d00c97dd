using System;
using System.Runtime.InteropServices;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// One RGBA pixel as GL.ReadPixels returns it with PixelFormat.Rgba / UnsignedByte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Byte4
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;
    }

    /// <summary>
    /// The view orientations RotateViews recognises before snapping to the next axis view.
    /// </summary>
    public enum ViewType
    {
        Skew,
        SkewPlan,
        Plan,
        Elev,
        XAxisPlus,
        XAxisMinus,
        YAxisPlus,
        YAxisMinus
    }

    /// <summary>
    /// The view orientations of the tunnel view cycle (RotateViewsTunnels).
    /// </summary>
    public enum TunnelsViewType
    {
        Skew,
        Plan,
        Top,
        XAxisMinus,
        ZAxisMinus,
        ZAxisPlus
    }
}
