using System;
using OpenTK;
using OpenTK.Graphics;
using IO = System.IO;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Controls;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
	/// <summary>
	/// Summary description for EVNorth.
	/// </summary>
	public class EVNorthTool : BaseTool
	{
		#region Variables
		private bool _Dragging = false;
		private System.Drawing.Point _MouseDownStart;
		#endregion

		#region Construction
		/// <summary>
		/// Initializes a new instance of the <see cref="EVNorthTool"/> class.
		/// </summary>
		public EVNorthTool()
			: base()
		{
			// A View tool changes only the camera and leaves the model untouched.
			_ToolType = ToolMode.View;
			_ToolName = Properties.strResources.stEVNorthTool;
			_ToolHint = Properties.strResources.stEVNorthToolHint;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EVNorthTool"/> class.
		/// </summary>
		/// <param name="button">The button.</param>
		public EVNorthTool(BarButtonItem button)
			: base(button)
		{
			_ToolType = ToolMode.View;
			_ToolName = Properties.strResources.stEVNorthTool;
			_ToolHint = Properties.strResources.stEVNorthToolHint;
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
				IO.Stream stream = new IO.MemoryStream(Properties.Resources.Rotate);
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
			SafeAddPopupItem(popup, "mnuZoomAllTool");
			SafeAddPopupItem(popup, "mnuZoomInTool");
			SafeAddPopupItem(popup, "mnuZoomOutTool");
			SafeAddPopupItem(popup, "mnuUndoZoomTool");
			SafeAddPopupItem(popup, "mnuViewResetOrientation", "mnuViewBlastView");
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
				// The current view transform is saved before dragging starts, presumably so the
				// zoom undo entry can return to it.
				_Manager.EditView.PushTransformer();
				_MouseDownStart = e.Location;
				_Dragging = true;
			}
		}

		/// <summary>
		/// Distances the specified p1.
		/// </summary>
		/// <param name="p1">The p1.</param>
		/// <param name="p2">The p2.</param>
		/// <returns>System.Double.</returns>
		private double Distance(System.Drawing.Point p1, System.Drawing.Point p2)
		{
			// The products are taken in int, so very large coordinate gaps could overflow before
			// the square root is applied.
			return Math.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
		}

		/// <summary>
		/// Called when [mouse move].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseMove(System.Windows.Forms.MouseEventArgs e)
		{
			if (_Dragging)
			{
				// The radius is the distance from the view centre to the previous mouse point, not
				// to the press point, because _MouseDownStart advances on every move.
				double radius = Distance(_MouseDownStart, ((EVOpenGLControl)_Manager.EditView).ScreenCentre);
				// Near the centre the turn direction is unstable, so motion within 10 pixels of it
				// does not rotate the view.
				if (radius > 10)
				{
					//get the current angle
					double angle = Math.Atan2(Distance(_MouseDownStart, e.Location), radius);
					//calculate clockwise or anti-clockwise for 3d viewpoint
					double turning = (_MouseDownStart.X - ((EVOpenGLControl)_Manager.EditView).ScreenCentre.X) * (e.Location.Y - _MouseDownStart.Y) -
						(_MouseDownStart.Y - ((EVOpenGLControl)_Manager.EditView).ScreenCentre.Y) * (e.Location.X - _MouseDownStart.X);
					// The cross product's sign gives the direction. For example, with the centre
					// at (100,100), a start of (200,100) and a move to (200,110), turning = 100*10
					// - 0*0 = 1000, which is positive.
					_Manager.EditView.RotateZ(Math.Sign(turning) * angle);
				}
				// The start point is updated even when no rotation happened, so each step is
				// measured incrementally from the last position.
				_MouseDownStart = e.Location;
			}
		}

		/// <summary>
		/// Called when [mouse up].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseUp(System.Windows.Forms.MouseEventArgs e)
		{
			_Dragging = false;
		}

		/// <summary>
		/// Closes this instance.
		/// </summary>
		public override void Closing()
		{
			// Dragging is reset so a tool closed in mid-drag does not resume rotating when it is
			// next activated.
			_Dragging = false;
		}
		#endregion
	}
}
