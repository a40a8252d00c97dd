/*
 * Represents a 3D entity whose ordered coordinate list is treated as a point cloud, an open
 * polyline or a closed polygon, according to its PolylineClassType. It adds an optional label with
 * a placement and a font size. Clone and AssignData copy the label fields after the base data, and
 * ReadXml and WriteXml store them after the base entries under matching names. Printing projects
 * each coordinate through the viewport once, then draws crosses, a line or a polygon with optional
 * fill and a label, depending on the type. DXF export writes one polyline, closed for polygons, or
 * one point per coordinate.
 */
using Galmevo.Utils.IO;
using Galmevo.WinForms;
using DevExpress.XtraPrinting;
using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Forms;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// Each constructor enables rotation; the coordinate list itself lives in the base class as
    /// _Coords.
    /// </summary>
    [XSerializable]
    public class PolylineClass : BasePolyline, System.Xml.Serialization.IXmlSerializable
    {
        private string _DisplayText;
        private DisplayTextLocation _DisplayTextLoc;
        /// <summary>
        /// Index of the focused vertex, with -1 meaning none.
        /// </summary>
        private int _FocusedGrip = -1;

        /// <summary>
        /// Point size used when printing labels; it is also the fallback when the XML has no
        /// FontSize entry.
        /// </summary>
        private int _FontSize = 7;

        public PolylineClass()
           : base()
        {
            _CanRotate = true;
        }

        public PolylineClass(PolylineClassType atype)
            : base(atype)
        {
            _CanRotate = true;
        }

        public PolylineClass(PolylineClassType atype, ILayer layer)
            : base(atype, layer)
        {
            _CanRotate = true;
        }

        public PolylineClass(PolylineClassType atype, ILayer layer, IEnumerable<T3DVector> points)
            : base(atype, layer)
        {
            _CanRotate = true;
            // The points are appended in enumeration order, after the base constructor has set the
            // type and layer.
            _Coords.AddRange(points);
        }

        /// <summary>
        /// A closed source polyline becomes a Polygon and an open one a Polyline; its coordinates
        /// and colour are taken over, but no label fields are.
        /// </summary>
        public PolylineClass(ILayer layer, EVPolyline poly)
            : base(poly.Closed ? PolylineClassType.Polygon : PolylineClassType.Polyline, layer)
        {
            _Coords.AddRange(poly.CoordsList);
            DrawingColor = poly.DrawingColor;
            _CanRotate = true;
        }

	    #region BaseEntity Overrides
        /// <summary>
        /// Returns the arithmetic mean of all vertices: for (0,0,0), (2,0,0), (2,2,0) and (0,2,0)
        /// the sum is (4,4,0), which is scaled by 1/4 to (1,1,0).
        /// </summary>
        public override T3DVector GetCentre()
        {
            T3DVector aVect = new T3DVector();

            //single polyline, go thiugh it
            foreach (T3DVector c in _Coords)
                c.AddToVector(aVect);

            // This guard keeps an empty list from dividing by zero; in that case the freshly
            // constructed vector is returned unscaled.
            if (_Coords.Count > 0)
                aVect.Scale(1.0 / Convert.ToDouble(_Coords.Count));
        
            return aVect;
        }

        /// <summary>
        /// The base rotation runs first, then every vertex is transformed in place by the same
        /// transform, and only then is AfterMove called.
        /// </summary>
        public override void Rotate(double angleRotate, T3DVector normal, T3DTransform trans)
        {
            base.Rotate(angleRotate, normal, trans);

            foreach (T3DVector c in _Coords)
                trans.ApplyTransform(c);


            AfterMove();
        }
        #endregion

        public int FocusedGrip
        {
            get { return _FocusedGrip; }
            // Values past the last index are clamped to Count - 1: with four vertices, 9 becomes
            // 3, and on an empty list any value above -1 becomes -1. Smaller values, including
            // negatives, are stored unchanged.
            set { if (value > _Coords.Count - 1) _FocusedGrip = _Coords.Count - 1; else _FocusedGrip = value; }
        }


        /// <summary>
        /// Builds a description from a type-specific resource format, the layer name and the vertex
        /// count; Polygon and any other type use the third format.
        /// </summary>
        public string ID
        {
            get
            {
                switch (_PolylineType)
                {
                    case PolylineClassType.Points:
                        return string.Format(Properties.strResources.stPolylineClassID1,
                                             Layer.Name, _Coords.Count);
                    case PolylineClassType.Polyline:
                        return string.Format(Properties.strResources.stPolylineClassID2,
                                             Layer.Name, _Coords.Count);
                    default:
                        return string.Format(Properties.strResources.stPolylineClassID3,
                                             Layer.Name, _Coords.Count);
                }
            }
        }

        /// <summary>
        /// Chooses where a polygon's printed label goes: centred on the mean of its projected
        /// vertices, or on its first vertex. Polylines always label at the first vertex.
        /// </summary>
        public enum DisplayTextLocation
        {
            centre,
            edge
        }

        public string DisplayText
        {
            get { return _DisplayText; }
            set { _DisplayText = value; }
        }

        public DisplayTextLocation DisplayTextLoc
        {
            get { return _DisplayTextLoc; }
            set { _DisplayTextLoc = value; }
        }

        public int FontSize
        {
            get { return _FontSize; }
            set { _FontSize = value; }
        }

        #region BaseObj Overrides

        /// <summary>
        /// Removes the vertex at index i, so i must be in range, then calls the AfterDelete hook,
        /// which does nothing here and can be overridden by subclasses.
        /// </summary>
        public void AtDelete(int i)
        {
            _Coords.RemoveAt(i);
            AfterDelete();
        }

        public virtual void AfterDelete()
        {
        }

        /// <summary>
        /// Creates an empty instance and copies this one's base data and label fields into it
        /// through AssignData.
        /// </summary>
        public override object Clone()
        {
            PolylineClass aResult = new PolylineClass();
            aResult.AssignData(this);
            return aResult;
        }

        /// <summary>
        /// Reads the base data first, then the label fields in the order WriteXml writes them. A
        /// missing Tag leaves the label null, and a missing FontSize keeps the current size.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);

            // The typed read helpers below need an XmlExtendedReader.
            XmlExtendedReader aReader = reader as XmlExtendedReader;
            //internal vars
            _DisplayText = aReader.ReadString("Tag", null);
            _FontSize = aReader.ReadInt("FontSize", _FontSize);
            _DisplayTextLoc = (DisplayTextLocation)aReader.ReadEnum("DisplayTextLocation", typeof(DisplayTextLocation));
        }
    

        /// <summary>
        /// Two entities match only if the base comparison passes and both have the same
        /// PolylineType; the &amp;&amp; short-circuits, so the type check runs only after the base
        /// check succeeds.
        /// </summary>
        public override bool IsLike(IEntity testEntity)
        {
            PolylineClass testPoly = testEntity as PolylineClass;
            return base.IsLike(testEntity) &&
                   this._PolylineType == testPoly._PolylineType;
        }

        /// <summary>
        /// The element names written here must stay identical to those read in ReadXml, or saved
        /// labels will not load back.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            XmlExtendedWriter aWriter = writer as XmlExtendedWriter;
            //internal vars
            aWriter.WriteValue("Tag", _DisplayText);
            aWriter.WriteValue("FontSize", _FontSize);
            aWriter.WriteValue("DisplayTextLocation", _DisplayTextLoc);
        }

        public override void AssignData(object anObj, AssignDataType assignType)
        {

            PolylineClass obj = anObj as PolylineClass;

            // The type is checked before anything is copied, so a wrong argument throws and leaves
            // this object unchanged.
            if (obj == null)
            {
                throw new System.ArgumentException("Attempted AssignData from non PolylineClass object");
            }

            base.AssignData(anObj, assignType);
            _DisplayText = obj.DisplayText;
            _FontSize = obj._FontSize;
            _DisplayTextLoc = obj._DisplayTextLoc;
        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            // Only an OpenGL viewer gets a view object; any other viewer gets null.
            if (viewer is EVOpenGLControl)
                return new EVPolylineViewObj(this, viewer);
            else
                return null;
        }

        public override string GetStatusString()
        {
            switch (_PolylineType)
            {
                case PolylineClassType.Polyline:
                    return Properties.strResources.st3DPolyline;
                case PolylineClassType.Polygon:
                    return Properties.strResources.st3DPolygon;
                case PolylineClassType.Points:
                    return Properties.strResources.st3DPointCloud;
            }

            // Types not listed above fall back to the polyline text.
            return Properties.strResources.st3DPolyline;
        }

        /// <summary>
        /// The first line uses the format that includes the label only when a label is set. A grip
        /// above -1 adds that vertex's coordinates. Polylines add their converted length and
        /// polygons their perimeter, while point clouds add neither.
        /// </summary>
        public override void AddInformation(List<string> info, int grip)
        {
            if (_DisplayText == null)
                info.Add(string.Format(Properties.strResources.stPolylineInformation, GetStatusString(), _Coords.Count));
            else
                info.Add(string.Format(Properties.strResources.stPolylineInformation1, GetStatusString(), _Coords.Count, _DisplayText));
          
            // grip indexes CoordsList directly, so it must be below the vertex count.
            if (grip > -1)
                info.Add(Properties.strResources.st3DPoint + " " + UIEditControlsMgr.ShowCoords(null, CoordsList[grip].X, CoordsList[grip].Y, CoordsList[grip].Z));

            if (_PolylineType == PolylineClassType.Polyline)
                info.Add(string.Format(Properties.strResources.stLength, UnitsMgr.Convert(EVGeometricAlgor.Get3DLength(_Coords), UnitType.Distance), UnitsMgr.UnitStr(UnitType.Distance)));
            else if (_PolylineType == PolylineClassType.Polygon)
                info.Add(string.Format(Properties.strResources.stLength, UnitsMgr.Convert(EVGeometricAlgor.Get3DPerimeter(_Coords), UnitType.Distance), UnitsMgr.UnitStr(UnitType.Distance)));
            base.AddInformation(info, grip);
		
        }

        public override string ToString()
        {
            return string.Format(Properties.strResources.stPolylineToString, _PolylineType.ToString(), _Coords.Count.ToString(), this.Layer.Name, _DisplayText ?? "");
        }

        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            return frmEditPolyline.Execute(AppUtils.MainForm, this.Owner, group, editViewObj, grip);
        }

        /// <summary>
        /// Projects each vertex to page coordinates once, then draws according to the type. Labels
        /// are always black, and they appear only if the layer shows labels and the text is not
        /// blank.
        /// </summary>
        public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint)
        {
            // With fewer than two vertices nothing is printed, and this includes point clouds.
            if (_Coords.Count < 2)
                return;

            Point[] pts = new Point[_Coords.Count];
            for (int i = 0; i < _Coords.Count; i++)
                pts[i] = viewport.WorldToRect(_Coords[i], rect);

            Color lineCol = GetColor(viewport.BlackAndWhite, viewport.UseLayerColor);
            switch (_PolylineType)
            {   
                case PolylineClassType.Points:
                    using (Pen aPen = new Pen(lineCol))
                    {
                        foreach (Point pt in pts)
                        {
                            // Each point is drawn as a cross reaching 5 units on either side of
                            // its projected position.
                            gr.DrawLine(aPen, pt.X - 5, pt.Y, pt.X + 5, pt.Y);
                            gr.DrawLine(aPen, pt.X, pt.Y - 5, pt.X, pt.Y + 5);
                        }
                    }
                    break;
                case PolylineClassType.Polyline:
                    // Line colour, weight and dash pattern come from GetColor and the layer
                    // settings.
                    using (Pen aPen = EVOpenGLControl.CustomDashPen(lineCol, _Layer.LineWeight, _Layer.LineStyle))
                        gr.DrawLines(aPen, pts);

                    // A polyline label is drawn from the first vertex, with no measuring or
                    // centring.
                    if (_Layer.ShowLabels && !string.IsNullOrWhiteSpace(_DisplayText))
                    {
                        Color txtColor = Color.Black;
                        using (Brush txtBrush = new SolidBrush(txtColor))
                        using (Font aFont = new Font(viewport.TextPrintFont.FontFamily, FontSize))
                            gr.DrawString(_DisplayText, aFont, txtBrush, pts[0].X, pts[0].Y);
                    }

                    break;

                case PolylineClassType.Polygon:

                    using (Pen aPen = EVOpenGLControl.CustomDashPen(lineCol, _Layer.LineWeight, _Layer.LineStyle))
                    {
                        // The fill uses the line colour at alpha 32 of 255 and is painted before
                        // the outline, so the outline stays on top.
                        if (_Layer.InFillPolygons)
                            using (var brush = new SolidBrush(Color.FromArgb(32, lineCol)))
                                gr.FillPolygon(brush, pts);

                        gr.DrawPolygon(aPen, pts);
                    }

                    if (_Layer.ShowLabels && !string.IsNullOrWhiteSpace(_DisplayText) && pts.Length != 0)
                    {
                        // Centre placement averages the projected vertices: (0,0), (100,0),
                        // (100,50) and (0,50) give (50,25). The text is then shifted by half its
                        // measured size so that it is centred on that point.
                        if (_DisplayTextLoc == DisplayTextLocation.centre)
                        {
                            float cx = 0;
                            float cy = 0;
                            foreach (Point pt in pts)
                            {
                                cx += pt.X;
                                cy += pt.Y;
                            }

                            cx /= pts.Length;
                            cy /= pts.Length;

                            Color txtColor = Color.Black;
                            using (Brush txtBrush = new SolidBrush(txtColor))
                            using (Font aFont = new Font(viewport.TextPrintFont.FontFamily, FontSize))
                            {
                                SizeF aSize = gr.MeasureString(_DisplayText, aFont);
                                gr.DrawString(_DisplayText, aFont, txtBrush, cx - (aSize.Width / 2), cy - (aSize.Height / 2));
                            }
                        }
                        else
                        {
                            // Edge placement centres the text on the first projected vertex.
                            Color txtColor = Color.Black;
                            using (Brush txtBrush = new SolidBrush(txtColor))
                            using (Font aFont = new Font(viewport.TextPrintFont.FontFamily, FontSize))
                            {
                                SizeF aSize = gr.MeasureString(_DisplayText, aFont);
                                gr.DrawString(_DisplayText, aFont, txtBrush, pts[0].X - (aSize.Width / 2), pts[0].Y - (aSize.Height / 2));
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The undo cost is counted as the number of vertices.
        /// </summary>
        public override int UndoSize()
        {
            return _Coords.Count;
        }

        /// <summary>
        /// Polylines and polygons are written as one DXF polyline each, differing only in the
        /// closed flag, and point clouds as one DXF point per coordinate. Other types write
        /// nothing, and the method returns true in every case.
        /// </summary>
        public override bool WriteDXF(StringBuilder sb, int bestColor)
        {
            switch (this.PolylineType)
            {
                case PolylineClassType.Polyline:
                    EVDxfHelper.WriteDxfPolyline(sb, this.Layer.Name, bestColor, this.CoordsList, false);
                    break;

                case PolylineClassType.Polygon:
                    EVDxfHelper.WriteDxfPolyline(sb, this.Layer.Name, bestColor, this.CoordsList, true);
                    break;

                case PolylineClassType.Points:
                    for (var i = 0; i < this.CoordsList.Count; ++i)
                        EVDxfHelper.WriteDxfPoint(sb, this.Layer.Name, bestColor, this.CoordsList[i]);
                    break;
            }

            return true;
        }
        #endregion
    }
}
