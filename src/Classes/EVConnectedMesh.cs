/*
 * Holds a triangle mesh as one vertex list and a face list whose entries index into it, each face
 * also naming the face across each of its three sides, or -1 where that side is open. ConnectMesh
 * fills those links by pairing reversed edges. StitchMain walks one open boundary as a circular
 * linked list and closes it with new triangles taken from a queue ordered by plausibility.
 * FlipEdges then swaps diagonals among the faces StitchMain added, so it relies on the count
 * StitchMain records. Ray and plane queries find a first face through a lazily built octree of
 * face midpoints, then step from face to face through the neighbour links. Extents and convex hull
 * are rebuilt from the face-referenced vertices whenever both lists are replaced.
 */
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Linq;

using OpenTK;

using Galmevo.EVLibrary.ViewObjects;
using System.Drawing;

namespace Galmevo.EVLibrary.Classes
{
    /// <summary>
    /// Faces hold vertex indices into _Vertices and neighbour indices into _Faces, so removing or
    /// reordering either list changes what every stored index means.
    /// </summary>
    [XSerializable]
    public class EVConnectedMesh : BaseEntity, ICoordinateList, ICloneable
    {
        public enum MeshDisplayMode { Triangles, Rendered, Texture }
        MeshDisplayMode _DisplayMode = MeshDisplayMode.Triangles;
        public MeshDisplayMode DisplayMode
        {
            get { return _DisplayMode; }
            set { _DisplayMode = value; }
        }
        Bitmap _TextureImage = null;
        public Bitmap TextureImage
        {
            get { return _TextureImage; }
            set { _TextureImage = value; }
        }

        /// <summary>
        /// A caller-supplied function that gives 2D texture coordinates for a mesh point, with a
        /// bool result of its own.
        /// </summary>
        public delegate bool GetTextureCoords(T3DVector p, out float x, out float y);
        private GetTextureCoords _GetTextureFunction = null;
        public GetTextureCoords GetTextureFunction
        {
            get { return _GetTextureFunction; ; }
            set { _GetTextureFunction = value; }
        }

        /// <summary>
        /// It is readonly and no constructor assigns it, so it stays false for every instance and
        /// the three Validate methods return true without checking anything.
        /// </summary>
        readonly bool MESH_STITCH_VALIDATION = false;
        /// <summary>
        /// Picks the DXF form: true writes a separate 3DFACE per triangle, false writes one
        /// POLYLINE mesh whose face records share the vertex records.
        /// </summary>
        public bool SIMPLE_EXPORT = false;

        /// <summary>
        /// CoordsList returns this same list object, so callers that edit it edit the mesh
        /// directly, and the extents and hull are not refreshed.
        /// </summary>
        List<T3DVector> _Vertices = new List<T3DVector>();
        public List<T3DVector> CoordsList { get { return _Vertices; } }

        /// <summary>
        /// Each face's _Edges[k] holds the index of the face across side k, the side that runs from
        /// corner k to corner k+1, or -1 when that side is open.
        /// </summary>
        List<EVMeshTriRef> _Faces = new List<EVMeshTriRef>();
        public IEnumerable<EVMeshTriRef> Faces { get { return _Faces; } }

        /// <summary>
        /// Both are filled only by SetExtents, which the list-taking constructor, AssignData and
        /// ReadXml call. The parameterless constructor leaves them empty.
        /// </summary>
        T3DRectPrism _Extents = new T3DRectPrism();
        List<T3DVector> _ConvexHull = new List<T3DVector>();

        /// <summary>
        /// Returns the live list rather than a copy, so changes the caller makes show up in Grips.
        /// </summary>
        public List<T3DVector> GetConvexHull()
        {
            return _ConvexHull;
        }

        public EVMeshTriRef this[int i]
        {
            get { return _Faces[i]; }
        }

        public int TriCount { get { return _Faces.Count; } }

        /// <summary>
        /// Built from every vertex, including vertices no face uses; the face list plays no part.
        /// </summary>
        public EVDelaunay ToDelaunay()
        {
            return new EVRotatedDelaunay(_Vertices, 0.01);
        }

        /// <summary>
        /// Adds the signed volume of the tetrahedron that each face forms with vertex 0, using the
        /// triple product over 6. Take the unit tetrahedron with vertex 0 at the origin: faces
        /// touching vertex 0 contribute 0, and face (1,0,0),(0,1,0),(0,0,1) gives 1·1 = 1, so the
        /// result is 1/6. The sign follows the face winding, and the result is only a volume when
        /// the surface is closed.
        /// </summary>
        public double GetVolume()
        {
            if (_Vertices.Count == 0) return 0.0;

            T3DVector c = _Vertices[0];
            double res = 0.0;
            foreach(EVMeshTriRef t in _Faces)
            {
                T3DVector a, b, d;
                GetVertices(t, out a, out b, out d);
                res += T3DVector.DotProduct(a-c, T3DVector.CrossProduct(b-c, d-c));
            }

            return res / 6.0;
        }

        public EVConnectedMesh()
        {
            UseOwnStates = true;
            Immobile = true;
        }

        /// <summary>
        /// The lists are stored as passed, not copied, so the caller and the mesh share them
        /// afterwards.
        /// </summary>
        public EVConnectedMesh(List<T3DVector> vertices, List<EVMeshTriRef> faces)
            : this()
        {
            _Vertices = vertices;
            _Faces = faces;
            SetExtents(_Extents);
        }

        #region DXF Export
        /// <summary>
        /// Writes to sb and returns true on both paths. bestColor is not read here.
        /// </summary>
        public override bool WriteDXF(StringBuilder sb, int bestColor)
        {
            if (SIMPLE_EXPORT)
            {
                foreach (EVMeshTriRef tri in _Faces)
                {
                    EVDxfHelper.WriteGroup(sb, 0, "3DFACE");
                    EVDxfHelper.WriteGroup(sb, 8, EVDxfHelper.ValidDxfLayerName(Layer.Name));

                    // Adding the corner number to 10/20/30 gives each corner its own X, Y and Z
                    // group code, for example 11/21/31 for the second corner. Only three corners
                    // are written.
                    for (int i = 0; i < 3; i++)
                    {
                        T3DVector v = _Vertices[tri._Vertices[i]];
                        // UnitsMgr converts each length to the display unit, and XmlConvert writes
                        // it with invariant-culture formatting.
                        EVDxfHelper.WriteGroup(sb, 10 + i, XmlConvert.ToString(UnitsMgr.Convert(v.X, UnitType.Length)));
                        EVDxfHelper.WriteGroup(sb, 20 + i, XmlConvert.ToString(UnitsMgr.Convert(v.Y, UnitType.Length)));
                        EVDxfHelper.WriteGroup(sb, 30 + i, XmlConvert.ToString(UnitsMgr.Convert(v.Z, UnitType.Length)));
                    }
                }
                return true;
            }

            // Header of the mesh polyline. Groups 71 and 72 give the vertex and face counts that
            // the records below must match.
            EVDxfHelper.WriteGroup(sb, 0, "POLYLINE");
            EVDxfHelper.WriteGroup(sb, 8, EVDxfHelper.ValidDxfLayerName(Layer.Name));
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
                EVDxfHelper.WriteGroup(sb, 70, 192);
            }

            // Each face record carries no coordinates, only indices shifted to 1-based form: a
            // face on vertices 0, 4, 7 writes 1, 5, 8.
            foreach (EVMeshTriRef tri in _Faces)
            {
                EVDxfHelper.WriteGroup(sb, 0, "VERTEX");
                EVDxfHelper.WriteGroup(sb, 10, 0);
                EVDxfHelper.WriteGroup(sb, 20, 0);
                EVDxfHelper.WriteGroup(sb, 30, 0);
                EVDxfHelper.WriteGroup(sb, 70, 128);
                EVDxfHelper.WriteGroup(sb, 71, tri._Vertices[0] + 1);
                EVDxfHelper.WriteGroup(sb, 72, tri._Vertices[1] + 1);
                EVDxfHelper.WriteGroup(sb, 73, tri._Vertices[2] + 1);
            }

            EVDxfHelper.WriteGroup(sb, 0, "SEQEND");

            return true;
        }
        #endregion

        /// <summary>
        /// Marks every vertex that some face uses, so stray vertices affect neither the box nor the
        /// hull. A face index at or past _Vertices.Count makes the used array throw
        /// IndexOutOfRangeException.
        /// </summary>
        private void SetExtents(T3DRectPrism rect)
        {
            bool[] used = new bool[_Vertices.Count];

            foreach(EVMeshTriRef t in _Faces)
            {
                for (int i = 0; i < 3; i++)
                    used[t._Vertices[i]] = true;
            }

            List<T3DVector> lUsed = new List<T3DVector>();
            for(int i = 0; i < _Vertices.Count; i++)
                if (used[i])
                    lUsed.Add(_Vertices[i]);

            // Include only grows rect, which is why every caller passes in a newly created prism.
            foreach (T3DVector v in lUsed)
                rect.Include(v);

            // The hull is written into the _ConvexHull field, which each caller replaces with a
            // new list beforehand.
            EVGeometricAlgor.CreateConvexHull(lUsed, _ConvexHull);
        }

        /// <summary>
        /// Corners are returned in the face's stored order, and normals and signed volume depend on
        /// that winding.
        /// </summary>
        public void GetVertices(EVMeshTriRef t, out T3DVector v1, out T3DVector v2, out T3DVector v3)
        {
            v1 = _Vertices[t._Vertices[0]];
            v2 = _Vertices[t._Vertices[1]];
            v3 = _Vertices[t._Vertices[2]];
        }

        public void GetVertices(int i, out T3DVector v1, out T3DVector v2, out T3DVector v3)
        {
            GetVertices(_Faces[i], out v1, out v2, out v3);
        }

        /// <summary>
        /// The outputs are neighbouring face indices (or -1), not vertex indices.
        /// </summary>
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
        /// Finds which side of t1 borders the face at index it2. It throws when the two faces are
        /// not neighbours, which SwapTriangles and NeedSwap depend on to stop on broken links.
        /// </summary>
        private int WhichEdgeAdjacent(EVMeshTriRef t1, int it2)
        {
            if (t1._Edges[0] == it2) return 0;
            if (t1._Edges[1] == it2) return 1;
            if (t1._Edges[2] == it2) return 2;

            throw new Exception("invalid adjacency");
        }

        /// <summary>
        /// Same lookup by face object. Open sides (-1) are skipped before indexing, and the match
        /// uses EVMeshTriRef.Equals.
        /// </summary>
        private int WhichEdgeAdjacent(EVMeshTriRef t1, EVMeshTriRef t2)
        {
            if (t1._Edges[0] != -1 && _Faces[t1._Edges[0]].Equals(t2)) return 0;
            if (t1._Edges[1] != -1 && _Faces[t1._Edges[1]].Equals(t2)) return 1;
            if (t1._Edges[2] != -1 && _Faces[t1._Edges[2]].Equals(t2)) return 2;

            throw new Exception("invalid adjacency");
        }

        public SimpleTriangle GetSimpleTriangle(int i)
        {
            return GetSimpleTriangle(_Faces[i]);
        }

        /// <summary>
        /// Builds a new triangle from the current coordinates on each call, so midpoint, normal,
        /// radius and angles below are recomputed every time and never cached.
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

        /// <summary>
        /// vertex is a corner number 0–2 of the face, not an index into _Vertices.
        /// </summary>
        public double GetAngle(int it, int vertex)
        {
            return GetSimpleTriangle(it).InternalAngle(vertex);
        }

        public double GetAngle(EVMeshTriRef t, int vertex)
        {
            return GetSimpleTriangle(t).InternalAngle(vertex);
        }

        #region BaseEntity Compliance
        /// <summary>
        /// Rejects any other type before the base data is touched. Both lists are deep-cloned, so
        /// the copy shares no vertex or face objects with cm, and the extents and hull are rebuilt
        /// for the new lists.
        /// </summary>
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            EVConnectedMesh cm = anObj as EVConnectedMesh;
            if (cm == null)
                throw new ArgumentException("Attempted AssignData from non EVConnectedMesh object");

            base.AssignData(anObj, assignType);

            _Vertices = cm._Vertices.DeepCloneList<T3DVector>();
            _Faces = cm._Faces.DeepCloneList<EVMeshTriRef>();
            _Extents = new T3DRectPrism();
            _ConvexHull = new List<T3DVector>();
            SetExtents(_Extents);
        }

        /// <summary>
        /// Adds only the two corners of the cached box, and nothing at all while _Extents is not
        /// valid.
        /// </summary>
        public override void GetExtents(T3DRectPrism rect)
        {
            if (_Extents.Valid)
            {
                rect.Include(_Extents.MinPt);
                rect.Include(_Extents.MaxPt);
            }
        }

        /// <summary>
        /// Yields every vertex, unused ones included, unlike the box from SetExtents.
        /// </summary>
        public override IEnumerable<T3DVector> GetExtentPoints()
        {
            foreach (T3DVector v in _Vertices)
                yield return v;
        }

        /// <summary>
        /// Grips are the convex hull points, so an interior vertex never appears as a grip.
        /// </summary>
        public override IEnumerable<T3DVector> Grips()
        {
            List<T3DVector> lPol = GetConvexHull();
            foreach (T3DVector v in lPol)
                yield return v;
        }

        /// <summary>
        /// An empty mesh gives a new default vector instead of throwing.
        /// </summary>
        public override T3DVector GetOrigin()
        {
            if (_Vertices.Count == 0)
                return new T3DVector();
            else
                return _Vertices[0];
        }
        protected override int GetRank()
        {
            return 10;
        }

        /// <summary>
        /// Only an EVOpenGLControl viewer gets a view object; any other viewer gets null.
        /// </summary>
        public override IViewObject GetViewObject(IDataView viewer)
        {
            if (viewer is EVOpenGLControl)
                return new EVConnectedMeshViewObj(this, viewer);
            else
                return null;
        }

        /// <summary>
        /// Copies through AssignData, so a clone owns deep copies of both lists.
        /// </summary>
        public override object Clone()
        {
            EVConnectedMesh c = new EVConnectedMesh();
            c.AssignData(this, AssignDataType.Clone);
            return c;
        }
        #endregion BaseEntity Compliance

        #region Sterialisation Methods
        /// <summary>
        /// reader must be an XmlExtendedReader, otherwise r is null and ReadList throws. Entries
        /// are read into the existing list objects, and then the extents and hull are rebuilt from
        /// them.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);
            XmlExtendedReader r = reader as XmlExtendedReader;

            r.ReadList("Vertices", _Vertices);
            r.ReadList("Faces", _Faces);
            _Extents = new T3DRectPrism();
            _ConvexHull = new List<T3DVector>();
            SetExtents(_Extents);
        }

        /// <summary>
        /// Only the two lists are written; the box and hull are derived again on read.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter r = writer as XmlExtendedWriter;

            r.WriteList("Vertices", _Vertices);
            r.WriteList("Faces", _Faces);
        }
        #endregion

        /// <summary>
        /// With the flag on, any check failure is shown in a DevExpress message box and turned into
        /// false rather than thrown.
        /// </summary>
        public bool Validate()
        {
            if (!MESH_STITCH_VALIDATION)
                return true;

            try
            {
                internalValidate();
                return true;
            }
            catch (Exception e)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Exception: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Checks only upper bounds of vertex and neighbour indices, then symmetry: if face i names
        /// e as a neighbour, face e must name i on one of its three sides.
        /// </summary>
        private void internalValidate()
        {
            for (int i = 0; i < _Faces.Count; i++)
            {
                EVMeshTriRef t = _Faces[i];
                for (int j = 0; j < 3; j++)
                    if (t._Vertices[j] >= _Vertices.Count)
                        throw new Exception("Face vertex index outside range");

                for (int j = 0; j < 3; j++)
                    if (t._Edges[j] >= _Faces.Count)
                        throw new Exception("Face edge index outside range");

                for (int j = 0; j < 3; j++)
                {
                    int e = t._Edges[j];
                    if (e != -1)
                    {
                        EVMeshTriRef t2 = _Faces[e];
                        if (t2._Edges[0] != i && t2._Edges[1] != i && t2._Edges[2] != i)
                            throw new Exception("Face adjacency inconsistency");
                    }
                }
            }
        }

        public bool ValidateBoundary()
        {
            if (!MESH_STITCH_VALIDATION)
                return true;

            try
            {
                internalValidateBoundary();
                return true;
            }
            catch (Exception e)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// For every boundary edge, the previous edge must end where it starts and the next edge
        /// must start where it ends. An edge A→B followed by B→A counts as folding back.
        /// </summary>
        private void internalValidateBoundary()
        {
            foreach (LinkedEdgeSet e in _Boundary)
            {
                if (e._Pre._End != e._Start)
                    throw new Exception("boundary error 1");
                if (e._End != e._Post._Start)
                    throw new Exception("boundary error 2");
                if (e._Start == e._Post._End)
                    throw new Exception("boundary folds back");
            }

            // Walking _Post from any edge must come back to it within _Boundary.Count steps. With
            // 5 edges, a sixth step without return throws.
            foreach (LinkedEdgeSet goal in _Boundary)
            {
                LinkedEdgeSet cur = goal._Post;
                int counter = 0;
                while (cur != goal)
                {
                    cur = cur._Post;
                    counter++;
                    if (counter > _Boundary.Count)
                        throw new Exception("inconsistent linked list");
                }
            }

        }

        /// <summary>
        /// Copies each loop's vertex indices to the clipboard, one per line, with "***" after each
        /// loop. Edges already printed are removed from the copy so that each loop is written once.
        /// </summary>
        void DumpBoundary()
        {
            if (_Boundary.Count == 0) return;

            List<LinkedEdgeSet> lCopy = new List<LinkedEdgeSet>(_Boundary);

            StringBuilder sb = new StringBuilder();
            while (lCopy.Count > 0)
            {
                LinkedEdgeSet g = lCopy[0];
                sb.AppendLine(g._End.ToString());
                lCopy.Remove(g);

                LinkedEdgeSet cur = g._Post;
                while (cur != g)
                {
                    sb.AppendLine(cur._End.ToString());
                    lCopy.Remove(cur);

                    cur = cur._Post;
                }
                sb.AppendLine("***");
            }
            System.Windows.Forms.Clipboard.SetText(sb.ToString());
        }

        /// <summary>
        /// Same flag and message-box handling as Validate, applied to the candidate queue.
        /// </summary>
        public bool ValidateQueue()
        {
            if (!MESH_STITCH_VALIDATION)
                return true;

            try
            {
                internalValidateQueue();
                return true;
            }
            catch (Exception e)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show("Exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A candidate's vertex must not be an endpoint of its own edge, and its edge object must
        /// still be in _Boundary. The == test compares references, since EdgeSet does not overload
        /// the operator.
        /// </summary>
        private void internalValidateQueue()
        {
            foreach (Candidate c in _Queue)
            {
                if (c._Edge._Start == c._Vertex || c._Edge._End == c._Vertex)
                    throw new Exception("candidate vertex is also endpoint");

                bool edgeComplies = false;
                foreach (LinkedEdgeSet e in _Boundary)
                {
                    if (c._Edge == e)
                    {
                        edgeComplies = true;
                        break;
                    }
                }

                if (!edgeComplies)
                    throw new Exception("candidate not in boundary");
            }
        }

        /// <summary>
        /// Fills neighbour links from shared edges. Faces must be wound consistently, because two
        /// faces are linked only when one runs an edge A→B and the other runs it B→A.
        /// </summary>
        public void ConnectMesh()
        {
            Dictionary<long, EdgeSet> table = new Dictionary<long, EdgeSet>();

            for (int i = 0; i < _Faces.Count; i++)
            {
                EVMeshTriRef tri = _Faces[i];

                for (int j = 0; j < 3; j++)
                {
                    // Side j runs from corner j to corner (j+1)%3, matching the _Edges slot it
                    // fills. Two faces running the same directed edge give the same key, and
                    // Dictionary.Add then throws ArgumentException.
                    EdgeSet edge = new EdgeSet(tri._Vertices[j], tri._Vertices[(j + 1) % 3], i, j);
                    table.Add(edge.GetKey(), edge);
                }
            }

            foreach (EdgeSet edge in table.Values)
            {
                EdgeSet revEdge;
                // Only slots still at -1 are filled, and both faces are set at once. Example: face
                // 0 has edge 3→5 and face 7 has edge 5→3. The key of 3→5 finds 5→3 as its reverse,
                // so face 0 gets 7 and face 7 gets 0, and the later pass over 5→3 skips the slot
                // that is already set.
                if (_Faces[edge._Tri]._Edges[edge._Edge] == -1 && table.TryGetValue(edge.GetReverseKey(), out revEdge))
                {
                    _Faces[edge._Tri]._Edges[edge._Edge] = revEdge._Tri;
                    _Faces[revEdge._Tri]._Edges[revEdge._Edge] = edge._Tri;
                }
            }
        }

        #region Boundary Model
        /// <summary>
        /// A directed edge from vertex _Start to _End, with the face _Tri and the side _Edge of
        /// that face it belongs to.
        /// </summary>
        public class EdgeSet : ICloneable, IEquatable<EdgeSet>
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
            /// Packs the ordered pair into one long: start 3, end 5 gives 3·2^32 + 5, and
            /// GetReverseKey gives 5·2^32 + 3. The pair stays distinct as long as both indices are
            /// non-negative.
            /// </summary>
            public long GetKey()
            {
                return (((long)_Start) << 32) + (long)_End;
            }

            public long GetReverseKey()
            {
                return (((long)_End) << 32) + (long)_Start;
            }

            /// <summary>
            /// Hashing only the key still fits Equals, because edges that are equal share start and
            /// end.
            /// </summary>
            public override int GetHashCode()
            {
                return GetKey().GetHashCode();
            }

            public virtual object Clone()
            {
                return new EdgeSet(_Start, _End, _Tri, _Edge);
            }

            /// <summary>
            /// All four fields must match, so the same vertex pair on another face or side is not
            /// equal. A null argument throws here; the object overload guards with is.
            /// </summary>
            public bool Equals(EdgeSet other)
            {
                return _Start == other._Start && 
                    _End == other._End && 
                    _Tri == other._Tri && 
                    _Edge == other._Edge;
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
        /// Boundary edge in a circular doubly linked list: _Post starts where this edge ends, and
        /// _Pre ends where it starts.
        /// </summary>
        public class LinkedEdgeSet : EdgeSet
        {
            public LinkedEdgeSet _Pre;
            public LinkedEdgeSet _Post;

            public LinkedEdgeSet(EdgeSet edge)
                : base(edge._Start, edge._End, edge._Tri, edge._Edge)
            { }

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
            /// Needs both links set, otherwise it throws on _Pre or _Post.
            /// </summary>
            public override string ToString()
            {
                return _Pre._Start.ToString() + " " + base.ToString() + " " + _Post._End.ToString();
            }
        }
        #endregion

        #region Stitching Step
        /// <summary>
        /// 30 degrees in radians (about 0.5236), the largest angle between two face normals that
        /// still allows a diagonal swap.
        /// </summary>
        double SWAP_CRITERIA = 30.0 * Math.PI / 180.0;

        enum StitchResult { True, False, Later };

        /// <summary>
        /// Edges of every open loop in one list. The _Pre/_Post links, not list order, say which
        /// edge follows which.
        /// </summary>
        List<LinkedEdgeSet> _Boundary;
        /// <summary>
        /// Number of faces before stitching; FlipEdges only visits faces from this index on.
        /// </summary>
        int _CountPredefinedTriangle;

        /// <summary>
        /// 30 degrees: a new triangle whose normal differs from its base face by less than this
        /// counts as lying smoothly against it.
        /// </summary>
        const double BETA_THRESH = Math.PI / 6.0;

        /// <summary>
        /// A null face gives Double.MinValue, the value that ends the StitchMain loop.
        /// </summary>
        double Plausibility(EVMeshTriRef t, SimpleTriangle t1)
        {
            if (t == null)
                return Double.MinValue;

            double beta = Math.Acos(T3DVector.DotProduct(GetFaceNormal(t), t1.Normal));
            double radius = t1.CircumRadius;
            return Plausibility(t, beta, radius);
        }

        double Plausibility(EVMeshTriRef t, EVMeshTriRef t1)
        {
            if (t == null)
                return Double.MinValue;

            double beta = Math.Acos(T3DVector.DotProduct(GetFaceNormal(t), GetFaceNormal(t1)));
            double radius = GetCircumRadius(t1);
            return Plausibility(t, beta, radius);
        }

        /// <summary>
        /// Smooth fits score 1/radius, which is positive and larger for smaller triangles; steeper
        /// fits score -beta, so they always rank below smooth ones. Example: beta 0.2 with radius 2
        /// scores 0.5, while beta 1.0 scores -1.0.
        /// </summary>
        double Plausibility(EVMeshTriRef t, double beta, double radius)
        {
            if (beta < BETA_THRESH)
                return 1/radius;
            else
                return -beta;
        }

        /// <summary>
        /// A proposal to close boundary edge _Edge with a triangle to loop vertex _Vertex, scored
        /// by _Plausibility.
        /// </summary>
        class Candidate : IComparable, IComparable<Candidate>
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

            /// <summary>
            /// Returns 0 (equal) for anything that is not a Candidate.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (obj is Candidate)
                    return CompareTo(obj as Candidate);
                else
                    return 0;
            }

            /// <summary>
            /// The negation sorts in descending order, so index 0 of a sorted queue holds the
            /// highest plausibility.
            /// </summary>
            public int CompareTo(Candidate other)
            {
                return -_Plausibility.CompareTo(other._Plausibility);
            }

            public override string ToString()
            {
                return _Edge.ToString() + " + " + _Vertex.ToString();
            }
        }

        /// <summary>
        /// The triangle is scored as (End, Start, vertex), the reverse of the boundary edge. This
        /// matches the winding the new face gets in StitchEdge, so its normal can be compared with
        /// the face on the other side of the edge.
        /// </summary>
        private Candidate GetBestCandidate(LinkedEdgeSet edge)
        {
            int index = GetBestCandidateIndex(edge);
            if (index == -1)
                return null;

            EVMeshTriRef t = _Faces[edge._Tri];
            return new Candidate(edge, index, Plausibility(t, 
                new SimpleTriangle(_Vertices[edge._End], _Vertices[edge._Start], _Vertices[index])));
        }

        /// <summary>
        /// Picks the loop vertex whose triangle with the edge has the smallest circumradius. For
        /// loop e0..e(n-1) with edge e0 = v0→v1, it visits e1 to e(n-2), so it tries the ends
        /// v2..v(n-1) and excludes both endpoints of the edge. A loop of two edges runs no
        /// iteration and gives -1.
        /// </summary>
        private int GetBestCandidateIndex(LinkedEdgeSet edge)
        {
            double m = double.MaxValue;
            int index = -1;

            for (LinkedEdgeSet le = edge._Post; le != edge && le._Post != edge; le = le._Post)
            {
                SimpleTriangle st = new SimpleTriangle(
                    _Vertices[edge._Start],
                    _Vertices[edge._End],
                    _Vertices[le._End]);

                double rad = st.CircumRadius;
                if (rad < m)
                {
                    m = rad;
                    index = le._End;
                }
            }

            return index;
        }

        /// <summary>
        /// pre is the boundary edge ending at the candidate vertex and post the one starting there.
        /// Both stay null if the vertex is not in the edge's loop.
        /// </summary>
        private void GetBoundaryNeighbours(Candidate candidate, out LinkedEdgeSet pre, out LinkedEdgeSet post)
        {
            pre = null;
            post = null;

            for (LinkedEdgeSet le = candidate._Edge._Post; le != candidate._Edge; le = le._Post)
            {
                if (le._End == candidate._Vertex)
                {
                    pre = le;
                    post = le._Post;
                    return;
                }
            }
        }

        /// <summary>
        /// Adds triangle (End, Start, Vertex) against the candidate edge and rewires the neighbour
        /// links and the boundary loop around it.
        /// </summary>
        private StitchResult StitchEdge(Candidate candidate)
        {
            LinkedEdgeSet pre, post;
            GetBoundaryNeighbours(candidate, out pre, out post);
            if (pre == null || post == null)
                throw new Exception("this condition should never occur");

            // pre starting at End means pre is the edge right after the candidate edge; post
            // ending at Start means post is the edge right before it. The count says how many of
            // the triangle's sides are already boundary edges.
            int neighbourCount = 0;
            if (pre._Start == candidate._Edge._End)
                neighbourCount++;
            if (post._End == candidate._Edge._Start)
                neighbourCount++;

            // Side 0 (End→Start) faces the candidate edge's face, side 1 (Start→Vertex) faces
            // post, and side 2 (Vertex→End) faces pre. i is the index the new face will have once
            // added.
            EVMeshTriRef t = new EVMeshTriRef(candidate._Edge._End, candidate._Edge._Start, candidate._Vertex);
            int i = _Faces.Count;

            switch (neighbourCount)
            {
                // The vertex lies elsewhere in the loop, so sides 1 and 2 both stay open and the
                // loop splits in two: one runs …→Start→Vertex→post…, the other pre→Vertex→End→old
                // successor….
                case 0:
                    _Faces.Add(t);

                    t._Edges[0] = candidate._Edge._Tri;
                    _Faces[candidate._Edge._Tri]._Edges[candidate._Edge._Edge] = i;

                    // newLe is built before the candidate edge is changed, because it needs the
                    // old End and old _Post.
                    LinkedEdgeSet newLe = new LinkedEdgeSet(candidate._Vertex, candidate._Edge._End, i, 2, pre, candidate._Edge._Post);

                    candidate._Edge._Tri = i;
                    candidate._Edge._Edge = 1;
                    candidate._Edge._End = candidate._Vertex;
                    // This must run before the next line, which overwrites _Post and would lose
                    // the old successor.
                    candidate._Edge._Post._Pre = newLe;
                    candidate._Edge._Post = post;

                    pre._Post = newLe;
                    post._Pre = candidate._Edge;

                    _Boundary.Add(newLe);
                    ValidateBoundary();

                    return StitchResult.True;
                // One side of the loop already touches the triangle. The candidate edge object is
                // reused for the remaining open side, and the edge now covered is dropped from
                // _Boundary.
                case 1:
                    _Faces.Add(t);

                    // pre is End→Vertex, so the path Start→End→Vertex shortens to Start→Vertex,
                    // which is open side 1 of the new face.
                    if (pre._Start == candidate._Edge._End)
                    {
                        t._Edges[0] = candidate._Edge._Tri;
                        _Faces[candidate._Edge._Tri]._Edges[candidate._Edge._Edge] = i;
                        t._Edges[2] = pre._Tri;
                        _Faces[pre._Tri]._Edges[pre._Edge] = i;
                        candidate._Edge._Tri = i;
                        candidate._Edge._Edge = 1;
                        candidate._Edge._End = candidate._Vertex;
                        candidate._Edge._Post = post;
                        post._Pre = candidate._Edge;
                        _Boundary.Remove(pre);
                    }
                    else
                    {
                        // post is Vertex→Start, so the path Vertex→Start→End shortens to
                        // Vertex→End, which is open side 2 of the new face.
                        t._Edges[0] = candidate._Edge._Tri;
                        _Faces[candidate._Edge._Tri]._Edges[candidate._Edge._Edge] = i;
                        t._Edges[1] = post._Tri;
                        _Faces[post._Tri]._Edges[post._Edge] = i;

                        candidate._Edge._Tri = i;
                        candidate._Edge._Edge = 2;
                        candidate._Edge._Start = candidate._Vertex;
                        candidate._Edge._Pre = pre;
                        pre._Post = candidate._Edge;
                        _Boundary.Remove(post);
                    }
                    ValidateBoundary();

                    return StitchResult.True;
                // The loop had exactly three edges, and the triangle closes it, so all three leave
                // the boundary.
                case 2:
                    _Faces.Add(t);

                    t._Edges[0] = candidate._Edge._Tri;
                    _Faces[candidate._Edge._Tri]._Edges[candidate._Edge._Edge] = i;
                    t._Edges[1] = post._Tri;
                    _Faces[post._Tri]._Edges[post._Edge] = i;
                    t._Edges[2] = pre._Tri;
                    _Faces[pre._Tri]._Edges[pre._Edge] = i;
                    _Boundary.Remove(candidate._Edge);
                    _Boundary.Remove(pre);
                    _Boundary.Remove(post);
                    ValidateBoundary();

                    return StitchResult.True;
            }

            return StitchResult.False;
        }
        #endregion

        #region Queue Operations
        /// <summary>
        /// The queue must already be sorted in descending order. BinarySearch gives either an index
        /// holding an equal plausibility or the complement of the insertion point, and both keep
        /// the order. A null candidate is skipped.
        /// </summary>
        private void AddToQueue(Candidate candidate)
        {
            if (candidate == null)
                return;

            int index = _Queue.BinarySearch(candidate);
            if (index >= 0)
                _Queue.Insert(index, candidate);
            else
                _Queue.Insert(~index, candidate);
        }

        /// <summary>
        /// Candidates in descending plausibility, one per boundary edge after each rebuild.
        /// </summary>
        List<Candidate> _Queue = new List<Candidate>();
        private Candidate GetFirstFromQueue()
        {
            if (_Queue.Count != 0)
                return _Queue[0];
            else
                return null;
        }

        /// <summary>
        /// Rebuilds one candidate for every current boundary edge and sorts the whole list, because
        /// each stitch can change neighbours, loop membership and scores.
        /// </summary>
        private void RecalculateQueue()
        {
            _Queue.Clear();

            foreach (LinkedEdgeSet e in _Boundary)
            {
                _Queue.Add(GetBestCandidate(e));
            }

            _Queue.Sort();
            ValidateQueue();
        }

        /// <summary>
        /// Re-picks the vertex and rescores each existing candidate while keeping its edge, then
        /// re-sorts.
        /// </summary>
        private void RecalculatePlausibility()
        {
            foreach (Candidate c in _Queue)
            {
                c._Vertex = GetBestCandidateIndex(c._Edge);
                EVMeshTriRef t = _Faces[c._Edge._Tri];
                c._Plausibility = Plausibility(t,
                    new SimpleTriangle(_Vertices[c._Edge._End], _Vertices[c._Edge._Start], _Vertices[c._Vertex]));
            }

            _Queue.Sort();
        }
        #endregion

        /// <summary>
        /// Closes the loop found by GetBoundaryEdges one triangle at a time. Each pass stitches the
        /// best candidate, rebuilds the queue and takes the new head.
        /// </summary>
        public void StitchMain()
        {
            _CountPredefinedTriangle = _Faces.Count;
            _Boundary = LinkBoundary(GetBoundaryEdges());

            foreach (LinkedEdgeSet e in _Boundary)
            {
                AddToQueue(GetBestCandidate(e));
            }

            Candidate c = GetFirstFromQueue();
            int guard = 0;
            // The loop stops when the queue is empty or the head has no base face
            // (Double.MinValue).
            while (c != null && c._Plausibility > Double.MinValue)
            {
                StitchResult r = StitchEdge(c);
                // Rebuilding after every stitch means edges changed by StitchEdge are scored again
                // from the current boundary.
                RecalculateQueue();
                switch (r)
                {
                    case StitchResult.True:
                        c = GetFirstFromQueue();
                        break;
                    case StitchResult.False:
                        _Queue.RemoveAt(0);
                        c = GetFirstFromQueue();
                        break;
                    case StitchResult.Later:
                        if (_Queue.Count == 0)
                        {
                            return;
                        }
                        break;
                }
                guard++;
                // Ends after 151 passes, or as soon as a validation reports a problem.
                if (guard > 150 || !ValidateBoundary() || !ValidateQueue())
                    break;
            }
        }
        #region Flipping
        /// <summary>
        /// Decides whether the diagonal shared by two neighbours should be swapped. Open sides
        /// never swap, and neither do faces whose normals differ by more than SWAP_CRITERIA.
        /// </summary>
        private bool NeedSwap(int it1, int it2)
        {
            if (it1 == -1 || it2 == -1)
                return false;

            EVMeshTriRef t1 = _Faces[it1];
            EVMeshTriRef t2 = _Faces[it2];
            double ang = Math.Acos(T3DVector.DotProduct(GetFaceNormal(t1), GetFaceNormal(t2)));

            if (ang > SWAP_CRITERIA)
                return false;

            int e1 = WhichEdgeAdjacent(t1, it2);
            int e2 = WhichEdgeAdjacent(t2, it1);
            // (e+2)%3 is the corner opposite shared side e. If the two opposite angles add to more
            // than π, for example 100° + 95° = 195°, the diagonal is swapped, as in the Delaunay
            // flip rule.
            return GetAngle(t1, (e1 + 2) % 3) + GetAngle(t2, (e2 + 2) % 3)
                > Math.PI;
        }

        /// <summary>
        /// Trace with t1 = (A,B,C) and t2 = (B,A,D) sharing side 0 of each: t1 becomes (D,B,C) and
        /// t2 becomes (C,A,D), so they now share C–D on side 2 of each. Side 1 of each keeps its
        /// neighbour.
        /// </summary>
        private void SwapTriangles(int it1, int it2)
        {
            EVMeshTriRef t1 = _Faces[it1];
            EVMeshTriRef t2 = _Faces[it2];

            int e1 = WhichEdgeAdjacent(t1, it2);
            int e2 = WhichEdgeAdjacent(t2, it1);

            t1._Vertices[e1] = t2._Vertices[(e2 + 2) % 3];
            t2._Vertices[e2] = t1._Vertices[(e1 + 2) % 3];

            int outOfReach = t1._Edges[(e1 + 2) % 3];

            t1._Edges[e1] = t2._Edges[(e2 + 2) % 3];
            t1._Edges[(e1 + 2) % 3] = it2;

            t2._Edges[e2] = outOfReach;
            t2._Edges[(e2 + 2) % 3] = it1;

            // Both outer neighbours are read through _Faces; an open side (-1) has no neighbour
            // to relink.
            if (t1._Edges[e1] != -1)
            {
                // t3 still names it2 here, so WhichEdgeAdjacent finds the slot to point at it1.
                EVMeshTriRef t3 = _Faces[t1._Edges[e1]];
                t3._Edges[WhichEdgeAdjacent(t3, it2)] = it1;
            }

            if (t2._Edges[e2] != -1)
            {
                EVMeshTriRef t4 = _Faces[t2._Edges[e2]];
                t4._Edges[WhichEdgeAdjacent(t4, it1)] = it2;
            }
        }

        /// <summary>
        /// Repeats full passes over the faces added since StitchMain until a pass makes no swap.
        /// Before any StitchMain call the start index is 0, so every face is visited.
        /// </summary>
        public void FlipEdges()
        {
            int swapCount;
            do
            {
                swapCount = 0;

                for (int i = _CountPredefinedTriangle; i < _Faces.Count; i++)
                    for (int k = 0; k < 3; k++)
                    {
                        if (NeedSwap(i, _Faces[i]._Edges[k]))
                        {
                            SwapTriangles(i, _Faces[i]._Edges[k]);
                            swapCount++;
                        }
                    }
            }
            while (swapCount > 0);
        }
        #endregion
        #region Boundary and Vector intersection computation
        /// <summary>
        /// Start vertices of the boundary edges in walking order; an empty list when no side is
        /// open.
        /// </summary>
        public List<T3DVector> GetBoundary()
        {
            List<EdgeSet> lEdges = GetBoundaryEdges();
            List<T3DVector> res = new List<T3DVector>();
            foreach (EdgeSet e in lEdges)
                res.Add(_Vertices[e._Start]);
            return res;
        }

        /// <summary>
        /// Traces one open loop and returns its edges in order. Only the loop containing the
        /// starting edge is followed.
        /// </summary>
        public List<EdgeSet> GetBoundaryEdges()
        {
            List<EdgeSet> lBoundary = new List<EdgeSet>();

            int tIndex = -1;
            int edgeStartIndex = -1;
            // break leaves only the inner loop, so the start is the last face in list order that
            // has an open side, at its lowest open side.
            for (int i = 0; i < _Faces.Count; i++)
            {
                EVMeshTriRef tri = _Faces[i];
                for (int j = 0; j < 3; j++)
                {
                    if (tri._Edges[j] == -1)
                    {
                        tIndex = i;
                        edgeStartIndex = j;
                        break;
                    }
                }
            }

            // An empty or fully closed mesh has no -1 sides and returns an empty list.
            if (tIndex == -1)
                return lBoundary;

            EVMeshTriRef t = _Faces[tIndex];
            EdgeSet e = new EdgeSet(t._Vertices[edgeStartIndex], t._Vertices[(edgeStartIndex + 1) % 3], tIndex, edgeStartIndex);
            // The walk stops when it produces an edge equal to this one in all four fields.
            EdgeSet eLast = (EdgeSet)e.Clone();

            do
            {
                lBoundary.Add(e);
                edgeStartIndex = (edgeStartIndex + 1) % 3;
                if (t._Edges[edgeStartIndex] == -1)
                {
                    e = new EdgeSet(t._Vertices[edgeStartIndex], t._Vertices[(edgeStartIndex + 1) % 3], tIndex, edgeStartIndex);
                }
                else
                {
                    // The next side (End→next corner) is shared, so the walk pivots around the End
                    // vertex through neighbours. In each neighbour, side (e2+1)%3 begins at that
                    // same vertex, and the pivot stops at the first open side.
                    bool b = false;
                    while (!b)
                    {
                        EVMeshTriRef t1 = _Faces[t._Edges[edgeStartIndex]];
                        int e2 = t1.IndexOfEdge(tIndex);
                        tIndex = t._Edges[edgeStartIndex];
                        t = _Faces[tIndex];
                        edgeStartIndex = (e2 + 1) % 3;
                        b = (t._Edges[edgeStartIndex] == -1);
                    }
                    e = new EdgeSet(t._Vertices[edgeStartIndex], t._Vertices[(edgeStartIndex + 1) % 3], tIndex, edgeStartIndex);
                }
            }
            while (!e.Equals(eLast));

            return lBoundary;
        }

        /// <summary>
        /// Makes a circular doubly linked list in the given order. With 4 edges, edge 0 gets _Pre =
        /// edge 3 and _Post = edge 1.
        /// </summary>
        private List<LinkedEdgeSet> LinkBoundary(List<EdgeSet> boundary)
        {
            List<LinkedEdgeSet> lLinked = new List<LinkedEdgeSet>();
            foreach (EdgeSet e in boundary)
            {
                lLinked.Add(new LinkedEdgeSet(e));
            }

            for (int i = 0; i < lLinked.Count; i++)
            {
                lLinked[i]._Pre = lLinked[(i - 1 + lLinked.Count) % lLinked.Count];
                lLinked[i]._Post = lLinked[(i + 1) % lLinked.Count];
            }

            return lLinked;
        }

        private Octree _Octree = null;
        /// <summary>
        /// Builds the octree over the current extents and stores each face under its midpoint. It
        /// runs only on first use, and the node count is written to the console.
        /// </summary>
        private void BuildTree()
        {
            T3DRectPrism extent = new T3DRectPrism();
            GetExtents(extent);

            _Octree = new Octree(new OctreeBox(extent.MaxX, extent.MinX, extent.MaxY, extent.MinY, extent.MaxZ, extent.MinZ), 10, 0.2, true);

            foreach (EVMeshTriRef t in _Faces)
            {
                _Octree.AddNode(new T3DVectorPayload(GetSimpleTriangle(t).MidPoint , t));
            }

            System.Console.WriteLine(_Octree.NodeCount());
        }

        /// <summary>
        /// Intersects the ray's line with the six face planes of box. For each axis whose direction
        /// component exceeds 1e-5 it solves for t, checks the hit point against the box with that
        /// coordinate nudged 0.1 inward, and keeps the smallest t. Example: start x = -5, direction
        /// a = 1, Left 0, Right 10 gives t = 5 and t = 15, so the entry at x = 0 wins.
        /// </summary>
        private bool VectorInterceptBox(PolarVector vec, OctreeBox box, out T3DVector intP , out double tMin) {

            tMin = Double.MaxValue;
            intP = new T3DVector();
            double t;
            double Y;
            double Z;
            if (Math.Abs(vec.a) > 0.00001)
            {
                t = (box.Left - vec.StartPt.X) / vec.a;
                Y = vec.StartPt.Y + (vec.b * t);
                Z = vec.StartPt.Z + (vec.c * t);
                // The 0.1 nudge keeps a point that lies exactly on the face plane inside the
                // bounds test.
                if (box.pointWithinBounds(box.Left + 0.1, Y, Z))
                {
                    if (t < tMin)
                    {
                        tMin = t;
                        intP.AssignValues(box.Left, Y, Z);
                    }
                }

                t = (box.Right - vec.StartPt.X) / vec.a;
                Y = vec.StartPt.Y + (vec.b * t);
                Z = vec.StartPt.Z + (vec.c * t);
                if (box.pointWithinBounds(box.Right - 0.1, Y, Z))
                {
                    if (t < tMin)
                    {
                        tMin = t;
                        intP.AssignValues(box.Right, Y, Z);
                    }
                }
            }
            
            if (Math.Abs(vec.b) > 0.00001)
            {
                t = (box.Back - vec.StartPt.Y) / vec.b;
                double X = vec.StartPt.X + (vec.a * t);
                Z = vec.StartPt.Z + (vec.c * t);
                if (box.pointWithinBounds(X, box.Back + 0.1, Z))
                {
                    if (t < tMin)
                    {
                        tMin = t;
                        intP.AssignValues(X, box.Back, Z);
                    }
                }

                t = (box.Front - vec.StartPt.Y) / vec.b;
                X = vec.StartPt.X + (vec.a * t);
                Z = vec.StartPt.Z + (vec.c * t);
                if (box.pointWithinBounds(X, box.Front - 0.1, Z))
                {
                    if (t < tMin)
                    {
                        tMin = t;
                        intP.AssignValues(X, box.Front, Z);
                    }
                }
            }

            if (Math.Abs(vec.c) > 0.00001)
            {
                t = (box.Bottom - vec.StartPt.Z) / vec.c;
                double X = vec.StartPt.X + (vec.a * t);
                double Y1 = vec.StartPt.Y + (vec.b * t);
                if (box.pointWithinBounds(X, Y1, box.Bottom + 0.1))
                {
                    if (t < tMin)
                    {
                        tMin = t;
                        intP.AssignValues(X, Y1, box.Bottom);
                    }
                }

                t = (box.Top - vec.StartPt.Z) / vec.c;
                X = vec.StartPt.X + (vec.a * t);
                Y1 = vec.StartPt.Y + (vec.b * t);
                if (box.pointWithinBounds(X, Y1, box.Top - 0.1))
                {
                    if (t < tMin)
                    {
                        tMin = t;
                        intP.AssignValues(X, Y1, box.Top);
                    }
                }
            }

            return (tMin < Double.MaxValue);
        }

        /// <summary>
        /// Moves the start onto the tree box when it lies outside (null if the ray misses the box).
        /// It then steps 1.0 along the ray until it reaches a non-empty node, or leaves the tree
        /// and returns null.
        /// </summary>
        private EVMeshTriRef VectorInterceptCoarse(PolarVector origVec)
        {
            if (_Octree == null)
                BuildTree();

            double offsetValue = 1.0;

            PolarVector vec = (PolarVector)origVec.Clone();
            if (!_Octree.TreeBounds.pointWithinBounds(vec.StartPt.X, vec.StartPt.Y, vec.StartPt.Z))
            {
                T3DVector newPt;
                double dummy;
                if (VectorInterceptBox(vec, _Octree.TreeBounds, out newPt, out dummy))
                    vec.AssignStart(newPt);
                else
                    return null;
            }

            // Length is reset so that EndPoint gives the probe point at the distance reached so
            // far.
            vec.Length = 0;
            OctreeNode node;
            T3DVector endPt;
            do
            {
                vec.Length += offsetValue;
                endPt = vec.EndPoint();
                node = _Octree.FindNode(endPt.X, endPt.Y, endPt.Z);
            }
            while (node != null && node.isEmpty());

            if (node == null)
            {
                return null;
            }
            else
                return (EVMeshTriRef)node.GetNode(endPt.X, endPt.Y, endPt.Z).LeafObject;
        }

        public T3DVector VectorIntercept(PolarVector origVec)
        {
            EVMeshTriRef t;
            return VectorIntercept(origVec, out t);
        }

        /// <summary>
        /// If no face is hit, the start moves 1.0 forward and the length shrinks by 1.0. A length
        /// of 3.5 gets four tries, at lengths 3.5, 2.5, 1.5 and 0.5.
        /// </summary>
        public T3DVector VectorIntercept(PolarVector origVec, out EVMeshTriRef triRef)
        {
            PolarVector vec = (PolarVector)origVec.Clone();

            do
            {
                T3DVector res = internalVectorIntercept(vec, out triRef);
                if (res != null)
                    return res;

                vec.StartPt.AssignData(vec.GetPointAtDist(1.0));
                vec.Length -= 1.0;
            }
            while (vec.Length > 0.0);

            return null;
        }

        /// <summary>
        /// Starts from the coarse face and moves across the side that IsWithin reports until the
        /// hit point lies inside a face. It returns null when the ray misses a face's plane or
        /// meets an open side.
        /// </summary>
        private T3DVector internalVectorIntercept(PolarVector vec, out EVMeshTriRef triRef)
        {
            triRef = VectorInterceptCoarse(vec);

            if (triRef == null)
                return null;

            SimpleTriangle t = GetSimpleTriangle(triRef);
            T3DVector res = new T3DVector();
            int count = 0;
            
            do
            {
                if (!t.VecIntercept(vec, res, true))
                    return null;

                int edgeIndex;
                if (t.IsWithin(res, out edgeIndex))
                    return res;

                if (triRef._Edges[edgeIndex] == -1)
                    return null;

                triRef = _Faces[triRef._Edges[edgeIndex]];
                t = GetSimpleTriangle(triRef);

                // Allows at most as many steps as there are faces, so a cycle of faces cannot loop
                // forever.
                count++;
            }
            while (count < _Faces.Count);

            return null;
        }

        /// <summary>
        /// The centre of the current extents, projected onto the plane.
        /// </summary>
        private T3DVector PlaneIntersectionStart(SimplePlane plane)
        {
            T3DRectPrism extent = new T3DRectPrism();
            GetExtents(extent);
            return plane.ProjectPointOnPlane(extent.Centre());
        }

        /// <summary>
        /// Returns a vector lying in the plane. The general case (nx, ny, -(nx²+ny²)/nz) has dot
        /// product nx²+ny²-(nx²+ny²) = 0 with the normal; for n = (0,1,1) it gives (0,1,-1).
        /// Near-vertical normals use the X axis and near-horizontal ones the Z axis, which avoids
        /// dividing by a tiny nz.
        /// </summary>
        private T3DVector GetStartVector(T3DVector planeNormal)
        {
            T3DVector result;
            if (Math.Abs(planeNormal.Normalized().Z) > 0.999)
                result = new T3DVector(1.0, 0, 0);
            else if (Math.Abs(planeNormal.Normalized().Z) < 0.001)
                result = new T3DVector(0, 0, 1.0);
            else
                result = new T3DVector(planeNormal.X, planeNormal.Y, -(planeNormal.X * planeNormal.X + planeNormal.Y * planeNormal.Y) / planeNormal.Z);

            return result;
        }

        private T3DVector PlaneIntersection_FindFirst(SimplePlane plane, T3DVector startPoint, out EVMeshTriRef triRef)
        {
            T3DVector startVector = GetStartVector(plane.Normal);

            PolarVector rotVec = new PolarVector(startVector);
            rotVec.AssignStart(startPoint);

            int count = 100;
            // Turns the ray about the plane normal 100 times by 2π/100 (3.6°), rotating before
            // each cast. The first ray tried is already 3.6° off the start vector.
            Matrix4 rotMat = Matrix4.CreateFromAxisAngle(plane.Normal.ToVector3(), (float)(Math.PI * 2 / count));

            for (int i = 0; i < count; i++)
            {
                rotVec.AssignValues(T3DVector.FromVector3(Vector3.Transform(rotVec.ToVector3(), rotMat.ExtractRotation())));
                T3DVector res = VectorIntercept(rotVec, out triRef);
                if (res != null)
                    return res;
            }
            triRef = null;
            return null;
        }

        /// <summary>
        /// Used when no crossing is found on the expected side. It walks the fan of faces around
        /// the corner at the end of the entry side, crossing side (inEdge+1)%3 each time, and
        /// returns the first crossing found with _triRef moved to that face. It returns null once
        /// the fan comes back to the starting face.
        /// </summary>
        private T3DVector MovePastProblem(SimplePlane plane, ref EVMeshTriRef _triRef, ref int _inEdge)
        {
            int whichEdge;
            T3DVector p = GetSimpleTriangle(_triRef).FindIntersectionWhichEdgeWithPlane(plane, _inEdge, out whichEdge);

            EVMeshTriRef triRef = _triRef;
            int inEdge = _inEdge;
            EVMeshTriRef oppTriRef = _Faces[triRef._Edges[(inEdge + 1) % 3]];
            SimpleTriangle oppTri = GetSimpleTriangle(oppTriRef);

            while (oppTriRef != _triRef)
            {
                p = oppTri.FindIntersectionWhichEdgeWithPlane(plane, out whichEdge);
                if (p != null)
                {
                    _triRef = oppTriRef;
                    return p;
                }

                inEdge = WhichEdgeAdjacent(oppTriRef, triRef);
                triRef = oppTriRef;
                oppTriRef = _Faces[triRef._Edges[(inEdge + 1) % 3]];
                oppTri = GetSimpleTriangle(oppTriRef);
            }
            return null;
        }

        /// <summary>
        /// Follows the plane through the mesh as a chain of crossing points. It finds a first face
        /// with a ray, enters each next face through the side the plane left by, and stops when it
        /// reaches the first face again or MovePastProblem finds nothing, returning the points
        /// gathered so far.
        /// </summary>
        public List<T3DVector> PlaneIntersection(SimplePlane plane)
        {
            T3DVector startPoint = PlaneIntersectionStart(plane);
            if (startPoint == null) return null;

            EVMeshTriRef triRef;
            T3DVector inP = PlaneIntersection_FindFirst(plane, startPoint, out triRef);
            if (inP == null) return null;

            EVMeshTriRef startTriRef = triRef;
            SimpleTriangle startTri = GetSimpleTriangle(startTriRef);
            int whichEdge;
            inP = startTri.FindIntersectionWhichEdgeWithPlane(plane, out whichEdge);
            if (inP == null) return null;

            List<T3DVector> res = new List<T3DVector>();
            res.Add(inP);

            // inEdge is the side of the next face that looks back at the current one, so the
            // crossing search there knows which side it came in by.
            int inEdge = WhichEdgeAdjacent(_Faces[startTriRef._Edges[whichEdge]], startTriRef);
            startTriRef = _Faces[startTriRef._Edges[whichEdge]];
            startTri = GetSimpleTriangle(startTriRef);
            do
            {
                inP = startTri.FindIntersectionWhichEdgeWithPlane(plane, inEdge, out whichEdge);
                if (inP != null)
                {
                    res.Add(inP);
                }
                else
                {
                    inP = MovePastProblem(plane, ref startTriRef, ref inEdge);
                    if (inP == null)
                    {
                        return res;
                    }
                    res.Add(inP);
                    // Only whichEdge is wanted from this call; the point was already added from
                    // MovePastProblem.
                    GetSimpleTriangle(startTriRef).FindIntersectionWhichEdgeWithPlane(plane, out whichEdge);
                }
                inEdge = WhichEdgeAdjacent(_Faces[startTriRef._Edges[whichEdge]], startTriRef);
                startTriRef = _Faces[startTriRef._Edges[whichEdge]];
                startTri = GetSimpleTriangle(startTriRef); 
            } while (startTriRef != triRef);

            return res;
        }

        /// <summary>
        /// Casts 100 rays in the plane from startPoint, 3.6° apart, and keeps each hit in rotation
        /// order. Rays that miss add nothing, so the result can hold 0 to 100 points.
        /// </summary>
        public List<T3DVector> PlaneIntersectionSimple(SimplePlane plane, T3DVector startPoint)
        {
            T3DVector startVector = GetStartVector(plane.Normal);

            PolarVector rotVec = new PolarVector(startVector);
            rotVec.AssignStart(startPoint);
            const int count = 100;

            Matrix4 rotMat = Matrix4.CreateFromAxisAngle(plane.Normal.ToVector3(), (float)(Math.PI * 2 / count));

            List<T3DVector> res = new List<T3DVector>();

            for (int i = 0; i < count; i++)
            {
                rotVec.AssignValues(T3DVector.FromVector3(Vector3.Transform(rotVec.ToVector3(), rotMat.ExtractRotation())));
                T3DVector r = VectorIntercept(rotVec);
                if (r != null)
                    res.Add(r);
            }
            return res;
        }
        #endregion
    }
}
