/*
 * Builds a Voronoi mesh from the given points with MIConvexHull. The second constructor first
 * converts 3D vectors to Voronoi vertices and then delegates.
 */
using System.Collections.Generic;
using System.Linq;

using MIConvexHull;

namespace Galmevo.EVLibrary.Classes
{
  public class EVVoronoi
  {
    public VoronoiMesh<VoronoiVertex, VoronoiCell, VoronoiEdge> _Voronoi;

    public EVVoronoi(IEnumerable<VoronoiVertex> points)
    {
      _Voronoi = VoronoiMesh.Create<VoronoiVertex, VoronoiCell, VoronoiEdge>(points.ToList());
    }

    public EVVoronoi(IEnumerable<T3DVector> points)
      : this(points.Select(x => VoronoiVertex.FromT3DVector(x)))
    { }


  }
}
