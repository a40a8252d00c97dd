using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using OpenTK;
using Galmevo.Utils.IO;

namespace Galmevo.EVLibrary.Classes
{
    /// <summary>
    /// One corner of an OBJ mesh: position, texture coordinate and normal.
    /// </summary>
    public struct ObjVertex
    {
        public Vector3 Vertex;
        public Vector2 TexCoord;
        public Vector3 Normal;
    }

    /// <summary>
    /// A mesh read from a Wavefront OBJ file (see EVObjectMeshLoader): corners, triangles and
    /// quads indexing the corners, the offset taken off every vertex (Origin, null when none),
    /// and the textures. TextureImages[i] applies from triangle TextureOffsets[i] on.
    /// </summary>
    [XSerializable]
    public class EVObjectMesh : IXmlSerializable, ICloneable
    {
        public ObjVertex[] Vertices { get; set; } = new ObjVertex[0];
        public ObjTriangle[] Triangles { get; set; } = new ObjTriangle[0];
        public ObjQuad[] Quads { get; set; } = new ObjQuad[0];
        public T3DVector Origin { get; set; }
        public List<Bitmap> TextureImages { get; private set; } = new List<Bitmap>();
        public List<int> TextureOffsets { get; private set; } = new List<int>();

        public EVObjectMesh()
        {
        }

        #region IXmlSerializable
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Geometry and origin only: textures are not stored.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            XmlExtendedReader r = reader as XmlExtendedReader;
            List<ObjVertexClass> vertices = new List<ObjVertexClass>();
            r.ReadList("Vertices", vertices);
            Vertices = vertices.Select(v => new ObjVertex { Vertex = v.Vertex, TexCoord = v.TexCoord, Normal = v.Normal }).ToArray();
            ObjTriangleClassList triangles = (ObjTriangleClassList)r.ReadObjectValue("Triangles");
            Triangles = triangles._List.Select(t => new ObjTriangle(t.Index0, t.Index1, t.Index2)).ToArray();
            List<ObjQuadClass> quads = new List<ObjQuadClass>();
            r.ReadList("Quads", quads);
            Quads = quads.Select(q => new ObjQuad { Index0 = q.Index0, Index1 = q.Index1, Index2 = q.Index2, Index3 = q.Index3 }).ToArray();
            Origin = (T3DVector)r.ReadObjectValue("Origin");
            TextureImages.Clear();
            TextureOffsets.Clear();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlExtendedWriter w = writer as XmlExtendedWriter;
            w.WriteList("Vertices", Vertices.Select(v => new ObjVertexClass(v.TexCoord, v.Normal, v.Vertex)).ToList());
            w.WriteValue("Triangles", new ObjTriangleClassList(Triangles));
            w.WriteList("Quads", Quads.Select(q => new ObjQuadClass(q.Index0, q.Index1, q.Index2, q.Index3)).ToList());
            w.WriteValue("Origin", Origin);
        }
        #endregion

        #region ICloneable
        /// <summary>
        /// Copies the arrays and the origin; the texture bitmaps are shared.
        /// </summary>
        public object Clone()
        {
            EVObjectMesh result = new EVObjectMesh();
            result.Vertices = (ObjVertex[])Vertices.Clone();
            result.Triangles = (ObjTriangle[])Triangles.Clone();
            result.Quads = (ObjQuad[])Quads.Clone();
            result.Origin = Origin == null ? null : new T3DVector(Origin);
            result.TextureImages.AddRange(TextureImages);
            result.TextureOffsets.AddRange(TextureOffsets);
            return result;
        }
        #endregion
    }
}
