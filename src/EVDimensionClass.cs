/*
 * Models a dimension between two 3D points and reports its length, bearing and dip. It reads and
 * writes itself through the extended XML reader and writer, prints on a GDI+ page and writes DXF
 * entities. The two end points are the only geometric state: grips, moves, transforms, printing
 * and export all read or change them. Printing and DXF export each choose between a simple and an
 * advanced layout. The advanced layout is used only when AdvancedMode is set and the measurement
 * text is wider than the dimension line itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Drawing;
using System.Drawing.Drawing2D;
using Galmevo.Utils.IO;
using Galmevo.WinForms;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Properties;
using Galmevo.EVLibrary.Forms;

namespace Galmevo.EVLibrary {
	#region EVDimensionClass
	///	<summary>
	/// Dimension Class
	///	</summary>

	[XSerializable]
	public class EVDimensionClass : BaseEntity, ICoordinateList {
    public static int NUMBER_VERTICES = 40;
    /// <summary>
    /// DXF sizes are in drawing units, and the rake is a fraction of the head size. These are
    /// public static fields, so a change to any of them affects every dimension exported
    /// afterwards.
    /// </summary>
    public static float DXF_HEAD_SIZE = 0.1F;
    public static float DXF_HEAD_RAKE = 0.5F;
    public static float DXF_LINE_SIZE = 0.3F;
    public static float DXF_TEXT_HEIGHT = 0.1F;

    /// <summary>
    /// Allows the advanced layout, with arrows outside the points, in both printing and DXF. It
    /// takes effect only for dimensions too short to hold their text.
    /// </summary>
    private bool _AdvancedMode;
    public bool AdvancedMode {
      get { return _AdvancedMode; }
      set { _AdvancedMode = value; }
    }

    /// <summary>
    /// Start and end of the dimension, in world coordinates; the grips handed to callers are these
    /// same objects.
    /// </summary>
    private T3DVector _Coords = new T3DVector();
    private T3DVector _EndCoords = new T3DVector();

    #region Construct Destruct
    public EVDimensionClass()
      : base() {
      _AdvancedMode = false;
    }
    /// <summary>
    /// Copies the data of both points into this dimension's own vectors, so the two arguments are
    /// not held by it.
    /// </summary>
    public EVDimensionClass(T3DVector aPt, T3DVector bPt)
      : this() {
      _Coords.AssignData(aPt, AssignDataType.AssignNew);
      _EndCoords.AssignData(bPt, AssignDataType.AssignNew);
    }
    public EVDimensionClass(T3DVector aPt, T3DVector bPt, ILayer alayer)
      : this() {
      _Coords.AssignData(aPt, AssignDataType.AssignNew);
      _EndCoords.AssignData(bPt, AssignDataType.AssignNew);
      this.Layer = alayer;
    }
    #endregion;

    #region Public Properties
    public T3DVector Coords {
      get { return _Coords; }
      set { _Coords = value; }
    }
    public T3DVector EndCoords {
      get { return _EndCoords; }
      set { _EndCoords = value; }
    }
    /// <summary>
    /// Builds a new two-item list, start then end, on each read.
    /// </summary>
    public List<T3DVector> CoordsList { 
      get { return this.GetCoordsList(); } 
    }

    public double Length {
      get { return EVGeometricAlgor.Distance3D(_Coords, _EndCoords); }
    }
    public double Bearing {
      get {
        PolarVector vec = new PolarVector();
        vec.AssignStart(_Coords);
        vec.AssignEnd(_EndCoords);
        return vec.HorzAngle();
      }
    }
    /// <summary>
    /// Takes the vertical angle that PolarVector reports for start to end and subtracts a quarter
    /// turn from it.
    /// </summary>
    public double Dip {
      get {
        PolarVector vec = new PolarVector();
        vec.AssignStart(_Coords);
        vec.AssignEnd(_EndCoords);
        return vec.VertAngle() - Math.PI / 2.0;
      }
    }
    #endregion

    public override IEnumerable<T3DVector> GetExtentPoints() {
      yield return _Coords;
      yield return _EndCoords;
    }

    private List<T3DVector> GetCoordsList() {
      List<T3DVector> list = new List<T3DVector>();
      list.Add(_Coords);
      list.Add(_EndCoords);
      return list;
    }

    #region Overrides
    // This object doesn't work as a parent and we need to do our own AssignData
    // use one that uses our version of AssignData
    public override object Clone() {
      // Builds an empty dimension and fills it through this class's AssignData, so both points are
      // taken as clones.
      EVDimensionClass aDim = new EVDimensionClass();
      aDim.AssignData(this, AssignDataType.AssignNew);
      return aDim;
    }

    public override void ReadXml(XmlReader reader) {
      // Base fields come first, then Coords and then EndCoords, in the same order WriteXml writes
      // them.
      base.ReadXml(reader);

      XmlExtendedReader aReader = reader as XmlExtendedReader;
      // Debug.Assert runs only in debug builds.
      System.Diagnostics.Debug.Assert(aReader != null, "Xml Extended Reader required for DimensionClass");

      _Coords = (T3DVector)aReader.ReadObjectValue("Coords");
      _EndCoords = (T3DVector)aReader.ReadObjectValue("EndCoords");
    }

    public override void WriteXml(XmlWriter writer) {
      base.WriteXml(writer);

      XmlExtendedWriter aWriter = writer as XmlExtendedWriter;
      System.Diagnostics.Debug.Assert(aWriter != null, "Xml Extended Writer required for DimensionClass");

      aWriter.WriteValue("Coords", _Coords);
      aWriter.WriteValue("EndCoords", _EndCoords);
    }

    public override void AssignData(object anObj, AssignDataType assignType) {
      EVDimensionClass aDim = anObj as EVDimensionClass;
      if (aDim == null) {
        throw new ArgumentException("Attempted AssignData from non DimensionClass object");
      }
      // The base always receives AssignNew, whatever assignType the caller passed.
      base.AssignData(anObj, AssignDataType.AssignNew);

      // Takes each point through Clone rather than sharing the source's vector references.
      _Coords = (T3DVector)aDim._Coords.Clone();
      _EndCoords = (T3DVector)aDim._EndCoords.Clone();
    }

    public override IViewObject GetViewObject(IDataView viewer) {
      // Only OpenGL viewers get a view object; any other viewer gets null.
      if (viewer is EVOpenGLControl) {
        return new EVDimensionViewObj(this, viewer);
      }
      return null;
    }

    public override T3DVector GetOrigin() {
      // Returns a new vector built from the start point, not the field itself.
      return new T3DVector(_Coords);
    }

    public override void TransformMove(T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotate, bool provUndo) {
      base.TransformMove(aMoveTrans, scale, angle, rotate, provUndo);

      // The move transform is applied in place to both points; scale, angle and rotate reach the
      // base call only.
      aMoveTrans.ApplyTransform(_Coords);
      aMoveTrans.ApplyTransform(_EndCoords);
      MovedFlag = true;
    }
    public override IEnumerable<T3DVector> Grips() {
      yield return _Coords;
      yield return _EndCoords;
    }
    public override T3DVector GetGrip(int grip) {
      // Grip 0 is the start point; any other index, including -1, returns the end point.
      if (grip == 0)
        return _Coords;
      else
        return _EndCoords;
    }
    public override int GripCount() {
      return 2;
    }

    public override void Move(T3DVector offset, int grip) {
      base.Move(offset, grip);

      // Grip -1 shifts both points by the offset, grip 0 only the start, and any other value only
      // the end.
      if (grip == -1) {
        _Coords.AddVector(offset);
        _EndCoords.AddVector(offset);
      } else if (grip == 0) {
        _Coords.AddVector(offset);
      } else
        _EndCoords.AddVector(offset);
      AfterMove();
    }

    public override string GetStatusString() {
      return strResources.stDimensionObj;
    }
    public override void AddInformation(List<string> info, int grip) {
      info.Add(strResources.stDimensionObj + " " + UIEditControlsMgr.ShowCoords(null, _Coords.X, _Coords.Y, _Coords.Z));
      info.Add(strResources.st3DArrowEnd + " " + UIEditControlsMgr.ShowCoords(null, _EndCoords.X, _EndCoords.Y, _EndCoords.Z));
      info.Add(UIEditControlsMgr.ShowMeasure(strResources.stLength, Length));
      info.Add(string.Format(strResources.stBearingDip, 
            UnitsMgr.Convert(Bearing, UnitType.Degrees).ToString(UIEditControlsMgr.UINumberFormat("BEARING")),
            UnitsMgr.Convert(Dip, UnitType.Degrees).ToString(UIEditControlsMgr.UINumberFormat("DIP_ANGLE"))));
      base.AddInformation(info, grip);
    }

    public override string CopyText() {
      // Tab-separated start and end coordinates to three decimals, followed by the arrow label.
      return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3:f3}\t{4:f3}\t{5:f3}\t{6}",
          _Coords.X, _Coords.Y, _Coords.Z,
          _EndCoords.X, _EndCoords.Y, _EndCoords.Z,
          strResources.st3DArrow,
          Layer.Name);
    }

    public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip) {
      return frmEditDimensionDlg.Execute(AppUtils.MainForm, Owner, group);
    }

    private T3DVector OrientVec = new T3DVector();

    public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint) {
      // The label is the true 3D length, even though the line is drawn from projected page points.
      string disp = UIEditControlsMgr.ShowMeasure("{0}{1}", EVGeometricAlgor.Distance3D(_Coords, _EndCoords));

		  SizeF sz = gr.MeasureString(disp, viewport.TextPrintFont);

		  Point ptStart = viewport.WorldToRect(_Coords, rect);
		  Point ptEnd = viewport.WorldToRect(_EndCoords, rect);

      float lineLength = ptEnd.X - ptStart.X;
      float lineLength2 = ptEnd.Y - ptStart.Y;

      float lineLen = (float)Math.Sqrt(lineLength * lineLength + lineLength2 * lineLength2);
      // A dimension that projects to a single page point is not drawn, which also keeps both print
      // helpers from dividing by zero.
      if (lineLen == 0)
        return;

      if (!_AdvancedMode) {
        PrintSimple(gr, rect, viewport, disp);
        return;
      }

      // Example: text 60 px wide on a 40 px line uses the advanced layout; on a 100 px line it
      // uses the simple one.
      if (sz.Width > lineLen)
        PrintAdvanced(gr, rect, viewport, disp);
      else
        PrintSimple(gr, rect, viewport, disp);
    }

    private void PrintAdvanced(Graphics gr, Rectangle rect, IScalePrintViewport viewport, string s) {
      // Length in page pixels of the extension beyond each end and of each half-tick.
      const float arrowHead = 5;

      Point ptStart = viewport.WorldToRect(_Coords, rect);
      Point ptEnd = viewport.WorldToRect(_EndCoords,  rect);
      float lineLength = ptEnd.X - ptStart.X;
      float lineLength2 = ptEnd.Y - ptStart.Y;
      float lineLen = (float)Math.Sqrt(lineLength * lineLength + lineLength2 * lineLength2);
      // Turns the page-space delta into a unit direction. It relies on PrintRender having returned
      // already for a zero length.
      lineLength /= lineLen;
      lineLength2 /= lineLen;

      Color lineClr = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;
      using (Pen aPen = new Pen(lineClr)) {
        // The two extension lines run outward beyond each end; no line is drawn between the points
        // in this layout.
        gr.DrawLine(aPen, new PointF(
            ptStart.X - arrowHead * lineLength,
            ptStart.Y - arrowHead * lineLength2),
            new PointF(ptStart.X, ptStart.Y));
        gr.DrawLine(aPen, new PointF(
            ptEnd.X + arrowHead * lineLength,
            ptEnd.Y + arrowHead * lineLength2),
            new PointF(ptEnd.X, ptEnd.Y));

        // Each tick is perpendicular to the line and centred on its end point. Example: start
        // (0,0) and end (30,40) give the unit vector (0.6,0.8), so the end tick runs from (26,43)
        // to (34,37).
        gr.DrawLine(aPen, new PointF(ptEnd.X - arrowHead * lineLength2,
                                     ptEnd.Y + arrowHead * lineLength),
                          new PointF(ptEnd.X + arrowHead * lineLength2,
                                     ptEnd.Y - arrowHead * lineLength));

        gr.DrawLine(aPen, new PointF(ptStart.X - arrowHead * lineLength2,
                                     ptStart.Y + arrowHead * lineLength),
                          new PointF(ptStart.X + arrowHead * lineLength2,
                                     ptStart.Y - arrowHead * lineLength));
      }


      using (Brush aBrush = new SolidBrush(lineClr)) {
        // The text sits at the projected world midpoint, pushed 5 px along the perpendicular (-dy,
        // dx) so it clears the line.
        PointF txtPt = (PointF)viewport.WorldToRect(T3DVector.FindIntermediate(_Coords, _EndCoords, 0.5), rect);
        txtPt += new SizeF(-lineLength2 * arrowHead,
                                     lineLength * arrowHead);

        // Rotates the text to follow the line's direction on the page, in radians.
        float sang = (float)Math.Atan2(lineLength2, lineLength);
        GDIGraphicsUtils.RotateText(gr, viewport.TextPrintFont, aBrush, s, txtPt.X, txtPt.Y, sang, StringAlignment.Center, StringAlignment.Near);
      }
    }

    private void PrintSimple(Graphics gr, Rectangle rect, IScalePrintViewport viewport, string s) {
      const float arrowHead = 4;

      Point ptStart = viewport.WorldToRect(_Coords, rect);
      Point ptEnd = viewport.WorldToRect(_EndCoords, rect);
      float lineLength = ptEnd.X - ptStart.X;
      float lineLength2 = ptEnd.Y - ptStart.Y;
      float lineLen = (float)Math.Sqrt(lineLength * lineLength + lineLength2*lineLength2);

      Color lineClr = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;
      using (Pen aPen = new Pen(lineClr)) {
        // Only the main line uses the layer's dash style and weight.
        aPen.DashStyle = EVOpenGLControl.DashStyleFromLayerLineStyle(_Layer.LineStyle);
        aPen.Width = (float)_Layer.LineWeight;
        gr.DrawLine(aPen, ptStart, ptEnd);

        // Ticks are drawn solid, so a dashed layer style does not break them up.
        aPen.DashStyle = DashStyle.Solid;
        // Half-ticks of 4 px across each end. With the (0,0)–(30,40) example the end tick runs
        // from (26.8,42.4) to (33.2,37.6).
        gr.DrawLine(aPen, new PointF(ptEnd.X - arrowHead * lineLength2 / lineLen,
                                     ptEnd.Y + arrowHead * lineLength / lineLen),
                          new PointF(ptEnd.X + arrowHead * lineLength2 / lineLen,
                                     ptEnd.Y - arrowHead * lineLength / lineLen));

        gr.DrawLine(aPen, new PointF(ptStart.X - arrowHead * lineLength2 / lineLen,
                                     ptStart.Y + arrowHead * lineLength / lineLen),
                          new PointF(ptStart.X + arrowHead * lineLength2 / lineLen,
                                     ptStart.Y - arrowHead * lineLength / lineLen));
      }

      using (Brush aBrush = new SolidBrush(lineClr)) {
        float sang = (float)Math.Atan2(lineLength2, lineLength);
        // The midpoint is an integer average of the page points, so halves are dropped.
        GDIGraphicsUtils.RotateText(gr, viewport.TextPrintFont, aBrush, s, ((ptStart.X + ptEnd.X) / 2), ((ptStart.Y + ptEnd.Y) / 2), sang, StringAlignment.Center, StringAlignment.Near);
      }
    }

    public override int UndoSize() {
      return 2;
    }
    public override bool WriteDXF(StringBuilder sb, int bestColor) {
      double length = EVGeometricAlgor.Distance3D(_Coords, _EndCoords);
      // With imperial feet and inches the length is shown through the unit manager to two
      // decimals; otherwise the normal measure format is used.
      string disp = (!UnitsMgr.IsMetric && UnitsMgr.ImperialFeetAndInches)
                          ? UnitsMgr.DisplayStrWithUnits(length, UnitType.Meters, "f2")
                          : UIEditControlsMgr.ShowMeasure("{0}{1}", length);

      SizeF sz = EVDxfHelper.MeasureString(disp);
      // Scales the measured aspect ratio of the text to DXF text height. Example: a string
      // measuring 80 by 20 gives 0.1 × 4 = 0.4 drawing units.
      float widthOfText = DXF_TEXT_HEIGHT * sz.Width / sz.Height;

      if (!_AdvancedMode) {
        WriteDxfSimple(sb, bestColor, disp);
        return true;
      }

      // The text width is compared against the full 3D distance, not only the horizontal part.
      if (widthOfText > T3DVector.Distance3D(_Coords, _EndCoords))
        WriteDxfAdvanced(sb, bestColor, disp);
      else
        WriteDxfSimple(sb, bestColor, disp);
      // Reports true for every dimension, including those the helpers skip because of zero
      // horizontal length.
      return true;
    }

    private void WriteDxfSimple(StringBuilder sb, int bestColor, string s) {
      double deltaX = _EndCoords.X - _Coords.X;
      double deltaY = _EndCoords.Y - _Coords.Y;
      double len = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
      // The direction is taken in the XY plane only, so a vertical dimension or coincident points
      // write no entities at all.
      if (len == 0)
        return;

      deltaX /= len;
      deltaY /= len;

      EVDxfHelper.WriteDXFLineSegment(sb, Layer.Name, bestColor, _Coords, _EndCoords, 0);

      // With unit direction d and left normal n = (-dy, dx), the end barbs start at end − HEAD·d ±
      // HEAD·RAKE·n. For a line along +X this is end + (-0.1, ±0.05).
      EVDxfHelper.WriteDXFLineSegment(sb, Layer.Name, bestColor,
        _EndCoords.Add(DXF_HEAD_SIZE * (-deltaX - deltaY * DXF_HEAD_RAKE), DXF_HEAD_SIZE * (deltaX * DXF_HEAD_RAKE - deltaY), 0),
        _EndCoords, 0);

      EVDxfHelper.WriteDXFLineSegment(sb, Layer.Name, bestColor,
        _EndCoords.Add(DXF_HEAD_SIZE * (-deltaX + deltaY * DXF_HEAD_RAKE), DXF_HEAD_SIZE * (-deltaX * DXF_HEAD_RAKE - deltaY), 0),
        _EndCoords, 0);

      // The start barbs mirror the end barbs, starting at start + HEAD·d ± HEAD·RAKE·n so they
      // point back toward the start.
      EVDxfHelper.WriteDXFLineSegment(sb, Layer.Name, bestColor,
        _Coords, _Coords.Add(DXF_HEAD_SIZE * (deltaX - deltaY * DXF_HEAD_RAKE), DXF_HEAD_SIZE * (deltaX * DXF_HEAD_RAKE + deltaY), 0),
        0);

      EVDxfHelper.WriteDXFLineSegment(sb, Layer.Name, bestColor,
        _Coords, _Coords.Add(DXF_HEAD_SIZE * (deltaX + deltaY * DXF_HEAD_RAKE), DXF_HEAD_SIZE * (-deltaX * DXF_HEAD_RAKE + deltaY), 0),
        0);

      T3DVector coords = T3DVector.FindIntermediate(_Coords, _EndCoords, 0.5);
      // The text is placed at the 3D midpoint, rotated to the bearing minus a quarter turn,
      // centred and bottom-aligned.
      EVDxfHelper.WriteDxfTextAligned(sb, Layer.Name, bestColor, coords, s, DXF_TEXT_HEIGHT,
                        Bearing - Math.PI / 2.0,
                        EVDxfHelper.DxfHorizTextAlignment.Center, EVDxfHelper.DxfVertTextAlignment.Bottom);
    }

    private void WriteDxfAdvanced(StringBuilder sb, int bestColor, string s) {
      double deltaX = _EndCoords.X - _Coords.X;
      double deltaY = _EndCoords.Y - _Coords.Y;
      double len = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
      if (len == 0)
        return;

      deltaX /= len;
      deltaY /= len;

      // Extension segments of DXF_LINE_SIZE run outward beyond each end. Example: along +X the
      // start segment runs from start − (0.3, 0) to start.
      EVDxfHelper.WriteDXFLineSegment(sb, Layer.Name, bestColor,
        _Coords.Add(-deltaX * DXF_LINE_SIZE, -deltaY * DXF_LINE_SIZE, 0),
        _Coords, 0);

      EVDxfHelper.WriteDXFLineSegment(sb, Layer.Name, bestColor, 
          _EndCoords.Add(deltaX * DXF_LINE_SIZE, deltaY * DXF_LINE_SIZE, 0), 
          _EndCoords, 0);

      // Ticks perpendicular to the line with half-length DXF_HEAD_SIZE, e.g. end + (0, 0.1) to end
      // + (0, -0.1) along +X; no line joins the two points.
      EVDxfHelper.WriteDXFLineSegment(sb, Layer.Name, bestColor,
        _EndCoords.Add(-deltaY * DXF_HEAD_SIZE, deltaX * DXF_HEAD_SIZE, 0),
        _EndCoords.Add(deltaY * DXF_HEAD_SIZE, -deltaX * DXF_HEAD_SIZE, 0), 0);

      EVDxfHelper.WriteDXFLineSegment(sb, Layer.Name, bestColor,
        _Coords.Add(-deltaY * DXF_HEAD_SIZE, deltaX * DXF_HEAD_SIZE, 0),
        _Coords.Add(deltaY * DXF_HEAD_SIZE, -deltaX * DXF_HEAD_SIZE, 0), 0);

      T3DVector coords = T3DVector.FindIntermediate(_Coords, _EndCoords, 0.5);
      EVDxfHelper.WriteDxfTextAligned(sb, Layer.Name, bestColor, coords, s, DXF_TEXT_HEIGHT,
                Bearing - Math.PI / 2.0,
                EVDxfHelper.DxfHorizTextAlignment.Center, EVDxfHelper.DxfVertTextAlignment.Bottom);
    }

    #endregion

  }
  #endregion
}
