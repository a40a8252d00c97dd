/*
 * Render draws the mesh for all three GL passes, and only the display pass binds textures. It
 * walks the triangles in runs cut at TextureOffsets and binds one texture per run, then draws all
 * quads untextured. Texture names are uploaded on the first textured Render, cached in _Textures,
 * reused while the image count is unchanged, and deleted in FreeGlResources. ShowSelection reruns
 * the same geometry as a polygon-offset wireframe over the filled faces.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Galmevo.Utils;
using Galmevo.EVLibrary.Classes;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary.ViewObjects
{
    /// <summary>
    /// View object of an imported OBJ mesh (EVObjectMeshClass): its triangles and quads drawn in
    /// immediate mode, each vertex turned by the entity's ManualAngle about Z and moved by its
    /// ManualTranslate. Triangles with a texture image are drawn textured; the rest take the layer
    /// colour.
    /// </summary>
    public class EVMeshViewObject : EVBaseViewObject, IViewObject
    {
        /// <summary>
        /// Entity is given a mesh in the constructor, so this cast holds unless Entity is
        /// reassigned.
        /// </summary>
        private EVObjectMeshClass _MeshEntity => (EVObjectMeshClass)Entity;
        /// <summary>
        /// One GL texture name per TextureImages entry, indexed by run number, with 0 where the
        /// image was null. It is null before the first textured Render and after FreeGlResources.
        /// </summary>
        private int[] _Textures;

        public EVMeshViewObject(EVObjectMeshClass mesh, IDataView viewer)
        {
            Entity = mesh;
            Viewer = viewer;
        }

        public override void DrawForPicking()
        {
            if (_MeshEntity.Layer.Frozen)
                return;
            glControl.AddSelectName(this, null);
            // Picking passes false, so it draws plain geometry and never uploads textures.
            Render(false);
        }

        public override void Draw(Set<ViewObjectMode> mode)
        {
            GL.Color3(glControl.GetColor(_MeshEntity.Layer.LayerColor));
            GL.LineWidth(1.0f);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
            Render(true);
            // The outline is drawn after the faces so that it lies over them.
            if (_MeshEntity.Selected)
                ShowSelection();
        }

        /// <summary>
        /// The selected mesh is outlined as a wireframe on top of its faces.
        /// </summary>
        public override void ShowSelection()
        {
            GL.Color3(glControl.GetColor(_MeshEntity.Layer.LayerColor));
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Enable(EnableCap.PolygonOffsetLine);
            // Negative factor and units pull the wireframe lines toward the viewer. Without this,
            // edges at the same depth as the filled faces would flicker or be hidden.
            GL.PolygonOffset(-1.0f, -1.0f);
            Render(false);
            GL.Disable(EnableCap.PolygonOffsetLine);
            // Fill mode is restored; otherwise every later polygon would draw as lines.
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
        }

        /// <summary>
        /// World position of a mesh corner: turned by ManualAngle about the mesh origin and moved
        /// by ManualTranslate.
        /// </summary>
        private T3DVector WorldVertex(Vector3 v)
        {
            double a = _MeshEntity.ManualAngle;
            // Math.Cos and Math.Sin take radians. Example: ManualAngle π/2, v (1,0,5),
            // ManualTranslate (10,0,0) gives ca 0, sa 1, and the result (10,1,5). Z is only
            // translated.
            double ca = Math.Cos(a), sa = Math.Sin(a);
            T3DVector t = _MeshEntity.ManualTranslate;
            return new T3DVector(v.X * ca - v.Y * sa + t.X, v.X * sa + v.Y * ca + t.Y, v.Z + t.Z);
        }

        private void Corner(ObjVertex v, bool textured)
        {
            if (textured)
                GL.TexCoord2(v.TexCoord.X, _MeshEntity.InvertImages ? 1.0f - v.TexCoord.Y : v.TexCoord.Y);
            GL.Normal3(v.Normal);
            GL.Vertex3(glControl.WorldToVector3(WorldVertex(v.Vertex)));
        }

        private void Render(bool useTextures)
        {
            EVObjectMesh mesh = _MeshEntity.ObjectMesh;
            if (mesh == null)
                return;
            ObjVertex[] vertices = mesh.Vertices;
            if (useTextures)
                PrepareTextures(mesh);

            // Triangles are drawn in runs that share one texture: run i starts at
            // TextureOffsets[i]; triangles before the first run have none.
            int run = -1;
            int tri = 0;
            while (tri < mesh.Triangles.Length)
            {
                // Example: 10 triangles and TextureOffsets [3,7]. Run -1 draws triangles 0–2
                // untextured, run 0 draws 3–6 with texture 0, and run 1 draws 7–9 with texture 1,
                // ending at Triangles.Length. Max keeps end from moving back before tri, and Min
                // clamps it to the triangle count.
                int nextStart = run + 1 < mesh.TextureOffsets.Count ? mesh.TextureOffsets[run + 1] : mesh.Triangles.Length;
                int end = Math.Min(Math.Max(nextStart, tri), mesh.Triangles.Length);
                // Run -1, a render without textures, and a null image (name 0) all draw the run
                // untextured.
                bool textured = useTextures && run >= 0 && _Textures != null && _Textures[run] > 0;
                if (textured)
                {
                    GL.Enable(EnableCap.Texture2D);
                    GL.BindTexture(TextureTarget.Texture2D, _Textures[run]);
                }
                GL.Begin(PrimitiveType.Triangles);
                for (; tri < end; tri++)
                {
                    ObjTriangle t = mesh.Triangles[tri];
                    Corner(vertices[t.Index0], textured);
                    Corner(vertices[t.Index1], textured);
                    Corner(vertices[t.Index2], textured);
                }
                GL.End();
                if (textured)
                    GL.Disable(EnableCap.Texture2D);
                run++;
            }

            // Quads are always untextured, even in the display pass.
            GL.Begin(PrimitiveType.Quads);
            foreach (ObjQuad q in mesh.Quads)
            {
                Corner(vertices[q.Index0], false);
                Corner(vertices[q.Index1], false);
                Corner(vertices[q.Index2], false);
                Corner(vertices[q.Index3], false);
            }
            GL.End();
        }

        /// <summary>
        /// Uploads each texture image once; a missing image gets no texture (0).
        /// </summary>
        private void PrepareTextures(EVObjectMesh mesh)
        {
            // The cache check compares only the image count; a list with the same count keeps its
            // existing textures.
            if (_Textures != null && _Textures.Length == mesh.TextureImages.Count)
                return;
            _Textures = new int[mesh.TextureImages.Count];
            for (int i = 0; i < _Textures.Length; i++)
            {
                Bitmap image = mesh.TextureImages[i];
                if (image == null)
                    continue;
                _Textures[i] = GL.GenTexture();
                GL.BindTexture(TextureTarget.Texture2D, _Textures[i]);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
                // Decal mode blends by texel alpha: opaque texels replace the current colour, and
                // transparent ones show the layer colour.
                GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, (int)TextureEnvMode.Decal);
                // GDI+ lays out 32bpp ARGB pixels in memory as B,G,R,A bytes, which is why the
                // upload uses the Bgra format.
                BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
                    ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, image.Width, image.Height, 0,
                    OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);
                // TexImage2D copies the pixels into GL, so the bitmap can be unlocked immediately
                // afterwards.
                image.UnlockBits(data);
            }
        }

        public override void FreeGlResources()
        {
            base.FreeGlResources();
            if (_Textures == null)
                return;
            foreach (int texture in _Textures)
            {
                // Each delete is guarded on its own, so one failing delete does not stop the rest.
                try
                {
                    if (texture > 0)
                        GL.DeleteTexture(texture);
                }
                catch
                {
                }
            }
            // Reset to null so the next textured Render uploads the textures again.
            _Textures = null;
        }
    }
}
