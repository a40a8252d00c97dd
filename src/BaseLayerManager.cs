/*
 * Keeps the list of layer groups for one entity owner and looks up layers and groups across all of
 * them by ID or by name. Changes build up as invalidation flags in _DataState through Invalidate.
 * Update then passes the built-up flags to each layer and rebuilds the cached visible-layer list,
 * and Refresh posts a NotifyLayersUpdated message and clears every flag, so Update is expected to
 * run before Refresh. Merge copies groups and layers from another manager, creating the ones that
 * are missing and recording an old-to-new layer map for MapMergedLayer. The default layer setter
 * accepts only managed layers, and layer invalidation re-picks the default when it has gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using C5;

using Galmevo.Utils;
using Galmevo.Utils.IO;
using Galmevo.WinForms;
using System.Runtime.InteropServices;
using Galmevo.EVLibrary.Forms;

namespace Galmevo.EVLibrary
{
    [XSerializable()]
    public class BaseLayerManager : ILayerManager, IXmlSerializable, ICloneable
    {
        // State
        private IInvalidationSet _DataState;

        // Layer structure 
        private List<BaseLayer> _VisibleLayers;
        /// <summary>
        /// Returned directly by Groups; group constructors, Link and Unlink add and remove entries
        /// themselves.
        /// </summary>
        private List<BaseLayerGroup> _Groups;
        /// <summary>
        /// Filled by the DefaultLayer setter, by Update falling back to layer ID 1, or by
        /// Invalidate when the current default stops being managed.
        /// </summary>
        private ILayer _DefaultLayer;

        // Owner
        internal IEntityOwner _Owner;

        // Merge Layer mapping
        private Dictionary<ILayer, ILayer> _MergeLayerMapping;
        #region Construction

        private const string StrNullException = "{0} may not be null";
        /// <summary>
        /// Leaves Owner null; Clone uses this constructor, so a cloned manager has no owner.
        /// </summary>
        public BaseLayerManager()
        {
            _DataState = new SPInvalidationSet();
            _VisibleLayers = new List<BaseLayer>();
            _Groups = new List<BaseLayerGroup>();
            _MergeLayerMapping = new Dictionary<ILayer, ILayer>();

            _DefaultLayer = null;
            _Owner = null;
        }

        public BaseLayerManager(IEntityOwner owner) : this()
        {
            if (owner == null)
                throw (new ArgumentNullException(String.Format(StrNullException, "owner")));
            _Owner = owner;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Uses the custom group ID and sort order constants; the new group registers itself in
        /// _Groups.
        /// </summary>
        public ILayerGroup CreateGroup(String groupName)
        {
            return (CreateGroup(SPLayerDefs.CUSTOM_GROUP, groupName, SPLayerDefs.CUSTOM_GROUP_ORDER));
        }

        /// <summary>
        /// Sets the back-link before Link, because Link does nothing without a manager. A group
        /// made by CreateGroup is already listed, so adding it again makes Link throw.
        /// </summary>
        public void Add(ILayerGroup group)
        {
            ((BaseLayerGroup)group).Manager = this;
            ((BaseLayerGroup)group).Link();
        }

        public void SetHasSelected()
        {
            foreach (BaseLayer alayer in EnumerateLayers())
            {
                alayer.SetHasSelected();
            }
        }

        /// <summary>
        /// Clears the previous map, so MapMergedLayer only knows the latest merge. When all is
        /// false, groups without a selected layer are skipped, and only selected layers are merged.
        /// Custom groups (ID zero) are matched by name, which avoids GroupByID's exception on zero;
        /// other groups are matched by ID. Layers are found in any group, so a custom layer "A"
        /// that already exists elsewhere is mapped to that layer and keeps its own style. Only
        /// newly created layers copy the source's flags and styles.
        /// </summary>
        public void Merge(BaseLayerManager aManager,bool all)
        {
            _MergeLayerMapping.Clear();
            foreach (ILayerGroup agroup in aManager.Groups)
            {
                if (!all)
                {
                    // Only merge groups with selected entities
                    bool selected = false;

                    foreach (ILayer alayer in agroup.Layers)
                        if (alayer.HasSelected)
                        {
                            selected = true;
                            break;
                        }
                    if (!selected)
                        continue;
                }
                ILayerGroup newGroup;
                if (agroup.IsCustomGroup)
                {
                    newGroup = GroupByName(agroup.Name);
                    if (newGroup == null)
                        newGroup = CreateGroup(SPLayerDefs.CUSTOM_GROUP, agroup.Name, SPLayerDefs.CUSTOM_GROUP_ORDER);
                }
                else
                {
                    newGroup = GroupByID(agroup.ID);
                    if (newGroup == null)
                        newGroup = CreateGroup(agroup.ID, agroup.Name,agroup.SortOrder);
                }
                foreach (ILayer alayer in agroup.Layers)
                {
                    if (alayer.HasSelected || all)
                    {
                        // Remap the layer
                        ILayer newLayer;
                        if (alayer.IsCustomLayer)
                        {
                            newLayer = LayerByName(alayer.Name);
                            if (newLayer == null)
                            {
                                newLayer = newGroup.CreateLayer(SPLayerDefs.CUSTOM_LAYER, alayer.Name);
                                newLayer.Visible = alayer.Visible; 
                                newLayer.Locked = alayer.Locked; 
                                newLayer.Frozen = alayer.Frozen;
                                newLayer.ShowLabels = alayer.ShowLabels;  
                                newLayer.BrushStyle = alayer.BrushStyle;
                                newLayer.InFillPolygons = alayer.InFillPolygons;  
                                newLayer.LayerColor = alayer.LayerColor;
                                newLayer.LineStyle = alayer.LineStyle;
                                newLayer.LineWeight = alayer.LineWeight;  
                                newLayer.PointStyle = alayer.PointStyle;
                            }
                        }
                        else
                        {
                            newLayer = LayerByID(alayer.ID);
                            if (newLayer == null)
                            {
                                newLayer = newGroup.CreateLayer(alayer.ID, alayer.Name);
                                newLayer.Visible = alayer.Visible;
                                newLayer.Locked = alayer.Locked;
                                newLayer.Frozen = alayer.Frozen;
                                newLayer.ShowLabels = alayer.ShowLabels;
                                newLayer.BrushStyle = alayer.BrushStyle;
                                newLayer.InFillPolygons = alayer.InFillPolygons;
                                newLayer.LayerColor = alayer.LayerColor;
                                newLayer.LineStyle = alayer.LineStyle;
                                newLayer.LineWeight = alayer.LineWeight;
                                newLayer.PointStyle = alayer.PointStyle;
                            }
                        }
                        // Keeps the first target recorded for a source layer.
                        if (!_MergeLayerMapping.ContainsKey(alayer))
                            _MergeLayerMapping.Add(alayer, newLayer);
                    }
                }
            }
        }

        /// <summary>
        /// A null or unmapped layer falls back to the layer with ID 1, or to null if no such layer
        /// exists.
        /// </summary>
        public BaseLayer MapMergedLayer(BaseLayer alayer)
        {
            if (alayer != null && _MergeLayerMapping.ContainsKey(alayer))
                return (_MergeLayerMapping[alayer] as BaseLayer);
            return (this.LayerByID(1) as BaseLayer);
        }
        #endregion

        #region Enumerators
        // Enumerator that returns all entity sublcasses contained in the layers, enumerated in order
        public System.Collections.Generic.IEnumerable<BaseEntity> EnumerateEntities()
        {
            foreach (BaseLayer alayer in EnumerateLayers())
            {
                foreach (BaseEntity anEntity in alayer.Entities)
                    yield return (anEntity);
            }
        }

        // Enumerator that returns all entity sublcasses contained in the layers, enumerated in order and are visible only
        public System.Collections.Generic.IEnumerable<BaseEntity> EnumerateVisibleEntities()
        {
            foreach (BaseLayer alayer in _VisibleLayers)
            {
                foreach (BaseEntity anEntity in alayer.Entities)
                {
                    if (anEntity.IsVisible())
                        yield return (anEntity);
                }
            }
        }

        /// <summary>
        /// Rebuilds the cache in group and layer order from each layer's current Visible flag.
        /// </summary>
        private void UpdateVisibleLayerList()
        {
            _VisibleLayers.Clear();
            foreach (BaseLayer alayer in EnumerateLayers())
            {
                if (alayer.Visible)
                    _VisibleLayers.Add(alayer);
            }
        }

        public System.Collections.Generic.IEnumerable<BaseLayer> EnumerateLayers()
        {
            foreach (ILayerGroup agroup in _Groups)
            {
                foreach (BaseLayer alayer in agroup.Layers)
                {
                    yield return (alayer);
                }
            }
        }

        /// <summary>
        /// Yields, lazily and in group order, only the layers that report IsUserSelectableLayer.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ILayer> SelectableLayers()
        {
            foreach (ILayerGroup agroup in _Groups)
            {
                foreach (ILayer alayer in agroup.Layers)
                {
                    if (alayer.IsUserSelectableLayer)
                        yield return (alayer);
                }
            }
        }
        #endregion

        #region Object Overrides
        /// <summary>
        /// Compares references, so an equal copy from another manager's Clone does not count as
        /// managed here.
        /// </summary>
        public bool LayerValid(ILayer aLayer)
        {
            foreach (ILayerGroup agroup in _Groups)
            {
                foreach (ILayer alayer in agroup.Layers)
                {
                    if (alayer == aLayer)
                        return (true);
                }
            }
            return (false);
        }

        private const string StrToString = "BaseLayerManager #groups={0} default {1}";
        public override String ToString()
        {
            return (String.Format(StrToString, _Groups.Count, (_DefaultLayer == null) ? "" : _DefaultLayer.ToString()));
        }
        #endregion

        #region Integrity checking (debug only so no strings)
        /// <summary>
        /// Records every problem instead of stopping at the first one. It checks for null groups
        /// and layers, empty names, manager-to-group and group-to-layer back-links, entities the
        /// owner does not contain, and that the default layer is set and managed. messages must not
        /// be null.
        /// </summary>
        public bool Verify(List<string> messages)
        {
            bool ok = true;
            foreach (BaseLayerGroup agroup in _Groups)
            {
                if (agroup == null)
                {
                    messages.Add("Null group detected");
                    ok = false;
                    continue;
                }
                if (string.IsNullOrEmpty(agroup.Name))
                {
                    messages.Add(String.Format("Invalid null or empty group name {0} {1}", agroup.Name ?? "", agroup.ID));
                    ok = false;
                }
                if (!ReferenceEquals(agroup.Manager,this))
                {
                    messages.Add(String.Format("Invalid manager link in layer group {0} {1}", agroup.Name ?? "", agroup.ID));
                    ok = false;
                }
                foreach (BaseLayer alayer in agroup.Layers)
                {
                    if (alayer == null)
                    {
                        messages.Add("Null layer detected");
                        ok = false;
                        continue;
                    }
                    if (!ReferenceEquals (alayer._Group,agroup))
                    {
                        messages.Add(String.Format("Invalid group linkage in layer {0} {1}", alayer.Name ?? "", alayer.ID));
                        ok = false;
                    }
                    if (string.IsNullOrEmpty(alayer.Name))
                    {
                        messages.Add(String.Format("Invalid null or empty layer name {0} {1}", alayer.Name ?? "", alayer.ID));
                        ok = false;
                    }
                    foreach (BaseEntity anentity in alayer.Entities)
                    {
                        if (alayer.Manager != null && alayer.Manager.Owner != null && !alayer.Manager.Owner.Contains(anentity))
                        {
                            messages.Add(String.Format("Orphan entity detected in layer name {0} {1}", alayer.Name ?? "", alayer.ID));
                            ok = false;
                        }
                    }
                }
            }

            if (_DefaultLayer == null)
            {
                messages.Add("Default layer is set to null in layermanager");
                ok = false;
            }
            if (_DefaultLayer != null && !LayerValid(_DefaultLayer))
            {
                messages.Add(String.Format("Layer is not present in layer manager name {0} {1}", _DefaultLayer.Name ?? "", _DefaultLayer.ID));
                ok = false;
            }
            return(ok);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Sends the mask to every layer in group order.
        /// </summary>
        private void InvalidateAllLayers(IInvalidationSet mask)
        {
            foreach (ILayer alayer in EnumerateLayers())
            {
                alayer.Invalidate(mask);
            }
        }
        #endregion

        #region State
        public IInvalidationSet DataState
        {
            get { return (_DataState); }
        }
        #endregion

        #region IIDConnector<...> interface
        //------------- IIDConnector<ILayerGroup,ILayer> Interface ------
        public IList Groups
        {
            get { return (_Groups); }
        }

        private const string StrInvldException = "{0} has an invalid value {1}";
        /// <summary>
        /// ID zero is rejected, so custom IDs can't be looked up this way. A linear search across
        /// all groups returns the first match.
        /// </summary>
        public ILayer LayerByID(int id)
        {
            if (id == 0)
                throw (new ArgumentException(String.Format(StrInvldException, "ID", 0)));

            foreach (ILayerGroup agroup in _Groups)
            {
                foreach (ILayer alayer in agroup.Layers)
                {
                    if (alayer.ID == id)
                        return (alayer);
                }
            }
            return (null);
        }

        /// <summary>
        /// Zero is rejected, which is why Merge looks up custom groups by name.
        /// </summary>
        public ILayerGroup GroupByID(int gid)
        {
            if (gid == 0)
                throw (new ArgumentException(String.Format(StrInvldException, "GID", 0)));

            foreach (ILayerGroup agroup in _Groups)
            {
                if (agroup.ID == gid)
                    return (agroup);
            }
            return (null);
        }

        /// <summary>
        /// Exact, case-sensitive string comparison; the first match in group order wins, so
        /// duplicate names in different groups resolve to the earlier group.
        /// </summary>
        public ILayer LayerByName(String name)
        {
            if (String.IsNullOrEmpty(name))
                throw (new ArgumentException(String.Format(StrInvldException, "name", 0)));

            foreach (ILayerGroup agroup in _Groups)
            {
                foreach (ILayer alayer in agroup.Layers)
                {
                    if (alayer.Name == name)
                        return (alayer);
                }
            }
            return (null);
        }

        public ILayerGroup GroupByName(String name)
        {
            if (String.IsNullOrEmpty(name))
                throw (new ArgumentException(String.Format(StrInvldException, "name", 0)));

            foreach (ILayerGroup agroup in _Groups)
            {
                if (agroup.Name == name)
                    return (agroup);
            }
            return (null);
        }

        /// <summary>
        /// An existing group gets the new sort order but keeps its name; otherwise a new group is
        /// created and registered.
        /// </summary>
        public ILayerGroup EnsureGroupExists(int gid, String groupName, int sortOrder)
        {
            if (gid == 0)
                throw (new ArgumentException(string.Format(StrInvldException, "GID", 0)));
            ILayerGroup agroup = GroupByID(gid);
            if (agroup != null)
            {
                agroup.SortOrder = sortOrder;
                return (agroup);
            }
            return (CreateGroup(gid, groupName,sortOrder));
        }

        public ILayer EnsureLayerExists(int gid, int id, String layerName, Color aColor,
            BaseLayer.LayerLineStyle lineStyle, BaseLayer.LayerPointStyle pointStyle, BaseLayer.LayerBrushStyle brushStyle, bool inFillPolys, bool showText)
        {
            // Passes a null mask, so the new layer keeps its own UpdateMask.
            return (EnsureLayerExists(gid, id, layerName, aColor, lineStyle, pointStyle, brushStyle, inFillPolys, showText, null));
        }

        public ILayer EnsureLayerExists(int gid, int id, String layerName, Color aColor,
            BaseLayer.LayerLineStyle lineStyle, BaseLayer.LayerPointStyle pointStyle, BaseLayer.LayerBrushStyle brushStyle, bool inFillPolys)
        {
            return (EnsureLayerExists(gid, id, layerName, aColor, lineStyle, pointStyle, brushStyle, inFillPolys, false, null));
        }

        /// <summary>
        /// A layer with this ID, in any group, is returned unchanged: the style arguments and gid
        /// are then ignored. A new layer needs its group to exist already, otherwise this throws,
        /// and the style values are applied only after CreateLayer.
        /// </summary>
        public ILayer EnsureLayerExists(int gid, int id, String layerName, Color aColor,
            BaseLayer.LayerLineStyle lineStyle, BaseLayer.LayerPointStyle pointStyle, BaseLayer.LayerBrushStyle brushStyle, bool inFillPolys,bool showText,
             IInvalidationSet mask)
        {
            if (id == 0)
                throw (new ArgumentException(String.Format(StrInvldException, "ID", 0)));
            if (gid == 0)
                throw (new ArgumentException(String.Format(StrInvldException, "GID", 0)));
            ILayer aLayer = LayerByID(id);
            if (aLayer != null)
                return (aLayer);

            ILayerGroup aGroup = GroupByID(gid);
            if (aGroup == null)
                throw (new ArgumentException(String.Format(StrInvldException, "GID", gid)));
            BaseLayer newLayer = aGroup.CreateLayer(id, layerName);
            newLayer.BrushStyle = brushStyle;
            newLayer.LayerColor = aColor;
            newLayer.LineStyle = lineStyle;
            newLayer.PointStyle = pointStyle;
            newLayer.InFillPolygons = inFillPolys;
            newLayer.ShowLabels = showText;
            if (mask != null)
                newLayer.UpdateMask = mask;
            return (newLayer);
        }

        public ILayer EnsureLayerExists(int gid, int id, String layerName)
        {
            // Defaults: black, solid lines, cross points, no brush, no polygon fill, labels
            // hidden.
            return (EnsureLayerExists(gid, id, layerName, Color.Black, BaseLayer.LayerLineStyle.Solid, BaseLayer.LayerPointStyle.Cross, BaseLayer.LayerBrushStyle.None, false));
        }

        /// <summary>
        /// The setter throws for any layer not found by LayerValid, then marks layer properties
        /// invalid.
        /// </summary>
        public ILayer DefaultLayer
        {
            get
            {
                return (_DefaultLayer);
            }
            set
            {
                const string StrInvldDefLayerException = "Attempt to make unmanaged layer the default";
                if (!LayerValid(value))
                    throw (new InvalidOperationException(StrInvldDefLayerException));
                _DefaultLayer = value;
                Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
            }
        }

        public void ShowAll()
        {
            foreach (BaseLayer alayer in EnumerateLayers())
            {
                alayer.Visible = true;
            }
        }

        public void HideAll()
        {
            foreach (BaseLayer alayer in EnumerateLayers())
            {
                alayer.Visible = false;
            }
        }

        public IEntityOwner Owner
        {
            get { return (_Owner); }
        }
        #endregion

        #region IIDConnector interface

        /// <summary>
        /// The constructor adds the group to _Groups and invalidates layer properties itself.
        /// </summary>
        public ILayerGroup CreateGroup(int id, String groupName,int sortOrder)
        {
            return (new BaseLayerGroup(this, id, groupName,sortOrder));
        }

        public IList VisibleLayers
        {
            get { return (_VisibleLayers); }
        }

        /// <summary>
        /// Flags accumulate by union until Refresh clears them. On INVLD_LAYERS a default layer
        /// that is no longer managed is replaced: first by a still-managed layer from the visible
        /// cache, else by layer ID 1, which may be null.
        /// </summary>
        public void Invalidate(IInvalidationSet mask)
        {
            _DataState.Union(mask);
            if (mask.IsInvalid(SPInvalidationSet.INVLD_LAYERS))
            {
                // Layers have been invalidated so see if we need a new default layer
                if (!LayerValid(_DefaultLayer))
                {
                    _DefaultLayer = GetVisibleLayer();
                }
            }
        }

        /// <summary>
        /// The cache may still hold deleted layers until Update rebuilds it, hence the LayerValid
        /// check on each entry.
        /// </summary>
        public ILayer GetVisibleLayer()
        {
            foreach (ILayer aLayer in _VisibleLayers)
            {
                if (LayerValid(aLayer))
                    return (aLayer);
            }
            return (LayerByID(1)); // In a worse case scenario return the first layer
        }

        public void Update()
        {
            // Precondition : layer manager has been initialised with at least one group and one layer, and thhe default group is set
            if (_DefaultLayer == null)
                _DefaultLayer = LayerByID(1);

            // Only layer invalidation triggers this step; each layer receives the whole built-up
            // set, and the flags stay set until Refresh.
            if (_DataState.IsInvalid(SPInvalidationSet.INVLD_LAYERS))
            {
                //---- Update Layers
                // Update each layer for it's own state changes and mark it's data ready for rendering
                InvalidateAllLayers(_DataState);
                // Update the visible layers
                UpdateVisibleLayerList();
            }
        }

        /// <summary>
        /// Notifies only when layers, layer properties or selection changed, but always clears
        /// every layer's flags and the manager's own flags.
        /// </summary>
        public void Refresh()
        {
            if (_DataState.IsInvalid(new IInvalidationSet[] { SPInvalidationSet.INVLD_LAYERS, SPInvalidationSet.INVLD_LAYERPROPS, SPInvalidationSet.INVLD_SELECTION }))
                NotificationMgr.PostNotification(new NotifyLayersUpdated(this));

            // Refresh the layers
            foreach (ILayer alayer in EnumerateLayers())
            {
                alayer.DataState.ClearAll();
            }
            _DataState.ClearAll();
        }

        /// <summary>
        /// Same as LayerByID, so index zero throws.
        /// </summary>
        public ILayer this[int id]
        {
            get { return (LayerByID(id)); }
        }

        /// <summary>
        /// Unknown IDs give false; zero throws through LayerByID.
        /// </summary>
        public bool IsLayerVisible(int id)
        {
            ILayer aLayer = LayerByID(id);
            if (aLayer == null)
                return (false);
            return (aLayer.Visible);
        }

        /// <summary>
        /// Returns whatever layer the add-layer dialog hands back through its out parameter.
        /// </summary>
        public ILayer CreateNewLayer()
        {
            ILayer newLayer;
            frmAddLayerDlg.Execute(AppUtils.MainForm, this, out newLayer);
            return (newLayer);
        }
        #endregion

        #region IXmlSerializable Interface
        // No schema needed
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Clears the flags and the visible cache before reading. After reading, it points every
        /// group back at this manager, rebuilds the visible list, and invalidates layers so that a
        /// stored default layer outside the groups gets replaced.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            XmlExtendedReader xser = reader as XmlExtendedReader;

            _DataState.ClearAll();
            _VisibleLayers.Clear();

            xser.ReadWrapper();
            xser.ReadList("Groups", _Groups);
            _DefaultLayer = (BaseLayer)xser.ReadObjectValue("Default");
            xser.EndWrapper();

            foreach (BaseLayerGroup agroup in _Groups)
            {
                agroup.Manager = this;
            }
            UpdateVisibleLayerList();
            Invalidate(SPInvalidationSet.INVLD_LAYERS);
        }

        /// <summary>
        /// The default layer is written as a reference, so it has to be one of the layers written
        /// inside Groups.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            XmlExtendedWriter xOut = writer as XmlExtendedWriter;

            xOut.WriteWrapper("BaseLayerManager");
            xOut.WriteList("Groups", _Groups);
            xOut.WriteObjectRef("Default", _DefaultLayer);
            xOut.EndWrapper();
        }
        #endregion

        #region IAssignable
        /// <summary>
        /// Deep-copies the groups into a fresh manager with no owner and clean flags, then
        /// reattaches each copy. The copied layers are new objects, so the default is found again
        /// in the clone by ID, or by name when its ID is zero (LayerByID rejects zero).
        /// </summary>
        public object Clone()
        {
            BaseLayerManager aMngr = new BaseLayerManager();
            AdapaUtils.DeepCopyList(aMngr._Groups, _Groups, _Groups);
            foreach (BaseLayerGroup agroup in aMngr._Groups)
            {
                agroup.Manager = aMngr;
            }
            if (_DefaultLayer != null)
            {
                if (DefaultLayer.ID != 0)
                    aMngr._DefaultLayer = aMngr.LayerByID(DefaultLayer.ID);
                else
                    aMngr._DefaultLayer = aMngr.LayerByName(DefaultLayer.Name);
            }
            return (aMngr);
        }
        #endregion
    }
}
