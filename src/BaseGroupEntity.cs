using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Drawing;

using Galmevo.Utils.IO;
using Galmevo.WinForms;

using Galmevo.Utils;
using Galmevo.Utils.UndoManager;

using Galmevo.EVLibrary.Properties;
using System.Collections;

namespace Galmevo.EVLibrary
{
	/// <summary>
	/// An entity that groups other entities and provides commond selection, editing and undo capabilities
	/// </summary>
	[XSerializable]
	public class BaseGroupEntity : BaseEntity
	{
		List<BaseEntity> _SubEntities;
		bool _CompoundGroup;

		/// <summary>
		/// Gets the entities grouped together by this entity
		/// </summary>
		public List<BaseEntity> SubEntities
		{
			get { return _SubEntities; }
		}

		/// <summary>
		/// Specifies whether the group 'owns' its contained entities for delete purposes.
		/// </summary>
		public bool CompoundGroup
		{
			get { return _CompoundGroup; }
			set { _CompoundGroup = value; }
		}

		/// <summary>
		/// Creates a BaseGroupEntity
		/// </summary>
		public BaseGroupEntity()
		{
			_SubEntities = new List<BaseEntity>();
			_CompoundGroup = false;
		}

		/// <summary>
		/// Creates a BaseGroupEntity specifying wether it should be compound
		/// </summary>
		/// <param name="compound">true if this group is a compound group</param>
		public BaseGroupEntity(bool compound)
		{
			_SubEntities = new List<BaseEntity>();
			_CompoundGroup = compound;
		}

		/// <summary>
		/// Adds an entity to the group without modifying its layer or doing anything else with it.
		/// </summary>
		/// <param name="entity">the entity to add</param>
		public void AddEntity(BaseEntity entity)
		{
			_SubEntities.Add(entity);
			entity.Group = this;
		}

		/// <summary>
		/// Adds/stores an entity to the group without modifying its layer (much like AddEntity)
		/// but also adds it to the layer (ie. stores it)
		/// </summary>
		/// <param name="entity">the entity to add/store </param>
		/// <remarks>added to prevent double renders of merged newly blasted holes during xy export</remarks>
		public void StoreEntity(BaseEntity entity)
		{
			_SubEntities.Add(entity);
			entity.Group = this;
			// Owner must be set before this is called, or this throws after the entity is already
			// in the list and has its Group set.
			Owner.AddEntity(entity, false);
		}


		/// <summary>
		/// overload for StoreEntity ability to insert entity at specific index
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="index"></param>
		public void StoreEntity(BaseEntity entity, int index)
		{
			// Insert throws if index is negative or greater than Count; the other AddEntity
			// overload falls back to appending instead.
			_SubEntities.Insert(index, entity);
			entity.Group = this;
			Owner.AddEntity(entity, false);
		}


		/// <summary>
		/// Ungroup the group entity
		/// </summary>
		/// <param name="provideUndo">true if undo operation is to provided</param>
		public void UnGroup(bool provideUndo)
		{
			// Runs only the base delete, so sub entities are never deleted here even for a
			// compound group, unlike Delete below.
			base.Delete(provideUndo, false);
		}

		/// <summary>
		/// Adds an entity to the group without modifying its layer or doing anything else
		/// except insert it in the groups list at the correct index
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="index"></param>
		public void AddEntity(BaseEntity entity, int index)
		{
			// An index equal to Count or out of range appends rather than throwing. Group is not
			// set here, unlike the single-argument overload.
			if (index >= 0 && index < _SubEntities.Count)
				_SubEntities.Insert(index, entity);
			else
				_SubEntities.Add(entity);
		}

		/// <summary>
		/// Removes an entity from the gruop without doing anything to it.
		/// </summary>
		/// <param name="entity">the entity to remove</param>
		/// <remarks>
		/// Does not modify the group owner property or the entities layer membership
		/// Neither does it support undo etc. Use Unlink for these features.
		/// </remarks>
		public void RemoveEntity(BaseEntity entity)
		{
			// Removing an entity that is not in the group does nothing; only the first occurrence
			// is removed.
			_SubEntities.Remove(entity);
		}

		/// <summary>
		/// Invalidates the calculations of any contained entities
		/// </summary>
		public override void InvalidateDisplay()
		{
			// Update sub entities
			foreach (var e in _SubEntities)
				e.InvalidateDisplay();
		}

		/// <summary>
		/// Invalidates the calculations of any contained entities
		/// </summary>
		public override void InvalidateCalculations()
		{
			// Update sub entities
			foreach (var e in _SubEntities)
				e.InvalidateCalculations();
		}

		/// <summary>
		/// Edit this object using an edit dialog
		/// </summary>
		/// <param name="manager">Tool manager to edit with</param>
		/// <returns>true/false</returns>
		public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
		{
			// The group passed in is what the dialog edits, not necessarily this group's own
			// SubEntities.
			return Forms.frmEditGroupDlg.Execute(AppUtils.MainForm, Owner, group);
		}

		/// <summary>
		/// Gets the objects copy text - used in the object list boxes
		/// </summary>
		/// <returns>the string</returns>
		public override string CopyText()
		{
			return this.ToString();
		}

		/// <summary>
		/// Assigns the owner to objects
		/// </summary>
		/// <param name="owner"></param>
		protected override void SetOwners(BaseEntityOwner owner)
		{
			// Only sub entities are assigned here; the group's own owner is handled by the caller.
			foreach (var e in _SubEntities)
				e.Owner = owner;
		}

		/// <summary>
		/// Provides an object clone
		/// </summary>
		/// <returns></returns>
		public override object Clone()
		{
			// The clone's list holds the same sub entity objects as the source, not copies, so
			// both groups share them.
			var blobj = new BaseGroupEntity();
			blobj.AssignData(this);
			return blobj;
		}

		/// <summary>
		/// Assign data helper
		/// </summary>
		/// <param name="anObj"></param>
		/// <param name="assignType"></param>
		public override void AssignData(object anObj, AssignDataType assignType)
		{
			BaseGroupEntity blobj = anObj as BaseGroupEntity;
			if (blobj == null)
				throw new ArgumentException("Attempted AssignData from non BaseGroupEntity object");
			base.AssignData(anObj, assignType);
		   
			// The list is cleared and refilled with the source's references, so later changes to
			// either list do not affect the other, but the entities themselves are shared.
			this._CompoundGroup = blobj._CompoundGroup;
			this._SubEntities.Clear();
			foreach (var e in blobj._SubEntities)
				this._SubEntities.Add(e);
		}

		/// <summary>
		/// Notification that this object is created or inserted or otherwise linked into
		/// the data base.
		/// </summary>
		public override void Link()
		{
			base.Link();
			// Reclaims every sub entity for this group, undoing the null set in Unlink when the
			// group is restored.
			foreach (var e in _SubEntities)
				e.Group = this;
		}

		/// <summary>
		/// Notification that this object is deleted or otherwise unlinked from the
		/// data base.
		/// </summary>
		public override void Unlink()
		{
			base.Unlink();
			// Group is cleared on each member but the members stay in this list, so Link can
			// relink them later.
			foreach (var e in _SubEntities)
				e.Group = null;
		}

		/// <summary>
		/// Handle app notification that something has changed
		/// </summary>
		/// <returns></returns>
		public override void Invalidate(UndoOperation.UndoOperationType uType)
		{
			base.Invalidate(uType);
		}

		/// <summary>
		/// Requests an entity delete its database entities and returns true/false to indicate
		/// if it can be deleted (usually by asking user).
		/// </summary>
		/// <param name="withUndo">true/false undo to be provided</param>
		/// <param name="massive">true/false in the context of a massive delete operation (such as deleting a layer)</param>
		/// <returns></returns>
		public override bool Delete(bool withUndo, bool massive)
		{
			// Children are deleted last to first so that if a child delete removes itself from
			// this list, the indices still left to visit stay valid. A non compound group leaves
			// its members in place.
			if (_CompoundGroup)
				for (int i = _SubEntities.Count - 1; i >= 0; --i)
					_SubEntities[i].Delete(withUndo, massive);
			return base.Delete(withUndo, massive);
		}

		/// <summary>
		/// Translates the entity by the given offset. If grip < 0 then the entire entity
		/// is moved, otherwise only the grip point indicated is translated.
		/// This method does not specify an offset for undo.
		/// </summary>
		/// <param name="offset">the moved distance</param>
		/// <param name="grip">grip to move or all if grip < 0</param>
		public override void Move(T3DVector offset, int grip)
		{
			// Each member is moved whole; the grip argument is ignored because a group has no
			// grips of its own.
			foreach (var e in _SubEntities)
				e.Move(offset, -1);
		}

		/// <summary>
		/// All sub entities are translated, rotated and scaled by the given offset, scale and rotation amount about their local origin.
		/// <seealso cref="BaseEntity.TransformMove"/>
		/// </summary>
		/// <param name="aMoveTrans">Transformation matrix for coord system of collar</param>
		/// <param name="scale">scale factor</param>
		/// <param name="angle">rotation angle</param>
		/// <param name="rotation">rotation matrix</param>
		/// <param name="provUndo">Provide Undo</param>
		public override void TransformMove(T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotation, bool provUndo)
		{
			foreach (var e in _SubEntities)
				e.TransformMove(aMoveTrans, scale, angle, rotation, provUndo);
		}

		/// <summary>
		/// Sets a new data set manager for the entity
		/// </summary>
		/// <param name="newOwner">the new entity owner</param>
		public override void SetNewManager(IEntityOwner newOwner)
		{
			base.SetNewManager(newOwner);
			foreach (var e in _SubEntities)
			{
				// Maps the group's own layer, not the member's, so every member ends up on the
				// same merged layer. If no mapping exists, members keep their current layer. The
				// cast assumes the new owner's layer manager is a BaseLayerManager.
				var layer = (newOwner.LayerManager as BaseLayerManager).MapMergedLayer(_Layer);
				if (layer != null)
					e.SetLayer(layer);
			}
		}

		/// <summary>
		/// Returns an entity view object suitable for rendering the entity in a given
		/// view in a view port
		/// </summary>
		/// <param name="viewer">window control that can be rendered in</param>
		/// <returns>null of viewer is not a supported graphics control</returns>
		public override IViewObject GetViewObject(IDataView viewer)
		{
			if (viewer as EVOpenGLControl != null)
				return new EVBaseGroupViewObj(this, viewer);
			return null;
		}

		/// <summary>
		/// Gets the entity's origin (for entity grouping sake)
		/// </summary>
		/// <returns>the origin</returns>
		public override T3DVector GetOrigin()
		{
			// The first member stands as the group origin; an empty group returns null, so callers
			// must handle that.
			if (_SubEntities.Count > 0)
				return _SubEntities[0].GetOrigin();
			return null;
		}

		/// <summary>
		/// Returns a sequence of grips - usually used to find the closest grip not (this is)
		/// grips
		/// </summary>
		/// <returns>the grips</returns>
		public override IEnumerable<T3DVector> Grips()
		{
			foreach (var e in _SubEntities)
				foreach (var g in e.Grips())
					yield return g;
		}

		/// <summary>
		/// Gets the extent points for the entity
		/// </summary>
		/// <returns>the extent points</returns>
		public override IEnumerable<T3DVector> GetExtentPoints()
		{
			foreach (var e in _SubEntities)
				foreach (var g in e.GetExtentPoints())
					yield return g;
		}

		/// <summary>
		/// Gets the grip with the given index
		/// </summary>
		/// <param name="grip">index of the grip</param>
		/// <returns>the grip</returns>
		public override T3DVector GetGrip(int grip)
		{
			// Always null, matching GripCount of 0, so no index is valid for a group.
			return null; // n/a for group
		}

		/// <summary>
		/// Request to print render the entity
		/// </summary>
		/// <param name="gr"></param>
		/// <param name="rect"></param>
		/// <param name="viewport"></param>
		/// <param name="screenPrint"></param>
		public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint)
		{
			foreach (BaseEntity e in _SubEntities)
				e.PrintRender(gr, rect, viewport, screenPrint);
		}

		/// <summary>
		/// Gets the grip count
		/// </summary>
		/// <returns>the count</returns>
		public override int GripCount()
		{
			return 0; // n/a in group.
		}

		/// <summary>
		/// Return the ID of this object
		/// </summary>
		/// <returns></returns>
		public override string GetID()
		{
			return this.GetType().ToString();
		}

		/// <summary>
		/// Read XML Helper
		/// </summary>
		/// <param name="reader">reader to use</param>
		/// <remarks>
		/// Uses XmlExtendedReader to read the base entity data and then proceeds with its own data. Note that base entites are not linked
		/// to layers by deserialisation - except in the case where the group is NOT a compound group - in which case they will need to
		/// have their layers known.
		/// </remarks>
		public override void ReadXml(XmlReader reader)
		{
			base.ReadXml(reader);
			XmlExtendedReader xmlreader = reader as XmlExtendedReader;
			// ReadWrapper is called after base.ReadXml, mirroring WriteXml, which writes the base
			// data before the BaseGroup wrapper; the read order must match the write order.
			xmlreader.ReadWrapper();

			xmlreader.ReadList("Entities", (IList)_SubEntities);
			// Read after the list to match the write order; a missing value gives false.
			_CompoundGroup = xmlreader.ReadBool("CompoundGroup", false);
			foreach (var e in _SubEntities)
			{
				if (!this._CompoundGroup)
					e.UnlinkLayer();
				e.Group = this;
				e.AfterLoad();
			}

			xmlreader.EndWrapper();
		}

		/// <summary>
		/// Write XML helper
		/// </summary>
		/// <param name="writer">reader to write to</param>
		/// <remarks>
		/// Writes its own data and then proceeds to write the base entity specfic data
		/// </remarks>
		public override void WriteXml(XmlWriter writer)
		{
			base.WriteXml(writer);
			XmlExtendedWriter xmlwriter = writer as XmlExtendedWriter;
			xmlwriter.WriteWrapper("BaseGroup");

			xmlwriter.WriteList("Entities", (IList)_SubEntities);
			xmlwriter.WriteValue("CompoundGroup", _CompoundGroup);
			xmlwriter.EndWrapper();
		}

	}
}
