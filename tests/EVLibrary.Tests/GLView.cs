using System;
using System.Drawing;
using System.Windows.Forms;
using Galmevo.EVLibrary;
using Galmevo.WinForms;
using Xunit;

// Windows Forms and OpenGL under Mono want one UI thread: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVLibrary.Tests
{
    /// <summary>
    /// A shown Form holding one or more EVOpenGLControls (orthographic, white, no axes, no grid), with
    /// a BaseEntityOwner attached to the first one when asked.
    /// </summary>
    internal sealed class GLView : IDisposable
    {
        public readonly Form Form;
        public readonly EVOpenGLControl Control;
        public readonly BaseEntityOwner Owner = new BaseEntityOwner();

        public GLView(bool attach = true)
        {
            AppUtils.UserData = new UserDataStore(null);
            Form = new Form { StartPosition = FormStartPosition.Manual, Location = Point.Empty, ClientSize = new Size(620, 220) };
            Control = AddControl();
            if (attach)
                Owner.AttachView(Control);
        }

        public EVOpenGLControl AddControl()
        {
            EVOpenGLControl glc = new EVOpenGLControl { Size = new Size(300, 200), Location = new Point(310 * Form.Controls.Count, 0) };
            Form.Controls.Add(glc);
            if (!Form.Visible)
                Form.Show();
            glc.CreateControl();
            Application.DoEvents();
            glc.Perspective = false;
            glc.ShowAxes = false;
            glc.ShowGrid = false;
            return glc;
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
