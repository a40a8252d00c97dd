/*
 * Holds a named, sortable set of layers that belongs to a layer manager. It combines the flags of
 * its layers into tri-state group values, and pushes group-wide settings down to every layer. The
 * manager-taking constructor adds the group to the manager's Groups list. Link, Unlink and Delete
 * add or remove it from that list and invalidate layers, which lets the manager re-pick its
 * default layer. For undo and cloning, AssignData deep-copies the layers and points each copy back
 * at this group. XML reading restores the layers and their back-links, and takes the manager from
 * a serialized object reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;

using System.Windows.Forms;
using Galmevo.EVLibrary.Forms;

namespace Galmevo.EVLibrary
{
    // A group of layers
    // defines all layers associated with a group

    [XSerializable()]
    public class BaseLayerGroup : ILayerGroup, IUndoDataObject, IXmlSerializable, ICloneable
    {
        /// <summary>
        /// Zero marks a custom group (see IsCustomGroup); ReadXml turns any negative stored ID into
        /// zero.
        /// </summary>
        private int _ID;
        private String _Name;
        /// <summary>
        /// Returned directly by Layers, so callers see and can change this live list.
        /// </summary>
        private List<BaseLayer> _Layers;
        /// <summary>
        /// Null for groups built with the default constructor until Manager is set or ReadXml
        /// restores it. AddLayer, CreateLayer and the undo Invalidate use it without a null check,
        /// so it must be set before they are called.
        /// </summary>
        private BaseLayerManager _Manager;
        private int _SortOrder;

        /// <summary>
        /// Builds an unattached group: ID zero (custom), the localized default name, an empty layer
        /// list and no manager; Clone starts from this state.
        /// </summary>
        public BaseLayerGroup()
        {
            _ID = 0;
            _Name = Properties.strResources.stNewGroup;
            _Layers = new List<BaseLayer>();
            _SortOrder = SPLayerDefs.CUSTOM_GROUP_ORDER;
        }

        #region Internal construction from a manager
        private const string StrNullException = "{0} may not be null";
        private const string StrNullEmptyException = "{0} may not be null or empty";
        /// <summary>
        /// Chains to the default constructor so the layer list exists before the arguments are
        /// checked. The group registers itself in manager.Groups here, so a later Add or Link of
        /// the same group would throw, because Link rejects a group already in the list.
        /// </summary>
        public BaseLayerGroup(BaseLayerManager manager, int id, string name, int sortOrder)
            : this()
        {
            if (manager == null)
                throw (new ArgumentNullException(String.Format(StrNullException, "manager")));
            if (string.IsNullOrEmpty(name))
                throw (new ArgumentNullException(String.Format(StrNullEmptyException, "name")));
            _ID = id;
            _SortOrder = sortOrder;
            _Name = name;
            _Manager = manager;
            _Manager.Groups.Add(this);
            _Manager.Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
        }
        #endregion

        #region IIDCollection<int> Interface
        //----------------- IIDCollection<int> interface -------
        public int SortOrder
        {
            get { return _SortOrder; }
            set { _SortOrder = value; }
        }

        /// <summary>
        /// Never touches _Layers directly; the layer is attached only by assigning its Group.
        /// Always returns true.
        /// </summary>
        public bool AddLayer(BaseLayer aLayer)
        {
            aLayer.Group = this;
            _Manager.Invalidate(SPInvalidationSet.INVLD_LAYERS);
            return (true);
        }

        // ------------- Our own stuff ---------
        public BaseLayer CreateLayer(String name)
        {
            return (CreateLayer(SPLayerDefs.CUSTOM_LAYER, name));
        }

        private const string StrToString = "BaseLayerGroup Group {1} ID={0} #layers={2}";
        public override string ToString()
        {
            return (String.Format(StrToString, _ID, _Name, _Layers.Count));
        }

        /// <summary>
        /// Copies into a new list, so sorting by Name ascending leaves the order of _Layers
        /// unchanged.
        /// </summary>
        public List<ILayer> SortedLayers()
        {
            List<ILayer> layers = new List<ILayer>();
            foreach (BaseLayer layer in _Layers)
            {
                layers.Add(layer);
            }
            // Autosort the returned points
            layers.Sort(new DynamicComparer<ILayer>("Name ASC"));
            return (layers);
        }
        #endregion

        #region ILayerGroup Interface
        public int ID
        {
            get { return _ID; }
        }

        public string Name
        {
            get
            {
                return (_Name);
            }
            set
            {
                _Name = value;
                if (Manager != null)
                    Manager.Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
            }
        }

        /// <summary>
        /// Merge uses this to match custom groups by name and all others by ID.
        /// </summary>
        public Boolean IsCustomGroup
        {
            get { return (_ID == 0); }
        }

        /// <summary>
        /// Creates the layer, attaches it through AddLayer (which invalidates INVLD_LAYERS), then
        /// also marks layer properties invalid.
        /// </summary>
        public BaseLayer CreateLayer(int id, String name)
        {
            BaseLayer alayer = new BaseLayer(name, id);
            AddLayer(alayer);
            _Manager.Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
            return (alayer);
        }

        // Visible property is tri-state will be true, false or null depending on the layers state
        public Nullable<bool> Visible
        {
            get
            {
                // Starts as null and takes the first layer's value, then returns null at the first
                // disagreement. For example [true, true] gives true, [true, false] gives null, and
                // an empty group gives null.
                Nullable<bool> vis = null;
                foreach (ILayer alayer in _Layers)
                {
                    if (vis == null)
                        vis = alayer.Visible;
                    else
                    {
                        if (vis.Value != alayer.Visible)
                            return (null);
                    }
                }
                return (vis);
            }
            set
            {
                // Assigning null (the mixed state) is ignored and leaves every layer as it is.
                if (value.HasValue)
                {
                    foreach (ILayer alayer in _Layers)
                    {
                        alayer.Visible = value.Value;
                    }
                }
            }
        }

        // Locked property is tri-state will be true, false or null depending on the layers state
        public Nullable<bool> Locked
        {
            get
            {
                // Same tri-state rule as Visible: one shared value, or null when the layers differ
                // or there are none.
                Nullable<bool> lock1 = null;
                foreach (ILayer alayer in _Layers)
                {
                    if (lock1 == null)
                        lock1 = alayer.Locked;
                    else
                    {
                        if (lock1.Value != alayer.Locked)
                            return (null);
                    }
                }
                return (lock1);
            }
            set
            {
                // A null value changes nothing.
                if (value.HasValue)
                {
                    foreach (ILayer alayer in _Layers)
                    {
                        alayer.Locked = value.Value;
                    }
                }
            }
        }

        // Frozen property is tri-state will be true, false or null depending on the layers state
        public Nullable<bool> Frozen
        {
            get
            {
                // Same tri-state rule as Visible.
                Nullable<bool> freeze = null;
                foreach (ILayer alayer in _Layers)
                {
                    if (freeze == null)
                        freeze = alayer.Frozen;
                    else
                    {
                        if (freeze.Value != alayer.Frozen)
                            return (null);
                    }
                }
                return (freeze);
            }
            set
            {
                if (value.HasValue)
                {
                    foreach (ILayer alayer in _Layers)
                    {
                        alayer.Frozen = value.Value;
                    }
                }
            }
        }

        // ShowLabels property is tri-state will be true, false or null depending on the layers state
        public Nullable<bool> ShowLabels
        {
            get
            {
                // Same tri-state rule as Visible.
                Nullable<bool> showlabels = null;
                foreach (ILayer alayer in _Layers)
                {
                    if (showlabels == null)
                        showlabels = alayer.ShowLabels;
                    else
                    {
                        if (showlabels.Value != alayer.ShowLabels)
                            return (null);
                    }
                }
                return (showlabels);
            }
            set
            {
                if (value.HasValue)
                {
                    foreach (ILayer alayer in _Layers)
                    {
                        alayer.ShowLabels = value.Value;
                    }
                }
            }
        }

        public int Count
        {
            get
            {
                // Sum of each layer's own Count; zero for a group with no layers.
                int count = 0;

                foreach (ILayer layer in _Layers)
                {
                    count += layer.Count;
                }
                return (count);
            }
        }

        public IList Layers
        {
            get
            {
                return (_Layers);
            }
        }

        /// <summary>
        /// All layer deletions, the group's undo mark and its unlinking form one undo transaction,
        /// but only when withUndo is set and a manager exists. A single failing layer makes the
        /// result false, but the remaining layers are still deleted.
        /// </summary>
        public bool Delete(bool withUndo)
        {
            bool ok = true;

            if (withUndo && Manager != null)
                Manager.Owner.UndoManager.BeginTransaction(Properties.strResources.stDeleteGroup);

            // Walks backwards, so indices stay valid if a layer's Delete removes it from _Layers.
            for (int i = _Layers.Count - 1; i >= 0; i--)
            {
                if (!_Layers[i].Delete(withUndo))
                    ok = false;
            }
            // Leaves the list empty whether or not the layer deletions removed their own entries.
            _Layers.Clear();

            // Have to mark the group to undo
            if (withUndo && _Manager != null && _Manager.Owner != null)
                _Manager.Owner.UndoManager.MarkForDeleteUndo(this);

            Unlink();       // Needed so it is detached ready for connection (order is important for undo manage)

            if (Manager != null)
                _Manager.Invalidate(SPInvalidationSet.INVLD_LAYERS);

            if (withUndo && Manager != null)
                Manager.Owner.UndoManager.CommitTransaction();
            return (ok);
        }

        /// <summary>
        /// Forwards the mask to each layer; the manager's own DataState is not touched here.
        /// </summary>
        public void Invalidate(IInvalidationSet mask)
        {
            foreach (ILayer layer in _Layers)
            {
                layer.Invalidate(mask);
            }
        }

        public ILayerManager Manager
        {
            get { return _Manager; }
            // Package access only
            internal set { _Manager = (BaseLayerManager)value; }
        }

        public void Show()
        {
            foreach (ILayer layer in _Layers)
            {
                layer.Visible = true;
            }
        }

        public void Hide()
        {
            foreach (ILayer layer in _Layers)
            {
                layer.Visible = false;
            }
        }
        #endregion

        #region IUndoDataObject

        public IList Collection
        {
            get { return (null); }
        }

        private const string StrExceptionAssign = "Attempted AssignData from non BaseLayerGroup object";
        /// <summary>
        /// Copies ID, name and sort order, then deep-copies the layer list and points every copy's
        /// Group at this group. The manager is not copied, and assignType is not used.
        /// </summary>
        public void AssignData(Object anObj, AssignDataType assignType)
        {
            BaseLayerGroup fromGroup = anObj as BaseLayerGroup;
            if (fromGroup == null)
                throw (new ArgumentException(StrExceptionAssign));

            _ID = fromGroup.ID;
            _Name = fromGroup.Name;
            _SortOrder = fromGroup.SortOrder;

            AdapaUtils.DeepCopyList(_Layers, fromGroup._Layers);
            foreach (BaseLayer alayer in _Layers)
            {
                alayer.Group = this;
            }
        }

        public object Clone()
        {
            // The copy has no manager, so Link and Unlink do nothing on it until Manager is set.
            BaseLayerGroup aCopy = new BaseLayerGroup();
            aCopy.AssignData(this, AssignDataType.CloneData);
            return (aCopy);
        }

        /// <summary>
        /// Does nothing without a manager. Throws if the group is already listed, so it cannot be
        /// linked twice.
        /// </summary>
        public void Link()
        {
            if (_Manager != null)
            {
                if (_Manager.Groups.Contains(this))
                    throw (new InvalidOperationException("Manager already contains group"));
                _Manager.Groups.Add(this);
                _Manager.Invalidate(SPInvalidationSet.INVLD_LAYERS);
            }
        }

        /// <summary>
        /// Does nothing without a manager. Throws if the group is not listed, which keeps Link and
        /// Unlink strictly paired.
        /// </summary>
        public void Unlink()
        {
            if (_Manager != null)
            {
                if (!_Manager.Groups.Contains(this))
                    throw (new InvalidOperationException("Manager does not contains group"));
                _Manager.Groups.Remove(this);
                _Manager.Invalidate(SPInvalidationSet.INVLD_LAYERS);
            }
        }

        public void MarkEdit()
        {
            // Not relevent as can't edit a group, just create or delete
        }

        /// <summary>
        /// Ignores uType and always marks layer properties invalid; requires a manager.
        /// </summary>
        public void Invalidate(UndoOperation.UndoOperationType uType)
        {
            // Can only ever create or delete so invalidate all
            _Manager.Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
        }

        public int UndoSize()
        {
            // A fixed cost of one, whatever the number of layers.
            return (1);
        }
        #endregion

        #region IXmlSerializable Interface
        // No schema needed
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads in the same order WriteXml writes: ID, Name, Layers, Manager, Sort. The reader
        /// must be an XmlExtendedReader, and 9999 is passed as the default for Sort.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            XmlExtendedReader xser = reader as XmlExtendedReader;

            xser.ReadWrapper();
            _ID = xser.ReadInt("ID");
            // Negative IDs become zero, which makes the group a custom group.
            if (_ID < 0)
                _ID = 0;
            _Name = xser.ReadString("Name");
            xser.ReadList("Layers", _Layers);
            foreach (BaseLayer aLayer in _Layers)
            {
                // Sets the _Group field rather than the Group property, so only the back-link is
                // restored.
                aLayer._Group = this;
            }
            _Manager = (BaseLayerManager)xser.ReadObjectValue("Manager");
            _SortOrder = xser.ReadInt("Sort",9999);
            xser.EndWrapper();
        }

        public void WriteXml(XmlWriter writer)
        {
            // The writer must be an XmlExtendedWriter.
            XmlExtendedWriter xOut = writer as XmlExtendedWriter;

            xOut.WriteWrapper("BaseLayerGroup");
            xOut.WriteValue("ID", _ID);
            xOut.WriteValue("Name", _Name);
            xOut.WriteList("Layers", _Layers);
            // The manager is written as a reference rather than inline, so all groups resolve to
            // the same manager object.
            xOut.WriteObjectRef("Manager", _Manager);
            xOut.WriteValue("Sort", _SortOrder);
            xOut.EndWrapper();
        }
        #endregion
    }
}
