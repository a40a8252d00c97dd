/*
 * Keeps a set of entities together with their layers, undo history, selection, and the views and
 * calculations that show or derive data from them. Entities come in through AddEntity, paste or
 * merge, and leave through RemoveEntity or the delete routines. Most user edits are wrapped in an
 * undo transaction that is begun and then committed on the undo manager. The selection is held
 * twice: an unordered hash set used for membership and counts, and a list that follows pick order
 * until that order can't be kept or the selection grows too large, at which point the list becomes
 * null. RefreshViews pushes the layer manager's data state through the calculations, then the
 * views, then the layer manager. The clipboard and XML routines write and read the layers before
 * the entity list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using DevExpress.XtraEditors;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Properties;

namespace Galmevo.EVLibrary
{
	[XSerializable()]
	public partial class BaseEntityOwner : IEntityOwner, IUndoOwnerState, System.Xml.Serialization.IXmlSerializable, INotifyObserver
	{   
		/// <summary>
		/// Upper bound for keeping pick order. Past it the ordered list is set to null and
		/// Selected() falls back to hash-set order. DeleteRange also uses it as the threshold for a
		/// massive delete: 1001 entities is massive, 1000 is not.
		/// </summary>
		public const int MAX_ORDERED_SELECTION = 1000;

		private BaseLayerManager _LayerManager;
		private UndoManager _UndoManager;
		private List<IDataView> _AttachedViews;
		private List<ICalculation> _AttachedCalcs;
		private bool _IsDirty;
		/// <summary>
		/// The last handle issued. It is saved as NextHandle by WriteXml and restored by ReadXml,
		/// so handles carry on after a reload.
		/// </summary>
		private int _NextHandle;
		/// <summary>
		/// The unordered selection. IsSelected, SelectionCount and MoveToSelected's range check
		/// read from it, and so does Selected() when the ordered list is null.
		/// </summary>
		private C5.HashSet<BaseEntity> _SelectedEntities;
		/// <summary>
		/// The selection in pick order, or null when the order is not known. Null tells Selected(),
		/// CopyToClipboard and MoveToSelected to walk _SelectedEntities instead.
		/// </summary>
		private List<BaseEntity> _OrderedSelectedEntities;
		/// <summary>
		/// True only while a RefreshViews(true) call is running. That method's finally block resets
		/// it.
		/// </summary>
		private bool _InUndo;

		/// <summary>
		/// Every owned entity. GetCollection and SurveyEntities hand out this same instance, and
		/// ReadXml fills it in place.
		/// </summary>
		private HashSetCollection _Entities = new HashSetCollection();
		protected internal Galmevo.EVLibrary.Classes.EVSpatialTransform _SpatialTransform = new Galmevo.EVLibrary.Classes.EVSpatialTransform();	//!Dont XML-Serialize this

		#region LAYERS

		// whether it is safe to delete entities or truncating in undo
        public bool InUndo
        {
            // Reflects _InUndo, which is set only for the duration of RefreshViews.
            get
            {
                return _InUndo;
            }
        }

		/// <summary>
		/// Goes through the virtual GetReadonly so subclasses can override it. The base class
		/// returns false.
		/// </summary>
		public bool Readonly
		{
			get
			{
				return GetReadonly();
			}
		}

		protected virtual bool GetReadonly()
		{
			return false;
		}

		#endregion

		#region IEntityOwner Members

		/// <summary>
		/// The layer and undo managers get this owner as their back-reference. Next the default
		/// layers are created, and then the owner registers as an observer so Notification receives
		/// preference updates. The ordered selection starts as null, and AddToOrderedSelection
		/// creates it when the first entity is selected.
		/// </summary>
		public BaseEntityOwner()
		{
            _LayerManager = new BaseLayerManager(this);
			_UndoManager = new UndoManager(this);
			_AttachedCalcs = new List<ICalculation>();
			_AttachedViews = new List<IDataView>();
			_SelectedEntities = new C5.HashSet<BaseEntity>();
            _OrderedSelectedEntities = null;
            _NextHandle = 0;
			_IsDirty = false;
            // MakeDefaultLayers is virtual and is called from this constructor, so an override
            // runs before the body of any subclass constructor.
            MakeDefaultLayers();
            NotificationMgr.RegisterObserver(this);
		}

        /// <summary>
        /// Yields the attached views one at a time instead of exposing the list. If AttachView or
        /// ReleaseView changes the list during enumeration, List&lt;T&gt; throws.
        /// </summary>
        public IEnumerable<IDataView> Views()
        {
            foreach (var view in _AttachedViews)
                yield return view;
        }

        #region LAYERS

        /// <summary>
        /// Makes sure the survey group and survey layer exist. ReadXml calls this again after
        /// loading a layer manager that may already hold them.
        /// </summary>
        protected virtual void MakeDefaultLayers()
        {
            _LayerManager.EnsureGroupExists(SPLayerDefs.SURVEY_GROUP, strResources.stSurveyGroupName, SPLayerDefs.SURVEY_GROUP_ORDER);
            _LayerManager.EnsureLayerExists(SPLayerDefs.SURVEY_GROUP, SPLayerDefs.SURVEY_LAYER, strResources.stSurveyLayerName);
        }

        #endregion

        #region HISTROY

        /// <summary>
        /// Increments before returning. Starting from 0, the first call returns 1 and the next
        /// returns 2.
        /// </summary>
        internal int GetNextHandle()
		{
			_NextHandle++;
			return _NextHandle;
		}

		#endregion

		#region PLUGIN SUPPORT
		/// <summary>
		/// Used as the assembly filter that Paste hands to the XML reader through
		/// AddDefaultClasses. The base class accepts every assembly.
		/// </summary>
		public virtual bool CheckAssemblyForLoad(Assembly asm)
		{
			return true;
		}

		#endregion

		#region BASIC OPERATIONS

		/// <summary>
		/// Throws ArgumentNullException for a null entity or an entity with no layer, before any
		/// state changes. The owner back-reference is set before the entity is added to _Entities
		/// and its layer, and calculations and display are invalidated afterwards.
		/// </summary>
		public virtual void AddEntity(BaseEntity entity, bool silent = false)
		{
			if (entity == null)
				throw new ArgumentNullException("entity");

            if (entity.Layer == null)
                throw new ArgumentNullException("Added entity has null layer");

			entity.Owner = this;
			_Entities.Add(entity);
            entity.AddToLayer();

            // Selection happens through the entity's own Selected property. As a result, paste,
            // merge, group and ungroup leave every entity they add through AddEntity selected.
            entity.Selected = true;

			entity.InvalidateCalculations();
			entity.InvalidateDisplay();

			// With silent true no add/delete notification is posted. Every caller in this class
			// passes false or uses the default.
			if (silent == false)
				NotificationMgr.PostNotification(new NotificationAddDeleteEntity(entity));
		}

		/// <summary>
		/// Always removes the entity from _Entities. Only when massive is false does it also drop
		/// the entity from both selection structures, and it posts a notification only if the
		/// entity was actually selected.
		/// </summary>
		public virtual void RemoveEntity(BaseEntity entity, bool massive)
		{
			_Entities.Remove(entity);
			if (massive == false)
			{
				if (_OrderedSelectedEntities != null)
					_OrderedSelectedEntities.Remove(entity);
				if (_SelectedEntities.Remove(entity))
					NotificationMgr.PostNotification(new NotificationAddDeleteEntity(entity));
			}
		}

		//!Force disposal of all entities when owner is destroyed
		public virtual void ForceDispose()
		{
			// Disposes the entities that implement IDisposable. It does not remove them from
			// _Entities.
			foreach (BaseEntity entity in Entities())
			{
				if (entity is IDisposable)
					(entity as IDisposable).Dispose();
			}
		}

		#endregion

		#region PROPERTIES

		/// <summary>
		/// Goes through the virtual GetCount, which returns _Entities.Count by default.
		/// </summary>
		public int Count
		{
			get
			{
				return GetCount();
			}
		}

        #region UNDO

		public IUndoManager UndoManager
		{
			get
			{
				return _UndoManager;
			}
		}

		#endregion

		#region LAYERS

		public ILayerManager LayerManager
		{	
			get
			{
				return _LayerManager;
			}
		}

		#endregion

		/// <summary>
		/// Besides direct sets, UpdateUndoState sets this to true on commit, and SetSystemState
		/// restores it from an undo snapshot.
		/// </summary>
		public bool IsDirty  
		{
			get
			{
				return _IsDirty;
			}
			set
			{
				_IsDirty = value;
			}
		}

		public void SetModified()
		{
			IsDirty = true;
		}
		#endregion

		/// <summary>
		/// Only forwards the mask to the layer manager. RefreshViews later reads the layer
		/// manager's DataState.
		/// </summary>
		public void Invalidate(IInvalidationSet mask)
		{
			_LayerManager.Invalidate(mask);
		}

		/// <summary>
		/// Order of work: update the layer statuses, let each calculation update and collect info
		/// errors, update every view's data, then redraw every view. After that come the layer
		/// manager refresh, an owner-refreshed notification, and, with a debugger attached, an
		/// integrity check. Collected errors are posted last. All calculations finish before any
		/// view's Update is called.
		/// </summary>
		public virtual void RefreshViews(bool inUndo = false)
		{
			// Held for the whole refresh. The finally block clears it even when a calculation,
			// view or integrity check throws.
			_InUndo = inUndo;

			try
			{
				// Update the layer statuses
				_LayerManager.Update();

				// Update the caculations
				List<string> infoErrors = new List<string>();
				foreach (ICalculation calc in _AttachedCalcs)
				{
					calc.Update(_LayerManager.DataState, infoErrors);
				}

				// Update the views data
				foreach (IDataView dataView in _AttachedViews)
				{
					dataView.Update(_LayerManager.DataState);
				}

				// Refresh the visual side of the views
				foreach (IDataView dataView in _AttachedViews)
				{
					dataView.RefreshView();
				}

				// Update the layer manager, which updates the view of the layers
				_LayerManager.Refresh();
				
                NotificationMgr.SendNotification(new NotifyOwnerRefreshed(this)); 

				// VerifyIntegrity throws as soon as Verify returns any message. With a debugger
				// attached, a bad state therefore stops the refresh before the info errors are
				// posted.
				if (Debugger.IsAttached)
					VerifyIntegrity();
				
				// Errors are posted only after every view has been refreshed, one notification per
				// message.
				if (infoErrors.Count > 0)
				{
					foreach (string stMessage in infoErrors)
					{
						NotificationMgr.PostNotification(new NotificationInformError(stMessage));
					}
				}
			}
			finally
			{
				_InUndo = false;
			}
		}

		#region VIEWS

		/// <summary>
		/// A view that is already attached is ignored, so DataOwner is set only on the first
		/// attach. ReleaseView does not clear DataOwner; ReleaseAll does.
		/// </summary>
		public virtual void AttachView(IDataView view)
		{
			if (!_AttachedViews.Contains(view))
			{
				_AttachedViews.Add(view);
				view.DataOwner = this;
			}
		}

		public virtual void ReleaseView(IDataView view)
		{
			_AttachedViews.Remove(view);
		}

        #endregion


        #region CALCULATIONS

		/// <summary>
		/// Same pattern as views: duplicates are ignored and the Owner back-reference is set once.
		/// ReleaseCalculation leaves Owner as it is.
		/// </summary>
		public virtual void AttachCalculation(ICalculation calculation)
		{
			if (!_AttachedCalcs.Contains(calculation))
			{
				_AttachedCalcs.Add(calculation);
				calculation.Owner = this;
			}
		}

		public virtual void ReleaseCalculation(ICalculation calculation)
		{
			_AttachedCalcs.Remove(calculation);
		}

        #endregion

        #region SELECTION

        /// <summary>
        /// A null entity returns false without touching the set.
        /// </summary>
        public virtual bool IsSelected(BaseEntity entity)
		{
			return (entity != null && _SelectedEntities.Contains(entity));
		}

		/// <summary>
		/// Returns true only when something was selected. In that case the ordered list is replaced
		/// by a fresh empty list, so pick-order tracking starts again. With nothing selected the
		/// ordered list is left as it is. A null redraw means redraw.
		/// </summary>
		public virtual bool SelectNone(bool? redraw = null)
		{
			if (_SelectedEntities.Any())
			{
				_SelectedEntities.Clear();
                _OrderedSelectedEntities = new List<BaseEntity>();
				if (redraw ?? true)
					LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
				return true;
			}
			else 
				return false;
		}

		/// <summary>
		/// Adds the visible, selectable entities that aren't selected yet. The ordered list is
		/// extended only if it exists and the new total is at most the limit. With 600 ordered plus
		/// 300 new, the total is 900 and the list is appended. With 600 plus 500, the total is 1100
		/// and the list is dropped. A null list stays null.
		/// </summary>
		public virtual bool SelectAll(bool? redraw = null)
		{
			var list = LayerManager.EnumerateVisibleEntities().Except(_SelectedEntities).Where(x => x.UnSelectable == false).ToList();
			if (list.Any())
			{
				_SelectedEntities.AddAll(list);
                if (_SelectedEntities.Count <= MAX_ORDERED_SELECTION && _OrderedSelectedEntities != null)
                    _OrderedSelectedEntities.AddRange(list);
                else
                    _OrderedSelectedEntities = null;
                if (redraw ?? true)
                    LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
				return true;
			}
			else
				return false;
		}

        /// <summary>
        /// Called after the entity has gone into the hash set, so Count already includes it. A
        /// count of 1 starts a new list. Below the limit, the entity is appended only when the list
        /// holds exactly Count-1 entries. With 5 selected and 4 in the list, it is appended. With a
        /// null list, 5 is not 0+1, so the list stays null. At 1000 or more the list becomes null.
        /// </summary>
        private void AddToOrderedSelection(BaseEntity entity)
        {
            if (_SelectedEntities.Count == 1)
            {
                _OrderedSelectedEntities = new List<BaseEntity>();
                _OrderedSelectedEntities.Add(entity);
            }
            else if (_SelectedEntities.Count < MAX_ORDERED_SELECTION)
            {
                if (_SelectedEntities.Count == (_OrderedSelectedEntities?.Count ?? 0) + 1)
                {
                    _OrderedSelectedEntities?.Add(entity);
                }
                else
                {
                    _OrderedSelectedEntities = null;
                }

            }
            else
            {
                _OrderedSelectedEntities = null;
            }
        }

        /// <summary>
        /// Only acts on an entity owned by this owner and not already selected. Otherwise it
        /// returns false, and the previous selection stays even when clearPreviousSelection is
        /// true.
        /// </summary>
        public virtual bool Select(BaseEntity entity, bool clearPreviousSelection = true, bool? redraw = null)
        {
            if (entity?.Owner == this && !_SelectedEntities.Contains(entity))
            {
                if (clearPreviousSelection)
                {
                    _SelectedEntities.Clear();
                    // Clears the existing ordered list. AddToOrderedSelection then replaces it
                    // anyway, because Count is now 1.
                    _OrderedSelectedEntities?.Clear();
                }
                _SelectedEntities.Add(entity);
                AddToOrderedSelection(entity);
                if (redraw ?? true)
                    LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns false when the entity belongs to another owner or wasn't selected. Otherwise it
        /// is removed from both structures.
        /// </summary>
        public virtual bool Deselect(BaseEntity entity, bool? redraw=null)
		{
			if (entity?.Owner == this && _SelectedEntities.Remove(entity))
			{
                _OrderedSelectedEntities?.Remove(entity);
				if (redraw ?? true)
					LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);

				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Input is narrowed to entities that are visible and selectable. With
		/// clearPreviousSelection, selected entities outside that narrowed list are removed from
		/// both structures, and ones inside it stay. New entities are selected through each
		/// entity's Selected property, not added to the set here. The redraw invalidation happens
		/// whether or not anything was selected.
		/// </summary>
		public virtual bool SelectRange(IEnumerable<BaseEntity> entities, bool clearPreviousSelection = true, bool? redraw = null)
		{
			var list = entities?.Intersect(LayerManager.EnumerateVisibleEntities()).Where(x => x.UnSelectable == false).ToList();
			if (clearPreviousSelection != false)
			{
				var toDelete = _SelectedEntities.Except(list).ToList();
				_SelectedEntities.RemoveAll(toDelete);
                toDelete.ForEach(x => _OrderedSelectedEntities?.Remove(x));
			}

			if (list?.Any()==true)
			{
				list.ForEach(x => x.Selected = true);
				if (redraw ?? true)
					LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
				return true;
			}
			else
			{
				if (redraw ?? true)
					LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
				return false;
			}
		}

		/// <summary>
		/// Only entities that are currently selected count. A null input, or one with no selected
		/// entities, returns false with no redraw.
		/// </summary>
		public virtual bool DeselectRange(IEnumerable<BaseEntity> entities, bool? redraw = null)
		{
			var list = entities?.Intersect(_SelectedEntities).ToList();
			if (list?.Any()==true)
			{
				_SelectedEntities.RemoveAll(list);
                list.ForEach(x => _OrderedSelectedEntities?.Remove(x));
                if (redraw ?? true)
					LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// The new selection is the visible, selectable entities that weren't selected. Everything
		/// previously selected is dropped, hidden entities included. The ordered list is rebuilt in
		/// enumeration order when the new count is at most the limit, and is null otherwise.
		/// </summary>
		public virtual void SelectInvert(bool? redraw = null)
		{
			var list = LayerManager.EnumerateVisibleEntities().Except(_SelectedEntities).Where(x => x.UnSelectable == false).ToList();
			if (list.Any() || _SelectedEntities.Any())
			{
				_SelectedEntities.Clear();
				_SelectedEntities.AddAll(list);
                if (list.Count <= MAX_ORDERED_SELECTION)
                {
                    _OrderedSelectedEntities = new List<BaseEntity>();
                    _OrderedSelectedEntities.AddRange(list);
                }
                else
                    _OrderedSelectedEntities = null;
                if (redraw ?? true)
					LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
			}
		}

		/// <summary>
		/// Adds visible, selectable, unselected entities for which IsLike holds against any
		/// currently selected one. With nothing selected the list is empty. The limit check adds
		/// list.Count to a Count that already includes the list: with 400 selected and 100 found it
		/// tests 500+100=600.
		/// </summary>
		public virtual void SelectLike(bool? redraw = null)
		{
			var list = LayerManager.EnumerateVisibleEntities().Except(_SelectedEntities).Where(x => x.UnSelectable == false).Where(x => _SelectedEntities.Any(y => x.IsLike(y))).ToList();
			if (list.Any())
			{
				_SelectedEntities.AddAll(list);
                if(_OrderedSelectedEntities!= null)
                {
                    if(_SelectedEntities.Count+list.Count <= MAX_ORDERED_SELECTION)
                    {
                        _OrderedSelectedEntities.AddRange(list);
                    }
                    else
                    {
                        _OrderedSelectedEntities = null;
                    }
                }
				if (redraw ?? true)
					LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
			}
		}

		/// <summary>
		/// Same as SelectLike, but matches through IsExact.
		/// </summary>
		public virtual void SelectExact(bool? redraw = null)
		{
			var list = LayerManager.EnumerateVisibleEntities().Except(_SelectedEntities).Where(x => x.UnSelectable == false).Where(x => _SelectedEntities.Any(y => x.IsExact(y))).ToList();
			if (list.Any())
			{
				_SelectedEntities.AddAll(list);
                if (_OrderedSelectedEntities != null)
                {
                    if (_SelectedEntities.Count + list.Count <= MAX_ORDERED_SELECTION)
                    {
                        _OrderedSelectedEntities.AddRange(list);
                    }
                    else
                    {
                        _OrderedSelectedEntities = null;
                    }
                }
                if (redraw ?? true)
					LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
			}
		}
        #endregion

		/// <summary>
		/// Toggles the entity. A failed Remove means it wasn't selected, so it is added and the
		/// ordered list is updated. UnSelectable is not checked in this overload.
		/// </summary>
		public void InvertSelection(BaseEntity entity, bool? redraw = null)
		{
			if (entity?.Owner == this)
			{
				if (!_SelectedEntities.Remove(entity))
                {
					_SelectedEntities.Add(entity);
                    AddToOrderedSelection(entity);
                }
				else
					_OrderedSelectedEntities?.Remove(entity);
				if (redraw ?? true)
					LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
			}
		}

		/// <summary>
		/// Keeps only owned, selectable entities and toggles each one in turn.
		/// AddToOrderedSelection sees Count grow by one per added entity, so pick order holds while
		/// the list stays in step.
		/// </summary>
		public void InvertSelection(IEnumerable<BaseEntity> entities, bool? redraw = null)
		{
			var list = entities?.Where(x => x?.Owner == this).Where(x => x.UnSelectable == false).ToList();
			if (list?.Any()==true)
			{
				foreach (BaseEntity entity in list)
				{
					if (!_SelectedEntities.Remove(entity))
                    {
						_SelectedEntities.Add(entity);
                        AddToOrderedSelection(entity);
                    }
					else
						_OrderedSelectedEntities?.Remove(entity);
                }

				if (redraw ?? true)
					LayerManager.Invalidate(SPInvalidationSet.INVLD_SELECTION);
			}
		}

        /// <summary>
        /// This method replaces the index-based selection of ordered entities. <br />
        /// originaly it directly returned the required point (from the place matching the index in selected list) <br />
        /// now it returns the LOCATION of that point for a bit more flexibility
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public T3DVector MoveToSelected(int index)
		{
			// The range check uses the hash-set count, while ElementAt walks Selected(). The index
			// therefore follows pick order when it is tracked and hash-set order otherwise. Out of
			// range returns null.
			if (index < 0 || index >= _SelectedEntities.Count)
				return null;
			var point = Selected().ElementAt(index);
			return point.GetOrigin();
		}

		#region LAYERS

		/// <summary>
		/// The dictionary serves only as a set of distinct layers, so each layer holding a selected
		/// entity is hidden once.
		/// </summary>
		public void HideSelectLayers()
		{
			Dictionary<ILayer, bool> layers = new Dictionary<ILayer, bool>();
			foreach (BaseEntity entity in _SelectedEntities)
			{
				if (!layers.ContainsKey(entity.Layer))
					layers.Add(entity.Layer, true);
			}
			foreach (var kvp in layers)
				kvp.Key.Visible = false;
		}

		/// <summary>
		/// Same distinct-layer gathering as HideSelectLayers, but locks each layer.
		/// </summary>
		public void LockSelectLayers()
		{
			Dictionary<ILayer, bool> layers = new Dictionary<ILayer, bool>();
			foreach (BaseEntity entity in _SelectedEntities)
			{
				if (!layers.ContainsKey(entity.Layer))
					layers.Add(entity.Layer, true);
			}
			foreach (var kvp in layers)
				kvp.Key.Locked = true;
		}

		/// <summary>
		/// Same distinct-layer gathering, but unlocks each layer.
		/// </summary>
		public void UnLockSelectLayers()
		{
			Dictionary<ILayer, bool> layers = new Dictionary<ILayer, bool>();
			foreach (BaseEntity entity in _SelectedEntities)
			{
				if (!layers.ContainsKey(entity.Layer))
					layers.Add(entity.Layer, true);
			}
			foreach (var kvp in layers)
				kvp.Key.Locked = false;
		}

		#endregion

		#region CLIPBOARD OPERATIONS

		/// <summary>
		/// Copy runs before Delete, so the clipboard is filled while the entities are still
		/// selected. DeleteRange opens its own delete transaction inside this cut transaction.
		/// </summary>
		public void Cut()
		{
			_UndoManager.BeginTransaction(strResources.stCutSelection);
			Copy();
			Delete(true);
			_UndoManager.CommitTransaction();
		}

		/// <summary>
		/// Builds one DataObject with two formats: an "EntityStream" XML stream holding the layers
		/// followed by the entity list, and plain text gathered from CopyText.
		/// </summary>
		public void CopyToClipboard()
		{
			DataObject dataObject = new DataObject();

			MemoryStream dataStream = new MemoryStream();
			XmlExtendedWriter xmlWriter = new XmlExtendedWriter(dataStream, Encoding.UTF8);
			xmlWriter.NullMissingReferences = true;
			xmlWriter.XmlRootName = "EntityClipStream";
			xmlWriter.Description = "EVLibrary clipboard stream data";
			xmlWriter.BeginDoc();

			// The layers are written before the entity list. Paste reads them back in the same
			// order, through PasteXml and then ReadList.
			CopyXml(xmlWriter);

			// For the stream, only entities that pass CanCopy are taken, in pick order when it is
			// known.
			List<BaseEntity> copiedEntities = new List<BaseEntity>(_SelectedEntities.Count);
			if (_OrderedSelectedEntities != null)
			{
				foreach (BaseEntity entity in _OrderedSelectedEntities)
				{
					if (entity.CanCopy())
						copiedEntities.Add(entity);
				}
			}
			else
			{
				foreach (BaseEntity entity in _SelectedEntities)
				{
					if (entity.CanCopy())
						copiedEntities.Add(entity);
				}
			}

			// Sorted by Rank descending. List.Sort is not stable, so pick order is not guaranteed
			// among equal ranks.
			copiedEntities.Sort(new DynamicComparer<BaseEntity>("Rank DESC"));
			xmlWriter.WriteList("Entities", copiedEntities);
			xmlWriter.EndDoc();
			((System.Xml.XmlWriter)xmlWriter).Flush();

			// Rewinds the stream so readers start at the root element.
			dataStream.Position = 0 ;
			dataObject.SetData("EntityStream", dataStream);

			// The text uses selection order without sorting and without the CanCopy filter. Empty
			// or null texts are skipped.
			StringBuilder textData = new StringBuilder();
			if (_OrderedSelectedEntities != null)
			{
				foreach (BaseEntity entity in _OrderedSelectedEntities)
				{
					string entityText = entity.CopyText();
					if (!string.IsNullOrEmpty(entityText))
						textData.AppendLine(entityText);
				}
			}
			else
			{
				foreach (BaseEntity entity in _SelectedEntities)
				{
					string entityText = entity.CopyText();
					if (!string.IsNullOrEmpty(entityText))
						textData.AppendLine(entityText);
				}
			}
			if (textData.Length > 0)
				dataObject.SetData(DataFormats.Text, true, textData.ToString());

			try
			{
				if (dataObject != null)
				{
					// Copy true keeps the data on the clipboard after the application exits. The
					// call retries 3 times, 1500 ms apart. If it still fails, the
					// ExternalException handler shows an error box instead of throwing.
					Clipboard.SetDataObject(dataObject, true, 3, 1500);
				}
			}
			catch (System.Runtime.InteropServices.ExternalException)
			{
				XtraMessageBox.Show(strResources.stCantUseClipboard, strResources.stClipboardError, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}


		/// <summary>
		/// Any exception while probing the clipboard is reported as no paste available.
		/// </summary>
		public virtual bool PasteAvailable()
		{
			try
			{
				return(Clipboard.ContainsData("EntityStream"));
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Clears the clipboard first, so stale formats from an earlier copy don't remain next to
		/// the new ones.
		/// </summary>
		public void Copy()
		{
			Clipboard.Clear();
			CopyToClipboard();
		}

		#region XML

		/// <summary>
		/// Calls SetHasSelected on the layer manager before writing it as the "Layers" value.
		/// </summary>
		public virtual void CopyXml(System.Xml.XmlWriter writer)
		{
			var ptagWriter = writer as XmlExtendedWriter;
			_LayerManager.SetHasSelected();
			ptagWriter.WriteValue("Layers", _LayerManager);
		}

		/// <summary>
		/// Reads the clipboard's layer manager and merges it in with false as the second argument.
		/// Merge(BaseEntityOwner) passes true.
		/// </summary>
		public virtual void PasteXml(System.Xml.XmlReader reader)
		{
			var ptagReader = reader as XmlExtendedReader;

			BaseLayerManager lm = (BaseLayerManager)ptagReader.ReadObjectValue("Layers");
			_LayerManager.Merge(lm, false);

		}

		#endregion

		protected virtual void PreferencesUpdated()
		{
		}

		/// <summary>
		/// Does nothing unless the clipboard holds "EntityStream". The selection is cleared first,
		/// so afterwards only the pasted entities are selected.
		/// </summary>
		public virtual void Paste()
		{
			if (Clipboard.ContainsData("EntityStream"))
			{
				// select nothing and do the paste all undoable after that
				SelectNone(default(bool?));

				_UndoManager.BeginTransaction(strResources.stPasteSelection);

				MemoryStream dataStream = ((MemoryStream)Clipboard.GetData("EntityStream"));

				XmlExtendedReader xmlReader = new XmlExtendedReader(dataStream);
				xmlReader.AddDefaultClasses(CheckAssemblyForLoad);
				xmlReader.XmlRootName = "EntityClipStream";
				xmlReader.BeginDoc();

				PasteXml(xmlReader);

				List<BaseEntity> t3dList = new List<BaseEntity>();
				// Each entity goes through BeforePaste, AddEntity, SetNewManager and
				// MarkForAddUndo in that order.
				xmlReader.ReadList("Entities", t3dList);

				foreach (BaseEntity e in t3dList)
				{
					e.BeforePaste();
					AddEntity(e, false);
					e.SetNewManager(this);
					UndoManager.MarkForAddUndo(e);
					e.InvalidateCalculations();
					e.InvalidateDisplay();
					e.Selected = true;
				}

				// AfterLoad and then AfterPaste run only after every entity has been added. Both
				// hooks therefore see the whole pasted set already owned here.
				foreach (BaseEntity e in t3dList)
				{
					e.AfterLoad();
				}
				foreach (BaseEntity e in t3dList)
				{
					e.AfterPaste();
				}

				xmlReader.EndDoc();

				_UndoManager.CommitTransaction();
			}
		}
        #endregion

        #region GROUP/UNGROUP
        /// <summary>
        /// Groupable selected entities are deleted with undo and moved into a new group. The group
        /// takes the layer of the last entity grouped, or the default layer if none was groupable;
        /// in that case an empty group is still added.
        /// </summary>
        public virtual void Group()
		{
			ILayer updatedLayer = _LayerManager.DefaultLayer;     // Default value
			BaseGroupEntity targetGroup = new BaseGroupEntity();
			UndoManager.BeginTransaction(strResources.stGroup);

            // ToArray takes a snapshot, so changes to _SelectedEntities made by entity.Delete do
            // not affect the loop.
            var srcEntities = _SelectedEntities.ToArray();
            foreach (BaseEntity entity in srcEntities)
			{
				//Dont allow groups of incompatible items
				if (entity.CanGroup() == false)
					continue;

				updatedLayer = entity.Layer;
                entity.Delete(true, false);
				targetGroup.AddEntity(entity);
				entity.Group = targetGroup;
			}

			targetGroup.Layer = updatedLayer;

			AddEntity(targetGroup);
			UndoManager.MarkForAddUndo(targetGroup);

			UndoManager.CommitTransaction();
		}

		/// <summary>
		/// Each selected group is deleted with undo. Its children are detached, given the group's
		/// layer when their own layer fails LayerValid, then added back and marked for add undo.
		/// Selected entities that aren't groups are ignored.
		/// </summary>
		public virtual void UnGroup()
		{
			UndoManager.BeginTransaction(strResources.stUnGroup);

			var entities = _SelectedEntities.ToArray();
			foreach (var entity in entities)
			{
				if (entity is BaseGroupEntity)
				{
					entity.Delete(true, false);
					var exBlast = entity as BaseGroupEntity;
					foreach (var obj in exBlast.SubEntities)
					{
						obj.Group = null;
						if (!_LayerManager.LayerValid(obj.Layer))
                            obj.Layer = entity.Layer;
						AddEntity(obj);
						UndoManager.MarkForAddUndo(obj);
					}
				}
			}
			UndoManager.CommitTransaction();
		}
	#endregion
		#region MERGE OPERATIONS

		/// <summary>
		/// Merges the other owner's layers with true as the second argument, then adds and selects
		/// each of its entities. Unlike Paste, no undo transaction is begun here.
		/// </summary>
		public virtual void Merge(BaseEntityOwner mergeOwner)
		{
			// select nothing and do the merge all undoable after that
			SelectNone(default(bool?));

			_LayerManager.Merge(mergeOwner._LayerManager, true);
			foreach (BaseEntity entity in mergeOwner.Entities())
			{
				AddEntity(entity);
				entity.SetNewManager(this);
				UndoManager.MarkForAddUndo(entity);
				entity.Selected = true;
			}
		}

        #endregion

        #region DELETE

        /// <summary>
        /// Null entries are dropped, and every remaining entity's DeletedFlag is cleared before any
        /// deletion.
        /// </summary>
        protected void DeleteRange(IEnumerable<BaseEntity> entities, bool allowUndo = true, Action afterDelete = null)
		{
			if (entities != null && entities.Any())
			{
				List<BaseEntity> toDelete = new List<BaseEntity>();
				foreach (BaseEntity entity in entities)
				{
					if (entity != null)
					{
						// The flag is checked again inside the loop. A duplicate in the input is
						// deleted only once, and an entity whose flag was set while another entity
						// was being deleted is skipped.
						entity.DeletedFlag = false;
						toDelete.Add(entity);
					}
				}

				// Sorted by Rank then SubRank ascending. The backwards loop therefore deletes from
				// the highest rank down.
				toDelete.Sort(new DynamicComparer<BaseEntity>("Rank ASC, SubRank ASC"));
				// Over 1000 entities counts as massive, and entity.Delete is told so.
				bool bMassive = toDelete.Count > MAX_ORDERED_SELECTION;

				if (allowUndo)
					_UndoManager.BeginTransaction(strResources.stDeleteSelection);

				// When removing a large number of entities (e.g. 8000), we IList.Remove is proving to be quite slow compared to say our own HashSet collection
				// Entities are already sorted so iterating backwards is a lot quicker for IList.Remove
				for (int i = toDelete.Count - 1; i >= 0; i--)
				{
					BaseEntity entity = toDelete[i];
					if (!entity.DeletedFlag)
					{
						entity.Delete(allowUndo, bMassive);
						entity.DeletedFlag = true;
					}
				}

				if (allowUndo)
					_UndoManager.CommitTransaction();

				// Runs after the commit, outside the transaction. Delete uses it to clear the
				// selection.
				afterDelete?.Invoke();

				// A massive delete ends with one mass notification and an add/delete invalidation.
				if (bMassive)
				{
					NotificationMgr.PostNotification(new NotificationMassAddDelete());
					Invalidate(SPInvalidationSet.INVLD_ADDDELETE);
				}
			}
		}

		#endregion

		/// <summary>
		/// Deletes the selected entities (one undo transaction when allowUndo) and leaves nothing
		/// selected.
		/// </summary>
		public virtual void Delete(bool allowUndo = true)
		{
			DeleteRange(_SelectedEntities.ToArray(), allowUndo, () => SelectNone());
		}

		/// <summary>
		/// The default count is the size of _Entities. Count goes through this.
		/// </summary>
		protected virtual int GetCount()
		{
			return _Entities.Count;
		}

		public virtual IEnumerable<BaseEntity> Entities()
		{
			foreach (var entity in _Entities)
				yield return entity;
		}

		public virtual bool Contains(BaseEntity entity)
		{
			return _Entities.Contains(entity);
		}

		/// <summary>
		/// Yields in pick order when it is tracked. Otherwise the order is whatever the hash set
		/// gives.
		/// </summary>
		public IEnumerable<BaseEntity> Selected()
		{
			if (_OrderedSelectedEntities != null)
			{
				foreach (var entity in _OrderedSelectedEntities)
					yield return entity;
			}
			else
			{
				foreach (var entity in _SelectedEntities)
					yield return entity;
			}
		}

        /// <summary>
        /// Same source choice as Selected(), narrowed to entities of type T.
        /// </summary>
        public IEnumerable<T> Selected<T>() where T : BaseEntity
        {
            if (_OrderedSelectedEntities != null)
            {
                foreach (var entity in _OrderedSelectedEntities.OfType<T>())
                    yield return entity;
            }
            else
            {
                foreach (var entity in _SelectedEntities.OfType<T>())
                    yield return entity;
            }
        }

        #region TRANSFORMATIONS

        /// <summary>
        /// If the dialog is cancelled, nothing happens. Otherwise it fills in the target point,
        /// angle and scale. The matrix translates the origin to zero, rotates about Z, translates
        /// to the target and scales uniformly. With angle 0 and scale 1, a point at origin+(5,2,0)
        /// ends up at target+(5,2,0).
        /// </summary>
        public void TransformCoordinates(T3DVector origin)
		{
			var srcPoint = new T3DVector(origin);

			if (frmTransformCoordsDlg.Execute(AppUtils.MainForm, origin, srcPoint, out double angle, out double scaler))
			{
				_UndoManager.BeginTransaction("Transform coordinates");

				// MovedFlag is cleared on every selected entity first, and the list is sorted by
				// Rank descending.
				List<BaseEntity> sortedList = new List<BaseEntity>(_SelectedEntities.Count);
				foreach (BaseEntity entity in _SelectedEntities)
				{
					entity.MovedFlag = false;
					sortedList.Add(entity);
				}
				sortedList.Sort(new DynamicComparer<BaseEntity>("Rank DESC"));

				var tmatrix = new T3DTransform();

				tmatrix.Translate(-origin.X, -origin.Y, -origin.Z);
				tmatrix.RotateAboutZ(angle);
				tmatrix.Translate(srcPoint.X, srcPoint.Y, srcPoint.Z);
				tmatrix.Scale(scaler, scaler, scaler);
				tmatrix.ReadyToUse();

				// Transformation matrix for items that include elevation changes 
				T3DTransform tmatrixAng = new T3DTransform();
				tmatrixAng.RotateAboutZ(angle);
				tmatrixAng.ReadyToUse();

				// MOVE ALL SELECTED ENTITIES
				foreach (BaseEntity entity in sortedList)
				{
					// Entities already flagged are skipped. If an earlier TransformMove set an
					// entity's flag, that entity is not transformed twice.
					if (!entity.MovedFlag)
						entity.TransformMove(tmatrix, scaler, angle, tmatrixAng, true);

					entity.InvalidateDisplay();
					entity.InvalidateCalculations();
				}

				_UndoManager.CommitTransaction();
			}
		}

		#endregion

		#region EDITING

		public int SelectionCount
		{
			get
			{
				return _SelectedEntities.Count;
			}
		}

        /// <summary>
        /// Sorts the selection by Rank descending then ClassName and splits it into runs of
        /// consecutive equal ClassName. Each run is edited through its first entity in its own undo
        /// transaction. The transaction is committed when Edit returns true and aborted otherwise,
        /// and later runs are still edited either way.
        /// </summary>
        public void Edit(ToolManager manager, IViewObject editViewObj, int grip)
        {
            if (_SelectedEntities.Count == 0)
                return;

            // Sort the selection by entity type so that the edit operation just need to work across
            // a given entity type. This improves performance since only one properties class needs
            // to be created per edit group
            List<BaseEntity> sortedList = new List<BaseEntity>();
            foreach (BaseEntity entity in _SelectedEntities)
                sortedList.Add(entity);
            sortedList.Sort(new DynamicComparer<BaseEntity>("Rank DESC, ClassName"));

            // Break up the sortedList so that each group has the same class name
            int groupStart = 0;
            List<BaseEntity> currentGroup = new List<BaseEntity>();
            bool bContinueEditing = true;

            for (int n = 0; n < sortedList.Count; n++)
            {
                // A run ends at the last item or when the next class differs. For A,A,B, the first
                // group ends at n=1 as [A,A] and the second at n=2 as [B]. The same class
                // separated by a different rank forms two runs.
                if (n == sortedList.Count - 1 || sortedList[n + 1].ClassName != sortedList[groupStart].ClassName)
                {
                    // End of group
                    currentGroup.Clear();
                    for (int i = groupStart; i <= n; i++)
                        currentGroup.Add(sortedList[i]);

                    if (currentGroup.Count == 1)
                        UndoManager.BeginTransaction(strResources.stEditSelected);
                    else
                        UndoManager.BeginTransaction(strResources.stEditSelectedGroup);

                    // Store the items for undo
                    foreach (BaseEntity entity in currentGroup)
                        UndoManager.MarkForEditUndo(entity);

                    // Edit the current edit group
                    if (editViewObj != null && editViewObj.Entity.ClassName == currentGroup[0].ClassName)
                        bContinueEditing = currentGroup[0].Edit(manager, currentGroup, editViewObj, grip);
                    else
                        bContinueEditing = currentGroup[0].Edit(manager, currentGroup, null, -1);

                    foreach (BaseEntity entity in currentGroup)
                        entity.Invalidate(UndoOperation.UndoOperationType.Edit);

                    groupStart = n + 1;
                    if (bContinueEditing)
                        UndoManager.CommitTransaction();
                    else
                        UndoManager.AbortTransaction();
                }
            }
        }

        #endregion

        #region VALIDATION

        /// <summary>
        /// Clears the back-references on every view and calculation before emptying both lists.
        /// </summary>
        public virtual void ReleaseAll()
		{
			foreach (IDataView view in _AttachedViews)
			{
				view.DataOwner = null;
			}
			foreach (ICalculation calc in _AttachedCalcs)
			{
				calc.Owner = null;
			}
			_AttachedCalcs.Clear();
			_AttachedViews.Clear();
		}

		/// <summary>
		/// &amp;= runs both verifications even when the first fails, so messages from both are
		/// collected.
		/// </summary>
		public virtual bool Verify(List<string> messages)
		{
			bool bResult = true;
			bResult &= _LayerManager.Verify(messages);
			bResult &= _UndoManager.Verify(messages);
			return bResult;
		}

		/// <summary>
		/// Only the message count decides whether to throw; Verify's return value is ignored. The
		/// messages are joined one per line into the exception text.
		/// </summary>
		public virtual void VerifyIntegrity()
		{
			List<string> results = new List<string>();

			Verify(results);

			if (results.Count > 0)
			{
				string exceptionMsg = "Data integrity error (This is part of the BETA testing and should always be reported. This error does not occur in production)" + Environment.NewLine;
				for (int iMsg = 0; iMsg < results.Count; iMsg++)
				{
					exceptionMsg += (results[iMsg] + Environment.NewLine);
				}
				throw new DataVerifyException(exceptionMsg);
			}
		}
        #endregion

        #region INVALIDATION

        /// <summary>
        /// Uses an explicit cast, so a view object of another type throws InvalidCastException.
        /// </summary>
        public virtual IEnumerable<EVBaseViewObject> ViewObjects(IDataView view)
        {
            foreach (BaseEntity entity in _LayerManager.EnumerateVisibleEntities())
                yield return (EVBaseViewObject)entity.GetViewObject(view);
        }

        /// <summary>
        /// True when the mask marks the layers invalid, or when any visible layer's data state is
        /// invalid for the mask.
        /// </summary>
        public bool NeedsUpdate(IInvalidationSet mask)
        {
            if (mask.IsInvalid(SPInvalidationSet.INVLD_LAYERS))
                return true;
            foreach (ILayer layer in _LayerManager.VisibleLayers)
                if (layer.DataState.IsInvalid(mask))
                    return true;
            return false;
        }

        #endregion

        /// <summary>
        /// Takes the first entity, in enumeration order, that has a non-null origin. With no
        /// entities, or none with an origin, it returns a default-constructed vector and never
        /// null.
        /// </summary>
        public virtual T3DVector CoordinateOrigin()
        {
            T3DVector Origin = null;
            foreach (BaseEntity obj in this.Entities())
            {
                if (Origin == null && obj.GetOrigin() != null)
                {
                    Origin = obj.GetOrigin();
                    break;
                }
            }

            if (Origin == null)
                Origin = new T3DVector();

            return Origin;
        }

        #region IUndoProject Members

        /// <summary>
        /// The undo snapshot of the owner holds only the dirty flag.
        /// </summary>
        public UndoOwnerState GetSystemState()
		{
			return new ProjectState(_IsDirty);
		}

		/// <summary>
		/// The cast means any state not made by GetSystemState throws.
		/// </summary>
		public void SetSystemState(UndoOwnerState state)
		{
			ProjectState pstate = (ProjectState)state;
			_IsDirty = pstate.Modified;
		}

        /// <summary>
        /// A commit marks the owner dirty. Otherwise the flag is left as it is.
        /// </summary>
        public void UpdateUndoState(bool wasCommit)
        {
            if (wasCommit)
            {
                _IsDirty = true;
            }
        }
		class ProjectState : UndoOwnerState
		{
			public ProjectState(bool isDirty)
			{
				Modified = isDirty;
			}

			public bool Modified { get; set; }
		}

		#endregion

		#endregion

		#region IXSerializable Members

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Clears the undo history and both selection structures, then replaces the layer manager
		/// with the one read from XML. Default layers are recreated before the entities are read
		/// into the existing _Entities. Afterwards the layer manager is rebound to this owner and
		/// fully invalidated, and entities without a layer get the default layer.
		/// </summary>
		public virtual void ReadXml(System.Xml.XmlReader reader)
		{
			XmlExtendedReader ptagReader = reader as XmlExtendedReader;

			_UndoManager.Clear();

			_SelectedEntities.Clear();
            _OrderedSelectedEntities = null;

			ptagReader.ReadWrapper();

			_LayerManager = (BaseLayerManager)ptagReader.ReadObjectValue("Layers");
            MakeDefaultLayers();

			ptagReader.ReadList("Entities", _Entities, null, true);
			_NextHandle = ptagReader.ReadInt("NextHandle");
			ptagReader.EndWrapper();

			_LayerManager._Owner = this;
			_LayerManager.Invalidate(SPInvalidationSet.INVLD_ALL);

            foreach (BaseEntity entity in _Entities)
            {
                if (entity.Layer == null)
                    entity.Layer = LayerManager.DefaultLayer;
            }
		}

		/// <summary>
		/// Short format writes an empty entity list but still writes the layers and NextHandle.
		/// </summary>
		public virtual void WriteXml(System.Xml.XmlWriter writer)
		{
			XmlExtendedWriter ptagWriter = writer as XmlExtendedWriter;

			ptagWriter.WriteWrapper("BaseEntityOwner");
			ptagWriter.WriteValue("Layers", _LayerManager);
			if (ptagWriter.ShortFormat)
				ptagWriter.WriteList("Entities", new List<BaseEntity>());
			else
				ptagWriter.WriteList("Entities", _Entities);
			ptagWriter.WriteValue("NextHandle", _NextHandle);
			ptagWriter.EndWrapper();
		}
		#endregion

		#region IObserver Members

		/// <summary>
		/// Only preference updates are handled, and they go to the virtual PreferencesUpdated hook.
		/// </summary>
		public virtual void Notification(NotificationMessage anObject)
		{
			if (anObject is NotifyPreferencesUpdated)
				PreferencesUpdated();
		}

        #endregion

        /// <summary>
        /// Ignores the entity and always returns the single owned collection.
        /// </summary>
        public virtual System.Collections.IList GetCollection(BaseEntity entity)
        {
            return _Entities;
        }


        public HashSetCollection SurveyEntities => _Entities;
    }
}
