/*
 * Implements the design-mode selection tool for an OpenGL edit view, driven by mouse, keyboard and
 * popup-menu events that the tool manager forwards to it. A private state machine held in
 * _ToolState links the handlers: MouseDown picks the entity and grip under the cursor and selects,
 * toggles or clears; a drag from empty space past a small tolerance starts a freehand lasso whose
 * closing click selects entities by their grip points; a shift-press starts a tape measure that
 * MouseMove stretches and AfterRender draws. Hover info boxes run on two one-shot timers
 * marshalled to the edit view. Selection changes are reported through virtual hooks that each post
 * a selection-changed notification, so subclasses can extend them.
 */
using System;
using System.Timers;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using DevExpress.XtraBars;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Forms;

namespace Galmevo.EVLibrary
{
  public class EVBaseSelectTool: BaseTool
  {
    /// <summary>
    /// Interval in milliseconds of the hide timer: once an info box is open, hovering the same
    /// target again starts this timer, and the box closes 50 ms later.
    /// </summary>
    private const double INFO_DECAY_TIME = 50.0;
    /// <summary>
    /// Delay in milliseconds between settling on a new hover target and the info box appearing.
    /// </summary>
    private const double INFO_START_TIME = 1000.0;
    /// <summary>
    /// Pixels the mouse must move in X or Y from the press point before a press on empty space
    /// becomes a lasso; a move of (6, 0) starts one, a move of (5, 5) does not.
    /// </summary>
    private const int    DRAG_TOLERANCE = 5;
    /// <summary>
    /// Empty is idle; BtnEmpty means pressed on nothing; BtnOnGrip and BtnOnObject mean pressed on
    /// a grip or body of a selected object; OnObject means hovering over an object; DrawPoly is the
    /// lasso in progress; Measuring is the tape measure in progress.
    /// </summary>
    private enum ToolState {
      Empty, BtnEmpty, BtnOnGrip, BtnOnObject, OnObject, DrawPoly, Measuring
    }

    /// <summary>
    /// Shared by every event handler; the switch in each handler decides what that event means in
    /// the current state.
    /// </summary>
    private ToolState _ToolState = ToolState.Empty;
    /// <summary>
    /// _DragStart is the screen point of the last left press; setting its X to -1 marks that no
    /// press is pending, which MouseMove checks before starting a lasso. _MouseCoords is the
    /// current screen end of the tape measure.
    /// </summary>
    private Point _DragStart, _MouseCoords;
    /// <summary>
    /// Lasso vertices are kept in world coordinates in _PolyVectors so the loop stays on the
    /// geometry when the view changes; _PolyCoords is rebuilt from them through WorldToScreen
    /// before each draw and each closing test. The last vector is the rubber-band vertex that
    /// MouseMove overwrites.
    /// </summary>
    private List<Point> _PolyCoords = new List<Point>();
    private List<T3DVector> _PolyVectors = new List<T3DVector>();
    /// <summary>
    /// The measured span: its start is fixed at the shift-press and its end follows the mouse.
    /// </summary>
    private PolarVector _Vector = new PolarVector();
    /// <summary>
    /// Result of the pick in MouseDown; -1 means the press was not on a grip.
    /// </summary>
    private int _SelectedGrip = -1;
    private EVBaseViewObject _SelectedObject;
    /// <summary>
    /// Both timers are made one-shot in the constructors and routed to OnInfoTimer, which tells
    /// them apart by sender.
    /// </summary>
    private System.Timers.Timer _InfoTimerHide = new System.Timers.Timer(INFO_DECAY_TIME);
    private System.Timers.Timer _InfoTimerShow = new System.Timers.Timer(INFO_START_TIME);
    private frmInfoBox _InfoBox = null;
    /// <summary>
    /// Target and screen position captured when the show timer starts; the box that appears later
    /// describes these, not whatever is hovered at tick time.
    /// </summary>
    private Point _InfoPosition = Point.Empty;
    private int _InfoGrip = -1;
    private EVBaseViewObject _InfoObject;
    /// <summary>
    /// Readonly, so only a constructor can turn lasso selection off.
    /// </summary>
    protected readonly bool _AllowLassoSelect = true;  // need this to stop items selecting on mouse down
    protected bool _AllowMultipleSelect = false;       // allows users to select multiple entities at once
    protected bool _AllowMeasure = true;               // allows users to use measurement tool

    // sub menus
    protected BarItem _biHide, _biLock, _biUnLock;
    /// <summary>
    /// Kept as fields so BeforePopup can enable or disable them; PopulatePopupMenu replaces them
    /// each time it rebuilds the menu.
    /// </summary>
    protected BarItem _biSelectAll, _biSelectNone, _biSelectLike, _biSelectExact;
    /// <summary>
    /// Screen position of the last right-button press.
    /// </summary>
    private Point _RightClick;
    /// <summary>
    /// Measurement window, created on first OnClick when measuring is allowed and afterwards only
    /// hidden and re-shown, never recreated.
    /// </summary>
    private Form _Workbox = null;

    /// <summary>
    /// Sets the tool identity and wires both info timers to the shared handler with AutoReset off,
    /// so each Start produces a single tick.
    /// </summary>
    public EVBaseSelectTool()
    {
      _ToolType = ToolMode.Design;
      _ToolName = Properties.strResources.stSelectTool;
      _ToolHint = Properties.strResources.stSelectToolHint;
      _InfoTimerHide.Elapsed += new ElapsedEventHandler(OnInfoTimer);
      _InfoTimerHide.AutoReset = false;
      _InfoTimerShow.Elapsed += new ElapsedEventHandler(OnInfoTimer);
      _InfoTimerShow.AutoReset = false;
    }

    /// <summary>
    /// Same setup as the parameterless constructor, but passes the toolbar button to the base
    /// class.
    /// </summary>
    public EVBaseSelectTool(DevExpress.XtraBars.BarButtonItem button)
      :base(button, null, null) {
        _ToolType = ToolMode.Design;
        _ToolName = Properties.strResources.stSelectTool;
        _ToolHint = Properties.strResources.stSelectToolHint;
        _InfoTimerHide.Elapsed += new ElapsedEventHandler(OnInfoTimer);
        _InfoTimerHide.AutoReset = false;
        _InfoTimerShow.Elapsed += new ElapsedEventHandler(OnInfoTimer);
        _InfoTimerShow.AutoReset = false;
    }

    /// <summary>
    /// Chains to the button constructor, then overrides the readonly lasso flag.
    /// </summary>
    public EVBaseSelectTool(DevExpress.XtraBars.BarButtonItem button, bool allowLasso)
    : this(button)
    {
      _AllowLassoSelect = allowLasso;
    }

    public override Cursor Cursor {
      get {
        return System.Windows.Forms.Cursors.Default;
      }
    }

    /// <summary>
    /// Hints appear only while a manager is attached and it has hints switched on.
    /// </summary>
    public bool AllowHints {
      get {
        return (_Manager != null && _Manager.ShowHints);
      }
    }

    #region Helpers

    /// <summary>
    /// Even-odd crossing test: each edge, starting with the closing edge from the last vertex to
    /// the first, flips the result when it spans p.X and lies on the far side of p; fewer than 3
    /// vertices gives false. For the square (0,0),(10,0),(10,10),(0,10) and p=(5,5), only the edge
    /// from (10,10) to (0,10) passes both tests, so one flip gives true.
    /// </summary>
    public static bool PointInPolygon(Point p, List<Point> poly)
    {
      Point p1, p2; 
      bool inside = false; 

      if (poly.Count < 3) {
        return inside;
      }

      Point oldPoint = new Point(poly[(poly.Count - 1)].X, poly[(poly.Count - 1)].Y);

      for (int i = 0; i < poly.Count; i++) { 
        Point newPoint = new Point(poly[i].X, poly[i].Y); 
        // Orders the endpoints so p1 is the one with the smaller X, which keeps the sign of the
        // cross-product comparison consistent for either edge direction.
        if (newPoint.X > oldPoint.X) 
        { 
          p1 = oldPoint; 
          p2 = newPoint; 
        } 
        else 
        { 
          p1 = newPoint; 
          p2 = oldPoint; 
        } 
        // The X test is half-open, so a vertex shared by two edges is counted once and vertical
        // edges never count; the long casts keep the products from overflowing int for large
        // screen coordinates.
        if ((newPoint.X < p.X) == (p.X <= oldPoint.X) 
            && ((long)p.Y - (long)p1.Y) * (p2.X - p1.X) < ((long)p2.Y - (long)p1.Y) * (p.X - p1.X) ) 
        { 
          inside = !inside; 
        } 
        oldPoint = newPoint; 
      } 

      return inside; 
    }

    #endregion

    #region Hints

    /// <summary>
    /// Called on each hover pause. A new object or grip closes any open box, captures the target
    /// and starts the show timer. The same target with a box already open starts the hide timer
    /// instead, so the box closes shortly after. The same target with no box yet does nothing and
    /// lets the pending show timer run.
    /// </summary>
    private void ShowInfo(Point position)
    {
      if (_TargetObject != null && _Manager != null && _Manager.EditView != null)
      {
        if (_TargetObject != _InfoObject || _TargetGrip != _InfoGrip)
        {
          HideInfo();
          _InfoObject = _TargetObject;
          _InfoGrip = _TargetGrip;
          _InfoPosition = position;
          // The synchronizing object must be set here, because OnInfoTimer ignores ticks from a
          // timer that has none, and it makes the tick run on the edit view's thread.
          _InfoTimerShow.SynchronizingObject = _Manager.EditView as Control;
          _InfoTimerShow.Start();
        }
        else if (_InfoBox != null)
        {
          _InfoTimerHide.SynchronizingObject = _Manager.EditView as Control;
          _InfoTimerHide.Start();
        }
      }
    }

    /// <summary>
    /// Runs on the show-timer tick. It replaces any open box with a new one filled by the entity
    /// for the captured grip, places it at the captured position, owns it by the edit view, then
    /// hands focus back so the view keeps receiving key and mouse input.
    /// </summary>
    private void ShowInfo()
    {
      if (_InfoObject != null)
      {
        if (_InfoBox != null)
        {
          _InfoBox.Close();
          _InfoBox = null;
        }
        _InfoBox = new frmInfoBox();
        _InfoObject.Entity.AddInformation(_InfoBox.Lines, _InfoGrip);
        _InfoBox.SetLocation(_Manager.EditView as Control, _InfoPosition);
        _InfoBox.Show(_Manager.EditView as IWin32Window);
        _Manager.EditView.Focus();
      }
    }

    /// <summary>
    /// Arms the hide timer only when a box is open; the synchronizing object is set first so the
    /// tick is not dropped by OnInfoTimer.
    /// </summary>
    private void StartHide()
    {
      // shrink the hint time so that we have to rehover quickly
      _InfoTimerHide.SynchronizingObject = _Manager.EditView as Control;
      if (_InfoBox != null)
      {
        _InfoTimerHide.Start();  
      }
    }

    /// <summary>
    /// Clears the captured target so the next hover counts as new, and stops both timers so a
    /// pending tick cannot reopen or re-close a box.
    /// </summary>
    private void HideInfo()
    {
      if (_InfoBox != null)
      {
        _InfoBox.Close();
        _InfoBox = null;
      }
      _InfoObject = null;
      _InfoGrip = -1;
      _InfoTimerShow.Stop();
      _InfoTimerHide.Stop();
    }
    #endregion

    /// <summary>
    /// Clears both lasso lists together so the screen and world copies never disagree in length.
    /// </summary>
    private void ClearPolygon()
    {
      _PolyCoords.Clear();
      _PolyVectors.Clear();
    }

    /// <summary>
    /// Callers change the entity's Selected flag before calling this hook, so overrides see the new
    /// state.
    /// </summary>
    public virtual void OnSingleObjectSelect(BaseEntity entity)
    {
      NotificationMgr.PostNotification(new NotificationSelectionChanged());
    }

    public virtual void OnSingleObjectDeselect(BaseEntity entity)
    {
      NotificationMgr.PostNotification(new NotificationSelectionChanged());
    }

    /// <summary>
    /// Callers run this after SelectNone, so an override sees an empty selection.
    /// </summary>
    public virtual void OnAllObjectsDeselect()
    {
      NotificationMgr.PostNotification(new NotificationSelectionChanged());
    }

    /// <summary>
    /// Called after a menu-driven group selection has been applied.
    /// </summary>
    public virtual void OnGroupSelect()
    {
      NotificationMgr.PostNotification(new NotificationSelectionChanged());
    }

    /// <summary>
    /// Hides hint boxes and the measurement window when the tool is closed; the window is kept for
    /// reuse.
    /// </summary>
    public override void Closing()
    {
      HideInfo();
      if (_Workbox != null) _Workbox.Hide();
    }

    #region popup menu

    /// <summary>
    /// Rebuilds the whole menu on every call: links are cleared and fresh items are created with
    /// their click handlers. BeginGroup splits it into close, layer, selection and view groups. The
    /// layer and selection items are stored in fields so BeforePopup can set their enabled state.
    /// </summary>
    public override void PopulatePopupMenu(PopupMenu popup)
    {
      popup.ClearLinks();
      _Manager._BarManager.ForceLinkCreate();

      // close
      BarItem item = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseMenu);
      item.ItemClick += new ItemClickEventHandler(mnuClose_Click);
      popup.AddItem(item);

      // hide layer(s)
      _biHide = new DevExpress.XtraBars.BarButtonItem(_Manager._BarManager, Properties.strResources.stHideLayers);
      _biHide.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(mnuHide_Click);
      popup.AddItem(_biHide).BeginGroup = true;

      // unlock all layers
      _biUnLock = new DevExpress.XtraBars.BarButtonItem(_Manager._BarManager, Properties.strResources.stUnlockLayers);
      _biUnLock.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(mnuUnlock_Click);
      popup.AddItem(_biUnLock);

      // lock selected layer(s)
      _biLock = new DevExpress.XtraBars.BarButtonItem(_Manager._BarManager, Properties.strResources.stLockLayers);
      _biLock.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(mnuLock_Click);
      popup.AddItem(_biLock);

      // select all items on screen
      _biSelectAll = new DevExpress.XtraBars.BarButtonItem(_Manager._BarManager, Properties.strResources.stSelectAll);
      _biSelectAll.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(mnuAll_Click);
      popup.AddItem(_biSelectAll).BeginGroup = true;

      // select all items on screen and layer
      _biSelectLike = new DevExpress.XtraBars.BarButtonItem(_Manager._BarManager, Properties.strResources.stSelectLike);
      _biSelectLike.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(mnuLike_Click);
      popup.AddItem(_biSelectLike);

      // select all items on screen and type
      _biSelectExact = new DevExpress.XtraBars.BarButtonItem(_Manager._BarManager, Properties.strResources.stSelectExact);
      _biSelectExact.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(mnuExact_Click);
      popup.AddItem(_biSelectExact);

      // select no items
      _biSelectNone = new DevExpress.XtraBars.BarButtonItem(_Manager._BarManager, Properties.strResources.stSelectNone);
      _biSelectNone.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(mnuNone_Click);
      popup.AddItem(_biSelectNone);

      // view last
      item = new DevExpress.XtraBars.BarButtonItem(_Manager._BarManager, Properties.strResources.stViewLast);
      item.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(mnuViewLast_Click);
      popup.AddItem(item).BeginGroup = true;

      // view all
      item = new DevExpress.XtraBars.BarButtonItem(_Manager._BarManager, Properties.strResources.stViewAll);
      item.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(mnuViewAll_Click);
      popup.AddItem(item);

      // reverse drawing order
      item = new DevExpress.XtraBars.BarButtonItem(_Manager._BarManager, Properties.strResources.stReverseDraw);
      item.ItemClick += new DevExpress.XtraBars.ItemClickEventHandler(mnuReverseDraw_Click);
      popup.AddItem(item);

    }

    /// <summary>
    /// Shared Elapsed handler for both timers: the hide timer closes the box, the show timer opens
    /// it. Ticks from a timer without a synchronizing object are ignored.
    /// </summary>
    private void OnInfoTimer(object source, ElapsedEventArgs e)
    {
      System.Timers.Timer timer = source as System.Timers.Timer;
      if (timer.SynchronizingObject == null) return;
      if (source == _InfoTimerHide)
      {
        HideInfo();
      }
      else
      {
        ShowInfo();  
      }
    }

    #endregion

    #region events

    /// <summary>
    /// A right press only records its location. A left press with no manager, view or owner resets
    /// the tool. A shift-press with measuring allowed starts the tape measure. Any other left press
    /// picks the object and grip under the cursor and acts according to the current state.
    /// </summary>
    public override void MouseDown(MouseEventArgs e)
    {

      // catch right clicks
      if ((e.Button & MouseButtons.Right) != MouseButtons.None)
      {
        _RightClick = e.Location;
        return;
      }
      if ((e.Button & MouseButtons.Left) == 0) return;

      // make sure we have an active manager
      if (_Manager == null || _Manager.EditView == null || _Manager.EntityOwner == null)
      {
        _ToolState = ToolState.Empty;
        ClearPolygon();
        return;
      }

      // grab the object under the cursor
      if ((IsShiftDown()) && (_AllowMeasure))
      {
        _DragStart = new Point(e.Location.X, e.Location.Y);
        _MouseCoords = new Point(e.Location.X, e.Location.Y);
        HideInfo();
        ClearPolygon();
        _ToolState = ToolState.Measuring;
        _Manager.EditView.RefreshViewImmediate(null);
        T3DVector v = new T3DVector();
        int x = e.X;
        int y = e.Y;
        // Holding V keeps the screen X at the press point and holding H keeps the Y, the same
        // locks MouseMove applies.
        if (IsKeyPressed(Keys.V))
        {
          x = _DragStart.X;
        }
        if (IsKeyPressed(Keys.H))
        {
          y = _DragStart.Y;
        }
        _Manager.EditView.ScreenToWorld(x, y, v);
        SnapToTarget(x, y, v);
        _Vector.AssignStart(v);
        _Vector.AssignEnd(v);
        // Hiding and re-showing with an owner brings the window forward; focus then returns to the
        // view so mouse and key events keep coming here.
        if (_Workbox != null)
        {
          _Workbox.Hide();
          _Workbox.Show(Manager._ParentForm ?? AppUtils.MainForm);
          Manager.EditView.Focus();
        }
        return;
      }

      // find the entity and grip under the mouse down point
      EVOpenGLControl editview = _Manager.EditView as EVOpenGLControl;
      // Cleared before picking so a miss leaves no object and grip -1.
      _SelectedGrip = -1;
      _SelectedObject = null;
      object oview;
      object ohovered;
      if (_Manager.EditView.TestPickObject(e.Location.X, e.Location.Y, out oview, out ohovered, false))
      {
        _SelectedObject = (oview as EVBaseViewObject);
        _SelectedGrip = _SelectedObject.CheckGrips(e.Location.X, e.Location.Y);
      }

      // do different things depending upon our current state.
      // if we clicked on an object, grip or button then do stuff
      // if we clicked on our empty space, start selection lasso
      switch (_ToolState)
      {
        // A press on nothing moves to BtnEmpty and, unless Ctrl is held, clears the selection. A
        // press on an already selected object moves to BtnOnGrip or BtnOnObject. A press on an
        // unselected object leaves the state unchanged.
        case ToolState.Empty:
        case ToolState.OnObject:
          _DragStart = new Point(e.Location.X, e.Location.Y);
          HideInfo();
          ClearPolygon();
          if (_SelectedObject == null)
          {
            _ToolState = ToolState.BtnEmpty;
            if (!IsControlDown())
            {
              _Manager.EntityOwner.SelectNone();
              _Manager.EntityOwner.RefreshViews(false);
              // Call AFTER objects are deselected
              OnAllObjectsDeselect();
              SetProgressStatus(0.0, Properties.strResources.stSelectionClear);
            }
          }
          else
          {
            // check for adding selection
            if (_SelectedObject.Entity.Selected)
            {
              if ((_SelectedGrip != -1) && (!IsShiftDown()))
              {
                _ToolState = ToolState.BtnOnGrip;
              }
              else
              {
                _ToolState = ToolState.BtnOnObject;
              }
            }
            // Ctrl toggles the clicked object. When multiple selection is off, adding first clears
            // everything, so at most one object stays selected.
            if (IsControlDown())
            {
              if (_SelectedObject.Entity.Selected)
              {
                _SelectedObject.Entity.Selected = false;
                OnSingleObjectDeselect(_SelectedObject.Entity);
                SetProgressStatus(0.0, string.Format(Properties.strResources.stObjectDeselected, _SelectedObject.Entity.GetStatusString()));
              }
              else
              {
                if (!_AllowMultipleSelect)
                {
                  _Manager.EntityOwner.SelectNone();
                  // Call AFTER entity objects are deselected
                  OnAllObjectsDeselect();
                }
                _SelectedObject.Entity.Selected = true;
                OnSingleObjectSelect(_SelectedObject.Entity);
                SetProgressStatus(0.0, string.Format(Properties.strResources.stObjectSelected, _SelectedObject.Entity.GetStatusString()));
              }
              _Manager.EntityOwner.RefreshViews(false);
            }
            else
            {
              // Without Ctrl, an unselected object becomes the only selection, while an already
              // selected one keeps the current selection. On a single click over a joinable grip
              // with snapping on, that grip becomes the mouse reference point.
              if (!_SelectedObject.Entity.Selected)
              {
                _Manager.EntityOwner.SelectNone();
                OnAllObjectsDeselect();
                _SelectedObject.Entity.Selected = true;
                OnSingleObjectSelect(_SelectedObject.Entity);
                SetProgressStatus(0.0, string.Format(Properties.strResources.stObjectSelected, _SelectedObject.Entity.GetStatusString()));
                _Manager.EntityOwner.RefreshViews(false);
              }
              // check for snap override
              if (_SelectedObject != null)
              {
                if (!_Manager.IsDoubleClick())
                {
                  if (AllowSnap)
                  {
                    if (_SelectedGrip > -1)
                    {
                      if (_SelectedObject.CanJoin(_SelectedGrip))
                      {
                        _Manager.SetMouseRefPoint(_SelectedObject.Entity.GetGrip(_SelectedGrip), false);
                      }
                    }
                  }
                }
              }
            }
          }
          break;

        // A click while lassoing either adds a vertex or closes the loop. The rubber-band segment
        // (second-last to last vertex) is tested against each earlier segment except the two that
        // touch it: with 5 points, i stops below 2, so segments 0-1 and 1-2 are tested.
        case ToolState.DrawPoly:
          _PolyCoords = _PolyVectors.Select((x) => _Manager.EditView.WorldToScreen(x)).ToList();
          int i = 0;
          double alpha = 0.0;
          bool bIntersect = false;
          // see if we intersected any of our previous segments, allows tightly closed lasso
          while ((i < (_PolyCoords.Count - 3)) && (!bIntersect))
          {
            bIntersect = EVVectorLib.LineIntersection(_PolyCoords[(_PolyCoords.Count - 2)].X, _PolyCoords[(_PolyCoords.Count - 2)].Y,
              _PolyCoords[(_PolyCoords.Count - 1)].X, _PolyCoords[(_PolyCoords.Count - 1)].Y, 
              _PolyCoords[i].X, _PolyCoords[i].Y,
              _PolyCoords[i + 1].X, _PolyCoords[i + 1].Y, 1.0E-06, ref alpha);
            i++;
          }
          // The code uses alpha as the fraction of the way from the second-last vertex to the
          // click: p=(0,0), click (10,20), alpha 0.3 gives (3,6). Trimming removes the vertices
          // before the crossed segment's start and puts this point at both ends, so the polygon is
          // closed.
          if (bIntersect)
          {
            Point p = _PolyCoords[_PolyCoords.Count - 2];
            double beta = 1.0 - alpha;
            double x = Math.Round(e.Location.X * alpha + beta * p.X);
            double y = Math.Round(e.Location.Y * alpha + beta * p.Y);
            _PolyCoords[_PolyCoords.Count - 1] = new Point(Convert.ToInt32(x), Convert.ToInt32(y));
            for (int k = 0; k < i - 1; k++)
            {
              _PolyCoords.RemoveAt(0);
            }
            _PolyCoords[0] = new Point(Convert.ToInt32(x), Convert.ToInt32(y));
            // select stuff, if not ctrl then clear all
            if ((!IsControlDown()) || (!_AllowMultipleSelect))
            {
              _Manager.EntityOwner.SelectNone();
              OnAllObjectsDeselect();
            }
            // iterate thru list of other objects and select those that satisfy criteria
            BaseLayerManager layers = _Manager.EntityOwner.LayerManager as BaseLayerManager;
            // Visible, unfrozen, selectable entities are tested by their grips projected to the
            // screen. The first grip inside the loop decides: without Ctrl the entity is selected,
            // with Ctrl it is toggled, and its remaining grips are skipped.
            foreach(BaseEntity entity in layers.EnumerateVisibleEntities())
            {
              if (!entity.Layer.Frozen && (!entity.UnSelectable))
              {
                foreach (T3DVector v in entity.Grips())
                {
                  // get the x,y coords of the 3d object
                  if (v != null)
                  {
                    Point screenPoint = new Point();
                    editview.WorldToScreen(v.X, v.Y, v.Z, out screenPoint);
                    if (PointInPolygon(screenPoint, _PolyCoords))
                    {
                      // check for ctrl press
                      if (!IsControlDown())
                      {
                        entity.Selected = true;
                        OnSingleObjectSelect(entity);
                        break;
                      }
                      else
                      {
                        if (entity.Selected)
                        {
                          entity.Selected = false;
                          OnSingleObjectDeselect(entity);
                        }
                        else
                        {
                          entity.Selected = true;
                          OnSingleObjectSelect(entity);
                        }
                        break;
                      }
                    }
                    else
                    {
                      // With multiple selection off, an outside grip of an entity that is already
                      // selected stops the scan of that entity's remaining grips.
                      if (!_AllowMultipleSelect)
                      {
                        if (entity.Selected)
                        {
                          // do single select check
                          break;
                        }
                      }
                    }
                  } // not null check
                } // iterate thru grips
              }
            } // iterate entities
            if (!_AllowMultipleSelect)
              SetProgressStatus(0.0, string.Format(Properties.strResources.stGroupSelected, _Manager.EntityOwner.SelectionCount));
            // Closing ends the lasso: the points are cleared and the tool returns to Empty.
            ClearPolygon();
            _ToolState = ToolState.Empty;
            _Manager.EntityOwner.RefreshViews(false);
          }
          else
          {
            // With no crossing, the click point is appended in world coordinates and becomes the
            // new rubber-band vertex; the previous one stays fixed where it was.
            T3DVector v = new T3DVector();
            _Manager.EditView.ScreenToWorld(e.Location.X, e.Location.Y, v);
            _PolyVectors.Add(v);
          }
          _Manager.EditView.RefreshViewImmediate(null);
          break;

        // Any left press in a state not listed above, including a press while measuring, ends the
        // current operation and returns to Empty.
        case ToolState.Measuring:
        default:
          _ToolState = ToolState.Empty;
          ClearPolygon();
          _Manager.EditView.RefreshViewImmediate(null);
          if (_Workbox != null) _Workbox.Hide();
          break;
       }
    }


    /// <summary>
    /// Acts only when idle or already hovering, using the inherited _TargetObject and _TargetGrip:
    /// a target puts the tool in OnObject, and no target returns it to Empty.
    /// </summary>
    public override void MouseStill(MouseEventArgs e)
    {
      base.MouseStill(e);
      // make sure we have an active manager
      if (_Manager == null || _Manager.EditView == null || _Manager.EntityOwner == null)
      {
        _ToolState = ToolState.Empty;
        return;
      }

      // check for drag-and-lasso-drop
      switch (_ToolState)
      {
        case ToolState.Empty:
        case ToolState.OnObject:
          // check for hover
          if (_TargetObject != null)
          {
            _ToolState = ToolState.OnObject;
            // show extra info if hint delay is up
            if (AllowHints) 
            {
              // Cursor.Position is the cursor's screen position, which becomes the info box
              // location.
              ShowInfo(Cursor.Position);
            }
            // check for snap override
            if (!IsControlDown())
            {
              if (AllowSnap)
              {
                if (_TargetGrip > -1)
                {
                  if (_TargetObject.CanJoin(_TargetGrip))
                  {
                    if ((!SnapSelectedOnly) || (_TargetObject.Entity.Selected))
                    {
                      _Manager.SetMouseRefPoint(_TargetObject.Entity.GetGrip(_TargetGrip), true);
                    }
                  }
                }
              }
            }
          }
          else
          {
            _ToolState = ToolState.Empty;
          }
          break;
      }
    }

    public override void MouseWheel(MouseEventArgs e)
    {
      // as were scrolling, we need to move the progress status bar, for now we'll just hide any tooltips
      HideInfo();
    }

    public override void MouseLeave(EventArgs e)
    {
      // ensure that hint are hidden
      HideInfo();
    }

    /// <summary>
    /// The press and current points are converted to world coordinates on every move; they are used
    /// only when a lasso starts. Each other state either ignores the move or updates its
    /// rubber-band point.
    /// </summary>
    public override void MouseMove(MouseEventArgs e)
    {
      // make sure we have an active manager
      if (_Manager == null || _Manager.EditView == null || _Manager.EntityOwner == null)
      {
        _ToolState = ToolState.Empty;
        return;
      }

      // setup our lasso if we are making one
      T3DVector v3 = new T3DVector();
      _Manager.EditView.ScreenToWorld(_DragStart.X, _DragStart.Y, v3);
      T3DVector v4 = new T3DVector();
      _Manager.EditView.ScreenToWorld(e.Location.X, e.Location.Y, v4);

      // do different things depending upon if dragging and on click state
      EVOpenGLControl editview = _Manager.EditView as EVOpenGLControl;
      switch (_ToolState)
      {
        case ToolState.Empty:
          break;

        case ToolState.BtnEmpty:
          if (_AllowLassoSelect)
          {
            // X of -1 means no press is pending, so a move that follows a release cannot start a
            // lasso.
            if (_DragStart.X > -1)
            {
              if ((Math.Abs(e.Location.X - _DragStart.X) > DRAG_TOLERANCE) ||
                 (Math.Abs(e.Location.Y - _DragStart.Y) > DRAG_TOLERANCE))
              {
                // The new lasso starts with two world vertices: the fixed press point and a
                // rubber-band point at the cursor.
                ClearPolygon();
                _PolyVectors.Add(v3);
                _PolyVectors.Add(v4);
                _ToolState = ToolState.DrawPoly;
                SetProgressStatus(0.0, Properties.strResources.stPolyStart);
                _Manager.EditView.RefreshViewImmediate(null);
              }
            }

          }
          break;

        case ToolState.BtnOnGrip:
          break;

        case ToolState.BtnOnObject:
          break;

        // Movement off a pause cancels the hover and its hint.
        case ToolState.OnObject:
          HideInfo();
          _ToolState = ToolState.Empty;
          break;

        case ToolState.DrawPoly:
          // Only the last vertex follows the mouse; earlier vertices were fixed by clicks.
          if (_PolyVectors.Count > 1)
          {
            _PolyVectors[_PolyVectors.Count - 1] = v4;
          }
          _Manager.EditView.RefreshViewImmediate(null);
          break;

          case ToolState.Measuring:
          // V keeps the end at the press X and H keeps it at the press Y, which constrains the
          // tape to a vertical or horizontal line on screen.
          int ex = e.X;
          int ey = e.Y;
          if (IsKeyPressed(Keys.V))
          {
            ex = _DragStart.X;
          }
          if (IsKeyPressed(Keys.H))
          {
            ey = _DragStart.Y;
          }
          T3DVector v2 = new T3DVector();
          _Manager.EditView.ScreenToWorld(ex, ey, v2);
          _Vector.AssignEnd(v2);
          _MouseCoords = new Point(ex, ey);
          _Manager.EditView.RefreshViewImmediate(null);
          // The status line shows length, horizontal angle, and vertical angle less π/2.
          SetProgressStatus(0.0, UIEditControlsMgr.ShowVector("", _Vector.Length, _Vector.HorzAngle(), _Vector.VertAngle() - (Math.PI / 2.0)));

          if (_Workbox != null) ((frmMeasurementWorkbox)_Workbox).SetCoordinates(_Vector.StartPt,v2);
          break;
      }
    }

    /// <summary>
    /// A left release returns the press states and hover state to Empty and marks no pending press.
    /// DrawPoly and Measuring are not handled here, so the lasso and the tape continue after
    /// release and end on a later click or Escape.
    /// </summary>
    public override void MouseUp(MouseEventArgs e)
    {
      // make sure we have an active manager
      if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
      {
        if ((e.Button & MouseButtons.Left)!= 0)
        {
          EVOpenGLControl editview = (EVOpenGLControl)_Manager.EditView;

          // depending upon state
          switch(_ToolState)
          {
            case ToolState.Empty:
              _DragStart.X = -1;
              break;

            case ToolState.BtnOnObject:
              _DragStart.X = -1;
              _ToolState = ToolState.Empty;
              break;

            case ToolState.BtnOnGrip:
              _DragStart.X = -1;
              _ToolState = ToolState.Empty;
              break;

            case ToolState.BtnEmpty:
              _DragStart.X = -1;
              _ToolState = ToolState.Empty;
              break;

            case ToolState.OnObject:
              HideInfo();
              _ToolState = ToolState.Empty;
              break;
          }
        }
      }
    }

    public override void DoubleClick(EventArgs e)
    {
      HideInfo();
    }

    /// <summary>
    /// s or S toggles object snapping in any state. Escape (27) cancels a lasso or a measurement
    /// and clears the status text; in other states it does nothing.
    /// </summary>
    public override void KeyPress(KeyPressEventArgs e)
    {
      // make sure we have an active manager
      if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
      {
        // s toggles snapping to objects
        if ((e.KeyChar == 's') || ((e.KeyChar == 'S')))
        {
          ToggleSnapToObject();
        }

        // escape cancels edit operations
        if (e.KeyChar == (char)27)
        {
          switch (_ToolState)
          {
            case ToolState.DrawPoly:
              ClearPolygon();
              _DragStart.X = -1;
              _ToolState = ToolState.Empty;
              _Manager.EditView.RefreshViewImmediate(null);
              SetProgressStatus(0.0, "");
              break;

            case ToolState.Measuring:
              _ToolState = ToolState.Empty;
              _Manager.EditView.RefreshViewImmediate(null);
              if (_Workbox != null) _Workbox.Hide();
              SetProgressStatus(0.0, "");
              break;
          }
        }
      }
    }

    #endregion

    #region popup menu handlers

    /// <summary>
    /// Resets lasso and state and redraws before the base close handling runs.
    /// </summary>
    protected override void mnuClose_Click(object sender, EventArgs e)
    {
      ClearPolygon();
      _DragStart.X = -1;
      _ToolState = ToolState.Empty;
      _Manager.EditView.RefreshViewImmediate(null);
      base.mnuClose_Click(sender, e);
    }

    /// <summary>
    /// Each layer command forwards to the entity owner and redraws; nothing happens without an
    /// owner.
    /// </summary>
    protected void mnuHide_Click(object sender, EventArgs e)
    {
      // just pass through
      if (_Manager.EntityOwner == null) return;
      _Manager.EntityOwner.HideSelectLayers();
      _Manager.EntityOwner.RefreshViews(false);
    }

    protected void mnuLock_Click(object sender, EventArgs e)
    {
      // just pass through
      if (_Manager.EntityOwner == null) return;
      _Manager.EntityOwner.LockSelectLayers();
      _Manager.EntityOwner.RefreshViews(false);
    }

    protected void mnuUnlock_Click(object sender, EventArgs e)
    {
      // just pass through
      if (_Manager.EntityOwner == null) return;
      _Manager.EntityOwner.UnLockSelectLayers();
      _Manager.EntityOwner.RefreshViews(false);
    }

    /// <summary>
    /// The group selections are no-ops unless multiple selection is allowed, matching the items
    /// BeforePopup disables.
    /// </summary>
    protected void mnuAll_Click(object sender, EventArgs e)
    {
      // just pass through
      if (_Manager.EntityOwner == null || !_AllowMultipleSelect) return;
      _Manager.EntityOwner.SelectAll();
      OnGroupSelect();
      SetProgressStatus(0.0, string.Format(Properties.strResources.stGroupSelected, _Manager.EntityOwner.SelectionCount));
      _Manager.EntityOwner.RefreshViews(false);
    }

    protected void mnuLike_Click(object sender, EventArgs e)
    {
      // just pass through
      if (_Manager.EntityOwner == null || !_AllowMultipleSelect) return;
      _Manager.EntityOwner.SelectLike();
      OnGroupSelect();
      SetProgressStatus(0.0, string.Format(Properties.strResources.stGroupSelected, _Manager.EntityOwner.SelectionCount));
      _Manager.EntityOwner.RefreshViews(false);
    }

    protected void mnuExact_Click(object sender, EventArgs e)
    {
      // just pass through
      if (_Manager.EntityOwner == null || !_AllowMultipleSelect) return;
      _Manager.EntityOwner.SelectExact();
      OnGroupSelect();
      SetProgressStatus(0.0, string.Format(Properties.strResources.stGroupSelected, _Manager.EntityOwner.SelectionCount));
      _Manager.EntityOwner.RefreshViews(false);
    }

    /// <summary>
    /// Clears the selection and notifies the hook after the clear, as MouseDown does.
    /// </summary>
    protected void mnuNone_Click(object sender, EventArgs e)
    {
      // just pass through
      if (_Manager.EntityOwner == null) return;
      _Manager.EntityOwner.SelectNone();
      OnAllObjectsDeselect();
      SetProgressStatus(0.0, Properties.strResources.stSelectionClear);
      _Manager.EntityOwner.RefreshViews(false);
    }
    #endregion

    /// <summary>
    /// Draws overlays after the view renders. The lasso is projected from world vertices each frame
    /// so it stays on the geometry when the view moves, and it needs at least two points. The tape
    /// runs between stored screen points.
    /// </summary>
    public override void AfterRender(EVOpenGLControl glcontrol)
    {
      // make sure we have an active manager
      if (_Manager == null || _Manager.EditView == null) return;
      EVOpenGLControl editview = (EVOpenGLControl)_Manager.EditView;
      switch (_ToolState)
      {
        case ToolState.DrawPoly:
          _PolyCoords = _PolyVectors.Select((x) => _Manager.EditView.WorldToScreen(x)).ToList();
          if (_PolyCoords.Count > 1)
          {
            editview.DrawPolyline(_PolyCoords, 1);
          }
          break;

        case ToolState.Measuring:
          editview.DrawTapeMeasure(_DragStart, _MouseCoords);
          break;
      }
    }

    /// <summary>
    /// Hide, lock and unlock need a non-empty selection; the group selections also need multiple
    /// selection to be allowed.
    /// </summary>
    public override void BeforePopup(PopupMenu menu)
    {
      if (_biHide != null)
        _biHide.Enabled = (_Manager.EntityOwner != null) && (_Manager.EntityOwner.SelectionCount > 0);
      if (_biLock != null)
        _biLock.Enabled = (_Manager.EntityOwner != null) && (_Manager.EntityOwner.SelectionCount > 0);
      if (_biUnLock != null)
        _biUnLock.Enabled = (_Manager.EntityOwner != null) && (_Manager.EntityOwner.SelectionCount > 0);
      if (_biSelectAll != null)
        _biSelectAll.Enabled = (_Manager.EntityOwner != null) && _AllowMultipleSelect;
      if (_biSelectNone != null)
        _biSelectNone.Enabled = (_Manager.EntityOwner != null);
      if (_biSelectExact != null)
        _biSelectExact.Enabled = (_Manager.EntityOwner != null) && _AllowMultipleSelect;
      if (_biSelectLike != null)
        _biSelectLike.Enabled = (_Manager.EntityOwner != null) && _AllowMultipleSelect;
    }
    /// <summary>
    /// Creates the measurement window on first use, owned by the parent form or the main form,
    /// restores it from minimized, and always starts the tool idle.
    /// </summary>
    public override void OnClick()
    {
      if (_AllowMeasure)
      {
        if (_Workbox == null)
        {
          _Workbox = new Galmevo.EVLibrary.Forms.frmMeasurementWorkbox(this);
          _Workbox.Owner = Manager._ParentForm ?? AppUtils.MainForm;
        }
        _Workbox.WindowState = FormWindowState.Normal;
      }
      _ToolState = ToolState.Empty;
    }
    /// <summary>
    /// Cancelling only affects a lasso in progress, which is discarded along with the measurement
    /// window; other states are left as they are.
    /// </summary>
    public override void OnCancelEntry(bool esc)
    {
      // just pass through
      // make sure we have an active manager
      if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
      {
        // escape cancels edit operations
        switch (_ToolState)
        {
          case ToolState.DrawPoly:
            ClearPolygon();
            _DragStart.X = -1;
            _ToolState = ToolState.Empty;
            if (_Workbox != null) _Workbox.Hide();
            _Manager.EditView.RefreshViewImmediate(null);
            SetProgressStatus(0.0, "");
            break;
        }
      }
    }
  }
}
