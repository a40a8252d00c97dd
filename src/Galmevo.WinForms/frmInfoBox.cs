using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Galmevo.WinForms
{
    /// <summary>
    /// A small borderless box, like a tooltip, listing Lines next to a point of a control. It
    /// takes no focus, and it is disposed once hidden.
    /// </summary>
    public class frmInfoBox : Form
    {
        private const int MARGIN = 4;
        // the box sits this far right of and below the point, clear of the mouse pointer
        private const int OFFSET = 16;

        public frmInfoBox()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ControlBox = false;
            BackColor = SystemColors.Info;
            ForeColor = SystemColors.InfoText;
            Font = SystemFonts.StatusFont;
        }

        /// <summary>
        /// The text shown, one line per entry; filled before Show.
        /// </summary>
        public List<string> Lines { get; } = new List<string>();

        protected override bool ShowWithoutActivation => true;

        /// <summary>
        /// Places the box beside point, a screen point (the select tools pass Cursor.Position over control).
        /// </summary>
        public void SetLocation(Control control, Point point)
        {
            Location = new Point(point.X + OFFSET, point.Y + OFFSET);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Size text = TextRenderer.MeasureText(string.Join(Environment.NewLine, Lines), Font);
            ClientSize = new Size(text.Width + 2 * MARGIN, text.Height + 2 * MARGIN);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, string.Join(Environment.NewLine, Lines), Font, new Point(MARGIN, MARGIN), ForeColor);
            e.Graphics.DrawRectangle(SystemPens.InfoText, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // the select tools drop the box once they hide it
            if (!Visible && IsHandleCreated)
                BeginInvoke(new Action(Dispose));
        }
    }
}
