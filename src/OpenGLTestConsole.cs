/*
 * Wraps one lazily created test-console form behind static methods, so callers never hold the
 * instance. Initialize sets the form's owner and primary control, Show and Hide toggle its
 * visibility, Connect and Disconnect pass a control through to it, and Finish calls DisconnectAll.
 */
using OpenTK.Graphics.OpenGL;
using System.Windows.Forms;

namespace Galmevo.EVLibrary
{
    public class OpenGLTestConsole
    {
        public static OpenGLTestConsole Instance
        {
            get
            {
                // The nested class is first touched here, so the single instance, and with it the
                // form, is built on the first Instance access.
                return Nested.OpenGLTestConsole;
            }
        }

        class Nested
        {
            // Explicit static constructor to tell C# compiler not to mark type as beforefieldinit
            static Nested()
            {
            }
            internal static readonly OpenGLTestConsole OpenGLTestConsole = new OpenGLTestConsole();
        }

        private frmEVOpenGLTestConsole _Workbox = new frmEVOpenGLTestConsole();

        /// <summary>
        /// Private, so the nested field holds the only instance.
        /// </summary>
        private OpenGLTestConsole() { }

        /// <summary>Initialize OpenGLTestConsole</summary>
        public static void Initialize(Form form, EVOpenGLControl primaryControl)
        {
            Instance._Workbox.Owner = form;
            Instance._Workbox.PrimaryControl = primaryControl;
        }

        /// <summary>Finish with OpenGLTestConsole</summary>
        public static void Finish()
        {
            Instance._Workbox.DisconnectAll();
        }
        /// <summary>Show OpenGLTestConsole</summary>
        public static void Show()
        {
            Instance._Workbox.Show();
        }

        /// <summary>Hide OpenGLTestConsole</summary>
        public static void Hide()
        {
            Instance._Workbox.Hide();
        }

        public static void Connect(EVOpenGLControl glControl)
        {
            Instance._Workbox.Connect(glControl);
        }

        public static void Disconnect()
        {
            Instance._Workbox.Disconnect();
        }
    }
}
