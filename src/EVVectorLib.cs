using System;
using System.Drawing;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
  
  /// <summary>
  /// Summary description for EVLib.
  /// </summary>
  public static class EVVectorLib
  {

    public const double pi180 = Math.PI/180;

    #region Angle limiters

    public static double LimitAngleRange360(double theta)
    {
      double Result = theta % 360;
      // C# % keeps the sign of the dividend, so -30 % 360 is -30, which then becomes 330.
      if (Result < 0) Result += 360;
      return Result;
    }

    public static double LimitAngleRange180(double theta)
    {
      double Result = LimitAngleRange360(theta);
      // Maps to (-180,180]; 180 itself stays and 190 becomes -170.
      if (Result > 180) Result -= 360;
      return Result;
    }

    public static double LimitAngleRange2PI(double theta)
    {
      double Result = theta % (2 * Math.PI);
      if (Result < 0) Result += (2 * Math.PI);
      return Result;
    }

    public static double LimitAngleRangePI(double theta)
    {
      double Result = LimitAngleRange2PI(theta);
      if (Result > Math.PI) Result -= (2 * Math.PI);
      return Result;
    }

    #endregion

    public static void SetXpoint( TXPoint xpt, int ax, int ay, double az)
    {
      xpt.x = ax;
      xpt.y = ay;
      xpt.z = az;
    }

    public static bool LineIntersection(double x1, double y1, double x2, double y2,
      double u1, double v1, double u2, double v2, double eps, ref double lambda)
    {
      //returns true and the intersection parameter lambda (within eps of [0,1]) if the segments intersect
      // x = x1 + lambda*(x2-x1), y= y1 + lambda*(y2-y1)
      // u = u1 + mu*(u2-u1), v= v1 + mu*(v2-v1)
      // so for intersecting lines
      // x1 + lambda*(x2-x1) = u1 + mu*(u2-u1)
      // y1 + lambda*(y2-y1) = v1 + mu*(v2-v1)
      // solve for lambda, mu
      
      lambda = -1000000;
      // Rejects early when the second segment's lower end in x or y is greater than the first
      // segment's higher end, which skips the solve for pairs that are clearly apart.
      if ((((x1 >= x2) && ((u1 <= u2 && u1 > x1) || (u2 < u1 && u2 > x1))) || (x2 > x1 && ((u1 <= u2 && u1 > x2) || (u2 < u1 && u2 > x2)))) || (((y1 >= y2) && ((v1 <= v2 && v1 > y1) || (v2 < v1 && v2 >y1))) || (y2 > y1 && ((v1 <= v2 && v1 > y2) || (v2 < v1 && v2 >y2)))))
      {
        return false;
      }
      // This is the 2D cross product of the two directions; zero means parallel or degenerate
      // segments, which return false with lambda left at its sentinel.
      double t1 = (x2 - x1) * (v2 - v1) - (u2 - u1) * (y2 - y1);
      if (t1 == 0)
      {
        return false;
      }
      lambda = ((u1 - x1) * (v2 - v1) - (u2 - u1) * (v1-y1)) / t1;
      double mu = ((u1 - x1) * (y2 - y1) - (x2 - x1) * (v1 - y1)) / t1;
      // A crossing counts only if both parameters fall within eps of [0,1]. For example,
      // (0,0)-(2,2) against (0,2)-(2,0) gives lambda = mu = 0.5.
      return ((lambda > -eps && lambda < 1 + eps) && (mu > -eps && mu < 1 + eps)); 
    }  // end LineIntersection


    public static bool LineIntersectionExt(double x1, double y1, double x2, double y2,
      double u1, double v1, double u2, double v2, ref double lambda)
    {
      //returns the intersection parameter lambda of the extended lines

      // equation : 
      //   t1 = (x2-x1) (v2-v1) - (u2-u1) (y2-y1) != 0 for lines to intersect
      //   x = x1 + lambda*(x2-x1), y= y1 + lambda*(y2-y1)
      //   u = u1 + mu*(u2-u1), v= v1 + mu*(v2-v1)
      // so for intersecting lines
      //   x1 + lambda*(x2-x1) = u1 + mu*(u2-u1)
      //   y1 + lambda*(y2-y1) = v1 + mu*(v2-v1)
      //   solve for lambda, mu
      
      lambda = -1e30;
      double t1 = (x2 - x1) * (v2 - v1) - (u2 - u1) * (y2 - y1);
      if (t1 == 0) return false;
      lambda = ((u1 - x1) * (v2 - v1) - (u2 - u1) * (v1-y1)) / t1;
      return true;
    }  // end LineIntersectionExt


    // returns true and lambda (within eps of [0,1]) if the segment crosses the horizontal segment at v
    // where x = x1 + lambda*(x2-x1), y= y1 + lambda*(y2-y1)

    public static bool HorzLineIntersection(double x1, double y1, double x2, double y2,
        double u1, double v, double u2, double eps, out double lambda)
    {
      lambda = -1000000;
      if ((((x1 >= x2) && ((u1 <= u2 && u1 > x1) || (u2 < u1 && u2 > x1))) || (x2 > x1 && ((u1 <= u2 && u1 > x2) || (u2 < u1 && u2 > x2)))) ||
          (((y1 >= y2) && v > y1) || (y2 > y1 && v >y2)))
      {
        return false;
      }
      // The second line is horizontal (v2 = v1), so the general determinant reduces to this term;
      // it is zero when either segment is horizontal.
      double t1 = -(u2 - u1) * (y2 - y1);

      if (t1 == 0)
      {
        return false;
      }

      lambda = -(u2 - u1) * (v - y1) / t1;
      double mu = ((u1 - x1) * (y2 - y1) - (x2 - x1) * (v - y1)) / t1;
      return ((lambda > -eps && lambda < 1 + eps) && ((mu > -eps) && (mu < 1 + eps)));
    }
    // end HorzLineIntersection
    


    #region Cohen - Sutherland Clipping algorithm
    
    internal static double Accuracy(double aVal)
    { 
      // Gives a nonzero tolerance even for zero input; otherwise the result is the value scaled
      // down by 1e15.
      if(aVal== 0) return 1e-323;
      return aVal / 1.0e15;
    }
    /// <summary>
    /// When Clip2DRealLine rejects the line, both ends are pushed onto the rect edges they lie
    /// beyond and both are reported as clipped, so callers still get coordinates inside the rect.
    /// </summary>
    public static void Clip2DRealLineToRect(T3DVector p1, T3DVector p2, 
      System.Drawing.Rectangle rect, out Set<ClippingType> clipResult)
    {
      if(!Clip2DRealLine(p1, p2, rect, out clipResult))
      {
        // adjust the X and Y co-ordinates to be rect co-ordinates
        Set<ClippingEdge> OutCodeP1;
        Set<ClippingEdge> OutCodeP2;
        CompOutCode(p1.X, p1.Y, rect, out OutCodeP1);
        CompOutCode(p2.X, p2.Y, rect, out OutCodeP2);
        clipResult = new Set<ClippingType>();
        clipResult.Add(ClippingType.StartPtClipped);
        clipResult.Add(ClippingType.EndPtClipped);
        // The outcode Top means y > rect.Bottom, since a Rectangle's Bottom is its larger y, so a
        // Top point is moved to rect.Bottom.
        if(OutCodeP1.Contains(ClippingEdge.Top)) p1.Y = rect.Bottom;
        if(OutCodeP1.Contains(ClippingEdge.Bottom)) p1.Y = rect.Top;
        if(OutCodeP1.Contains(ClippingEdge.Right)) p1.X = rect.Right;
        if(OutCodeP1.Contains(ClippingEdge.Left)) p1.X = rect.Left;

        if(OutCodeP2.Contains(ClippingEdge.Top)) p2.Y = rect.Bottom;
        if(OutCodeP2.Contains(ClippingEdge.Bottom)) p2.Y = rect.Top;
        if(OutCodeP2.Contains(ClippingEdge.Right)) p2.X = rect.Right;
        if(OutCodeP2.Contains(ClippingEdge.Left)) p2.X = rect.Left;
      }      
    }

    public static bool Clip2DRealLine(T3DVector p1, T3DVector p2,
      System.Drawing.Rectangle rect, out Set<ClippingType> clipResult)
    {
      //Cohen-Sutherland clipping
      //if line is totally out of the rect dimentions then it is not drawn
      Set<ClippingEdge> lOutCodeP1; 
      Set<ClippingEdge> lOutCodeP2;

      double x = 0 , y = 0;
      Set<ClippingEdge> lOutCodePl = new Set<ClippingEdge>();


      CompOutCode(p1.X, p1.Y, rect, out lOutCodeP1);
      CompOutCode(p2.X, p2.Y, rect, out lOutCodeP2);
      clipResult = new Set<ClippingType>();
        
      // Repeats while the two outcodes share no edge; once they share one, both ends lie beyond
      // the same side, so the line is fully outside and the method returns false.
      while(lOutCodeP1.Intersect(lOutCodeP2).IsEmpty)
      {
        if(lOutCodeP1.IsEmpty && lOutCodeP2.IsEmpty)
        {
          return true;
        }

        // Clips whichever end is still outside, taking the start point first; each pass moves that
        // end onto one edge and recomputes its outcode.
        if(!lOutCodeP1.IsEmpty) lOutCodePl = lOutCodeP1;
        else lOutCodePl = lOutCodeP2;

        if(lOutCodePl.Contains(ClippingEdge.Top))
        {
          // No division by zero here: Top or Bottom means this end lies beyond a horizontal edge
          // while the other end does not, so p2.Y and p1.Y differ. The same holds for X in the
          // Right and Left branches.
          x = p1.X + (p2.X - p1.X) * ((rect.Bottom) - p1.Y) / (p2.Y - p1.Y);
          y = rect.Bottom;
        } 
        else if(lOutCodePl.Contains(ClippingEdge.Bottom))
        {
          x = p1.X + (p2.X - p1.X) * ((rect.Top) - p1.Y) / (p2.Y - p1.Y);
          y = rect.Top;
        } 
        else if(lOutCodePl.Contains(ClippingEdge.Right))
        {
          y = p1.Y + (p2.Y - p1.Y) * ((rect.Right) - p1.X) / (p2.X - p1.X);
          x = rect.Right;
        }
        else
        {
          y = p1.Y + (p2.Y - p1.Y) * ((rect.Left) - p1.X) / (p2.X - p1.X);
          x = rect.Left;
        }
        
        // Compares the sets by value, so if both ends had equal nonempty codes they would already
        // share an edge and the loop would have ended.
        if(lOutCodePl.Equals(lOutCodeP1))
        {
          p1.X = x;
          p1.Y = y;
          CompOutCode(p1.X, p1.Y, rect, out lOutCodeP1);
          clipResult.Add(ClippingType.StartPtClipped);
        }
        else
        {
          p2.X = x;
          p2.Y = y;
          CompOutCode(p2.X, p2.Y, rect, out lOutCodeP2);
          clipResult.Add(ClippingType.EndPtClipped);
        }        
      } // end while lOutCodeP1.Intersect(lOutCodeP2).IsEmpty

      return false; 
    }

    
    // calculate the outcode for Cohen-Sutherland clipping
    private static void CompOutCode(double x, double y, System.Drawing.Rectangle rect, out Set<ClippingEdge> code)
    {
      code = new Set<ClippingEdge>();

      // Top and Bottom are exclusive, as are Right and Left; a corner point gets one vertical and
      // one horizontal edge.
      if(y > rect.Bottom) 
      {
        code.Add(ClippingEdge.Top); // Top
      }
      else if(y < rect.Top) 
      {
        code.Add(ClippingEdge.Bottom); // Bottom
      }
      if(x > rect.Right) 
      {
        code.Add(ClippingEdge.Right); // Right
        return;
      }
      if(x < rect.Left)
      {
        code.Add(ClippingEdge.Left); // Left
      }	
    }
    
    #endregion Cohen - Sutherland Clipping
  }
}
