/*
 * Builds a 2D Delaunay triangulation of 3D points one point at a time, then uses it for contour
 * lines at a given scalar level, elevation interpolation and self-checks. SetDataRange must be
 * called first: it clears everything and places a large counterclockwise super triangle whose
 * three vertices occupy Vertices 0 to 2. AddPoints then inserts each point. It locates the
 * containing triangle by walking from the last located one, splits it in three, and restores the
 * Delaunay property by flipping edges with InCircle. Afterwards it sorts the real vertices' scalar
 * values into Zvalues for the contouring code. Triangles store vertex and neighbour indices in
 * slots 1 to 3. Neighbour links are triangle indices into Triangles, with -1 meaning nothing lies
 * beyond that side.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils;
using Galmevo.Utils.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;


namespace Galmevo.EVLibrary
	{
	// Classes to support Delaunay triangulation

	public class EVIEBaseDelaunay : ICloneable, IXmlSerializable
		{
		/// <summary>
		/// Index of the last super-triangle vertex: CreateSuperPoints sets it to 2, so every real
		/// point has a larger index, and -1 means no super triangle exists.
		/// </summary>
		protected int FLastSuperIndex = -1;
		/// <summary>
		/// Counts points InsertPoint treated as duplicates; those points are still appended to
		/// Vertices, so Verify subtracts this count.
		/// </summary>
		protected int FNDuplicates;
		/// <summary>
		/// Start triangle for the next TriLoc walk; each walk leaves it where the walk ended, so
		/// nearby consecutive queries take few steps.
		/// </summary>
		protected int FLastTriLoc;
		protected TBaseDelState FState;
		protected double FMinHeight, FMinDistance;
		protected double FXMin, FYMin, FXMax, FYMax;
		/// <summary>
		/// Triangles refer to one another by index into this list, so InsertPoint only appends and
		/// reassigns entries, never removes them.
		/// </summary>
		public List<EVIEBaseDelTriangle> Triangles = new List<EVIEBaseDelTriangle>();
		public List<T3DVector> Vertices = new List<T3DVector>();
		/// <summary>
		/// Sorted scalar values of the real vertices, rebuilt by SetupZvalues and binary-searched
		/// by CalcZContour_SortZvalues.
		/// </summary>
		public double[] Zvalues = new double[0];
		/// <summary>
		/// Cyclic successor of a triangle slot (1→2, 2→3, 3→1; slot 0 unused). Side k runs from
		/// v[k] to v[NextTriIndex[k]], and e[k] is the neighbour across it.
		/// </summary>
		public static int[] NextTriIndex = new int[] { 0, 2, 3, 1 };

		public int LastSuperIndex
			{
			get { return FLastSuperIndex; }
			}

		public int NumDuplicates
			{
			get { return FNDuplicates; }
			}

		/// <summary>
		/// Leaves the data-range bounds untouched, which lets SetDataRange store new bounds before
		/// calling this.
		/// </summary>
		public void Clear ()
			{
			Vertices.Clear();
			Triangles.Clear();
			DiscardZvalues();
			FLastSuperIndex = -1;
			FNDuplicates = 0;
			FState = TBaseDelState.Empty;
			}

		/// <summary>
		/// Binary search of the sorted Zvalues for any entry within Tol of Zc; returns its index or
		/// -1. Example: Zvalues {1,3,5}, Zc 3.0005, Tol 0.001: the first midpoint is index 1, the
		/// difference is below Tol, and 1 is returned.
		/// </summary>
		internal int CalcZContour_SortZvalues ( double Zc, double Tol )
			{
			if ( Zvalues.Length == 0 )
				{
				return -1;
				}

			int MinHeight = 0;
			int MaxHeight = Zvalues.Length - 1;
			int MidHeight;

			// binary search for intersection value
			do
				{
				MidHeight = ( MinHeight + MaxHeight ) / 2;

				if ( Zc < Zvalues [ MidHeight ] )
					{
					MaxHeight = MidHeight - 1;
					}

				else
					{
					MinHeight = MidHeight + 1;
					}
				}
			while ( ( Math.Abs ( Zc - Zvalues [ MidHeight ] ) >= Tol ) & ( MinHeight <= MaxHeight ) );


			// return the index for the match or -1 if no match        
			if ( Math.Abs ( Zc - Zvalues [ MidHeight ] ) < Tol )
				{
				return MidHeight;
				}

			else
				{
				return -1;
				}

			}

		/// <summary>
		/// Interpolates where the level Zc meets side aside of Tri and inserts that point at
		/// position inx, so callers can append (Count) or prepend (0). Example: end scalars 10 and
		/// 20, Zc 12.5 give w 0.25, a point a quarter of the way from p1.
		/// </summary>
		internal void CalcZContour_AddPoint ( double Zc, EVPolyline aLine, int inx, EVIEBaseDelTriangle Tri, int aside )
			{
			double w, w2;
			double z1, z2;
			double x1, y1, x2, y2;
			T3DVector p1, p2;
			T3DVector p;

			// get points on triangle side
			p1 = Vertices [ Tri.v [ aside ] ];
			p2 = Vertices [ Tri.v [ NextTriIndex [ aside ] ] ];
			x1 = p1.X; y1 = p1.Y; z1 = EVGeometricAlgor.GetScalarVal ( p1 );
			x2 = p2.X; y2 = p2.Y; z2 = EVGeometricAlgor.GetScalarVal ( p2 );

			// interpolate contour position
			p = new T3DVector ();

			w2 = z2 - z1;

			// Equal end scalars would divide by zero; w 0 puts the point on p1.
			if ( w2 == 0.0 )
				w = 0.0;

			else
				w = ( Zc - z1 ) / w2;

			w2 = 1.0 - w;
			p.X = x1 * w2 + x2 * w;
			p.Y = y1 * w2 + y2 * w;
			// Z uses the vertex Z coordinates with the same weight, while the weight itself came
			// from the scalar values.
			p.Z = p1.Z * w2 + p2.Z * w;
			aLine.CoordsList.Insert ( inx, p );
			}

		internal void CalcZContour_CloseLine ( EVPolyline aLine )
			{
			if ( aLine.CoordsList.Count == 0 )
				{
				return;
				}

			// close contour line by duplicating first one
			aLine.CoordsList.Add ( new T3DVector ( aLine.CoordsList [ 0 ] ) );
			}

		/// <summary>
		/// Traces all contour polylines at level Zc through internal triangles. Each line walks
		/// neighbour to neighbour until it returns to its start triangle, giving a closed line, or
		/// reaches a triangle touching the super triangle. For an open line, the trace then runs
		/// the other way from the start, prepending points.
		/// </summary>
		public void CalcZContour ( double Zc, double Tol, List<EVPolyline> PolyLines )
			{
			PolyLines.Clear ();

			// adjust for points coplanar with plane
			while ( CalcZContour_SortZvalues ( Zc, Tol ) > -1 )
				{
				// Moves the level off any vertex value so no vertex lies on it and every crossed
				// triangle has exactly two crossing sides. Example: a vertex at 10 with Zc 10 and
				// Tol 0.01 gives Zc 10.02. With Zvalues empty no shift happens.
				Zc += 2.0 * Tol;
				}

			// compute list of valid triangles
			List<EVIEBaseDelTriangle> lInList = new List<EVIEBaseDelTriangle> ();
			foreach ( EVIEBaseDelTriangle Tri in Triangles )
				{
				int inx;

				// Keeps only triangles without super vertices whose scalar range strictly brackets
				// Zc.
				if ( IsInternal ( Tri ) && Zc > MinTriangleScalar ( Tri, out inx ) && Zc < MaxTriangleScalar ( Tri, out inx ) )
					{
					lInList.Add ( Tri );
					}
				}

			// compute lines
			while ( lInList.Count > 0 )
				{
				int tli;

				// select start of line
				EVIEBaseDelTriangle PT = lInList [ 0 ];
				lInList.Remove ( PT );
				EVIEBaseDelTriangle ST = PT;
				int aside = 1;

				// Exactly two sides cross, so if side 1 does not, side 2 does.
				if ( !SideCrossesZvalue ( Zc, PT, aside ) )
					{
					aside = 2;
					}

				// The start side is kept for tracing backwards from the start triangle later.
				int baside = aside;

				// do the line
				EVPolyline aLine = new EVPolyline ();

				do
					{
					// next triangle
					aside = NextTriIndex [ aside ];

					// Steps from the entry side to the other crossing side, so the walk never
					// leaves through the side it came in.
					if ( !SideCrossesZvalue ( Zc, PT, aside ) )
						{
						aside = NextTriIndex [ aside ];
						}

					CalcZContour_AddPoint ( Zc, aLine, aLine.CoordsList.Count, PT, aside );

					// Crosses to the neighbour; GetEdgeTri returns that neighbour's side facing
					// the old triangle, which becomes the new entry side.
					tli = PT.e [ aside ];
					aside = GetEdgeTri ( tli, PT );
					PT = Triangles [ tli ];

					if ( PT != ST )
						{
						lInList.Remove ( PT );
						}
					}
				while ( IsInternal ( PT ) && PT != ST );

				// Returning to the start triangle means the line is a loop.
				if ( PT == ST )
					{
					CalcZContour_CloseLine ( aLine );
					}

				// Open line: restart at the start triangle and walk out through the remembered
				// start side, prepending points.
				if ( ( PT != ST ) && IsInternal ( ST ) )
					{
					PT = ST;
					aside = baside;
					CalcZContour_AddPoint ( Zc, aLine, 0, PT, aside );

					while ( IsInternal ( PT ) )
						{
						tli = PT.e [ aside ];
						aside = GetEdgeTri ( tli, PT );
						PT = Triangles [ tli ];
						lInList.Remove ( PT );
						aside = NextTriIndex [ aside ];

						if ( !SideCrossesZvalue ( Zc, PT, aside ) )
							{
							aside = NextTriIndex [ aside ];
							}

						// A point is added only while still inside an internal triangle; the step
						// into a boundary triangle ends the walk without one.
						if ( IsInternal ( PT ) )
							{
							CalcZContour_AddPoint ( Zc, aLine, 0, PT, aside );
							}
						}
					}

				if ( aLine.CoordsList.Count != 0 )
					{
					PolyLines.Add ( aLine );
					}
				}
			}

		protected virtual EVIEBaseDelTriangle CreateTriangle ()
			{
			return new EVIEBaseDelTriangle ();
			}

		/// <summary>
		/// Adds three vertices around the data range's centre and one triangle on them. bb is the
		/// larger extent plus 1. Example: range 0..10 in x and y gives bb 11 and vertices (5,
		/// 20.4), (-12.6, -2.7) and (22.6, -2.7), in counterclockwise order.
		/// </summary>
		protected void CreateSuperPoints ( double znotional )
			{
			// Jiggle super points to ensure super triangle contains real ones
			double xc = ( FXMax + FXMin ) / 2.0;
			double yc = ( FYMax + FYMin ) / 2.0;
			double bb = FXMax - FXMin + 1.0;

			if ( FYMax - FYMin > bb )
				{
				bb = FYMax - FYMin + 1.0;
				}

			Vertices.Add ( new T3DVector ( xc, yc + 1.4 * bb, znotional ) );
			Vertices.Add ( new T3DVector ( xc - 1.6 * bb, yc - 0.7 * bb, znotional ) );
			Vertices.Add ( new T3DVector ( xc + 1.6 * bb, yc - 0.7 * bb, znotional ) );

			EVIEBaseDelTriangle T = CreateTriangle ();
			// All neighbours -1: nothing lies beyond the super triangle.
			T.AssignValues ( 0, 1, 2, -1, -1, -1 );
			Triangles.Add ( T );
			FLastSuperIndex = 2;
			}

		public void DiscardZvalues ()
			{
			Zvalues = new double [ 0 ];
			}

		/// <summary>
		/// True when any vertex of the triangle is a super-triangle vertex; IsInternal is its exact
		/// negation.
		/// </summary>
		public bool IsTriSuper ( int itri )
			{
			EVIEBaseDelTriangle T = Triangles [ itri ];
			return ( T.v [ 1 ] <= FLastSuperIndex || T.v [ 2 ] <= FLastSuperIndex || T.v [ 3 ] <= FLastSuperIndex );
			}

		/// <summary>
		/// Finds the first triangle with a super vertex, then walks triangle to triangle by
		/// rotating around super vertices. At each step it collects the start vertex of the shared
		/// side in the next triangle, skipping immediate repeats, until it comes back to the first
		/// triangle.
		/// </summary>
		protected void GetConvexHull ( List<T3DVector> Points )
			{
			int ii, ip;
			int i, ix;
			int lim;
			int it;

			Points.Clear ();

			if ( Vertices.Count < 3 )
				{
				return;
				}

			// find a triangle touching the super triangle, then go edge by edge
			ix = -1;
			lim = 1;

			for ( i = 0; i < Triangles.Count; i++ )
				{
				EVIEBaseDelTriangle T = Triangles [ i ];

				for ( lim = 1; lim <= 3; lim++ )
					{
					if ( T.v [ lim ] <= FLastSuperIndex )
						{
						ix = i;
						break;
						}
					}

				if ( ix >= 0 )
					{
					break;
					}
				}

			// The slot before the found super vertex, wrapping 0 to 3, so the first NextTriIndex
			// lookup lands on the super vertex's slot.
			lim--;

			if ( lim == 0 )
				{
				lim = 3;
				}

			it = ix;
			ip = -1;

			do
				{
				EVIEBaseDelTriangle T = Triangles [ it ];

				ii = NextTriIndex [ lim ];

				// A side with no neighbour lies on the super triangle's outer boundary; the
				// following side is taken instead.
				if ( T.e [ ii ] < 0 )
					{
					ii = NextTriIndex [ ii ];

					if ( T.e [ ii ] < 0 )
						{
						throw new EGeomCalc ( "Error in EVIEBaseDelaunay.GetConvexHull 1" );
						}
					}

				EVIEBaseDelTriangle P = Triangles [ T.e [ ii ] ];
				lim = GetEdge ( T.e [ ii ], it );
				it = T.e [ ii ];

				i = P.v [ lim ];

				if ( i != ip )
					{
					Points.Add ( Vertices [ i ] );
					}

				ip = i;
				}
			while ( it != ix );
			}

		/// <summary>
		/// Returns the slot of triangle itri whose neighbour index is jtri; throws when the two are
		/// not adjacent.
		/// </summary>
		protected int GetEdge ( int itri, int jtri )
			{
			EVIEBaseDelTriangle T = Triangles [ itri ];

			if ( T.e [ 1 ] == jtri )
				{
				return 1;
				}

			if ( T.e [ 2 ] == jtri )
				{
				return 2;
				}

			if ( T.e [ 3 ] == jtri )
				{
				return 3;
				}

			throw new EGeomCalc ( String.Format ( "Error in EVIEBaseDelaunay.GetEdge between triangles {0} and {1}.", itri, jtri ) );
			}

		/// <summary>
		/// Like GetEdge but matches the neighbour by object reference, skipping -1 slots.
		/// </summary>
		protected int GetEdgeTri ( int itri, EVIEBaseDelTriangle jtri )
			{
			EVIEBaseDelTriangle T = Triangles [ itri ];

			if ( ( T.e [ 1 ] >= 0 ) && ( Triangles [ T.e [ 1 ] ] == jtri ) )
				{
				return 1;
				}

			if ( ( T.e [ 2 ] >= 0 ) && ( Triangles [ T.e [ 2 ] ] == jtri ) )
				{
				return 2;
				}

			if ( ( T.e [ 3 ] >= 0 ) && ( Triangles [ T.e [ 3 ] ] == jtri ) )
				{
				return 3;
				}

			throw new EGeomCalc ( String.Format ( "Error in EVIEBaseDelaunay.GetEdgeTri in triangle {0}.", itri ) );
			}

		/// <summary>
		/// Decides whether pp lies inside the circumcircle of p1, p2, p3 by comparing the angles at
		/// p3 and at pp, which sit on opposite sides of the chord p1-p2. The point is inside when
		/// these angles sum to more than 180 degrees.
		/// </summary>
		protected virtual bool InCircle ( T3DVector p1, T3DVector p2, T3DVector p3, T3DVector pp, double EPS )
			{
			double x13 = p1.X - p3.X;
			double y13 = p1.Y - p3.Y;
			double x23 = p2.X - p3.X;
			double y23 = p2.Y - p3.Y;
			double x1p = p1.X - pp.X;
			double y1p = p1.Y - pp.Y;
			double x2p = p2.X - pp.X;
			double y2p = p2.Y - pp.Y;
			// Dot products: their signs show whether the angles at p3 and pp are acute or obtuse.
			double costheta = x13 * x23 + y13 * y23;
			double cospfi = x2p * x1p + y1p * y2p;
			// Two non-obtuse angles cannot sum past 180 degrees, and two obtuse ones always do.
			if ( ( costheta >= 0.0 ) && ( cospfi >= 0.0 ) )
				{
				return false;
				}

			if ( ( costheta < 0.0 ) && ( cospfi < 0.0 ) )
				{
				return true;
				}

			// Cross products times the opposite cosines give a scaled sin(theta+phi). With
			// counterclockwise p1, p2, p3 a negative value means the angle sum exceeds 180
			// degrees.
			double ip = ( x13 * y23 - x23 * y13 ) * cospfi + ( x2p * y1p - x1p * y2p ) * costheta;
			return ip < 0.0;
			}

		/// <summary>
		/// Inserts one point and returns its vertex index, or the matched vertex's index for a
		/// duplicate within EPS in both X and Y. The passed stack is cleared and reused for the
		/// flip checks.
		/// </summary>
		private int InsertPoint ( T3DVector apoint, Stack stack, double EPS )
			{

			stack.Clear ();
			int ip1;
			int ip2;
			int ip3;

			// find where too place the new point in the triangulation
			EVIEBaseDelTriangle TI;
			// TriLoc returns the containing triangle's index, held in edge from here on.
			int edge = TriLoc ( apoint, out TI );

			int itri = TI.e [ 1 ];
			int jtri = TI.e [ 2 ];
			int ktri = TI.e [ 3 ];
			int vi = TI.v [ 1 ];
			int vj = TI.v [ 2 ];
			int vk = TI.v [ 3 ];

			// add this new point to the triangulation
			Vertices.Add ( apoint );

			// check for duplicates and prevent insertion
			if ( ( Math.Abs ( apoint.X - Vertices [ vi ].X ) < EPS ) && ( Math.Abs ( apoint.Y - Vertices [ vi ].Y ) < EPS ) )
				{
				// The point was already appended, so for a duplicate the new entry stays in
				// Vertices while the existing index is returned.
				FNDuplicates++;
				return vi;
				}

			else if ( ( Math.Abs ( apoint.X - Vertices [ vj ].X ) < EPS ) && ( Math.Abs ( apoint.Y - Vertices [ vj ].Y ) < EPS ) )
				{
				FNDuplicates++;
				return vj;
				}

			else if ( ( Math.Abs ( apoint.X - Vertices [ vk ].X ) < EPS ) && ( Math.Abs ( apoint.Y - Vertices [ vk ].Y ) < EPS ) )
				{
				FNDuplicates++;
				return vk;
				}

			// and the three triangle nodes of its location 
			ip1 = Vertices.Count - 1;
			ip2 = vi; ip3 = vj;

			// current triangle is reassigned and 2 additional ones created 
			int NewTriIndex = Triangles.Count;
			// Splits the triangle into (p,vi,vj), (p,vj,vk) and (p,vk,vi), the last two appended
			// at NewTriIndex and NewTriIndex+1. Each has the new point in slot 1 and its outer
			// side in slot 2, which the flip loop relies on.
			TI.AssignValues ( ip1, ip2, ip3, NewTriIndex + 1, itri, NewTriIndex );
			EVIEBaseDelTriangle Tri;
			Tri = CreateTriangle ();
			Triangles.Add ( Tri );
			Tri.AssignValues ( ip1, ip3, vk, edge, jtri, NewTriIndex + 1 );
			Tri = CreateTriangle ();
			Triangles.Add ( Tri );
			Tri.AssignValues ( ip1, vk, ip2, NewTriIndex, ktri, edge );

			// Only triangles with an outer neighbour can need a flip.
			if ( itri > -1 )
				stack.Push ( TI );

			if ( jtri > -1 )
				{
				// The outer neighbour pointed at the split triangle's index; it must now point at
				// the new triangle that took that side.
				Triangles [ jtri ].e [ GetEdge ( jtri, edge ) ] = NewTriIndex;
				stack.Push ( Triangles [ NewTriIndex ] );
				}

			if ( ktri > -1 )
				{
				Triangles [ ktri ].e [ GetEdge ( ktri, edge ) ] = NewTriIndex + 1;
				stack.Push ( Triangles [ NewTriIndex + 1 ] );
				}

			// now go back through stack to restore valid triangulation
			while ( stack.Count > 0 )
				{
				// retract first stack entry to a location within the triangles list
				TI = (EVIEBaseDelTriangle) stack.Pop ();

				// Slot 2 is the popped triangle's outer side, opposite the new point in slot 1.
				itri = TI.e [ 2 ];		// opposite triangle
				Tri = Triangles [ itri ];
				edge = Tri.e [ 1 ];		// check for circle inclusion

				int ichg;

				// Finds which side of the opposite triangle faces back; the last case is assumed
				// without a test.
				if ( ( edge > -1 ) && ( Triangles [ edge ] == TI ) )
					{
					ichg = 1;
					}

				else
					{
					edge = Tri.e [ 2 ];

					if ( ( edge > -1 ) && ( Triangles [ edge ] == TI ) )
						{
						ichg = 2;
						}

					else
						{
						edge = Tri.e [ 3 ];
						ichg = 3;
						}
					}

				// vi and vj span the shared side and vk is the opposite triangle's far vertex.
				int iip1 = NextTriIndex [ ichg ];
				int iip2 = NextTriIndex [ iip1 ];
				vi = Tri.v [ ichg ];
				vj = Tri.v [ iip1 ];
				vk = Tri.v [ iip2 ];

				// When the new point lies in the opposite triangle's circumcircle, the shared
				// diagonal is flipped.
				if ( InCircle ( Vertices [ vi ], Vertices [ vj ], Vertices [ vk ], apoint, EPS ) )
					{
					// transpose the triangles
					int ibi = Tri.e [ iip1 ];
					int ibj = Tri.e [ iip2 ];
					int ibk = TI.e [ 3 ];

					// After the flip TI is (p, old vj, vk) and Tri is (p, vk, vi): both keep p in
					// slot 1 and an outer side in slot 2, so they can be checked again.
					TI.v [ 3 ] = vk;
					TI.e [ 2 ] = ibi;
					TI.e [ 3 ] = itri;
					Tri.v [ 1 ] = ip1;
					Tri.v [ 2 ] = vk;
					Tri.v [ 3 ] = vi;
					Tri.e [ 1 ] = edge;
					Tri.e [ 2 ] = ibj;
					Tri.e [ 3 ] = ibk;

					if ( ibi > -1 )
						{
						// Side ibi moved from Tri to TI, so its back link switches from itri to
						// TI's index.
						Triangles [ ibi ].e [ GetEdge ( ibi, itri ) ] = edge;
						stack.Push ( TI );
						}

					if ( ibj > -1 )
						{
						stack.Push ( Tri );
						}

					if ( ibk > -1 )
						{
						// Side ibk moved from TI to Tri, so its back link switches to itri.
						Triangles [ ibk ].e [ GetEdge ( ibk, edge ) ] = itri;
						}
					}
				}

			FState = TBaseDelState.VerticesValid;

			// return the index of the (new or existing) point added
			return ip1;
			}

		/// <summary>
		/// Inserts the points with a duplicate tolerance of 1e-3 and one shared stack, then
		/// rebuilds Zvalues so CalcZContour sees the new data.
		/// </summary>
		public void AddPoints ( IEnumerable<T3DScalarValue> points )
			{
			Stack stack = new Stack ();

			foreach ( T3DScalarValue point in points )
				{
				InsertVertex ( point, stack, 1e-3 );
				}

			// sort the z values set by insertion of points
			SetupZvalues ();
			}

		public void AddPoints ( IEnumerable<T3DVector> points )
			{
			Stack stack = new Stack ();

			foreach ( T3DVector point in points )
				{
				InsertVertex ( point, stack, 1e-3 );
				}

			// sort the z values set by insertion of points
			SetupZvalues ();
			}

		/// <summary>
		/// Guards insertion: SetDataRange must have created the super triangle first.
		/// </summary>
		protected int InsertVertex ( T3DVector apoint, Stack stack, double EPS )
			{
			if ( ( FState == TBaseDelState.Empty ) || ( FState == TBaseDelState.Constrained ) )
				{
				throw new EGeomCalc ( "Error in TBaseDelaunay.InsertVertex - data range not defined" );
				}

			return InsertPoint ( apoint, stack, EPS );
			}

		public bool IsInternal ( EVIEBaseDelTriangle Tri )
			{
			return ( Tri.v [ 1 ] > FLastSuperIndex && Tri.v [ 2 ] > FLastSuperIndex && Tri.v [ 3 ] > FLastSuperIndex );
			}

		/// <summary>
		/// Ties keep the earlier slot, so inx is the first vertex with the largest value;
		/// MinTriangleScalar works the same way.
		/// </summary>
		public double MaxTriangleScalar ( EVIEBaseDelTriangle Tri, out int inx )
			{
			double max;
			double value;

			inx = 1;
			max = EVGeometricAlgor.GetScalarVal ( Vertices [ Tri.v [ 1 ] ] );
			value = EVGeometricAlgor.GetScalarVal ( Vertices [ Tri.v [ 2 ] ] );

			if ( value > max )
				{
				max = value;
				inx = 2;
				}

			value = EVGeometricAlgor.GetScalarVal ( Vertices [ Tri.v [ 3 ] ] );

			if ( value > max )
				{
				max = value;
				inx = 3;
				}

			return max;
			}

		public double MinTriangleScalar ( EVIEBaseDelTriangle Tri, out int inx )
			{
			double min;
			double value;

			inx = 1;
			min = EVGeometricAlgor.GetScalarVal ( Vertices [ Tri.v [ 1 ] ] );

			value = EVGeometricAlgor.GetScalarVal ( Vertices [ Tri.v [ 2 ] ] );

			if ( value < min )
				{
				min = value;
				inx = 2;
				}

			value = EVGeometricAlgor.GetScalarVal ( Vertices [ Tri.v [ 3 ] ] );

			if ( value < min )
				{
				min = value;
				inx = 3;
				}

			return min;
			}

		public void SetDataRange ( double xmin, double ymin, double xmax, double ymax, double znotional )
			{
			// setup super triangle into empty triangulation
			FXMin = xmin;
			FYMin = ymin;
			FXMax = xmax;
			FYMax = ymax;
			Clear ();
			CreateSuperPoints ( znotional );
			FState = TBaseDelState.SuperValid;
			}

		/// <summary>
		/// Collects scalar values of every vertex after the super ones, duplicates included, and
		/// sorts them ascending. Example: 3 super vertices and 10 points give 10 entries.
		/// </summary>
		public virtual void SetupZvalues ()
			{
			Zvalues = new double [ ( Vertices.Count - FLastSuperIndex - 1 ) ];

			for ( int i = FLastSuperIndex + 1; i < Vertices.Count; i++ )
				{
				Zvalues [ ( i - FLastSuperIndex - 1 ) ] = EVGeometricAlgor.GetScalarVal ( Vertices [ i ] );
				}

			Array.Sort ( Zvalues );
			}

		/// <summary>
		/// True when z is strictly above exactly one endpoint. Example: endpoints 5 and 8 give true
		/// for z 6 and z 8 and false for z 5.
		/// </summary>
		public bool SideCrossesZvalue ( double z, EVIEBaseDelTriangle Tri, int aside )
			{
			double zp, zpp;
			zp = EVGeometricAlgor.GetScalarVal ( Vertices [ Tri.v [ aside ] ] );
			zpp = EVGeometricAlgor.GetScalarVal ( Vertices [ Tri.v [ NextTriIndex [ aside ] ] ] );
			return ( ( z > zp ) != ( z > zpp ) );
			}

		/// <summary>
		/// Walking point location: from the cached triangle, test each side; when pt is outside
		/// one, step across it and restart at side 1. It stops inside a triangle or on stepping
		/// past a -1 neighbour.
		/// </summary>
		public int TriLoc ( T3DVector pt, out EVIEBaseDelTriangle Tri )
			{
			int n = 0;
			int e = 1;
			int nmax = 4 * Triangles.Count;

			// Check if there are any triangles yet
			if ( Triangles.Count == 0 )
				{
				Tri = null;
				return -1;
				}

			if ( FLastTriLoc < 0 || FLastTriLoc >= Triangles.Count )
				{
				FLastTriLoc = Triangles.Count - 1;
				}

			Tri = Triangles [ FLastTriLoc ];

			do
				{
				T3DVector P1 = Vertices [ Tri.v [ e ] ];
				T3DVector P2 = Vertices [ Tri.v [ NextTriIndex [ e ] ] ];

				// we are checking whether pt lies outside this edge of the triangle (in 2D)
				if ( ( ( P1.Y - pt.Y ) * ( P2.X - pt.X ) ) > ( P1.X - pt.X ) *
					( P2.Y - pt.Y ) )
					{
					// The test is true when the cross product of P1−pt and P2−pt is negative,
					// meaning pt is right of the side; triangles are counterclockwise, so pt is
					// outside them.
					FLastTriLoc = Triangles [ FLastTriLoc ].e [ e ];

					if ( FLastTriLoc > -1 )
						{
						Tri = Triangles [ FLastTriLoc ];
						}

					e = 1;

					// Caps the walk at four steps per triangle, throwing instead of looping
					// forever.
					if ( n > nmax )
						{
						throw new EGeomCalc ( "Error in TBaseDelaunay.Triloc" );
						}

					n++;
					}

				else
					{
					e++;
					}
				} while ( ( e <= 3 ) && ( FLastTriLoc >= 0 ) );

			// Returns -1 when the walk left the triangulation; Tri then still holds the last
			// triangle visited.
			return FLastTriLoc;
			}

		/// <summary>
		/// Checks triangle count, neighbour slots and point location, throwing EGeomVerify on the
		/// first failure. Each TriLoc call moves the cached start triangle.
		/// </summary>
		public void Verify ()
			{
			// check triangle structure
			if ( 2 * ( Vertices.Count - FNDuplicates - 3 ) + 1 != Triangles.Count )
				{
				// Each non-duplicate point adds two triangles to the one super triangle. Example:
				// 3 super vertices and 6 points with 1 duplicate give 2*(9-1-3)+1 = 11 = 1+2*5.
				throw new EGeomVerify ( "TBaseDelaunay - Object counts wrong" );
				}

			// check all triangles
			for ( int i = 0; i < Triangles.Count; i++ )
				{
				// check that all neighbours have it as a neighbour
				for ( int e = 1; e <= 3; e++ )
					{
					// Requires GetEdge, which scans slots 1 to 3 in order, to find this neighbour
					// index in the same slot e.
					if ( ( Triangles [ i ].e [ e ] > -1 ) && ( GetEdge ( i, Triangles [ i ].e [ e ] ) != e ) )
						{
						throw new EGeomVerify ( String.Format ( "EVIEBaseDelaunay - Triangle {0} not properly connected on edge {1}.", i, e ) );
						}
					}

				// check the triloc into each triangle
				T3DVector P = new T3DVector ();
				P.Zero ();

				for ( int v = 1; v <= 3; v++ )
					{
					P.X += Vertices [ Triangles [ i ].v [ v ] ].X;
					}

				for ( int v = 1; v <= 3; v++ )
					{
					P.Y += Vertices [ Triangles [ i ].v [ v ] ].Y;
					}
				// The centroid of the triangle's vertices in X and Y, which lies strictly inside
				// it.
				P.Scale ( 1.0 / 3.0 );

				// check the location
				EVIEBaseDelTriangle TI;

				if ( TriLoc ( P, out TI ) != i )
					{
					throw new EGeomVerify ( String.Format ( "EVIEBaseDelaunay - Triloc into triangle {0} is broken.", i ) );
					}
				}
			}

		/// <summary>
		/// Deep copy via AssignData.
		/// </summary>
		public object Clone ()
			{
			EVIEBaseDelaunay result = new EVIEBaseDelaunay ();
			result.AssignData ( this, AssignDataType.FullCopy );
			return result;
			}

		public XmlSchema GetSchema ()
			{
			return null;
			}

		/// <summary>
		/// Reads the fields by name in the same order WriteXml writes them; the two must change
		/// together.
		/// </summary>
		public void ReadXml ( XmlReader reader )
			{
			var r = reader as XmlExtendedReader;

			FNDuplicates = r.ReadInt ( "FNDuplicates" );
			FLastSuperIndex = r.ReadInt ( "FLastSuperIndex" );
			FLastTriLoc = r.ReadInt ( "FLastTriLoc" );
			FState = (TBaseDelState) r.ReadEnum ( "FState", typeof ( TBaseDelState ) );
			FMinHeight = r.ReadDouble ( "FMinHeight" );
			FMinDistance = r.ReadDouble ( "FMinDistance" );
			FXMin = r.ReadDouble ( "FXMin" );
			FYMin = r.ReadDouble ( "FYMin" );
			FXMax = r.ReadDouble ( "FXMax" );
			FYMax = r.ReadDouble ( "FYMax" );
			r.ReadList ( "Triangles", Triangles );
			r.ReadList ( "Vertices", Vertices );
			r.ReadArray ( "Zvalues", ref Zvalues );
			}

		public void WriteXml ( XmlWriter writer )
			{
			var w = writer as XmlExtendedWriter;

			w.WriteValue ( "FNDuplicates", FNDuplicates );
			w.WriteValue ( "FLastSuperIndex", FLastSuperIndex );
			w.WriteValue ( "FLastTriLoc", FLastTriLoc );
			w.WriteValue ( "FState", FState );
			w.WriteValue ( "FMinHeight", FMinHeight );
			w.WriteValue ( "FMinDistance", FMinDistance );
			w.WriteValue ( "FXMin", FXMin );
			w.WriteValue ( "FYMin", FYMin );
			w.WriteValue ( "FXMax", FXMax );
			w.WriteValue ( "FYMax", FYMax );
			w.WriteList ( "Triangles", Triangles );
			w.WriteList ( "Vertices", Vertices );
			w.WriteArray ( "Zvalues", Zvalues );
			}

		/// <summary>
		/// Copies every field from another EVIEBaseDelaunay, with lists deep-cloned, and throws
		/// ArgumentException for any other type.
		/// </summary>
		public void AssignData ( object anObj, AssignDataType assignType )
			{
			EVIEBaseDelaunay other = anObj as EVIEBaseDelaunay;

			if ( other == null )
				{
				throw ( new ArgumentException ( "Attempted AssignData from non EVIEBaseDelaunay object" ) );
				}

			Triangles = AdapaUtils.DeepCloneList ( other.Triangles );
			Vertices = AdapaUtils.DeepCloneList ( other.Vertices );

			// Must have Zvalues array same length as source 
			Zvalues = new double [ other.Zvalues.Length ];
			// A fresh array, so the two objects don't share Zvalues.
			Array.Copy ( other.Zvalues, Zvalues, other.Zvalues.Length );

			FLastSuperIndex = other.FLastSuperIndex;
			FState = other.FState;
			FNDuplicates = other.FNDuplicates;
			FLastTriLoc = other.FLastTriLoc;
			FMinHeight = other.FMinHeight;
			FMinDistance = other.FMinDistance;
			FXMin = other.FXMin;
			FYMin = other.FYMin;
			FXMax = other.FXMax;
			FYMax = other.FYMax;
			}

		/// <summary>
		/// Returns the Z of the plane through the containing triangle at pt's X and Y. It returns
		/// notional outside the triangulation, in triangles touching the super triangle, or for
		/// degenerate or vertical triangles.
		/// </summary>
		public double InterpolateElevation ( T3DVector pt, double notional )
			{
			EVIEBaseDelTriangle Tri;

			if ( TriLoc ( pt, out Tri ) < 0 || !IsInternal ( Tri ) )
				{
				return notional;
				}

			// get the 3 points on the triangle, and the z values at the points
			double x1 = Vertices [ Tri.v [ 1 ] ].X;
			double y1 = Vertices [ Tri.v [ 1 ] ].Y;
			double z1 = Vertices [ Tri.v [ 1 ] ].Z;
			double x2 = Vertices [ Tri.v [ 2 ] ].X;
			double y2 = Vertices [ Tri.v [ 2 ] ].Y;
			double z2 = Vertices [ Tri.v [ 2 ] ].Z;
			double x3 = Vertices [ Tri.v [ 3 ] ].X;
			double y3 = Vertices [ Tri.v [ 3 ] ].Y;
			double z3 = Vertices [ Tri.v [ 3 ] ].Z;

			// Cofactor determinants give the plane normal (a,b,c); c is twice the signed triangle
			// area in X and Y.
			double a = EVGeometricAlgor.Det3x3 ( y1, z1, 1f, y2, z2, 1f, y3, z3, 1f );
			double b = -EVGeometricAlgor.Det3x3 ( x1, z1, 1f, x2, z2, 1f, x3, z3, 1f );
			double c = EVGeometricAlgor.Det3x3 ( x1, y1, 1f, x2, y2, 1f, x3, y3, 1f );
			double mag = Math.Sqrt ( a * a + b * b + c * c );

			// Near-zero normal means a degenerate triangle.
			if ( Math.Abs ( mag ) < 0.0001 )
				{
				return notional;
				}

			a /= mag;
			b /= mag;
			c /= mag;

			// we can't interpolate vertical surfaces
			if ( Math.Abs ( c ) < 0.0001 )
				{
				return notional;
				}

			// Solves a(x−x1)+b(y−y1)+c(z−z1)=0 for z. Example: three vertices all with Z 5 give a
			// = b = 0 and the result 5.
			return ( a * ( x1 - pt.X ) + b * ( y1 - pt.Y ) + c * z1 ) / c;
			}

		/// <summary>
		/// Mean Z of the vertices after the super ones, duplicates included; 0 when there are none.
		/// Example: Z values 2, 4 and 9 give 5.
		/// </summary>
		public double NotionalElevation ()
			{
			double total = 0;
			int ntotal = 0;

			// compute notional as average elevation of all real vertices
			for ( int i = FLastSuperIndex + 1; i < Vertices.Count; i++ )
				{
				total += Vertices [ i ].Z;
				ntotal++;
				}

			if ( ntotal != 0 )
				{
				return total / ntotal;
				}

			else
				{
				return 0.0;
				}
			}

		}

	/// <summary>
	/// A triangle as vertex indices v and neighbour triangle indices e, both using slots 1 to 3
	/// with slot 0 unused; -1 in e means no neighbour.
	/// </summary>
	public class EVIEBaseDelTriangle : ICloneable, IXmlSerializable
		{
		public int [] v = new int [ 4 ];
		public int [] e = new int [ 4 ];

		public EVIEBaseDelTriangle ()
			{
			}

		public void TBaseDelTriangle ()
			{
			}

		public void AssignValues ( int v1, int v2, int v3, int e1, int e2, int e3 )
			{
			v [ 1 ] = v1;
			v [ 2 ] = v2;
			v [ 3 ] = v3;
			e [ 1 ] = e1;
			e [ 2 ] = e2;
			e [ 3 ] = e3;
			}

		public bool IsExternal ()
			{
			// True when any side has no neighbour, which in this file only happens on the super
			// triangle's outer sides.
			return ( ( e [ 1 ] == -1 ) || ( e [ 2 ] == -1 ) || ( e [ 3 ] == -1 ) );
			}

		public object Clone ()
			{
			EVIEBaseDelTriangle result = new EVIEBaseDelTriangle ();
			result.AssignData ( this, AssignDataType.FullCopy );
			return result;
			}


		public XmlSchema GetSchema ()
			{
			return null;
			}

		public void ReadXml ( XmlReader reader )
			{
			var r = reader as XmlExtendedReader;

			r.ReadArray ( "v", ref v );
			r.ReadArray ( "e", ref e );
			}

		public void WriteXml ( XmlWriter writer )
			{
			var w = writer as XmlExtendedWriter;

			w.WriteArray ( "v", v );
			w.WriteArray ( "e", e );
			}

		public void AssignData ( object anObj, AssignDataType assignType )
			{
			EVIEBaseDelTriangle other = anObj as EVIEBaseDelTriangle;

			if ( other == null )
				{
				throw ( new ArgumentException ( "Attempted AssignData from non EVIEBaseDelTriangle object" ) );
				}

			// All four slots, slot 0 included, are copied.
			Array.Copy ( other.v, v, 4 );
			Array.Copy ( other.e, e, 4 );
			}
		}

	/// <summary>
	/// A pair of vertex indices, with copy and XML support.
	/// </summary>
	public class EVIEBaseDelConstraint : ICloneable, IXmlSerializable
		{
		public int v1;
		public int v2;

		public EVIEBaseDelConstraint ()
			{
			}

		public void AssignValues ( int av1, int av2 )
			{
			v1 = av1;
			v2 = av2;
			}

		public object Clone ()
			{
			EVIEBaseDelConstraint result = new EVIEBaseDelConstraint ();
			result.AssignData ( this, AssignDataType.FullCopy );
			return result;
			}


		public XmlSchema GetSchema ()
			{
			return null;
			}

		public void ReadXml ( XmlReader reader )
			{
			var r = reader as XmlExtendedReader;

			v1 = r.ReadInt ( "v1" );
			v2 = r.ReadInt ( "v2" );
			}

		public void WriteXml ( XmlWriter writer )
			{
			var w = writer as XmlExtendedWriter;

			w.WriteValue ( "v1", v1 );
			w.WriteValue ( "v2", v2 );
			}

		public void AssignData ( object anObj, AssignDataType assignType )
			{
			EVIEBaseDelConstraint other = anObj as EVIEBaseDelConstraint;

			if ( other == null )
				{
				throw ( new ArgumentException ( "Attempted AssignData from non EVIEBaseDelConstraint object" ) );
				}

			v1 = other.v1;
			v2 = other.v2;
			}
		}

	/// <summary>
	/// Delaunay triangulation whose flip test uses normalised angle cosines with a 0.0001
	/// tolerance. When both angles are near right angles, so the four points are nearly cocircular,
	/// it breaks the tie with Z differences.
	/// </summary>
	public class EVIEModifiedDelaunay : EVIEBaseDelaunay
		{
		protected override bool InCircle ( T3DVector p1, T3DVector p2, T3DVector p3, T3DVector pp, double eps )
			{
			double x13 = p1.X - p3.X;
			double y13 = p1.Y - p3.Y;
			double x23 = p2.X - p3.X;
			double y23 = p2.Y - p3.Y;
			double x1p = p1.X - pp.X;
			double y1p = p1.Y - pp.Y;
			double x2p = p2.X - pp.X;
			double y2p = p2.Y - pp.Y;
			double costheta = x13 * x23 + y13 * y23;
			double cospfi = x2p * x1p + y1p * y2p;
			double cosThetaNorm, cosPhiNorm;					// check for close to co-linear

			// Dividing by the product of side lengths gives true cosines; a zero length, from
			// coincident points, gives a cosine of 0.
			double uu = Math.Sqrt ( ( x13 * x13 + y13 * y13 ) * ( x23 * x23 + y23 * y23 ) );

			if ( uu == 0.0 )
				cosThetaNorm = 0.0;

			else
				cosThetaNorm = costheta / uu;

			uu = Math.Sqrt ( ( x1p * x1p + y1p * y1p ) * ( x2p * x2p + y2p * y2p ) );

			if ( uu == 0.0 )
				cosPhiNorm = 0.0;

			else
				cosPhiNorm = cospfi / uu;

			// Treats slightly obtuse angles, down to a cosine of −0.0001, as non-obtuse before the
			// exact test below.
			if ( cosThetaNorm > -0.0001 && cosPhiNorm > -0.0001 )
				{
				if ( Math.Abs ( cosThetaNorm ) < 0.0001 && Math.Abs ( cosPhiNorm ) < 0.0001 )
					{
					// towards north or south pole where z determines the sense
					if ( Math.Abs ( pp.Z - p3.Z ) < Math.Abs ( p1.Z - p2.Z ) )
						{
						return true;
						}

					else
						{
						return false;
						}
					}

				else
					{
					return false;
					}
				}

			else if ( costheta < 0.0 && cospfi < 0.0 )
				{
				return true;
				}

			double ip = ( x13 * y23 - x23 * y13 ) * cospfi + ( x2p * y1p - x1p * y2p ) * costheta;
			return ip < 0.0;
			}
		}
	}
