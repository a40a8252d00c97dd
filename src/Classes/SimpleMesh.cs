/*
 * Keeps a vertex list and index triples into it, built from the valid triangles of an EVDelaunay,
 * and draws them as a wireframe with OpenGL immediate-mode calls.
 */
using System.Collections.Generic;
using System.Linq;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary.Classes
{
	public class SimpleMesh
	{

		private class Facet
		{
			public int[] _Indices = new int[3];

			public Facet(int i1, int i2, int i3)
			{
				_Indices[0] = i1;
				_Indices[1] = i2;
				_Indices[2] = i3;
			}

			public Facet(BaseTriangle tri)
			{
				tri.GetAllV(out _Indices[0], out _Indices[1], out _Indices[2]);
			}

		}

		private readonly List<T3DVector> _Vertices = new List<T3DVector>();
		private readonly List<Facet> _Facets = new List<Facet>();

		public SimpleMesh()
		{
		}

		public SimpleMesh(EVDelaunay delaunay)
		{
			_Vertices.AddRange(delaunay.WorldPoints());
			// Only triangles whose IsValid() is true become facets, and their indices are used as
			// given, so they must refer to positions in the WorldPoints sequence added just above.
			_Facets.AddRange(delaunay.Triangles.Where(x=>x.IsValid()).Select(x => new Facet(x)));
		}

		public List<T3DVector> Vertices
		{
			get { return _Vertices; }
		}

		public void Render(EVOpenGLControl glControl, System.Drawing.Color color)
		{

			// Line mode makes the Triangles primitive below draw outlines rather than filled
			// faces; it is not reset afterwards, so later drawing inherits it.
			OpenTK.Graphics.OpenGL.GL.PolygonMode(OpenTK.Graphics.OpenGL.MaterialFace.FrontAndBack, OpenTK.Graphics.OpenGL.PolygonMode.Line);
			OpenTK.Graphics.OpenGL.GL.Color3(glControl.GetColor(color));

			GL.LineWidth(1f);
			GL.Begin(PrimitiveType.Triangles);

			foreach (Facet facet in _Facets)
			{
				GL.Vertex3(glControl.WorldToVector3(_Vertices[facet._Indices[0]]));
				GL.Vertex3(glControl.WorldToVector3(_Vertices[facet._Indices[1]]));
				GL.Vertex3(glControl.WorldToVector3(_Vertices[facet._Indices[2]]));
			}

			GL.End();
		}

	}
}
