using MIConvexHull;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galmevo.EVLibrary.Classes
{
    /// <summary>
    /// Takes in a collection of EVector points and generates a 3D hull from those points.
    /// Input uses an Evector collection and outputs simple triangles.
    /// </summary>
    public class EV3DConvexHull
    {
        /// <summary>
        /// The field stays null when the default constructor is used, so GetHullFaces and Volume
        /// then need a hull built by the other constructor.
        /// </summary>
        private ConvexHull<D4Vertex, D4Face> _ConvexHull;

        //---------------------------------------------------------------------

        #region CONSTRUCTORS

        /// <summary>
        /// Default constructor
        /// </summary>
        public EV3DConvexHull()
        {

        }

        /// <summary>
        /// Constructor that creates the convex hull from our set of 3DVectors
        /// </summary>
        /// <param name="points"></param>
        public EV3DConvexHull(IEnumerable<T3DVector> points) : this()
        {
            var v = points.Select(x => D4Vertex.FromT3DVector(x)).ToList();
            // 1e-10 is the plane-distance tolerance handed to the hull builder for deciding when
            // points lie on a face.
            _ConvexHull = ConvexHull.Create<D4Vertex, D4Face>(v, 1e-10);
        }

        #endregion

        //---------------------------------------------------------------------

        #region Methods

        /// <summary>
        /// Generates a set of triangles based off of the vectors passed
        /// </summary>
        /// <returns></returns>
        public IEnumerable<SimpleTriangle> GetHullFaces()
        {
            return _ConvexHull.Faces.Select(x => x.ToSimpleTriangle());
        }

        #endregion

        //---------------------------------------------------------------------

        #region Calculations

        /// <summary>
        /// Calculates the 3D volume from the hull of a set of points passed.
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static double Calculate3DVolumeFromHull(IEnumerable<T3DVector> points)
        {
            // Any failure, including input with too few or coplanar points, is reported as zero
            // volume rather than thrown.
            try
            {
                var hull = new EV3DConvexHull(points);
                return hull.Volume();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Calculates the 3D volume of a hull
        /// Computing method found at https://math.stackexchange.com/questions/3688453/3d-polyhedron-defined-by-its-corner-points-whats-the-volume
        /// </summary>
        /// <returns></returns>
        public double Volume()
        {
            // The centre of all hull points lies inside the convex hull, so each face with the
            // centre forms a tetrahedron, and these do not overlap and fill the hull exactly.
            var center = EVGeometricAlgor.Centre(_ConvexHull.Points.Select(x => D4Vertex.ToT3DVector(x)).ToList());

            double totalVolume = 0;

            foreach(D4Face face in _ConvexHull.Faces)
            {
                // This sum assumes the tetrahedron volume is unsigned or that every face has the
                // same winding relative to the centre.
                totalVolume += EVGeometricAlgor.TetrahedronVolume(center, D4Vertex.ToT3DVector(face.Vertices[0]), 
                    D4Vertex.ToT3DVector(face.Vertices[1]), D4Vertex.ToT3DVector(face.Vertices[2]));
            }

            return totalVolume;
        }

        #endregion
    }
}
