using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Galmevo.Utils;

namespace Galmevo.WinForms
{
    /// <summary>
    /// How numbers are shown to the user: number formats by kind (user preferences under
    /// "NumberFormats/"), and coordinates, measures and vectors in the user's units.
    /// </summary>
    public static class UIEditControlsMgr
    {
        private const string NEGATIVE_SUFFIX = "_NEG";

        private static readonly Dictionary<string, string> _DefaultFormats = new Dictionary<string, string>
        {
            { "COORDS", "F3" },
            { "DISTANCE", "F3" },
            { "TUNNEL_DIMENSION", "F3" },
            { "BEARING", "F2" },
            { "DIP_ANGLE", "F2" },
        };

        /// <summary>
        /// The .NET number format the user has chosen for a kind of number ("COORDS", "BEARING",
        /// "DIP_ANGLE"...); "F3" for a kind with no default.
        /// </summary>
        public static string UINumberFormat(string kind)
        {
            _DefaultFormats.TryGetValue(kind, out string format);
            return AppUtils.UserData.asString("NumberFormats/" + kind, format ?? "F3");
        }

        /// <summary>
        /// "x; y; z" (with the culture's list separator) in the user's distance units, each in
        /// numberFormat, or in the COORDS format when it is null.
        /// </summary>
        public static string ShowCoords(string numberFormat, double x, double y, double z)
        {
            string format = numberFormat ?? UINumberFormat("COORDS");
            string separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ";
            return UnitsMgr.Convert(x, UnitType.Distance).ToString(format)
                + separator + UnitsMgr.Convert(y, UnitType.Distance).ToString(format)
                + separator + UnitsMgr.Convert(z, UnitType.Distance).ToString(format);
        }

        /// <summary>
        /// A distance in the user's units. A caption holding "{0}" is a format taking the number
        /// and the unit; any other caption is put in front as a label.
        /// </summary>
        public static string ShowMeasure(string caption, double value)
        {
            return FormatMeasure(caption, value, UINumberFormat("DISTANCE"));
        }

        /// <summary>
        /// A vector given by its length, bearing and dip (radians): "caption length unit  bearing / dip".
        /// </summary>
        public static string ShowVector(string caption, double length, double bearing, double dip)
        {
            return caption + ShowMeasure("{0} {1}", length)
                + "  " + UnitsMgr.Convert(UnitsMgr.BearingAngleRange(bearing), UnitType.Bearing).ToString(UINumberFormat("BEARING")) + UnitsMgr.UnitStr(UnitType.Bearing)
                + " / " + UnitsMgr.Convert(dip, UnitType.Angle).ToString(UINumberFormat("DIP_ANGLE")) + UnitsMgr.UnitStr(UnitType.Angle);
        }

        /// <summary>
        /// Sets up the number editors of a form: every NumericUpDown whose Tag (or whose parent's
        /// Tag) names a kind of number ("TUNNEL_DIMENSION") gets that kind's decimals, and takes
        /// negative values only when the kind ends in "_NEG".
        /// </summary>
        public static void SetUIEditors(Form form)
        {
            SetUIEditors(form, null);
        }

        private static void SetUIEditors(Control control, string kind)
        {
            kind = control.Tag as string ?? kind;
            if (kind != null && control is NumericUpDown editor)
            {
                bool negative = kind.EndsWith(NEGATIVE_SUFFIX);
                editor.DecimalPlaces = Decimals(UINumberFormat(negative ? kind.Substring(0, kind.Length - NEGATIVE_SUFFIX.Length) : kind));
                editor.Minimum = negative ? -editor.Maximum : 0;
            }
            foreach (Control child in control.Controls)
                SetUIEditors(child, kind);
        }

        private static string FormatMeasure(string caption, double value, string format)
        {
            string number = UnitsMgr.Convert(value, UnitType.Distance).ToString(format);
            string unit = UnitsMgr.UnitStr(UnitType.Distance);
            if (caption.Contains("{0}"))
                return string.Format(caption, number, unit);
            return caption + ": " + number + " " + unit;
        }

        // Decimals of a standard ("F3", "N2") or custom ("0.000") number format.
        private static int Decimals(string format)
        {
            if (format.Length > 1 && char.IsLetter(format[0]) && int.TryParse(format.Substring(1), out int digits))
                return digits;
            int point = format.IndexOf('.');
            return point < 0 ? 0 : format.Length - point - 1;
        }
    }
}
