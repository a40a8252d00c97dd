/*
 * Models a north arrow: a point with a bearing and a radius, plus georeference values (two
 * reference points with latitude and longitude, a scale and an EPSG code). Those values are
 * stored, copied and serialized but used in no calculation here. The arrow tip, given by EndPoint,
 * is the second grip, and dragging it changes only the bearing. For printing, PrintRender picks
 * one of two drawings of the same seven-vertex outline with an N-shaped mark. One is drawn at the
 * entity's world position scaled by Radius. The other, when AlwaysPrint is set, is shifted to the
 * top-left corner of the print rectangle at a size tied to the print scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Galmevo.Utils;
using Galmevo.WinForms;
using DevExpress.XtraPrinting;

namespace Galmevo.EVLibrary.Entities
{
    [Galmevo.Utils.IO.XSerializable]
    public class NorthPointClass : BasePoint
    {
        public NorthPointClass() : base() { }

        public NorthPointClass(T3DVector aPt) : base()
        {
            this._Coords.AssignData(aPt);
        }

        public NorthPointClass(T3DVector aPt, Galmevo.EVLibrary.Entities.ILayer alayer)
            : base()
        {
            this._Coords.AssignData(aPt);
            this.Layer = alayer;
        }

        public NorthPointClass(T3DVector aPt, double bearing, double radius, Galmevo.EVLibrary.Entities.ILayer alayer)
            : base()
        {
            this._Coords.AssignData(aPt);
            // Bearing and Radius are taken as given; the georeference fields keep their defaults.
            this._Bearing = bearing;
            this._Radius = radius;
            this.Layer = alayer;
        }

        // Declarations and Accessors
        private string _EPSGCode;
        /// <summary>
        /// Bearing in radians. The print drawings rotate clockwise from +Y by it, so a bearing of
        /// π/2 turns the arrow tip toward +X.
        /// </summary>
        private double _Bearing;
        /// <summary>
        /// Arrow length from Coords to the tip in world units; it also sets the half-size of the
        /// extents box.
        /// </summary>
        private double _Radius = 5.0;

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


        /// <summary>
        /// XRef/YRef with Latitude/Longitude, and XRef2/YRef2 with Latitude2/Longitude2, form two
        /// reference pairs. Together with Scale and EPSGCode, they are only carried through XML and
        /// AssignData in this class.
        /// </summary>
        private double _XRef;
        public double XRef
        {
            get { return _XRef; }
            set { _XRef = value; }
        }
        private double _YRef;

        public double YRef
        {
            get { return _YRef; }
            set { _YRef = value; }
        }
        private double _Latitude;

        public double Latitude
        {
            get { return _Latitude; }
            set { _Latitude = value; }
        }
        private double _Longitude;

        public double Longitude
        {
            get { return _Longitude; }
            set { _Longitude = value; }
        }

        private double _XRef2;
        public double XRef2
        {
            get { return _XRef2; }
            set { _XRef2 = value; }
        }
        private double _YRef2;

        public double YRef2
        {
            get { return _YRef2; }
            set { _YRef2 = value; }
        }
        private double _Latitude2;

        public double Latitude2
        {
            get { return _Latitude2; }
            set { _Latitude2 = value; }
        }
        private double _Longitude2;

        public double Longitude2
        {
            get { return _Longitude2; }
            set { _Longitude2 = value; }
        }
        private double _Scale;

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


        /// <summary>
        /// When true, PrintRender draws the legend version of the arrow instead of the
        /// world-position version.
        /// </summary>
        private bool _AlwaysPrint;

        public bool AlwaysPrint
        {
            get { return _AlwaysPrint; }
            set { _AlwaysPrint = value; }
        }

        public static int NUMBER_VERTICES = 40;

        public override void GetExtents(T3DRectPrism extents)
        {
            // Square box of ±Radius in X and Y around Coords. Z is not widened, since the printed
            // arrow uses Coords.Z for every vertex.
            T3DVector dVec = new T3DVector(_Radius, _Radius, 0);
            extents.Include(_Coords.Add(dVec));
            extents.Include(_Coords.Sub(dVec));
        }

        public T3DVector EndPoint()
        {
            // Builds a PolarVector starting at Coords with horizontal angle Bearing, vertical
            // angle π/2 and length Radius, and returns its end point; this is grip 1.
            PolarVector vec = new PolarVector();
            vec.AssignStart(_Coords);
            vec.AssignFromAngles(_Bearing, Math.PI / 2, _Radius);
            T3DVector result = new T3DVector();
            vec.GetEndPoint(result);
            return result;
        }

        public override object Clone()
        {
            NorthPointClass newObj = new NorthPointClass();
            newObj.AssignData(this);
            return newObj;
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            base.ReadXml(reader);

            Galmevo.Utils.IO.XmlExtendedReader xr = reader as Galmevo.Utils.IO.XmlExtendedReader;

            // Keys are read in the order WriteXml writes them, with EPSG coming between Longitude
            // and XRef2.
            _Bearing = xr.ReadDouble("Bearing");
            _Radius = xr.ReadDouble("Radius");
            _XRef = xr.ReadDouble("XRef");
            _YRef = xr.ReadDouble("YRef");
            _Latitude = xr.ReadDouble("Latitude");
            _Longitude = xr.ReadDouble("Longitude");
            _EPSGCode = xr.ReadString("EPSG");
            _XRef2 = xr.ReadDouble("XRef2");
            _YRef2 = xr.ReadDouble("YRef2");
            _Latitude2 = xr.ReadDouble("Latitude2");
            _Longitude2 = xr.ReadDouble("Longitude2");
            _Scale = xr.ReadDouble("Scale");
            // AlwaysPrint passes its current value as the default, which is false on a freshly
            // constructed instance.
            _AlwaysPrint = xr.ReadBool("AlwaysPrint", _AlwaysPrint);
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);
            Galmevo.Utils.IO.XmlExtendedWriter w = writer as Galmevo.Utils.IO.XmlExtendedWriter;

            // Same keys and the same order as ReadXml, so the two must change together.
            w.WriteValue("Bearing", _Bearing);
            w.WriteValue("Radius", _Radius);
            w.WriteValue("XRef", _XRef);
            w.WriteValue("YRef", _YRef);
            w.WriteValue("Latitude", _Latitude);
            w.WriteValue("Longitude", _Longitude);
            w.WriteValue("EPSG", _EPSGCode);
            w.WriteValue("XRef2", _XRef2);
            w.WriteValue("YRef2", _YRef2);
            w.WriteValue("Latitude2", _Latitude2);
            w.WriteValue("Longitude2", _Longitude2);
            w.WriteValue("Scale", _Scale);
            w.WriteValue("AlwaysPrint", _AlwaysPrint);
        }

        public override void AssignData(object anObj, Galmevo.Utils.UndoManager.AssignDataType assignType)
        {
            NorthPointClass data = anObj as NorthPointClass;
            // Null or a non-NorthPointClass throws ArgumentException before anything is copied;
            // base data is copied before these fields.
            if (data == null)
                throw new ArgumentException("Attempted AssignData from non NorthPointClass object");
            base.AssignData(anObj, assignType);

            _Bearing = data._Bearing;
            _Radius = data._Radius;
            _XRef = data._XRef;
            _YRef = data._YRef;
            _Latitude = data._Latitude;
            _Longitude = data._Longitude;
            _XRef2 = data._XRef2;
            _YRef2 = data._YRef2;
            _Latitude2 = data._Latitude2;
            _Longitude2 = data._Longitude2;
            _EPSGCode = data._EPSGCode;
            _Scale = data._Scale;
            _AlwaysPrint = data._AlwaysPrint;
        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            // Only the OpenGL view gets a view object; any other viewer gets null.
            if (viewer is EVOpenGLControl)
                return new EVNorthPointViewObj(this, viewer);
            else
                return null;
        }

        #region Move Grips Methods Override

        public override IEnumerable<T3DVector> Grips()
        {
            // Grip 0 is Coords and grip 1 the arrow tip. GetGrip returns the tip for any number
            // other than 0.
            yield return _Coords;
            yield return EndPoint();
        }
        public override T3DVector GetGrip(int grip)
        {
            if (grip == 0)
                return this._Coords;
            else
                return EndPoint();
        }
        public override int GripCount() => 2;
        public override void Move(T3DVector offset, int grip)
        {
            // base.Move runs for every grip; this override adds handling only for grip 1.
            base.Move(offset, grip);

            if (grip == 1)
            {
                // Unlike EndPoint, no start is assigned, so the end point comes from the angles
                // and Radius alone. Adding the offset, normalizing and scaling back to Radius
                // keeps the length fixed and changes only the direction; HorzAngle then gives the
                // new bearing. Example: a tip at (0,5,0) dragged by (5,0,0) becomes (5,5,0),
                // rescaled to about (3.54,3.54,0).
                PolarVector vec = new PolarVector();
                vec.AssignFromAngles(_Bearing, Math.PI / 2, _Radius);
                T3DVector result = new T3DVector();
                vec.GetEndPoint(result);
                result.AddVector(offset);
                result.Normalize();
                result.Scale(_Radius);
                vec.AssignEnd(result);
                _Bearing = vec.HorzAngle();
            }
            AfterMove();
        }
        #endregion

        #region Information and Misc Methods

        public override string GetStatusString()
        {
            return Galmevo.EVLibrary.Properties.strResources.stNorthPoint;
        }

        public override void AddInformation(List<string> info, int grip)
        {
            info.Add(Galmevo.EVLibrary.Properties.strResources.stNorthPoint + " "
                + UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z));
            // Bearing is converted to the display angle unit and shown with no decimals.
            info.Add(String.Format("{0} {1} {2}",
                Galmevo.EVLibrary.Properties.strResources.stBearing, UnitsMgr.Convert(_Bearing, UnitType.Angle).ToString("f0"),
                UnitsMgr.UnitStr(UnitType.Angle)));
            base.AddInformation(info, grip);
        }

        public override string CopyText()
        {
            string s = "";
            // Tab-separated X, Y and Z to three decimals, then the stored bearing to two decimals
            // (not converted, unlike AddInformation), the type label and the layer name.
            s = String.Format("{0:f3}" + "\t" + "{1:f3}" + "\t" + "{2:f3}" + "\t" + "{3:f2}" + "\t"
                + "{4:f2}" + "\t" + "{5}", _Coords.X, _Coords.Y, _Coords.Z, _Bearing, Galmevo.EVLibrary.Properties.strResources.stNorthPoint, Layer.Name);
            return s;
        }

        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            return Galmevo.EVLibrary.Forms.frmEditNorthPointDlg.Execute(Galmevo.WinForms.AppUtils.MainForm, Owner, group);
        }

        public override void PrintRender(System.Drawing.Graphics gr, System.Drawing.Rectangle rect, IScalePrintViewport viewport)
        {
            // AlwaysPrint draws the arrow as a fixed-position legend inside the print rectangle;
            // otherwise it is drawn where Coords falls in the printed view.
            if (this.AlwaysPrint)
                this.PrintRenderLegend(gr, rect, viewport);
            else
                this.PrintRenderWorld(gr, rect, viewport);
        }

        private void PrintRenderLegend(System.Drawing.Graphics gr, System.Drawing.Rectangle rect, IScalePrintViewport viewport)
        {
            // draw a north arrow

            double[] normX = new double[7] { 0.0, 1.0, 0.5, 0.5, -0.5, -0.5, -1.0 };
            // Arrow outline in a unit frame pointing to +Y: tip (0,1), outer shoulders (±1,0.2),
            // inner shoulders (±0.5,0.2), and shaft ends at (±0.5,−1). Index i pairs normX[i] with
            // normY[i].
            double[] normY = new double[7] { 1.0, 0.2, 0.2, -1.0, -1.0, 0.2, 0.2 };
            // Uses the layer color, or black when the viewport prints in black and white.
            System.Drawing.Color color = _Layer.LayerColor;
            if (viewport.BlackAndWhite)
                color = System.Drawing.Color.Black;

            // A 100-pixel square converted to document units; start is its centre, measured from
            // the top-left of rect.
            float legreicon = GraphicsUnitConverter.Convert(100f, System.Drawing.GraphicsUnit.Pixel, System.Drawing.GraphicsUnit.Document);
            System.Drawing.PointF start = new System.Drawing.PointF(rect.Left + legreicon / 2.0f, rect.Top + legreicon / 2.0f);
            System.Drawing.PointF legpoint = viewport.WorldToRect(_Coords, rect);
            // vec is added to every projected point so that the projected Coords lands on start,
            // which moves the whole drawing into the legend corner.
            System.Drawing.SizeF vec = new System.Drawing.SizeF((start.X - legpoint.X), (start.Y - legpoint.Y));

            // pixelpermm is computed from 1000 / UserScale, so nlen, the arrow's world length,
            // changes with the print scale.
            float pixelpermm = DefaultReportViewport.MMToPixel(1000f / (float)viewport.UserScale);
            float nlen = legreicon * 0.1f / pixelpermm; // this is the original length multiplication in the normal x/y coordinate system 
                                                        // (as the bearing is applied afterwards to both X and Y) 
            using (System.Drawing.Pen pen = new System.Drawing.Pen(color))
            {
                // Dash style follows the layer's line style, and width 3 applies to every stroke.
                pen.DashStyle = EVOpenGLControl.DashStyleFromLayerLineStyle(_Layer.LineStyle);
                pen.Width = 3;

                // A 2D rotation by −Bearing, i.e. clockwise: the tip (0,1) maps to (sin Bearing,
                // cos Bearing), so Bearing π/2 puts it at (1,0). The rotated unit point is scaled
                // by nlen and offset from Coords.
                double x1 = normX[0] * Math.Cos(-_Bearing) - normY[0] * Math.Sin(-_Bearing);
                double y1 = normX[0] * Math.Sin(-_Bearing) + normY[0] * Math.Cos(-_Bearing);
                T3DVector c1 = new T3DVector(_Coords.X + (nlen * x1), _Coords.Y + (nlen * y1), _Coords.Z);

                System.Drawing.PointF endpoint = System.Drawing.PointF.Add(viewport.WorldToRect(c1, rect), vec);

                System.Drawing.PointF point;
                // Draws the six edges from vertex 0 to vertex 6; endpoint carries the previous
                // projected vertex forward.
                for (int i = 1; i < 7; i++)
                {
                    x1 = normX[i] * Math.Cos(-_Bearing) - normY[i] * Math.Sin(-_Bearing);
                    y1 = normX[i] * Math.Sin(-_Bearing) + normY[i] * Math.Cos(-_Bearing);
                    c1.AssignValues(_Coords.X + (nlen * x1), _Coords.Y + (nlen * y1), _Coords.Z);
                    point = System.Drawing.PointF.Add(viewport.WorldToRect(c1, rect), vec);
                    gr.DrawLine(pen, endpoint, point);
                    endpoint = point;
                }
                // Recomputes vertex 0 to draw the closing edge from vertex 6, which completes a
                // seven-edge outline.
                x1 = normX[0] * Math.Cos(-_Bearing) - normY[0] * Math.Sin(-_Bearing);
                y1 = normX[0] * Math.Sin(-_Bearing) + normY[0] * Math.Cos(-_Bearing);
                c1.AssignValues(_Coords.X + nlen * x1, _Coords.Y + nlen * y1, _Coords.Z);
                point = System.Drawing.PointF.Add(viewport.WorldToRect(c1, rect), vec);

                gr.DrawLine(pen, endpoint, point);

                // the upToNorthMagic  adjust the second line so that it link at the center point.
                double upToNorthMagic = 1.0 / 0.1;
                // nGrip is the point nlen along Bearing and nGripOrigin the point nlen the
                // opposite way, so vecNorth spans 2·nlen along the arrow.
                PolarVector vec2 = new PolarVector(_Coords, _Bearing, Math.PI / 2, nlen);
                T3DVector nGrip = vec2.GetEndPoint();
                vec2.AssignFromAngles(_Bearing + Math.PI, Math.PI / 2, nlen);
                T3DVector nGripOrigin = vec2.GetEndPoint();
                double vecNorthX = nGrip.X - nGripOrigin.X;
                double vecNorthY = nGrip.Y - nGripOrigin.Y;
                double vecNorthZ = nGrip.Z - nGripOrigin.Z;
                double vecNorthMagnitude = Math.Sqrt(vecNorthX * vecNorthX + vecNorthY * vecNorthY + vecNorthZ * vecNorthZ);
                if (vecNorthMagnitude >= 0.1)       // Only do this if line is longer than 0.1
                {
                    // With v = vecNorth and p = (−vecNorthY, vecNorthX)/10 (a quarter turn of v at
                    // a tenth of its length), the strokes join O+0.3v+0.1p to O+0.1v+0.1p,
                    // O+0.3v+0.1p to O+0.1v−0.1p, and O+0.3v−0.1p to O+0.1v−0.1p, where O is
                    // nGripOrigin. Example: v = (0,10,0) gives p = (−1,0,0), strokes at x = −1 and
                    // x = 1 between y = 1 and y = 3, joined by a diagonal: an N upright along the
                    // arrow.
                    nGrip.AssignValues(nGripOrigin.X + 0.1 * vecNorthX - vecNorthY / upToNorthMagic,
                            nGripOrigin.Y + 0.1 * vecNorthY + vecNorthX / upToNorthMagic,
                            nGripOrigin.Z);
                    T3DVector tpoint = new T3DVector(nGripOrigin.X + 0.3 * vecNorthX - vecNorthY / upToNorthMagic,
                            nGripOrigin.Y + 0.3 * vecNorthY + vecNorthX / upToNorthMagic,
                            nGripOrigin.Z);
                    // Each stroke is projected and shifted by vec, the same as the outline.
                    gr.DrawLine(pen,
                        System.Drawing.PointF.Add(viewport.WorldToRect(tpoint, rect), vec),
                        System.Drawing.PointF.Add(viewport.WorldToRect(nGrip, rect), vec));
                    nGrip.AssignValues(nGripOrigin.X + 0.1 * vecNorthX + vecNorthY / upToNorthMagic,
                        nGripOrigin.Y + 0.1 * vecNorthY - vecNorthX / upToNorthMagic,
                        nGripOrigin.Z);
                    gr.DrawLine(pen,
                        System.Drawing.PointF.Add(viewport.WorldToRect(tpoint, rect), vec),
                        System.Drawing.PointF.Add(viewport.WorldToRect(nGrip, rect), vec));
                    tpoint.AssignValues(nGripOrigin.X + 0.3 * vecNorthX + vecNorthY / upToNorthMagic,
                            nGripOrigin.Y + 0.3 * vecNorthY - vecNorthX / upToNorthMagic,
                            nGripOrigin.Z);
                    gr.DrawLine(pen,
                        System.Drawing.PointF.Add(viewport.WorldToRect(tpoint, rect), vec),
                        System.Drawing.PointF.Add(viewport.WorldToRect(nGrip, rect), vec));
                }
            }
        }

        /// <summary>
        /// Draws the same outline and N mark as PrintRenderLegend, but scaled by Radius and placed
        /// at Coords' own projected position with no shift.
        /// </summary>
        private void PrintRenderWorld(System.Drawing.Graphics gr, System.Drawing.Rectangle rect, IScalePrintViewport viewport)
        {
            // draw a north arrow

            double[] normX = new double[7] { 0.0, 1.0, 0.5, 0.5, -0.5, -0.5, -1.0 };
            double[] normY = new double[7] { 1.0, 0.2, 0.2, -1.0, -1.0, 0.2, 0.2 };
            System.Drawing.Color color = _Layer.LayerColor;
            if (viewport.BlackAndWhite)
                color = System.Drawing.Color.Black;

            using (System.Drawing.Pen pen = new System.Drawing.Pen(color))
            {
                pen.DashStyle = EVOpenGLControl.DashStyleFromLayerLineStyle(_Layer.LineStyle);
                pen.Width = 3;

                // rotate the normalized arrow coordinate and draw
                double x1 = normX[0] * Math.Cos(-_Bearing) - normY[0] * Math.Sin(-_Bearing);
                double y1 = normX[0] * Math.Sin(-_Bearing) + normY[0] * Math.Cos(-_Bearing);
                // Vertices use Radius instead of nlen, so the printed size follows the world size
                // and the print scale.
                T3DVector c1 = new T3DVector(_Coords.X + (_Radius * x1), _Coords.Y + (_Radius * y1), _Coords.Z);
                System.Drawing.Point endpoint = viewport.WorldToRect(c1, rect);
                System.Drawing.Point point;
                for (int i = 1; i < 7; i++)
                {
                    x1 = normX[i] * Math.Cos(-_Bearing) - normY[i] * Math.Sin(-_Bearing);
                    y1 = normX[i] * Math.Sin(-_Bearing) + normY[i] * Math.Cos(-_Bearing);
                    c1.AssignValues(_Coords.X + (_Radius * x1), _Coords.Y + (_Radius * y1), _Coords.Z);
                    point = viewport.WorldToRect(c1, rect);
                    gr.DrawLine(pen, endpoint, point);
                    endpoint = point;
                }
                // Closing edge back to vertex 0, as in the legend drawing.
                x1 = normX[0] * Math.Cos(-_Bearing) - normY[0] * Math.Sin(-_Bearing);
                y1 = normX[0] * Math.Sin(-_Bearing) + normY[0] * Math.Cos(-_Bearing);
                c1.AssignValues(_Coords.X + _Radius * x1, _Coords.Y + _Radius * y1, _Coords.Z);
                point = viewport.WorldToRect(c1, rect);

                gr.DrawLine(pen, endpoint, point);

                // A cross reaching 5 drawing units each way marks Coords itself; the legend
                // drawing has no such mark.
                point = viewport.WorldToRect(_Coords, rect);
                gr.DrawLine(pen, point.X - 5, point.Y, point.X + 5, point.Y);
                gr.DrawLine(pen, point.X, point.Y - 5, point.X, point.Y + 5);

                // the upToNorthMagic  adjust the second line so that it link at the center point.
                double upToNorthMagic = 1.0 / 0.1;
                // Same N construction as the legend, here with vecNorth 2·Radius long; the mark is
                // skipped when that length is under 0.1.
                PolarVector vec = new PolarVector(_Coords, _Bearing, Math.PI / 2, _Radius);
                T3DVector nGrip = vec.GetEndPoint();
                vec.AssignFromAngles(_Bearing + Math.PI, Math.PI / 2, _Radius);
                T3DVector nGripOrigin = vec.GetEndPoint();
                double vecNorthX = nGrip.X - nGripOrigin.X;
                double vecNorthY = nGrip.Y - nGripOrigin.Y;
                double vecNorthZ = nGrip.Z - nGripOrigin.Z;
                double vecNorthMagnitude = Math.Sqrt(vecNorthX * vecNorthX + vecNorthY * vecNorthY + vecNorthZ * vecNorthZ);
                if (vecNorthMagnitude >= 0.1)       // Only do this if line is longer than 0.1
                {
                    nGrip.AssignValues(nGripOrigin.X + 0.1 * vecNorthX - vecNorthY / upToNorthMagic,
                            nGripOrigin.Y + 0.1 * vecNorthY + vecNorthX / upToNorthMagic,
                            nGripOrigin.Z);
                    // point holds the projected end of the first stroke, on the +p side.
                    point = viewport.WorldToRect(nGrip, rect);
                    T3DVector tpoint = new T3DVector(nGripOrigin.X + 0.3 * vecNorthX - vecNorthY / upToNorthMagic,
                            nGripOrigin.Y + 0.3 * vecNorthY + vecNorthX / upToNorthMagic,
                            nGripOrigin.Z);
                    gr.DrawLine(pen, viewport.WorldToRect(tpoint, rect), point);
                    nGrip.AssignValues(nGripOrigin.X + 0.1 * vecNorthX + vecNorthY / upToNorthMagic,
                        nGripOrigin.Y + 0.1 * vecNorthY - vecNorthX / upToNorthMagic,
                        nGripOrigin.Z);
                    // point now holds the end on the −p side, shared by the diagonal and the last
                    // stroke.
                    point = viewport.WorldToRect(nGrip, rect);
                    gr.DrawLine(pen, viewport.WorldToRect(tpoint, rect), point);
                    tpoint.AssignValues(nGripOrigin.X + 0.3 * vecNorthX + vecNorthY / upToNorthMagic,
                            nGripOrigin.Y + 0.3 * vecNorthY - vecNorthX / upToNorthMagic,
                            nGripOrigin.Z);
                    gr.DrawLine(pen, viewport.WorldToRect(tpoint, rect), point);
                }

            }
        }
        #endregion
    }
}
