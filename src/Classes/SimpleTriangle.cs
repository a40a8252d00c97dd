/*
 * Holds a triangle as three public vertex fields and computes centroid, unit normal, circumcentre,
 * circumradius, area, angles, barycentric coordinates and crossings with a ray or a plane. Edges
 * are numbered 0 = p1 to p2, 1 = p2 to p3, 2 = p3 to p1 in the edge tests and plane helpers, and
 * barycentric u, v, w weight p1, p2, p3.
 */
using System;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary.Classes
{
	public class SimpleTriangle
	{
		private const double SMALL_DIVISOR = 0.00001;

		/// <summary>
		/// Every property reads these unchecked, so all three must be set first; the parameterless
		/// constructor leaves them null.
		/// </summary>
		public T3DVector _p1;
		public T3DVector _p2;
		public T3DVector _p3;

		public SimpleTriangle()
		{
		}

		public SimpleTriangle(T3DVector p1, T3DVector p2, T3DVector p3)
		{
			_p1 = p1;
			_p2 = p2;
			_p3 = p3;
		}

		public SimpleTriangle(D4Vertex p1, D4Vertex p2, D4Vertex p3)
		{
			_p1 = D4Vertex.ToT3DVector(p1);
			_p2 = D4Vertex.ToT3DVector(p2);
			_p3 = D4Vertex.ToT3DVector(p3);
		}

		public T3DVector MidPoint
		{
			get
			{
				return new T3DVector(
					(_p1.X + _p2.X + _p3.X) / 3,
					(_p1.Y + _p2.Y + _p3.Y) / 3,
					(_p1.Z + _p2.Z + _p3.Z) / 3);
			}
		}

		public T3DVector Normal
		{
			get
			{
				return new T3DVector(
					EVGeometricAlgor.Det3x3(1, _p1.Y, _p1.Z, 1, _p2.Y, _p2.Z, 1, _p3.Y, _p3.Z),
					EVGeometricAlgor.Det3x3(_p1.X, 1, _p1.Z, _p2.X, 1, _p2.Z, _p3.X, 1, _p3.Z),
					EVGeometricAlgor.Det3x3(_p1.X, _p1.Y, 1, _p2.X, _p2.Y, 1, _p3.X, _p3.Y, 1)).Normalized();
			}
		}

		/// <summary>
		/// http://en.wikipedia.org/wiki/Circumscribed_circle#Barycentric_coordinates_from_cross-_and_dot-products 
		/// </summary>
		public T3DVector CircumCentre
		{
			get
			{
				// E.g. p1 (0,0,0), p2 (2,0,0), p3 (0,2,0) give denom 32 and weights 0, 0.5, 0.5,
				// so the centre is (1,1,0), the hypotenuse midpoint; near-collinear points fall
				// back to the centroid.
				double denom = 2 * (T3DVector.CrossProduct(_p1 - _p2, _p2 - _p3).MagnitudeSqr());
				if (Math.Abs(denom) < SMALL_DIVISOR)
				{
					return MidPoint;
				}
				double alpha = T3DVector.MagnitudeSqr(_p2 - _p3) * T3DVector.DotProduct(_p1 - _p2, _p1 - _p3) / denom;
				double beta = T3DVector.MagnitudeSqr(_p3 - _p1) * T3DVector.DotProduct(_p2 - _p1, _p2 - _p3) / denom;
				double gamma = T3DVector.MagnitudeSqr(_p1 - _p2) * T3DVector.DotProduct(_p3 - _p1, _p3 - _p2) / denom;
				return (alpha * _p1) + (beta * _p2) + (gamma * _p3);
			}
		}

		/// <summary>
		/// http://en.wikipedia.org/wiki/Circumscribed_circle#Cartesian_coordinates_from_cross-_and_dot-products 
		/// </summary>
		public double CircumRadius
		{
			get
			{
				double a = T3DVector.Distance3D(_p1, _p2);
				double b = T3DVector.Distance3D(_p2, _p3);
				double c = T3DVector.Distance3D(_p3, _p1);
				double NUM = (b + c - a) * (c + a - b) * (a + b - c);
				double DEN = a + b + c;
				// abc divided by sqrt of perimeter times NUM; a 3-4-5 triangle gives 60 / sqrt(12
				// × 48) = 2.5.
				return (a * b * c) / Math.Sqrt(DEN * NUM);
			}
		}

		/// <summary>
		/// http://en.wikipedia.org/wiki/Heron%27s_formula
		/// </summary>
		public double Area
		{
			get
			{
				double a = T3DVector.Distance3D(_p1, _p2);
				double b = T3DVector.Distance3D(_p2, _p3);
				double c = T3DVector.Distance3D(_p3, _p1);
				double NUM = (b + c - a) * (c + a - b) * (a + b - c);
				double DEN = a + b + c;
				// K·DEN/2 equals sqrt(NUM·DEN)/4; a 3-4-5 triangle gives K = 1 and area 6.
				double K = Math.Sqrt(NUM / DEN) / 2;
				return K * DEN / 2;
			}
		}

		private SimplePlane ToSimplePlane()
		{
			return new SimplePlane(Normal, _p1);
		}

		/// <summary>
		/// Radians at p1 for 0, at p2 for 1, and at p3 for any other value.
		/// </summary>
		public double InternalAngle(int vertex)
		{
			if (vertex == 0)
			{
				return Math.Acos(T3DVector.DotProduct((_p2 - _p1).Normalized(), (_p3 - _p1).Normalized()));
			}
			else if (vertex == 1)
			{
				return Math.Acos(T3DVector.DotProduct((_p3 - _p2).Normalized(), (_p1 - _p2).Normalized()));
			}
			else
			{
				return Math.Acos(T3DVector.DotProduct((_p1 - _p3).Normalized(), (_p2 - _p3).Normalized()));
			}
		}

		/// <summary>
		/// Intersects the ray with the triangle's infinite plane, not its interior; the point goes
		/// into the caller's IntP, which must be non-null and stays unchanged on false. U is the
		/// parameter along (a, b, c), so negative U lies behind StartPt.
		/// </summary>
		public bool VecIntercept(PolarVector Vec, T3DVector IntP, bool forwardOnly = true)
		{
			T3DVector N = Normal;

			double d = N.X * Vec.a + N.Y * Vec.b + N.Z * Vec.c;

			//Vector is parallel to triangle plane
			if (Math.Abs(d) < SMALL_DIVISOR)
			{
				return false;
			}

			double k = N.X * _p1.X + N.Y * _p1.Y + N.Z * _p1.Z;

			double U = (k - N.X * Vec.StartPt.X - N.Y * Vec.StartPt.Y - N.Z * Vec.StartPt.Z) / d;

			if (forwardOnly && U < 0)
			{
				return false;
			}

			IntP.AssignValues(Vec.StartPt.X + Vec.a * U, Vec.StartPt.Y + Vec.b * U, Vec.StartPt.Z + Vec.c * U);
			return true;
		}

		/// <summary>
		/// http://blackpawn.com/texts/pointinpoly/default.html
		/// </summary>
		public void GetBarycentricCoordinates(T3DVector p, out double u, out double v, out double w)
		{
			// Each cross product is a signed doubled sub-area; dividing by the full triangle's v0
			// gives weights that turn negative outside, e.g. p = p1 gives u = 1, v = w = 0. A
			// near-degenerate triangle returns all zeros.
			T3DVector v0 = T3DVector.CrossProduct(_p2 - _p1, _p3 - _p1);
			T3DVector v1 = T3DVector.CrossProduct(_p3 - _p2, p - _p2);
			T3DVector v2 = T3DVector.CrossProduct(_p1 - _p3, p - _p3);
			T3DVector v3 = T3DVector.CrossProduct(_p2 - _p1, p - _p1);

			u = 0;
			v = 0;
			w = 0;

			double d = v0.MagnitudeSqr();
			if (Math.Abs(d) < 0.0001)
			{
				return;
			}
			u = T3DVector.DotProduct(v0, v1) / d;
			v = T3DVector.DotProduct(v0, v2) / d;
			w = T3DVector.DotProduct(v0, v3) / d;
		}

		public bool IsWithin(T3DVector p)
		{
			double u, v, w;
			GetBarycentricCoordinates(p, out u, out v, out w);
			// For a point in the plane u + v + w = 1, so u + v <= 1 equals w >= 0; a degenerate
			// triangle yields zeros and counts as inside.
			return (u >= 0 && v >= 0 && (u + v) <= 1);
		}

		public bool IsWithin(T3DVector p,int edge)
		{
			double u, v, w;
			GetBarycentricCoordinates(p, out u, out v, out w);
			// Each edge is tested by the weight of the vertex opposite it: edge 0 by w, edge 1 by
			// u, edge 2 by v; any other value acts as edge 2.
			if (edge == 0)
			{
				return (w >= 0);
			}
			else if (edge == 1)
			{
				return (u >= 0);
			}
			else
			{
				return (v >= 0);
			}
		}

		public bool IsWithin(T3DVector p, out int edge)
		{
			double u, v, w;
			GetBarycentricCoordinates(p, out u, out v, out w);
			edge = -1;
			if (u >= 0 && v >= 0 && w >= 0)
			{
				return true;
			}
			// Only the first failing edge in the order 0, 1, 2 is reported, even when the point is
			// outside two edges.
			if (w < 0)
			{
				edge = 0;
			}
			else if (u < 0)
			{
				edge = 1;
			}
			else
			{
				edge = 2;
			}
			return false;
		}

		public int FindIntersectionWithPlane(SimplePlane plane, out T3DVector pointOnLine, out T3DVector lineVector)
		{
			return ToSimplePlane().Intersect3DPlane(plane, out pointOnLine, out lineVector);
		}

		public T3DVector FindIntersectionWhichEdgeWithPlane(SimplePlane plane, out int edge)
		{
			// Returns the first edge crossing the plane between its ends; when none does, edge
			// ends at 3.
			for (edge = 0; edge < 3; edge++)
			{
				T3DVector iPoint = FindIntersectionEdgeWithPlane(plane, edge);
				if (iPoint != null)
				{
					return iPoint;
				}
			}
			return null;
		}

		public T3DVector FindIntersectionWhichEdgeWithPlane(SimplePlane plane, int notEdge, out int edge)
		{
			for (edge = 0; edge < 3; edge++)
			{
				if (edge != notEdge)
				{
					T3DVector iPoint = FindIntersectionEdgeWithPlane(plane, edge);
					if (iPoint != null)
					{
						return iPoint;
					}
				}
			}
			return null;
		}

		private T3DVector FindIntersectionEdgeWithPlane(SimplePlane plane, int edge)
		{
			T3DVector iPoint;
			switch (edge)
			{
				case 0:
					// Any nonzero code, whether parallel, lying in the plane or outside the
					// segment, is reported as null.
					if (plane.Intersect3DSegment(_p1, _p2, true, out iPoint) != 0)
					{
						return null;
					}
					return iPoint;
				case 1:
					if (plane.Intersect3DSegment(_p2, _p3, true, out iPoint) != 0)
					{
						return null;
					}
					return iPoint;
				case 2:
					if (plane.Intersect3DSegment(_p3, _p1, true, out iPoint) != 0)
					{
						return null;
					}
					return iPoint;
				default:
					throw new ArgumentException("edge must be between 0 and 2");
			}
		}
	}
}
