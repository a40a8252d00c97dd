using System.Drawing;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Small tool window holding a second 3D view (Viewer) of 128 x 128 pixels. The host attaches
    /// its data owner to Viewer; GetThumbnail draws that data as another control sees it.
    /// </summary>
    public class frmThumbnail : Form
    {
        private readonly EVOpenGLControl _Viewer;

        public frmThumbnail()
        {
            Text = "Thumbnail";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            ClientSize = new Size(128, 128);

            _Viewer = new EVOpenGLControl { Dock = DockStyle.Fill };
            _Viewer.ViewMode.Add(ViewObjectMode.Thumbnail);
            Controls.Add(_Viewer);
        }

        public IDataView Viewer
        {
            get { return _Viewer; }
        }

        /// <summary>
        /// Draws the viewer with parentControl's view and returns a 128 x 128 picture of it.
        /// </summary>
        public Bitmap GetThumbnail(EVOpenGLControl parentControl)
        {
            _Viewer.SetViewportFromOther(parentControl);
            return (Bitmap)_Viewer.GetThumbnail();
        }
    }
}
