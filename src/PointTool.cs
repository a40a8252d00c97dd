/*
 * A design tool that adds a point entity at each left click. MouseDown snaps the click to a target
 * and then to the grid. MarkPoint adds the point on the default layer inside one undo transaction,
 * sets the view's mouse reference point and refreshes the views. MouseStill keeps the snap target
 * updated between clicks, while move, up and click do nothing. The popup offers close, a
 * coordinates check item synced in BeforePopup, and a close-menu entry.
 */
using DevExpress.XtraBars;
using Galmevo.Utils;
using System.IO;

namespace Galmevo.EVLibrary
{
    public class PointTool : BaseTool
    {
        public PointTool()
            : base()
        {
            _ToolType = ToolMode.Design;
            _ToolName = Galmevo.EVLibrary.Properties.strResources.stPointTool;
            _ToolHint = Galmevo.EVLibrary.Properties.strResources.stPointToolHint;
        }

        public PointTool(BarButtonItem button)
            : base(button)
        {
            _ToolType = ToolMode.Design;
            _ToolName = Galmevo.EVLibrary.Properties.strResources.stPointTool;
            _ToolHint = Galmevo.EVLibrary.Properties.strResources.stPointToolHint;
        }
        
        public override System.Windows.Forms.Cursor Cursor
        {
            get
            {
                // A new cursor is built from the embedded resource bytes on every read; the stream
                // is disposed when the getter returns.
                using (System.IO.Stream fs = new MemoryStream(Properties.Resources.PointTool))
                    return new System.Windows.Forms.Cursor(fs);
            }
        }
        
        public override void PopulatePopupMenu(PopupMenu popup)
        {
            popup.ClearLinks();

            BarItem item = new BarButtonItem(_Manager._BarManager, Galmevo.EVLibrary.Properties.strResources.stCloseTool);
            item.ItemClick += new ItemClickEventHandler(mnuClose_Click);
            popup.AddItem(item);

            // The check item is rebuilt each time the popup is populated. BeforePopup reads it, so
            // this method must run before BeforePopup is called.
            _mnuCoords = new BarCheckItem(_Manager._BarManager, false);
            _mnuCoords.Caption = Galmevo.EVLibrary.Properties.strResources.stCoordsBox;
            _mnuCoords.ItemClick += new ItemClickEventHandler(mnuCoords_Click);
            popup.AddItem(_mnuCoords);

            // No click handler is attached to this entry here.
            item = new BarButtonItem(_Manager._BarManager, Galmevo.EVLibrary.Properties.strResources.stCloseMenu);
            popup.AddItem(item);

            SafeAddPopupItem(popup, "mnuViewResetOrientation", "mnuViewBlastView");
        }

        public override void BeforePopup(PopupMenu menu)
        {
            // Syncs the check mark with the manager's current setting each time the popup opens.
            _mnuCoords.Checked = _Manager.ShowCoordinates;
        }
        
        public override void MouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                T3DVector p = new();

                // see if we snap to the mouse
                // if we cant, show the snap point based on the mouse position only
                SnapToTarget(e.Location, p);

                // snap this to the grid
                _Manager.EditView.SnapPointToGrid(p);
                // The point that is added is the one after both target snapping and grid snapping.
                MarkPoint(p);
            }
        }

        public override void MouseStill(System.Windows.Forms.MouseEventArgs e)
        {
            base.MouseStill(e);
            SnapToTarget(e.Location);
        }
        
        /// <summary>
        /// These empty overrides do not call the base, so the base class does nothing for these
        /// events with this tool.
        /// </summary>
        public override void MouseMove(System.Windows.Forms.MouseEventArgs e)
        {
        }

        public override void MouseUp(System.Windows.Forms.MouseEventArgs e)
        {
        }
        
        public override void MouseClick(System.Windows.Forms.MouseEventArgs e)
        {
        }

        public override void OnCancelEntry(bool esc)
        {
            // With no entry in progress, a cancel that does not come from Escape does nothing.
            if (esc)
            {
                _Manager.CloseTool(this);
                _Manager.EditView.RefreshViewImmediate();
            }
        }

        public override void OnClick()
        {
            // do nothing
        }

        public override void MarkPoint(T3DVector coords)
        {
            _Manager.EntityOwner.UndoManager.BeginTransaction(Galmevo.EVLibrary.Properties.strResources.stAddPoint);

            // Always uses the default layer, and there is no layer override as there is in the
            // measurement tool.
            PointClass point = new PointClass(coords, _Manager.EntityOwner.LayerManager.DefaultLayer);
            _Manager.EntityOwner.AddEntity(point, false);
            // Visibility is forced after adding so the new point shows even if the default layer
            // was hidden.
            point.Layer.Visible = true;

            // A single undo removes the point.
            _Manager.EntityOwner.UndoManager.MarkForAddUndo(point);
            _Manager.EntityOwner.UndoManager.CommitTransaction();

            // The added point becomes the view's mouse reference point.
            _Manager.EditView.SetMouseRefPoint(coords);
            _Manager.EntityOwner.RefreshViews();
        }
    }
}
