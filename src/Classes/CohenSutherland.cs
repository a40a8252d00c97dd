using System;
using System.Linq;
using System.Drawing;

namespace Galmevo.EVLibrary.Classes
{
    /// <summary>
    /// Clips a 2D segment to an axis-aligned rectangle using the Cohen-Sutherland outcode method.
    /// </summary>
    public class CohenSutherland
    {
        #region --------------------------------------  Private Enumerated Region --------------------------------------
        /// <summary>
        /// Simple enumeration added for Cohen-Sutherland line clipping algorithm.
        /// </summary>
        [Flags]     
        private enum Region
        {
            INSIDE = 0, // 0000
            LEFT = 1,   // 0001
            RIGHT = 2,  // 0010
            BOTTOM = 4, // 0100
            TOP = 8,    // 1000
        }
        #endregion
       #region -------------------------------------- Private Static Methods   --------------------------------------
        /// <summary>
        /// Compute the bit code for a point (x, y) using the clip rectangle
        /// bounded diagonally by (xmin, ymin), and (xmax, ymax)
        /// </summary>
        /// <param name="x">Point x-co-ord</param>
        /// <param name="y">Point y-co-ord</param>
        /// <returns>Cohen-Sutherland Region enumeration</returns>
        private static CohenSutherland.Region ComputeOutCode(RectangleF extents, float x, float y)
        { 
            CohenSutherland.Region codeOutRg = CohenSutherland.Region.INSIDE;
            if (x < extents.Left)
            {
                codeOutRg |= CohenSutherland.Region.LEFT;
            }
            else if (x > extents.Right)
            {
                codeOutRg |= CohenSutherland.Region.RIGHT;
            }

            // Y grows downward here, as in RectangleF: Bottom is the larger y, so y > Bottom is
            // "below".
            if (y > extents.Bottom)
            {
                codeOutRg |= CohenSutherland.Region.BOTTOM;
            }
            else if (y < extents.Top)
            {
                codeOutRg |= CohenSutherland.Region.TOP;
            }
            return codeOutRg;
        }

        /// <summary>
        ///  Cohen–Sutherland clipping algorithm clips a line from
        ///  P0 = (x0, y0) to P1 = (x1, y1) against a rectangle with 
        ///  diagonal from (xmin, ymin) to (xmax, ymax).
        /// </summary>
        public static bool CohenSutherlandLineClip(RectangleF extents, PointF p0, PointF p1, out PointF px0, out PointF px1)
        {
            float x0 = p0.X, y0 = p0.Y, x1 = p1.X, y1 = p1.Y;
            bool result;
            // compute outcodes for P0, P1, and whatever point lies outside the clip rectangle
            CohenSutherland.Region outcode0 = ComputeOutCode(extents, x0, y0);
            CohenSutherland.Region outcode1 = ComputeOutCode(extents, x1, y1);

            try
            {
                while (true)
                {
                    // Both endpoints inside: accept the segment as it now stands, clipped or not.
                    if ((outcode0 | outcode1) == 0) // Bitwise OR is 0: both points inside window;
                    {
                        // Out Points may have been altered
                        px0 = new PointF(x0, y0);
                        px1 = new PointF(x1, y1);
                        result = true;
                        break;
                    }
                    else if ((outcode0 & outcode1) != 0) // Bitwise AND is not 0: both points share an outside zone (LEFT, RIGHT, TOP, or BOTTOM)
                    {
                        // Out Points not altered
                        px0 = p0;
                        px1 = p1;
                        // Out Flag = false - no points altered
                        result = false;
                        break;
                    }
                    else // Failed both tests, so calculate the line segment to clip
                    {
                        // At least one endpoint is outside the clip rectangle; pick it.
                        CohenSutherland.Region outcodeOut = outcode0 != CohenSutherland.Region.INSIDE ? outcode0 : outcode1;
                        float x = 0, y = 0;
                        // Now find the intersection point;
                        if ((outcodeOut & CohenSutherland.Region.TOP) != CohenSutherland.Region.INSIDE)
                        {   // point is above the clip rectangle
                            // Only reached when the point is above the rectangle, so y1 - y0 is
                            // nonzero; the x-based branches likewise have x1 - x0 nonzero.
                            x = x0 + (x1 - x0) * (extents.Top - y0) / (y1 - y0);
                            y = extents.Top;
                        }
                        else if ((outcodeOut & CohenSutherland.Region.BOTTOM) != CohenSutherland.Region.INSIDE) // point is below the clip rectangle
                        {
                            x = x0 + (x1 - x0) * (extents.Bottom - y0) / (y1 - y0);
                            y = extents.Bottom;
                        }
                        else if ((outcodeOut & CohenSutherland.Region.RIGHT) != CohenSutherland.Region.INSIDE) // point is to the right of clip rectangle
                        {
                            y = y0 + (y1 - y0) * (extents.Right - x0) / (x1 - x0);
                            x = extents.Right;
                        }
                        else if ((outcodeOut & CohenSutherland.Region.LEFT) != CohenSutherland.Region.INSIDE) // point is to the left of clip rectangle
                        {
                            y = y0 + (y1 - y0) * (extents.Left - x0) / (x1 - x0);
                            x = extents.Left;
                        }
                        else
                        {
                            // Unreachable while outcodeOut is nonzero; NaN coordinates fail every
                            // comparison and so give an INSIDE code.
                            x = float.NaN;
                            y = float.NaN;
                        }

                        // Now we move outside point to intersection point to clip
                        // and get ready for next pass.
                        if (outcodeOut == outcode0)
                        {
                            x0 = x;
                            y0 = y;
                            outcode0 = ComputeOutCode(extents, x0, y0);
                        }
                        else
                        {
                            x1 = x;
                            y1 = y;
                            outcode1 = ComputeOutCode(extents, x1, y1);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Out Points not altered
                px0 = p0;
                px1 = p1;
                // Out Flag = false - no points altered
                result = false;
            }

            return result;
        }
        #endregion
    }
}
