/*
 * Clips 3D points and segments to a slab between two Z values, with the bounds exclusive. ClipLine
 * rejects segments lying wholly below or above the slab and returns copies of segments inside it.
 * Otherwise it moves each outside endpoint to where the segment crosses the bound. GetZ declares a
 * callback giving a Z for an XY position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galmevo.EVLibrary.Classes
{
    public delegate double GetZ(double x, double y);
    
    public class ZClippingPlanes
    {
        private readonly double _Min;
        private readonly double _Max;

        /// <summary>
        /// Leaves both bounds at 0, so Within is false for every point.
        /// </summary>
        public ZClippingPlanes() { }

        public ZClippingPlanes(double min, double max)
        {
            // Bounds given in either order are sorted.
            _Min = Math.Min(min, max);
            _Max = Math.Max(min, max);
        }

        //	Takes a line - P1 to P2 and returns it in P3 and P4 after clipping
        public bool ClipLine(T3DVector p1, T3DVector p2, out T3DVector p3, out T3DVector p4)
        {
            if (p1.Z < _Min && p2.Z < _Min)
            {
                p3 = null;
                p4 = null;
                return false;       // full clip - below min
            }
            if (p1.Z > _Max && p2.Z > _Max)
            {
                p3 = null;
                p4 = null;
                return false;       // full clip - above max
            }
            p3 = new T3DVector(p1);
            p4 = new T3DVector(p2);
            if (p1.Z > _Min && p1.Z < _Max && p2.Z > _Min && p2.Z < _Max)
            {
                return true;        // no clip - line is complete
            }
            if (p1.Z < _Min)
            {
                // Fraction along p1 to p2 where Z reaches _Min: p1.Z = 0, p2.Z = 10 and _Min = 2
                // give 0.2. The divisor cannot be zero because p2.Z is at least _Min here.
                p3 = T3DVector.FindIntermediate(p1, p2, (_Min - p1.Z) / (p2.Z - p1.Z));
            }
            if (p2.Z < _Min)
            {
                p4 = T3DVector.FindIntermediate(p1, p2, (_Min - p1.Z) / (p2.Z - p1.Z));
            }
            if (p1.Z > _Max)
            {
                p3 = T3DVector.FindIntermediate(p1, p2, (_Max - p1.Z) / (p2.Z - p1.Z));
            }
            if (p2.Z > _Max)
            {
                p4 = T3DVector.FindIntermediate(p1, p2, (_Max - p1.Z) / (p2.Z - p1.Z));
            }
            return true;                 // partial clip
        }

        // returns true if a point lies within the bounds - exclusively
        public bool Within(T3DVector pt)
        {
            return pt.Z > _Min && pt.Z < _Max;
        }

        public bool AllWithin(IEnumerable<T3DVector> pts)
        {
            return pts.All(x => Within(x));
        }
    }
}
