using MIConvexHull;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// EV4Delaunay
/// 
/// This is going to be teh most extensive testing of implementation of a 4D delaunay for me. The goal is to create a mesh between a surface
/// of the interal area and the cylinder of the exteral area created by adding an offset.
/// </summary>
namespace Galmevo.EVLibrary.Classes
{
    /// <summary>
    /// Main 4D Delaunay class that creates the delaunay and mesh
    /// </summary>
    public class EV4Delaunay
    {
        //---------------------------------------------------------------------
        #region Constants for Testing

        private static int RANDOM_SEED = 1234;
        /// <summary>
        /// Test constants are used only by MakeTest4Delaunay and TransformPoint.
        /// </summary>
        private static int NUM_POINTS = 2000;

        private static double X_EXTENT = 500.0;
        private static double Y_EXTENT = 500.0;
        private static double Z_EXTENT = 10.0;

        /// <summary>
        /// The Z extent is added to this radius, so test points lie in a shell of radius 100 to
        /// 110.
        /// </summary>
        private static double RADIUS = 100.0;

        #endregion
        //---------------------------------------------------------------------
        #region Private Members

        /// <summary>
        /// List of boundary faces that are yet to be processed.
        /// 
        /// Constructed with the triangle with the smallest circumradius.
        /// Chosen triangle is replaced by D4EdgeSets.
        /// Each entry has two previous and two next entries (Post/Pre).
        /// </summary>
        private List<D4EdgeSet> _Boundary = new List<D4EdgeSet>();

        /// <summary>
        /// List of candidates.
        /// Each entry is a possible new surface.
        /// </summary>
        private List<D4Candidate> _Queue = new List<D4Candidate>();

        /// <summary>
        /// List of faces processed so far.
        /// </summary>
        private List<D4Face> _Surface = new List<D4Face>();

        /// <summary>
        /// The delaunay faces; generated from the initial set of point vectors
        /// </summary>
        private ITriangulation<D4Vertex, D4Tetrahedron> _Triangulation;

        /// <summary>
        /// Test constant to determine if we do our exhaustive search of the boundary list for any errors
        /// </summary>
        private bool MESH_STITCH_VALIDATION = false;

        #endregion
        //---------------------------------------------------------------------
        #region STITCHRESULT Enum

        /// <summary>
        /// Stitch results for the given candidate
        /// </summary>
        private enum StitchResult
        {
            /// <summary>
            /// Normal success: new surface added, new boundary established, link between old boundary edge and candidate faceted
            /// </summary>
            True,

            /// <summary>
            /// Candidate didn't stand the plausiblility criterion. The candidate is therefore rejected and dropped permanently.
            /// </summary>
            False,

            /// <summary>
            /// Candidate not supported by boundary - come back to it later
            /// </summary>
            Later
        };

        #endregion
        //---------------------------------------------------------------------
        #region Angle Threshold

        private const double BETA_THRESH = Math.PI / 6.0;

        #endregion
        //---------------------------------------------------------------------
        #region Constructors

        /// <summary>
        /// Default Constructor
        /// </summary>
        public EV4Delaunay()
        {

        }

        /// <summary>
        /// Constructor that would take in a list of D4Vertex.
        /// </summary>
        public EV4Delaunay(List<D4Vertex> vertices)
        {
            // The cast assumes the created triangulation uses D4Tetrahedron cells so that their
            // faces can be enumerated in StitchMain.
            _Triangulation = Triangulation.CreateDelaunay<D4Vertex, D4Tetrahedron>(vertices);
        }

        /// <summary>
        /// Constructor that takes in a list of 3D vertices and converts them to our D4Vertex vertices
        /// </summary>
        /// <param name="vertices"></param>
        public EV4Delaunay(List<T3DVector> vertices)
        {
            List<D4Vertex> Vertices = new List<D4Vertex>();

            foreach (T3DVector vertex in vertices)
            {
                Vertices.Add(D4Vertex.FromT3DVector(vertex));
            }

            _Triangulation = Triangulation.CreateDelaunay<D4Vertex, D4Tetrahedron>(Vertices);
        }
        #endregion
        //---------------------------------------------------------------------
        #region (TEST) ValidateBoundary, ValidateQueue, Plausibility

        /// <summary>
        /// (TEST) validates boundary
        /// </summary>
        /// <returns></returns>
        public bool ValidateBoundary()
        {
            // When validation is off, both checks always pass, and StitchMain's loop is never
            // broken by them.
            if (!MESH_STITCH_VALIDATION)
                return true;

            try
            {
                internalValidateBoundary();
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tests each point on a boundary against those around it and throws an error message if there is an exception
        /// </summary>
        private void internalValidateBoundary()
        {
            // Every edge must start where its predecessor ends and end where its successor starts;
            // an edge whose successor returns to its own start would close a two-edge fold.
            foreach (D4EdgeSet edgeset in _Boundary)
            {
                if (edgeset._Pre._End != edgeset._Start)
                {
                    throw new Exception("boundary error 1");
                }

                if (edgeset._End != edgeset._Post._Start)
                {
                    throw new Exception("boundary error 2");
                }

                if (edgeset._Start == edgeset._Post._End)
                {
                    throw new Exception("boundary folds back");
                }
            }

            // tests checks everytime if terminates (cannot continue looking for points in list that doesn't exist)

            foreach (D4EdgeSet edgeset in _Boundary)
            {
                // Walking Post from each edge must return to that edge within Boundary.Count
                // steps; otherwise the links form a chain or a loop that does not include this
                // edge.
                D4EdgeSet pivot = edgeset._Post;
                int count = 0;

                while (pivot != edgeset)
                {
                    pivot = pivot._Post;
                    count = count + 1;

                    if (count > _Boundary.Count)
                    {
                        throw new Exception("inconsistent linked list");
                    }
                }
            }
        }

        /// <summary>
        /// (TEST) validates queue
        /// </summary>
        /// <returns></returns>
        public bool ValidateQueue()
        {
            if (!MESH_STITCH_VALIDATION)
                return true;

            try
            {
                internalValidateQueue();
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tests all the candidates against a list of edges
        /// </summary>
        private void internalValidateQueue()
        {
            // Every queued candidate must point at an edge that is still on the boundary, so edges
            // removed by stitching must have their candidates removed too.
            foreach (D4Candidate candidate in _Queue)
            {
                bool found = false;

                foreach (D4EdgeSet edgeset in _Boundary)
                {
                    if (candidate._Edge == edgeset)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    throw new Exception("candidate not in boundary");
                }
            }
        }

        /// <summary>
        /// Calculates the plausibility of a connection within a surface
        /// </summary>
        /// <param name="t"></param>
        /// <param name="t1"></param>
        /// <returns></returns>
        private double Plausibility(D4Face t, D4Face t1)
        {
            // A missing neighbour face gets the lowest score, and StitchMain's loop stops on that
            // value.
            if (t == null)
            {
                return double.MinValue;
            }

            // in 4D space, we need to handle the fact that "angles" are exceedingly complex

            double beta = D4FaceHelpers.AngleBetweenFaces(t, t1);
            double circumRadius = D4FaceHelpers.GetCircumRadius(t1);
            return Plausibility(t, beta, circumRadius);
        }

        /// <summary>
        /// Rule for determining how reasonable the addition of this surface is
        /// </summary>
        /// <param name="t"></param>
        /// <param name="beta"></param>
        /// <param name="radius"></param>
        /// <returns></returns>
        private double Plausibility(D4Face t, double beta, double radius)
        {
            // Below 30 degrees, smaller triangles score higher because the score is 1/radius; at
            // or above it the score is negative, so any acceptable angle outranks any sharp fold.
            if (beta < BETA_THRESH)
                return 1 / radius;

            return -beta;
        }

        #endregion
        //---------------------------------------------------------------------
        #region GetBoundaryNeighbours, StitchEdge

        /// <summary>
        /// Finds the boundary edge that ends at the candidate's vertex and the edge that follows it.
        /// </summary>
        /// <param name="candidate"></param>
        /// <param name="pre"></param>
        /// <param name="post"></param>
        private void GetBoundaryNeighbours(D4Candidate candidate, out D4EdgeSet pre, out D4EdgeSet post)
        {
            pre = null;
            post = null;

            // Cycle through all the edgesets in the "Post" direction
            for (D4EdgeSet edgeset = candidate._Edge._Post; edgeset != candidate._Edge; edgeset = edgeset._Post)
            {
                // if one of the edgesets ends at the vertex on the candidate, we set it to be the candidate's pre boundary partner
                if (edgeset._End == candidate._Vertex)
                {
                    pre = edgeset;
                    post = edgeset._Post;

                    return;
                }
            }
        }

        /// <summary>
        /// Stitches the boundary edges together and generates new edges based off of candidates.
        /// </summary>
        /// <param name="candidate"></param>
        /// <returns></returns>
        private StitchResult StitchEdge(D4Candidate candidate)
        {
            return StitchResult.False;
        }

        #endregion
        //---------------------------------------------------------------------
        #region AddToQueue, GetFirstFromQueue, GetNextFromQueue

        /// <summary>
        /// Adds new candidate to the queue. Calls UpdateCandidate and then adds it to the queue.
        /// </summary>
        /// <param name="candidate"></param>
        private void AddToQueue(D4Candidate candidate)
        {
            if (candidate == null)
                return;

            // The queue is kept sorted by the candidate's comparison order, and the head is
            // treated as the best candidate.
            int index = _Queue.BinarySearch(candidate);

            // if we couldn't find it, we add it to the list at the index of insertion
            // (essentially adding it to the queue in the right order)
            if (index >= 0)
                _Queue.Insert(index, candidate);
            else
                _Queue.Insert(~index, candidate);
        }

        /// <summary>
        /// Retrieves the first candidate off of the queue (and therefore the most priority) 
        /// </summary>
        /// <returns></returns>
        private D4Candidate GetFirstFromQueue()
        {
            if (_Queue.Count != 0)
                return _Queue[0];

            return null;
        }

        /// <summary>
        /// Gets the next element off the queue.
        /// Null if the queue is empty.
        /// </summary>
        /// <returns></returns>
        private D4Candidate GetNextFromQueue()
        {
            // This reads the second entry, so a queue holding one candidate gives null.
            if (_Queue.Count > 1)
                return _Queue[1];

            return null;
        }

        #endregion
        //---------------------------------------------------------------------
        #region StitchMain (Main Stitch Function)

        /// <summary>
        /// Creates efficient mesh by generating from the smallest circumradius triangle.
        /// Modified code from "stitcher.cpp"
        /// </summary>
        public void StitchMain()
        {
            // Every face of every cell is scanned, so faces shared by two cells are measured
            // twice; iEdge records the face's position in its cell.
            double rMin = double.MaxValue;
            D4Face tri = null;
            int iEdge = -1;

            // Determines the triangle with the smallest circumradius
            foreach (D4Tetrahedron cell in _Triangulation.Cells)
            {
                int edge = 0;

                // all 4 possible triangles generated from the 4 vectors of the Delaunay
                foreach (D4Face f in cell.Faces())
                {
                    double r = f.GetCircumRadius();

                    if (r < rMin)
                    {
                        rMin = r;
                        tri = f;
                        iEdge = edge;
                    }

                    edge++;
                }
            }

            // If the triangulation has no cells, tri is still null here.
            _Surface.Add(tri);

            // transform it into edges
            D4EdgeSet[] start = { new D4EdgeSet(tri, 0), new D4EdgeSet(tri, 1), new D4EdgeSet(tri, 2) };

            // Makes sure each point is connected to the two points in each direction

            for (int i = 0; i < 3; i++)
            {
                // With three edges, the predecessor is (i+2)%3, which is i-1 taken modulo 3.
                start[i]._Pre = start[(i + 2) % 3];
                start[i]._Post = start[(i + 1) % 3];

                _Boundary.Add(start[i]);
            }

            // always choose the first - the cheapest - entry from the queue
            D4Candidate candidate = GetFirstFromQueue();

            int count = 0;

            // continue if the candidate exists and the plausibility is good
            while (candidate != null && candidate._Plausibility > double.MinValue)            // latter against floating point under/overflow
            {
                System.Console.WriteLine(count.ToString());

                switch (StitchEdge(candidate))
                {
                    case StitchResult.True:
                        candidate = GetFirstFromQueue();
                        break;
                    case StitchResult.False:
                        // The rejected candidate is removed, whether it was the head or the second entry.
                        _Queue.Remove(candidate);
                        candidate = GetFirstFromQueue();         // try the next edge in the queue - get rid of the current edge
                        break;
                    case StitchResult.Later:
                        if (_Queue.Count == 0) return;          // we are done
                        // A deferred candidate is left in the queue, and the second entry is tried
                        // instead.
                        candidate = GetNextFromQueue();          // nothing to do with this one, try another
                        break;
                }

                // helpful for catching code fragments
                if (!ValidateBoundary())
                    break;

                if (!ValidateQueue())
                    break;
            }
        }

        #endregion
        //---------------------------------------------------------------------
        #region TEST: MakeTest4Delaunay

        /// <summary>
        /// TEST: builds a delaunay from random points wrapped onto a cylinder
        /// </summary>
        /// <returns></returns>
        public static EV4Delaunay MakeTest4Delaunay()
        {
            List<D4Vertex> vertices = new List<D4Vertex>();

            // A fixed seed makes the test cloud the same on every run.
            Random rand = new Random(RANDOM_SEED);

            for (int i = 0; i < NUM_POINTS; i++)
            {
                // Y is later used as an angle and Z as a radial offset, so Y_EXTENT maps to one
                // full turn.
                vertices.Add(new D4Vertex(rand.NextDouble() * X_EXTENT, rand.NextDouble() * Y_EXTENT, rand.NextDouble() * Z_EXTENT));
            }

            foreach (D4Vertex p in vertices)
            {
                TransformPoint(p);
            }

            return new EV4Delaunay(vertices);
        }

        /// <summary>
        /// TEST: converts random points in a 3D area to a cylindrical area.
        /// </summary>
        /// <param name="p"></param>
        private static void TransformPoint(D4Vertex p)
        {
            // point with a radius attached (within a circle)
            double r = RADIUS + p.Position[2];

            // determines circle radius of points
            double alpha = (p.Position[1] * 2.0 * Math.PI) / Y_EXTENT;

            // x stays the same, while we had z (supported Z) and y (polar-y angle/radius) to get it back into 3D space
            p.Position = new double[3]
            {
                p.Position[0],          // maintain X value
                r * Math.Cos(alpha),    // polar y
                r * Math.Sin(alpha)     // supported Z
                                        
            };
        }
        #endregion
    }
}
