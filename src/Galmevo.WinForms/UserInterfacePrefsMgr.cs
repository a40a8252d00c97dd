using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

namespace Galmevo.WinForms
{
    /// <summary>
    /// What of a form's window RememberForm keeps: its place only, or its place and size.
    /// </summary>
    public enum UIPrefsFormResize
    {
        Never,
        Size
    }

    /// <summary>
    /// Keeps a form's place, size and chosen control properties in AppUtils.UserData under
    /// "Forms/&lt;form type&gt;/", so they carry over to the next time the form is shown.
    /// RememberForm and RememberProperty put the stored values back; Save stores the current ones.
    /// </summary>
    public class UserInterfacePrefsMgr
    {
        private readonly Form _Form;
        private readonly List<KeyValuePair<Control, string>> _Properties = new List<KeyValuePair<Control, string>>();
        private UIPrefsFormResize _Resize;
        private bool _RememberForm;

        public UserInterfacePrefsMgr(Form form)
        {
            _Form = form;
        }

        private string Key(string name)
        {
            return "Forms/" + _Form.GetType().Name + "/" + name;
        }

        public void RememberForm(UIPrefsFormResize resize)
        {
            _RememberForm = true;
            _Resize = resize;
            UserDataStore data = AppUtils.UserData;
            if (data.asString(Key("Left"), null) == null)
                return;
            _Form.StartPosition = FormStartPosition.Manual;
            _Form.Location = new Point(data.asInteger(Key("Left")), data.asInteger(Key("Top")));
            if (resize == UIPrefsFormResize.Size)
                _Form.Size = new Size(data.asInteger(Key("Width")), data.asInteger(Key("Height")));
        }

        /// <summary>
        /// Puts back the stored value of the control's property, and stores it again on Save.
        /// </summary>
        public void RememberProperty(Control control, string property)
        {
            _Properties.Add(new KeyValuePair<Control, string>(control, property));
            string stored = AppUtils.UserData.asString(PropertyKey(control, property), null);
            if (stored == null)
                return;
            PropertyInfo info = control.GetType().GetProperty(property);
            // a property typed object keeps the type of the value it holds
            Type type = info.PropertyType == typeof(object) && info.GetValue(control) != null ? info.GetValue(control).GetType() : info.PropertyType;
            info.SetValue(control, Convert.ChangeType(stored, type, CultureInfo.InvariantCulture));
        }

        public void Save()
        {
            UserDataStore data = AppUtils.UserData;
            if (_RememberForm)
            {
                // a minimised or maximised form is stored at its normal place and size
                Rectangle bounds = _Form.WindowState == FormWindowState.Normal ? _Form.Bounds : _Form.RestoreBounds;
                data.SetValue(Key("Left"), bounds.Left);
                data.SetValue(Key("Top"), bounds.Top);
                if (_Resize == UIPrefsFormResize.Size)
                {
                    data.SetValue(Key("Width"), bounds.Width);
                    data.SetValue(Key("Height"), bounds.Height);
                }
            }
            foreach (KeyValuePair<Control, string> pair in _Properties)
            {
                object value = pair.Key.GetType().GetProperty(pair.Value).GetValue(pair.Key);
                data.SetValue(PropertyKey(pair.Key, pair.Value), Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        private string PropertyKey(Control control, string property)
        {
            return Key(control.Name + "." + property);
        }
    }
}
