/*
 * Shows a 3D point in an editor and lets the user either follow the mouse or type a reference
 * point. When Track is checked, mouse-coordinate notifications (registered on Load) fill the
 * editor; when unchecked, edits in the editor are sent to the tool manager as the mouse reference
 * point. Mark sends the current coordinates to the manager. A close request only hides the form
 * and saves preferences unless OwnerForceClose was set first; the designer's Dispose unregisters
 * the observer.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using SHOTPlus.Services;
using Galmevo.WinForms;



namespace Galmevo.EVLibrary.Forms
{
	public partial class frmCoordinateBox : DevExpress.XtraEditors.XtraForm, INotifyObserver, IFormTranslationCheck
	{
        private ToolManager          _Manager;
        private UserInterfacePrefsMgr _UIPrefs;
        /// <summary>
        /// While false, FormClosing cancels the close and hides the form, so an owner must set this
        /// to true before calling Close to really close it.
        /// </summary>
        private bool                 _OwnerForceClose = false;
        public bool OwnerForceClose 
        {
            set { _OwnerForceClose = value; }
        }
        
	    public frmCoordinateBox()
		{
			//!< This call is required by the Windows Form Designer.
            InitializeComponent();
            _UIPrefs = new UserInterfacePrefsMgr(this);
		}

	    public frmCoordinateBox(ToolManager manager) : this()
	    {
            _Manager = manager;
	    }

	    public ToolManager Manager
	    {
            get { return _Manager; }
            set { _Manager = value; }
        }

	    public void SetCoords(T3DVector coords)
	    {
	        // Updates are dropped while the form is hidden or Track is off, so values the user
	        // typed are not overwritten by mouse movement.
	        if (Visible && chkTrack.Checked)
	        {
                ucCoords.X = coords.X;
                ucCoords.Y = coords.Y;
                ucCoords.Z = coords.Z;
            }
        }

        public void SetCoords(double x, double y, double z)
        {
            if (Visible && chkTrack.Checked)
            {
                ucCoords.X = x;
                ucCoords.Y = y;
                ucCoords.Z = z;
            }
        }

        private void btnMark_Click(object sender, System.EventArgs e)
        {
            if (_Manager != null)
                _Manager.MarkPoint(ucCoords.Coords);
        }

        private void ucCoords_ValueChanged(object sender, System.EventArgs e)
        {
            // Typed values go back to the manager only while Track is off; with Track on, values
            // come in from notifications instead.
            if (_Manager != null && !chkTrack.Checked) 
                _Manager.SetMouseRefPoint(ucCoords.Coords, false);
        }

        private void frmCoordinateBox_Shown(object sender, System.EventArgs e)
        {
            AnalyticsService.Instance.TrackFormView(this);
            UIEditControlsMgr.SetUIEditors(this);
        }

        private void frmCoordinateBox_Load(object sender, System.EventArgs e)
        {
            _UIPrefs.RememberForm(UIPrefsFormResize.Never);
            _UIPrefs.RememberProperty(chkTrack,"Checked");
            // Registration lasts from Load until Dispose, so notifications also arrive while the
            // form is hidden; SetCoords then ignores them through the Visible check.
            NotificationMgr.RegisterObserver(this, typeof(NotifyMouseRealCoords));
	    }

        private void frmCoordinateBox_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!_OwnerForceClose)
            {
                _UIPrefs.Save();
                // Cancelling keeps this instance alive so it can be shown again, and focus is
                // handed back to the main form.
                e.Cancel = true;
                Hide();
                AppUtils.MainForm.Focus();
            }
        }

        #region INotifyObserver Members
        //!< <summary>
        //!< Notification about the mouse coordinates
        //!< </summary>
        //!< <param name="anObject">Notification message</param>
        public void Notification(NotificationMessage anObject)
        {
            // Any other message type is ignored.
            if (anObject is NotifyMouseRealCoords)
                SetCoords((anObject as NotifyMouseRealCoords).X, (anObject as NotifyMouseRealCoords).Y, (anObject as NotifyMouseRealCoords).Z);
        }
        #endregion//INotifyObserver Members

        private void frmCoordinateBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control) {
                // KeyPreview lets the form see Ctrl+Z before its child editors; the undo is
                // applied to the manager's entity owner and its views are refreshed.
                if (e.KeyCode == Keys.Z && _Manager != null) {
                    _Manager.EntityOwner.UndoManager.Undo();
                       _Manager.EntityOwner.RefreshViews(false);
                }
            }
        }

        #region IFormTranslationCheck
        public int GetNumTranslationViews()
        {
            // There is one view, and ShowTranslationView ignores its argument and simply shows the
            // form.
            return 1;
        }

        public void ShowTranslationView(int view)
        {
            Show();
        }

        void IFormTranslationCheck.Hide()
        {
            base.Hide();
        }

        void IFormTranslationCheck.Close()
        {
            base.Close();
        }

        Point IFormTranslationCheck.Location
        {
            get { return base.Location; }
            set { base.Location = value; }
        }
        #endregion//IFormTranslationCheck
    }
}
