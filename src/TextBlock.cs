/*
 * Lays out a stack of coloured text lines next to or above an anchor point, either on the OpenGL
 * view through Draw or on a GDI+ printout through PrintRender. The private constructor forces
 * creation through the three factory methods, which fix the style. Items are added in order with
 * Add and kept until Clear. Each render path measures the text, picks an x/y offset and a text
 * alignment from the style, and then places the items relative to the anchor plus the caller's dx
 * and dy.
 */
using System.Collections.Generic;
using System.Drawing;
using DevExpress.XtraPrinting;
using System.Drawing.Drawing2D;

namespace Galmevo.EVLibrary
{
    public class TextBlock
    {
        private List<TextBlockItem> _Items = new List<TextBlockItem>();
        /// <summary>
        /// Left puts the block left of the anchor with right-aligned text, Right puts it to the
        /// right with left-aligned text, and Top centres it above. Right is the default until a
        /// factory method sets the style.
        /// </summary>
        enum TextBlockStyle { Left, Right, Top};
        TextBlockStyle _TextBlockStyle = TextBlockStyle.Right;

        private TextBlock() { }
        public static TextBlock CreateLeftBlock() { return new TextBlock() { _TextBlockStyle = TextBlockStyle.Left }; }
        public static TextBlock CreateRightBlock() { return new TextBlock() {  _TextBlockStyle = TextBlockStyle.Right }; }
        public static TextBlock CreateTopBlock() { return new TextBlock() { _TextBlockStyle = TextBlockStyle.Top }; }
        public List<TextBlockItem> Items => _Items;

        public void Clear()
        {
            _Items.Clear();
            
        }
        public void Add(string text, Color fore, Color back)
        {
            _Items.Add(new TextBlockItem(text, fore, back));
        }
        /// <summary>
        /// Does nothing for an empty block. dx and dy are extra offsets added to the style offset,
        /// and angle is passed unchanged to DrawString along with the anchor p.
        /// </summary>
        public void Draw(EVOpenGLControl glControl, System.Drawing.Point p, int dx, int dy, double angle)
        {
            if (_Items.Count == 0)
                return;

            // The size of "A" gives the single-character width and the line height. The union loop
            // below then widens the bounds to cover every measured item.
            System.Drawing.RectangleF bounds = glControl.MeasureString("A");
            int charWidth = System.Convert.ToInt32(bounds.Width);
            int height = System.Convert.ToInt32(bounds.Height);

            foreach (var item in _Items)
            {
                bounds = RectangleF.Union(bounds, glControl.MeasureString(item.Text));
            }
            int offsx, offsy;
            switch (_TextBlockStyle)
            {
                case TextBlockStyle.Left:
                    // With height 16 and three items, integer arithmetic gives offsy = (14*3 +
                    // 1)/2 + 14/2 = 21 + 7 = 28. Because the text is drawn at dy - offsy, this
                    // lifts the block by about half its height plus half a line.
                    offsy = ((height - 2) * _Items.Count + 1) / 2 + ((height - 2) / 2);
                    // Shifts left by the widest item plus half a character and 4 more, so the
                    // block's right edge clears the anchor.
                    offsx = -System.Convert.ToInt32(bounds.Width) - charWidth /2 - 4;
                    break;
                case TextBlockStyle.Right:
                    offsy = ((height - 2) * _Items.Count + 1) / 2 + ((height - 2) / 2);
                    offsx = charWidth / 2 + 2; 
                    break;
                case TextBlockStyle.Top:
                    // Top lifts the block by its full height plus half a line. Convert.ToInt32
                    // rounds to the nearest even integer, so height 16 with three items gives 56.
                    offsy = System.Convert.ToInt32(height * (_Items.Count + 0.5));
                    offsx = - System.Convert.ToInt32(bounds.Width / 2.0F);
                    break;
                default:
                    offsy = ((height - 2) * _Items.Count + 1) / 2 + ((height - 2) / 2);
                    offsx = charWidth / 2 + 2;
                    break;
            }
            // Texts and colours are copied into parallel arrays in item order, because DrawString
            // takes the whole block in one call. height - 2 is passed as the same step the offsets
            // above are built from.
            Color[] foreText = new Color[_Items.Count];
            Color[] backText = new Color[_Items.Count];
            string[] texts = new string[_Items.Count];
            for (int i = 0; i < _Items.Count; i++)
            {
                texts[i] = _Items[i].Text;
                backText[i] = _Items[i].BackColor;
                foreText[i] = _Items[i].ForeColor;
            }
            glControl.DrawString(texts, p, angle, dx + offsx, dy - offsy, System.Convert.ToDouble(height - 2),
                                foreText, backText, GetAlignment());

            // Matches the offsets: Left text is right-aligned (Far) toward the anchor, and Top
            // text is centred on it.
            TextPrinter.Graphics.TextAlignment GetAlignment()
            {
                switch (_TextBlockStyle)
                {
                    case TextBlockStyle.Left:
                        return TextPrinter.Graphics.TextAlignment.Far;
                    case TextBlockStyle.Right:
                        return TextPrinter.Graphics.TextAlignment.Near;
                    case TextBlockStyle.Top:
                        return TextPrinter.Graphics.TextAlignment.Center;
                    default:
                        return TextPrinter.Graphics.TextAlignment.Near;
                }

            }

        }       
        /// <summary>
        /// GDI+ counterpart of Draw, using the viewport's print font. The Graphics transform is
        /// moved to p and rotated by angle degrees, then restored at the end so later drawing is
        /// unaffected.
        /// </summary>
        public void PrintRender(System.Drawing.Graphics gr, IScalePrintViewport viewport, System.Drawing.Point p, int dx, int dy, double angle, float screenPrint)
        {
            System.Drawing.StringAlignment GetAlignment()
            {
                if (_TextBlockStyle == TextBlockStyle.Right)
                    return System.Drawing.StringAlignment.Near;
                else if (_TextBlockStyle == TextBlockStyle.Top)
                    return System.Drawing.StringAlignment.Center;
                else if (_TextBlockStyle == TextBlockStyle.Left)
                    return System.Drawing.StringAlignment.Far;
                else
                    return System.Drawing.StringAlignment.Near;
            }

            if (_Items.Count == 0)
                return;

            System.Drawing.Font font = viewport.TextPrintFont;
            // Starts from the size of "A" and keeps the largest width and height over all items,
            // so every item rectangle below has that same size.
            System.Drawing.SizeF bounds = gr.MeasureString("A", font);
            int halfWidth = System.Convert.ToInt32(bounds.Width) / 2;
            int height = System.Convert.ToInt32(bounds.Height);
            foreach (var item in _Items)
            {
                System.Drawing.SizeF itemBounds = gr.MeasureString(item.Text, font);
                bounds.Width = System.Math.Max(bounds.Width, itemBounds.Width);
                bounds.Height = System.Math.Max(bounds.Height, itemBounds.Height);
            }
            int offsx, offsy;
            switch (_TextBlockStyle)
            {
                case TextBlockStyle.Left:
                    // With height 14 and two items, offsy = 29/2 = 14, so the first rectangle's
                    // top sits 14 above dy.
                    offsy = ((height) * _Items.Count + 1) / 2;
                    offsx = -System.Convert.ToInt32(bounds.Width) - (halfWidth);
                    break;
                case TextBlockStyle.Right:
                    offsy = ((height) * _Items.Count + 1) / 2;
                    offsx = (halfWidth);
                    break;
                case TextBlockStyle.Top:
                    offsy = height * _Items.Count;
                    offsx = -System.Convert.ToInt32(bounds.Width / 2f);
                    break;
                default:
                    offsy = ((height) * _Items.Count + 1) / 2;
                    offsx = (halfWidth);
                    break;
            }


            // Graphics.Transform returns a copy, so holding it here lets the final assignment undo
            // the translate and rotate.
            Matrix currTransform = gr.Transform;

            gr.TranslateTransform((float)p.X, (float)p.Y);
            if (angle != 0)
                gr.RotateTransform((float)angle);
            System.Drawing.StringFormat format;
            format = new System.Drawing.StringFormat();
            format.Alignment = GetAlignment();

            // Each item gets a rectangle at dx + offsx, dy - offsy. offsy drops by height - 2
            // after each line, so with height 14 the second line sits 12 units below the first.
            foreach (var item in _Items)
            {
                System.Drawing.RectangleF rec = new System.Drawing.RectangleF(new System.Drawing.PointF(dx + offsx, dy - offsy), bounds);
                // White backgrounds are skipped and the page shows through. Any other BackColor
                // fills the rectangle, including Color.Empty, whose zero alpha leaves nothing
                // visible.
                if (item.BackColor != Color.White)
                {
                    using (System.Drawing.Brush b = new SolidBrush(item.BackColor))
                    {
                        gr.FillRectangle(b, rec);
                    }
                }

                using (System.Drawing.Brush b = new SolidBrush(item.ForeColor))
                {
                    gr.DrawString(item.Text, font, b, rec, format);
                    offsy -= (height - 2);
                }
            }
            gr.Transform = currTransform;
        }
    }
}
