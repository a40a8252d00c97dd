using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using System.Drawing;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galmevo.Utils;
using Galmevo.Utils.IO;
using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.ViewObjects;
using Galmevo.Utils.UndoManager;
using Galmevo.WinForms;
namespace Galmevo.EVLibrary.Entities
{
    /// <summary>
    /// Stores a triangulated surface as a shared vertex list plus faces that index into it. Each
    /// face also holds the indices of the faces across its three edges, with -1 where there is no
    /// neighbour.
    /// </summary>
    [XSerializable]
    public class EVConnectedMesh : BaseEntity, ICloneable, IXmlSerializable
    {
        /// <summary>
        /// A directed edge of one face, running from vertex _Start to vertex _End. _Tri is the face
        /// index and _Edge is the edge slot (0-2) within that face.
        /// </summary>
        public class EdgeSet : ICloneable, IEquatable<EVConnectedMesh.EdgeSet>
        {
            public int _Start;
            public int _End;
            public int _Tri;
            public int _Edge;

            public EdgeSet(int start, int end, int tri, int edge)
            {
                _Start = start;
                _End = end;
                _Tri = tri;
                _Edge = edge;
            }
            /// <summary>
            /// Packs the directed edge into one 64-bit key, with the start in the high 32 bits and
            /// the end in the low bits. For example, start 3 and end 7 give 3 * 2^32 + 7.
            /// </summary>
            public long GetKey()
            {
                return ((long)_Start << 32) + _End;
            }
            /// <summary>
            /// This is the key of the same edge walked the other way. A correctly wound neighbour
            /// stores its shared edge in that direction, so this key finds it.
            /// </summary>
            public long GetReverseKey()
            {
                return ((long)_End << 32) + _Start;
            }
            /// <summary>
            /// Hashes only the vertex pair. Equal edge sets always share a key, so this stays
            /// consistent with Equals, which also compares face and slot.
            /// </summary>
            public override int GetHashCode()
            {
                return GetKey().GetHashCode();
            }
            public virtual object Clone()
            {
                return new EdgeSet(_Start, _End, _Tri, _Edge);
            }
            public bool Equals(EdgeSet other)
            {
                return (_Start == other._Start && _End == other._End && _Tri == other._Tri && _Edge == other._Edge);
            }
            public override bool Equals(object obj)
            {
                return obj is EdgeSet && Equals(obj as EdgeSet);
            }
            public override string ToString()
            {
                return _Start.ToString() + " - " + _End.ToString();
            }
        }
        /// <summary>
        /// A boundary edge linked into a closed loop. _Pre ends where this edge starts, and _Post
        /// starts where this edge ends.
        /// </summary>
        public class LinkedEdgeSet : EdgeSet
        {
            public LinkedEdgeSet _Pre;
            public LinkedEdgeSet _Post;

            public LinkedEdgeSet(EdgeSet edge)
                : base(edge._Start, edge._End, edge._Tri, edge._Edge)
            {

            }
            public LinkedEdgeSet(int start, int end, int tri, int edge, LinkedEdgeSet pre, LinkedEdgeSet post)
                : base(start, end, tri, edge)
            {
                _Pre = pre;
                _Post = post;
            }

            public override object Clone()
            {
                return new LinkedEdgeSet(_Start, _End, _Tri, _Edge, _Pre, _Post);
            }
            /// <summary>
            /// Both _Pre and _Post must be set before calling this.
            /// </summary>
            public override string ToString()
            {
                return _Pre._Start.ToString() + " " + base.ToString() + " " + _Post._End.ToString();
            }
        }
        //a function which returns the texture coordinates of a point
        public delegate bool GetTextureCoords(T3DVector p, out float x, out float y);
        //display modes for the viewports
        public enum MeshDisplayMode : int { Triangles, Rendered, Texture };

        /// <summary>
        /// A proposed stitching triangle, made from a boundary edge and one more boundary vertex,
        /// scored by plausibility.
        /// </summary>
        private class Candidate : IComparable, IComparable<EVConnectedMesh.Candidate>
        {
            public LinkedEdgeSet _Edge;
            public int _Vertex;
            public double _Plausibility;

            public Candidate(LinkedEdgeSet edge, int vertex, double plausibility)
            {
                _Edge = edge;
                _Vertex = vertex;
                _Plausibility = plausibility;
            }
            public int CompareTo(object obj)
            {
                if (obj is EVConnectedMesh.Candidate)
                    return CompareTo(obj as EVConnectedMesh.Candidate);
                else
                    return 0;
            }
            /// <summary>
            /// The comparison is negated so that sorting gives descending plausibility. The best
            /// candidate therefore sits at index 0 of the queue.
            /// </summary>
            public int CompareTo(EVConnectedMesh.Candidate other)
            {
                return -_Plausibility.CompareTo(other._Plausibility);
            }

            public override string ToString()
            {
                return _Edge.ToString() + " + " + _Vertex.ToString();
            }
        }

        /// <summary>
        /// Later is handled by the stitch loop, but StitchEdge never returns it.
        /// </summary>
        private enum StitchResult { True, False, Later }

        private EVConnectedMesh.MeshDisplayMode _DisplayMode;
        private Bitmap _TextureImage = null;
        private GetTextureCoords _GetTextureFunction = null;

        private readonly bool MESH_STITCH_VALIDATION = false;

        // START Data members from the Mesh class from ESBlast
        private List<T3DVector> _Vertices = new List<T3DVector>();
        private List<EVMeshTriRef> _Faces = new List<EVMeshTriRef>();
        private T3DRectPrism _Extents = new T3DRectPrism();// General extents of the object

        // START Data variables for mesh algorithm
        private List<T3DVector> _ConvexHull = new List<T3DVector>();

        // START data variables for surface creation by plane algorithm
        // This type of scheme is to create an OCTREE. The algorithm primarily divides a tri-dimensional space in a way that all of its elements (triangles) are placed in their respective cubic subdivisions rather than in a linear container. 
        private Octree _Octree;

        // START data variables for sticking together trismesh
        private const double BETA_THRESH = 0.5235987755982988;// angle below which new triangle is better

        private List<LinkedEdgeSet> _Boundary;// the current outer boundary of the triangle structure
        /// <summary>
        /// Faces with index below this count existed before stitching. FlipEdges starts after them,
        /// so it never alters them.
        /// </summary>
        private int _CountPredefinedTriangle;// number of initial triangles which may not be removed
        private List<Candidate> _Queue = new List<Candidate>();// candidates for new triangles

        /// <summary>
        /// Edge flips are only considered between faces whose normals differ by less than this
        /// angle.
        /// </summary>
        private double SWAP_CRITERIA = EVConnectedMesh.BETA_THRESH;
        // END Data members from the Mesh class from ESBlast

        /// <summary>
        /// Constructor
        /// </summary>
        public EVConnectedMesh()
        {
            UseOwnStates = true;
            Immobile = true; // Not Allow any movement
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="vertices">Vertices (Data)</param>
        /// <param name="faces">Faces (Data)</param>
        public EVConnectedMesh(List<T3DVector> vertices, List<EVMeshTriRef> faces)
            : this()
        {
            // The lists are kept by reference rather than copied, so the caller's lists become the
            // mesh data.
            _Vertices = vertices;
            _Faces = faces;

            // Builds the extents and convex hull from the face vertices. Vertices that no face
            // uses add nothing.
            SetExtents(_Extents);
        }
        #region Properties

        /// <summary>
        /// Delaunay Triangle Count: count of the number of Delaunay triangles
        /// </summary>
        public int TriCount
        {
            get { return _Faces.Count; }
        }

        /// <summary>
        /// Display mode: sets or returns how the mesh is displayed in the viewports
        /// </summary>
        public EVConnectedMesh.MeshDisplayMode DisplayMode
        {
            get { return _DisplayMode; }
            set { _DisplayMode = value; }
        }
        /// <summary>
        /// Bitmap Texture: sets or returns the blast meshes texture
        /// </summary>
        public Bitmap TextureImage
        {
            get { return _TextureImage; }
            set { _TextureImage = value; }
        }

        /// <summary>
        /// Function to generate the texture coordinates: takes a T3DVector
        /// and returns the UV coordinates
        /// </summary>
        public GetTextureCoords GetTextureFunction
        {
            get { return _GetTextureFunction; }
            set { _GetTextureFunction = value; }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the coordinates of the vertices
        /// </summary>
        /// <returns>List of T3DVector (Points)</returns>
        public List<T3DVector> CoordsList
        {
            get { return _Vertices; }
        }
        /// <summary>
        /// Gets the Faces
        /// </summary>
        /// <returns>list of T3DMeshTris</returns>
        public IEnumerable<EVMeshTriRef> Faces
        {
            get
            {
                return _Faces;
            }
        }

        /// <summary>
        /// Generates a convex hull perimeter for the mesh
        /// </summary>
        /// <returns>List of coordinates (Y, X, Z)</returns>
        public List<T3DVector> GetConvexHull()
        {
            return _ConvexHull;
        }

        /// <summary>
        /// Calculates the Delaunay Mesh from the surface triangulation
        /// </summary>
        public EVDelaunay ToDelaunay()
        {
            // Builds the Delaunay object from the vertex list only and does not use the face
            // connectivity. The 0.01 is passed through unchanged.
            return new EVRotatedDelaunay(_Vertices, 0.01);
        }

        /// <summary>
        /// Calculates the volume contained inside the mesh triangles
        /// </summary>
        /// <returns>volume</returns>
        public double GetVolume()
        {
            // An empty vertex list gives zero volume. This also stops the _Vertices[0] access
            // below from failing.
            if (_Vertices.Count == 0)
                return 0;

            // prerequisite is that the mesh is closed (meaning something like .stl)
            T3DVector origin = _Vertices[0];

            double vol = 0;
            foreach (EVMeshTriRef tri in _Faces)
            {
                T3DVector p0;
                T3DVector p1;
                T3DVector p2;
                if (GetVertices(tri, out p0, out p1, out p2))
                    vol += T3DVector.DotProduct(p0 - origin, T3DVector.CrossProduct(p1 - origin, p2 - origin));
            }

            // Converts the summed triple products into volume. For example, the unit corner
            // tetrahedron gives a triple product of 1, so its volume is 1/6.
            return vol / 6;
        }
        #endregion

        #region BaseEntity Overrides

        public override IEnumerable<SimpleLineSegment> GetLineSegments()
        {
            foreach (EVMeshTriRef t in _Faces)
            {
                T3DVector p0, p1, p2;

                if (GetVertices(t, out p0, out p1, out p2))
                {
                    yield return new SimpleLineSegment(p0, p1);
                    yield return new SimpleLineSegment(p1, p2);
                    yield return new SimpleLineSegment(p2, p0);
                }
            }

        }
        /// <summary>
        /// Edits the entity (in the old OST side, in order to lanch the UI so as to supporttheediting of the entity (in this case the EVConnectedMesh.
        /// </summary>
        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            return frmEditConnectedMesh.Execute(AppUtils.MainForm, Owner, group);
        }

        /// <summary>
        /// Outputs the Delaunay Mesh as 3D Faces
        /// </summary>
        public override bool WriteDXF(StringBuilder sb, int bestColor)
        {
            EVDxfHelper.WriteGroup(sb, 0, "POLYLINE");
            EVDxfHelper.WriteGroup(sb, 8, EVDxfHelper.ValidDxfLayerName(Layer.Name));
            if (bestColor != -1)
                EVDxfHelper.WriteGroup(sb, 62, bestColor);

            // In the DXF polyline, flag 64 marks a polyface mesh. Group 71 then gives its vertex
            // count.
            EVDxfHelper.WriteGroup(sb, 70, 64);
            EVDxfHelper.WriteGroup(sb, 71, _Vertices.Count);
            EVDxfHelper.WriteGroup(sb, 72, _Faces.Count);

            foreach (T3DVector v in _Vertices)
            {
                EVDxfHelper.WriteGroup(sb, 0, "VERTEX");
                EVDxfHelper.WriteGroup(sb, 8, EVDxfHelper.ValidDxfLayerName(Layer.Name));
                EVDxfHelper.WriteGroup(sb, 10, XmlConvert.ToString(UnitsMgr.Convert(v.X, UnitType.Length)));
                EVDxfHelper.WriteGroup(sb, 20, XmlConvert.ToString(UnitsMgr.Convert(v.Y, UnitType.Length)));
                EVDxfHelper.WriteGroup(sb, 30, XmlConvert.ToString(UnitsMgr.Convert(v.Z, UnitType.Length)));
                // Flag 192 marks a polyface vertex that holds coordinates.
                EVDxfHelper.WriteGroup(sb, 70, 192);
            }

            foreach (EVMeshTriRef t in _Faces)
            {
                EVDxfHelper.WriteGroup(sb, 0, "VERTEX");
                EVDxfHelper.WriteGroup(sb, 8, EVDxfHelper.ValidDxfLayerName(Layer.Name));
                // DXF face records index vertices from 1, so every index is shifted up by one.
                EVDxfHelper.WriteGroup(sb, 71, t._Vertices[0] + 1);
                EVDxfHelper.WriteGroup(sb, 72, t._Vertices[1] + 1);
                EVDxfHelper.WriteGroup(sb, 73, t._Vertices[2] + 1);
                // Flag 128 with no coordinates marks a face record.
                EVDxfHelper.WriteGroup(sb, 70, 128);
            }

            EVDxfHelper.WriteGroup(sb, 0, "SEQEND");
            return (true);
        }
        public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport)
        {
            Color color = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;

            using (Pen p = new Pen(color))
            {
                for (int i = 0; i < _Faces.Count; i++)
                {
                    T3DVector p0, p1, p2;

                    if (GetVertices(i, out p0, out p1, out p2))
                    {
                        gr.DrawPolygon(p, new Point[] { viewport.WorldToRect(p0, rect), viewport.WorldToRect(p1, rect), viewport.WorldToRect(p2, rect) });
                    }
                }
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Faces that reference a vertex index beyond the list are skipped rather than failing. The
        /// convex hull is rebuilt into _ConvexHull from the same points.
        /// </summary>
        private void SetExtents(T3DRectPrism rect)
        {
            List<T3DVector> pts = new List<T3DVector>();

            foreach (EVMeshTriRef t in _Faces)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (t._Vertices[i] < _Vertices.Count)
                        pts.Add(_Vertices[t._Vertices[i]]);
                }
            }

            foreach (T3DVector p in pts)
            {
                rect.Include(p);
            }

            EVGeometricAlgor.CreateConvexHull(pts, _ConvexHull);
        }
        #endregion

        #region ESBlast-Mesh
        /// <summary>
        /// Returns false, with all three outputs null, when any face index is outside the vertex
        /// list. Callers skip such faces.
        /// </summary>
        public bool GetVertices(EVMeshTriRef t, out T3DVector v1, out T3DVector v2, out T3DVector v3)
        {
            if (t._Vertices[0] < _Vertices.Count && t._Vertices[1] < _Vertices.Count && t._Vertices[2] < _Vertices.Count)
            {
                v1 = _Vertices[t._Vertices[0]];
                v2 = _Vertices[t._Vertices[1]];
                v3 = _Vertices[t._Vertices[2]];
                return true;
            }
            else
            {
                v1 = v2 = v3 = null;
                return false;
            }
        }
        /// <summary>
        /// Returns vertices for a particular Index of the faces struct
        /// </summary>
        /// <param name="v1">1st Vertex</param>
        /// <param name="v2">2nd Vertex</param>
        /// <param name="v3">3rd Vertex</param>
        public bool GetVertices(int i, out T3DVector v1, out T3DVector v2, out T3DVector v3)
        {
            return GetVertices(_Faces[i], out v1, out v2, out v3);
        }
        public void GetEdges(EVMeshTriRef t, out int e1, out int e2, out int e3)
        {
            e1 = t._Edges[0];
            e2 = t._Edges[1];
            e3 = t._Edges[2];
        }
        public void GetEdges(int i, out int e1, out int e2, out int e3)
        {
            GetEdges(_Faces[i], out e1, out e2, out e3);
        }

        /// <summary>
        /// Finds the slot in t1 that links to face index it2. Throws if the faces are not linked,
        /// so callers must pass true neighbours.
        /// </summary>
        private int WhichEdgeAdjacent(EVMeshTriRef t1, int it2)
        {
            if (t1._Edges[0] == it2) return 0;
            if (t1._Edges[1] == it2) return 1;
            if (t1._Edges[2] == it2) return 2;

            throw new Exception("invalid adjacency");
        }
        /// <summary>
        /// Works out which edge of a triangle is adjoining another
        /// </summary>
        /// <param name="t1">First triangle</param>
        /// <param name="t2">Second triangle</param>
        /// <returns>Which edge of t1 is adjacent to t2</returns>

        private int WhichEdgeAdjacent(EVMeshTriRef t1, EVMeshTriRef t2)
        {
            // t1 must have no -1 slots here, because every slot is used as an index before the
            // comparison.
            if (_Faces[t1._Edges[0]].Equals(t2)) return 0;
            if (_Faces[t1._Edges[1]].Equals(t2)) return 1;
            if (_Faces[t1._Edges[2]].Equals(t2)) return 2;

            throw new Exception("invalid adjacency");
        }

        public SimpleTriangle GetSimpleTriangle(int i)
        {
            return GetSimpleTriangle(_Faces[i]);
        }
        /// <summary>
        /// Indexes the vertices without a range check, unlike GetVertices, so out-of-range faces
        /// throw here.
        /// </summary>
        public SimpleTriangle GetSimpleTriangle(EVMeshTriRef t)
        {
            return new SimpleTriangle(_Vertices[t._Vertices[0]], _Vertices[t._Vertices[1]], _Vertices[t._Vertices[2]]);
        }

        public T3DVector GetFaceMidPoint(int i)
        {
            return GetSimpleTriangle(i).MidPoint;
        }
        public T3DVector GetFaceMidPoint(EVMeshTriRef t)
        {
            return GetSimpleTriangle(t).MidPoint;
        }

        public T3DVector GetFaceNormal(int i)
        {
            return GetSimpleTriangle(i).Normal;
        }

        public T3DVector GetFaceNormal(EVMeshTriRef t)
        {
            return GetSimpleTriangle(t).Normal;
        }

        public double GetCircumRadius(int i)
        {
            return GetSimpleTriangle(i).CircumRadius;
        }
        public double GetCircumRadius(EVMeshTriRef t)
        {
            return GetSimpleTriangle(t).CircumRadius;
        }

        public double GetAngle(int it, int vertex)
        {
            return GetSimpleTriangle(it).InternalAngle(vertex);
        }
        /// <summary>
        /// Gets the internal angle of a given vertex of a triangle
        /// </summary>
        /// <param name="t">The Triangle</param>
        /// <param name="vertex">vertex 0,1,2</param>
        /// <returns>internal angle in radians</returns>
        public double GetAngle(EVMeshTriRef t, int vertex)
        {
            return GetSimpleTriangle(t).InternalAngle(vertex);
        }

        public override void AssignData(object anObj, AssignDataType assignType)
        {
            EVConnectedMesh mesh = anObj as EVConnectedMesh;

            if (mesh == null)
                throw new ArgumentException("Attempted AssignData from non EVConnectedMesh object");

            base.AssignData(anObj, assignType);

            // Vertices and faces are deep-cloned, so the copy shares no geometry with the source.
            // Extents and hull are then rebuilt from the copied data.
            _Vertices = AdapaUtils.DeepCloneList<T3DVector>(mesh._Vertices);
            _Faces = AdapaUtils.DeepCloneList<EVMeshTriRef>(mesh._Faces);
            _Extents = new T3DRectPrism();
            _ConvexHull = new List<T3DVector>();
            _Octree = null;
            SetExtents(_Extents);
        }

        /// <summary>
        /// The extents of this object
        /// </summary>
        /// <param name="rect">A Rect Prism to be updated</param>
        public override void GetExtents(T3DRectPrism rect)
        {
            // An invalid (empty) extent adds nothing to rect.
            if (_Extents.Valid)
            {
                rect.Include(_Extents.MinPt);
                rect.Include(_Extents.MaxPt);
            }
        }

        /// <summary>
        /// The Data Points associated with this EVData Mesh Connection
        /// This will return the main data points on MIDDLE GRIP on DATA MENU
        /// </summary>
        public override IEnumerable<T3DVector> Grips()
        {
            List<T3DVector> list = GetConvexHull();
            foreach (T3DVector t in list)
            {
                yield return t;
            }
        }

        /// <summary>
        /// Get the origin for this mesh, (eg: for the first data point)
        /// </summary>
        public override T3DVector GetOrigin()
        {
            return _Vertices.Count != 0 ? _Vertices[0] : new T3DVector();
        }

        /// <summary>
        /// Get the rank of this entity (same As For Points)
        /// </summary>
        protected override int GetRank()
        {
            return 10;
        }
        /// <summary>
        /// This Method returns the Appropriate ViewObject Controller which will be used to interact with the View OST4D Tool
        /// </summary>
        public override IViewObject GetViewObject(IDataView viewer)
        {
            if (viewer is EVOpenGLControl)
                return new EVConnectedMeshViewObj(this, viewer);

            return null;
        }
        /// <summary>
        /// Get a clone copy of this Mesh
        /// </summary>
        public override object Clone()
        {
            EVConnectedMesh obj = new EVConnectedMesh();
            obj.AssignData(this, AssignDataType.Standard);
            return obj;
        }
        /// <summary>
        /// Read the XML object
        /// </summary>
        /// <param name="reader">The reader</param>
        public override void ReadXml(System.Xml.XmlReader reader)
        {
            base.ReadXml(reader);

            XmlExtendedReader r = reader as XmlExtendedReader;
            // Read lists are appended to the existing ones, and then extents and hull are rebuilt
            // from them.
            r.ReadList("Vertices", _Vertices);
            r.ReadList("Faces", _Faces);

            SetExtents(_Extents);
        }
        /// <summary>
        /// Write the XML object
        /// </summary>
        /// <param name="writer">The writer</param>
        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);

            XmlExtendedWriter w = writer as XmlExtendedWriter;
            w.WriteList("Vertices", _Vertices);
            w.WriteList("Faces", _Faces);
        }

        /// <summary>
        /// Checks that the mesh has no weird data in it
        /// </summary>
        public bool Validate()
        {
            // MESH_STITCH_VALIDATION is false, so this and the other Validate methods always
            // return true without checking anything.
            if (!MESH_STITCH_VALIDATION)
                return true;

            try
            {
                internalValidate();
                return true;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Exception: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// internal
        /// </summary>
        private void internalValidate()
        {
            for (int i = 0; i < _Faces.Count; i++)
            {
                EVMeshTriRef tri = _Faces[i];
                for (int j = 0; j < 3; j++)
                    if (tri._Vertices[j] >= _Vertices.Count)
                        throw new Exception("Face vertex index outside range");

                // A -1 slot passes this check, because -1 is below any count.
                for (int j = 0; j < 3; j++)
                    if (tri._Edges[j] >= _Faces.Count)
                        throw new Exception("Face edge index outside range");

                for (int j = 0; j < 3; j++)
                {
                    int n = tri._Edges[j];
                    if (n != -1)
                    {
                        EVMeshTriRef adj = _Faces[n];
                        // Adjacency must be mutual: a neighbour has to point back to this face in
                        // one of its slots.
                        if (adj._Edges[0] != i && adj._Edges[1] != i && adj._Edges[2] != i)
                            throw new Exception("Face adjacency inconsistency");
                    }
                }
            }
        }

        /// <summary>
        /// Checks that the boundary is cool
        /// </summary>
        public bool ValidateBoundary()
        {
            if (!MESH_STITCH_VALIDATION)
                return true;

            try
            {
                internalValidateBoundary();
                return true;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show("Exception: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// internal
        /// </summary>
        private void internalValidateBoundary()
        {
            foreach (LinkedEdgeSet e in _Boundary)
            {
                // The loop has to be continuous: each edge starts where the previous one ends and
                // ends where the next one starts.
                if (e._Pre._End != e._Start)
                    throw new Exception("boundary error 1");
                if (e._End != e._Post._Start)
                    throw new Exception("boundary error 2");
                // An edge whose successor returns to its own start would make a degenerate
                // two-edge fold.
                if (e._Start == e._Post._End)
                    throw new Exception("boundary folds back");
            }

            foreach (LinkedEdgeSet e in _Boundary)
            {
                LinkedEdgeSet le = e._Post;
                int c = 0;
                // Walking _Post from any edge must come back to that edge within the boundary
                // count. Otherwise the list is broken or has split into an open chain.
                while (le != e)
                {
                    le = le._Post;
                    c++;
                    if (c > _Boundary.Count)
                        throw new Exception("inconsistent linked list");
                }
            }
        }

        /// <summary>
        /// internal
        /// </summary>
        private void DumpBoundary()
        {
            if (_Boundary.Count == 0) return;
            List<LinkedEdgeSet> reducer = new List<LinkedEdgeSet>(_Boundary);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Each pass writes out one closed loop and then removes it, so several separate holes
            // are listed, each followed by "***".
            while (reducer.Count > 0)
            {
                LinkedEdgeSet e = reducer[0];
                sb.AppendLine(e._End.ToString());
                reducer.Remove(e);
                for (LinkedEdgeSet le = e._Post; le != e; le = le._Post)
                {
                    sb.AppendLine(le._End.ToString());
                    reducer.Remove(le);
                }
                sb.AppendLine("***");
            }
            System.Windows.Forms.Clipboard.SetText(sb.ToString());
        }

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
                XtraMessageBox.Show("Exception: " + ex.Message);
            }

            return false;
        }
        private void internalValidateQueue()
        {
            foreach (Candidate c in _Queue)
            {
                if (c._Edge._Start == c._Vertex || c._Edge._End == c._Vertex)
                    throw new Exception("candidate vertex is also endpoint");

                bool found = false;
                foreach (LinkedEdgeSet e in _Boundary)
                    if (c._Edge == e)
                    {
                        found = true;
                        break;
                    }
                if (!found)
                    throw new Exception("candidate not in boundary");
            }
        }
        /// <summary>
        /// Creates an ordered class of triangular faces
        /// </summary>		
        public void ConnectMesh()
        {
            // Each directed edge must be unique. Dictionary.Add throws if two faces share an edge
            // in the same direction, for example when one of them is wound the other way.
            Dictionary<long, EdgeSet> edgeTable = new Dictionary<long, EdgeSet>();

            for (int i = 0; i < _Faces.Count; i++)
            {
                EVMeshTriRef tri = _Faces[i];
                for (int j = 0; j < 3; j++)
                {
                    EdgeSet edge = new EdgeSet(tri._Vertices[j], tri._Vertices[(j + 1) % 3], i, j);
                    edgeTable.Add(edge.GetKey(), edge);
                }
            }

            foreach (EdgeSet edge in edgeTable.Values)
            {
                EdgeSet adjacencyEdge;
                // don't need to create a link for tri ready with a link
                if (_Faces[edge._Tri]._Edges[edge._Edge] == -1 && edgeTable.TryGetValue(edge.GetReverseKey(), out adjacencyEdge))
                {
                    _Faces[edge._Tri]._Edges[edge._Edge] = adjacencyEdge._Tri;
                    _Faces[adjacencyEdge._Tri]._Edges[adjacencyEdge._Edge] = edge._Tri;
                }
            }
        }

        public List<T3DVector> GetBoundary()
        {
            List<EdgeSet> edges = GetBoundaryEdges();
            List<T3DVector> bnd = new List<T3DVector>();

            foreach (EdgeSet e in edges)
                bnd.Add(_Vertices[e._Start]);

            return bnd;
        }
        /// <summary>
        /// Traces one closed boundary loop starting at the highest-index face that has an open
        /// edge. Other holes are not returned. A mesh with no open edges gives an empty list.
        /// </summary>
        public List<EdgeSet> GetBoundaryEdges()
        {
            List<EdgeSet> edgeSets = new List<EdgeSet>();

            int triIndex = -1;
            int edgeIndex = -1;
            for (int i = 0; i < _Faces.Count; i++)
            {
                EVMeshTriRef tri = _Faces[i];
                for (int j = 0; j < 3; j++)
                    if (tri._Edges[j] == -1)
                    {
                        triIndex = i;
                        edgeIndex = j;
                        break;
                    }
            }

            if (triIndex == -1)
                return edgeSets;

            EVMeshTriRef t = _Faces[triIndex];
            EdgeSet edge = new EdgeSet(t._Vertices[edgeIndex], t._Vertices[(edgeIndex + 1) % 3], triIndex, edgeIndex);
            EdgeSet edgeStart = (EdgeSet)edge.Clone();
            do
            {
                edgeSets.Add(edge);
                // After an open edge, move on to the next edge of the same face around its shared
                // vertex.
                edgeIndex = (edgeIndex + 1) % 3;
                if (t._Edges[edgeIndex] == -1)
                {
                    edge = new EdgeSet(t._Vertices[edgeIndex], t._Vertices[(edgeIndex + 1) % 3], triIndex, edgeIndex);
                }
                else // the next EVMeshTriangle is in the edge list
                {
                    bool found = false;
                    // Turns through the fan of faces around the shared vertex, crossing linked
                    // edges, until it reaches the next open edge. That open edge continues the
                    // boundary.
                    while (!found)
                    {
                        EVMeshTriRef tri = _Faces[t._Edges[edgeIndex]];
                        int adjIndex = tri.IndexOfEdge(triIndex);
                        triIndex = t._Edges[edgeIndex];
                        t = _Faces[triIndex];
                        edgeIndex = (adjIndex + 1) % 3;
                        found = t._Edges[edgeIndex] == -1;
                    }
                    edge = new EdgeSet(t._Vertices[edgeIndex], t._Vertices[(edgeIndex + 1) % 3], triIndex, edgeIndex);
                }
            }
            while (!edge.Equals(edgeStart));

            return edgeSets;
        }

        #region Stitching triangles together



        /// <summary>
        /// Links the edgeset into boundary linked lists
        /// </summary>
        /// <param name="boundary">should be an edgeset generated from GetBoundaryEdges()</param>
        /// <returns>List of boundary edge sets</returns>
        private List<LinkedEdgeSet> LinkBoundary(List<EdgeSet> boundary)
        {
            List<LinkedEdgeSet> bnds = new List<LinkedEdgeSet>();
            foreach (EdgeSet e in boundary)
                bnds.Add(new LinkedEdgeSet(e));

            for (int i = 0; i < bnds.Count; i++)
            {
                bnds[i]._Pre = bnds[(i - 1 + bnds.Count) % bnds.Count];
                bnds[i]._Post = bnds[(i + 1) % bnds.Count];
            }

            return bnds;
        }

        /// <summary>
        /// Calculates a heuristic metric on how 'good' a triangle t1
        /// is relative to an established preexisting surface  such
        /// as t.
        /// Principally it checks that the new proposed triangle's
        /// normal aligns with the previously proposed surface
        /// </summary>
        /// <param name="t">Pre existing Triangle</param>
        /// <param name="t1">New proposed triangle (likely for the candidate list)</param>
        /// <returns>The metric, must have higher value - better </returns>
        private double Plausibility(EVMeshTriRef t, SimpleTriangle t1)
        {
            // With no existing face there is nothing to compare against, so the lowest score is
            // returned. StitchMain stops on this score.
            if (t == null)
                return double.MinValue;

            // Normals are assumed to be unit length, so the dot product is the cosine of the angle
            // between the faces. Values rounded just past ±1 would make Acos return NaN.
            double beta = Math.Acos(T3DVector.DotProduct(GetFaceNormal(t), t1.Normal));
            double radius = t1.CircumRadius;

            return Plausibility(t, beta, radius);
        }
        /// <summary>
        /// Calculates a heuristic metric on how 'good' a candidate
        /// edge is relative to a preexisting triangle t
        /// </summary>
        /// <param name="t">Triangle</param>
        /// <param name="t1">Candidate edge</param>
        /// <returns>Value, good == high value</returns>
        private double Plausibility(EVMeshTriRef t, EVMeshTriRef t1)
        {
            if (t == null)
                return double.MinValue;

            double beta = Math.Acos(T3DVector.DotProduct(GetFaceNormal(t), GetFaceNormal(t1)));
            double radius = GetCircumRadius(t1);

            return Plausibility(t, beta, radius);
        }
        /// <summary>
        /// Calculates a metric measuring ther 'goodness' of a triangle
        /// </summary>
        /// <param name="t">Pre existing Triangle</param>
        /// <param name="beta">Angle between new triangle normal and previous-angle</param>
        /// <param name="radius">radius of new triangle</param>
        private double Plausibility(EVMeshTriRef t, double beta, double radius)
        {
            // Aligned triangles score positive, with smaller circumradius scoring higher.
            // Misaligned ones score negative, so any aligned candidate beats any misaligned one.
            // For example, radius 2 gives 0.5, while beta 1.0 rad gives -1.0.
            if (beta < BETA_THRESH)
                return 1.0 / radius;
            else
                return -beta;
        }

        /// <summary>
        /// internal
        /// </summary>
        private Candidate GetBestCandidate(LinkedEdgeSet edge)
        {
            int candidateId = GetBestCandidateIndex(edge);

            if (candidateId == -1)
                return null;

            EVMeshTriRef t = _Faces[edge._Tri];

            // The new triangle is wound end, start, vertex, opposite to the boundary edge. This
            // matches the face that StitchEdge builds.
            return new Candidate(edge, candidateId,
                   Plausibility(t, new SimpleTriangle(_Vertices[edge._End], _Vertices[edge._Start], _Vertices[candidateId])));
        }
        private int GetBestCandidateIndex(LinkedEdgeSet edge)
        {
            // loop through the boundary looking for tris
            // pick candidate with tri of smallest circumradius (others could include smallest angle etc)
            double minRad = double.MaxValue;
            int vertex = -1;
            // Considers the far end of every other boundary edge in this loop. It skips the edge's
            // own two vertices and stops before the edge that ends at edge._Start. This returns -1
            // only if the loop has fewer than three edges.
            for (LinkedEdgeSet e1 = edge._Post; e1 != edge && e1._Post != edge; e1 = e1._Post)
            {
                // candidate triangles
                SimpleTriangle t = new SimpleTriangle(_Vertices[edge._Start], _Vertices[edge._End], _Vertices[e1._End]);
                double rad = t.CircumRadius;
                if (rad < minRad)
                {
                    minRad = rad;
                    vertex = e1._End;
                }
            }

            return vertex;
        }

        /// <summary>
        /// internal
        /// </summary>
        private void GetBoundaryNeighbours(Candidate candidate, out LinkedEdgeSet pre, out LinkedEdgeSet post)
        {
            // find candidate boundary edges
            pre = null;
            post = null;
            // Finds the boundary edge that ends at the candidate vertex. pre ends there and post
            // leaves from there.
            for (LinkedEdgeSet e = candidate._Edge._Post; e != candidate._Edge; e = e._Post)
            {
                if (e._End == candidate._Vertex)
                {
                    pre = e;
                    post = e._Post;
                    return;
                }
            }
        }

        /// <summary>
        /// // something that makes adding the stitching triangle easier
        /// </summary>
        StitchResult StitchEdge(Candidate candidate)
        {
            LinkedEdgeSet pre, post;
            GetBoundaryNeighbours(candidate, out pre, out post);

            if (pre == null || post == null)
                throw new Exception("this condition should never occur");

            // Counts how many boundary neighbours the new triangle closes off. Zero means the
            // vertex is far along the loop. One means it joins the previous or next edge. Two
            // means it closes a three-edge hole.
            int count = 0;
            if (pre._Start == candidate._Edge._End) count++;
            if (post._End == candidate._Edge._Start) count++;

            // create the new tri
            EVMeshTriRef t = new EVMeshTriRef(candidate._Edge._End, candidate._Edge._Start, candidate._Vertex);
            int faceNum = _Faces.Count;

            switch (count)
            {
                case 0:
                    // add the new tri onto the list with it's link to the tri 
                    _Faces.Add(t);
                    // Slot 0 is the edge from _End to _Start, which is shared with the existing
                    // face.
                    t._Edges[0] = candidate._Edge._Tri;
                    _Faces[candidate._Edge._Tri]._Edges[candidate._Edge._Edge] = faceNum;
                    //  create the new boundary edge set
                    LinkedEdgeSet e = new LinkedEdgeSet(candidate._Vertex, candidate._Edge._End, faceNum, 2, pre, candidate._Edge._Post);
                    //  update the candidate edge
                    candidate._Edge._Tri = faceNum;
                    candidate._Edge._Edge = 1;
                    candidate._Edge._End = candidate._Vertex;
                    //  update the next boundary
                    candidate._Edge._Post._Pre = e;
                    candidate._Edge._Post = post;
                    //  splice in the new boundary
                    pre._Post = e;
                    post._Pre = candidate._Edge;
                    //  add the new edge onto the boundary list
                    _Boundary.Add(e);

                    ValidateBoundary();

                    return StitchResult.True;


                case 1:
                    _Faces.Add(t);

                    // The vertex is two steps ahead, so the new triangle also covers pre. Its slot
                    // 2 links to pre's face, and pre leaves the boundary.
                    if (pre._Start == candidate._Edge._End)
                    {
                        // add the new tri onto the list with it's link to the tri 
                        t._Edges[0] = candidate._Edge._Tri;
                        _Faces[candidate._Edge._Tri]._Edges[candidate._Edge._Edge] = faceNum;
                        t._Edges[2] = pre._Tri;
                        _Faces[pre._Tri]._Edges[pre._Edge] = faceNum;
                        //  update the candidate edge
                        candidate._Edge._Tri = faceNum;
                        candidate._Edge._Edge = 1;
                        candidate._Edge._End = candidate._Vertex;
                        //  splice in the new boundary
                        candidate._Edge._Post = post;
                        post._Pre = candidate._Edge;
                        //  remove the old edge from the boundary list
                        _Boundary.Remove(pre);

                    }
                    else
                    {
                        // add the new tri onto the list with it's link to the tri 
                        t._Edges[0] = candidate._Edge._Tri;
                        _Faces[candidate._Edge._Tri]._Edges[candidate._Edge._Edge] = faceNum;
                        // The vertex is two steps back, so the new triangle covers post. Its slot
                        // 1 links to post's face, and the candidate edge becomes the edge from the
                        // vertex to _End.
                        t._Edges[1] = post._Tri;
                        _Faces[post._Tri]._Edges[post._Edge] = faceNum;
                        //  update the candidate edge
                        candidate._Edge._Tri = faceNum;
                        candidate._Edge._Edge = 2;
                        candidate._Edge._Start = candidate._Vertex;
                        //  splice in the new boundary
                        candidate._Edge._Pre = pre;
                        pre._Post = candidate._Edge;
                        //  remove the old edge from the boundary list
                        _Boundary.Remove(post);
                    }

                    ValidateBoundary();

                    return StitchResult.True;


                // All three sides link to existing faces, so the hole closes and all three edges
                // leave the boundary.
                case 2:
                    // add the new tri onto the list with it's link to the tri 
                    _Faces.Add(t);
                    t._Edges[0] = candidate._Edge._Tri;
                    _Faces[candidate._Edge._Tri]._Edges[candidate._Edge._Edge] = faceNum;
                    t._Edges[1] = post._Tri;
                    _Faces[post._Tri]._Edges[post._Edge] = faceNum;
                    t._Edges[2] = pre._Tri;
                    _Faces[pre._Tri]._Edges[pre._Edge] = faceNum;
                    // remove all the old boundary edges and don't add new ones
                    _Boundary.Remove(candidate._Edge);
                    _Boundary.Remove(pre);
                    _Boundary.Remove(post);

                    ValidateBoundary();

                    return StitchResult.True;

                default:
                    return StitchResult.False;
            }
        }

        /// <summary>
        /// internal
        /// </summary>
        private void AddToQueue(Candidate candidate)
        {
            if (candidate == null)
                return;

            // BinarySearch depends on the queue already being sorted. Inserting at the found index
            // or at its complement keeps it in descending plausibility order.
            int index = _Queue.BinarySearch(candidate);
            if (index >= 0)
                _Queue.Insert(index, candidate);
            else
                _Queue.Insert(~index, candidate);
        }
        private Candidate GetFirstFromQueue()
        {
            if (_Queue.Count != 0)
                return _Queue[0];

            return null;
        }

        private void RecalculateQueue()
        {
            _Queue.Clear();
            // GetBestCandidate can return null, and nulls are added to the queue as they are.
            foreach (LinkedEdgeSet e in _Boundary)
                _Queue.Add(GetBestCandidate(e));
            _Queue.Sort();

            ValidateQueue();

        }
        private void RecalculatePlausibility()
        {
            foreach (Candidate c in _Queue)
            {
                // Only recomputes the existing candidates. Edges added to the boundary since the
                // last rebuild are not added to the queue.
                c._Vertex = GetBestCandidateIndex(c._Edge);
                EVMeshTriRef t = _Faces[c._Edge._Tri];
                c._Plausibility = Plausibility(t, new SimpleTriangle(_Vertices[c._Edge._End], _Vertices[c._Edge._Start], _Vertices[c._Vertex]));
            }
            _Queue.Sort();
        }
        #endregion

        #region Main triangle stitching loop
        public void StitchMain()
        {
            // Everything already in the mesh is fixed, and only faces added by stitching may later
            // be flipped.
            _CountPredefinedTriangle = _Faces.Count;

            _Boundary = LinkBoundary(GetBoundaryEdges());
            foreach (LinkedEdgeSet e in _Boundary)
                AddToQueue(GetBestCandidate(e));

            // take the candidate with minimum metric = highest plausibility
            Candidate minCandidate = GetFirstFromQueue();
            int countDebug = 0;
            // Stops when the best candidate has the lowest possible score, meaning no edge with a
            // real face is left.
            while (minCandidate != null && minCandidate._Plausibility > double.MinValue)
            {
                StitchResult stitched = StitchEdge(minCandidate);
                // Every stitch changes the boundary, so the whole queue is rebuilt before the next
                // candidate is chosen.
                RecalculateQueue();

                switch (stitched)
                {
                    case StitchResult.True:
                        minCandidate = GetFirstFromQueue();
                        break;

                    case StitchResult.False:
                        _Queue.RemoveAt(0);
                        minCandidate = GetFirstFromQueue();
                        break;

                    case StitchResult.Later:
                        if (_Queue.Count == 0)
                            return;
                        break;
                }
                countDebug++;
                // Stops after 151 stitches or when a validation fails, even if holes remain. With
                // validation off, only the count limit applies.
                if (countDebug > 150 || !ValidateBoundary() || !ValidateQueue())
                    break;
            }
        }
        #endregion

        #region Flipping triangles

        bool NeedSwap(int it1, int it2)
        {
            // An open edge (-1) has no partner to flip with.
            if (it1 == -1 || it2 == -1)
                return false;

            EVMeshTriRef t1 = _Faces[it1];
            EVMeshTriRef t2 = _Faces[it2];

            double radBetween = Math.Acos(T3DVector.DotProduct(GetFaceNormal(t1), GetFaceNormal(t2)));

            // Flips are only made across nearly flat folds. A sharper crease is kept as it is.
            if (radBetween > SWAP_CRITERIA)
                return false;

            int edge1 = WhichEdgeAdjacent(t1, it2);
            int edge2 = WhichEdgeAdjacent(t2, it1);

            // Slot (edge + 2) % 3 is the vertex opposite the shared edge. If the two opposite
            // angles sum to more than pi, the Delaunay test fails and the shared diagonal should
            // flip.
            double a1 = GetAngle(t1, (edge1 + 2) % 3);
            double a2 = GetAngle(t2, (edge2 + 2) % 3);

            return (a1 + a2) > Math.PI;
        }
        void SwapTriangles(int it1, int it2)
        {
            EVMeshTriRef t1 = _Faces[it1];
            EVMeshTriRef t2 = _Faces[it2];

            int edge1 = WhichEdgeAdjacent(t1, it2);
            int edge2 = WhichEdgeAdjacent(t2, it1);

            //crossover vertices
            t1._Vertices[edge1] = t2._Vertices[(edge2 + 2) % 3];
            t2._Vertices[edge2] = t1._Vertices[(edge1 + 2) % 3];
            //crossover edges
            int outOfReach = t1._Edges[(edge1 + 2) % 3];
            t1._Edges[edge1] = t2._Edges[(edge2 + 2) % 3];
            t1._Edges[(edge1 + 2) % 3] = it2;

            t2._Edges[edge2] = outOfReach;
            t2._Edges[(edge2 + 2) % 3] = it1;

            // these triangles need to be changed
            if (t1._Edges[edge1] != -1)
            {
                EVMeshTriRef t2_1 = _Faces[t1._Edges[edge1]];
                int e1 = WhichEdgeAdjacent(t2_1, it2);
                t2_1._Edges[e1] = it1;
            }

            if (t2._Edges[edge2] != -1)
            {
                EVMeshTriRef t1_2 = _Faces[t2._Edges[edge2]];
                int e2 = WhichEdgeAdjacent(t1_2, it1);
                t1_2._Edges[e2] = it2;
            }
        }

        public void FlipEdges()
        {
            int swaps;
            do
            {
                swaps = 0;
                // Faces added during the sweep are included, because _Faces.Count is read on every
                // pass. The loop repeats until a full pass makes no flip.
                for (int i = _CountPredefinedTriangle; i < _Faces.Count; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        if (NeedSwap(i, _Faces[i]._Edges[j]))
                        {
                            SwapTriangles(i, _Faces[i]._Edges[j]);
                            swaps++;
                        }
                    }
                }
            } while (swaps > 0);

        }
        #endregion

        #region Ray intercept
        void BuildTree()
        {
            T3DRectPrism extents = new T3DRectPrism();
            GetExtents(extents);
            // The octree stores each face by its midpoint. A face is found by the cell its
            // midpoint falls in, not by its full area.
            _Octree = new Octree(new OctreeBox(extents.MaxX, extents.MinX, extents.MaxY, extents.MinY, extents.MaxZ, extents.MinZ), 10, 0.2, true);

            foreach (EVMeshTriRef t in _Faces)
            {
                _Octree.AddNode(new T3DVectorPayload(GetSimpleTriangle(t).MidPoint, t));
            }
            Console.WriteLine(_Octree.NodeCount());
        }

        bool VectorInterceptBox(PolarVector vec, OctreeBox box, out T3DVector intP, out double tMin)
        {
            tMin = double.MaxValue;
            intP = new T3DVector();
            double t;
            double vy, vz;
            // Axes the ray barely moves along are skipped, which avoids dividing by zero.
            if (Math.Abs(vec.a) > 0.00001)
            {
                t = (box.Left - vec.StartPt.X) / vec.a;
                vy = vec.StartPt.Y + vec.b * t;
                vz = vec.StartPt.Z + vec.c * t;
                // The hit is moved 0.1 inside the face before testing bounds, so rounding on the
                // boundary does not reject it.
                if (box.pointWithinBounds(box.Left + 0.1, vy, vz) && t < tMin)
                {
                    tMin = t;
                    intP.AssignValues(box.Left, vy, vz);
                }

                t = (box.Right - vec.StartPt.X) / vec.a;
                vy = vec.StartPt.Y + vec.b * t;
                vz = vec.StartPt.Z + vec.c * t;
                if (box.pointWithinBounds(box.Right - 0.1, vy, vz) && t < tMin)
                {
                    tMin = t;
                    intP.AssignValues(box.Right, vy, vz);
                }
            }

            if (Math.Abs(vec.b) > 0.00001)
            {
                t = (box.Back - vec.StartPt.Y) / vec.b;
                double vx = vec.StartPt.X + vec.a * t;
                vz = vec.StartPt.Z + vec.c * t;
                if (box.pointWithinBounds(vx, box.Back + 0.1, vz) && t < tMin)
                {
                    tMin = t;
                    intP.AssignValues(vx, box.Back, vz);
                }

                t = (box.Front - vec.StartPt.Y) / vec.b;
                vx = vec.StartPt.X + vec.a * t;
                vz = vec.StartPt.Z + vec.c * t;
                if (box.pointWithinBounds(vx, box.Front - 0.1, vz) && t < tMin)
                {
                    tMin = t;
                    intP.AssignValues(vx, box.Front, vz);
                }
            }

            if (Math.Abs(vec.c) > 0.00001)
            {
                t = (box.Bottom - vec.StartPt.Z) / vec.c;
                double vx = vec.StartPt.X + vec.a * t;
                vy = vec.StartPt.Y + vec.b * t;
                if (box.pointWithinBounds(vx, vy, box.Bottom + 0.1) && t < tMin)
                {
                    tMin = t;
                    intP.AssignValues(vx, vy, box.Bottom);
                }

                t = (box.Top - vec.StartPt.Z) / vec.c;
                vx = vec.StartPt.X + vec.a * t;
                vy = vec.StartPt.Y + vec.b * t;
                if (box.pointWithinBounds(vx, vy, box.Top - 0.1) && t < tMin)
                {
                    tMin = t;
                    intP.AssignValues(vx, vy, box.Top);
                }
            }

            // Keeps the smallest parameter t over all six faces. t can be negative, so a box
            // behind the start can still count as hit.
            return tMin < double.MaxValue;
        }
        EVMeshTriRef VectorInterceptCoarse(PolarVector origVec)
        {
            if (_Octree == null)
                BuildTree();

            // Steps along the ray in 1.0 units until it reaches a non-empty cell. Faces in cells
            // thinner than the step can be passed over.
            const double increment = 1.0;
            PolarVector vec = (PolarVector)origVec.Clone();

            if (!_Octree.TreeBounds.pointWithinBounds(vec.StartPt.X, vec.StartPt.Y, vec.StartPt.Z))
            {
                T3DVector boxInt;
                double tMin;
                if (VectorInterceptBox(vec, _Octree.TreeBounds, out boxInt, out tMin))
                {
                    vec.AssignStart(boxInt);
                }
                else
                {
                    return null;
                }
            }
            // Starts measuring length from the start point, which may have been moved onto the
            // tree's box.
            vec.Length = 0;

            T3DVector p;
            OctreeNode node;
            do
            {
                vec.Length += increment;
                p = vec.EndPoint();
                node = _Octree.FindNode(p.X, p.Y, p.Z);
            } while (node != null && node.isEmpty());

            if (node == null)
                return null;

            return (EVMeshTriRef)node.GetNode(p.X, p.Y, p.Z).LeafObject;
        }

        public T3DVector VectorIntercept(PolarVector origVec)
        {
            EVMeshTriRef triRef;
            return VectorIntercept(origVec, out triRef);
        }
        /// <summary>
        /// Calcualtes the intercept to this EVConnectedMesh
        /// </summary>
        /// <param name="origVec">Origin vector to be projected Vertically Up into object</param>
        /// <param name="triRef">(out) The Triangle Intercepting the surface</param>
        /// <returns>The intercepting point, null if no return point is recorded</returns>
        public T3DVector VectorIntercept(PolarVector origVec, out EVMeshTriRef triRef)
        {
            PolarVector vec = (PolarVector)origVec.Clone();

            // If the coarse hit does not lead to an exact hit, the start moves 1 unit along the
            // ray and the length shrinks by 1. The search then retries until the length runs out.
            do
            {
                T3DVector retn = internalVectorIntercept(vec, out triRef);
                if (retn != null) return retn;
                vec.StartPt.AssignData(vec.GetPointAtDist(1));
                vec.Length -= 1;
            } while (vec.Length > 0.0);

            return null;
        }
        /// <summary>
        /// This function calculates the intercept of a vector with the surface of the mesh
        /// </summary>
        private T3DVector internalVectorIntercept(PolarVector vec, out EVMeshTriRef triRef)
        {
            triRef = VectorInterceptCoarse(vec);
            if (triRef == null) return null;

            SimpleTriangle t = GetSimpleTriangle(triRef);
            T3DVector intP = new T3DVector();
            int j = 0;
            // Walks across neighbours through the edge the hit point lies outside. The number of
            // steps is limited to the face count, so a cycle cannot loop forever.
            do
            {
                if (!t.VecIntercept(vec, intP, true)) return null; //the vector failed to intercept
                int edge;
                if (t.IsWithin(intP, out edge))
                    return intP;
                if (triRef._Edges[edge] == -1)
                    return null;
                triRef = _Faces[triRef._Edges[edge]];
                t = GetSimpleTriangle(triRef);
                j++;
            } while (j < _Faces.Count);

            return null;
        }
        #endregion

        #region Plane intersections

        private T3DVector PlaneIntersectionStart(SimplePlane plane)
        {
            T3DRectPrism extents = new T3DRectPrism();
            GetExtents(extents);
            return plane.ProjectPointOnPlane(extents.Centre());
        }

        private T3DVector GetStartVector(T3DVector planeNormal)
        {
            // Picks a direction perpendicular to the plane normal. Nearly vertical normals use the
            // X axis, and nearly horizontal ones use the Z axis.
            if (Math.Abs(planeNormal.Normalized().Z) > 0.999)
                return new T3DVector(1, 0, 0);
            if (Math.Abs(planeNormal.Normalized().Z) < 0.001)
                return new T3DVector(0, 0, 1);

            // This vector is perpendicular to the normal: its dot product with the normal is X² +
            // Y² - (X² + Y²) = 0. For example, normal (1, 0, 1) gives (1, 0, -1).
            return new T3DVector(planeNormal.X, planeNormal.Y, -(planeNormal.X * planeNormal.X + planeNormal.Y * planeNormal.Y) / planeNormal.Z);
        }

        private T3DVector PlaneIntersection_FindFirst(SimplePlane plane, T3DVector startPoint, out EVMeshTriRef triRef)
        {
            T3DVector startVec = GetStartVector(plane.Normal);

            PolarVector vec = new PolarVector(startVec);
            vec.AssignStart(startPoint);

            // so we just start at an arbitrary point (which might not intercept the mesh), and rotate ontil we hit a triangle
            int n = 100;
            OpenTK.Matrix4 rot = OpenTK.Matrix4.CreateFromAxisAngle(plane.Normal.ToVector3(), Convert.ToSingle((Math.PI * 2) / n));
            for (int i = 0; i < n; i++)
            {
                vec.AssignValues(T3DVector.FromVector3(OpenTK.Vector3.Transform(vec.ToVector3(), rot)));
                T3DVector intP = VectorIntercept(vec, out triRef);
                if (intP != null) return intP;
            }

            triRef = null;
            return null;
        }


        private T3DVector MovePastProblem(SimplePlane plane, ref EVMeshTriRef _triRef, ref int _inEdge)
        {
            int outEdge;
            T3DVector intP = GetSimpleTriangle(_triRef).FindIntersectionWhichEdgeWithPlane(plane, _inEdge, out outEdge);

            EVMeshTriRef tt = _triRef; //triRef
            int tInE = _inEdge;

            // Searches the neighbours for a face the plane crosses when the normal edge-to-edge
            // step finds nothing.
            EVMeshTriRef neighbourtt = _Faces[tt._Edges[(tInE + 1) % 3]];
            SimpleTriangle neighbourt = GetSimpleTriangle(neighbourtt);
            EVMeshTriRef prevtt = tt;
            while (neighbourtt != tt)
            {
                intP = neighbourt.FindIntersectionWhichEdgeWithPlane(plane, out outEdge);
                if (intP != null)
                {
                    _triRef = neighbourtt;
                    return intP;
                }

                int adjIn = neighbourtt.IndexOfEdge(_Faces.IndexOf(prevtt));
                prevtt = neighbourtt;
                if (neighbourtt._Edges[(adjIn + 1) % 3] == -1)
                    return null;
                neighbourtt = _Faces[neighbourtt._Edges[(adjIn + 1) % 3]];
                neighbourt = GetSimpleTriangle(neighbourtt);
            }

            return null;
        }

        public List<T3DVector> PlaneIntersection(SimplePlane plane)
        {
            T3DVector startPoint = PlaneIntersectionStart(plane);
            if (startPoint == null) return null;

            EVMeshTriRef triRef;
            T3DVector intP = PlaneIntersection_FindFirst(plane, startPoint, out triRef);
            if (intP == null) return null;

            EVMeshTriRef start = triRef;
            SimpleTriangle t = GetSimpleTriangle(start);

            int outEdge;
            intP = t.FindIntersectionWhichEdgeWithPlane(plane, out outEdge);
            if (intP == null) return null; //error trap

            List<T3DVector> intersections = new List<T3DVector>();
            intersections.Add(intP);

            // Records which edge of the next face was entered, so the exit is looked for on a
            // different edge.
            int inEdge = WhichEdgeAdjacent(_Faces[start._Edges[outEdge]], start);
            start = _Faces[start._Edges[outEdge]];
            t = GetSimpleTriangle(start);


            do
            {
                intP = t.FindIntersectionWhichEdgeWithPlane(plane, inEdge, out outEdge);
                if (intP != null)
                {
                    intersections.Add(intP);
                }
                else //something weird has occured, lets move along
                {
                    intP = MovePastProblem(plane, ref start, ref inEdge);
                    if (intP == null)
                        return intersections;
                    intersections.Add(intP);
                }

                inEdge = WhichEdgeAdjacent(_Faces[start._Edges[outEdge]], start);
                start = _Faces[start._Edges[outEdge]];
                t = GetSimpleTriangle(start);
            } while (start != triRef);

            return intersections;
        }
        /// <summary>
        /// This calculates the real intercept points of the mesh with the position.
        /// This code can be used within the EngineerView class in order to determine the real intercept points between a plane and a meshh
        /// </summary>
        public List<T3DVector> PlaneIntersectionSimple(SimplePlane plane, T3DVector startPoint)
        {
            T3DVector startVec = GetStartVector(plane.Normal);

            PolarVector vec = new PolarVector(startVec);
            vec.AssignStart(startPoint);

            // Casts 100 rays around the start point in the plane and keeps every hit. This gives a
            // sampled outline instead of a walk along the surface.
            OpenTK.Matrix4 rot = OpenTK.Matrix4.CreateFromAxisAngle(plane.Normal.ToVector3(), Convert.ToSingle((Math.PI * 2) / 100));
            List<T3DVector> polygon = new List<T3DVector>();
            for (int i = 0; i < 100; i++)
            {
                vec.AssignValues(T3DVector.FromVector3(OpenTK.Vector3.Transform(vec.ToVector3(), rot)));
                T3DVector intP = VectorIntercept(vec);
                if (intP != null)
                    polygon.Add(intP);
            }

            return polygon;
        }
        #endregion

        #endregion End ESBlast-to-EVMesh conversion
    }
}
