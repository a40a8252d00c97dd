/*
 * State tool bound to a check button. Each click flips the edit view's axes display, redraws the
 * view and then mirrors the new value in the button's check mark. Its popup menu is left empty.
 */
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraTreeList;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Properties;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// This tool toggles the axes in the current view
    /// </summary>
    public class EVAxesTool : BaseTool
    {
        public EVAxesTool()
        {
            _ToolType = ToolMode.State;
            _ToolName = strResources.stEVAxesTool;
            _ToolHint = strResources.stEVAxesToolHint;
        }

        public EVAxesTool(BarCheckItem button)
                : base(button, null, null)
        {
            _ToolType = ToolMode.State;
            _ToolName = strResources.stEVAxesTool;
            _ToolHint = strResources.stEVAxesToolHint;
        }

        public override void PopulatePopupMenu(PopupMenu popup)
        {
            popup.ClearLinks();
        }

        public override void OnClick()
        {
            // The view is redrawn before SetState so the button matches the value just set.
            _Manager.EditView.ShowAxes = !_Manager.EditView.ShowAxes;
            _Manager.EditView.RefreshViewImmediate();
            SetState();
        }

        public override void SetState()
        {
            // Only a check-item button has its check state updated; other buttons are left
            // unchanged.
            if (_Button is BarCheckItem)
                (_Button as BarCheckItem).Checked = _Manager.EditView.ShowAxes;
        }
    }
}
