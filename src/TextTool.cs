/*
 * A design-mode tool that places a text entity where the user clicks. A left click is converted to
 * world coordinates and snapped to the grid. A TextClass is created on the text layer using the
 * view's screen normal and up vector, and a dialog then asks for the text. Only a confirmed,
 * non-empty entry is added, inside an undo transaction, before the views are refreshed. Pressing
 * escape closes the tool.
 */
using System.Windows.Forms;
using DevExpress.XtraBars;
using System.IO;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using Galmevo.EVLibrary.Forms;

namespace Galmevo.EVLibrary
{
    public class TextTool : BaseTool
    {
        public TextTool()
        {
            _ToolType = ToolMode.Design;
            _ToolName = Properties.strResources.stTextTool;
            _ToolHint = Properties.strResources.stTextToolHint;
        }
        public TextTool(BarButtonItem button)
            : base(button, null, null)
        {
            _ToolType = ToolMode.Design;
            _ToolName = Properties.strResources.stTextTool;
            _ToolHint = Properties.strResources.stTextToolHint;
        }
        public override Cursor Cursor {
            get
            {
                // A new Cursor is built from the embedded resource bytes each time this property
                // is read.
                Stream cursorstream = new MemoryStream(Properties.Resources.TextTool);
                return new Cursor(cursorstream);
            }
        }
        public override void PopulatePopupMenu(PopupMenu popup)
        {
            // Existing links are cleared first, so the menu holds only the close item and the
            // items added after it.
            popup.ClearLinks();
            //Add Close option
            BarItem barItem;
            barItem = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseTool);
            barItem.ItemClick += mnuClose_Click;
            popup.AddItem(barItem);
            
            SafeAddPopupItem(popup, "mnuViewResetOrientation", "mnuViewBlastView");
        }

        public override void OnCancelEntry(bool esc)
        {
            // Only an escape cancel closes the tool; any other cancel leaves it active.
            if (esc)
            {
                _Manager.CloseTool(this);
                _Manager.EditView.RefreshViewImmediate(null);
            }
        }
        public override void MouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                T3DVector pt = new T3DVector();
                _Manager.EditView.ScreenToWorld(e.Location.X, e.Location.Y ,pt);
                //Snap to the grid
                _Manager.EditView.SnapPointToGrid(pt);
                ILayer _Layer = _Manager.EntityOwner.LayerManager.LayerByID(SPLayerDefs.TEXT_LAYER);
                TextClass _Text = new TextClass(pt,
                    _Manager.EditView.ScreenNormal,
                    _Manager.EditView.UpVector,
                    _Layer);
                // The dialog opens at the click position converted to screen coordinates. The text
                // is kept only if the dialog returns true and the text is not empty.
                if (frmEnterTextDlg.EnterNewText(_Manager.EntityOwner, _Text, (_Manager.EditView as EVOpenGLControl).PointToScreen   (e.Location)) && _Text.Text != "")
                {
                    // The text layer is made visible so the new text appears right away.
                    _Text.Layer.Visible = true;
                    // The entity is added and marked for undo inside one transaction, so a single
                    // undo removes it.
                    _Manager.EntityOwner.UndoManager.BeginTransaction(Properties.strResources.stAddText);
                    _Manager.EntityOwner.AddEntity(_Text, false);
                    _Manager.EntityOwner.UndoManager.MarkForAddUndo(_Text);
                    _Manager.EntityOwner.UndoManager.CommitTransaction();
                    _Manager.EntityOwner.RefreshViews(false);
                }
            }
        }
    }

}
