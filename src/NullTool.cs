/*
 * A tool with an empty name and hint and no behaviour of its own. The button constructor calls the
 * parameterless base, then stores the button directly and makes it always visible.
 */
using DevExpress.XtraBars;

namespace Galmevo.EVLibrary
{
    public class NullTool : BaseTool
    {
        public NullTool()
            : base()
        {
            _ToolName = "";
            _ToolHint = "";

        }

        public NullTool(BarButtonItem button)
            : base()
        {
            _ToolName = "";
            _ToolHint = "";
            
            _Button = button;
            _Button.Visibility = BarItemVisibility.Always;
        }
    }
}
