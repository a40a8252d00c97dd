/*
 * Draws a connected triangle mesh in an OpenGL view as a lit surface, a wireframe or a textured
 * surface, chosen by the mesh's display mode, and supplies the geometry used for mouse picking.
 * Each geometry pass is compiled once into an OpenGL display list on first use, and later draws
 * replay that list. The lists and the texture are held as GL ids in fields, with -1 meaning not
 * yet created, and FreeGlResources releases them. When the mesh is selected, Draw adds a stippled
 * convex-hull overlay after the main pass.
 */
using Galmevo.Utils;
using Galmevo.EVLibrary.Classes;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Galmevo.EVLibrary.ViewObjects
{
   public class EVConnectedMeshViewObj : EVBaseViewObject, IViewObject
   {
      #region Class Globals
      /// <summary>
      /// Casts Entity on every access, so Entity must hold an EVConnectedMesh before any draw call.
      /// </summary>
      private EVConnectedMesh _Mesh => (EVConnectedMesh)Entity;
      /// <summary>
      /// Each GL id below uses -1 to mean it has not been created yet; the lazy builders and
      /// FreeGlResources both test for that value.
      /// </summary>
      private int _DisplayList = -1;
      private int _SelectDisplayList = -1;
      private int _TextureDisplayList = -1;
      private int _MeshTexture = -1;
      #endregion

      #region Constructors
      public EVConnectedMeshViewObj()
      {
      }
      public EVConnectedMeshViewObj(EVConnectedMesh mesh, IDataView viewer)
      {
         Entity = mesh;
         Viewer = viewer;
         // The texture is generated and uploaded only here, so it needs a current GL context and a
         // mesh already in Texture mode when the object is built.
         if(viewer is EVOpenGLControl && mesh.DisplayMode == EVConnectedMesh.MeshDisplayMode.Texture)
         {
            _MeshTexture = GL.GenTexture();
            InitialiseTexture();
         }
      }
      #endregion

      #region Drawing Methods
      public override void DrawForPicking()
      {
         // Meshes on a frozen layer emit nothing in the pick pass, so they cannot be selected.
         if(!_Mesh.Layer.Frozen)
         {
            // The select name is registered before the geometry so that any hit on these triangles
            // maps back to this view object.
            glControl.AddSelectName(this, null);
            if(_SelectDisplayList == -1)
               MakeSelectDisplayList();
            GL.CallList(_SelectDisplayList);
         }
      }
      public override void Draw(Set<ViewObjectMode> mode)
      {
         // The layer colour is set first; the wireframe and point paths draw in it, while the lit
         // path takes its colours from Light0 instead.
         GL.Color3(glControl.GetColor(_Mesh.Layer.LayerColor));
         GL.LineWidth(1.0f);
         glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
         switch(_Mesh.DisplayMode)
         {
            case EVConnectedMesh.MeshDisplayMode.Rendered:
               DrawLightedTriangles();
               break;
            case EVConnectedMesh.MeshDisplayMode.Triangles:
               DrawTriangles();
                  break;
            case EVConnectedMesh.MeshDisplayMode.Texture:
               // Without a texture function there are no UV coordinates to give, so Texture mode
               // falls back to the plain wireframe.
               if(_Mesh.GetTextureFunction != null)
               {
                  if(_TextureDisplayList == -1)
                     MakeTextureDisplayList();
                  GL.CallList(_TextureDisplayList);
               }
               else
                  DrawTriangles();
               break;
         }

         if(_Mesh.Selected)
            ShowSelection3D();
      }
      /// <summary>
      /// Intentionally empty: the selection overlay is drawn from Draw through ShowSelection3D so
      /// it shares the 3D depth state.
      /// </summary>
      public override void ShowSelection()
      {
         return;
      }
      private void ShowSelection3D()
      {
         GL.Color3(glControl.GetColor(_Mesh.Layer.LayerColor));
         GL.LineWidth(1.0f);
         // The dotted line style set here applies to the outline pass inside DrawBoundary and is
         // reset to solid afterwards.
         glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dotted);
         DrawBoundary();
         glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
      }
      public override void DrawStretchOutline(int gripIndex, T3DVector offset)
      {
      }
      public override void DrawDragOutline(T3DVector offset)
      {
      }
      #endregion

      #region Join Methods
      /// <summary>
      /// The mesh offers no grips, so joins are always refused.
      /// </summary>
      public override bool Join(                                // Join a grip of one entity to another
         int mouseX                                            // mouse pixel coordinate of grip end of entity
         , int mouseY                                            // mouse pixel coordinate of grip end of entity
         , int targetGrip                                        // target grip index
         , ref T3DVector coords                                  // current coords of grip in world
         ) => false;
      public override bool CanJoin(int grip) => false;
      #endregion

      #region Private Methods
      /// <summary>
      /// Builds the list used by both the lit and wireframe paths. A mesh with no triangles is
      /// drawn as a point cloud of its raw coordinates.
      /// </summary>
      private void MakeDisplayList()
      {
         _DisplayList = GL.GenLists(1);
         GL.NewList(_DisplayList, ListMode.Compile);

         if(_Mesh.TriCount == 0)
         {
            GL.Begin(PrimitiveType.Points);
            foreach(T3DVector coords in _Mesh.CoordsList)
               GL.Vertex3(glControl.WorldToVector3(coords));
            GL.End();
         }
         else
         {
            GL.Begin(PrimitiveType.Triangles);
            for(int i = 0; i < _Mesh.TriCount; i++)
            {
               T3DVector p, q, r;
               _Mesh.GetVertices(i, out p, out q, out r);
               // The face normal is (q-p)×(r-p), so it follows the triangle's winding. Two-sided
               // lighting in DrawLightedTriangles lights both faces either way.
               T3DVector normal = T3DVector.CrossProduct(q.Sub(p), r.Sub(p));
               normal.Normalize();
               GL.Normal3(normal.X, normal.Y, normal.Z);
               GL.Vertex3(glControl.WorldToVector3(p));
               GL.Vertex3(glControl.WorldToVector3(q));
               GL.Vertex3(glControl.WorldToVector3(r));
            }
            GL.End();
         }
         GL.EndList();
      }
      /// <summary>
      /// The compiled list captures the texture bind and texture coordinates, so _MeshTexture must
      /// already hold the image before the first call.
      /// </summary>
      private void MakeTextureDisplayList()
      {
         _TextureDisplayList = GL.GenLists(1);
         GL.NewList(_TextureDisplayList, ListMode.Compile);
         DrawTexture();
         GL.EndList();
      }
      /// <summary>
      /// Draws a red line from each face midpoint to the midpoint of every neighbouring face; an
      /// edge index of -1 means no face lies across that edge.
      /// </summary>
      private void DrawAdjacencyLines()
      {
         GL.Color3(Color.Red);
         GL.Begin(PrimitiveType.Lines);
         for(int i = 0; i < _Mesh.TriCount; i++)
         {
            T3DVector mp = _Mesh.GetFaceMidPoint(i);
            int[] adjacent = new int[3];
            _Mesh.GetEdges(i, out adjacent[0], out adjacent[1], out adjacent[2]);
            for(int j = 0; j < 3; j++)
            {
               int ai = adjacent[j];
               if(ai != -1)
               {
                  GL.Vertex3(glControl.WorldToVector3(mp));
                  GL.Vertex3(glControl.WorldToVector3(_Mesh.GetFaceMidPoint(ai)));
               }
            }
         }
         GL.End();
      }
      /// <summary>
      /// Same geometry as MakeDisplayList but without normals, since the pick pass only needs to
      /// know which object was hit.
      /// </summary>
      private void MakeSelectDisplayList()
      {
         _SelectDisplayList = GL.GenLists(1);
         GL.NewList(_SelectDisplayList, ListMode.Compile);
         if(_Mesh.TriCount == 0)
         {
            GL.Begin(PrimitiveType.Points);
            foreach(T3DVector coords in _Mesh.CoordsList)
               GL.Vertex3(glControl.WorldToVector3(coords));
            GL.End();
         }
         else
         {
            GL.Begin(PrimitiveType.Triangles);
            for(int i = 0; i < _Mesh.TriCount; i++)
            {
               T3DVector p, q, r;
               _Mesh.GetVertices(i, out p, out q, out r);
               GL.Vertex3(glControl.WorldToVector3(p));
               GL.Vertex3(glControl.WorldToVector3(q));
               GL.Vertex3(glControl.WorldToVector3(r));
            }
            GL.End();
         }
         GL.EndList();
      }
      private void DrawTriangles()
      {
         // Line polygon mode turns the filled triangles into a wireframe. Fill mode is restored
         // afterwards, and stipple is switched off so a pattern left on elsewhere does not carry
         // into later draws.
         GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
         if(_DisplayList == -1)
            MakeDisplayList();
         GL.CallList(_DisplayList);
         GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
         GL.Disable(EnableCap.PolygonStipple);
      }
      private void DrawTexture()
      {
         GL.Enable(EnableCap.Texture2D);
         GL.BindTexture(TextureTarget.Texture2D, _MeshTexture);
         GL.Begin(PrimitiveType.Triangles);
         for(int i = 0; i < _Mesh.TriCount; i++)
         {
            T3DVector p, q, r;
            _Mesh.GetVertices(i, out p, out q, out r);
            float u, v;
            // When the texture function returns false, no new coordinate is given, and the vertex
            // reuses the last texture coordinate set in GL state.
            if(_Mesh.GetTextureFunction(p, out u, out v))
               GL.TexCoord2(u, v);
            GL.Vertex3(glControl.WorldToVector3(p));
            if(_Mesh.GetTextureFunction(q, out u, out v))
               GL.TexCoord2(u, v);
            GL.Vertex3(glControl.WorldToVector3(q));
            if(_Mesh.GetTextureFunction(r, out u, out v))
               GL.TexCoord2(u, v);
            GL.Vertex3(glControl.WorldToVector3(r));
         }
         GL.End();
         GL.Disable(EnableCap.Texture2D);
      }

      /// <summary>
      /// Outlines the mesh boundary in thick red lines. The negative polygon offset pulls the lines
      /// toward the viewer so they win the depth test against coplanar faces.
      /// </summary>
      private void DrawMeshBoundary()
      {
         List<T3DVector> meshPoints = _Mesh.GetBoundary();
         GL.Color3(Color.Red);
         GL.LineWidth(3.0f);
         GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
         GL.Enable(EnableCap.PolygonOffsetLine);
         GL.PolygonOffset(-1.0f, -1.0f);
         GL.Begin(PrimitiveType.Polygon);
         foreach(T3DVector coords in meshPoints)
            GL.Vertex3(glControl.WorldToVector3(coords));
         GL.End();
         GL.Disable(EnableCap.PolygonOffsetLine);
         GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
         GL.LineWidth(1.0f);
      }
      private void DrawBoundary()
      {
         // The first pass fills the convex hull with a 25% stipple and pushes it back with a
         // positive offset, so the mesh surface at the same depth stays visible through it.
         GL.Enable(EnableCap.PolygonStipple);
         GL.PolygonStipple(OpenGLPolygonStipple.Stipple25);
         GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
         GL.Enable(EnableCap.PolygonOffsetFill);
         GL.PolygonOffset(1.0f, 1.0f);
         GL.Begin(PrimitiveType.Polygon);
         List<T3DVector> convexHull = _Mesh.GetConvexHull();
         foreach(T3DVector coords in convexHull)
            GL.Vertex3(glControl.WorldToVector3(coords));
         GL.End();
         GL.Disable(EnableCap.PolygonOffsetFill);
         GL.Disable(EnableCap.PolygonStipple);
         GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);

         // The second pass draws the hull outline pulled forward with a negative offset, so it
         // shows on top of the stippled fill and the mesh.
         GL.Enable(EnableCap.PolygonOffsetLine);
         GL.PolygonOffset(-1.0f, -1.0f);
         GL.Begin(PrimitiveType.Polygon);
         foreach(T3DVector coords in convexHull)
            GL.Vertex3(glControl.WorldToVector3(coords));
         GL.End();
         GL.Disable(EnableCap.PolygonOffsetLine);
         GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
      }
      #endregion

      #region Resource Methods
      public override void FreeGlResources()
      {
         base.FreeGlResources();
         // Each release sits in its own try so that one failure does not leave the other GL
         // objects undeleted.
         try
         {
            if(_DisplayList != -1)
               GL.DeleteLists(_DisplayList, 1);
         }
         catch
         {
         }
         try
         {
            if(_SelectDisplayList != -1)
               GL.DeleteLists(_SelectDisplayList, 1);
         }
         catch
         {
         }
         try
         {
            if(_TextureDisplayList != -1)
               GL.DeleteLists(_TextureDisplayList, 1);
         }
         catch
         {
         }
         try
         {
            if(_MeshTexture != -1)
               GL.DeleteTexture(_MeshTexture);
         }
         catch
         {
         }
      }
      #endregion

      #region Lighting
      private void DrawLightedTriangles()
      {
         // The light sits at the eye point, moved by the eye distance along both the up and right
         // directions. For example, with a distance of 10 it sits 10 units up and 10 units right
         // of the eye, so shading follows the camera.
         Vector3 eyeUpNorm = new Vector3(glControl.Viewport.EyeUpVector);
         eyeUpNorm.Normalize();
         // Right is EyeLine × EyeUpVector, normalised so that the eye distance alone sets how far
         // the light is moved along it.
         Vector3 eyeRightNorm = Vector3.Cross(glControl.Viewport.EyeLine, glControl.Viewport.EyeUpVector);
         eyeRightNorm.Normalize();
         Vector3 lightPos = Vector3.Add(Vector3.Add(new Vector3(glControl.Viewport.EyePoint)
            , Vector3.Multiply(eyeUpNorm, (float)glControl.Viewport.EyeDistance))
            , Vector3.Multiply(eyeRightNorm, (float)glControl.Viewport.EyeDistance));

         GL.Enable(EnableCap.Lighting);

         float[] model_ambient = { 0.2f, 0.2f, 0.2f, 1.0f };
         GL.LightModel(LightModelParameter.LightModelAmbient, model_ambient);
         GL.LightModel(LightModelParameter.LightModelLocalViewer, 0);
         // Two-sided lighting lights back faces with reversed normals, so triangles wound either
         // way still shade correctly.
         GL.LightModel(LightModelParameter.LightModelTwoSide, 1);

         GL.Enable(EnableCap.Light0);
         GL.Light(LightName.Light0, LightParameter.Position, new Vector4(lightPos));
         GL.Light(LightName.Light0, LightParameter.Diffuse, (Color4)_Mesh.Layer.LayerColor);
         GL.Light(LightName.Light0, LightParameter.Ambient, (Color4)_Mesh.Layer.LayerColor);

         // Opacity bands: below 20 the mesh is a wireframe with no stipple; 20 to under 80 is
         // filled with a stipple of 25%, 50% or 75% by 20-point step (opacity 50 gives Stipple50);
         // 80 and above is a solid fill.
         bool translucent = (_Mesh.Layer as BaseLayer).Opacity >= 20.0 && (_Mesh.Layer as BaseLayer).Opacity < 80.0;
         bool opaque= (_Mesh.Layer as BaseLayer).Opacity >= 20.0;
         if(opaque)
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
         else
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);

         if(translucent)
         {
            GL.Enable(EnableCap.PolygonStipple);
            if((_Mesh.Layer as BaseLayer).Opacity < 40.0)
               GL.PolygonStipple(OpenGLPolygonStipple.Stipple25);
            else if((_Mesh.Layer as BaseLayer).Opacity < 60.0)
               GL.PolygonStipple(OpenGLPolygonStipple.Stipple50);
            else if((_Mesh.Layer as BaseLayer).Opacity < 80.0)
               GL.PolygonStipple(OpenGLPolygonStipple.Stipple75);
         }

         if(_DisplayList == -1)
            MakeDisplayList();
         GL.CallList(_DisplayList);
         // The lighting, polygon mode and stipple are reset here so that later flat-coloured draws
         // are not lit or patterned.
         GL.Disable(EnableCap.Lighting);
         GL.Disable(EnableCap.Light0);
         GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
         if(translucent)
            GL.Disable(EnableCap.PolygonStipple);
      }
      private void InitialiseTexture()
      {
         // The texture must be bound before the parameter and upload calls, because those calls
         // act on whichever texture is currently bound.
         GL.BindTexture(TextureTarget.Texture2D, _MeshTexture);

         GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
         GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
         GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Clamp);
         GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Clamp);
         // In decal mode the texture colour is blended over the fragment colour by the texture's
         // alpha.
         GL.TexEnv(TextureEnvTarget.TextureEnv, TextureEnvParameter.TextureEnvMode, (int)TextureEnvMode.Decal);

         // A 32bpp ARGB bitmap is stored in memory in B,G,R,A byte order, which is why the upload
         // below uses the Bgra format.
         BitmapData data = _Mesh.TextureImage.LockBits(new Rectangle(0, 0, _Mesh.TextureImage.Width, _Mesh.TextureImage.Height),
             ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

         GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba, _Mesh.TextureImage.Width, _Mesh.TextureImage.Height, 0,
             OpenTK.Graphics.OpenGL.PixelFormat.Bgra, PixelType.UnsignedByte, data.Scan0);

         // TexImage2D copies the pixels during the call, so the bitmap can be unlocked straight
         // after the upload.
         _Mesh.TextureImage.UnlockBits(data);
      }
      #endregion
   }
}
