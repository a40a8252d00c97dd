/*
 * Implements the design-mode selection tool for an OpenGL edit view, driven by mouse, keyboard and
 * popup-menu callbacks from a manager. Mouse input runs a state machine held in _ToolState. A left
 * press classifies the hit as empty space, an object or a grip. A drag past a small tolerance
 * turns that press into a lasso polygon, a move, a rotation or a grip stretch, and the release
 * commits the change inside an undo transaction. Between events, AfterRender draws previews from
 * the shared drag offset, rotation angle and lasso vertices. Hover hints use two one-shot timers
 * to show and later hide an info box, and popup items are kept as fields so BeforePopup can enable
 * them from the current selection.
 */
using Galmevo.Utils;
using Galmevo.WinForms;
using DevExpress.XtraBars;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Timers;
using System.Windows.Forms;
using MIConvexHull;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// Members used here but not declared in this class, such as _Manager, _TargetObject,
    /// _TargetGrip, _ToolType and the _AfterPopulatePopup hook, are inherited from BaseTool.
    /// </summary>
    public class SelectTool : BaseTool
    {
        /// <summary>
        /// States of the mouse state machine; MouseDown, MouseStill, MouseMove, MouseUp, KeyPress
        /// and OnCancelEntry move between them, and AfterRender picks its preview from the current
        /// value.
        /// </summary>
        protected enum ToolState
        {
            /// <summary>
            /// Idle: no button held, and nothing under the pointer as of the last hover test.
            /// </summary>
            Empty,
            /// <summary>
            /// Moving the whole selection; entered from BtnOnObject once the pointer passes
            /// DRAG_TOLERANCE without Shift.
            /// </summary>
            Dragging,
            /// <summary>
            /// Moving a single grip of _SelectedObject; entered from BtnOnGrip.
            /// </summary>
            Stretching,
            /// <summary>
            /// Stretching while MouseStill found a joinable target under the pointer; the next
            /// MouseMove drops back to Stretching, so the target is re-tested at each pause.
            /// </summary>
            StretchingOnTarget,
            /// <summary>
            /// Left button pressed over empty space; dragging from here starts a lasso polygon.
            /// </summary>
            BtnEmpty,
            /// <summary>
            /// Left button pressed on a grip that should be stretched rather than moved, per the
            /// Shift/Stretchable rule in MouseDown.
            /// </summary>
            BtnOnGrip,
            /// <summary>
            /// Left button pressed on a selected object, or on a grip that should move the object;
            /// dragging starts a move, or a rotation when Shift is held.
            /// </summary>
            BtnOnObject,
            /// <summary>
            /// Hovering over a pickable object with no button held; any MouseMove in this state
            /// resets it to Empty until the next MouseStill.
            /// </summary>
            OnObject,
            /// <summary>
            /// Lasso entry; it survives mouse-up and ends when a click makes the newest edge cross
            /// an earlier one, or through cancel, Backspace, the Close menu item or ResetDefaults.
            /// </summary>
            DrawPoly,
            /// <summary>
            /// Rotating the movable, rotatable part of the selection about its centroid; entered
            /// from BtnOnObject with Shift held.
            /// </summary>
            Rotating
        }

        /// <summary>
        /// Milliseconds a shown hint box stays up before the hide timer closes it.
        /// </summary>
        private const double INFO_DECAY_TIME = 10000.0;
        /// <summary>
        /// Milliseconds the pointer must rest on the same object or grip before the hint box opens.
        /// </summary>
        private const double INFO_START_TIME = 2000.0;

        private const double ROTATE_SCALE = 1000.0;

        /// <summary>
        /// Pixels the pointer may move on either axis after a press before the press becomes a
        /// drag. For example, pressing at (100,100) and moving to (105,100) stays a click, while
        /// moving to (106,100) starts the drag.
        /// </summary>
        private const int    DRAG_TOLERANCE = 5;

        /// <summary>
        /// Current state of the mouse state machine; it is protected so derived tools can read and
        /// set it.
        /// </summary>
        protected ToolState _ToolState;
        // ------------------
        private Point _DragStart;
        /// <summary>
        /// Latest pointer position during a gesture, after the H/V axis lock is applied; CalcRotate
        /// and the drag offsets read it. _DragStart, above, holds the press point and uses X = -1
        /// to mean that no press is in progress.
        /// </summary>
        private Point _LastDrag;
        /// <summary>
        /// Screen-space centroid of the rotating entities, set when a rotation starts; CalcRotate
        /// measures angles around it.
        /// </summary>
        private Point _Centre;
        /// <summary>
        /// Screen-space copy of the lasso vertices, rebuilt from _PolyVectors before each use so it
        /// matches the current view transform.
        /// </summary>
        private List<Point> _PolyCoords = new List<Point>();
        /// <summary>
        /// World-space lasso vertices; the last entry is the rubber-band point that MouseMove keeps
        /// replacing with the pointer position.
        /// </summary>
        private List<T3DVector> _PolyVectors = new List<T3DVector>();
        /// <summary>
        /// Extra world offset added to a move on release; MouseDown zeroes it at every left press.
        /// </summary>
        private T3DVector _SnapToGridOffset = new T3DVector();
        /// <summary>
        /// Rotation angle in radians from CalcRotate, shared by the status text, the preview in
        /// AfterRender and the final rotation in MouseUp.
        /// </summary>
        private double _RotateOffset;
        /// <summary>
        /// World point under the pointer at the press; drag and stretch offsets are measured from
        /// it.
        /// </summary>
        private T3DVector _DragStartVector = new T3DVector();
        /// <summary>
        /// World delta from _DragStartVector to the constrained pointer, updated on each move for
        /// the drag and stretch previews.
        /// </summary>
        private T3DVector _DragOffset = new T3DVector();
        /// <summary>
        /// Grip index hit by the last press or menu pick; -1 means the object body rather than a
        /// grip.
        /// </summary>
        private int _SelectedGrip = -1;
        /// <summary>
        /// View object hit by the last left press, or by the right-click pick in the transform
        /// command; null when nothing was hit.
        /// </summary>
        protected EVBaseViewObject _SelectedObject;
        /// <summary>
        /// When false, presses on objects and grips never turn into moves, rotations or stretches.
        /// </summary>
        private bool _AllowMoves = true;
        /// <summary>
        /// When false, double-click editing and the key and cancel handlers do nothing.
        /// </summary>
        private bool _AllowEdits = true;

        // Hint information
        private System.Timers.Timer _InfoTimerHide = new System.Timers.Timer(INFO_DECAY_TIME);
        /// <summary>
        /// One-shot timer that opens the hint box, while the hide timer above closes it; both
        /// report to OnInfoTimer.
        /// </summary>
        private System.Timers.Timer _InfoTimerShow = new System.Timers.Timer(INFO_START_TIME);

        /// <summary>
        /// Pointer position captured when the show timer was armed; the box is placed there when
        /// that timer fires.
        /// </summary>
        private Point _InfoPosition = Point.Empty;
        /// <summary>
        /// Object and grip that the pending or visible hint belongs to, with the grip at -1 for
        /// none. ShowInfo(Point) rearms the show timer only when the hovered target differs from
        /// these.
        /// </summary>
        private EVBaseViewObject _InfoObject;
        private int _InfoGrip = -1;

        /// <summary>
        /// Hint window currently shown, or null; each path that replaces or hides it closes the
        /// previous one first.
        /// </summary>
        private frmInfoBox _InfoBox;

        // The standard pop-up menu.
        protected BarItem _biEdit;
        /// <summary>
        /// Menu items are kept as fields because BeforePopup enables and disables them each time
        /// the menu opens; PopulatePopupMenu recreates them on every call.
        /// </summary>
        protected BarItem _biDelete;
        private BarItem _biCopy;
        private BarItem _biCut;
        private BarItem _biHide;
        protected BarItem _biLock;
        protected BarItem _biUnLock;
        private BarItem _biTransform;
        private BarItem _biPaste;
        protected BarItem _biSelectAll;
        protected BarItem _biSelectNone;
        protected BarItem _biSelectInvert;
        protected BarItem _biSelectLike;
        protected BarItem _biSelectExact;
        private BarItem _biGroup;
        private BarItem _biUnGroup;
        /// <summary>
        /// Location of the last right-button press in edit-view client coordinates; the transform
        /// command picks the object and grip found there.
        /// </summary>
        private Point _RightClick;

        /// <summary>
        /// Both constructors set the same tool identity and wire both timers to OnInfoTimer with
        /// AutoReset off, so each Start yields a single Elapsed event.
        /// </summary>
        public SelectTool() : base()
        {
            _ToolType = ToolMode.Design;
            _ToolName = Properties.strResources.stSelectTool;
            _ToolHint = Properties.strResources.stSelectToolHint;

            _InfoTimerHide.Elapsed += OnInfoTimer;
            _InfoTimerHide.AutoReset = false;
            _InfoTimerShow.Elapsed += OnInfoTimer;
            _InfoTimerShow.AutoReset = false;
        }

        /// <summary>
        /// Variant bound to a toolbar button, with optional hooks that run after the popup is
        /// filled and before it opens; the timer setup matches the parameterless constructor.
        /// </summary>
        public SelectTool(BarButtonItem button, AfterPopulatePopupDelegate afterPopulatePopup = null, BeforePopupDelegate beforePopup = null) : 
                            base(button, afterPopulatePopup, beforePopup)
        {
            _ToolType = ToolMode.Design;
            _ToolName = Properties.strResources.stSelectTool;
            _ToolHint = Properties.strResources.stSelectToolHint;

            _InfoTimerHide.Elapsed += OnInfoTimer;
            _InfoTimerHide.AutoReset = false;
            _InfoTimerShow.Elapsed += OnInfoTimer;
            _InfoTimerShow.AutoReset = false;
        }

        public override Cursor Cursor => Cursors.Default;

        /// <summary>
        /// True only when a manager is attached and it has hints switched on; MouseStill checks
        /// this before queuing a hint.
        /// </summary>
        public bool AllowHints
        {
            get
            {
                if (_Manager == null)
                    return false;
                return _Manager.ShowHints;
            }
        }

        public bool AllowEdits
        {
            get
            {
                return _AllowEdits;
            }
            set
            {
                _AllowEdits = value;
            }
        }

        public Point RightClickLocation
        {
            get
            {
                return _RightClick;
            }
        }

        public bool AllowMoves
        {
            get
            {
                return _AllowMoves;
            }
            set
            {
                _AllowMoves = value;
            }
        }

        /// <summary>
        /// Even-odd ray test: it walks each edge from the previous vertex to the current one and
        /// flips inside whenever the edge spans p.X and p.Y is smaller than the edge's Y at that X.
        /// Fewer than three points return false. Example: for the square
        /// (0,0),(10,0),(10,10),(0,10) and p=(5,5), only the edge (10,10)-(0,10) passes both tests,
        /// so inside ends true.
        /// </summary>
        public static bool PointInPolygon(Point p, List<Point> poly)
        {
            Point p1, p2;
            int pointCount = poly.Count;
            if (pointCount < 3)
                return false;

            bool inside = false;
            // The walk starts with the closing edge from the last vertex back to the first.
            Point oldPoint = new Point(poly[pointCount - 1].X, poly[pointCount - 1].Y);

            for (int i = 0; i < poly.Count; i++)
            {
                var newPoint = new Point(poly[i].X, poly[i].Y);

                // The endpoints are ordered by X, so p2.X - p1.X is positive whenever the edge
                // spans p.X, and the cross-multiplied comparison below keeps its sign.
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

                // The first clause holds when p.X lies in the half-open X range of the edge, which
                // skips vertical edges and counts a vertex exactly at p.X once. The second clause
                // compares slopes by cross-multiplying, with long casts so large screen
                // coordinates don't overflow int.
                if ((newPoint.X < p.X) == (p.X <= oldPoint.X)
                    && ((long)p.Y - (long)p1.Y) * (p2.X - p1.X)
                     < ((long)p2.Y - (long)p1.Y) * (p.X - p1.X))
                {
                    inside = !inside;
                }

                oldPoint = newPoint;
            }

            return inside;
        }

        /// <summary>
        /// Arms the show timer when the hovered object or grip differs from the one the current
        /// hint is for, closing any open box and recording where the next box will appear. Hovering
        /// the same target again leaves the timer alone. It needs a target, a manager and an edit
        /// view.
        /// </summary>
        private void ShowInfo(Point position)
        {
            if (_TargetObject != null && _Manager != null && _Manager.EditView != null)
            {
                if (_TargetObject != _InfoObject || (_TargetGrip != _InfoGrip))
                {
                    if (_InfoBox != null)
                    {
                        _InfoBox.Close();
                        _InfoBox = null;
                    }

                    _InfoObject = _TargetObject;
                    _InfoGrip = _TargetGrip;
                    _InfoPosition = position;

                    // Setting SynchronizingObject makes the timer raise Elapsed on the edit view's
                    // UI thread, where the window work in OnInfoTimer runs; OnInfoTimer ignores
                    // ticks while it is null.
                    _InfoTimerShow.SynchronizingObject = _Manager.EditView as Control;
                    _InfoTimerShow.Start();
                }
            }
        }

        /// <summary>
        /// Runs when the show timer fires: it builds a fresh info box whose lines the entity fills
        /// for the remembered grip, shows it owned by the edit view at the stored position, then
        /// starts the hide timer.
        /// </summary>
        private void ShowInfo()
        {
            _InfoTimerShow.Stop();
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
                // Focus goes back to the edit view, so keystrokes keep reaching the view rather
                // than the new box.
                _Manager.EditView.Focus();

                StartHide();
            }
        }

        /// <summary>
        /// Arms the hide timer only when a box is showing; MouseMove calls this on every move.
        /// </summary>
        private void StartHide()
        {
            _InfoTimerHide.SynchronizingObject = _Manager.EditView as Control;
            if (_InfoBox != null)
            {
                _InfoTimerHide.Start();
            }
        }

        /// <summary>
        /// Stops the hide timer, closes any box and forgets the hint target, so hovering the same
        /// object later rearms the show timer. The show timer is not stopped here; if it fires,
        /// ShowInfo() does nothing because _InfoObject is null.
        /// </summary>
        private void HideInfo()
        {
            _InfoTimerHide.Stop();
            if (_InfoBox != null)
            {
                _InfoBox.Close();
                _InfoBox = null;
            }

            _InfoObject = null;
            _InfoGrip = -1;
        }

        private void ClearPolygon()
        {
            _PolyCoords.Clear();
            _PolyVectors.Clear();
        }

        /// <summary>
        /// Returns the tool to idle: no pressed object or grip, no lasso, _DragStart.X = -1 for no
        /// press in progress, and the mouse reference point moved back to the owner's coordinate
        /// origin.
        /// </summary>
        public override void ResetDefaults()
        {
            base.ResetDefaults();

            _SelectedGrip = -1;
            _SelectedObject = null;

            // Clear polygon points
            ClearPolygon();

            _ToolState = ToolState.Empty;
            _DragStart.X = -1;

            if (_Manager != null && _Manager.EntityOwner != null)
                _Manager.SetMouseRefPoint(_Manager.EntityOwner.CoordinateOrigin(), false);
        }

        /// <summary>
        /// Closes any hint box when the tool shuts down.
        /// </summary>
        public override void Closing()
        {
            HideInfo();
        }

        /// <summary>
        /// Rebuilds the popup from scratch on each call, grouping items with BeginGroup separators
        /// and wiring each to a handler below. The caller's _AfterPopulatePopup hook runs last, so
        /// it can add or change items.
        /// </summary>
        public override void PopulatePopupMenu(PopupMenu popup)
        {
            popup.ClearLinks();

            _Manager._BarManager.ForceLinkCreate();
            // Default popup
            BarItem it;
            it = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseMenu);
            it.ItemClick += mnuClose_Click;
            popup.AddItem(it);

            _biEdit = new BarButtonItem(_Manager._BarManager, Properties.strResources.stEdit);
            _biEdit.ItemClick += mnuEdit_Click;
            popup.AddItem(_biEdit);

            _biCopy = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCopy);
            _biCopy.ItemClick += mnuCopy_Click;
            popup.AddItem(_biCopy).BeginGroup = true;

            _biCut = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCut);
            _biCut.ItemClick += mnuCut_Click;
            popup.AddItem(_biCut);

            _biPaste = new BarButtonItem(_Manager._BarManager, Properties.strResources.stPaste);
            _biPaste.ItemClick += mnuPaste_Click;
            popup.AddItem(_biPaste);


            _biDelete = new BarButtonItem(_Manager._BarManager, Properties.strResources.stDelete);
            _biDelete.ItemClick += mnuDelete_Click;
            popup.AddItem(_biDelete);

            _biHide = new BarButtonItem(_Manager._BarManager, Properties.strResources.stHideLayers);
            _biHide.ItemClick += mnuHide_Click;
            popup.AddItem(_biHide).BeginGroup = true;

            _biUnLock = new BarButtonItem(_Manager._BarManager, Properties.strResources.stUnlockLayers);
            _biUnLock.ItemClick += mnuUnlock_Click;
            popup.AddItem(_biUnLock);

            _biLock = new BarButtonItem(_Manager._BarManager, Properties.strResources.stLockLayers);
            _biLock.ItemClick += mnuLock_Click;
            popup.AddItem(_biLock);

            _biSelectAll = new BarButtonItem(_Manager._BarManager, Properties.strResources.stSelectAll);
            _biSelectAll.ItemClick += mnuAll_Click;
            popup.AddItem(_biSelectAll).BeginGroup = true;

            _biSelectLike = new BarButtonItem(_Manager._BarManager, Properties.strResources.stSelectLike);
            _biSelectLike.ItemClick += mnuLike_Click;
            popup.AddItem(_biSelectLike);

            _biSelectExact = new BarButtonItem(_Manager._BarManager, Properties.strResources.stSelectExact);
            _biSelectExact.ItemClick += mnuExact_Click;
            popup.AddItem(_biSelectExact);

            _biSelectNone = new BarButtonItem(_Manager._BarManager, Properties.strResources.stSelectNone);
            _biSelectNone.ItemClick += mnuNone_Click;
            popup.AddItem(_biSelectNone);

            _biSelectInvert = new BarButtonItem(_Manager._BarManager, Properties.strResources.stSelectInvert);
            _biSelectInvert.ItemClick += mnuInvert_Click;
            popup.AddItem(_biSelectInvert);

            it = new BarButtonItem(_Manager._BarManager, Properties.strResources.stViewLast);
            it.ItemClick += mnuViewLast_Click;
            popup.AddItem(it).BeginGroup = true;
            it = new BarButtonItem(_Manager._BarManager, Properties.strResources.stViewAll);
            it.ItemClick += mnuViewAll_Click;
            popup.AddItem(it);
            it = new BarButtonItem(_Manager._BarManager, Properties.strResources.stReverseDraw);
            it.ItemClick += mnuReverseDraw_Click;
            popup.AddItem(it);

            // Visible if site pack 
            if (SPFeatures.Variant == SPFeatures.SPVariant.Perception ||
                SPFeatures.Variant == SPFeatures.SPVariant.Galmevo)
            {
                // This item is created only for these SPFeatures variants, so _biTransform can
                // stay null, and BeforePopup checks for that.
                _biTransform = new BarButtonItem(_Manager._BarManager, Properties.strResources.stTransformCoords);
                _biTransform.ItemClick += mnuTransform_Click;
                popup.AddItem(_biTransform).BeginGroup = true;
            }
            _biGroup = new BarButtonItem(_Manager._BarManager, Properties.strResources.stGroup);
            _biGroup.ItemClick += mnuGroup_Click;
            popup.AddItem(_biGroup).BeginGroup = true;

            _biUnGroup = new BarButtonItem(_Manager._BarManager, Properties.strResources.stUnGroup);
            _biUnGroup.ItemClick += mnuUnGroup_Click;
            popup.AddItem(_biUnGroup);

            _AfterPopulatePopup?.Invoke(_Manager._BarManager, popup);
        }

        /// <summary>
        /// Shared Elapsed handler; the sending timer decides whether to hide or to show. Ticks are
        /// ignored if the timer has no SynchronizingObject, because the box calls must run on the
        /// edit view's thread.
        /// </summary>
        private void OnInfoTimer(object source, ElapsedEventArgs e)
        {
            var timer = source as System.Timers.Timer;

            if (timer.SynchronizingObject != null)
            {
                if (source == _InfoTimerHide)
                {
                    HideInfo();
                }
                else
                {
                    ShowInfo();
                }
            }
        }

        /// <summary>
        /// A right press only records its location for the popup menu. A left press hit-tests grips
        /// first, then object bodies, and stores the result in _SelectedObject and _SelectedGrip.
        /// From Empty/OnObject it then updates the selection and arms a press state; in DrawPoly it
        /// adds a vertex or closes the lasso; any other state is reset to Empty. Without a manager,
        /// edit view or owner, the tool clears to Empty.
        /// </summary>
        public override void MouseDown(MouseEventArgs e)
        {
            if ((e.Button & MouseButtons.Right) != 0)
            {
                _RightClick = e.Location;
                return;
            }
            if ((e.Button & MouseButtons.Left) == 0)
                return;

            if (_Manager == null || _Manager.EditView == null || _Manager.EntityOwner == null)
            {
                _ToolState = ToolState.Empty;
                ClearPolygon();
                HideInfo();
                return;
            }

            var glControl = _Manager.EditView as EVOpenGLControl;

            _SelectedGrip = -1;
            _SelectedObject = null;

            object o;
            // Grip hits take priority. A body hit still asks the object which grip, if any, lies
            // under the pointer, so _SelectedGrip can be set either way.
            if (_Manager.EditView.TestGripObject(e.X, e.Y, out o, out _SelectedGrip))
            {
                _SelectedObject = o as EVBaseViewObject;
            }
            else if (_Manager.EditView.TestPickObject(e.X, e.Y, out o, out _, false))
            {
                _SelectedObject = o as EVBaseViewObject;
                _SelectedGrip = _SelectedObject.CheckGrips(e.X, e.Y);
            }

            // Zeroed at each left press, so a previous gesture's offset can't carry into this one.
            _SnapToGridOffset.AssignValues(0.0, 0.0, 0.0);

            switch (_ToolState)
            {
                case ToolState.Empty:
                case ToolState.OnObject:
                    {
                        // The press is remembered in screen and world coordinates; later moves and
                        // the release measure their offsets from these.
                        _DragStart = e.Location;
                        _LastDrag = e.Location;
                        _DragOffset.AssignValues(0.0, 0.0, 0.0);
                        _RotateOffset = 0.0;
                        glControl.ScreenToWorld(e.X, e.Y, _DragStartVector);

                        HideInfo();
                        // Clear polygon points
                        ClearPolygon();

                        // On empty space, without Ctrl the selection is cleared; with Ctrl it is
                        // kept, so a following lasso toggles against it.
                        if (_SelectedObject == null)
                        {
                            _ToolState = ToolState.BtnEmpty;
                            if (!IsControlDown())
                            {
                                if (_Manager.EntityOwner.SelectNone())
                                {
                                    _Manager.EntityOwner.RefreshViews(false);
                                    SetProgressStatus(0, Properties.strResources.stSelectionClear);
                                    SelectionChanged();
                                }
                            }
                        }
                        else
                        {
                            // Toggle selection state
                            if (IsControlDown())
                            {
                                // The message is chosen before inverting, so an object that was
                                // selected reports as deselected. Ctrl-clicks leave _ToolState
                                // unchanged, so no drag starts from them.
                                string s = _SelectedObject.Entity.Selected ? Properties.strResources.stObjectDeselected :
                                                                             Properties.strResources.stObjectSelected;
                                _Manager.EntityOwner.InvertSelection(_SelectedObject.Entity);
                                SelectionChanged();
                                SetProgressStatus(0, String.Format(s, _SelectedObject.Entity.GetStatusString()));
                                _Manager.EntityOwner.RefreshViews(false);
                            }
                            else
                            {
                                // Select reports whether the selection changed, and the
                                // notification and status follow only then. The press state below
                                // depends only on whether the entity ends up selected.
                                if (_Manager.EntityOwner.Select(_SelectedObject.Entity))
                                {
                                    SelectionChanged();
                                    SetProgressStatus(0, String.Format(Properties.strResources.stObjectSelected, _SelectedObject.Entity.GetStatusString()));
                                    _Manager.EntityOwner.RefreshViews(false);
                                }

                                if (_SelectedObject.Entity.Selected)
                                {
                                    if (_SelectedGrip == -1)
                                    {
                                        _ToolState = ToolState.BtnOnObject;
                                    }
                                    else
                                    {
                                        // Shift flips a grip's default. On a stretchable object, a
                                        // plain grip press stretches and a Shift-press moves the
                                        // whole object; on a non-stretchable object, a Shift-press
                                        // stretches.
                                        _ToolState = ((IsShiftDown() ^ _SelectedObject.Stretchable) ?
                                                      ToolState.BtnOnGrip : ToolState.BtnOnObject);
                                    }
                                }
                            }

                            // On a joinable grip, that grip becomes the mouse reference point;
                            // this is skipped for the second click of a double-click.
                            if (AllowSnap && !_Manager.IsDoubleClick() && _SelectedGrip > -1)
                            {
                                if (_SelectedObject.CanJoin(_SelectedGrip))
                                {
                                    _Manager.SetMouseRefPoint(_SelectedObject.Entity.GetGrip(_SelectedGrip), false);
                                }
                            }
                        }
                    }
                    break;

                case ToolState.DrawPoly:
                    {
                        // Screen coordinates are rebuilt from the world vertices. The newest edge,
                        // from the second-to-last vertex to the rubber-band end, is then tested
                        // against every earlier edge except the one that shares its start vertex.
                        _PolyCoords = _PolyVectors.Select(x => _Manager.EditView.WorldToScreen(x)).ToList();

                        int i = 0;
                        double r = 0.0;
                        bool intersect = false;
                        // The for-increment still runs after a hit, so on exit i is one past the
                        // index of the crossed edge.
                        for (; i < _PolyCoords.Count - 3 && !intersect; i++)
                        {
                            intersect = EVVectorLib.LineIntersection(_PolyCoords[_PolyCoords.Count - 2].X, _PolyCoords[_PolyCoords.Count - 2].Y,
                                                                     _PolyCoords[_PolyCoords.Count - 1].X, _PolyCoords[_PolyCoords.Count - 1].Y,
                                                                     _PolyCoords[     i               ].X, _PolyCoords[     i               ].Y,
                                                                     _PolyCoords[     i     + 1       ].X, _PolyCoords[     i     + 1       ].Y, 0.000001, ref r);
                        }

                        if (intersect)
                        {
                            // r is used as the fraction along the newest edge from its start s
                            // toward the click. For example, s = (0,0), a click at (10,0) and r =
                            // 0.3 give the cut point (3,0).
                            Point s = _PolyCoords[_PolyCoords.Count - 2];
                            double t = 1 - r;
                            double cutX = Math.Round((double)e.X * r + t * s.X);
                            double cutY = Math.Round((double)e.Y * r + t * s.Y);

                            // The loop is closed at the cut point: the rubber-band end becomes the
                            // cut, the vertices before the crossed edge are dropped, and the
                            // crossed edge's start vertex is replaced by the cut. For example, a
                            // crossing of edge 2 leaves i = 3 and removes vertices 0 and 1.
                            _PolyCoords[_PolyCoords.Count - 1] = new Point(Convert.ToInt32(cutX), Convert.ToInt32(cutY));

                            for (int j = 0; j < i - 1; j++)
                            {
                                _PolyCoords.RemoveAt(0);
                            }
                            _PolyCoords[0] = new Point(Convert.ToInt32(cutX), Convert.ToInt32(cutY));

                            // Lasso hits are visible entities on unfrozen layers that are
                            // selectable and have at least one non-null grip whose screen
                            // projection falls inside the polygon.
                            var entities = 
                                _Manager.EntityOwner.LayerManager.
                                 EnumerateVisibleEntities().Where(x => !x.Layer.Frozen).
                                                            Where(x => !x.UnSelectable ).
                                                            Where( entity => entity.Grips().Where( x => x != null).Any( x => { Point p;
                                                                                                                                glControl.WorldToScreen( x.X, x.Y, x.Z, out p);
                                                                                                                                return PointInPolygon( p, _PolyCoords); } )).ToList();
                            if (entities.Any())
                            {
                                // With Ctrl, each hit entity is toggled. Otherwise SelectRange is
                                // applied, and the notification is sent only if it reports a
                                // change.
                                bool ctrlDown = IsControlDown();
                                if (ctrlDown)
                                {
                                    _Manager.EntityOwner.InvertSelection(entities);
                                    SelectionChanged();
                                }
                                else if (_Manager.EntityOwner.SelectRange(entities))
                                {
                                    SelectionChanged();
                                }
                            }

                            // The lasso is finished either way, even if it enclosed nothing.
                            _ToolState = ToolState.Empty;
                            ClearPolygon();
                            HideInfo();

                            _Manager.EditView.RefreshViewImmediate();
                            SetProgressStatus(0,
                                                String.Format(Properties.strResources.stGroupSelected,
                                                                _Manager.EntityOwner.SelectionCount));
                            _Manager.EntityOwner.RefreshViews(false);
                            return;
                        }

                        // With no crossing, the click fixes a new vertex. The previous rubber-band
                        // point stays where the pointer last left it, and the added point becomes
                        // the new rubber-band end that MouseMove drags. _DragStart becomes the
                        // anchor for the H/V axis lock.
                        T3DVector worldPoint = new T3DVector();

                        _Manager.EditView.ScreenToWorld(e.X, e.Y, worldPoint);
                        _DragStart = e.Location;

                        _PolyVectors.Add(worldPoint);

                        _Manager.EditView.RefreshViewImmediate();
                    }
                    break;

                default:
                    {
                        // A press during any other state just resets to idle and wipes any
                        // leftover lasso.
                        _ToolState = ToolState.Empty;
                        HideInfo();
                        if (_PolyCoords.Any() || _PolyVectors.Any())
                        {
                            ClearPolygon();
                            _Manager.EditView.RefreshViewImmediate();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Signed angle in radians swept from the press point to the latest drag point around
        /// _Centre, in screen coordinates. For example, _Centre (0,0), press (10,0) and current
        /// (0,10) give π/2, which the status text shows as 90. No wrapping is applied, so the
        /// result lies between -2π and 2π.
        /// </summary>
        private double CalcRotate()
        {
            double origAngle = Math.Atan2(_DragStart.Y - _Centre.Y, _DragStart.X - _Centre.X);
            double currAngle = Math.Atan2(_LastDrag.Y - _Centre.Y, _LastDrag.X - _Centre.X);

            return (currAngle - origAngle);
        }

        /// <summary>
        /// Called when the pointer pauses. It hit-tests under the pointer, limited to selected
        /// objects when SnapSelectedOnly is set, and stores the result in _TargetObject and
        /// _TargetGrip. Then, per state, it queues hints and snap reference points when idle, moves
        /// the screen copy of the last lasso point, or signals a possible join while dragging or
        /// stretching.
        /// </summary>
        public override void MouseStill(MouseEventArgs e)
        {
            if (_Manager == null || _Manager.EditView == null || _Manager.EntityOwner == null)
            {
                _ToolState = ToolState.Empty;
                return;
            }

            _TargetGrip = -1;
            _TargetObject = null;

            if (_Manager.EditView.TestPickObject(e.X, e.Y, out object target, out _, SnapSelectedOnly))
            {
                _TargetObject = target as EVBaseViewObject;
                _TargetGrip = _TargetObject.CheckGrips(e.X, e.Y);
            }

            switch (_ToolState)
            {
                case ToolState.Empty:
                case ToolState.OnObject:
                    {
                        // Idle over an object: a hint is queued, and with snapping on and Ctrl up,
                        // a joinable grip becomes the mouse reference point.
                        if (_TargetObject != null)
                        {
                            if (AllowHints)
                            {
                                // Cursor.Position is in screen coordinates, unlike e.Location.
                                ShowInfo(System.Windows.Forms.Cursor.Position);
                            }

                            if (_TargetObject != null && _TargetGrip > -1)
                            {
                                if (AllowSnap)
                                {
                                    if (!IsControlDown() && _TargetObject.CanJoin(_TargetGrip))
                                    {
                                        if (!SnapSelectedOnly || _TargetObject.Entity.Selected)
                                        {
                                            _Manager.SetMouseRefPoint(_TargetObject.Entity.GetGrip(_TargetGrip), true);
                                        }
                                    }
                                }
                            }
                            _ToolState = ToolState.OnObject;
                        }
                        else
                        {
                            _ToolState = ToolState.Empty;
                        }
                    }
                    break;

                case ToolState.DrawPoly:
                    if (_PolyCoords.Count > 1)
                    {
                        // Only the screen copy changes here; AfterRender rebuilds _PolyCoords from
                        // _PolyVectors, so the drawn lasso follows the world vertices.
                        _PolyCoords[_PolyCoords.Count - 1] = e.Location;
                    }
                    _Manager.EditView.RefreshViewImmediate();
                    break;

                case ToolState.Dragging:
                    {
                        if (_TargetObject != null && !IsControlDown() && AllowSnap &&
                            _TargetObject.CanJoin(_TargetGrip))
                        {
                            // Join feedback while dragging is given only when the pressed object
                            // has a single grip.
                            if (_SelectedObject != null && _SelectedObject.NumGrips == 1)
                            {
                                _Manager.EditView.ViewCursor = Cursors.Cross;

                                // Over a body rather than a grip, Join adjusts a world point
                                // toward the target and that point becomes the reference point;
                                // over a grip, the grip itself is used.
                                if (_TargetGrip == -1)
                                {
                                    T3DVector newVec = new T3DVector();

                                    SetProgressStatus(0, Properties.strResources.stJoinPossible);
                                    _Manager.EditView.ScreenToWorld(e.X, e.Y, newVec);
                                    _TargetObject.Join(e.X, e.Y, _TargetGrip, ref newVec);
                                    _Manager.SetMouseRefPoint(newVec, true);
                                }
                                else
                                {
                                    SetProgressStatus(0, Properties.strResources.stJoinPossibleGrip);
                                    _Manager.SetMouseRefPoint(_TargetObject.Entity.GetGrip(_TargetGrip), true);
                                }
                            }
                        }
                    }
                    break;

                case ToolState.Stretching:
                case ToolState.StretchingOnTarget:
                    {
                        if (_TargetObject != null && !IsControlDown() && AllowSnap && _TargetObject.CanJoin(_TargetGrip))
                        {
                            // Marking the target lets KeyDown/KeyUp swap the cursor; the next
                            // MouseMove returns to Stretching, so the target is re-checked at the
                            // next pause.
                            _ToolState = ToolState.StretchingOnTarget;
                            _Manager.EditView.ViewCursor = Cursors.Cross;
                            if (_TargetGrip == -1)
                            {
                                T3DVector newVec = new T3DVector();
                                SetProgressStatus(0, Properties.strResources.stJoinPossible);
                                _Manager.EditView.ScreenToWorld(e.X, e.Y, newVec);
                                _TargetObject.Join(e.X, e.Y, _TargetGrip, ref newVec);
                                _Manager.SetMouseRefPoint(newVec, true);
                            }
                            else
                            {
                                SetProgressStatus(0, Properties.strResources.stJoinPossibleGrip);
                                _Manager.SetMouseRefPoint(_TargetObject.Entity.GetGrip(_TargetGrip), true);
                            }
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Scrolling hides any hint box.
        /// </summary>
        public override void MouseWheel(MouseEventArgs e)
        {
            HideInfo();
        }

        /// <summary>
        /// Leaving the view hides any hint box.
        /// </summary>
        public override void MouseLeave(EventArgs e)
        {
            HideInfo();
        }

        /// <summary>
        /// Computes the world point of the press and of the current pointer, axis-locked in
        /// DrawPoly, and re-arms the hint hide timer. Press states then turn into a lasso, move,
        /// rotation or stretch once past DRAG_TOLERANCE, and active states update their offsets and
        /// redraw.
        /// </summary>
        public override void MouseMove(MouseEventArgs e)
        {
            if (_Manager == null || _Manager.EditView == null || _Manager.EntityOwner == null)
            {
                _ToolState = ToolState.Empty;
                return;
            }

            var worldCoord = _Manager.EditView.ScreenToWorld(_DragStart);

            T3DVector currCoord;

            if (_ToolState == ToolState.DrawPoly)
            {
                Point point = e.Location;

                // Holding H locks the point to the anchor's row and V to its column; holding both
                // pins it to the anchor.
                if (IsKeyPressed(Keys.H))
                {
                    point.Y = _DragStart.Y;
                }
                if (IsKeyPressed(Keys.V))
                {
                    point.X = _DragStart.X;
                }

                currCoord = _Manager.EditView.ScreenToWorld(point);
            }
            else
            {
                currCoord = _Manager.EditView.ScreenToWorld(e.Location);
            }
            StartHide();

            var glControl = _Manager.EditView as EVOpenGLControl;

            switch (_ToolState)
            {
                case ToolState.BtnEmpty:
                    {
                        // Automatically start drawing polygon if dragging
                        if (_DragStart.X > -1)
                        {
                            // _DragStart.X > -1 confirms a press is in progress. Past the
                            // tolerance, the lasso starts with two vertices: the press point and
                            // the current pointer.
                            if (Math.Abs(e.Location.X - _DragStart.X) > DRAG_TOLERANCE ||
                                Math.Abs(e.Location.Y - _DragStart.Y) > DRAG_TOLERANCE)
                            {
                                // Clear polygon points
                                ClearPolygon();

                                _PolyVectors.Add(worldCoord);
                                _PolyVectors.Add(currCoord);
                                _ToolState = ToolState.DrawPoly;

                                SetProgressStatus(0, Properties.strResources.stPolyStart);
                                _Manager.EditView.RefreshViewImmediate();
                            }
                        }
                    }
                    break;

                case ToolState.Dragging:
                    {
                        // The axis lock works as in DrawPoly but relative to the press point; the
                        // preview offset is the world delta from the press.
                        _LastDrag = e.Location;

                        if (IsKeyPressed(Keys.H))
                        {
                            _LastDrag.Y = _DragStart.Y;
                        }
                        if (IsKeyPressed(Keys.V))
                        {
                            _LastDrag.X = _DragStart.X;
                        }

                        _Manager.EditView.ViewCursor = Cursor;

                        glControl.ScreenToWorld(_LastDrag.X, _LastDrag.Y, _DragOffset);
                        _DragOffset.SubVector(_DragStartVector);

                        _Manager.EditView.RefreshViewImmediate();
                    }
                    break;

                case ToolState.Rotating:
                    {
                        _LastDrag = e.Location;

                        _Manager.EditView.ViewCursor = Cursor;

                        // The angle is always measured from the press point, not from the previous
                        // move, so it covers the whole gesture.
                        _RotateOffset = CalcRotate();

                        SetProgressStatus(0, String.Format(Properties.strResources.stRotateBy, _RotateOffset*180/Math.PI));

                        _Manager.EditView.RefreshViewImmediate();
                    }
                    break;

                case ToolState.StretchingOnTarget:
                    {
                        // Any move after a pause on a target clears that target; MouseStill sets
                        // StretchingOnTarget again if the pointer stops over a joinable target.
                        _ToolState = ToolState.Stretching;
                        _TargetObject = null;
                    }
                    break;

                case ToolState.Stretching:
                    {
                        _LastDrag = e.Location;
                        _LastDrag = e.Location;

                        if (IsKeyPressed(Keys.H))
                        {
                            _LastDrag.Y = _DragStart.Y;
                        }
                        if (IsKeyPressed(Keys.V))
                        {
                            _LastDrag.X = _DragStart.X;
                        }

                        glControl.ScreenToWorld(_LastDrag.X, _LastDrag.Y, _DragOffset);
                        _DragOffset.SubVector(_DragStartVector);

                        _Manager.EditView.ViewCursor = Cursor;

                        SetProgressStatus(0, Properties.strResources.stStretchStart);
                        _Manager.EditView.RefreshViewImmediate();
                    }
                    break;

                case ToolState.BtnOnObject:
                    {
                        // Automatically start dragging if mouse moved
                        if (_AllowMoves)
                        {
                            if (_DragStart.X > -1)
                            {
                                if (Math.Abs(e.Location.X - _DragStart.X) > DRAG_TOLERANCE ||
                                    Math.Abs(e.Location.Y - _DragStart.Y) > DRAG_TOLERANCE)
                                {
                                    // Immobile objects never start a drag, and the press stays in
                                    // BtnOnObject until release.
                                    if (!_SelectedObject.Entity.Immobile)
                                    {
                                        // Clear polygon points
                                        ClearPolygon();

                                        if (IsShiftDown())
                                        {
                                            // Shift starts a rotation about the mean of GetCentre
                                            // over the selected entities that are mobile,
                                            // rotatable and have a centre, projected to screen. If
                                            // none qualify, the state stays BtnOnObject.
                                            List<BaseEntity> movedObjects = new List<BaseEntity>();
                                            int numToMove = 0;
                                            foreach (var entity in _Manager.EntityOwner.Selected())
                                            {
                                                if (!entity.Immobile && entity.CanRotate && entity.GetCentre() != null)
                                                {
                                                    numToMove++;
                                                    entity.MovedFlag = false;
                                                    movedObjects.Add(entity);
                                                }
                                            }
                                            if (numToMove > 0)
                                            {
                                                T3DVector centre = new T3DVector();

                                                double numTallied = 0.0;
                                                foreach (var entity in movedObjects)
                                                {
                                                    var entityCentre = entity.GetCentre();
                                                    if (entityCentre != null)
                                                    {
                                                        entityCentre.AddToVector(centre);

                                                        numTallied += 1.0;
                                                    }
                                                }
                                                if (numTallied > 0)
                                                {
                                                    centre.Scale(1.0 / numTallied);
                                                    _Centre = Manager.EditView.WorldToScreen(centre);
                                                }

                                                _ToolState = ToolState.Rotating;
                                                SetProgressStatus(0, Properties.strResources.stRotateStart);
                                            }
                                        }
                                        else
                                        {
                                            _ToolState = ToolState.Dragging;
                                            SetProgressStatus(0, Properties.strResources.stDragStart);
                                        }

                                        _Manager.EditView.RefreshViewImmediate();
                                    }
                                }
                            }
                        }
                    }
                    break;

                case ToolState.BtnOnGrip:
                    {
                        // Automatically start stretching if mouse moved
                        if (_AllowMoves)
                        {
                            if (_DragStart.X > -1)
                            {
                                if (Math.Abs(e.Location.X - _DragStart.X) > DRAG_TOLERANCE ||
                                    Math.Abs(e.Location.Y - _DragStart.Y) > DRAG_TOLERANCE)
                                {
                                    // Same gate as a move: stretching starts only for a mobile
                                    // object.
                                    if (!_SelectedObject.Entity.Immobile)
                                    {
                                        // Clear polygon points
                                        ClearPolygon();

                                        SetProgressStatus(0, Properties.strResources.stStretchStart);
                                        _ToolState = ToolState.Stretching;
                                        _Manager.EditView.RefreshViewImmediate();
                                    }
                                }
                            }
                        }
                    }
                    break;

                case ToolState.OnObject:
                    _ToolState = ToolState.Empty;
                    break;

                case ToolState.DrawPoly:
                    if (_PolyVectors.Count > 1)
                    {
                        _PolyVectors[_PolyVectors.Count - 1] = currCoord;
                    }
                    _Manager.EditView.RefreshViewImmediate();
                    break;

                case ToolState.Empty:
                    break;
            }
        }

        /// <summary>
        /// On left release, commits the gesture. Moves apply the world delta from the press plus
        /// _SnapToGridOffset to each mobile selected entity; rotations apply one transform about
        /// the centroid; stretches move one grip, possibly snapped to a target. Each commit is one
        /// undo transaction. Press states return to Empty, and DrawPoly ignores releases so the
        /// lasso continues.
        /// </summary>
        public override void MouseUp(MouseEventArgs e)
        {
            if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
            {
                if ((e.Button & MouseButtons.Left) != 0)
                {
                    var destCoord = new T3DVector();
                    var currCoord = new T3DVector();

                    var glControl = _Manager.EditView as EVOpenGLControl;

                    int numEntities;
                    switch (_ToolState)
                    {
                        case ToolState.Empty:
                            _DragStart.X = -1;
                            break;

                        case ToolState.Dragging:
                            {
                                _LastDrag = e.Location;

                                // The release point is axis-locked the same way as the preview, so
                                // the committed move matches what was drawn.
                                if (IsKeyPressed(Keys.H))
                                {
                                    _LastDrag.Y = _DragStart.Y;
                                }
                                if (IsKeyPressed(Keys.V))
                                {
                                    _LastDrag.X = _DragStart.X;
                                }

                                _DragStart.X = -1;
                                _ToolState = ToolState.Empty;

                                glControl.ScreenToWorld(_LastDrag.X, _LastDrag.Y, destCoord);
                                destCoord.SubVector(_DragStartVector);

                                destCoord.AddVector(_SnapToGridOffset);

                                numEntities = 0;
                                var entities = new List<BaseEntity>();
                                // MovedFlag is cleared on each candidate first; the loop below
                                // skips any entity whose flag is set by the time it is reached.
                                foreach (var entity in _Manager.EntityOwner.Selected())
                                {
                                    if (!entity.Immobile)
                                    {
                                        numEntities++;
                                        entity.MovedFlag = false;
                                        entities.Add(entity);
                                    }
                                }
                                // Entities are ordered with the comparer built from "Rank DESC"
                                // before moving.
                                entities.Sort(new DynamicComparer<BaseEntity>("Rank DESC"));
                                if (numEntities > 0)
                                {
                                    // The whole multi-entity move is a single undo step.
                                    _Manager.EntityOwner.UndoManager.BeginTransaction(Properties.strResources.stMove);
                                    foreach (var entity in entities)
                                    {
                                        if (!entity.MovedFlag)
                                        {
                                            // Grip -1 is the code's no-grip value, in contrast to
                                            // the stretch commit, which passes the grabbed grip
                                            // index.
                                            entity.Move(destCoord, -1);
                                        }
                                    }
                                    _Manager.EntityOwner.UndoManager.CommitTransaction();
                                    _Manager.EditView.RefreshViewImmediate();

                                    _Manager.EntityOwner.RefreshViews(false);
                                }
                                else
                                {
                                    _Manager.EditView.RefreshViewImmediate();
                                }

                                SetProgressStatus(0, "");
                            }
                            break;

                        case ToolState.Rotating:
                            {
                                _LastDrag = e.Location;
                                _ToolState = ToolState.Empty;

                                // The final angle comes from the release point, and the entity
                                // list is filtered by the same rules the AfterRender preview uses.
                                _RotateOffset = CalcRotate();

                                _DragStart.X = -1;

                                numEntities = 0;

                                var entities = new List<BaseEntity>();
                                foreach (var entity in _Manager.EntityOwner.Selected())
                                {
                                    if (!entity.Immobile && entity.CanRotate)
                                    {
                                        numEntities++;
                                        entity.MovedFlag = false;
                                        entities.Add(entity);
                                    }
                                }
                                entities.Sort(new DynamicComparer<BaseEntity>("Rank DESC"));
                                if (numEntities > 0)
                                {
                                    _Manager.EntityOwner.UndoManager.BeginTransaction(Properties.strResources.stMove);

                                    // The centroid is recomputed in world space from the same
                                    // entities, skipping any without a centre.
                                    T3DVector centre = new T3DVector();

                                    double numTallied = 0.0;
                                    foreach (var entity in entities)
                                    {
                                        var entityCentre = entity.GetCentre();
                                        if (entityCentre != null)
                                        {
                                            entityCentre.AddToVector(centre);

                                            numTallied += 1.0;
                                        }
                                    }

                                    if (numTallied > 0)
                                    {
                                        // The transform is built as a translation by the negated
                                        // centroid, a rotation by _RotateOffset about the screen
                                        // normal, and a translation back by the centroid; the two
                                        // Scale(-1) calls flip centre between the translations.
                                        centre.Scale(1.0 / numTallied);
                                        centre.Scale(-1);
                                        T3DTransform transform = new T3DTransform();
                                        transform.Translate(centre);
                                        transform.RotateAboutAxis(glControl.ScreenNormal, _RotateOffset);
                                        centre.Scale(-1);
                                        transform.Translate(centre);
                                        transform.ReadyToUse();

                                        foreach (var entity in entities)
                                        {
                                            if (!entity.MovedFlag)
                                            {
                                                // Each entity gets the angle, the axis and the
                                                // combined transform.
                                                entity.Rotate(_RotateOffset, glControl.ScreenNormal, transform);
                                            }
                                        }
                                    }
                                    _Manager.EntityOwner.UndoManager.CommitTransaction();
                                    _Manager.EditView.RefreshViewImmediate();

                                    _Manager.EntityOwner.RefreshViews(false);
                                }
                                else
                                {
                                    _Manager.EditView.RefreshViewImmediate();
                                }

                                SetProgressStatus(0, "");
                            }
                            break;

                        case ToolState.Stretching:
                        case ToolState.StretchingOnTarget:
                            {
                                _LastDrag = e.Location;

                                if (IsKeyPressed(Keys.H))
                                {
                                    _LastDrag.Y = _DragStart.Y;
                                }
                                if (IsKeyPressed(Keys.V))
                                {
                                    _LastDrag.X = _DragStart.X;
                                }


                                // Setting _DragStart.X to -1 ends the press before the commit.
                                _DragStart.X = -1;
                                _ToolState = ToolState.Empty;

                                glControl.ScreenToWorld(_LastDrag.X, _LastDrag.Y, destCoord);
                                destCoord.SubVector(_DragStartVector);

                                // With snapping on and Ctrl up, a target under the release point
                                // can pull the end point to it. When Join succeeds, destCoord is
                                // read as an absolute world point, and the grip's current position
                                // is subtracted to make it a delta again. For example, a join at
                                // (12,4,0) for a grip at (10,4,0) yields a delta of (2,0,0).
                                if (!IsControlDown() && AllowSnap)
                                {
                                    if (_Manager.EditView.TestPickObject(e.X, e.Y, out object target, out _, SnapSelectedOnly))
                                    {
                                        _TargetObject = target as EVBaseViewObject;
                                        _TargetGrip = _TargetObject.CheckGrips(e.X, e.Y);

                                        if (_TargetObject.Join(e.X, e.Y, _TargetGrip, ref destCoord))
                                        {
                                            destCoord.SubVector(_SelectedObject.Entity.GetGrip(_SelectedGrip));
                                        }
                                    }
                                }

                                _Manager.EntityOwner.UndoManager.BeginTransaction(Properties.strResources.stStretch);
                                // Only _SelectedObject's entity is moved, through the chosen grip.
                                _SelectedObject.Entity.Move(destCoord, _SelectedGrip);

                                _Manager.EntityOwner.UndoManager.CommitTransaction();
                                _Manager.EditView.RefreshViewImmediate();

                                _Manager.EntityOwner.RefreshViews(false);
                                SetProgressStatus(0, "");
                            }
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
                            // A release after hovering also dismisses the hint.
                            HideInfo();
                            _ToolState = ToolState.Empty;
                            break;

                        // Releases don't end the lasso; the next click adds a vertex or closes it.
                        case ToolState.DrawPoly:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the owner's editor for the pressed object and grip. This requires edits to be
        /// allowed and the owner to be writable, or read-only with every selected entity marked
        /// editable anyway; an empty selection also passes, since All is true on no items. In
        /// WinForms the second press's MouseDown runs before DoubleClick, so the state and
        /// _SelectedObject here come from that press.
        /// </summary>
        public override void DoubleClick(EventArgs e)
        {
            if (_AllowEdits && _Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
            {
                if (!_Manager.EntityOwner.Readonly || _Manager.EntityOwner.Selected().All( x => x.IsEditableReadOnly))
                {
                    switch (_ToolState)
                    {
                        case ToolState.Empty:
                        case ToolState.Dragging:
                        case ToolState.Stretching:
                        case ToolState.StretchingOnTarget:
                        case ToolState.DrawPoly:
                        case ToolState.Rotating:
                            break;

                        case ToolState.BtnEmpty:
                            // A double-click on empty space just returns to idle.
                            _ToolState = ToolState.Empty;
                            break;

                        case ToolState.OnObject:
                        case ToolState.BtnOnGrip:
                        case ToolState.BtnOnObject:
                            {
                                HideInfo();
                                _Manager.EntityOwner.Edit(_Manager, _SelectedObject, _SelectedGrip);
                                _Manager.EntityOwner.RefreshViews(false);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Backspace during lasso entry removes the last fixed vertex and keeps the rubber-band
        /// end; with two or fewer vertices, it abandons the lasso. Escape goes through
        /// OnCancelEntry.
        /// </summary>
        public override void KeyPress(KeyPressEventArgs e)
        {
            // Delete previous polygon point
            if (e.KeyChar == '\b' && _ToolState == ToolState.DrawPoly)
            {
                if (_PolyVectors.Count <= 2)
                {
                    // Clear all points, abort
                    _PolyVectors.Clear();
                    _ToolState = ToolState.Empty;
                }
                else if (_PolyVectors.Count >= 3)
                {
                    // Remove the last placed point, and the one before if it coincides
                    var a = _Manager.EditView.WorldToScreen(_PolyVectors[_PolyVectors.Count - 2]);
                    // a and b are screen positions captured before removal. If the removed vertex
                    // sat within 2 px of the rubber-band end on both axes, the vertex before it is
                    // dropped too. For example, [p0, p1, p2, r] loses p2, and also p1 if p2 and r
                    // were that close.
                    var b = _Manager.EditView.WorldToScreen(_PolyVectors[_PolyVectors.Count - 1]);
                    _PolyVectors.RemoveAt(_PolyVectors.Count - 2);

                    if (Math.Abs(a.X - b.X) < 2 && Math.Abs(a.Y - b.Y) < 2)
                    {
                        _PolyVectors.RemoveAt(_PolyVectors.Count - 2);
                    }
                }
                _Manager.EditView.RefreshViewImmediate();
            }
            if (e.KeyChar == (char)27)
            {
                OnCancelEntry(true);
            }
        }

        /// <summary>
        /// While stretching onto a target, pressing Ctrl restores the normal cursor and drops the
        /// target, matching the Ctrl checks in MouseStill and MouseUp that turn snapping off.
        /// </summary>
        public override void KeyDown(KeyEventArgs e)
        {
            if (_AllowEdits)
            {
                if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
                {
                    if (e.Control && _ToolState == ToolState.StretchingOnTarget)
                    {
                        _Manager.EditView.ViewCursor = _Manager.CurrentCursor;
                        _TargetObject = null;
                    }

                    _Manager.EditView.RefreshViewImmediate();
                }
            }
        }

        /// <summary>
        /// Releasing Ctrl brings back the cross cursor if a joinable target is set.
        /// </summary>
        public override void KeyUp(KeyEventArgs e)
        {
            if (_AllowEdits)
            {
                if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
                {
                    if (!e.Control && _ToolState == ToolState.StretchingOnTarget)
                    {
                        if (_TargetObject != null && _TargetObject.CanJoin(_TargetGrip))
                            _Manager.EditView.ViewCursor = Cursors.Cross;
                    }
                    _Manager.EditView.RefreshViewImmediate();
                }
            }
        }

        /// <summary>
        /// Abandons an in-progress drag, stretch, lasso or rotation without committing anything;
        /// other states are left as they are. Does nothing when edits are disabled.
        /// </summary>
        public override void OnCancelEntry(bool esc)
        {
            if (_AllowEdits)
            {
                if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
                {
                    switch (_ToolState)
                    {
                        case ToolState.Dragging:
                        case ToolState.Stretching:
                        case ToolState.DrawPoly:
                        case ToolState.Rotating:
                            {
                                // Clear polygon points
                                ClearPolygon();

                                _DragStart.X = -1;
                                _ToolState = ToolState.Empty;
                                _Manager.EditView.RefreshViewImmediate();

                                SetProgressStatus(0, "");
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Posts a selection-changed notification; derived tools can override this to add
        /// behaviour.
        /// </summary>
        protected virtual void SelectionChanged()
        {
            NotificationMgr.PostNotification(new NotificationSelectionChanged());
        }

        /// <summary>
        /// The popup's Close item abandons any lasso or press in progress.
        /// </summary>
        protected override void mnuClose_Click(object sender, EventArgs e)
        {
            // Clear polygon points
            ClearPolygon();

            _DragStart.X = -1;
            _ToolState = ToolState.Empty;
            _Manager.EditView.RefreshViewImmediate();
        }

        /// <summary>
        /// Edits with no specific object and grip 0, unlike the double-click path, which passes the
        /// pressed object and grip.
        /// </summary>
        protected void mnuEdit_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.Edit(_Manager, null, 0);
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuDelete_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.Delete(true);
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuHide_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.HideSelectLayers();
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuLock_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.LockSelectLayers();
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuUnlock_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.UnLockSelectLayers();
            _Manager.EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// The selection commands report the new selection count in the status bar, and each menu
        /// handler refreshes the views after acting.
        /// </summary>
        protected void mnuAll_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.SelectAll();

            SetProgressStatus(0, String.Format(Properties.strResources.stGroupSelected, _Manager.EntityOwner.SelectionCount));
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuInvert_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.SelectInvert();

            SetProgressStatus(0, String.Format(Properties.strResources.stGroupSelected, _Manager.EntityOwner.SelectionCount));
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuLike_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.SelectLike();

            SetProgressStatus(0, String.Format(Properties.strResources.stGroupSelected, _Manager.EntityOwner.SelectionCount));
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuExact_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.SelectExact();

            SetProgressStatus(0, String.Format(Properties.strResources.stGroupSelected, _Manager.EntityOwner.SelectionCount));
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuNone_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.SelectNone();

            SetProgressStatus(0, Properties.strResources.stSelectionClear);
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuGroup_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.Group();
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuUnGroup_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.UnGroup();
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuCopy_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.Copy();
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuCut_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.Cut();
            _Manager.EntityOwner.RefreshViews(false);
        }

        protected void mnuPaste_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            _Manager.EntityOwner.Paste();
            _Manager.EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Posts an error notification when the selection is empty. The start vector passed to
        /// TransformCoordinates is the grip under the last right-click when the pick finds one,
        /// otherwise a new T3DVector. The pick overwrites _SelectedObject and _SelectedGrip.
        /// </summary>
        protected void mnuTransform_Click(object sender, EventArgs e)
        {
            if (_Manager.EntityOwner == null)
                return;

            if (_Manager.EntityOwner.SelectionCount == 0)
            {
                NotificationMgr.PostNotification(new NotificationInformError(Properties.strResources.stNoObjectsSelected));
            }

            T3DVector startVector = new T3DVector();

            _SelectedGrip = -1;
            _SelectedObject = null;
            if (_Manager.EditView.TestPickObject(_RightClick.X, _RightClick.Y, out object o, out _, SnapSelectedOnly))
            {
                _SelectedObject = o as EVBaseViewObject;
                _SelectedGrip = _SelectedObject.CheckGrips(_RightClick.X, _RightClick.Y);
                if (_SelectedGrip > -1)
                {
                    startVector.AssignData(_SelectedObject.Entity.GetGrip(_SelectedGrip));
                }
            }
            _Manager.EntityOwner.TransformCoordinates(startVector);

            _Manager.EntityOwner.RefreshViews(false);
        }

        /// <summary>
        /// Draws the preview for the current state over the rendered scene: the lasso as an open
        /// polyline, the stretch outline for the grabbed grip, drag outlines shifted by
        /// _DragOffset, or rotation outlines using a transform built the same way as in MouseUp.
        /// </summary>
        public override void AfterRender(EVOpenGLControl glcontrol)
        {
            if (_Manager == null || _Manager.EditView == null)
                return;

            var glControl = _Manager.EditView as EVOpenGLControl;

            switch (_ToolState)
            {
                case ToolState.DrawPoly:
                    {
                        _PolyCoords = _PolyVectors.Select(x => _Manager.EditView.WorldToScreen(x)).ToList();

                        // A single vertex has no edge to draw.
                        if (_PolyCoords.Count > 1)
                        {
                            glControl.DrawPolyline(_PolyCoords);
                        }
                    }
                    break;

                case ToolState.Stretching:
                    {
                        _SelectedObject.DrawStretchOutline(_SelectedGrip, _DragOffset);
                    }
                    break;


                case ToolState.Dragging:
                    {
                        glControl.DrawDragOutlines(_DragOffset);
                    }
                    break;

                case ToolState.Rotating:
                    {
                        // Recomputed on each render so the preview tracks _RotateOffset; entities
                        // are chosen by the same rules as the rotation commit.
                        int numEntities = 0;

                        var entities = new List<BaseEntity>();
                        foreach (var entity in _Manager.EntityOwner.Selected())
                        {
                            if (!entity.Immobile && entity.CanRotate)
                            {
                                numEntities++;
                                entity.MovedFlag = false;
                                entities.Add(entity);
                            }
                        }
                        entities.Sort(new DynamicComparer<BaseEntity>("Rank DESC"));
                        if (numEntities > 0)
                        {
                            T3DVector centre = new T3DVector();

                            double numTallied = 0.0;
                            foreach (var entity in entities)
                            {
                                var entityCentre = entity.GetCentre();
                                if (entityCentre != null)
                                {
                                    entityCentre.AddToVector(centre);

                                    numTallied += 1.0;
                                }
                            }

                            if (numTallied > 0)
                            {
                                centre.Scale(1.0 / numTallied);
                                centre.Scale(-1);
                                T3DTransform transform = new T3DTransform();
                                transform.Translate(centre);
                                transform.RotateAboutAxis(glControl.ScreenNormal, _RotateOffset);
                                centre.Scale(-1);
                                transform.Translate(centre);
                                transform.ReadyToUse();

                                glControl.DrawRotateOutlines(_RotateOffset, glControl.ScreenNormal, transform);
                            }
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Sets each item's enabled state from the current selection just before the menu opens.
        /// Most commands need at least one selected entity and a writable owner, and Group needs
        /// two or more. Edit also allows a read-only owner when every selected entity is editable
        /// while read-only, and the selection commands only need an owner.
        /// </summary>
        public override void BeforePopup(PopupMenu menu)
        {
            base.BeforePopup(menu);

            _biEdit.Enabled = _Manager.EntityOwner != null && 
                              _Manager.EntityOwner.SelectionCount > 0 &&
                              (!_Manager.EntityOwner.Readonly || _Manager.EntityOwner.Selected().All(x => x.IsEditableReadOnly));
            _biDelete.Enabled = _Manager.EntityOwner != null && _Manager.EntityOwner.SelectionCount > 0 && !_Manager.EntityOwner.Readonly;
            _biCopy.Enabled   = _Manager.EntityOwner != null && _Manager.EntityOwner.SelectionCount > 0 && !_Manager.EntityOwner.Readonly;
            _biCut.Enabled    = _Manager.EntityOwner != null && _Manager.EntityOwner.SelectionCount > 0 && !_Manager.EntityOwner.Readonly;
            _biHide.Enabled   = _Manager.EntityOwner != null && _Manager.EntityOwner.SelectionCount > 0 && !_Manager.EntityOwner.Readonly;
            _biLock.Enabled   = _Manager.EntityOwner != null && _Manager.EntityOwner.SelectionCount > 0 && !_Manager.EntityOwner.Readonly;
            _biUnLock.Enabled = _Manager.EntityOwner != null && _Manager.EntityOwner.SelectionCount > 0 && !_Manager.EntityOwner.Readonly;

            _biGroup.Enabled   = _Manager.EntityOwner != null && _Manager.EntityOwner.SelectionCount > 1 && !_Manager.EntityOwner.Readonly;

            if (_biTransform != null)
            {
                _biTransform.Enabled = _Manager.EntityOwner != null && _Manager.EntityOwner.SelectionCount > 0 && !_Manager.EntityOwner.Readonly;
            }

            _biSelectAll.Enabled     = _Manager.EntityOwner != null;
            _biSelectInvert.Enabled  = _Manager.EntityOwner != null;
            _biSelectNone.Enabled    = _Manager.EntityOwner != null;
            _biSelectExact.Enabled   = _Manager.EntityOwner != null;
            _biSelectLike.Enabled    = _Manager.EntityOwner != null;

            // Paste also depends on the owner reporting that something is available to paste.
            _biPaste.Enabled  = _Manager.EntityOwner != null && _Manager.EntityOwner.PasteAvailable() && !_Manager.EntityOwner.Readonly;

            // UnGroup needs at least one selected group entity. When the owner is null the flag
            // stays false, and the && short-circuits before Readonly is read.
            bool groupSelectedFound = false;

            if (_Manager.EntityOwner != null)
            {
                foreach (var entity in _Manager.EntityOwner.Selected())
                {
                    if (entity is BaseGroupEntity)
                    {
                        groupSelectedFound = true;
                        break;
                    }
                }
            }

            _biUnGroup.Enabled = groupSelectedFound && !_Manager.EntityOwner.Readonly;
        }

        public override void OnClick()
        {
        }
    }
}
