/*
 * Draws a connected facet surface as wireframe, tracing each facet's outline as a closed line loop
 * in the layer colour. Picking and normal drawing both go through Render, so they trace the same
 * outlines.
 */
using Galmevo.Utils;
using Galmevo.EVLibrary.Classes;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary.ViewObjects
{
    public class EVConnectedFacetViewObj : EVBaseViewObject, IViewObject
    {
        private EVConnectedFacets _Surface
        {
            get { return (EVConnectedFacets)this.Entity; }
        }

        public EVConnectedFacetViewObj(EVConnectedFacets surface, IDataView viewer)
        {
            Entity = surface;
            Viewer = viewer;
        }

        public override void DrawForPicking()
        {
            // Frozen layers get no pick name, so the surface cannot be selected.
            if (_Surface.Layer.Frozen) return;

            this.glControl.AddSelectName(this, null);
            Render();
        }

        public override void Draw(Set<ViewObjectMode> mode)
        {
            GL.Color3(glControl.GetColor(_Surface.Layer.LayerColor));
            GL.LineWidth(1);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);

            Render();
        }

        public override void ShowSelection()
        {
            base.ShowSelection();
        }

        public void Render()
        {
            // Each facet gets its own line loop, which closes the last vertex back to the first;
            // GetVertices gives the facet's corner positions in world coordinates.
            foreach (Facet facet in _Surface.Faces)
            {
                GL.Begin(PrimitiveType.LineLoop);
                foreach (T3DVector v in _Surface.GetVertices(facet))
                {
                    GL.Vertex3(glControl.WorldToVector3(v));
                }
                GL.End();
            }
        }
    }
}
