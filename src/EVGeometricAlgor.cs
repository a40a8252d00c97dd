using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using OpenTK;
using Galmevo.EVLibrary.Properties;


namespace Galmevo.EVLibrary
{
    /// <summary>
    /// EV Geometric Algorithms
    /// </summary>
    public static class EVGeometricAlgor
    {
        public const double MIN_LINE_SEGMENT = 0.01;
        public const double PERIMETER_TOLERANCE = 0.01;

        public static double Distance2D(T3DVector p1, T3DVector p2)
        {
            return Math.Sqrt(Math.Pow(p2.X - p1.X, 2)
                        + Math.Pow(p2.Y - p1.Y, 2));
        }

        public static double Distance3D(T3DVector p1, T3DVector p2)
        {
            return Math.Sqrt(Math.Pow(p2.X - p1.X, 2)
                        + Math.Pow(p2.Y - p1.Y, 2)
                        + Math.Pow(p2.Z - p1.Z, 2));
        }

        public static double AngleAdd(double x, double y)
        {
            double res = x + y;
            // The loops bring the result into [0, 2π]; exactly 2π is left as it is.
            while (res < 0)
            {
                res += 2 * Math.PI;
            }
            while (res > 2 * Math.PI)
            {
                res -= 2 * Math.PI;
            }
            return res;
        }

        public static double LimitAngle(double ang)
        {
            const double range = 2 * Math.PI;


            // The % operator keeps the sign of ang, so negative remainders are moved up into [0,
            // 2π).
            double res = ang % range;

            if (res < 0)
            {
                res += range;
            }

            return res;
        }

        /// <summary>
        /// Calculate the determinate of 3x3 Matrix
        /// </summary>
        /// <param name="a">a11</param>
        /// <param name="b">a12</param>
        /// <param name="c">a13</param>
        /// <param name="d">a21</param>
        /// <param name="e">a22</param>
        /// <param name="f">a23</param>
        /// <param name="g">a31</param>
        /// <param name="h">a32</param>
        /// <param name="i">a33</param>
        public static double Det3x3(double a, double b, double c, double d, double e, double f, double g, double h, double i)
        {
            return a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
        }

        internal static double Sqr(double a)
        {
            return a * a;
        }

        /// <summary>
        /// Rotate point around a centre point
        /// </summary>
        public static void RotatePointAroundCentre(double x1, double y1, double xc, double yc, double angle, out double x2, out double y2)
        {
            double st = Math.Sin(angle);
            double ct = Math.Cos(angle);
            x2 = ct * (x1 - xc) - st * (y1 - yc) + (xc);
            y2 = st * (x1 - xc) + ct * (y1 - yc) + (yc);
        }

        /// <summary>
        /// Intersection for two 2D circles
        /// </summary>
        /// <param name="centre1"></param>
        /// <param name="r1"></param>
        /// <param name="centre2"></param>
        /// <param name="r2"></param>
        /// <param name="intersection1"></param>
        /// <param name="intersection2"></param>
        /// <remarks>Receipe from http://mathworld.wolfram.com/Circle-CircleIntersection.html </remarks>
        public static void IntersectionTwoCircles2D(T3DVector centre1, double r1, T3DVector centre2, double r2, out T3DVector intersection1, out T3DVector intersection2)
        {
            double x1 = centre1.X;
            double y1 = centre1.Y;
            double x2 = centre2.X;
            double y2 = centre2.Y;


            double d = Distance2D(centre1, centre2);
            // Centres closer than 0.1 are treated as coincident and give no intersection.
            if (d < 0.1)
            {
                // The circles are too close to each other
                intersection1 = null;
                intersection2 = null;

                return;
            }
            else
            {
                double A = d * d + r1 * r1 - r2 * r2;
                // B = 4d²r1² - A² is the square of twice the chord half-length times d; when it is
                // negative the circles do not meet.
                double B = 4.0 * d * d * r1 * r1 - A * A;
                if (B < 0)
                {
                    // No real solution so return nulls
                    intersection1 = null;
                    intersection2 = null;
                }
                else
                {
                    double Xm = A / (2 * d);
                    double Xn = Math.Sqrt(B) / (2 * d);
                    // The circles are treated as flat in XY, and the points are given the mean of
                    // the two centre heights.
                    double AveZ = (centre1.Z + centre2.Z) / 2.0;

                    intersection1 = new T3DVector(
                        x1 + Xm * (x2 - x1) / d + Xn * (y2 - y1) / d,
                        y1 + Xm * (y2 - y1) / d - Xn * (x2 - x1) / d,
                        AveZ);

                    intersection2 = new T3DVector(
                        x1 + Xm * (x2 - x1) / d - Xn * (y2 - y1) / d,
                        y1 + Xm * (y2 - y1) / d + Xn * (x2 - x1) / d,
                        AveZ);

                }
            }
        }

        /// <summary>
        /// Find the minimum height of a triangle, given the coordinates of its vertices, and the minimum distance
        /// between any two of these vertices.
        /// </summary>
        public static void CalcMinTriHeight(T3DVector v1, T3DVector v2, T3DVector v3, out double MinH, out double MinDist)
        {
            double Tally;

            MinH = 0.0;
            double[] w1 = { v1.X, v1.Y };
            double[] w2 = { v2.X, v2.Y };
            double[] w3 = { v3.X, v3.Y };

            double[] Diff21 = { w2[0] - w1[0], w2[1] - w1[1] };
            double[] Diff32 = { w3[0] - w2[0], w3[1] - w2[1] };
            double[] Diff13 = { w1[0] - w3[0], w1[1] - w3[1] };

            double Dist21 = Sqr(Diff21[0]) + Sqr(Diff21[1]);
            double Dist32 = Sqr(Diff32[0]) + Sqr(Diff32[1]);
            double Dist13 = Sqr(Diff13[0]) + Sqr(Diff13[1]);

            MinDist = Dist21;
            if (Dist32 < MinDist)
            {
                MinDist = Dist32;
            }

            if (Dist13 < MinDist)
            {
                MinDist = Dist13;
            }

            MinDist = Math.Sqrt(MinDist);

            // When any two vertices coincide, MinH stays 0 and only MinDist is set.
            if (Dist21 * Dist32 * Dist13 == 0.0)
            {
                return;
            }

            if (Dist13 != 0.0)
            {
                // Each value is a squared height: the squared edge length less the squared
                // projection onto another edge; the smallest one gives MinH.
                Tally = Dist21 - Sqr(Diff21[0] * Diff13[0] + Diff21[1] * Diff13[1]) / Dist13;
            }
            else
            {
                Tally = 0.0;
            }

            double Tally2;

            if (Dist21 != 0.0)
            {
                Tally2 = Dist32 - Sqr(Diff32[0] * Diff21[0] + Diff32[1] * Diff21[1]) / Dist21;
            }
            else
            {
                Tally2 = 0.0;
            }

            double Tally3;
            if (Dist32 != 0.0)
            {
                Tally3 = Dist13 - Sqr(Diff13[0] * Diff32[0] + Diff13[1] * Diff32[1]) / Dist32;
            }
            else
            {
                Tally3 = 0.0;
            }

            if (Tally2 < Tally)
            {
                Tally = Tally2;
            }

            if (Tally3 < Tally)
            {
                Tally = Tally3;
            }

            MinH = Math.Sqrt(Tally);
        }

        /// <summary>
        /// Test angle from vector p1 to p2
        /// </summary>
        private static double TestAngle(T3DVector p1, T3DVector p2)
        {
            if ((Math.Abs(p2.X - p1.X) < 0.001) && (Math.Abs(p2.Y - p1.Y) < 0.001))
            {
                return -1;
            }

            double Angle = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);

            if (Angle < 0)
            {
                Angle += 2 * Math.PI;
            }

            return Angle;
        }

        /// <summary>
        /// Create convex hull
        /// </summary>
        public static List<T3DVector> CreateConvexHull(IEnumerable<T3DVector> points)
        {
            List<T3DVector> AHull = new List<T3DVector>();
            CreateConvexHull(points, AHull);
            return AHull;
        }

        /// <summary>
        /// Loops through the points, to create the Convex Hull.
        /// </summary>
        public static void CreateConvexHull(IEnumerable<T3DVector> points, List<T3DVector> hull)
        {
            hull.Clear();
            foreach (T3DVector v in points)
            {
                hull.Add((T3DVector)v.Clone());
            }

            int i;
            int j;
            int k;
            double OldTheta;

            if (0 == hull.Count)
            {
                return;
            }

            //Find point with lowest y-coordinate as initial point (P).
            //Put P first in hull order.
            i = 0;
            for (int I = 1; I < hull.Count; I++)
            {
                if (hull[I].Y < hull[i].Y)
                {
                    i = I;
                }
            }

            // The lowest point is copied to the end of the list as a sentinel; when the wrap finds
            // it again the loop stops.
            hull.Add(hull[i]);

            j = 0;
            // k is the index of the last input point, so k + 1 is the sentinel; points is
            // enumerated a second time here.
            k = points.Count() - 1;	 //Stopping condition - loop until all vertices in Hull found
            OldTheta = 0;
            do
            {	//Set points[i] the point with smallest angle from x-axis from points[j] to points[k].
                //Put the point in the next position in the hull order.

                T3DVector var = hull[i];
                hull[i] = hull[j];
                hull[j] = var;

                // If no better point is found, i stays at the sentinel and the loop ends.
                i = k + 1;

                // Theta is the angle of the previous hull edge; only candidates turning by at
                // least that much, less 1e-6, are accepted, which keeps the wrap turning one way.
                double Theta = OldTheta;	//Initialise to a point always outside Hull - used if points[k] is really on Hull.
                OldTheta = 2.0 * Math.PI;

                for (int I = j + 1; I <= k + 1; I++)
                {
                    // TestAngle returns -1 for points that coincide with hull[j] within 0.001,
                    // which is below every Theta, so duplicates are never chosen.
                    double ang = TestAngle(hull[j], hull[I]);

                    if ((ang > Theta - 1e-6) && (ang < OldTheta))
                    {
                        i = I;
                        OldTheta = ang;
                    }
                }

                j++;

            } while (i != k + 1);
            //while k has not been reset to the hull.

            //Remove the last point and all points between it and the next point on the Hull.
            hull.RemoveAt(k + 1);
            // Everything from index j to k is a non-hull point left after the swaps and is
            // removed, along with the sentinel removed above.
            for (int si = k; si > j - 1; si--)
            {
                hull.RemoveAt(si);
            }
        }

        /// <summary>
        /// Get cumulative length between adjacent points (2D)
        /// </summary>
        public static double Get2DLength(List<T3DVector> aPointSet)
        {
            double Tally = 0.0;
            for (int i = 0; i < aPointSet.Count - 1; i++)
            {
                Tally += Distance2D(aPointSet[i], aPointSet[i + 1]);
            }
            return Tally;
        }

        /// <summary>
        /// Get length between adjacent points (3D)
        /// </summary>
        public static double Get3DLength(List<T3DVector> aPointSet)
        {
            double Tally = 0.0;
            for (int i = 0; i < aPointSet.Count - 1; i++)
            {
                Tally += Distance3D(aPointSet[i], aPointSet[i + 1]);
            }
            return Tally;
        }

        /// <summary>
        /// Get perimeter from a list of points (2D)
        /// </summary>
        /// <param name="aPointSet"></param>
        /// <returns></returns>
        /// <remarks>For 2 points the perimeter is the distance between them</remarks>
        public static double Get2DPerimeter(List<T3DVector> aPointSet)
        {
            if (aPointSet.Count < 2)
            {
                return 0.0;
            }
            if (aPointSet.Count == 2)
            {
                return T3DVector.Distance2D(aPointSet[0], aPointSet[1]);
            }
            double Tally = 0.0;
            for (int i = 0; i < aPointSet.Count; i++)
            {
                Tally += Distance2D(aPointSet[i], aPointSet[(i + 1) % aPointSet.Count]);
            }
            return Tally;
        }

        /// <summary>
        /// Get perimeter from a list of points (3D)
        /// </summary>
        /// <param name="aPointSet"></param>
        /// <returns></returns>
        /// <remarks>For 2 points the perimeter is the distance between them</remarks>
        public static double Get3DPerimeter(List<T3DVector> aPointSet)
        {
            if (aPointSet.Count < 2)
            {
                return 0.0;
            }
            if (aPointSet.Count == 2)
            {
                return T3DVector.Distance3D(aPointSet[0], aPointSet[1]);
            }
            double Tally = 0;
            for (int i = 0; i < aPointSet.Count; i++)
            {
                Tally += Distance3D(aPointSet[i], aPointSet[(i + 1) % aPointSet.Count]);
            }
            return Tally;
        }

        /// <summary>
        /// Get signed area (in 2D) from a list of points in the XY plane
        /// </summary>
        /// <param name="aPointSet"></param>
        /// <returns></returns>
        public static double Get2DArea(List<T3DVector> aPointSet)
        {
            if (aPointSet == null || aPointSet.Count < 3)
            {
                return 0.0;
            }

            int j = aPointSet.Count - 1;
            double area = 0;

            for (int i = 0; i < aPointSet.Count; i++)
            {
                // This is the shoelace formula, where j trails i and wraps to the last point;
                // counterclockwise in XY gives a positive area.
                area = area + (aPointSet[j].X * aPointSet[i].Y - aPointSet[i].X * aPointSet[j].Y);
                j = i;
            }

            return area / 2.0;
        }

        /// <summary>
        /// Get 3D area of a planar polygon
        /// </summary>
        /// <remarks>
        /// Assume that the polygon vertices are in the order v1, v2,..., vn,
        /// and the normal to the plane it lies in is given by the unit vector vec.
        /// Then the area is given by
        /// area = 1/2 sum_(i = 0)^(n - 1) [(vi - v1) x (v_(i + 1) mod n - v1)] . vec
        /// where x is the cross product and . is the dot product.
        /// </remarks>
        public static double Get3DArea(List<T3DVector> points, T3DVector vec)
        {
            List<T3DVector> vecs = new List<T3DVector>();
            foreach (T3DVector V in points)
            {
                vecs.Add(T3DVector.Subtract(V, points[0]));
            }

            T3DVector cross = new T3DVector();

            int j = 0;
            for (int i = 0; i < vecs.Count; i++)
            {
                j = (i + 1) % vecs.Count;

                cross.AddVector(T3DVector.CrossProduct(vecs[i], vecs[j]));
            }

            // The cross products relative to the first point are summed; the result is then
            // projected onto vec, which should be unit length.
            return Math.Abs(cross.DotProduct(vec) / 2);
        }

        public static T3DVector Get2DPolygonCentroid(List<T3DVector> aPointSet)
        {
            if (aPointSet.Count < 3)
            {
                return new T3DVector();
            }

            double A = 0.0;
            double Cx = 0.0;
            double Cy = 0.0;
            double Cz = 0.0;

            for (int i = 0; i < aPointSet.Count; i++)
            {
                // Points are taken relative to the first vertex to cut rounding with large
                // coordinates, and the origin is added back at the end.
                T3DVector P = aPointSet[i] - aPointSet[0];
                T3DVector Q = aPointSet[(i + 1) % aPointSet.Count] - aPointSet[0];

                double crossP = P.X * Q.Y - (Q.X * P.Y);
                A += +crossP;
                Cx += ((P.X + Q.X) * crossP);
                Cy += ((P.Y + Q.Y) * crossP);
                // Cz is the mean relative height of the vertices, not an area-weighted value.
                Cz += P.Z;
            }

            if (A != 0.0)
            {
                return new T3DVector(Cx / (3 * A), Cy / (3 * A), aPointSet.Count == 0 ? 0 : Cz / aPointSet.Count) + aPointSet[0];
            }

            return new T3DVector();
        }

        /// <summary>
        /// Returns true if the Point intercepts the 2D polygon.  The eps is a tolerance criteria.
        /// </summary>
        public static bool Is2DPtInside(List<T3DVector> aPolygon, T3DVector aPoint, double eps)
        {
            if (aPolygon.Count < 3)
            {
                return false;
            }

            double BaseX = aPolygon[0].X;
            double BaseY = aPolygon[0].Y;

            double NewX = aPoint.X - BaseX;
            double NewY = aPoint.Y - BaseY;

            double mnx = double.MaxValue;
            double mxx = double.MinValue;

            foreach (T3DVector pvect in aPolygon)
            {
                mnx = Math.Min(mnx, pvect.X);
                mxx = Math.Max(mxx, pvect.X);
            }

            mnx -= BaseX;
            mxx -= BaseX;

            // Do a fast check to see if the point is within the
            // bounding box of the polygon
            if (NewX < mnx - eps || NewX > mxx + eps)
            {
                return false;
            }

            int CountInt = 0;
            double X1, Y1, X2, Y2, Mu;

            // Loop through the edges of the polygon
            //
            // Casting a ray in a postitive X direction
            // Therefore if going down it will decrement
            // and if going up it will increment
            // the end point is intialised to mnx-1, this allows for detection when the line goes through the bounding box
            // We then deal with the issue of a line instersecting a vertex by checking if the previous line end point is the same
            // as the start point of the current line.
            //

            int k = 0;
            bool PrevPtEq = false;
            while (k <= aPolygon.Count - 1)
            {
                X1 = aPolygon[k].X - BaseX;
                Y1 = aPolygon[k].Y - BaseY;
                int k1 = (k + 1) % aPolygon.Count;
                X2 = aPolygon[k1].X - BaseX;
                Y2 = aPolygon[k1].Y - BaseY;
                // Check if there is an intercept
                if (EVVectorLib.HorzLineIntersection(X1, Y1, X2, Y2, mnx - 1.0, NewY, NewX, eps, out Mu))
                {

                    // If the intercept is NOT at a polygon vertex
                    if (Mu > eps && Mu < 1.0 - eps)
                    {
                        CountInt++;
                        PrevPtEq = false;
                    }

                    // If the intercept IS at the START vertex of an edge
                    else if (Mu <= eps && (Mu >= -eps) && !PrevPtEq)
                    {
                        if (k == 0)
                        {
                            X1 = aPolygon[aPolygon.Count - 1].X - BaseX;
                            Y1 = aPolygon[aPolygon.Count - 1].Y - BaseY;
                        }
                        else
                        {
                            X1 = aPolygon[k - 1].X - BaseX;
                            Y1 = aPolygon[k - 1].Y - BaseY;
                        }

                        EVVectorLib.HorzLineIntersection(X1, Y1, X2, Y2, mnx - 1.0, NewY, NewX, eps, out Mu);
                        if (Mu > -eps && Mu < 1.0 + eps)
                        {
                            CountInt++;
                        }

                        // PrevPtEq is cleared on this branch.
                        PrevPtEq = false;
                    }

                    // If the intercept IS at the END vertex of an edge
                    else if (Mu >= 1 - eps && (Mu <= 1.0 + eps))
                    {
                        // This wraps the index of the vertex after next: with Count = 5 and k = 4
                        // the index is 4 - 5 + 2 = 1.
                        if (k >= aPolygon.Count - 2)
                        {
                            X2 = aPolygon[k - aPolygon.Count + 2].X - BaseX;
                            Y2 = aPolygon[k - aPolygon.Count + 2].Y - BaseY;
                        }
                        else
                        {
                            X2 = aPolygon[k + 2].X - BaseX;
                            Y2 = aPolygon[k + 2].Y - BaseY;
                        }

                        EVVectorLib.HorzLineIntersection(X1, Y1, X2, Y2, mnx - 1, NewY, NewX, eps, out Mu);
                        PrevPtEq = false;
                        if (Mu > -eps && Mu < 1.0 + eps)
                        {
                            ++CountInt;
                            PrevPtEq = true;
                        }
                    }
                }
                else PrevPtEq = false;

                k++;

            }

            // If the number of intercepts is ODD return true
            return CountInt % 2 == 1;
        }

        /// <summary>
        /// Remove points outside polygon
        /// </summary>
        public static bool ClipPointsToPolygon(List<T3DVector> aPolygon, List<T3DVector> aPolyLine, T3DBaseViewTrans Trans, double eps)
        {
            int I = 0;
            T3DVector TempVect = new T3DVector();

            while (I < aPolyLine.Count)
            {
                // Each point is tested after the transform, while the list keeps the points as
                // given; the points removed are those outside.
                Trans.Transform(aPolyLine[I], TempVect);
                if (Is2DPtInside(aPolygon, TempVect, eps))
                {
                    I++;
                }
                else
                {
                    aPolyLine.RemoveAt(I);
                }
            }

            return aPolyLine.Count > 0;
        }

        /// <summary>
        /// Find the intersections of a line segment with a polygon, ordered along the segment
        /// </summary>
        public static void CountIntersectionsLineToPolygon(T3DVector p1, T3DVector p2, List<T3DVector> aPoly,
                        List<T4DVector> ResultCol, double eps)
        {
            ResultCol.Clear();

            for (int i = 0; i < aPoly.Count; i++)
            {
                T3DVector pi = aPoly[i];
                T3DVector pj = aPoly[(i + 1) % aPoly.Count];

                double num = ((pj.Y - pi.Y) * (p2.X - p1.X) - (pj.X - pi.X) * (p2.Y - p1.Y));
                // Edges near parallel to the segment, with a denominator below eps, are skipped,
                // so overlapping collinear edges give no crossing.
                if (Math.Abs(num) >= eps)
                {
                    double Ua = ((pj.X - pi.X) * (p1.Y - pi.Y) - (pj.Y - pi.Y) * (p1.X - pi.X)) / num;
                    double Ub = ((p2.X - p1.X) * (p1.Y - pi.Y) - (p2.Y - p1.Y) * (p1.X - pi.X)) / num;

                    if ((Ua >= 0) && (Ua <= 1) && (Ub >= 0) && (Ub <= 1))
                    {
                        T4DVector intercept = new T4DVector(
                                        p1.X + Ua * (p2.X - p1.X),
                                        p1.Y + Ua * (p2.Y - p1.Y),
                                        p1.Z + Ua * (p2.Z - p1.Z));

                        intercept.Mu = Ua;

                        // This is an insertion sort on Mu, so equal Mu values keep the order of
                        // the polygon edges.
                        int K = 0;
                        bool OK = false;
                        while ((K < ResultCol.Count) && !OK)
                        {
                            if (Ua < ResultCol[K].Mu)
                            {
                                OK = true;
                            }
                            else
                            {
                                K++;
                            }
                        }

                        if (OK)
                        {
                            ResultCol.Insert(K, intercept);
                        }
                        else
                        {
                            ResultCol.Add(intercept);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The Main piece of code to clip a polyline against a polygon
        /// </summary>
        public static bool ClipPolylinePolygon(List<T3DVector> aPolygon,
                    List<T3DVector> aPolyLine, bool polygon,
                    out List<List<T3DVector>> results,
                    T3DTransform Trans,
                    double eps)
        {
            results = new List<List<T3DVector>>();

            if (aPolyLine.Count < 2)
            {
                return false;
            }

            List<T3DVector> aPoly = new List<T3DVector>();
            foreach (T3DVector item in aPolygon)
            {
                aPoly.Add(Trans.Transform(item));
            }

            List<T4DVector> ResultCol = new List<T4DVector>();

            T3DVector p1 = new T3DVector();
            T3DVector p2 = new T3DVector();
            T3DVector dr = new T3DVector();

            Trans.Transform(aPolyLine[0], p1);
            bool Inside = Is2DPtInside(aPoly, p1, eps);

            List<T3DVector> tempArray = new List<T3DVector>();

            // A polyline that starts inside the polygon opens a piece with its first vertex; after
            // that, each crossing toggles Inside.
            if (Inside)
            {
                tempArray.Add((T3DVector) aPolyLine[0].Clone());
            }

            int I = aPolyLine.Count - 1;

            // For a closed polygon an extra closing segment from the last vertex back to the first
            // is clipped.
            if (polygon)
            {
                I++;
            }

            for (int i = 0; i < I; i++)
            {
                Trans.Transform(aPolyLine[i], p1);
                Trans.Transform(aPolyLine[(i + 1) % aPolyLine.Count], p2);

                CountIntersectionsLineToPolygon(p1, p2, aPoly, ResultCol, eps);
                // The crossings come ordered by Mu along the segment, so the pieces come out in
                // path order; each crossing is mapped back to the original space with
                // Trans.Invert.
                for (int j = 0; j < ResultCol.Count; j++)
                {
                    Trans.Invert(ResultCol[j], dr);
                    tempArray.Add(new T3DVector(dr));

                    // Leaving the polygon closes the current piece; entering it starts a new piece
                    // with the crossing point.
                    if (Inside)
                    {
                        results.Add(tempArray);
                        tempArray = new List<T3DVector>();
                    }

                    Inside = !Inside;
                }

                // The vertex at the end of the segment is kept only when still inside; the closing
                // segment back to vertex 0 adds nothing, since vertex 0 is already first.
                if (Inside && i < (aPolyLine.Count - 1))
                {
                    tempArray.Add(new T3DVector(aPolyLine[i + 1]));
                }
            }

            if (tempArray.Count > 0)
            {
                results.Add(tempArray);
            }

            return true;
        }

        /// <summary>
        /// Make a polygon with all edges unique
        /// </summary>
        public static void MakeSimpleClosedPath(List<T3DVector> aPointSet)
        {
            int MinIndex;
            double Min;
            double theta;
            T3DVector temp;

            for (int I = 1; I <= aPointSet.Count - 2; I++)
            {
                MinIndex = I;
                // This is a selection sort of points 1..n-1 by diamond angle around point 0, which
                // gives a fan that does not cross itself.
                Min = ThetaOrder(aPointSet[I], aPointSet[0]);

                for (int j = I + 1; j < aPointSet.Count; j++)
                {
                    theta = ThetaOrder(aPointSet[j], aPointSet[0]);

                    if (theta < Min)
                    {
                        MinIndex = j;
                        Min = theta;
                    }
                }

                temp = aPointSet[I];
                aPointSet[I] = aPointSet[MinIndex];
                aPointSet[MinIndex] = temp;
            }


        }

        /// <summary>
        /// Calculated theta order?
        /// </summary>
        public static double ThetaOrder(T3DVector p1, T3DVector p2)
        {
            double Result;
            double Dx = p2.X - p1.X;
            double Ax = Math.Abs(Dx);
            double Dy = p2.Y - p1.Y;
            double Ay = Math.Abs(Dy);

            // This is a diamond angle: the result goes up with the true angle without calling
            // trig, over 0 to 4 and then scaled to 0 to 360.
            if (((Dx == 0) && (Dy == 0)) || ((Ax + Ay) == 0))
            {
                Result = 0.0;
            }
            else
            {
                Result = Dy / (Ax + Ay);
            }

            if (Dx < 0.0)
            {
                Result = 2.0 - Result;
            }
            else if (Dy < 0.0)
            {
                Result = 4.0 + Result;
            }

            return (Result * 90); // positive angle to degrees
        }

        public static void EquationOfPlane(T3DVector v1, T3DVector v2, T3DVector v3, out double a, out double b, out double c, out double d, double SmallDivisor)
        {
            a = Det3x3(1.0, v1.Y, v1.Z,
                            1.0, v2.Y, v2.Z,
                            1.0, v3.Y, v3.Z);
            b = Det3x3(v1.X, 1.0, v1.Z,
                            v2.X, 1.0, v2.Z,
                            v3.X, 1.0, v3.Z);
            c = Det3x3(v1.X, v1.Y, 1.0,
                            v2.X, v2.Y, 1.0,
                            v3.X, v3.Y, 1.0);
            d =
                      Det3x3(v1.X, v1.Y, v1.Z,
                                    v2.X, v2.Y, v2.Z,
                                    v3.X, v3.Y, v3.Z);
        }

        public static double GetScalarVal(T3DVector aVect)
        {
            if (aVect is T3DScalarValue)
            {
                return (aVect as T3DScalarValue).ScalarVal;
            }
            return aVect.Z;
        }

        public static bool DoRectOverlap(Rectangle rect1, Rectangle rect2)
        {
            if (rect1.Right < rect2.Left)
            {
                return false;
            }
            if (rect1.Left > rect2.Right)
            {
                return false;
            }
            if (rect1.Bottom < rect2.Top)
            {
                return false;
            }
            if (rect1.Top > rect2.Bottom)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Given two points p0 and p1 defining a line, and p2 a third point, we move both p0 and p1 by Offset distance
        /// perpendicular to the line. This gives two new parallel lines that we intercept and return a new point defining our
        /// V corner.
        /// </summary>
        internal static bool InterceptTwoLinesWithOffset(T3DVector p0, T3DVector p1, T3DVector p2, double Offset, out T3DVector pc)
        {
            double dxa = p1.X - p0.X;
            double dya = p1.Y - p0.Y;
            double LenA = Math.Sqrt(Sqr(dxa) + Sqr(dya));

            double dxb = p2.X - p1.X;
            double dyb = p2.Y - p1.Y;
            double LenB = Math.Sqrt(Sqr(dxb) + Sqr(dyb));

            if ((LenA < MIN_LINE_SEGMENT) && (LenB < MIN_LINE_SEGMENT))
            {
                pc = null;
                return false;
            }
            else if (LenA < MIN_LINE_SEGMENT)
            {
                dxb = dxb / LenB;
                dyb = dyb / LenB;
                // With a zero-length first edge, p1 is offset along the right normal of the second
                // edge, as in the general case below.
                pc = new T3DVector(
                                p1.X + dyb * Offset,
                                p1.Y - dxb * Offset, 0);
                return true;
            }
            else if (LenB < MIN_LINE_SEGMENT)
            {
                dxa = dxa / LenA;
                dya = dya / LenA;
                pc = new T3DVector(
                                p1.X + dya * Offset,
                                p1.Y - dxa * Offset, 0);
                return true;
            }
            else
            {
                dxa = dxa / LenA;
                dya = dya / LenA;
                dxb = dxb / LenB;
                dyb = dyb / LenB;

                double Ddiv = dxa * dyb - dya * dxb;

                // Edges within about 0.06 degrees of parallel give no single corner point and
                // return false.
                if (Math.Abs(Ddiv) < 0.001)
                {
                    pc = null;
                    return false;
                }

                // Numer is the distance along the first unit edge from p0 to the corner where the
                // two offset lines meet; the offset direction is (dya, -dxa), the right-hand
                // normal of the first edge.
                double Numer = (Offset + Ddiv * LenA - (dxa * dxb + dya * dyb) * Offset) / Ddiv;

                pc = new T3DVector(
                                 p0.X + dya * Offset + dxa * Numer,
                                 p0.Y - dxa * Offset + dya * Numer, 0);

                return true;
            }
        }

        /// <summary>
        /// Find New Polygon From OLD by Offsetting differences - Used to expand a polygon by Offset
        /// </summary>
        public static void FindPolygonByOffset(List<T3DScalarValue> aCol, List<T3DVector> bCol, double Offset)
        {
            List<T3DVector> tempCol = new List<T3DVector>();

            // Convert T3DScalarValue to T3DVector
            foreach (T3DVector item in aCol)
            {
                tempCol.Add(new T3DVector(item));
            }

            FindPolygonByOffset(tempCol, bCol, Offset);
        }

        /// <summary>
        /// Finds New Polygon From Old For Offsets
        /// </summary>
        public static void FindPolygonByOffset(List<T3DVector> aCol, List<T3DVector> bCol, double Offset)
        {
            // The polygon is made anticlockwise, which puts a positive Offset on the outside. The
            // caller's list is reversed in place.
            if (Get2DArea(aCol) < 0)
            {
                aCol.Reverse();
            }

            bCol.Clear();

            T3DVector pResult;
            for (int I = 0; I < aCol.Count; I++)
            {
                // Each vertex is offset from its previous and next vertex with wraparound; where
                // parallel or degenerate edges make this fail, no point is added, so bCol can have
                // fewer points than aCol.
                if (InterceptTwoLinesWithOffset(aCol[(I - 1 + aCol.Count) % aCol.Count],
                                         aCol[I % aCol.Count],
                                         aCol[(I + 1) % aCol.Count],
                                         Offset, out pResult))
                {
                    bCol.Add(pResult);
                }
            }
        }

        /// <summary>
        /// Removes Polygons Duplicated Points
        /// </summary>
        public static void RemoveDuplicates(List<T3DVector> points, double tolerance)
        {
            int i = 0;
            while (i < points.Count)
            {
                // Each point is compared with the next one, with the last compared to the first,
                // so a polygon closed by repeating its first point loses that duplicate; when only
                // one point is left it is compared with itself and removed, so the list ends up
                // empty.
                if (EVGeometricAlgor.Distance3D(points[i], points[(i + 1) % points.Count]) < tolerance)
                {
                    points.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Removes Polygons Duplicated Points
        /// </summary>
        public static void RemoveDuplicates(List<Point> points, double tolerance)
        {
            int i = 0;

            while (i < points.Count)
            {
                Point p1 = points[i];
                Point p2 = points[(i + 1) % points.Count];
                double d = Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y));

                if (d < tolerance)
                {
                    points.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }
        /// <summary>
        /// Returns true if the polygon is clockwise
        /// (as defined by aPolygon - right handed rule)
        /// </summary>
        public static bool PolygonIsClockwise(List<T3DVector> points)
        {
            return Get2DArea(points) < 0;
        }

        /// <summary>
        /// Returns > 0 for counterclockwise
        /// == 0 for none (degenerate)
        /// &lt; 0 for clockwise
        /// </summary>
        public static double CrossProductLength(double ax, double ay,
                               double bx, double by,
                               double cx, double cy)
        {
            // Get the z-coord of the cross product of a->b, b->c
            return ((bx - ax) * (cy - by) - (by - ay) * (cx - bx));
        }

        /// <summary>
        /// Returns true if the polygon is convex
        /// (as defined by aPolygon - right handed rule)
        /// </summary>
        public static bool PolygonIsConvex(List<T3DVector> points)
        {
            bool pos = false;
            bool neg = false;
            int count = points.Count;

            for (int I = 0; I < count; I++)
            {

                // If I2 is (v+1) % N, and I3 is (v+2) % N, then
                // let's calc the cross product of (I1->I2 x I2->I3).
                // Its magnitude is the 'amount' the angle bends at I2.
                int I1 = I;
                int I2 = (I1 + 1) % count;
                int I3 = (I2 + 1) % count;
                double z = CrossProductLength(points[I1].X, points[I1].Y,
                                points[I2].X, points[I2].Y,
                                points[I3].X, points[I3].Y);
                // Only a mix of the two signs matters; collinear triples are ignored.
                if (z < 0.0)
                {
                    neg = true;
                }
                else if (z > 0.0)
                {
                    pos = true;
                }

                // If we have both positive and negative cross products, then
                // this polygon must be non-convex.
                if (pos && neg)
                {
                    return false;
                }
            }

            // Note: it could be degenerate, be we'll say it's convex...
            return true;
        }

        public static void FindAllIntersectionsLineLine(PolylineClass poly1, PolylineClass poly2, List<T3DVector> aCol)
        {
            aCol.Clear();

            int n1 = 0;
            if (poly1.PolylineType == PolylineClassType.Polygon)
            {
                n1 = poly1.CoordsList.Count;
            }
            else
            {
                n1 = poly1.CoordsList.Count - 1;
            }

            int n2 = 0;
            if (poly2.PolylineType == PolylineClassType.Polygon)
            {
                n2 = poly2.CoordsList.Count;
            }
            else
            {
                n2 = poly2.CoordsList.Count - 1;
            }

            // Loop through poly1's line segments.
            for (int i = 0; i < n1; i++)
            {
                T3DVector polyi = poly1.CoordsList[i];
                T3DVector polyi1 = poly1.CoordsList[(i + 1) % poly1.CoordsList.Count];

                // Loop through poly2's line segments.
                for (int j = 0; j < n2; j++)
                {
                    T3DVector polyj = poly2.CoordsList[j];
                    T3DVector polyj1 = poly2.CoordsList[(j + 1) % poly2.CoordsList.Count];

                    double Lambda = 0;
                    if (EVVectorLib.LineIntersection(polyi.X, polyi.Y, polyi1.X, polyi1.Y,
                            polyj.X, polyj.Y, polyj1.X, polyj1.Y,
                            1e-6, ref Lambda))
                    {
                        aCol.Add(T3DVector.FindIntermediate(polyi, polyi1, Lambda));
                    }
                }
            }
        }

        public static void FindAllIntersectionsCircleCircle(CircleClass c1, CircleClass c2, List<T3DVector> aCol)
        {
            double D = T3DVector.Distance3D(c1.Coords, c2.Coords);
            if (D == 0)
            {
                // Concentric circles
                return;
            }
            if (D > c1.Radius + c2.Radius)
            {
                // Circles are distinct
                return;
            }
            if (D < Math.Abs(c1.Radius - c2.Radius))
            {
                // One circle resides completely inside the other
                return;
            }

            double A = (c1.Radius * c1.Radius - c2.Radius * c2.Radius + D * D) / (2 * D);
            double H = Math.Sqrt(c1.Radius * c1.Radius - A * A);

            double Px = c1.Coords.X + A * (c2.Coords.X - c1.Coords.X) / D;
            double Py_a = c1.Coords.Y + A * (c2.Coords.Y - c1.Coords.Y) / D;

            aCol.Add(new T3DVector(Px + H * (c2.Coords.Y - c1.Coords.Y) / D, Py_a - H * (c2.Coords.X - c1.Coords.X) / D, c1.Coords.Z));

            // A tangent contact with H == 0 adds just one point. Rounding can also push the
            // square-root argument a little below zero, giving NaN.
            if (Math.Abs(H) > 0.0)
            {
                aCol.Add(new T3DVector(Px - H * (c2.Coords.Y - c1.Coords.Y) / D, Py_a + H * (c2.Coords.X - c1.Coords.X) / D, c1.Coords.Z));
            }
        }

        public static void FindAllIntersectionsCircleLine(CircleClass circle1, PolylineClass poly1, List<T3DVector> aCol)
        {
            aCol.Clear();

            int numLines;
            // Polygons have Count segments, from 0 to Count-1, and polylines one fewer; the loop
            // bound uses <= so numLines is the last index.
            if (poly1.PolylineType == PolylineClassType.Polygon)
            {
                numLines = poly1.CoordsList.Count - 1;
            }
            else
            {
                numLines = poly1.CoordsList.Count - 2;
            }

            for (int i = 0; i <= numLines; i++)
            {
                T3DVector p1 = new T3DVector(poly1.CoordsList[i]);
                p1.SubVector(circle1.Coords);

                T3DVector p2 = new T3DVector(poly1.CoordsList[(i + 1) % poly1.CoordsList.Count]);
                p2.SubVector(circle1.Coords);

                double dx = (p2.X - p1.X);
                double dy = (p2.Y - p1.Y);
                double dr2 = (dx * dx + dy * dy);

                if (dr2 < 0.01)
                {
                    continue;
                }
                // p1 and p2 are relative to the circle centre, so this is the standard line-circle
                // discriminant with the centre at the origin.
                double D = ((p1.X) * (p2.Y) - (p2.X) * (p1.Y));
                double Det = circle1.Radius * circle1.Radius * dr2 - D * D;

                if (Det < 0.0)
                {
                    // No Intercepts
                    continue;
                }
                double xi, yi, Mu;
                // Det == 0 is an exact test, so tangent contacts found by floating point usually
                // go through the two-point branch instead.
                if (Det == 0.0)
                {
                    //Line tangent to circle intercepting at Point1(xi, yi)
                    xi = +D * dy / dr2;
                    yi = -D * dx / dr2;

                    // Test to see if the intercept point lies within the line segement
                    if (Math.Abs(dy) > 0.01)
                    {
                        Mu = (yi - p1.Y) / dy;
                    }
                    else
                    {
                        Mu = (xi - p1.X) / dx;
                    }

                    if ((Mu >= 0.0) && (Mu <= 1.0))
                    {
                        aCol.Add(new T3DVector(circle1.Coords.X + xi, circle1.Coords.Y + yi, circle1.Coords.Z));
                    }
                    continue;
                }

                // 2 Intercepts
                if (dy < 0.0)
                {
                    xi = (D * dy - dx * Math.Sqrt(Det)) / dr2;
                }
                else
                {
                    xi = (D * dy + dx * Math.Sqrt(Det)) / dr2;
                }
                yi = (-D * dx + Math.Abs(dy) * Math.Sqrt(Det)) / dr2;

                if (Math.Abs(dy) > 0.01)
                {
                    Mu = (yi - p1.Y) / dy;
                }
                else
                {
                    Mu = (xi - p1.X) / dx;
                }

                if ((Mu >= 0.0) && (Mu <= 1.0))
                {
                    aCol.Add(new T3DVector(circle1.Coords.X + xi, circle1.Coords.Y + yi, circle1.Coords.Z));
                }

                // Point 2
                if (dy < 0.0)
                {
                    xi = (D * dy + dx * Math.Sqrt(Det)) / dr2;
                }
                else
                {
                    xi = (D * dy - dx * Math.Sqrt(Det)) / dr2;
                }
                yi = (-D * dx - Math.Abs(dy) * Math.Sqrt(Det)) / dr2;

                if (Math.Abs(dy) > 0.01)
                {
                    Mu = (yi - p1.Y) / dy;
                }
                else
                {
                    Mu = (xi - p1.X) / dx;
                }

                if ((Mu >= 0.0) && (Mu <= 1.0))
                {
                    aCol.Add(new T3DVector(circle1.Coords.X + xi, circle1.Coords.Y + yi, circle1.Coords.Z));
                }
            }
        }

        /// <summary>
        /// Calculates the points on circles.
        /// </summary>
        /// <param name="normal">normal to the plane the circle lies in</param>
        /// <param name="radius">radius of the circle</param>
        /// <param name="numberVertices">the number of lines on the circle</param>
        /// <returns>List of oordinates on the circle circumferene, relative to the centre</returns>
        /// <remarks>
        /// A vector perpendicular to the normal is scaled to the radius and then rotated
        /// around the normal in steps of 2 x PI/n to give the n vertices.</remarks>
        public static List<T3DVector> GetCirclePoints(T3DVector normal, double radius, int numberVertices)
        {
            double Mag;
            T3DVector centreToPerimeterVect;

            //Find Vector Perp to Normal, built from the two largest components of the normal
            if (normal.X * normal.X + normal.Z * normal.Z < normal.X * normal.X + normal.Y * normal.Y)
            {
                Mag = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
                centreToPerimeterVect = new T3DVector(normal.Y / Mag, -normal.X / Mag, 0);
            }
            else
            {
                Mag = Math.Sqrt(normal.X * normal.X + normal.Z * normal.Z);
                centreToPerimeterVect = new T3DVector(normal.Z / Mag, 0, -normal.X / Mag);
            }

            //assign vector to radius
            centreToPerimeterVect.Scale(radius);

            double angleRadian = (2 * Math.PI);

            //Vector col to hold results
            List<T3DVector> vertices = new List<T3DVector>();

            for (int i = 0; i < numberVertices; i++)
            {
                double theta_i = i * angleRadian / numberVertices;

                // Values are cast to float for OpenTK, so vertices carry single precision. The
                // normal should be unit length, since the rotation axis comes from it.
                Vector4 newNormalVect = new Vector4((float) centreToPerimeterVect.X, (float) centreToPerimeterVect.Y, (float) centreToPerimeterVect.Z, 0);
                Matrix4 quaternionRot = Matrix4.CreateFromAxisAngle(new Vector3((float) normal.X, (float) normal.Y, (float) normal.Z), (float) theta_i);

                Vector4 newRotVect = Vector4.Transform(newNormalVect, quaternionRot);

                vertices.Add(new T3DVector(newRotVect.X, newRotVect.Y, newRotVect.Z));
            }

            return vertices;
        }

        /// <summary>
        /// Removes the loops of a polyline by cutting it at the first self intercept of each loop.
        /// </summary>
        public static List<T3DVector> RemoveLoops(T3DVector[] Points)
        {
            int start = 0;
            int offset = 2;
            int count = Points.Length;

            // The segment at start is tested against every later segment that does not touch it;
            // offset starts at 2 so the adjacent segment is skipped.
            while (start + offset + 1 < count)
            {
                double lambda;
                if (LineSegmentIntercept(Points[start], Points[start + 1], Points[start + offset], Points[start + offset + 1], out lambda))
                {
                    // Move the segment end to the intercept and drop the points of the loop
                    Points[start + 1] = T3DVector.FindIntermediate(Points[start], Points[start + 1], lambda);

                    int removed = offset - 1;
                    for (int i = start + offset + 1; i < count; i++)
                    {
                        Points[i - removed] = Points[i];
                    }

                    count -= removed;
                    // After a cut, the shortened segment is tested again against the segments that
                    // now follow it.
                    offset = 2;
                }
                else
                {
                    offset++;
                    if (start + offset + 1 >= count)
                    {
                        offset = 2;
                        start++;
                    }
                }
            }

            // Array.Resize changes only the local reference, so the caller's array keeps its
            // length but its contents have been changed.
            Array.Resize(ref Points, count);
            return new List<T3DVector>(Points);
        }

        /// <summary>
        /// Concave hull of the points using the k nearest neighbours. Returns an empty list on failure.
        /// </summary>
        public static List<T3DVector> GetConcaveHullX(List<T3DVector> pts, int k)
        {
            if (pts.Count == 0)
            {
                return new List<T3DVector>();
            }

            // Any exception thrown while building the hull, including one from deep recursion,
            // comes back as an empty list.
            try
            {
                return GetConcaveHull(pts, k);
            }
            catch (Exception)
            {
                return new List<T3DVector>();
            }
        }

        private static T3DVector FindMinYPoint(List<T3DVector> dataset)
        {
            T3DVector result = null;
            double minY = double.MaxValue;

            foreach (T3DVector point in dataset)
            {
                if (point.Y < minY)
                {
                    minY = point.Y;
                    result = point;
                }
            }

            return result;
        }

        private static List<T3DVector> NearestPoints(List<T3DVector> dataset, T3DVector currentPoint, int kk)
        {
            List<VectorPlusScalar> distances = new List<VectorPlusScalar>();
            foreach (T3DVector point in dataset)
            {
                // Points are compared by reference, so a second copy of the current point at the
                // same position is still kept as a neighbour at distance 0.
                if (!ReferenceEquals(point, currentPoint))
                {
                    distances.Add(new VectorPlusScalar(point, Distance2D(point, currentPoint)));
                }
            }

            distances.Sort(DistanceComparison);

            List<T3DVector> result = new List<T3DVector>();
            for (int i = 0; i < Math.Min(kk, distances.Count); i++)
            {
                result.Add(distances[i]._P);
            }

            return result;
        }

        private static List<T3DVector> SortByAngle(List<T3DVector> kNearestPoints, T3DVector currentPoint, double prevAngle)
        {
            List<VectorPlusScalar> angles = new List<VectorPlusScalar>();
            foreach (T3DVector point in kNearestPoints)
            {
                // The angle is taken relative to the previous edge direction and folded into (-pi,
                // pi], so that candidates can be sorted by turn angle.
                double angle = prevAngle - ConcaveHull_Angle(currentPoint, point);
                if (angle < -Math.PI)
                {
                    angle += 2 * Math.PI;
                }
                if (angle > Math.PI)
                {
                    angle -= 2 * Math.PI;
                }
                angles.Add(new VectorPlusScalar(point, angle));
            }

            // AngleComparison sorts in descending order, so the largest turn relative to the
            // previous edge is tried first.
            angles.Sort(AngleComparison);

            List<T3DVector> result = new List<T3DVector>();
            foreach (VectorPlusScalar item in angles)
            {
                result.Add(item._P);
            }

            return result;
        }

        private static bool IntersectsQ(T3DVector p1, T3DVector p2, T3DVector q1, T3DVector q2)
        {
            double lambda;
            return LineSegmentIntercept(p1, p2, q1, q2, out lambda);
        }

        private static double ConcaveHull_Angle(T3DVector p1, T3DVector p2)
        {
            return Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
        }

        private static List<T3DVector> GetConcaveHull(List<T3DVector> pointsList, int k)
        {
            // The k value for each attempt is written to the console, and a newline is written on
            // success.
            Console.Write(k.ToString());

            // kk is at least 3; for example, k = 1 is raised to 3.
            int kk = Math.Max(k, 3);
            List<T3DVector> dataset = new List<T3DVector>(pointsList);

            if (dataset.Count < 3)
            {
                return new List<T3DVector>();
            }

            if (dataset.Count == 3)
            {
                return new List<T3DVector>(dataset);
            }

            // kk is limited to the number of other points, so NearestPoints can always return kk
            // items.
            kk = Math.Min(kk, dataset.Count - 1);

            T3DVector firstPoint = FindMinYPoint(dataset);
            List<T3DVector> hull = new List<T3DVector>();
            hull.Add(firstPoint);
            T3DVector currentPoint = firstPoint;
            dataset.Remove(firstPoint);

            double prevAngle = 0;
            int step = 2;

            // The loop runs until the walk returns to the first point; the step == 2 test lets the
            // first pass run while currentPoint still equals firstPoint, and it also stops when
            // the dataset runs out.
            while ((!ReferenceEquals(currentPoint, firstPoint) || step == 2) && dataset.Count > 0)
            {
                // Allow the hull to close once a few points have been added
                if (step == 5)
                {
                    dataset.Add(firstPoint);
                }

                List<T3DVector> kNearestPoints = NearestPoints(dataset, currentPoint, kk);
                List<T3DVector> cPoints = SortByAngle(kNearestPoints, currentPoint, prevAngle);

                bool its = true;
                int i = 0;
                while (its && i < cPoints.Count)
                {
                    i++;
                    // When the candidate is the first point, the edge that starts at the first
                    // point is left out of the crossing test, because the closing edge always
                    // touches it.
                    int lastPoint = ReferenceEquals(cPoints[i - 1], firstPoint) ? 1 : 0;
                    int j = 2;
                    its = false;
                    while (!its && j < hull.Count - lastPoint)
                    {
                        // The new edge runs from the last hull point to the candidate and is
                        // tested against earlier hull edges; j starts at 2 so the adjacent edge,
                        // which shares an end point, is never tested.
                        its = IntersectsQ(hull[step - 2], cPoints[i - 1], hull[step - 2 - j], hull[step - 1 - j]);
                        // j runs back along the hull edges that come before the last one.
                        j++;
                    }
                }

                // When every candidate crosses the hull, the whole build starts again from the
                // input list with one more neighbour, so each failure costs a full new pass; once
                // kk covers every other point, the result is empty.
                if (its)
                {
                    // All candidates intersect the hull - retry with more neighbours
                    return kk < pointsList.Count - 1 ? GetConcaveHull(pointsList, kk + 1) : new List<T3DVector>();
                }

                currentPoint = cPoints[i - 1];
                hull.Add(currentPoint);
                // prevAngle is the direction of the last hull edge; SortByAngle measures each
                // candidate against it, so the walk favours the sharpest turn.
                prevAngle = ConcaveHull_Angle(hull[step - 2], hull[step - 1]);
                dataset.Remove(currentPoint);
                step++;
            }

            // Any points still left in the dataset must fall inside the hull, or the build is
            // repeated with a larger k while one is left.
            bool allInside = true;
            foreach (T3DVector point in dataset)
            {
                if (!Is2DPtInside(hull, point, 1e-5))
                {
                    allInside = false;
                }
            }

            if (!allInside)
            {
                return kk < pointsList.Count - 1 ? GetConcaveHull(pointsList, kk + 1) : new List<T3DVector>();
            }

            Console.WriteLine();
            return hull;
        }

        /// <summary>
        /// Area of a 3D triangle (Heron's formula)
        /// </summary>
        public static double GetTriangle3DArea(T3DVector p1, T3DVector p2, T3DVector p3)
        {
            double a = Distance3D(p1, p2);
            double b = Distance3D(p2, p3);
            double c = Distance3D(p3, p1);
            double s = (a + b + c) / 2;
            // Rounding can make the product slightly negative for degenerate triangles, which
            // gives NaN.
            return Math.Sqrt(s * (s - a) * (s - b) * (s - c));
        }

        /// <summary>
        /// Returns true if the point lies inside the infinite prism with the triangle p1, p2, p3 as cross section
        /// </summary>
        public static bool IsPointInTriangularPrism(T3DVector p, T3DVector p1, T3DVector p2, T3DVector p3)
        {
            return IsPointLeftOfPlane(p, p1, p2, p3)
                && IsPointLeftOfPlane(p, p2, p3, p1)
                && IsPointLeftOfPlane(p, p3, p1, p2);
        }

        private static bool IsPointLeftOfPlane(T3DVector p, T3DVector p1, T3DVector p2, T3DVector p3)
        {
            T3DVector edge = p2.Sub(p1);
            T3DVector toThird = p3.Sub(p1);

            // Project the third vertex onto the edge
            T3DVector projection = new T3DVector(edge);
            // p3 is projected onto the edge line; inward points from its foot to p3, so the test
            // is a half-space through the edge, and it holds in 3D.
            projection.Scale(toThird.DotProduct(edge) / edge.DotProduct(edge));
            T3DVector foot = p1.Add(projection);

            T3DVector inward = p3.Sub(foot);
            return p.Sub(foot).DotProduct(inward) > 0;
        }

        public static List<T3DVector> GetPolygonMinSpacing(List<T3DVector> poly, double minSpacing)
        {
            List<T3DVector> result = new List<T3DVector>(poly);
            SetPolygonMinSpacing(result, minSpacing);
            return result;
        }

        /// <summary>
        /// Inserts mid points until no edge of the polygon is longer than minSpacing
        /// </summary>
        public static void SetPolygonMinSpacing(List<T3DVector> poly, double minSpacing)
        {
            int i = 0;
            while (i < poly.Count)
            {
                T3DVector p1 = poly[i];
                T3DVector p2 = poly[(i + 1) % poly.Count];

                // Edges are split in half until none is longer than minSpacing; an edge of 10 with
                // minSpacing 3 is split down to four edges of 2.5. A minSpacing of zero or less
                // never ends if two points differ.
                if (Distance3D(p1, p2) > minSpacing)
                {
                    poly.Insert(i + 1, T3DVector.FindIntermediate(p1, p2, 0.5));
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Tangent points on a circle seen from a point. Returns null if the point is inside the circle.
        /// </summary>
        public static T3DVector[] GetTangentPoints(T3DVector point, T3DVector centre, double radius)
        {
            double dx = centre.X - point.X;
            double dy = centre.Y - point.Y;

            if (dx == 0 && dy == 0)
            {
                return null;
            }

            double dist2 = dx * dx + dy * dy;
            double dist = Math.Sqrt(dist2);

            // A point on the circle gives both tangent points at the point itself.
            if (dist < radius)
            {
                return null;
            }

            double tangent2 = dist2 - radius * radius;
            double along = tangent2 / dist;
            // along is the distance from the point to the chord foot on the way to the centre, and
            // across is half the chord; for dist = 5 and radius 3 the tangent length is 4, along =
            // 3.2 and across = 2.4.
            double across = Math.Sqrt(tangent2 - along * along);

            return new T3DVector[]
            {
                new T3DVector(point.X + (dx * along - dy * across) / dist, point.Y + (dy * along + dx * across) / dist, point.Z),
                new T3DVector(point.X + (dx * along + dy * across) / dist, point.Y + (dy * along - dx * across) / dist, point.Z)
            };
        }

        /// <summary>
        /// The method takes a set of 3D point cloud points as input, and
        /// analyses their scatter to determine their directional variances
        /// in decreasing order.  I.e. it does an Orthogonal Plane Fit (OPF)
        /// to these points, and returns the normal to the plane that best fits
        /// the points.
        /// <para>Call with Data being a non-empty list of points. If its empty an exception is thrown. If the count of points is less than 
        /// 3 a new normal and new centroid are returned.</para>
        /// </summary>
        /// <param name="data">cloud of 3D points which the normal is calculated upon, not null and not empty</param>
        /// <param name="normal">normal to the plane.</param>
        /// <param name="centroid">The centroid of the input points. The plane passes through this point</param>
        /// <exception cref="System.Exception">The exception thrown is expected to be handled outside of this method. This is where the Data parameter points is null or empty</exception>
        public static void OrthogonalPlaneFit(List<T3DVector> data, out T3DVector normal, out T3DVector centroid)
        {
            if (data.Count == 0)
            {
                // An empty list throws; one or two points return zero vectors without an error.
                throw new Exception(strResources.stGeomAlgorInsufficientPoints);
            }

            if (data.Count < 3)
            {
                normal = new T3DVector();
                centroid = new T3DVector();
                return;
            }

            // The centroid is the plain mean of the points; the covariance below is a sum and not
            // divided by the count, which does not change the eigenvectors.
            centroid = new T3DVector();

            foreach (T3DVector point in data)
            {
                centroid.AddVector(point);
            }

            centroid.Scale(1.0 / data.Count);

            //Compute the relative coordinates using centroid as origin
            double[,] relative_coord = new double[3, data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                T3DVector point = data[i];
                relative_coord[0, i] = point.X - centroid.X;
                relative_coord[1, i] = point.Y - centroid.Y;
                relative_coord[2, i] = point.Z - centroid.Z;
            }

            //Form the covariance matrix by multiline the relative coordinates with itself (dot product involved)
            double[,] cov_matrix = new double[3, 3];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    double sum = 0.0;
                    for (int i = 0; i < data.Count; i++)
                    {
                        sum += (relative_coord[r, i] * relative_coord[c, i]);
                    }
                    cov_matrix[r, c] = sum;
                }
            }

            //Perform the eigen-decomposition using Jacobi Transformation
            double[] lambda;        // eigenvalues
            double[,] eigenvector;   // corresponding eigenvectors
            CalculateEigensystem(cov_matrix, out lambda, out eigenvector);

            //Use the two eigenvectors with the larger eigenvalues to span the plane
            T3DVector eigenvector1;
            T3DVector eigenvector2;
            // The eigenvector with the smallest eigenvalue is the plane normal; the two others are
            // crossed to rebuild it. When values are equal the else branch drops column 2.
            if (lambda[0] < lambda[1] && lambda[0] < lambda[2])
            {
                eigenvector1 = new T3DVector(eigenvector[0, 1],
                                                    eigenvector[1, 1],
                                                    eigenvector[2, 1]);

                eigenvector2 = new T3DVector(eigenvector[0, 2],
                                                    eigenvector[1, 2],
                                                    eigenvector[2, 2]);
            }
            else if (lambda[1] < lambda[0] && lambda[1] < lambda[2])
            {
                eigenvector1 = new T3DVector(eigenvector[0, 0],
                                                    eigenvector[1, 0],
                                                    eigenvector[2, 0]);

                eigenvector2 = new T3DVector(eigenvector[0, 2],
                                                    eigenvector[1, 2],
                                                    eigenvector[2, 2]);
            }
            else
            {
                eigenvector1 = new T3DVector(eigenvector[0, 0],
                                                    eigenvector[1, 0],
                                                    eigenvector[2, 0]);

                eigenvector2 = new T3DVector(eigenvector[0, 1],
                                                    eigenvector[1, 1],
                                                    eigenvector[2, 1]);
            }

            //Cross product between the eigen vectors
            normal = T3DVector.CrossProduct(eigenvector1, eigenvector2);

        }

        /// <summary>
        /// Calculate whether the line segemetns p1 to p2 intercepts with the line segment
        /// q1 to q2. The output parameter lambda is defined and the interscetion will only occur
        /// where 0.0 &lt;= lambda &lt;= 1.0.
        /// </summary>
        public static bool LineSegmentIntercept(T3DVector p1, T3DVector p2, T3DVector q1, T3DVector q2, out double lambda)
        {
            double p1X = p1.X;
            double p1Y = p1.Y;
            double p2X = p2.X;
            double p2Y = p2.Y;

            double q1X = q1.X;
            double q1Y = q1.Y;
            double q2X = q2.X;
            double q2Y = q2.Y;

            double eps = 0.001;

            lambda = -1000000;

            // This quick reject drops only pairs where q lies wholly beyond one end of p. It is
            // not a full bounding-box test.
            if ((p1X >= p2X && ((q1X <= q2X && q1X > p1X) || (q2X < q1X && q2X > p1X)))
                            ||
                            (p2X > p1X && ((q1X <= q2X && q1X > p2X) || (q2X < q1X && q2X > p2X)))
                            ||
                            (p1Y >= p2Y && ((q1Y <= q2Y && q1Y > p1Y) || (q2Y < q1Y && q2Y > p1Y)))
                            ||
                            (p2Y > p1Y && ((q1Y <= q2Y && q1Y > p2Y) || (q2Y < q1Y && q2Y > p2Y))))
            {
                return false;

            }

            double Ddiv = (p2X - p1X) * (q2Y - q1Y) - (q2X - q1X) * (p2Y - p1Y);

            if (Ddiv == 0)
            {
                return false;
            }

            lambda = ((q1X - p1X) * (q2Y - q1Y) - (q2X - q1X) * (q1Y - p1Y)) / Ddiv;
            double Nu = ((q1X - p1X) * (p2Y - p1Y) - (p2X - p1X) * (q1Y - p1Y)) / Ddiv;
            // lambda and Nu accept values within 0.001 outside [0, 1], so a touch at an end point
            // counts as a crossing.
            return ((-eps < lambda) && (lambda < 1.0 + eps) && (-eps < Nu) && (Nu < 1.0 + eps));
        }

        /// <summary>
        /// Calculate whether the line segemetns
        /// p1 to p2 intercepts with the line segment
        /// q1 to q2.
        /// The output parameter lambda is defined and the interscetion will only occur
        /// where -infinity &lt;= lambda &lt;= infinity
        ///
        /// </summary>
        public static bool FullLineIntercept(T3DVector p1, T3DVector p2, T3DVector q1, T3DVector q2, out double lambda)
        {
            double p1X = p1.X;
            double p1Y = p1.Y;
            double p2X = p2.X;
            double p2Y = p2.Y;
            double q1X = q1.X;
            double q1Y = q1.Y;
            double q2X = q2.X;
            double q2Y = q2.Y;

            lambda = -1000000;

            double Ddiv = (p2X - p1X) * (q2Y - q1Y) - (q2X - q1X) * (p2Y - p1Y);

            if (Math.Abs(Ddiv) < 0.0001)
            {
                return false;
            }

            lambda = ((q1X - p1X) * (q2Y - q1Y) - (q2X - q1X) * (q1Y - p1Y)) / Ddiv;
            return true;
        }

        /// <summary>
        /// Calculate whether the line segement p1 to p2 intercepts with the direct line segment
        /// from q1 to q2. Meaning an arrow that point from q1 to q2
        /// The output parameter "lambda" is defined and the interscetion will only occur
        /// where (0.0) &lt;= lambda &lt;= 1.0.
        /// </summary>
        public static bool DirectedLineSegmentIntercept(T3DVector p1, T3DVector p2, T3DVector q1, T3DVector q2, out double lambda)
        {
            double p1X = p1.X;
            double p1Y = p1.Y;
            double p2X = p2.X;
            double p2Y = p2.Y;

            double q1X = q1.X;
            double q1Y = q1.Y;
            double q2X = q2.X;
            double q2Y = q2.Y;

            double eps = 0.001;

            lambda = -1000000;

            double Ddiv = (p2X - p1X) * (q2Y - q1Y) - (q2X - q1X) * (p2Y - p1Y);

            if (Ddiv == 0)
            {
                return false;
            }

            lambda = ((q1X - p1X) * (q2Y - q1Y) - (q2X - q1X) * (q1Y - p1Y)) / Ddiv;
            double Nu = ((q1X - p1X) * (p2Y - p1Y) - (p2X - p1X) * (q1Y - p1Y)) / Ddiv;
            // lambda must be above eps, so a crossing at the start of p is not counted.
            return (eps < lambda && lambda < 1 + eps && (-eps) < Nu && Nu < 1 + eps);
        }

        /// <summary>
        /// Calculate whether the line segment p1 to p2 intercepts with the line
        /// q1 to q2.
        /// The output parameter lambda is defined and the interscetion will only occur
        /// as long as (0.0) &lt;= lambda.
        /// </summary>
        public static bool DirectedLineIntercept(T3DVector p1, T3DVector p2, T3DVector q1, T3DVector q2, out double lambda)
        {
            double p1X = p1.X;
            double p1Y = p1.Y;

            double p2X = p2.X;
            double p2Y = p2.Y;

            double q1X = q1.X;
            double q1Y = q1.Y;

            double q2X = q2.X;
            double q2Y = q2.Y;

            double eps = 0.001;

            lambda = -1000000;

            double Ddiv = (p2X - p1X) * (q2Y - q1Y) - (q2X - q1X) * (p2Y - p1Y);

            if (Ddiv == 0.0)
            {
                return false;
            }

            lambda = ((q1X - p1X) * (q2Y - q1Y) - (q2X - q1X) * (q1Y - p1Y)) / Ddiv;
            double Nu = ((q1X - p1X) * (p2Y - p1Y) - (p2X - p1X) * (q1Y - p1Y)) / Ddiv;

            // The q segment is open at both ends, and p is a ray starting just after p1.
            return (eps < lambda && eps < Nu && Nu < (1.0 - eps));
        }

        /// <summary>
        /// Calculates the Volume of a Tetrahedron
        /// </summary>
        public static double TetrahedronVolume(T3DVector v1, T3DVector v2, T3DVector v3, T3DVector v4)
        {
            return TetrahedronVolume(v2 - v1, v3 - v1, v4 - v1);
        }

        /// <summary>
        /// Calculates the Volume of a Tetrahedron
        /// </summary>
        public static double TetrahedronVolume(T3DVector v1, T3DVector v2, T3DVector v3)
        {

            // This is the signed triple product over 6; the sign follows the handedness of v1, v2
            // and v3.
            return (v1.X * (v2.Y * v3.Z - v3.Y * v2.Z) - v1.Y * (v2.X * v3.Z - v3.X * v2.Z) + v1.Z * (v2.X * v3.Y - v3.X * v2.Y)) / 6.0;
        }

        /// <summary>
        /// Find the shortest distance from a point p to a line through p1 and p2
        /// </summary>
        public static double DistancePointToLine(T3DVector p, T3DVector p1, T3DVector p2)
        {
            double L = Distance2D(p1, p2);
            // Lines shorter than 0.001 are treated as the point p1.
            if (L < 0.001)
            {
                return Distance2D(p, p1);
            }
            return Math.Abs((p2.X - p1.X) * (p.Y - p1.Y) - (p2.Y - p1.Y) * (p.X - p1.X)) / L;
        }

        public static double DistancePointToLineSegment(T3DVector p0, T3DVector p1, T3DVector p2)
        {
            double l2 = Math.Sqrt(Sqr(p2.X - p1.X) + Sqr(p2.Y - p1.Y));
            if (l2 == 0)
            {
                return Distance2D(p0, p1);
            }

            // u is the projection length, not a fraction, so it is compared with l2, the segment
            // length.
            double u = ((p0.X - p1.X) * (p2.X - p1.X) + (p0.Y - p1.Y) * (p2.Y - p1.Y)) / l2;
            if (u <= 0)
            {
                return Distance2D(p0, p1);
            }

            if (u >= l2)
            {
                return Distance2D(p0, p2);
            }

            return Math.Abs((p0.X - p1.X) * (p2.Y - p1.Y) - (p0.Y - p1.Y) * (p2.X - p1.X)) / l2;
        }

        /// <summary>
        /// Find the shortest distance in 3D from a point p0 to a line segment with end points p1 and p2.
        /// </summary>
        public static double DistancePointToLineSegment3D(T3DVector p0, T3DVector p1, T3DVector p2)
        {
            // Vector from p1 to p2
            double L = (p2 - p1).Magnitude();
            if (L < 0.001)
            {
                return Distance3D(p0, p1);
            }

            // U is the distance along the segment from p1, so the clamp compares it with L.
            double U = T3DVector.DotProduct(p0 - p1, p2 - p1) / L;
            if (U <= 0)
            {
                return Distance3D(p0, p1);
            }

            if (U >= L)
            {
                return Distance3D(p0, p2);
            }

            return T3DVector.CrossProduct(p0 - p1, p2 - p1).Magnitude() / L;
        }

        /// <summary>
        /// Find the shortest distance from a point p0 to a line segment with end points p1 and p2.
        /// </summary>
        /// <param name="p0"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="nearPt">The point on the line nearest the pint p0</param>
        /// <returns></returns>
        public static double DistancePointToLineSegment3D(T3DVector p0, T3DVector p1, T3DVector p2, out T3DVector nearPt)
        {
            // Vector from p1 to p2
            double L = (p2 - p1).Magnitude();
            if (L < 0.001)
            {
                // Near point p1
                nearPt = new T3DVector(p1);
                return Distance3D(p0, p1);
            }

            double U = T3DVector.DotProduct(p0 - p1, p2 - p1) / L;
            if (U <= 0)
            {
                // Near point p1
                nearPt = new T3DVector(p1);
                return Distance3D(p0, p1);
            }

            if (U >= L)
            {
                // Near point p2
                nearPt = new T3DVector(p2);
                return Distance3D(p0, p2);
            }

            // Find the near point
            nearPt = T3DVector.FindIntermediate(p1, p2, U / L);

            return T3DVector.CrossProduct(p0 - p1, p2 - p1).Magnitude() / L;
        }

        /// <summary>
        /// Find the signed distance from a point p to a line through p1 and p2
        /// </summary>
        public static double SignedDistancePointToLine(T3DVector p0, T3DVector p1, T3DVector p2)
        {
            double l2 = Math.Sqrt(Sqr(p2.X - p1.X) + Sqr(p2.Y - p1.Y));
            // Dividing by a zero-length line gives NaN or infinity; the sign is positive for
            // points to the right of p1 to p2.
            return ((p0.X - p1.X) * (p2.Y - p1.Y) - (p0.Y - p1.Y) * (p2.X - p1.X)) / l2;
        }

        /// <summary>
        /// Find the distance from origin to the intercept of the line from origin in the direction (a,b),
        /// up to the nearest point on the polygon in the direction (a, b)
        /// </summary>
        public static double DistanceToIntercept(List<T3DVector> points, T3DVector origin, double a, double b)
        {
            T3DVector p2 = new T3DVector(origin);
            p2.AddOffset(a, b, 0);
            double best = double.MaxValue;

            for (int i = 0; i < points.Count; i++)
            {
                T3DVector p0 = points[i];
                T3DVector p1 = points[(i + 1) % points.Count];
                double lambda;
                if (DirectedLineIntercept(origin, p2, p0, p1, out lambda))
                {
                    best = Math.Min(best, lambda * Distance2D(origin, p2));
                }
            }

            return best;
        }

        public static T3DVector Centroid(List<T3DVector> aPoly)
        {
            if (aPoly.Count < 3)
            {
                return null;
            }

            T3DVector res = new T3DVector();

            for (int i = 0; i < aPoly.Count; i++)
            {
                T3DVector p1 = aPoly[i];
                T3DVector p2 = aPoly[(i + 1) % aPoly.Count];

                res.X += (p1.X + p2.X) * (p1.X * p2.Y - p2.X * p1.Y);
                res.Y += (p1.Y + p2.Y) * (p1.X * p2.Y - p2.X * p1.Y);
            }

            double area = Get2DArea(aPoly);

            // This is the centroid using the signed area; a zero area divides by zero. Z is left
            // at its default.
            res.X /= 6 * area;
            res.Y /= 6 * area;

            return res;
        }

        public static T3DVector Centre(List<T3DVector> aPoly)
        {
            if (aPoly.Count == 0)
            {
                return null;
            }
            T3DVector res = new T3DVector();
            foreach (T3DVector V in aPoly)
            {
                res.X += V.X;
                res.Y += V.Y;
            }
            res.X /= aPoly.Count;
            res.Y /= aPoly.Count;
            return res;
        }

        public static T3DVector Centre3D(List<T3DVector> aPoly)
        {
            if (aPoly.Count == 0)
            {
                return null;
            }

            T3DVector res = new T3DVector();
            foreach (T3DVector V in aPoly)
            {
                res += V;
            }

            res.X /= aPoly.Count;
            res.Y /= aPoly.Count;
            res.Z /= aPoly.Count;
            return res;
        }

        /// <summary>
        /// This takes the normal and start point of a plane from inside the PolarVector passed in.
        /// </summary>
        /// <param name="normalVector"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="intP"></param>
        public static bool LineSegmentCrossesPlane(PolarVector normalVector, T3DVector p1, T3DVector p2, out T3DVector intP)
        {
            return LineSegmentCrossesPlane(normalVector.StartPt, normalVector, p1, p2, out intP);
        }

        public static bool LineSegmentCrossesPlane(T3DVector startPt, T3DVector normalVector, T3DVector p1, T3DVector p2, out T3DVector intP)
        {
            double Result;
            // The plane is n·x = d with d = n·startPt, so the normal need not be unit length.
            Result = normalVector.X * startPt.X + normalVector.Y * startPt.Y + normalVector.Z * startPt.Z;
            return LineSegmentCrossesPlane(normalVector.X, normalVector.Y, normalVector.Z, Result, p1, p2, out intP);
        }

        public static bool LineSegmentCrossesPlane(double a, double b, double c, double d, T3DVector p1, T3DVector p2, out T3DVector intP)
        {
            // Intersection of normal vector from point with plane
            double Dx = p2.X - p1.X;
            double Dy = p2.Y - p1.Y;
            double Dz = p2.Z - p1.Z;
            double Denom = a * Dx + b * Dy + c * Dz;

            if (Math.Abs(Denom) < 0.001)
            {
                intP = null;
                return false;
            }
            else
            {
                // Mu is the fraction along p1 to p2 where the plane is reached; intP is set even
                // when the crossing falls outside the segment and false is returned.
                double Mu = (d - (a * p1.X + b * p1.Y + c * p1.Z)) / Denom;
                intP = new T3DVector(p1.X + Dx * Mu, p1.Y + Dy * Mu, p1.Z + Dz * Mu);
                return (Mu >= 0.0) && (Mu <= 1.0);
            }
        }

        public static double FindClosestApproachSegment(T3DVector RefPt, T3DVector aPt, T3DVector bPt, T3DVector ResPt)
        {

            double Ex = bPt.X - aPt.X;
            double Ey = bPt.Y - aPt.Y;
            double L2 = Math.Sqrt(Ex * Ex + Ey * Ey);

            if (Math.Abs(L2) < 0.001)
            {
                ResPt.AssignData(aPt);
            }
            else
            {
                // Here u is a fraction in [0, 1], because it is divided by the squared length.
                double u = ((RefPt.X - aPt.X) * (bPt.X - aPt.X)
                                + (RefPt.Y - aPt.Y) * (bPt.Y - aPt.Y)) / (L2 * L2);
                if (u <= 0.0)
                {
                    ResPt.AssignData(aPt);
                }
                else if (u >= 1.0)
                {
                    ResPt.AssignData(bPt);
                }
                else
                {
                    ResPt.X = aPt.X + u * (bPt.X - aPt.X);
                    ResPt.Y = aPt.Y + u * (bPt.Y - aPt.Y);
                    ResPt.Z = aPt.Z + u * (bPt.Z - aPt.Z);
                }
            }

            return Distance2D(ResPt, RefPt);
        }

        /// <summary>
        /// Find the closest point on segment AB to RefPt
        /// </summary>
        /// <param name="RefPt">Point to compare</param>
        /// <param name="aPt">point A</param>
        /// <param name="bPt">point B</param>
        /// <param name="Result">output: point on AB closest to RefPt</param>
        /// <param name="u">output: how far from A to B will the closest point has been found</param>
        /// <returns>Distance from RefPt to Result</returns>
        public static double FindClosestApproachSegment(T3DVector RefPt, T3DVector aPt, T3DVector bPt, T3DVector Result, out double u)
        {
            double Ex = bPt.X - aPt.X;
            double Ey = bPt.Y - aPt.Y;
            double L2 = Math.Sqrt(Ex * Ex + Ey * Ey);

            if (Math.Abs(L2) < 0.001)
            {
                u = 0;
                Result.AssignData(aPt);
            }
            else
            {
                u = ((RefPt.X - aPt.X) * (bPt.X - aPt.X)
                                + (RefPt.Y - aPt.Y) * (bPt.Y - aPt.Y)) / (L2 * L2);
                if (u <= 0.0)
                {
                    u = 0;
                    Result.AssignData(aPt);
                }
                else if (u >= 1.0)
                {
                    u = 1;
                    Result.AssignData(bPt);
                }
                else
                {
                    Result.AssignData(aPt + u * (bPt - aPt));
                }
            }


            return Distance2D(Result, RefPt);
        }

        /// <summary>
        /// Find the closest point on the line through A and B to RefPt
        /// </summary>
        /// <param name="RefPt">Point to compare</param>
        /// <param name="aPt">point A</param>
        /// <param name="bPt">point B</param>
        /// <param name="Result">output: point on AB closest to RefPt</param>
        /// <param name="u">output: how far from A to B will the closest point has been found</param>
        /// <returns>Distance from RefPt to Result</returns>
        public static double FindClosestApproach3D(T3DVector RefPt, T3DVector aPt, T3DVector bPt, T3DVector Result, out double u)
        {
            double Ex = bPt.X - aPt.X;
            double Ey = bPt.Y - aPt.Y;
            double Ez = bPt.Z - aPt.Z;
            double L2 = Math.Sqrt(Ex * Ex + Ey * Ey + Ez * Ez);

            if (Math.Abs(L2) < 0.001)
            {
                u = 0;
                Result.AssignData(aPt);
            }
            else
            {
                // u is not clamped, so the result can lie on the line beyond A or B.
                u = ((RefPt.X - aPt.X) * Ex +
                    (RefPt.Y - aPt.Y) * Ey +
                    (RefPt.Z - aPt.Z) * Ez)
                    / (L2 * L2);

                Result.X = aPt.X + u * Ex;
                Result.Y = aPt.Y + u * Ey;
                Result.Z = aPt.Z + u * Ez;
            }

            return Distance3D(Result, RefPt);
        }

        /// <summary>
        /// Returns the Centre of Mass of a list of points.
        /// </summary>
        ///
        /// <remarks>
        /// Mass is gauged by the number of points.
        /// Throws for no points. Gives the average of the points.
        /// </remarks>
        public static T3DVector CentreOfMass(List<T3DVector> points)
        {
            if (points.Count == 0)
            {
                // An empty list throws rather than divide by zero.
                throw new Exception("Not enough points to calculate Centre of Mass");
            }

            T3DVector sum = new T3DVector();

            foreach (T3DVector point in points)
            {
                sum.AddVector(point);
            }

            sum.Scale(1 / ((double) points.Count));


            return sum;
        }

        /// <summary>
        /// Solves a 3x3 linear system with Cramer's rule. Returns false if the system is singular.
        /// </summary>
        internal static bool Cramer(double a11, double a12, double a13, double a21, double a22, double a23, double a31, double a32, double a33, double b1, double b2, double b3, out double a1, out double a2, out double a3)
        {
            /* Cramers rule:
            *  |a11x1+a12x2+a13x3 = b1|   |a11 a12 a13|     |a11 a12 a13|    |a11 a12 a13|
            *  |a21x1+a22x2+a23x3 = b2| = |a21 a22 a23|x1 + |a21 a22 a23|x2+|a21 a22 a23|x3
            *  |a31x1+a32x2+a33x3 = b3|   |a31 a32 a33|     |a31 a32 a33|    |a31 a32 a33|
            *  x1 = D1/D, x2 = D2/D, x3 = D3/D, D != 0*/

            const double EPSILON = 1e-08; // accuracy required.

            // test if determinant of main matrix is 0.
            double d = a11 * (a22 * a33 - a23 * a32) - a12 * (a21 * a33 - a31 * a23) + a13 * (a21 * a32 - a31 * a22);
            if (System.Math.Abs(d) < EPSILON) // test if denom is zero.
            {
                // When the system is singular the outputs are zeroed.
                a1 = a2 = a3 = 0;         // for lack of something better
                return false;
            }
            else
            {
                a1 = (b1 * (a22 * a33 - a23 * a32) - a12 * (b2 * a33 - b3 * a23) + a13 * (b2 * a32 - b3 * a22)) / d;
                a2 = (a11 * (b2 * a33 - b3 * a23) - b1 * (a21 * a33 - a31 * a23) + a13 * (a21 * b3 - a31 * b2)) / d;
                a3 = (a11 * (a22 * b3 - a32 * b2) - a12 * (a21 * b3 - a31 * b2) + b1 * (a21 * a32 - a31 * a22)) / d;

                return true;
            }
        }
        /// <summary>
        /// Compute the least squares plane. Exits if the point set is null or empty.
        /// Looking for solution of the form z = a1 + a2*x + a3*y
        /// </summary>
        ///
        /// <param name="Data">
        /// The data input which the plane the plane is formed upon.
        /// </param>
        ///
        public static bool CalcLeastSquaresPlane(List<T3DVector> Data, out double a1, out double a2, out double a3)
        {
            a1 = a2 = a3 = 0;
            double sum1 = 0;
            double sum_x = 0;
            double sum_y = 0;
            double sum_z = 0;
            double sum_xs = 0;
            double sum_ys = 0;
            double sum_xy = 0;
            double sum_xz = 0;
            double sum_yz = 0;

            if (Data == null || Data.Count == 0)
            {
                return false;
            }

            try
            {
                for (int n = 0; n < Data.Count; n++)
                {

                    sum1++;

                    sum_x += Data[n].X;
                    sum_y += Data[n].Y;
                    sum_z += Data[n].Z;

                    sum_xs += (Data[n].X * Data[n].X);
                    sum_ys += (Data[n].Y * Data[n].Y);

                    sum_xy += (Data[n].X * Data[n].Y);
                    sum_xz += (Data[n].X * Data[n].Z);
                    sum_yz += (Data[n].Y * Data[n].Z);
                }

                // These are the normal equations for z = a1 + a2·x + a3·y; the matrix is
                // symmetric, built from the point sums.
                return Cramer(sum1,   //Main Det.
                                                sum_x,
                                                sum_y,
                                                sum_x,
                                                sum_xs,
                                                sum_xy,
                                                sum_y,
                                                sum_xy,
                                                sum_ys,
                                                sum_z,
                                                sum_xz,
                                                sum_yz,
                                                out a1,
                                                out a2,
                                                out a3
                );
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CalcWeightedLeastSquaresPlane(List<T3DVector> Data, double[] Weights, out double a1, out double a2, out double a3)
        {
            double sum1 = 0;
            double sum_x = 0;
            double sum_y = 0;
            double sum_z = 0;
            double sum_xs = 0;
            double sum_ys = 0;
            double sum_xy = 0;
            double sum_xz = 0;
            double sum_yz = 0;

            a1 = a2 = a3 = 0;

            if (Data == null || Data.Count == 0)
            {
                return false;
            }

            for (int n = 0; n < Data.Count; n++)
            {

                double x = Data[n].X;
                double y = Data[n].Y;
                double z = Data[n].Z;
                // Weights must have at least Data.Count entries, indexed the same as Data.
                double w = Weights[n];

                sum1 += w * 1;
                sum_x += w * x;
                sum_y += w * y;
                sum_z += w * z;

                sum_xs += (w * x * x);
                sum_ys += (w * y * y);

                sum_xy += (w * x * y);
                sum_xz += (w * x * z);
                sum_yz += (w * y * z);
            }

            return Cramer(sum1,   //Main Det.
                                        sum_x,
                                        sum_y,
                                        sum_x,
                                        sum_xs,
                                        sum_xy,
                                        sum_y,
                                        sum_xy,
                                        sum_ys,
                                        sum_z,
                                        sum_xz,
                                        sum_yz,
                                        out a1,
                                        out a2,
                                        out a3
        );
        }

        /// <summary>
        /// Computes the equation of the line of best fit in the y vs. x plane
        /// using least squares. Assumes that the input is of the form
        /// {(x1, y1), (x2, y2),... (xn, yn)}
        /// </summary>
        ///
        /// <remarks>
        /// Returns the gradient of the line along with the intercept.
        /// </remarks>
        ///
        public static bool CalcLeastSquaresLine2D(List<T3DVector> points, out double intercept, out double slope, out double rSquared)
        {
            slope = 0;
            intercept = 0;
            rSquared = 0.0;

            int N = 0;
            double sumx = 0.0;
            double sumY = 0.0;
            double sumxY = 0.0;
            double sumxx = 0.0;
            double sumYY = 0.0;

            if (points.Count < 2)
            {
                return false;
            }

            // Calculations
            foreach (T3DVector point in points)
            {
                N++;
                sumxY = sumxY + (point.X * point.Y);  //sum of x*Y
                sumx = sumx + point.X;         //sum of x
                sumY = sumY + point.Y;         //sum of Y
                sumxx = sumxx + (point.X * point.X);  //sum of x squared
                sumYY = sumYY + (point.Y * point.Y);  //sum of Y squared
            }

            // Denom is zero when every x is equal; the line cannot be fitted as y against x in
            // that case.
            double Denom = N * sumxx - sumx * sumx;
            double D1 = N * sumYY - sumY * sumY;

            if (Math.Abs(Denom) < 0.000001)
            {
                return false;
            }

            // Slope found here
            slope = (N * sumxY - sumx * sumY) / Denom;
            intercept = (sumY * sumxx - sumx * sumxY) / Denom;

            // Code to calculate r2
            rSquared = (N * sumxY - sumx * sumY) * (N * sumxY - sumx * sumY) / (Denom * D1);

            return true;
        }

        /// <summary>
        /// Eigenvalues and eigenvectors of a symmetric 3 x 3 matrix using the Jacobi method.
        /// </summary>
        /// <remarks>
        /// The matrix is diagonalised with a series of rotations that cancel the off diagonal elements.
        /// The eigenvectors are returned as the columns of r.
        /// </remarks>
        private static void CalculateEigensystem(double[,] m, out double[] lambda, out double[,] r)
        {
            var sm11 = m[0, 0];
            var sm12 = m[0, 1];
            var sm13 = m[0, 2];
            var sm22 = m[1, 1];
            var sm23 = m[1, 2];
            var sm33 = m[2, 2];

            r = new double[3, 3];
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    r[i, j] = i == j ? 1 : 0;
                }
            }

            // Three rotations per pass for up to 32 passes, stopping early when every off-diagonal
            // value is below 1e-6.
            var ITERATION_MAX = 32;
            for (var iter = 0; iter < ITERATION_MAX; iter++)
            {

                //Check for Convergence
                if ((Math.Abs(sm12) < (1.0e-6)) &&
                                (Math.Abs(sm13) < (1.0e-6)) &&
                                (Math.Abs(sm23) < (1.0e-6)))
                    break;

                // Do normal Jacobi
                if (sm12 != 0.0)
                {
                    var tmp1 = (sm22 - sm11) * 0.5 / sm12;
                    var tmp2 = tmp1 * tmp1;
                    var tmp3 = tmp2 + 1.0;
                    // tmp4 is the tangent of the rotation angle, using the smaller root; when tmp1
                    // is so large that tmp1² + 1 equals tmp1², the 0.5 / tmp1 approximation avoids
                    // cancellation.
                    var tmp4 = tmp3 != tmp2
                                    ? (tmp1 < 0 ? (-1.0f) : (1.0f)) * (Math.Sqrt(tmp3) - Math.Abs(tmp1))
                                    : (0.5 / tmp1);
                    var tmp5 = 1.0 / Math.Sqrt(tmp4 * tmp4 + 1.0);
                    var tmp6 = tmp5 * tmp4;

                    // Only the upper triangle is kept, since the matrix is symmetric; each
                    // rotation zeroes one off-diagonal value and mixes the other two.
                    sm11 -= tmp4 * sm12;
                    sm22 += tmp4 * sm12;
                    sm12 = 0.0;

                    var tmp7 = tmp5 * sm13 - tmp6 * sm23;
                    sm23 = tmp6 * sm13 + tmp5 * sm23;
                    sm13 = tmp7;

                    // The same rotation is applied to the columns of r, which build up the
                    // eigenvectors as columns.
                    for (var i = 0; i < 3; i++)
                    {
                        tmp7 = tmp5 * r[i, 0] - tmp6 * r[i, 1];
                        r[i, 1] = tmp6 * r[i, 0] + tmp5 * r[i, 1];
                        r[i, 0] = tmp7;
                    }
                }

                // Do Jacobi with x and z
                if (sm13 != 0.0)
                {
                    var tmp1 = (sm33 - sm11) * 0.5 / sm13;
                    var tmp2 = tmp1 * tmp1;
                    var tmp3 = tmp2 + 1.0;
                    var tmp4 = tmp3 != tmp2
                                    ? ((tmp1 < 0f) ? -1.0f : 1.0f) * (Math.Sqrt(tmp3) - Math.Abs(tmp1))
                                    : 0.5 / tmp1;
                    var tmp5 = 1.0 / Math.Sqrt(tmp4 * tmp4 + 1.0);
                    var tmp6 = tmp5 * tmp4;

                    sm11 -= tmp4 * sm13;
                    sm33 += tmp4 * sm13;
                    sm13 = 0.0;

                    var tmp7 = tmp5 * sm12 - tmp6 * sm23;
                    sm23 = tmp6 * sm12 + tmp5 * sm23;
                    sm12 = tmp7;

                    for (var i = 0; i < 3; i++)
                    {
                        tmp7 = tmp5 * r[i, 0] - tmp6 * r[i, 2];
                        r[i, 2] = tmp6 * r[i, 0] + tmp5 * r[i, 2];
                        r[i, 0] = tmp7;
                    }
                }

                // Do jacobi with y and z
                if (sm23 != 0.0)
                {
                    var tmp1 = (sm33 - sm22) * 0.5 / sm23;
                    var tmp2 = tmp1 * tmp1;
                    var tmp3 = tmp2 + 1.0;
                    var tmp4 = tmp3 != tmp2
                                    ? ((tmp1 < 0f) ? -1.0f : 1.0f) * (Math.Sqrt(tmp3) - Math.Abs(tmp1))
                                    : 0.5 / tmp1;
                    var tmp5 = 1.0 / Math.Sqrt(tmp4 * tmp4 + 1.0);
                    var tmp6 = tmp5 * tmp4;

                    sm22 -= tmp4 * sm23;
                    sm33 += tmp4 * sm23;
                    sm23 = 0.0;

                    var tmp7 = tmp5 * sm12 - tmp6 * sm13;
                    sm13 = tmp6 * sm12 + tmp5 * sm13;
                    sm12 = tmp7;

                    for (var i = 0; i < 3; i++)
                    {
                        tmp7 = tmp5 * r[i, 1] - tmp6 * r[i, 2];
                        r[i, 2] = tmp6 * r[i, 1] + tmp5 * r[i, 2];
                        r[i, 1] = tmp7;
                    }
                }
            }

            // obtain Eigenvalues from the diagonalised matrix
            lambda = new double[3];
            lambda[0] = sm11;
            lambda[1] = sm22;
            lambda[2] = sm33;
        }

        private static Comparison<VectorPlusScalar> DistanceComparison = (p1, p2) => p1._Val.CompareTo(p2._Val);

        private static Comparison<VectorPlusScalar> AngleComparison = (p1, p2) => p2._Val.CompareTo(p1._Val);

        /// <summary>
        /// A vector with the position along a line at which it was found
        /// </summary>
        public class T4DVector : T3DVector
        {
            public double Mu;

            public T4DVector(double x, double y, double z)
                : base(x, y, z)
            {
            }
        }

        private class VectorPlusScalar
        {
            public T3DVector _P;
            public double _Val;

            public VectorPlusScalar(T3DVector p, double val)
            {
                _P = p;
                _Val = val;
            }
        }
    }
}
