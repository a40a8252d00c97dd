using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Xml;
using System.Xml.Serialization;
using OpenTK.Graphics.OpenGL;
using DevExpress.XtraPrinting;

using Galmevo.Utils;
using Galmevo.Utils.IO;

using Galmevo.Utils.Drawing;
using Galmevo.Utils.Drawing.OpenGL;
using Galmevo.Utils.Drawing.DirectX;
using Galmevo.Utils.UndoManager;
using Galmevo.WinForms;

using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary;

namespace Galmevo.EVLibrary.Entities
{
	/// <summary>
	/// This class describes a text object that is drawn with a bounding circle.
	/// </summary>
	[XSerializable()]
	public class SimpleText : BaseEntity, ICoordinate
	{
		private T3DVector         _Coords=new T3DVector();
		private string            _Text="";
		private float             _TextSize=10.0f;
		private FontStyle         _FontStyle;

		public SimpleText()
		{
		}

		/// <summary>
		/// Create a text object at the specified point.
		/// </summary>
		/// <param name="aPt">Coordinates to insert the text at.</param>
		public SimpleText(T3DVector aPt)
		{
			_Coords.AssignData(aPt);
		}

		/// <summary>
		/// Create a text object at the specified point.
		/// </summary>
		/// <param name="aPt">Coordinates to insert the text at.</param>
		public SimpleText(T3DVector aPt,ILayer alayer)
            : this(aPt)
		{
			Layer=alayer;
		}

		/// <summary>
		/// Create a text object at the specified point.
		/// </summary>
		/// <param name="aPt">Coordinates to insert the text at.</param>
		/// <param name="alayer">Layer name to insert in.</param>
		/// <param name="s">String to use to create text from.</param>
		public SimpleText(T3DVector aPt,ILayer alayer,string s)
			: this(aPt,alayer)
		{
			_Text=s;
		}

		#region Public properties
		/// <summary>
		/// The T3DVector representing the pt of the text block.
		/// </summary>
		public T3DVector Coords {get{return _Coords;} set{_Coords=value;}}
		/// <summary>
		/// The text string for the text label.
		/// </summary>
		public string Text {get{return _Text;} set{_Text=value;if(_Text=="")_Text=" ";}}
		/// <summary>
		/// The size of the drawn text.
		/// </summary>
		public float TextSize {get{return _TextSize;} set{_TextSize=value;}}
		/// <summary>
		/// The text style to draw the text with.
		/// </summary>
		public FontStyle TextStyle {get{return _FontStyle;} set{_FontStyle=value;}}
		#endregion

        public override void GetExtents(T3DRectPrism extents)
        {
            extents.Include(_Coords);
        }

        #region Copying and Serialisation
        /// <summary>
        ///  Returns a copy of this transform.
        /// </summary>
        /// <returns>A copy of this object.</returns>
        public override object Clone()
		{
			SimpleText s=new SimpleText();
			s.AssignData(this);
			return s;
		}

		/// <summary>
		/// This function reads the xml node for this object.
		/// </summary>
		/// <param name="reader">Current Xml reader object.</param>
		public override void ReadXml(XmlReader reader)
		{	
			base.ReadXml (reader);
			XmlExtendedReader extreader=reader as XmlExtendedReader;
			_Coords=(T3DVector)extreader.ReadObjectValue("Coords");
			_Text=extreader.ReadString("Text","");
			// A missing TextSize element reads as 12, while a newly constructed text starts at 10.
			_TextSize=(float)extreader.ReadDouble("TextSize",12.0);
			// The font style is stored as its integer flag value, and a missing element gives the
			// regular style.
			_FontStyle=(FontStyle)extreader.ReadInt("FontStyle",0);
		}

		/// <summary>
		/// This function writes the XML node for this object.
		/// If the class is a parent, it write its children.
		/// </summary>
		/// <param name="writer">Xml writer to use.</param>
        public override void WriteXml(XmlWriter writer)
		{
			base.WriteXml(writer);
			XmlExtendedWriter extwriter=writer as XmlExtendedWriter;
			extwriter.WriteValue("Coords",_Coords);
			extwriter.WriteValue("Text",_Text);
			extwriter.WriteValue("TextSize",_TextSize);
			extwriter.WriteValue("FontStyle",(int)_FontStyle);
		}

		/// <summary>
		/// This fcuntion will copy all the fields in anObj into this
		/// </summary>
		/// <param name="anObj">Object of this type to copy from.</param>
		/// <param name="assignType">Assignment type to use when copying</param>
		public override void AssignData(object anObj,AssignDataType assignType)
		{
			var sObj=anObj as SimpleText;
			if(sObj==null)
			{
				throw(new ArgumentException("Attempted AssignData from non SimpleText object"));
			}
			base.AssignData(anObj,assignType);
			// The anchor is cloned so that undo copies do not share a vector with the source.
			_Coords=(T3DVector)sObj._Coords.Clone();
			_Text=sObj._Text;
			_TextSize=sObj._TextSize;
			_FontStyle=sObj._FontStyle;
		}
		#endregion

		#region Drawing and Viewing
		/// <summary>
		/// Get the view object for this object type when it is drawn in the 
		/// given viewer.
		/// </summary>
		/// <param name="viewer">The viewer that this object will be drawn in.</param>
		/// <returns>The view object</returns>
		public override IViewObject GetViewObject(IDataView viewer)
		{
			if(viewer is EVOpenGLControl)
			{
				return new EVSimpleTextViewObj(this,viewer);
			}
            return null;
		}

		/// <summary>
		/// This function should return a single point that indicates the origin 
		/// of the entity.
		/// </summary>
		/// <returns>A T3D point.</returns>
		public override T3DVector GetOrigin() {return new T3DVector(Coords);}

		public override void TransformMove(T3DTransform aMoveTrans,double scale,double angle,T3DTransform rotate,bool provUndo)
		{
			base.TransformMove (aMoveTrans,scale,angle,rotate,provUndo);
			aMoveTrans.ApplyTransform(_Coords);
			MovedFlag = true;
		}

		/// <summary>
		/// This function should return a list containing a certain number
		/// of grips to represent the object in the 3D environment.
		/// </summary>
		/// <returns>List of grips in this object.</returns>
		public override IEnumerable<T3DVector> Grips() { yield return _Coords; }

		public override T3DVector GetGrip(int grip)
		{
			// There is only one grip, so every index returns the anchor.
			return _Coords;
		}

		public override int GripCount() {return 1;}

		public override void Move(T3DVector offset,int grip)
		{
            base.Move(offset, grip);
			// Every grip except 1, including -1 for a whole-object move, moves the anchor. Since
			// only grip 0 exists, the check never blocks a real grip.
			if(grip!=1)
			{
				_Coords.AddVector(offset);
			}
            AfterMove();
		}
		#endregion

		#region Information properties
		public override void AddInformation(List<String> info, int grip)
		{
			info.Add(Galmevo.EVLibrary.Properties.strResources.st3DText+" "+UIEditControlsMgr.ShowCoords(null,Coords.X,Coords.Y,Coords.Z));
			base.AddInformation(info,grip);
		}

		public override string CopyText() 
		{ 
			// The layer name is a fifth argument that the format never uses.
			return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3}\t{4}",_Coords.X,_Coords.Y,_Coords.Z,Galmevo.EVLibrary.Properties.strResources.st3DText, Layer.Name); 
		}

		public override bool Edit(ToolManager manager,List<BaseEntity>  group,IViewObject editViewObj,int grip)
		{
			return frmEditSimpleTextDlg.Execute(Galmevo.WinForms.AppUtils.MainForm, Owner, group);
		}
		#endregion


		/// <summary>
		/// Get the status for the 3DText
		/// </summary>
		/// <returns>The 3DText status</returns>
		public override string GetStatusString()
		{
			return Galmevo.EVLibrary.Properties.strResources.st3DText;
		}

		#region Printing
		// Right now standard does not intelligently print the 3DText object. You will want a box around this
		// 3DText and make sure they do not overlap other text boxes
		public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport)
		{
			// The point to draw it at
			Point ptt = viewport.WorldToRect(_Coords, rect);

			// This is the number of document units in 1000 mm, used to turn the scaled text size
			// into printer units.
			float MMtoPrinterUnits = GraphicsUnitConverter.Convert(1000f, GraphicsUnit.Millimeter, GraphicsUnit.Document);

			// At a scale of exactly 1, the text size is used directly as the font point size.
			if (viewport.UserScale == 1) // 100%
			{
				using (Font printFont = new Font(viewport.TextPrintFont.FontFamily, _TextSize))
				{
					Color c = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;
					using (Brush brush = new SolidBrush(c))
					{
						// Rotate the text to the angle of the 3Dtext aline 
						// as seen from the screen.
						double rotate = 0.0;
						GDIGraphicsUtils.RotateText(gr, printFont, brush,
							Text, ptt.X, ptt.Y, (float)-rotate, StringAlignment.Near, StringAlignment.Near);
					}
				}
			}
			else // not 100%
			{
				// For example, a text size of 10 at a user scale of 500 gives 0.02, which is then
				// multiplied by the millimetre-to-document factor.
				float TextSizeScale = (float)(_TextSize / viewport.UserScale) * MMtoPrinterUnits;
				SizeF sss = gr.MeasureString("A", viewport.TextPrintFont); // can't use MeasureString(Text...) with spaces
				// sss.Height does not work as a standard, font height changes with different pcs.
				// Fonts are defined in pixel heights, which vary from from DPI value of display -
				// hence measured actual height in preview to give a scale factor and scale font size by this.

				float FontSizeScale = viewport.TextPrintFont.Size * TextSizeScale / sss.Height;
				using (Font printFont = new Font(viewport.TextPrintFont.FontFamily, FontSizeScale))
				{
					Color c = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;
					using (Brush brush = new SolidBrush(c))
					{
						// Rotate the text to the angle of the 3Dtext aline 
						// as seen from the screen.
						double rotate = 0.0;
						GDIGraphicsUtils.RotateText(gr, printFont, brush,
							Text, ptt.X, ptt.Y, (float)-rotate, StringAlignment.Near, StringAlignment.Near);
					}
				}
			}
		}
		#endregion

		#region Culling for viewer
		public override bool CheckForViewCulling(IEditView editor)
        {
			// The entity is culled only when its anchor lies outside the clip box.
			return !editor.CheckPointInClipBox(_Coords);
        }
		#endregion
	}
}
