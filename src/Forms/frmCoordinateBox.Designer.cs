namespace Galmevo.EVLibrary.Forms
{
    partial class frmCoordinateBox {
        //!< Required designer variable.
	private System.ComponentModel.IContainer components;
	private DevExpress.XtraEditors.SimpleButton btnMark;
	private DevExpress.XtraEditors.CheckEdit chkTrack;
	private ucCoordsEdit ucCoords;

	//!< <summary>
	//!< Clean up any resources being used.
	//!< </summary>
	//!< <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
	protected override void Dispose(bool disposing)
	{
            Galmevo.WinForms.NotificationMgr.UnRegisterObserver(this);

		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmCoordinateBox));
            T3DVector t3DVector1 = new T3DVector();
            this.btnMark = new DevExpress.XtraEditors.SimpleButton();
            this.chkTrack = new DevExpress.XtraEditors.CheckEdit();
            this.ucCoords = new Galmevo.EVLibrary.Forms.ucCoordsEdit();
            ((System.ComponentModel.ISupportInitialize)(this.chkTrack.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // btnMark
            // 
            resources.ApplyResources(this.btnMark, "btnMark");
            this.btnMark.Name = "btnMark";
            this.btnMark.Click += new System.EventHandler(this.btnMark_Click);
            // 
            // chkTrack
            // 
            resources.ApplyResources(this.chkTrack, "chkTrack");
            this.chkTrack.Name = "chkTrack";
            this.chkTrack.Properties.Caption = resources.GetString("chkTrack.Properties.Caption");
            // 
            // ucCoords
            // 
            resources.ApplyResources(this.ucCoords, "ucCoords");
            t3DVector1.RealX = 0D;
            t3DVector1.RealY = 0D;
            t3DVector1.RealZ = 0D;
            t3DVector1.X = 0D;
            t3DVector1.Y = 0D;
            t3DVector1.Z = 0D;
            this.ucCoords.Coords = t3DVector1;
            this.ucCoords.Name = "ucCoords";
            this.ucCoords.X = 0D;
            this.ucCoords.Y = 0D;
            this.ucCoords.Z = 0D;
            this.ucCoords.ValueChanged += new System.EventHandler(this.ucCoords_ValueChanged);
            // 
            // frmCoordinateBox
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ucCoords);
            this.Controls.Add(this.chkTrack);
            this.Controls.Add(this.btnMark);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmCoordinateBox";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Load += new System.EventHandler(this.frmCoordinateBox_Load);
            this.Shown += new System.EventHandler(this.frmCoordinateBox_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmCoordinateBox_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.frmCoordinateBox_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.chkTrack.Properties)).EndInit();
            this.ResumeLayout(false);

	}
	#endregion
    }
}
