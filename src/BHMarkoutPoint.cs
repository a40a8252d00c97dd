/*
 * Fits a rectangle with the same area as a polygon drawn around a point, turned to the point's
 * bearing. BHMarkoutPoint owns the polygon. The polygon is either an incremental convex hull
 * (BHMarkoutPolygon) or a ring ordered by bearing about the point (BHConcavePolygon). Both keep
 * their vertices in a SomePoints list whose last entry repeats the first. Callers call StartPoly,
 * then AddPolyArea for each vertex, then Solve. Solve computes the centroid, turns the polygon
 * into a bearing-aligned frame, searches for the half-spacing whose rectangle best matches the
 * vertices, and maps the corners back to world coordinates; each polygon change clears a ready
 * flag so this is redone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils;

using Galmevo.Utils.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Galmevo.EVLibrary
{
  /// <summary>
  /// A tagged point that owns an area polygon and, after Solve, a Spacing by Burden rectangle of
  /// the same area, centred on the polygon's centroid and turned by Bearing.
  /// </summary>
  [XSerializable]
  public class BHMarkoutPoint : Tagged3DVector
  {
    /// <summary>
    /// Polygon vertices taken relative to the centroid and turned by minus Bearing, so a candidate
    /// rectangle's sides lie on the local axes; PrepareToUse rebuilds it.
    /// </summary>
    private List<T3DVector> _RotatedPolygon;
    /// <summary>
    /// The four solved corners in world coordinates, counterclockwise in the local frame starting
    /// at (+Spacing/2, +Burden/2); Solve empties it when no solution is found.
    /// </summary>
    private List<T3DVector> _RotatedRectangle;
    
    String _ID;
    object _Payload;
    double _Bearing;
    bool _ConcavePoly;
    BHMarkoutPolygon _AreaPolygon;
    /// <summary>
    /// True while _Centroid, _PolyArea and _RotatedPolygon match _AreaPolygon; each polygon edit
    /// resets it so FindRectangle recomputes them first.
    /// </summary>
    bool _ReadyForUse;
    T3DVector _Centroid;
    double _PolyArea;
    bool _ValidSolution;
    /// <summary>
    /// Burden and Spacing are set to -1 at the start of each FindRectangle and stay there when no
    /// rectangle is found.
    /// </summary>
    double _Burden;
    double _Spacing;

    /// <summary>
    /// Iteration cap and convergence distance for the parabolic search in FindRectangle_SolveItOld.
    /// </summary>
    const int MAX_ITERATIONS = 40;
    const double FIT_TOLERANCE = 0.025;

    public object Payload { get { return _Payload; } }
    /// <summary>
    /// RotatePoint passes this straight to Math.Cos and Math.Sin, so it is in radians.
    /// </summary>
    public double Bearing { get { return _Bearing; } set { _Bearing = value; } }
    public String IDString { get { return _ID; } set { _ID = value; } }
    public double GetPolyArea { get { return _PolyArea; } }
    public bool ValidSolution { get { return _ValidSolution; } }
    public double Burden { get { return _Burden; } }
    public double Spacing { get { return _Spacing; } }
    public List<T3DVector> RotatedRectangle { get { return _RotatedRectangle; } }

    public BHMarkoutPoint()
      : base()
    {
      _RotatedPolygon = new List<T3DVector>();
      _RotatedRectangle = new List<T3DVector>();
    }

    public BHMarkoutPoint( T3DVector p, DelPointID id )
      : base( p, id )
    {
      _RotatedPolygon = new List<T3DVector>();
      _RotatedRectangle = new List<T3DVector>();
    }

    public BHMarkoutPoint( T3DVector p, 
                           DelPointID id,
                           String holeID,
                           double bearing,
                           object payload )
      : base( p, id )
    {
      _ID = holeID;
      _Bearing = bearing;
      _Payload = payload;
      _RotatedPolygon = new List<T3DVector>();
      _RotatedRectangle = new List<T3DVector>();
    }

    /// <summary>
    /// After this, AddPolyArea is ignored and FindRectangle returns false until StartPoly is called
    /// again.
    /// </summary>
    public void ClearPolygon()
    {
      _AreaPolygon = null;
      _RotatedPolygon.Clear();
      _RotatedRectangle.Clear();
      _ReadyForUse = false;
    }
    
    public void AddPolyArea( T3DVector p )
    {
      // Without a prior StartPoly the vertex is dropped silently.
      if( _AreaPolygon == null )
        return;

      // AddPoint stores a clone, so the Z is flattened to this point's level only in the stored
      // vertex, and the caller's object gets its Z back.
      double t = p.Z;
      p.Z = Z;
      _AreaPolygon.AddPoint( p );
      p.Z = t;
      _ReadyForUse = false;
    }

    /// <summary>
    /// Seeds a new polygon with this point as its first vertex; the concave form also uses this
    /// point as the origin for ordering later vertices by bearing.
    /// </summary>
    public void StartPoly( bool Concave )
    {
      _ConcavePoly = Concave;
      if( _ConcavePoly )
      {
        _AreaPolygon = new BHConcavePolygon();
        (_AreaPolygon as BHConcavePolygon).SetOrigin( this );
        _AreaPolygon.AddPoint( this );
      }
      else
      {
        _AreaPolygon = new BHMarkoutPolygon();
        _AreaPolygon.AddPoint( this );
      }
      _ReadyForUse = false;
    }

    public List<T3DVector> ThePolygon()
    {
      // Returns the live list, last entry repeating the first, or null before StartPoly or after
      // ClearPolygon.
      return _AreaPolygon == null ? null : _AreaPolygon.ThePoints;
    }
    
    /// <summary>
    /// Afterwards ValidSolution, Spacing, Burden and RotatedRectangle all describe the latest
    /// result.
    /// </summary>
    public void Solve()
    {
      _ValidSolution = FindRectangle();
      if( _ValidSolution )
        RotateRectangle();
      else
        _RotatedRectangle.Clear();
    }

    /// <summary>
    /// Order matters: RotatePolygon subtracts the _Centroid that SetCentroid stores.
    /// </summary>
    private void PrepareToUse()
    {
      SetCentroid();
      RotatePolygon();
      _ReadyForUse = true;
    }

    /// <summary>
    /// Turns p about the origin by Bearing, one direction for each flag; the two are inverses. For
    /// example, with Bearing π/2, (1,0) becomes (0,-1) when positive and (0,1) otherwise. Z is
    /// kept.
    /// </summary>
    private T3DVector RotatePoint( T3DVector p, bool positive )
    {
      double a = positive ? _Bearing : -_Bearing;
      double ca = Math.Cos( a );
      double sa = Math.Sin( a );
      return new T3DVector( p.X * ca + p.Y * sa, 
                           -p.X * sa + p.Y * ca, 
                            p.Z );
      
    }

    private void RotatePolygon()
    {
      _RotatedPolygon.Clear();
      // nSides stops before the closing duplicate, so each vertex appears once in the local frame.
      for (int i = 0; i < _AreaPolygon.nSides(); i++)
        _RotatedPolygon.Add( RotatePoint( _AreaPolygon.Vertex( i ).Sub( _Centroid ), false ) );
    }

    private void RotateRectangle()
    {
      _RotatedRectangle.Clear();
      // Spacing runs along local X and Burden along local Y. The positive turn undoes
      // RotatePolygon's turn, and adding _Centroid puts the corners at this point's Z.
      _RotatedRectangle.Add( RotatePoint( new T3DVector( _Spacing / 2.0, _Burden / 2.0, 0.0 ), true ).Add( _Centroid )); 
      _RotatedRectangle.Add( RotatePoint( new T3DVector(-_Spacing / 2.0, _Burden / 2.0, 0.0 ), true ).Add( _Centroid ));
      _RotatedRectangle.Add( RotatePoint( new T3DVector(-_Spacing / 2.0,-_Burden / 2.0, 0.0 ), true ).Add( _Centroid ));
      _RotatedRectangle.Add( RotatePoint( new T3DVector( _Spacing / 2.0,-_Burden / 2.0, 0.0 ), true ).Add( _Centroid ));
    }

    /// <summary>
    /// Shoelace centroid and area over the nSides distinct vertices. It works on vertices taken
    /// relative to this point and adds this point back at the end, which leaves the area unchanged.
    /// </summary>
    private void SetCentroid()
    {
      // calc centroid of polygon points
      List<T3DVector> poly = new List<T3DVector>();
      for( int i = 0; i < _AreaPolygon.nSides(); i++ )
      {
        T3DVector pp = new T3DVector( _AreaPolygon.Vertex( i ) );
        pp.SubVector( this );
        poly.Add( pp );
      }
      double p;
      double sumX = 0;
      double sumY = 0;
      double area = 0;
      // Starting from the last vertex makes the first cross product the edge that closes the ring.
      T3DVector p1 = poly[poly.Count - 1];
      for( int i = 0; i < poly.Count; i++ )
      {
        T3DVector p2 = poly[i];
        p = p1.X * p2.Y - p1.Y * p2.X;
        area += p;
        // For the square (0,0),(2,0),(2,2),(0,2), area sums to 8, sumX and sumY to 24, and
        // 24/(3*8) puts the centroid at (1,1).
        sumX += p * (p1.X + p2.X);
        sumY += p * (p1.Y + p2.Y);
        p1 = p2;
      }
      // The raw sum is twice the signed area, so 3 times it equals the 6A divisor of the centroid
      // formula. The sign cancels, so either winding gives the same centroid.
      p = area * 3;
      _Centroid = new T3DVector( sumX / p, sumY / p, 0.0 );
      _Centroid.AddVector( this );
      // Unsigned: a clockwise ring makes the raw sum negative.
      _PolyArea = Math.Abs( area * 0.5 );
    }

    /// <summary>
    /// Replaces the polygon with a concave one centred on this point, built from a text file of
    /// whitespace-separated x y z lines.
    /// </summary>
    private void ReadFromFile( string f )
    {
      _ConcavePoly = true;
      _AreaPolygon = new BHConcavePolygon();
      (_AreaPolygon as BHConcavePolygon).SetOrigin( this );

      TextReader tr = new StreamReader( f );
      // An EDelaunay raised in the loop ends the read quietly, keeping the vertices added so far.
      // Other exceptions propagate after the finally closes the reader.
      try
      {
        string l;
        char[] delimiter = new char[] { ' ', '\t' };
        while( (l = tr.ReadLine()) != null )
        {
          string[] values = l.Split( delimiter, StringSplitOptions.RemoveEmptyEntries );
          // A line needs at least three numbers; fields past the third are ignored, while a short
          // or non-numeric line throws.
          double x = double.Parse( values[0] );
          double y = double.Parse( values[1] );
          double z = double.Parse( values[2] );
          _AreaPolygon.AddPoint( new T3DVector( x, y, z ) );
        }
      }
      catch( EDelaunay )
      { }
      finally
      {
        tr.Close();
      }

    }

    /// <summary>
    /// Measures how far the vertices stray from a rectangle with half-width x and half-height y
    /// centred at the origin. The diagonals through (x,y) and (x,-y) split the plane into four
    /// sectors. Each vertex adds its squared distance to the rectangle side in its sector. Vertices
    /// exactly on a diagonal add nothing. Example with x=2, y=1: vertex (3,0) is in the right
    /// sector and adds 1; vertex (0,3) is in the top sector and adds 4.
    /// </summary>
    private double Residual( List<T3DVector> polygon, double x, double y )
    {
      double sum = 0.0;
      foreach( T3DVector pt in polygon )
      {
        // x past the line below already, so we are looking at the x values past the line.
        if( pt.X * y > pt.Y * x && pt.X * -y < pt.Y * x )
          sum += (pt.X - x) * (pt.X - x);

        // y past the line, so we are looking at y values past the line
        else if( pt.X * y < pt.Y * x && pt.X * -y < pt.Y * x )
          sum += (pt.Y - y) * (pt.Y - y);

        // -x past the line, so we are looking for variance 
        else if( pt.X * y < pt.Y * x && pt.X * -y > pt.Y * x )
          sum += (pt.X + x) * (pt.X + x);

        // -y past the line, so we are looking for variance
        else if( pt.X * y > pt.Y * x && pt.X * -y > pt.Y * x )
          sum += (pt.Y + y) * (pt.Y + y);
      }

      return sum;
    }

    /// <summary>
    /// Objective for the minimiser: it ties y to x through y = area/4/x, so every rectangle tried
    /// (2x by 2y) has the polygon's area; x=2 with area 16 gives a 4 by 4 square.
    /// </summary>
    public double FunctionOfX( double x, object dataBlock )
    {
      double nextX = x;
      double nextY = _PolyArea / 4.0 / nextX;
      return Residual( _RotatedPolygon, nextX, nextY );
    }

    /// <summary>
    /// Returns false for areas under 0.1 and otherwise hands FunctionMin three trial half-spacings.
    /// For area 16 these are 1, 2 and 4, with half-burdens 4, 2 and 1, which gives aspect ratios
    /// 1:4, 1:1 and 4:1.
    /// </summary>
    private bool FindRectangle_SolveIt( out double solution )
    {
      solution = 0.0;

      if( _PolyArea < 0.1 )
        return false;

      double x1 = 4.0;
      double x2 = Math.Sqrt( _PolyArea / 4.0 / x1 );
      double x3 = Math.Sqrt( _PolyArea / 4.0 );
      double x4 = Math.Sqrt( _PolyArea / 4.0 * x1 );

      // FunctionOfX is the objective and 0.001 the tolerance; the result arrives in solution.
      CalnozaUtils.FunctionMin( x2, x3, x4, 0.001, FunctionOfX, out solution, null );
      return true;
    }

    /// <summary>
    /// Fits y = Ax² + Bx + C through three points and returns its vertex. Example: (0,1), (1,0),
    /// (2,1) give denom -2, A=1, B=-2, C=1, so the vertex is (1,0).
    /// </summary>
    static bool CalcParabolaVertex( double x1, double y1, double x2, double y2, double x3, double y3, out double xv, out double yv )
    {
      double denom = (x1 - x2) * (x1 - x3) * (x2 - x3);
      // Abscissae that are too close together make the fit ill-conditioned, so the caller gets
      // false with zeros.
      if (Math.Abs( denom ) < 1e-5 )
      {
        xv = yv = 0;
        return false;
      }

      double A     = (x3 * (y2-y1) + x2 * (y1-y3) + x1 * (y3-y2)) / denom;
      double B     = (x3 * x3 * (y1-y2) + x2 * x2 * (y3-y1) + x1 * x1 * (y2-y3)) / denom;
      double C     = (x2 * x3 * (x2-x3) * y1+x3 * x1 * (x3-x1) * y2+x1 * x2 * (x1-x2) * y3) / denom;

      xv = -B / (2 * A);
      yv = C - B * B / (4 * A);
      return true;
    }

    /// <summary>
    /// Prints the residual curve at 100 evenly spaced x values from minx up to maxx as
    /// tab-separated pairs, with y derived from the area as in FunctionOfX.
    /// </summary>
    private void DumpData( List<T3DVector> polygon, double area, double minx, double maxx )
    {
      double inc = (maxx - minx) / 100.0;

      for( double x = minx; x < maxx; x += inc )
      {
        double y = Residual( polygon, x, area / 4.0 / x );
        Console.WriteLine( string.Format( "{0:f2}\t{1:f2}", x, y ) );
      }
    }

    /// <summary>
    /// Writes each vertex's X and Y to two decimals, one tab-separated pair per CRLF line; Z is
    /// dropped.
    /// </summary>
    private void DumpPolygon( string filename, List<T3DVector> poly )
    {
      string t = "";
      foreach( T3DVector p in poly )
        t += string.Format( "{0:f2}\t{1:f2}\r\n", p.X, p.Y );
      System.IO.File.WriteAllText( filename, t );
    }

    /// <summary>
    /// Successive parabolic interpolation on the residual, using the same three starting
    /// half-spacings as FindRectangle_SolveIt; y1 holds the smallest of them.
    /// </summary>
    private bool FindRectangle_SolveItOld( out double solution )
    {
      solution = 0;

      if( _PolyArea < 0.1 )
        return false;

      double x1 = 4.0;
      double y1 = Math.Sqrt( _PolyArea / 4.0 / x1 );
      double err1 = Residual( _RotatedPolygon, y1, _PolyArea / 4.0 / y1 );
      double x2 = Math.Sqrt( _PolyArea / 4.0 );
      double err2 = Residual( _RotatedPolygon, x2, _PolyArea / 4.0 / x2 );
      double x3 = Math.Sqrt( _PolyArea / 4.0 * x1 );
      double err3 = Residual( _RotatedPolygon, x3, _PolyArea / 4.0 /  x3 );

      // The middle point must have the lowest residual, so that a minimum lies inside the bracket.
      if( err2 >= err1 || err2 >= err3 )
        return false;
      // The three abscissae must also be strictly increasing.
      if( y1 >= x2 || x2 >= x3 )
        return false;

      for( int k=0; k<MAX_ITERATIONS; k++)
      {
        double vx, vy;
        bool d = CalcParabolaVertex( y1, err1, x2, err2, x3, err3, out vx, out vy );
        if( !d )
        {
          // A degenerate fit is accepted only once the bracket is narrower than 0.1; the middle
          // point is then the answer.
          if( x3 - y1 > 0.1 )
            return false;
          solution = x2;
          return true;
        }
        // Converged when the parabola's vertex lies within FIT_TOLERANCE of the current best
        // point.
        if( Math.Abs( x2 - vx ) < FIT_TOLERANCE )
        {
          solution = x2;
          return true;
        }

        // The parabola's predicted value is replaced by the true residual before the bracket is
        // updated.
        vy = Residual( _RotatedPolygon, vx, _PolyArea / 4.0 / vx );

        // One bracket point is replaced so that the middle keeps the lowest residual seen and the
        // bracket shrinks around it.
        if( vx > x2 )
        {
          if( vy > err2 )
          {
            x3 = vx;
            err3 = vy;
          }
          else
          {
            y1 = x2;
            err1 = err2;
            x2 = vx;
            err2 = vy;
          }
        }
        else
        {
          if( vy > err2 )
          {
            y1 = vx;
            err1 = vy;
          }
          else
          {
            x3 = x2;
            err3 = err2;
            x2 = vx;
            err2 = vy;
          }
        }
      }
      // No convergence within MAX_ITERATIONS.
      return false;
    }

    /// <summary>
    /// Turns the solver's half-spacing into dimensions. Example: area 16 and solution 2 give
    /// Spacing 4 and Burden 16/4 = 4.
    /// </summary>
    private bool FindRectangle()
    {
      _Burden = -1;
      _Spacing = -1;
      if( _AreaPolygon == null )
        return false;
      if( !_ReadyForUse )
        PrepareToUse();

      double soln;
      // A zero half-spacing would make Burden a division by zero, so it counts as no solution.
      if( FindRectangle_SolveIt( out soln ) && soln != 0 )
      {
        _Spacing = 2 * soln;
        _Burden = _PolyArea / _Spacing;
        return true;
      }
      return false;
    }

    #region Overrides of Tagged3DVector

    /// <summary>
    /// Reads the base point inside a wrapper element. The reader must be an XmlExtendedReader,
    /// because the cast otherwise yields null. ID, bearing, payload and polygon are neither read
    /// here nor written by WriteXml.
    /// </summary>
    public override void ReadXml( XmlReader reader )
    {
      XmlExtendedReader xreader = reader as XmlExtendedReader;
      xreader.ReadWrapper();
      base.ReadXml( reader );
      xreader.EndWrapper();
    }

    public override void WriteXml( XmlWriter writer )
    {
      XmlExtendedWriter xwriter = writer as XmlExtendedWriter;
      // Mirrors ReadXml: the base point goes inside a TXAbstractPoint wrapper.
      xwriter.WriteWrapper( "TXAbstractPoint" );
      base.WriteXml( writer );
      xwriter.EndWrapper();
    }

    public override object Clone()
    {
      BHMarkoutPoint newBHMarkoutPoint = new BHMarkoutPoint();
      newBHMarkoutPoint.AssignData( this, AssignDataType.SimpleAssign );
      return newBHMarkoutPoint;
    }

    /// <summary>
    /// Copies ID, bearing and the concave flag, then deep-copies the polygon. Payload, Burden,
    /// Spacing, ValidSolution and the rotated lists are not copied.
    /// </summary>
    public override void AssignData( object anObj, AssignDataType assignType )
    {
      BHMarkoutPoint p = anObj as BHMarkoutPoint;
      if( p == null )
        throw new ArgumentException( "Attempted AssignData from non BHMarkoutPoint object" );
      base.AssignData( anObj, assignType );
      _ID = p._ID;
      _Bearing = p._Bearing;
      _ConcavePoly = p._ConcavePoly;
      _AreaPolygon = null;
      if( p._AreaPolygon != null )
      {
        // The new polygon is built from the source's flag, so it is of the kind that the source
        // polygon's AssignData requires.
        if( _ConcavePoly )
          _AreaPolygon = new BHConcavePolygon();
        else
          _AreaPolygon = new BHMarkoutPolygon();

        _AreaPolygon.AssignData( p._AreaPolygon, AssignDataType.SimpleAssign );
      }
      // Forces the next FindRectangle to recompute the centroid and rotated polygon for the copied
      // polygon.
      _ReadyForUse = false;
    }

    #endregion
  }

  /// <summary>
  /// An ordered list of points that clones each point it receives and serialises them as a list
  /// named Points.
  /// </summary>
  [XSerializable]
  public class SomePoints : ICloneable, IXmlSerializable
  {
    #region Data members

    protected List<T3DVector> _V = new List<T3DVector>();
   
    #endregion

    #region Construction

    public SomePoints()
    {
    }

    #endregion

    #region Properties

    public List<T3DVector> ThePoints
    {
      get { return _V; }
    }

    public int nPts
    {
      get { return _V.Count; }
    }
    #endregion

    #region Methods

    public T3DVector Vertex( int Index )
    {
      // Throws for an index outside the list; subclasses that keep a closing copy store it as the
      // last index.
      return _V[Index];
    }

    #region Virtual methods

    public virtual void AddPoint( T3DVector ThePt )
    {
      // Stores a clone, so later changes to the caller's object do not reach the list.
      _V.Add( (T3DVector)ThePt.Clone() );
    }

    /// <summary>
    /// Clone.
    /// Create a deep copy of <i>this</i> and return a reference to it.
    /// </summary>
    public virtual object Clone()
    {
      SomePoints sp = new SomePoints();
      sp.AssignData( this , AssignDataType.SimpleAssign );
      return sp;
    }

    /// <summary>
    /// AssignData.
    /// Set our data members to the given object's.
    /// </summary>
    public virtual void AssignData( object anObj , AssignDataType assignType )
    {
      SomePoints l = anObj as SomePoints;
      if( l == null )
        throw new ArgumentException( "Attempted AssignData from non SomePoints object" );

      // Clears first, so the result replaces the old points instead of adding to them; each source
      // point is cloned.
      _V.Clear();
      foreach ( T3DVector d in l._V )
        _V.Add( (T3DVector)d.Clone() );
    }

    #endregion

    #region IXmlSerializable Members

    public virtual System.Xml.Schema.XmlSchema GetSchema()
    {
      return null;
    }

    public virtual void ReadXml( System.Xml.XmlReader reader )
    {
      // Needs an XmlExtendedReader; the same holds for the writer in WriteXml.
      XmlExtendedReader r = reader as XmlExtendedReader;
      r.ReadList( "Points", _V );
    }

    public virtual void WriteXml( System.Xml.XmlWriter writer )
    {
      XmlExtendedWriter r = writer as XmlExtendedWriter;
      r.WriteList( "Points", _V );
    }

    #endregion

    #endregion
  }

  /// <summary>
  /// A convex hull built one point at a time. It is kept counterclockwise (x right, y up) as a
  /// closed ring whose last entry is a copy of the first.
  /// </summary>
  public class BHMarkoutPolygon : SomePoints
  {
    public BHMarkoutPolygon()
      : base()
    {
    }
    
    public override void AddPoint( T3DVector ThePt )
    {
      T3DVector newPt = (T3DVector)ThePt.Clone();

      switch( _V.Count )
      {
        // The first point is stored twice; every later case keeps that closing copy at the end.
        case 0:
        {
          _V.Add( newPt );
          _V.Add( (T3DVector)newPt.Clone() );
          break;
        }

        // A second point goes before the closing copy.
        case 2:
        {
          _V.Insert( _V.Count - 1, newPt );
          break;
        }

        case 3:
        {
          // The third point completes a triangle, and swapping vertices 1 and 2 makes it
          // counterclockwise as ccw defines it.
          _V.Insert( _V.Count - 1, newPt );
          if( ! ccw( 0, 1, 2 ) )
            swap( 1, 2 );
          break;
        }

        // Adds a point to a hull of three or more sides. Example: adding (3,1) to the square
        // (0,0),(2,0),(2,2),(0,2) flips inside/outside at edges 1 and 2, so k2=1 and k1=2. No
        // vertex is removed and (3,1) is spliced in after (2,0).
        default:
        {
          // po1 is the side of edge 0 relative to the new point. The loop records where the side
          // flips along the ring: k2 at the first flip and k1 at the second.
          bool po1  = PtOutside( newPt, _V[0], _V[1] );
          bool po = po1;
          bool ne = false;
          int k1 = -1, k2 = -1;
          for( int i = 1, j = nSides(); i < j; i++, j = nSides() )
          {
            if( po != PtOutside( newPt, _V[i], _V[i + 1] ) )
            {
              po = !po;
              if( !ne )
                k2 = i;
              else
                k1 = i;
              ne = true;
            }
          }

          // With no flip the point is inside every edge, and the hull is unchanged.
          if( !ne )
            return;
          // A single flip means the run starting at k2 wraps round to edge 0.
          if( k1 == -1 ) k1 = 0;

          // When edge 0 faces the point, the swap makes k2 the first edge of the facing run and k1
          // the first edge after it.
          if( po1 )
          {
            int t = k2;
            k2 = k1;
            k1 = t;
          }

          // The facing edges k2..k1-1 form one run. Vertices strictly between its ends are
          // removed, and the point goes right after vertex k2.
          if( k2 < k1 )
          {
            for( int i = k2 + 1; i <= k1 - 1; i++ )
              _V.RemoveAt( k2 + 1 );
            _V.Insert( k2 + 1, newPt );
          }
          else
          {
            // Otherwise the facing run wraps past the ring's end. Vertices after k2 and those
            // before k1 are removed, and the point goes at the end.
            int j = nSides() - 1;
            for( int i = k2 + 1; i <= j; i++ )
              _V.RemoveAt( k2 + 1 );
            for( int i = 0; i <= k1 - 1; i++ )
              _V.RemoveAt( 0 );
            j = nSides();
            _V.Insert( j, newPt );
          }
          int last = nSides();

          // Rebuilds the closing copy from whatever vertex is now first.
          _V.RemoveAt( last );
          _V.Add( (T3DVector)_V[0].Clone() );
          break;
        }
      }
    }

    public int nSides()
    {
      // The closing copy is not counted, so a triangle stored as four entries has 3 sides.
      return _V.Count - 1;
    }

    protected void swap( int i, int j )
    {
      T3DVector t = _V[i];
      _V[i] = _V[j];
      _V[j] = t;
    }

    /// <summary>
    /// Tests the turn at vertex j. Example: (0,0),(1,0),(0,1) give a cross product of -1, so the
    /// result is true for this counterclockwise triangle; collinear vertices also give true.
    /// </summary>
    protected bool ccw( int i, int j, int k )
    {
      T3DVector h1 = _V[i];
      T3DVector h2 = _V[j];
      T3DVector h3 = _V[k];

      double v1x = h1.X - h2.X;
      double v1y = h1.Y - h2.Y;
      double v2x = h3.X - h2.X;
      double v2y = h3.Y - h2.Y;
      return v1x * v2y - v1y * v2x <= 0.0;
    }

    /// <summary>
    /// For a counterclockwise edge (0,0)→(2,0), the point (1,-1) gives 2 and counts as outside,
    /// while (1,1) gives -2 and counts as inside. Points on the edge's line count as outside.
    /// </summary>
    protected bool PtOutside( T3DVector p, T3DVector pi, T3DVector pj )
    {
      /* returns true if p is outside line */
      return (pi.X - pj.X) * (p.Y - pj.Y) - (pi.Y - pj.Y) * (p.X - pj.X) >= 0.0;
    }

    /// <summary>
    /// Clone.
    /// Create a deep copy of <i>this</i> and return a reference to it.
    /// </summary>
    public override object Clone()
    {
      BHMarkoutPolygon bhmp = new BHMarkoutPolygon();
      bhmp.AssignData( this, AssignDataType.SimpleAssign );
      return bhmp;
    }

    /// <summary>
    /// AssignData.
    /// Set our data members to the given object's.
    /// </summary>
    public override void AssignData( object anObj, AssignDataType assignType )
    {
      BHMarkoutPolygon b = anObj as BHMarkoutPolygon;
      if( b == null )
        throw new ArgumentException( "Attempted AssignData from non BHMarkoutPolygon object" );

      base.AssignData( anObj, assignType );
    }

		#region IXmlSerializable Members

		public override XmlSchema GetSchema()
		{
			return null;
		}

		public override void ReadXml( System.Xml.XmlReader reader )
		{
      base.ReadXml( reader );
		}

		public override void WriteXml( System.Xml.XmlWriter writer )
		{
      base.WriteXml( writer );
		}

		#endregion
  }

  /// <summary>
  /// A ring of vertices sorted by descending bearing about an origin, so it can follow non-convex
  /// outlines.
  /// </summary>
  public class BHConcavePolygon : BHMarkoutPolygon
  {
    #region Members

    private T3DVector _Origin;
    
    #endregion

    public BHConcavePolygon()
      : base()
    {
    }

    public void SetOrigin( T3DVector p )
    {
      _Origin = new T3DVector( p );
    }

    /// <summary>
    /// Inserts by bearing instead of rebuilding a hull; a point for which CalcBrg reports no
    /// bearing is dropped.
    /// </summary>
    public override void AddPoint( T3DVector ThePt )
    {
      bool noBearing;
      T3DVector newPt = (T3DVector)ThePt.Clone();
      double newBrg = EVDelStruct.CalcBrg( newPt.X - _Origin.X, newPt.Y - _Origin.Y, out noBearing );
      if( noBearing )
        return;

      if (_V.Count == 0)
      {
        _V.Add( newPt );
        _V.Add( (T3DVector)newPt.Clone() );
      }
      else
      {
        // find first bearing less than new point
        int q = 0;
        double brg;
        // Scans until it finds a vertex with a smaller bearing, never looking at the closing copy.
        // Example: with bearings 3, 2, 1, a new value of 1.5 stops at the 1, and q returns to
        // index 2. A new value of 0.5 runs to the end and is inserted before the closing copy.
        // Equal bearings keep arrival order.
        do
        {
          T3DVector p = _V[q];
          brg = EVDelStruct.CalcBrg( p.X - _Origin.X, p.Y - _Origin.Y, out noBearing );
          ++q;
        }
        while( q != _V.Count - 1 && newBrg <= brg );

        if( newBrg > brg ) --q;
        _V.Insert( q, newPt );

        // A new first vertex needs a new closing copy to match.
        if (q == 0)
        {
          _V.RemoveAt(_V.Count - 1);
          _V.Add( (T3DVector)newPt.Clone() );
        }
      }
    }

    /// <summary>
    /// Clone.
    /// Create a deep copy of <i>this</i> and return a reference to it.
    /// </summary>
    public override object Clone()
    {
      BHConcavePolygon bhmp = new BHConcavePolygon();
      bhmp.AssignData( this, AssignDataType.SimpleAssign );
      return bhmp;
    }

    /// <summary>
    /// AssignData.
    /// Set our data members to the given object's.
    /// </summary>
    public override void AssignData( object anObj, AssignDataType assignType )
    {
      BHConcavePolygon b = anObj as BHConcavePolygon;
      if( b == null )
        throw new ArgumentException( "Attempted AssignData from non BHConcavePolygon object" );

      base.AssignData( anObj, assignType );
      // The source must have an origin set, because the clone is called on it directly.
      _Origin = (T3DVector)b._Origin.Clone();
    }

    #region IXmlSerializable Members

    public override XmlSchema GetSchema()
    {
      return null;
    }

    /// <summary>
    /// The point list sits inside the wrapper and the origin follows it, which is the order
    /// WriteXml uses.
    /// </summary>
    public override void ReadXml( System.Xml.XmlReader reader )
    {
      XmlExtendedReader r = reader as XmlExtendedReader;
      r.ReadWrapper();
      base.ReadXml( reader );
      r.EndWrapper();
      _Origin = (T3DVector)r.ReadObjectValue( "Origin" );
    }

    public override void WriteXml( System.Xml.XmlWriter writer )
    {
      XmlExtendedWriter r = writer as XmlExtendedWriter;
      r.WriteWrapper( "TBHPolygon" );
      base.WriteXml( writer );
      r.EndWrapper();
      r.WriteValue( "Origin", _Origin );
    }
    #endregion

  }
}
