/*
 * An action tool that asks the manager's current edit view to zoom to everything when clicked.
 * Both constructors set the same type, name and hint from resources, and the tool adds nothing to
 * its popup menu.
 */
using DevExpress.XtraBars;

namespace Galmevo.EVLibrary;

public class EVZoomAllTool : BaseTool
{
    public EVZoomAllTool()
        : base()
    {
        _ToolType = ToolMode.Action;
        _ToolName = Galmevo.EVLibrary.Properties.strResources.stEVZoomAllTool;
        _ToolHint = Galmevo.EVLibrary.Properties.strResources.stEVZoomAllToolHint;
    }

    public EVZoomAllTool(BarButtonItem button)
        : base(button)
    {
        _ToolType = ToolMode.Action;
        _ToolName = Galmevo.EVLibrary.Properties.strResources.stEVZoomAllTool;
        _ToolHint = Galmevo.EVLibrary.Properties.strResources.stEVZoomAllToolHint;
    }

    public override void PopulatePopupMenu(PopupMenu popup)
    {
        // Any links left in the shared popup are removed and none are added, so the menu is empty.
        popup.ClearLinks();
    }

    public override void OnClick()
    {
        // Runs once per click; the tool keeps no state of its own.
        _Manager.EditView.ZoomAll();
    }
}
