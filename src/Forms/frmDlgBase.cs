using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Galmevo.Utils.UndoManager;
using Galmevo.EVLibrary.Properties;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Common layout of the library's plain dialogs: a column of captioned controls over OK and
    /// Cancel. The controls are built in code by the derived dialog's constructor.
    /// </summary>
    public class frmDlgBase : Form
    {
        /// <summary>
        /// When set, ShowModal hands the built dialog to this function instead of showing it, and
        /// takes its result as the user's answer. Lets a test set the controls and accept or
        /// cancel through the dialogs' own static entry points.
        /// </summary>
        internal static Func<Form, DialogResult> AnswerDialog;

        private readonly TableLayoutPanel _Rows;
        protected readonly Button btnOk;

        public frmDlgBase()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            _Rows = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOk);

            TableLayoutPanel outer = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(6) };
            outer.Controls.Add(_Rows);
            outer.Controls.Add(buttons);
            Controls.Add(outer);

            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Adds a row of a caption and its control, and returns the control.
        /// </summary>
        protected TC AddRow<TC>(string caption, TC control) where TC : Control
        {
            _Rows.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            if (control.Width < 200 && !(control is CheckBox))
                control.Width = 200;
            _Rows.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Shows the dialog modally, or asks AnswerDialog when that is set.
        /// </summary>
        internal DialogResult ShowModal(IWin32Window owner)
        {
            if (AnswerDialog != null)
                return AnswerDialog(this);
            return ShowDialog(owner);
        }

        #region Control factories

        /// <summary>
        /// A numeric editor holding the value rounded to the given decimals.
        /// </summary>
        internal static NumericUpDown NewNumber(double value, int decimals)
        {
            NumericUpDown num = new NumericUpDown
            {
                DecimalPlaces = decimals,
                Minimum = -1000000000000m,
                Maximum = 1000000000000m,
                Increment = decimals > 0 ? 0.1m : 1m,
                ThousandsSeparator = false
            };
            num.Value = Math.Round((decimal)value, decimals);
            return num;
        }

        /// <summary>
        /// A button that shows a colour and picks another through the colour dialog.
        /// </summary>
        internal static Button NewColourButton(Color value)
        {
            Button btn = new Button { BackColor = value, Text = "..." };
            btn.Click += (s, e) =>
            {
                using (ColorDialog dlg = new ColorDialog { Color = btn.BackColor })
                {
                    if (dlg.ShowDialog(btn.FindForm()) == DialogResult.OK)
                        btn.BackColor = dlg.Color;
                }
            };
            return btn;
        }

        /// <summary>
        /// A button that loads a picture file; the loaded Bitmap is kept in its Tag (null until
        /// one is chosen).
        /// </summary>
        internal static Button NewImageButton()
        {
            Button btn = new Button { Text = "Browse..." };
            btn.Click += (s, e) =>
            {
                using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Images|*.bmp;*.png;*.jpg;*.jpeg;*.gif;*.tif;*.tiff|All files|*.*" })
                {
                    if (dlg.ShowDialog(btn.FindForm()) == DialogResult.OK)
                    {
                        btn.Tag = new Bitmap(dlg.FileName);
                        btn.Text = System.IO.Path.GetFileName(dlg.FileName);
                    }
                }
            };
            return btn;
        }

        internal static ComboBox NewChoice(object[] items, object selected)
        {
            ComboBox cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };
            cmb.Items.AddRange(items);
            cmb.SelectedItem = selected;
            return cmb;
        }

        #endregion
    }

    /// <summary>
    /// Base of the entity edit dialogs. The form shows the first entity's values; on OK each value
    /// the user changed is written to every listed entity, as one undoable step.
    /// </summary>
    public class frmEntityEditDlg<T> : frmDlgBase where T : BaseEntity
    {
        private readonly IEntityOwner _EntityOwner;
        private readonly List<T> _Entities;
        // One entry per control: writes the control's value into an entity if it was changed.
        private readonly List<Action<T>> _Appliers = new List<Action<T>>();

        protected frmEntityEditDlg(string caption, IEntityOwner entityOwner, List<BaseEntity> entities)
        {
            Text = caption;
            _EntityOwner = entityOwner;
            _Entities = entities.OfType<T>().ToList();
        }

        /// <summary>
        /// The entity whose values the controls show.
        /// </summary>
        protected T First
        {
            get { return _Entities[0]; }
        }

        /// <summary>
        /// True when the dialog edits one entity; coordinates are offered only then.
        /// </summary>
        protected bool Single
        {
            get { return _Entities.Count == 1; }
        }

        /// <summary>
        /// Adds a captioned control whose value, read by read(), is applied through apply() to
        /// each entity when it differs from the value the control was built with.
        /// </summary>
        protected TC AddField<TC>(string caption, TC control, Func<TC, object> read, Action<T, TC> apply) where TC : Control
        {
            AddRow(caption, control);
            object loaded = read(control);
            _Appliers.Add(e =>
            {
                if (!Equals(read(control), loaded))
                    apply(e, control);
            });
            return control;
        }

        protected NumericUpDown AddNumber(string caption, double value, Action<T, double> set, int decimals = 3)
        {
            return AddField(caption, NewNumber(value, decimals), c => c.Value, (e, c) => set(e, (double)c.Value));
        }

        /// <summary>
        /// A coordinate editor; the entity gets a new vector, so an undo snapshot never shares it.
        /// </summary>
        protected ucCoordsEdit AddCoords(string caption, T3DVector value, Action<T, T3DVector> set)
        {
            ucCoordsEdit edit = new ucCoordsEdit();
            edit.Coords = value;
            return AddField(caption, edit, c => Tuple.Create(c.X, c.Y, c.Z), (e, c) => set(e, c.Coords));
        }

        protected TextBox AddText(string caption, string value, Action<T, string> set, bool multiline = false)
        {
            TextBox txt = new TextBox { Text = value ?? "", Multiline = multiline };
            if (multiline)
            {
                txt.Height = 60;
                txt.AcceptsReturn = true;
                txt.ScrollBars = ScrollBars.Vertical;
            }
            return AddField(caption, txt, c => c.Text, (e, c) => set(e, c.Text));
        }

        protected CheckBox AddCheck(string caption, bool value, Action<T, bool> set)
        {
            return AddField(caption, new CheckBox { Checked = value, AutoSize = true }, c => c.Checked, (e, c) => set(e, c.Checked));
        }

        protected Button AddColour(string caption, Color value, Action<T, Color> set)
        {
            return AddField(caption, NewColourButton(value), c => c.BackColor, (e, c) => set(e, c.BackColor));
        }

        protected ComboBox AddChoice(string caption, object[] items, object selected, Action<T, object> set)
        {
            return AddField(caption, NewChoice(items, selected), c => c.SelectedItem, (e, c) => set(e, c.SelectedItem));
        }

        protected Button AddImage(string caption, Action<T, Bitmap> set)
        {
            return AddField(caption, NewImageButton(), c => c.Tag, (e, c) => set(e, (Bitmap)c.Tag));
        }

        /// <summary>
        /// What OK does: writes the changed values into every listed entity inside one undo
        /// transaction, and returns true.
        /// </summary>
        internal bool ApplyEdit()
        {
            IUndoManager undo = _EntityOwner.UndoManager;
            undo.BeginTransaction(_Entities.Count == 1 ? strResources.stEditSelected : strResources.stEditSelectedGroup);
            foreach (T entity in _Entities)
            {
                undo.MarkForEditUndo(entity);
                foreach (Action<T> apply in _Appliers)
                    apply(entity);
                entity.Invalidate(UndoOperation.UndoOperationType.Edit);
            }
            undo.CommitTransaction();
            return true;
        }

        /// <summary>
        /// Shows the dialog and applies it on OK; returns whether it did. Disposes the dialog.
        /// </summary>
        protected bool Run(IWin32Window owner)
        {
            using (this)
            {
                if (ShowModal(owner) != DialogResult.OK)
                    return false;
                return ApplyEdit();
            }
        }
    }
}
