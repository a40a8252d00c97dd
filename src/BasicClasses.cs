/*
 * Defines two drawable entities. TaggedLineClass holds a start point, an end point and an optional
 * label. It reports both points as grips and extents, copies and serialises them, and prints the
 * segment with the label centred and the line broken around it. TextClass places text at a point,
 * oriented by a normal and an up vector. CalculateTextExtents measures the string with GDI+ to get
 * its aspect ratio and line count, and UpdateTextExtents turns those into the world-space x axis
 * that grips and extents use, so changes to text, font, size or orientation rerun one or both.
 * TextClass also prints rotated text and writes DXF text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Xml;
using Galmevo.Utils;
using Galmevo.Utils.IO;

using DevExpress.XtraPrinting;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Properties;

using Galmevo.Utils.UndoManager;
using Galmevo.WinForms;
using AppUtils = Galmevo.WinForms.AppUtils;

namespace Galmevo.EVLibrary
{
	/// <summary>
	/// Summary description for TaggedLineClass.
	/// </summary>
	[XSerializable]
	public class TaggedLineClass : BaseEntity, ICoordinateList
	{
		#region Constructors
		public TaggedLineClass()
		{
		}
		/// <summary>
		/// Writes the arguments into the entity's existing vectors through AssignData instead of
		/// storing the argument references.
		/// </summary>
		public TaggedLineClass(T3DVector aPt, T3DVector bPt)
		{
			_Coords.AssignData(aPt, AssignDataType.Full);
			_EndCoords.AssignData(bPt, AssignDataType.Full);
		}
		public TaggedLineClass(T3DVector aPt, T3DVector bPt, ILayer alayer)
		{
			_Coords.AssignData(aPt, AssignDataType.Full);
			_EndCoords.AssignData(bPt, AssignDataType.Full);
			// The as-cast leaves Layer null when alayer is not a BaseLayer.
			Layer = alayer as BaseLayer;
		}
		public TaggedLineClass(T3DVector aPt, T3DVector bPt, ILayer alayer, string displayText)
			: this(aPt, bPt, alayer)
		{
			_DisplayText = displayText;
		}

		#endregion

		#region Properties

		public T3DVector Coords
		{
			get { return _Coords; }
			set { _Coords = value; }
		}
		public T3DVector EndCoords
		{
			get { return _EndCoords; }
			set { _EndCoords = value; }
		}
		public bool EndMarks
		{
			get { return _EndMarks; }
			set			{	_EndMarks = value; }
		}
		public Color? DrawColor
		{
			get { return _DrawColor; }
			set			{	_DrawColor = value; }
		}
		public bool IsBold
		{
			get { return _IsBold; }
			set { _IsBold = value; }
		}
		/// <summary>
		/// Builds a new two-element list on each call, but its elements are the entity's own
		/// vectors rather than copies.
		/// </summary>
		public List<T3DVector> CoordsList
		{
			get { return GetCoordsList(); }
		}
		/// <summary>
		/// Straight 3D distance between the two points, including any Z difference.
		/// </summary>
		public double Length
		{
			get { return EVGeometricAlgor.Distance3D(_Coords, _EndCoords); }
		}
		public string DisplayText
		{
			get { return _DisplayText; }
			set
			{
				_DisplayText = value;
			}
		}
		/// <summary>
		/// Returns the horizontal angle
		/// </summary>
		public double Bearing
		{
			get
			{
				PolarVector aVect = new PolarVector();
				aVect.AssignStart(_Coords);
				aVect.AssignEnd(_EndCoords);
				return aVect.HorzAngle();
			}
		}
		/// <summary>
		/// Returns the vertical angle
		/// </summary>
		public double Dip
		{
			get
			{
				PolarVector aVect = new PolarVector();
				aVect.AssignStart(_Coords);
				aVect.AssignEnd(_EndCoords);
				return aVect.VertAngle() - Constants.HALF_PI;
			}
		}

		#endregion

		#region Private and protected members
		private bool _EndMarks;
		private T3DVector _Coords = new T3DVector();
		private T3DVector _EndCoords = new T3DVector();
		private string _DisplayText = "";
		// used to get drawing color different from layer color
		private Color? _DrawColor;
		private bool _IsBold;

		#endregion

		#region Public base class overrides

		/// <summary>
		/// Only the two end points count towards the extents; the label is not included.
		/// </summary>
		public override IEnumerable<T3DVector> GetExtentPoints()
		{
			yield return _Coords;
			yield return _EndCoords;
		}

		private List<T3DVector> GetCoordsList()
		{
			List<T3DVector> list = new List<T3DVector>();
			list.Add(_Coords);
			list.Add(_EndCoords);
			return list;
		}

		public override object Clone()
		{
			TaggedLineClass t = new TaggedLineClass();
			t.AssignData(this, AssignDataType.Full);
			return t;
		}

		public override void ReadXml(XmlReader reader)
		{
			base.ReadXml(reader);
			XmlExtendedReader aStream = reader as XmlExtendedReader;
			// Mirrors WriteXml field by field, after the base entity's data has been read.
			_Coords = (T3DVector) aStream.ReadObjectValue("Coords");
			_EndCoords = (T3DVector) aStream.ReadObjectValue("EndCoords");
			_DisplayText = aStream.ReadString("DisplayText", "");
			// A null int means no override, so printing falls back to the layer colour; otherwise
			// the stored ARGB int is turned back into a Color.
			int? tempColor = aStream.ReadNullableInt("DrawColor");
			if (tempColor.HasValue)
				_DrawColor = Color.FromArgb(tempColor.Value);
			else
				_DrawColor = null;
		}

		public override void WriteXml(XmlWriter writer)
		{
			base.WriteXml(writer);
			XmlExtendedWriter aStream = writer as XmlExtendedWriter;

			aStream.WriteValue("Coords", _Coords);
			aStream.WriteValue("EndCoords", _EndCoords);
			aStream.WriteValue("DisplayText", _DisplayText);
			if (_DrawColor.HasValue)
				aStream.WriteValue("DrawColor", _DrawColor.Value.ToArgb());
			else
				aStream.WriteValue("DrawColor", null);
		}

		/// <summary>
		/// Throws ArgumentException for any other type. The base part is copied with
		/// AssignDataType.Full, and the points are cloned rather than shared by reference.
		/// </summary>
		public override void AssignData(object anObj, AssignDataType assignType)
		{
			TaggedLineClass tl = anObj as TaggedLineClass;
			if (tl == null)
				throw new ArgumentException(
					"Attempted AssignData from non TaggedLineClass object");
			base.AssignData(anObj, AssignDataType.Full);

			_Coords = (T3DVector) tl._Coords.Clone();
			_EndCoords = (T3DVector) tl._EndCoords.Clone();
			_DisplayText = tl._DisplayText;
			_DrawColor = tl._DrawColor;
		}

		public override IViewObject GetViewObject(IDataView viewer)
		{
			if (viewer is EVOpenGLControl) 
				return new EVTaggedLineViewObj(this, viewer);
			return null;
		}

		public override T3DVector GetOrigin()
		{
			return new T3DVector(_Coords);
		}

		/// <summary>
		/// aMoveTrans is applied to both points; the scale, angle and rotate arguments reach only
		/// the base implementation.
		/// </summary>
		public override void TransformMove(T3DTransform aMoveTrans,
			double scale, double angle, T3DTransform rotate, bool provUndo)
		{
			base.TransformMove(aMoveTrans, scale, angle, rotate, provUndo);
			aMoveTrans.ApplyTransform(_Coords);
			aMoveTrans.ApplyTransform(_EndCoords);
			MovedFlag = true;
		}
		
		public override IEnumerable<T3DVector> Grips()
		{
			yield return _Coords;
			yield return _EndCoords;
		}

		/// <summary>
		/// Grip 0 is the start point; every other index, including out-of-range ones, returns the
		/// end point.
		/// </summary>
		public override T3DVector GetGrip(int grip)
		{
			if (grip == 0)
				return _Coords;
			else
				return _EndCoords;
		}

		public override int GripCount()
		{
			return 2;
		}

		/// <summary>
		/// Grip -1 drags the whole line, grip 0 only the start, and any other value only the end;
		/// AfterMove runs in every case.
		/// </summary>
		public override void Move(T3DVector offset, int grip)
		{
			base.Move(offset, grip);
			if (grip == -1)
			{
				_Coords.AddVector(offset);
				_EndCoords.AddVector(offset);
			}
			else if (grip == 0)
			{
				_Coords.AddVector(offset);
			}
			else
			{
				_EndCoords.AddVector(offset);
			}
			AfterMove();
		}

		public override string GetStatusString()
		{
			return strResources.stTaggedLineClass;
		}

		public override void AddInformation(List<string> info, int grip)
		{
			info.Add(strResources.stTaggedLineClass + " "+UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z));
			info.Add(strResources.st3DArrowEnd + " "+UIEditControlsMgr.ShowCoords(null, EndCoords.X, EndCoords.Y, EndCoords.Z));
			info.Add(_DisplayText);
			base.AddInformation(info, grip);
		}

		/// <summary>
		/// Tab-separated output: six coordinates to three decimals, then the entity label and the
		/// layer name, so Layer must be set.
		/// </summary>
		public override string CopyText()
		{
			return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3:f3}\t{4:f3}\t{5:f3}\t{6}\t{7}",
				_Coords.X, _Coords.Y, _Coords.Z, _EndCoords.X, _EndCoords.Y, _EndCoords.Z, strResources.stTaggedLineClass, Layer.Name);
		}

		/// <summary>
		/// Returns true without opening any editor.
		/// </summary>
		public override bool Edit(ToolManager manager, List<BaseEntity> group,
			IViewObject editViewObj, int grip)
		{
			return true;
		}

		/// <summary>
		/// Draws in viewport pixels: the line and, where there is room, the label centred on its
		/// midpoint, plus a short bar across each end.
		/// </summary>
		public override void PrintRender(Graphics gr, Rectangle rect,
			IScalePrintViewport viewport, float screenPrint)
		{
			const float ARROW_LENGTH = 4.0f;
			// - Work out draw colour
			Color drawColor;
			// Black-and-white output overrides everything; otherwise the entity's own DrawColor
			// wins over the layer colour.
			if (viewport.BlackAndWhite)
				drawColor = Color.Black;
			else
				if (_DrawColor.HasValue)
					drawColor = _DrawColor.Value;
				else
					drawColor = _Layer.LayerColor;
			using (Pen pen = new Pen(drawColor))
			{
				pen.DashStyle = EVOpenGLControl.DashStyleFromLayerLineStyle(_Layer.LineStyle);
				// Bold doubles the layer's line weight.
				pen.Width = _IsBold ? _Layer.LineWeight * 2 : _Layer.LineWeight;

				using (Brush aBrush = new SolidBrush(drawColor))
				{

					string displayText = _DisplayText;

					SizeF textSize = gr.MeasureString(displayText, viewport.TextPrintFont);
					// - Convert from world coordinates (metres) to drawing coordinates (mm)
					// - the start and end points
					Point start = viewport.WorldToRect(_Coords, rect);
					Point end = viewport.WorldToRect(_EndCoords, rect);
					// - Calculate the extents of the line in mm
					float deltaX = end.X - start.X;
					float deltaY = end.Y - start.Y;
					float hypotenuse = (float)(Math.Sqrt((deltaX * deltaX) + (deltaY * deltaY)));
					// - Check if there is no line, abort
					if (hypotenuse == 0.0)
						return;

					if ((displayText != "") && Math.Sqrt(((textSize.Width * textSize.Width) + (textSize.Height * textSize.Height))) < Math.Sqrt(((deltaX * deltaX) + (deltaY * deltaY))))
					{
						// keep the text readable whatever the line direction
						double localTextBearing = Math.Atan2(deltaY, deltaX);
						// Folds the angle into -π/2..π/2 so the text never reads upside down: a
						// line drawn right to left has atan2 = π, which becomes 0, the same as
						// left to right.
						if (localTextBearing < -Constants.HALF_PI)
							localTextBearing += Math.PI;
						else if (localTextBearing > Constants.HALF_PI)
							localTextBearing -= Math.PI;

						// write the line text
						GDIGraphicsUtils.RotateText(gr, viewport.TextPrintFont, aBrush, displayText,
							(start.X + end.X) / 2, (start.Y + end.Y) / 2, (float)localTextBearing,
							StringAlignment.Center, StringAlignment.Center);

						// draw the line
						double halfTextXGap;
						double halfTextYGap;
						// Finds where the line leaves the text box centred on the midpoint. If the
						// line is steeper than the box diagonal, it exits through the top or
						// bottom, so the Y gap is half the height and X follows the slope;
						// otherwise it exits through a side. For example, deltaX 100, deltaY 0 and
						// a 40 by 10 label give gaps of 20 and 0.
						if (Math.Abs(deltaY) * textSize.Width > Math.Abs(deltaX) * textSize.Height)
						{
							halfTextXGap = deltaX * textSize.Height / (2.0f * deltaY);
							halfTextYGap = textSize.Height / 2.0f;
						}
						else
						{
							halfTextXGap = textSize.Width / 2.0f;
							halfTextYGap = deltaY * textSize.Width / (2.0f * deltaX);
						}
						// Flips the gaps so they point from the midpoint toward the end point; for
						// example, deltaX 0, deltaY -100 with a label 10 high turns the Y gap from
						// 5 into -5.
						if (deltaX * textSize.Height < (-deltaY * textSize.Width))
						{
							halfTextXGap = -halfTextXGap;
							halfTextYGap = -halfTextYGap;
						}

						// Two segments, one from each end, stop a gap short of the midpoint so the
						// label's box stays clear.
						gr.DrawLine(pen, start,
							new Point(Convert.ToInt32(start.X + 0.5 * deltaX - halfTextXGap),
							Convert.ToInt32(start.Y + 0.5 * deltaY - halfTextYGap)));
						gr.DrawLine(pen, end, new Point(Convert.ToInt32(start.X + 0.5 * deltaX + halfTextXGap),
							Convert.ToInt32(start.Y + 0.5 * deltaY + halfTextYGap)));

						// draw the arrows
						gr.DrawLine(pen,
							new Point(Convert.ToInt32(end.X - ARROW_LENGTH * deltaY / hypotenuse),
							Convert.ToInt32(end.Y + ARROW_LENGTH * deltaX / hypotenuse)),
							new Point(Convert.ToInt32(end.X + ARROW_LENGTH * deltaY / hypotenuse),
							Convert.ToInt32(end.Y - ARROW_LENGTH * deltaX / hypotenuse)));
						gr.DrawLine(pen,
							new Point(Convert.ToInt32(start.X - ARROW_LENGTH * deltaY / hypotenuse),
							Convert.ToInt32(start.Y + ARROW_LENGTH * deltaX / hypotenuse)),
							new Point(Convert.ToInt32(start.X + ARROW_LENGTH * deltaY / hypotenuse),
							Convert.ToInt32(start.Y - ARROW_LENGTH * deltaX / hypotenuse)));
					}
					else
					{
						gr.DrawLine(pen, start, end);

						// Each end bar is perpendicular to the line and reaches ARROW_LENGTH
						// either side of the point; for deltaX 100, deltaY 0 it runs from (end.X,
						// end.Y + 4) to (end.X, end.Y - 4).
						gr.DrawLine(pen,
							new Point(Convert.ToInt32(end.X - ARROW_LENGTH * deltaY / hypotenuse),
							Convert.ToInt32(end.Y + ARROW_LENGTH * deltaX / hypotenuse)),
							new Point(Convert.ToInt32(end.X + ARROW_LENGTH * deltaY / hypotenuse),
							Convert.ToInt32(end.Y - ARROW_LENGTH * deltaX / hypotenuse)));
						gr.DrawLine(pen,
							new Point(Convert.ToInt32(start.X - ARROW_LENGTH * deltaY / hypotenuse),
							Convert.ToInt32(start.Y + ARROW_LENGTH * deltaX / hypotenuse)),
							new Point(Convert.ToInt32(start.X + ARROW_LENGTH * deltaY / hypotenuse),
							Convert.ToInt32(start.Y - ARROW_LENGTH * deltaX / hypotenuse)));
					}
				}
			}
		}

		#endregion

		public static int NUMBER_VERTICES = 40;

	}

	/// <summary>
	/// Summary description for TextClass.
	/// </summary>
	[XSerializable]
	public class TextClass : BaseEntity, ICoordinate
	{
		#region Constructor & Destructor
		/// <summary>
		/// Every constructor enables rotation, but only the four-argument one computes the text
		/// extents; the others leave them until a later change to text, size or orientation.
		/// </summary>
		public TextClass()
		{
			_CanRotate = true;
		}

		public TextClass(T3DVector aPt)
		{
			_CanRotate = true;
			_Coords.AssignData(aPt);
		}

		public TextClass(T3DVector aPt, ILayer alayer)
		{
			_CanRotate = true;
			_Coords.AssignData(aPt);
			Layer = alayer;
		}

		public TextClass(T3DVector aPt, T3DVector normal,
			T3DVector upVector, ILayer alayer)
		{
			_CanRotate = true;
			_Coords.AssignData(aPt);
			_Normal.AssignData(normal);
			_UpVector.AssignData(upVector);
			Layer = alayer;
			CalculateTextExtents();
			UpdateTextExtents();
		}

		#endregion

		#region Properties

		public T3DVector Coords
		{
			get { return _Coords; }
			set { _Coords = value; }
		}

		public T3DVector Normal
		{
			get { return _Normal; }
			set
			{
				// Copies into the existing vector and rebuilds the x axis from the new
				// orientation.
				_Normal.AssignData(value);
				UpdateTextExtents();
			}
		}

		public T3DVector UpVector
		{
			get { return _UpVector; }
			set
			{
				_UpVector.AssignData(value);
				UpdateTextExtents();
			}
		}

		/// <summary>
		/// Direction of the text baseline, scaled to the text's world width; rebuilt by
		/// UpdateTextExtents.
		/// </summary>
		public T3DVector xAxis
		{
			get { return _xAxis; }
		}
		/// <summary>
		/// Not A Stored Parameter.  This is for convenience and is UpVector scaled
		/// </summary>
		public T3DVector yAxis
		{
			// Scaled by _upScale, which is TextSize times the line count, so it spans the full
			// block height.
			get
			{
				T3DVector tempAxis = new T3DVector(_UpVector);
				tempAxis.Scale(_upScale);
				return tempAxis;
			}
		}
		public string Text
		{
			get { return _Text; }
			set
			{
				_Text = value;
				if (_Text == "")
				{
					// as I want the ability to select the font still
					_Text = " ";
				}
				CalculateTextExtents();
				UpdateTextExtents();
			}
		}
		public Font TextFont
		{
			get { return _Font; }
			set
			{
				_Font = value;
				CalculateTextExtents();
			}
		}
		public double TextSize
		{
			get { return _TextSize; }
			set
			{
				_TextSize = value;
				UpdateTextExtents();
				CalculateTextExtents();
			}
		}
		public FontStyle TextStyle
		{
			get { return _Font.Style; }
			set
			{
				_Font = new Font(_Font, value);
				UpdateTextExtents();
				CalculateTextExtents();
			}
		}
		public double Bearing
		{
			get
			{
				// An up vector within about 1% of parallel to Z (|cos| above 0.99) gives no usable
				// plan direction, so 0 is returned.
				if (Math.Abs(Math.Abs(_UpVector.DotProduct(T3DVector.ZUnitVector) / _UpVector.Magnitude()) - 1.0) < 0.01)
					return 0.0;  // vertical illegible text no rotation
				// Measures clockwise from +Y: up (0,1,0) gives 0, (1,0,0) gives π/2, and (-1,0,0)
				// gives π/2 - π = -π/2, which wraps to 3π/2.
				double theValue = Constants.HALF_PI - Math.Atan2(_UpVector.Y, _UpVector.X);
				if (theValue < 0.0)
					theValue += Constants.TWO_PI;
				if (theValue > Constants.TWO_PI)
					theValue -= Constants.TWO_PI;
				return theValue;
			}
		}

		#endregion

		#region Private and protected members
		private double _upScale;
		/// <summary>
		/// Pixel size of the whole string as measured by CalculateTextExtents; only its
		/// width-to-height ratio feeds the world axis.
		/// </summary>
		public SizeF _TextSizeF;

		private T3DVector _xAxis = new T3DVector();
		/// <summary>
		/// For example, TextSize 2 on one line gives _upScale 2. With up (0,1,0) and normal
		/// (0,0,1), the cross product is (1,0,0), and a measured 200 by 20 string scales it to
		/// (20,0,0), ten times the height.
		/// </summary>
		private void UpdateTextExtents()
		{
			_upScale = _TextSize * _NumLines;

			_xAxis = _UpVector.CrossProduct(_Normal);
			_xAxis.Normalize();
			_xAxis.Scale(_upScale * _TextSizeF.Width / _TextSizeF.Height);
		}

		private T3DVector _Coords = new T3DVector();
		private T3DVector _Normal = new T3DVector();
		private T3DVector _UpVector = new T3DVector();
		private string _Text = "";
		private Font _Font = new Font("Tahoma", 12);
		private double _TextSize = 2;
		/// <summary>
		/// Count of text lines, set by CalculateTextExtents; it chooses between single-line and
		/// multi-line DXF output.
		/// </summary>
		public int _NumLines = 1;

		#endregion

		#region Public base class overrides

		public override T3DVector GetCentre()
		{
			return _Coords;
		}

		public override void Rotate(double angleRotate, T3DVector normal, T3DTransform trans)
		{
			base.Rotate(angleRotate, normal, trans);
			// Transforms the tips of the up and normal vectors as points, then subtracts the
			// transformed origin, so any translation in trans cancels out and only the rotation
			// reaches the directions.
			T3DVector upTip = _Coords + _UpVector;
			T3DVector normalTip = _Coords + _Normal;
			trans.ApplyTransform(_Coords);
			trans.ApplyTransform(upTip);
			trans.ApplyTransform(normalTip);
			_UpVector = upTip - _Coords;
			_Normal = normalTip - _Coords;
			UpdateTextExtents();
            AfterMove();
		}

		public override IEnumerable<T3DVector> GetExtentPoints()
		{
			yield return _Coords;
			// The corner opposite Coords, along the baseline and down by the block height, so the
			// text hangs below its insertion point.
			yield return _Coords + _xAxis - yAxis;
		}

		/// <summary>
		/// Measures on a scratch 1024 by 500 bitmap, wrapping at 1024 pixels. The line count is the
		/// full height divided by the height of one "A", rounded; for example, 57 / 19 gives 3.
		/// </summary>
		private void CalculateTextExtents()
		{
			const int textImageWidth = 1024;
			const int textImageHeight = 500;
			using (Bitmap textImage = new Bitmap(textImageWidth, textImageHeight,
				System.Drawing.Imaging.PixelFormat.Format32bppArgb))
			{
				using (Graphics gr = Graphics.FromImage(textImage))
				{
					_TextSizeF = gr.MeasureString(_Text, _Font, textImage.Width);
					_NumLines = Convert.ToInt32(Math.Round(_TextSizeF.Height / gr.MeasureString("A", _Font).Height));
				}
			}
			// Rescales the current axis direction with the _upScale last set by UpdateTextExtents,
			// keeping its length in step with the new aspect ratio.
			_xAxis.Normalize();
			_xAxis.Scale(_upScale * _TextSizeF.Width / _TextSizeF.Height);
		}

		public override object Clone()
		{
			TextClass t = new TextClass();
			t.AssignData(this);
			return t;
		}

		public override void ReadXml(XmlReader reader)
		{
			base.ReadXml(reader);
			XmlExtendedReader aStream = reader as XmlExtendedReader;
			_Coords = (T3DVector)aStream.ReadObjectValue("Coords");
			_Normal = (T3DVector)aStream.ReadObjectValue("Normal");
			_UpVector = (T3DVector)aStream.ReadObjectValue("UpVector");
			_Text = aStream.ReadString("Text", "");
			// as I want the ability to select the font still
			if (_Text == "")
				_Text = " ";
			_Font = new Font(aStream.ReadString("FontName", "Tahoma"),
				aStream.ReadInt("FontSize", 12), (FontStyle)aStream.ReadEnum("FontStyle", typeof(FontStyle)));
			_TextSize = aStream.ReadDouble("TextSize", 2.0);
			// Extents are not stored, so they are recomputed from the loaded text, font and
			// orientation.
			CalculateTextExtents();
			UpdateTextExtents();
		}

		public override void WriteXml(XmlWriter writer)
		{
			base.WriteXml(writer);
			XmlExtendedWriter aStream = writer as XmlExtendedWriter;
			aStream.WriteValue("Coords", _Coords);
			aStream.WriteValue("Normal", _Normal);
			aStream.WriteValue("UpVector", _UpVector);
			aStream.WriteValue("Text", _Text);
			aStream.WriteValue("FontName", _Font.Name);
			aStream.WriteValue("FontSize", _Font.Size);
			aStream.WriteValue("FontStyle", _Font.Style);
			aStream.WriteValue("TextSize", _TextSize);
		}

		public override void AssignData(object anObj, AssignDataType assignType)
		{
			TextClass tc = anObj as TextClass;
			if (tc == null)
				throw new ArgumentException("Attempted AssignData from non TextClass object");
			base.AssignData(anObj, assignType);

			_Coords = (T3DVector)tc._Coords.Clone();
			_Normal = (T3DVector)tc._Normal.Clone();
			_UpVector = (T3DVector)tc._UpVector.Clone();
			_Text = tc._Text;
			// A new Font object is built so the two entities don't share one instance.
			_Font = new Font(tc._Font, tc._Font.Style);
			_TextSize = tc._TextSize;
			CalculateTextExtents();
			UpdateTextExtents();
		}

		public override IViewObject GetViewObject(IDataView viewer)
		{
			if (viewer is EVOpenGLControl)
				return new EVTextViewObj(this, viewer);
			return null;
		}

		public override T3DVector GetOrigin()
		{
			return new T3DVector(Coords);
		}

		public override void TransformMove(T3DTransform aMoveTrans,
			double scale, double angle, T3DTransform rotate, bool provUndo)
		{
			base.TransformMove(aMoveTrans, scale, angle, rotate, provUndo);
			aMoveTrans.ApplyTransform(_Coords);
			// Only the position takes the move transform; the direction vectors take the rotate
			// transform alone.
			rotate.ApplyTransform(_UpVector);
			rotate.ApplyTransform(_Normal);
			UpdateTextExtents();
			MovedFlag = true;
		}

		public override IEnumerable<T3DVector> Grips()
		{
			yield return _Coords;
			T3DVector tempHandle = new T3DVector(_Coords);
			tempHandle.AddVector(_xAxis);
			yield return tempHandle;
		}

		public override T3DVector GetGrip(int grip)
		{
			if (grip == 0)
				return _Coords;

			T3DVector tempVec = new T3DVector(_Coords);
			tempVec.AddVector(_xAxis);
			return tempVec;
		}

		public override int GripCount()
		{
			return 2;
		}

		public override void Move(T3DVector offset, int grip)
		{
			base.Move(offset, grip);
			// Grip 1 turns the text; any other grip value moves it.
			switch (grip)
			{
				// moves the text
				default:
					_Coords.AddVector(offset);
					break;
				case 1: // modifies the alignment
					T3DVector newAlign = new T3DVector(_xAxis);
					newAlign.AddVector(offset);
					// The dragged baseline end becomes the new x direction, and up is rebuilt as
					// normal × direction; for example, normal (0,0,1) and direction (1,0,0) give
					// up (0,1,0).
					_UpVector = _Normal.CrossProduct(newAlign);
					_UpVector.Normalize();
					UpdateTextExtents();
					break;
			}
			AfterMove();
		}

		public override string GetStatusString()
		{
			return strResources.st3DText;
		}

		public override void AddInformation(List<string> info, int grip)
		{
			info.Add(strResources.st3DText +
				" "+UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z));
			base.AddInformation(info, grip);
		}

		public override string CopyText()
		{
			return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3}\t{4}",
				_Coords.X, _Coords.Y, _Coords.Z,  strResources.st3DText, Layer.Name);
		}

		public override bool Edit(ToolManager manager, List<BaseEntity> group,
			IViewObject editViewObj, int grip)
		{
			// Opens the text edit dialog for the whole selected group and returns its result.
			return frmEditTextClassDlg.Execute(AppUtils.MainForm, Owner, group, manager.EditView);
		}

		public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint)
		{
			const float mmPerMetre = 1000.0f;
			float mmScale;
			// Document units per metre, converted from 1000 mm; used when not printing to screen.
			float pixelScale = DevExpress.XtraPrinting.GraphicsUnitConverter.Convert(mmPerMetre, GraphicsUnit.Millimeter, GraphicsUnit.Document);

			// Target text height on the output: the world height (at least 0.1) divided by the
			// print scale, times the units per metre. For example, TextSize 2 at UserScale 500 is
			// 0.004 m on paper.
			if (screenPrint != 0.0f)
				mmScale = (float)(Math.Max(_TextSize, 0.1) / viewport.UserScale) * screenPrint;
			else
				mmScale = (float)(Math.Max(_TextSize, 0.1) / viewport.UserScale) * pixelScale;
 
			SizeF actualTextSize = gr.MeasureString("A", _Font);
			// Any exception while sizing or drawing is caught, and the text is then simply not
			// drawn.
			try
			{
				// Scales the font so one line of "A" matches the target height: for example, a
				// 12-point font measuring 19 high with a target of 47 becomes about 29.7 points.
				float actualFontSize = _Font.Size * mmScale / actualTextSize.Height;

				using (Font font = new Font(_Font.FontFamily, actualFontSize))
				{
					//convert from world units to drawing units (pixels)
					Point position = viewport.WorldToRect(_Coords, rect);
					// calculate angle
					double angle = Math.Atan2(_UpVector.Y, _UpVector.X) - Constants.HALF_PI + viewport.ZRotateAngle;

					SizeF size = gr.MeasureString(_Text, font);
					Color color = GetColor(viewport.BlackAndWhite, viewport.UseLayerColor);
					using (Brush textBrush = new SolidBrush(color))
					{
						// An up vector of (0,1) gives an angle of 0 before ZRotateAngle is added;
						// the text is anchored by its near corner (Near, Near) at Coords.
						GDIGraphicsUtils.RotateText(gr, font, textBrush, _Text, position.X, position.Y, (float)-angle,
							StringAlignment.Near, StringAlignment.Near);
					}
				}
			}
			catch
			{
			}
		}

		public override string ToString()
		{
			// Texts of 20 characters or more are cut to their first 20 characters plus "...".
			return String.Format(strResources.stTextObjectToString, (_Text.Length < 20 ? _Text : _Text.Substring(0, 20) + "..."), Layer.Name);
		}

		#endregion

		#region DXF Functions

		/// <summary>
		/// Writes the text as DXF entities
		/// </summary>
		/// <param name="sb">Builder to write the DXF data into</param>
		public override bool WriteDXF(StringBuilder sb, int bestColor)
		{
			// Single-line text is written trimmed as plain DXF text; two or more lines go out
			// untrimmed as multi-line text. Always returns true.
			if (_NumLines < 2)
			{
				EVDxfHelper.WriteDxfText(sb, Layer.Name, bestColor, _Coords, _Text.Trim(), _TextSize, Bearing, _Normal);
			}
			else
			{
				EVDxfHelper.WriteDxfMultiText(sb, Layer.Name, bestColor, _Coords, _Text, _TextSize, Bearing, _Normal);
			}
			return true;
		}

		#endregion

	}

}
