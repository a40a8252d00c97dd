/*
 * Places a text entity with one left click. The click is converted to world space and
 * grid-snapped, then a dialog opens at the click's screen position to take the text. Only
 * non-empty text that the dialog accepts is added, on the text layer and inside an undo
 * transaction.
 */
using System.IO;
using System.Windows.Forms;
using Galmevo.WinForms;
using DevExpress.XtraBars;

namespace Galmevo.EVLibrary
{
  public class SimpleTextTool : BaseTool
  {

  #region Tool Set up

    public SimpleTextTool()
    {
      _ToolType = ToolMode.Design;
      _ToolName = Properties.strResources.stTextTool;
      _ToolHint = Properties.strResources.stTextToolHint;
    }

    public SimpleTextTool(BarButtonItem button) :
      base(button, null, null)
    {
      _ToolType = ToolMode.Design;
      _ToolName = Properties.strResources.stTextTool;
      _ToolHint = Properties.strResources.stTextToolHint;
    }
   #endregion

  #region UI Functions
    public override Cursor Cursor
    { 
      get 
      {
        Stream cursorStream = new MemoryStream(Properties.Resources.TextTool);
        return new Cursor(cursorStream);
      }
    }

    /// <summary>
    /// The menu offers only Close and the shared view items; a text entry has no in-progress state
    /// to finish or cancel.
    /// </summary>
    public override void PopulatePopupMenu(PopupMenu popup)
    {
      popup.ClearLinks();

      BarItem mnu;

      mnu = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseTool);
      mnu.ItemClick += new ItemClickEventHandler(mnuClose_Click);
      popup.AddItem(mnu);

      SafeAddPopupItem(popup, "mnuViewResetOrientation", "mnuViewBlastView");
    }

  #endregion

  #region Mouse and Key Functions
    
    public override void MouseDown(MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left)
      {
        T3DVector ptVec = new T3DVector();

        _Manager.EditView.ScreenToWorld(e.Location.X, e.Location.Y, ptVec);
        _Manager.EditView.SnapPointToGrid(ptVec);

        SimpleText text = new SimpleText(ptVec, null);

        // EditView is cast to EVOpenGLControl so PointToScreen can place the dialog at the click.
        if (Forms.frmEnterSimpleTextDlg.EnterNewText(text, (_Manager.EditView as EVOpenGLControl).PointToScreen(e.Location)))
        {
          if (text.Text != "") //only add if user has entered text
          {
            // The text layer is made visible so the new entity shows at once.
            text.Layer = _Manager.EntityOwner.LayerManager.LayerByID(SPLayerDefs.TEXT_LAYER);//ev layer simple text
            text.Layer.Visible = true;

            _Manager.EntityOwner.UndoManager.BeginTransaction(Properties.strResources.stAddText);
            _Manager.EntityOwner.AddEntity(text, false);
            _Manager.EntityOwner.UndoManager.MarkForAddUndo(text);
            _Manager.EntityOwner.UndoManager.CommitTransaction();
            _Manager.EntityOwner.RefreshViews(false);
          }
        }

      }
    }
  #endregion
  }
}
