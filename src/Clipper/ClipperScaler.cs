/*
 * Maps double coordinates to ClipperLib integer points and back. Include widens a running XY
 * bounding box, and Prepare recomputes the box midpoint and a scale that stretches the longer side
 * to 2,000,000 integer units centred on zero. Every conversion for one operation must use one
 * scaler after all inputs are included, because each Include can move the midpoint and change the
 * scale. _MidPoint stays null until the first Include.
 */
using ClipperLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galmevo.EVLibrary.Clipper
{
    internal class ClipperScaler
    {
        private T3DVector _MidPoint;
        private T3DVector _MinPoint = new T3DVector(double.MaxValue, double.MaxValue);
        private T3DVector _MaxPoint = new T3DVector(double.MinValue, double.MinValue);
        private T3DVector _Range = new T3DVector();
        private double _Scale = 1.0;

        public ClipperScaler()
        {
        }

        public ClipperScaler(List<T3DVector> pts)
            : this()
        {
            Include(pts);
        }

        public double Magnitude { get { return _Range.Magnitude(); } }

        public void Include(List<T3DVector> pts)
        {
            foreach (T3DVector pt in pts)
            {
                _MinPoint.X = Math.Min(_MinPoint.X, pt.X);
                _MinPoint.Y = Math.Min(_MinPoint.Y, pt.Y);
                _MaxPoint.X = Math.Max(_MaxPoint.X, pt.X);
                _MaxPoint.Y = Math.Max(_MaxPoint.Y, pt.Y);
            }
            Prepare();
        }

        private void Prepare()
        {
            _Range = _MaxPoint - _MinPoint;
            // Spans below 1 are raised to 1, which keeps a single point or an axis-aligned line
            // from dividing by zero. A box only 0.2 wide therefore gets a scale of 2,000,000, not
            // 10,000,000.
            _Range.X = Math.Max(_Range.X, 1.0);
            _Range.Y = Math.Max(_Range.Y, 1.0);
            _MidPoint = T3DVector.FindIntermediate(_MinPoint, _MaxPoint, 0.5);
            // Example: a box from (0,0) to (50,200) gives a range of 200, a scale of 10,000 and a
            // midpoint of (25,100). The point (25,100) maps to (0,0), and (50,200) maps to
            // (250,000, 1,000,000).
            _Scale = 2000000.0 / Math.Max(_Range.X, _Range.Y);
        }

        public List<IntPoint> ToPath(List<T3DVector> from)
        {
            List<IntPoint> ret = new List<IntPoint>();
            foreach (T3DVector pt in from)
            {
                ret.Add(ToIntPoint(pt));
            }
            return ret;
        }

        public List<T3DVector> FromPath(List<IntPoint> from)
        {
            List<T3DVector> ret = new List<T3DVector>();
            foreach (IntPoint pt in from)
            {
                ret.Add(FromIntPoint(pt));
            }
            return ret;
        }

        public IntPoint ToIntPoint(T3DVector p)
        {
            // Z is shifted and scaled by the same factor as X and Y, so Z-fill callbacks work in
            // scaled units. FromIntPoint undoes both steps.
            return new IntPoint(
                (p.X - _MidPoint.X) * _Scale,
                (p.Y - _MidPoint.Y) * _Scale,
                (p.Z - _MidPoint.Z) * _Scale
                );
        }

        private T3DVector FromIntPoint(IntPoint p)
        {
            return new T3DVector(
                p.X / _Scale + _MidPoint.X,
                p.Y / _Scale + _MidPoint.Y,
                p.Z / _Scale + _MidPoint.Z
                );
        }

        /// <summary>
        /// Converts a distance rather than a position, so no midpoint shift is applied.
        /// </summary>
        public double ScaleDouble(double d)
        {
            return _Scale * d;
        }
    }
}
