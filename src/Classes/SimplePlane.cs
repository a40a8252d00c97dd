/*
 * Represents a plane by a normal of any length and one point on it, and offers projection, signed
 * distance, vertical draping, in-plane directions and intersection with another plane or a
 * segment. The intersection methods return 0 with a result, 1 when there is none, and 2 when the
 * planes coincide or the segment lies in the plane.
 */
using System;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary.Classes
{
	public class SimplePlane
	{
		private readonly T3DVector _Normal;
		private readonly T3DVector _PointOnPlane;

		public SimplePlane(T3DVector normal, T3DVector pointOnPlane)
		{
			_Normal = normal;
			_PointOnPlane = pointOnPlane;
		}

		/// <summary>
		/// Plane a*x + b*y + c*z + d = 0; the stored point is where it meets the Z axis, else the Y
		/// axis, else the X axis, picked by the first coefficient clearly nonzero, e.g. (0, 0, 2,
		/// -10) gives (0, 0, 5).
		/// </summary>
		public SimplePlane(double a, double b, double c, double d)
		{
			_Normal = new T3DVector(a, b, c);
			if (Math.Abs(c) > 0.00000001)
			{
				_PointOnPlane = new T3DVector(0, 0, -d / c);
			}
			else if (Math.Abs(b) > 0.00000001)
			{
				_PointOnPlane = new T3DVector(0, -d / b, 0);
			}
			else
			{
				_PointOnPlane = new T3DVector(-d / a, 0, 0);
			}
		}

		public SimplePlane(T3DVector p1, T3DVector p2, T3DVector p3)
		{
			// The normal follows the right-hand rule for the order p1, p2, p3 and its length is
			// twice the triangle's area.
			_Normal = T3DVector.CrossProduct(p2 - p1, p3 - p1);
			_PointOnPlane = p1;
		}

		public T3DVector Normal
		{
			get { return _Normal; }
		}

		public T3DVector PointOnPlane
		{
			get { return _PointOnPlane; }
		}

		public double D
		{
			get { return -T3DVector.DotProduct(_Normal, _PointOnPlane); }
		}

		/// <summary>
		/// Solves n·(p - P0) = 0 for z with x and y kept and writes it into p itself; a
		/// near-vertical plane returns false and leaves p unchanged. E.g. normal (0, 0, 1) sets p.Z
		/// to the stored point's Z.
		/// </summary>
		public bool DrapePointVertically(T3DVector p)
		{
			if (Math.Abs(_Normal.Z) < 0.00001)
			{
				return false;
			}
			T3DVector v = p - _PointOnPlane;
			double a = _Normal.X;
			double b = _Normal.Y;
			double c = _Normal.Z;
			double d = 0;

			v.Z = (d - a * v.X - b * v.Y) / c;
			p.Z = v.Z + _PointOnPlane.Z;
			return true;
		}

		/// <summary>
		/// With almost no horizontal part in the normal, the X and Y axes are returned; otherwise
		/// v1 = (b, -a, 0) and v2 = (a, b, -(a²+b²)/c), which are perpendicular to the normal and
		/// to each other because ab - ba = 0 and a² + b² - d = 0.
		/// </summary>
		public void FindTwoOrthogonalVectors(out T3DVector v1, out T3DVector v2)
		{
			double a = _Normal.X;
			double b = _Normal.Y;
			double c = _Normal.Z;
			double d = a * a + b * b;
			if (Math.Abs(d) < 0.00001)
			{
				v1 = T3DVector.XUnitVector;
				v2 = T3DVector.YUnitVector;
				return;
			}
			v1 = new T3DVector(b, -a, 0.0d).Normalized();
			if (Math.Abs(c) < 0.00001)
			{
				v2 = new T3DVector(0.0d, 0.0d, -1.0d);
			}
			else
			{
				v2 = new T3DVector(a, b, -d / c).Normalized();
			}
		}

		/// <summary>
		/// Unnormalized form of v2 from FindTwoOrthogonalVectors; null for a horizontal plane and
		/// straight down for a vertical one.
		/// </summary>
		public T3DVector SteepestSlope
		{
			get
			{
				double a = _Normal.X;
				double b = _Normal.Y;
				double c = _Normal.Z;
				double d = a * a + b * b;
				if (Math.Abs(d) < 0.00001)
				{
					return null;
				}
				if (Math.Abs(c) < 0.00001)
				{
					return new T3DVector(0.0d, 0.0d, -1.0d);
				}
				return new T3DVector(a, b, -d / c);
			}
		}

		public T3DVector ZeroSlope
		{
			get
			{
				double a = _Normal.X;
				double b = _Normal.Y;
				double c = _Normal.Z;
				double d = a * a + b * b;
				if (Math.Abs(d) < 0.00001)
				{
					return null;
				}
				return new T3DVector(b, -a, 0.0d);
			}
		}

		public T3DVector ProjectPointOnPlane(T3DVector p)
		{
			// Dividing by n·n rather than |n| lets a normal of any length work, since f measures
			// the offset in units of n.
			double f = T3DVector.DotProduct(p - _PointOnPlane, _Normal) / T3DVector.DotProduct(_Normal, _Normal);

			return p - f * _Normal;
		}

		public double DistancePointToPlane(T3DVector p)
		{
			// Signed: positive on the side the normal points to.
			return T3DVector.DotProduct(p - _PointOnPlane, _Normal) / _Normal.Magnitude();
		}

		/// <summary>
		/// http://geomalgorithms.com/a05-_intersect-1.html
		/// </summary>
		public int Intersect3DPlane(SimplePlane plane, out T3DVector pointOnLine, out T3DVector lineVector)
		{
			return intersect3D_2Planes(this, plane, out pointOnLine, out lineVector);
		}

		/// <summary>
		/// http://geomalgorithms.com/a05-_intersect-1.html
		/// </summary>
		/// <param name="inSegmentOnly">When true intersections which lie outside of the line segment will be rejected</param>
		public int Intersect3DSegment(T3DVector p0, T3DVector p1, bool inSegmentOnly, out T3DVector intP)
		{
			return intersect3D_SegmentPlane(p0, p1, this, inSegmentOnly, out intP);
		}

		private static int intersect3D_2Planes(SimplePlane plane1, SimplePlane plane2, out T3DVector pointOnLine, out T3DVector lineVector)
		{
			// lineVector is n1 × n2 and is not normalized; when its absolute components sum below
			// 1e-5 the planes are parallel, and 2 is returned only if they are exactly coplanar.
			lineVector = T3DVector.CrossProduct(plane1.Normal, plane2.Normal);

			double a = (lineVector.X>=0)?(lineVector.X):(-lineVector.X);
			double b = (lineVector.Y>=0)?(lineVector.Y):(-lineVector.Y);
			double c = (lineVector.Z>=0)?(lineVector.Z):(-lineVector.Z);

			if ((a + b + c) < 0.00001)
			{
				//Planes are paralllel
				pointOnLine = null;
				T3DVector w = plane2.PointOnPlane - plane1.PointOnPlane;
				return T3DVector.DotProduct(plane1.Normal, w) == 0 ? (2) : (1);
			}
			
			// The point is placed where the line crosses the coordinate plane of the direction's
			// largest component, with that coordinate set to 0, so the division uses the largest
			// divisor available.
			int maxC;
			if (a > b)
			{
				maxC = (a > c) ? (1) : (3);
			}
			else
			{
				maxC = (b > c) ? (2) : (3);
			}

			double d1 = plane1.D;
			double d2 = plane2.D;

			switch (maxC)
			{
				case 1:
					pointOnLine = new T3DVector(
						0,
						(d2 * plane1.Normal.Z - d1 * plane2.Normal.Z) / lineVector.X,
						(d1 * plane2.Normal.Y - d2 * plane1.Normal.Y) / lineVector.X);
					break;
				case 2:
					pointOnLine = new T3DVector(
						(d1 * plane2.Normal.Z - d2 * plane1.Normal.Z) / lineVector.Y,
						0,
						(d2 * plane1.Normal.X - d1 * plane2.Normal.X) / lineVector.Y);
					break;
				default:
					pointOnLine = new T3DVector(
						(d2 * plane1.Normal.Y - d1 * plane2.Normal.Y) / lineVector.Z,
						(d1 * plane2.Normal.X - d2 * plane1.Normal.X) / lineVector.Z,
						0);
					break;
			}
			return 0;
		}

		private static int intersect3D_SegmentPlane(T3DVector p0, T3DVector p1, SimplePlane plane, bool inSegmentOnly, out T3DVector intP)
		{
			T3DVector u = p1 - p0;
			T3DVector w = p0 - plane.PointOnPlane;

			double D = T3DVector.DotProduct(plane.Normal, u);
			double N = -T3DVector.DotProduct(plane.Normal, w);

			if (Math.Abs(D) < 0.00001)
			{

				intP = null;
				return (N == 0) ? (2) : (1); //Parallel to plane 1=no intersection, 2=segment lies in plane
			}

			// sI is the parameter along p0 to p1, 0 at p0 and 1 at p1. E.g. normal (0, 0, 1)
			// through the origin, p0 (0, 0, -1), p1 (0, 0, 3): D = 4, N = 1, sI = 0.25, giving (0,
			// 0, 0).
			double sI = N / D;
			if (inSegmentOnly)
			{
				if (sI < 0 || sI > 1)
				{
					intP = null;
					return (1); //Intersection outside segment and not allowed
				}
			}

			intP = p0 + sI * u;

			return (0);
		}

	}
}
