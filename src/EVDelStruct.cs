/*
 * Static geometry helpers for triangles and points: tests on point sets in plan (convexity of a
 * quadrilateral, whether a diagonal should be swapped, near-cocircularity, whether a ray's
 * direction falls between two points), ray and line crossing through CalcT, bearings from an x/y
 * pair, a plane through three points, points inserted along a segment, 1-based cyclic index
 * stepping, and a sort of doubles by index. The point tests read only X and Y. The sort keeps its
 * working arrays in static fields that SortRealByIndex sets before it calls SelectionSort or
 * Q_Sort.
 */
using System;
using System.Collections.Generic;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    public static class EVDelStruct
    {
        public static string stTrilocFailed = "TriLoc failed";
        public static double DEL_SMALL_DIVISOR = 1e-3;
        public static double VECHORIZ = Math.PI / 2;
        /// <summary>
        /// Cyclic successor table for corners numbered 1 to 3: Inc3[1]=2, Inc3[2]=3, Inc3[3]=1,
        /// while slot 0 is not a corner and lets a corner number index the array directly.
        /// </summary>
        public static int[] Inc3 = { 0, 2, 3, 1 };
        /// <summary>
        /// Predecessor counterpart of Inc3: Dec3[1]=3, Dec3[2]=1, Dec3[3]=2.
        /// </summary>
        public static int[] Dec3 = { 0, 3, 1, 2 };
        /// <summary>
        /// Default step length used by the two-argument MoveAlong.
        /// </summary>
        static double dither = 0.01;
        public static double ISWITHIN_TOLERANCE = 0.001;
        public static double LINEINTERCEPT_TOLERANCE = 0.005;
        public static double ISPOINTINSIDE_TOLERANCE = 0.00001;
        public static double TRILOC_TOLERANCE = 0.01;
        public static double CONSTRAINT_TOLERANCE = 0.01;
        /// <summary>
        /// Shifts p in place by dither times V's a, b, c components; the step is 0.01 units only
        /// when those components form a unit vector.
        /// </summary>
        public static void MoveAlong(T3DVector p, PolarVector V)
        {
            p.X += dither * V.a;
            p.Y += dither * V.b;
            p.Z += dither * V.c;
        }
        public static void MoveAlong(T3DVector p, PolarVector V, double distance)
        {
            p.X += distance * V.a;
            p.Y += distance * V.b;
            p.Z += distance * V.c;
        }
        /// <summary>
        /// Cofactor expansion along the first row of the matrix with rows (a,b,c), (d,e,f),
        /// (g,h,i).
        /// </summary>
        internal static double Det3x3(double a, double b, double c, double d, double e, double f, double g, double h, double i)
        {
            return a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
        }
        /// <summary>
        /// Returns the bearing of (x,y) measured clockwise from the +Y axis, in [0, 2π): (1,1)
        /// gives π/4 and (1,0) gives π/2, while (-1,1) gives atan(-1)=-π/4, then π-π/4=3π/4, then
        /// π/2-3π/4=-π/4, wrapped to 7π/4.
        /// </summary>
        public static double CalcBrg(double x, double y, out bool err)
        {
            double temp;
            err = false;
            // An |x| under 0.001 is treated as lying on the Y axis, giving exactly 0 or π; if |y|
            // is also under 0.001 there is no direction, so err is set and 0 returned.
            if (Math.Abs(x) < 0.001)
            {
                if (Math.Abs(y) < 0.001)
                {
                    err = true;
                    return 0.0;
                }
                else
                {
                    if (y > 0.0)
                        return 0.0;
                    else
                        return Math.PI;
                }
            }
            else
            {
                temp = Math.Atan(y / x);
                // Atan only covers (-π/2, π/2), so a negative x adds π to reach the left
                // half-plane before the angle is turned from counterclockwise-from-X into
                // clockwise-from-Y.
                if (x < 0.0)
                    temp = Math.PI + temp;
                temp = Math.PI / 2 - temp;
                if (temp < 0.0)
                    temp = 2 * Math.PI + temp;
                return temp;
            }
        }
        public static double Sqr(double a)
        {
            return a * a;
        }
        /// <summary>
        /// Casts a ray from p at bearing brg with VECHORIZ as the second angle and length 1, and
        /// returns CalcT's parameter for where it meets the line through p1 and p2; a parallel line
        /// returns 0 because the NoInt flag is discarded here.
        /// </summary>
        internal static double DistToInt(double brg, T3DVector p, T3DVector p1, T3DVector p2)
        {
            bool noint;
            double t;
            PolarVector Vec = new PolarVector();
            Vec.AssignStart(p);
            Vec.AssignFromAngles(brg, VECHORIZ, 1.0);
            return CalcT(Vec, p1, p2, out t, out noint);
        }
        /// <summary>
        /// Writes the crossing into the caller's PInt, which must be non-null; for parallel lines t
        /// is 0, so PInt equals the ray start. OnVertex is set when the point lies within
        /// LINEINTERCEPT_TOLERANCE in plan of either end.
        /// </summary>
        public static void LineIntercept(PolarVector Vec, T3DVector p1, T3DVector p2, T3DVector PInt,
                           out bool NoInt, out bool OnVertex)
        {
            double t;
            t = CalcT(Vec, p1, p2, out t, out NoInt);
            PInt.X = Vec.StartPt.X + Vec.a * t;
            PInt.Y = Vec.StartPt.Y + Vec.b * t;
            PInt.Z = Vec.StartPt.Z + Vec.c * t;
            OnVertex = EVGeometricAlgor.Distance2D(PInt, p1) < LINEINTERCEPT_TOLERANCE || EVGeometricAlgor.Distance2D(PInt, p2) < LINEINTERCEPT_TOLERANCE;
        }
        /// <summary>
        /// Solves StartPt + t·(a,b) for the crossing with the infinite line through p1 and p2 in
        /// XY; t may be negative and the point may lie outside the segment, since neither is
        /// checked. Example: start (0,0), (a,b)=(1,0), p1 (2,-1), p2 (2,1) takes the vertical
        /// branch, so t = (2-0)/1 = 2.
        /// </summary>
        public static double CalcT(PolarVector Vec, T3DVector p1, T3DVector p2,
                              out double t, out bool NoInt)
        {
            NoInt = false;
            if (Math.Abs(p2.X - p1.X) < 1e-6)
            {
                if (Math.Abs(Vec.a) < 1e-6)
                {
                    t = 0.0;
                    NoInt = true;
                }
                else
                    t = (p1.X - Vec.StartPt.X) / Vec.a;
            }
            else
            {
                // Comes from start.Y + t·b - p1.Y = m·(start.X + t·a - p1.X); the ray is parallel
                // when b - m·a is about zero.
                double m = (p2.Y - p1.Y) / (p2.X - p1.X);
                if (Math.Abs(Vec.b - m * Vec.a) < 1e-6)
                {
                    t = 0.0;
                    NoInt = true;
                }
                else
                    t = (m * (Vec.StartPt.X - p1.X) - (Vec.StartPt.Y - p1.Y)) / (Vec.b - m * Vec.a);
            }
            return t;
        }
        /// <summary>
        /// Inclusive range test on X in either order of p1 and p2, switching to Y only when all
        /// three X values are exactly equal; it does not check that p lies on the line.
        /// </summary>
        internal static bool LiesBetween(T3DVector p, T3DVector p1, T3DVector p2)
        {
            if (p.X == p1.X && p.X == p2.X)
                return p.Y >= p1.Y && p.Y <= p2.Y ||
                       p.Y >= p2.Y && p.Y <= p1.Y;
            else
                return p.X >= p1.X && p.X <= p2.X ||
                       p.X >= p2.X && p.X <= p1.X;
        }


        private static T3DTransform GetLocationTransformer(double NormalBearing, double NormalAngle)
        {
            // A zero normal angle yields null instead of a transform; otherwise the Z rotation is
            // applied before the X rotation, and ReadyToUse is called before the transform is
            // returned.
            if (NormalAngle == 0)
                return null;

            T3DTransform result = new T3DTransform();
            result.RotateAboutZ(NormalBearing);
            result.RotateAboutX(NormalAngle);
            result.ReadyToUse();
            return result;
        }


        /// <summary>
        /// Loads (a1,a2,a3) into a PolarVector and reads back its vertical and horizontal angles.
        /// </summary>
        public static void GetBearingsFromNormal(double a1, double a2, double a3,
            out double aAngle1, out double aBearing1)
        {
            PolarVector Vec = new PolarVector();
            Vec.AssignValues(a1, a2, a3);
            aAngle1 = Vec.VertAngle();
            aBearing1 = Vec.HorzAngle();
        }
        /// <summary>
        /// Appends points at Interval, 2·Interval and so on from StartP, strictly inside the
        /// segment, each tagged DelPointID.Random; neither end is added. Length 10 with interval 3
        /// adds 3, 6 and 9, but length 9 adds only 3 and 6. Null arguments or a non-positive
        /// interval leave ACol unchanged.
        /// </summary>
        public static void CreatePointsAlongLine(T3DVector StartP, T3DVector EndP, List<T3DVector> ACol, double Interval)
        {
            double curDist;
            PolarVector Vec;

            if ((StartP == null) || (EndP == null) || (ACol == null))
                return;
            if (Interval <= 0)
                return;

            Vec = new PolarVector();
            Vec.AssignStart(StartP);
            Vec.AssignEnd(EndP);
            // first the needed added points
            curDist = Interval;
            do
            {
                // The do loop runs its body once even when Interval already reaches the length, so
                // this check keeps a point past the end from being added.
                if (curDist < Vec.Length)
                {
                    Tagged3DVector AddP = new Tagged3DVector();
                    AddP.AssignValues(
                        StartP.X + Vec.a * curDist,
                        StartP.Y + Vec.b * curDist,
                        StartP.Z + Vec.c * curDist,
                        DelPointID.Random);
                    ACol.Add(AddP);
                }
                curDist += Interval;
            } while (curDist < Vec.Length);     // using < skips the last point if == Length
        }
        /// <summary>
        /// Steps a 1-based index cyclically through 1..Count, so IncN(4,4)=1 and DecN(1,4)=4.
        /// </summary>
        public static int IncN(int n, int Count)
        {
            if (n != Count)
                return n + 1;
            else
                return 1;
        }
        public static int DecN(int n, int Count)
        {
            if (n != 1)
                return n - 1;
            else
                return Count;
        }
        /// <summary>
        /// Checks in XY that each run of three consecutive corners of p1-p2-p3-p4 turns
        /// counterclockwise or runs straight; on the first clockwise turn w names its middle corner
        /// and false is returned. For (0,0),(1,0),(1,1),(0,1) the first test compares 0 with 1 and
        /// passes, while the reverse order compares 0 with -1 and fails with w=2.
        /// </summary>
        public static bool convex4(T3DVector p1, T3DVector p2, T3DVector p3, T3DVector p4, out int w)
        {
            w = 0;
            if ((p1.Y - p3.Y) * (p2.X - p3.X) > (p1.X - p3.X) * (p2.Y - p3.Y))
            { w = 2; return false; }
            if ((p2.Y - p4.Y) * (p3.X - p4.X) > (p2.X - p4.X) * (p3.Y - p4.Y))
            { w = 3; return false; }
            if ((p3.Y - p1.Y) * (p4.X - p1.X) > (p3.X - p1.X) * (p4.Y - p1.Y))
            { w = 4; return false; }
            if ((p4.Y - p2.Y) * (p1.X - p2.X) > (p4.X - p2.X) * (p1.Y - p2.Y))
            { w = 1; return false; }
            return true;
        }
        public static bool swap(T3DVector p1, T3DVector p2, T3DVector p3, T3DVector pp)
        // does swapping of triangles p1 p2 p3 need doing if p3 is removed
        {
            bool r;
            // x1..y2 run from p3 and x3..y4 from pp to p1 and p2, so Dot1 and Dot2 are the angles
            // at p3 and pp scaled by edge lengths: two non-obtuse angles cannot sum past 180
            // degrees, and two obtuse ones always do.
            double
                x1 = p1.X - p3.X,
                y1 = p1.Y - p3.Y,
                x2 = p2.X - p3.X,
                y2 = p2.Y - p3.Y,
                x3 = p1.X - pp.X,
                y3 = p1.Y - pp.Y,
                x4 = p2.X - pp.X,
                y4 = p2.Y - pp.Y,
                Dot1 = x1 * x2 + y1 * y2,
                Dot2 = x4 * x3 + y3 * y4;
            // check to see if the angles are on the same or opposite side
            if (Dot1 >= 0 && Dot2 >= 0)
                return false;
            if (Dot1 < 0 && Dot2 < 0)
                return true;
            // Cross1·Dot2 + Cross2·Dot1 is the length product times sin(α+β) of the angles at p3
            // and pp; with p1, p2, p3 counterclockwise and pp across p1-p2 both crosses are
            // positive, so a negative sum means α+β exceeds 180 degrees and pp lies inside the
            // circle through p1, p2, p3.
            double Cross1 = x1 * y2 - x2 * y1,
                   Cross2 = x4 * y3 - x3 * y4;
            r = Cross1 * Dot2 + Cross2 * Dot1 < 0.0;
            return r;
        }
        /// <summary>
        /// Divides the same angle-sum expression as swap by the four edge lengths, giving sin(α+β),
        /// and accepts |sin| under 0.05, which holds when the sum is within about 0.05 rad of 180
        /// degrees and pp sits near the circle through p1, p2, p3. If any of the four edges has
        /// zero length, numerator and Rad are both 0, the quotient is NaN and the result is false.
        /// </summary>
        public static bool NearlyInCircle(T3DVector p1, T3DVector p2, T3DVector p3, T3DVector pp)
        {
            double
                x1 = p1.X - p3.X,
                y1 = p1.Y - p3.Y,
                x2 = p2.X - p3.X,
                y2 = p2.Y - p3.Y,
                x3 = p1.X - pp.X,
                y3 = p1.Y - pp.Y,
                x4 = p2.X - pp.X,
                y4 = p2.Y - pp.Y,
                Rad = Math.Sqrt((Sqr(x1) + Sqr(y1)) *
                                (Sqr(x2) + Sqr(y2)) *
                                (Sqr(x3) + Sqr(y3)) *
                                (Sqr(x4) + Sqr(y4))),
                Angl = ((x1 * y2 - x2 * y1) * (x4 * x3 + y3 * y4) +
                        (x4 * y3 - x3 * y4) * (x1 * x2 + y1 * y2)) / Rad;
            return Math.Abs(Angl) < 0.05;
        }
        public static bool BrgBetween(PolarVector Vec, T3DVector p2, T3DVector p1)
        // determines if the angle of vector Vec is between the angles of p1 and p2
        {
            bool r;
            T3DVector st = Vec.StartPt;
            // dc is positive when a point lies to the right of the direction (a,b), and dd is
            // positive when it lies ahead, so p1 must be right, p2 left, and the final cross of
            // the (dd,dc) pairs picks the forward wedge. With st at the origin and (a,b)=(0,1), p1
            // (1,1) and p2 (-1,1) give dc1=1, dc2=-1, dd1=dd2=1 and r=1·1-1·(-1)=2, true; the same
            // points below st give r=-2, false.
            double dc1 = (p1.X - st.X) * Vec.b - (p1.Y - st.Y) * Vec.a;
            double dc2 = (p2.X - st.X) * Vec.b - (p2.Y - st.Y) * Vec.a;
            if (dc1 < 0 || dc2 > 0)
                return false;
            double dd1 = (p1.X - st.X) * Vec.a + (p1.Y - st.Y) * Vec.b;
            double dd2 = (p2.X - st.X) * Vec.a + (p2.Y - st.Y) * Vec.b;

            // These are exact zero tests: a point on the ray's line counts only when it is ahead
            // and the other point lies strictly on its own side.
            if (dc1 == 0)           // p1 lies in same direction as st
                return (dc2 < 0 && dd1 > 0);
            if (dc2 == 0)           //p2 lies in same direction as st
                return (dc1 > 0 && dd2 > 0);
            r = (dc1 * dd2 - dd1 * dc2) > 0;
            return r;
        }
        /// <summary>
        /// a, b and c are cofactors equal to (P2-P1)×(P3-P1), the normal of the plane through the
        /// three points; after scaling to unit length, d = a·x1 + b·y1 + c·z1 gives the plane a·x +
        /// b·y + c·z = d. For (0,0,5), (1,0,5), (0,1,5) the normal is (0,0,1) and d=5.
        /// </summary>
        public static void DoCalcSlopeAndPlane(double v1x, double v1y, double v1z, double v2x, double v2y, double v2z, double v3x, double v3y, double v3z, out bool SlopeValid, out PlaneEquation PlaneEq)
        {
            double sc;
            SlopeValid = false;
            PlaneEq = new PlaneEquation();
            PlaneEq.a = Det3x3(1.0, v1y, v1z, 1.0, v2y, v2z, 1.0, v3y, v3z);
            PlaneEq.b = Det3x3(v1x, 1.0, v1z, v2x, 1.0, v2z, v3x, 1.0, v3z);
            PlaneEq.c = Det3x3(v1x, v1y, 1.0, v2x, v2y, 1.0, v3x, v3y, 1.0);
            sc = Math.Sqrt(PlaneEq.a * PlaneEq.a + PlaneEq.b * PlaneEq.b + PlaneEq.c * PlaneEq.c);
            // A normal shorter than 0.0001 means the points are collinear or coincident;
            // SlopeValid stays false and PlaneEq keeps its unscaled components, with d not set.
            if (Math.Abs(sc) < 0.0001)
            {
                SlopeValid = false;
                return;
            }
            PlaneEq.a = PlaneEq.a / sc;
            PlaneEq.b = PlaneEq.b / sc;
            PlaneEq.c = PlaneEq.c / sc;
            PlaneEq.d = PlaneEq.a * v1x + PlaneEq.b * v1y + PlaneEq.c * v1z;
            SlopeValid = true;
        }
        #region Sort
        /// <summary>
        /// Working arrays shared by Swap, Q_Sort and SelectionSort; SortRealByIndex must set them
        /// first, and because the sorts permute _Indices but never _Data, only one sort at a time
        /// can use them.
        /// </summary>
        static double[] _Data;
        static int[] _Indices;
        static void Swap(int i, int j)
        {
            int temp = _Indices[i];
            _Indices[i] = _Indices[j];
            _Indices[j] = temp;
        }
        /// <summary>
        /// Sorts _Indices[left..right] ascending by _Data, with the value at _Indices[right] as
        /// pivot: l moves right to a value not below it, r moves left to a value not above it, and
        /// the two are exchanged until they cross.
        /// </summary>
        internal static void Q_Sort(int left, int right)
        {
            if (right > left)
            {
                int LR;
                double pivot = _Data[_Indices[right]];
                int l = left - 1;
                int r = right;

                while (true)
                {
                    ++l;
                    if (_Data[_Indices[l]] >= pivot || l >= right)
                        do
                            --r;
                        while (_Data[_Indices[r]] > pivot && r > left);
                    else continue;
                    Swap(l, r);
                    if (r <= l)
                        break;
                }
                // When the pointers cross, the loop's last exchange is undone and the pivot moved
                // to l, leaving values not above it before l and values not below it after, which
                // the two recursive calls then sort.
                Swap(l, r);
                Swap(l, right);
                LR = l;
                Q_Sort(left, LR - 1);
                Q_Sort(LR + 1, right);
            }
        }
        /// <summary>
        /// Picks the smallest remaining value for each slot; the strict &lt; keeps the first of
        /// equal values, and data {3,1,2} ends with _Indices {1,2,0}.
        /// </summary>
        internal static void SelectionSort()
        {
            for (int i = 0; i < _Data.Length - 1; i++)
            {
                int index_of_next_smallest = i;
                for (int j = i + 1; j < _Data.Length; j++)
                {
                    if (_Data[_Indices[j]] < _Data[_Indices[index_of_next_smallest]])
                    {
                        index_of_next_smallest = j;
                    }
                }
                int temp = _Indices[i];
                _Indices[i] = _Indices[index_of_next_smallest];
                _Indices[index_of_next_smallest] = temp;
            }
        }
        /// <summary>
        /// indices[k] is the original position of the k-th smallest value, while data itself is not
        /// reordered; arrays shorter than 10 use SelectionSort, and an empty array gives an empty
        /// result.
        /// </summary>
        public static void SortRealByIndex(double[] data, out int[] indices)
        {
            _Indices = new int[data.Length];
            for (int i = 0; i < data.Length; i++)
                _Indices[i] = i;
            _Data = data;
            if (data.Length < 10)
                SelectionSort();
            else
                Q_Sort(0, data.Length - 1);
            // Copies the result out of the shared static field into its own array.
            indices = new int[data.Length];
            for (int i = 0; i < data.Length; i++)
                indices[i] = _Indices[i];
        }
        #endregion
        /// <summary>
        /// Same wrap-around as IncN and DecN: MySucc(Count,Count)=1 and MyPrev(1,Count)=Count.
        /// </summary>
        internal static int MySucc(int n, int Count)
        {
            if (n == Count)
                return 1;
            else
                return n + 1;
        }
        internal static int MyPrev(int n, int Count)
        {
            if (n == 1)
                return Count;
            else
                return n - 1;
        }

    }
}
