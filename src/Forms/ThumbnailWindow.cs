/*
 * Keeps one frmThumbnail form behind a lazily created static instance and exposes its viewer and
 * thumbnail rendering through static members. Initialise must run first, since Viewer and
 * GetThumbnail read the form it creates.
 */
using Galmevo.Utils;
using System.Drawing;
using MyResource = Galmevo.EVLibrary.Properties.Resources;

namespace Galmevo.EVLibrary.Forms
{
    public class ThumbnailWindow
    {
        private frmThumbnail _ThumbnailWindow = null;

        public static ThumbnailWindow Instance { get { return Nested.ThumbnailWindow; } }

        private ThumbnailWindow()
        {
        }

        public static void Initialise(System.Windows.Forms.Form owner)
        {
            // Each call replaces the held form with a new one, shown with owner.
            Instance._ThumbnailWindow = new frmThumbnail();
            Instance._ThumbnailWindow.Owner = owner;
            Instance._ThumbnailWindow.Show(owner); 
        }
            
        public static IDataView Viewer { get { return Instance._ThumbnailWindow.Viewer; } }

        public static Bitmap GetThumbnail(EVOpenGLControl parentControl)
        {
            // With no data owner, a stock image is returned instead of rendering.
            if (Instance._ThumbnailWindow.Viewer.DataOwner == null)
                return MyResource.No_image;
            return Instance._ThumbnailWindow.GetThumbnail(parentControl);
        }

        // Thread Safe Singleton
        private class Nested
        {
            /// <summary>
            /// Set by the nested static constructor, which the runtime runs once, on first access
            /// to Instance.
            /// </summary>
            internal static readonly ThumbnailWindow ThumbnailWindow;
            static Nested()
            {   ThumbnailWindow = new ThumbnailWindow();        }
        }
    }
}
