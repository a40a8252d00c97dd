using System;
using System.Collections.Generic;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// An axis-aligned box grown by Include. It is not Valid until something has been included;
    /// MinPt and MaxPt are the stored corners, so changing them changes the box.
    /// </summary>
    public class T3DRectPrism
    {
        private readonly T3DVector _MinPt = new T3DVector();
        private readonly T3DVector _MaxPt = new T3DVector();
        private bool _Valid;

        public T3DRectPrism()
        {
            Clear();
        }

        public bool Valid { get { return _Valid; } }
        public T3DVector MinPt { get { return _MinPt; } }
        public T3DVector MaxPt { get { return _MaxPt; } }

        public double MinX { get { return _MinPt.X; } }
        public double MinY { get { return _MinPt.Y; } }
        public double MinZ { get { return _MinPt.Z; } }
        public double MaxX { get { return _MaxPt.X; } }
        public double MaxY { get { return _MaxPt.Y; } }
        public double MaxZ { get { return _MaxPt.Z; } }

        public double XExtent { get { return _MaxPt.X - _MinPt.X; } }
        public double YExtent { get { return _MaxPt.Y - _MinPt.Y; } }

        /// <summary>Empties the box: it becomes invalid and the next Include sets both corners.</summary>
        public void Clear()
        {
            _Valid = false;
            _MinPt.X = _MinPt.Y = _MinPt.Z = 0.0;
            _MaxPt.X = _MaxPt.Y = _MaxPt.Z = 0.0;
        }

        public void Include(double x, double y, double z)
        {
            if (!_Valid)
            {
                _MinPt.X = _MaxPt.X = x;
                _MinPt.Y = _MaxPt.Y = y;
                _MinPt.Z = _MaxPt.Z = z;
                _Valid = true;
                return;
            }
            if (x < _MinPt.X) _MinPt.X = x;
            if (x > _MaxPt.X) _MaxPt.X = x;
            if (y < _MinPt.Y) _MinPt.Y = y;
            if (y > _MaxPt.Y) _MaxPt.Y = y;
            if (z < _MinPt.Z) _MinPt.Z = z;
            if (z > _MaxPt.Z) _MaxPt.Z = z;
        }

        public void Include(T3DVector pt)
        {
            if (pt != null)
                Include(pt.X, pt.Y, pt.Z);
        }

        public void Include(IEnumerable<T3DVector> pts)
        {
            if (pts == null)
                return;
            foreach (T3DVector pt in pts)
                Include(pt);
        }

        /// <summary>A screen point: its X and Y with a zero Z.</summary>
        public void Include(System.Drawing.Point pt)
        {
            Include(pt.X, pt.Y, 0.0);
        }

        public T3DVector Centre()
        {
            return new T3DVector((_MinPt.X + _MaxPt.X) / 2.0, (_MinPt.Y + _MaxPt.Y) / 2.0, (_MinPt.Z + _MaxPt.Z) / 2.0);
        }

        /// <summary>The largest of the three side lengths.</summary>
        public double Range()
        {
            return Math.Max(XExtent, Math.Max(YExtent, _MaxPt.Z - _MinPt.Z));
        }

        /// <summary>Moves every face outward by amount.</summary>
        public void Inflate(double amount)
        {
            _MinPt.X -= amount; _MinPt.Y -= amount; _MinPt.Z -= amount;
            _MaxPt.X += amount; _MaxPt.Y += amount; _MaxPt.Z += amount;
        }
    }
}
