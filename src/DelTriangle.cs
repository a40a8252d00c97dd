using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Xml;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;

namespace Galmevo.EVLibrary
{
	// ******************************************************************
	//    Represents a triangle in the delaunay triangulation
	//
	// ******************************************************************
	[XSerializable]
	public class DelTriangle : BaseTriangle, IComparable
	{
		// ***************************************************************
		//       Data
		protected DelPointsArray _Pts;        // The list of terrain points owning this triangle
		protected bool _SlopeValid, _IsThin;
		protected PlaneEquation _PlaneEq;
		protected T3DVector _CircumCentre;  // XY Coords of the circumcentre of the triangle
		protected double fMinZ, fMaxZ;

		// ***************************************************************
		//       Construction
		public DelTriangle()
		{
			// The plane starts at all zeros until CalcSlopeAndPlane runs.
			_PlaneEq.a = 0.0;
			_PlaneEq.b = 0.0;
			_PlaneEq.c = 0.0;
			_PlaneEq.d = 0.0;
		}

		// ***************************************************************
		//       Data properties

		/// <summary>
		/// Coordinates of the 3 vertices of this triangle.
		/// </summary>
		public IEnumerable<T3DVector> CoordsList
		{
			get
			{
				yield return _Pts.GetPt(v[1]);
				yield return _Pts.GetPt(v[2]);
				yield return _Pts.GetPt(v[3]);
			}
		}

		public T3DVector MidPt
		{
			get
			{
				T3DVector p1 = _Pts.GetPt(v[1]);
				T3DVector p2 = _Pts.GetPt(v[2]);
				T3DVector p3 = _Pts.GetPt(v[3]);
				// The centroid of the three vertices, including Z.
				return new T3DVector((p1.X + p2.X + p3.X) / 3, (p1.Y + p2.Y + p3.Y) / 3, (p1.Z + p2.Z + p3.Z) / 3);
			}
		}

		public bool SlopeValid
		{
			get
			{
				return GetSlopeValid();
			}
		}

		public T3DVector CircumCentre
		{
			get
			{
				return GetCircumCentre();
			}
		}

		public bool IsThin
		{
			get
			{
				return GetIsThin();
			}
		}

		public double MinZ
		{
			get
			{
				return GetMinZ();
			}
		}

		public double MaxZ
		{
			get
			{
				return GetMaxZ();
			}
		}

		public double Area
		{
			get
			{
				T3DVector p1 = _Pts.GetPt(v[1]);
				T3DVector p2 = _Pts.GetPt(v[2]);
				T3DVector p3 = _Pts.GetPt(v[3]);
				double dx12 = p2.X - p1.X;
				double dx23 = p3.X - p2.X;
				double dx13 = p3.X - p1.X;
				double dy12 = p2.Y - p1.Y;
				double dy23 = p3.Y - p2.Y;
				double dy13 = p3.Y - p1.Y;

				// Half the absolute plan cross product. For (0,0), (2,0), (0,3) the area is 3.
				return 0.5 * Math.Abs(dx12 * dy13 - dx13 * dy12);
			}
		}
		// ***************************************************************
		//       Methods

		public override void SetV(int i, int v1)
		{
			base.SetV(i, v1);
			_CalcsDone = false;
		}

		public void SetOwner(DelPointsArray owner)
		{
			_Pts = owner;
		}

		/// <summary>
		/// i is a vertex slot from 1 to 3.
		/// </summary>
		public Tagged3DVector GetP(int i)
		{
			return _Pts.GetPt(v[i]);
		}

		public void GetAllP(out Tagged3DVector p1, out Tagged3DVector p2, out Tagged3DVector p3)
		{
			p1 = _Pts.GetPt(v[1]);
			p2 = _Pts.GetPt(v[2]);
			p3 = _Pts.GetPt(v[3]);
		}

		public bool ContainsField(DelPointID field)
		{
			if (_Pts.GetPt(v[1]).FieldID == field) return true;
			if (_Pts.GetPt(v[2]).FieldID == field) return true;
			if (_Pts.GetPt(v[3]).FieldID == field) return true;
			return false;
		}

		public void GetPlaneEq(out double a1, out double b1, out double c1, out double d1)
		{
			if (!_CalcsDone) CalcSlopeAndPlane();
			a1 = _PlaneEq.a;
			b1 = _PlaneEq.b;
			c1 = _PlaneEq.c;
			d1 = _PlaneEq.d;
		}

		public virtual void GetWorldPlaneEq(out double a1, out double b1, out double c1, out double d1)
		{
			GetPlaneEq(out a1, out b1, out c1, out d1);
		}

		protected T3DVector GetCircumCentre() // XY value please
		{
			if (!_CalcsDone) CalcSlopeAndPlane();
			return _CircumCentre;
		}

		protected bool GetIsThin() // Triangle is a low aspect ratio triangle
		{
			if (!_CalcsDone) CalcSlopeAndPlane();
			return _IsThin;
		}

		internal double sqr(double a)
		{
			return a * a;
		}

		protected virtual void CalcTriProperties() // XY values, please
		{
			T3DVector P1 = _Pts.GetPt(v[1]);
			T3DVector P2 = _Pts.GetPt(v[2]);
			T3DVector P3 = _Pts.GetPt(v[3]);

			double Dx12 = P2.X - P1.X;
			double Dx23 = P3.X - P2.X;
			double Dx13 = P3.X - P1.X;
			double Dy12 = P2.Y - P1.Y;
			double Dy23 = P3.Y - P2.Y;
			double Dy13 = P3.Y - P1.Y;

			double A = Math.Sqrt(sqr(Dx12) + sqr(Dy12));
			double B = Math.Sqrt(sqr(Dx23) + sqr(Dy23));
			double C = Math.Sqrt(sqr(Dx13) + sqr(Dy13));
			double Det = (B + C - A) * (C + A - B) * (A + B - C);

			_IsThin = Det < 0.1 * A * B * C;

			double iS = A + B + C;
			double iDiam = A * B * C / Math.Sqrt(iS * Det);
			double iDepth = Math.Sqrt(Det / iS) / 2.0;
			double iArea = iDepth * iS / 2.0;
		}

		protected bool GetSlopeValid()
		{
			if (!_CalcsDone) CalcSlopeAndPlane();
			return _SlopeValid;
		}

		public bool IsWithin(T3DVector pt)
		{
			T3DVector p1 = _Pts.GetPt(v[1]);
			T3DVector p2 = _Pts.GetPt(v[2]);
			T3DVector p3 = _Pts.GetPt(v[3]);

			// Each term is a plan cross product for one edge. All three must be below the
			// tolerance, so the test depends on the vertex winding order, and points on an edge
			// count as inside within that tolerance.
			return ((p1.Y - pt.Y) * (p2.X - pt.X) - (p1.X - pt.X) * (p2.Y - pt.Y) < EVDelStruct.ISWITHIN_TOLERANCE) &&
			    ((p2.Y - pt.Y) * (p3.X - pt.X) - (p2.X - pt.X) * (p3.Y - pt.Y) < EVDelStruct.ISWITHIN_TOLERANCE) &&
			    ((p3.Y - pt.Y) * (p1.X - pt.X) - (p3.X - pt.X) * (p1.Y - pt.Y) < EVDelStruct.ISWITHIN_TOLERANCE);
		}
		public double VecIntercept(PolarVector Vec, T3DVector IntP, out bool IntOK)
		{
			IntOK = true;

			if (!_CalcsDone) CalcSlopeAndPlane();


			double nInterceptToVecLength;
			// The plane is stored as a*x + b*y + c*z = d, and (a,b,c) is its normal.
			double denominator = _PlaneEq.a * Vec.a + _PlaneEq.b * Vec.b + _PlaneEq.c * Vec.c; //if the result is 0, then the vector is parallel to the Pt1-Pt2-Pt3 plane

			if ((!_SlopeValid) || (Math.Abs(denominator) < EVDelStruct.DEL_SMALL_DIVISOR))
			{
				IntOK = false;
				return 0;
			}

			// This is the multiple of (Vec.a, Vec.b, Vec.c) from StartPt to the plane, and it is
			// negative when the plane lies behind the start. IntP is only written when IntOK is
			// true.
			nInterceptToVecLength = (_PlaneEq.d - _PlaneEq.a * Vec.StartPt.X - _PlaneEq.b * Vec.StartPt.Y - _PlaneEq.c * Vec.StartPt.Z) / denominator;
			IntP.AssignValues(Vec.StartPt.X + Vec.a * nInterceptToVecLength, Vec.StartPt.Y + Vec.b * nInterceptToVecLength, Vec.StartPt.Z + Vec.c * nInterceptToVecLength);
			return nInterceptToVecLength;
		}

		public bool IsVecInterceptWithin(PolarVector Vec)
		{
			bool Int_OK;
			T3DVector Int_Pt = new T3DVector();
			VecIntercept(Vec, Int_Pt, out Int_OK);

			return Int_OK && IsWithin(Int_Pt);
		}
		public bool IsVecInterceptWithinPos(PolarVector Vec)
		{
			bool Int_OK;
			T3DVector Int_Pt = new T3DVector();
			double Int_Length;

			Int_Length = VecIntercept(Vec, Int_Pt, out Int_OK);

			// Only intercepts ahead of the vector's start point are accepted.
			return Int_OK && (Int_Length > 0.0) && IsWithin(Int_Pt);
		}

		public double PlaneBearing(PolarVector Vec) // XY in vec
		{
			if (!_CalcsDone) CalcSlopeAndPlane();
			// -99 is returned as a marker when the vector is nearly parallel to the plane normal.
			if ((Math.Abs(Vec.c * _PlaneEq.a - Vec.a * _PlaneEq.c) < 0.001) && (Math.Abs(Vec.b * _PlaneEq.c - Vec.c * _PlaneEq.b) < 0.001)) return -99.0;

			return Math.Atan2(Vec.b * _PlaneEq.c - Vec.c * _PlaneEq.b, Vec.c * _PlaneEq.a - Vec.a * _PlaneEq.c); // XY coordinates returned in Picture.NextEdge (unless the vector is parallel to the triangle)
		}
		internal bool OnEdgeP(T3DVector p, T3DVector p1, T3DVector p2)
		{
			// The 0.1 tolerance applies to a cross product, not to a distance, so the allowed
			// offset shrinks as the edge gets longer.
			return (Math.Abs((p.X - p1.X) * (p2.Y - p1.Y) - (p.Y - p1.Y) * (p2.X - p1.X)) < 0.1);  // XY
		}
		internal bool FindOnEdge(PolarVector Vec, ref int NextEdge) // XY Values
		{
			if (OnEdgeP(Vec.StartPt, _Pts.GetPt(v[1]), _Pts.GetPt(v[2])))
				NextEdge = 1;
			else if (OnEdgeP(Vec.StartPt, _Pts.GetPt(v[2]), _Pts.GetPt(v[3])))
				NextEdge = 2;
			else if (OnEdgeP(Vec.StartPt, _Pts.GetPt(v[3]), _Pts.GetPt(v[1])))
				NextEdge = 3;
			else
				NextEdge = 0;

			return NextEdge != 0;
		}

		public int FindNextEdge(PolarVector Vec, int InEdge, T3DVector Pt, out bool OnVertex)
		{
			int NextEdge;
			bool NoInt;
			// Edge i runs from v[i] to v[Inc3[i]]. When entering across InEdge, only the other two
			// edges are tried, so the path never turns back.
			if (InEdge == 0)
			{
				if (EVDelStruct.BrgBetween(Vec, _Pts.GetPt(v[2]), _Pts.GetPt(v[1]))) NextEdge = 1;
				else if (EVDelStruct.BrgBetween(Vec, _Pts.GetPt(v[3]), _Pts.GetPt(v[2]))) NextEdge = 2;
				else if (EVDelStruct.BrgBetween(Vec, _Pts.GetPt(v[1]), _Pts.GetPt(v[3]))) NextEdge = 3; else NextEdge = 0;
			}
			else
			{
				if (EVDelStruct.BrgBetween(Vec, _Pts.GetPt(v[EVDelStruct.Dec3[InEdge]]), _Pts.GetPt(v[EVDelStruct.Inc3[InEdge]]))) NextEdge = EVDelStruct.Inc3[InEdge];
				else if (EVDelStruct.BrgBetween(Vec, _Pts.GetPt(v[InEdge]), _Pts.GetPt(v[EVDelStruct.Dec3[InEdge]]))) NextEdge = EVDelStruct.Dec3[InEdge];
				else NextEdge = 0;
			}
			OnVertex = false;
			if (NextEdge > 0)
			{
				// Can NextEdge actually be a way out across a vertex
				EVDelStruct.LineIntercept(Vec, _Pts.GetPt(v[NextEdge]), _Pts.GetPt(v[EVDelStruct.Inc3[NextEdge]]), Pt, out NoInt, out OnVertex);

				if (NoInt) NextEdge = 0;
			}
			else
				if (FindOnEdge(Vec, ref NextEdge)) // XY's
				Pt.AssignValues(Vec.StartPt.X, Vec.StartPt.Y, Vec.StartPt.Z);
			return NextEdge;
		}
		protected virtual bool IntCheck2(T3DVector p1, T3DVector p2, double Level, out T3DVector p)
		{
			// Returns p, an intermediate point between p1&p2 interpolated to level Level.
			// p is nil.  If not further used in the process and level is less than either
			// p1 or p2.

			double M;
			double Det = _PlaneEq.d - _PlaneEq.c * Level - _PlaneEq.a * p1.X - _PlaneEq.b * p1.Y;
			double Det2 = _PlaneEq.a * (p2.X - p1.X) + _PlaneEq.b * (p2.Y - p1.Y);
			bool bOK = false;

			if (Det > 0)
				bOK = (Det2 > 0.0 && Det < Det2);
			else
				bOK = (Det2 < 0.0 && Det > Det2);

			if (bOK)
			{
				M = Det / Det2;
				p = new T3DVector(p1.X + M * (p2.X - p1.X), p1.Y + M * (p2.Y - p1.Y), p1.Z + M * (p2.Z - p1.Z));
			}
			else
				p = null;

			return bOK;
		}

		/// <summary>
		/// Checks whether the line between the two given points intersects with he triangle
		/// </summary>
		/// <param name="p1"></param>
		/// <param name="p2"></param>
		/// <param name="Level"></param>
		/// <param name="p">The point of intersection if the line between p1 and p2 intersect the triangle surface</param>
		/// <returns></returns>
		protected virtual bool IntCheck(T3DVector p1, T3DVector p2, double Level, out T3DVector p)
		{
			p = null;

			// Returns p, an intermediate point between p1&p2 interpolated to level Level.
			// p is nil.  If not further used in the process and level is less than either
			// p1 or p2.

			if (Level < Math.Min(p1.Z, p2.Z) || Level > Math.Max(p1.Z, p2.Z))
				return false;

			// An edge lying wholly at the contour level is not reported as a crossing, so the same
			// contour is not traced along the edge.
			if (Level == p1.Z && Level == p2.Z)
				return false; //does not intersect

			double Det2 = _PlaneEq.a * (p2.X - p1.X) + _PlaneEq.b * (p2.Y - p1.Y);
			if (Math.Abs(Det2) < 0.000001)
				return false; //parallel lines

			// Linear interpolation along the edge. For Z values 10 and 20 and a level of 12, t =
			// 0.2.
			double t = (Level - p1.Z) / (p2.Z - p1.Z);
			p = p1 + t * (p2 - p1);

			return true;
		}

		public virtual bool NextTriContourIntercept(double Level, out T3DVector IntPt, ref int Side)
		{
			// From a triangle as defined by parent or previous triangle intercept,
			// determine in which next edge of the triangle, the intercepting contour will
			// be exited, and where it occurs.  Returns 'True' if an exit edge was found.
			// Don't go back to where we came from.
			IntPt = null;
			bool Int_OK;
			if (!_CalcsDone) CalcSlopeAndPlane();
			// Side 0 means there is no entry edge. Otherwise Side is the entry edge, and on a true
			// result it is replaced by the exit edge.
			if (Side == 0)
			{
				// No from edge, pick first one.
				Int_OK = IntCheck(_Pts.GetPt(v[1]), _Pts.GetPt(v[2]), Level, out IntPt);
				if (Int_OK) Side = 1;
				else
				{
					Int_OK = IntCheck(_Pts.GetPt(v[2]), _Pts.GetPt(v[3]), Level, out IntPt);
					if (Int_OK) Side = 2;
					else
					{
						Int_OK = IntCheck(_Pts.GetPt(v[3]), _Pts.GetPt(v[1]), Level, out IntPt);
						if (Int_OK) Side = 3;
						else return false; // none found
					}
				}
			}
			else
			{
				// An edge was provided from before.
				Int_OK = IntCheck(_Pts.GetPt(v[EVDelStruct.Inc3[Side]]), _Pts.GetPt(v[EVDelStruct.Dec3[Side]]), Level, out IntPt);
				if (Int_OK) Side = EVDelStruct.Inc3[Side];
				else
				{
					Int_OK = IntCheck(_Pts.GetPt(v[EVDelStruct.Dec3[Side]]), _Pts.GetPt(v[Side]), Level, out IntPt);
					if (Int_OK) Side = EVDelStruct.Dec3[Side];
					else return false;
				}
			}
			return true;
		}

		public virtual bool TriContourIntercept(double Level, out T3DVector IntPt1, out T3DVector IntPt2)
		{
			// Determine contree triangle contour intercepts.  Returns 'True' if a triangle
			// edge intercept was found, but doesn't indicate which sides were intercepted - in fact
			// it may check the same one twice if there are two value crossings.

			IntPt1 = null;
			IntPt2 = null;
			if (!_CalcsDone) CalcSlopeAndPlane();

			// True is returned only when two crossings are found. A contour through a vertex can
			// match two edges at the same point.
			T3DVector P;
			if (IntCheck(_Pts.GetPt(v[1]), _Pts.GetPt(v[2]), Level, out P))
				IntPt1 = P;

			if (IntCheck(_Pts.GetPt(v[2]), _Pts.GetPt(v[3]), Level, out P))
			{
				if (IntPt1 == null)
					IntPt1 = P;
				else
				{
					IntPt2 = P;
					return true;
				}
			}
			if (IntCheck(_Pts.GetPt(v[3]), _Pts.GetPt(v[1]), Level, out P))
			{
				if (IntPt1 == null)
					return false;

				IntPt2 = P;
				return true;
			}

			return false;
		}

		protected double GetMinZ()
		{
			if (!_CalcsDone) CalcSlopeAndPlane();
			return fMinZ;
		}

		protected double GetMaxZ()
		{
			if (!_CalcsDone) CalcSlopeAndPlane();
			return fMaxZ;
		}

		protected double CalcMinZ()
		{
			T3DVector p1 = _Pts.GetPt(v[1]);
			T3DVector p2 = _Pts.GetPt(v[2]);
			T3DVector p3 = _Pts.GetPt(v[3]);
			if (p1.Z < p2.Z)
				if (p1.Z < p3.Z) return p1.Z; else return p3.Z;
			else
				if (p2.Z < p3.Z) return p2.Z; else return p3.Z;
		}

		protected double CalcMaxZ()
		{
			T3DVector p1 = _Pts.GetPt(v[1]);
			T3DVector p2 = _Pts.GetPt(v[2]);
			T3DVector p3 = _Pts.GetPt(v[3]);
			if (p1.Z > p2.Z)
				if (p1.Z > p3.Z) return p1.Z; else return p3.Z;
			else
				if (p2.Z > p3.Z) return p2.Z; else return p3.Z;
		}

		public double CalcVolume(double ARef)
		{
			if (!IsValid()) return 0;

			return CalcVolume(_Pts.GetPt(v[1]), _Pts.GetPt(v[2]), _Pts.GetPt(v[3]), ARef);
		}

		public static double CalcVolume(T3DVector p1, T3DVector p2, T3DVector p3, double aRef)
		{
			// Calculate volume of triangle (always > 0)
			return Math.Abs((p2.X - p1.X) * (p3.Y - p1.Y) - (p3.X - p1.X) * (p2.Y - p1.Y)) * (p1.Z + p2.Z + p3.Z - 3 * aRef) / 6;
		}
		static T3DVector FindTriSideIntercept(T3DVector p1, T3DVector p2, double yval)
		{
			// Calculate the X,Z coords of a Triangle Side Intercept
			if (Math.Abs(p2.Y - p1.Y) < 0.000001)
				return new T3DVector(p1);

			// The fraction runs from p1 at 0 to p2 at 1. For p1.Y 0, p2.Y 10 and yval 4 it is 0.4.
			return T3DVector.FindIntermediate(p1, p2, (yval - p1.Y) / (p2.Y - p1.Y));
		}

		public double CalcVolumeAboveY(double aRef, double yCutoff)
		{
			if (!IsValid()) return 0;

			return CalcVolumeAboveY(_Pts.GetPt(v[1]), _Pts.GetPt(v[2]), _Pts.GetPt(v[3]), aRef, yCutoff);
		}
		public static double CalcVolumeAboveY(T3DVector p1, T3DVector p2, T3DVector p3, double aRef, double yCutoff)
		{
			// Calculate volume of triangle above Y = yCutoff (always > 0)

			// Count up the number of interecpts below yCutoff
			int numBelow = 0;
			// Vertices lying exactly on yCutoff are not counted as below.
			if (p1.Y < yCutoff) numBelow++;
			if (p2.Y < yCutoff) numBelow++;
			if (p3.Y < yCutoff) numBelow++;

			switch (numBelow)
			{
				case 0:
					return CalcVolume(p1, p2, p3, aRef);
				// With one vertex below the cut, the small corner triangle at that vertex is cut
				// off the full volume. Its other two corners lie where its edges cross yCutoff.
				case 1:
					{
						T3DVector p12, p13;
						// Two truncts intecpts 

						if (p1.Y < yCutoff)		//XY of triangle
						{
							p12 = FindTriSideIntercept(p1, p2, yCutoff); 
							p13 = FindTriSideIntercept(p1, p3, yCutoff);
							return CalcVolume(p1, p2, p3, aRef) - CalcVolume(p1, p12, p13, aRef);
						}
						else if (p2.Y < yCutoff)
						{
							p12 = FindTriSideIntercept(p2, p3, yCutoff);
							p13 = FindTriSideIntercept(p2, p1, yCutoff);
							return CalcVolume(p1, p2, p3, aRef) - CalcVolume(p2, p12, p13, aRef);
						}
						else
						{
							p12 = FindTriSideIntercept(p3, p1, yCutoff);
							p13 = FindTriSideIntercept(p3, p2, yCutoff);
							return CalcVolume(p1, p2, p3, aRef) - CalcVolume(p3, p12, p13, aRef);
						}
					}
				// With two vertices below the cut, only the corner triangle at the remaining
				// vertex lies above it.
				case 2:
					{
						T3DVector p12, p13;
						if (p1.Y >= yCutoff)
						{
							p12 = FindTriSideIntercept(p1, p2, yCutoff);
							p13 = FindTriSideIntercept(p1, p3, yCutoff);
							return CalcVolume(p1, p12, p13, aRef);
						}
						else if (p2.Y >= yCutoff)
						{
							p12 = FindTriSideIntercept(p2, p3, yCutoff);
							p13 = FindTriSideIntercept(p2, p1, yCutoff);
							return CalcVolume(p2, p12, p13, aRef);
						}
						else
						{
							p12 = FindTriSideIntercept(p3, p1, yCutoff);
							p13 = FindTriSideIntercept(p3, p2, yCutoff);
							return CalcVolume(p3, p12, p13, aRef);
						}
					}
				case 3:
				default:
					return 0;
			}
		}


		public bool CalcElevation(T3DVector APt)
		{

			if (!_CalcsDone) CalcSlopeAndPlane();
			//Calculate the XY triangle slope
			if (_SlopeValid)
			{
				// A plane with c near zero is almost vertical, so it gives no single height. APt
				// is then left unchanged.
				if (_PlaneEq.c != 0 && Math.Abs(_PlaneEq.c) > 0.0001)
				{
					APt.Z = (_PlaneEq.d - _PlaneEq.a * APt.X - _PlaneEq.b * APt.Y) / _PlaneEq.c;
					return true;
				}
			}
			return false;
		}
		public void CalcElevationSuper(T3DVector APt)
		{
			if (!_CalcsDone) CalcSlopeAndPlane();
			// For a triangle that fails IsValid(), the plane is recomputed directly and overwrites
			// the cached _PlaneEq. APt.Z is unchanged if the slope cannot be found.
			if (!IsValid())
			{
				bool SlopeOK;
				T3DVector P1 = _Pts.GetPt(v[1]);
				T3DVector P2 = _Pts.GetPt(v[2]);
				T3DVector P3 = _Pts.GetPt(v[3]);

				EVDelStruct.DoCalcSlopeAndPlane(P1.X,P1.Y,P1.Z,P2.X,P2.Y,P2.Z,P3.X,P3.Y,P3.Z,out SlopeOK,out _PlaneEq);

				if (SlopeOK)
				{
					if (_PlaneEq.c != 0)
						APt.Z = (_PlaneEq.d - _PlaneEq.a * APt.X - _PlaneEq.b * APt.Y) / _PlaneEq.c;
				}
			}
			else
			{
				if (_PlaneEq.c != 0)
					APt.Z = (_PlaneEq.d - _PlaneEq.a * APt.X - _PlaneEq.b * APt.Y) / _PlaneEq.c;
			}
		}

		/// <summary>
		/// Computes and caches the plane, Z range, thin flag and circumcentre, then sets
		/// _CalcsDone. Every cached getter calls this first when _CalcsDone is false, and SetV
		/// clears the flag, so changing a vertex index forces a recalculation. When IsValid()
		/// fails, fMinZ and fMaxZ keep their earlier values and only _SlopeValid is cleared.
		/// </summary>
		protected virtual void CalcSlopeAndPlane()
		{
			T3DVector p1 = _Pts.GetPt(v[1]);
			T3DVector p2 = _Pts.GetPt(v[2]);
			T3DVector p3 = _Pts.GetPt(v[3]);

			// Calculate parameters for PlaneBearing etc (used by database trimming procedures)
			if (IsValid())
			{
				EVDelStruct.DoCalcSlopeAndPlane(p1.X, p1.Y, p1.Z, p2.X, p2.Y, p2.Z, p3.X, p3.Y, p3.Z, out _SlopeValid, out _PlaneEq);
				fMinZ = CalcMinZ();
				fMaxZ = CalcMaxZ();
			}
			else
				_SlopeValid = false;

			// Calculate on the XY plane
			double Dx12 = p2.X - p1.X;
			double Dx23 = p3.X - p2.X;
			double Dx13 = p3.X - p1.X;
			double Dy12 = p2.Y - p1.Y;
			double Dy23 = p3.Y - p2.Y;
			double Dy13 = p3.Y - p1.Y;

			double A = Math.Sqrt(sqr(Dx12) + sqr(Dy12));
			double B = Math.Sqrt(sqr(Dx23) + sqr(Dy23));
			double C = Math.Sqrt(sqr(Dx13) + sqr(Dy13));
			// By Heron's formula, (A+B+C)*Det equals 16*area squared, so Det only approaches zero
			// as the plan triangle collapses. For a 3-4-5 triangle Det = 6*4*2 = 48.
			double Det = (B + C - A) * (C + A - B) * (A + B - C);

			// A triangle is thin when Det falls below a tenth of A*B*C. For the 3-4-5 triangle the
			// threshold is 0.1*60 = 6, which is less than 48, so it is not thin. An equilateral
			// triangle gives Det = A*B*C, the largest possible ratio.
			_IsThin = Det < 0.1 * A * B * C;

			// Twice the signed plan area. It is zero when the three vertices are collinear in XY.
			double DEN = 2 * (Dx12 * Dy13 - Dx13 * Dy12);

			// A collinear or near-collinear triangle has no finite circumcentre, so the centroid
			// is used instead.
			if (Math.Abs(DEN) < EVDelStruct.DEL_SMALL_DIVISOR)
				_CircumCentre = new T3DVector((p1.X + p2.X + p3.X) / 3, (p1.Y + p2.Y + p3.Y) / 3, (p1.Z + p2.Z + p3.Z) / 3);
			else
			{
				// This is the plan circumcentre, equidistant in XY from all three vertices. Its Z
				// is only the mean vertex height.
				_CircumCentre = new T3DVector(
					((Dx12 * (p2.X + p1.X) + Dy12 * (p2.Y + p1.Y)) * Dy13 - (Dx13 * (p3.X + p1.X) + Dy13 * (p3.Y + p1.Y)) * Dy12) / DEN,
					((Dx13 * (p3.X + p1.X) + Dy13 * (p3.Y + p1.Y)) * Dx12 - (Dx12 * (p2.X + p1.X) + Dy12 * (p2.Y + p1.Y)) * Dx13) / DEN,
					(p1.Z + p2.Z + p3.Z) / 3);

			}
			_CalcsDone = true;
		}

		public void CalcBarycentricCoords(T3DVector p, out double w1, out double w2, out double w3)
		{
			// Determines the barycentric coordinates of the given point p, with respect to D.vertices
			// returns [WEIGHTS=WTS3D, 'TRI_WEIGHT']
			// (i.e. returns 3 weights W1, W2, W3 such that W1*P1 + W2*P2 + W3*P3 = P)
			// Taken from Akenine-Moller, Haines - Real Time Rendering
			T3DVector p1 = _Pts.GetPt(v[1]);
			T3DVector p2 = _Pts.GetPt(v[2]);
			T3DVector p3 = _Pts.GetPt(v[3]);

			// This is twice the signed plan area, and it is zero for a collinear triangle. The
			// three weights sum to 1.
			double Denominator = ((p2.X - p1.X) * (p3.Y - p1.Y) - (p3.X - p1.X) * (p2.Y - p1.Y));

			w1 = ((p2.X - p.X) * (p3.Y - p.Y) - (p3.X - p.X) * (p2.Y - p.Y)) / Denominator;
			w2 = ((p3.X - p.X) * (p1.Y - p.Y) - (p1.X - p.X) * (p3.Y - p.Y)) / Denominator;
			w3 = ((p1.X - p.X) * (p2.Y - p.Y) - (p2.X - p.X) * (p1.Y - p.Y)) / Denominator;
		}

		/// <summary>
		/// The result depends on the cached MinZ and MaxZ.
		/// </summary>
		public virtual int IsContourWithin(double CVal)
		{
			// Returns 0 if C is within triangle.
			// Returns +1 if C is too High to intercept triangle
			// Returns -1 if C is too low to intercept triangle

			if (CVal > MaxZ) return 1;
			if (CVal < MinZ) return -1;
			return 0;
		}
		#region Serialization overriders
		public override void ReadXml(XmlReader reader)
		{
			XmlExtendedReader extReader = reader as XmlExtendedReader;

			base.ReadXml(reader);
		}


		public override void WriteXml(XmlWriter writer)
		{
			XmlExtendedWriter extWriter = writer as XmlExtendedWriter;

			base.WriteXml(writer);
		}
		#endregion

		#region UndoManger overrides support

		public override object Clone()
		{
			DelTriangle tri = new DelTriangle();
			tri.AssignData(this);
			return tri;
		}

		public override void AssignData(object anObj, AssignDataType assignType = AssignDataType.ADT_ALLDATA)
		{
			DelTriangle otherTri = anObj as DelTriangle;
			if (otherTri == null)
				throw new ArgumentException("Attempted AssignData from non DelTriangle object");

			base.AssignData(anObj, assignType);

			// The cached values are copied along with _CalcsDone, so the copy needs no
			// recalculation until a vertex is changed.
			_Pts = otherTri._Pts;
			_CalcsDone = otherTri._CalcsDone;
			_SlopeValid = otherTri._SlopeValid;
			_IsThin = otherTri._IsThin;
			_PlaneEq = otherTri._PlaneEq;
			_CircumCentre = otherTri._CircumCentre;
			fMinZ = otherTri.fMinZ;
			fMaxZ = otherTri.fMaxZ;
		}
		#endregion

		#region IComparable Members

		public int CompareTo(object obj)
		{
			if (!(obj is DelTriangle))
				throw (new Exception("Cannot compare with non-DelTriangle object"));

			DelTriangle Tri = obj as DelTriangle;

			// Triangles sort ascending by lowest vertex height, and an equal MinZ compares as
			// equal.
			double dz = Tri.MinZ - MinZ;
			if (dz > 0)
				return -1;
			else if (dz == 0)
				return 0;
			return 1;
		}

		#endregion
	}
}
