/*
 * Message classes passed through NotificationMgr. Most carry no data. The three Inform classes
 * carry a text message, and their constructors clear Supercedes. NotificationProjectChanged
 * carries a dirty flag.
 */
using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
    public class NotificationUpdate : NotificationMessage
    {
        public NotificationUpdate() {}
    }

    public class NotificationProjectChanged : NotificationMessage
    {
        /// <summary>
        /// Defaults to true, so the parameterless constructor reports the project as dirty.
        /// </summary>
        public bool _IsDirty = true;
        public NotificationProjectChanged() {}
        public NotificationProjectChanged(bool isDirty) { _IsDirty = isDirty; }
    }

    public class NotificationUndoStateChanged : NotificationMessage
    {
        public NotificationUndoStateChanged() {}
    }

    public class NotificationInformError : NotificationMessage
    {
        public string InformMessage;
        public NotificationInformError(string s)
        {
            InformMessage = s;
            // Cleared here; NotifyMouseRealCoords sets it to true instead.
            Supercedes = false;
        }
    }

    public class NotificationInformWarning : NotificationMessage
    {
        public string InformMessage;
        public NotificationInformWarning(string s)
        {
            InformMessage = s;
            Supercedes = false;
        }
    }

    public class NotificationInformDave : NotificationMessage
    {
        public string InformMessage;
        /// <summary>
        /// The message may be null, because the parameter defaults to null.
        /// </summary>
        public NotificationInformDave(string s = null)
        {
            InformMessage = s;
            Supercedes = false;
        }
    }
}
