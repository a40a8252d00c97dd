/*
 * Places a bitmap flat in the model from two opposite corners, keeping the bitmap's
 * height-to-width ratio. From the corner diagonal and that ratio, two perpendicular edge vectors
 * are derived, and these give the other two corners. Every change to the corners or the image must
 * be followed by recomputing those edge vectors, which is why the constructor, setters, XML
 * reading, copying and transforms end with UpdateImageExtents. The image is stored in XML as
 * base64 JPEG text and printed by mapping it onto three projected corners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using Galmevo.Utils.IO;
using Galmevo.WinForms;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Properties;

namespace Galmevo.EVLibrary {

	///	<summary>
	///	a simple image class without height
	///	</summary>
	[XSerializable]
  public class FlatImageClass : BaseEntity, ICoordinate {
    /// <summary>
    /// Top-left and bottom-right corners; the other two corners are derived from the axis vectors
    /// below.
    /// </summary>
    private T3DVector _Coords1 = new T3DVector(), _Coords2 = new T3DVector();
    private Bitmap _Image = Properties.Resources.No_image;
    private readonly T3DVector _Normal = new T3DVector(0, 0, 1);
    private T3DVector _xAxis = new T3DVector();
    private T3DVector _yAxis = new T3DVector();

    #region Construct Destruct
    public FlatImageClass()
      : base() {
    }

    public FlatImageClass(T3DVector aPt, T3DVector bPt, ILayer alayer)
      : this() {
      _Coords1.AssignData(aPt);
      _Coords2.AssignData(bPt);
      Layer = alayer;
      UpdateImageExtents();
    }
    #endregion;

    #region Public Properties
    public T3DVector Coords {
      get { return _Coords1; }
    }

    public T3DVector TopLeft {
      get { return _Coords1; }
    }
    public T3DVector BottomRight {
      get { return _Coords2; }
    }
    public T3DVector BottomLeft {
      get { return _Coords1 + _yAxis; }
    }
    public T3DVector TopRight {
      get { return _Coords1 + _xAxis; }
    }
    public T3DVector xAxis {
      get { return _xAxis; }
    }
    public T3DVector yAxis {
      get { return _yAxis; }
    }

    public Bitmap Image {
      get { return _Image; }
      set {
        // A null image falls back to the placeholder bitmap, and a new image changes the ratio, so
        // the axes are recomputed.
        _Image = value == null ? Properties.Resources.No_image : value;
        UpdateImageExtents();
      }
    }
    #endregion

    #region AfterMove


    /// <summary>
    /// The four corners in grip order: top-left, top-right, bottom-left, bottom-right.
    /// </summary>
    public override IEnumerable<T3DVector> GetExtentPoints() {
      yield return _Coords1;
      yield return _Coords1+_xAxis;
      yield return _Coords1+yAxis;
      yield return _Coords2;
    }

    public void SetCorners(T3DVector topLeft, T3DVector bottomRight) {
      _Coords1 = topLeft;
      _Coords2 = bottomRight;
      UpdateImageExtents();
    }

    public void SetOppositeCorners(T3DVector topRight, T3DVector bottomLeft) {
      // Solves for the axes from the top-right to bottom-left diagonal, which equals yAxis −
      // xAxis. Example: 200×100 image, topRight (10,0), bottomLeft (0,-5): x = 12.5/1.25 = 10 and
      // y = 0, giving xAxis (10,0), yAxis (0,-5), Coords1 (0,0) and Coords2 (10,-5).
      double ratio = (double)_Image.Height / _Image.Width;
      T3DVector axis = bottomLeft - topRight;
      double x = (-axis.X - ratio * axis.Y) / (1 + ratio * ratio);
      double y = (-axis.Y + ratio * axis.X) / (1 + ratio * ratio);
      _xAxis = new T3DVector(x, y, 0);
      _yAxis = new T3DVector(ratio*y, -ratio*x);
      _Coords1 = topRight - _xAxis;
      _Coords2 = topRight + _yAxis;
    }

    public void UpdateImageExtents() {
      // Finds perpendicular xAxis and yAxis, with |yAxis| = ratio·|xAxis|, whose sum is the corner
      // diagonal. Example: 200×100 image (ratio 0.5), corners (0,0) and (10,-5): x = 12.5/1.25 =
      // 10 and y = 0, so xAxis is (10,0) and yAxis is (0,-5).
      double ratio = (double)_Image.Height / _Image.Width;
      T3DVector axis = _Coords2 - _Coords1;
      double x = (axis.X - ratio * axis.Y) / (1 + ratio*ratio);
      double y = (axis.Y + ratio * axis.X) / (1 + ratio*ratio);
      _xAxis = new T3DVector(x, y, 0);
      _yAxis = new T3DVector(ratio * y, -ratio * x);
    }
    #endregion

    #region Overrides
    // This object doesn't work as a parent and we need to do our own AssignData
    // use one that uses our version of AssignData
    public override object Clone() {
      FlatImageClass aImg = new FlatImageClass();
      aImg.AssignData(this);
      return aImg;
    }

    private string FixBase64ForImage(string image) {
      StringBuilder sbText = new StringBuilder(image, image.Length);
      // Strips line breaks and spaces from the stored text before it is decoded as base64.
      sbText.Replace("\r\n", String.Empty); sbText.Replace(" ", String.Empty);
      return sbText.ToString();
    }

    public override void ReadXml(XmlReader reader) {
      base.ReadXml(reader);

      XmlExtendedReader aReader = reader as XmlExtendedReader;

      // A missing first corner defaults to the origin, and a missing second corner to (1,-1).
      _Coords1 = (T3DVector)aReader.ReadObjectValue("Coords1") ?? new T3DVector();
      _Coords2 = (T3DVector)aReader.ReadObjectValue("Coords2") ?? new T3DVector(1, -1);

      // now the image
      string imageData = aReader.ReadString("Image");
      // bodgy fix - scenarios_importfromlanduse ends up with an empty image.
      if (String.IsNullOrEmpty(imageData)) {
        _Image = Properties.Resources.No_image;
      } else {
        byte[] imageBytes = Convert.FromBase64String(FixBase64ForImage(imageData));

        using (MemoryStream aStream = new MemoryStream(imageBytes)) {
          // Copying into a new Bitmap detaches it from the stream, which GDI+ otherwise needs kept
          // open for the image's lifetime, so the using block can dispose the stream.
          _Image = new Bitmap(System.Drawing.Image.FromStream(aStream));
        }
      }

      // The ratio of the loaded image decides the axes, so they can only be computed after the
      // image is read.
      UpdateImageExtents();
    }

    public override void WriteXml(XmlWriter writer) {
      base.WriteXml(writer);

      XmlExtendedWriter aWriter = writer as XmlExtendedWriter;

      aWriter.WriteValue("Coords1", _Coords1);
      aWriter.WriteValue("Coords2", _Coords2);

      using (MemoryStream aStream = new MemoryStream()) {
        // Re-encodes as JPEG on every save, so a reloaded image is the JPEG version, without any
        // transparency.
        _Image.Save(aStream, ImageFormat.Jpeg);
        // Convert the stream of bytes into a base64 encoded string, and write it out
        string aString = Convert.ToBase64String(aStream.ToArray());
        aWriter.WriteValue("Image", aString);
      }
    }

    public override void AssignData(object anObj, AssignDataType assignType) {
      FlatImageClass aImg = anObj as FlatImageClass;
      if (aImg == null) {
        throw new ArgumentException("Attempted AssignData from non ImageClass object");
      }
      base.AssignData(anObj, assignType);

      // Corners are taken through Clone, and the bitmap is copied into a new Bitmap before the
      // axes are recomputed.
      _Coords1 = (T3DVector)aImg._Coords1.Clone();
      _Coords2 = (T3DVector)aImg._Coords2.Clone();
      _Image = new Bitmap(aImg._Image);
      UpdateImageExtents();
    }

    public override IViewObject GetViewObject(IDataView viewer) {
      if (viewer is EVOpenGLControl) {
        return new EVFlatImageViewObj(this, viewer);
      }
      return null;
    }

    public override T3DVector GetOrigin() {
      return new T3DVector(_Coords1);
    }

    public override void TransformMove(T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotate, bool provUndo) {
      base.TransformMove(aMoveTrans, scale, angle, rotate, provUndo);

      // Both corners are moved in place; the axes are then rebuilt from the moved corners and the
      // image ratio.
      aMoveTrans.ApplyTransform(_Coords1);
      aMoveTrans.ApplyTransform(_Coords2);
      rotate.ApplyTransform(yAxis);
      rotate.ApplyTransform(_Normal);
      UpdateImageExtents();
      MovedFlag = true;
    }
    public override IEnumerable<T3DVector> Grips() {
      yield return _Coords1;
      yield return _Coords1 + _xAxis;
      yield return _Coords1 + yAxis;
      yield return _Coords2;
    }
    /// <summary>
    /// Indices 0 to 2 match Grips; any other index returns the bottom-right corner.
    /// </summary>
    public override T3DVector GetGrip(int grip) {
      if (grip == 0)
        return _Coords1;
      if (grip == 1)
        return _Coords1 + _xAxis;
      if (grip == 2)
        return _Coords1 + yAxis;
      return _Coords2;
    }
    public override int GripCount() {
      return 4;
    }

    public override void Move(T3DVector offset, int grip) {
    }

    public override string GetStatusString() {
      return strResources.st3DImage;
    }
    public override void AddInformation(List<string> info, int grip) {
      info.Add(strResources.st3DImage + " " + UIEditControlsMgr.ShowCoords(null, TopLeft.X, TopLeft.Y, TopLeft.Z));
      info.Add(strResources.st3DImage + " " + UIEditControlsMgr.ShowCoords(null, BottomRight.X, BottomRight.Y, BottomRight.Z));
      // Image size shown in pixels, width then height.
      info.Add(string.Format(strResources.stDimensions, _Image.Width.ToString(), _Image.Height.ToString()));
      base.AddInformation(info, grip);
    }

    /// <summary>
    /// Top-left coordinates to three decimals, the image label and the layer name, tab separated.
    /// </summary>
    public override string CopyText() {
      return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3}\t{4}",
          _Coords1.X, _Coords1.Y, _Coords1.Z,
          strResources.st3DImage,Layer.Name);
    }

    public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip) {
      return frmAddImageClassDlg.Execute(AppUtils.MainForm, Owner, group);
    }

    public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport,
      float screenPrint) {

      // DrawImage with three points maps the bitmap's upper-left, upper-right and lower-left
      // corners onto them, so rotation and scale follow the axes.
      Point[] pts = {viewport.WorldToRect(TopLeft, rect),
                     viewport.WorldToRect(TopRight, rect),
                     viewport.WorldToRect(BottomLeft,rect)};
      gr.DrawImage(_Image, pts);
    }
    #endregion
  }

}
