/*
 * Represents a text label anchored at a single 3D point, with a size and a font style. That point
 * is the only extent point and the only grip, and moves, transforms and assignments all act on it.
 * AssignData and the XML methods carry the coordinates, text, size and style. PrintRender either
 * draws the text at its stored size or, when the viewport uses a scale, resizes the print font so
 * that the text height follows the scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.Xml;
using System.Drawing;

using Galmevo.Utils.IO;
using Galmevo.EVLibrary.Forms;
using Galmevo.Utils.UndoManager;
using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
    [XSerializable]
    public class SimpleText : BaseEntity, ICoordinate
    {
        private T3DVector _Coords = new T3DVector();
        private string _Text = "";
        /// <summary>
        /// New objects get size 10, but ReadXml uses 12 when the entry is missing.
        /// </summary>
        private float _TextSize = 10f;
        /// <summary>
        /// The field starts at the enum's zero value, FontStyle.Regular.
        /// </summary>
        private FontStyle _FontStyle;


        public SimpleText()
            : base()
        {
        }

        public SimpleText(T3DVector aPt)
            : this()
        {
            _Coords.AssignData(aPt);
        }

        public SimpleText(T3DVector aPt, ILayer alayer)
            : this(aPt)
        {
            Layer = alayer;
        }

        /// <summary>
        /// Each constructor chains to the previous one, so the point is set first, then the layer,
        /// then the text.
        /// </summary>
        public SimpleText(T3DVector aPt, ILayer alayer, string s)
            : this(aPt, alayer)
        {
            _Text = s;
        }

    
        public T3DVector Coords
        {
            get { return _Coords; }
            set { _Coords = value; }
        }

        public string Text
        {
            get { return _Text; }
            // The setter replaces an empty string with a single space, but null is stored as
            // given. ReadXml and AssignData write the field directly, so they bypass this rule.
            set
            {
                _Text = value;
                if (_Text == "")
                    _Text = " ";
            }
        }

        public float TextSize
        {
            get { return _TextSize; }
            set { _TextSize = value; }
        }

        public FontStyle TextStyle
        {
            get { return _FontStyle; }
            set { _FontStyle = value; }
        }

        #region Overrides
        public override IEnumerable<T3DVector> GetExtentPoints()
        {
            yield return _Coords;
        }


        public override object Clone()
        {
            SimpleText aNTObj = new SimpleText();
            aNTObj.AssignData(this);
            return aNTObj;
        }

        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);

            XmlExtendedReader aReader = reader as XmlExtendedReader;
            // Coords has no default here, unlike Text, TextSize and FontStyle, which fall back to
            // an empty string, 12 and Regular.
            _Coords = (T3DVector)aReader.ReadObjectValue("Coords");
            _Text = aReader.ReadString("Text", "");
            _TextSize = (float)(aReader.ReadDouble("TextSize", 12.0));
        
            _FontStyle = (FontStyle)aReader.ReadInt("FontStyle", (int)FontStyle.Regular);
        }
    
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            XmlExtendedWriter aWriter = writer as XmlExtendedWriter;
            aWriter.WriteValue("Coords", _Coords);
            aWriter.WriteValue("Text", _Text);
            aWriter.WriteValue("TextSize", _TextSize);

            aWriter.WriteValue("FontStyle", (int)_FontStyle);
        }

        public override void AssignData(object anObj, AssignDataType assignType)
        {
            // The type is checked before the base copy, so a wrong argument changes nothing. The
            // coordinates are copied through Clone, while the other fields are assigned directly.
            SimpleText obj = anObj as SimpleText;

            if (obj == null)
            {
                throw new System.ArgumentException("Attempted AssignData from non SimpleText object");
            }

            base.AssignData(anObj, assignType);
            _Coords = (T3DVector)obj._Coords.Clone();
            _Text = obj._Text;
            _TextSize = obj._TextSize;

            _FontStyle = obj._FontStyle;
        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            if (viewer is EVOpenGLControl)
                return new EVSimpleTextViewObj(this, viewer);
            else
                return null;
        }

        public override T3DVector GetOrigin()
        {
            // Builds a new vector from Coords instead of returning the field.
            return new T3DVector(Coords);
        }

        /// <summary>
        /// After the base call, only the move transform is applied to the anchor, and MovedFlag is
        /// set. The scale, angle and rotate arguments go to the base but are not used here.
        /// </summary>
        public override void TransformMove(T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotate, bool provUndo)
        {
            base.TransformMove(aMoveTrans, scale, angle, rotate, provUndo);

            aMoveTrans.ApplyTransform(_Coords);

            MovedFlag = true;
        }

        public override IEnumerable<T3DVector> Grips()
        {
            yield return _Coords;
        }

        public override T3DVector GetGrip(int grip)
        {
            // Every grip index returns the single anchor.
            return _Coords;
        }

        public override int GripCount()
        {
            return 1;
        }

        public override void Move(T3DVector offset, int grip)
        {
            base.Move(offset, grip);

            // The offset is applied for every grip value except 1; since GripCount is 1, the
            // anchor's grip index is 0.
            if (grip != 1)
                _Coords.AddVector(offset);

            AfterMove();
        }

 
        public override void AddInformation(List<string> info, int grip)
        {
            info.Add(Properties.strResources.st3DText + " " + UIEditControlsMgr.ShowCoords(null, this.Coords.X, this.Coords.Y, this.Coords.Z));
            base.AddInformation(info, grip);
        }
        #endregion

        public override string GetStatusString()
        {
            return Properties.strResources.st3DText;
        }

        #region Copy

        /// <summary>
        /// Produces one tab-separated row: X, Y and Z at three decimals, then the type label and
        /// the layer name.
        /// </summary>
        public override string CopyText()
        {
           return  string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3}\t{4}", _Coords.X, _Coords.Y, _Coords.Z,
                                                                              Properties.strResources.st3DText,
                                                               this.Layer.Name);
        }
        #endregion

        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            return frmEditSimpleTextDlg.Execute(AppUtils.MainForm, this.Owner, group);
        }

        /// <summary>
        /// At a user scale of exactly 1 the text is drawn at TextSize points; otherwise the font is
        /// resized so that the text height follows TextSize divided by the scale. Both branches
        /// draw unrotated text, in black in black-and-white mode and otherwise in the layer colour.
        /// </summary>
        public override void PrintRender(System.Drawing.Graphics gr, System.Drawing.Rectangle rect, IScalePrintViewport viewport, float screenPrint)
        {
            // 1000 millimetres converted to document units: the number of document units per metre.
            const float MM_PER_METRE = 1000f;

            Point start = viewport.WorldToRect(_Coords, rect);

            float docUnitsPerMetre = DevExpress.XtraPrinting.GraphicsUnitConverter.Convert(MM_PER_METRE, GraphicsUnit.Millimeter, GraphicsUnit.Document);

            // This is an exact float comparison, so a scale that is only close to 1 takes the
            // scaled branch.
            if (viewport.UserScale == 1.0f)
            {
                using (Font measureFont0 = new Font(viewport.TextPrintFont.FontFamily, _TextSize))
                {
                    Color txtColor = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;
                    using (Brush txtBrush = new SolidBrush(txtColor))
                    {
                        
                        double rotAngle = 0;
                        WinForms.GDIGraphicsUtils.RotateText(gr, measureFont0, txtBrush, _Text, start.X, start.Y, (float)-rotAngle, StringAlignment.Near, StringAlignment.Near);
                    }
                }
                return;
            }
            // The text height is TextSize divided by the scale, converted to document units. For
            // example, TextSize 10 at scale 500 gives 0.02 times docUnitsPerMetre.
            float textHeight = (float)(TextSize / viewport.UserScale) * docUnitsPerMetre;

            // The height of a capital A in the print font is the reference for scaling.
            SizeF aSize = gr.MeasureString("A", viewport.TextPrintFont);

            // The print font size is multiplied by the ratio of the wanted height to the measured
            // height: a 10-point font whose A measures 20 units, with a wanted height of 40, gives
            // 20 points.
            float fontSize = viewport.TextPrintFont.Size * textHeight / aSize.Height;

            using (Font measureFont = new Font(viewport.TextPrintFont.FontFamily, fontSize))
            {
                Color txtColor = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;
                using (Brush txtBrush = new SolidBrush(txtColor))
                {

                    double rotAngle = 0;
                    WinForms.GDIGraphicsUtils.RotateText(gr, measureFont, txtBrush, _Text, start.X, start.Y, (float)-rotAngle, StringAlignment.Near, StringAlignment.Near);
                }
            }
        }
    }
}
