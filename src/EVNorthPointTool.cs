using OpenTK;
using OpenTK.Graphics;
using IO = System.IO;
using DevExpress.XtraEditors;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Controls;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
	/// <summary>
	/// Summary description for EVNorthPoint.
	/// </summary>
	public class EVNorthPointTool : BaseTool
	{
		#region Construction
		/// <summary>
		/// Initializes a new instance of the <see cref="EVNorthPointTool"/> class.
		/// </summary>
		public EVNorthPointTool()
			: base()
		{
			// A Design tool adds entities to the model, unlike the View tools that only move the
			// camera.
			_ToolType = ToolMode.Design;
			_ToolName = Properties.strResources.stNorthPointTool;
			_ToolHint = Properties.strResources.stNorthPointToolHint;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EVNorthPointTool"/> class.
		/// </summary>
		/// <param name="button">The button.</param>
		public EVNorthPointTool(BarButtonItem button)
			: base(button)
		{
			_ToolType = ToolMode.Design;
			_ToolName = Properties.strResources.stNorthPointTool;
			_ToolHint = Properties.strResources.stNorthPointToolHint;
		}
		#endregion

		#region Cursor
		/// <summary>
		/// Gets or sets the cursor.
		/// </summary>
		/// <value>The cursor.</value>
		public override System.Windows.Forms.Cursor Cursor
		{
			get
			{
				// A new cursor is built from the embedded resource on every read, so callers get a
				// fresh instance each time.
				IO.Stream stream = new IO.MemoryStream(Properties.Resources.PointTool);
				return new System.Windows.Forms.Cursor(stream);
			}
		}
		#endregion

		#region Populating

		/// <summary>
		/// Populates the popup menu.
		/// </summary>
		/// <param name="popup">The popup.</param>
		public override void PopulatePopupMenu(PopupMenu popup)
		{
			popup.ClearLinks();
			// The close entry is created per popup and wired to the base close handler.
			BarItem bi = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseTool);
			bi.ItemClick += new ItemClickEventHandler(mnuClose_Click);
			popup.AddItem(bi);
			// The coordinates item is kept in a field so BeforePopup can sync its check mark each
			// time the menu opens.
			_mnuCoords = new BarCheckItem(_Manager._BarManager, false);
			_mnuCoords.Caption = Properties.strResources.stCoordsBox;
			_mnuCoords.ItemClick += new ItemClickEventHandler(mnuCoords_Click);
			popup.AddItem(_mnuCoords);
			bi = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseMenu);
			popup.AddItem(bi);
			// The second name is passed as an alternative item to add when the first is not
			// available.
			SafeAddPopupItem(popup, "mnuViewResetOrientation", "mnuViewBlastView");
		}

		/// <summary>
		/// Befores the popup.
		/// </summary>
		/// <param name="menu">The menu.</param>
		public override void BeforePopup(PopupMenu menu)
		{
			// This needs PopulatePopupMenu to have run first, or _mnuCoords is still null.
			_mnuCoords.Checked = _Manager.ShowCoordinates;
		}
		#endregion

		#region Events

		/// <summary>
		/// Called when [mouse down].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseDown(System.Windows.Forms.MouseEventArgs e)
		{
			// Only a left click places the marker; other buttons fall through to the popup menu.
			if (e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				T3DVector coords = new T3DVector();
				_Manager.EditView.ScreenToWorld(e.Location.X, e.Location.Y, coords);
				MarkPoint(coords);
				// The tool closes after a single placement, so each north marker needs a fresh
				// activation.
				_Manager.CloseTool(this);
				_Manager.EditView.RefreshViewImmediate(null);
			}
		}

		/// <summary>
		/// Called when [mouse still].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseStill(System.Windows.Forms.MouseEventArgs e)
		{
		}

		/// <summary>
		/// Called when [mouse move].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseMove(System.Windows.Forms.MouseEventArgs e)
		{
		}

		/// <summary>
		/// Called when [mouse up].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseUp(System.Windows.Forms.MouseEventArgs e)
		{
		}

		/// <summary>
		/// Called when [mouse click].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseClick(System.Windows.Forms.MouseEventArgs e)
		{
		}

		/// <summary>
		/// Called when [cancel entry].
		/// </summary>
		/// <param name="esc">if true then [esc].</param>
		public override void OnCancelEntry(bool esc)
		{
			// Only an Escape cancel closes the tool; a non-Escape cancel leaves it active.
			if (esc)
			{
				_Manager.CloseTool(this);
				_Manager.EditView.RefreshViewImmediate(null);
			}
		}

		/// <summary>
		/// Called when [click].
		/// </summary>
		public override void OnClick()
		{
		}

		/// <summary>
		/// Marks the point.
		/// </summary>
		/// <param name="coords">The coords.</param>
		public override void MarkPoint(T3DVector coords)
		{
			// Creating the entity, adding it and marking it for undo all happen inside one
			// transaction, so a single undo step removes the marker.
			_Manager.EntityOwner.UndoManager.BeginTransaction(Properties.strResources.stAddNorthPoint);
			NorthPointClass north = new NorthPointClass(coords, _Manager.EntityOwner.LayerManager.DefaultLayer);
			// The default layer is forced visible so a marker placed on a hidden layer still
			// shows.
			north.Layer.Visible = true;
			_Manager.EntityOwner.AddEntity(north, false);
			_Manager.EntityOwner.UndoManager.MarkForAddUndo(north);
			_Manager.EntityOwner.UndoManager.CommitTransaction();
			_Manager.EntityOwner.RefreshViews(false);
		}
		#endregion
	}
}
