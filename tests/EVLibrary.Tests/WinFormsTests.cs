/*
 * Tests two behaviours. A snap toggle raised by a tool reaches a ToolManager only after the
 * Windows Forms message queue is pumped. User-defined colours saved through one user data store
 * come back unchanged through a fresh store on the same file. Recorder observers are registered
 * for one message type each and collect only what arrives on the test's thread, so counts stay
 * exact when tests run in parallel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Classes;
using Galmevo.WinForms;
using Xunit;

namespace EVLibrary.Tests
{
    public class WinFormsTests
    {
        // Records the messages delivered on the test's own thread; tests running at the same time
        // on other threads deliver theirs on those threads.
        private class Recorder : INotifyObserver
        {
            /// <summary>
            /// Set by the field initializer, so it holds the thread that constructs the recorder,
            /// normally the test's own.
            /// </summary>
            private readonly Thread _Thread = Thread.CurrentThread;
            public readonly List<NotificationMessage> Messages = new List<NotificationMessage>();

            public void Notification(NotificationMessage anObject)
            {
                if (Thread.CurrentThread == _Thread)
                    Messages.Add(anObject);
            }
        }

        private static string TempFile()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call names its own file
            // and parallel tests never share one.
            return Path.Combine(Path.GetTempPath(), "WinFormsTests-" + Guid.NewGuid().ToString("N") + ".xml");
        }

        [Fact]
        public void ToggleSnapReachesToolManagerWhenPostedMessagesArePumped()
        {
            AppUtils.UserData = new UserDataStore(null);
            using (ToolManager manager = new ToolManager())
            {
                Recorder status = new Recorder();
                Recorder culture = new Recorder();
                NotificationMgr.RegisterObserver(status, typeof(NotificationStatusProgress));
                NotificationMgr.RegisterObserver(culture, typeof(NotificationCultureChanged));

                new NullTool().ToggleSnapToObject();
                Assert.True(manager._AllowSnap);      // posted, not delivered yet
                Assert.Empty(status.Messages);

                // Pumping the queue delivers the toggle: the snap flag flips from true to false,
                // exactly one status message arrives and no culture-change message does.
                Application.DoEvents();
                Assert.False(manager._AllowSnap);
                Assert.Single(status.Messages);
                Assert.Empty(culture.Messages);

                // Unregistered so these recorders do not go on receiving messages after the test
                // ends.
                NotificationMgr.UnRegisterObserver(status);
                NotificationMgr.UnRegisterObserver(culture);
            }
        }

        [Fact]
        public void UserDefinedColoursAreKeptInTheUserData()
        {
            string file = TempFile();
            try
            {
                AppUtils.UserData = new UserDataStore(file);
                UserDefinedColours saved = new UserDefinedColours(3);
                saved[1] = Color.FromArgb(10, 20, 30);
                saved.SaveColours("Test");

                // A fresh store on the same file, so the loaded colours must come back through
                // that file rather than from the first store's memory.
                AppUtils.UserData = new UserDataStore(file);
                UserDefinedColours loaded = new UserDefinedColours("Test");
                // Compared as ARGB integers because Color equality also weighs names and
                // known-colour state, which a save and load need not keep.
                Assert.Equal(saved.Colors.Select(c => c.ToArgb()), loaded.Colors.Select(c => c.ToArgb()));
            }
            finally
            {
                // Runs even when an assertion fails, so no temp file is left behind.
                File.Delete(file);
            }
        }
    }
}
