/*
 * Interactive design tool that places an arrow entity using two left clicks in the edit view. The
 * first click records a snapped world start point and arms the tool. Mouse moves then update the
 * end point, the polar vector shown in the status bar and a rubber-band line drawn in AfterRender.
 * The second click stores the snapped end point and commits the arrow through AddEntity inside one
 * undo transaction. Holding V or H locks the screen X or Y to the previous click. The _Active flag
 * is the state every handler checks, and ToolBusy reports it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraBars;
using Galmevo.WinForms;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    public class ArrowTool : BaseTool
    {
        /// <summary>
        /// Screen position of the last left click, stored raw rather than constrained; holding V or
        /// H locks one axis to it.
        /// </summary>
        private Point _MouseStart;
        /// <summary>
        /// True between the first and second click, while an arrow is being drawn.
        /// </summary>
        private bool _Active = false;
        private T3DVector _StartCoords = new();
        private T3DVector _CurrentCoords = new();
        /// <summary>
        /// Holds start and end only for the length and angles shown in the status bar; the arrow
        /// itself is built from _StartCoords and _CurrentCoords.
        /// </summary>
        private PolarVector _Vector = new();
        public ArrowTool()
        {
            _ToolType = ToolMode.Design;
            _ToolName = Properties.strResources.stArrowTool;
            _ToolHint = Properties.strResources.stArrowToolHint;
        }

        public ArrowTool(BarButtonItem button)
                : base(button, null, null)
        {
            _ToolType = ToolMode.Design;
            _ToolName = Properties.strResources.stArrowTool;
            _ToolHint = Properties.strResources.stArrowToolHint;
        }

        /// <summary>
        /// Builds a new cursor from the PointTool resource bytes on every read.
        /// </summary>
        public override Cursor Cursor
        {
            get
            {
                Stream imgStream = new System.IO.MemoryStream(Properties.Resources.PointTool);
                return new Cursor(imgStream);
            }
        }

        /// <summary>
        /// Populates the popup menu, that will be popped up when user right clicks in the view 
        /// for this tool
        /// </summary>
        /// <param name="popup"></param>
        public override void PopulatePopupMenu(PopupMenu popup)
        {
            popup.ClearLinks();

            // close tool menu
            BarItem item = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseTool);
            item.ItemClick += mnuClose_Click;
            popup.AddItem(item);

            // finish entity
            item = new BarButtonItem(_Manager._BarManager, Properties.strResources.stFinishEntry);
            item.ItemClick += mnuFinishEntry_Click;
            popup.AddItem(item);

            // cancel entity
            item = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCancelEntry);
            item.ItemClick += mnuCancelEntry_Click;
            popup.AddItem(item);

            // show coords
            _mnuCoords = new BarCheckItem(_Manager._BarManager, false);
            // The item is kept in _mnuCoords so BeforePopup can sync its check mark with the
            // manager's ShowCoordinates.
            _mnuCoords.Caption = Properties.strResources.stCoordsBox;
            _mnuCoords.ItemClick += mnuCoords_Click;
            popup.AddItem(_mnuCoords);

            // close menu
            item = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseMenu);
            // No click handler is attached to this item.
            popup.AddItem(item);

            SafeAddPopupItem(popup, "mnuViewResetOrientation", "mnuViewBlastView");
        }

        public override void MouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                T3DVector screen = new T3DVector();

                int x = e.X;
                int y = e.Y;
                // With V held the X stays at the last click's X, and with H held the Y stays at
                // its Y. For example, with the last click at (120,80) and the mouse at (200,95)
                // with V held, the point used is (120,95).
                if (IsKeyPressed(Keys.V))
                    x = _MouseStart.X;
                if (IsKeyPressed(Keys.H))
                    y = _MouseStart.Y;

                _Manager.EditView.ScreenToWorld(x, y, screen);

                // Snapping to a target runs first, and its result is then passed to grid snapping.
                SnapToTarget(x, y, screen);
                _Manager.EditView.SnapPointToGrid(screen);

                if (_Active)
                {
                    // On the second click the snapped point becomes the end, the arrow is
                    // committed and the tool disarms.
                    _CurrentCoords.AssignData(screen);
                    AddEntity();
                    _Active = false;
                    SetProgressStatus(0, "");
                    _Manager.EditView.RefreshViewImmediate();
                    // Makes start equal to end, so a Finish Entry with no arrow pending measures
                    // length 0 and AddEntity adds nothing.
                    _StartCoords.AssignData(_CurrentCoords);
                }
                else
                {
                    // On the first click, start, end and vector start all take the snapped point,
                    // so the preview begins at zero length.
                    _Vector.AssignStart(screen);
                    _StartCoords.AssignData(screen);
                    _Active = true;
                    _CurrentCoords.AssignData(screen);
                    SetProgressStatus(0, Properties.strResources.stEndArrowTool);
                }

                // Set after either branch so the next V/H lock refers to this click.
                _MouseStart = e.Location;
            }
        }

        public override void MouseMove(MouseEventArgs e)
        {
            if (_Active)
            {
                // Clears the snap target while dragging; the preview end is not snapped, only the
                // final click is.
                _TargetObject = null;

                int x = e.X;
                int y = e.Y;
                if (IsKeyPressed(Keys.V))
                    x = _MouseStart.X;
                if (IsKeyPressed(Keys.H))
                    y = _MouseStart.Y;

                // Writes straight into _CurrentCoords, which AfterRender draws as the preview end.
                _Manager.EditView.ScreenToWorld(x, y, _CurrentCoords);

                _Vector.AssignEnd(_CurrentCoords);

                _Manager.EditView.RefreshViewImmediate();

                // Shows the length, the horizontal angle and the vertical angle minus π/2, in
                // radians.
                SetProgressStatus(0, UIEditControlsMgr.ShowVector("", _Vector.Length, _Vector.HorzAngle(), _Vector.VertAngle() - Math.PI / 2));
            }
        }

        protected override void mnuClose_Click(object sender, EventArgs e)
        {
            // Drops any pending arrow without adding it.
            _Active = false;
            _Manager.CloseTool(this);
            _Manager.EditView.RefreshViewImmediate();
        }

        private void mnuCancelEntry_Click(object sender, EventArgs e)
        {
            // Passes false, so when no arrow is pending this item does nothing rather than closing
            // the tool.
            OnCancelEntry(false);
        }

        /// <summary>
        /// With an arrow pending, only that arrow is abandoned; with none pending, an Escape call
        /// closes the tool, so a second Escape exits.
        /// </summary>
        public override void OnCancelEntry(bool esc)
        {
            if (_Active)
            {
                _Active = false;
                SetProgressStatus(0, "");
                _Manager.EditView.RefreshViewImmediate();
            }
            else if (esc)
            {
                _Manager.CloseTool(this);
                _Manager.EditView.RefreshViewImmediate();
            }
        }

        private void mnuFinishEntry_Click(object sender, EventArgs e)
        {
            // Called without checking _Active; the length check in AddEntity decides whether an
            // arrow is made.
            AddEntity();
            _Active = false;
            SetProgressStatus(0, "");
            _Manager.EditView.RefreshViewImmediate();
        }

        private void AddEntity()
        {
            // Points closer than 0.01 world units are ignored. For example, a start of (0,0,0) and
            // an end of (0.005,0,0) give 0.005, so no arrow is added and no undo transaction is
            // opened.
            double length = EVGeometricAlgor.Distance3D(_CurrentCoords, _StartCoords);
            if (length < 0.01)
                return;

            // Begin, add, mark and commit form a single undo step. The arrow goes on the default
            // layer, which is made visible so the new arrow shows.
            _Manager.EntityOwner.UndoManager.BeginTransaction(Properties.strResources.stAddArrow);
            ArrowClass arrow = new(_StartCoords, _CurrentCoords, _Manager.EntityOwner.LayerManager.DefaultLayer);
            arrow.Layer.Visible = true;
            _Manager.EntityOwner.AddEntity(arrow, false);
            _Manager.EntityOwner.UndoManager.MarkForAddUndo(arrow);
            _Manager.EntityOwner.UndoManager.CommitTransaction();
            // The end point becomes the mouse reference point for later input.
            _Manager.EditView.SetMouseRefPoint(_CurrentCoords);
            _Manager.EntityOwner.RefreshViews(false);
        }

        public override void KeyDown(KeyEventArgs e)
        {
            if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
                if (e.Control)
                {
                    // Holding Ctrl restores this tool's cursor and clears the status text.
                    _Manager.EditView.ViewCursor = Cursor;
                    SetProgressStatus(0, "");
                }
        }

        public override void KeyUp(KeyEventArgs e)
        {
            if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
            {
                // On release without Ctrl, the cross cursor returns if the current snap target can
                // join at its grip.
                if (!e.Control && AllowSnap && _TargetObject != null && _TargetObject != null)
                    if (_TargetObject.CanJoin(_TargetGrip))
                        _Manager.EditView.ViewCursor = Cursors.Cross;

                _Manager.EditView.RefreshViewImmediate();
            }
        }

        public override void BeforePopup(PopupMenu menu)
        {
            // Reads _mnuCoords, which PopulatePopupMenu creates, so it needs that method to have
            // run first.
            _mnuCoords.Checked = _Manager.ShowCoordinates;
        }

        public override void MouseStill(MouseEventArgs e)
        {
            if (_Manager == null || _Manager.EditView == null || _Manager.EntityOwner == null) return;

            // The base handling runs before the join checks below, which read _TargetObject and
            // _TargetGrip.
            base.MouseStill(e);

            if (AllowSnap && _TargetObject != null)
                if (!IsControlDown())
                    if (_TargetObject.CanJoin(_TargetGrip))
                    {
                        _Manager.EditView.ViewCursor = Cursors.Cross;

                        // Grip -1 takes the branch that joins at the mouse: the mouse world point
                        // is passed by ref to Join, and the point it returns becomes the
                        // reference. Any other index uses that grip's position.
                        if (_TargetGrip == -1)
                        {
                            SetProgressStatus(0, Properties.strResources.stJoinPossible);
                            T3DVector point = new();
                            _Manager.EditView.ScreenToWorld(e.Location.X, e.Location.Y, point);
                            _TargetObject.Join(e.Location.X, e.Location.Y, _TargetGrip, ref point);
                            _Manager.SetMouseRefPoint(point, true);
                        }
                        else
                        {
                            SetProgressStatus(0, Properties.strResources.stJoinPossibleGrip);
                            _Manager.SetMouseRefPoint(_TargetObject.Entity.GetGrip(_TargetGrip), true);
                        }
                    }
        }

        public override void AfterRender(EVOpenGLControl glcontrol)
        {
            // Draws the rubber-band preview only while an arrow is pending.
            if (!_Active) return;

            float sx, sy;

            var points = new System.Collections.Generic.List<Point>();

            // Both world points are projected to screen space and rounded to whole pixels, then
            // drawn as a two-point polyline.
            _Manager.EditView.WorldToScreen(_StartCoords, out sx, out sy);
            points.Add(new Point(Convert.ToInt32(sx), Convert.ToInt32(sy)));

            _Manager.EditView.WorldToScreen(_CurrentCoords, out sx, out sy);
            points.Add(new Point(Convert.ToInt32(sx), Convert.ToInt32(sy)));

            _Manager.EditView.DrawPolyline(points, 1);
        }

        public override bool ToolBusy()
        {
            // True while an arrow is pending.
            return _Active;
        }

        private void DebugCoord(string s, T3DVector p)
        {
            // Writes the label, a tab and the formatted coordinates to the console.
            Console.WriteLine(s + "\t" + UIEditControlsMgr.ShowCoords(null, p.X, p.Y, p.Z));
        }
    }
}
