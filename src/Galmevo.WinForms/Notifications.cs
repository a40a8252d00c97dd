using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Galmevo.WinForms
{
    /// <summary>
    /// Base of every message passed through NotificationMgr; the subclass says what happened.
    /// </summary>
    public class NotificationMessage
    {
        /// <summary>
        /// When set, a posted message takes the place of a message of the same type that is still
        /// waiting for delivery, so observers see only the newest one.
        /// </summary>
        public bool Supercedes { get; set; }
    }

    public interface INotifyObserver
    {
        void Notification(NotificationMessage anObject);
    }

    /// <summary>
    /// Status text, and progress from 0 to 100, for the host's status bar. Only the newest
    /// pending one matters, so it supercedes.
    /// </summary>
    public class NotificationStatusProgress : NotificationMessage
    {
        public double Progress;
        public string Status;

        public NotificationStatusProgress(double progress, string status)
        {
            Progress = progress;
            Status = status;
            Supercedes = true;
        }
    }

    /// <summary>
    /// The user's preferences (AppUtils.UserData) have changed.
    /// </summary>
    public class NotifyPreferencesUpdated : NotificationMessage
    {
    }

    /// <summary>
    /// The UI culture has changed, so text taken from resources must be read again.
    /// </summary>
    public class NotificationCultureChanged : NotificationMessage
    {
    }

    /// <summary>
    /// Passes messages to the registered observers. SendNotification delivers at once;
    /// PostNotification queues the message and delivers it later, on the thread that posted it
    /// (the UI thread), when that thread next processes its window messages. Observers are held
    /// weakly, so one that never unregisters does not stay alive because of it.
    /// </summary>
    public static class NotificationMgr
    {
        private class Registration
        {
            public WeakReference<INotifyObserver> Observer;
            public Type MessageType;
        }

        private class PostQueue
        {
            public Control Marshal;
            public List<NotificationMessage> Pending = new List<NotificationMessage>();
            public bool Scheduled;
        }

        private static readonly object _Lock = new object();
        private static readonly List<Registration> _Observers = new List<Registration>();
        [ThreadStatic]
        private static PostQueue _Queue;

        /// <summary>
        /// Registers the observer for every message.
        /// </summary>
        public static void RegisterObserver(INotifyObserver observer)
        {
            RegisterObserver(observer, null);
        }

        /// <summary>
        /// Registers the observer for messages of messageType (and its subclasses) only; null
        /// means every message. Registering again replaces the earlier registration.
        /// </summary>
        public static void RegisterObserver(INotifyObserver observer, Type messageType)
        {
            lock (_Lock)
            {
                Remove(observer);
                _Observers.Add(new Registration { Observer = new WeakReference<INotifyObserver>(observer), MessageType = messageType });
            }
        }

        public static void UnRegisterObserver(INotifyObserver observer)
        {
            lock (_Lock)
            {
                Remove(observer);
            }
        }

        /// <summary>
        /// Delivers the message to the observers now, before returning.
        /// </summary>
        public static void SendNotification(NotificationMessage message)
        {
            List<INotifyObserver> observers = new List<INotifyObserver>();
            lock (_Lock)
            {
                foreach (Registration registration in _Observers)
                {
                    if (registration.Observer.TryGetTarget(out INotifyObserver observer)
                        && (registration.MessageType == null || registration.MessageType.IsInstanceOfType(message)))
                        observers.Add(observer);
                }
            }
            foreach (INotifyObserver observer in observers)
                observer.Notification(message);
        }

        /// <summary>
        /// Queues the message for delivery once this thread gets back to its message loop. A
        /// message with Supercedes set replaces a queued message of the same type in its place.
        /// </summary>
        public static void PostNotification(NotificationMessage message)
        {
            PostQueue queue = _Queue ?? (_Queue = new PostQueue());
            if (message.Supercedes)
            {
                int index = queue.Pending.FindIndex(m => m.GetType() == message.GetType());
                if (index >= 0)
                {
                    queue.Pending[index] = message;
                    return;
                }
            }
            queue.Pending.Add(message);
            if (!queue.Scheduled)
            {
                if (queue.Marshal == null)
                {
                    queue.Marshal = new Control();
                    IntPtr handle = queue.Marshal.Handle; // creates the window on this thread
                }
                queue.Scheduled = true;
                queue.Marshal.BeginInvoke(new Action(() => Deliver(queue)));
            }
        }

        private static void Deliver(PostQueue queue)
        {
            NotificationMessage[] messages = queue.Pending.ToArray();
            queue.Pending.Clear();
            queue.Scheduled = false;
            foreach (NotificationMessage message in messages)
                SendNotification(message);
        }

        private static void Remove(INotifyObserver observer)
        {
            _Observers.RemoveAll(r => !r.Observer.TryGetTarget(out INotifyObserver o) || o == observer);
        }
    }
}
