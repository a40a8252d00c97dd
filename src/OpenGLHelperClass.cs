using System;
using OpenTK;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// The GLU projection helpers (gluProject, gluUnProject, gluPickMatrix) written over OpenTK
    /// matrices. OpenTK matrices are row-vector matrices, so a point is transformed as
    /// v * ModelView * Projection.
    /// </summary>
    public static class OpenGLHelperClass
    {
        /// <summary>
        /// Maps object coordinates to window coordinates (origin bottom-left, y up, z in 0..1).
        /// Returns false when the point has no projection (w == 0).
        /// </summary>
        public static bool gluProject(Vector3 objPos, Matrix4 modelView, Matrix4 projection, int[] viewport, out Vector3 winPos)
        {
            Vector4 v = Vector4.Transform(new Vector4(objPos, 1.0f), modelView);
            v = Vector4.Transform(v, projection);
            if (v.W == 0.0f)
            {
                winPos = Vector3.Zero;
                return false;
            }
            v.X /= v.W;
            v.Y /= v.W;
            v.Z /= v.W;
            winPos = new Vector3(viewport[0] + (1.0f + v.X) * viewport[2] / 2.0f,
                                 viewport[1] + (1.0f + v.Y) * viewport[3] / 2.0f,
                                 (1.0f + v.Z) / 2.0f);
            return true;
        }

        /// <summary>
        /// Maps window coordinates (origin bottom-left, z in 0..1) back to object coordinates.
        /// Returns false when the matrices cannot be inverted or the point has no projection.
        /// </summary>
        public static bool gluUnProject(float winX, float winY, float winZ, Matrix4 modelView, Matrix4 projection, int[] viewport, out Vector3 objPos)
        {
            objPos = Vector3.Zero;
            Matrix4 m = Matrix4.Mult(modelView, projection);
            if (m.Determinant == 0.0f)
                return false;
            m.Invert();

            Vector4 v = new Vector4((winX - viewport[0]) * 2.0f / viewport[2] - 1.0f,
                                    (winY - viewport[1]) * 2.0f / viewport[3] - 1.0f,
                                    2.0f * winZ - 1.0f,
                                    1.0f);
            v = Vector4.Transform(v, m);
            if (v.W == 0.0f)
                return false;
            objPos = new Vector3(v.X / v.W, v.Y / v.W, v.Z / v.W);
            return true;
        }

        /// <summary>
        /// Multiplies the current GL matrix by a pick matrix that maps the region of the given
        /// width and height centred on (x, y) to the whole viewport.
        /// </summary>
        public static void gluPickMatrix(double x, double y, double width, double height, int[] viewport)
        {
            if (width <= 0 || height <= 0)
                return;
            OpenTK.Graphics.OpenGL.GL.Translate((viewport[2] - 2 * (x - viewport[0])) / width,
                                                (viewport[3] - 2 * (y - viewport[1])) / height, 0);
            OpenTK.Graphics.OpenGL.GL.Scale(viewport[2] / width, viewport[3] / height, 1.0);
        }
    }
}
