using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using OpenTK.Graphics.OpenGL;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// Debug console for the 3D views: shows the OpenGL driver of the primary control and, for
    /// each connected control, its size, view and number of view objects, refreshed twice a
    /// second while the console is shown.
    /// </summary>
    public class frmEVOpenGLTestConsole : Form
    {
        private readonly TextBox _Text;
        private readonly Timer _Timer;
        private readonly List<EVOpenGLControl> _Connected = new List<EVOpenGLControl>();
        private EVOpenGLControl _PrimaryControl;
        private string _DriverInfo = "";

        public frmEVOpenGLTestConsole()
        {
            Text = "OpenGL test console";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            Size = new Size(420, 360);

            _Text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 8.25f) };
            Controls.Add(_Text);

            _Timer = new Timer { Interval = 500 };
            _Timer.Tick += (s, e) => UpdateText();
            VisibleChanged += (s, e) => _Timer.Enabled = Visible;

            // Closing only hides the console, which lives as long as the process.
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        /// <summary>
        /// The control whose GL context the driver details are read from.
        /// </summary>
        public EVOpenGLControl PrimaryControl
        {
            get { return _PrimaryControl; }
            set
            {
                _PrimaryControl = value;
                _DriverInfo = "";
                UpdateText();
            }
        }

        public void Connect(EVOpenGLControl glControl)
        {
            if (!_Connected.Contains(glControl))
                _Connected.Add(glControl);
            UpdateText();
        }

        /// <summary>
        /// Drops the most recently connected control.
        /// </summary>
        public void Disconnect()
        {
            if (_Connected.Count > 0)
                _Connected.RemoveAt(_Connected.Count - 1);
            UpdateText();
        }

        public void DisconnectAll()
        {
            _Connected.Clear();
            UpdateText();
        }

        /// <summary>
        /// Reads the driver strings once the primary control has a context.
        /// </summary>
        private void ReadDriverInfo()
        {
            if (_DriverInfo.Length > 0 || _PrimaryControl == null || !_PrimaryControl.IsHandleCreated)
                return;
            _PrimaryControl.MakeCurrent();
            _DriverInfo = string.Format("Vendor:   {0}\r\nRenderer: {1}\r\nVersion:  {2}\r\n",
                GL.GetString(StringName.Vendor), GL.GetString(StringName.Renderer), GL.GetString(StringName.Version));
        }

        private void UpdateText()
        {
            ReadDriverInfo();
            StringBuilder sb = new StringBuilder(_DriverInfo);
            sb.AppendFormat("Connected controls: {0}\r\n", _Connected.Count);
            foreach (EVOpenGLControl glc in _Connected)
            {
                sb.AppendFormat("{0}{1}: {2} x {3}, {4} view objects\r\n",
                    glc.Name, glc == _PrimaryControl ? " (primary)" : "", glc.Width, glc.Height, glc.ViewObjects.Count);
                // The view exists once the control has loaded.
                if (glc.Viewport == null)
                    continue;
                T3DVector c = glc.WorldCentre;
                T3DVector eye = glc.WorldViewer;
                sb.AppendFormat("  {0}, centre {1:f3}, {2:f3}, {3:f3}, eye {4:f3}, {5:f3}, {6:f3}\r\n",
                    glc.Perspective ? "perspective" : "orthographic", c.X, c.Y, c.Z, eye.X, eye.Y, eye.Z);
            }
            _Text.Text = sb.ToString();
        }
    }
}
