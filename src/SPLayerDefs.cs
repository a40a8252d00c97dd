/*
 * Defines fixed integer IDs for layer groups, for layers and for group display order, and builds
 * the layer set for each product tier by calling an ILayerManager. Group and layer numbers are
 * separate spaces: every EnsureLayerExists call names both a group ID and a layer ID, so a layer
 * constant may share a value with a group constant. EnsureSPPremLayersPresent begins by calling
 * EnsureSPStandardLayersPresent, EnsureSPProLayersPresent hands off to the premium method, and
 * EnsureSPILayersPresent starts from the standard set and adds its own layers. The group a layer
 * ends up in is decided by the call that creates it, not by the block its constant is declared in.
 * EnsureQuarantineLayerExists stands apart and is not called by any of the tier methods.
 */
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Galmevo.EVLibrary
{
    using static BaseLayer;

    /// <summary>
    /// Contains all internal layer numbers/IDs and group numbers/IDs
    /// </summary>
    public class SPLayerDefs
    {
        /// <summary>
        /// LEGACY_GROUP (100) and IMPORT_GROUP (101) sit well above the built-in group IDs 1 to 9,
        /// so they cannot collide with them; none of the Ensure methods in this class create these
        /// groups or CUSTOM_GROUP.
        /// </summary>
        public const int LEGACY_GROUP = 100;
        public const int IMPORT_GROUP = 101;
        /// <summary>
        /// CUSTOM_GROUP and CUSTOM_LAYER are both 0, below every built-in group ID (1 to 9) and
        /// every built-in layer ID (1 and up).
        /// </summary>
        public const int CUSTOM_GROUP = 0;
        public const int CUSTOM_LAYER = 0;

        /// <summary>
        /// The survey group's display position comes from SURVEY_GROUP_ORDER (30), not from this
        /// ID; group IDs and order values are passed to EnsureGroupExists as separate arguments.
        /// </summary>
        public const int SURVEY_GROUP = 1;

        /// <summary>
        /// SURVEY_LAYER and SURVEY_GROUP are both 1, which works because a layer is always
        /// addressed together with its group. Across the class every layer constant has a distinct
        /// value (0 to 89 with gaps, then 1001 to 1009), so a new layer needs a number not already
        /// used here.
        /// </summary>
        public const int SURVEY_LAYER = 1;
        public const int TEXT_LAYER = 7;
        public const int STATIONS_LAYER = 15;
        public const int PRE_CREST_LAYER = 16;
        public const int DRILL_FLOOR_LAYER = 17;
        public const int PRE_TOE_LAYER = 18;
        public const int GRADE_PEG_LAYER = 19;
        public const int POLYLINES_LAYER = 20;
        public const int POINTS_FACE_LAYER = 21;
        public const int SECTION_LAYER = 38;
        public const int BML_LAYER = 40;
        public const int IMAGE_LAYER = 42; // images created from layers
        /// <summary>
        /// QUARANTINE_LAYER (62) is created only by EnsureQuarantineLayerExists, in the survey
        /// group, and is hidden there.
        /// </summary>
        public const int QUARANTINE_LAYER = 62;
        public const int CONVERTED_LAYER = 71; 
        public const int REFERENCE_POINT_LAYER = 72;

        public const int HOLES_GROUP = 2;

        /// <summary>
        /// COLLAR_LAYER is created by both the standard and the initiator sets, with identical
        /// arguments, including true as the last bool.
        /// </summary>
        public const int COLLAR_LAYER = 2;
        public const int HOLE_TRACK_LAYER = 3;
        public const int HOLE_DATA_LAYER = 4;
        public const int BORETRACK_LAYER = 24;
        public const int HOLEGRADE_LAYER = 25;

        public const int LAYOUT_GROUP = 3;

        /// <summary>
        /// Layout constants are not in numeric order. BENCH_LAYER (6) is declared here but the
        /// premium method creates it in SURVEY_GROUP, not LAYOUT_GROUP.
        /// </summary>
        public const int BASELINE_LAYER = 12;
        public const int ROW_LAYER = 14;
        public const int LIMIT_LAYER = 11;
        public const int BENCH_LAYER = 6;
        public const int BOUNDS_LAYER = 5; // blast area
        /// <summary>
        /// TOE_BOUNDS_LAYER (89) is the highest layer number below the 1001 range; only the premium
        /// set creates it, in the layout group, with the same fuchsia colour as BOUNDS_LAYER.
        /// </summary>
        public const int TOE_BOUNDS_LAYER = 89;
        public const int LINE2M_LAYER = 39;

        public const int SURFACES_GROUP = 4;
        /// <summary>
        /// Bench and floor surface IDs are not consecutive (22 and 66 to 68; 37 and 63 to 65); the
        /// premium method creates SURFACE_BENCH_LAYER, SURFACE_FACE_LAYER and the four floor layers
        /// in SURFACES_GROUP.
        /// </summary>
        public const int SURFACE_BENCH_LAYER = 22; // based on bench surveys
        public const int SURFACE_BENCHB_LAYER = 66;
        public const int SURFACE_BENCHC_LAYER = 67;
        public const int SURFACE_BENCHD_LAYER = 68;
        public const int SURFACE_FACE_LAYER = 23; // based on face surveys
        public const int SURFACE_FLOOR_LAYER = 37; // based on drillfloor surveys
        public const int SURFACE_FLOORB_LAYER = 63; // based on drillfloor surveys
        public const int SURFACE_FLOORC_LAYER = 64; // based on drillfloor surveys
        public const int SURFACE_FLOORD_LAYER = 65; // based on drillfloor surveys
        public const int SURFACE_GRADE_POINT = 69;
        /// <summary>
        /// Derived from the survey layer it pairs with: 1001 + 2 = 1003 for the design toe surface
        /// and 1002 + 2 = 1004 for the dipped toe surface, placing them just below
        /// SURFACE_ASDRILLED_TOE at 1005. Changing DESIGN_TOE_SURVEY or DIPPED_TOE_SURVEY moves
        /// these too; for example a design survey value of 1003 would give 1005 and collide with
        /// the as-drilled surface.
        /// </summary>
        public const int SURFACE_DESIGN_TOE = DESIGN_TOE_SURVEY + 2;
        public const int SURFACE_DIPPED_TOE = DIPPED_TOE_SURVEY + 2;
        /// <summary>
        /// 1005 to 1009 continue straight on from the two derived values. SURFACE_EXCLUSION_SURFACE
        /// and SURFACE_EXCLUSION_POLYGON are declared in this surfaces block, but the premium
        /// method creates both in LAYOUT_GROUP.
        /// </summary>
        public const int SURFACE_ASDRILLED_TOE = 1005;
        public const int SURFACE_PHOTOGRAMMETRY = 1006;
        public const int SURFACE_TOPOGRAPHY = 1007;
        public const int SURFACE_EXCLUSION_SURFACE = 1008;
        public const int SURFACE_EXCLUSION_POLYGON = 1009;

        public const int STRATA_GROUP = 8;

        /// <summary>
        /// Strata A to L use 50 to 61, and M to X resume at 73 to 84, skipping 62 to 72, which are
        /// taken by quarantine, floor B to D, bench B to D, grade point, clearance zone, converted
        /// and reference point.
        /// </summary>
        public const int SURFACE_STRATA_A_LAYER = 50;
        public const int SURFACE_STRATA_B_LAYER = 51;
        public const int SURFACE_STRATA_C_LAYER = 52;
        public const int SURFACE_STRATA_D_LAYER = 53;
        public const int SURFACE_STRATA_E_LAYER = 54;
        public const int SURFACE_STRATA_F_LAYER = 55;
        public const int SURFACE_STRATA_G_LAYER = 56;
        public const int SURFACE_STRATA_H_LAYER = 57;
        public const int SURFACE_STRATA_I_LAYER = 58;
        public const int SURFACE_STRATA_J_LAYER = 59;
        public const int SURFACE_STRATA_K_LAYER = 60;
        public const int SURFACE_STRATA_L_LAYER = 61;
        /// <summary>
        /// Strata M to X (73 to 84) are created only when extraStrata2 is true in
        /// EnsureSPPremLayersPresent.
        /// </summary>
        public const int SURFACE_STRATA_M_LAYER = 73;
        public const int SURFACE_STRATA_N_LAYER = 74;
        public const int SURFACE_STRATA_O_LAYER = 75;
        public const int SURFACE_STRATA_P_LAYER = 76;
        public const int SURFACE_STRATA_Q_LAYER = 77;
        public const int SURFACE_STRATA_R_LAYER = 78;
        public const int SURFACE_STRATA_S_LAYER = 79;
        public const int SURFACE_STRATA_T_LAYER = 80;
        public const int SURFACE_STRATA_U_LAYER = 81;
        public const int SURFACE_STRATA_V_LAYER = 82;
        public const int SURFACE_STRATA_W_LAYER = 83;
        public const int SURFACE_STRATA_X_LAYER = 84;


        public const int INIT_GROUP = 5;

        /// <summary>
        /// INIT_SYSLAYER and LEADIN_LAYER come with the standard set; EBS_LAYER and MAT_LAYER are
        /// added to INIT_GROUP by the premium and initiator sets.
        /// </summary>
        public const int INIT_SYSLAYER = 8;
        public const int EBS_LAYER = 9;
        public const int LEADIN_LAYER = 13;
        public const int MAT_LAYER = 10;

        public const int CALCULATIONS_GROUP = 6;

        public const int VOL_CALC_LAYER = 27;
        public const int VIB_BOUNDS_LAYER = 28;
        public const int MONITOR_PT_LAYER = 29;
        /// <summary>
        /// ENCODER_PATH_LAYER is declared among the calculation layers but the standard set creates
        /// it in INIT_GROUP. Likewise IMAGE_OVERLAY_LAYER lands in LAYOUT_GROUP, and the
        /// first-length and charge-toe surfaces land in SURFACES_GROUP.
        /// </summary>
        public const int ENCODER_PATH_LAYER = 85;
        public const int SURFACE_FIRSTLENGTH_LAYER = 86;
        public const int SURFACE_CHARGETOE_LAYER = 87;
        public const int IMAGE_OVERLAY_LAYER = 88;

        public const int PATHS_GROUP = 7;

        public const int DIP_PATH_LAYER = 26;
        public const int LOAD_PATH_LAYER = 36;
        /// <summary>
        /// CLEARANCE_ZONE_LAYER is declared with the path layers, but the standard set creates it
        /// in LAYOUT_GROUP.
        /// </summary>
        public const int CLEARANCE_ZONE_LAYER = 70;

        /// <summary>
        /// TUN_HARNESS_LAYER is created in INIT_GROUP, dashed red, by both the premium and
        /// initiator sets with the same arguments.
        /// </summary>
        public const int TUN_HARNESS_LAYER = 32;

        public const int FIRED_BLASTS_GROUP = 9;

        /// <summary>
        /// Order values are separate from group IDs and spaced in tens. FIRED_BLASTS_GROUP_ORDER
        /// (85) falls after STRATA_GROUP_ORDER (80), even though it is declared first.
        /// </summary>
        public const int HOLES_GROUP_ORDER = 10;
        public const int LAYOUT_GROUP_ORDER = 20;
        public const int SURVEY_GROUP_ORDER = 30;
        public const int INIT_GROUP_ORDER = 40;
        public const int CALCULATIONS_GROUP_ORDER = 50;
        public const int SURFACES_GROUP_ORDER = 60;
        public const int PATHS_GROUP_ORDER = 70;
        public const int FIRED_BLASTS_GROUP_ORDER = 85;
        public const int STRATA_GROUP_ORDER = 80;

        /// <summary>
        /// CUSTOM, IMPORT and LEGACY orders (700, 800, 900) sit far above every built-in order (10
        /// to 85), so those groups always rank past all the built-in ones.
        /// </summary>
        public const int CUSTOM_GROUP_ORDER = 700;
        public const int IMPORT_GROUP_ORDER = 800;
        public const int LEGACY_GROUP_ORDER = 900;

        /// <summary>
        /// Referenced above by SURFACE_DESIGN_TOE and SURFACE_DIPPED_TOE. C# constants in a class
        /// can be used before their declaration, so moving these lines changes nothing, but
        /// changing their values shifts 1003 and 1004.
        /// </summary>
        public const int DESIGN_TOE_SURVEY = 1001;
        public const int DIPPED_TOE_SURVEY = 1002;
        
        /// <summary>
        /// Convivence method to ensure consistent set of standard layers present
        /// </summary>
        /// <param name="manager"></param>
        public static void EnsureSPStandardLayersPresent(ILayerManager manager)
        {
            // Holes
            manager.EnsureGroupExists(HOLES_GROUP, Galmevo.EVLibrary.Properties.strResources.stHoleGroupName, HOLES_GROUP_ORDER);
            // Each group in the standard set is ensured just before its layers. The premium and
            // initiator methods add layers to these groups, relying on this method having run
            // first.
            manager.EnsureLayerExists(HOLES_GROUP, COLLAR_LAYER, Galmevo.EVLibrary.Properties.strResources.stCollarLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false, true);

            // Init Group
            manager.EnsureGroupExists(INIT_GROUP, Galmevo.EVLibrary.Properties.strResources.stInitGroupName, INIT_GROUP_ORDER);
            // The three init layers differ only in ID, name and colour. The encoder path colour
            // uses Color.FromArgb with three components, which gives mid grey at full alpha.
            manager.EnsureLayerExists(INIT_GROUP, INIT_SYSLAYER, Galmevo.EVLibrary.Properties.strResources.stInitLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(INIT_GROUP, LEADIN_LAYER, Galmevo.EVLibrary.Properties.strResources.stLeadinsLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(INIT_GROUP, ENCODER_PATH_LAYER, Galmevo.EVLibrary.Properties.strResources.stEncoderPathLayerName, Color.FromArgb(128, 128, 128), LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);

            // Layout Group
            manager.EnsureGroupExists(LAYOUT_GROUP, Galmevo.EVLibrary.Properties.strResources.stLayoutGroupName, LAYOUT_GROUP_ORDER);
            // Bounds, clearance zone and reference point are the only layout layers in the
            // standard set; the premium set adds the rest.
            manager.EnsureLayerExists(LAYOUT_GROUP, BOUNDS_LAYER, Galmevo.EVLibrary.Properties.strResources.stBoundsLayerName, Color.Fuchsia, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // blast area
            // Clearance zone is the only dashed layer in the standard set.
            manager.EnsureLayerExists(LAYOUT_GROUP, CLEARANCE_ZONE_LAYER, Galmevo.EVLibrary.Properties.strResources.stClearanceZoneLayerName, Color.Red, LayerLineStyle.Dashed, LayerPointStyle.Cross, LayerBrushStyle.None, false);

            manager.EnsureLayerExists(LAYOUT_GROUP, REFERENCE_POINT_LAYER, Galmevo.EVLibrary.Properties.strResources.stReferencePointLayerName, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);

            // Survey
            manager.EnsureGroupExists(SURVEY_GROUP, Galmevo.EVLibrary.Properties.strResources.stSurveyGroupName, SURVEY_GROUP_ORDER);
            // SURVEY_GROUP is ensured here, so the premium method can add its survey layers and
            // EnsureQuarantineLayerExists can add its layer without ensuring the group again.
            manager.EnsureLayerExists(SURVEY_GROUP, SURVEY_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurveyLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(SURVEY_GROUP, TEXT_LAYER, Galmevo.EVLibrary.Properties.strResources.stTextLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
        }

        /// <summary>
        /// Convivence method to ensure consistent set of premium layers present
        /// </summary>
        /// <param name="manager"></param>
        public static void EnsureSPPremLayersPresent(ILayerManager manager, bool extraStrata, bool extraStrata2)
        {
            // Runs the whole standard set first. The INIT_GROUP, LAYOUT_GROUP and SURVEY_GROUP
            // layers added further down depend on that call, since this method never calls
            // EnsureGroupExists for those groups.
            EnsureSPStandardLayersPresent(manager);

            // calculations
            manager.EnsureGroupExists(CALCULATIONS_GROUP, Galmevo.EVLibrary.Properties.strResources.stCalculationGroupName, CALCULATIONS_GROUP_ORDER);
            // The premium calculations group gets volume, vibration bounds and monitor layers; the
            // initiator set creates the same group without VOL_CALC_LAYER.
            manager.EnsureLayerExists(CALCULATIONS_GROUP, VOL_CALC_LAYER, Galmevo.EVLibrary.Properties.strResources.stVolCalcLayerName, Color.Red, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // volume calcs
            manager.EnsureLayerExists(CALCULATIONS_GROUP, VIB_BOUNDS_LAYER, Galmevo.EVLibrary.Properties.strResources.stVibBoundsLayerName, Color.Red, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // vibzone calcs
            manager.EnsureLayerExists(CALCULATIONS_GROUP, MONITOR_PT_LAYER, Galmevo.EVLibrary.Properties.strResources.stMonitorsLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // monitors

            // These init layers go into the group the standard set already ensured, next to the
            // init, lead-in and encoder path layers.
            manager.EnsureLayerExists(INIT_GROUP, EBS_LAYER, Galmevo.EVLibrary.Properties.strResources.stEBSLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            // MAT_LAYER is the only layer given an extra argument,
            // SPInvalidationSet.INVLD_MATBOUNDS, after an explicit false. The initiator set passes
            // the same arguments, so both tiers define the mat layer the same way.
            manager.EnsureLayerExists(INIT_GROUP, MAT_LAYER, Galmevo.EVLibrary.Properties.strResources.stMatLayerName, Color.Navy, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false, false, SPInvalidationSet.INVLD_MATBOUNDS);
            manager.EnsureLayerExists(INIT_GROUP, TUN_HARNESS_LAYER, Galmevo.EVLibrary.Properties.strResources.stHarnessLayerName, Color.Red, LayerLineStyle.Dashed, LayerPointStyle.Cross, LayerBrushStyle.None, false, false);

            // Baseline and row pass true as the last bool, like collar, grade pegs and the toe
            // survey layers.
            manager.EnsureLayerExists(LAYOUT_GROUP, BASELINE_LAYER, Galmevo.EVLibrary.Properties.strResources.stBaseLineLayerName, Color.Red, LayerLineStyle.Dashed, LayerPointStyle.Cross, LayerBrushStyle.None, false, true);
            manager.EnsureLayerExists(LAYOUT_GROUP, ROW_LAYER, Galmevo.EVLibrary.Properties.strResources.stRowLayerName, Color.DeepSkyBlue, LayerLineStyle.Dashed, LayerPointStyle.Cross, LayerBrushStyle.None, false, true);
            manager.EnsureLayerExists(LAYOUT_GROUP, LIMIT_LAYER, Galmevo.EVLibrary.Properties.strResources.stLimitsLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // exclusion zone 

            manager.EnsureLayerExists(LAYOUT_GROUP, LINE2M_LAYER, Galmevo.EVLibrary.Properties.strResources.stLine2mLayerName, Color.Red, LayerLineStyle.Dashed, LayerPointStyle.Cross, LayerBrushStyle.None, false); 
            manager.EnsureLayerExists(LAYOUT_GROUP, TOE_BOUNDS_LAYER, Galmevo.EVLibrary.Properties.strResources.stToeBoundsLayerName, Color.Fuchsia, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // toe area

            // The returned layer is kept so its properties can be set afterwards. These
            // assignments run on every call of this method, not only when the layer is first made.
            var exclSurfaceLayer = manager.EnsureLayerExists(LAYOUT_GROUP, SURFACE_EXCLUSION_SURFACE, Galmevo.EVLibrary.Properties.strResources.stSurfaceExclusionSurface, Color.Red, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            exclSurfaceLayer.LineWeight = 1;
            exclSurfaceLayer.Locked = true;
            exclSurfaceLayer.Visible = true;
            // Opacity is set through the concrete BaseLayer type, so it is applied only when the
            // returned ILayer is a BaseLayer; any other implementation keeps its own opacity.
            if (exclSurfaceLayer is BaseLayer surfaceBaseLayer)
            {
                surfaceBaseLayer.Opacity = 50;
            }

            // The exclusion polygon is dashed, while the exclusion surface above is solid. Neither
            // goes into SURFACES_GROUP, even though their constants sit with the surface IDs.
            manager.EnsureLayerExists(LAYOUT_GROUP, SURFACE_EXCLUSION_POLYGON, Galmevo.EVLibrary.Properties.strResources.stSurfaceExclusionPolygon, Color.Red, LayerLineStyle.Dashed, LayerPointStyle.Cross, LayerBrushStyle.None, false);

                              
            manager.EnsureLayerExists(LAYOUT_GROUP, IMAGE_OVERLAY_LAYER, Galmevo.EVLibrary.Properties.strResources.stImageOverlayLayerName, Color.Red, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);

            // strata group
            manager.EnsureGroupExists(STRATA_GROUP, Galmevo.EVLibrary.Properties.strResources.stStrataGroupName, STRATA_GROUP_ORDER);
            // Strata A to F are created on every premium call, all blue with the same styles; only
            // the ID and resource name vary.
            manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_A_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceA, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_B_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceB, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_C_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceC, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_D_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceD, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_E_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceE, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_F_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceF, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            // Two flags widen the strata set in steps: either flag adds G to L, and only
            // extraStrata2 adds M to X. Both false gives 6 layers (A to F), extraStrata alone
            // gives 12 (A to L), and extraStrata2 alone or both give all 24 (A to X). So
            // extraStrata2 never yields M to X without G to L.
            if (extraStrata || extraStrata2)
            {
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_G_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceG, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_H_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceH, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_I_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceI, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_J_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceJ, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_K_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceK, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_L_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceL, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);

            }

            // This check is independent of extraStrata, so the M to X block runs after the G to L
            // block and the layers are created in alphabetical order.
            if (extraStrata2)
            {
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_M_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceM, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_N_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceN, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_O_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceO, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_P_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceP, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_Q_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceQ, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_R_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceR, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_S_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceS, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_T_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceT, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_U_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceU, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_V_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceV, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_W_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceW, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
                manager.EnsureLayerExists(STRATA_GROUP, SURFACE_STRATA_X_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceX, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            }

            // surfaces
            manager.EnsureGroupExists(SURFACES_GROUP, Galmevo.EVLibrary.Properties.strResources.stSurfacesGroupName, SURFACES_GROUP_ORDER);
            // SURFACES_GROUP is ensured just before these calls. The bench surface uses fuchsia,
            // matching the bench survey layer, while most other surfaces are blue or have their
            // own colour.
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_BENCH_LAYER, Galmevo.EVLibrary.Properties.strResources.stBenchSurfLayerName, Color.Fuchsia, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // surface from bench surveys
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_FACE_LAYER, Galmevo.EVLibrary.Properties.strResources.stFaceSurfLayerName, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // surface from face surveys
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_FLOOR_LAYER, Galmevo.EVLibrary.Properties.strResources.stFloorSurfLayerName, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // surface from drill floor pegs
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_FLOORB_LAYER, Galmevo.EVLibrary.Properties.strResources.stFloorSurfBLayerName, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_FLOORC_LAYER, Galmevo.EVLibrary.Properties.strResources.stFloorSurfCLayerName, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_FLOORD_LAYER, Galmevo.EVLibrary.Properties.strResources.stFloorSurfDLayerName, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_PHOTOGRAMMETRY, Galmevo.EVLibrary.Properties.strResources.stSurfacePhotogrammetry, Color.OrangeRed, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_TOPOGRAPHY, Galmevo.EVLibrary.Properties.strResources.stSurfaceTopography, Color.Chocolate, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            // For this and the next five calls, IsUserSelectableLayer is set to false on the layer
            // EnsureLayerExists returns. Like the exclusion surface settings, this assignment runs
            // every time the method is called.
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_GRADE_POINT, Galmevo.EVLibrary.Properties.strResources.stSurfaceAutoGrade, Color.OrangeRed, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false).IsUserSelectableLayer = false;
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_DESIGN_TOE, Galmevo.EVLibrary.Properties.strResources.stSurfaceAutoDesign, Color.DarkGreen, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false).IsUserSelectableLayer = false;
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_DIPPED_TOE, Galmevo.EVLibrary.Properties.strResources.stSurfaceAutoDipped, Color.DarkBlue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false).IsUserSelectableLayer = false;
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_ASDRILLED_TOE, Galmevo.EVLibrary.Properties.strResources.stSurfaceAutoDrilled, Color.DarkRed, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false).IsUserSelectableLayer = false;
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_FIRSTLENGTH_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceAutoFirstLength, Color.Yellow, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false).IsUserSelectableLayer = false; // first length layer
            manager.EnsureLayerExists(SURFACES_GROUP, SURFACE_CHARGETOE_LAYER, Galmevo.EVLibrary.Properties.strResources.stSurfaceAutoChargeToe, Color.Purple, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false).IsUserSelectableLayer = false; // charge toe



            // Surveys
            manager.EnsureLayerExists(SURVEY_GROUP, STATIONS_LAYER, Galmevo.EVLibrary.Properties.strResources.stStationsLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // stations
            // Survey layers go into SURVEY_GROUP, which exists from the standard call at the start
            // of this method.
            manager.EnsureLayerExists(SURVEY_GROUP, PRE_CREST_LAYER, Galmevo.EVLibrary.Properties.strResources.stPreCrestLayerName, Color.Green, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // precrest
            manager.EnsureLayerExists(SURVEY_GROUP, DRILL_FLOOR_LAYER, Galmevo.EVLibrary.Properties.strResources.stDrillFloorLayerName, Color.Green, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // drill floor
            manager.EnsureLayerExists(SURVEY_GROUP, PRE_TOE_LAYER, Galmevo.EVLibrary.Properties.strResources.stPreToeLayerName, Color.Red, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // pretoe
            // GRADE_PEG_LAYER passes true as its last bool, unlike the crest, floor and toe layers
            // around it.
            manager.EnsureLayerExists(SURVEY_GROUP, GRADE_PEG_LAYER, Galmevo.EVLibrary.Properties.strResources.stGradePegsLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false, true); // gradepeg
            manager.EnsureLayerExists(SURVEY_GROUP, POLYLINES_LAYER, Galmevo.EVLibrary.Properties.strResources.stPolylinesLayerName, Color.Maroon, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(SURVEY_GROUP, POINTS_FACE_LAYER, Galmevo.EVLibrary.Properties.strResources.stFaceLayerName, Color.Blue, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // surveyed face layer other points
            // SECTION_LAYER and the two toe survey layers below are the only calls in this class
            // that pass true for both trailing bools.
            manager.EnsureLayerExists(SURVEY_GROUP, SECTION_LAYER, Galmevo.EVLibrary.Properties.strResources.stSectionLayerName, Color.Black, LayerLineStyle.DotDash, LayerPointStyle.Cross, LayerBrushStyle.None, true, true); // faceline
            // BENCH_LAYER is declared with the layout constants but is created here, in the survey
            // group.
            manager.EnsureLayerExists(SURVEY_GROUP, BENCH_LAYER, Galmevo.EVLibrary.Properties.strResources.stBenchLayerName, Color.Fuchsia, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // bench layer

            // DESIGN_TOE_SURVEY (1001) and DIPPED_TOE_SURVEY (1002) are the survey layers whose
            // IDs plus 2 give the surface layers 1003 and 1004, created above in SURFACES_GROUP.
            manager.EnsureLayerExists(SURVEY_GROUP, DESIGN_TOE_SURVEY, Galmevo.EVLibrary.Properties.strResources.stLayerToePointsDesign, Color.Black, LayerLineStyle.DotDash, LayerPointStyle.Cross, LayerBrushStyle.None, true, true);
            manager.EnsureLayerExists(SURVEY_GROUP, DIPPED_TOE_SURVEY, Galmevo.EVLibrary.Properties.strResources.stLayerToePointsDipped, Color.Fuchsia, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, true, true);
        }

        /// <summary>
        /// Convivence method to ensure consistent set of pro layers present
        /// </summary>
        /// <param name="manager"></param>
        public static void EnsureSPProLayersPresent(ILayerManager manager, bool allowstrata24)
        {
            // Layers same as Premium
            EnsureSPPremLayersPresent(manager, true, allowstrata24);
        }


        /// <summary>
        /// Convivence method to ensure consistent set of initiator layers present
        /// </summary>
        /// <param name="manager"></param>
        public static void EnsureSPILayersPresent(ILayerManager manager)
        {
            // Builds on the standard set rather than the premium one, so the initiator tier gets
            // none of the strata, surfaces or extra survey layers.
            EnsureSPStandardLayersPresent(manager);

            // reset the order:
            manager.EnsureGroupExists(HOLES_GROUP, Galmevo.EVLibrary.Properties.strResources.stHoleGroupName, HOLES_GROUP);
            // Repeats the holes, layout and init calls the standard set has just made, with the
            // same names, styles and flags, before adding the initiator extras.
            manager.EnsureLayerExists(HOLES_GROUP, COLLAR_LAYER, Galmevo.EVLibrary.Properties.strResources.stCollarLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false, true);

            manager.EnsureGroupExists(LAYOUT_GROUP, Galmevo.EVLibrary.Properties.strResources.stLayoutGroupName, LAYOUT_GROUP_ORDER);
            manager.EnsureLayerExists(LAYOUT_GROUP, BOUNDS_LAYER, Galmevo.EVLibrary.Properties.strResources.stBoundsLayerName, Color.Fuchsia, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // blast area

            manager.EnsureGroupExists(INIT_GROUP, Galmevo.EVLibrary.Properties.strResources.stInitGroupName, INIT_GROUP_ORDER);
            manager.EnsureLayerExists(INIT_GROUP, INIT_SYSLAYER, Galmevo.EVLibrary.Properties.strResources.stInitLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            // EBS, mat and harness use the same arguments as in the premium set, so the two tiers
            // define these layers identically.
            manager.EnsureLayerExists(INIT_GROUP, EBS_LAYER, Galmevo.EVLibrary.Properties.strResources.stEBSLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(INIT_GROUP, LEADIN_LAYER, Galmevo.EVLibrary.Properties.strResources.stLeadinsLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            manager.EnsureLayerExists(INIT_GROUP, MAT_LAYER, Galmevo.EVLibrary.Properties.strResources.stMatLayerName, Color.Navy, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false, false, SPInvalidationSet.INVLD_MATBOUNDS);
            manager.EnsureLayerExists(INIT_GROUP, TUN_HARNESS_LAYER, Galmevo.EVLibrary.Properties.strResources.stHarnessLayerName, Color.Red, LayerLineStyle.Dashed, LayerPointStyle.Cross, LayerBrushStyle.None, false, false);

            // The initiator calculations group holds only vibration bounds and monitors;
            // VOL_CALC_LAYER comes only with the premium set.
            manager.EnsureGroupExists(CALCULATIONS_GROUP, Galmevo.EVLibrary.Properties.strResources.stCalculationGroupName, CALCULATIONS_GROUP_ORDER);
            manager.EnsureLayerExists(CALCULATIONS_GROUP, VIB_BOUNDS_LAYER, Galmevo.EVLibrary.Properties.strResources.stVibBoundsLayerName, Color.Red, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // vibzone calcs
            manager.EnsureLayerExists(CALCULATIONS_GROUP, MONITOR_PT_LAYER, Galmevo.EVLibrary.Properties.strResources.stMonitorsLayerName, Color.Black, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false); // monitors
        }

        /// <summary>
        /// Convivence method to ensure we have the Quanrtine layer - out of major group order so that 
        /// doesnt apply for manual layering
        /// </summary>
        /// <param name="manager"></param>
        public static void EnsureQuarantineLayerExists(ILayerManager manager)
        {
            // Places the layer in SURVEY_GROUP without calling EnsureGroupExists itself. Every
            // tier method above ensures SURVEY_GROUP through the standard set.
            ILayer quarantineLayer = manager.EnsureLayerExists(SURVEY_GROUP, QUARANTINE_LAYER, Galmevo.EVLibrary.Properties.strResources.stQuarantineLayerName, Color.Pink, LayerLineStyle.Solid, LayerPointStyle.Cross, LayerBrushStyle.None, false);
            // Visible is set to false on every call, so the layer is hidden each time this method
            // runs, whatever its state was before.
            quarantineLayer.Visible = false;
        }
    }
}
