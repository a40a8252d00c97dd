using System.ComponentModel;
using System.Drawing;
using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// The grade and centre lines drawn over the view (edited by frmEditGradeLine).
    /// </summary>
    public partial class EVOpenGLControl
    {
        private EVGradeLineObject _GradeLineObject;

        /// <summary>
        /// The view's grade and centre line settings, read from the preferences on first use.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public EVGradeLineObject GradeLineObject
        {
            get
            {
                if (_GradeLineObject == null)
                    _GradeLineObject = new EVGradeLineObject();
                return _GradeLineObject;
            }
        }

        /// <summary>
        /// Draws the visible grade line (red, horizontal on screen) and centre line (blue,
        /// vertical on screen) in the plane through the view centre facing the eye, over the
        /// scene.
        /// </summary>
        private void DisplayGradeLines()
        {
            EVGradeLineObject gl = GradeLineObject;
            if (!gl.GradeVisible && !gl.CentreVisible)
                return;

            Vector3 centre = _Viewport.CentreView;
            Vector3 up = _Viewport.EyeUpVector;
            Vector3 toEye = Vector3.Subtract(_Viewport.EyePoint, centre);
            // The screen's right: up x toward-eye, so right, up and toward-eye form a right-handed frame.
            Vector3 right = Vector3.Cross(up, toEye);
            right.Normalize();
            // Re-derive up so it is square to the line of sight.
            up = Vector3.Cross(toEye, right);
            up.Normalize();

            GL.Disable(EnableCap.DepthTest);
            GL.LineWidth(1f);
            GL.Begin(PrimitiveType.Lines);
            if (gl.GradeVisible)
            {
                GL.Color3(Color.Red);
                DrawTickedLine(Vector3.Add(centre, Vector3.Multiply(up, (float)gl.GradeLocation)), right, up, gl.GradeLength, gl.GradeSpacing);
            }
            if (gl.CentreVisible)
            {
                GL.Color3(Color.Blue);
                DrawTickedLine(Vector3.Add(centre, Vector3.Multiply(right, (float)gl.CentreLocation)), up, right, gl.CentreLength, gl.CentreSpacing);
            }
            GL.End();
            GL.Enable(EnableCap.DepthTest);
        }

        /// <summary>
        /// A line of the given length centred on mid along dir, with a tick across it (along
        /// across, a quarter spacing each side) every spacing from mid outward. Runs inside
        /// GL.Begin(Lines).
        /// </summary>
        private static void DrawTickedLine(Vector3 mid, Vector3 dir, Vector3 across, double length, double spacing)
        {
            if (length <= 0)
                return;
            float half = (float)(length / 2.0);
            GL.Vertex3(Vector3.Subtract(mid, Vector3.Multiply(dir, half)));
            GL.Vertex3(Vector3.Add(mid, Vector3.Multiply(dir, half)));
            if (spacing <= 0)
                return;
            Vector3 tick = Vector3.Multiply(across, (float)(spacing / 4.0));
            for (double d = 0; d <= half; d += spacing)
            {
                foreach (float s in new[] { (float)d, (float)-d })
                {
                    Vector3 p = Vector3.Add(mid, Vector3.Multiply(dir, s));
                    GL.Vertex3(Vector3.Subtract(p, tick));
                    GL.Vertex3(Vector3.Add(p, tick));
                }
            }
        }
    }
}
