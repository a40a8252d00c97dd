using System;
using System.Collections;
using System.Collections.Generic;

using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;

using System.Drawing;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;
using Galmevo.WinForms;

using Galmevo.EVLibrary.Properties;

namespace Galmevo.EVLibrary
{
	/// <summary>
	/// A base layerexpected to be suitable for a 'displayable' layer with some sort of display characteristics.
	/// A layer is contained (directly) in layer groups in a layer manager. It contains entities. Layers are 
	/// also ILayderIterator aware.
	/// </summary>
	[XSerializable()]
	public class BaseLayer : ILayer, IUndoDataObject, IXmlSerializable, ICloneable
	{
		/// <summary>
		/// Only style for rendering interior of polygon layers, and others
		/// </summary>
		public enum LayerBrushStyle
		{
			/// <summary>
			/// No style.
			/// </summary>
			None = 0,

			/// <summary>
			/// Solid style.
			/// </summary>
			Solid = 1,
		}

		/// <summary>
		/// Line styles supported by layers
		/// </summary>
		public enum LayerLineStyle
		{
			/// <summary>
			/// Describes a solid line
			/// </summary>
			Solid = 0,
			/// <summary>
			/// Describes a dashed line
			/// </summary>
			Dashed = 1,
			/// <summary>
			/// Describes a dotted line
			/// </summary>
			Dotted = 2,
			/// <summary>
			/// Describes a dot dash line
			/// </summary>
			DotDash = 3,
		}

		/// <summary>
		/// Point styles supported by layers
		/// </summary>
		public enum LayerPointStyle
		{
			/// <summary>
			/// Describes a cross point
			/// </summary>
			Cross = 0,
			/// <summary>
			/// Describes a triangle point
			/// </summary>
			Triangle = 1,
			/// <summary>
			/// Describes a square point
			/// </summary>
			Square = 2,
			/// <summary>
			/// Describes a dot point
			/// </summary>
			Dot = 3,
		}

		// Entities
		C5.HashSet<BaseEntity> _Entities;

		// Backer data
		SPInvalidationSet _DataState;
		SPInvalidationSet _UpdateMask;
		string _Name;
		int _ID;
		bool _Visible;
		bool _Locked;
		bool _Frozen;
		bool _ShowText;
		bool _InFillPolygons;
		Color _LayerColor;
		BaseLayer.LayerLineStyle _LineStyle;
		BaseLayer.LayerBrushStyle _BrushStyle;
		BaseLayer.LayerPointStyle _PointStyle;
		internal BaseLayerGroup _Group;
		double _Opacity;
		int _LineWeight;

		public bool HasSelected { get; set; }

		/// <summary>
		/// Default ctor
		/// </summary>
		public BaseLayer()
		{
			_Entities = new C5.HashSet<BaseEntity>();
			_DataState = new SPInvalidationSet();
			_Name = strResources.stUnknown;
			_Visible = true;
			_Locked = false;
			_Frozen = false;
			_ShowText = false;
			_ID = 0;
			_InFillPolygons = false;
			_LayerColor = Color.Black;
			_LineStyle = LayerLineStyle.Solid;
			_BrushStyle = LayerBrushStyle.None;
			_PointStyle = LayerPointStyle.Cross;
			_Group = null;
			_UpdateMask = new SPInvalidationSet();
			_Opacity = 100.0;
			_LineWeight = 1;
            //by default this is true so all layers will be selected in layer configs in the first instance
            HasSelected = true;
		}

		/// <summary>
		/// Specialised ctor
		/// </summary>
		/// <param name="name">layer name</param>
		/// <param name="id">layer id</param>
		public BaseLayer(string name, int id)
			: this()
		{
			// An empty name is rejected as well as null, both with ArgumentNullException.
			if (name == null || name.Equals(""))
				throw new ArgumentNullException("BaseLayer name may not be null or empty");
			_Name = name;
			_ID = id;
		}

        /// <summary>
        /// Determine and set the HasSelected property of this layer
        /// </summary>
        public void SetHasSelected()
        {
            // Scans entities in set order and stops at the first selected one; an empty layer
            // gives false.
            HasSelected = false;
            foreach (var e in _Entities)
            {
                if (e.Selected)
                {
                    HasSelected = true;
                    break;
                }
            }
        }

		/// <summary>
		/// Returns a debugging friendly version of the layer
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return String.Format("BaseLayer {0} ID={1}", _Name, _ID);
		}

		/// <summary>
		/// Returns the root of the given collection type in the layers entitity collection
		/// </summary>
		public C5.HashSet<BaseEntity> Entities
		{
			get { return _Entities; }
		}

		/// <summary>
		/// Deselect all layer entities
		/// </summary>
		public void DeselectLayer()
		{
			foreach (var e in _Entities)
				e.Selected = false;
		}

		/// <summary>
		/// Gets the data State indicator
		/// </summary>
		public IInvalidationSet DataState
		{ 
			get{ return _DataState;} 
		}

		/// <summary>
		/// Gets manager that manages this layer
		/// </summary>
		public ILayerManager Manager
		{
			get 
			{
				if (_Group != null)
					return _Group.Manager;
				else
					return null;
			}
		}

		// PROPERTIES
		/// <summary>
		/// Gets/sets the name of the layer
		/// </summary>
		public string Name
		{
			get { return _Name; }
			set 
			{
				if (_Name != value)
				{
					_Name = value;
					Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}

		/// <summary>
		/// Gets/sets the visible state of the layer
		/// </summary>
		public bool Visible
		{
			get { return _Visible; }
			set 
			{
				if (_Visible != value)
				{
					_Visible = value;
                    // Hiding a layer also deselects it; making it visible again does not restore
                    // the selection.
                    if (!_Visible)
                        DeselectLayer();
					Invalidate(SPInvalidationSet.INVLD_LAYERS);
				}
			}
		}

		/// <summary>
		/// Gets/sets the locked state of the layer
		/// </summary>
		public bool Locked
		{
			get { return _Locked; }
			set
			{
				if (_Locked != value)
				{
					_Locked = value;
					Invalidate(SPInvalidationSet.INVLD_SELECTION);					
				}
			}
		}

		/// <summary>
		/// Gets/sets the frozen state of the layer
		/// </summary>
		public bool Frozen
		{
			get { return _Frozen; }
			set 
			{
				if (_Frozen != value)
				{
					_Frozen = value;
					// Only freezing clears the selection; unfreezing leaves it as is.
					if (_Frozen)
						DeSelectEntities();
					Invalidate(SPInvalidationSet.INVLD_SELECTION);
				}
			}
		}
		
		/// <summary>
		/// Gets/sets the show labels state of the layer
		/// </summary>
		public bool ShowLabels
		{
			get { return _ShowText; }
			set 
			{
				if (_ShowText != value)
				{
					_ShowText = value;
					Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}

		/// <summary>
		/// Gets/sets the layer color of the layer
		/// </summary>
		public Color LayerColor
		{
			get { return _LayerColor; }
			set 
			{
				if (_LayerColor != value)
				{
					_LayerColor = value;
					Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}

		/// <summary>
		/// Gets/sets the object line style of the layer
		/// </summary>        
		public LayerLineStyle LineStyle
		{
			get { return _LineStyle; }
			set 
			{
				if (_LineStyle != value)
				{
					_LineStyle = value;
					Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}


		/// <summary>
		/// Gets/sets the layer line weight of the layer
		/// </summary>
		public int LineWeight
		{
			get { return _LineWeight; }
			set
			{
				if (_LineWeight != value)
				{
					_LineWeight = value;
					Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}

		/// <summary>
		/// Gets/sets the object point style of the layer
		/// </summary>
		public LayerPointStyle PointStyle
		{
			get { return _PointStyle; }
			set
			{
				if (_PointStyle != value)
				{
					_PointStyle = value;
					Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}

		/// <summary>
		/// Gets/sets the object brush style of the layer
		/// </summary>
		public LayerBrushStyle BrushStyle
		{
			get { return _BrushStyle; }
			set
			{
				if (_BrushStyle != value)
				{
					_BrushStyle = value;
					Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}

		/// <summary>
		/// Gets/sets the fill polygons setting of the layer
		/// </summary>
		public bool InFillPolygons
		{
			get { return _InFillPolygons; }
			set
			{
				if (_InFillPolygons != value)
				{
					_InFillPolygons = value;
					Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}

		/// <summary>
		/// Gets/sets the layer opacity 
		/// </summary>
		public double Opacity
		{
			get { return _Opacity; }
			set
			{
				if (_Opacity != value)
				{
					_Opacity = value;
					Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
				}
			}
		}

		/// <summary>
		/// Gets the alpha value to be used in rendering
		/// </summary>
		public Byte DisplayAlpha
		{
			// Maps the 0 to 100 percentage onto 0 to 255 and clamps out of range values, e.g. 50
			// gives 127.5, which Convert.ToByte rounds to 128, and 150 gives 255.
			get {return Convert.ToByte(Math.Min(255.0, Math.Max(0.0, _Opacity * 255.0 / 100.0)));}
		}

		/// <summary>
		/// Gets the ID of the layer
		/// </summary>
		public int ID
		{
			get { return _ID; }
		}

		/// <summary>
		/// Gets a flag indicating if the layer is a user layer
		/// </summary>
		public bool IsCustomLayer
		{
			// ID 0 marks a custom layer; ReadXml maps negative IDs to 0, so those load as custom
			// too.
			get { return _ID == 0; }
		}

	    private bool _IsUserSelectableLayer = true;
        /// <summary>
        /// Is a user selectable layer (so that core layers or layers detached from a group can be hidden)
        /// </summary>
	    public bool IsUserSelectableLayer
	    {
	        get { return _IsUserSelectableLayer; }
            set { _IsUserSelectableLayer = value; }
	    }

        
	    /// <summary>
		/// Gets the count of contained collections in this layer
		/// </summary>
		public int Count
		{
			get { return _Entities.Count; }
		}



		/// <summary>
		/// Gets/sets the group where this layer is owned (linked)
		/// </summary>
		public ILayerGroup Group 
		{ 
			get{ return _Group;} 
			set
			{
				// Unlink must run first, while _Group still points to the old group, or the layer
				// stays in the old group's list. Link throws if the new group already contains
				// this layer.
				Unlink();
				_Group = (BaseLayerGroup)value; 
				Link();
			}
		}

		/// <summary>
		/// Gets the update mask for the layer
		/// </summary>
		public IInvalidationSet UpdateMask 
		{
			get { return _UpdateMask; }
			internal set {_UpdateMask = (SPInvalidationSet)value; }
		}

		/// <summary>
		/// Entity has changed something
		/// </summary>
		public void UpdatedEntity()
		{
			// Passes the update mask only when it has something set; an all valid mask causes no
			// invalidation.
			if (!_UpdateMask.IsValid())
				Invalidate(_UpdateMask);
		}


		/// <summary>
		/// Deletes a layer
		/// </summary>
		/// <param name="withUndo">true/false if undo should be provided whilst deleting</param>
		/// <returns>true/false if it can be deleted</returns>
		public bool Delete(bool withUndo)
		{
			// A layer that is not in a group, or is not in its group's list, cannot be deleted and
			// is left untouched.
			if (_Group == null || _Group.Layers.IndexOf(this) == -1)
				return false;

			// More than 100 entities counts as massive; the flag goes down to each entity delete,
			// and one bulk notification is posted at the end.
			bool massiveDelete = _Entities.Count > 100;

			// The outer transaction wraps the inner one in DeleteEntities, so deleting the
			// entities and the layer undo as a single step.
			if (withUndo && Manager != null)
				Manager.Owner.UndoManager.BeginTransaction(strResources.stDeleteLayer);
			DeleteEntities(withUndo, massiveDelete);
			if (withUndo && Manager != null)
				Manager.Owner.UndoManager.MarkForDeleteUndo(this);
			// After Unlink, Manager still goes through _Group, which Unlink does not clear, so the
			// invalidate and commit below still reach the manager.
			Unlink();

			// Explicit invalidate
			if (Manager != null)
				Manager.Invalidate(SPInvalidationSet.INVLD_LAYERS);
			if (withUndo && Manager != null)
				Manager.Owner.UndoManager.CommitTransaction();

			// post massive delete notification. Necessary due to otherwise global
			// annotation updates on every individual delete
			if (massiveDelete)
				NotificationMgr.PostNotification(new NotificationMassAddDelete());
			 
			return true;
		}

		// OPERATIONS
		/// <summary>
		/// Invalidate the layer from a given state.
		/// </summary>
		/// <param name="mask">invalidation state</param>
		public void Invalidate(IInvalidationSet mask)
		{
			// The change is recorded in the layer's own state even when there is no manager to
			// pass it to.
			_DataState.Union(mask);
			if (Manager != null)
				Manager.Invalidate(mask);
		}

		/// <summary>
		/// Selects all entities
		/// </summary>
		public void SelectEntities()
		{
			foreach (var entity in _Entities)
				entity.Selected = true;
		}

		/// <summary>
		/// Deslects all entities
		/// </summary>
		public void DeSelectEntities()
		{
			foreach (var entity in _Entities)
				entity.Selected = false;
		}

		/// <summary>
		/// Deletes all entities attached to the layer
		/// </summary>
		/// <param name="provideUndo">indicates if undo should be provided</param>
		public void DeleteEntities(bool provideUndo, bool massive = false)
		{
			// Generate list of valid objects
			if (provideUndo && Manager != null)
				Manager.Owner.UndoManager.BeginTransaction(strResources.stDeleteLayerObjects);
			// Entities are copied to a list first because deleting them can change _Entities while
			// it is being walked.
			List<BaseEntity> entities = new List<BaseEntity>(_Entities.Count);
			foreach (BaseEntity e in _Entities)
			{
				// The flag is cleared on every entity first so that one set during an earlier
				// delete does not make this pass skip it.
				e.DeletedFlag = false;
				entities.Add(e);
			}
			// Sorted by Rank ascending and walked from the end, so higher ranked entities are
			// deleted first.
			entities.Sort(new DynamicComparer<BaseEntity>("Rank ASC"));

			for (int i = entities.Count - 1; i >= 0; i--)
			{
				BaseEntity obj = entities[i];
				// An entity already flagged during this pass is skipped so that it is not deleted
				// twice.
				if (!obj.DeletedFlag)
				{
					obj.Delete(provideUndo, massive);
					obj.InvalidateCalculations();
					obj.InvalidateDisplay();
					obj.DeletedFlag = true;
				}
			}
			if (provideUndo && Manager != null)
				Manager.Owner.UndoManager.CommitTransaction();
		}


		// ILayer
		/// <summary>
		/// Gets the collection that this layer is responsible for.
		/// </summary>
		public IList Collection
		{
			get { return null; }
		}


		/// <summary>
		/// Default assignment method
		/// </summary>
		/// <param name="anObj">AssignDataType object</param>
		public virtual void AssignData(object anObj, AssignDataType assignType)
		{
			BaseLayer aLayer = anObj as BaseLayer;
			if (aLayer == null)
				throw new ArgumentException("Attempted AssignData from non BaseLayer object");

			_Name = aLayer._Name;
			_Visible = aLayer._Visible;
			_Locked = aLayer._Locked;
			_Frozen = aLayer._Frozen;
			_ShowText = aLayer._ShowText;
			_ID = aLayer._ID;
			_InFillPolygons = aLayer._InFillPolygons;
			_LayerColor = aLayer._LayerColor;
			_LineStyle = aLayer._LineStyle;
			_BrushStyle = aLayer._BrushStyle;
			_PointStyle = aLayer._PointStyle;
			// The copy keeps a reference to the same group but does not add itself to that group's
			// layer list; entities are not copied.
			_Group = aLayer._Group;
			_Opacity = aLayer._Opacity;
			_LineWeight = aLayer._LineWeight;
			_IsUserSelectableLayer = aLayer._IsUserSelectableLayer;
		}

		/// <summary>
		/// Creates a new layer and assigns it data from this layer
		/// </summary>
		/// <returns>the cloned layer</returns>
		public object Clone()
		{
			BaseLayer aLayer = new BaseLayer();
			aLayer.AssignData(this, AssignDataType.Clone);
			return aLayer;
		}

		/// <summary>
		/// Notification that this object is created or inserted or otherwise linked into
		/// the data base.
		/// </summary>
		public virtual void Link()
		{
			if (_Group != null)
			{
				if(_Group.Layers.Contains(this))
					throw new InvalidOperationException("Group already contains layer");
				_Group.Layers.Add(this);

				if (Manager != null)
					Manager.Invalidate(SPInvalidationSet.INVLD_LAYERS);
			}
		}

		/// <summary>
		/// Notification that this object is deleted or otherwise unlinked from the
		/// database.
		/// </summary>
		public virtual void Unlink()
		{
			if (_Group != null)
			{
				if (!_Group.Layers.Contains(this))
					throw new InvalidOperationException("Group does not contains layer");
				_Group.Layers.Remove(this);
				
				if (Manager != null)
					Manager.Invalidate(SPInvalidationSet.INVLD_LAYERS);
			}
		}

		/// <summary>
		/// Part of the undo interface; layers do not mark edits.
		/// </summary>
		public void MarkEdit()
		{
		}

		/// <summary>
		/// Handle app notification that something has changed - must be called only
		/// AFTER MarkEdit()ed.
		/// </summary>
		/// <param name="uType">the notification type</param>
		public void Invalidate(UndoOperation.UndoOperationType uType)
		{
			if (Manager != null)
			{
				if (uType == UndoOperation.UndoOperationType.New ||
				   uType == UndoOperation.UndoOperationType.Delete)
					Manager.Invalidate(SPInvalidationSet.INVLD_LAYERS);
				else
					Manager.Invalidate(SPInvalidationSet.INVLD_LAYERPROPS);
			}
		}

		/// <summary>
		/// Gets the layers size (in undo terms)
		/// </summary>
		/// <returns>the size</returns>
		public int UndoSize()
		{
			// Every layer counts as size 1, so deleting a large layer still costs only one unit of
			// undo space.
			return 1; // 1 layer per layer ensures no exhaustion of memory cost
		}



		// ---
		// XML

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return (null);
		}

		public virtual void ReadXml(XmlReader reader)
		{
			XmlExtendedReader xmlReader = reader as XmlExtendedReader;
			xmlReader.ReadWrapper();

			_Name = xmlReader.ReadString("Name");
			_ID = xmlReader.ReadInt("ID");
			// Negative stored IDs are clamped to 0.
			if (_ID < 0)
				_ID = 0;

			_Visible = xmlReader.ReadBool("Visible");
			_Locked = xmlReader.ReadBool("Locked");
			_Frozen = xmlReader.ReadBool("Frozen");
			_ShowText = xmlReader.ReadBool("ShowText");
			_InFillPolygons = xmlReader.ReadBool("InFillPolys");
			// A missing Color falls back to red, while a new layer defaults to black.
			_LayerColor = Color.FromArgb(xmlReader.ReadInt("Color", Color.Red.ToArgb()));
			_LineStyle = (BaseLayer.LayerLineStyle)xmlReader.ReadEnum("LineStyle", typeof(BaseLayer.LayerLineStyle));
			_BrushStyle = (BaseLayer.LayerBrushStyle)xmlReader.ReadEnum("BrushStyle", typeof(BaseLayer.LayerBrushStyle));
			// "PointSytle" must keep this exact spelling to match WriteXml and existing files.
			_PointStyle = (BaseLayer.LayerPointStyle)xmlReader.ReadEnum("PointSytle", typeof(BaseLayer.LayerPointStyle));
			// Group is restored as an object reference, and Link is not called, so the group's
			// layer list is not updated here.
			_Group = (BaseLayerGroup)xmlReader.ReadObjectValue("Group");
			_Opacity = xmlReader.ReadDouble("Opacity", 100.0);
			_LineWeight = xmlReader.ReadInt("LineWeight", 1);
			this.HasSelected = xmlReader.ReadBool("HasSelected", true);
		    _IsUserSelectableLayer = xmlReader.ReadBool("IsUserSelectableLayer", true);
			xmlReader.EndWrapper();
		}

		public virtual void WriteXml(XmlWriter writer)
		{
			XmlExtendedWriter xmlWriter = writer as XmlExtendedWriter;
			xmlWriter.WriteWrapper("BaseLayer"); // START

			// Write properties
			xmlWriter.WriteValue("Name", _Name);
			xmlWriter.WriteValue("ID", _ID);
			xmlWriter.WriteValue("Visible", _Visible);
			xmlWriter.WriteValue("Locked", _Locked);
			xmlWriter.WriteValue("Frozen", _Frozen);
			xmlWriter.WriteValue("ShowText", _ShowText);
			xmlWriter.WriteValue("InFillPolys", _InFillPolygons);
			xmlWriter.WriteValue("Color", _LayerColor.ToArgb());
			xmlWriter.WriteValue("LineStyle", _LineStyle);
			xmlWriter.WriteValue("BrushStyle", _BrushStyle);
			// The misspelled key is the stored name that ReadXml expects; changing it breaks
			// loading of existing files.
			xmlWriter.WriteValue("PointSytle", _PointStyle);
			xmlWriter.WriteObjectRef("Group", _Group);
			xmlWriter.WriteValue("Opacity", _Opacity);
			xmlWriter.WriteValue("LineWeight", _LineWeight);
			xmlWriter.WriteValue("HasSelected", this.HasSelected);
			xmlWriter.WriteValue("IsUserSelectableLayer", _IsUserSelectableLayer);

			xmlWriter.EndWrapper(); // END
		}
	}
}
