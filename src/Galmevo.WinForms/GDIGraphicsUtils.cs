using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Galmevo.WinForms
{
    public static class GDIGraphicsUtils
    {
        /// <summary>
        /// Draws text turned by angle (radians, clockwise on the page, as GDI+ turns) about the
        /// point (x, y). The alignments place the text against that point: horizontal (along the
        /// text) first, then vertical.
        /// </summary>
        public static void RotateText(Graphics gr, Font font, Brush brush, string text, float x, float y, float angle,
            StringAlignment horizontal, StringAlignment vertical)
        {
            GraphicsState state = gr.Save();
            try
            {
                gr.TranslateTransform(x, y);
                gr.RotateTransform((float)(angle * 180.0 / Math.PI));
                using (StringFormat format = new StringFormat())
                {
                    format.Alignment = horizontal;
                    format.LineAlignment = vertical;
                    gr.DrawString(text, font, brush, 0, 0, format);
                }
            }
            finally
            {
                gr.Restore(state);
            }
        }
    }
}
