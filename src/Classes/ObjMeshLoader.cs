/*
 * Reads a Wavefront OBJ text file line by line into an EVObjectMesh. Positions, texture
 * coordinates and normals are gathered into static lists. Each face corner's index triple is
 * looked up in a dictionary, so repeated combinations reuse one output vertex, and faces with
 * three or four corners become triangles or quads over those vertex indices. An mtllib line reads
 * a material file that maps material names to texture file names; a usemtl line loads that texture
 * as a bitmap and records the triangle count at which it starts. All working state sits in static
 * fields that each load resets, so two loads running at once would overwrite each other.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Drawing;                           // For Bitmaps.
using System.Windows.Forms;                     // App.DoEvents()

using OpenTK;

using Galmevo.WinForms;

namespace Galmevo.EVLibrary.Classes
{
	public class EVObjectMeshLoader
	{
		/// <summary>
		/// Only the space character separates tokens; tab-separated lines are not split.
		/// </summary>
		static readonly char[] splitCharacters = new char[] { ' ' };
		/// <summary>
		/// Splits a face corner such as 3/2/5 into position, texture and normal indices.
		/// </summary>
		static readonly char[] faceParameterSplitter = new char[] { '/' };

		/// <summary>
		/// Positions in file order, already scaled and offset; face indices point into this list.
		/// </summary>
		static List<Vector3>				vertices;
		static List<Vector3>				normals;
		static List<Vector2>				texCoords;
		/// <summary>
		/// Maps each distinct index triple to its position in objVertices; this lookup is what
		/// deduplicates corners shared between faces.
		/// </summary>
		static HugeDictionary<ObjVertexHash, int>	objVerticesIndexDictionary;
		static HugeList<ObjVertex>			objVertices;
		static HugeList<ObjTriangle>		objTriangles;
		static HugeList<ObjQuad>			objQuads;
		/// <summary>
		/// Material name to texture file name, exactly as written in the material file.
		/// </summary>
		static Dictionary<string, string>		_MaterialLibraries;

		/// <summary>
		/// Directory of the OBJ file; material and texture names are resolved against it. Only the
		/// public Load sets it, and nothing resets it between loads.
		/// </summary>
		static string						_FilePath = "";

		/// <summary>Load Wavefront .OBJ File</summary>
		///
		/// <param name="fileName">Full Path to OBJ File</param>
		/// <param name="allowOffset">TRUE to trim off X,Y,Z Offset to all vertexes.</param>
		///
		/// <returns>EVObjectMesh or NULL if load failed (check 'error')</returns>
		public static EVObjectMesh Load(string fileName, bool allowOffset, out string error)
		{
			// Any exception, including a malformed number, is logged and reported as a null mesh
			// plus the message in error.
			try {
				using (StreamReader file = new StreamReader(fileName))
				{
					// Set before parsing so that mtllib and usemtl lines can find files next to
					// the OBJ file.
					_FilePath = Path.GetDirectoryName(fileName);
					EVObjectMesh result = Load(file, allowOffset);
					file.Close();
					error = "";
					return result;
				}
			} catch ( Exception exc )
			{
				error = exc.Message;
				AppUtils.LogError("EVObjectLoader", exc);
				return null;
			}
		}

		/// <summary>Load Wavefront .OBJ File</summary>
		///
		/// <param name="textReader">TextReader of the OBJ File to Load</param>
		/// <param name="allowOffset">TRUE to trim off X,Y,Z Offset to all vertexes.</param>
		///
		/// <returns>EVObjectMesh</returns>
		private static EVObjectMesh Load(TextReader textReader, bool allowOffset)
		{
			// Fresh collections for every load, so no data carries over from the previous file.
			vertices = new List<Vector3>();
			normals = new List<Vector3>();
			texCoords = new List<Vector2>();
			objVerticesIndexDictionary = new HugeDictionary<ObjVertexHash, int>();
			objVertices = new HugeList<ObjVertex>();
			objTriangles = new HugeList<ObjTriangle>();
			objQuads = new HugeList<ObjQuad>();

			_MaterialLibraries = new Dictionary<string, string>();

			// Stays null until the first v line is read with allowOffset set.
			T3DVector offset = null;
			EVObjectMesh result = new EVObjectMesh();
			// A comment line such as "# Unit: ft" switches to feet, and only v lines after it are
			// converted.
			bool unitsAreMetres = true;

			// Lets the UI process pending messages once, at the first face line.
			bool repaint = true;
			string line;
			// Number of triangles read so far; quads do not advance it, so recorded texture
			// offsets count triangles only.
			int triangleOffset = 0;
			while ((line = textReader.ReadLine()) != null)
			{
				string[] splitLine = line.Split(splitCharacters, StringSplitOptions.RemoveEmptyEntries);
				if (splitLine.Length == 0) continue;
				switch (splitLine[0])
				{
					// Matches only when # stands alone as a token, so "#comment" without a space
					// is skipped by falling through the switch.
					case "#":
						// Check the comment to determine whether the vertices are in FEET, or METRES.
						if (splitLine.Length > 2 && splitLine[1] == "Unit:" && splitLine[2] == "ft") unitsAreMetres = false;
						break;
					case "mtllib":
						// We locate all materials first in a dictionary
						string[] materials = line.Split(splitCharacters, 2);
						if (materials.Length > 1)
							LoadMaterials(materials[1].Replace("\"", ""));
						break;
					case "usemtl":
						string[] materialNames = line.Split(splitCharacters, 2);
						if (materialNames.Length > 1)
						{
							// SelectMaterial may return null; the null is still added so that
							// TextureImages and TextureOffsets keep the same length and pair up by
							// index.
							result.TextureImages.Add(SelectMaterial(materialNames[1]));
							result.TextureOffsets.Add(triangleOffset);
						}
						Application.DoEvents();
						break;
					case "v":
						// Subtracts in double before narrowing to float, keeping precision for
						// large coordinates. Example: first vertex (100, 200, 5) becomes (0, 0,
						// 0), and the next vertex (101, 200, 5) becomes (1, 0, 0), or (0.3048, 0,
						// 0) in feet.
						if (allowOffset)	// Apply offset to X,Y,Z
						{
							double x = double.Parse(splitLine[1], System.Globalization.CultureInfo.InvariantCulture);
							double y = double.Parse(splitLine[2], System.Globalization.CultureInfo.InvariantCulture);
							double z = double.Parse(splitLine[3], System.Globalization.CultureInfo.InvariantCulture);

							// Initialise the offset to the first vertex
							if (offset == null) offset = new T3DVector(x, y, z);

							if (unitsAreMetres)
								vertices.Add(new Vector3((float)(x - offset.X), (float)(y - offset.Y), (float)(z - offset.Z)));
							else
								vertices.Add(new Vector3((float)(x - offset.X)*0.3048f,
														(float)(y - offset.Y)*0.3048f,
														(float)(z - offset.Z)*0.3048f));
						}
						else	// No Offset applied.  Straight import.
						{
							float x = float.Parse(splitLine[1], System.Globalization.CultureInfo.InvariantCulture);
							float y = float.Parse(splitLine[2], System.Globalization.CultureInfo.InvariantCulture);
							float z = float.Parse(splitLine[3], System.Globalization.CultureInfo.InvariantCulture);

							if (unitsAreMetres)
								vertices.Add(new Vector3(x, y, z));
							else
								vertices.Add(new Vector3(x*0.3048f, y*0.3048f, z*0.3048f));
						}
						break;
					// Only u and v are read; a third texture coordinate is ignored.
					case "vt":
						float s = float.Parse(splitLine[1], System.Globalization.CultureInfo.InvariantCulture);
						float t = float.Parse(splitLine[2], System.Globalization.CultureInfo.InvariantCulture);
						texCoords.Add(new Vector2(s, t));
						break;
					case "vn":
						float nx = float.Parse(splitLine[1], System.Globalization.CultureInfo.InvariantCulture);
						float ny = float.Parse(splitLine[2], System.Globalization.CultureInfo.InvariantCulture);
						float nz = float.Parse(splitLine[3], System.Globalization.CultureInfo.InvariantCulture);
						normals.Add(new Vector3(nx, ny, nz));
						break;
					case "f":
						if (repaint)
						{
							Application.DoEvents();
							repaint = false;
						}

						// The count includes the f token itself, so 4 means a triangle and 5 a
						// quad; faces with fewer or more corners are skipped.
						int numVertices = splitLine.Length;
						switch (numVertices)
						{
							case 4:
								var triangle = new ObjTriangle
								{
									Index0 = ParseFaceParameter(splitLine[1]),
									Index1 = ParseFaceParameter(splitLine[2]),
									Index2 = ParseFaceParameter(splitLine[3])
								};
								objTriangles.Add(triangle);
								triangleOffset++;
								break;
							case 5:
								var quad = new ObjQuad
								{
									Index0 = ParseFaceParameter(splitLine[1]),
									Index1 = ParseFaceParameter(splitLine[2]),
									Index2 = ParseFaceParameter(splitLine[3]),
									Index3 = ParseFaceParameter(splitLine[4])
								};
								objQuads.Add(quad);
								break;
						}
						break;
				}
			}

			// Vertices are the deduplicated corner vertices, not the raw position list.
			result.Vertices = objVertices.ToArray();
			result.Triangles = objTriangles.ToArray();
			result.Quads = objQuads.ToArray();

			if (allowOffset && offset != null)
				result.Origin = offset;

			// Free all resources
			objVerticesIndexDictionary = null;
			vertices = null;
			normals = null;
			texCoords = null;
			objVertices = null;
			objTriangles = null;
			objQuads = null;

			return result;
		}

		/// <summary>
		/// OBJ indices start at 1, and negative indices count back from the end of the list read so
		/// far. With 10 positions, "3" becomes 2 and "-1" becomes 9. In "3//5" the empty texture
		/// part keeps -1, and in "3/2" the normal stays -1. An index not yet read fails later when
		/// it is looked up.
		/// </summary>
		private static int ParseFaceParameter(string faceParameter)
		{
			int vertexIndex = -1;
			int texCoordIndex = -1;
			int normalIndex = -1;

			string[] splitFaceParameter = faceParameter.Split(faceParameterSplitter);
			vertexIndex = int.Parse(splitFaceParameter[0]);
			if (vertexIndex < 0)
				vertexIndex = vertices.Count + vertexIndex;
			else
				vertexIndex--;

			if (splitFaceParameter.Length > 1 && splitFaceParameter[1] != "")
			{
				texCoordIndex = int.Parse(splitFaceParameter[1]);
				if (texCoordIndex < 0)
					texCoordIndex = texCoords.Count + texCoordIndex;
				else
					texCoordIndex--;
			}

			if (splitFaceParameter.Length > 2)
			{
				normalIndex = int.Parse(splitFaceParameter[2]);
				if (normalIndex < 0)
					normalIndex = normals.Count + normalIndex;
				else
					normalIndex--;
			}

			var newObjVertex = new ObjVertexHash
			{
				VertexIndex = vertexIndex,
				TexCoordIndex = texCoordIndex,
				NormalIndex = normalIndex
			};
			return FindOrAddObjVertex(newObjVertex);
		}

		/// <summary>
		/// Example: two faces both using corner 1/1/1 get the same output index, because the second
		/// lookup finds the first entry. A missing texture coordinate or normal becomes a zero
		/// vector.
		/// </summary>
		private static int FindOrAddObjVertex(ObjVertexHash newObjVertex)
		{
			int index;
			if (objVerticesIndexDictionary.TryGetValue(newObjVertex, out index)) return index;

			ObjVertex vertex = new ObjVertex
			{
				Vertex = vertices[newObjVertex.VertexIndex],
				TexCoord = (newObjVertex.TexCoordIndex != -1) ? texCoords[newObjVertex.TexCoordIndex] : new Vector2(),
				Normal = (newObjVertex.NormalIndex != -1) ? normals[newObjVertex.NormalIndex] : new Vector3()
			};
			objVertices.Add(vertex);
			// The stored index is the new vertex's position, which is Count - 1 after the Add.
			objVerticesIndexDictionary.Add(newObjVertex, objVertices.Count - 1);
			return objVertices.Count - 1;
		}

		/// <summary>
		/// A missing or out-of-directory file is silently ignored. After each newmtl, only the
		/// first map_Ka or map_Kd line is recorded, because key is cleared. A repeated material
		/// name makes Dictionary.Add throw; the catch logs it, and the rest of the file is not
		/// read.
		/// </summary>
		private static void LoadMaterials(String name)
		{
			name = ResolveInFilePath(name);
			if (name == null || !File.Exists(name)) return;

			string key = "";

			try
			{
				using (StreamReader materialFile = new StreamReader(name))
				{
					TextReader textReader = materialFile;
					string line;
					while ((line = textReader.ReadLine()) != null)
					{
						// Clean line up by removing duplicate spaces
						line = line.Trim(splitCharacters);
						// Collapses double spaces in a single pass, so runs of three or more
						// spaces are not fully reduced.
						line = line.Replace("  ", " "); 

						// splitting line based on space and double quotes
						string[] splitLine = null;
						// Quoted values are split on the quotes: map_Kd "my tex.png" gives map_Kd
						// followed by space, then my tex.png, and the trim below removes that
						// space.
						if (line.IndexOf('"') != -1)
						{
							int idxFirst = line.IndexOf('"');
							int idxSecond = line.IndexOf('"', idxFirst + 1);
							if (idxSecond != -1)
							{
								splitLine = line.Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
								if (splitLine.Length > 0)
								{
									splitLine[0] = splitLine[0].Trim(); // removing the space at the beginning for splitLine[0]
								}
							}
						}

						if (splitLine == null)
						{
							// Without quotes, the line splits at the first space and the rest is
							// kept as one value.
							splitLine = line.Split(splitCharacters, 2);
						}

						if (splitLine[0] == "newmtl" && splitLine.Length > 1)
						{
							key = splitLine[1];
						}

						if (splitLine[0] == "map_Ka" && splitLine.Length > 1 && key != "")
						{
							_MaterialLibraries.Add(key, splitLine[1]);
							key = "";
						}

						if (splitLine[0] == "map_Kd" && splitLine.Length > 1 && key != "")
						{
							_MaterialLibraries.Add(key, splitLine[1]);
							key = "";
						}

					}
					materialFile.Close();
				}
			}
			catch (Exception exc)
			{
				AppUtils.LogDebug("Failed to load materials: " + exc.Message);
			}

		}

		/// <summary>
		/// Returns the full path only if it lies inside the OBJ directory, otherwise null. With
		/// base C:\models, "tex\a.png" gives C:\models\tex\a.png, and "..\a.png" gives C:\a.png,
		/// which is rejected. The trailing separator on the prefix stops C:\models2 from matching,
		/// and the comparison ignores case.
		/// </summary>
		private static string ResolveInFilePath(string name)
		{
			string basePath = Path.GetFullPath(string.IsNullOrEmpty(_FilePath) ? "." : _FilePath);
			string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
			string prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
			if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
			return fullPath;
		}

		/// <summary>
		/// Returns null for an unknown material, an empty texture name, an unset _FilePath, a file
		/// that is missing or outside the directory, or an image that cannot be scaled down enough.
		/// </summary>
		private static Bitmap SelectMaterial(string materialName)
		{
			if (!_MaterialLibraries.ContainsKey(materialName))
			{
				AppUtils.LogDebug("Failed to select material: " + materialName);
				return null;
			}
			if (_FilePath == "" || _MaterialLibraries[materialName] == "") { 				
				AppUtils.LogDebug("Material Library empty for " + materialName);
				return null;
			}

			string fileName = ResolveInFilePath(_MaterialLibraries[materialName]);
			if (fileName == null || !File.Exists(fileName)) return null;

			Bitmap bitmap = null;
			int width;
			int height;
			// Sizes are capped at the maximum texture size. Without non-power-of-two support they
			// are first rounded up, so with a cap of 256 a 300x200 image becomes 512x256 and then
			// 256x256.
			int maxSize = EVOpenGLControl.GetMaxTextureSize();
			using (Bitmap original = new Bitmap(fileName))
			{
				// NPOT Textures
				if (EVOpenGLControl.GetSupportsNonPowerOfTwo())
				{
					width = Math.Min(maxSize, original.Width);
					height = Math.Min(maxSize, original.Height);
				}
				else
				{
					width = Math.Min(maxSize, MathHelper.NextPowerOfTwo(original.Width));
					height = Math.Min(maxSize, MathHelper.NextPowerOfTwo(original.Height));
				}
				bool reset;
				// On OutOfMemoryException both sides are halved and the resize is retried.
				// Retrying stops once the halved width is 128 or less, and that size is not tried:
				// starting at 1024, the sizes tried are 1024, 512 and 256, and then the method
				// returns null.
				do
				{
					reset = false;
					try
					{
						bitmap = new Bitmap(original, width, height);
					}
					catch (OutOfMemoryException)
					{
						reset = true;
						width /= 2;
						height /= 2;
						if (bitmap != null) bitmap.Dispose();
						AppUtils.LogDebug(string.Format("Failed to create image {0:d}x{1:d}", width, height));
					}
				} while (reset && width > 128);

				if (reset) return null;
			}
			// The original bitmap is disposed by the using block, and the caller owns the resized
			// bitmap that is returned.
			return bitmap;
		}
	}

	/// <summary>
	/// Dictionary key for a face corner. Class instances compare by reference by default, so these
	/// overrides are what make equal index triples map to one vertex.
	/// </summary>
	public class ObjVertexHash
	{
		public int VertexIndex;
		public int TexCoordIndex;
		public int NormalIndex;

		public override bool Equals(object obj)
		{
			ObjVertexHash other = obj as ObjVertexHash;
			if (other == null) return false;
			return VertexIndex == other.VertexIndex &&
				TexCoordIndex == other.TexCoordIndex &&
				NormalIndex == other.NormalIndex;
		}

		/// <summary>
		/// Combines the three indices with 17 and 23; overflow wraps, because C# arithmetic is
		/// unchecked by default. Example: (0, -1, -1) gives 391, then 8992, then 206815.
		/// </summary>
		public override int GetHashCode()
		{
			int result = 17;
			result = result * 23 + VertexIndex.GetHashCode();
			result = result * 23 + TexCoordIndex.GetHashCode();
			result = result * 23 + NormalIndex.GetHashCode();
			return result;
		}
	}
}
