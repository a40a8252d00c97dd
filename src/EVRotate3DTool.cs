using System;
using System.Linq;
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics;
using IO = System.IO;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Controls;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
	/// <summary>
	/// Class EVRotate3DTool.
	/// </summary>
	public class EVRotate3DTool : BaseTool
	{
		#region Variables
		private bool _Dragging = false;
		private System.Windows.Forms.Cursor _EyeCursor;
		private System.Drawing.Point _MouseDownStart;
		private int _LastX;
		private int _LastY;
		private bool _Zrotate;
		#endregion

		#region Construction
		/// <summary>
		/// Initializes a new instance of the <see cref="EVRotate3DTool"/> class.
		/// </summary>
		public EVRotate3DTool()
			: base()
		{
			_ToolType = ToolMode.View;
			_ToolName = Properties.strResources.stEVRotate3DTool;
			_ToolHint = Properties.strResources.stEVRotate3DToolHint;
			// The eye cursor is made once and reused to show that a pick target is under the
			// mouse.
			_EyeCursor = new System.Windows.Forms.Cursor(new IO.MemoryStream(Properties.Resources.Eye));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EVRotate3DTool"/> class.
		/// </summary>
		/// <param name="button">The button.</param>
		public EVRotate3DTool(BarButtonItem button)
			: base(button)
		{
			_ToolType = ToolMode.View;
			_ToolName = Properties.strResources.stEVRotate3DTool;
			_ToolHint = Properties.strResources.stEVRotate3DToolHint;
			_EyeCursor = new System.Windows.Forms.Cursor(new IO.MemoryStream(Properties.Resources.Eye));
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
			SafeAddPopupItem(popup, "mnuViewPlanView");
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
				// Shift chosen at press time fixes the mode for the whole drag: it turns about the
				// vertical axis instead of orbiting freely.
				if (IsShiftDown())
				{
					_Zrotate = true;
				}
				else
				{
					_Zrotate = false;
				}
				// When a target was picked with Ctrl, the press re-centres the view on the picked
				// point and does not start a drag.
				if (_TargetObject != null)
				{
					T3DVector coords = new T3DVector();
					_Manager.EditView.ScreenToWorld(e.Location.X, e.Location.Y, coords);
					// The picked point is snapped through the object's Join using the grip found
					// at pick time.
					_TargetObject.Join(e.Location.X, e.Location.Y, _TargetGrip, ref coords);
					_Manager.EditView.SetCentreView(coords);
				}
				else
				{
					_Manager.EditView.PushTransformer();
					_MouseDownStart = e.Location;
					_Dragging = true;
					_Manager.EditView.SetFastDraw();
				}
			}
		}

		/// <summary>
		/// Called when [key down].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.KeyEventArgs"/> instance containing the event data.</param>
		public override void KeyDown(KeyEventArgs e)
		{
			// With Ctrl held, the object under the last mouse position is picked at once, so the
			// user need not wait for a still event.
			if (IsControlDown())
			{
				if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
				{
					_TargetGrip = -1;
					_TargetObject = null;
					object hitEntity; object hitObject;
					if (_Manager.EditView.TestPickObject(_LastX, _LastY, out hitEntity, out hitObject, false))
					{
						// If the hit entity is not an EVBaseViewObject, this cast yields null and
						// the next line would throw.
						_TargetObject = hitEntity as EVBaseViewObject;
						_TargetGrip = _TargetObject.CheckGrips(_LastX, _LastY);
						_Manager.EditView.ViewCursor = _EyeCursor;
					}
				}
			}
		}

		/// <summary>
		/// Called when [key up].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.KeyEventArgs"/> instance containing the event data.</param>
		public override void KeyUp(KeyEventArgs e)
		{
			// The cursor goes back to the tool's normal cursor once Ctrl is released.
			if (!IsControlDown() && _Manager != null && _Manager.EditView != null)
			{
				_Manager.EditView.ViewCursor = _Manager.CurrentCursor;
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
				if (_Zrotate)
				{
					// This is the same centre-relative turn as in the north tool: within 10 pixels
					// of the centre there is no rotation, and the sign comes from the cross
					// product.
					double radius = Distance(_MouseDownStart, ((EVOpenGLControl)_Manager.EditView).ScreenCentre);
					if (radius > 10)
					{
						//get the current angle
						double angle = Math.Atan2(Distance(_MouseDownStart, e.Location), radius);
						//calculate clockwise or anti-clockwise for 3d viewpoint
						double turning = (_MouseDownStart.X - ((EVOpenGLControl)_Manager.EditView).ScreenCentre.X) * (e.Location.Y - _MouseDownStart.Y) -
							(_MouseDownStart.Y - ((EVOpenGLControl)_Manager.EditView).ScreenCentre.Y) * (e.Location.X - _MouseDownStart.X);
						_Manager.EditView.RotateZ(Math.Sign(turning) * angle);
					}
					_MouseDownStart = e.Location;
				}
				else
				{
					// Orbiting uses the pixel delta since the last move along each axis.
					_Manager.EditView.Rotate(e.Location.X - _MouseDownStart.X, e.Location.Y - _MouseDownStart.Y);
					_MouseDownStart = e.Location;
				}
			}
			// Any movement drops the pick target, so a re-centre only happens if the mouse stayed
			// still or Ctrl was pressed at the current spot.
			_TargetGrip = -1;
			_TargetObject = null;
			// The last position is kept for KeyDown, which has no mouse coordinates of its own.
			_LastX = e.Location.X;
			_LastY = e.Location.Y;
		}

		/// <summary>
		/// Called when [mouse still].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseStill(System.Windows.Forms.MouseEventArgs e)
		{
			// The target is cleared first, so a still event without Ctrl leaves no pick target
			// behind.
			_TargetGrip = -1;
			_TargetObject = null;
			if (IsControlDown())
			{
				object hitEntity; object hitObject;
				if (_Manager.EditView.TestPickObject(e.Location.X, e.Location.Y, out hitEntity, out hitObject, false))
				{
					_TargetObject = hitEntity as EVBaseViewObject;
					_TargetGrip = _TargetObject.CheckGrips(e.Location.X, e.Location.Y);
					_Manager.EditView.ViewCursor = _EyeCursor;
				}
			}
		}

		/// <summary>
		/// Called when [mouse up].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseUp(System.Windows.Forms.MouseEventArgs e)
		{
			_Dragging = false;
			// After release the mode defaults to vertical-axis rotation, but the next press resets
			// it from the Shift state.
			_Zrotate = true;
			_Manager.EditView.ClearFastDraw();
			_Manager.EditView.RefreshViewImmediate(null);
		}

		/// <summary>
		/// Called when [mouse click].
		/// </summary>
		/// <param name="e">The <see cref="System.Windows.Forms.MouseEventArgs"/> instance containing the event data.</param>
		public override void MouseClick(System.Windows.Forms.MouseEventArgs e)
		{
		}

		/// <summary>
		/// Called when [click].
		/// </summary>
		public override void OnClick()
		{
		}
		#endregion
	}
}
