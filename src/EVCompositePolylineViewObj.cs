/*
 * Renders a composite polyline entity with legacy OpenGL, drawing each member polyline as a line
 * strip, or as a line loop when it is closed. Two display lists are compiled lazily on first use.
 * One holds the normal drawing, with the entity's colour and the layer's line style and weight.
 * The other holds bare geometry for the picking pass, which skips frozen layers. Selection draws a
 * grip at the first coordinate of each member polyline.
 */
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary
{
    public class EVCompositePolylineViewObj : EVBaseViewObject, IViewObject
    {
        private CompositePolyline _Line { get { return (CompositePolyline)Entity; } }

        //
        //  Initialiser

        public EVCompositePolylineViewObj(CompositePolyline line, IDataView viewer)
        {
            Entity = line;
            Viewer = viewer;
        }

        //
        //  Rendering methods

        private int _DisplayList = -1;

        /// <summary>
        /// Holds geometry only, with no colour, style or width state, for the picking pass.
        /// </summary>
        private int _SelectDisplayList = -1;

        public override void DrawForPicking()
        {
            if (!Layer.Frozen)
            {
                if (_SelectDisplayList == -1)
                    MakeSelectDisplayList();

                // The select name is registered before the list is replayed, so the hits it
                // produces are attributed to this object.
                glControl.AddSelectName(this, null);
                GL.CallList(_SelectDisplayList);
            }
        }

        public override void Draw(Galmevo.Utils.Set<ViewObjectMode> mode)
        {
            if (_DisplayList == -1)
                MakeDisplayList();

            GL.CallList(_DisplayList);
        }

        private void MakeDisplayList()
        {
            _DisplayList = GL.GenLists(1);
            GL.NewList(_DisplayList, ListMode.Compile);
            DrawEntity();
            GL.EndList();
        }

        private void MakeSelectDisplayList()
        {
            _SelectDisplayList = GL.GenLists(1);
            GL.NewList(_SelectDisplayList, ListMode.Compile);
            DrawBasicEntity();
            GL.EndList();
        }

        public override void ShowSelection()
        {
            // Each member polyline must hold at least one coordinate, because index 0 is read
            // directly.
            foreach (EVPolyline l in _Line.Lines)
                glControl.DrawGrip(l.CoordsList[0], Layer.Locked);
        }

        private void DrawEntity()
        {
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            glControl.SetLineStyle(Layer.LineStyle);
            GL.LineWidth((float)Layer.LineWeight);

            DrawBasicEntity();

            // These resets are recorded into the display list along with the drawing, so objects
            // drawn later do not inherit this layer's style or width.
            glControl.ResetLineStyle();
            GL.LineWidth((float)1);
        }


        private void DrawBasicEntity()
        {
            foreach (EVPolyline l in _Line.Lines)
            {
                // LineLoop also joins the last vertex back to the first, which closes the shape.
                GL.Begin(l.Closed ? PrimitiveType.LineLoop : PrimitiveType.LineStrip);
                foreach (T3DVector b in l.CoordsList)
                    GL.Vertex3(glControl.WorldToVector3(b));
                GL.End();
            }
        }
    }
}
