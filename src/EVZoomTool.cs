/*
 * A view-mode tool that zooms to a rectangle dragged with the left mouse button. MouseDown records
 * the start and sets the dragging flag, MouseMove resizes the rectangle and forces a redraw, and
 * AfterRender draws it while the flag is set. MouseUp normalises the rectangle, hands it to the
 * view's ZoomToRect and resets it. The three private fields carry this drag state between the
 * handlers; Closing only clears the flag.
 */
using DevExpress.XtraBars;
using System.Drawing;
using System.Windows.Forms;
using Galmevo.EVLibrary.Properties;
using System.IO;
using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
    public class EVZoomTool : BaseTool
    {
        private bool _Dragging;
        private Point _MouseStart;
        private Rectangle _DragRect;

        public EVZoomTool()
            : base()
        {
            _ToolType = ToolMode.View;
            _ToolName = Galmevo.EVLibrary.Properties.strResources.stEVZoomTool;
            _ToolHint = Galmevo.EVLibrary.Properties.strResources.stEVZoomToolHint;
        }

        public EVZoomTool(BarButtonItem button)
            : base(button)
        {
            _ToolType = ToolMode.View;
            _ToolName = Galmevo.EVLibrary.Properties.strResources.stEVZoomTool;
            _ToolHint = Galmevo.EVLibrary.Properties.strResources.stEVZoomToolHint;
        }

        public override Cursor Cursor
        {
            get
            {
                // A new cursor is built from the embedded resource bytes on every read; the stream
                // is disposed when the getter returns.
                using (System.IO.Stream fs = new MemoryStream(Resources.Zoom))
                    return new Cursor(fs);
            }
        }

        public override void PopulatePopupMenu(PopupMenu popup)
        {
            popup.ClearLinks();

            BarItem item = new BarButtonItem(_Manager._BarManager, strResources.stCloseTool);
            item.ItemClick += new ItemClickEventHandler(mnuClose_Click);
            popup.AddItem(item);

            // Existing bar items are looked up by name and reused; the close item is the only one
            // created here.
            popup.AddItem(_Manager._BarManager.Items["mnuZoomAllTool"]);
            popup.AddItem(_Manager._BarManager.Items["mnuZoomInTool"]);
            popup.AddItem(_Manager._BarManager.Items["mnuZoomOutTool"]);
            popup.AddItem(_Manager._BarManager.Items["mnuUndoZoomTool"]);
            popup.AddItem(_Manager._BarManager.Items["mnuViewPlanView"]);
            SafeAddPopupItem(popup, "mnuViewResetOrientation", "mnuViewBlastView");
        }

        public override void MouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _Dragging = true;
                _MouseStart = e.Location;
                // Only the location is set. Width and height keep their values, which are zero at
                // the start and after each MouseUp reset.
                _DragRect.Location = e.Location;
            }
        }

        public override void MouseMove(MouseEventArgs e)
        {
            if (_Dragging)
            {
                // drag the rectangle
                _DragRect.Width = e.Location.X - _MouseStart.X;
                // Width and height go negative when dragging up or left: a start of (100,100) and
                // a mouse at (40,60) give width -60 and height -40.
                _DragRect.Height = e.Location.Y - _MouseStart.Y;
                _Manager.EditView.RefreshViewImmediate(null);
            }
        }

        public override void MouseUp(MouseEventArgs e)
        {
            _Dragging = false;

            NormaliseRect(ref _DragRect);
            _Manager.EditView.ZoomToRect(_DragRect);
            // Resetting to an empty rectangle makes the next drag start from zero size.
            _DragRect = new Rectangle();
            _Manager.EditView.RefreshViewImmediate(null);
        }

        public override void Closing()
        {
            _Dragging = false;
        }

        public override void AfterRender(EVOpenGLControl glcontrol)
        {
            if (_Dragging)
            {
                _Manager.EditView.DrawSelectRectangle(_DragRect);
            }
        }

        private void NormaliseRect(ref Rectangle r)
        {
            // A rectangle at (-1,-1) is returned unchanged.
            if ((r.X == -1) && (r.Y == -1))
                return;

            // normalise the dragging frame- negative widths not allowed
            if (r.Width < 0)
            {
                r.Width = -r.Width;
                // Moves the left edge so the rectangle covers the same area: X=100 with Width=-60
                // becomes Width=60 and X=40, spanning 40 to 100.
                r.X = r.Left - r.Width;
            }

            if (r.Height < 0)
            {
                r.Height = -r.Height;
                r.Y = r.Top - r.Height;
            }
        }
    }
}
