/*
 * Interactive design tool that places a circle using two left clicks: the first sets the centre,
 * and the second sets a rim point whose distance from the centre is the radius. Between clicks,
 * mouse moves update _CurrentCoords, the status text shows the current radius, and AfterRender
 * draws a centre-to-cursor line. AddEntity clamps the radius and adds the circle in the view's
 * screen plane within one undo transaction. Escape and the menu items cancel, finish or close,
 * each keyed on the _Active flag. The fine-mode flag given at construction is passed on to every
 * circle created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraBars;
using Galmevo.WinForms;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    public class CircleTool : BaseTool
    {
        /// <summary>
        /// Screen location of the last left click; holding V or H locks the X or Y to it.
        /// </summary>
        private Point _MouseStart;
        /// <summary>
        /// True once the centre is set, until the circle is committed or cancelled.
        /// </summary>
        private bool _Active = false;
        /// <summary>
        /// Set only by the third constructor and passed to every CircleClass created.
        /// </summary>
        private bool _FineMode = false;
        private T3DVector _StartCoords = new();
        private T3DVector _CurrentCoords = new();

        public CircleTool()
        {
            _ToolType = ToolMode.Design;
            _ToolName = Properties.strResources.stCircleTool;
            _ToolHint = Properties.strResources.stCircleToolHint;
        }

        public CircleTool(BarButtonItem button)
                : base(button, null, null)
        {
            _ToolType = ToolMode.Design;
            _ToolName = Properties.strResources.stCircleTool;
            _ToolHint = Properties.strResources.stCircleToolHint;
        }

        public CircleTool(BarButtonItem button, bool fineMode)
                : base(button, null, null)
        {
            _ToolType = ToolMode.Design;
            _ToolName = Properties.strResources.stCircleTool;
            _ToolHint = Properties.strResources.stCircleToolHint;
            _FineMode = fineMode;
        }

        public override Cursor Cursor
        {
            get
            {
                // Builds a new cursor from the PointTool resource bytes on each access.
                Stream imgStream = new MemoryStream(Properties.Resources.PointTool);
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
            // Kept in _mnuCoords so BeforePopup can set its check mark from ShowCoordinates.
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
                // V keeps the last click's X and H keeps its Y. For example, with the last click
                // at (50,40) and the mouse at (90,70) with H held, the point used is (90,40).
                if (IsKeyPressed(Keys.V))
                    x = _MouseStart.X;
                if (IsKeyPressed(Keys.H))
                    y = _MouseStart.Y;

                _Manager.EditView.ScreenToWorld(x, y, screen);
                
                // Target snapping runs first, and its result is then passed to grid snapping.
                SnapToTarget(x, y, screen);
                _Manager.EditView.SnapPointToGrid(screen);

                if (_Active)
                {
                    // On the second click the snapped point fixes the radius, the circle is
                    // committed and the tool disarms.
                    _CurrentCoords.AssignData(screen);
                    AddEntity();
                    _Active = false;
                    SetProgressStatus(0, "");
                    _Manager.EditView.RefreshViewImmediate();
                    // Collapses the end point onto the centre, leaving a zero-radius pair behind.
                    _CurrentCoords.AssignData(_StartCoords);
                }
                else
                {
                    // On the first click the snapped point becomes both centre and end, so the
                    // radius starts at 0.
                    _StartCoords.AssignData(screen);
                    _Active = true;
                    _CurrentCoords.AssignData(screen);
                    SetProgressStatus(0, Properties.strResources.stEndCircleTool);
                }

                _MouseStart = e.Location;
            }
        }

        public override void MouseMove(MouseEventArgs e)
        {
            if (_Active)
            {
                // Clears the snap target while dragging; the unsnapped cursor drives the preview,
                // and only the click itself is snapped.
                _TargetObject = null;

                int x = e.X;
                int y = e.Y;
                if (IsKeyPressed(Keys.V))
                    x = _MouseStart.X;
                if (IsKeyPressed(Keys.H))
                    y = _MouseStart.Y;

                _Manager.EditView.ScreenToWorld(x, y, _CurrentCoords);

                _Manager.EditView.RefreshViewImmediate();

                // The radius shown is the straight 3D distance from centre to cursor, inserted
                // into the stEndCircleTool text.
                SetProgressStatus(0, string.Format(Properties.strResources.stEndCircleTool, UIEditControlsMgr.ShowMeasure("{0} {1}", T3DVector.Distance3D(_StartCoords, _CurrentCoords))));
            }
        }

        /// <summary>
        /// Unlike ArrowTool, Close first commits a pending circle spanned by the centre and current
        /// point.
        /// </summary>
        protected override void mnuClose_Click(object sender, EventArgs e)
        {
            if (_Active)
                AddEntity();
            _Active = false;
            _Manager.CloseTool(this);
            _Manager.EditView.RefreshViewImmediate();
        }

        private void mnuCancelEntry_Click(object sender, EventArgs e)
        {
            // Discards any pending circle; no _Active check is needed because nothing is added.
            _Active = false;
            SetProgressStatus(0, "");
            _Manager.EditView.RefreshViewImmediate();
        }

        private void mnuFinishEntry_Click(object sender, EventArgs e)
        {
            // Unlike ArrowTool, Finish adds a circle only when one is pending.
            if (_Active)
                AddEntity();
            _Active = false;
            SetProgressStatus(0, "");
            _Manager.EditView.RefreshViewImmediate();
        }

        private void AddEntity()
        {
            // The radius is the distance from the centre to the last point; below 0.01 world units
            // nothing is added and no undo transaction opens.
            double rad = EVGeometricAlgor.Distance3D(_CurrentCoords, _StartCoords);
            if (rad < 0.01)
                return;

            // Clamps the radius into the range 0.1 to MAX_RADIUS. For example, 0.05 becomes 0.1,
            // and any value above CircleClass.MAX_RADIUS is cut down to it.
            rad = Math.Max(0.1, rad);
            rad = Math.Min(CircleClass.MAX_RADIUS, rad);

            // Begin, add, mark and commit make the new circle a single undo step.
            _Manager.EntityOwner.UndoManager.BeginTransaction(Properties.strResources.stAddCircle);
            // The view's screen normal becomes the circle's normal, so the circle lies in the
            // plane facing the viewer.
            CircleClass circle = new(_StartCoords, _Manager.EditView.ScreenNormal, rad, _Manager.EntityOwner.LayerManager.DefaultLayer, _FineMode);
            // The circle goes on the default layer, which is made visible so the new circle shows.
            circle.Layer.Visible = true;
            _Manager.EntityOwner.AddEntity(circle, false);
            _Manager.EntityOwner.UndoManager.MarkForAddUndo(circle);
            _Manager.EntityOwner.UndoManager.CommitTransaction();
            // The rim point becomes the mouse reference point for later input.
            _Manager.EditView.SetMouseRefPoint(_CurrentCoords);
            _Manager.EntityOwner.RefreshViews(false);
        }



        public override void KeyPress(KeyPressEventArgs e)
        {
            if (_Manager != null && _Manager.EditView != null && _Manager.EntityOwner != null)
            {
                // Typing s or S toggles snapping to objects while the tool is open.
                if (e.KeyChar == 's' || e.KeyChar == 'S')
                    ToggleSnapToObject();

                // Character 27 is Escape: it drops a pending circle, or closes the tool when none
                // is pending.
                if (e.KeyChar == 27)
                {
                    if (_Active)
                    {
                        _Active = false;
                        SetProgressStatus(0, "");
                        _Manager.EditView.RefreshViewImmediate();
                        SetProgressStatus(0, "");
                    }
                    else
                    {
                        _Manager.CloseTool(this);
                        _Manager.EditView.RefreshViewImmediate();
                    }
                }
            }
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
                // On release without Ctrl, the cross cursor returns if the snap target can join at
                // its grip.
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

                        // Grip -1 joins at the mouse: the mouse world point is passed by ref to
                        // Join, and the point it returns becomes the reference. Any other index
                        // uses that grip's position.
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
            // The preview is drawn only while a circle is pending; the line runs from the centre
            // to the cursor, showing the radius.
            if (!_Active) return;

            float sx, sy;

            var points = new List<Point>();

            _Manager.EditView.WorldToScreen(_StartCoords, out sx, out sy);
            points.Add(new Point(Convert.ToInt32(sx), Convert.ToInt32(sy)));

            _Manager.EditView.WorldToScreen(_CurrentCoords, out sx, out sy);
            points.Add(new Point(Convert.ToInt32(sx), Convert.ToInt32(sy)));

            _Manager.EditView.DrawPolyline(points, 1);
        }

        public override bool ToolBusy()
        {
            // True while a circle is pending.
            return _Active;
        }
    }
}
