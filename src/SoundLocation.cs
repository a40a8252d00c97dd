/*
 * Holds one immutable X, Y, Z position, given as doubles, that the constructor sets once, since
 * each field is readonly.
 */
namespace Galmevo.EVLibrary
{
    /// <summary>A position handed to sound output (T3DVector.ToSoundLocation).</summary>
    public class SoundLocation
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public SoundLocation(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
