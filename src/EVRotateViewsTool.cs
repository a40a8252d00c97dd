using System;
using OpenTK;
using OpenTK.Graphics;
using IO = System.IO;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Controls;

namespace Galmevo.EVLibrary
{
	/// <summary>
	/// Class EVRotateViewsTool.
	/// </summary>
	public class EVRotateViewsTool : BaseTool
	{
		#region Construction
		/// <summary>
		/// Initializes a new instance of the <see cref="EVRotateViewsTool"/> class.
		/// </summary>
		public EVRotateViewsTool()
			: base()
		{
			// An Action tool runs once on click and does not take over mouse input.
			_ToolType = ToolMode.Action;
			_ToolName = Properties.strResources.stEVRotateViewsTool;
			_ToolHint = Properties.strResources.stEVRotateViewsToolHint;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EVRotateViewsTool"/> class.
		/// </summary>
		/// <param name="button">The button.</param>
		public EVRotateViewsTool(BarButtonItem button)
			: base(button)
		{
			_ToolType = ToolMode.Action;
			_ToolName = Properties.strResources.stEVRotateViewsTool;
			_ToolHint = Properties.strResources.stEVRotateViewsToolHint;
		}
		#endregion

		#region Populating

		/// <summary>
		/// Populates the popup menu.
		/// </summary>
		/// <param name="popup">The popup.</param>
		public override void PopulatePopupMenu(PopupMenu popup)
		{
			// This tool has no right-click entries of its own, so the menu is only emptied.
			popup.ClearLinks();
		}
		#endregion

		#region Events

		/// <summary>
		/// Called when [click].
		/// </summary>
		public override void OnClick()
		{
			// The work is handed to the edit view, which rotates the linked views; this tool keeps
			// no state of its own.
			_Manager.EditView.RotateViews();
		}
		#endregion
	}
}
