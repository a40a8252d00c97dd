/*
 * Stores a faceted surface as one vertex list plus facets that refer to it by index, and adds
 * helpers that rank candidate edge-and-vertex pairs and measure faces. EVConnectedFacets owns both
 * lists. Each Facet holds only integer indices and turns them into points through the owner's
 * vertex list when asked. Copy and Clone deep-copy both lists, and the XML methods write and read
 * the vertices before the facets that point into them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;

namespace Galmevo.EVLibrary.Classes
{
    public class D4Candidate : IComparable, IComparable<D4Candidate>
    {
        public D4EdgeSet _Edge;
        public D4Vertex _Vertex;
        /// <summary>
        /// Ranking key used by CompareTo; higher means the candidate is preferred.
        /// </summary>
        public double _Plausibility;
        public D4Candidate(D4EdgeSet edge, D4Vertex vertex, double plausibility)
        {
            _Edge = edge;
            _Vertex = vertex;
            _Plausibility = plausibility;
        }

        public int CompareTo(object obj)
        {
            // Any object that is not a D4Candidate, null included, compares as equal.
            return obj is D4Candidate ? CompareTo((D4Candidate)obj) : 0;
        }

        public int CompareTo(D4Candidate other)
        {
            // Negated, so an ascending sort puts the most plausible candidate first: for 0.2
            // against 0.9, 0.2.CompareTo(0.9) is -1, which becomes 1, so 0.2 sorts after 0.9.
            return -_Plausibility.CompareTo(other._Plausibility);
        }

        public override string ToString()
        {
            return _Edge.ToString() + " + " + _Vertex.ToString();
        }
    }

    public static class D4FaceHelpers
    {
        public static double AngleBetweenFaces(D4Face t, D4Face t1)
        {
            // The dot product of the normals equals the cosine of the angle only for unit-length
            // normals, and the result is in radians. A dot product that rounds outside [-1, 1]
            // makes Math.Acos return NaN.
            return Math.Acos(t.Normal[0] * t1.Normal[0] +
                             t.Normal[1] * t1.Normal[1] +
                             t.Normal[2] * t1.Normal[2]);
        }

        public static double GetCircumRadius(D4Face t)
        {
            // Only the first three vertices of the face are used.
            return new SimpleTriangle(t.Vertices[0], t.Vertices[1], t.Vertices[2]).CircumRadius;
        }
    }

    [XSerializable]
    public class EVConnectedFacets : BaseEntity, ICloneable, IXmlSerializable
    {
        /// <summary>
        /// Shared point pool. Facets store positions in this list, so reordering or removing
        /// entries changes which points every facet resolves to.
        /// </summary>
        private List<T3DVector> _Vertices = new List<T3DVector>();
        private List<Facet> _Faces = new List<Facet>();

        public EVConnectedFacets()
        {
            UseOwnStates = true;
            Immobile = true;
        }
        /// <summary>
        /// Counts facets, whatever number of indices each one holds.
        /// </summary>
        public int TriCount { get { return _Faces.Count; } }
        public List<Facet> Faces { get { return _Faces; } }

        public IEnumerable<T3DVector> GetVertices(int i)
        {
            return _Faces[i].GetVertices(_Vertices);
        }
        public IEnumerable<T3DVector> GetVertices(Facet face)
        {
            return face.GetVertices(_Vertices);
        }
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            EVConnectedFacets cF = anObj as EVConnectedFacets;
            if (cF == null)
                throw new ArgumentException("Attempted AssignData from non EVConnectedFacets object");
            base.AssignData(anObj, assignType);
            // Both lists are deep-cloned, so the copy can be edited without changing the source's
            // vertices or facets.
            _Vertices = AdapaUtils.DeepCloneList(cF._Vertices);
            _Faces = AdapaUtils.DeepCloneList(cF._Faces);
        }

        public override IEnumerable<T3DVector> GetExtentPoints()
        {
            foreach (T3DVector tPt in _Vertices)
                yield return tPt;
        }

        public override IEnumerable<T3DVector> Grips()
        {
            yield break;
        }

        public override T3DVector GetOrigin()
        {
            // An empty surface reports a default-constructed vector instead of throwing.
            return _Vertices.Count > 0 ? _Vertices[0] : new T3DVector();
        }

        protected override int GetRank()
        {
            return 10;
        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            // A view object is built only for the OpenGL control. Every other viewer gets null.
            if (viewer is EVOpenGLControl)
                return new ViewObjects.EVConnectedFacetViewObj(this, viewer);
            return null;
        }

        public override object Clone()
        {
            EVConnectedFacets retValue = new EVConnectedFacets();
            retValue.AssignData(this, AssignDataType.Copy);
            return retValue;
        }

        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);
            // This method expects an XmlExtendedReader. For any other reader the as-cast gives
            // null.
            XmlExtendedReader creader = reader as XmlExtendedReader;
            creader.ReadList("Vertices", _Vertices);
            creader.ReadList("Faces", _Faces);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter cwriter = writer as XmlExtendedWriter;
            cwriter.WriteList("Vertices", _Vertices);
            cwriter.WriteList("Faces", _Faces);
        }
    }

    [XSerializable]
    public class Facet : ICloneable, IXmlSerializable
    {
        /// <summary>
        /// Holds indices into the owning EVConnectedFacets vertex list, not coordinates.
        /// </summary>
        private int[] _Vertices;

        public Facet()
        {
        }
        public Facet(int[] vertices)
        {
            // The constructor copies the array, so later changes to the caller's array do not
            // change this facet.
            _Vertices = new int[vertices.Length];
            for (int i = 0; i < vertices.Length; ++i)
                _Vertices[i] = vertices[i];
        }

        public IEnumerable<T3DVector> GetVertices(List<T3DVector> points)
        {
            // The lookup is lazy, so an index outside the points list throws only during
            // enumeration.
            foreach (int v in _Vertices)
                yield return points[v];
        }

        public void AssignData(object anObj, AssignDataType assignType)
        {
            Facet f = anObj as Facet;
            if (f == null) throw new ArgumentException("Attempted AssignData from non Facet object");
            // A source with no index array leaves this facet with none as well.
            if (f._Vertices == null) { _Vertices = null; return; }
            _Vertices = new int[f._Vertices.Length];
            for (int i = 0; i < _Vertices.Length; ++i) _Vertices[i] = f._Vertices[i];
        }

        public object Clone()
        {
            Facet tFacet = new Facet();
            tFacet.AssignData(this, AssignDataType.Copy);
            return tFacet;
        }
        public System.Xml.Schema.XmlSchema GetSchema() { return null; }
        public void ReadXml(XmlReader reader)
        {
            XmlExtendedReader ier = reader as XmlExtendedReader;
            ier.ReadArray("Vertices", ref _Vertices);
        }
        public void WriteXml(XmlWriter writer)
        {
            XmlExtendedWriter iew = writer as XmlExtendedWriter;
            iew.WriteArray("Vertices", _Vertices);
        }
    }
}
