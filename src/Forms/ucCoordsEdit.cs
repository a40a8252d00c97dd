/*
 * Shows and edits one X, Y, Z point in three boxes made by frmDlgBase.NewNumber. The X, Y and Z
 * properties convert between double and the boxes' decimal values, rounding and clamping on the
 * way in. Coords reads or writes all three at once as a T3DVector. Each box's own ValueChanged is
 * passed on as this control's single event.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Editor for one X, Y, Z coordinate: three numeric boxes side by side. ValueChanged is raised
    /// whenever any of the three changes, whether typed or set in code.
    /// </summary>
    public class ucCoordsEdit : UserControl
    {
        /// <summary>
        /// Decimal places shown in each box and kept by SetValue, so 1.23456 is stored and shown as
        /// 1.235.
        /// </summary>
        private const int DECIMALS = 3;

        private readonly NumericUpDown _X;
        private readonly NumericUpDown _Y;
        private readonly NumericUpDown _Z;

        public event EventHandler ValueChanged;

        public ucCoordsEdit()
        {
            _X = frmDlgBase.NewNumber(0, DECIMALS);
            _Y = frmDlgBase.NewNumber(0, DECIMALS);
            _Z = frmDlgBase.NewNumber(0, DECIMALS);

            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
            foreach (var pair in new[] { Tuple.Create("X", _X), Tuple.Create("Y", _Y), Tuple.Create("Z", _Z) })
            {
                row.Controls.Add(new Label { Text = pair.Item1, AutoSize = true, Anchor = AnchorStyles.Left });
                pair.Item2.Width = 110;
                // All three boxes share one handler, so a listener cannot tell which coordinate
                // changed and must read Coords or X, Y and Z.
                pair.Item2.ValueChanged += OnValueChanged;
                row.Controls.Add(pair.Item2);
            }
            Controls.Add(row);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        private void OnValueChanged(object sender, EventArgs e)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private static void SetValue(NumericUpDown num, double value)
        {
            // Rounds to the shown decimals, then clamps into the box's range, because
            // NumericUpDown.Value throws outside Minimum..Maximum; a value past the range shows as
            // the nearest bound.
            decimal d = Math.Round((decimal)value, DECIMALS);
            num.Value = Math.Max(num.Minimum, Math.Min(num.Maximum, d));
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double X
        {
            get { return (double)_X.Value; }
            set { SetValue(_X, value); }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double Y
        {
            get { return (double)_Y.Value; }
            set { SetValue(_Y, value); }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double Z
        {
            get { return (double)_Z.Value; }
            set { SetValue(_Z, value); }
        }

        /// <summary>
        /// Gets a new vector of the shown values; setting shows the vector's values.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public T3DVector Coords
        {
            get { return new T3DVector(X, Y, Z); }
            set
            {
                // These are three separate sets, so ValueChanged can fire once for each coordinate
                // that changes, and a listener may see a partly updated point in between.
                X = value.X;
                Y = value.Y;
                Z = value.Z;
            }
        }
    }
}
