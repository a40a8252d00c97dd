using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits a layer group's name and the states of all its layers, or makes a new group when
    /// given none. A state box left grey (mixed) leaves the layers as they are.
    /// </summary>
    public class frmEditLayerGroupDlg : frmDlgBase
    {
        internal readonly TextBox txtName;
        internal readonly CheckBox chkVisible;
        internal readonly CheckBox chkLocked;
        internal readonly CheckBox chkFrozen;
        internal readonly CheckBox chkShowLabels;

        internal frmEditLayerGroupDlg(BaseLayerGroup group, string caption)
        {
            Text = caption ?? (group == null ? "New layer group" : "Edit layer group");
            txtName = AddRow("Name", new TextBox { Text = group == null ? "" : group.Name, Enabled = group == null || group.IsCustomGroup });
            chkVisible = AddRow("Visible", NewTriState(group == null ? null : group.Visible));
            chkLocked = AddRow("Locked", NewTriState(group == null ? null : group.Locked));
            chkFrozen = AddRow("Frozen", NewTriState(group == null ? null : group.Frozen));
            chkShowLabels = AddRow("Show labels", NewTriState(group == null ? null : group.ShowLabels));

            btnOk.Enabled = txtName.Text.Length > 0;
            txtName.TextChanged += (s, e) => btnOk.Enabled = txtName.Text.Length > 0;
        }

        private static CheckBox NewTriState(bool? value)
        {
            return new CheckBox
            {
                ThreeState = true,
                AutoSize = true,
                CheckState = value.HasValue ? (value.Value ? CheckState.Checked : CheckState.Unchecked) : CheckState.Indeterminate
            };
        }

        private static bool? StateOf(CheckBox chk)
        {
            if (chk.CheckState == CheckState.Indeterminate)
                return null;
            return chk.CheckState == CheckState.Checked;
        }

        /// <summary>
        /// Writes the dialog's values into the group, creating it (not yet in any manager) when it
        /// is null.
        /// </summary>
        internal BaseLayerGroup Apply(BaseLayerGroup group)
        {
            if (group == null)
                group = new BaseLayerGroup();
            if (group.IsCustomGroup)
                group.Name = txtName.Text;
            group.Visible = StateOf(chkVisible);
            group.Locked = StateOf(chkLocked);
            group.Frozen = StateOf(chkFrozen);
            group.ShowLabels = StateOf(chkShowLabels);
            return group;
        }

        /// <summary>
        /// Edits group, or creates it when it is null (the caller adds it to its manager).
        /// caption overrides the window title (null for the default). Returns true on OK.
        /// </summary>
        public static bool Execute(IWin32Window owner, ref BaseLayerGroup group, string caption)
        {
            using (frmEditLayerGroupDlg dlg = new frmEditLayerGroupDlg(group, caption))
            {
                if (dlg.ShowModal(owner) != DialogResult.OK)
                    return false;
                group = dlg.Apply(group);
                return true;
            }
        }
    }
}
