using System;
using System.Globalization;
using Galmevo.Utils.UndoManager;
using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// Grade and centre line settings of a 3D view. The grade line is a horizontal screen line,
    /// GradeLocation above the view centre; the centre line is a vertical screen line,
    /// CentreLocation right of the view centre. Each is Length long, centred on the view, with
    /// ticks every Spacing. Lengths are in world units. The settings are kept in the user
    /// preferences under EVDefinitions/GradeLineObj*, whose defaults EVDefinitions registers.
    /// </summary>
    public class EVGradeLineObject : ICloneable
    {
        private const string PREF_NODE_NAME = "EVDefinitions/GradeLineObj";

        public bool GradeVisible { get; set; }
        public double GradeLength { get; set; }
        public double GradeLocation { get; set; }
        public double GradeSpacing { get; set; }
        public bool CentreVisible { get; set; }
        public double CentreLength { get; set; }
        public double CentreLocation { get; set; }
        public double CentreSpacing { get; set; }

        /// <summary>
        /// Starts from the saved preferences.
        /// </summary>
        public EVGradeLineObject()
        {
            GradeVisible = AppUtils.UserData.asBool(PREF_NODE_NAME + "GradeVisible", false);
            GradeLength = AppUtils.UserData.asDouble(PREF_NODE_NAME + "GradeLength", 5.0);
            GradeLocation = AppUtils.UserData.asDouble(PREF_NODE_NAME + "GradeLocation", 0.0);
            GradeSpacing = AppUtils.UserData.asDouble(PREF_NODE_NAME + "GradeSpacing", 0.5);
            CentreVisible = AppUtils.UserData.asBool(PREF_NODE_NAME + "CentreVisible", false);
            CentreLength = AppUtils.UserData.asDouble(PREF_NODE_NAME + "CentreLength", 5.0);
            CentreLocation = AppUtils.UserData.asDouble(PREF_NODE_NAME + "CentreLocation", 0.0);
            CentreSpacing = AppUtils.UserData.asDouble(PREF_NODE_NAME + "CentreSpacing", 0.5);
        }

        /// <summary>
        /// Saves the settings as the user's preferences (numbers as invariant text, as the
        /// preference store keeps them).
        /// </summary>
        public void ToPreferences()
        {
            AppUtils.UserData.SetValue(PREF_NODE_NAME + "GradeVisible", GradeVisible);
            AppUtils.UserData.SetValue(PREF_NODE_NAME + "GradeLength", GradeLength.ToString("R", CultureInfo.InvariantCulture));
            AppUtils.UserData.SetValue(PREF_NODE_NAME + "GradeLocation", GradeLocation.ToString("R", CultureInfo.InvariantCulture));
            AppUtils.UserData.SetValue(PREF_NODE_NAME + "GradeSpacing", GradeSpacing.ToString("R", CultureInfo.InvariantCulture));
            AppUtils.UserData.SetValue(PREF_NODE_NAME + "CentreVisible", CentreVisible);
            AppUtils.UserData.SetValue(PREF_NODE_NAME + "CentreLength", CentreLength.ToString("R", CultureInfo.InvariantCulture));
            AppUtils.UserData.SetValue(PREF_NODE_NAME + "CentreLocation", CentreLocation.ToString("R", CultureInfo.InvariantCulture));
            AppUtils.UserData.SetValue(PREF_NODE_NAME + "CentreSpacing", CentreSpacing.ToString("R", CultureInfo.InvariantCulture));
        }

        public void AssignData(object anObj, AssignDataType assignType)
        {
            EVGradeLineObject from = anObj as EVGradeLineObject;
            if (from == null)
                throw new ArgumentException("Attempted AssignData from non EVGradeLineObject object");
            GradeVisible = from.GradeVisible;
            GradeLength = from.GradeLength;
            GradeLocation = from.GradeLocation;
            GradeSpacing = from.GradeSpacing;
            CentreVisible = from.CentreVisible;
            CentreLength = from.CentreLength;
            CentreLocation = from.CentreLocation;
            CentreSpacing = from.CentreSpacing;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
