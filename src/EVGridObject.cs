/*
 * Holds the settings of a reference grid and uses them to draw the grid in an OpenGL view, to
 * print a matching grid to a System.Drawing surface, and to snap points onto it. DisplayGrid,
 * Print and SnapPointToGrid each return early unless the grid is shown, then pick a routine by
 * mode and by whether the view looks along an axis or is isometric. DisplayPlanarGrid stores the
 * step it chose in _LastGridSpacing, and PrintPlanar reuses that step so printed lines match the
 * screen. Snapping uses _SimpleGridSpacing directly rather than that adaptive step. AssignData,
 * Clone and the XML methods carry five settings; ShowGridLabels and the last drawn step are not
 * among them.
 */
using System;
using System.Drawing;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using OpenTK.Graphics.OpenGL;
using Galmevo.Utils.IO;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// class for grid related functionality
    /// </summary>
    [XSerializableAttribute]
    public class EVGridObject : System.Xml.Serialization.IXmlSerializable, ICloneable
    {
        public static double TUN_DEFAULT_GRID_SPACING = 1.0;
        public static double DEFAULT_BASEPLANE_SPACING = 10.0; // spacing between basePlane grid lines

        /// <summary>
        /// Master switch: while false, SnapPointToGrid, DisplayGrid and Print all return before
        /// doing any work, whatever the other settings are.
        /// </summary>
        private bool _ShowGrid = false;
        public bool ShowGridLabels { get; set; } = true;
        /// <summary>
        /// World-unit step chosen by the most recent DisplayPlanarGrid call. It stays zero until
        /// one planar draw has run, and PrintPlanar treats zero as "none yet" and works out its own
        /// step.
        /// </summary>
        private double _LastGridSpacing;
        private bool _SnapToGrid = false;
        /// <summary>
        /// Chooses the routine used by DisplayGrid, Print and SnapPointToGrid. Full draws a 3D
        /// lattice in isometric views and falls back to the planar grid in axis views.
        /// </summary>
        private EVGridMode _Mode = EVGridMode.Full;
        /// <summary>
        /// in EV metres
        /// </summary>
        private double _SimpleGridSpacing = 2.0;
        /// <summary>
        /// This initial Grid5 does not pass through the GridDimension setter, so _SimpleGridSpacing
        /// stays at 2.0 until GridDimension is assigned.
        /// </summary>
        private EVGridDimension _GridDimension = EVGridDimension.Grid5;

        #region cons
        public EVGridObject()
        {
        }
        #endregion

        #region Properties
        public bool ShowGrid
        {
            get => _ShowGrid;
            set => _ShowGrid = value;
        }

        public bool SnapToGrid
        {
            get => _SnapToGrid;
            set => _SnapToGrid = value;
        }

        public EVGridMode GridMode
        {
            get => _Mode;
            set => _Mode = value;
        }

        /// <summary>
        /// The setter clamps to a floor of 0.1, so assigning 0 or -3 stores 0.1. This keeps the
        /// spacing a positive divisor in the snapping and planar step arithmetic.
        /// </summary>
        public double SimpleGridSpacing
        {
            get => _SimpleGridSpacing;
            set => _SimpleGridSpacing = Math.Max(0.1, value);
        }

        /// <summary>
        /// Setting a preset also overwrites the spacing with that preset's size, so Grid20 makes
        /// SimpleGridSpacing 20.0.
        /// </summary>
        public EVGridDimension GridDimension
        {
            get => _GridDimension;
            set
            {
                // The field is assigned before the lookup. An enum value the lookup does not know
                // throws ArgumentException after the dimension has already changed and before the
                // spacing changes.
                _GridDimension = value;
                _SimpleGridSpacing = GetGridDimension(value);
            }
        }
        #endregion

        /// <summary>
        /// Moves the given point in place onto the grid. Simple and BasePlane modes never snap.
        /// Full mode snaps only when the view looks along an axis, because isometric views have no
        /// single plane to snap into.
        /// </summary>
        public void SnapPointToGrid(EVOpenGLControl glControl, T3DVector point)
        {
            if (!_ShowGrid || !_SnapToGrid)
                return;
            switch(_Mode)
            {
                case EVGridMode.Planar:
                    SnapToGridPlanar(glControl, point);
                    break;
                case EVGridMode.Full:
                    if (glControl.AxisAlignment() != ViewAlignmentType.ISOMETRIC)
                        SnapToGridPlanar(glControl, point);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Draws the grid for the current view when the grid is shown and the view is not in
        /// perspective. Each mode maps to one routine, and Full picks the 3D lattice or the planar
        /// grid from the view alignment.
        /// </summary>
        public void DisplayGrid(EVOpenGLControl glControl)
        {
            if (!_ShowGrid || glControl.Perspective) return;
            float previousFontSize = glControl.PrintFontSize;
            // Grid labels are drawn in a 7-point font. The caller's size is saved just above and
            // put back after the switch, so other text in the view keeps its own size.
            glControl.PrintFontSize = 7.0f;

            switch (_Mode)
            {
                case EVGridMode.Simple:
                    DisplaySimpleGrid(glControl);
                    break;
                case EVGridMode.Planar:
                    DisplayPlanarGrid(glControl);
                    break;
                case EVGridMode.Full:
                    if (glControl.AxisAlignment() == ViewAlignmentType.ISOMETRIC)
                        DisplayFullGrid(glControl);
                    else
                        DisplayPlanarGrid(glControl);
                    break;
                case EVGridMode.BasePlane:
                    DisplayBasePlane(glControl);
                    break;
            }

            glControl.PrintFontSize = previousFontSize;
        }

        /// <summary>
        /// Prints the grid into rect through the print viewport. Only Planar mode, and Full mode in
        /// an axis-aligned view, produce output; every other case prints nothing.
        /// </summary>
        public void Print(System.Drawing.Graphics gr, System.Drawing.RectangleF rect, IScalePrintViewport viewport, EVOpenGLControl glControl)
        {
            if (!_ShowGrid || glControl.Viewport.Perspective) return;
            float previousFontSize = glControl.PrintFontSize;
            try
            {
                glControl.PrintFontSize = 7.0f;
                // Refreshes the control's extents before the planar print reads its centre, origin
                // and scale.
                glControl.UpdateExtents();

                switch (_Mode)
                {
                    case EVGridMode.Planar:
                        PrintPlanar(gr, rect, viewport, glControl);
                        break;
                    case EVGridMode.Full:
                        if (glControl.AxisAlignment() != ViewAlignmentType.ISOMETRIC)
                            PrintPlanar(gr, rect, viewport, glControl);
                        break;
                }
            }
            finally
            {
                // Runs in finally so the font size is restored even if drawing throws.
                glControl.PrintFontSize = previousFontSize;
            }
        }

        /// <summary>
        /// Paper version of the planar grid. Unlike DisplayPlanarGrid, it works in absolute world
        /// coordinates and maps every point through viewport.WorldToRect. It covers a square of
        /// world space centred on the view centre in the two visible axes. Lines start on the
        /// multiple of the step just below the origin and step outward both ways until they pass
        /// both edges, and it gives up when an edge is more than 100 steps from that start.
        /// </summary>
        public void PrintPlanar(System.Drawing.Graphics gr, System.Drawing.RectangleF rect, IScalePrintViewport viewport, EVOpenGLControl glControl)
        {
            ViewAlignmentType viewType = glControl.AxisAlignment();
            if (viewType == ViewAlignmentType.ISOMETRIC) return;
            T3DVector centre = new T3DVector(glControl.WorldCentre);
            // Labels get one decimal when the spacing is under 10 and none otherwise, so a 2.0
            // spacing prints "4.0" and a 20.0 spacing prints "40".
            string numFormat = _SimpleGridSpacing < 10.0 ? "F1" : "F0";

            float pix2Met = (float)(glControl.PixelsPerMetre());
            // Divides the rect's size by the screen's pixels-per-metre and keeps the larger side.
            // The result is the side of the square world region the grid covers, so a 1000 by 600
            // rect at 5 pixels per metre gives 200.
            float height = Math.Max(rect.Width / pix2Met, rect.Height / pix2Met);

            RectangleF gridExtents;

            // Converting 1.0 yields the factor from internal distance units to display units.
            // Label values are multiplied by it, and the step is divided by it so that the "nice"
            // step is nice in display units.
            float conversionToDisplayUnits = (float)UnitsMgr.Convert(1.0, UnitType.Distance);
            // Uses the step from the last on-screen planar draw, so the printed lines match what
            // was shown. Without one, the step is picked the same way the screen picks it.
            double dGrid = _LastGridSpacing > 0 ? _LastGridSpacing : Math.Max(_SimpleGridSpacing, Utilities.NiceNum(height * conversionToDisplayUnits / 20.0f, false)) / conversionToDisplayUnits;

            Color gridColour = Color.Gray;
            Brush brushText = System.Drawing.Brushes.Gray;
            // The print viewport works with an integer Rectangle, so the float rect is truncated
            // once here and reused for every line and label.
            Rectangle rclient = Rectangle.Truncate(rect);
            // The pen is disposed in the finally below, which also runs on the early returns from
            // the 100-step guard.
            Pen penLine = new Pen(gridColour);
            try
            {
                penLine.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;

                double ptx;
                double pty;
                double ptz;

                double ytext;
                double ztext;

                double viewBrk;
                double depthBrk;

                double ptView;
                double ptDepth;

                double pt = 0;

                switch (viewType)
                {
                    // Looking along X, the grid lies in the Y–Z plane at the view centre's X. The
                    // horizontal lines are Y values and the vertical lines are Z values.
                    case ViewAlignmentType.XAxis:
                        ptx = centre.X;
                        // Floors the origin to a multiple of the step so the lines fall on round
                        // values. For example, Origin.Y 37 with a step of 10 starts at 30.
                        pty = Math.Floor(glControl.Origin.Y / dGrid) * dGrid;
                        ptz = Math.Floor(glControl.Origin.Z / dGrid) * dGrid;
                        gridExtents = new RectangleF((float)(centre.Y - height / 2),
                                        (float)(centre.Z - height / 2),
                                        height,
                                        height);
                        // Skips printing when the start is more than 100 steps from the region's
                        // edge. With pty 30, Left -1000 and a step of 10, that is 103 steps, so
                        // nothing is drawn. This bounds how many lines the loops can emit.
                        if (Math.Abs(pty - gridExtents.Left) / dGrid > 100 || Math.Abs(ptz - gridExtents.Top) / dGrid > 100)
                            return;
                        // viewBrk and depthBrk span the region's horizontal extent, and ytext and
                        // ztext span its vertical extent. Every line runs the full width or height
                        // of the square.
                        viewBrk = gridExtents.Left;
                        depthBrk = gridExtents.Right;
                        ytext = gridExtents.Top;
                        ztext = gridExtents.Bottom;

                        {
                            pt = 0;
                            ptView = pty;
                            ptDepth = ptz;
                            DrawLine(gr, rclient, viewport, penLine, ptx, pty, ytext, ptx, pty, ztext);
                            // Lines are added in symmetric pairs about the start, and the loop
                            // continues while either side is still inside. For pty 30, Left -15,
                            // Right 85 and a step of 10, it stops at pt = 60 with lines from -30
                            // to 90, so one side can overshoot an edge.
                            while (pty - pt > gridExtents.Left || pty + pt < gridExtents.Right)
                            {
                                pt += dGrid;
                                ptView = pty - pt;
                                DrawLine(gr, rclient, viewport, penLine, ptx, ptView, ytext, ptx, ptView, ztext);
                                ptView = pty + pt;
                                DrawLine(gr, rclient, viewport, penLine, ptx, ptView, ytext, ptx, ptView, ztext);
                            }

                            pt = 0;
                            ptDepth = ptz;
                            DrawLine(gr, rclient, viewport, penLine, ptx, viewBrk, ptz, ptx, depthBrk, ptz);
                            while (ptz - pt > gridExtents.Top || ptz + pt < gridExtents.Bottom)
                            {
                                pt += dGrid;
                                ptDepth = ptz - pt;
                                DrawLine(gr, rclient, viewport, penLine, ptx, viewBrk, ptDepth, ptx, depthBrk, ptDepth);
                                ptDepth = ptz + pt;
                                DrawLine(gr, rclient, viewport, penLine, ptx, viewBrk, ptDepth, ptx, depthBrk, ptDepth);
                            }
                        }

                        // When the world origin is visible on screen, the labels are anchored at 0
                        // so that one label reads zero. Otherwise they are anchored at the floored
                        // start used for the lines. The check uses the control's on-screen size,
                        // not the print rect.
                        if (ShowGridLabels)
                        {
                            if (glControl.WorldToScreen(0, 0, 0, out Point ptOrigin))
                            {
                                if (ptOrigin.X > 0 && ptOrigin.X < glControl.Width && ptOrigin.Y > 0 && ptOrigin.Y < glControl.Height)
                                {
                                    ptx = 0;
                                    pty = 0;
                                    ptz = 0;
                                }
                            }
                            // Labels follow the same symmetric stepping as the lines. Each text
                            // value is its coordinate converted to display units.
                            pt = 0;
                            ptView = pty;

                            // In this view the single centre label shows the Z value; the loops
                            // then add Y labels along the row and Z labels down the column.
                            DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, (ptz * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz);

                            while (pty - pt > gridExtents.Left || pty + pt < gridExtents.Right)
                            {
                                pt += dGrid;
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((pty - pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty - pt, ptz);
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((pty + pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty + pt, ptz);
                            }
                            pt = 0;
                            ptView = ptz;
                            while (ptz - pt > gridExtents.Top || ptz + pt < gridExtents.Bottom)
                            {
                                pt += dGrid;
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((ptz - pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz - pt);
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((ptz + pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz + pt);
                            }
                        }
                        break;
                    // Looking along Y, the grid lies in the X–Z plane at the view centre's Y. The
                    // steps otherwise mirror the X-axis case with X taking Y's place.
                    case ViewAlignmentType.YAxis:
                        ptx = Math.Floor(glControl.Origin.X / dGrid) * dGrid;
                        pty = centre.Y;
                        ptz = Math.Floor(glControl.Origin.Z / dGrid) * dGrid;

                        gridExtents = new RectangleF((float)(centre.X - height / 2),
                                                     (float)(centre.Z - height / 2),
                                                     height,
                                                     height);

                        // Same 100-step bound as the X-axis case, measured on X and Z.
                        if (Math.Abs(ptx - gridExtents.Left) / dGrid > 100 || Math.Abs(ptz - gridExtents.Top) / dGrid > 100)
                            return;

                        viewBrk = gridExtents.Left;
                        depthBrk = gridExtents.Right;
                        ytext = gridExtents.Top;
                        ztext = gridExtents.Bottom;

                        pt = 0;
                        ptView = ptx;
                        ptDepth = ptz;
                        {
                            DrawLine(gr, rclient, viewport, penLine, ptx, pty, ytext, ptx, pty, ztext);
                            while (ptx - pt > gridExtents.Left || ptx + pt < gridExtents.Right)
                            {
                                pt += dGrid;
                                ptView = ptx - pt;
                                DrawLine(gr, rclient, viewport, penLine, ptView, pty, ytext, ptView, pty, ztext);
                                ptView = ptx + pt;
                                DrawLine(gr, rclient, viewport, penLine, ptView, pty, ytext, ptView, pty, ztext);
                            }

                            pt = 0;
                            ptDepth = ptz;
                            DrawLine(gr, rclient, viewport, penLine, viewBrk, pty, ptz, depthBrk, pty, ptz);
                            while (ptz - pt > gridExtents.Top || ptz + pt < gridExtents.Bottom)
                            {
                                pt += dGrid;
                                ptDepth = ptz - pt;
                                DrawLine(gr, rclient, viewport, penLine, viewBrk, pty, ptDepth, depthBrk, pty, ptDepth);
                                ptDepth = ptz + pt;
                                DrawLine(gr, rclient, viewport, penLine, viewBrk, pty, ptDepth, depthBrk, pty, ptDepth);
                            }
                        }

                        // Same origin anchoring as the X-axis case. Here the centre label shows X,
                        // followed by X labels along the row and Z labels down the column.
                        if (ShowGridLabels)
                        {
                            if (glControl.WorldToScreen(0, 0, 0, out Point ptOrigin))
                            {
                                if (ptOrigin.X > 0 && ptOrigin.X < glControl.Width && ptOrigin.Y > 0 && ptOrigin.Y < glControl.Height)
                                {
                                    ptx = 0;
                                    pty = 0;
                                    ptz = 0;
                                }
                            }
                            pt = 0;
                            ptView = ptx;
                            DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, (ptx * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz);
                            while (ptx - pt > gridExtents.Left || ptx + pt < gridExtents.Right)
                            {
                                pt += dGrid;
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((ptx - pt) * conversionToDisplayUnits).ToString(numFormat), ptx - pt, pty, ptz);
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((ptx + pt) * conversionToDisplayUnits).ToString(numFormat), ptx + pt, pty, ptz);
                            }

                            pt = 0;
                            ptView = ptz;

                            while (ptz - pt > gridExtents.Top || ptz + pt < gridExtents.Bottom)
                            {
                                pt += dGrid;
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((ptz - pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz - pt);
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((ptz + pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz + pt);
                            }
                        }
                        break;
                    // Looking along Z, the grid lies in the X–Y plane at the view centre's Z. X
                    // lines run vertically and Y lines run horizontally.
                    case ViewAlignmentType.ZAxis:
                        ptx = Math.Floor(glControl.Origin.X / dGrid) * dGrid;
                        pty = Math.Floor(glControl.Origin.Y / dGrid) * dGrid;
                        ptz = centre.Z;

                        gridExtents = new RectangleF((float)(centre.X - height / 2),
                                (float)(centre.Y - height / 2),
                                height,
                                height);

                        // Same 100-step bound, measured on X and Y.
                        if (Math.Abs(ptx - gridExtents.Left) / dGrid > 100 || Math.Abs(pty - gridExtents.Top) / dGrid > 100)
                            return;

                        viewBrk = gridExtents.Left;
                        depthBrk = gridExtents.Right;
                        ytext = gridExtents.Top;
                        ztext = gridExtents.Bottom;

                        pt = 0;
                        ptView = ptx;
                        ptDepth = pty;
                        {
                            DrawLine(gr, rclient, viewport, penLine, ptx, ytext, ptz, ptx, ztext, ptz);
                            while (ptx - pt > gridExtents.Left || ptx + pt < gridExtents.Right)
                            {
                                pt += dGrid;
                                ptView = ptx - pt;
                                DrawLine(gr, rclient, viewport, penLine, ptView, ytext, ptz, ptView, ztext, ptz);
                                ptView = ptx + pt;
                                DrawLine(gr, rclient, viewport, penLine, ptView, ytext, ptz, ptView, ztext, ptz);
                            }

                            pt = 0;
                            ptDepth = pty;
                            DrawLine(gr, rclient, viewport, penLine, viewBrk, pty, ptz, depthBrk, pty, ptz);
                            while (pty - pt > gridExtents.Top || pty + pt < gridExtents.Bottom)
                            {
                                pt += dGrid;
                                ptDepth = pty - pt;
                                DrawLine(gr, rclient, viewport, penLine, viewBrk, ptDepth, ptz, depthBrk, ptDepth, ptz);
                                ptDepth = pty + pt;
                                DrawLine(gr, rclient, viewport, penLine, viewBrk, ptDepth, ptz, depthBrk, ptDepth, ptz);
                            }
                        }

                        // Same origin anchoring; the centre label shows X, then X labels along the
                        // row and Y labels down the column.
                        if (ShowGridLabels)
                        {
                            if (glControl.WorldToScreen(0, 0, 0, out Point ptOrigin))
                            {
                                if (ptOrigin.X > 0 && ptOrigin.X < glControl.Width && ptOrigin.Y > 0 && ptOrigin.Y < glControl.Height)
                                {
                                    ptx = 0;
                                    pty = 0;
                                    ptz = 0;
                                }
                            }
                            pt = 0;
                            ptView = ptx;
                            DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, (ptx * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz);

                            while (ptx - pt > gridExtents.Left || ptx + pt < gridExtents.Right)
                            {
                                pt += dGrid;
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((ptx - pt) * conversionToDisplayUnits).ToString(numFormat), ptx - pt, pty, ptz);
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((ptx + pt) * conversionToDisplayUnits).ToString(numFormat), ptx + pt, pty, ptz);
                            }

                            pt = 0;
                            ptView = pty;

                            while (pty - pt > gridExtents.Top || pty + pt < gridExtents.Bottom)
                            {
                                pt += dGrid;
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((pty - pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty - pt, ptz);
                                DrawString(gr, rclient, viewport, brushText, glControl.TextPrintFont, ((pty + pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty + pt, ptz);
                            }
                        }
                        break;
                }
            }
            finally
            {
                penLine?.Dispose();
            }
        }

        private void DrawLine(Graphics gr, Rectangle rect, IScalePrintViewport viewport, Pen pen, T3DVector p1, T3DVector p2)
        {
            gr.DrawLine(pen, viewport.WorldToRect(p1, rect), viewport.WorldToRect(p2, rect));
        }

        /// <summary>
        /// Maps both 3D endpoints into the print rect through the viewport and draws one straight
        /// segment between the results with the given pen.
        /// </summary>
        private void DrawLine(Graphics gr, Rectangle rect, IScalePrintViewport viewport, Pen pen,
            double x1, double y1, double z1, double x2, double y2, double z2)
        {
            gr.DrawLine(pen, viewport.WorldToRect(new T3DVector(x1, y1, z1), rect), viewport.WorldToRect(new T3DVector(x2, y2, z2), rect));
        }

        /// <summary>
        /// Places the text's top-left corner at the mapped point.
        /// </summary>
        private void DrawString(Graphics gr, Rectangle rect, IScalePrintViewport viewport, Brush brush, Font font, string s, double x1, double y1, double z1)
        {
            gr.DrawString(s, font, brush, viewport.WorldToRect(new T3DVector(x1, y1, z1), rect));
        }

        /// <summary>
        /// Rounds the two in-plane coordinates to the nearest grid line and leaves the depth
        /// coordinate along the view axis untouched. For spacing 2 and Origin.Y 5, the offset is 4,
        /// so Y 6.9 gives (6.9-4)/2 = 1.45, which rounds to 1, giving 6. The offset is itself a
        /// multiple of the spacing, so snapped values land on multiples of the spacing. Math.Round
        /// rounds halves to even.
        /// </summary>
        private void SnapToGridPlanar(EVOpenGLControl glControl, T3DVector point)
        {
            ViewAlignmentType axis = glControl.AxisAlignment();

            if (axis == ViewAlignmentType.ISOMETRIC) return;

            double gridOffsetX;
            double gridOffsetY;
            double gridOffsetZ;

            switch (axis)
            {
                case ViewAlignmentType.XAxis:
                    gridOffsetY = Math.Floor(glControl.Origin.Y / _SimpleGridSpacing) * _SimpleGridSpacing;
                    gridOffsetZ = Math.Floor(glControl.Origin.Z / _SimpleGridSpacing) * _SimpleGridSpacing;

                    point.Y = Math.Round((point.Y - gridOffsetY) / _SimpleGridSpacing) * _SimpleGridSpacing + gridOffsetY;
                    point.Z = Math.Round((point.Z - gridOffsetZ) / _SimpleGridSpacing) * _SimpleGridSpacing + gridOffsetZ;
                    break;
                case ViewAlignmentType.YAxis:
                    gridOffsetX = Math.Floor(glControl.Origin.X / _SimpleGridSpacing) * _SimpleGridSpacing;
                    gridOffsetZ = Math.Floor(glControl.Origin.Z / _SimpleGridSpacing) * _SimpleGridSpacing;

                    point.X = Math.Round((point.X - gridOffsetX) / _SimpleGridSpacing) * _SimpleGridSpacing + gridOffsetX;
                    point.Z = Math.Round((point.Z - gridOffsetZ) / _SimpleGridSpacing) * _SimpleGridSpacing + gridOffsetZ;
                    break;
                case ViewAlignmentType.ZAxis:
                    gridOffsetX = Math.Floor(glControl.Origin.X / _SimpleGridSpacing) * _SimpleGridSpacing;
                    gridOffsetY = Math.Floor(glControl.Origin.Y / _SimpleGridSpacing) * _SimpleGridSpacing;

                    point.X = Math.Round((point.X - gridOffsetX) / _SimpleGridSpacing) * _SimpleGridSpacing + gridOffsetX;
                    point.Y = Math.Round((point.Y - gridOffsetY) / _SimpleGridSpacing) * _SimpleGridSpacing + gridOffsetY;
                    break;
            }
        }

        /// <summary>
        /// Draws a screen-space grid from the top-left pixel, not tied to the world origin, so it
        /// does not follow panning. Its pixel step is the spacing times pixels-per-metre; 4 pixels
        /// per metre with a 2 m spacing gives lines every 8 pixels.
        /// </summary>
        private void DisplaySimpleGrid(EVOpenGLControl glControl)
        {
            double spacing = glControl.PixelsPerMetre() * _SimpleGridSpacing;

            // The 2D setup here and End2DGraphics at the end must stay paired around the
            // GL.Begin/GL.End block.
            glControl.Prepare2DGraphics();

            // Draw grid
            GL.Color3(Color.Silver);
            GL.LineWidth(1);
            GL.Begin(PrimitiveType.Lines);

            double aPos = 0;

            while (aPos < glControl.Width)
            {
                GL.Vertex2(aPos, 0);
                GL.Vertex2(aPos, glControl.Height);
                aPos += spacing;
            }

            aPos = 0;

            while (aPos < glControl.Height)
            {
                GL.Vertex2(0, aPos);
                GL.Vertex2(glControl.Width, aPos);
                aPos += spacing;
            }

            GL.End();

            glControl.End2DGraphics();
        }

        /// <summary>
        /// Draws the planar grid in the GL view with the same layout as PrintPlanar. Vertices are
        /// given relative to the control's Origin, so each absolute value has Origin subtracted.
        /// The step chosen here is stored for printing. Labels are drawn in absolute coordinates
        /// through the control's DrawString.
        /// </summary>
        private void DisplayPlanarGrid(EVOpenGLControl glControl)
        {
            ViewAlignmentType viewType = glControl.AxisAlignment();
            if (viewType == ViewAlignmentType.ISOMETRIC) return;
            var centre = new T3DVector(glControl.WorldCentre);
            string numFormat = _SimpleGridSpacing < 10.0 ? "F1" : "F0";
            Color gridColour = glControl.GetColor(Color.Gray);

            GL.Color3(gridColour);
            GL.LineWidth(1);
            // Grid lines are dotted. The 100-step guards below use break rather than return, so
            // the reset to a solid style at the end always runs.
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dotted);

            float pix2Met = (float)(glControl.PixelsPerMetre());
            float height = Math.Max(glControl.Width / pix2Met, glControl.Height / pix2Met);

            RectangleF gridExtents;

            float conversionToDisplayUnits = (float)UnitsMgr.Convert(1.0, UnitType.Distance);
            // The step is the larger of the user spacing and a "nice" value near one twentieth of
            // the visible size, in display units, then converted back. If the visible size is 200
            // m, the factor is 1 and NiceNum gives 10, then a 2 m spacing yields a 10 m step, so
            // zooming out thins the lines.
            double dGrid = Math.Max(_SimpleGridSpacing, Utilities.NiceNum(height * conversionToDisplayUnits / 20.0f, false)) / conversionToDisplayUnits;
            // Saved so a later PrintPlanar uses the same step the screen showed.
            _LastGridSpacing = dGrid;

            double ptx;
            double pty;
            double ptz;

            double ytext;
            double ztext;

            double viewBrk;
            double depthBrk;

            double ptView;
            double ptDepth;

            double pt;

            switch (viewType)
            {
                case ViewAlignmentType.XAxis:
                    // ptx places the plane at the view centre; pty and ptz are the floored
                    // starting lines, all shifted to be relative to Origin.
                    ptx = centre.X - glControl.Origin.X;
                    pty = Math.Floor(glControl.Origin.Y / dGrid) * dGrid - glControl.Origin.Y;
                    ptz = Math.Floor(glControl.Origin.Z / dGrid) * dGrid - glControl.Origin.Z;
                    gridExtents = new RectangleF((float)(centre.Y - glControl.Origin.Y - height / 2),
                                    (float)(centre.Z - glControl.Origin.Z - height / 2),
                                    height,
                                    height);
                    if (Math.Abs(pty - gridExtents.Left) / dGrid > 100 || Math.Abs(ptz - gridExtents.Top) / dGrid > 100)
                        break;
                    viewBrk = gridExtents.Left;
                    depthBrk = gridExtents.Right;
                    ytext = gridExtents.Top;
                    ztext = gridExtents.Bottom;
                    pt = 0;
                    ptView = pty;
                    ptDepth = ptz;
                    // With Lines primitives, each consecutive pair of Vertex3 calls forms one
                    // segment, so vertices must be emitted two at a time between Begin and End.
                    GL.Begin(PrimitiveType.Lines);
                    GL.Vertex3(ptx, pty, ytext);
                    GL.Vertex3(ptx, pty, ztext);
                    while (pty - pt > gridExtents.Left || pty + pt < gridExtents.Right)
                    {
                        pt += dGrid;
                        ptView = pty - pt;
                        GL.Vertex3(ptx, ptView, ytext);
                        GL.Vertex3(ptx, ptView, ztext);
                        ptView = pty + pt;
                        GL.Vertex3(ptx, ptView, ytext);
                        GL.Vertex3(ptx, ptView, ztext);
                    }

                    pt = 0;
                    ptDepth = ptz;
                    GL.Vertex3(ptx, viewBrk, ptz);
                    GL.Vertex3(ptx, depthBrk, ptz);
                    while (ptz - pt > gridExtents.Top || ptz + pt < gridExtents.Bottom)
                    {
                        pt += dGrid;
                        ptDepth = ptz - pt;
                        GL.Vertex3(ptx, viewBrk, ptDepth);
                        GL.Vertex3(ptx, depthBrk, ptDepth);
                        ptDepth = ptz + pt;
                        GL.Vertex3(ptx, viewBrk, ptDepth);
                        GL.Vertex3(ptx, depthBrk, ptDepth);
                    }
                    GL.End();

                    if (ShowGridLabels)
                    {
                        // If the world origin is visible, labels anchor at 0. Otherwise the start
                        // values are shifted back to absolute coordinates and the extents are
                        // offset by the origin, so the loop bounds compare like with like.
                        if (glControl.WorldToScreen(0, 0, 0, out Point ptOrigin) &&
                            ptOrigin.X > 0 && ptOrigin.X < glControl.Width && ptOrigin.Y > 0 && ptOrigin.Y < glControl.Height)
                        {
                            ptx = 0;
                            pty = 0;
                            ptz = 0;
                        }
                        else
                        {
                            ptx = ptx + glControl.Origin.X;
                            pty = pty + glControl.Origin.Y;
                            ptz = ptz + glControl.Origin.Z;
                            gridExtents.Offset((float)glControl.Origin.Y, (float)glControl.Origin.Z);
                        }

                        pt = 0;
                        ptView = pty;
                        // The centre label in this view shows Z; the loops add Y labels along the
                        // row and Z labels down the column, all in the grid colour.
                        glControl.DrawString((ptz * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz, gridColour);
                        while (pty - pt > gridExtents.Left || pty + pt < gridExtents.Right)
                        {
                            pt += dGrid;
                            glControl.DrawString(((pty - pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty - pt, ptz, gridColour);
                            glControl.DrawString(((pty + pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty + pt, ptz, gridColour);
                        }
                        pt = 0;
                        ptView = ptz;
                        while (ptz - pt > gridExtents.Top || ptz + pt < gridExtents.Bottom)
                        {
                            pt += dGrid;
                            glControl.DrawString(((ptz - pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz - pt, gridColour);
                            glControl.DrawString(((ptz + pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz + pt, gridColour);
                        }
                    }
                    break;
                case ViewAlignmentType.YAxis:
                    // Y-axis view: the plane sits at the centre's Y, and X and Z start on floored
                    // multiples of the step, relative to Origin.
                    ptx = Math.Floor(glControl.Origin.X / dGrid) * dGrid - glControl.Origin.X;
                    pty = centre.Y - glControl.Origin.Y;
                    ptz = Math.Floor(glControl.Origin.Z / dGrid) * dGrid - glControl.Origin.Z;

                    gridExtents = new RectangleF((float)(centre.X - glControl.Origin.X - height / 2),
                                                 (float)(centre.Z - glControl.Origin.Z - height / 2),
                                                 height,
                                                 height);

                    if (Math.Abs(ptx - gridExtents.Left) / dGrid > 100 || Math.Abs(ptz - gridExtents.Top) / dGrid > 100)
                        break;

                    viewBrk = gridExtents.Left;
                    depthBrk = gridExtents.Right;
                    ytext = gridExtents.Top;
                    ztext = gridExtents.Bottom;

                    pt = 0;
                    ptView = ptx;
                    ptDepth = ptz;
                    GL.Begin(PrimitiveType.Lines);
                    GL.Vertex3(ptx, pty, ytext);
                    GL.Vertex3(ptx, pty, ztext);
                    while (ptx - pt > gridExtents.Left || ptx + pt < gridExtents.Right)
                    {
                        pt += dGrid;
                        ptView = ptx - pt;
                        GL.Vertex3(ptView, pty, ytext);
                        GL.Vertex3(ptView, pty, ztext);
                        ptView = ptx + pt;
                        GL.Vertex3(ptView, pty, ytext);
                        GL.Vertex3(ptView, pty, ztext);
                    }

                    pt = 0;
                    ptDepth = ptz;
                    GL.Vertex3(viewBrk, pty, ptz);
                    GL.Vertex3(depthBrk, pty, ptz);
                    while (ptz - pt > gridExtents.Top || ptz + pt < gridExtents.Bottom)
                    {
                        pt += dGrid;
                        ptDepth = ptz - pt;
                        GL.Vertex3(viewBrk, pty, ptDepth);
                        GL.Vertex3(depthBrk, pty, ptDepth);
                        ptDepth = ptz + pt;
                        GL.Vertex3(viewBrk, pty, ptDepth);
                        GL.Vertex3(depthBrk, pty, ptDepth);
                    }
                    GL.End();

                    if (ShowGridLabels)
                    {
                        // Same anchoring as the X-axis view, shifting X and Z back to absolute
                        // values when the origin is off screen.
                        if (glControl.WorldToScreen(0, 0, 0, out Point ptOrigin) &&
                            ptOrigin.X > 0 && ptOrigin.X < glControl.Width && ptOrigin.Y > 0 && ptOrigin.Y < glControl.Height)
                        {
                            ptx = 0;
                            pty = 0;
                            ptz = 0;
                        }
                        else
                        {
                            ptx = ptx + glControl.Origin.X;
                            pty = pty + glControl.Origin.Y;
                            ptz = ptz + glControl.Origin.Z;
                            gridExtents.Offset((float)glControl.Origin.X, (float)glControl.Origin.Z);
                        }

                        pt = 0;
                        ptView = ptx;
                        glControl.DrawString((ptx * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz, gridColour);
                        while (ptx - pt > gridExtents.Left || ptx + pt < gridExtents.Right)
                        {
                            pt += dGrid;
                            glControl.DrawString(((ptx - pt) * conversionToDisplayUnits).ToString(numFormat), ptx - pt, pty, ptz, gridColour);
                            glControl.DrawString(((ptx + pt) * conversionToDisplayUnits).ToString(numFormat), ptx + pt, pty, ptz, gridColour);
                        }

                        pt = 0;
                        ptView = ptz;

                        while (ptz - pt > gridExtents.Top || ptz + pt < gridExtents.Bottom)
                        {
                            pt += dGrid;
                            glControl.DrawString(((ptz - pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz - pt, gridColour);
                            glControl.DrawString(((ptz + pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz + pt, gridColour);
                        }
                    }
                    break;
                case ViewAlignmentType.ZAxis:

                    // Z-axis view: the plane sits at the centre's Z, and X and Y start on floored
                    // multiples of the step, relative to Origin.
                    ptx = Math.Floor(glControl.Origin.X / dGrid) * dGrid - glControl.Origin.X;
                    pty = Math.Floor(glControl.Origin.Y / dGrid) * dGrid - glControl.Origin.Y;
                    ptz = centre.Z - glControl.Origin.Z;

                    gridExtents = new RectangleF((float)(centre.X - glControl.Origin.X - height / 2),
                            (float)(centre.Y - glControl.Origin.Y - height / 2),
                            height,
                            height);

                    if (Math.Abs(ptx - gridExtents.Left) / dGrid > 100 || Math.Abs(pty - gridExtents.Top) / dGrid > 100)
                        break;

                    viewBrk = gridExtents.Left;
                    depthBrk = gridExtents.Right;
                    ytext = gridExtents.Top;
                    ztext = gridExtents.Bottom;

                    pt = 0;
                    ptView = ptx;
                    ptDepth = pty;
                    GL.Begin(PrimitiveType.Lines);
                    GL.Vertex3(ptx, ytext, ptz);
                    GL.Vertex3(ptx, ztext, ptz);
                    while (ptx - pt > gridExtents.Left || ptx + pt < gridExtents.Right)
                    {
                        pt += dGrid;
                        ptView = ptx - pt;
                        GL.Vertex3(ptView, ytext, ptz);
                        GL.Vertex3(ptView, ztext, ptz);
                        ptView = ptx + pt;
                        GL.Vertex3(ptView, ytext, ptz);
                        GL.Vertex3(ptView, ztext, ptz);
                    }

                    pt = 0;
                    ptDepth = pty;
                    GL.Vertex3(viewBrk, pty, ptz);
                    GL.Vertex3(depthBrk, pty, ptz);
                    while (pty - pt > gridExtents.Top || pty + pt < gridExtents.Bottom)
                    {
                        pt += dGrid;
                        ptDepth = pty - pt;
                        GL.Vertex3(viewBrk, ptDepth, ptz);
                        GL.Vertex3(depthBrk, ptDepth, ptz);
                        ptDepth = pty + pt;
                        GL.Vertex3(viewBrk, ptDepth, ptz);
                        GL.Vertex3(depthBrk, ptDepth, ptz);
                    }
                    GL.End();

                    if (ShowGridLabels)
                    {
                        // Same anchoring, shifting X and Y back to absolute values when the origin
                        // is off screen.
                        if (glControl.WorldToScreen(0, 0, 0, out Point ptOrigin) &&
                            ptOrigin.X > 0 && ptOrigin.X < glControl.Width && ptOrigin.Y > 0 && ptOrigin.Y < glControl.Height)
                        {
                            ptx = 0;
                            pty = 0;
                            ptz = 0;
                        }
                        else
                        {
                            ptx = ptx + glControl.Origin.X;
                            pty = pty + glControl.Origin.Y;
                            ptz = ptz + glControl.Origin.Z;
                            gridExtents.Offset((float)glControl.Origin.X, (float)glControl.Origin.Y);
                        }

                        pt = 0;
                        ptView = ptx;
                        glControl.DrawString((ptx * conversionToDisplayUnits).ToString(numFormat), ptx, pty, ptz, gridColour);
                        while (ptx - pt > gridExtents.Left || ptx + pt < gridExtents.Right)
                        {
                            pt += dGrid;
                            glControl.DrawString(((ptx - pt) * conversionToDisplayUnits).ToString(numFormat), ptx - pt, pty, ptz, gridColour);
                            glControl.DrawString(((ptx + pt) * conversionToDisplayUnits).ToString(numFormat), ptx + pt, pty, ptz, gridColour);
                        }

                        pt = 0;
                        ptView = pty;

                        while (pty - pt > gridExtents.Top || pty + pt < gridExtents.Bottom)
                        {
                            pt += dGrid;
                            glControl.DrawString(((pty - pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty - pt, ptz, gridColour);
                            glControl.DrawString(((pty + pt) * conversionToDisplayUnits).ToString(numFormat), ptx, pty + pt, ptz, gridColour);
                        }
                    }
                    break;
            }
            // Restores solid lines for whatever the view draws after the grid.
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
        }

        /// <summary>
        /// Draws a 3D lattice around the data for isometric views. It picks one spacing from the
        /// longest axis, expands the data bounds outward to multiples of it, draws lines over all
        /// six faces of that box, and labels one edge per axis unless that axis points at the
        /// viewer.
        /// </summary>
        private void DisplayFullGrid(EVOpenGLControl glControl)
        {
            glControl.UpdateExtents();
            double min = glControl.MinimumZoomSize;
            double xRange, yRange, zRange;
            T3DVector minExtents, maxExtents;
            // extend grid out, so it is min to max zoom size on the smallest range
            if (!glControl.DataExtents.Valid || glControl.DataExtents.Range() < min)
            {
                xRange = min;
                yRange = min;
                zRange = min;
                minExtents = glControl.DataExtents.Centre().Add(-min / 2.0, -min / 2.0, -min / 2.0);
                maxExtents = glControl.DataExtents.Centre().Add(min / 2.0, min / 2.0, min / 2.0);
            }
            else
            {
                // Each range is at least min, but these ranges only pick the dominant axis; the
                // box itself comes from the raw minimum and maximum points.
                xRange = Math.Max(glControl.DataExtents.MaxX - glControl.DataExtents.MinX, min);
                yRange = Math.Max(glControl.DataExtents.MaxY - glControl.DataExtents.MinY, min);
                zRange = Math.Max(glControl.DataExtents.MaxZ - glControl.DataExtents.MinZ, min);
                minExtents = glControl.DataExtents.MinPt;
                maxExtents = glControl.DataExtents.MaxPt;
            }

            double minRange, spacing;
            int digits, divisions;
            double xMin = UnitsMgr.Convert(minExtents.X, UnitType.Distance);
            double yMin = UnitsMgr.Convert(minExtents.Y, UnitType.Distance);
            double zMin = UnitsMgr.Convert(minExtents.Z, UnitType.Distance);
            double xMax = UnitsMgr.Convert(maxExtents.X, UnitType.Distance);
            double yMax = UnitsMgr.Convert(maxExtents.Y, UnitType.Distance);
            double zMax = UnitsMgr.Convert(maxExtents.Z, UnitType.Distance);

            // ScaleData runs on the longest axis's bounds in display units, and the spacing it
            // returns is used for all three axes so the lattice cells are cubes.
            if (xRange >= yRange && xRange >= zRange)
                Utilities.ScaleData(xMin, xMax, 50, out minRange, out spacing, out divisions, out digits);
            else if (yRange >= xRange && yRange >= zRange)
                Utilities.ScaleData(yMin, yMax, 50, out minRange, out spacing, out divisions, out digits);
            else
                Utilities.ScaleData(zMin, zMax, 50, out minRange, out spacing, out divisions, out digits);

            // Each bound is padded by one display unit, floored (or ceiled) to a multiple of the
            // spacing, converted back to internal units and made relative to Origin. With xMin
            // 12.3 and spacing 5, (11.3/5) = 2.26 floors to 2, giving 10; with xMax 47.2, 48.2/5 =
            // 9.64 ceils to 10, giving 50.
            double minX = UnitsMgr.ConvertExternal(Math.Round(Math.Floor((xMin - 1.0) / spacing) * spacing), UnitType.Distance) - glControl.Origin.X;
            double minY = UnitsMgr.ConvertExternal(Math.Round(Math.Floor((yMin - 1.0) / spacing) * spacing), UnitType.Distance) - glControl.Origin.Y;
            double minZ = UnitsMgr.ConvertExternal(Math.Round(Math.Floor((zMin - 1.0) / spacing) * spacing), UnitType.Distance) - glControl.Origin.Z;
            double maxX = UnitsMgr.ConvertExternal(Math.Round(Math.Ceiling((xMax + 1.0) / spacing) * spacing), UnitType.Distance) - glControl.Origin.X;
            double maxY = UnitsMgr.ConvertExternal(Math.Round(Math.Ceiling((yMax + 1.0) / spacing) * spacing), UnitType.Distance) - glControl.Origin.Y;
            double maxZ = UnitsMgr.ConvertExternal(Math.Round(Math.Ceiling((zMax + 1.0) / spacing) * spacing), UnitType.Distance) - glControl.Origin.Z;

            // Draw grid
            GL.Color3(Color.Silver);
            GL.LineWidth(1);
            GL.Begin(PrimitiveType.Lines);

            // An axis nearly parallel to the eye line (tolerance 0.001) would stack all its labels
            // on one spot, so its labels are skipped below.
            bool xEye = glControl.IsParallel(OpenTK.Vector3.UnitX, glControl.Viewport.EyeLine, 0.001);
            bool yEye = glControl.IsParallel(OpenTK.Vector3.UnitY, glControl.Viewport.EyeLine, 0.001);
            bool zEye = glControl.IsParallel(OpenTK.Vector3.UnitZ, glControl.Viewport.EyeLine, 0.001);

            // Converted only after the bounds are computed, because those used the display-unit
            // spacing. From here on, spacing is in internal units for the loops and for the label
            // format.
            spacing = UnitsMgr.ConvertExternal(spacing, UnitType.Distance);

            // For each (y, z) pair, lines are emitted on the x = minX and x = maxX faces. The "+
            // 1" in the bound keeps the last line despite floating-point drift in the repeated
            // additions.
            for (double y = minY; y < maxY + 1; y += spacing)
            {
                for (double z = minZ; z < maxZ + 1; z += spacing)
                {
                    GL.Vertex3(minX, y, minZ);
                    GL.Vertex3(minX, y, maxZ);
                    GL.Vertex3(minX, minY, z);
                    GL.Vertex3(minX, maxY, z);
                    GL.Vertex3(maxX, y, minZ);
                    GL.Vertex3(maxX, y, maxZ);
                    GL.Vertex3(maxX, minY, z);
                    GL.Vertex3(maxX, maxY, z);
                }
            }

            // Same pattern for each (x, z) pair, producing lines on the y = minY and y = maxY
            // faces.
            for (double x = minX; x < maxX + 1; x += spacing)
            {
                for (double z = minZ; z < maxZ + 1; z += spacing)
                {
                    GL.Vertex3(x, minY, minZ);
                    GL.Vertex3(x, minY, maxZ);
                    GL.Vertex3(minX, minY, z);
                    GL.Vertex3(maxX, minY, z);
                    GL.Vertex3(x, maxY, minZ);
                    GL.Vertex3(x, maxY, maxZ);
                    GL.Vertex3(minX, maxY, z);
                    GL.Vertex3(maxX, maxY, z);
                }
            }
            // Same pattern for each (x, y) pair, producing lines on the z = minZ and z = maxZ
            // faces.
            for (double x = minX; x < maxX + 1; x += spacing)
            {
                for (double y = minY; y < maxY + 1; y += spacing)
                {
                    GL.Vertex3(x, minY, minZ);
                    GL.Vertex3(x, maxY, minZ);
                    GL.Vertex3(minX, y, minZ);
                    GL.Vertex3(maxX, y, minZ);
                    GL.Vertex3(x, minY, maxZ);
                    GL.Vertex3(x, maxY, maxZ);
                    GL.Vertex3(minX, y, maxZ);
                    GL.Vertex3(maxX, y, maxZ);
                }
            }
            GL.End();

            // Labels add Origin back to reach absolute positions and show values converted to
            // display units. X labels run along the minY/minZ edge, Y labels along the maxX/minZ
            // edge, and Z labels along the minX/minY edge.
            if (ShowGridLabels)
            {
                string numFormat = spacing < 10.0 ? "F1" : "F0";

                if (!xEye)
                {
                    for (double x = minX; x < maxX + 1; x += spacing)
                        glControl.DrawString(UnitsMgr.Convert(x + glControl.Origin.X, UnitType.Distance).ToString(numFormat), x + glControl.Origin.X, minY + glControl.Origin.Y, minZ + glControl.Origin.Z, Color.Black);
                }

                if (!yEye)
                {
                    for (double y = minY; y < maxY + 1; y += spacing)
                        glControl.DrawString(UnitsMgr.Convert(y + glControl.Origin.Y, UnitType.Distance).ToString(numFormat), maxX + glControl.Origin.X, y + glControl.Origin.Y, minZ + glControl.Origin.Z, Color.Black);
                }

                if (!zEye)
                {
                    for (double z = minZ; z < maxZ + 1; z += spacing)
                        glControl.DrawString(UnitsMgr.Convert(z + glControl.Origin.Z, UnitType.Distance).ToString(numFormat), minX + glControl.Origin.X, minY + glControl.Origin.Y, z + glControl.Origin.Z, Color.Black);
                }
            }
        }

        /// <summary>
        /// Draws a flat grid with a fixed spacing of DEFAULT_BASEPLANE_SPACING, placed that
        /// distance below the lowest data Z. Its X and Y bounds are widened outward to multiples of
        /// the spacing. With MinX 23 and MaxX 71, lines run from 20 to 80, which is seven lines
        /// since the loops include both ends. Being public, it has no ShowGrid check of its own.
        /// </summary>
        public void DisplayBasePlane(EVOpenGLControl glControl)
        {
            glControl.UpdateExtents();

            double zPos = glControl.DataExtents.MinZ - DEFAULT_BASEPLANE_SPACING - glControl.Origin.Z;

            double minX = Math.Floor(glControl.DataExtents.MinX / DEFAULT_BASEPLANE_SPACING) * DEFAULT_BASEPLANE_SPACING - glControl.Origin.X;
            double maxX = Math.Ceiling(glControl.DataExtents.MaxX / DEFAULT_BASEPLANE_SPACING) * DEFAULT_BASEPLANE_SPACING - glControl.Origin.X;
            double minY = Math.Floor(glControl.DataExtents.MinY / DEFAULT_BASEPLANE_SPACING) * DEFAULT_BASEPLANE_SPACING - glControl.Origin.Y;
            double maxY = Math.Ceiling(glControl.DataExtents.MaxY / DEFAULT_BASEPLANE_SPACING) * DEFAULT_BASEPLANE_SPACING - glControl.Origin.Y;

            // Draw grid
            GL.Color3(Color.Silver);
            GL.LineWidth(1);
            GL.Begin(PrimitiveType.Lines);

            for (double x = minX; x <= maxX; x += DEFAULT_BASEPLANE_SPACING)
            {
                GL.Vertex3(x, minY, zPos);
                GL.Vertex3(x, maxY, zPos);
            }
            for (double y = minY; y <= maxY; y += DEFAULT_BASEPLANE_SPACING)
            {
                GL.Vertex3(minX, y, zPos);
                GL.Vertex3(maxX, y, zPos);
            }
            GL.End();
        }

        #region interface implm

        /// <summary>
        /// Copies the five persisted settings straight into the fields and ignores assignType.
        /// Because it writes fields directly, the spacing is neither clamped nor re-derived from
        /// the dimension. Any object that is not an EVGridObject, including null, throws
        /// ArgumentException.
        /// </summary>
        public void AssignData(object anObj, AssignDataType assignType)
        {
            var aGrid = anObj as EVGridObject;

            if (aGrid == null)
                throw new ArgumentException("Attempted AssignData from non EVGridObject object");

            this._ShowGrid = aGrid._ShowGrid;
            this._Mode = aGrid._Mode;
            this._SimpleGridSpacing = aGrid._SimpleGridSpacing;
            this._SnapToGrid = aGrid._SnapToGrid;
            this._GridDimension = aGrid._GridDimension;
        }

        private double GetGridDimension()
        {
            return GetGridDimension(_GridDimension);
        }

        /// <summary>
        /// Maps each preset to its spacing, from Grid1 at 1.0 to Grid50 at 50.0; any other value
        /// throws ArgumentException.
        /// </summary>
        private static double GetGridDimension(EVGridDimension gridDimension)
        {
            switch (gridDimension)
            {
                case EVGridDimension.Grid1: return 1.0;
                case EVGridDimension.Grid2: return 2.0;
                case EVGridDimension.Grid5: return 5.0;
                case EVGridDimension.Grid10: return 10.0;
                case EVGridDimension.Grid20: return 20.0;
                case EVGridDimension.Grid50: return 50.0;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// The copy gets the five settings via AssignData. Its ShowGridLabels stays at the default
        /// true and its last drawn step stays zero.
        /// </summary>
        public object Clone()
        {
            var retVal = new EVGridObject();
            retVal.AssignData(this, AssignDataType.Basic);
            return retVal;
        }

        /// <summary>
        /// Returning null is the usual IXmlSerializable answer when no schema is supplied.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Requires an XmlExtendedReader; with any other reader the "as" cast yields null. Bool and
        /// double reads fall back to the current value, while the enum reads pass no default.
        /// Values go straight into the fields, so a stored spacing is not clamped and is not
        /// re-derived from GridDimension. The names are read in the same order WriteXml writes
        /// them.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            var aReader = reader as XmlExtendedReader;
            _ShowGrid = aReader.ReadBool("ShowGrid", _ShowGrid);
            _Mode = (EVGridMode)aReader.ReadEnum("Mode", typeof(EVGridMode));
            _SimpleGridSpacing = aReader.ReadDouble("SimpleGridSpacing", _SimpleGridSpacing);
            _SnapToGrid = aReader.ReadBool("SnapToGrid", _SnapToGrid);
            _GridDimension = (EVGridDimension)aReader.ReadEnum("GridDimension", typeof(EVGridDimension));
        }

        /// <summary>
        /// Writes the same five settings by name through XmlExtendedWriter. Any other writer makes
        /// the "as" cast yield null.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            var aWriter = writer as XmlExtendedWriter;
            aWriter.WriteValue("ShowGrid", this._ShowGrid);
            aWriter.WriteValue("Mode", this._Mode);
            aWriter.WriteValue("SimpleGridSpacing", this._SimpleGridSpacing);
            aWriter.WriteValue("SnapToGrid", this._SnapToGrid);
            aWriter.WriteValue("GridDimension", this._GridDimension);
        }
        #endregion
    }
}
