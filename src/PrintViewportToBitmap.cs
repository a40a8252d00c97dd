/*
 * Renders a GL control's screen bitmap into the detail section of a print document, scaled to fit
 * the page with its aspect ratio kept, then runs the zoom track bar command and opens the preview
 * form.
 */
using DevExpress.XtraPrinting;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary
{
    public static class PrintViewportToBitmap
    {
        public static void PreviewPrintBitmap(PrintingSystem printingSystem, EVOpenGLControl glControl)
        {
            BrickGraphics gr = printingSystem.Graph;
            // Rendering viewport to an image.
            printingSystem.Begin();
            // The snapshot goes into the page body (detail section).
            gr.Modifier = BrickModifier.Detail;
            ImageBrick imb = new ImageBrick();

            imb.Image = glControl.GetScreenBitmap();
            // Fits by the tighter axis: an 800x400 control on a 600x800 page gives 1.33 > 0.5, so
            // the width fills 600 and the height becomes 400*600/800 = 300.
            if (glControl.Width / gr.ClientPageSize.Width > glControl.Height / gr.ClientPageSize.Height)
            {
                gr.DrawBrick(imb, new System.Drawing.RectangleF(0, 0, gr.ClientPageSize.Width, glControl.Height * gr.ClientPageSize.Width / glControl.Width));
            }
            else
            {
                gr.DrawBrick(imb, new System.Drawing.RectangleF(0, 0,
                                            glControl.Width * gr.ClientPageSize.Height / glControl.Height,
                                            gr.ClientPageSize.Height));
            }
            printingSystem.End();
            // Continue with PreviewForm stuff.
            printingSystem.PreviewFormEx.PrintControl.ExecCommand(PrintingSystemCommand.ZoomTrackBar);
            printingSystem.PreviewFormEx.Show();
            return;
        }
    }
}
