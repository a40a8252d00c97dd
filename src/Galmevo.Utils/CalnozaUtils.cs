/*
 * Holds a one-dimensional minimiser that mixes golden-section steps with parabolic interpolation.
 */
using System;

namespace Galmevo.Utils
{
    public static class CalnozaUtils
    {
        /// <summary>
        /// Finds a minimum of f(x, data) by Brent's method, given a bracket ax &lt; bx &lt; cx (or
        /// reversed) with f(bx) below f(ax) and f(cx). The abscissa is found to a fractional
        /// tolerance tol and returned in xmin; the return value is f(xmin).
        /// </summary>
        public static double FunctionMin(double ax, double bx, double cx, double tol, Func<double, object, double> f, out double xmin, object data)
        {
            const int maxIterations = 100;
            // This is (3 - sqrt 5) / 2: each golden-section step goes this fraction of the way
            // into the larger part of the bracket.
            const double goldenSection = 0.3819660;
            // Keeps the tolerance above zero when the minimum lies at x = 0, where tol * |x| would
            // vanish.
            const double zeps = 1.0e-10;

            double a = Math.Min(ax, cx);
            double b = Math.Max(ax, cx);
            // x is the lowest point found, w the second lowest and v the previous w. d is the last
            // step and e the step before it.
            double x = bx, w = bx, v = bx;
            double fx = f(x, data), fw = fx, fv = fx;
            double d = 0.0, e = 0.0;

            for (int iter = 0; iter < maxIterations; iter++)
            {
                double xm = 0.5 * (a + b);
                double tol1 = tol * Math.Abs(x) + zeps;
                double tol2 = 2.0 * tol1;
                // Stops once the bracket [a, b] fits within about 2 * tol1 around x. After 100
                // iterations the best point so far is returned instead.
                if (Math.Abs(x - xm) <= (tol2 - 0.5 * (b - a)))
                    break;

                if (Math.Abs(e) > tol1)
                {
                    // Try a parabola through x, v and w.
                    double r = (x - w) * (fx - fv);
                    double q = (x - v) * (fx - fw);
                    double p = (x - v) * q - (x - w) * r;
                    q = 2.0 * (q - r);
                    if (q > 0.0)
                        p = -p;
                    q = Math.Abs(q);
                    double etemp = e;
                    e = d;
                    // The parabolic step is refused when it would leave the bracket or would not
                    // be smaller than half the step before last.
                    if (Math.Abs(p) >= Math.Abs(0.5 * q * etemp) || p <= q * (a - x) || p >= q * (b - x))
                    {
                        // Golden section into the larger half: with a = 0, b = 1 and x = 0.3, e =
                        // 0.7 and d = 0.267, so u = 0.567.
                        e = x >= xm ? a - x : b - x;
                        d = goldenSection * e;
                    }
                    else
                    {
                        d = p / q;
                        double u0 = x + d;
                        if (u0 - a < tol2 || b - u0 < tol2)
                            d = xm - x >= 0 ? tol1 : -tol1;
                    }
                }
                else
                {
                    e = x >= xm ? a - x : b - x;
                    d = goldenSection * e;
                }

                // A step shorter than tol1 is lengthened to tol1 in its own direction.
                double u = Math.Abs(d) >= tol1 ? x + d : x + (d >= 0 ? tol1 : -tol1);
                double fu = f(u, data);
                if (fu <= fx)
                {
                    if (u >= x) a = x; else b = x;
                    v = w; fv = fw;
                    w = x; fw = fx;
                    x = u; fx = fu;
                }
                else
                {
                    if (u < x) a = u; else b = u;
                    if (fu <= fw || w == x)
                    {
                        v = w; fv = fw;
                        w = u; fw = fu;
                    }
                    else if (fu <= fv || v == x || v == w)
                    {
                        v = u; fv = fu;
                    }
                }
            }
            xmin = x;
            return fx;
        }
    }
}
