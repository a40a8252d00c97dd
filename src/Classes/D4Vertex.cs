namespace Galmevo.EVLibrary.Classes
{
    using MIConvexHull;

    /// <summary>
    /// D4Vertex
    /// 
    /// Implementation of a D4 vertex which takes the instruction given by the Delaunay4 Github site.
    /// 
    /// This class is inherited from the IVertex class from MIConvexHull (no additional parameters are needed).
    /// This class is used to generate faces with a set of 4 Vertices (tetrahedron).
    /// This tetrahedron is used to generate Delaunays for a set of vertices.
    /// </summary>
    public class D4Vertex : IVertex
    {
        #region Properties
        /// <summary>
        /// <para>Gets or sets the <see cref="Position"/> of this vertex.</para>
        /// </summary>
        public double[] Position { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor that takes in xyz data
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public D4Vertex(double x, double y, double z)
        {
            Position = new double[3] { x, y, z };
        }

        /// <summary>
        /// D4Vertex constructor that takes in a 3D vertex from EVLibrary
        /// </summary>
        /// <param name="p"></param>
        public D4Vertex(T3DVector p)
        {
            Position = new double[3] { p.X, p.Y, p.Z };
        }

        /// <summary>
        /// Converts T3DVector to D4Vertex
        /// </summary>
        /// <param name="p"></param>
        public static D4Vertex FromT3DVector(T3DVector p)
        {
            return new D4Vertex(p.X, p.Y, p.Z);
        }

        /// <summary>
        /// Converts D4Vertex to T3DVector
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static T3DVector ToT3DVector(D4Vertex v)
        {
            return new T3DVector(v.Position[0], v.Position[1], v.Position[2]);
        }
        #endregion

        #region Operators
        /// <summary>
        /// Plus operator for D4 Vertices
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static D4Vertex operator +(D4Vertex a, D4Vertex b)
        {
            // Operators read only the first three coordinates, so Position must hold at least
            // three values.
            return new D4Vertex(a.Position[0] + b.Position[0], a.Position[1] + b.Position[1], a.Position[2] + b.Position[2]);
        }

        /// <summary>
        /// Subtract operator for D4 Vertices
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static D4Vertex operator -(D4Vertex a, D4Vertex b)
        {
            return new D4Vertex(a.Position[0] - b.Position[0], a.Position[1] - b.Position[1], a.Position[2] - b.Position[2]);
        }

        /// <summary>
        /// Scalar multiplication operator for D4 Vertices
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static D4Vertex operator *(double a, D4Vertex b)
        {
            return new D4Vertex(a * b.Position[0], a * b.Position[1], a * b.Position[2]);
        }

        /// <summary>
        /// Calculates dot product of 3D vectors 
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static double DotProduct(D4Vertex a, D4Vertex b)
        {
            return a.Position[0] * b.Position[0] + a.Position[1] * b.Position[1] + a.Position[2] * b.Position[2];
        }

        /// <summary>
        /// Calculates cross product of 3D vectors
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static D4Vertex CrossProduct(D4Vertex a, D4Vertex b)
        {
            return new D4Vertex(a.Position[1] * b.Position[2] - a.Position[2] * b.Position[1], a.Position[2] * b.Position[0] - a.Position[0] * b.Position[2], a.Position[0] * b.Position[1] - a.Position[1] * b.Position[0]);
        }

        #endregion



        /// <summary>
        /// Converts the distances to strings
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Each coordinate is shown to one decimal place, only for display.
            return string.Format("{0:f1}, {1:f1}, {2:f1}", Position[0], Position[1], Position[2]);
        }
    }

    /// <summary>
    /// A class representing a face consisting of three vertices.
    /// </summary>
    public class D4Face : ConvexFace<D4Vertex, D4Face>
    {
        #region Constructors
        /// <summary>
        /// Default D4Face constructor
        /// </summary>
        public D4Face()
        {

        }

        /// <summary>
        /// Constructor that contains a constructor for a D4Face using three D4Vertices from the delaunay
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <param name="v3"></param>
        public D4Face(D4Vertex v1, D4Vertex v2, D4Vertex v3)
        {
            // The vertex order sets the winding, which is the edge direction D4EdgeSet follows.
            Vertices = new D4Vertex[3]
            {
            v1,
            v2,
            v3
            };
        }

        /// <summary>
        /// Gets one vertex based off of an integer input - similar to index style in Vertices 
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public D4Vertex GetPosition(int i)
        {
            return Vertices[i];
        }
        #endregion

        /// <summary>
        /// Calculates the circumradius by using the three D4Vertices
        /// </summary>
        /// <returns></returns>
        public double GetCircumRadius()
        {
            // This relies on SimpleTriangle accepting D4Vertex arguments; the radius comes from
            // that type.
            var tri = new SimpleTriangle(Vertices[0], Vertices[1], Vertices[2]);
            return tri.CircumRadius;
        }

        /// <summary>
        /// Converts the D4Vertices to a simple triangle
        /// </summary>
        /// <returns></returns>
        public SimpleTriangle ToSimpleTriangle()
        {
            return new SimpleTriangle(Vertices[0], Vertices[1], Vertices[2]);
        }
    }

    /// <summary>
    /// A class representing a tetrahedron defined by 4 D4Vertices
    /// </summary>
    public class D4Tetrahedron : TriangulationCell<D4Vertex, D4Tetrahedron>
    {
        /// <summary>
        /// Generates all four possible faces of a tetrahedron to create a new cell and return it
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.IEnumerable<D4Face> Faces()
        {
            var center = new D4Vertex(0, 0, 0);

            // Finds all four points and adds them to center
            for (int i = 0; i < 4; i++)
            {
                // Vertices must hold exactly four entries for a tetrahedron cell.
                center += Vertices[i];
            }

            // center is the average of all four points
            center = .25 * center;

            // In the case that X is a delaunay with list of facets X_ij (i is the first number, j is the second number in the list of facets) for j=1..r+1.
            // Edges are outward oriented if and only if a(x_i1,i_2...,x_in,c_Sigm,*c_y)<0

            // This loop generates the faces
            yield return MakeFace(0, 1, 2, center);
            // Each face leaves out one vertex (3, 1, 2 and 0 in turn); MakeFace then reorders it
            // so that all four have the same winding relative to the centroid.
            yield return MakeFace(0, 2, 3, center);
            yield return MakeFace(0, 3, 1, center);
            yield return MakeFace(1, 2, 3, center);
        }

        /// <summary>
        /// Returns a singular vertex based off of input given 
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        private D4Vertex GetPosition(int i)
        {
            return Vertices[i];
        }

        /// <summary>
        /// Converts tetrahedron points to a set three D4Vertices that is n*a - n*b + n*c - n*x = 0
        /// n is the normal vector of the plane 
        /// a, b, and c are points in the plane of the tetrahedron
        /// x is point we are unconcerned about as it will dissapear from this formula
        /// </summary>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <param name="k"></param>
        /// <param name="center"></param>
        /// <returns></returns>
        private D4Face MakeFace(int i, int j, int k, D4Vertex center)
        {
            // Calculates two vectors that go from i -> j and j -> k
            var u = GetPosition(j) - GetPosition(i);
            // u × v is the normal of the face plane, and its direction follows the i, j, k order.
            var v = GetPosition(k) - GetPosition(j);

            // Cross product calculated that gets another vector from u and v (in the normal direction)
            var n = D4Vertex.CrossProduct(u, v);

            // normal vector
            var a = -D4Vertex.DotProduct(n, center);

            // absolute plane
            var b = D4Vertex.DotProduct(n, GetPosition(i)) + a;

            // If the plane is above 0 -> the pos of the third point
            if (b >= 0)
            {
                return new D4Face(GetPosition(k), GetPosition(j), GetPosition(i));
            }

            // otherwise same points
            return new D4Face(GetPosition(i), GetPosition(j), GetPosition(k));
        }
    }

    /// <summary>
    /// A boundary edge on the surface
    /// </summary>
    public class D4EdgeSet
    {
        #region Variables

        /// <summary>
        /// lower ordinal point
        /// </summary>
        public D4Vertex _Start;

        /// <summary>
        /// higher ordinal point
        /// </summary>
        public D4Vertex _End;

        /// <summary>
        /// triangle containing the edge
        /// </summary>
        public D4Face _Tri;

        /// <summary>
        /// 0, 1 or 2, edge index (0: [0,1], 1: [1,2], 2: [2,0])
        /// </summary>
        public int _Edge;

        /// <summary>
        /// forward: preceeding boundary part
        /// </summary>
        public D4EdgeSet _Pre;

        /// <summary>
        /// backward: succeeding boundary part
        /// </summary>
        public D4EdgeSet _Post;
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor for D4EdgeSet that uses all the properties of D4EdgeSet
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="tri"></param>
        /// <param name="edge"></param>
        /// <param name="pre"></param>
        /// <param name="post"></param>
        public D4EdgeSet(D4Vertex start, D4Vertex end, D4Face tri, int edge, D4EdgeSet pre, D4EdgeSet post)
        {
            _Start = start;
            _End = end;
            _Tri = tri;
            _Edge = edge;
            _Pre = pre;
            _Post = post;
        }

        /// <summary>
        /// Constructors an edge set from a face (face includes the D4Vertices)
        /// </summary>
        /// <param name="face"></param>
        /// <param name="iEdge"></param>
        public D4EdgeSet(D4Face face, int iEdge)
        {
            // The edge runs from vertex iEdge to the next vertex in cyclic order, so edge 2 runs
            // from vertex 2 back to vertex 0.
            _Start = face.GetPosition(iEdge);
            _End = face.GetPosition((iEdge + 1) % 3);
            _Tri = face;
            // Pre and Post stay null here and must be linked before any boundary walk.
            _Edge = iEdge;
        }

        /// <summary>
        /// Constructs an edge set from a face plus the backward and forward references
        /// </summary>
        /// <param name="face"></param>
        /// <param name="iEdge"></param>
        /// <param name="pre"></param>
        /// <param name="post"></param>
        public D4EdgeSet(D4Face face, int iEdge, D4EdgeSet pre, D4EdgeSet post) : this(face, iEdge)
        {
            _Pre = pre;
            _Post = post;
        }
        #endregion
    }
}
