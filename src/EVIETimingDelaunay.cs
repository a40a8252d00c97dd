using System;
using System.Collections; //for ArrayList

namespace Galmevo.EVLibrary
{
	/// <summary>
	/// Triangulation whose triangles each carry a fitted plane, so a scalar value can be
	/// interpolated at any XY point inside the internal region, and the slope range is tracked for
	/// colouring.
	/// </summary>
	public class EVIETimingDelaunay : EVIEModifiedDelaunay
	{
		private double	_Start;
		private double	_Inc;
		private double	_MaxSlope;
		private double	_MinSlope;
		private int		_Num;

		public double	StartVal
		{
			set {  _Start = value;  }
			get { return _Start; }
		}
		public double	IncrVal
		{
			set {  _Inc = value;  }
			get { return _Inc; }
		}
		public int NumIncr
		{
			set {  _Num = value;  }
			get { return _Num; }
		}

		/*  Used for storing the range of slopes in the triangles; used for the
			contour colouring to improve perception of the data.
		*/
		public double MinSlope
		{
			set {  _MinSlope = value;  }
			get { return _MinSlope; }
		}
		public double MaxSlope
		{
			set {  _MaxSlope = value;  }
			get { return _MaxSlope; }
		}

		protected override EVIEBaseDelTriangle CreateTriangle() 
		{
			return new EVIETimingDelTriangle();
		}

		/*	This routine prepares all the triangles, calculating their planes for fast
			interpolation each time a point is interpolated.
		 
		*/
		public override void SetupZvalues()
		{
			base.SetupZvalues();
			// Seeded inverted (max 0, min 1e10) so the first valid triangle sets both; if none is
			// valid the range is forced apart by the checks after the loop.
			_MaxSlope = 0;
			_MinSlope = 1.0e10;
			double ax,ay,az,bx,by,bz,cx,cy,cz;
			foreach (EVIEBaseDelTriangle atri in Triangles)
			{
				EVIETimingDelTriangle testtri = atri as EVIETimingDelTriangle;
				// Every triangle starts at -1, so triangles that are skipped or have a near-zero
				// normal keep a slope of -1.
				testtri.slope = -1;

				if( !IsInternal(testtri) )
					continue;  //skip if not an internal point

				ax = Vertices[testtri.v[1]].X;
				ay = Vertices[testtri.v[1]].Y;
				az = EVGeometricAlgor.GetScalarVal( Vertices[testtri.v[1]] );
				bx = Vertices[testtri.v[2]].X;
				by = Vertices[testtri.v[2]].Y;
				bz = EVGeometricAlgor.GetScalarVal( Vertices[testtri.v[2]] );
				cx = Vertices[testtri.v[3]].X;
				cy = Vertices[testtri.v[3]].Y;
				cz = EVGeometricAlgor.GetScalarVal( Vertices[testtri.v[3]] );
				// Plane normal (a,b,c) from cofactor determinants of the three points, with the
				// scalar value used as Z.
				testtri.a = EVGeometricAlgor.Det3x3(ay,az,1,by,bz,1,cy,cz,1);
				testtri.b = - EVGeometricAlgor.Det3x3(ax,az,1,bx,bz,1,cx,cz,1);
				testtri.c = EVGeometricAlgor.Det3x3(ax,ay,1,bx,by,1,cx,cy,1);

				//First of all, work out the area of the triangle as an edge test
				double area = 0.5*Math.Abs((bx-ax)*(cy-ay) - (by-ay)*(cx-ax));
				// now get the longest edge squared
				double perim2 = Math.Pow((bx-ax),2) + Math.Pow((by-ay),2);
				double tp2 = Math.Pow((cx-ax),2) + Math.Pow((cy-ay),2);
				if(tp2 > perim2) perim2 = tp2;
				tp2 = Math.Pow((cx-bx),2) + Math.Pow((cy-by),2);
				if(tp2 > perim2) perim2 = tp2;

				// Sliver test: the area must exceed 5% of the longest edge squared. An equilateral
				// triangle with side 1 has area 0.433 against 0.05, but a 10 by 0.005 sliver has
				// area 0.025 against 5 and is marked invalid.
				testtri.Valid = (area > 0.05*perim2);

				double len = Math.Sqrt( testtri.a*testtri.a + testtri.b*testtri.b + testtri.c*testtri.c );
				// A near-zero normal means the triangle is collinear, so it keeps a = b = c = 0
				// with slope -1 and is left out of the slope range.
				if( Math.Abs( len ) > 0.0001 )
				{
					testtri.a /= len;
					testtri.b /= len;
					testtri.c /= len;
					// d is taken after normalising, so ax + by + cz = d holds for all three
					// vertices with a unit normal.
					testtri.d = testtri.a*ax + testtri.b*ay +testtri.c*az;  //prepare for intersection query
					if( testtri.c != 0 )
					{
						// With a unit normal, sqrt(1 - c²)/|c| is tan of the tilt from horizontal,
						// i.e. the gradient of the value over XY. For example, c = 0.8 gives
						// 0.6/0.8 = 0.75.
						testtri.slope = Math.Abs( Math.Sqrt(1.0-testtri.c*testtri.c) / testtri.c );
					}
					else
					{
						// A vertical plane has no finite gradient, so it is flagged invalid and
						// kept out of the range.
						testtri.slope = 0;
						testtri.Valid = false;
					}
					if( testtri.Valid )
					{
						_MaxSlope = Math.Max(testtri.slope,_MaxSlope);
						_MinSlope = Math.Min(testtri.slope,_MinSlope);
					}
				}
			}
			// A range under 0.01 (including the untouched 0 to 1e10 seed, which gives a negative
			// difference) is widened to the next integer, and then to at least 1, so colour
			// scaling never divides by a near-zero span.
			if( (_MaxSlope - _MinSlope) < 0.01 )
				_MaxSlope = Math.Ceiling(_MinSlope);
			if( (_MaxSlope - _MinSlope) < 0.01 )
				_MaxSlope = _MinSlope + 1;
		}

		/*	This is a routine which ignores the Z value of the vector,
			and calculates and assigns it according to the plane the previous triangle
			routines have determined for the triangulation plus control values.
		*/
		public bool TriInterpolateZ( T3DVector pt )
		{
			EVIEBaseDelTriangle atri;
			// Only points inside an internal triangle are answered; pt is left unchanged when
			// false is returned.
			if( TriLoc(pt,out atri) >= 0 && IsInternal(atri) )
			{
				EVIETimingDelTriangle tri = atri as EVIETimingDelTriangle;
				if( tri.c != 0 )
				{
					// Solves ax + by + cz = d for z; the c != 0 test above keeps this division
					// finite.
					pt.Z = (tri.d - pt.X*tri.a - pt.Y*tri.b) / tri.c;
					return true;
				}
			}
			//Not living in triangular space not internally
			return false;
		}

		/*	Takes the triangle nominated and finds the average value of the three vertices
			within it.
		*/
		public void SetToMidPt( EVIEBaseDelTriangle tri, T3DVector avect )
		{
			// Overwrites avect in place with the centroid of the triangle's three vertices.
			avect.Zero();
			avect.AddVector(Vertices[tri.v[1]]);
			avect.AddVector(Vertices[tri.v[2]]);
			avect.AddVector(Vertices[tri.v[3]]);
			avect.Scale(1/3.0); //point is 1/3 of way along
		}
	}

	/// <summary>
	/// Per-triangle plane data filled in by SetupZvalues; it is meaningful only for internal
	/// triangles.
	/// </summary>
	public class EVIETimingDelTriangle : EVIEBaseDelTriangle
	{
		public	double a;		//The plane of the triangle	
		public	double b;		//the plane is 
		public	double c;		//ax + by + cz = d
		public	double d;		//strange, but easier for quick interpolation queries afterwards
		public	double slope;   //phsically mostly don't need this - but useful for GUI display methods
		public bool	Valid;		// Degenerate triangles can screw up OpenGL plotting -so record a flag for it
	}
}
