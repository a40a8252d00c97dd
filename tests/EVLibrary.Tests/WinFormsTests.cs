using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Classes;
using Galmevo.Utils;
using Galmevo.WinForms;
using OpenTK;
using Xunit;

namespace EVLibrary.Tests
{
    public class WinFormsTests
    {
        // Records the messages delivered on the test's own thread; tests running at the same time
        // on other threads deliver theirs on those threads.
        private class Recorder : INotifyObserver
        {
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

                Application.DoEvents();
                Assert.False(manager._AllowSnap);
                Assert.Single(status.Messages);
                Assert.Empty(culture.Messages);

                NotificationMgr.UnRegisterObserver(status);
                NotificationMgr.UnRegisterObserver(culture);
            }
        }

        [Fact]
        public void SupercedingPostTakesThePlaceOfThePendingOne()
        {
            Recorder recorder = new Recorder();
            NotificationMgr.RegisterObserver(recorder);

            NotificationMessage[] posted =
            {
                new NotifyMouseRealCoords(1, 1, 1), new NotificationInformError("first"),
                new NotifyMouseRealCoords(2, 2, 2), new NotificationInformError("second")
            };
            foreach (NotificationMessage message in posted)
                NotificationMgr.PostNotification(message);
            Application.DoEvents();
            NotificationMgr.UnRegisterObserver(recorder);

            // the newer mouse position takes the older one's place; errors do not supercede
            Assert.Equal(new[] { posted[2], posted[1], posted[3] }, recorder.Messages.Where(m => posted.Contains(m)));
        }

        [Fact]
        public void UserDataGivesTheDefaultUntilAValueIsSet()
        {
            string file = TempFile();
            try
            {
                AppUtils.UserData = new UserDataStore(file);
                EVDefinitions.InitialiseDefaults();
                Assert.Equal(2, AppUtils.UserData.asInteger("EVDefinitions/DefArrowSize", 7));
                Assert.Equal(7, AppUtils.UserData.asInteger("EVDefinitions/NotRegistered", 7));
                Assert.False(AppUtils.ReverseMouseWheelZoom);

                AppUtils.UserData.SetValue("EVDefinitions/ReverseMouseWheelZoom", true);
                Assert.True(AppUtils.ReverseMouseWheelZoom);
                Assert.True(new UserDataStore(file).asBool("EVDefinitions/ReverseMouseWheelZoom", false));
            }
            finally
            {
                File.Delete(file);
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

                AppUtils.UserData = new UserDataStore(file);
                UserDefinedColours loaded = new UserDefinedColours("Test");
                Assert.Equal(saved.Colors.Select(c => c.ToArgb()), loaded.Colors.Select(c => c.ToArgb()));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ShowCoordsFormatsWithTheNumberFormatItIsGiven()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                AppUtils.UserData = new UserDataStore(null);
                AppUtils.UserData.SetValue("NumberFormats/COORDS", "F1");

                Assert.Equal("1,23; -5,00; 1000,50", UIEditControlsMgr.ShowCoords("F2", 1.234, -5, 1000.5));
                Assert.Equal("1,2; -5,0; 1000,5", UIEditControlsMgr.ShowCoords(null, 1.234, -5, 1000.5));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TessellatorCoversAConcavePolygonWithNMinus2Triangles()
        {
            // a U shape in the tilted plane z = x / 2
            Vector2[] outline = { new Vector2(0, 0), new Vector2(6, 0), new Vector2(6, 5), new Vector2(4, 5),
                                  new Vector2(4, 2), new Vector2(2, 2), new Vector2(2, 5), new Vector2(0, 5) };
            Vector3[] polygon = outline.Select(p => new Vector3(p.X, p.Y, p.X / 2)).ToArray();
            OpenGLPolygonTessellatorLibTess tessellator = new OpenGLPolygonTessellatorLibTess();

            Assert.True(tessellator.Triangulate(polygon));

            Vector3[] v = tessellator.Vertices;
            List<int> indices = tessellator.Indices;
            Assert.Equal(3 * (polygon.Length - 2), indices.Count);
            Vector3 normal = Vector3.Cross(polygon[1] - polygon[0], polygon[7] - polygon[0]);
            double area = 0;
            for (int i = 0; i < indices.Count; i += 3)
            {
                Vector3 a = v[indices[i]], b = v[indices[i + 1]], c = v[indices[i + 2]];
                Vector3 cross = Vector3.Cross(b - a, c - a);
                Assert.True(Vector3.Dot(cross, normal) > 0);   // same winding as the polygon
                area += cross.Length / 2;
                Vector3 centre = (a + b + c) / 3;
                Assert.True(centre.X < 2 || centre.X > 4 || centre.Y < 2);   // not in the notch
            }
            // the U's area (30 - 6 = 24 in plan) stretched by the tilt of the plane
            Assert.Equal(24 * Math.Sqrt(1.25), area, 1e-3);
        }

        [Fact]
        public void TessellatorRefusesASelfCrossingPolygon()
        {
            // a figure of eight with lobes of unequal size
            Vector3[] eight = { new Vector3(0, 0, 0), new Vector3(4, 4, 0), new Vector3(4, 0, 0), new Vector3(0, 1, 0) };

            Assert.False(new OpenGLPolygonTessellatorLibTess().Triangulate(eight));
        }
    }
}
