// Stand-in for DevExpress.XtraEditors, .XtraEditors.Controls and .XtraEditors.Repository
// (DevExpress WinForms), written from the library's callers on plain System.Windows.Forms controls.
// Not DevExpress code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    public class XtraForm : Form
    {
    }

    public class XtraUserControl : UserControl
    {
    }

    public static class XtraMessageBox
    {
        public static DialogResult Show(string text)
        {
            return MessageBox.Show(text);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }

    public class SimpleButton : Button
    {
    }

    public class LabelControl : Label
    {
        public LabelControl()
        {
            AutoSize = true;
        }
    }

    public class GroupControl : GroupBox, ISupportInitialize
    {
        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }

    /// <summary>
    /// A check box whose EditValue is true, false or null (null shows as indeterminate).
    /// </summary>
    public class CheckEdit : CheckBox
    {
        private RepositoryItemCheckEdit _Properties;
        private bool _Silent;

        public CheckEdit() : this(new RepositoryItemCheckEdit())
        {
        }

        internal CheckEdit(RepositoryItemCheckEdit properties)
        {
            _Properties = properties;
            _Properties.OwnerEdit = this;
        }

        public RepositoryItemCheckEdit Properties
        {
            get { return _Properties; }
        }

        public new bool Checked
        {
            get { return CheckState == CheckState.Checked; }
            set { CheckState = value ? CheckState.Checked : CheckState.Unchecked; }
        }

        public object EditValue
        {
            get
            {
                if (CheckState == CheckState.Indeterminate)
                    return null;
                return CheckState == CheckState.Checked;
            }
            set
            {
                if (value == null || value == DBNull.Value)
                    CheckState = CheckState.Indeterminate;
                else
                    Checked = Convert.ToBoolean(value);
            }
        }

        /// <summary>
        /// Loads a value without raising the repository item's events (an in-place editor
        /// taking the cell's value).
        /// </summary>
        internal void LoadValue(object value)
        {
            _Silent = true;
            try
            {
                EditValue = value;
            }
            finally
            {
                _Silent = false;
            }
        }

        protected override void OnCheckedChanged(EventArgs e)
        {
            base.OnCheckedChanged(e);
            if (!_Silent)
                _Properties.RaiseCheckedChanged(this, e);
        }

        protected override void OnCheckStateChanged(EventArgs e)
        {
            base.OnCheckStateChanged(e);
            if (!_Silent)
                _Properties.RaiseCheckStateChanged(this, e);
        }
    }

    /// <summary>
    /// A numeric editor without fixed limits; EditValue takes any number.
    /// </summary>
    public class SpinEdit : NumericUpDown
    {
        private RepositoryItemSpinEdit _Properties = new RepositoryItemSpinEdit();

        public SpinEdit()
        {
            Minimum = -1000000000m;
            Maximum = 1000000000m;
            DecimalPlaces = 3;
        }

        public RepositoryItemSpinEdit Properties
        {
            get { return _Properties; }
        }

        public object EditValue
        {
            get { return Value; }
            // Numbers outside ±1,000,000,000 are clamped to that range here. The DevExpress
            // SpinEdit, with MinValue and MaxValue left at 0, applies no limits.
            set { Value = Math.Max(Minimum, Math.Min(Maximum, Convert.ToDecimal(value ?? 0m))); }
        }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    /// <summary>
    /// How a check editor shows a null value.
    /// </summary>
    public enum StyleIndeterminate
    {
        Grayed,
        Unchecked
    }

    public class EditorButton
    {
    }

    public class EditorButtonCollection : List<EditorButton>
    {
    }
}

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>
    /// The settings and events of an editor, shared by the controls (or tree cells) that use it.
    /// </summary>
    public class RepositoryItem : Component, ISupportInitialize
    {
        public string Name { get; set; }

        public event EventHandler DoubleClick;

        internal void RaiseDoubleClick(object sender, EventArgs e)
        {
            DoubleClick?.Invoke(sender, e);
        }

        internal bool HasDoubleClick
        {
            get { return DoubleClick != null; }
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }

    public class RepositoryItemCheckEdit : RepositoryItem
    {
        private string _Caption = "";

        internal CheckEdit OwnerEdit;

        public event EventHandler CheckedChanged;
        public event EventHandler CheckStateChanged;

        /// <summary>
        /// With AllowGrayed a click in a tree cell goes checked, grayed (null), unchecked.
        /// </summary>
        public bool AllowGrayed { get; set; }

        /// <summary>
        /// NullStyle and AllowGrayed are only stored. The CheckEdit here shows a null EditValue as
        /// indeterminate whatever NullStyle says, and its own clicks never reach the grayed state.
        /// DevExpress applies both settings to the editor.
        /// </summary>
        public StyleIndeterminate NullStyle { get; set; } = StyleIndeterminate.Grayed;

        public string Caption
        {
            get { return _Caption; }
            set
            {
                _Caption = value;
                if (OwnerEdit != null)
                    OwnerEdit.Text = value;
            }
        }

        internal void RaiseCheckedChanged(object sender, EventArgs e)
        {
            CheckedChanged?.Invoke(sender, e);
        }

        internal void RaiseCheckStateChanged(object sender, EventArgs e)
        {
            CheckStateChanged?.Invoke(sender, e);
        }
    }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        /// <summary>
        /// True lets an emptied cell store null instead of "".
        /// </summary>
        public DefaultBoolean AllowNullInput { get; set; } = DefaultBoolean.Default;
    }

    public class RepositoryItemSpinEdit : RepositoryItem
    {
        /// <summary>
        /// The collection starts empty and the SpinEdit here draws none of its buttons. The
        /// DevExpress spin editor starts with its spin button in this collection and draws the
        /// buttons it holds.
        /// </summary>
        private EditorButtonCollection _Buttons = new EditorButtonCollection();

        public EditorButtonCollection Buttons
        {
            get { return _Buttons; }
        }
    }
}
