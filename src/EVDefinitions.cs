/*
 * Gathers the library's private constants, namely geometric class identifiers, notification
 * message numbers built on one base, and a layer limit. It also provides InitialiseDefaults, which
 * registers a default value for each preference key under the "EVDefinitions" node through
 * AppUtils.UserData.SetDefault. Each key joins PREF_NODE_NAME, a slash and a setting name.
 */
#region TeEVGeometry Record
using Galmevo.WinForms;
using BitMiracle.LibTiff.Classic;
using System.Windows.Forms;
#endregion TeEVGeometry Record

#region TEVClassIDs
using DevExpress.XtraBars;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
#endregion TEVClassIDs
namespace Galmevo.EVLibrary
{
    public static class EVDefinitions
    {
        /// <summary>
        /// Prefix for every preference key in InitialiseDefaults; joined with "/LengthScale" it
        /// gives "EVDefinitions/LengthScale", so changing it moves all keys to a different node.
        /// </summary>
        private static string PREF_NODE_NAME = "EVDefinitions";

        private const string EVVersion = "1.43";
        /// <summary>
        /// Ends in a backslash so a file name can be appended directly, giving for example
        /// Sounds\name.wav.
        /// </summary>
        private const string SOUNDS_FOLDER = @"Sounds\";

        #region TEVClassIDs
        /// <summary>
        /// Geometric object classes
        /// </summary>
        private const int idAbstractPt = 1600;
        /// <summary>
        /// Identifiers are plain ints, so each value must differ from the others for the classes to
        /// be told apart; the group from 8822 to 8828 is consecutive.
        /// </summary>
        private const int idOldCube = 1700;
        private const int idOldPoint = 1602;
        private const int idOldLine = 1604;
        private const int idOldPolyline = 1609;
        private const int idOldPolygon = 1610;
        private const int idOldPolypts = 1608;
        private const int idOldText = 1611;
        private const int id3DVector = 8822;
        private const int id3DTransform = 8823;
        private const int idOrthoViewTransform = 8824;
        private const int idTransMatrix = 8825;
        private const int idRectPrism = 8826;
        private const int idSurveyReading = 8827;
        private const int idPolarVector = 8828;

        //\\ Design geometry classes
        private const int idTPolyObject = 9001;
        private const int idTSingleObject = 9002;
        private const int idTTextObject = 9003;

        private const int idtLayerObj = 9004;
        private const int idCircleObj = 9049;
        private const int idTGradeLineObj = 9079;

        private const int idArrowObj = 9104;

        #endregion

        #region EVNotify messages

        private const int WM_User = 10000;

        /// <summary>
        /// Each message number is WM_User plus 1098 plus a small offset: EV_CMEditExit is 10000 +
        /// 1098 + 2 = 11100 and EV_CMGetInfo is 11102.
        /// </summary>
        private const int EV_CMEditExit = (WM_User + 1098 + 2);
        private const int EV_CMGetInfo = (WM_User + 1098 + 4);


        // EVGetInfo message indexes
        private const int EV_GETINFO_DEFLAYER = 1;

        /// <summary>
        /// Offsets 5 to 12 continue the same scheme, giving 11103 through 11110, so none of them
        /// coincides with the two command numbers above.
        /// </summary>
        private const int EV_NFUnitsChg = (WM_User + 1098 + 5);
        private const int EV_NFOnDrawTool = (WM_User + 1098 + 6);
        private const int EV_NFCloseDTool = (WM_User + 1098 + 7);
        private const int EV_NFOwnerChg = (WM_User + 1098 + 8);
        private const int EV_CMDelayedClose = (WM_User + 1098 + 9);
        private const int EV_NFUndo = (WM_User + 1098 + 10);
        private const int EV_NFAfterOp = (WM_User + 1098 + 11);
        private const int EV_NFAfterPolygonSelect = (WM_User + 1098 + 12);
        #endregion EVNotify messages

        // Misc 
        private const int EV_MAX_LAYERS = 256;


        /// <summary>
        /// Calls SetDefault once per setting; the type of the default differs by key, and strings,
        /// doubles, bools and ints are all used.
        /// </summary>
        public static void InitialiseDefaults()
        {
            // LengthScale's default is the string "1.0", unlike the numeric 1.0 used for
            // DefZDirection and DefTextHeight.
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/LengthScale", "1.0");
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/DefZDirection", 1.0);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/DefTextHeight", 1.0);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/DefTextAllViews", false);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/DefTextFaceName", "Arial");
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/DefTextBoldAttr", false);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/DefTextItalicAttr", false);
            // DefArrowSize defaults to the integer 2, not a double.
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/DefArrowSize", 2);

            // Grade and centre settings come in matched pairs: both are hidden, with location 0.0,
            // spacing 0.5 and length 5.0.
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/GradeLineObjGradeVisible", false);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/GradeLineObjCentreVisible", false);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/GradeLineObjGradeLocation", 0.0);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/GradeLineObjCentreLocation", 0.0);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/GradeLineObjGradeSpacing", 0.5);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/GradeLineObjCentreSpacing", 0.5);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/GradeLineObjGradeLength", 5.0);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/GradeLineObjCentreLength", 5.0);

            // The layer tool's position, its size and three column widths default to empty strings
            // rather than numbers.
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/LayerToolTopX", "");
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/LayerToolTopY", "");
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/LayerToolWidth", "");
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/LayerToolHeight", "");
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/LayerToolCol1Width", "");
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/LayerToolCol2Width", "");
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/LayerToolCol3Width", "");

            // Reversed mouse wheel zoom and gimbal free rotation both default to off.
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/ReverseMouseWheelZoom", false);
            AppUtils.UserData.SetDefault(PREF_NODE_NAME + "/GimbalFreeRotate", false);


        }
    }

    
}
