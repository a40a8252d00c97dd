/*
 * Holds mesh data in serializable form: a vertex with texture coordinate, normal and position,
 * triangles and quads that hold integer indices into a vertex list, a list wrapper over triangle
 * objects, and a triangle reference that pairs three vertex indices with three edge indices. Each
 * class reads and writes itself as named XML values through the extended reader and writer, and
 * the vertex, triangle and quad classes also through BinaryReader and BinaryWriter in a fixed
 * field order. Clone creates an empty instance and fills it through AssignData, which throws
 * ArgumentException when the source is another type. The triangle list can be built from an array
 * of ObjTriangle values.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;

using OpenTK;

using Galmevo.Utils;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;
using Galmevo.WinForms;

namespace Galmevo.EVLibrary.Classes
{
	/// <summary>
	/// Lightweight triangle value; the OBJ loader fills the three indices with zero-based positions
	/// in its deduplicated vertex list.
	/// </summary>
	public struct ObjTriangle
	{
		public int Index0;
		public int Index1;
		public int Index2;

		public ObjTriangle(int i0, int i1, int i2) { Index0 = i0; Index1 = i1; Index2 = i2; }
	}

	/// <summary>
	/// Reference-type vertex; all three members are value-type vectors, so assigning them copies
	/// the numbers.
	/// </summary>
	[XSerializable()]
	public class ObjVertexClass : IXmlSerializable, ICloneable
	{
		public Vector2 TexCoord;
		public Vector3 Normal;
		public Vector3 Vertex;

		public ObjVertexClass()
		{
		}

		public ObjVertexClass(Vector2 texCoord, Vector3 normal, Vector3 vertex)
		{
			TexCoord = texCoord;
			Normal = normal;
			Vertex = vertex;
		}

		#region IXmlSerializable Members

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// The reader must be an XmlExtendedReader, because the as cast gives null for any other
		/// reader. Each value is read by its element name as a double and narrowed to float.
		/// </summary>
		public void ReadXml(System.Xml.XmlReader reader)
		{
			XmlExtendedReader r = reader as XmlExtendedReader;

			TexCoord = new Vector2();
			TexCoord.X = (float)r.ReadDouble("TexCoord.X");
			TexCoord.Y = (float)r.ReadDouble("TexCoord.Y");

			Normal = new Vector3();
			Normal.X = (float)r.ReadDouble("Normal.X");
			Normal.Y = (float)r.ReadDouble("Normal.Y");
			Normal.Z = (float)r.ReadDouble("Normal.Z");

			Vertex = new Vector3();
			Vertex.X = (float)r.ReadDouble("Vertex.X");
			Vertex.Y = (float)r.ReadDouble("Vertex.Y");
			Vertex.Z = (float)r.ReadDouble("Vertex.Z");
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			XmlExtendedWriter w = writer as XmlExtendedWriter;

			w.WriteValue("TexCoord.X", TexCoord.X);
			w.WriteValue("TexCoord.Y", TexCoord.Y);

			w.WriteValue("Normal.X", Normal.X);
			w.WriteValue("Normal.Y", Normal.Y);
			w.WriteValue("Normal.Z", Normal.Z);

			w.WriteValue("Vertex.X", Vertex.X);
			w.WriteValue("Vertex.Y", Vertex.Y);
			w.WriteValue("Vertex.Z", Vertex.Z);
		}
		#endregion

		/// <summary>
		/// Reads eight floats (32 bytes) in the same order WriteBinary writes them: texture X,Y,
		/// then normal X,Y,Z, then position X,Y,Z. Changing either order breaks data written
		/// earlier.
		/// </summary>
		public virtual void ReadBinary(BinaryReader br)
		{
			TexCoord = new Vector2
			{
				X = br.ReadSingle(),
				Y = br.ReadSingle()
			};

			Normal = new Vector3
			{
				X = br.ReadSingle(),
				Y = br.ReadSingle(),
				Z = br.ReadSingle()
			};

			Vertex = new Vector3
			{
				X = br.ReadSingle(),
				Y = br.ReadSingle(),
				Z = br.ReadSingle()
			};
		}

		/// <summary>
		/// BinaryWriter writes each float as 4 little-endian bytes, so one vertex takes 32 bytes.
		/// </summary>
		public virtual void WriteBinary(BinaryWriter bw)
		{
			bw.Write(TexCoord.X);
			bw.Write(TexCoord.Y);

			bw.Write(Normal.X);
			bw.Write(Normal.Y);
			bw.Write(Normal.Z);

			bw.Write(Vertex.X);
			bw.Write(Vertex.Y);
			bw.Write(Vertex.Z);
		}

		/// <summary>
		/// assignType is not consulted; because the fields are structs, a plain copy already leaves
		/// the two objects independent.
		/// </summary>
		public void AssignData(object anObj, AssignDataType assignType)
		{
			ObjVertexClass ovc = anObj as ObjVertexClass;
			if (ovc == null) throw new ArgumentException("Attempted AssignData from non ObjVertexClass object");

			TexCoord = ovc.TexCoord;
			Normal = ovc.Normal;
			Vertex = ovc.Vertex;
		}

		public object Clone()
		{
			ObjVertexClass result = new ObjVertexClass();
			result.AssignData(this, AssignDataType.DEEP_CLONE);
			return result;
		}
	}

	/// <summary>
	/// Triangle as three indices into a vertex list, in the same corner order as the source face.
	/// </summary>
	[XSerializable()]
	public class ObjTriangleClass : IXmlSerializable, ICloneable
	{
		public int Index0;
		public int Index1;
		public int Index2;

		public ObjTriangleClass()
		{
		}

		public ObjTriangleClass(int index0, int index1, int index2)
		{
			Index0 = index0; Index1 = index1; Index2 = index2;
		}

		#region IXmlSerializable
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(System.Xml.XmlReader reader)
		{
			XmlExtendedReader r = reader as XmlExtendedReader;

			Index0 = r.ReadInt("Index0");
			Index1 = r.ReadInt("Index1");
			Index2 = r.ReadInt("Index2");
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			XmlExtendedWriter w = writer as XmlExtendedWriter;

			w.WriteValue("Index0", Index0);
			w.WriteValue("Index1", Index1);
			w.WriteValue("Index2", Index2);
		}
		#endregion

		/// <summary>
		/// Three Int32 values, 12 bytes, in the same order WriteBinary uses.
		/// </summary>
		public virtual void ReadBinary(BinaryReader br)
		{
			Index0 = br.ReadInt32();
			Index1 = br.ReadInt32();
			Index2 = br.ReadInt32();
		}

		public virtual void WriteBinary(BinaryWriter bw)
		{
			bw.Write(Index0);
			bw.Write(Index1);
			bw.Write(Index2);
		}

		public void AssignData(object anObj, AssignDataType assignType)
		{
			ObjTriangleClass ovc = anObj as ObjTriangleClass;
			if (ovc == null) throw new ArgumentException("Attempted AssignData from non ObjTriangleClass object");

			Index0 = ovc.Index0;
			Index1 = ovc.Index1;
			Index2 = ovc.Index2;
		}

		public object Clone()
		{
			ObjTriangleClass result = new ObjTriangleClass();
			result.AssignData(this, AssignDataType.DEEP_CLONE);
			return result;
		}
	}

	/// <summary>
	/// Wraps a list of triangle objects so the whole list serializes under one XML element named
	/// List.
	/// </summary>
	[XSerializable()]
	public class ObjTriangleClassList : IXmlSerializable, ICloneable
	{
		public List<ObjTriangleClass> _List = new List<ObjTriangleClass>();

		public ObjTriangleClassList()
		{
		}

		/// <summary>
		/// One ObjTriangleClass per struct, in array order.
		/// </summary>
		public ObjTriangleClassList(ObjTriangle[] tri)
		{
			_List.Clear();
			foreach (ObjTriangle t in tri)
			{
				_List.Add(new ObjTriangleClass(t.Index0, t.Index1, t.Index2));
			}
		}

		#region IXmlSerializable
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(System.Xml.XmlReader reader)
		{
			XmlExtendedReader r = reader as XmlExtendedReader;

			r.ReadList("List", _List);
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			XmlExtendedWriter w = writer as XmlExtendedWriter;

			w.WriteList("List", _List);
		}
		#endregion

		/// <summary>
		/// Assigns a new list to _List instead of filling the current one, so other code still
		/// holding the old list does not see the change.
		/// </summary>
		public void AssignData(object anObj, AssignDataType assignType)
		{
			ObjTriangleClassList ovc = anObj as ObjTriangleClassList;
			if (ovc == null) throw new ArgumentException("Attempted AssignData from non ObjTriangleClassList object");

			_List = AdapaUtils.DeepCloneList<ObjTriangleClass>(ovc._List);
		}

		public object Clone()
		{
			ObjTriangleClassList result = new ObjTriangleClassList();
			result.AssignData(this, AssignDataType.DEEP_CLONE);
			return result;
		}
	}
	/// <summary>
	/// Quad as four indices into a vertex list; ReadBinary and WriteBinary use 16 bytes in
	/// Index0..Index3 order.
	/// </summary>
	[XSerializable()]
	public class ObjQuadClass : IXmlSerializable, ICloneable
	{
		public int Index0;
		public int Index1;
		public int Index2;
		public int Index3;

		public ObjQuadClass()
		{
		}

		public ObjQuadClass(int index0, int index1, int index2, int index3)
		{
			Index0 = index0; Index1 = index1; Index2 = index2; Index3 = index3;
		}

		#region IXmlSerializable
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(System.Xml.XmlReader reader)
		{
			XmlExtendedReader r = reader as XmlExtendedReader;

			Index0 = r.ReadInt("Index0");
			Index1 = r.ReadInt("Index1");
			Index2 = r.ReadInt("Index2");
			Index3 = r.ReadInt("Index3");
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			XmlExtendedWriter w = writer as XmlExtendedWriter;

			w.WriteValue("Index0", Index0);
			w.WriteValue("Index1", Index1);
			w.WriteValue("Index2", Index2);
			w.WriteValue("Index3", Index3);
		}
		#endregion

		public virtual void ReadBinary(BinaryReader br)
		{
			Index0 = br.ReadInt32();
			Index1 = br.ReadInt32();
			Index2 = br.ReadInt32();
			Index3 = br.ReadInt32();
		}

		public virtual void WriteBinary(BinaryWriter bw)
		{
			bw.Write(Index0);
			bw.Write(Index1);
			bw.Write(Index2);
			bw.Write(Index3);
		}

		public void AssignData(object anObj, AssignDataType assignType)
		{
			ObjQuadClass ovc = anObj as ObjQuadClass;
			if (ovc == null) throw new ArgumentException("Attempted AssignData from non ObjQuadClass object");

			Index0 = ovc.Index0;
			Index1 = ovc.Index1;
			Index2 = ovc.Index2;
			Index3 = ovc.Index3;
		}

		public object Clone()
		{
			ObjQuadClass result = new ObjQuadClass();
			result.AssignData(this, AssignDataType.DEEP_CLONE);
			return result;
		}
	}

	/// <summary>
	/// Triangle given by three vertex indices and the indices of its three edges; the
	/// three-argument constructor sets every edge to -1, meaning not yet known.
	/// </summary>
	[XSerializable()]
	public class EVMeshTriRef : ICloneable, IXmlSerializable
	{
		public int[] _Vertices = new int[3];
		public int[] _Edges = new int[3];

		public EVMeshTriRef()
		{
		}

		public EVMeshTriRef(int v1, int v2, int v3)
		{
			_Vertices[0] = v1;
			_Vertices[1] = v2;
			_Vertices[2] = v3;

			_Edges[0] = -1;
			_Edges[1] = -1;
			_Edges[2] = -1;
		}

		public EVMeshTriRef(int v1, int v2, int v3, int e1, int e2, int e3)
		{
			_Vertices[0] = v1;
			_Vertices[1] = v2;
			_Vertices[2] = v3;

			_Edges[0] = e1;
			_Edges[1] = e2;
			_Edges[2] = e3;
		}

		/// <summary>
		/// Returns the slot holding the edge, checking only slots 0 and 1; anything else gives 2.
		/// With edges {5, 8, 9}, edge 8 gives 1, while edge 9 and edge 42 both give 2, so callers
		/// must pass an edge this triangle holds.
		/// </summary>
		public int IndexOfEdge(int edge)
		{
			if (_Edges[0] == edge) return 0;
			if (_Edges[1] == edge) return 1;
			return 2;
		}

		/// <summary>
		/// Copies element by element into this instance's own arrays, so the copy never shares an
		/// array with the source; the loops use this instance's lengths, so the source arrays must
		/// be at least that long.
		/// </summary>
		public void AssignData(object anObj, AssignDataType assignType)
		{
			EVMeshTriRef tri = anObj as EVMeshTriRef;
			if (tri == null) throw new ArgumentException("Attempted AssignData from non TriRef object");

			for (int i = 0; i < _Vertices.Length; i++)
			{
				_Vertices[i] = tri._Vertices[i];
			}
			for (int i = 0; i < _Edges.Length; i++)
			{
				_Edges[i] = tri._Edges[i];
			}
		}

		public object Clone()
		{
			EVMeshTriRef result = new EVMeshTriRef();
			result.AssignData(this, AssignDataType.DEEP_CLONE);
			return result;
		}

		#region IXmlSerializable
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// The arrays are passed by ref so the reader can replace them with arrays of whatever
		/// length the XML holds.
		/// </summary>
		public void ReadXml(System.Xml.XmlReader reader)
		{
			XmlExtendedReader r = reader as XmlExtendedReader;
			r.ReadArray("Vertices", ref _Vertices);
			r.ReadArray("Edges", ref _Edges);
		}

		public void WriteXml(System.Xml.XmlWriter writer)
		{
			XmlExtendedWriter w = writer as XmlExtendedWriter;
			w.WriteArray("Vertices", _Vertices);
			w.WriteArray("Edges", _Edges);
		}
		#endregion
	}

}
