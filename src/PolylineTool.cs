/*
 * Collects world-space points from left clicks in the edit view and builds a polyline, polygon or
 * point-cloud entity from them. Each MouseDown adds a snapped, grid-aligned point to _Coords and
 * makes the tool active. MouseMove moves _CurrentCoords, the rubber-band end, and AfterRender
 * draws the entered points plus that end. Finishing (menu, double click or close) calls AddEntity
 * inside an undo transaction and then clears the shared lists, while Escape or cancel just
 * discards them. Backspace moves the last point onto the base class's _SavedMouseLocations stack
 * and Delete puts it back. Holding V or H keeps the last click's X or Y, and C snaps to 45-degree
 * steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Galmevo.WinForms;
using DevExpress.XtraBars;

namespace Galmevo.EVLibrary
{
  public class PolylineTool: BaseTool 
  {
    #region Tool Set up

    /// <summary>
    /// True while points are being entered; ToolBusy reports it and AfterRender draws nothing while
    /// it is false.
    /// </summary>
    private bool _Active;
    /// <summary>
    /// Snap target and grip captured at each click; CheckDiagonalMode uses that polyline's end
    /// segment as its reference direction when the grip is not -1.
    /// </summary>
    private EVPolylineViewObj _SnappedTo;
    protected PolylineClassType _PolylineType =  PolylineClassType.Polyline;
    /// <summary>
    /// Screen-space buffer, rebuilt from _Coords on every AfterRender.
    /// </summary>
    private List<Point> _Points = new List<Point>();
    /// <summary>
    /// Committed world points in click order; protected so a subclass overriding AddEntity can read
    /// them.
    /// </summary>
    protected List<T3DVector> _Coords = new List<T3DVector>();
    /// <summary>
    /// World position under the cursor, used as the open end of the rubber band.
    /// </summary>
    private T3DVector _CurrentCoords = new T3DVector();
    private int _SnappedToGrip = -1;
    /// <summary>
    /// Runs from the last click to the cursor and supplies the length and angles shown in the
    /// status bar.
    /// </summary>
    private PolarVector _Vector = new PolarVector();

    public PolylineTool()
    {
      _ToolType = ToolMode.Design;
      _ToolName = Properties.strResources.stPolyLineTool;
      _ToolHint = Properties.strResources.stPolyLineToolHint;
    }

    public PolylineTool(BarButtonItem button) :
      base(button, null, null)
    {
      _ToolType = ToolMode.Design;
      _ToolName = Properties.strResources.stPolyLineTool;
      _ToolHint = Properties.strResources.stPolyLineToolHint;
    }

    /// <summary>
    /// Calls SetName so the tool's name and hint match the chosen type; the other constructors keep
    /// the polyline texts.
    /// </summary>
    public PolylineTool(BarButtonItem button, PolylineClassType polylineType) :
      base(button, null, null)
    {
      _ToolType = ToolMode.Design;
      _ToolName = Properties.strResources.stPolyLineTool;
      _ToolHint = Properties.strResources.stPolyLineToolHint;
      _PolylineType = polylineType;
      SetName();
    }

    public PolylineClassType PolylineType
    {
      get { return _PolylineType;  } 
      set
      {
        _PolylineType = value;
        SetName();
      }
    }

    /// <summary>
    /// Points and Polygon get their own texts; every other type falls back to the polyline texts.
    /// </summary>
    private void SetName()
    {
      switch (_PolylineType)
      { 
        case PolylineClassType.Points:
          _ToolName = Properties.strResources.stPointCloudTool;
          _ToolHint = Properties.strResources.stPointCloudToolHint;
          break;
        case PolylineClassType.Polygon:
          _ToolName = Properties.strResources.stPolygonTool;
          _ToolHint = Properties.strResources.stPolygonToolHint;
          break;
        default:
          _ToolName = Properties.strResources.stPolyLineTool;
          _ToolHint = Properties.strResources.stPolyLineToolHint;
          break;
      }
    }

    #endregion

    #region UI Functions

    public override Cursor Cursor
    { 
      get 
      {
        // A new Cursor is built from the embedded resource on every read of this property.
        Stream cursorStream = new MemoryStream(Properties.Resources.LineTool);
        return new Cursor(cursorStream);
      }
    }

    public override void PopulatePopupMenu(PopupMenu popup)
    {
      popup.ClearLinks();

      BarItem mnu;

      mnu = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseTool);
      mnu.ItemClick += new ItemClickEventHandler(mnuClose_Click);
      popup.AddItem(mnu);

      mnu = new BarButtonItem(_Manager._BarManager, Properties.strResources.stFinishEntry);
      mnu.ItemClick += new ItemClickEventHandler(mnuFinishEntry_Click);
      popup.AddItem(mnu);

      mnu = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCancelEntry);
      mnu.ItemClick += new ItemClickEventHandler(mnuCancelEntry_Click);
      popup.AddItem(mnu);

      // Kept in a field so BeforePopup can sync its check state with the manager's coordinate
      // display.
      _mnuCoords = new BarCheckItem(_Manager._BarManager, false);
      _mnuCoords.Caption = Properties.strResources.stCoordsBox;
      _mnuCoords.ItemClick += new ItemClickEventHandler(mnuCoords_Click);
      popup.AddItem(_mnuCoords);

      mnu = new BarButtonItem(_Manager._BarManager, Properties.strResources.stCloseMenu);
      popup.AddItem(mnu);

      SafeAddPopupItem(popup, "mnuViewResetOrientation", "mnuViewBlastView");
    }

    #endregion

    #region Mouse and Key Functions
                   
    /// <summary>
    /// V and H replace the cursor's X or Y with those of the previous click, so the new point lies
    /// on a vertical or horizontal line from it.
    /// </summary>
    public override void MouseDown(MouseEventArgs e)
    {
      if (e.Button == MouseButtons.Left)
      {
        T3DVector ptVec = new T3DVector();

        int X = e.X;
        int Y = e.Y;

        if (IsKeyPressed(Keys.V))
        {
          X = _MouseStart.X;
        }
        if (IsKeyPressed(Keys.H))
        {
          Y = _MouseStart.Y;
        }
        if (IsKeyPressed(Keys.C))
        {
          CheckDiagonalMode(e.Location, ref X, ref Y);
        }

        // Object snapping runs before grid snapping, so a point snapped to a target is then
        // aligned to the grid.
        _Manager.EditView.ScreenToWorld(X, Y, ptVec);
        SnapToTarget(X, Y, ptVec);
        _SnappedTo = _TargetObject as EVPolylineViewObj;
        _SnappedToGrip = _TargetGrip;

        _Manager.EditView.SnapPointToGrid(ptVec);
        // A new ptVec is made on each click, so every entry in _Coords is a separate object.
        _Coords.Add(ptVec);
        _CurrentCoords.AssignData(ptVec);

        // Clearing the redo stack stops Delete from restoring points removed before this click.
        _SavedMouseLocations.Clear(); 

        // Updated after the constraints are applied, so the next V, H or C constraint is measured
        // from this click.
        _MouseStart = e.Location; 
        _Vector.AssignStart(ptVec); 
        _Active = true; 

        SetProgressStatus(0.0, Properties.strResources.stEndPolyTool);
      }
    }

    public override void MouseStill(MouseEventArgs e)
    { 
      if ((_Manager == null) || (_Manager.EditView == null) || (_Manager.EntityOwner == null)) return;

      base.MouseStill(e);

      // The join cue appears only when snapping is allowed, a target was found, Ctrl is not held
      // and the target can join at _TargetGrip.
      if (AllowSnap && _TargetObject != null && !IsControlDown() && _TargetObject.CanJoin(_TargetGrip))
      {
        _Manager.EditView.ViewCursor = Cursors.Cross;
        // With grip -1 the target's Join computes the reference point from the cursor; otherwise
        // the grip's own position is used.
        if (_TargetGrip == -1) //joining the ends of two polylines
        {
          SetProgressStatus(0.0, Properties.strResources.stJoinPossible);
          T3DVector SnapVec = new T3DVector();
          _Manager.EditView.ScreenToWorld(e.Location.X, e.Location.Y, SnapVec);
          _TargetObject.Join(e.Location.X, e.Location.Y, _TargetGrip, ref SnapVec);
          
          _Manager.SetMouseRefPoint(SnapVec, true);
        }
        else //joining the end of a polyline with the end of another line
        {
          SetProgressStatus(0.0, Properties.strResources.stJoinPossibleGrip);
          _Manager.SetMouseRefPoint(_TargetObject.Entity.GetGrip(_TargetGrip), true);
        }        
      }
    }


    /// <summary>
    /// Holding Ctrl restores the tool cursor and clears the join message set by MouseStill.
    /// </summary>
    public override void KeyDown(KeyEventArgs e)
    {
      if ((_Manager != null) && (_Manager.EditView != null) && (_Manager.EntityOwner != null) && (e.Control))
      {
        _Manager.EditView.ViewCursor = Cursor;
        SetProgressStatus(0.0, "");
      }

    }

    public override void KeyUp(KeyEventArgs e)
    {
      if (((_Manager != null) && (_Manager.EditView != null) && (_Manager.EntityOwner != null)))
      {
        // On key release the cross cursor comes back if a joinable target is still set.
        if (!e.Control && AllowSnap && _TargetObject != null && _TargetObject != null && _TargetObject.CanJoin(_TargetGrip))
        {
          _Manager.EditView.ViewCursor = Cursors.Cross;
        }       
        _Manager.EditView.RefreshViewImmediate(null);       
      }

    }

    public override void KeyPress(KeyPressEventArgs e)
    {
      if ((_Manager != null) && (_Manager.EditView != null) && (_Manager.EntityOwner != null))
      {
        switch (e.KeyChar)
        {
          case 'S':
          case 's':
            ToggleSnapToObject();
            break;

          // Escape first discards an entry in progress; a second Escape, once inactive, closes the
          // tool.
          case (char)27:
            if (_Active)
            {
              _Active = false;
              SetProgressStatus(0.0, "");
              _Points.Clear();
              _Coords.Clear();
              _SavedMouseLocations.Clear();
              _Manager.EditView.RefreshViewImmediate(null);
              SetProgressStatus(0.0, "");
            }
            else
            {
              _SavedMouseLocations.Clear();
              _Manager.CloseTool(this);
              _Manager.EditView.RefreshViewImmediate(null);
            }
            break;

          case (char)8:   //backspace
            BackspacePressed(false);
            break;

          case (char)127: //delete
            BackspacePressed(true);
            break;
        }
      }
    }

    /// <summary>
    /// With controlKeyPressed false the last point is popped off _Coords and pushed onto the stack;
    /// with true it is pushed back. Example: with A, B, C entered, Backspace leaves A, B with C
    /// saved, and Delete restores A, B, C.
    /// </summary>
    public override void BackspacePressed(bool controlKeyPressed)
    {
      if (controlKeyPressed)
      {
        if (_SavedMouseLocations.Count > 0)
        {
          _Coords.Add(_SavedMouseLocations.Pop());
          _Manager.EditView.RefreshViewImmediate(null);
        }
      }
      else
      {
        if (_Coords.Count > 0)
        {
          _SavedMouseLocations.Push(_Coords[_Coords.Count - 1]);
          _Coords.RemoveAt(_Coords.Count - 1);
          // Removing the last point ends the entry, so AfterRender stops drawing the rubber band.
          if (_Coords.Count == 0)
          {
            _Active = false;
          }
          _Manager.EditView.RefreshViewImmediate(null);
        }
      }
    }

    public override void MouseMove(MouseEventArgs e)
    {
      if (_Active == true)
      {
        // Dropping the target found by MouseStill keeps KeyUp from restoring the join cursor until
        // MouseStill finds a target again.
        _TargetObject = null;

        int X = e.X;
        int Y = e.Y;

        if (IsKeyPressed(Keys.V))
        {
          X = _MouseStart.X;
        }
        if (IsKeyPressed(Keys.H))
        {
          Y = _MouseStart.Y;
        }
        if (IsKeyPressed(Keys.C))
        {
          CheckDiagonalMode(e.Location, ref X, ref Y);
        }

        _Manager.EditView.ScreenToWorld(X, Y, _CurrentCoords);

        _Vector.AssignEnd(_CurrentCoords);

        _Manager.EditView.RefreshViewImmediate(null);

        // The vertical angle is shifted by π/2 before it is shown.
        SetProgressStatus(0.0, UIEditControlsMgr.ShowVector("", _Vector.Length,
          _Vector.HorzAngle(), _Vector.VertAngle() - (Math.PI / 2.0)));
      }
    }

    public override void MouseUp(MouseEventArgs e)
    {
      //nothing to do
    }


    #endregion

    public override void MouseClick(MouseEventArgs e)
    {
      //nothing to do
    }

    public override void OnClick()
    {
      //nothing to do
    }
    public override void BeforePopup(PopupMenu menu)
    { 
      _mnuCoords.Checked = _Manager.ShowCoordinates;
    }

    /// <summary>
    /// Unlike Escape, closing through the menu first commits whatever has been entered.
    /// </summary>
    protected override void mnuClose_Click(object sender, EventArgs e)
    {
      AddEntity();
      _Active = false;
      _Points.Clear();
      _Coords.Clear();
      _SavedMouseLocations.Clear();
      _Manager.CloseTool(this);
      _Manager.EditView.RefreshViewImmediate(null);
    }

    private void mnuCancelEntry_Click(object sender, EventArgs e)
    {
      OnCancelEntry(false);
    }

    /// <summary>
    /// When inactive, a cancel from the menu (esc false) does nothing, while Escape closes the
    /// tool.
    /// </summary>
    public override void OnCancelEntry(bool esc)
    {
      if (_Active == true)
      {
        _Active = false;
        _Points.Clear();
        _Coords.Clear();
        _SavedMouseLocations.Clear();
        SetProgressStatus(0.0, "");
        _Manager.EditView.RefreshViewImmediate(null);
      }
      else if (esc)
      {
        _SavedMouseLocations.Clear();
        _Manager.CloseTool(this);
        _Manager.EditView.RefreshViewImmediate(null);
      }
    }

    /// <summary>
    /// Commits the entry but leaves the tool open for a new one.
    /// </summary>
    private void mnuFinishEntry_Click(object sender, EventArgs e)
    {
      AddEntity();
      _Active = false;
      _Points.Clear();
      _Coords.Clear();
      _SavedMouseLocations.Clear();
      SetProgressStatus(0.0, "");
      _Manager.EditView.RefreshViewImmediate(null);
    }

    public override void DoubleClick(EventArgs e)
    { 
      mnuFinishEntry_Click(this, e);
    }

    /// <summary>
    /// Adds a point given in world coordinates; it is grid-snapped but not object-snapped, and
    /// _CurrentCoords and _MouseStart are left unchanged.
    /// </summary>
    public override void MarkPoint(T3DVector coords)
    {
      _Manager.EditView.SnapPointToGrid(coords);
      _Coords.Add(coords);
      _Active = true;
    }

    /// <summary>
    /// RemoveDuplicates runs first, with 0.1 passed to it, so the count checks apply to the reduced
    /// list. Fewer than two points add nothing, and a polygon needs three. AddEntity does not clear
    /// _Coords; its callers do.
    /// </summary>
    protected virtual void AddEntity()
    {
      EVGeometricAlgor.RemoveDuplicates(_Coords, 0.1);

      if (_Coords.Count < 2) return;

      if ((_PolylineType == PolylineClassType.Polygon) && (_Coords.Count < 3)) return;
 
      _Manager.EntityOwner.UndoManager.BeginTransaction(Properties.strResources.stAddPolyObject);
      PolylineClass polyLine = new PolylineClass(_PolylineType);
      polyLine.Layer = _Manager.EntityOwner.LayerManager.DefaultLayer;
      foreach (T3DVector point in _Coords)
      {
        polyLine.CoordsList.Add(point);
      }
      // The default layer is made visible so the new entity shows at once.
      polyLine.Layer.Visible = true;

      _Manager.EntityOwner.AddEntity(polyLine, false);
      // Marking the add inside the transaction lets a single undo remove the whole polyline.
      _Manager.EntityOwner.UndoManager.MarkForAddUndo(polyLine);
      _Manager.EntityOwner.UndoManager.CommitTransaction();
      _Manager.EntityOwner.RefreshViews(false);      
    }


    public override void AfterRender(EVOpenGLControl glcontrol)
    {
      if (!_Active) return;

      int shapeType;
      // Drawing mode passed to DrawPolyline: 0 for points, 1 for polyline, 2 for any other type.
      if (_PolylineType == PolylineClassType.Points) shapeType = 0;
      else  if (_PolylineType == PolylineClassType.Polyline) shapeType = 1;
      else  shapeType = 2;

      _Points.Clear();
      float screenX, screenY;
      // Screen points are recomputed each frame so panning or zooming between frames is reflected;
      // the cursor point is appended last as the open end.
      foreach (T3DVector point in _Coords)
      {
        _Manager.EditView.WorldToScreen(point, out screenX, out screenY);
        _Points.Add(new Point(Convert.ToInt32(screenX), Convert.ToInt32(screenY)));
      }
      _Manager.EditView.WorldToScreen(_CurrentCoords, out screenX, out screenY);
      _Points.Add(new Point(Convert.ToInt32(screenX), Convert.ToInt32(screenY)));
      _Manager.EditView.DrawPolyline(_Points, shapeType);
    }

    public override void Closing()
    {
      _Points.Clear();
      _Coords.Clear();
      _SavedMouseLocations.Clear();
      _Active = false;
    }

    public override bool ToolBusy()
    { 
      return _Active;
    }

    #region Snap to Diagonals
    private Point _MouseStart;
    /// <summary>
    /// Gives the rotation that maps the screen direction from p2 to p1 onto the positive X axis. It
    /// returns false, with identity values sin 0 and cos 1, when the points are under 0.01 apart in
    /// 2D or under 5 pixels apart on both screen axes.
    /// </summary>
    private bool GetLineSegmentForDiagonal(T3DVector p1, T3DVector p2, out double sin, out double cos)
    {
      sin = 0.0;
      cos = 1.0;
      if (T3DVector.Distance2D(p1, p2) < 0.01) return false;
      Point first = _Manager.EditView.WorldToScreen(p1);
      Point second = _Manager.EditView.WorldToScreen(p2);
      int dx = first.X - second.X;
      int dy = first.Y - second.Y;
      if (Math.Abs(dx) < 5 && Math.Abs(dy) < 5) return false;
      double angle = -(Math.Atan2(dy, dx));
      sin = Math.Sin(angle);
      cos = Math.Cos(angle);
      return true;
    }

    /// <summary>
    /// Snaps the cursor offset from the last click to the nearest 45-degree step relative to a
    /// reference segment: the last drawn segment, or the end segment of the polyline snapped to at
    /// the last click. Example with the segment along screen X (sin 0, cos 1) and offset (10, 8):
    /// ty = 8 lies between 0.5·10 and 2·10, so both become (10 + 8) / 2 = 9, and the point is moved
    /// to start + (9, 9).
    /// </summary>
    private void CheckDiagonalMode(Point mouseLoc, ref int x, ref int y)
    {
      // find angle of line we last drew
      double sin, cos;
      if ((_SnappedTo == null) || (_SnappedToGrip  == -1) )
      {
        // With fewer than two points there is no segment yet, so x and y are left unchanged.
        if (_Coords.Count < 2) return;
        if (!GetLineSegmentForDiagonal(_Coords[_Coords.Count - 1], _Coords[_Coords.Count - 2], out sin, out cos)) return;
      }
      else
      {
        PolylineClass pline = _SnappedTo.Entity as PolylineClass;
        // At grip 0 the reference runs from point 1 to point 0; at any other grip it runs from the
        // previous point to the grip.
        if (!GetLineSegmentForDiagonal(_SnappedToGrip == 0 ? pline.CoordsList[0] : pline.CoordsList[_SnappedToGrip], 
          _SnappedToGrip == 0 ? pline.CoordsList[1] : pline.CoordsList[_SnappedToGrip-1], out sin, out cos))
          return;
      }

      int dx = mouseLoc.X - _MouseStart.X;
      int dy = mouseLoc.Y - _MouseStart.Y;
      // Offsets under 5 pixels on both axes are left alone, so tiny moves near the start do not
      // jump.
      if (Math.Abs(dx) < 5 && Math.Abs(dy) < 5) return;
      double tx = dx * cos - dy * sin;
      double ty = dx * sin + dy * cos;
      // The 0.5 and 2 slope bounds split the plane into sectors. In each, the offset becomes
      // axis-aligned (tx or ty zeroed) or diagonal (|tx| = |ty|, averaged).
      if (ty > 0.5 * tx && ty <= 2 * tx)
      { tx = (tx + ty) / 2.0; ty = tx; }
      else if (ty > 2 * tx && ty >= -2 * tx)
      { tx = 0.0; }
      else if (ty < -2 * tx && ty >= -0.5 * tx)
      { tx = (tx - ty) / 2.0; ty = -tx; }
      else if (ty < -0.5 * tx && ty >= 0.5 * tx)
      { ty = 0.0; }
      else if (ty < 0.5 * tx && ty >= 2 * tx)
      { tx = (tx + ty) / 2.0; ty = tx; }
      else if (ty < 2 * tx && ty <= -2 * tx)
      { tx = 0.0; }
      else if (ty > -2 * tx && ty <= -0.5 * tx)
      { tx = (tx - ty) / 2.0; ty = -tx; }
      else if (ty > -0.5 * tx && ty <= 0.5 * tx)
      { ty = 0.0; }
      double ax = tx * cos + ty * sin;
      double ay = -tx * sin + ty * cos;
      x = _MouseStart.X + Convert.ToInt32(ax);
      y = _MouseStart.Y + Convert.ToInt32(ay);
    }


    #endregion

  } //class
}//namespace
