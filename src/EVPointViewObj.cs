/*
 * Displays a point entity in the marker style its layer selects (cross, square, dot or triangle),
 * optionally labelled, and lets other entities snap to it. Besides Draw, it offers a batched path:
 * AccelerateDraw returns true, and DrawFast shares a flags word with CloseDrawFast. GL state and
 * an open point batch therefore carry over between consecutive points until CloseDrawFast ends
 * them.
 */
using Galmevo.Utils;
using OpenTK.Graphics.OpenGL;
using System.Linq;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using Galmevo.WinForms;
using System;

namespace Galmevo.EVLibrary
{
	public class EVPointViewObj : EVBaseViewObject, IViewObject
	{
		#region Constructors
        
        public EVPointViewObj(PointClass point, IDataView viewer)
        {
            Entity = point;
            Viewer = viewer;
        }

		#endregion

		#region Properties

		private PointClass _Point
		{
			get { return (PointClass)Entity; }
		}

        #endregion

        public override void DrawForPicking()
        {
            if (!Layer.Frozen)
            {
                glControl.AddSelectName(this, null);

                GL.Begin(PrimitiveType.Points);
                GL.Vertex3(_Point.Coords.X - glControl.Origin.X, _Point.Coords.Y - glControl.Origin.Y, _Point.Coords.Z - glControl.Origin.Z);
                GL.End();
            }
    }

        public override bool AccelerateDraw()
		{
			return true;
		}

		public override void ShowSelection()
        {
            glControl.DrawGrip(_Point.Coords, Layer.Locked);
		}

		public override void DrawFast(Set<ViewObjectMode> mode ,ref int flags)
		{
            // Labels need the full Draw, so labelled points outside Overview mode leave the
            // batched path.
            if (Layer.ShowLabels && !mode.Contains(ViewObjectMode.Overview))
			{
				Draw(mode);
				return;
			}

            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));

            // Flag 2 means line width and point size are set, 4 means Prepare2DGraphics has run,
            // and 8 means a GL.Begin(Points) is open. Each is set once, so later points skip the
            // setup. Example: dot-style points starting from flags 0 leave flags at 10 after the
            // first point; CloseDrawFast then leaves 2.
            if ((flags & 2) == 0)
			{
                GL.LineWidth(1);
                GL.PointSize(2);
				flags += 2;
			}

            // Non-dot markers are drawn with the Raw calls below, after Prepare2DGraphics.
            if (((flags & 4) == 0) && (Layer.PointStyle != BaseLayer.LayerPointStyle.Dot))
			{
                glControl.Prepare2DGraphics();
                flags += 4;
			}

            if (((flags & 8) == 0) && (Layer.PointStyle == BaseLayer.LayerPointStyle.Dot))
			{
                GL.Begin(PrimitiveType.Points);
				flags += 8;
			}

            switch (Layer.PointStyle)
            {   // Inline to reduce method call overhead
                case BaseLayer.LayerPointStyle.Cross:
                    glControl.DrawStandardCrossRaw(_Point.Coords);
                    break;
                case BaseLayer.LayerPointStyle.Square:
                    glControl.DrawStandardSquareRaw(_Point.Coords);
				break;
                case BaseLayer.LayerPointStyle.Dot:
                    // Each dot only adds one vertex to the open point batch.
                    GL.Vertex3(glControl.WorldToVector3(_Point.Coords));
                    break;
                case BaseLayer.LayerPointStyle.Triangle:
                    glControl.DrawStandardTriangleRaw(_Point.Coords);
				break;
            }
		}

		public override void CloseDrawFast(ref int flags)
		{
            // The point batch is ended before leaving 2D graphics. Flag 2 stays set, so line width
            // and point size are not set again.
            if ((flags & 8) != 0)
            {
                GL.End();
                flags = flags - 8;
            }
            if ((flags & 4) != 0)
            {
                glControl.End2DGraphics();
                flags = flags - 4;
            }
		}

		public override void Draw(Set<ViewObjectMode> mode)
        {
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth(1.0f);

            DrawPoint(_Point.Coords);
            if (Layer.ShowLabels && !mode.Contains(ViewObjectMode.Overview))
			{
                string s;
                // Without DisplayText, the label is the point's coordinates as formatted by
                // UIEditControlsMgr.ShowCoords.
                if (_Point.DisplayText == null) s = UIEditControlsMgr.ShowCoords(null, _Point.Coords.X, _Point.Coords.Y, _Point.Coords.Z);
                else s = _Point.DisplayText;

                glControl.DrawString(s, _Point.Coords.X, _Point.Coords.Y, _Point.Coords.Z, glControl.GetColor(Layer.LayerColor));
			}
		}

		/// <summary>
		/// Every grip moves the point, so stretching and dragging both draw the marker shifted by
		/// offset.
		/// </summary>
		public override void DrawStretchOutline(int gripIndex, T3DVector offset)
		{
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth(1.0f);
            DrawPoint(T3DVector.Add(_Point.Coords, offset));
		}

		public override void DrawDragOutline(T3DVector offset)
		{
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth(1.0f);
            DrawPoint(T3DVector.Add(_Point.Coords, offset));
		}

		public override bool Join(int mouseX, int mouseY, int targetGrip, ref T3DVector coords)
        {
			// Snapping to a point always yields its own coordinates, whatever the mouse position
			// or grip.
			coords.AssignData(_Point.Coords);
			return true;
		}

        public override bool CanJoin(int grip)
        {
            return true;
        }

        private void DrawPoint(T3DVector p)
        {
            switch (Layer.PointStyle)
            {
                case BaseLayer.LayerPointStyle.Cross:
                    glControl.DrawStandardCross(p);
				break;
                case BaseLayer.LayerPointStyle.Square:
                    glControl.DrawStandardSquare(p);
				break;
                case BaseLayer.LayerPointStyle.Dot:
                    // Unlike DrawFast, the dot path opens and closes its own GL.Begin here.
                    GL.PointSize(2);
                    GL.Begin(PrimitiveType.Points);
					GL.Vertex3(glControl.WorldToVector3(p));
					GL.End();
				break;
                case BaseLayer.LayerPointStyle.Triangle:
                    glControl.DrawStandardTriangle(p);
				break;
			}
		}
    }
}
