/*
 * Represents a text label placed at a 3D point, with a plane normal and an up direction, which can
 * be saved to XML, moved, gripped, printed and exported to DXF. Its size is derived in two stages.
 * CalculateTextExtents measures the string with the GDI font on a scratch bitmap to get a pixel
 * size and a line count. UpdateTextExtents turns those into world-space axes: the up axis is
 * TextSize times the line count long, and the reading axis is scaled by the measured
 * width-to-height ratio. Setters, ReadXml, AssignData and the orienting constructor re-run these
 * stages after a change, and grip 1 and DXF output read the results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraPrinting;

using Galmevo.Utils.IO;
using Galmevo.WinForms;

using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Managers;
using Galmevo.EVLibrary.Managers.Tools;
using Galmevo.EVLibrary.Properties;
using Galmevo.Utils.MapView;

using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary.Entities
{
    [XSerializable]
    public class TextClass : BaseEntity, ICoordinate
    {
        #region | Private Member Variables |

        /// <summary>
        /// World length of the up axis, TextSize times _NumLines; only UpdateTextExtents sets it.
        /// </summary>
        private double _upScale;
        /// <summary>
        /// Pixel size of the text as measured by MeasureString with a 1024 wrap width; its
        /// width-to-height ratio sets the length of the reading axis.
        /// </summary>
        public SizeF _TextSizeF;

        private T3DVector _Coords = new T3DVector();
        private T3DVector _Normal = new T3DVector();
        private T3DVector _UpVector = new T3DVector();
        private string _Text = "";
        private Font _Font = new Font("Verdana", 12f);
        private double _TextSize = 2.0;

        /// <summary>
        /// Reading direction in world units, Up × Normal scaled; its tip is grip 1.
        /// </summary>
        private T3DVector _xAxis = new T3DVector();
        /// <summary>
        /// Line count, taken as the measured text height divided by the height of a single "A" and
        /// rounded; DXF output switches to multi-line text at 2 or more.
        /// </summary>
        public int _NumLines = 1;

        #endregion

        #region | Constructors |

        /// <summary>
        /// Runs neither extent calculation, so the axes stay unset until a setter, AssignData or
        /// ReadXml runs; Clone relies on AssignData to fill it.
        /// </summary>
        public TextClass ()
        {
            
        }

        public TextClass(T3DVector aPt)
        {
            _Coords.AssignData(aPt);
        }

        public TextClass(T3DVector aPt, ILayer alayer)
        {
            _Coords.AssignData(aPt);
            Layer = alayer;
        }

        public TextClass(T3DVector aPt, T3DVector normal, T3DVector upVector, ILayer alayer)
        {
            _Coords.AssignData(aPt);
            _Normal.AssignData(normal);
            _UpVector.AssignData(upVector);
            Layer = alayer;
            // These function must be called in this order since TextSize is dependant on TextExtents!!!
            CalculateTextExtents();
            UpdateTextExtents();
        }


        #endregion

        #region | Public Properties |

        /// <summary>
        /// X,Y,Z coordinates of text placement point.
        /// </summary>
        public T3DVector Coords
        {
            get { return _Coords; }
            // Stores the given instance itself and recomputes nothing, since the placement point
            // does not affect the axes.
            set { _Coords = value; }
        }

        public T3DVector Normal
        {
            get { return _Normal; }
            set
            {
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

        public T3DVector xAxis => _xAxis;

        /// <summary>
        /// Returns a new vector, so callers can change it without touching _UpVector.
        /// </summary>
        public T3DVector yAxis
        {
            get
            {
                T3DVector result = new T3DVector(_UpVector);
                result.Scale(_upScale);
                return result;
            }
        }

        public string Text
        {
            get { return _Text; }
            set
            {
                _Text = value;
                if (_Text == "") _Text = " "; // Needs something for some really old rendering code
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
                // Only re-measures; the reading axis is rescaled with the existing _upScale, which
                // changes only when UpdateTextExtents next runs.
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
            get
            {
                return this._Font.Style;
            }
            set
            {
                // Builds a new font from the current one with only the style replaced, keeping
                // family and size.
                _Font = new Font(_Font, value);
                UpdateTextExtents();
                CalculateTextExtents();
            }
        }

        /// <summary>
        /// Bearing in radians - North = 0
        /// </summary>
        public double Bearing
        {
            get
            {
                // When the up vector is within about 0.01 of parallel to the Z axis, no compass
                // bearing is defined and 0 is returned.
                if (Math.Abs(Math.Abs(_UpVector.DotProduct(T3DVector.ZUnitVector) / _UpVector.Magnitude()) - 1.0) <
                    0.01)
                    return 0;
                // Converts a counterclockwise angle from +X into a clockwise bearing from +Y. Up
                // (0,1,0) gives 0 and (1,0,0) gives π/2. (-1,0,0) gives π/2 − π = −π/2, which the
                // next step wraps to 3π/2.
                double result = Math.PI / 2 - Math.Atan2(_UpVector.Y, _UpVector.X);
                if (result < 0)
                    result += Math.PI * 2;
                if (result > Math.PI * 2)
                    result -= Math.PI * 2;
                return result;
            }
        }

        #endregion

        public override void GetExtents (T3DRectPrism extents)
        {
            // Only the placement point is added, so the text body does not enlarge the extents.
            extents.Include(Coords);
        }

        #region | Helper Functions |

        private void UpdateTextExtents ()
        {
            _upScale = _TextSize*_NumLines;
            // Up × Normal gives the reading direction within the text plane, which is then
            // normalized and stretched by the aspect ratio. Example: TextSize 2, one line and a
            // 120×20 pixel measurement give an axis length of 2 × 120 / 20 = 12.
            _xAxis = _UpVector.CrossProduct(_Normal);
            _xAxis.Normalize();
            _xAxis.Scale(_upScale*_TextSizeF.Width/_TextSizeF.Height);
        }

        private void CalculateTextExtents()
        {
            const int w = 1024;
            const int h = 500;
            using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (Graphics gfx = Graphics.FromImage(bmp))
                {
                    // The 1024 pixel wrap width makes long strings wrap and report several lines
                    // of height; the bitmap only supplies a Graphics to measure with.
                    _TextSizeF = gfx.MeasureString(_Text, _Font, bmp.Width);
                    _NumLines = Convert.ToInt32(Math.Round(_TextSizeF.Height/gfx.MeasureString("A", _Font).Height));
                }
            }
            // Rescales the current reading direction with the existing _upScale, so the axis
            // follows a new aspect ratio before UpdateTextExtents runs.
            _xAxis.Normalize();
            _xAxis.Scale(_upScale*_TextSizeF.Width/_TextSizeF.Height);
        }

        #endregion

        #region | Cloneing, Serialization and Assignment |

        public override Object Clone () // must return copy of itself
        {
            TextClass result = new TextClass();
            result.AssignData(this);
            return result;
        }

        public override void ReadXml (System.Xml.XmlReader reader)
        {
            base.ReadXml(reader);
            XmlExtendedReader xreader = reader as XmlExtendedReader;
            _Coords = (T3DVector) xreader.ReadObjectValue("Coords");
            _Normal = (T3DVector) xreader.ReadObjectValue("Normal");
            _UpVector = (T3DVector) xreader.ReadObjectValue("UpVector");
            // Empty text is stored as a single space, matching the Text setter.
            _Text = xreader.ReadString("Text", "");
            if (_Text == "") _Text = " ";
            // The font is rebuilt from name, size and style entries, with Verdana and 12 as
            // defaults when the entries are absent.
            _Font = new Font(xreader.ReadString("FontName", "Verdana"), xreader.ReadInt("FontSize", 12),
                             (FontStyle) xreader.ReadEnum("FontStyle", typeof (FontStyle)));
            _TextSize = xreader.ReadDouble("TextSize", 2.0);
            // Extents are not serialized, so they are rebuilt here after all fields are read.
            // Measuring comes first so that the axis scaling uses the new line count.
            CalculateTextExtents();
            UpdateTextExtents();
        }

        public override void WriteXml (System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter xwriter = writer as XmlExtendedWriter;

            xwriter.WriteValue("Coords", _Coords);
            xwriter.WriteValue("Normal", _Normal);
            xwriter.WriteValue("UpVector", _UpVector);
            xwriter.WriteValue("Text", _Text);
            xwriter.WriteValue("FontName", _Font.Name);
            xwriter.WriteValue("FontSize", _Font.Size);
            xwriter.WriteValue("FontStyle", _Font.Style);
            xwriter.WriteValue("TextSize", _TextSize);
        }

        public override void AssignData (object anObj, AssignDataType assignType)
        {
            TextClass intObj = anObj as TextClass;
            // Anything other than a TextClass, null included, is rejected before the base class
            // copies any data.
            if (intObj == null)
                throw new ArgumentException("Attempted AssignData from non TextClass object");
            base.AssignData(anObj, assignType);
            // Vectors are cloned and the font is rebuilt, so this entity shares no mutable objects
            // with the source.
            _Coords = (T3DVector)intObj._Coords.Clone();
            _Normal = (T3DVector)intObj._Normal.Clone();
            _UpVector = (T3DVector)intObj._UpVector.Clone();
            _Text = intObj._Text;
            _Font = new Font(intObj._Font, intObj._Font.Style);
            _TextSize = intObj._TextSize;
            CalculateTextExtents();
            UpdateTextExtents();
        }

        #endregion

        public override IViewObject GetViewObject (IDataView viewer)
        {
            // Only the OpenGL viewer gets a view object; every other viewer gets null.
            if (viewer is EVOpenGLControl)
            {
                return new EVTextViewObj(this, viewer);
            }
            return null;
        }

        public override T3DVector GetOrigin ()
        {
            return new T3DVector(Coords);
        }

        public override void TransformMove (T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotate,
                                           bool provUndo)
        {
            // aMoveTrans relocates only the placement point, while rotate turns the up and normal
            // vectors; scale and angle go only to the base class.
            base.TransformMove(aMoveTrans, scale, angle, rotate, provUndo);
            aMoveTrans.ApplyTransform(_Coords);
            rotate.ApplyTransform(_UpVector);
            rotate.ApplyTransform(_Normal);
            UpdateTextExtents();
            MovedFlag = true;
        }

        #region | Grip Functions |

        // Grip 0 is Text Coords
        // Grip 1 is Text bottom left corner

        public override IEnumerable<T3DVector> Grips  ()
        {
            // Grip 0 is the placement point itself, returned by reference; grip 1 is a new vector
            // at Coords plus the reading axis.
            yield return _Coords;
            var p = new T3DVector(_Coords);
            p.AddVector(_xAxis);
            yield return p;
        }

        public override T3DVector GetGrip (int grip)
        {
            // Any index other than 0 returns the grip 1 position.
            if (grip == 0)
            {
                return _Coords;
            }
            T3DVector result = new T3DVector(_Coords);
            result.AddVector(_xAxis);
            return result;
        }

        public override int GripCount ()
        {
            return 2;
        }

        public override void Move (T3DVector offset, int grip)
        {
            base.Move(offset, grip);

            // Any grip except 1 translates the whole text.
            if (grip != 1)
            {
                _Coords.AddVector(offset);
            }
            else
            {
                // Dragging grip 1 rotates the text about Coords within its plane. The new reading
                // direction is the old axis tip plus the offset, and the up vector becomes Normal
                // × that direction, normalized. UpdateTextExtents then restores the axis length
                // from the text size, so the drag changes orientation but not size.
                T3DVector newVect = new T3DVector(_xAxis);
                newVect.AddVector(offset);
                _UpVector = _Normal.CrossProduct(newVect);
                _UpVector.Normalize();
                UpdateTextExtents();
            }

            AfterMove();
        }

        #endregion

        #region | Helper Functions |

        public override string GetStatusString ()
        {
            return strResources.st3DText;
        }

        public override void AddInformation (List<string> info, int grip)
        {
            info.Add(strResources.st3DText + " " + UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z));
            base.AddInformation(info, grip);
        }

        #endregion

        public override string CopyText ()
        {
            // Tab-separated line: the three coordinates to three decimals, the 3D text label and
            // the layer name.
            return String.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3}\t{4}", _Coords.X, _Coords.Y, _Coords.Z, strResources.st3DText, Layer.Name);
        }

        public override bool Edit (ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            return frmEditTextClassDlg.Execute(AppUtils.MainForm, Owner, group, manager.EditView);
        }

        public override void PrintRender (Graphics gr, Rectangle rect, IScalePrintViewport viewport)
        {
            // One metre in GDI document units (1/300 inch), about 11811.
            float PixelsPerMetre = GraphicsUnitConverter.Convert(1000f, GraphicsUnit.Millimeter, GraphicsUnit.Document);

            // Text height on paper: the world TextSize, clamped to at least 0.1, divided by the
            // print scale and converted to document units. Example: TextSize 2 at UserScale 500
            // gives 0.004 × 11811 ≈ 47.
            float newSize = (float)(Math.Max(_TextSize, 0.1) / viewport.UserScale) * PixelsPerMetre;

            SizeF txtSize = gr.MeasureString("A", _Font);
            // Scales the font size so that a line of "A" measures about newSize high. Example: if
            // size 12 measures 20 high and newSize is 47, the print font is 12 × 47 / 20 ≈ 28.2.
            float scale = (_Font.Size * newSize) / txtSize.Height;
            using (Font txtFnt = new Font(_Font.FontFamily, scale))
            {
                Point pos = viewport.WorldToRect(_Coords, rect);
                // Angle of the up vector measured from +Y, plus the viewport's Z rotation; it is
                // negated when passed to RotateText.
                double angle = (Math.Atan2(_UpVector.Y,_UpVector.X)-Math.PI/2)+viewport.ZRotateAngle;
                SizeF measure = gr.MeasureString(_Text, txtFnt);
                Color zTextColor = GetColor(viewport.BlackAndWhite, viewport.UseLayerColor);
                using (Brush txtBrush = new SolidBrush(zTextColor))
                {
                    GDIGraphicsUtils.RotateText(gr, txtFnt, txtBrush, _Text, pos.X, pos.Y, (float)-angle,
                                                StringAlignment.Near, StringAlignment.Near);
                }
            }
        }

        public override string ToString ()
        {
            // Text of 20 characters or more is cut to its first 20 characters followed by "...".
            return string.Format(strResources.stTextObjectToString, _Text.Length < 20 ? _Text : _Text.Substring(0, 20) + "...", Layer.Name);
        }

        public override bool WriteDXF (StringBuilder sb, int bestColor)
        {
            // Texts measured as more than one line are written as DXF multi-line text, and others
            // as single text; both get trimmed text and Bearing as the rotation.
            if (_NumLines < 2)
            {
                EVDxfHelper.WriteDxfText(sb, Layer.Name, bestColor, Coords, _Text.Trim(), TextSize, Bearing, Normal);
            }
            else
            {
                EVDxfHelper.WriteDxfMultiText(sb, Layer.Name, bestColor, Coords, _Text.Trim(), TextSize, Bearing, Normal);
            }
            return true;
        }

        public override bool CheckForViewCulling (IEditView editor)
        {
            // Culls when the placement point lies outside the editor's clip box; the rest of the
            // text is not tested.
            return !editor.CheckPointInClipBox(Coords);
        }
    }
}
