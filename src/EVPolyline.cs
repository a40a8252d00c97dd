using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using Galmevo.Utils.IO;
using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Clipper;

namespace Galmevo.EVLibrary
{
	/// <summary>
    /// Base class for line drawing (e.g. boundaries)
    /// </summary>
	[XSerializable]
	public class EVPolyline : IXmlSerializable, ICloneable, ICoordinateList
	{
		public List<T3DVector> CoordsList { get { return _Points; } }
		public Color DrawingColor { get; set; }
		public bool Closed { get { return _Closed; } }

		public EVPolyline()
        {
			DrawingColor = Color.Black;
		}
		public EVPolyline(bool closed)
		{
			DrawingColor = Color.Black;
			_Closed = closed;
		}
		public EVPolyline(bool closed, IEnumerable<T3DVector> points) : this(closed)
		{
			_Points.AddRange(points);
		}
		public EVPolyline(T3DVector p1, T3DVector p2)
		{
			DrawingColor = Color.Black;
			_Points.Add(p1);
			_Points.Add(p2);
		}

		#region Properties

		private List<T3DVector> _Points = new List<T3DVector>();
		private bool _Closed = false;
		public bool IsClockwise
        {
			get => EVGeometricAlgor.Get2DArea(_Points) <= 0;
		}
        #endregion

        #region Geometry

        public void MakeClockwise()
        {
			if (!IsClockwise)
				Reverse();
        }
		/// <summary>
		/// Return line length
		/// </summary>
		/// <returns></returns>
		public double LineLength()
		{
			double len = 0.0;
			if (_Closed)
			{
				for (int i = 0; i < _Points.Count; i++)
					len += T3DVector.Distance3D(_Points[i], _Points[(i + 1) % _Points.Count]);
			}
			else
			{
				for (int i = 0; i < _Points.Count - 1; i++)
					len += T3DVector.Distance3D(_Points[i], _Points[i + 1]);
			}
			return len;
		}

		/// <summary>
		/// Return point along line which is the halfway distance along
		/// </summary>
		/// <param name="angle"></param>
		/// <returns></returns>
		public T3DVector MidPoint(out double angle)
		{
			return FindPointAlong(LineLength() / 2, out angle);
		}
		/// <summary>
		/// Reverse the order of the points
		/// </summary>
		public void Reverse()
		{
			_Points.Reverse();
		}

		#region Find Locations

		/// <summary>
		/// Find point along the line by distance
		/// </summary>
		/// <param name="dist"></param>
		/// <param name="angle"></param>
		/// <returns></returns>
		public T3DVector FindPointAlong(double dist, out double angle)
		{
			angle = 0;
			// Returns null for a negative distance, fewer than two points, or a distance more than
			// 0.1 past the total length. Closed lines are walked only over their open segments, so
			// the closing segment is never reached.
			if (dist < 0 || dist > LineLength() + 0.1 || _Points.Count < 2)
				return null;

			// An exact zero returns a copy of the first point with the first segment's heading,
			// before the loop that would also handle it.
			if (dist == 0)
			{
				angle = Math.Atan2(_Points[1].Y - _Points[0].Y, _Points[1].X - _Points[0].X);
				return new T3DVector(_Points[0]);
			}

			double dL = dist;
			for (int i = 0; i < _Points.Count - 1; i++)
			{
				double segLen = T3DVector.Distance3D(_Points[i], _Points[i + 1]);
				if (dL < segLen)
				{
					angle = Math.Atan2(_Points[i + 1].Y - _Points[i].Y, _Points[i + 1].X - _Points[i].X);
					return T3DVector.FindIntermediate(_Points[i], _Points[i + 1], dL / segLen);
				}
				dL -= segLen;
			}
			// Accepts up to 0.1 beyond the end only when the leftover is under 0.001; otherwise a
			// distance inside that allowance still returns null. E.g. length 10 and dist 10.0005
			// gives the last point, while 10.05 gives null.
			if (Math.Abs(dL) < 0.001)
            {
				int ptCount = _Points.Count - 2;
				angle = Math.Atan2(_Points[ptCount + 1].Y - _Points[ptCount].Y, _Points[ptCount + 1].X - _Points[ptCount].X);
				return new T3DVector(_Points[ptCount + 1]);
            }
			return null;
		}
		/// <summary>
		/// Same walk as FindPointAlong, but the direction is the unnormalised segment vector, so
		/// its length equals the segment length.
		/// </summary>
		public T3DVector FindPointAlongWithVector(double dist, out T3DVector direction)
		{
			direction = null;
			if (dist < 0 || dist > LineLength() + 0.1 || _Points.Count < 2)
				return null;

			if (dist == 0)
			{
				direction = _Points[1] - _Points[0];
				return new T3DVector(_Points[0]);
			}

			double dL = dist;
			for (int i = 0; i < _Points.Count - 1; i++)
			{
				double segLen = T3DVector.Distance3D(_Points[i], _Points[i + 1]);
				if (dL < segLen)
				{
					direction = _Points[i + 1] - _Points[i];
					return T3DVector.FindIntermediate(_Points[i], _Points[i + 1], dL / segLen);
				}
				dL -= segLen;
			}
			if (Math.Abs(dL) < 0.001)
			{
				int ptCount = _Points.Count - 2;
				direction = _Points[ptCount + 1] - _Points[ptCount];
				return new T3DVector(_Points[ptCount + 1]);
			}
			return null;
		}

		/// <summary>
		/// Get point and distance along on line closest point to 'p', normal to dirVec
		/// </summary>
		/// <param name="refPt"></param>
		/// <param name="dirVec"></param>
		/// <param name="minDistAlong"></param>
		/// <returns></returns>
		public T3DVector FindClosestNormalTo(T3DVector refPt, T3DVector dirVec, out double minDistAlong)
		{
			int SegCount = _Closed ? _Points.Count : _Points.Count - 1;
			// Marks which side of the plane through refPt with normal dirVec each point lies on; a
			// segment can only cross the plane where neighbouring flags differ.
			bool[] b1 = (from x in _Points select T3DVector.DotProduct(x - refPt, dirVec) < 0).ToArray();
			int count = 0;
			for (int i = 0; i < SegCount; i++)
			{
				if (b1[i] != b1[(i + 1) % _Points.Count])
					count++;
			}
			// No side change means the plane misses the line, so null is returned with zero
			// distance along.
			if (count == 0)
			{
				minDistAlong = 0.0;
				return null;
			}

			T3DVector res = null;
			minDistAlong = 0;
			double minDist = double.MaxValue;
			double passedDist = 0.0;
			for (int i = 0; i < SegCount; i++)
			{
				T3DVector p1 = _Points[i];
				T3DVector p2 = _Points[(i + 1) % _Points.Count];
				if (b1[i] != b1[(i + 1) % _Points.Count])
				{
					SimplePlane plane = new SimplePlane(dirVec, refPt);
					T3DVector planePt;
					plane.Intersect3DSegment(p1, p2, false, out planePt);
					if (planePt != null)
					{
						// Among all crossings, the one nearest refPt in 3D wins, and its distance
						// along is measured from the start, including the closing segment when
						// closed.
						double dist = T3DVector.Distance3D(refPt, planePt);
						if (dist < minDist)
						{
							minDist = dist;
							res = planePt;
							minDistAlong = passedDist + T3DVector.Distance3D(p1, planePt);
						}
					}
				}
				passedDist += T3DVector.Distance3D(p1, p2);
			}
			return res;
		}
		/// <summary>
		/// Get point and distance along on line closest to a given point 'p'
		/// </summary>
		/// <param name="refPt"></param>
		/// <param name="minDistAlong"></param>
		/// <returns></returns>
		public T3DVector FindClosestApproach(T3DVector refPt, out double minDistAlong)
		{
			// For a closed line the segment from the last point back to the first is included, so
			// distances along can exceed the open length.
			int SegCount = _Closed ? _Points.Count : _Points.Count - 1;
			T3DVector res = null;
			minDistAlong = 0.0;

			double minDist = double.MaxValue;
			double passedDist = 0.0;
			for (int i = 0; i < SegCount; i++)
			{
				T3DVector pt = new T3DVector();
				T3DVector p1 = _Points[i];
				T3DVector p2 = _Points[(i + 1) % _Points.Count];
				double dist = EVGeometricAlgor.FindClosestApproachSegment(refPt, p1, p2, pt, out double fraction);
				if(dist < minDist)
                {
					minDist = dist;
					res = pt;
					// The fraction along the segment is scaled by the segment length. E.g. after
					// 12 units of earlier segments, fraction 0.25 on a 4 unit segment gives 13.
					minDistAlong = passedDist + fraction * T3DVector.Distance3D(p1, p2) ;
                }
				passedDist += T3DVector.Distance3D(p1, p2);
			}
			return res;
		}

		#endregion

		/// <summary>
		/// Get start of segment at given point
		/// </summary>
		/// <param name="dist"></param>
		/// <returns></returns>
		public T3DVector GetStartOfSegment(double dist)
		{
			if (dist <= 0)
				return new T3DVector(_Points[0]);
			// At or beyond the end this returns the start of the last open segment; it needs at
			// least two points.
			if (dist >= LineLength())
				return new T3DVector(_Points[_Points.Count - 2]);

			double dL = dist;
			for (int i = 0; i<_Points.Count - 1; i++)
			{
				double segLen = T3DVector.Distance3D(_Points[i], _Points[i + 1]);
				if (dL < segLen)
				{
					return new T3DVector(_Points[i]);
				}
				dL -= segLen;
			}

			return new T3DVector(_Points[_Points.Count - 2]);
		}

		/// <summary>
		/// Get the start of the segment that comes after the point a given distance along
		/// </summary>
		/// <param name="dist"></param>
		/// <returns></returns>
		public int GetSegmentIndex(double dist)
		{
			// Out-of-range distances give the closing segment index for closed lines and -1 for
			// open ones.
			if (dist <= 0)
				return _Closed ? _Points.Count - 1 : -1;
			if (dist >= LineLength())
				return _Closed ? _Points.Count - 1 : -1;

			double dL = dist;
			for (int i = 0; i < _Points.Count - 1; i++)
			{
				double segLen = T3DVector.Distance3D(_Points[i], _Points[i + 1]);
				if (dL < segLen)
				{
					return i;
				}
				dL -= segLen;
			}

			return _Closed ? _Points.Count - 1 : -1;
		}

		/// <summary>
		/// Get the horiz and elevation angle of the segment at the given distance along
		/// </summary>
		/// <param name="dist"></param>
		/// <param name="horzAngle"></param>
		/// <param name="elevAngle">Zero for flat, positive if rising</param>
		public void GetAngles(double dist, out int segment, out double horzAngle, out double elevAngle, out double length)
		{
			if (dist <= 0)
			{
				segment = 0;
				T3DVector seg = new T3DVector(_Points[0], _Points[1]);
				horzAngle = seg.HorzAngle();
				// VertAngle appears to be measured from vertical, so subtracting it from a right
				// angle gives elevation above horizontal.
				elevAngle = 0.5 * Math.PI - seg.VertAngle();
				length = seg.Magnitude();
				return;
			}
			if (dist >= LineLength())
			{
				segment = _Points.Count - 2;
				T3DVector seg = new T3DVector(_Points[_Points.Count - 2], _Points[_Points.Count - 1]);
				horzAngle = seg.HorzAngle();
				elevAngle = 0.5 * Math.PI - seg.VertAngle();
				length = seg.Magnitude();
				return;
			}

			double dL = dist;
			for (int i = 0; i < _Points.Count - 1; i++)
			{
				double segLen = T3DVector.Distance3D(_Points[i], _Points[i + 1]);
				if (dL < segLen)
				{
					segment = i;
					T3DVector seg = new T3DVector(_Points[i], _Points[i + 1]);
					horzAngle = seg.HorzAngle();
					elevAngle = 0.5 * Math.PI - seg.VertAngle();
					length = seg.Magnitude();
					return;
				}
				dL -= segLen;
			}
			// Reached only when rounding leaves the distance just short of the total; the zero
			// angles and full length act as fallback values.
			segment = 0;
			horzAngle = 0;
			elevAngle = 0;
			length = LineLength();
		}

		/// <summary>
		/// Create a transform at the location of the line 
		/// with an Xaxis aligned with the line direction
		/// </summary>
		/// <param name="distance"></param>
		/// <returns></returns>
		public T3DTransform MakeLCSTransform(double distance)
		{
			T3DTransform tx = new T3DTransform();
			// Only the segment index, headings and elevation are used; the frame sits at the
			// segment start, not at the exact distance.
			GetAngles(distance, out int i, out double ha, out double ea, out double _);

			// Pitch is applied before heading, then the move to the segment start, so the order of
			// these calls sets the final frame.
			tx.RotateAboutY(-ea);
			tx.RotateAboutZ(0.5 * Math.PI - ha);
			tx.Translate(_Points[i].X, _Points[i].Y, _Points[i].Z);
			tx.ReadyToUse();
			return tx;
		}

		/// <summary>
		/// Return the distance along a line at which the point dist just starts from
		/// </summary>
		/// <param name="dist"></param>
		/// <returns></returns>
		public double GetDistanceAlongSegment(double dist)
		{
			if (dist <= 0) return dist;

			double segLen = 0.0;
			double dL = dist;
			for (int i = 0; i < _Points.Count - 1; i++)
			{
				segLen = T3DVector.Distance3D(_Points[i], _Points[i + 1]);
				if (dL < segLen)
				{
					return dL;
				}
				dL -= segLen;
			}
			// Past the last point, the remaining overshoot is added to the last segment length,
			// giving the offset from that segment's start.
			return dL + segLen;// just returning dl doesnt account for last bit
		}

		/// <summary>
		/// Return the distance along the line to the specified point, (or just past)
		/// </summary>
		/// <param name="point"></param>
		/// <returns></returns>
		public double FindDistanceAlongToPoint(T3DVector point)
		{
			T3DVector fp = new T3DVector();
			double fraction;
			double passedDist = 0;
			for (int i = 0; i < _Points.Count - 1; i++)
            {
				double segLen = EVGeometricAlgor.Distance3D(_Points[i], _Points[i + 1]);
				EVGeometricAlgor.FindClosestApproach3D(point, _Points[i], _Points[i + 1], fp, out fraction);
				// A negative fraction on the first segment means the point lies before the start,
				// so -1 is returned.
				if (i == 0 && fraction < 0)
					return -1;
				// The first segment whose closest point lies within its end returns; later
				// segments are not checked.
				if (fraction <= 1)
					return passedDist + fraction * segLen;
				passedDist += segLen;
			}
			return -1;
		}

		#endregion

		/// <summary>
		/// Set the Z value of each point to a single value
		/// </summary>
		/// <param name="elev"></param>
		public void SetElevation(double elev)
		{
			foreach (T3DVector pt in _Points)
				pt.Z = elev;
		}

		#region Iterface Methods
		private void AssignData(object anObj)
		{
			EVPolyline Source = anObj as EVPolyline;
			if (Source == null)
				throw new ArgumentException("Attempted AssignData from non EVPolyline object");

			_Closed = Source._Closed;
			_Points.Clear();
			// Points are copied, so the clone can be edited without changing the source.
			_Points.AddRange(from x in Source._Points select new T3DVector(x));
			DrawingColor = Source.DrawingColor;
		}
		public object Clone()
		{
			EVPolyline res = new EVPolyline();
			res.AssignData(this);
			return res;
		}
		/// <summary>
		/// Create a copy of the points
		/// </summary>
		/// <returns></returns>
		public string CopyText()
		{
			string dataString = "";
			foreach (T3DVector pt in _Points)
			{
				if (dataString != "") dataString += Environment.NewLine;
				dataString += String.Format("{0:f3}\t{1:f3}\t{2:f3}", pt.X, pt.Y, pt.Z);
			}
			return dataString;
		}
        public string CopyTextSpecial(int nTabs)
        {
			string sFormatString = "{0:f3}" + new String('\t', nTabs) + "{1:f3}";
			string dataString = "";
			foreach (T3DVector pt in _Points)
			{
				if (dataString != "") dataString += Environment.NewLine;
				// Coordinates are written relative to the first point, with nTabs tabs between X
				// and Y and Z left out.
				T3DVector ptTo0 = pt - _Points[0];
				dataString += String.Format(sFormatString, ptTo0.X, ptTo0.Y);
			}
			return dataString;
		}
		#endregion

		#region Point Reduction Algorithms

		/// <summary>
		/// Get the perperdicular distance from point p1 to the line p0-p2
		/// </summary>
		/// <param name="p0"></param>
		/// <param name="p1"></param>
		/// <param name="p2"></param>
		/// <returns></returns>
		private double SegmentPerpendicularDistance(T3DVector p0, T3DVector p1, T3DVector p2)
		{
			T3DVector v1 = p2 - p0;
			T3DVector v2 = p1 - p0;
			T3DVector t = T3DVector.CrossProduct(v1, v2);
			// Nearly collinear points count as zero distance, which also avoids dividing by a
			// zero-length base.
			if (t.Magnitude() < 0.00001)
				return 0;
			return t.Magnitude() / v1.Magnitude();
		}

		/// <summary>
		/// Applies the perpendicular distance algorithm repeatedly until it cannot reduce the point count any further
		/// </summary>
		/// <param name="tol"></param>
		/// <param name="repeat"></param>
		public void SimplifyPerpendicularDistance(double tol, int repeat)
		{
			int startCount = _Points.Count;
			for (int i = 0; i < repeat; i++)
			{
			    SimplifyPerpendicularDistance(tol);
				// Stops early once a pass removes nothing, so repeat is only an upper limit.
				if (_Points.Count == startCount)
					break;
				startCount = _Points.Count;
			}
		}

		public void SimplifyPerpendicularDistance(double tol)
		{
			if (_Points.Count < 3)
				return;

			if (_Closed)
				SimplifyPerpendicularDistance_Polygon(tol);
			else
				SimplifyPerpendicularDistance_Polyline(tol);
		}
		private void SimplifyPerpendicularDistance_Polygon(double tol)
        {
			var cleaned = ClipperInterface.CleanPolygon(_Points, tol);
			_Points.Clear();
			_Points.AddRange(cleaned);
		}

		private void SimplifyPerpendicularDistance_Polyline(double tol)
        {
			// check for adjacent colinear points
			List<T3DVector> results = new List<T3DVector>();
			int pointer = 0;
			// Needs at least three points, which the caller checks.
			T3DVector p0 = _Points[pointer], p1 = _Points[pointer + 1], p2 = _Points[pointer + 2];
			results.Add(p0);
			while (true)
			{
				// If the middle point lies within tol of the chord, it is dropped and the window
				// jumps two points ahead.
				if (SegmentPerpendicularDistance(p0, p1, p2) < tol)
				{
					// delete the center point
					results.Add(p2);
					p0 = p2;
					pointer = pointer + 2;
					if (pointer > _Points.Count - 3)
						break;
					p1 = _Points[pointer + 1];
					p2 = _Points[pointer + 2];
				}
				else
				{
					//  remove p0, make p1 into p0, and get next point into p1
					results.Add(p1);
					p0 = p1;
					p1 = p2;
					pointer = pointer + 1;
					if (pointer > _Points.Count - 3)
						break;
					p2 = _Points[pointer + 2];
				}
			}
			// the last point is not considered by the loop
			if (!ReferenceEquals(results[results.Count - 1], _Points[_Points.Count - 1]))
				results.Add(_Points[_Points.Count - 1]);

			_Points.Clear();
			_Points.AddRange(results);
		}

		public IEnumerable<T3DVector> PointsOnPolygonMaxSpacing(double maxSpacing)
		{
			// Works on a copy of the list so this line keeps its own points.
			List<T3DVector> results = new List<T3DVector>(_Points);

			EVGeometricAlgor.SetPolygonMinSpacing(results, maxSpacing);
			return results;
		}

		#endregion

		#region Elevation Filters
		private void ApplyMedianFilterToElevation(int filterWidth = 5)
		{
			double[] allData = (from x in _Points select x.Z).ToArray();
			double[] filtered = MedianFilter.Filter(allData, filterWidth);
			for (int i = 0; i < filtered.Length; i++)
				_Points[i].Z = filtered[i];
		}
		private double MaxElevationDiff()
		{
			double diff = 0.0;
			if (_Closed)
			{
				for (int i = 0; i < _Points.Count; i++)
					diff = Math.Max(diff, Math.Abs(_Points[i].Z - _Points[(i + 1) % _Points.Count].Z));
			}
			else
			{
				for (int i = 0; i < _Points.Count - 1; i++)
					diff = Math.Max(diff, Math.Abs(_Points[i].Z - _Points[i + 1].Z));
			}
			return diff;
		}
        public static EVPolyline FilteredPolyline(bool closed, IEnumerable<T3DVector> points, int filterWidth = 5)
        {
            EVPolyline res = new EVPolyline(closed, points);
            // Steps under 100 are taken as valid elevations and left unfiltered.
            if (res.MaxElevationDiff() < 100)
                return res;

			// more than 100 means something fishy, widen the median filter until the steps are reasonable
			do
            {
				res = new EVPolyline(closed, from x in points select new T3DVector(x));
				res.ApplyMedianFilterToElevation(filterWidth);
				filterWidth++;
			} while (res.MaxElevationDiff() > 50 && filterWidth < 20);
			return res;
        }
		/// <summary>
		/// Apply the given average value to any points with zero elevation
		/// </summary>
		/// <param name="closed"></param>
		/// <param name="points"></param>
		/// <param name="aveZ"></param>
		/// <returns></returns>
		public static EVPolyline SetAverageZ(bool closed, IEnumerable<T3DVector> points, double aveZ)
		{
			EVPolyline res = new EVPolyline(closed, points);
			// The Z substitution happens only when some step is 100 or more; otherwise the points
			// are kept as given.
			if (res.MaxElevationDiff() < 100)
				return res;

			//something fishy - use the supplied average
			res = new EVPolyline(closed, points);
			foreach(T3DVector pt in res._Points)
            {
				// Only an exact zero elevation is replaced.
				if (pt.Z == 0)
					pt.Z = aveZ;
            }
			return res;
		}
		/// <summary>
		/// Apply the supplied average value to all points with zero elevation, regardless of elevation differences
		/// </summary>
		/// <param name="closed"></param>
		/// <param name="points"></param>
		/// <param name="aveZ"></param>
		/// <returns></returns>
		public static EVPolyline UseAverageZ(bool closed, IEnumerable<T3DVector> points, double aveZ)
		{
			EVPolyline res = new EVPolyline(closed, points);
			foreach (T3DVector pt in res._Points)
			{
				if (pt.Z == 0)
					pt.Z = aveZ;
			}
			return res;
		}
		#endregion

		#region Serialisation

		/// <summary>
		/// Load the polyline data
		/// </summary>
		/// <param name="reader"></param>
		public void ReadXml(System.Xml.XmlReader reader)
		{
			// The reader must be an XmlExtendedReader; any other reader gives a null and then an
			// exception.
			XmlExtendedReader xmlReader = reader as XmlExtendedReader;
			_Closed = xmlReader.ReadBool("Closed", _Closed);
			// Points are read into the existing list; nothing clears it first.
			xmlReader.ReadList("Coords", _Points);
		}
		/// <summary>
		/// Save the polyline data
		/// </summary>
		/// <param name="writer"></param>
		public void WriteXml(System.Xml.XmlWriter writer)
		{
			XmlExtendedWriter xmlWriter = writer as XmlExtendedWriter;
			xmlWriter.WriteValue("Closed", _Closed);
			xmlWriter.WriteList("Coords", _Points);
		}
		public XmlSchema GetSchema() => null;
		#endregion
	}
}
