/*
 * Public-field record pairing a vertex index with perpendicular and along-line distances, an
 * inside-segment flag, and minimum, maximum and nominal burden values.
 */
namespace Galmevo.EVLibrary
{
    public class DistanceLineToVertexResultVal
    {
        public int VertexIndex;
        public double PerpDist;
        public bool InsideSeg;
        public double DistAlongLine;

        public double MinBurden;
        public double MaxBurden;
        public double NomBurden;
    }
}
