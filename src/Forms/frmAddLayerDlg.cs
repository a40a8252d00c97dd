using System.Linq;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Adds a new custom layer to a chosen group of a layer manager, with a name and colour.
    /// </summary>
    public class frmAddLayerDlg : frmDlgBase
    {
        internal readonly TextBox txtName;
        internal readonly ComboBox cmbGroup;
        internal readonly Button btnColour;

        internal frmAddLayerDlg(BaseLayerManager manager)
        {
            Text = "New layer";
            txtName = AddRow("Name", new TextBox());
            // The group of the default layer is offered first, else the first group.
            object[] groups = manager.Groups.Cast<object>().ToArray();
            object selected = manager.DefaultLayer != null ? manager.DefaultLayer.Group : groups.FirstOrDefault();
            cmbGroup = AddRow("Group", NewChoice(groups, selected));
            cmbGroup.Format += (s, e) => e.Value = ((ILayerGroup)e.ListItem).Name;
            btnColour = AddRow("Colour", NewColourButton(System.Drawing.Color.Black));

            btnOk.Enabled = false;
            txtName.TextChanged += (s, e) => btnOk.Enabled = txtName.Text.Length > 0;
        }

        /// <summary>
        /// Creates the layer in the chosen group as one undoable step.
        /// </summary>
        internal BaseLayer Apply(BaseLayerManager manager)
        {
            BaseLayer layer = ((BaseLayerGroup)cmbGroup.SelectedItem).CreateLayer(txtName.Text);
            layer.LayerColor = btnColour.BackColor;
            if (manager.Owner != null)
            {
                manager.Owner.UndoManager.BeginTransaction(string.Format(Properties.strResources.stAddLayer, layer.Name));
                manager.Owner.UndoManager.MarkForAddUndo(layer);
                manager.Owner.UndoManager.CommitTransaction();
            }
            return layer;
        }

        /// <summary>
        /// Asks for a new layer and adds it to manager. Returns true on OK with the layer in
        /// newLayer; false with null when cancelled.
        /// </summary>
        public static bool Execute(IWin32Window owner, BaseLayerManager manager, out ILayer newLayer)
        {
            newLayer = null;
            using (frmAddLayerDlg dlg = new frmAddLayerDlg(manager))
            {
                if (dlg.ShowModal(owner) != DialogResult.OK || dlg.cmbGroup.SelectedItem == null)
                    return false;
                newLayer = dlg.Apply(manager);
                return true;
            }
        }
    }
}
