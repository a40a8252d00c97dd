/*
 * Modal dialog that edits the grade line and centre line settings of the grade line object owned
 * by an OpenGL view control. Execute snapshots that object, then shows the form; SetControls loads
 * its values into the editors in display units, and GetControls writes them back in internal units
 * on Apply and again while the form closes. OK then saves the result through ToPreferences, while
 * any other result copies the snapshot back and redraws. A flag set by GetNumTranslationViews
 * makes Load and FormClosing skip all data handling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Galmevo.WinForms;
using DevExpress.XtraEditors;
using OpenTK.Graphics.OpenGL;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;



namespace Galmevo.EVLibrary.Forms
{
    ///////////////////////////////////////////////////////////////////////////////////////////////
    //  class frmEditGradeLine
    ///////////////////////////////////////////////////////////////////////////////////////////////

    public class frmEditGradeLine : XtraForm, IFormTranslationCheck
    {
        /// <summary>
        /// Same instance as the view's GradeLineObject, not a copy, so every GetControls call edits
        /// what the view draws; only the clone taken in Execute allows the edits to be undone.
        /// </summary>
        private EVGradeLineObject _GradeLine;
        /// <summary>
        /// Used only to redraw the view after Apply.
        /// </summary>
        private EVOpenGLControl _glControl;
        private UserInterfacePrefsMgr _UIPrefs;
        /// <summary>
        /// Set only by GetNumTranslationViews. Without it, a form built just by the constructor
        /// would reach SetControls and GetControls with _GradeLine unassigned, since only Execute
        /// assigns it.
        /// </summary>
        private bool _TransCheck = false;

        /// <summary>
        /// groupControl1 holds the grade editors with labelControl1 to 3, and groupControl2 holds
        /// the centre editors with labelControl4 to 6; UpdateEnableState depends on this pairing.
        /// </summary>
        private DevExpress.XtraEditors.GroupControl groupControl1;
        private DevExpress.XtraEditors.SpinEdit spinGradeLineLocation;
        private DevExpress.XtraEditors.SpinEdit spinGradeTickSpacing;
        private DevExpress.XtraEditors.SpinEdit spinGradeLineLength;
        private DevExpress.XtraEditors.LabelControl labelControl3;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.CheckEdit checkGradeVisible;
        private DevExpress.XtraEditors.GroupControl groupControl2;
        private DevExpress.XtraEditors.SpinEdit spinCentreLineLocation;
        private DevExpress.XtraEditors.SpinEdit spinCentreTickSpacing;
        private DevExpress.XtraEditors.SpinEdit spinCentreLineLength;
        private DevExpress.XtraEditors.LabelControl labelControl4;
        private DevExpress.XtraEditors.LabelControl labelControl5;
        private DevExpress.XtraEditors.LabelControl labelControl6;
        private DevExpress.XtraEditors.CheckEdit checkCentreVisible;
        private DevExpress.XtraEditors.SimpleButton btnOk;
        private DevExpress.XtraEditors.SimpleButton btnCancel;
        private DevExpress.XtraEditors.SimpleButton btnApply;
        private DevExpress.XtraEditors.LabelControl labelUnitStr3;
        private DevExpress.XtraEditors.LabelControl labelUnitStr2;
        private DevExpress.XtraEditors.LabelControl labelUnitStr1;
        private DevExpress.XtraEditors.LabelControl labelUnitStr6;
        private DevExpress.XtraEditors.LabelControl labelUnitStr5;
        private DevExpress.XtraEditors.LabelControl labelUnitStr4;
        private System.ComponentModel.IContainer components;



        /// <summary>
        /// Returns true only when the dialog closes with OK; on every other result the grade line
        /// object is restored to its state before the call.
        /// </summary>
        public static bool Execute(IWin32Window owner, EVOpenGLControl glControl)
        {
            using (frmEditGradeLine dlg = new frmEditGradeLine())
            {
                // Both fields must be set before ShowDialog, because the Load handler reads
                // _GradeLine straight away.
                dlg._GradeLine = glControl.GradeLineObject;
                dlg._glControl = glControl;

                // The snapshot is taken before showing because Apply and FormClosing write
                // straight into the live object.
                EVGradeLineObject originalGradeLine = (EVGradeLineObject)glControl.GradeLineObject.Clone();

                // FormClosing runs GetControls for Cancel and the close box as well as OK, so the
                // live object already holds the edited values when ShowDialog returns.
                if (dlg.ShowDialog(owner) == DialogResult.OK)
                {
                    // Only the OK path reaches ToPreferences, so cancelled edits are never passed
                    // to it.
                    glControl.GradeLineObject.ToPreferences();
                    return (true);
                }
                else
                {
                    // Copies all data from the snapshot back over the live object, then redraws.
                    // For example, if a grade length of 5 was changed to 10 and applied, the view
                    // shows 10 until this restore returns it to 5.
                    glControl.GradeLineObject.AssignData(originalGradeLine, AssignDataType.All);
                    glControl.RefreshViewImmediate();
                    return (false);
                }
            }
        }


        public frmEditGradeLine()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Paired with RememberForm in Load and Save in FormClosing, which keep the window size
            // between uses.
            _UIPrefs = new UserInterfacePrefsMgr(this);
        }

        private void frmEditGradeLine_Load(object sender, EventArgs e)
        {
            // If we are translating the form, then bail out
            if (_TransCheck)
                return;

            // Monitor and update the window size and position
            _UIPrefs.RememberForm(UIPrefsFormResize.Size);
            // Apply any UI changes (like using red text for required fields)
            UIEditControlsMgr.SetUIEditors(this);

            // Set unit text
            this.labelUnitStr1.Text = UnitsMgr.UnitStr(UnitType.Tunnel_Dimensions);
            // Every spin editor is converted with Tunnel_Dimensions, so all six unit labels show
            // the same unit string.
            this.labelUnitStr2.Text = UnitsMgr.UnitStr(UnitType.Tunnel_Dimensions);
            this.labelUnitStr3.Text = UnitsMgr.UnitStr(UnitType.Tunnel_Dimensions);
            this.labelUnitStr4.Text = UnitsMgr.UnitStr(UnitType.Tunnel_Dimensions);
            this.labelUnitStr5.Text = UnitsMgr.UnitStr(UnitType.Tunnel_Dimensions);
            this.labelUnitStr6.Text = UnitsMgr.UnitStr(UnitType.Tunnel_Dimensions);

            // Set controls from data
            this.SetControls();

            // Needed even though the checkboxes raise CheckedChanged, because no event fires when
            // SetControls assigns the value a checkbox already holds.
            this.UpdateEnableState();
        }

        private void frmEditGradeLine_Shown(object sender, EventArgs e)
        {
            // Runs on Shown rather than Load, so it is recorded once the form is visible.
            SHOTPlus.Services.AnalyticsService.Instance.TrackFormView(this);
        }

        /// <summary>
        /// GetControls is skipped when another handler has already cancelled the close, so a form
        /// that stays open keeps its values unapplied.
        /// </summary>
        private void frmEditGradeLine_FormClosing(object sender, FormClosingEventArgs e)
        {
            // If we are translating the form, then bail out
            if (_TransCheck)
                return;

            // Monitor and update the window size and position
            _UIPrefs.Save();

            // Get settings from controls
            if (e.Cancel == false)
                this.GetControls();
        }

        /// <summary>
        /// Writes the editor values into the live object and redraws without closing; the snapshot
        /// in Execute still lets Cancel undo this.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            // Get settings from controls
            this.GetControls();
            // Do the line drawing
            this._glControl.RefreshViewImmediate();
        }

        private void GetControls()
        {
            // Get settings from controls
            this._GradeLine.CentreVisible = this.checkCentreVisible.Checked;
            // ConvertExternal turns the displayed value back into internal units, the reverse of
            // UnitsMgr.Convert in SetControls. Values from disabled editors are still written, so
            // hiding a line keeps its last length, location and spacing.
            this._GradeLine.CentreLength = UnitsMgr.ConvertExternal(Convert.ToDouble(this.spinCentreLineLength.Value), UnitType.Tunnel_Dimensions);
            this._GradeLine.CentreLocation = UnitsMgr.ConvertExternal(Convert.ToDouble(this.spinCentreLineLocation.Value), UnitType.Tunnel_Dimensions);
            this._GradeLine.CentreSpacing = UnitsMgr.ConvertExternal(Convert.ToDouble(this.spinCentreTickSpacing.Value), UnitType.Tunnel_Dimensions);
            this._GradeLine.GradeVisible = this.checkGradeVisible.Checked;
            this._GradeLine.GradeLength = UnitsMgr.ConvertExternal(Convert.ToDouble(this.spinGradeLineLength.Value), UnitType.Tunnel_Dimensions);
            this._GradeLine.GradeLocation = UnitsMgr.ConvertExternal(Convert.ToDouble(this.spinGradeLineLocation.Value), UnitType.Tunnel_Dimensions);
            this._GradeLine.GradeSpacing = UnitsMgr.ConvertExternal(Convert.ToDouble(this.spinGradeTickSpacing.Value), UnitType.Tunnel_Dimensions);
        }

        private void SetControls()
        {
            this.checkCentreVisible.Checked = this._GradeLine.CentreVisible;
            // Values are converted to display units before loading, so the editors never show
            // internal units.
            this.spinCentreLineLength.EditValue = UnitsMgr.Convert(this._GradeLine.CentreLength, UnitType.Tunnel_Dimensions);
            this.spinCentreLineLocation.EditValue = UnitsMgr.Convert(this._GradeLine.CentreLocation, UnitType.Tunnel_Dimensions);
            this.spinCentreTickSpacing.EditValue = UnitsMgr.Convert(this._GradeLine.CentreSpacing, UnitType.Tunnel_Dimensions);
            this.checkGradeVisible.Checked = this._GradeLine.GradeVisible;
            this.spinGradeLineLength.EditValue = UnitsMgr.Convert(this._GradeLine.GradeLength, UnitType.Tunnel_Dimensions);
            this.spinGradeLineLocation.EditValue = UnitsMgr.Convert(this._GradeLine.GradeLocation, UnitType.Tunnel_Dimensions);
            this.spinGradeTickSpacing.EditValue = UnitsMgr.Convert(this._GradeLine.GradeSpacing, UnitType.Tunnel_Dimensions);
        }


        /// <summary>
        /// Each visibility checkbox enables or disables the three labels and three spin editors of
        /// its own group; the checkboxes themselves stay enabled so the user can switch a group
        /// back on.
        /// </summary>
        private void UpdateEnableState()
        {
            this.labelControl1.Enabled = this.checkGradeVisible.Checked;
            this.labelControl2.Enabled = this.checkGradeVisible.Checked;
            this.labelControl3.Enabled = this.checkGradeVisible.Checked;
            this.spinGradeLineLength.Enabled = this.checkGradeVisible.Checked;
            this.spinGradeLineLocation.Enabled = this.checkGradeVisible.Checked;
            this.spinGradeTickSpacing.Enabled = this.checkGradeVisible.Checked;

            this.labelControl4.Enabled = this.checkCentreVisible.Checked;
            this.labelControl5.Enabled = this.checkCentreVisible.Checked;
            this.labelControl6.Enabled = this.checkCentreVisible.Checked;
            this.spinCentreLineLength.Enabled = this.checkCentreVisible.Checked;
            this.spinCentreLineLocation.Enabled = this.checkCentreVisible.Checked;
            this.spinCentreTickSpacing.Enabled = this.checkCentreVisible.Checked;

        }

        private void checkGradeVisible_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateEnableState();
        }

        private void checkCentreVisible_CheckedChanged(object sender, EventArgs e)
        {
            this.UpdateEnableState();
        }


        /// <summary>
        /// Returns the number of translation views in the form. If the form has not translatable
        /// content (labels or text boxes with a message prompt) for translation them simply return
        /// zero and do not implement anything else in this interface.
        /// </summary>
        /// <returns></returns>
        public int GetNumTranslationViews()
        {
            // Set the flag so we know we're calling this function rather then a normal show
            _TransCheck = true;
            // One view covers the whole form. Setting the flag is the important side effect,
            // because it turns the following Load and FormClosing into no-ops for data.
            return (1);
        }

        /// <summary>
        /// Translation function to show the form. This function will be called the number of times
        /// specified by the number of translation views returned in GetNumTranslationViews().
        /// The form classes must send 'Show()' to 'base.Show()' to call the Form implementation of
        /// Show(). Some child classes override Show()
        /// </summary>
        /// <param name="view"></param>
        public void ShowTranslationView(int view)
        {
            // Call local Show which calls base show but may also override the Translationview
            // if there are more than one.
            this.Show();
        }

        /// <summary>
        /// Hide() function used by the IFormTranslationCheck interface so it can call the forms
        /// Hide() implementation, even if Hide() has been overridden.
        /// </summary>
        void IFormTranslationCheck.Hide()
        {
            // The explicit interface members go to the Form base class directly, so the
            // translation check reaches the standard Hide, Close and Location even in a class that
            // overrides them.
            base.Hide();
        }

        /// <summary>
        /// Close() function used by the IFormTranslationCheck interface so it can call the forms
        /// Close() implementation, even if Close() has been overridden.
        /// </summary>
        void IFormTranslationCheck.Close()
        {
            base.Close();
        }

        /// <summary>
        /// Location property used by the IFormTranslationCheck interface so it can call the forms
        /// Location property implementation, even if it has been overridden.
        /// </summary>
        Point IFormTranslationCheck.Location
        {
            get { return base.Location; }
            set { base.Location = value; }
        }


        /// <summary>
        /// Shows the help topic for this dialog.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">If e.Cancel is set true then the default processing of the WM_HELP message will be aborted.</param>
        private void frmEditGradeLine_HelpButtonClicked(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Help messages
            if (AppUtils.Help_Provider != null)
            {
                // The topic is chosen by the numeric value of the dialog's message ID, converted
                // to a string for HelpNavigator.TopicId.
                Help.ShowHelp(this, AppUtils.Help_Provider.HelpNamespace,
                        HelpNavigator.TopicId, ((int)Galmevo.Utils.MessageID.MID_Edit_Grade_Line).ToString());
            }
            // Set whether or not a help provider exists, so the help button never falls back to
            // default handling.
            e.Cancel = true;
        }

        private void frmEditGradeLine_HelpRequested(object sender, System.Windows.Forms.HelpEventArgs hlpevent)
        {
            // Help messages
            if (AppUtils.Help_Provider != null)
            {
                // The F1 path opens the same topic as the title bar help button.
                Help.ShowHelp(this, AppUtils.Help_Provider.HelpNamespace,
                        HelpNavigator.TopicId, ((int)Galmevo.Utils.MessageID.MID_Edit_Grade_Line).ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the designer's component container before the base form disposes the
            // controls.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmEditGradeLine));
            this.groupControl1 = new DevExpress.XtraEditors.GroupControl();
            this.labelUnitStr3 = new DevExpress.XtraEditors.LabelControl();
            this.labelUnitStr2 = new DevExpress.XtraEditors.LabelControl();
            this.labelUnitStr1 = new DevExpress.XtraEditors.LabelControl();
            this.spinGradeLineLocation = new DevExpress.XtraEditors.SpinEdit();
            this.spinGradeTickSpacing = new DevExpress.XtraEditors.SpinEdit();
            this.spinGradeLineLength = new DevExpress.XtraEditors.SpinEdit();
            this.labelControl3 = new DevExpress.XtraEditors.LabelControl();
            this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.checkGradeVisible = new DevExpress.XtraEditors.CheckEdit();
            this.groupControl2 = new DevExpress.XtraEditors.GroupControl();
            this.labelUnitStr6 = new DevExpress.XtraEditors.LabelControl();
            this.labelUnitStr5 = new DevExpress.XtraEditors.LabelControl();
            this.labelUnitStr4 = new DevExpress.XtraEditors.LabelControl();
            this.spinCentreLineLocation = new DevExpress.XtraEditors.SpinEdit();
            this.spinCentreTickSpacing = new DevExpress.XtraEditors.SpinEdit();
            this.spinCentreLineLength = new DevExpress.XtraEditors.SpinEdit();
            this.labelControl4 = new DevExpress.XtraEditors.LabelControl();
            this.labelControl5 = new DevExpress.XtraEditors.LabelControl();
            this.labelControl6 = new DevExpress.XtraEditors.LabelControl();
            this.checkCentreVisible = new DevExpress.XtraEditors.CheckEdit();
            this.btnOk = new DevExpress.XtraEditors.SimpleButton();
            this.btnCancel = new DevExpress.XtraEditors.SimpleButton();
            this.btnApply = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)(this.groupControl1)).BeginInit();
            this.groupControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spinGradeLineLocation.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spinGradeTickSpacing.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spinGradeLineLength.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.checkGradeVisible.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupControl2)).BeginInit();
            this.groupControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spinCentreLineLocation.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spinCentreTickSpacing.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.spinCentreLineLength.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.checkCentreVisible.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // groupControl1
            // 
            this.groupControl1.Controls.Add(this.labelUnitStr3);
            this.groupControl1.Controls.Add(this.labelUnitStr2);
            this.groupControl1.Controls.Add(this.labelUnitStr1);
            this.groupControl1.Controls.Add(this.spinGradeLineLocation);
            this.groupControl1.Controls.Add(this.spinGradeTickSpacing);
            this.groupControl1.Controls.Add(this.spinGradeLineLength);
            this.groupControl1.Controls.Add(this.labelControl3);
            this.groupControl1.Controls.Add(this.labelControl2);
            this.groupControl1.Controls.Add(this.labelControl1);
            this.groupControl1.Controls.Add(this.checkGradeVisible);
            resources.ApplyResources(this.groupControl1, "groupControl1");
            this.groupControl1.Name = "groupControl1";
            // 
            // labelUnitStr3
            // 
            resources.ApplyResources(this.labelUnitStr3, "labelUnitStr3");
            this.labelUnitStr3.Name = "labelUnitStr3";
            // 
            // labelUnitStr2
            // 
            resources.ApplyResources(this.labelUnitStr2, "labelUnitStr2");
            this.labelUnitStr2.Name = "labelUnitStr2";
            // 
            // labelUnitStr1
            // 
            resources.ApplyResources(this.labelUnitStr1, "labelUnitStr1");
            this.labelUnitStr1.Name = "labelUnitStr1";
            // 
            // spinGradeLineLocation
            // 
            resources.ApplyResources(this.spinGradeLineLocation, "spinGradeLineLocation");
            this.spinGradeLineLocation.Name = "spinGradeLineLocation";
            this.spinGradeLineLocation.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.spinGradeLineLocation.Tag = "TUNNEL_DIMENSION_NEG";
            // 
            // spinGradeTickSpacing
            // 
            resources.ApplyResources(this.spinGradeTickSpacing, "spinGradeTickSpacing");
            this.spinGradeTickSpacing.Name = "spinGradeTickSpacing";
            this.spinGradeTickSpacing.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.spinGradeTickSpacing.Tag = "TUNNEL_DIMENSION";
            // 
            // spinGradeLineLength
            // 
            resources.ApplyResources(this.spinGradeLineLength, "spinGradeLineLength");
            this.spinGradeLineLength.Name = "spinGradeLineLength";
            this.spinGradeLineLength.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.spinGradeLineLength.Tag = "TUNNEL_DIMENSION";
            // 
            // labelControl3
            // 
            resources.ApplyResources(this.labelControl3, "labelControl3");
            this.labelControl3.Name = "labelControl3";
            // 
            // labelControl2
            // 
            resources.ApplyResources(this.labelControl2, "labelControl2");
            this.labelControl2.Name = "labelControl2";
            // 
            // labelControl1
            // 
            resources.ApplyResources(this.labelControl1, "labelControl1");
            this.labelControl1.Name = "labelControl1";
            // 
            // checkGradeVisible
            // 
            resources.ApplyResources(this.checkGradeVisible, "checkGradeVisible");
            this.checkGradeVisible.Name = "checkGradeVisible";
            this.checkGradeVisible.Properties.Caption = resources.GetString("checkGradeVisible.Properties.Caption");
            this.checkGradeVisible.CheckedChanged += new System.EventHandler(this.checkGradeVisible_CheckedChanged);
            // 
            // groupControl2
            // 
            this.groupControl2.Controls.Add(this.labelUnitStr6);
            this.groupControl2.Controls.Add(this.labelUnitStr5);
            this.groupControl2.Controls.Add(this.labelUnitStr4);
            this.groupControl2.Controls.Add(this.spinCentreLineLocation);
            this.groupControl2.Controls.Add(this.spinCentreTickSpacing);
            this.groupControl2.Controls.Add(this.spinCentreLineLength);
            this.groupControl2.Controls.Add(this.labelControl4);
            this.groupControl2.Controls.Add(this.labelControl5);
            this.groupControl2.Controls.Add(this.labelControl6);
            this.groupControl2.Controls.Add(this.checkCentreVisible);
            resources.ApplyResources(this.groupControl2, "groupControl2");
            this.groupControl2.Name = "groupControl2";
            // 
            // labelUnitStr6
            // 
            resources.ApplyResources(this.labelUnitStr6, "labelUnitStr6");
            this.labelUnitStr6.Name = "labelUnitStr6";
            // 
            // labelUnitStr5
            // 
            resources.ApplyResources(this.labelUnitStr5, "labelUnitStr5");
            this.labelUnitStr5.Name = "labelUnitStr5";
            // 
            // labelUnitStr4
            // 
            resources.ApplyResources(this.labelUnitStr4, "labelUnitStr4");
            this.labelUnitStr4.Name = "labelUnitStr4";
            // 
            // spinCentreLineLocation
            // 
            resources.ApplyResources(this.spinCentreLineLocation, "spinCentreLineLocation");
            this.spinCentreLineLocation.Name = "spinCentreLineLocation";
            this.spinCentreLineLocation.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.spinCentreLineLocation.Tag = "TUNNEL_DIMENSION_NEG";
            // 
            // spinCentreTickSpacing
            // 
            resources.ApplyResources(this.spinCentreTickSpacing, "spinCentreTickSpacing");
            this.spinCentreTickSpacing.Name = "spinCentreTickSpacing";
            this.spinCentreTickSpacing.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.spinCentreTickSpacing.Tag = "TUNNEL_DIMENSION";
            // 
            // spinCentreLineLength
            // 
            resources.ApplyResources(this.spinCentreLineLength, "spinCentreLineLength");
            this.spinCentreLineLength.Name = "spinCentreLineLength";
            this.spinCentreLineLength.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.spinCentreLineLength.Tag = "TUNNEL_DIMENSION";
            // 
            // labelControl4
            // 
            resources.ApplyResources(this.labelControl4, "labelControl4");
            this.labelControl4.Name = "labelControl4";
            // 
            // labelControl5
            // 
            resources.ApplyResources(this.labelControl5, "labelControl5");
            this.labelControl5.Name = "labelControl5";
            // 
            // labelControl6
            // 
            resources.ApplyResources(this.labelControl6, "labelControl6");
            this.labelControl6.Name = "labelControl6";
            // 
            // checkCentreVisible
            // 
            resources.ApplyResources(this.checkCentreVisible, "checkCentreVisible");
            this.checkCentreVisible.Name = "checkCentreVisible";
            this.checkCentreVisible.Properties.Caption = resources.GetString("checkCentreVisible.Properties.Caption");
            this.checkCentreVisible.CheckedChanged += new System.EventHandler(this.checkCentreVisible_CheckedChanged);
            // 
            // btnOk
            // 
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Name = "btnOk";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            // 
            // btnApply
            // 
            resources.ApplyResources(this.btnApply, "btnApply");
            this.btnApply.Name = "btnApply";
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // frmEditGradeLine
            // 
            this.AcceptButton = this.btnOk;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.groupControl2);
            this.Controls.Add(this.groupControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.HelpButton = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmEditGradeLine";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.HelpButtonClicked += new System.ComponentModel.CancelEventHandler(this.frmEditGradeLine_HelpButtonClicked);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmEditGradeLine_FormClosing);
            this.Load += new System.EventHandler(this.frmEditGradeLine_Load);
            this.Shown += new System.EventHandler(this.frmEditGradeLine_Shown);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.frmEditGradeLine_HelpRequested);
            ((System.ComponentModel.ISupportInitialize)(this.groupControl1)).EndInit();
            this.groupControl1.ResumeLayout(false);
            this.groupControl1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spinGradeLineLocation.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spinGradeTickSpacing.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spinGradeLineLength.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.checkGradeVisible.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupControl2)).EndInit();
            this.groupControl2.ResumeLayout(false);
            this.groupControl2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.spinCentreLineLocation.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spinCentreTickSpacing.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.spinCentreLineLength.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.checkCentreVisible.Properties)).EndInit();
            this.ResumeLayout(false);

        }

    }
}
