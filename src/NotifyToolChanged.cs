/*
 * Notification posted by the ToolManager.CurrentTool setter each time the design tool is switched.
 */
using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
    public class NotifyToolChanged : NotificationMessage
    {
        /// <summary>
        /// May be null if no default tool is set.
        /// </summary>
        public BaseTool _NewTool;
        public ToolManager _ToolManager;
        public NotifyToolChanged(BaseTool newTool, ToolManager toolManager)
        {
            _NewTool = newTool;
            _ToolManager = toolManager;
        }
    }
}
