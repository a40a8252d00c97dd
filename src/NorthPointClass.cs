/*
 * A north-arrow marker: an anchor point inherited from BasePoint, with a bearing in radians and a
 * radius. Two reference-point and latitude/longitude pairs, a scale and an EPSG code sit
 * alongside; this class only stores, copies and serializes them. Editing uses two grips, the
 * anchor and the tip given by EndPoint. Dragging the tip turns the bearing and keeps the radius.
 * For printing, AlwaysPrint chooses between a fixed-size legend near the print rectangle's
 * top-left corner and a drawing at the anchor's world position scaled by Radius. Both paths rotate
 * the same seven-vertex outline and add a small N.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Galmevo.Utils.IO;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Properties;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using System.Xml;
using DevExpress.Utils;
using DevExpress.XtraPrinting;

namespace Galmevo.EVLibrary
{
    [XSerializable]
    public class NorthPointClass : BasePoint
    {
        public static Int32 NUMBER_VERTICES = 40;
        private string _EPSGCode;
        /// <summary>
        /// Radians, with 0 pointing along +Y and positive values turning toward +X, as the rotation
        /// in the print methods shows.
        /// </summary>
        private double _Bearing;
        /// <summary>
        /// Arrow length in world units; it also sets the half-size of the extent square and the
        /// size of the world-coordinate print.
        /// </summary>
        private double _Radius = 5;
        /// <summary>
        /// No calculation in this class uses these reference values; they pass only through
        /// ReadXml, WriteXml and AssignData.
        /// </summary>
        private double _XRef;
        private double _YRef;
        private double _Latitude;
        private double _Longitude;

        private double _XRef2;
        private double _YRef2;
        private double _Latitude2;
        private double _Longitude2;
        private double _Scale;
        /// <summary>
        /// When set, printing draws the arrow as a fixed-size legend instead of at its world
        /// position.
        /// </summary>
        private bool _AlwaysPrint;

        public NorthPointClass()
        {
        }

        public NorthPointClass(T3DVector aPt)
        {
            _Coords.AssignData(aPt, AssignDataType.All);
        }

        public NorthPointClass(T3DVector aPt, ILayer alayer)
        {
            _Coords.AssignData(aPt, AssignDataType.All);
            Layer = alayer;
        }

        /// <summary>
        /// The bearing is taken in radians, like the field it sets.
        /// </summary>
        public NorthPointClass(T3DVector aPt, double bearing, double radius, ILayer alayer)
        {
            _Coords.AssignData(aPt, AssignDataType.All);
            _Bearing = bearing;
            _Radius = radius;
            Layer = alayer;
        }

        public double Bearing
        {
            get { return _Bearing; }
            set { _Bearing = value; }
        }

        public double Radius
        {
            get { return _Radius; }
            set { _Radius = value; }
        }

        public double XRef
        {
            get { return _XRef; }
            set { _XRef = value; }
        }

        public double YRef
        {
            get { return _YRef; }
            set { _YRef = value; }
        }

        public double Latitude
        {
            get { return _Latitude; }
            set { _Latitude = value; }
        }

        public double Longitude
        {
            get { return _Longitude; }
            set { _Longitude = value; }
        }

        public double XRef2
        {
            get { return _XRef2; }
            set { _XRef2 = value; }
        }

        public double YRef2
        {
            get { return _YRef2; }
            set { _YRef2 = value; }
        }

        public double Latitude2
        {
            get { return _Latitude2; }
            set { _Latitude2 = value; }
        }

        public double Longitude2
        {
            get { return _Longitude2; }
            set { _Longitude2 = value; }
        }

        public double Scale
        {
            get { return _Scale; }
            set { _Scale = value; }
        }

        public string EPSGCode
        {
            get { return _EPSGCode; }
            set { _EPSGCode = value; }
        }

        public bool AlwaysPrint
        {
            get { return _AlwaysPrint; }
            set { _AlwaysPrint = value; }
        }

        public override IEnumerable<T3DVector> GetExtentPoints()
        {
            // A square with half-size Radius around the anchor, which holds the tip at any
            // bearing.
            var offset = new T3DVector(_Radius, _Radius, 0);
            yield return _Coords + offset;
            yield return _Coords - offset;
        }

        /// <summary>
        /// Grip 1 and the tip-drag in Move both rely on this point lying Radius from the anchor in
        /// the bearing direction.
        /// </summary>
        public T3DVector EndPoint()
        {
            var pv = new PolarVector();
            pv.AssignStart(_Coords);
            pv.AssignFromAngles(_Bearing, Math.PI / 2, _Radius);
            var v = new T3DVector();
            pv.GetEndPoint(v);
            return v;
        }

        public override object Clone()
        {
            var clone = new NorthPointClass();
            // AssignData copies every field, so the clone matches this entity.
            clone.AssignData(this, AssignDataType.All);
            return clone;
        }
        public override void ReadXml(XmlReader reader)
        {
            // Reads in the order WriteXml writes. Only AlwaysPrint has a fallback: when the
            // element is missing it keeps its current value, which is false on a new object.
            base.ReadXml(reader);
            var xReader = reader as XmlExtendedReader;
            _Bearing = xReader.ReadDouble("Bearing");
            _Radius = xReader.ReadDouble("Radius");
            _XRef = xReader.ReadDouble("XRef");
            _YRef = xReader.ReadDouble("YRef");
            _Latitude = xReader.ReadDouble("Latitude");
            _Longitude = xReader.ReadDouble("Longitude");
            _EPSGCode = xReader.ReadString("EPSG");
            _XRef2 = xReader.ReadDouble("XRef2");
            _YRef2 = xReader.ReadDouble("YRef2");
            _Latitude2 = xReader.ReadDouble("Latitude2");
            _Longitude2 = xReader.ReadDouble("Longitude2");
            _Scale = xReader.ReadDouble("Scale");
            _AlwaysPrint = xReader.ReadBool("AlwaysPrint", _AlwaysPrint);
        }

        public override void WriteXml(XmlWriter writer)
        {
            // Element names must match ReadXml, including the element named EPSG for EPSGCode.
            base.WriteXml(writer);
            var xWriter = writer as XmlExtendedWriter;
            xWriter.WriteValue("Bearing", _Bearing);
            xWriter.WriteValue("Radius", _Radius);

            xWriter.WriteValue("XRef", _XRef);
            xWriter.WriteValue("YRef", _YRef);
            xWriter.WriteValue("Latitude", _Latitude);
            xWriter.WriteValue("Longitude", _Longitude);
            xWriter.WriteValue("EPSG", _EPSGCode);
            xWriter.WriteValue("XRef2", _XRef2);
            xWriter.WriteValue("YRef2", _YRef2);
            xWriter.WriteValue("Latitude2", _Latitude2);
            xWriter.WriteValue("Longitude2", _Longitude2);
            xWriter.WriteValue("Scale", _Scale);
            xWriter.WriteValue("AlwaysPrint", _AlwaysPrint);
        }

        public override void AssignData(object anObj, AssignDataType assignType)
        {
            var point = anObj as NorthPointClass;
            // Throws before base.AssignData runs, so a rejected source leaves this entity
            // unchanged.
            if (point == null)
                throw new ArgumentException("Attempted AssignData from non NorthPointClass object");
            base.AssignData(anObj, assignType);
            _Bearing = point._Bearing;
            _Radius = point._Radius;
            _XRef = point._XRef;
            _YRef = point._YRef;
            _Latitude = point._Latitude;
            _Longitude = point._Longitude;

            _XRef2 = point._XRef2;
            _YRef2 = point._YRef2;
            _Latitude2 = point._Latitude2;
            _Longitude2 = point._Longitude2;

            _EPSGCode = point._EPSGCode;
            _Scale = point._Scale;
            _AlwaysPrint = point._AlwaysPrint;
        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            // Only the OpenGL control gets a renderer; every other viewer receives null.
            if (viewer is EVOpenGLControl)
                return new EVNorthPointViewObj(this, viewer);
            return null;
        }
        #region IMap Members

        public override IEnumerable<T3DVector> Grips()
        {
            // Grip 0 is the anchor and grip 1 the arrow tip.
            yield return this._Coords;
            yield return EndPoint();
        }

        public override T3DVector GetGrip(Int32 grip)
        {
            if (grip == 0)
            {
                return this._Coords;
            }
            else
            {
                // Any index other than 0 returns the tip.
                return EndPoint();
            }
        }
        public override Int32 GripCount()
        {
            return 2;
        }
        public override void Move(T3DVector offset, Int32 grip)
        {
            // Only grip 1 is handled below; other grips change nothing beyond what base.Move does.
            base.Move(offset, grip);
            if (grip == 1)
            {
                // No start is assigned, so v1 is the tip's offset from the anchor. Adding the drag
                // and then normalising and rescaling to Radius keeps the length and changes only
                // the direction. With Radius 5, a 5-unit drag at right angles to the arrow turns
                // it by 45°.
                var v0 = new PolarVector();
                v0.AssignFromAngles(_Bearing, Math.PI / 2, _Radius);
                var v1 = new T3DVector();
                v0.GetEndPoint(v1);
                v1.AddVector(offset);
                v1.Normalize();
                v1.Scale(_Radius);
                v0.AssignEnd(v1);
                // HorzAngle reads the new direction back as the bearing.
                _Bearing = v0.HorzAngle();
            }
            // Runs for every grip, after any bearing change.
            AfterMove();
        }

        #region Print
        public override string GetStatusString()
        {
            return strResources.stNorthPoint;
        }

        public override void AddInformation(List<string> info, Int32 grip)
        {
            info.Add($"{strResources.stNorthPoint} {UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z)}");
            // The bearing is converted to the display angle unit and shown with no decimals.
            info.Add(string.Format("{0} {1} {2}", strResources.stBearing, UnitsMgr.Convert(_Bearing, UnitType.Angle).ToString("f0"), UnitsMgr.UnitStr(UnitType.Angle)));
            base.AddInformation(info, grip);
        }
        public override string CopyText()
        {
            // The bearing is written as its stored radian value to two decimals, not converted to
            // display units.
            return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3:f2}\t{4:f2}\t{5}", _Coords.X, _Coords.Y, _Coords.Z, _Bearing, strResources.stNorthPoint, Layer.Name);
        }

        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, Int32 grip)
        {
            return frmEditNorthPointDlg.Execute(AppUtils.MainForm, Owner, group);
        }
        #endregion

        #endregion // IMap Members

        #region Printing
        public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint)
        {
            // If this north pointer always prints then render it in screen coords, else render in World coords.
            if (_AlwaysPrint)
            {
                PrintRenderLegend(gr, rect, viewport);
            }
            else
            {
                PrintRenderWorld(gr, rect, viewport);
            }
        }

        private void PrintRenderLegend(Graphics gr, Rectangle rect, IScalePrintViewport viewport)
        {
            // Arrow outline in unit coordinates with the tip at (0,1): wings at (±1, 0.2) and
            // shaft corners at (±0.5, 0.2) and (±0.5, -1), drawn as a closed seven-sided polygon.
            double[] nx = { 0, 1, .5, .5, -.5, -.5, -1 };         // unit normalized coords
            double[] ny = { 1, .2, .2, -1, -1, .2, .2 };         // unit normalized coords
            Color c = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;
            // A fixed symbol size of 100 pixels, expressed in GraphicsUnit.Document units of 1/300
            // inch.
            float arrowSize = GraphicsUnitConverter.Convert(100f, GraphicsUnit.Pixel, GraphicsUnit.Document);
            float pixelsPermm = DefaultReportViewport.MMToPixel(1000.0f/(float)viewport.UserScale);
            // World-space length that scales the unit outline; it depends only on arrowSize and
            // the viewport's UserScale, so the legend ignores Radius.
            float pixelSize = arrowSize * 0.1f / pixelsPermm;

            // The target spot lies half an arrow size in from the rectangle's top-left corner.
            // Adding offset to every projected point moves the symbol from the anchor's projected
            // position to that spot, wherever the anchor lies in the world.
            PointF center = new PointF(rect.Left + arrowSize / 2.0f, rect.Top + arrowSize / 2.0f);
            PointF wCent = viewport.WorldToRect(_Coords, rect);
            SizeF offset = new SizeF(center.X - wCent.X, center.Y - wCent.Y);
            using (var pen = new Pen(c))
            {
                pen.DashStyle = EVOpenGLControl.DashStyleFromLayerLineStyle(_Layer.LineStyle);
                pen.Width = 3;
                // draw first leg of polyline
                double x = nx[0] * Math.Cos(-_Bearing) - ny[0] * Math.Sin(-_Bearing);
                double y = nx[0] * Math.Sin(-_Bearing) + ny[0] * Math.Cos(-_Bearing);
                T3DVector v = new T3DVector(_Coords.X + pixelSize * x, _Coords.Y + pixelSize * y, _Coords.Z);
                PointF pt0 = PointF.Add(viewport.WorldToRect(v, rect), offset);
                // The loop draws six edges, and the closing edge below makes the seventh.
                for (int i = 1; i < nx.Length; i++)
                {
                    PointF pt1;
                    x = nx[i] * Math.Cos(-_Bearing) - ny[i] * Math.Sin(-_Bearing);
                    y = nx[i] * Math.Sin(-_Bearing) + ny[i] * Math.Cos(-_Bearing);
                    v.AssignValues(_Coords.X + pixelSize * x, _Coords.Y + pixelSize * y, _Coords.Z);
                    pt1 = PointF.Add(viewport.WorldToRect(v, rect), offset);
                    gr.DrawLine(pen, pt0, pt1);
                    pt0 = pt1;
                }

                // draw final line connecting back to start
                x = nx[0] * Math.Cos(-_Bearing) - ny[0] * Math.Sin(-_Bearing);
                y = nx[0] * Math.Sin(-_Bearing) + ny[0] * Math.Cos(-_Bearing);
                v.AssignValues(_Coords.X + pixelSize * x, _Coords.Y + pixelSize * y, _Coords.Z);
                PointF pt = PointF.Add(viewport.WorldToRect(v, rect), offset);
                gr.DrawLine(pen, pt0, pt);

                // end and start lie pixelSize ahead of and behind the anchor along the bearing, so
                // dx and dy span the arrow's axis with a length of 2 * pixelSize.
                PolarVector pv = new PolarVector(_Coords, _Bearing, Math.PI / 2.0, pixelSize);
                T3DVector end = pv.GetEndPoint();
                pv.AssignFromAngles(_Bearing + Math.PI, Math.PI / 2.0, pixelSize);
                T3DVector start = pv.GetEndPoint();
                // Create a line from start to end
                double dx = end.X - start.X;
                double dy = end.Y - start.Y;
                double dz = end.Z - start.Z;

                double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // When the axis is shorter than 0.1 world units the N is skipped, and the outline
                // drawn so far is kept.
                if (dist < 0.1) return;
                // Create the tip
                end.AssignValues(start.X + 0.1 * dx - 0.1 * dy, start.Y + 0.1 * dy + 0.1 * dx, start.Z);
                T3DVector tip = new T3DVector(start.X + 0.3 * dx - 0.1 * dy, start.Y + 0.3 * dy + 0.1 * dx, start.Z);
                gr.DrawLine(pen, PointF.Add(viewport.WorldToRect(tip, rect), offset), PointF.Add(viewport.WorldToRect(end, rect), offset));
                end.AssignValues(start.X + 0.1 * dx + 0.1 * dy, start.Y + 0.1 * dy - 0.1 * dx, start.Z);
                gr.DrawLine(pen, PointF.Add(viewport.WorldToRect(tip, rect), offset), PointF.Add(viewport.WorldToRect(end, rect), offset));
                tip.AssignValues(start.X + 0.3 * dx + 0.1 * dy, start.Y + 0.3 * dy - 0.1 * dx, start.Z);
                gr.DrawLine(pen, PointF.Add(viewport.WorldToRect(tip, rect), offset), PointF.Add(viewport.WorldToRect(end, rect), offset));
            }
        }

        // Render in world coords
        private void PrintRenderWorld(Graphics gr, Rectangle rect, IScalePrintViewport viewport)
        {
            // Same outline as the legend, but scaled by Radius and drawn at the anchor's own
            // projected position with no offset.
            double[] nx = { 0, 1, .5, .5, -.5, -.5, -1 };         // unit normalized coords
            double[] ny = { 1, .2, .2, -1, -1, .2, .2 };         // unit normalized coords
            Color c = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;
            using (var pen = new Pen(c))
            {
                pen.DashStyle = EVOpenGLControl.DashStyleFromLayerLineStyle(_Layer.LineStyle);

                pen.Width = 3;
                // draw first leg of polyline
                double x = nx[0] * Math.Cos(-_Bearing) - ny[0] * Math.Sin(-_Bearing);
                double y = nx[0] * Math.Sin(-_Bearing) + ny[0] * Math.Cos(-_Bearing);
                T3DVector v = new T3DVector(_Coords.X + _Radius * x, _Coords.Y + _Radius * y, _Coords.Z);
                Point pt0 = viewport.WorldToRect(v, rect);
                for (int i = 1; i < nx.Length; i++)
                {
                    Point pt1;
                    x = nx[i] * Math.Cos(-_Bearing) - ny[i] * Math.Sin(-_Bearing);
                    y = nx[i] * Math.Sin(-_Bearing) + ny[i] * Math.Cos(-_Bearing);
                    v.AssignValues(_Coords.X + _Radius * x, _Coords.Y + _Radius * y, _Coords.Z);
                    pt1 = viewport.WorldToRect(v, rect);
                    gr.DrawLine(pen, pt0, pt1);
                    pt0 = pt1;
                }

                // draw final line connecting back to start
                x = nx[0] * Math.Cos(-_Bearing) - ny[0] * Math.Sin(-_Bearing);
                y = nx[0] * Math.Sin(-_Bearing) + ny[0] * Math.Cos(-_Bearing);
                v.AssignValues(_Coords.X + _Radius * x, _Coords.Y + _Radius * y, _Coords.Z);
                Point pt = viewport.WorldToRect(v, rect);
                gr.DrawLine(pen, pt0, pt);

                //draw cross, center marker
                Point cntPt = viewport.WorldToRect(_Coords, rect);
                gr.DrawLine(pen, cntPt.X - 5, cntPt.Y, cntPt.X + 5, cntPt.Y);
                gr.DrawLine(pen, cntPt.X, cntPt.Y - 5, cntPt.X, cntPt.Y + 5);

                // Same N construction as the legend, with the axis spanning 2 * Radius.
                PolarVector pv = new PolarVector(_Coords, _Bearing, Math.PI / 2.0, _Radius);
                T3DVector end = pv.GetEndPoint();
                pv.AssignFromAngles(_Bearing + Math.PI, Math.PI / 2.0, _Radius);
                T3DVector start = pv.GetEndPoint();
                // Create a line from start to end
                double dx = end.X - start.X;
                double dy = end.Y - start.Y;
                double dz = end.Z - start.Z;

                double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // With a Radius below 0.05 the axis is shorter than 0.1, so the N is skipped.
                if (dist < 0.1) return;
                // Create the tip
                end.AssignValues(start.X + 0.1 * dx - 0.1 * dy, start.Y + 0.1 * dy + 0.1 * dx, start.Z);
                T3DVector tip = new T3DVector(start.X + 0.3 * dx - 0.1 * dy, start.Y + 0.3 * dy + 0.1 * dx, start.Z);
                gr.DrawLine(pen, viewport.WorldToRect(tip, rect), viewport.WorldToRect(end, rect));
                end.AssignValues(start.X + 0.1 * dx + 0.1 * dy, start.Y + 0.1 * dy - 0.1 * dx, start.Z);
                gr.DrawLine(pen, viewport.WorldToRect(tip, rect), viewport.WorldToRect(end, rect));
                tip.AssignValues(start.X + 0.3 * dx + 0.1 * dy, start.Y + 0.3 * dy - 0.1 * dx, start.Z);
                gr.DrawLine(pen, viewport.WorldToRect(tip, rect), viewport.WorldToRect(end, rect));
            }
        }
        #endregion
    }
}
