/*
 * Routes mouse and keyboard input from one edit view to the active tool. It keeps two slots: a
 * design tool, and an optional view tool that takes precedence for input, cursor and popup menu.
 * Tools are registered by mode, and each mode's button is wired to a handler that switches,
 * toggles or just runs the tool. Two one-shot timers, bound to the view's thread once a view is
 * attached, turn each press into an immediate MouseDown plus a delayed single or double click, and
 * detect a mouse resting for 125 ms. World coordinates under the pointer are broadcast through
 * NotificationMgr, and preference, culture and owner-refresh notifications are passed on to the
 * design tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using System.ComponentModel;
using DevExpress.XtraBars;
using Galmevo.WinForms;
using DevExpress.XtraEditors;
using Galmevo.EVLibrary.Forms;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    public class ToolManager : IDisposable, INotifyObserver
    {
        /// <summary>
        /// Milliseconds without movement before the pointer counts as resting and tools get
        /// MouseStill.
        /// </summary>
        private const double STILL_TIME = 125;
        /// <summary>
        /// Milliseconds a second press has to arrive in to count as a double click rather than two
        /// single clicks.
        /// </summary>
        private const double DOUBLE_CLICK_TIME = 200;
        /// <summary>
        /// Manhattan pixel distance a resting pointer may drift and still count as still. At 1,
        /// moving from (10,10) to (11,10) stays still, but (11,11) does not.
        /// </summary>
        private const int MOVE_STILL_TOL = 1;
        /// <summary>
        /// Design-mode tools. Only these can become CurrentTool through a button click.
        /// </summary>
        private List<BaseTool> _Tools = new List<BaseTool>();
        private List<BaseTool> _ViewTools = new List<BaseTool>();
        private List<BaseTool> _ActionTools = new List<BaseTool>();
        private List<BaseTool> _StateTools = new List<BaseTool>();
        private BaseTool _CurrentTool;
        private BaseTool _DefaultTool;
        private BaseTool _CurrentViewTool;
        /// <summary>
        /// System.Timers.Timer interval is in milliseconds. AutoReset is cleared in the constructor
        /// so each start fires at most once.
        /// </summary>
        private System.Timers.Timer _DoubleClickTimer = new System.Timers.Timer(DOUBLE_CLICK_TIME);
        private System.Timers.Timer _MoveTimer = new System.Timers.Timer(STILL_TIME);
        private IEntityOwner _EntityOwner;
        private IEditView _Window;
        private PopupMenu _PopupMenu;
        private frmCoordinateBox _CoordBox = new frmCoordinateBox();
        /// <summary>
        /// True between a first press and either a second press or the double-click timer elapsing.
        /// </summary>
        private bool _DoubleClick;
        private bool _MouseStill;
        /// <summary>
        /// The three snap and hint flags are loaded from user data at construction and reloaded on
        /// every preferences notification.
        /// </summary>
        internal bool _AllowSnap = true;
        internal bool _SnapSelectedOnly = true;
        internal bool _ShowHints = true;
        private MouseEventArgs _StartStill;
        private MouseEventArgs _LastMove;
        /// <summary>
        /// The first press of a possible double click. It is handed to DelayedMouseDown whether the
        /// outcome is single or double.
        /// </summary>
        private MouseEventArgs _DelayedMouseEvent;
        public bool OwnerForceClose { set { _CoordBox.OwnerForceClose = value;} }
        public BarManager _BarManager;
        public Form _ParentForm;

        public ToolManager()
        {
            // Hook up timers
            _DoubleClickTimer.Elapsed += new ElapsedEventHandler(OnDoubleClickTimer);
            _DoubleClickTimer.AutoReset = false;
            _MoveTimer.Elapsed += new ElapsedEventHandler(OnMoveTimer);
            _MoveTimer.AutoReset = false;

            // The constructor reads user settings, defaulting each to true when absent, and
            // registers for notifications; Dispose unregisters.
            _CoordBox.Manager = this;
            _AllowSnap = AppUtils.UserData.asBool("General/SnapObjects", true);
            _ShowHints = AppUtils.UserData.asBool("General/ShowHints", true);
            _SnapSelectedOnly = AppUtils.UserData.asBool("General/SnapSelectedOnly", true);
            NotificationMgr.RegisterObserver(this);
        }

        // Timers
        private void OnDoubleClickTimer(Object source, ElapsedEventArgs e)
        {
            // Fire a single click event
            if (_CurrentViewTool != null)
                _CurrentViewTool.DelayedMouseDown(_DelayedMouseEvent, false);
            else if (_CurrentTool != null)
                _CurrentTool.DelayedMouseDown(_DelayedMouseEvent, false);
            // Clearing the flag lets the next press start a new double-click window.
            _DoubleClick = false;
        }

        public void ViewportChanged(EVOpenGLControl parentGlControl)
        {
            if (_CurrentTool != null)
            {
                _CurrentTool.ViewportChanged();
            }
            if (_CurrentViewTool != null)
            {
                _CurrentViewTool.ViewportChanged();
            }
        }

        public BaseTool DefaultTool
        {
            get { return _DefaultTool; }
            set { _DefaultTool = value; }
        }

        public BaseTool CurrentTool
        {
            get { return _CurrentTool; }
            set
            {
                // Clears the view tool first. Its setter calls PopulatePopupMenu and reads Cursor
                // on the outgoing design tool, so that tool must still be current at that point.
                if (CurrentViewTool != null)
                    CurrentViewTool = null;
                if (_CurrentTool != null)
                {
                    _CurrentTool.Closing();
                }
                _CurrentTool = value;
                // Null falls back to the default tool. An unregistered button click therefore
                // reverts to the default tool.
                if (_CurrentTool == null)
                    _CurrentTool = _DefaultTool;
                if (_CurrentTool != null)
                {
                    // Activation order: clear IsClosing, run OnClick, press the button, rebuild
                    // the context menu, then reset the tool's defaults.
                    _CurrentTool.IsClosing = false;
                    _CurrentTool.OnClick();
                    _CurrentTool.Button.Down = true;
                    _CurrentTool.PopulatePopupMenu(_PopupMenu);
                    _CurrentTool.ResetDefaults();
                }
                if (_Window != null)
                {
                    _Window.ViewCursor = _CurrentTool == null ? Cursors.Default : _CurrentTool.Cursor;
                    BaseTool.SetProgressStatus(0, _CurrentTool?.ToolName);
                }
                // Posted even when both the new and the default tool are null.
                NotificationMgr.PostNotification(new NotifyToolChanged(_CurrentTool, this));
            }
        }

        public BaseTool CurrentViewTool
        {
            get { return _CurrentViewTool; }
            set
            {
                // Null closes the active view tool and hands the cursor and menu back to the
                // design tool. This branch dereferences _CurrentTool, so a design tool must be
                // current.
                if (value == null)
                {
                    if (_CurrentViewTool != null)
                    {
                        _CurrentViewTool.Closing();
                        _CurrentViewTool.Button.Down = false;
                    }
                    _CurrentViewTool = value;
                    _CurrentTool.PopulatePopupMenu(_PopupMenu);
                    if (_Window != null)
                    {
                        _Window.ViewCursor = _CurrentTool.Cursor;
                    }
                }
                else
                {
                    // A non-null value replaces the view tool directly. ClickViewButton uses this
                    // to toggle: clicking the active view tool's button again passes null.
                    _CurrentViewTool = value;
                    _CurrentViewTool.IsClosing = false;
                    _CurrentViewTool.OnClick();
                    _CurrentViewTool.Button.Down = true;
                    _CurrentViewTool.PopulatePopupMenu(_PopupMenu);
                    if (_Window != null)
                        _Window.ViewCursor = _CurrentViewTool.Cursor;
                    BaseTool.SetProgressStatus(0, _CurrentViewTool.ToolName);
                }
            }
        }

        /// <summary>
        /// Follows the same precedence as input routing: the view tool first, then the design tool,
        /// then the system default.
        /// </summary>
        public Cursor CurrentCursor
        {
            get
            {
                if (_CurrentViewTool != null)
                    return _CurrentViewTool.Cursor;
                if (_CurrentTool != null)
                    return _CurrentTool.Cursor;
                return Cursors.Default;
            }
        }

        public bool AllowSnap { get { return _AllowSnap; } set { _AllowSnap = value; } }
        public bool ShowCoordinates { get { return _CoordBox.Visible; } set { _CoordBox.Visible = value; } }
        public bool ShowHints { get { return _ShowHints; } set { _ShowHints = value; } }

        public IEntityOwner EntityOwner
        {
            get { return _EntityOwner; }
            set { _EntityOwner = value; }
        }

        public IEditView EditView
        {
            get { return _Window; }
            set
            {
                // The order matters: handlers and timer bindings must leave the old view before
                // _Window changes, or they could never be removed.
                DeattachMouseActions();
                _Window = value;
                AttachMouseActions();
                if (_Window != null)
                    SetStates();
            }
        }

        public PopupMenu ContextMenu
        {
            get { return _PopupMenu; }
            set
            {
                // Moves the BeforePopup subscription so only the current menu triggers the tool's
                // BeforePopup.
                if (_PopupMenu != null)
                    _PopupMenu.BeforePopup -= PopupMenu_BeforePopup;
                _PopupMenu = value;
                if (_PopupMenu != null)
                    _PopupMenu.BeforePopup += PopupMenu_BeforePopup;
            }
        }

        public void PopupMenu_BeforePopup(object sender, CancelEventArgs e)
        {
            if (_CurrentViewTool != null)
                _CurrentViewTool.BeforePopup(_PopupMenu);
            else if (_CurrentTool != null)
                _CurrentTool.BeforePopup(_PopupMenu);
        }

        /// <summary>
        /// True while a first press is waiting for a possible second one.
        /// </summary>
        public bool DoubleClickWindow
        {
            get { return _DoubleClick; }
        }

        public void ClearProject()
        {
            foreach (BaseTool child in AllTools())
            {
                child.ClearProject();
            }
        }

        /// <summary>
        /// Returns false and shows a message box when the design tool reports it is busy; a view
        /// tool is not consulted.
        /// </summary>
        public bool FinishAllEdits()
        {
            // If the current tool is busy, we can not save.
            if (_CurrentTool != null && _CurrentTool.ToolBusy())
            {
                XtraMessageBox.Show(Galmevo.EVLibrary.Properties.strResources.stToolBusy);
                return false;
            }
            return true;
        }

        public void RepopulateMenu()
        {
            if (_PopupMenu != null)
            {
                _CurrentTool?.PopulatePopupMenu(_PopupMenu);
            }
        }

        public void AddTool(BaseTool aTool)
        {
            // The button caption and hint are only overwritten when the tool has a name.
            if (!string.IsNullOrEmpty(aTool.ToolName))
            {
                aTool.Button.Caption = aTool.ToolName;
                aTool.Button.Hint = aTool.ToolHint;
            }

            // A tool whose ToolType matches no case is not stored, gets no Manager and gets no
            // click handler.
            switch (aTool.ToolType)
            {
                case ToolMode.View:
                    _ViewTools.Add(aTool);
                    aTool.Manager = this;
                    aTool.Button.ItemClick += new ItemClickEventHandler(ClickViewButton);
                    break;
                case ToolMode.Design:
                    _Tools.Add(aTool);
                    aTool.Manager = this;
                    aTool.Button.ItemClick += new ItemClickEventHandler(ClickButton);
                    break;
                case ToolMode.Action:
                    _ActionTools.Add(aTool);
                    aTool.Manager = this;
                    aTool.Button.ItemClick += new ItemClickEventHandler(ClickActionButton);
                    break;
                case ToolMode.State:
                    _StateTools.Add(aTool);
                    aTool.Manager = this;
                    aTool.Button.ItemClick += new ItemClickEventHandler(ClickStateButton);
                    // State tools sync their state at once if a view already exists; otherwise the
                    // EditView setter does it later through SetStates.
                    if (_Window != null)
                        aTool.SetState();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Posts the reference point's coordinates even when the view declines it; the cross cursor
        /// is shown only when it accepts.
        /// </summary>
        public void SetMouseRefPoint(T3DVector refPoint, bool moveMouse)
        {
            if (_Window != null && refPoint != null)
            {
                if (_Window.SetMouseRefPoint(refPoint, moveMouse))
                {
                    _Window.ViewCursor = Cursors.Cross;
                }
                NotificationMgr.PostNotification(new NotifyMouseRealCoords(refPoint.X, refPoint.Y, refPoint.Z));
            }

        }

        public void MarkPoint(T3DVector coords)
        {
            // Points go only to the design tool, and only while no view tool is active.
            if (_CurrentViewTool == null && _CurrentTool != null)
                _CurrentTool.MarkPoint(coords);
        }

        public void MouseDown(object sender, MouseEventArgs e)
        {
            // Middle-button presses are not passed to tools and cancel any pending single click.
            if ((e.Button & MouseButtons.Middle) != 0)
            {
                // If the middle button is pressed, its probably zooming, so kill any hover timer.
                _MouseStill = false;
                _MoveTimer.Stop();
                _DoubleClickTimer.Stop();
                return;
            }

            // The tool always gets the raw press at once. DelayedMouseDown comes later, once the
            // press is known to be single or double.
            if (_CurrentViewTool != null)
                _CurrentViewTool.MouseDown(e);
            else if (_CurrentTool != null)
                _CurrentTool.MouseDown(e);

            // Example: presses at 0 ms and 150 ms give one DelayedMouseDown(first press, true).
            // Presses at 0 ms and 250 ms give a single at 200 ms, and the second press starts a
            // new window.
            if (_DoubleClick)
            {
                // Cancel the current timer
                _DoubleClickTimer.Stop();

                // Fire a double click event
                _DoubleClick = false;
                if (_CurrentViewTool != null)
                {
                    _CurrentViewTool.DelayedMouseDown(_DelayedMouseEvent, true);
                }
                else if (_CurrentTool != null)
                {
                    _CurrentTool.DelayedMouseDown(_DelayedMouseEvent, true);
                }
            }
            else
            {
                // Start double click timer
                _DelayedMouseEvent = e;
                _DoubleClick = true;
                _DoubleClickTimer.Start();
            }
        }

        public void DoubleClick(object sender, EventArgs e)
        {
            if (_CurrentViewTool != null)
                _CurrentViewTool.DoubleClick(e);
            else if (_CurrentTool != null)
                _CurrentTool.DoubleClick(e);
        }

        public bool IsDoubleClick() { return _DoubleClick; }

        public void MouseMove(object sender, MouseEventArgs e)
        {
            // With the middle button held, moves reach no tool and post no coordinates.
            if ((e.Button & MouseButtons.Middle) != 0)
            {
                // If the middle button is pressed, its probably zooming, so kill any hover timer.
                _MouseStill = false;
                _MoveTimer.Stop();
                return;
            }

            // Check for mouse staying still
            if (_MouseStill)
            {
                // Moving to a different mouse location
                if ((Math.Abs(_StartStill.X - e.Location.X) + Math.Abs(_StartStill.Y - e.Location.Y)) > MOVE_STILL_TOL)
                {
                    // Leaving the rest state restores the normal cursor, since a tool may have
                    // changed it in MouseStill.
                    _MouseStill = false;
                    if (_Window != null)
                        _Window.ViewCursor = CurrentCursor;
                    _MoveTimer.Start();
                    _LastMove = e;
                    // Stopping and then starting the timer restarts the full 125 ms interval from
                    // this move.
                    _MoveTimer.Stop();
                    _MoveTimer.Start();
                    if (_CurrentViewTool != null)
                        _CurrentViewTool.MouseMove(e);
                    else if (_CurrentTool != null)
                        _CurrentTool.MouseMove(e);
                    Double x, y, z;
                    // ScreenToWorld needs a view. Handlers are only attached while one is set.
                    _Window.ScreenToWorld(e.Location.X, e.Location.Y, out x, out y, out z);
                    NotificationMgr.PostNotification(new NotifyMouseRealCoords(x, y, z));
                }
            }
            else
            {
                _LastMove = e;
                _MoveTimer.Stop();
                _MoveTimer.Start();
                if (_CurrentViewTool != null)
                    _CurrentViewTool.MouseMove(e);
                else if (_CurrentTool != null)
                    _CurrentTool.MouseMove(e);
                Double x, y, z;
                _Window.ScreenToWorld(e.Location.X, e.Location.Y, out x, out y, out z);
                NotificationMgr.PostNotification(new NotifyMouseRealCoords(x, y, z));
            }
        }

        private void OnMoveTimer(Object source, ElapsedEventArgs e)
        {
            // SynchronizingObject is null once the view is detached, so a late tick after
            // detaching does nothing.
            if (_MoveTimer.SynchronizingObject == null || _LastMove == null)
                return;

            // Records where the rest began; MouseMove measures drift from this point.
            _StartStill = _LastMove;
            _MouseStill = true;
            _MoveTimer.Stop();
            Double x, y, z;
            _Window.ScreenToWorld(_LastMove.X, _LastMove.Y, out x, out y, out z);
            NotificationMgr.PostNotification(new NotifyMouseRealCoords(x, y, z));

            if (_CurrentViewTool != null)
                _CurrentViewTool.MouseStill(_LastMove);
            else if (_CurrentTool != null)
                _CurrentTool.MouseStill(_LastMove);
        }

        public void MouseWheel(object sender, MouseEventArgs e)
        {
            if (_CurrentViewTool != null)
                _CurrentViewTool.MouseWheel(e);
            else if (_CurrentTool != null)
                _CurrentTool.MouseWheel(e);
        }

        /// <summary>
        /// Clears the rest state so the next entry into the view starts fresh.
        /// </summary>
        public void MouseLeave(object sender, EventArgs e)
        {
            _MoveTimer.Stop();
            _MouseStill = false;
            if (_Window != null)
                _Window.ViewCursor = CurrentCursor;

            if (_CurrentViewTool != null)
                _CurrentViewTool.MouseLeave(e);
            else if (_CurrentTool != null)
                _CurrentTool.MouseLeave(e);
        }

        public void MouseUp(object sender, MouseEventArgs e)
        {
            if (_CurrentViewTool != null)
                _CurrentViewTool.MouseUp(e);
            else if (_CurrentTool != null)
                _CurrentTool.MouseUp(e);
        }

        public void MouseClick(object sender, MouseEventArgs e)
        {
            if (_CurrentViewTool != null)
                _CurrentViewTool.MouseClick(e);
            else if (_CurrentTool != null)
                _CurrentTool.MouseClick(e);
        }

        public void KeyPress(object sender, KeyPressEventArgs e)
        {
            // Pass the event to the current tool
            if (_CurrentViewTool != null)
                _CurrentViewTool.KeyPress(e);
            else if (_CurrentTool != null)
                _CurrentTool.KeyPress(e);
        }

        public void KeyDown(object sender, KeyEventArgs e)
        {
            // Pass the event to the current tool
            if (_CurrentViewTool != null)
                _CurrentViewTool.KeyDown(e);
            else if (_CurrentTool != null)
                _CurrentTool.KeyDown(e);
        }

        public void KeyUp(object sender, KeyEventArgs e)
        {
            // Pass the event to the current tool
            if (_CurrentViewTool != null)
                _CurrentViewTool.KeyUp(e);
            else if (_CurrentTool != null)
                _CurrentTool.KeyUp(e);
        }

        public void CloseTool(BaseTool tool)
        {
            // Closing runs on the given tool, then the slot is cleared or reset. For a design
            // tool, the coordinate box is hidden and the default tool is restored.
            tool.Closing();
            if (tool.ToolType == ToolMode.View)
                CurrentViewTool = null;
            else
            {
                _CoordBox.Visible = false;
                CurrentTool = _DefaultTool;
            }
        }

        /// <summary>
        /// Tools whose CanClose returns false stay open.
        /// </summary>
        public void CloseAllTools()
        {
            foreach (BaseTool child in AllTools())
            {
                if (child.CanClose())
                    child.Close();
            }
        }

        /// <summary>
        /// Exact type match only, and only among design tools, so a subclass of toolType is not
        /// found.
        /// </summary>
        public BaseTool ToolFromType(Type toolType)
        {
            return _Tools.FirstOrDefault(tool => tool.GetType() == toolType);
        }

        public BaseTool ToolFromButton(BarBaseButtonItem button)
        {
            return _Tools.FirstOrDefault(tool => tool.Button == button);
        }

        public BaseTool ViewToolFromButton(BarBaseButtonItem button)
        {
            return _ViewTools.FirstOrDefault(tool => tool.Button == button);
        }

        public BaseTool ActionToolFromButton(BarBaseButtonItem button)
        {
            return _ActionTools.FirstOrDefault(tool => tool.Button == button);
        }

        public BaseTool StateToolFromButton(BarBaseButtonItem button)
        {
            return _StateTools.FirstOrDefault(tool => tool.Button == button);
        }

        /// <summary>
        /// If the current tool refuses to close, its button is pressed down again and the switch is
        /// abandoned.
        /// </summary>
        public void ClickButton(Object sender, ItemClickEventArgs e)
        {
            if (CurrentTool != null)
            {
                if (!CurrentTool.CanClose())
                {
                    CurrentTool.Button.Down = true;
                    return;
                }
            }
            BaseTool newTool = ToolFromButton(e.Item as BarBaseButtonItem);
            CurrentTool = newTool;
        }

        public void ClickViewButton(Object sender, ItemClickEventArgs e)
        {
            BaseTool newTool = ViewToolFromButton(e.Item as BarBaseButtonItem);
            if (CurrentViewTool == newTool)
                CurrentViewTool = null;
            else
                CurrentViewTool = newTool;
        }

        /// <summary>
        /// Action and state tools are never made current; a click only clears IsClosing and runs
        /// OnClick.
        /// </summary>
        public void ClickActionButton(Object sender, ItemClickEventArgs e)
        {
            ActionToolFromButton(e.Item as BarBaseButtonItem).IsClosing = false;
            ActionToolFromButton(e.Item as BarBaseButtonItem).OnClick();
        }

        public void ClickStateButton(Object sender, ItemClickEventArgs e)
        {
            StateToolFromButton(e.Item as BarBaseButtonItem).IsClosing = false;
            StateToolFromButton(e.Item as BarBaseButtonItem).OnClick();
        }

        /// <summary>
        /// Yields lazily in the order design, view, action, state.
        /// </summary>
        public IEnumerable<BaseTool> AllTools()
        {
            foreach (BaseTool child in _Tools)
                yield return child;
            foreach (BaseTool child in _ViewTools)
                yield return child;
            foreach (BaseTool child in _ActionTools)
                yield return child;
            foreach (BaseTool child in _StateTools)
                yield return child;
        }

        public void AfterRender(EVOpenGLControl control)
        {
            // The view tool renders before the design tool; both render when both are set.
            if (CurrentViewTool != null)
                CurrentViewTool.AfterRender(control);
            if (CurrentTool != null)
                CurrentTool.AfterRender(control);
        }

        public void SetStates()
        {
            foreach (BaseTool child in _StateTools)
                child.SetState();
        }

        public void SetEnableAllTools(bool enabled)
        {
            foreach (BaseTool child in AllTools())
            {
                child.Button.Enabled = enabled;
            }
        }

        /// <summary>
        /// Lasts only until the next NotifyPreferencesUpdated, which reloads the setting.
        /// </summary>
        public void AllowSnapAll()
        {
            _SnapSelectedOnly = false;
        }

        // Mouse action attaching and deattaching
        private void DeattachMouseActions()
        {
            if (_Window == null)
                return;
            _CoordBox.Owner = null;
            _Window.MouseDown -= new MouseEventHandler(this.MouseDown);
            _Window.MouseMove -= new MouseEventHandler(this.MouseMove);
            _Window.MouseWheel -= new MouseEventHandler(this.MouseWheel);
            _Window.MouseLeave -= new EventHandler(this.MouseLeave);
            _Window.MouseUp -= new MouseEventHandler(this.MouseUp);
            _Window.MouseClick -= new MouseEventHandler(this.MouseClick);
            _Window.DoubleClick -= new EventHandler(this.DoubleClick);
            _DoubleClickTimer.SynchronizingObject = null;
            _Window.KeyPress -= new KeyPressEventHandler(this.KeyPress);
            _Window.KeyDown -= new KeyEventHandler(this.KeyDown);
            _Window.KeyUp -= new KeyEventHandler(this.KeyUp);
            _MoveTimer.SynchronizingObject = null;
        }

        private void AttachMouseActions()
        {
            if (_Window == null)
                return;
            // The cast requires the view to be a UserControl. Binding the timers to it makes their
            // Elapsed handlers run on the view's UI thread.
            _DoubleClickTimer.SynchronizingObject = (UserControl)_Window;
            _MoveTimer.SynchronizingObject = (UserControl)_Window;
            _Window.MouseDown += new MouseEventHandler(this.MouseDown);
            _Window.MouseMove += new MouseEventHandler(this.MouseMove);
            _Window.MouseWheel += new MouseEventHandler(this.MouseWheel);
            _Window.MouseLeave += new EventHandler(this.MouseLeave);
            _Window.MouseUp += new MouseEventHandler(this.MouseUp);
            _Window.MouseClick += new MouseEventHandler(this.MouseClick);
            _Window.DoubleClick += new EventHandler(this.DoubleClick);
            _Window.KeyPress += new KeyPressEventHandler(this.KeyPress);
            _Window.KeyDown += new KeyEventHandler(this.KeyDown);
            _Window.KeyUp += new KeyEventHandler(this.KeyUp);
            // The coordinate box is owned by the view's parent form while attached, and is
            // released on detach.
            _CoordBox.Owner = ((UserControl)_Window).ParentForm;
        }

        #region INotifyObserver Members

        public void Dispose()
        {
            if ((_PopupMenu != null))
            {
                _PopupMenu.BeforePopup -= PopupMenu_BeforePopup;
            }
            foreach (BaseTool child in AllTools())
            {
                // Removes the ClickButton handler from every registered tool's button.
                child.Button.ItemClick -= new ItemClickEventHandler(ClickButton);
            }
            // Detaching also clears both timers' SynchronizingObject.
            DeattachMouseActions();
            
            NotificationMgr.UnRegisterObserver(this);
        }

        public void Notification(NotificationMessage anObject)
        {
            // Reloads the three user settings with the same defaults as the constructor, then
            // tells the design tool.
            if (anObject is NotifyPreferencesUpdated)
            {
                _AllowSnap = AppUtils.UserData.asBool("General/SnapObjects", true);
                _ShowHints = AppUtils.UserData.asBool("General/ShowHints", true);
                _SnapSelectedOnly = AppUtils.UserData.asBool("General/SnapSelectedOnly", true);
                if (_CurrentTool != null)
                {
                    _CurrentTool.NotifyPrefsUpdate();
                }
            }
            // Rebuilds the menu so its text follows the new culture; the view tool is not
            // notified.
            if (anObject is NotificationCultureChanged)
            {
                _CurrentTool?.PopulatePopupMenu(_PopupMenu);

                if (_CurrentTool != null)
                {
                    _CurrentTool.NotifyCultureUpdate();
                }
            }
            if (anObject is NotifyOwnerRefreshed)
            {
                if (_CurrentTool != null)
                {
                    _CurrentTool.NotifyOwnerRefreshed();
                }
            }
        }

        #endregion
    }
}
