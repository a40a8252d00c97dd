using System;
using System.Linq;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits a layer's name (custom layers only), states, colour, styles and opacity, or makes a
    /// new layer when given none. Also asks whether the layer becomes the default layer.
    /// </summary>
    public class frmEditLayerDlg : frmDlgBase
    {
        internal readonly TextBox txtName;
        internal readonly CheckBox chkVisible;
        internal readonly CheckBox chkLocked;
        internal readonly CheckBox chkFrozen;
        internal readonly CheckBox chkShowLabels;
        internal readonly Button btnColour;
        internal readonly ComboBox cmbLineStyle;
        internal readonly NumericUpDown numLineWeight;
        internal readonly ComboBox cmbPointStyle;
        internal readonly ComboBox cmbBrushStyle;
        internal readonly CheckBox chkInFill;
        internal readonly NumericUpDown numOpacity;
        internal readonly CheckBox chkMakeDefault;

        internal frmEditLayerDlg(BaseLayer layer, string caption)
        {
            // A new layer starts from a fresh layer's values.
            BaseLayer shown = layer ?? new BaseLayer();
            Text = caption ?? (layer == null ? "New layer" : "Edit layer");

            txtName = AddRow("Name", new TextBox { Text = layer == null ? "" : shown.Name, Enabled = shown.IsCustomLayer });
            chkVisible = AddRow("Visible", new CheckBox { Checked = shown.Visible, AutoSize = true });
            chkLocked = AddRow("Locked", new CheckBox { Checked = shown.Locked, AutoSize = true });
            chkFrozen = AddRow("Frozen", new CheckBox { Checked = shown.Frozen, AutoSize = true });
            chkShowLabels = AddRow("Show labels", new CheckBox { Checked = shown.ShowLabels, AutoSize = true });
            btnColour = AddRow("Colour", NewColourButton(shown.LayerColor));
            cmbLineStyle = AddRow("Line style", NewChoice(Enum.GetValues(typeof(BaseLayer.LayerLineStyle)).Cast<object>().ToArray(), shown.LineStyle));
            numLineWeight = AddRow("Line weight", NewNumber(shown.LineWeight, 0));
            cmbPointStyle = AddRow("Point style", NewChoice(Enum.GetValues(typeof(BaseLayer.LayerPointStyle)).Cast<object>().ToArray(), shown.PointStyle));
            cmbBrushStyle = AddRow("Fill style", NewChoice(Enum.GetValues(typeof(BaseLayer.LayerBrushStyle)).Cast<object>().ToArray(), shown.BrushStyle));
            chkInFill = AddRow("Fill polygons", new CheckBox { Checked = shown.InFillPolygons, AutoSize = true });
            numOpacity = AddRow("Opacity (%)", NewNumber(shown.Opacity, 0));
            chkMakeDefault = AddRow("Make default layer", new CheckBox { AutoSize = true });

            // A layer needs a name.
            btnOk.Enabled = txtName.Text.Length > 0;
            txtName.TextChanged += (s, e) => btnOk.Enabled = txtName.Text.Length > 0;
        }

        /// <summary>
        /// Writes the dialog's values into the layer, creating it (as a custom layer, ID 0) when
        /// it is null.
        /// </summary>
        internal BaseLayer Apply(BaseLayer layer)
        {
            if (layer == null)
                layer = new BaseLayer(txtName.Text, 0);
            else if (layer.IsCustomLayer)
                layer.Name = txtName.Text;
            layer.Visible = chkVisible.Checked;
            layer.Locked = chkLocked.Checked;
            layer.Frozen = chkFrozen.Checked;
            layer.ShowLabels = chkShowLabels.Checked;
            layer.LayerColor = btnColour.BackColor;
            layer.LineStyle = (BaseLayer.LayerLineStyle)cmbLineStyle.SelectedItem;
            layer.LineWeight = (int)numLineWeight.Value;
            layer.PointStyle = (BaseLayer.LayerPointStyle)cmbPointStyle.SelectedItem;
            layer.BrushStyle = (BaseLayer.LayerBrushStyle)cmbBrushStyle.SelectedItem;
            layer.InFillPolygons = chkInFill.Checked;
            layer.Opacity = (double)numOpacity.Value;
            return layer;
        }

        /// <summary>
        /// Edits layer, or creates it when it is null. caption overrides the window title (null
        /// for the default). Returns true on OK, with makeDefault telling whether the user asked
        /// for the layer to become the default.
        /// </summary>
        public static bool Execute(IWin32Window owner, ref BaseLayer layer, string caption, IEntityOwner entityOwner, out bool makeDefault)
        {
            makeDefault = false;
            using (frmEditLayerDlg dlg = new frmEditLayerDlg(layer, caption))
            {
                if (dlg.ShowModal(owner) != DialogResult.OK)
                    return false;
                layer = dlg.Apply(layer);
                makeDefault = dlg.chkMakeDefault.Checked;
                return true;
            }
        }
    }
}
