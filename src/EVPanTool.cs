using OpenTK;
using OpenTK.Graphics;
using IO = System.IO;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Controls;

namespace Galmevo.EVLibrary
{
	/// <summary>
	/// Class EVPanTool.
	/// </summary>
	public class EVPanTool : BaseTool
	{
		#region Variables
		private bool _Dragging = false;
		private System.Drawing.Point _MouseDownStart;
		#endregion

		#region Construction
		/// <summary>
		/// Initializes a new instance of the <see cref="EVPanTool"/> class.
		/// </summary>
		public EVPanTool()
			: base()
		{
			_ToolType = ToolMode.View;
			_ToolName = Properties.strResources.stEVPanTool;
			_ToolHint = Properties.strResources.stEVPanToolHint;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EVPanTool"/> class.
		/// </summary>
		/// <param name="button">The button.</param>
		public EVPanTool(BarButtonItem button)
			: base(button)
		{
			_ToolType = ToolMode.View;
			_ToolName = Properties.strResources.stEVPanTool;
			_ToolHint = Properties.strResources.stEVPanToolHint;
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
				IO.Stream stream = new IO.MemoryStream(Properties.Resources.Pan);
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
			BarItem bi = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseTool);
			bi.ItemClick += new ItemClickEventHandler(mnuClose_Click);
			popup.AddItem(bi);
			popup.AddItem(_Manager._BarManager.Items["mnuZoomAllTool"]);
			popup.AddItem(_Manager._BarManager.Items["mnuZoomInTool"]);
			popup.AddItem(_Manager._BarManager.Items["mnuZoomOutTool"]);
			popup.AddItem(_Manager._BarManager.Items["mnuUndoZoomTool"]);
			SafeAddPopupItem(popup, "mnuViewPlanView");
		}
		#endregion

		#region Events

		/// <summary>
		/// Called when [mouse down].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseDown(System.Windows.Forms.MouseEventArgs e)
		{
			if (e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				// The view transform is saved before panning so the pan can be undone as a zoom
				// step.
				_Manager.EditView.PushTransformer();
				_MouseDownStart = e.Location;
				_Dragging = true;
				// Fast drawing keeps redraws during the drag cheap; MouseUp clears it and then
				// forces one full redraw.
				_Manager.EditView.SetFastDraw();
			}
		}

		/// <summary>
		/// Called when [mouse move].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseMove(System.Windows.Forms.MouseEventArgs e)
		{
			if (_Dragging)
			{
				// The pan is applied as a pixel delta since the last move, not since the press.
				_Manager.EditView.Pan(e.Location.X - _MouseDownStart.X, e.Location.Y - _MouseDownStart.Y);
				_MouseDownStart = e.Location;
			}
		}

		/// <summary>
		/// Called when [mouse up].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseUp(System.Windows.Forms.MouseEventArgs e)
		{
			// The drag ends on any button release, even though only a left press starts one.
			_Dragging = false;
			_Manager.EditView.ClearFastDraw();
			_Manager.EditView.RefreshViewImmediate(null);
		}

		/// <summary>
		/// Closes this instance.
		/// </summary>
		public override void Closing()
		{
			// Fast draw is not cleared here, only the drag flag.
			_Dragging = false;
		}
		#endregion
	}
}
