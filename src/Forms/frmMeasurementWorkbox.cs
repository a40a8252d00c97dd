using System;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Tool window of the measuring tools: shows the start and end of the current measurement and
    /// the distances and angles between them. Closing it only hides it, since the tool keeps and
    /// shows it again.
    /// </summary>
    public class frmMeasurementWorkbox : Form
    {
        internal readonly TextBox txtStart;
        internal readonly TextBox txtEnd;
        internal readonly TextBox txtDelta;
        internal readonly TextBox txtHorizontal;
        internal readonly TextBox txtSlope;
        internal readonly TextBox txtBearing;
        internal readonly TextBox txtDip;

        public frmMeasurementWorkbox(BaseTool tool)
        {
            Text = "Measurement";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            TableLayoutPanel rows = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(6) };
            Func<string, TextBox> addRow = caption =>
            {
                TextBox txt = new TextBox { ReadOnly = true, Width = 260 };
                rows.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
                rows.Controls.Add(txt);
                return txt;
            };
            txtStart = addRow("Start");
            txtEnd = addRow("End");
            txtDelta = addRow("dX, dY, dZ");
            txtHorizontal = addRow("Horizontal distance");
            txtSlope = addRow("Slope distance");
            txtBearing = addRow("Bearing (degrees)");
            txtDip = addRow("Dip (degrees)");
            Controls.Add(rows);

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
        /// Shows the measurement from start to end. The bearing runs clockwise from north (+Y);
        /// the dip is positive upwards.
        /// </summary>
        public void SetCoordinates(T3DVector start, T3DVector end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double dz = end.Z - start.Z;
            double horizontal = Math.Sqrt(dx * dx + dy * dy);
            double bearing = Math.Atan2(dx, dy) * 180.0 / Math.PI;
            if (bearing < 0)
                bearing += 360.0;

            txtStart.Text = string.Format("{0:f3}, {1:f3}, {2:f3}", start.X, start.Y, start.Z);
            txtEnd.Text = string.Format("{0:f3}, {1:f3}, {2:f3}", end.X, end.Y, end.Z);
            txtDelta.Text = string.Format("{0:f3}, {1:f3}, {2:f3}", dx, dy, dz);
            txtHorizontal.Text = horizontal.ToString("f3");
            txtSlope.Text = Math.Sqrt(horizontal * horizontal + dz * dz).ToString("f3");
            txtBearing.Text = bearing.ToString("f2");
            txtDip.Text = (Math.Atan2(dz, horizontal) * 180.0 / Math.PI).ToString("f2");
        }
    }
}
