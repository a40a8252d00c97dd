/*
 * A design tool that measures the distance between two clicked points and, in dimension mode,
 * records it as a dimension entity. The first left click starts a measurement at the clicked world
 * point. MouseMove and MouseStill then move the end point, update the workbox form and the status
 * bar with length and angles, and AfterRender draws a tape between the two points. A second click
 * ends the measurement, adding a dimension only in dimension mode, and its end becomes the next
 * start. MouseMove and MouseStill cast _Workbox, so OnClick must create it before a measurement is
 * tracked. Holding V, H or C constrains the cursor vertically, horizontally or diagonally.
 */
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraBars;
using OpenTK.Graphics.OpenGL;
using Galmevo.Utils;
using Galmevo.WinForms;
using System.IO;
using System;
using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Properties;

namespace Galmevo.EVLibrary
{
    public class MeasurementTool : BaseTool
    {
        /// <summary>
        /// When true, a second click creates a dimension entity and the add-point menu entry is
        /// left out.
        /// </summary>
        private bool _IsDimensionTool;

        /// <summary>
        /// Screen position of the last left click and the anchor for the V, H and C constraints.
        /// While a measurement is active, AfterRender overwrites it with the screen position of the
        /// start point.
        /// </summary>
        private Point _MouseStart;
        private Point _MouseEnd;
        /// <summary>
        /// True between the first and second click of a measurement; ToolBusy reports this value.
        /// </summary>
        private bool _Active;
        private System.Windows.Forms.Form _Workbox;

        /// <summary>
        /// World start and end of the current measurement. These instances are reused and changed
        /// in place with AssignData rather than replaced.
        /// </summary>
        private T3DVector _StartCoords = new T3DVector();
        private T3DVector _CurrentCoords = new T3DVector();
        private IEditView _StartView;
        /// <summary>
        /// When set, GetLayer returns this layer for every point and dimension created; otherwise
        /// it returns the default layer.
        /// </summary>
        private ILayer _DimensionLayer;
        /// <summary>
        /// The polyline and grip taken from the last click's snap target. CheckDiagonalMode needs
        /// both, and -1 marks no grip.
        /// </summary>
        private EVPolylineViewObj _SnappedTo;
        /// <summary>
        /// When false, the add-point entry is left out of the popup.
        /// </summary>
        private bool _AllowNewPoints = true;
        /// <summary>
        /// Runs from the start point to the current point, and supplies the length and angles shown
        /// in the status bar.
        /// </summary>
        private PolarVector _Vector = new();
        private int _SnappedToGrip = -1;

        public MeasurementTool(BarButtonItem button, bool isDimension = false)
            : base(button)
        {
            // The optional flag defaults to plain measuring. The name and hint are chosen from it.
            _IsDimensionTool = isDimension;
            _ToolType = ToolMode.Design;
            _ToolName = isDimension ? strResources.stDimensionTool : strResources.stMeasurementTool;
            _ToolHint = isDimension ? strResources.stDimensionToolHint : strResources.stMeasurementToolHint;
        }

        public MeasurementTool(DevExpress.XtraBars.BarButtonItem button, bool isDimension, ILayer dimensionLayer)
            : this(button, isDimension)
        {
            // Chains to the two-argument constructor, then fixes the layer that new entities go
            // on.
            _DimensionLayer = dimensionLayer;
        }

        public MeasurementTool(BarButtonItem button, bool isDimension, bool allowNewPoints) : this(button, isDimension)
        {
            // Chains to the two-argument constructor, then sets whether the add-point entry is
            // offered.
            _AllowNewPoints = allowNewPoints;
        }

        public override System.Windows.Forms.Cursor Cursor
        {
            get
            {
                using (System.IO.Stream fs = new MemoryStream(Resources.MeasureTool))
                    return new System.Windows.Forms.Cursor(fs);
            }
        }

        public override void PopulatePopupMenu(PopupMenu popup)
        {
            popup.ClearLinks();

            BarItem item = new BarButtonItem(_Manager._BarManager, strResources.stCloseTool);
            item.ItemClick += new ItemClickEventHandler(mnuClose_Click);
            popup.AddItem(item);

            // Add point is offered only for plain measuring with new points allowed. It places a
            // point at the current end coordinates.
            if (!_IsDimensionTool && _AllowNewPoints)
            {
                item = new BarButtonItem(_Manager._BarManager, strResources.stPopupAddPoint);
                item.ItemClick += new ItemClickEventHandler(mnuAddPoint_Click);
                popup.AddItem(item);
            }

            item = new BarButtonItem(_Manager._BarManager, strResources.stCancelEntry);
            item.ItemClick += new ItemClickEventHandler(CancelEntry_Click);
            popup.AddItem(item);

            popup.AddItem(_Manager._BarManager.Items["mnuZoomAllTool"]);
            popup.AddItem(_Manager._BarManager.Items["mnuZoomInTool"]);
            popup.AddItem(_Manager._BarManager.Items["mnuZoomOutTool"]);
            popup.AddItem(_Manager._BarManager.Items["mnuUndoZoomTool"]);
            SafeAddPopupItem(popup, "mnuViewResetOrientation", "mnuViewBlastView");
        }

        private void CancelEntry_Click(object sender, EventArgs e)
        {
            // Passes false, so this menu entry can abandon a measurement but never closes the
            // tool.
            OnCancelEntry(false);
        }

        public override void OnCancelEntry(bool esc)
        {
            // Escape or the menu first abandons a measurement in progress. Only when none is
            // active does Escape close the tool.
            if (_Active)
            {
                _Active = false;
                SetProgressStatus(0.0, "");
                _Manager.EditView.RefreshViewImmediate();
                SetProgressStatus(0.0, "");
                return;
            }

            if (esc)
            {
                _Manager.CloseTool(this);
                _Manager.EditView.RefreshViewImmediate();
            }
        }

        public override void MouseDown(MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                T3DVector coords = new();

                // Constraints apply in the order V, H, C. V and H copy one coordinate from
                // _MouseStart, and C recomputes both from the mouse location when diagonal mode
                // can apply.
                int screenX = e.X;
                int screenY = e.Y;

                if (IsKeyPressed(System.Windows.Forms.Keys.V)) // vertical toggle is pressed
                    screenX = _MouseStart.X;
                if (IsKeyPressed(System.Windows.Forms.Keys.H)) // horizontal toggle is pressed
                    screenY = _MouseStart.Y;
                if (IsKeyPressed(System.Windows.Forms.Keys.C)) // diagonal toggle is pressed
                    CheckDiagonalMode(e.Location, ref screenX, ref screenY);

                // convert to world coordinates
                _Manager.EditView.ScreenToWorld(screenX, screenY, coords);
                SnapToTarget(screenX, screenY, coords);
                // The snap target is kept only if it is a polyline view object. Otherwise
                // _SnappedTo becomes null and CheckDiagonalMode returns early on the next use.
                _SnappedTo = _TargetObject as EVPolylineViewObj;
                _SnappedToGrip = _TargetGrip;

                // Second click: the clicked point becomes the end, a dimension is added in
                // dimension mode, and the end is copied to the start so the next measurement can
                // begin from it.
                if (_Active)
                {
                    _CurrentCoords.AssignData(coords);

                    // if adding a dimension line
                    if (_IsDimensionTool)
                        AddEntity();

                    _Active = false;
                    SetProgressStatus(0.0, "");
                    _Manager.EditView.RefreshViewImmediate();

                    _StartCoords.AssignData(_CurrentCoords);
                    _StartView = _Manager.EditView;
                }
                else
                {
                    // First click: start and end are set to the same point, so the vector has zero
                    // length until the mouse moves.
                    _Vector.AssignStart(coords);
                    // A view selected
                    _StartCoords.AssignData(coords);
                    _Active = true;

                    _CurrentCoords.AssignData(coords);
                    _Vector.AssignEnd(coords);
                    SetProgressStatus(0.0, strResources.stEndDimensionTool);

                    _MouseEnd = e.Location;
                }
                // Updated after both the first and the second click.
                _MouseStart = e.Location;
            }
        }

        public override void MouseMove(MouseEventArgs e)
        {
            if (_Active)
            {
                // KeyUp sets the cross cursor only when _TargetObject is non-null, so clearing it
                // here stops that until a target is set again.
                _TargetObject = null;

                int screenX = e.X;
                int screenY = e.Y;

                if (IsKeyPressed(System.Windows.Forms.Keys.V)) // vertical toggle is pressed
                    screenX = _MouseStart.X;
                if (IsKeyPressed(System.Windows.Forms.Keys.H)) // horizontal toggle is pressed
                    screenY = _MouseStart.Y;
                if (IsKeyPressed(System.Windows.Forms.Keys.C)) // diagonal toggle is pressed
                    CheckDiagonalMode(e.Location, ref screenX, ref screenY);

                // The end point follows the mouse, which may be constrained, but it is not snapped
                // here; MouseStill handles snapping.
                _Manager.EditView.ScreenToWorld(screenX, screenY, _CurrentCoords);
                _Vector.AssignEnd(_CurrentCoords);
                _MouseEnd = new(screenX, screenY);
                _Manager.EditView.RefreshViewImmediate();

                // update the current workbox coords
                ((frmMeasurementWorkbox)_Workbox).SetCoordinates(_StartCoords, _CurrentCoords);
                // The vertical angle is shifted by a quarter turn before display: a VertAngle of
                // pi/2 is shown as 0.
                SetProgressStatus(0.0, UIEditControlsMgr.ShowVector("", _Vector.Length, _Vector.HorzAngle(), _Vector.VertAngle() - (Math.PI / 2.0)));
            }
        }

        public override void OnClick()
        {
            // The workbox is created once and reused. ClearProject drops it, so the next click
            // builds a new one.
            if (_Workbox == null)
            {
                _Workbox = new frmMeasurementWorkbox(this);
                // Owned by the manager's parent form when there is one, otherwise by the
                // application's main form.
                _Workbox.Owner = Manager._ParentForm != null ? Manager._ParentForm : Galmevo.WinForms.AppUtils.MainForm;
            }
            _Workbox.WindowState = System.Windows.Forms.FormWindowState.Normal;
            _Workbox.Text = _IsDimensionTool ? Galmevo.EVLibrary.Properties.strResources.stDimensionToolCaption : Galmevo.EVLibrary.Properties.strResources.stMeasurementToolCaption;
            _Workbox.Show(Manager._ParentForm != null ? Manager._ParentForm : Galmevo.WinForms.AppUtils.MainForm);
        }

        protected override void mnuClose_Click(object sender, EventArgs e)
        {
            // Clears the active flag first so the closing tool no longer reports itself busy.
            _Active = false;
            _Manager.CloseTool(this);
            _Manager.EditView.RefreshViewImmediate();
        }

        protected void mnuAddPoint_Click(object sender, EventArgs e)
        {
            // The point is added inside one undo transaction, so a single undo removes it. It is
            // placed at _CurrentCoords, the last tracked end point.
            _Manager.EntityOwner.UndoManager.BeginTransaction(Galmevo.EVLibrary.Properties.strResources.stAddPoint);

            PointClass point = new(_CurrentCoords, GetLayer());
            _Manager.EntityOwner.AddEntity(point, false);

            _Manager.EntityOwner.UndoManager.MarkForAddUndo(point);
            _Manager.EntityOwner.UndoManager.CommitTransaction();

            _Manager.EntityOwner.RefreshViews();
        }

        private void AddEntity()
        {
            double d = EVGeometricAlgor.Distance3D(_CurrentCoords, _StartCoords);
            // A second click within 0.01 units in 3D of the start adds no dimension.
            if (d < 0.01) // 0.01 arbitrary - can change to tolerance
                return;
            
            _Manager.EntityOwner.UndoManager.BeginTransaction(Galmevo.EVLibrary.Properties.strResources.stAddDimension);

            EVDimensionClass dim = new EVDimensionClass(_StartCoords, _CurrentCoords, GetLayer());
            // The layer is made visible so the new dimension shows even if its layer was hidden.
            dim.Layer.Visible = true;
            _Manager.EntityOwner.AddEntity(dim, false);

            _Manager.EntityOwner.UndoManager.MarkForAddUndo(dim);
            _Manager.EntityOwner.UndoManager.CommitTransaction();

            _Manager.EntityOwner.RefreshViews();
        }

        public override void KeyDown(KeyEventArgs e)
        {
            if (((_Manager != null) && (_Manager.EditView != null)) && (_Manager.EntityOwner != null))
            {
                // Holding Ctrl restores the tool's own cursor and clears the status text.
                if (e.Control)
                {
                    _Manager.EditView.ViewCursor = Cursor;
                    SetProgressStatus(0.0, "");
                }
            }
        }

        public override void KeyUp(KeyEventArgs e)
        {
            if (((_Manager != null) && (_Manager.EditView != null)) && (_Manager.EntityOwner != null))
            {
                // On releasing a key with Ctrl up and snapping allowed, the cross cursor marks a
                // target whose grip can be joined.
                if (!e.Control && AllowSnap)
                {
                    if (_TargetObject != null)
                    {
                        // set the cursor to cross if we're over something snappable
                        if ((_TargetObject != null) && _TargetObject.CanJoin(_TargetGrip))
                            _Manager.EditView.ViewCursor = System.Windows.Forms.Cursors.Cross;
                    }
                }

                _Manager.EditView.RefreshViewImmediate();
            }
        }

        /// <summary>
        /// Runs whether or not a measurement is active, so the end coordinates can follow a snapped
        /// point between measurements. Only V and H constraints are applied here, not C.
        /// </summary>
        public override void MouseStill(MouseEventArgs e)
        {
            if (((_Manager != null) && (_Manager.EditView != null)) && (_Manager.EntityOwner != null))
            {
                T3DVector worldCoords = new T3DVector();

                int screenX = e.X;
                int screenY = e.Y;

                if (IsKeyPressed(System.Windows.Forms.Keys.V)) // vertical toggle is pressed
                    screenX = _MouseStart.X;
                if (IsKeyPressed(System.Windows.Forms.Keys.H)) // horizontal toggle is pressed
                    screenY = _MouseStart.Y;

                _Manager.EditView.ScreenToWorld(screenX, screenY, worldCoords);

                base.MouseStill(e);

                if (AllowSnap)
                {
                    // Snapping is skipped while Ctrl is held.
                    if ((_TargetObject != null) && !IsControlDown())
                    {
                        // set the cursor to cross if we're over something snappable
                        if (_TargetObject.CanJoin(_TargetGrip))
                        {
                            _Manager.EditView.ViewCursor = System.Windows.Forms.Cursors.Cross;

                            // worldCoords is passed by reference, and the value it holds
                            // afterwards becomes the reference point and the new end point.
                            _TargetObject.Join(screenX, screenY, _TargetGrip, ref worldCoords);
                            _Manager.SetMouseRefPoint(worldCoords, true);

                            _CurrentCoords.AssignData(worldCoords);
                            _Vector.AssignEnd(_CurrentCoords);
                            _MouseEnd = new(screenX, screenY);
                            _Manager.EditView.RefreshViewImmediate();

                            // The workbox and status text are updated only when the end differs
                            // from the start by more than the 0.1 tolerance passed to Equals.
                            if (!_StartCoords.Equals(_CurrentCoords, 0.1))
                            {
                                // update the current workbox coords
                                ((frmMeasurementWorkbox)_Workbox).SetCoordinates(_StartCoords, _CurrentCoords);

                                SetProgressStatus(0.0, UIEditControlsMgr.ShowVector("", _Vector.Length, _Vector.HorzAngle(), _Vector.VertAngle() - (Math.PI / 2.0)));
                            }
                        }
                    }
                }
            }
        }

        public override void AfterRender(EVOpenGLControl glcontrol)
        {
            if (_Active)
            {
                // set the target regardless if we are drawing it in the same grid as we started
                _MouseStart = _Manager.EditView.WorldToScreen(_StartCoords);
                _MouseEnd = _Manager.EditView.WorldToScreen(_CurrentCoords);
                ((EVOpenGLControl)_Manager.EditView).DrawTapeMeasure(_MouseStart, _MouseEnd);
            }
        }

        public override void Closing()
        {
            // The workbox is hidden, not disposed, so OnClick can show it again.
            if (_Workbox != null)
                _Workbox.Hide();
            _Active = false;
        }

        private void DebugCoord(string s, T3DVector p)
        {
            Console.WriteLine(s + "\t" + UIEditControlsMgr.ShowCoords(null, p.X, p.Y, p.Z));
        }

        public override bool ToolBusy()
        {
            return _Active;
        }

        public override void ClearProject()
        {
            _Workbox = null;
        }

        private ILayer GetLayer()
        {
            // everything created by this tool should be on the given layer
            if (_DimensionLayer != null)
                return _DimensionLayer;
            // failing the above, put it in the default layer
            return _Manager.EntityOwner.LayerManager.DefaultLayer;
        }

        private bool GetLineSegmentForDiagonal(T3DVector p1, T3DVector p2, out double sin, out double cos)
        {
            // With these defaults, sin 0 and cos 1, the later rotation leaves values unchanged
            // when the method returns false.
            sin = 0.0;
            cos = 1.0;

            // Segments shorter than 0.01 in world XY are rejected.
            if (T3DVector.Distance2D(p1, p2) < 0.01) // two points are too close, arbitrary amount 0.01
                return false;

            Point P1 = _Manager.EditView.WorldToScreen(p1);
            Point P2 = _Manager.EditView.WorldToScreen(p2);

            int dx = P1.X - P2.X;
            int dy = P1.Y - P2.Y;

            // Segments shorter than 5 pixels on both screen axes are also rejected.
            if (Math.Abs(dx) < 5 && Math.Abs(dy) < 5) // two points are too close, don't use diagonal mode, arbitrary amount 5
                return false;

            // Negated screen angle of the segment. For P1-P2 = (10,0) it is 0, giving sin 0 and
            // cos 1; for (0,10) it is -pi/2, giving sin -1 and cos 0.
            double angle = -Math.Atan2(dy, dx);
            sin = Math.Sin(angle);
            cos = Math.Cos(angle);

            return true;
        }

        private void CheckDiagonalMode(Point mouseLoc, ref int x, ref int y)
        {
            // Needs a polyline and grip taken from the last click; otherwise x and y keep their
            // values.
            if (_SnappedTo == null || _SnappedToGrip == -1)
                return;

            PolylineClass poly = _SnappedTo.Entity as PolylineClass;
            if (poly == null)
                return;

            double sin, cos;

            // when we created the toggle (MouseDown), the first mouse position & point were the same,
            // and subsequent mouse location changed to the next point
            //    we're trying to check the angle of the PREVIOUS line segment, so the grip should be the next point/coord
            // conversely, when we are top of an existing line, the mouse position & point are the same,
            // and the first/previous mouse position is a different point
            //    we're trying to check the angle of the line that the MOUSE WENT TO, so the grip should be this point/coord
            // in the MeasurementTool, this is an about-face

            T3DVector p1 = _SnappedToGrip == 0 ? poly.CoordsList[0] : poly.CoordsList[_SnappedToGrip];
            // Grip 0 uses points 0 and 1; any other grip uses that point and the one before it.
            T3DVector p2 = _SnappedToGrip == 0 ? poly.CoordsList[1] : poly.CoordsList[_SnappedToGrip - 1];
            // invert the angle when we are above the existing line compared to free drawing
            if (!GetLineSegmentForDiagonal(p1, p2, out sin, out cos))
                return;

            int dx = mouseLoc.X - _MouseStart.X;
            int dy = mouseLoc.Y - _MouseStart.Y;

            // Mouse moves under 5 pixels on both axes from the anchor leave x and y unchanged.
            if (Math.Abs(dx) < 5 && Math.Abs(dy) < 5) // two points are too close - arbitrary amount 5
                return;

            // Rotates the mouse offset into the segment's frame so that the directions below are
            // measured relative to the segment.
            double newX = dx * cos - dy * sin;
            double newY = dx * sin + dy * cos;

            // The branches split the plane into eight sectors by the slopes 0.5 and 2. A sector
            // picks horizontal, vertical or an equal-magnitude diagonal: for a horizontal segment,
            // offset (30,20) becomes (25,25) and (30,5) becomes (30,0).
            if (newY > 0.5 * newX && newY <= 2 * newX) // near diagonal up 
            {
                newX = (newX + newY) / 2;
                newY = newX;
            }
            else if (newY > 2 * newX && newY >= -2 * newX) // near vertical up 
                newX = 0;
            else if (newY < -2 * newX && newY >= -0.5 * newX) // near diagonal up (will be left upper in world is right upper screen) 
            {
                newX = (newX - newY) / 2;
                newY = -newX;
            }
            else if (newY < -0.5 * newX && newY >= 0.5 * newX) // near horizontal left 
                newY = 0;
            else if (newY < 0.5 * newX && newY >= 2 * newX) // near diagonal down 
            {
                newX = (newX + newY) / 2;
                newY = newX;
            }
            else if (newY < 2 * newX && newY <= -2 * newX) // near vertical  down 
                newX = 0;
            else if (newY > -2 * newX && newY <= -0.5 * newX) // near diagonal down (will be left down in world is right down screen) 
            {
                newX = (newX - newY) / 2;
                newY = -newX;
            }
            else if (newY > -0.5 * newX && newY <= 0.5 * newX) // near horizontal right 
                newY = 0;

            // Inverse rotation back to screen axes; it is the transpose of the forward rotation.
            double nx = (newX * cos + newY * sin);
            double ny = (-newX * sin + newY * cos);

            // Convert.ToInt32 rounds to the nearest integer. The result replaces any V or H
            // adjustment made earlier.
            x = _MouseStart.X + Convert.ToInt32(nx);
            y = _MouseStart.Y + Convert.ToInt32(ny);
        }
    }
}
