/*
 * A notification message that carries the layer manager; Refresh posts it when layers change.
 */
using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
    public class NotifyLayersUpdated : NotificationMessage
    {
        public ILayerManager Manager;
        public NotifyLayersUpdated(ILayerManager manager)
        {
            this.Manager = manager;
        }
    }
}
