using Galmevo.Utils;
using Galmevo.WinForms;
using DevExpress.XtraBars;
using Galmevo.EVLibrary.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Keys = System.Windows.Forms.Keys;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// BaseTool for editing objects in the editing window. This base class 
    /// implements most of the event processing for mouse and keyboard message. 
    /// Tools must override and implement the mouse and keyboard events they wish to process.
    /// </summary>
    public abstract class BaseTool
    {
        /// <summary>
        /// access to keyboard state
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vkey);
        /// <summary>
        /// The owning manager; most members dereference it without a null check, so a tool is only
        /// usable once Manager is set.
        /// </summary>
        protected ToolManager _Manager = null;          // ownership reference
        protected ToolMode _ToolType = ToolMode.Design; // toolrec type
        protected BarBaseButtonItem _Button = null;     // initiating button (can't just use imagelist because buttonitem 
                                                        // can be of two types
        protected BarCheckItem _mnuCoords = null;       // popup context menu entry
        protected readonly Stack<T3DVector> _SavedMouseLocations = new Stack<T3DVector>();
        protected bool _IsClosing = false;
        protected string _ToolName = "BaseTool";        // cursor tracking name
        protected string _ToolHint = "";
        protected int _TargetGrip = -1;                 // suitable join being actively searched for
        protected EVBaseViewObject _TargetObject = null;    // suitable join being actively searched for

        /// <summary>
        /// Optional callbacks set at construction and only invoked when not null.
        /// </summary>
        protected readonly AfterPopulatePopupDelegate _AfterPopulatePopup;
        protected readonly BeforePopupDelegate _BeforePopup;

        public BaseTool() { }

        public BaseTool(BarBaseButtonItem button, AfterPopulatePopupDelegate afterPopulatePopup = null, BeforePopupDelegate beforePopup = null) { 
            _Button = button;
            // The button passed in must not be null; it is made visible as soon as the tool is
            // built.
            _Button.Visibility = BarItemVisibility.Always;

            _AfterPopulatePopup = afterPopulatePopup;
            _BeforePopup = beforePopup;
        }

        #region Simple Property Access

        /// <summary>
        /// Manager  - manager that has created this tool
        /// </summary>
        public ToolManager Manager { get { return _Manager; } set { _Manager = value; } }

        /// <summary>
        /// Button - button that started the tool
        /// </summary>
        public BarBaseButtonItem Button { get { return _Button; } set { _Button = value; } }

        /// <summary>
        /// Gets the Mouse cursor for the tool.
        /// </summary>
        public virtual System.Windows.Forms.Cursor Cursor { get { return System.Windows.Forms.Cursors.Default; } }

        /// <summary>
        /// ToolName
        /// </summary>
        public string ToolName { get { return _ToolName; } }

        /// <summary>
        /// ToolHint
        /// </summary>
        public string ToolHint { get { return _ToolHint; } }

        /// <summary>
        /// ToolType
        /// </summary>
        public ToolMode ToolType { get { return _ToolType; } }

        /// <summary>
        /// IsControlDown
        /// </summary>
        public bool IsControlDown() { return (System.Windows.Forms.Control.ModifierKeys & Keys.Control) != 0; }

        /// <summary>
        /// IsShiftDown
        /// </summary>
        public bool IsShiftDown() { return (System.Windows.Forms.Control.ModifierKeys & Keys.Shift) != 0; }

        /// <summary>
        /// Bit 0x8000 of GetAsyncKeyState means the key is down right now, even if this window has
        /// not yet seen the key message.
        /// </summary>
        public bool IsKeyPressed(Keys key) { return (GetAsyncKeyState((int)key) & 0x8000) != 0; }

        /// <summary>
        /// IsClosing - indicates a forced close (esc) for e.g. move (so that we know to call base.onclose )
        /// </summary>
        public bool IsClosing { get { return _IsClosing; } set { _IsClosing = value; } }

        /// <summary>
        /// SetMousePosition
        /// </summary>
        public void SetMousePosition(int x, int y)
        {
            // Converts view-client coordinates to screen coordinates; does nothing if the view is
            // not a WinForms control.
            if (_Manager != null && _Manager.EditView is System.Windows.Forms.Control)
            {
                Point pt2 = (_Manager.EditView as System.Windows.Forms.Control).PointToScreen(new Point(x, y));
                System.Windows.Forms.Cursor.Position = pt2;
            }
        }

        /// <summary>
        /// Closes this tool
        /// </summary>
        public void Close()
        {
            // The IsClosing flag is set only for the length of CloseTool, so handlers that run
            // during the close can tell it is forced.
            IsClosing = true;
            _Manager.CloseTool(this);
            IsClosing = false;
        }

        /// <summary>
        /// Snapping policy
        /// </summary>
        public bool AllowSnap
        {
            get
            {
                // With no manager, snapping is off and SnapSelectedOnly defaults to true.
                if (_Manager == null)
                    return false;
                else
                    return _Manager._AllowSnap;
            }
        }

        /// <summary>
        /// Snapping policy
        /// </summary>
        public bool SnapSelectedOnly
        {
            get
            {
                if (_Manager == null)
                    return true;
                else
                    return _Manager._SnapSelectedOnly;
            }
        }

        #endregion

        #region PopulatePopupMenu & Menu Event Handlers

        /// <summary>
        /// Sets up the default popupMenu - can be overridden by any tool type (don't eg. want to zoom in encircling tool)
        /// </summary>
        public virtual void PopulatePopupMenu(PopupMenu popup)
        {
            popup.ClearLinks();
            // Links are cleared first, so the callback always starts from an empty menu.
            _AfterPopulatePopup?.Invoke(_Manager._BarManager, popup);
        }

        #endregion

        #region Mouse and Keyboard Handling routines

        /// <summary>
        /// Processes MouseDown events
        /// </summary>
        public virtual void MouseDown(MouseEventArgs e) { }

        /// <summary>
        /// Processes MouseDown events
        /// </summary>
        public virtual void DelayedMouseDown(MouseEventArgs e, bool doubleClick) { }

        /// <summary>
        /// Processes MouseMove event
        /// </summary>
        public virtual void MouseMove(MouseEventArgs e) { }

        /// <summary>
        /// Process MouseWheel event
        /// </summary>
        public virtual void MouseWheel(MouseEventArgs e) { }

        /// <summary>
        /// Processes MouseLeave event
        /// </summary>
        public virtual void MouseLeave(EventArgs e) { }

        /// <summary>
        /// Processes MouseUp event
        /// </summary>
        public virtual void MouseUp(MouseEventArgs e) { }

        /// <summary>
        /// Processes MouseClick event
        /// </summary>
        public virtual void MouseClick(MouseEventArgs e) { }

        /// <summary>
        /// Processes DoubleClick event
        /// </summary>
        public virtual void DoubleClick(EventArgs e) { }

        /// <summary>
        /// called on a timer from within tool manager if active tool and no mouse movement
        /// </summary>
        public virtual void MouseStill(MouseEventArgs e)
        {
            // The target is cleared before picking, so a miss leaves no old target behind.
            _TargetGrip = -1;
            _TargetObject = null;
            if (_Manager.EditView.TestPickObject(e.Location.X, e.Location.Y, out Object aObject, out Object subSelectOwner, SnapSelectedOnly))
            {
                _TargetObject = aObject as EVBaseViewObject;
                // The cast assumes the picked object is an EVBaseViewObject; any other type gives
                // null and this call throws.
                _TargetGrip = _TargetObject.CheckGrips(e.Location.X, e.Location.Y);
            }
        }

        /// <summary>
        /// Check for snapping to topology under cursor. When a suitable object is identified
        /// this moves the cursor onto the exact point to join to it.
        /// </summary>
        public virtual void SnapToTarget(Point location)
        {
            if (_Manager == null || _Manager.EditView == null)
                return;

            // Holding Control stops snapping.
            if (AllowSnap && _TargetObject != null && !IsControlDown() && _TargetObject.CanJoin(_TargetGrip))
            {
                // When only selected objects may be snapped to, a hit that is not on a grip is
                // ignored.
                if (_Manager._SnapSelectedOnly && _TargetGrip < 0)
                    return;

                T3DVector s2w = new T3DVector();
                _Manager.EditView.ScreenToWorld(location.X, location.Y, s2w);
                // Join may change the world point to the exact join position, and that changed
                // point becomes the mouse reference.
                _TargetObject.Join(location.X, location.Y, _TargetGrip, ref s2w);
                _Manager.SetMouseRefPoint(s2w, true);
                _Manager.EditView.ViewCursor = Cursors.Cross;
            }
        }

        /// <summary>
        /// Check for snapping to topology under cursor. When a suitable object is identified
        /// this moves the cursor onto the exact point to join to it.
        /// </summary>
        public virtual void SnapToTarget(Point location, T3DVector coord)
        {
            if (_Manager == null || _Manager.EditView == null)
                return;
            // The coordinate is always set to the plain cursor world position, so it is valid even
            // when no snap happens.
            _Manager.EditView.ScreenToWorld(location.X, location.Y, coord);

            _TargetGrip = -1;
            _TargetObject = null;
            if (_Manager.EditView.TestPickObject(location.X, location.Y, out Object aObject, out Object subSelectOwner, SnapSelectedOnly))
            {
                _TargetObject = aObject as EVBaseViewObject;
                _TargetGrip = _TargetObject.CheckGrips(location.X, location.Y);
            }

            // This overload picks again itself rather than relying on MouseStill, so the target
            // matches this location.
            if (AllowSnap && _TargetObject != null && !IsControlDown() && _TargetObject.CanJoin(_TargetGrip))
            {
                if (_Manager._SnapSelectedOnly && _TargetGrip < 0)
                    return;

                _Manager.EditView.ScreenToWorld(location.X, location.Y, coord);
                _TargetObject.Join(location.X, location.Y, _TargetGrip, ref coord);
                _Manager.SetMouseRefPoint(coord, true);
                _Manager.EditView.ViewCursor = Cursors.Cross;
            }
        }


        /// <summary>
        /// Check for snapping to topology under cursor. When a suitable object is identified
        /// this moves the cursor onto the exact point to join to it.
        /// </summary>
        public virtual void SnapToTarget(int x, int y, T3DVector coord)
        {
            if (_Manager?.EditView == null)
                return;

            _TargetGrip = -1;
            _TargetObject = null;
            if (_Manager.EditView.TestPickObject(x, y, out Object aObject, out Object subSelectOwner, SnapSelectedOnly))
            {
                _TargetObject = aObject as EVBaseViewObject;
                _TargetGrip = _TargetObject.CheckGrips(x, y);
            }

            // Unlike the other overloads, this one has no selected-only grip check and does not
            // set coord when no snap happens.
            if (AllowSnap && _TargetObject != null && !IsControlDown() && _TargetObject.CanJoin(_TargetGrip))
            {
                _Manager.EditView.ScreenToWorld(x, y, coord);
                _TargetObject.Join(x, y, _TargetGrip, ref coord);
                _Manager.SetMouseRefPoint(coord, true);
                _Manager.EditView.ViewCursor = Cursors.Cross;
            }
        }

        /// <summary>
        /// Proxies view test pick routines for the tools
        /// </summary>
        public virtual void WorldToScreen(T3DVector coords, ref int x, ref int y)
        {
            if (_Manager == null || _Manager.EditView == null)
                return;
            Point ret = _Manager.EditView.WorldToScreen(coords);
            x = ret.X;
            y = ret.Y;
        }

        /// <summary>
        /// Handle a mouse click (range of keys)
        /// </summary>
        public virtual void OnClick() { }

        /// <summary>
        /// A state tool shows its setting on its button (ToolManager.SetStates).
        /// </summary>
        public virtual void SetState() { }

        /// <summary>
        /// Handle esc / rmb
        /// </summary>
        public virtual void OnCancelEntry(bool esc) { }

        #endregion

        #region Keyboard processing

        /// <summary>
        /// KeyPress
        /// </summary>
        public virtual void KeyPress(KeyPressEventArgs e)
        {
            // Typing 's' toggles the saved snap setting instead of being handled by the tool.
            if (e.KeyChar == 's' || e.KeyChar == 'S')
                ToggleSnapToObject();

            // Character 27 is Escape and character 8 is Backspace.
            if (e.KeyChar == (char)27)
                OnCancelEntry(true);

            if (e.KeyChar == (char)8)
                BackspacePressed(IsControlDown());
        }

        /// <summary>
        /// BackspacePressed - a function that can be overriden to handle when backspace or 
        /// control-backspace is pressed in tool estate.
        /// </summary>
        public virtual void BackspacePressed(bool controlKeyPressed) { }

        public virtual void KeyDown(KeyEventArgs e) { }

        public virtual void KeyUp(KeyEventArgs e) { }

        #endregion

        /// <summary>
        /// place to draw vector stuff over object geometry as it is viewed (useful for snap point depiction, e.g. [v2.08: doesn't inherit from mfcview]
        /// </summary>
        public virtual void AfterRender(EVOpenGLControl control) { }

        /// <summary>
        /// called after the view has been rotated or scrolled (keep your locations in WC's (e.g. drops focus, in centroid etc.) [v2.08: doesn't inherit from mfcview]
        /// </summary>
        public virtual void ViewportChanged() { }

        /// <summary>
        /// used when calling on a tool to set its future point(s) to be relative to a certain location (e.g. copying entities)
        /// </summary>
        /// <param name="coords"></param>
        public virtual void MarkPoint(T3DVector coords) { }

        /// <summary>
        /// Allow tool installed in parent owner to add menu program
        /// </summary>
        public virtual void BeforePopup(PopupMenu menu)
        {
            _BeforePopup?.Invoke(_Manager._BarManager, menu);
        }

        /// <summary>
        /// called as tool is closed - override to clean anything up + call manager to clear tool [v2.08: doesn't inherit from mfcview]
        /// </summary>
        public virtual void Closing() { }

        /// <summary>
        /// dictates whether to allow the tool to close - eg. in the zoom drag tools were the mouse is busy
        /// [v2.08: doesn't inherit from mfcview]
        /// </summary>
        public virtual bool CanClose() { return true; }

        /// <summary>
        /// for multi state tools (happens if tool busy with popup)
        /// </summary>
        public virtual bool ToolBusy() { return false; }

        public virtual void ClearProject() { }

        public virtual void NotifyPrefsUpdate() { }

        public virtual void NotifyCultureUpdate() { }

        public virtual void NotifyOwnerRefreshed() { }

        public virtual void ResetDefaults()
        {
            _TargetObject = null;
            _TargetGrip = -1;
        }

        #region Snap Handling

        /// <summary>
        /// toggle the state of snap to object
        /// </summary>
        public void ToggleSnapToObject()
        {
            // The snap setting is stored in user data and defaults to true; listeners are told
            // through a preferences notification.
            bool snap = AppUtils.UserData.asBool("General/SnapObjects", true);

            AppUtils.UserData.SetValue("General/SnapObjects", !snap);
            NotificationMgr.PostNotification(new NotifyPreferencesUpdated());
            NotificationMgr.PostNotification(new NotificationStatusProgress(0, String.Format(strResources.stSnapToObjectState, !snap)));
        }

        #endregion

        #region PopupMenu Event Handlers

        /// <summary>
        /// Event handler for close context menu entry
        /// </summary>
        protected virtual void mnuClose_Click(object sender, EventArgs e)
        {
            // Same forced-close flag handling as Close.
            _IsClosing = true;
            _Manager.CloseTool(this);
            _IsClosing = false;
        }

        /// <summary>
        /// Event handler for display coordinates context menu entry
        /// </summary>
        protected virtual void mnuCoords_Click(object sender, EventArgs e)
        {
            _Manager.ShowCoordinates = !_Manager.ShowCoordinates;
        }

        /// <summary>
        /// Event handler for zoom in context menu entry
        /// </summary>
        protected void mnuZoomIn_Click(object sender, EventArgs e)
        {
            if (_Manager.EditView == null)
                return;

            _Manager.EditView.ZoomIn();
            _Manager.EditView.RefreshViewImmediate();
        }

        /// <summary>
        /// Event handler for zoom out context menu entry
        /// </summary>
        protected void mnuZoomOut_Click(object sender, EventArgs e)
        {
            if (_Manager.EditView == null)
                return;

            _Manager.EditView.ZoomOut();
            _Manager.EditView.RefreshViewImmediate();
        }

        /// <summary>
        /// Event handler for view all context menu entry
        /// </summary>
        protected void mnuViewAll_Click(object sender, System.EventArgs e)
        {
            if (_Manager.EditView == null)
                return;

            _Manager.EditView.ZoomAll();
            _Manager.EditView.RefreshViewImmediate();
        }

        /// <summary>
        /// Event handler for reverse draw order context menu entry
        /// </summary>
        protected void mnuReverseDraw_Click(object sender, System.EventArgs e)
        {
            if (_Manager.EditView == null)
                return;

            _Manager.EditView.ReverseDrawOrder = !_Manager.EditView.ReverseDrawOrder;
            _Manager.EditView.RefreshViewImmediate();
        }

        /// <summary>
        /// Event handler for view last context menu entry
        /// </summary>
        protected void mnuViewLast_Click(object sender, System.EventArgs e)
        {
            if (_Manager.EditView == null)
                return;

            _Manager.EditView.UndoZoom();
            _Manager.EditView.RefreshViewImmediate();
        }

        #endregion

        /// <summary>
        /// Ensures the layer is visible
        /// </summary>
        protected void EnsureLayerVisible(int layerID, bool refresh)
        {
            if (_Manager == null || _Manager.EntityOwner == null)
                return;
            // The layer lookup is not checked for null before use.
            ILayer layer = _Manager.EntityOwner.LayerManager.LayerByID(layerID);
            // Only changes the layer, and refreshes, when the layer is hidden.
            if (!layer.Visible)
            {
                layer.Visible = true;
                if (refresh)
                    _Manager.EntityOwner.RefreshViews();
            }
        }

        /// <summary>
        /// Ensures the layer is locked
        /// </summary>
        protected void EnsureLayerLocked(int layerID, bool refresh)
        {
            // Unlike EnsureLayerVisible, this refreshes whenever refresh is true, even if the
            // layer was already locked.
            if (_Manager == null || _Manager.EntityOwner == null)
                return;
            ILayer layer = _Manager.EntityOwner.LayerManager.LayerByID(layerID);
            if (!layer.Locked)
            {
                layer.Locked = true;
            }
            if (refresh)
                _Manager.EntityOwner.RefreshViews();
        }

        public static void SetProgressStatus(double progress, string status)
        {
            NotificationMgr.PostNotification(new NotificationStatusProgress(progress, status));
        }

        protected System.Windows.Forms.Cursor GetCursorFromResource(string resName)
        {
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            string[] myResources = myAssembly.GetManifestResourceNames();
            foreach (string s in myResources)
            {
                // Matches the first resource whose name contains resName, so a shorter name can
                // pick up the wrong resource; returns null when none matches.
                if (s.IndexOf(resName) != -1)
                {
                    System.IO.Stream myCursorFile = myAssembly.GetManifestResourceStream(s);
                    return new Cursor(myCursorFile);
                }
            }
            return null;
        }

        /// <summary>
        /// proxies menu additions in case of break / other content in menu
        /// </summary>
        protected void SafeAddPopupItem(PopupMenu popup, string barButton1, string barButton2)
        {
            // Tries the first item name, then falls back to the second; adds nothing if neither
            // exists.
            if (_Manager._BarManager.Items[barButton1] != null)
                popup.AddItem(_Manager._BarManager.Items[barButton1]);
            else if (_Manager._BarManager.Items[barButton2] != null)
                popup.AddItem(_Manager._BarManager.Items[barButton2]);
        }

        /// <summary>
        /// SafeAddPopupItem
        /// </summary>
        /// <returns>True if item added successfully</returns>
        protected bool SafeAddPopupItem(PopupMenu popup, string barButton)
        {
            if (_Manager._BarManager.Items[barButton] != null)
            {
                popup.AddItem(_Manager._BarManager.Items[barButton]);
                return true;
            }
            return false;
        }
    }
}
