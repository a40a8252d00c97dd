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
	/// Class EVGridTool.
	/// </summary>
	public class EVGridTool : BaseTool
	{
		#region Construction
		/// <summary>
		/// Initializes a new instance of the <see cref="EVGridTool"/> class.
		/// </summary>
		public EVGridTool()
			: base()
		{
			// A State tool toggles a setting on each click rather than staying active to take
			// mouse input.
			_ToolType = ToolMode.State;
			_ToolName = Properties.strResources.stEVGridTool;
			_ToolHint = Properties.strResources.stEVGridToolHint;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EVGridTool"/> class.
		/// </summary>
		/// <param name="button">The button.</param>
		public EVGridTool(BarCheckItem button)
			: base(button, null, null)
		{
			_ToolType = ToolMode.State;
			_ToolName = Properties.strResources.stEVGridTool;
			_ToolHint = Properties.strResources.stEVGridToolHint;
		}
		#endregion

		#region Populating

		/// <summary>
		/// Populates the popup menu.
		/// </summary>
		/// <param name="popup">The popup.</param>
		public override void PopulatePopupMenu(PopupMenu popup)
		{
			// This tool offers no right-click entries of its own, so the menu is only emptied.
			popup.ClearLinks();
		}
		#endregion

		#region Events

		/// <summary>
		/// Called when clicked.
		/// </summary>
		public override void OnClick()
		{
			// The grid flag is flipped first so that the redraw and the button check both read the
			// new value.
			_Manager.EditView.ShowGrid = !_Manager.EditView.ShowGrid;
			_Manager.EditView.RefreshViewImmediate(null);
			SetState();
		}
		#endregion

		#region State
		/// <summary>
		/// Sets the state.
		/// </summary>
		public override void SetState()
		{
			// With the parameterless constructor the button may be absent or another item type, in
			// which case nothing is checked.
			if (_Button is BarCheckItem)
			{
				((BarCheckItem)_Button).Checked = _Manager.EditView.ShowGrid;
			}
		}
		#endregion
	}
}
