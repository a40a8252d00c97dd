/*
 * Draws single two-point line segments: the first left click stores the start and activates the
 * tool, and the second commits a SimpleLineClass from that start to the clicked point. Between
 * clicks MouseMove tracks _CurrentCoords and AfterRender draws the rubber band from _StartCoords.
 * Each commit runs inside an undo transaction and leaves the tool inactive, so the next click
 * begins a new line. Holding V or H keeps the previous click's X or Y, giving vertical or
 * horizontal lines.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Galmevo.WinForms;
using DevExpress.XtraBars;

namespace Galmevo.EVLibrary
{
  public class SimpleLineTool : BaseTool 
  {  
  #region Tool Set up

    public SimpleLineTool()
    {
      _ToolType = ToolMode.Design;
      _ToolName = Properties.strResources.stSimpleLineTool;
      _ToolHint = Properties.strResources.stSimpleLineToolHint;
    }

    public SimpleLineTool(BarButtonItem button) :
      base(button, null, null)
    {
      _ToolType = ToolMode.Design;
      _ToolName = Properties.strResources.stSimpleLineTool;
      _ToolHint = Properties.strResources.stSimpleLineToolHint;
    }

  #endregion

  #region UI Functions

    public override Cursor Cursor
    { 
      get 
      {
        Stream cursorStream = new MemoryStream(Properties.Resources.PointTool);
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

    private Point _MouseStart;
    private bool _Active;

    /// <summary>
    /// Start of the line in progress; after a commit it holds the end point.
    /// </summary>
    private T3DVector _StartCoords = new T3DVector();
    private T3DVector _CurrentCoords = new T3DVector();
 
    /// <summary>
    /// Runs from the first click to the cursor and supplies the length and angles shown in the
    /// status bar.
    /// </summary>
    private PolarVector _Vector = new PolarVector();
                    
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

        // Object snapping runs before grid snapping, as in the other drawing tools.
        _Manager.EditView.ScreenToWorld(X, Y, ptVec);
        SnapToTarget(X, Y, ptVec);
        _Manager.EditView.SnapPointToGrid(ptVec);

        // A second click while active fixes the end point and commits the line.
        if (_Active == true)
        {      
          _CurrentCoords.AssignData(ptVec);

          AddEntity();
          _Active = false;
          SetProgressStatus(0.0, "");
          _Manager.EditView.RefreshViewImmediate(null);

          // Start now equals end, so a Finish while inactive finds zero length and AddEntity adds
          // nothing.
          _StartCoords.AssignData(_CurrentCoords);
        }
        else
        {
          _Vector.AssignStart(ptVec);
          _StartCoords.AssignData(ptVec);
          _Active = true;
          
          _CurrentCoords.AssignData(ptVec);

          SetProgressStatus(0.0, Properties.strResources.stEndArrowTool);
        }

        // Set on both clicks, so V and H measure from whichever click came last.
        _MouseStart = e.Location; 
      }
    }

    public override void MouseMove(MouseEventArgs e)
    {
      if (_Active == true)
      {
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

        _Manager.EditView.ScreenToWorld(X, Y, _CurrentCoords);

        _Vector.AssignEnd(_CurrentCoords);

        _Manager.EditView.RefreshViewImmediate(null);

        SetProgressStatus(0.0, UIEditControlsMgr.ShowVector("", _Vector.Length,
          _Vector.HorzAngle(), _Vector.VertAngle() - (Math.PI / 2.0)));
      }
    }

  #endregion
  
    /// <summary>
    /// Unlike PolylineTool, closing drops a started line without committing it.
    /// </summary>
    protected override void mnuClose_Click(object sender, EventArgs e)
    {
      _Active = false;
      _Manager.CloseTool(this);
      _Manager.EditView.RefreshViewImmediate(null);
    }

    private void mnuCancelEntry_Click(object sender, EventArgs e)
    {
      OnCancelEntry(false);
    }

    /// <summary>
    /// When inactive, only Escape (esc true) closes the tool; a menu cancel does nothing.
    /// </summary>
    public override void OnCancelEntry(bool esc)
    {
      if (_Active == true)
      {
         _Active = false;
          SetProgressStatus(0.0, "");
         _Manager.EditView.RefreshViewImmediate(null);
      }
      else if (esc)
      {
        _Manager.CloseTool(this);
        _Manager.EditView.RefreshViewImmediate(null);
      }
    }
  
    /// <summary>
    /// Commits using the cursor's current position as the end point.
    /// </summary>
    private void mnuFinishEntry_Click(object sender, EventArgs e)
    {
      AddEntity();
      _Active = false;

      SetProgressStatus(0.0, "");
      _Manager.EditView.RefreshViewImmediate(null);
    }
  
    private void AddEntity()
    {
      // Lines under 0.01 long, for example from two clicks on the same grid point, are skipped.
      double len =  EVGeometricAlgor.Distance3D(_CurrentCoords, _StartCoords); 
      if (len < 0.01) return;

      _Manager.EntityOwner.UndoManager.BeginTransaction(Properties.strResources.stAddSimpleLine);
      SimpleLineClass simpleLine = new SimpleLineClass(_StartCoords, _CurrentCoords, _Manager.EntityOwner.LayerManager.DefaultLayer);
      simpleLine.Layer.Visible = true;
      _Manager.EntityOwner.AddEntity(simpleLine, false);
      _Manager.EntityOwner.UndoManager.MarkForAddUndo(simpleLine);
      _Manager.EntityOwner.UndoManager.CommitTransaction();
      // The new end point is passed to SetMouseRefPoint after the commit.
      _Manager.EditView.SetMouseRefPoint(_CurrentCoords);
      _Manager.EntityOwner.RefreshViews(false);
    }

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
        if (!e.Control && AllowSnap && _TargetObject != null && _TargetObject != null && _TargetObject.CanJoin(_TargetGrip))
        {
          _Manager.EditView.ViewCursor = Cursors.Cross;
        }       
        _Manager.EditView.RefreshViewImmediate(null);       
      }

    }

    public override void BeforePopup(PopupMenu menu)
    { 
      _mnuCoords.Checked = _Manager.ShowCoordinates;
    }

    public override void MouseStill(MouseEventArgs e)
    { 
      if ((_Manager == null) || (_Manager.EditView == null) || (_Manager.EntityOwner == null)) return;

      base.MouseStill(e);

      // The join cue appears only when snapping is allowed, a target exists, Ctrl is not held and
      // the target can join at _TargetGrip; grip -1 gets its point from Join, other grips use the
      // grip position.
      if (AllowSnap && _TargetObject != null && !IsControlDown() && _TargetObject.CanJoin(_TargetGrip))
      {
        _Manager.EditView.ViewCursor = Cursors.Cross;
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
    /// Draws the two-point rubber band in mode 1, the polyline mode.
    /// </summary>
    public override void AfterRender(EVOpenGLControl glcontrol)
    {
      if (!_Active) return;

      float screenX, screenY;
      System.Collections.Generic.List<Point> pointList = new System.Collections.Generic.List<Point>();
      _Manager.EditView.WorldToScreen(_StartCoords, out screenX, out screenY);
      pointList.Add(new Point(Convert.ToInt32(screenX), Convert.ToInt32(screenY)));
      _Manager.EditView.WorldToScreen(_CurrentCoords, out screenX, out screenY);
      pointList.Add(new Point(Convert.ToInt32(screenX), Convert.ToInt32(screenY)));
      _Manager.EditView.DrawPolyline(pointList, 1);
    }

    public override bool ToolBusy()
    { 
      return _Active;
    }

    /// <summary>
    /// Writes a label, a tab and the formatted coordinates of p to the console.
    /// </summary>
    private void DebugCoord(string s, T3DVector p)
    {
      Console.WriteLine(s + "\t" + UIEditControlsMgr.ShowCoords(null, p.X, p.Y, p.Z));
    }

  }
}
