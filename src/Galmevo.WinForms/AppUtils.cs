using System;
using System.IO;
using System.Windows.Forms;
using Galmevo.Utils.IO;

namespace Galmevo.WinForms
{
    /// <summary>
    /// What the library needs from its host program: the user's settings, the main window, the
    /// help file and the session log.
    /// </summary>
    public static class AppUtils
    {
        private static Form _MainForm;

        /// <summary>
        /// The user's settings. By default they are kept in UserData.xml under the user's
        /// application data folder; a host may put another store in its place.
        /// </summary>
        public static UserDataStore UserData { get; set; } = new UserDataStore(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galmevo", "EVLibrary", "UserData.xml"));

        /// <summary>
        /// The program's main window, used as the owner of dialogs. Until the host sets it, the
        /// first open form stands for it.
        /// </summary>
        public static Form MainForm
        {
            get { return _MainForm ?? (Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null); }
            set { _MainForm = value; }
        }

        /// <summary>
        /// The help file of the program; null when it has none.
        /// </summary>
        public static HelpProvider Help_Provider { get; set; }

        /// <summary>
        /// Free rotation about every axis instead of rotation constrained about Z (preference
        /// EVDefinitions/GimbalFreeRotate).
        /// </summary>
        public static bool Full3DRotate
        {
            get { return UserData.asBool("EVDefinitions/GimbalFreeRotate", false); }
        }

        /// <summary>
        /// Swaps the zoom direction of the mouse wheel (preference EVDefinitions/ReverseMouseWheelZoom).
        /// </summary>
        public static bool ReverseMouseWheelZoom
        {
            get { return UserData.asBool("EVDefinitions/ReverseMouseWheelZoom", false); }
        }

        /// <summary>
        /// Records a user action in the session log (LogFile.FileName).
        /// </summary>
        public static void LogSession(string message)
        {
            LogFile.Add(LogLevel.INFO, message);
        }

        public static void LogDebug(string message)
        {
            LogFile.Add(LogLevel.DEBUG, message);
        }

        public static void LogError(string message)
        {
            LogFile.Add(LogLevel.ERROR, message);
        }

        public static void LogError(string message, Exception exc)
        {
            LogFile.Add(LogLevel.ERROR, message + ": " + exc);
        }
    }
}
