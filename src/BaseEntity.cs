using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Properties;

namespace Galmevo.EVLibrary
{
	[XSerializable]
	public abstract class BaseEntity : IEntity, IUndoDataObject, IXmlSerializable, ICloneable
	{
		protected BaseLayer _Layer;
		private bool _UnSelectable;
		private bool _Immobile;

		protected bool _CanRotate;
		private BaseEntityOwner _Owner;
		private int _Handle;
		private int _Version;
		private bool _DeletedFlag;
		private bool _MovedFlag;
		private bool _ProcessedFlag;
		private bool _UndoSnapShotFlag;
		private bool _UseOwnStates;
		private int _PolyOrder;
		private BaseReportItem _ReportData;
		private BaseGroupEntity _Group;
		private int _GroupIndex;
		private Color _DrawingColor;
		private int _SubRank;
		protected bool _IsEditableReadOnly;

		/// <summary>
		/// sub rank used for ordering in the explorer
		/// </summary>
		public int SubRank
		{
			get
			{
				return _SubRank;
			}
			set
			{
				_SubRank = value;
			}
		}

        public bool CanRotate => _CanRotate;

        #region IEntity essentials

        public BaseEntity()
        {
            _Layer = null;
            _Owner = null;
            _Immobile = false;
            _CanRotate = false;
            _UnSelectable = false;
            _Handle = 0;
            // Versions start at 1 and MarkEdit raises them by one on each edit.
            _Version = 1;
            _DeletedFlag = false;
            _MovedFlag = false;
            _ReportData = null;
            _Group = null;
            // -1 means no saved group position, so Link appends to the group.
            _GroupIndex = -1;     // Not allocated
            // Alpha 0 marks the colour as unset, so DrawingColor falls back to the layer colour.
            _DrawingColor = Color.Transparent;  // Not allocated
        }

		public virtual void InvalidateDisplay()
		{
			Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
		}

		public virtual void InvalidateCalculations()
		{
			if (Layer != null)
			{
				Layer.UpdatedEntity();
			}
		}

		internal void IncVersion()
		{
			_Version++;
		}

		protected virtual IList GetCollection()
		{
			if (Owner != null)
			{
				if (Owner is BaseEntityOwner)
				{
					return ((BaseEntityOwner)Owner).GetCollection(this);
				}
			}
			return null;
		}

		protected virtual int GetRank()
		{
			// Empty as default.
			return 0;
		}

		public virtual bool PrintFirst()
		{
			return false;
		}

		public virtual void DebugDump()
		{
			// Does nothing by default
		}

		internal string ClassName => GetType().Name;

        protected bool UseOwnStates
		{
			get
			{
				return _UseOwnStates;
			}
			set
			{
				_UseOwnStates = value;
			}
		}

		/// <summary>
		/// Property to determine whether this entity is note entity and hence editable powder factor without validation against max PF
		/// </summary>
		public bool IsEditableReadOnly
		{
			get
			{
				return _IsEditableReadOnly;
			}
		}

        #region Visual

        public Color DrawingColor
		{
			get
			{
				// An alpha of 0 means no colour of its own was set, so the layer colour is used; a
				// colour with alpha 0 can therefore never be drawn as-is while a layer is
				// attached.
				if (_DrawingColor.A == 0 && _Layer != null)
				{
					return _Layer.LayerColor;
				}
				return _DrawingColor;
			}
			set
			{
				_DrawingColor = value;
			}
		}

		#endregion

		#region Condition setting flags

		/// <summary>
		/// entity has been deleted from owner
		/// </summary>
		public bool DeletedFlag
		{
			get
			{
				return _DeletedFlag;
			}
			set
			{
				_DeletedFlag = value;
			}
		}

		/// <summary>
		/// entity has been moved recently
		/// </summary>
		public bool MovedFlag
		{
			get
			{
				return _MovedFlag;
			}
			set
			{
				_MovedFlag = value;
			}
		}

		/// <summary>
		/// entity has been processed recently
		/// </summary>
		public bool ProcessedFlag
		{
			get
			{
				return _ProcessedFlag;
			}
			set
			{
				_ProcessedFlag = value;
			}
		}

		/// <summary>
		/// entity has been undo snapshot recently
		/// </summary>
		public bool UndoSnapShotFlag
		{
			get
			{
				return _UndoSnapShotFlag;
			}
			set
			{
				_UndoSnapShotFlag = value;
			}
		}

		/// <summary>
		/// order index to be used in the entity drawing order
		/// </summary>
		public int PolyOrder
		{
			get
			{
				return _PolyOrder;
			}
			set
			{
				_PolyOrder = value;
			}
		}

		#endregion

		public virtual bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
		{
			return true;
		}

		#endregion




		/// <summary>
		/// Requires a layer; unlike LinkLayer there is no null check and no layer invalidation.
		/// </summary>
		public void AddToLayer()
		{
			if (!_Layer.Entities.Contains(this))
			{
				_Layer.Entities.Add(this);
			}
		}

		public Color GetColor(bool blackAndWhite, bool useLayer)
		{
			if (blackAndWhite)
			{
				return Color.Black;
			}
			else if (useLayer)
			{
				// Requires a layer when useLayer is true, and returns the layer colour even if the
				// entity has its own.
				return _Layer.LayerColor;
			}
			else
			{
				return DrawingColor;
			}
		}

		/// <summary>
		/// Group property
		/// </summary>
		public BaseGroupEntity Group
		{
			get
			{
				return _Group;
			}
			set
			{
				_Group = value;
			}
		}

		/// <summary>
		/// Check to see whether this entity can be part of a group entity
		/// </summary>
		/// <returns></returns>
		public virtual bool CanGroup()
		{
			return true;
		}

		/// <summary>
		/// link to a layer if it does not already reside there
		/// </summary>
		private void LinkLayer()
		{
			if (_Layer != null)
			{
				if (_Layer.Entities.Contains(this) == false)
				{
					_Layer.Entities.Add(this);
					_Layer.Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}

		/// <summary>
		///  unlink from layer
		/// </summary>
		public void UnlinkLayer()
		{
			if (_Layer != null)
			{
				if (_Layer.Entities.Contains(this))
				{
					_Layer.Entities.Remove(this);
					_Layer.Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}

		/// <summary>
		/// Do object specific copy text for clipboard
		/// </summary>
		/// <returns></returns>
		public virtual string CopyText()
		{
			return ToString();
		}

		/// <summary>
		/// Allow objects to override whether copy is possible or not
		/// </summary>
		/// <returns></returns>
		public virtual bool CanCopy()
		{
			return true;
		}

		/// <summary>
		/// return whether this entity is visible
		/// </summary>
		/// <returns></returns>
		public virtual bool IsVisible()
		{
			// Requires a layer.
			return Layer.Visible;
		}

		/// <summary>
		/// write the design to the DXF format stream as the first time in the DXF export, return false if fail
		/// </summary>
		/// <param name="sb">the output stream</param>
		/// <param name="bestColor">the best DXF colour to be used</param>
		/// <returns>false if failed</returns>
		public virtual bool WriteDXF(System.Text.StringBuilder sb, int bestColor)
		{
			return false;
		}

		/// <summary>
		/// property of report data, create if needed
		/// </summary>
		public BaseReportItem ReportData
		{
			get
			{
				// Built lazily; stays null for types whose MakeReportItem creates nothing.
				if (_ReportData == null)
				{
					MakeReportItem();
				}
				return _ReportData;
			}
			set
			{
				_ReportData = value;
			}
		}

		/// <summary>
		/// virtual to make report item
		/// </summary>
		protected virtual void MakeReportItem()
		{
			// Default no report data created
		}

		/// <summary>
		/// virtual set report owner
		/// </summary>
		/// <param name="owner"></param>
		protected virtual void SetOwners(BaseEntityOwner owner)
		{
			// Default does nothing, overridden on other objects
		}

		/// <summary>
		/// returns the collection property
		/// </summary>
		public IList Collection
		{
			get
			{
				return GetCollection();
			}
		}

		#region "Data Assignment Methods"

		/// <summary>
		/// will assign the contents of the object to the object referenced
		/// </summary>
		/// <param name="anObj">object to copy to</param>
		public virtual void AssignData(object anObj, AssignDataType assignType)
		{
			// Only BaseEntity sources are accepted; anything else throws. Report data, flags and
			// the rotate setting are not copied.
			if (anObj as BaseEntity == null)
			{
				throw new ArgumentException("Attempted AssignData from non BaseEntity object");
			}
			BaseEntity theEntity = ((BaseEntity)anObj);
			_Layer = theEntity._Layer;
			_UnSelectable = theEntity._UnSelectable;
			_Immobile = theEntity._Immobile;
			_Handle = theEntity._Handle;
			_Version = theEntity._Version;
			_UseOwnStates = theEntity.UseOwnStates;
			_Group = theEntity._Group;
			_GroupIndex = theEntity._GroupIndex;
			_DrawingColor = theEntity._DrawingColor;
		}

		public void AssignData(object anObj)
		{
			AssignData(anObj, AssignDataType.Undo);
		}

		public virtual object Clone()
		{
			throw new InvalidOperationException("Invalid call to BaseEntity.Clone()");
		}

		#endregion

		/// <summary>
		/// Takes the entity and places it into the drawn list
		/// </summary>
		public virtual void Link()
		{
			// Outside a compound group the entity lives directly in the layer list; inside a
			// non-compound group it is not linked to the layer or the group.
			if (_Group == null || _Group.CompoundGroup)
			{
				LinkLayer();
			}

			// Link into group
			if (_Group != null && _Group.CompoundGroup)
			{
				// A negative index, the constructor's "not allocated" value, appends to the group;
				// otherwise the position saved by Unlink is restored.
				if (_GroupIndex < 0)
				{
					_Group.AddEntity(this);
				}
				else
				{
					_Group.AddEntity(this, _GroupIndex);
				}
			}
		}

		/// <summary>
		/// Takes the entity and places it into the non-drawn list
		/// </summary>
		public virtual void Unlink()
		{
			if (_Group == null || _Group.CompoundGroup)
			{
				UnlinkLayer();
			}

			if (_Group != null && _Group.CompoundGroup)
			{
				// The position is recorded before removal so a later Link puts the entity back at
				// the same place in the group.
				_GroupIndex = _Group.SubEntities.IndexOf(this);
				_Group.RemoveEntity(this);
			}
		}

		/// <summary>
		/// Marks the current entity as edited
		/// </summary>
		public virtual void MarkEdit()
		{
			IncVersion();
		}

		/// <summary>
		/// Performs whole entity invalidation. This gets done after a load etc., which should force a redraw of the object
		/// </summary>
		/// <param name="uType">type of undo/redo operation</param>
		public virtual void Invalidate(UndoOperation.UndoOperationType uType)
		{
			// Undoing a delete or add reverses the change, so a restored entity comes back
			// selected and a removed one is deselected.
			if (uType == UndoOperation.UndoOperationType.Delete)
			{
				Selected = true;
			}
			else if (uType == UndoOperation.UndoOperationType.Add)
			{
				Selected = false;
			}
			Invalidate(SPInvalidationSet.INVLD_ADDDELETE);
			InvalidateDisplay();
			InvalidateCalculations();
		}

		/// <summary>
		/// return the size of the entity in units (bytes can also be used)
		/// </summary>
		/// <returns></returns>
		public virtual int UndoSize()
		{
			return 1;
		}

		/// <summary>
		/// pointer to the owner object
		/// </summary>
		/// <value></value>
		/// <returns></returns>
		public IEntityOwner Owner
		{
			get
			{
				return _Owner;
			}
			set
			{
				// Throws InvalidCastException for an owner that is not a BaseEntityOwner, and a
				// null owner throws when a handle is needed.
				_Owner = (BaseEntityOwner)value;
				// A handle of 0 means none assigned yet; an existing handle is kept, so re-owning
				// never renumbers an entity.
				if (_Handle == 0)
				{
					_Handle = _Owner.GetNextHandle();
				}
				SetOwners(_Owner);
			}
		}

		/// <summary>
		/// return the rank for drawing order
		/// </summary>
		/// <value></value>
		/// <returns></returns>
		public int Rank
		{
			get
			{
				return GetRank();
			}
		}

		/// <summary>
		/// deletes the current entity
		/// </summary>
		/// <param name="withUndo">whether to delete with undo or without</param>
		/// <param name="massive">whether this is a massive delete.</param>
		/// <returns></returns>
		public virtual bool Delete(bool withUndo, bool massive)
		{
			// The undo mark is taken before Unlink and removal so the snapshot still holds the
			// group index and layer links.
			if (withUndo && Owner != null)
			{
				Owner.UndoManager.MarkForDeleteUndo(this);
			}
			Unlink();
			if (Owner != null)
			{
				Owner.RemoveEntity(this, massive);
			}
			InvalidateDisplay();
			InvalidateCalculations();
			
			DeletedFlag = true;
			// Reports whether an owner took part; without one the entity is only unlinked and
			// flagged.
			return (Owner != null);
		}

		/// <summary>
		/// moves the current entity by the given offset
		/// </summary>
		/// <param name="offset">the offset to be moved by</param>
		public virtual void Move(T3DVector offset, int grip)
		{
			StartMove(); // notify of pre-move
		}

		/// <summary>
		/// rotates the current entity on a specific axis
		/// </summary>
		/// <param name="angleRotate">angle to be rotated by</param>
		/// <param name="normal">axis normal to rotate</param>
		/// <param name="trans">affine transform to be applied</param>
		public virtual void Rotate(double angleRotate, T3DVector normal, T3DTransform trans)
		{
			// Non-rotatable entities return before StartMove, so no undo snapshot is recorded for
			// them.
			if (_CanRotate == false)
			{
				return;
			}
			StartMove(); // notify of pre-move
		}

		/// <summary>
		/// starts a move operation on the current entity
		/// </summary>
		public virtual void StartMove()
		{
			if (_Owner != null)
			{
				// mark for delete and recreate undo
				_Owner.UndoManager.MarkForEditUndo(this);
			}
		}

		/// <summary>
		/// ends a move operation on the current entity
		/// </summary>
		public virtual void AfterMove()
		{
			MovedFlag = true;
			Invalidate(UndoOperation.UndoOperationType.Edit);
		}

		/// <summary>
		/// used after a load to check an assign data from one object to another or fix any implicit references
		/// </summary>
		/// <remarks></remarks>
		public virtual void AfterLoad()
		{
		}

		#region Transform Methods
		/// <summary>
		/// Transforms the entity
		/// </summary>
		/// <param name="aMoveTrans">the movement part of the affine transform</param>
		/// <param name="scale">the amount to scale deltax,deltay,deltaz by if any</param>
		/// <param name="angle">the amount to rotate deltax,deltay,deltaz by if any</param>
		/// <param name="rotation">the rotation part of the affinetrans</param>
		/// <param name="provUndo">whether to provide an undo for the transform or not</param>
		public virtual void TransformMove(T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotation, bool provUndo)
		{
			// Needs an owner when provUndo is true; Owner is not null-checked here.
			if (provUndo)
			{
				Owner.UndoManager.MarkForEditUndo(this);
			}
		}
		#endregion
		#region Invalidation Methods

		/// <summary>
		/// method to pass an invalidation set to the parent layer
		/// </summary>
		/// <param name="mask">invalidation set to pass up</param>
		/// <remarks></remarks>
		public void Invalidate(IInvalidationSet mask)
		{
			if (_Layer != null)
			{
				_Layer.Invalidate(mask);
			}
		}

		/// <summary>
		/// converts the layer data after a new manager has been set
		/// </summary>
		/// <param name="newOwner">the new owner holding the layer manager</param>
		/// <remarks></remarks>
		public virtual void SetNewManager(IEntityOwner newOwner)
		{
			// The new owner's layer manager must be a BaseLayerManager; a null mapping keeps the
			// current layer.
			ILayer newLayer = (newOwner.LayerManager as BaseLayerManager).MapMergedLayer(_Layer);
			if (newLayer != null)
			{
				Layer = newLayer;
			}
		}

		#endregion

		#region Properties

		public ILayer Layer
		{
			get
			{
				return _Layer;
			}
			set
			{
				// Reference comparison, so assigning the same layer does nothing and no
				// invalidation is raised.
				if ((object)_Layer != (object)value)
				{
					if (_Layer != null && value != null)
					{
						// The old layer is invalidated only when moving between two layers;
						// clearing the layer relies on UnlinkLayer's own invalidation.
						_Layer.Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
					}
					if (_Layer != null)
					{
						UnlinkLayer();
					}
					// A layer that is not a BaseLayer becomes null here.
					_Layer = value as BaseLayer;
					// Without an owner the layer is only recorded, not joined; Link or AddToLayer
					// joins it later.
					if (_Owner != null)
					{
						LinkLayer();
					}
					if (_Layer != null)
					{
						_Layer.Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
					}
				}
			}
		}

		/// <summary>
		/// Property to set or retrieve the entity's selected state
		/// </summary>
		/// <value></value>
		/// <returns></returns>
		public bool Selected
		{
			get
			{
				if (Owner != null)
				{
					return Owner.IsSelected(this);
				}
				else
				{
					return false;
				}
			}
			set
			{
				if (value)
				{
					if (Owner != null)
					{
						Owner.Select(this, false, null);
					}
				}
				else
				{
					if (Owner != null)
					{
						Owner.Deselect(this, null);
					}
				}
			}
		}

		/// <summary>
		/// Property to set or retrieve the entity's immobile state
		/// </summary>
		/// <value></value>
		/// <returns></returns>
		public bool Immobile
		{
			get
			{
				// Unless the entity keeps its own states, locking follows the layer and the setter
				// below is ignored.
				if (!_UseOwnStates && Layer != null)
				{
					return Layer.Locked;
				}
				else
				{
					return _Immobile;
				}
			}
			set
			{
				// Writes are dropped when UseOwnStates is false, so set UseOwnStates first.
				if (_UseOwnStates)
				{
					if (_Immobile != value)
					{
						_Immobile = value;
						if (_Layer != null)
						{
							_Layer.Invalidate(SPInvalidationSet.INVLD_SELECTION);
						}
					}
				}
			}
		}


		public bool UnSelectable
		{
			get
			{
				// Unless the entity keeps its own states, a frozen layer makes it unselectable and
				// the setter is ignored.
				if (!_UseOwnStates && Layer != null)
				{
					return Layer.Frozen;
				}
				else
				{
					return _UnSelectable;
				}
			}
			set
			{
				if (_UseOwnStates)
				{
					if (_UnSelectable != value)
					{
						_UnSelectable = value;
						if (_UnSelectable)
						{
							// An entity that becomes unselectable is dropped from the current
							// selection at once.
							Selected = false;
						}
						if (_Layer != null)
						{
							_Layer.Invalidate(SPInvalidationSet.INVLD_SELECTION);
						}
					}
				}
			}
		}

		public int Handle
		{
			get
			{
				return _Handle;
			}
			set
			{
				_Handle = value;
			}
		}

		/// <summary>
		/// gets the current version of the entity
		/// </summary>
		/// <value></value>
		/// <returns></returns>
		public int Version
		{
			get
			{
				return _Version;
			}
		}
		#endregion
		#region Test Methods
		/// <summary>
		/// Compares and returns whether the entity is of the same type and layer as the current entity
		/// </summary>
		/// <param name="testEntity">the entity to test against</param>
		/// <remarks></remarks>
		public virtual bool IsLike(IEntity testEntity)
		{
			// Test class of self and target
			if (GetType() != testEntity.GetType())
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Compares and returns whether the entity is of the same type, layer, colour as the current entity
		/// </summary>
		/// <param name="testEntity">the entity to test against</param>
		/// <remarks></remarks>
		public virtual bool IsExact(IEntity testEntity)
		{
			// Test class
			if (!IsLike(testEntity))
			{
				return false;
			}
			// test layer
			if (Layer != testEntity.Layer)
			{
				return false;
			}
			return true;
		}
		#endregion
		#region Draw Methods
		/// <summary>
		/// Returns the entity's view object for a given viewer
		/// </summary>
		/// <param name="viewer">the viewer to relate to</param>
		/// <remarks></remarks>
		public virtual IViewObject GetViewObject(IDataView viewer)
		{
			return null;
		}
		#endregion

		#region Size and Position Methods
		/// <summary>
		/// retrieves the extents or bounding box of the entity
		/// </summary>
		/// <returns>the bounding rectangle prism of the entity</returns>
		/// <remarks>this is a virtual method requiring overriding in inherited entities</remarks>
		public virtual void GetExtents(T3DRectPrism rect)
		{
			rect.Include(GetExtentPoints());
		}

		/// <summary>
		/// retrieves the points making up the extents of the entity
		/// </summary>
		/// <returns></returns>
		public abstract IEnumerable<T3DVector> GetExtentPoints();

		/// <summary>
		/// retrieves the grip at a particular point for pick test & move purposes
		/// </summary>
		/// <param name="grip">the grip number to retrieve</param>
		/// <returns>the point of the grip on the entity</returns>
		/// <remarks>this is a virtual method requiring overriding in inherited entities</remarks>
		public virtual T3DVector GetGrip(int grip)
		{
			return null;
		}

		/// <summary>
		/// retrieves the centre of the entity - for the purposes of a centre snap
		/// </summary>
		/// <value></value>
		/// <returns>the point of the entity centre</returns>
		/// <remarks>this is a virtual method requiring overriding in inherited entities</remarks>
		public virtual T3DVector GetCentre()
		{
			return null;
		}

		/// <summary>
		/// retrieves the origin of the entity - ie the point on the entity it should 'grab from' when moving
		/// </summary>
		/// <value></value>
		/// <returns></returns>
		/// <remarks></remarks>
		public abstract T3DVector GetOrigin();

		/// <summary>
		/// gets a enumler iterator for the grips for optimal painting performance
		/// </summary>
		/// <returns></returns>
		public abstract IEnumerable<T3DVector> Grips();
		#endregion

		#region Print Methods

		/// <summary>
		/// writes the current entity to paper when printing
		/// </summary>
		/// <param name="gr">the drawing surface</param>
		/// <param name="viewport">contains the units to page ratio values</param>
		/// <remarks>this is a virtual method requiring overriding in inherited entities</remarks>
		public virtual void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint)
		{
			throw new NotImplementedException();
		}

		public virtual int GripCount()
		{
			return 0;
		}

		/// <summary>
		/// returns a short description of entity - for the status bar
		/// </summary>
		/// <value></value>
		/// <returns></returns>
		/// <remarks>this is a virtual method requiring overriding in inherited entities</remarks>
		public virtual string GetStatusString()
		{
			return (GetType().Name);
		}

		/// <summary>
		/// adds any relevant information about the entity to the information list - for the status bar
		/// </summary>
		/// <param name="info">the list to add information to</param>
		/// <remarks></remarks>
		public virtual void AddInformation(List<string> info, int grip)
		{
			// Requires a layer.
			info.Add(string.Format(strResources.stLayerInfo, _Layer.Name));
			if (_Layer._Group != null)
			{
				info.Add(string.Format(strResources.stLayerGroupInfo, _Layer._Group.Name));
			}
		}
		#endregion
		public void SetLayer(BaseLayer value)
		{
			_Layer = value;
		}

		public virtual bool Verify(List<string> messages)
		{
			bool ok = true;
			if (_Owner == null)
			{
				messages.Add(string.Format("Invalid owner reference (null) in entity {0}", GetID()));
				ok = false;
			}
			if (_Layer == null)
			{
				messages.Add(string.Format("Invalid layer reference (null) in entity {0}", GetID()));
				ok = false;
			}
			else if (_Layer.Manager != null)
			{
				// The owner check runs only when the layer has a manager; a layer without one
				// passes this part.
				if (_Layer.Manager.Owner != _Owner)
				{
					messages.Add(string.Format("Mismatch of owner for entity and layer in {0}", GetID()));
					ok = false;
				}
				else if (!_Layer.Manager.LayerValid(_Layer))
				{
					messages.Add(string.Format("Layer is not present in layer manager name {0} {1}", _Layer.Name ?? "", _Layer.ID));
					ok = false;
				}
			}
			// Reports problems by appending to messages and returns false if any check failed; all
			// checks run rather than stopping at the first.
			if (GetCollection() == null)
			{
				messages.Add(string.Format("Parent collection is null {0}", GetID()));
				ok = false;
			}
			return ok;
		}

		public virtual string GetID()
		{
			return GetType().ToString();
		}

		public virtual void BeforePaste()
		{
			// Clearing the handle here makes AfterPaste draw a fresh one from the owner, so a
			// pasted copy never shares the source's handle.
			_Handle = 0;
		}

		public virtual void AfterPaste()
		{
			// Stays 0 if there is no owner at paste time.
			if (_Handle == 0 && _Owner != null)
			{
				_Handle = _Owner.GetNextHandle();
			}
		}

		#region IXmlSerializable
		public XmlSchema GetSchema()
		{
			return null;
		}

		public virtual void ReadXml(XmlReader reader)
		{
			// The reader must be an XmlExtendedReader; a plain XmlReader leaves extReader null and
			// the next call throws.
			XmlExtendedReader extReader = reader as XmlExtendedReader;
			extReader.ReadWrapper();
			// Assigns the field directly, bypassing the Owner setter, so no new handle is drawn
			// and SetOwners is not called; the stored Handle is read a few lines below.
			_Owner = (BaseEntityOwner)extReader.ReadObjectValue("Owner");
			// Goes through the Layer setter rather than the field, so the entity unlinks from any
			// previous layer and, since _Owner was read just above, links into the new layer's
			// entity list; reading Owner after Layer would skip that link.
			Layer = (BaseLayer)extReader.ReadObjectValue("Layer");
			_Immobile = extReader.ReadBool("Immobile");
			_UnSelectable = extReader.ReadBool("NoSelect");
			_Handle = extReader.ReadInt("Handle");
			_Version = extReader.ReadInt("Version");
			// Defaults to false when absent, so such a file makes Immobile and UnSelectable follow
			// the layer's Locked and Frozen states.
			this._UseOwnStates = extReader.ReadBool("OwnStates", false);
			// A missing "Color" value falls back to transparent, which keeps the "not allocated"
			// meaning set by the constructor.
			int color = extReader.ReadInt("Color", Color.Transparent.ToArgb());
			_DrawingColor = Color.FromArgb(color);
			byte aV = extReader.ReadByte("ColorA", 0);
			// The alpha is restored separately from "ColorA", which defaults to 0 when absent, so
			// a file without it loads a fully transparent colour that DrawingColor then replaces
			// with the layer colour.
			_DrawingColor = Color.FromArgb(aV, _DrawingColor);
			extReader.EndWrapper();
		}

		public virtual void WriteXml(XmlWriter writer)
		{
			// The writer must be an XmlExtendedWriter; any other writer leaves extWriter null and
			// the next call throws.
			XmlExtendedWriter extWriter = writer as XmlExtendedWriter;
			extWriter.WriteWrapper("BaseEntity");
			extWriter.WriteObjectRef("Owner", _Owner);
			extWriter.WriteObjectRef("Layer", _Layer);
			extWriter.WriteValue("Immobile", _Immobile);
			extWriter.WriteValue("NoSelect", _UnSelectable);
			extWriter.WriteValue("Handle", _Handle);
			extWriter.WriteValue("Version", _Version);
			extWriter.WriteValue("OwnStates", _UseOwnStates);
			// The full ARGB value is written and the alpha again as "ColorA"; ReadXml applies
			// "ColorA" last, so the two must stay consistent.
			extWriter.WriteValue("Color", _DrawingColor.ToArgb());
			extWriter.WriteValue("ColorA", _DrawingColor.A);
			extWriter.EndWrapper();
		}
		#endregion
	}

	public class NotifyOwnerRefreshed : NotificationMessage
	{
		public IEntityOwner Owner;

		public NotifyOwnerRefreshed(IEntityOwner owner)
		{
			Owner = owner;
		}
	}
}
