/*
 * Shows the entity owner's layer groups and their layers as a two-level tree with a name column,
 * an object count column and four flag columns. Users can edit the flags, drag layers between
 * groups, and create, delete, isolate and select through a context menu. Data comes in through the
 * observer contract: Update records whether the set of layers changed or only their properties,
 * and RefreshView then either rebuilds the tree from the owner's LayerManager or refreshes cell
 * values in place. Edits go out through CellValueChanged and the menu handlers, which write to the
 * BaseLayer or BaseLayerGroup held in each node's Tag and then ask the owner to refresh its views.
 * The _Updating flag stops the tree's own programmatic changes from being written back into the
 * model or into the saved expansion state. That state is kept in user data as a '|'-separated
 * string with one flag per group position.
 */
using Galmevo.Utils;
using Galmevo.WinForms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using Galmevo.EVLibrary.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Summary description for ucLayerManager.
    /// </summary>
    public class ucLayerManager : XtraUserControl, IDataView, INotifyObserver, IucTranslationCheck
    {
        /// <summary>
        /// Identifier exposed through UniqueID, starting as "LAYER_MANAGER".
        /// </summary>
        string _UniqueID = "LAYER_MANAGER";
        /// <summary>
        /// Source of all data shown. While it is null, the rebuild and update paths return early
        /// and the tree is left empty.
        /// </summary>
        IEntityOwner _EntityOwner;
        /// <summary>
        /// Set by Update when the layer set was invalidated. RefreshView then rebuilds the whole
        /// tree and clears the flag.
        /// </summary>
        bool _ReBuild = false;
        /// <summary>
        /// Set by Update when only layer properties or the selection were invalidated. RefreshView
        /// then rewrites cell values in place, but only if no rebuild is pending.
        /// </summary>
        bool _Update = false;
        /// <summary>
        /// True while the code itself fills or rewrites nodes. CellValueChanged and the
        /// expand/collapse handler return at once while it is set, so filling cells does not write
        /// back into layers and groups, and rebuilding does not overwrite the saved expansion
        /// string.
        /// </summary>
        bool _Updating = false;
        /// <summary>
        /// Group that just received a new layer. The next rebuild forces its node open and then
        /// resets this field to null.
        /// </summary>
        BaseLayerGroup _GroupWithNewLayer = null;
        /// <summary>
        /// Expanded flag of each group node, captured at the start of a rebuild and reapplied to
        /// the node built for the same group object.
        /// </summary>
        Dictionary<BaseLayerGroup, bool> _SaveGroupState = new Dictionary<BaseLayerGroup, bool>();
        /// <summary>
        /// Selected flag of each layer node, captured at the start of a rebuild so the selection
        /// survives the tree being cleared and rebuilt.
        /// </summary>
        Dictionary<BaseLayer, bool> _SaveLayerState = new Dictionary<BaseLayer, bool>();
        /// <summary>
        /// Node that had focus before a right-click moved focus to the clicked cell. It is restored
        /// when the popup menu closes.
        /// </summary>
        TreeListNode _SavedFocused = null;
        /// <summary>
        /// True only when the last right-click moved focus, so closing a menu opened elsewhere does
        /// not reset focus.
        /// </summary>
        bool _NeedRestoreFocused = false;

        /// <summary>
        /// Node values are read and written by absolute column index: 0 name, 1 object count, 2
        /// Visible, 3 Locked, 4 Frozen, 5 ShowLabels, following the order of treeListColumn1 to
        /// treeListColumn6.
        /// </summary>
        private DevExpress.XtraTreeList.TreeList treeListLayers;
        private DevExpress.XtraTreeList.Columns.TreeListColumn treeListColumn1;
        private RepositoryItemTextEdit repositoryItemTextEdit1;
        /// <summary>
        /// Three-state check editor used for group rows, whose flags are nullable. AllowGrayed is
        /// on, and null is drawn as unchecked.
        /// </summary>
        private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit repositoryItemCheckEdit2;
        private DevExpress.XtraTreeList.Columns.TreeListColumn treeListColumn2;
        private DevExpress.XtraTreeList.Columns.TreeListColumn treeListColumn3;
        private DevExpress.XtraTreeList.Columns.TreeListColumn treeListColumn4;
        private DevExpress.XtraTreeList.Columns.TreeListColumn treeListColumn5;
        private DevExpress.XtraTreeList.Columns.TreeListColumn treeListColumn6;
        private DevExpress.XtraBars.PopupMenu popupMenuNodes;
        private BarButtonItem mnuIsolate;
        private BarButtonItem mnuEdit;
        private DevExpress.XtraBars.BarManager barManager1;
        private DevExpress.XtraBars.BarDockControl barDockControlTop;
        private DevExpress.XtraBars.BarDockControl barDockControlBottom;
        private DevExpress.XtraBars.BarDockControl barDockControlLeft;
        private DevExpress.XtraBars.BarDockControl barDockControlRight;
        private DevExpress.XtraBars.BarButtonItem mnuDelete;
        private DevExpress.XtraBars.BarButtonItem mnuMakeDefault;
        private DevExpress.XtraBars.BarButtonItem mnuNewLayer;
        private DevExpress.XtraBars.BarButtonItem mnuNewGroup;
        private DevExpress.XtraBars.BarButtonItem mnuSelectAllLayers;
        private DevExpress.XtraBars.BarButtonItem mnuDeleteObjects;
        private DevExpress.XtraBars.BarButtonItem mnuSelectObjects;
        private DevExpress.XtraBars.BarButtonItem mnuDeselectObjects;
        private DevExpress.XtraBars.BarButtonItem mnuCollapse;
        private DevExpress.XtraBars.BarButtonItem mnuExpandAll;
        private System.ComponentModel.IContainer components;
        private DevExpress.Utils.ImageCollection imageCollection1;
        private DevExpress.Utils.ToolTipController toolTipController1;
        private DevExpress.XtraBars.BarButtonItem mnuShowGroup;
        private DevExpress.XtraBars.BarButtonItem mnuHideGroup;
        private DevExpress.XtraBars.BarCheckItem mnuVisible;
        private DevExpress.XtraBars.BarCheckItem mnuLocked;
        private DevExpress.XtraBars.BarCheckItem mnuFrozen;
        private DevExpress.XtraBars.BarCheckItem mnuShowText;
        /// <summary>
        /// Two-state check editor used for the flag cells of layer rows.
        /// </summary>
        private RepositoryItemCheckEdit repositoryItemCheckEdit1;

        public ucLayerManager()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        [Browsable(false)]
        public string UniqueID
        {
            get { return _UniqueID; }
            set { _UniqueID = value; }
        }

        /// <summary>
        /// Replaces every node with a fresh tree built from the owner's groups and layers. It keeps
        /// expansion, layer selection, the focused group and the scroll position across the
        /// rebuild, then applies the expansion flags saved in user data on top.
        /// </summary>
        void RebuildTree()
        {
            // When the tree is empty the two dictionaries are not cleared, so states stored by an
            // earlier rebuild are reapplied to any of the same objects that appear again.
            if (treeListLayers.Nodes.Count > 0)
            {
                _SaveGroupState.Clear();
                _SaveLayerState.Clear();
                
                foreach (TreeListNode groupnode in treeListLayers.Nodes)
                {
                    BaseLayerGroup group = groupnode.Tag as BaseLayerGroup;
                    if (group != null)
                    {
                        // Keys are the model objects, not the nodes, because the nodes are
                        // discarded by Clear below while the objects persist.
                        _SaveGroupState.Add(group, groupnode.Expanded);
                        foreach (TreeListNode layernode in groupnode.Nodes)
                        {
                            BaseLayer layer = layernode.Tag as BaseLayer;
                            if (layer != null)
                                _SaveLayerState.Add(layer, layernode.Selected);
                        }
                    }
                }
            }

            // Only a focused group is remembered, and it is reselected in the new tree. A focused
            // layer's selection is carried by _SaveLayerState instead.
            BaseLayerGroup groupfocused = null;
            if ((treeListLayers.FocusedNode != null) && (treeListLayers.FocusedNode.Tag is BaseLayerGroup))
            {
                groupfocused = treeListLayers.FocusedNode.Tag as BaseLayerGroup;
            }


            // Read before Clear, because clearing the nodes resets the scroll position. It is
            // written back after EndUpdate.
            int topindex = treeListLayers.TopVisibleNodeIndex;
            // Clearing happens before the null-owner check, so a rebuild with no owner leaves an
            // empty tree.
            treeListLayers.Nodes.Clear();
            if (_EntityOwner == null)
                return;

            // Suppresses CellValueChanged and the expand/collapse handler while AppendNode and the
            // Expanded assignments below raise events.
            _Updating = true;
            treeListLayers.BeginUpdate();
            try
            {
                // Groups are copied into a list so they can be sorted by their SortOrder property
                // without touching the manager's own collection.
                List<BaseLayerGroup> groups = new List<BaseLayerGroup>();
                foreach(BaseLayerGroup lg in _EntityOwner.LayerManager.Groups)
                {
                    groups.Add(lg);
                }
                groups.Sort(new DynamicComparer<BaseLayerGroup>("SortOrder ASC"));
                foreach (BaseLayerGroup lg in groups)
                {
                    // The value array follows the column index order used everywhere else. The
                    // group's flags may be null, which the three-state group editor displays.
                    TreeListNode groupnode = treeListLayers.AppendNode(new object[] { lg.Name , 
                        lg.Count, lg.Visible, lg.Locked, lg.Frozen, lg.ShowLabels }, null);
                    groupnode.Tag = lg;
                    groupnode.Selected = (lg == groupfocused);
                    List<BaseLayer> layers = new List<BaseLayer>();
                    foreach (BaseLayer bl in lg.Layers)
                    {
                        layers.Add(bl);
                    }
                    // Layers inside a group are listed alphabetically by Name, whatever their
                    // order in the group.
                    layers.Sort(new DynamicComparer<BaseLayer>("Name ASC"));
                    foreach (BaseLayer bl in layers)
                    {
                        TreeListNode node = treeListLayers.AppendNode(new object[] { bl.Name, bl.Count, bl.Visible, bl.Locked, bl.Frozen, bl.ShowLabels }, groupnode);
                        node.Tag = bl;
                        if (_SaveLayerState.ContainsKey(bl))
                            node.Selected = _SaveLayerState[bl];
                    }
                    // Groups seen in the previous tree keep their old state. Groups not seen
                    // before, such as a newly created one, open expanded.
                    if (_SaveGroupState.ContainsKey(lg))
                    {
                        groupnode.Expanded = _SaveGroupState[lg];
                    }
                    else
                    {
                        groupnode.Expanded = true;
                    }
                    // Applied after the saved state, so a collapsed group still opens to show the
                    // layer just added to it.
                    if (_GroupWithNewLayer == lg)
                        groupnode.Expanded = true;
                }
                _GroupWithNewLayer = null;
            }
            finally
            {
                // In finally so that an exception while building cannot leave the tree stuck in
                // BeginUpdate or leave _Updating set, either of which would stop later edits from
                // being saved.
                treeListLayers.EndUpdate();
                _Updating = false;
            }
            treeListLayers.TopVisibleNodeIndex = topindex;

            // Restore group expand/close state
            RestoreGroupView();
            
        }

        /// <summary>
        /// Rewrites the six cell values of every existing node from the object in its Tag, without
        /// adding or removing nodes. Expansion, selection and scroll stay as they are. Used when
        /// only properties changed.
        /// </summary>
        void UpdateTree()
        {
            if (_EntityOwner == null)
                return;
            treeListLayers.BeginUpdate();
            // The previous value is saved and restored rather than reset to false, so a call made
            // inside an outer update keeps that outer guard in place.
            bool oldUpdating = _Updating;
            _Updating = true;
            // Update props in the treeview for group and layers
            for (int ingroup = 0; ingroup < treeListLayers.Nodes.Count; ingroup++)
            {
                TreeListNode groupnode = treeListLayers.Nodes[ingroup];
                BaseLayerGroup lg = groupnode.Tag as BaseLayerGroup;
                groupnode.SetValue(0, lg.Name);
                groupnode.SetValue(1, lg.Count);
                groupnode.SetValue(2, lg.Visible);
                groupnode.SetValue(3, lg.Locked);
                groupnode.SetValue(4, lg.Frozen);
                groupnode.SetValue(5, lg.ShowLabels);

                for (int inlayer = 0; inlayer < groupnode.Nodes.Count; inlayer++)
                {
                    TreeListNode node = groupnode.Nodes[inlayer];
                    BaseLayer bl = node.Tag as BaseLayer;
                    node.SetValue(0, bl.Name);
                    node.SetValue(1, bl.Count);
                    node.SetValue(2, bl.Visible);
                    node.SetValue(3, bl.Locked);
                    node.SetValue(4, bl.Frozen);
                    node.SetValue(5, bl.ShowLabels);
                }
            }
            _Updating = oldUpdating;
            treeListLayers.EndUpdate();
        }

        /// <summary>
        /// Supplies header tooltips. Hovering over a column header returns the localized text for
        /// that column's absolute index. Cells and other areas get no tooltip from this handler.
        /// </summary>
        private void toolTipController1_GetActiveObjectInfo(object sender, DevExpress.Utils.ToolTipControllerGetActiveObjectInfoEventArgs e)
        {
            if (e.SelectedControl == treeListLayers)
            {
                var tl = (TreeList)e.SelectedControl;
                TreeListHitInfo info = tl.CalcHitInfo(e.ControlMousePosition);
                if (info.HitInfoType == HitInfoType.Column)
                {
                    switch (info.Column.AbsoluteIndex)
                    {
                        case 0:
                            e.Info = new DevExpress.Utils.ToolTipControlInfo(info.Column, strResources.stLayerNames);
                            break;
                        case 1:
                            e.Info = new DevExpress.Utils.ToolTipControlInfo(info.Column, strResources.stObjectCountCol);
                            break;
                        case 2:
                            e.Info = new DevExpress.Utils.ToolTipControlInfo(info.Column, strResources.stVisibleCol);
                            break;
                        case 3:
                            e.Info = new DevExpress.Utils.ToolTipControlInfo(info.Column, strResources.stLockedCol);
                            break;
                        case 4:
                            e.Info = new DevExpress.Utils.ToolTipControlInfo(info.Column, strResources.stFrozenCol);
                            break;
                        case 5:
                            e.Info = new DevExpress.Utils.ToolTipControlInfo(info.Column, strResources.stShowLabelsCol);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the check editor for the four flag columns (index 2 and above). Group rows at
        /// level 0 get the three-state editor because group flags are nullable, and layer rows get
        /// the two-state one. The name and count columns keep their designer editors.
        /// </summary>
        private void treeListLayers_CustomNodeCellEdit(object sender, GetCustomNodeCellEditEventArgs e)
        {
            if (e.Column.AbsoluteIndex > 1)
            {
                if (e.Node.Level == 0)
                    e.RepositoryItem = this.repositoryItemCheckEdit2;
                else
                    e.RepositoryItem = this.repositoryItemCheckEdit1;
            }
        }

        /// <summary>
        /// Copies one flag, chosen by column index 2 to 5, from copyFrom to every selected layer
        /// node. Group nodes in the selection are skipped, and columns 0 and 1 match no case, so
        /// nothing is copied. For example, unlocking layer A in column 3 while A, B and a group are
        /// selected sets B.Locked to A's value.
        /// </summary>
        void CopyToSelected(int column, BaseLayer copyFrom)
        {
            foreach (TreeListNode node in treeListLayers.Selection)
            {
                if (node.Tag is BaseLayer)
                {
                    switch (column)
                    {
                        case 2:
                            (node.Tag as BaseLayer).Visible = copyFrom.Visible;
                            break;
                        case 3:
                            (node.Tag as BaseLayer).Locked = copyFrom.Locked;
                            break;
                        case 4:
                            (node.Tag as BaseLayer).Frozen = copyFrom.Frozen;
                            break;
                        case 5:
                            (node.Tag as BaseLayer).ShowLabels = copyFrom.ShowLabels;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a user's cell edit back to the model. For a layer it reapplies all five editable
        /// values from the node, then spreads only the changed column to the rest of the selection,
        /// and finally asks the owner to refresh its views.
        /// </summary>
        private void treeListLayers_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (!_Updating)
            {
                BaseLayer l = e.Node.Tag as BaseLayer;
                if (l != null)
                {
                    // A layer
                    l.Name = e.Node.GetValue(0) as string;
                    // Layer cells hold plain bools because layers always use the two-state editor,
                    // so these casts match what RebuildTree and UpdateTree stored.
                    l.Visible = (bool)e.Node.GetValue(2);
                    l.Locked = (bool)e.Node.GetValue(3);
                    l.Frozen = (bool)e.Node.GetValue(4);
                    l.ShowLabels = (bool)e.Node.GetValue(5);
                    CopyToSelected(e.Column.AbsoluteIndex, l);
                }
                else
                {
                    // A group
                    BaseLayerGroup g = e.Node.Tag as BaseLayerGroup;
                    if (g != null)
                    {
                        g.Name = e.Node.GetValue(0) as string;
                        // The as-casts keep a grayed group checkbox as null, which the nullable
                        // group properties accept.
                        g.Visible = e.Node.GetValue(2) as bool?;
                        g.Locked = e.Node.GetValue(3) as bool?;
                        g.Frozen = e.Node.GetValue(4) as bool?;
                        g.ShowLabels = e.Node.GetValue(5) as bool?;
                    }
                }
                // Runs for every edit made by the user, including ones whose node holds neither a
                // layer nor a group.
                _EntityOwner.RefreshViews(false);
            }
        }

        /// <summary>
        /// Attached to the layer editor's CheckedChanged. It posts the editor value to the cell and
        /// ends the edit at once, so CellValueChanged fires on each click instead of when focus
        /// leaves the cell.
        /// </summary>
        private void repositoryItemCheckEdit2_CheckedChanged(object sender, EventArgs e)
        {
            treeListLayers.PostEditor();
            treeListLayers.EndCurrentEdit();
        }

        /// <summary>
        /// For the group editor. An indeterminate state, which arrives as a null EditValue, is
        /// turned into false before posting, so cycling through the grayed state does not commit a
        /// null to the group.
        /// </summary>
        private void repositoryItemCheckEdit2_CheckStateChanged(object sender, EventArgs e)
        {
            if ((sender as CheckEdit).EditValue == null)
                (sender as CheckEdit).EditValue = false;
            treeListLayers.PostEditor();
            treeListLayers.EndCurrentEdit();
        }

        /// <summary>
        /// Draws the name cell of layer rows itself: a 10x10 swatch of LayerColor at the left, then
        /// the name starting 16 pixels in. Hidden layers are drawn in italic dark gray. The default
        /// layer gets a red outline inset by one pixel. Group rows and other columns use normal
        /// drawing.
        /// </summary>
        private void treeListLayers_CustomDrawNodeCell(object sender, CustomDrawNodeCellEventArgs e)
        {
            if ((e.Node.Level > 0) && (e.Column.AbsoluteIndex == 0))
            {
                // Created and disposed on every paint of a layer name cell, because only the
                // hidden-layer branch uses it.
                using (System.Drawing.Font italicFont = new System.Drawing.Font(treeListLayers.Font, FontStyle.Italic))
                {
                    BaseLayer layer = e.Node.Tag as BaseLayer;
                    using (Brush colorBrush = new SolidBrush(layer.LayerColor))
                    {
                        e.Graphics.FillRectangle(colorBrush, e.Bounds.Left + 3, e.Bounds.Top + 4, 10, 10);
                        if (layer.Visible)
                            e.Graphics.DrawString(layer.Name, treeListLayers.Font, Brushes.Black, new RectangleF((float)e.Bounds.Left + 16, (float)e.Bounds.Top + 3,
                                (float)e.Bounds.Width - 17, (float)e.Bounds.Height - 3));
                        else
                            e.Graphics.DrawString(layer.Name, italicFont, Brushes.DarkGray, new RectangleF((float)e.Bounds.Left + 16, (float)e.Bounds.Top + 3,
                                (float)e.Bounds.Width - 17, (float)e.Bounds.Height - 3));
                    }
                    if (layer == this._EntityOwner.LayerManager.DefaultLayer)
                    {
                        e.Graphics.DrawRectangle(Pens.Red, e.Bounds.Left + 1, e.Bounds.Top + 1, e.Bounds.Right - e.Bounds.Left - 2, e.Bounds.Bottom - e.Bounds.Top - 2);
                    }
                }
                // Suppresses the tree's own text drawing for this cell, which would otherwise
                // overlap the custom swatch and name.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Whenever a node gains focus, the four flag columns are made editable. The name and count
        /// columns keep the non-editable setting from the designer.
        /// </summary>
        private void treeListLayers_FocusedNodeChanged(object sender, FocusedNodeChangedEventArgs e)
        {
            if (e.Node == null)
                return;
            treeListColumn3.OptionsColumn.AllowEdit = true;
            treeListColumn4.OptionsColumn.AllowEdit = true;
            treeListColumn5.OptionsColumn.AllowEdit = true;
            treeListColumn6.OptionsColumn.AllowEdit = true;
        }

        /// <summary>
        /// With exactly one node selected, it opens the layer or group dialog for the focused node.
        /// With several, it edits the first layer in the selection and can then copy that layer's
        /// four flags to the layers after it. Every confirmed dialog marks the owner dirty.
        /// </summary>
        private void EditSelected()
        {
            if (treeListLayers.Selection.Count == 1)
            {
                // Uses the focused node, not Selection[0]. The Enter key path selects only the
                // focused node first, so both refer to the same node there.
                if (treeListLayers.FocusedNode.Tag is BaseLayer)
                {
                    BaseLayer layer = treeListLayers.FocusedNode.Tag as BaseLayer;
                    bool makeDefault = false;
                    if (frmEditLayerDlg.Execute(this.ParentForm, ref layer, null, this._EntityOwner, out makeDefault))
                    {
                        this._EntityOwner.IsDirty = true;
                    }
                }
                else
                {
                    if (treeListLayers.FocusedNode.Tag is BaseLayerGroup)
                    {
                        BaseLayerGroup group = treeListLayers.FocusedNode.Tag as BaseLayerGroup;
                        if (frmEditLayerGroupDlg.Execute(this.ParentForm, ref group, null))
                        {
                            this._EntityOwner.IsDirty = true;
                        }
                    }
                }
            }
            else
            {
                // Do ctrl edit
                int n = 0;
                // look for first layer in selection
                for (; n < treeListLayers.Selection.Count; n++)
                {
                    // Scan ends at the first node whose Tag is a layer. Groups before it are
                    // skipped. If the selection holds only groups, n reaches the count and nothing
                    // is edited.
                    if (treeListLayers.Selection[n].Tag is BaseLayer)
                        break;
                }
                if (n == treeListLayers.Selection.Count)
                    return;
                BaseLayer layer = treeListLayers.Selection[n].Tag as BaseLayer;
                bool makeDefault;
                if (frmEditLayerDlg.Execute(this.ParentForm, ref layer, null, this._EntityOwner, out makeDefault))
                {
                    this._EntityOwner.IsDirty = true;
                    // Copying is optional and follows a Yes answer. With selection [group G, layer
                    // A, layer B], n stops at 1, A is edited, and n moves on to 2 so that only B
                    // receives A's Visible, Locked, Frozen and ShowLabels.
                    if (XtraMessageBox.Show(strResources.stCopyStateToAll, strResources.stConfirmation, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        n++;
                        // copy state to the remaining layers in selection
                        for (; n < treeListLayers.Selection.Count; n++)
                        {
                            if (treeListLayers.Selection[n].Tag is BaseLayer)
                            {
                                BaseLayer selLayer = treeListLayers.Selection[n].Tag as BaseLayer;
                                selLayer.Visible = layer.Visible;
                                selLayer.Locked = layer.Locked;
                                selLayer.Frozen = layer.Frozen;
                                selLayer.ShowLabels = layer.ShowLabels;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Double-clicking a layer row toggles its visibility. Group rows ignore double-clicks.
        /// </summary>
        private void treeListLayers_DoubleClick(object sender, EventArgs e)
        {
            // The open cell editor is closed first, so a pending cell value is committed before
            // the toggle and the refresh.
            treeListLayers.EndCurrentEdit();
            if (treeListLayers.FocusedNode == null)
                return;
            // Toggle visibility when double click on a layer
            if (treeListLayers.FocusedNode.Tag is BaseLayer)
            {
                (treeListLayers.FocusedNode.Tag as BaseLayer).Visible = !(treeListLayers.FocusedNode.Tag as BaseLayer).Visible;

                _EntityOwner.RefreshViews(false);
            }
        }

        /// <summary>
        /// The embedded editors take the mouse while active. Forwarding their double-clicks keeps
        /// the toggle working when the click lands inside an editor.
        /// </summary>
        private void repositoryItemTextEdit1_DoubleClick(object sender, EventArgs e)
        {
            treeListLayers_DoubleClick(sender, e);
        }

        private void repositoryItemCheckEdit2_DoubleClick(object sender, EventArgs e)
        {
            treeListLayers_DoubleClick(sender, e);
        }

        /// <summary>
        /// Allows dropping only as a child of a group node (level 0). Before and After positions,
        /// and child drops onto a layer, are refused. Any other insert position leaves the effect
        /// unchanged.
        /// </summary>
        private void treeListLayers_DragOver(object sender, DragEventArgs e)
        {
            DXDragEventArgs args = e.GetDXDragEventArgs(sender as DevExpress.XtraTreeList.TreeList);
            if ((args.DragInsertPosition == DragInsertPosition.Before) || (args.DragInsertPosition == DragInsertPosition.After))
            {
                e.Effect = DragDropEffects.None;
            }
            else
            {
                if (args.DragInsertPosition == DragInsertPosition.AsChild)
                {
                    // e.X and e.Y are in screen coordinates and must be converted before the hit
                    // test.
                    Point pt = this.treeListLayers.PointToClient(new Point(e.X, e.Y));
                    TreeListHitInfo hit = treeListLayers.CalcHitInfo(pt);
                    if ((hit.Node != null) && (hit.Node.Level == 0))
                    {
                        e.Effect = DragDropEffects.Move;
                    }
                    else
                    {
                        e.Effect = DragDropEffects.None;
                    }
                }
            }
        }

        /// <summary>
        /// After a drop, the layer is moved in the model to the group its node now sits under, and
        /// the change is logged, marked dirty and pushed to the views.
        /// </summary>
        private void treeListLayers_AfterDragNode(object sender, NodeEventArgs e)
        {
            BaseLayer layer = e.Node.Tag as BaseLayer;
            if (layer == null)
                return; // A group dragged
            BaseLayerGroup group = e.Node.ParentNode?.Tag as BaseLayerGroup;
            if (group == null)
                return; // No parent group

            layer.Group = group;
            AppUtils.LogSession(String.Format("ucLayerManager Dragged layer {0} to group {1}", layer.Name, group.Name));
            _EntityOwner.IsDirty = true;
            _EntityOwner.RefreshViews(false);
        }


        private void treeListLayers_BeforeDragNode(object sender, BeforeDragNodeEventArgs e)
        {
            // Only layer nodes can be dragged, so groups keep their place at the top level.
            e.CanDrag = e.Node.Tag is BaseLayer;
        }

        /// <summary>
        /// A right-click with no modifier keys, outside any drag or edit state, opens the context
        /// menu. When it lands on a cell, focus moves to that row first, so menu actions that use
        /// FocusedNode apply to the clicked row.
        /// </summary>
        private void treeListLayers_MouseUp(object sender, MouseEventArgs e)
        {
            TreeList tl = sender as TreeList;
            if (e.Button == MouseButtons.Right
                && (Control.ModifierKeys == Keys.None) && (tl.State == TreeListState.Regular))
            {
                _NeedRestoreFocused = false;
                Point mpos = tl.PointToClient(Control.MousePosition);
                TreeListHitInfo hit = tl.CalcHitInfo(mpos);
                if (hit.HitInfoType == HitInfoType.Cell)
                {
                    // Save focus, and chnage it while popup menu is active
                    _SavedFocused = tl.FocusedNode;
                    tl.FocusedNode = hit.Node;
                    _NeedRestoreFocused = true;
                }
                popupMenuNodes.ShowPopup(Control.MousePosition);
            }
        }

        /// <summary>
        /// A left click with no modifier keys on a cell that is already selected clears that
        /// selection. This lets a plain click toggle a node out of a multi-selection.
        /// </summary>
        private void treeListLayers_MouseDown(object sender, MouseEventArgs e)
        {
            TreeList tl = sender as TreeList;
            // Make sure we weren't in the middle of a state. 
            // Right click cannot de-select while state is regular.
            if (e.Button == MouseButtons.Left
                 && (Control.ModifierKeys == Keys.None) && (tl.State == TreeListState.Regular))
            {
                Point mpos = tl.PointToClient(Control.MousePosition);
                TreeListHitInfo hit = tl.CalcHitInfo(mpos);
                if ((hit.HitInfoType == HitInfoType.Cell) && (hit.Node != null))
                {
                    // Allow toggle select with left button
                    if (hit.Node.Selected)
                        hit.Node.Selected = false;
                }
            }
        }

        /// <summary>
        /// Puts focus back on the node that had it before the right-click, but only when the
        /// right-click moved it.
        /// </summary>
        private void popupMenuNodes_CloseUp(object sender, EventArgs e)
        {
            if (_NeedRestoreFocused)
                treeListLayers.FocusedNode = _SavedFocused;
        }

        /// <summary>
        /// Enter edits the focused node alone. Any other character jumps to the first layer, in
        /// display order, in the focused group or in the focused layer's group, whose name starts
        /// with that character, ignoring case. Repeating the same letter therefore lands on the
        /// same layer.
        /// </summary>
        private void treeListLayers_KeyPress(object sender, KeyPressEventArgs e)
        {
            if ((treeListLayers.Nodes.Count == 0) || (treeListLayers.FocusedNode == null))
                return;

            if (e.KeyChar == '\r')
            {
                // The selection is reduced to the focused node so EditSelected takes its
                // single-node path.
                treeListLayers.Selection.Clear();
                treeListLayers.FocusedNode.Selected = true;
                EditSelected();
                AppUtils.LogSession(String.Format("ucLayerManager Edited selected layers"));
                _EntityOwner.RefreshViews(false);
                e.Handled = true;
            }
            else
            {
                TreeListNode parentNode;
                if (treeListLayers.FocusedNode.Tag is BaseLayerGroup)
                    parentNode = treeListLayers.FocusedNode;
                else
                    parentNode = treeListLayers.FocusedNode.ParentNode;

                // The group is expanded so the layer that gets focus is visible. This also happens
                // when no name matches.
                parentNode.Expanded = true;
                foreach (TreeListNode node in parentNode.Nodes)
                {
                    if ((node.Tag is BaseLayer) && (node.Tag as BaseLayer).Name.StartsWith(Convert.ToString(e.KeyChar), StringComparison.OrdinalIgnoreCase))
                    {
                        treeListLayers.Selection.Clear();
                        treeListLayers.FocusedNode = node;
                        node.Selected = true;
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same edit path as Enter, but on the current selection, which may take the
        /// multi-layer branch.
        /// </summary>
        private void mnuEdit_ItemClick(object sender, ItemClickEventArgs e)
        {
            EditSelected();
            AppUtils.LogSession(String.Format("ucLayerManager Edited selected layers"));
            _EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Hides everything through the layer manager, then makes only the selected layers and
        /// groups visible.
        /// </summary>
        private void mnuIsolate_ItemClick(object sender, ItemClickEventArgs e)
        {
            _EntityOwner.LayerManager.HideAll();
            foreach (TreeListNode node in treeListLayers.Selection)
            {
                if (node.Tag is BaseLayer)
                    (node.Tag as BaseLayer).Visible = true;
                else
                {
                    if (node.Tag is BaseLayerGroup)
                        (node.Tag as BaseLayerGroup).Visible = true;
                }
            }
            AppUtils.LogSession(String.Format("ucLayerManager Isolated selected layers"));
            _EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Deletes the selected layers and groups, but refuses any whose ID is not zero. A single
        /// node gets its own error text. A multi-selection is deleted in one undo transaction and
        /// reports all refusals with one message.
        /// </summary>
        private void mnuDelete_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (treeListLayers.Selection.Count == 0)
            {
                XtraMessageBox.Show(strResources.stSelectLayerDel, strResources.stWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (treeListLayers.Selection.Count == 1)
            {
                // Single selection, single message on fail
                if (treeListLayers.Selection[0].Tag is BaseLayer)
                {
                    BaseLayer layer = treeListLayers.Selection[0].Tag as BaseLayer;
                    if (layer.ID != 0)
                        XtraMessageBox.Show(strResources.stDeleteLayerErr, strResources.stWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else
                    {
                        layer.Delete(true);
                        AppUtils.LogSession(String.Format("ucLayerManager Deleted layer {0}", layer.Name));
                    }
                }
                else
                {
                    if (treeListLayers.Selection[0].Tag is BaseLayerGroup)
                    {
                        BaseLayerGroup group = treeListLayers.Selection[0].Tag as BaseLayerGroup;
                        if (group.ID != 0)
                            XtraMessageBox.Show(strResources.stDeleteGroupErr, strResources.stWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        else
                        {
                            group.Delete(true);
                            AppUtils.LogSession(String.Format("ucLayerManager Deleted layer {0}", group.Name));
                        }
                    }
                }
            }
            else
            {
                // Wrap it in a transaction
                int nError = 0; // Count of delete errors
                _EntityOwner.UndoManager.BeginTransaction(strResources.stDeleteMultiLayer);
                // First pass deletes layers and the second deletes groups, so every selected layer
                // is handled before any selected group is deleted.
                foreach (TreeListNode node in treeListLayers.Selection)
                {
                    if (node.Tag is BaseLayer)
                    {
                        if ((node.Tag as BaseLayer).ID == 0)
                        {
                            (node.Tag as BaseLayer).Delete(true);
                            AppUtils.LogSession(String.Format("ucLayerManager Deleted layer {0}", (node.Tag as BaseLayer).Name));
                        }
                        else
                            nError++;
                    }
                }
                foreach (TreeListNode node in treeListLayers.Selection)
                {
                    if (node.Tag is BaseLayerGroup)
                    {
                        if ((node.Tag as BaseLayerGroup).ID == 0)
                        {
                            (node.Tag as BaseLayerGroup).Delete(true);
                            AppUtils.LogSession(String.Format("ucLayerManager Deleted layer group {0}", (node.Tag as BaseLayerGroup).Name));
                        }
                        else
                            nError++;
                    }
                }
                _EntityOwner.UndoManager.CommitTransaction();
                if (nError > 0)
                    XtraMessageBox.Show(strResources.stDeleteLayerErr, strResources.stWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            _EntityOwner.IsDirty = true;
            _EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Clears entity selection on each selected layer. Selected groups are ignored.
        /// </summary>
        private void mnuDeselectObjects_ItemClick(object sender, ItemClickEventArgs e)
        {
            foreach (TreeListNode node in treeListLayers.Selection)
            {
                if (node.Tag is BaseLayer)
                {
                    (node.Tag as BaseLayer).DeSelectEntities();
                    AppUtils.LogSession(String.Format("ucLayerManager Deselected all objects on layer {0}", (node.Tag as BaseLayer).Name));
                }
            }
            _EntityOwner.IsDirty = true;
            _EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Selects the entities of each selected layer. Unlike the deselect and delete handlers,
        /// this one does not mark the owner dirty.
        /// </summary>
        private void mnuSelectObjects_ItemClick(object sender, ItemClickEventArgs e)
        {
            foreach (TreeListNode node in treeListLayers.Selection)
            {
                if (node.Tag is BaseLayer)
                {
                    (node.Tag as BaseLayer).SelectEntities();
                    AppUtils.LogSession(String.Format("ucLayerManager Selected all objects on layer {0}", (node.Tag as BaseLayer).Name));
                }
            }
            _EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Deletes the entities on each selected layer, while the layers themselves remain.
        /// </summary>
        private void mnuDeleteObjects_ItemClick(object sender, ItemClickEventArgs e)
        {
            foreach (TreeListNode node in treeListLayers.Selection)
            {
                if (node.Tag is BaseLayer)
                {
                    (node.Tag as BaseLayer).DeleteEntities(true, false);
                    AppUtils.LogSession(String.Format("ucLayerManager Deleted all objects on layer {0}", (node.Tag as BaseLayer).Name));
                }
            }
            _EntityOwner.IsDirty = true;
            _EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Selects every layer node and deselects every group node. Groups are left out so that
        /// handlers which act on layer selections, such as the flag menu items, see only layers.
        /// </summary>
        private void mnuSelectAllLayers_ItemClick(object sender, ItemClickEventArgs e)
        {
            foreach (TreeListNode groupnode in treeListLayers.Nodes)
            {
                groupnode.Selected = false;
                foreach (TreeListNode node in groupnode.Nodes)
                {
                    node.Selected = true;
                }
            }
        }

        /// <summary>
        /// A null group passed by ref makes the dialog create a new one. Only a confirmed dialog
        /// adds it to the manager and records the add in its own undo transaction.
        /// </summary>
        private void mnuNewGroup_ItemClick(object sender, ItemClickEventArgs e)
        {
            BaseLayerGroup group = null;
            if (frmEditLayerGroupDlg.Execute(this.ParentForm, ref group, null))
            {
                this._EntityOwner.LayerManager.Add(group);
                AppUtils.LogSession(String.Format("ucLayerManager Created new layer group {0}", group.Name));
                this._EntityOwner.UndoManager.BeginTransaction(String.Format(strResources.stAddLayerGroup, group.Name));
                this._EntityOwner.UndoManager.MarkForAddUndo(group);
                this._EntityOwner.UndoManager.CommitTransaction();
                // Invalidates with the layers flag, which Update maps to a full rebuild, so the
                // new group gets a node on the next RefreshView.
                this._EntityOwner.LayerManager.Invalidate(SPInvalidationSet.INVLD_LAYERS);
                this._EntityOwner.IsDirty = true;
                this._EntityOwner.RefreshViews(false);
            }
        }

        /// <summary>
        /// Creates a layer in the focused group, or in the focused layer's group. Without a focused
        /// node it warns and stops before any dialog opens.
        /// </summary>
        private void mnuNewLayer_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (treeListLayers.FocusedNode == null)
            {
                XtraMessageBox.Show(strResources.stSelectGroupForLayer, strResources.stWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            {
                BaseLayer layer = null;
                bool makeDefault;

                if (frmEditLayerDlg.Execute(this.ParentForm, ref layer, null, this._EntityOwner, out makeDefault))
                {
                    BaseLayerGroup group;
                    if (treeListLayers.FocusedNode.Tag is BaseLayerGroup)
                        group = treeListLayers.FocusedNode.Tag as BaseLayerGroup;
                    else
                        group = (treeListLayers.FocusedNode.Tag as BaseLayer).Group as BaseLayerGroup;
                    group.AddLayer(layer);
                    // Marks the target group so the rebuild triggered below opens its node and
                    // shows the new layer.
                    this._GroupWithNewLayer = group;
                    this._EntityOwner.UndoManager.BeginTransaction(String.Format(strResources.stAddLayer, layer.Name));
                    this._EntityOwner.UndoManager.MarkForAddUndo(layer);
                    this._EntityOwner.UndoManager.CommitTransaction();
                    AppUtils.LogSession(String.Format("ucLayerManager Created new layer {0}", layer.Name));
                    // The dialog's makeDefault output decides whether the new layer becomes the
                    // default layer.
                    if (makeDefault)
                        this._EntityOwner.LayerManager.DefaultLayer = layer;
                    this._EntityOwner.LayerManager.Invalidate(SPInvalidationSet.INVLD_LAYERS);
                    this._EntityOwner.IsDirty = true;
                    this._EntityOwner.RefreshViews(false);
                }
            }
        }

        /// <summary>
        /// Only a focused layer can become the default. The red outline in CustomDrawNodeCell moves
        /// with it on the next repaint.
        /// </summary>
        private void mnuMakeDefault_ItemClick(object sender, ItemClickEventArgs e)
        {
            if ((treeListLayers.FocusedNode != null) && (treeListLayers.FocusedNode.Tag is BaseLayer))
            {
                this._EntityOwner.LayerManager.DefaultLayer = (treeListLayers.FocusedNode.Tag as BaseLayer);
                AppUtils.LogSession(String.Format("ucLayerManager Default layer changed to {0}", _EntityOwner.LayerManager.DefaultLayer.Name));
                this._EntityOwner.RefreshViews(false);
            }
        }

        private void mnuCollapse_ItemClick(object sender, ItemClickEventArgs e)
        {
            treeListLayers.CollapseAll();
        }

        private void mnuExpandAll_ItemClick(object sender, ItemClickEventArgs e)
        {
            treeListLayers.ExpandAll();
        }

        /// <summary>
        /// Calls Show on the focused group, or on the group that owns the focused layer.
        /// </summary>
        private void mnuShowGroup_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (treeListLayers.FocusedNode == null)
                return;
            if (treeListLayers.FocusedNode.Tag is BaseLayerGroup)
            {
                (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Show();
            }
            else
            {
                if (treeListLayers.FocusedNode.Tag is BaseLayer)
                {
                    (treeListLayers.FocusedNode.Tag as BaseLayer).Group.Show();
                }
            }
            this._EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Sets the four check items from the focused node before the menu appears. A group flag
        /// that is null shows as unchecked.
        /// </summary>
        private void popupMenuNodes_BeforePopup(object sender, CancelEventArgs e)
        {
            if (treeListLayers.FocusedNode == null)
                return;
            if (treeListLayers.FocusedNode.Tag is BaseLayerGroup)
            {
                mnuVisible.Checked = (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Visible.HasValue &&
                              (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Visible.Value;
                mnuLocked.Checked = (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Locked.HasValue &&
                                    (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Locked.Value;
                mnuFrozen.Checked = (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Frozen.HasValue &&
                                    (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Frozen.Value;
                mnuShowText.Checked = (treeListLayers.FocusedNode.Tag as BaseLayerGroup).ShowLabels.HasValue &&
                                      (treeListLayers.FocusedNode.Tag as BaseLayerGroup).ShowLabels.Value;
            }
            else
            {
                if (treeListLayers.FocusedNode.Tag is BaseLayer)
                {
                    mnuVisible.Checked = (treeListLayers.FocusedNode.Tag as BaseLayer).Visible;
                    mnuLocked.Checked = (treeListLayers.FocusedNode.Tag as BaseLayer).Locked;
                    mnuFrozen.Checked = (treeListLayers.FocusedNode.Tag as BaseLayer).Frozen;
                    mnuShowText.Checked = (treeListLayers.FocusedNode.Tag as BaseLayer).ShowLabels;

                }
            }
        }

        /// <summary>
        /// With more than one node selected, the item's Checked state is applied to every selected
        /// layer node, and selected groups are not changed. Otherwise it is applied to the focused
        /// node alone, whether that node is a group or a layer.
        /// </summary>
        private void mnuVisible_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (treeListLayers.Selection.Count > 1)
            {
                foreach (TreeListNode groupNode in treeListLayers.Nodes)
                {
                    foreach (TreeListNode node in groupNode.Nodes)
                    {
                        if (node.Selected)
                            (node.Tag as BaseLayer).Visible = mnuVisible.Checked;
                    }
                }
            }
            else
            {
                if (treeListLayers.FocusedNode == null)
                    return;
                if (treeListLayers.FocusedNode.Tag is BaseLayerGroup)
                {
                    (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Visible = mnuVisible.Checked;
                }
                else
                {
                    if (treeListLayers.FocusedNode.Tag is BaseLayer)
                    {
                        (treeListLayers.FocusedNode.Tag as BaseLayer).Visible = mnuVisible.Checked;
                    }
                }
            }
            this._EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Same pattern as the Visible item, applied to Locked.
        /// </summary>
        private void mnuLocked_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (treeListLayers.Selection.Count > 1)
            {
                foreach (TreeListNode groupNode in treeListLayers.Nodes)
                {
                    foreach (TreeListNode node in groupNode.Nodes)
                    {
                        if (node.Selected)
                            (node.Tag as BaseLayer).Locked = mnuLocked.Checked;
                    }
                }
            }
            else
            {
                if (treeListLayers.FocusedNode == null)
                    return;
                if (treeListLayers.FocusedNode.Tag is BaseLayerGroup)
                {
                    (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Locked = mnuLocked.Checked;
                }
                else
                {
                    if (treeListLayers.FocusedNode.Tag is BaseLayer)
                    {
                        (treeListLayers.FocusedNode.Tag as BaseLayer).Locked = mnuLocked.Checked;
                    }
                }
            }
            this._EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Same pattern as the Visible item, applied to Frozen.
        /// </summary>
        private void mnuFrozen_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (treeListLayers.Selection.Count > 1)
            {
                foreach (TreeListNode groupNode in treeListLayers.Nodes)
                {
                    foreach (TreeListNode node in groupNode.Nodes)
                    {
                        if (node.Selected)
                            (node.Tag as BaseLayer).Frozen = mnuFrozen.Checked;
                    }
                }
            }
            else
            {
                if (treeListLayers.FocusedNode == null)
                    return;
                if (treeListLayers.FocusedNode.Tag is BaseLayerGroup)
                {
                    (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Frozen = mnuFrozen.Checked;
                }
                else
                {
                    if (treeListLayers.FocusedNode.Tag is BaseLayer)
                    {
                        (treeListLayers.FocusedNode.Tag as BaseLayer).Frozen = mnuFrozen.Checked;
                    }
                }

            }
            this._EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Same pattern as the Visible item, applied to ShowLabels.
        /// </summary>
        private void mnuShowText_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (treeListLayers.Selection.Count > 1)
            {
                foreach (TreeListNode groupNode in treeListLayers.Nodes)
                {
                    foreach (TreeListNode node in groupNode.Nodes)
                    {
                        if (node.Selected)
                            (node.Tag as BaseLayer).ShowLabels = mnuShowText.Checked;
                    }
                }
            }
            else
            {
                if (treeListLayers.FocusedNode == null)
                    return;
                if (treeListLayers.FocusedNode.Tag is BaseLayerGroup)
                {
                    (treeListLayers.FocusedNode.Tag as BaseLayerGroup).ShowLabels = mnuShowText.Checked;
                }
                else
                {
                    if (treeListLayers.FocusedNode.Tag is BaseLayer)
                    {
                        (treeListLayers.FocusedNode.Tag as BaseLayer).ShowLabels = mnuShowText.Checked;
                    }
                }
            }
            this._EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Calls Hide on the focused group, or on the group that owns the focused layer.
        /// </summary>
        private void mnuHideGroup_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (treeListLayers.FocusedNode == null)
                return;
            if (treeListLayers.FocusedNode.Tag is BaseLayerGroup)
            {
                (treeListLayers.FocusedNode.Tag as BaseLayerGroup).Hide();
            }
            else
            {
                if (treeListLayers.FocusedNode.Tag is BaseLayer)
                {
                    (treeListLayers.FocusedNode.Tag as BaseLayer).Group.Hide();
                }
            }
            this._EntityOwner.RefreshViews(false);
        }


        /// <summary>
        /// Gets/sets IEntityOwner as Data manager
        /// </summary>
        public IEntityOwner DataOwner
        {
            get { return _EntityOwner; }
            // Setting the owner drops any pending rebuild or update request. A null owner empties
            // the tree at once. A non-null owner builds nothing here, and the tree fills on the
            // first RefreshView after an Update marks the layers invalid.
            set
            {
                _EntityOwner = value;
                _ReBuild = false;
                _Update = false;
                if (_EntityOwner == null)
                {
                    this.treeListLayers.ClearNodes();
                    return;
                }
            }
        }

        /// <summary>
        /// Receive invalidation notices from Data Owner
        /// </summary>
        /// <param name="mask"></param>
        public void Update(IInvalidationSet mask)
        {
            // Both flags are overwritten, not combined with earlier values, so only the most
            // recent mask before RefreshView counts.
            _ReBuild = mask.IsInvalid(SPInvalidationSet.INVLD_LAYERS);
            _Update = mask.IsInvalid(SPInvalidationSet.INVLD_LAYERPROPS, SPInvalidationSet.INVLD_SELECTION);
        }

        /// <summary>
        /// Redraw display when data changes
        /// </summary>
        public void RefreshView()
        {
            // A rebuild already writes every value, so the in-place update is skipped when both
            // are requested. Both flags are cleared either way.
            if (_ReBuild)
                RebuildTree();
            else
            {
                if (_Update)
                    UpdateTree();
            }
            _Update = false; // Clear requests.
            _ReBuild = false; // Clear requests.
        }

        private ToolManager _ToolManager;

        public ToolManager ToolManager
        {
            get
            {
                return _ToolManager;
            }
            set
            {
                _ToolManager = value;
            }
        }

        /// <summary>
        /// Applies the '|'-separated expansion string from user data to top-level nodes by
        /// position, where "1" opens a node and any other token closes it. A missing or empty
        /// string splits into one token and is ignored. Tokens past the last node are ignored.
        /// </summary>
        public void RestoreGroupView()
        {
            string groupOpenState = AppUtils.UserData.asString("LayerManager/GroupsOpen", "");
            string[] tokens = groupOpenState.Split(new char[] { '|' });
            if (tokens.Length < 2)
                return;
            int n = 0;
            foreach (string tk in tokens)
            {
                if (n >= treeListLayers.Nodes.Count)
                    break;
                if (tk == "1")
                {
                    treeListLayers.Nodes[n].Expanded = true;
                }
                else
                {
                    treeListLayers.Nodes[n].Expanded = false;
                }
                n++;
            }
        }

        /// <summary>
        /// When the culture changes, the control, its columns, bars and bar items are re-localized
        /// from the control's resources, matched by each component's name.
        /// </summary>
        public void Notification(NotificationMessage anObject)
        {
            if (anObject is NotificationCultureChanged)
            {
                ComponentResourceManager resources = new ComponentResourceManager(this.GetType());
                resources.ApplyResources(this, "$this");
                LocalizationMgr.RefreshControlResources(resources, this);

                foreach (DevExpress.XtraTreeList.Columns.TreeListColumn column in treeListLayers.Columns)
                {
                    resources.ApplyResources(column, column.Name);
                }
                foreach (DevExpress.XtraBars.Bar bs in barManager1.Bars)
                {
                    resources.ApplyResources(bs, bs.BarName);
                }
                foreach (BarItem bi in barManager1.Items)
                {
                    resources.ApplyResources(bi, bi.Name);
                }
            }
        }

        /// <summary>
        /// Registration is skipped in the designer, so notifications are only received at run time.
        /// Dispose unregisters the control.
        /// </summary>
        private void ucLayerManager_Load(object sender, EventArgs e)
        {
            if (this.DesignMode)
                return;
            NotificationMgr.RegisterObserver(this);
        }

        public int GetNumTranslationViews()
        {
            // Only one view..
            return 1;
        }

        public void ShowTranslationView(int view)
        {
        }

        /// <summary>
        /// Wired to both AfterExpand and AfterCollapse. It writes one "1" or "0" plus '|' per group
        /// node, in display order, to user data, so two groups with only the first open save
        /// "1|0|". It is skipped during rebuilds and updates so that programmatic expansion is not
        /// saved.
        /// </summary>
        private void treeListLayers_AfterCollapse(object sender, NodeEventArgs e)
        {
            if (_Updating)
                return;

            string  groupOpenState = "";
            foreach (TreeListNode groupNode in treeListLayers.Nodes)
            {
                BaseLayerGroup group = groupNode.Tag as BaseLayerGroup;
                if (group != null)
                {
                    if (groupNode.Expanded)
                        groupOpenState += "1|";
                    else
                        groupOpenState += "0|";
                }
            }
            AppUtils.UserData.SetValue("LayerManager/GroupsOpen", groupOpenState);
        }

        protected override void Dispose( bool disposing )
        {
            // Unregisters before the disposing check, so the observer is removed on every path
            // that reaches Dispose.
            NotificationMgr.UnRegisterObserver(this);
            if( disposing )
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        /// <summary>
        /// Builds the tree list with six columns, in the order the rest of the class indexes them,
        /// along with the three cell editors, the bar manager and the context menu, then wires the
        /// handlers. AfterExpand and AfterCollapse both go to treeListLayers_AfterCollapse. The
        /// layer editor's CheckedChanged goes to repositoryItemCheckEdit2_CheckedChanged.
        /// Multi-select and multi-node dragging are turned on, and sorting, filtering and column
        /// moving are turned off, so rows stay in the order RebuildTree produces.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ucLayerManager));
            this.treeListLayers = new DevExpress.XtraTreeList.TreeList();
            this.treeListColumn1 = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.repositoryItemTextEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
            this.treeListColumn2 = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.treeListColumn3 = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.treeListColumn4 = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.treeListColumn5 = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.treeListColumn6 = new DevExpress.XtraTreeList.Columns.TreeListColumn();
            this.imageCollection1 = new DevExpress.Utils.ImageCollection(this.components);
            this.repositoryItemCheckEdit2 = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.repositoryItemCheckEdit1 = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.toolTipController1 = new DevExpress.Utils.ToolTipController(this.components);
            this.barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            this.barManager1 = new DevExpress.XtraBars.BarManager(this.components);
            this.barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            this.barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            this.barDockControlRight = new DevExpress.XtraBars.BarDockControl();
            this.mnuIsolate = new DevExpress.XtraBars.BarButtonItem();
            this.mnuEdit = new DevExpress.XtraBars.BarButtonItem();
            this.mnuDelete = new DevExpress.XtraBars.BarButtonItem();
            this.mnuMakeDefault = new DevExpress.XtraBars.BarButtonItem();
            this.mnuNewLayer = new DevExpress.XtraBars.BarButtonItem();
            this.mnuNewGroup = new DevExpress.XtraBars.BarButtonItem();
            this.mnuSelectAllLayers = new DevExpress.XtraBars.BarButtonItem();
            this.mnuDeleteObjects = new DevExpress.XtraBars.BarButtonItem();
            this.mnuSelectObjects = new DevExpress.XtraBars.BarButtonItem();
            this.mnuDeselectObjects = new DevExpress.XtraBars.BarButtonItem();
            this.mnuCollapse = new DevExpress.XtraBars.BarButtonItem();
            this.mnuExpandAll = new DevExpress.XtraBars.BarButtonItem();
            this.mnuHideGroup = new DevExpress.XtraBars.BarButtonItem();
            this.mnuShowGroup = new DevExpress.XtraBars.BarButtonItem();
            this.mnuFrozen = new DevExpress.XtraBars.BarCheckItem();
            this.mnuLocked = new DevExpress.XtraBars.BarCheckItem();
            this.mnuVisible = new DevExpress.XtraBars.BarCheckItem();
            this.mnuShowText = new DevExpress.XtraBars.BarCheckItem();
            this.popupMenuNodes = new DevExpress.XtraBars.PopupMenu(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.treeListLayers)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemTextEdit1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.imageCollection1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.barManager1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.popupMenuNodes)).BeginInit();
            this.SuspendLayout();
            // 
            // treeListLayers
            // 
            this.treeListLayers.Columns.AddRange(new DevExpress.XtraTreeList.Columns.TreeListColumn[] {
            this.treeListColumn1,
            this.treeListColumn2,
            this.treeListColumn3,
            this.treeListColumn4,
            this.treeListColumn5,
            this.treeListColumn6});
            this.treeListLayers.ColumnsImageList = this.imageCollection1;
            resources.ApplyResources(this.treeListLayers, "treeListLayers");
            this.treeListLayers.Name = "treeListLayers";
            this.treeListLayers.OptionsBehavior.AllowExpandAnimation = DevExpress.Utils.DefaultBoolean.True;
            this.treeListLayers.OptionsCustomization.AllowBandMoving = false;
            this.treeListLayers.OptionsCustomization.AllowColumnMoving = false;
            this.treeListLayers.OptionsCustomization.AllowFilter = false;
            this.treeListLayers.OptionsCustomization.AllowQuickHideColumns = false;
            this.treeListLayers.OptionsCustomization.AllowSort = false;
            this.treeListLayers.OptionsDragAndDrop.DragNodesMode = DevExpress.XtraTreeList.DragNodesMode.Multiple;
            this.treeListLayers.OptionsSelection.MultiSelect = true;
            this.treeListLayers.OptionsView.AutoWidth = false;
            this.treeListLayers.OptionsView.ShowIndicator = false;
            this.treeListLayers.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.repositoryItemTextEdit1,
            this.repositoryItemCheckEdit2,
            this.repositoryItemCheckEdit1});
            this.treeListLayers.ToolTipController = this.toolTipController1;
            this.treeListLayers.AfterExpand += new DevExpress.XtraTreeList.NodeEventHandler(this.treeListLayers_AfterCollapse);
            this.treeListLayers.CustomNodeCellEdit += new DevExpress.XtraTreeList.GetCustomNodeCellEditEventHandler(this.treeListLayers_CustomNodeCellEdit);
            this.treeListLayers.BeforeDragNode += new DevExpress.XtraTreeList.BeforeDragNodeEventHandler(this.treeListLayers_BeforeDragNode);
            this.treeListLayers.AfterCollapse += new DevExpress.XtraTreeList.NodeEventHandler(this.treeListLayers_AfterCollapse);
            this.treeListLayers.AfterDragNode += new DevExpress.XtraTreeList.AfterDragNodeEventHandler(this.treeListLayers_AfterDragNode);
            this.treeListLayers.FocusedNodeChanged += new DevExpress.XtraTreeList.FocusedNodeChangedEventHandler(this.treeListLayers_FocusedNodeChanged);
            this.treeListLayers.CustomDrawNodeCell += new DevExpress.XtraTreeList.CustomDrawNodeCellEventHandler(this.treeListLayers_CustomDrawNodeCell);
            this.treeListLayers.CellValueChanged += new DevExpress.XtraTreeList.CellValueChangedEventHandler(this.treeListLayers_CellValueChanged);
            this.treeListLayers.DragOver += new System.Windows.Forms.DragEventHandler(this.treeListLayers_DragOver);
            this.treeListLayers.DoubleClick += new System.EventHandler(this.treeListLayers_DoubleClick);
            this.treeListLayers.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.treeListLayers_KeyPress);
            this.treeListLayers.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeListLayers_MouseDown);
            this.treeListLayers.MouseUp += new System.Windows.Forms.MouseEventHandler(this.treeListLayers_MouseUp);
            // 
            // treeListColumn1
            // 
            resources.ApplyResources(this.treeListColumn1, "treeListColumn1");
            this.treeListColumn1.ColumnEdit = this.repositoryItemTextEdit1;
            this.treeListColumn1.FieldName = "Layer";
            this.treeListColumn1.Name = "treeListColumn1";
            this.treeListColumn1.OptionsColumn.AllowEdit = false;
            this.treeListColumn1.OptionsColumn.AllowSort = false;
            // 
            // repositoryItemTextEdit1
            // 
            this.repositoryItemTextEdit1.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            resources.ApplyResources(this.repositoryItemTextEdit1, "repositoryItemTextEdit1");
            this.repositoryItemTextEdit1.Name = "repositoryItemTextEdit1";
            this.repositoryItemTextEdit1.DoubleClick += new System.EventHandler(this.repositoryItemTextEdit1_DoubleClick);
            // 
            // treeListColumn2
            // 
            this.treeListColumn2.AppearanceCell.Options.UseTextOptions = true;
            this.treeListColumn2.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            resources.ApplyResources(this.treeListColumn2.ImageOptions, "treeListColumn2.ImageOptions");
            this.treeListColumn2.Name = "treeListColumn2";
            this.treeListColumn2.OptionsColumn.AllowEdit = false;
            this.treeListColumn2.OptionsColumn.AllowMove = false;
            this.treeListColumn2.OptionsColumn.AllowSort = false;
            this.treeListColumn2.OptionsColumn.FixedWidth = true;
            resources.ApplyResources(this.treeListColumn2, "treeListColumn2");
            // 
            // treeListColumn3
            // 
            resources.ApplyResources(this.treeListColumn3.ImageOptions, "treeListColumn3.ImageOptions");
            this.treeListColumn3.Name = "treeListColumn3";
            this.treeListColumn3.OptionsColumn.AllowMove = false;
            this.treeListColumn3.OptionsColumn.AllowMoveToCustomizationForm = false;
            this.treeListColumn3.OptionsColumn.AllowSize = false;
            this.treeListColumn3.OptionsColumn.AllowSort = false;
            this.treeListColumn3.OptionsColumn.FixedWidth = true;
            resources.ApplyResources(this.treeListColumn3, "treeListColumn3");
            // 
            // treeListColumn4
            // 
            resources.ApplyResources(this.treeListColumn4.ImageOptions, "treeListColumn4.ImageOptions");
            this.treeListColumn4.Name = "treeListColumn4";
            this.treeListColumn4.OptionsColumn.AllowMove = false;
            this.treeListColumn4.OptionsColumn.AllowMoveToCustomizationForm = false;
            this.treeListColumn4.OptionsColumn.AllowSize = false;
            this.treeListColumn4.OptionsColumn.AllowSort = false;
            this.treeListColumn4.OptionsColumn.FixedWidth = true;
            resources.ApplyResources(this.treeListColumn4, "treeListColumn4");
            // 
            // treeListColumn5
            // 
            resources.ApplyResources(this.treeListColumn5.ImageOptions, "treeListColumn5.ImageOptions");
            this.treeListColumn5.Name = "treeListColumn5";
            this.treeListColumn5.OptionsColumn.AllowMove = false;
            this.treeListColumn5.OptionsColumn.AllowMoveToCustomizationForm = false;
            this.treeListColumn5.OptionsColumn.AllowSize = false;
            this.treeListColumn5.OptionsColumn.AllowSort = false;
            this.treeListColumn5.OptionsColumn.FixedWidth = true;
            resources.ApplyResources(this.treeListColumn5, "treeListColumn5");
            // 
            // treeListColumn6
            // 
            resources.ApplyResources(this.treeListColumn6.ImageOptions, "treeListColumn6.ImageOptions");
            this.treeListColumn6.Name = "treeListColumn6";
            this.treeListColumn6.OptionsColumn.AllowMove = false;
            this.treeListColumn6.OptionsColumn.AllowMoveToCustomizationForm = false;
            this.treeListColumn6.OptionsColumn.AllowSize = false;
            this.treeListColumn6.OptionsColumn.AllowSort = false;
            this.treeListColumn6.OptionsColumn.FixedWidth = true;
            resources.ApplyResources(this.treeListColumn6, "treeListColumn6");
            // 
            // imageCollection1
            // 
            this.imageCollection1.ImageStream = ((DevExpress.Utils.ImageCollectionStreamer)(resources.GetObject("imageCollection1.ImageStream")));
            resources.ApplyResources(this.imageCollection1, "imageCollection1");
            this.imageCollection1.Images.SetKeyName(0, "OR2746_Icons_hash.png");
            this.imageCollection1.Images.SetKeyName(1, "OR2746_Icons_eye.png");
            this.imageCollection1.Images.SetKeyName(2, "OR2746_Icons_lock.png");
            this.imageCollection1.Images.SetKeyName(3, "OR2746_Icons_TX.png");
            this.imageCollection1.Images.SetKeyName(4, "OR2746_Icons_freeze.png");
            // 
            // repositoryItemCheckEdit2
            // 
            this.repositoryItemCheckEdit2.AllowGrayed = true;
            resources.ApplyResources(this.repositoryItemCheckEdit2, "repositoryItemCheckEdit2");
            this.repositoryItemCheckEdit2.Name = "repositoryItemCheckEdit2";
            this.repositoryItemCheckEdit2.NullStyle = DevExpress.XtraEditors.Controls.StyleIndeterminate.Unchecked;
            this.repositoryItemCheckEdit2.CheckStateChanged += new System.EventHandler(this.repositoryItemCheckEdit2_CheckStateChanged);
            this.repositoryItemCheckEdit2.DoubleClick += new System.EventHandler(this.repositoryItemCheckEdit2_DoubleClick);
            // 
            // repositoryItemCheckEdit1
            // 
            resources.ApplyResources(this.repositoryItemCheckEdit1, "repositoryItemCheckEdit1");
            this.repositoryItemCheckEdit1.Name = "repositoryItemCheckEdit1";
            this.repositoryItemCheckEdit1.CheckedChanged += new System.EventHandler(this.repositoryItemCheckEdit2_CheckedChanged);
            this.repositoryItemCheckEdit1.DoubleClick += new System.EventHandler(this.repositoryItemCheckEdit2_DoubleClick);
            // 
            // toolTipController1
            // 
            this.toolTipController1.GetActiveObjectInfo += new DevExpress.Utils.ToolTipControllerGetActiveObjectInfoEventHandler(this.toolTipController1_GetActiveObjectInfo);
            // 
            // barDockControlTop
            // 
            resources.ApplyResources(this.barDockControlTop, "barDockControlTop");
            this.barDockControlTop.CausesValidation = false;
            this.barDockControlTop.Manager = this.barManager1;
            // 
            // barManager1
            // 
            this.barManager1.DockControls.Add(this.barDockControlTop);
            this.barManager1.DockControls.Add(this.barDockControlBottom);
            this.barManager1.DockControls.Add(this.barDockControlLeft);
            this.barManager1.DockControls.Add(this.barDockControlRight);
            this.barManager1.Form = this;
            this.barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] {
            this.mnuIsolate,
            this.mnuEdit,
            this.mnuDelete,
            this.mnuMakeDefault,
            this.mnuNewLayer,
            this.mnuNewGroup,
            this.mnuSelectAllLayers,
            this.mnuDeleteObjects,
            this.mnuSelectObjects,
            this.mnuDeselectObjects,
            this.mnuCollapse,
            this.mnuExpandAll,
            this.mnuHideGroup,
            this.mnuShowGroup,
            this.mnuFrozen,
            this.mnuLocked,
            this.mnuVisible,
            this.mnuShowText});
            this.barManager1.MaxItemId = 19;
            // 
            // barDockControlBottom
            // 
            resources.ApplyResources(this.barDockControlBottom, "barDockControlBottom");
            this.barDockControlBottom.CausesValidation = false;
            this.barDockControlBottom.Manager = this.barManager1;
            // 
            // barDockControlLeft
            // 
            resources.ApplyResources(this.barDockControlLeft, "barDockControlLeft");
            this.barDockControlLeft.CausesValidation = false;
            this.barDockControlLeft.Manager = this.barManager1;
            // 
            // barDockControlRight
            // 
            resources.ApplyResources(this.barDockControlRight, "barDockControlRight");
            this.barDockControlRight.CausesValidation = false;
            this.barDockControlRight.Manager = this.barManager1;
            // 
            // mnuIsolate
            // 
            resources.ApplyResources(this.mnuIsolate, "mnuIsolate");
            this.mnuIsolate.Id = 0;
            this.mnuIsolate.Name = "mnuIsolate";
            this.mnuIsolate.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuIsolate_ItemClick);
            // 
            // mnuEdit
            // 
            resources.ApplyResources(this.mnuEdit, "mnuEdit");
            this.mnuEdit.Id = 1;
            this.mnuEdit.Name = "mnuEdit";
            this.mnuEdit.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuEdit_ItemClick);
            // 
            // mnuDelete
            // 
            resources.ApplyResources(this.mnuDelete, "mnuDelete");
            this.mnuDelete.Id = 2;
            this.mnuDelete.Name = "mnuDelete";
            this.mnuDelete.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuDelete_ItemClick);
            // 
            // mnuMakeDefault
            // 
            resources.ApplyResources(this.mnuMakeDefault, "mnuMakeDefault");
            this.mnuMakeDefault.Id = 3;
            this.mnuMakeDefault.Name = "mnuMakeDefault";
            this.mnuMakeDefault.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuMakeDefault_ItemClick);
            // 
            // mnuNewLayer
            // 
            resources.ApplyResources(this.mnuNewLayer, "mnuNewLayer");
            this.mnuNewLayer.Id = 4;
            this.mnuNewLayer.Name = "mnuNewLayer";
            this.mnuNewLayer.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuNewLayer_ItemClick);
            // 
            // mnuNewGroup
            // 
            resources.ApplyResources(this.mnuNewGroup, "mnuNewGroup");
            this.mnuNewGroup.Id = 5;
            this.mnuNewGroup.Name = "mnuNewGroup";
            this.mnuNewGroup.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuNewGroup_ItemClick);
            // 
            // mnuSelectAllLayers
            // 
            resources.ApplyResources(this.mnuSelectAllLayers, "mnuSelectAllLayers");
            this.mnuSelectAllLayers.Id = 6;
            this.mnuSelectAllLayers.Name = "mnuSelectAllLayers";
            this.mnuSelectAllLayers.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuSelectAllLayers_ItemClick);
            // 
            // mnuDeleteObjects
            // 
            resources.ApplyResources(this.mnuDeleteObjects, "mnuDeleteObjects");
            this.mnuDeleteObjects.Id = 7;
            this.mnuDeleteObjects.Name = "mnuDeleteObjects";
            this.mnuDeleteObjects.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuDeleteObjects_ItemClick);
            // 
            // mnuSelectObjects
            // 
            resources.ApplyResources(this.mnuSelectObjects, "mnuSelectObjects");
            this.mnuSelectObjects.Id = 8;
            this.mnuSelectObjects.Name = "mnuSelectObjects";
            this.mnuSelectObjects.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuSelectObjects_ItemClick);
            // 
            // mnuDeselectObjects
            // 
            resources.ApplyResources(this.mnuDeselectObjects, "mnuDeselectObjects");
            this.mnuDeselectObjects.Id = 9;
            this.mnuDeselectObjects.Name = "mnuDeselectObjects";
            this.mnuDeselectObjects.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuDeselectObjects_ItemClick);
            // 
            // mnuCollapse
            // 
            resources.ApplyResources(this.mnuCollapse, "mnuCollapse");
            this.mnuCollapse.Id = 11;
            this.mnuCollapse.Name = "mnuCollapse";
            this.mnuCollapse.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuCollapse_ItemClick);
            // 
            // mnuExpandAll
            // 
            resources.ApplyResources(this.mnuExpandAll, "mnuExpandAll");
            this.mnuExpandAll.Id = 12;
            this.mnuExpandAll.Name = "mnuExpandAll";
            this.mnuExpandAll.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuExpandAll_ItemClick);
            // 
            // mnuHideGroup
            // 
            resources.ApplyResources(this.mnuHideGroup, "mnuHideGroup");
            this.mnuHideGroup.Id = 13;
            this.mnuHideGroup.Name = "mnuHideGroup";
            this.mnuHideGroup.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuHideGroup_ItemClick);
            // 
            // mnuShowGroup
            // 
            resources.ApplyResources(this.mnuShowGroup, "mnuShowGroup");
            this.mnuShowGroup.Id = 14;
            this.mnuShowGroup.Name = "mnuShowGroup";
            this.mnuShowGroup.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuShowGroup_ItemClick);
            // 
            // mnuFrozen
            // 
            resources.ApplyResources(this.mnuFrozen, "mnuFrozen");
            this.mnuFrozen.Id = 15;
            this.mnuFrozen.Name = "mnuFrozen";
            this.mnuFrozen.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuFrozen_ItemClick);
            // 
            // mnuLocked
            // 
            resources.ApplyResources(this.mnuLocked, "mnuLocked");
            this.mnuLocked.Id = 16;
            this.mnuLocked.Name = "mnuLocked";
            this.mnuLocked.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuLocked_ItemClick);
            // 
            // mnuVisible
            // 
            resources.ApplyResources(this.mnuVisible, "mnuVisible");
            this.mnuVisible.Id = 17;
            this.mnuVisible.Name = "mnuVisible";
            this.mnuVisible.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuVisible_ItemClick);
            // 
            // mnuShowText
            // 
            resources.ApplyResources(this.mnuShowText, "mnuShowText");
            this.mnuShowText.Id = 18;
            this.mnuShowText.Name = "mnuShowText";
            this.mnuShowText.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(this.mnuShowText_ItemClick);
            // 
            // popupMenuNodes
            // 
            this.popupMenuNodes.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] {
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuEdit),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuNewGroup),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuNewLayer),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuSelectAllLayers),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuIsolate, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuShowGroup),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuHideGroup),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuMakeDefault),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuVisible, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuLocked),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuFrozen),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuShowText),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuSelectObjects, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuDeleteObjects),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuDeselectObjects),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuDelete),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuCollapse, true),
            new DevExpress.XtraBars.LinkPersistInfo(this.mnuExpandAll)});
            this.popupMenuNodes.Manager = this.barManager1;
            this.popupMenuNodes.Name = "popupMenuNodes";
            this.popupMenuNodes.BeforePopup += new System.ComponentModel.CancelEventHandler(this.popupMenuNodes_BeforePopup);
            // 
            // ucLayerManager
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.treeListLayers);
            this.Controls.Add(this.barDockControlLeft);
            this.Controls.Add(this.barDockControlRight);
            this.Controls.Add(this.barDockControlBottom);
            this.Controls.Add(this.barDockControlTop);
            this.Name = "ucLayerManager";
            this.Load += new System.EventHandler(this.ucLayerManager_Load);
            ((System.ComponentModel.ISupportInitialize)(this.treeListLayers)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemTextEdit1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.imageCollection1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryItemCheckEdit1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.barManager1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.popupMenuNodes)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
	}
}
