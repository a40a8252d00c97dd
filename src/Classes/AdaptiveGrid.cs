/*
 * Refines a set of 3D sample points one point at a time. Each AddPoint call scans the edges of the
 * current Delaunay triangulation and picks the edge whose endpoints differ most in Z. It samples
 * the surface at that edge's 2D midpoint through the GetZ delegate, appends the point and rebuilds
 * the whole triangulation from every stored point. Initialise appends points and rebuilds, while
 * Clear empties both.
 */
using Galmevo.EVLibrary.Clipper;
using System;
using System.Collections.Generic;

namespace Galmevo.EVLibrary.Classes
{
    public class AdaptiveGrid
    {
        public List<T3DVector> _Data = new List<T3DVector>();
        public EVDelaunay _Delaunay = new EVDelaunay();
        private GetZ _GetZ;

        public AdaptiveGrid(GetZ getZ)
        {
            _GetZ = getZ;
        }

        public AdaptiveGrid(IEnumerable<T3DVector> points, GetZ getZ)
            : this(getZ)
        {
            Initialise(points);
        }

        public void Initialise(IEnumerable<T3DVector> points)
        {
            _Data.AddRange(points);
            _Delaunay = new EVDelaunay(_Data, true);
        }

        public void Clear()
        {
            _Data.Clear();
            _Delaunay = new EVDelaunay();
        }

        /// <summary>
        /// Returns false and leaves the grid unchanged when no edge passes the length filter, which
        /// includes an empty triangulation; a minDist of zero or less turns the filter off.
        /// </summary>
        public bool AddPoint(double minDist = -1.0)
        {
            T3DVector bestPos = FindSteepestLine(minDist);
            if (bestPos == null)
                return false;

            _Data.Add(bestPos);
            _Delaunay = new EVDelaunay(_Data, true);
            return true;
        }

        double LineSlope(T3DVector p1, T3DVector p2)
        {
            double topZ = p1.Z;
            double belowZ = p2.Z;
            double zr = topZ - belowZ;
            double zrAbs = Math.Abs(zr);

            return zrAbs;
        }

        T3DVector FindSteepestLine(double minLength)
        {
            T3DVector newPtNeeded = null;
            double currentBest = double.MinValue;

            foreach (var seg in _Delaunay.TriangleEdges())
            {
                double length = T3DVector.Distance2D(seg.Start, seg.End);
                if ((minLength > 0.0) && (length < minLength))
                    continue;

                double score = LineSlope(seg.Start, seg.End);
                if (score > currentBest)
                {
                    currentBest = score;
                    newPtNeeded = T3DVector.FindIntermediate(seg.Start, seg.End, 0.5);
                    // GetZ is called for every edge that beats the current best, not only the
                    // final winner. Ties keep the earlier edge because the comparison is strict.
                    newPtNeeded.Z = _GetZ(newPtNeeded.X, newPtNeeded.Y);
                }
            }
            return newPtNeeded;
        } // FindSteepestLine
    }
}
