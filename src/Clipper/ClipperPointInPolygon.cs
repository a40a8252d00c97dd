/*
 * Tests points against one fixed polygon. The constructor scales the polygon once, and each query
 * converts its point with that scaler.
 */
using ClipperLib;
using System.Collections.Generic;

namespace Galmevo.EVLibrary.Clipper
{
    public class ClipperPointInPolygon
    {
        readonly ClipperScaler _Scaler;
        readonly List<IntPoint> _Path;

        public ClipperPointInPolygon(List<T3DVector> poly)
        {
            _Scaler = new ClipperScaler(poly);
            _Path = _Scaler.ToPath(poly);
        }

        public bool PointInPolygon(T3DVector pt)
        {
            // Clipper returns 0 only for outside, so points on the boundary (−1) count as inside.
            return ClipperLib.Clipper.PointInPolygon(_Scaler.ToIntPoint(pt), _Path) != 0;
        }
    }
}
