/*
 * Draws a north point: an arrow turned to a bearing about the entity's centre, with an N marked
 * near its tail, used for display, picking and interactive editing. Draw, DrawForPicking and both
 * outline methods go through DrawNorthPoint. It takes a translation and a bearing, so previews can
 * show a moved or turned symbol without changing the entity. Grip 0 moves the symbol, and the end
 * grip turns it. While the end grip is dragged, the bearing it would give is posted as a status
 * notification.
 */
using Galmevo.Utils;
using OpenTK.Graphics.OpenGL;
using System;
using System.Text;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using System.Globalization;

using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
	public class EVNorthPointViewObj : EVBaseViewObject, IViewObject
	{
#region Constructors

        public EVNorthPointViewObj(NorthPointClass northPoint, IDataView viewer)
        {
            Entity = northPoint;

            Viewer = viewer;
        }

#endregion

#region Properties

        private NorthPointClass _NorthPoint
        {
            get { return (NorthPointClass)Entity; }
        }
        #endregion

        public override void DrawForPicking()
        {
            if (!Layer.Frozen)
            {
                glControl.AddSelectName(this, null);
                DrawNorthPoint(new T3DVector(), _NorthPoint.Bearing); 
            }
        }

        public override void Draw(Set<ViewObjectMode> mode)
		{
			// Only this path sets a colour; picking and the outline previews draw in whatever
			// colour is current.
			GL.Color3(glControl.GetColor(Layer.LayerColor));
			DrawNorthPoint(new T3DVector(), _NorthPoint.Bearing);
		}

		public override void ShowSelection()
        {
            glControl.DrawGrip(_NorthPoint.EndPoint(), Layer.Locked);
		}

		public override void DrawStretchOutline(int gripIndex, T3DVector offset)
		{
			if (gripIndex == 0)
			{	// Move centre
				DrawNorthPoint(offset, _NorthPoint.Bearing);
			}
			else
			{	// Move end, recalc bearing
                PolarVector pvNP = new PolarVector();
                // A vertical angle of π/2 puts the end point in the horizontal plane, at Radius
                // along the current bearing.
                pvNP.AssignFromAngles(_NorthPoint.Bearing, Math.PI / 2.0, _NorthPoint.Radius);

                T3DVector End = new T3DVector();
                pvNP.GetEndPoint(End);
                // The end is moved by the offset and then normalized and scaled back to Radius, so
                // the drag changes only the direction; HorzAngle reads the new bearing back from
                // it.
                End.AddVector(offset);
                End.Normalize();
                End.Scale(_NorthPoint.Radius);
                pvNP.AssignEnd(End);

                DrawNorthPoint(new T3DVector(), pvNP.HorzAngle());

                // The previewed bearing is converted to bearing display units and shown with no
                // decimals; the entity's own Bearing is not changed here.
                NotificationMgr.PostNotification(new NotificationStatusProgress(0, string.Format(CultureInfo.CurrentCulture, Properties.strResources.stBearingEquals ,UnitsMgr.Convert(pvNP.HorzAngle(), UnitType.Bearing).ToString("f0"))));
			}
		}

		public override void DrawDragOutline(T3DVector offset)
		{
			DrawNorthPoint(offset, _NorthPoint.Bearing);
		}

		/// <summary>
		/// Draws the arrow for newBearing, centred on Coords plus offset, with the N mark at its
		/// tail.
		/// </summary>
		private void DrawNorthPoint(T3DVector offset, double newBearing)
        {
            // Arrow top to bottom
            double[] x = new double[] { 0.0, 1.0, 0.5, 0.5, -0.5, -0.5, -1.0 };
            // Seven outline vertices in unit coordinates, later scaled by Radius: the tip at
            // (0,1), head corners at (±1,0.2), and shaft corners at (±0.5,0.2) and (±0.5,-1).
            double[] y = new double[] { 1.0, 0.2, 0.2, -1.0, -1.0, 0.2, 0.2 };

            GL.LineWidth(3.0f);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
            glControl.SetLineStyle(Layer.LineStyle);
            GL.Begin(PrimitiveType.LineLoop);
            for (int index = 0; index < x.Length; index++)
			{
                // Rotating by -newBearing turns the arrow clockwise, so the bearing is measured
                // clockwise from +Y. Example: a bearing of π/2 moves the tip (0,1) to (1,0),
                // pointing along +X.
                double newX = x[index] * Math.Cos(-newBearing) - y[index] * Math.Sin(-newBearing);
                double newY = x[index] * Math.Sin(-newBearing) + y[index] * Math.Cos(-newBearing);

                // Points are placed in the XY plane at the centre's Z, and then the preview offset
                // is added.
                T3DVector p = new T3DVector(_NorthPoint.Coords.X + _NorthPoint.Radius * newX, _NorthPoint.Coords.Y + _NorthPoint.Radius * newY, _NorthPoint.Coords.Z) + offset;
					GL.Vertex3(glControl.WorldToVector3(p));
			}
			GL.End();

            PolarVector pvNP = new PolarVector();
            pvNP.AssignStart(_NorthPoint.Coords);
            pvNP.AssignFromAngles(newBearing, Math.PI / 2.0, _NorthPoint.Radius);

            // tailStart and tailEnd are the two ends of a diameter along the bearing, with tailEnd
            // opposite the tip. xDiff and yDiff therefore form the tip-ward vector, of length
            // 2*Radius.
            T3DVector tailStart = pvNP.GetEndPoint();

            pvNP.AssignFromAngles( (newBearing + Math.PI), (Math.PI / 2.0), _NorthPoint.Radius);

            T3DVector tailEnd = pvNP.GetEndPoint();

            double xDiff = tailStart.X - tailEnd.X;
            double yDiff = tailStart.Y - tailEnd.Y;
            double zDiff = tailStart.Z - tailEnd.Z;
            double length = Math.Sqrt((xDiff * xDiff) + (yDiff * yDiff) + (zDiff * zDiff));
            // A radius under 0.05 makes the diameter too short for the mark. Returning here also
            // skips the line width and style reset at the end.
            if (length < 0.1) return;

            GL.Begin(PrimitiveType.Lines);
            // The mark is built from steps along the diameter and across it, using (-yDiff,
            // xDiff), which is the diameter turned a quarter turn anticlockwise. Its points lie at
            // 0.1 and 0.3 of the diameter from the tail end, each 0.1 to one side. With Radius 5
            // that is 1 and 3 units along and 1 unit aside.
            tailStart.AssignValues(tailEnd.X + (0.1 * xDiff) - (0.1 * yDiff), tailEnd.Y + (0.1 * yDiff) + (0.1 * xDiff), tailEnd.Z);
            T3DVector temp = new T3DVector(tailEnd.X + (0.3 * xDiff) - (0.1 * yDiff), tailEnd.Y + (0.3 * yDiff) + (0.1 * xDiff), tailEnd.Z);
            GL.Vertex3(glControl.WorldToVector3(tailStart.Add(offset)));
            GL.Vertex3(glControl.WorldToVector3(temp.Add(offset)));
            // The second stroke runs from the near point on the other side to the far point on the
            // first side. It is the diagonal that joins the two parallel strokes into an N.
            tailStart.AssignValues(tailEnd.X + (0.1 * xDiff) + (0.1 * yDiff), tailEnd.Y + (0.1 * yDiff) - (0.1 * xDiff), tailEnd.Z);
            GL.Vertex3(glControl.WorldToVector3(tailStart.Add(offset)));
            GL.Vertex3(glControl.WorldToVector3(temp.Add(offset)));
            temp.AssignValues(tailEnd.X + (0.3 * xDiff) + (0.1 * yDiff), tailEnd.Y + (0.3 * yDiff) - (0.1 * xDiff), tailEnd.Z);
            GL.Vertex3(glControl.WorldToVector3(tailStart.Add(offset)));
            GL.Vertex3(glControl.WorldToVector3(temp.Add(offset)));
            GL.End();

            // Reset to default for other drawing routines
            GL.LineWidth(1.0f);
            glControl.ResetLineStyle();

        }

        /// <summary>
        /// Draws the north point as a circle of NUMBER_VERTICES segments crossed by a diameter
        /// along the bearing, with an arrowhead at the bearing end and the same N mark at the other
        /// end.
        /// </summary>
        private void DrawNorthPointOld(T3DVector offset, double newBearing)
        {
            GL.Color3(glControl.GetColor(Layer.LayerColor));
            GL.LineWidth(1.0f);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);

            T3DVector p = new T3DVector();
            GL.Begin(PrimitiveType.LineLoop);
            for (int index = 0; index < NorthPointClass.NUMBER_VERTICES; index++)
            {
                p.AssignValues(_NorthPoint.Coords.X + (_NorthPoint.Radius * Math.Cos(2.0 * Math.PI * index / NorthPointClass.NUMBER_VERTICES)),
                    _NorthPoint.Coords.Y + (_NorthPoint.Radius * Math.Sin(2.0 * Math.PI * index / NorthPointClass.NUMBER_VERTICES)), _NorthPoint.Coords.Z);
                p.AddVector(offset);
                GL.Vertex3(glControl.WorldToVector3(p));
            }
            GL.End();

            PolarVector pv = new PolarVector();
            pv.AssignStart(_NorthPoint.Coords);
            pv.AssignFromAngles(newBearing, Math.PI / 2.0, _NorthPoint.Radius);
            T3DVector pnt1 = new T3DVector();
            pv.GetEndPoint(pnt1);
            T3DVector pnt2 = new T3DVector();
            pv.AssignFromAngles(newBearing + Math.PI, Math.PI / 2.0, _NorthPoint.Radius);
            pv.GetEndPoint(pnt2);

            double dx = pnt1.X - pnt2.X;
            double dy = pnt1.Y - pnt2.Y;
            double dz = pnt1.Z - pnt2.Z;
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (length < 0.1) return;

            GL.Begin(PrimitiveType.Lines);
            GL.Vertex3(glControl.WorldToVector3(pnt2.Add(offset)));
            GL.Vertex3(glControl.WorldToVector3(pnt1.Add(offset)));
            // Each arrowhead side goes back from the tip pnt1 at 45 degrees to the shaft, at
            // 0.2·√2 of the diameter's length.
            T3DVector temp = new T3DVector(pnt1.X - ((dx + dy) * 0.2), pnt1.Y + ((dx - dy) * 0.2), pnt1.Z);
            GL.Vertex3(glControl.WorldToVector3(temp.Add(offset)));
            GL.Vertex3(glControl.WorldToVector3(pnt1.Add(offset)));
            temp.AssignValues(pnt1.X - ((dx - dy) * 0.2), pnt1.Y - ((dx + dy) * 0.2), pnt1.Z);
            GL.Vertex3(glControl.WorldToVector3(temp.Add(offset)));
            GL.Vertex3(glControl.WorldToVector3(pnt1.Add(offset)));
            pnt1.AssignValues(pnt2.X + (0.1 * dx) - (0.1 * dy), pnt2.Y + (0.1 * dy) + (0.1 * dx), pnt2.Z);
            temp.AssignValues(pnt2.X + (0.3 * dx) - (0.1 * dy), pnt2.Y + (0.3 * dy) + (0.1 * dx), pnt2.Z);
            GL.Vertex3(glControl.WorldToVector3(pnt1.Add(offset)));
            GL.Vertex3(glControl.WorldToVector3(temp.Add(offset)));
            pnt1.AssignValues(pnt2.X + (0.1 * dx) + (0.1 * dy), pnt2.Y + (0.1 * dy) - (0.1 * dx), pnt2.Z);
            GL.Vertex3(glControl.WorldToVector3(pnt1.Add(offset)));
            GL.Vertex3(glControl.WorldToVector3(temp.Add(offset)));
            temp.AssignValues(pnt2.X + (0.3 * dx) + (0.1 * dy), pnt2.Y + (0.3 * dy) - (0.1 * dx), pnt2.Z);
            GL.Vertex3(glControl.WorldToVector3(pnt1.Add(offset)));
            GL.Vertex3(glControl.WorldToVector3(temp.Add(offset)));
            GL.End();
        }
    }
}
