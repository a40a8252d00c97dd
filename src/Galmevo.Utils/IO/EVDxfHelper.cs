using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using Galmevo.EVLibrary;

namespace Galmevo.Utils.IO
{
    /// <summary>
    /// Writes DXF (ASCII) entity data into a StringBuilder: each group is its code on one line and
    /// its value on the next. Coordinates are written in display length units (UnitsMgr) with
    /// invariant formatting; colour is the ACI number of group 62.
    /// </summary>
    public static class EVDxfHelper
    {
        /// <summary>Horizontal text justification, DXF group 72.</summary>
        public enum DxfHorizTextAlignment
        {
            Center = 1
        }

        /// <summary>Vertical text justification, DXF group 73.</summary>
        public enum DxfVertTextAlignment
        {
            Bottom = 1,
            Middle = 2
        }

        private const string InvalidLayerChars = "<>/\\\":;?*|=',";

        public static void WriteGroup(StringBuilder sb, int code, string value)
        {
            sb.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append(value).Append("\r\n");
        }

        public static void WriteGroup(StringBuilder sb, int code, int value)
        {
            WriteGroup(sb, code, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void WriteGroup(StringBuilder sb, int code, double value)
        {
            WriteGroup(sb, code, value.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>The name with the characters DXF does not allow in layer names replaced by '_'.</summary>
        public static string ValidDxfLayerName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "0";
            StringBuilder result = new StringBuilder(name.Length);
            foreach (char c in name.Trim())
                result.Append(InvalidLayerChars.IndexOf(c) >= 0 || char.IsControl(c) ? '_' : c);
            return result.ToString();
        }

        /// <summary>The size of the text in a plain 10-point sans-serif font (only its proportions matter).</summary>
        public static SizeF MeasureString(string text)
        {
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font font = new Font(FontFamily.GenericSansSerif, 10f))
            {
                return g.MeasureString(text, font);
            }
        }

        private static void WriteHeader(StringBuilder sb, string entity, string layer, int color)
        {
            WriteGroup(sb, 0, entity);
            WriteGroup(sb, 8, ValidDxfLayerName(layer));
            WriteGroup(sb, 62, color);
        }

        /// <summary>Writes a point in display units as groups 10+offset, 20+offset and 30+offset.</summary>
        private static void WriteCoords(StringBuilder sb, int offset, double x, double y, double z)
        {
            WriteGroup(sb, 10 + offset, UnitsMgr.Convert(x, UnitType.Length));
            WriteGroup(sb, 20 + offset, UnitsMgr.Convert(y, UnitType.Length));
            WriteGroup(sb, 30 + offset, UnitsMgr.Convert(z, UnitType.Length));
        }

        public static void WriteDxfPoint(StringBuilder sb, string layer, int color, T3DVector pt)
        {
            WriteHeader(sb, "POINT", layer, color);
            WriteCoords(sb, 0, pt.X, pt.Y, pt.Z);
        }

        /// <summary>A LINE from p1 to p2; lineType 0 is continuous (BYLAYER), otherwise DASHED.</summary>
        public static void WriteDXFLineSegment(StringBuilder sb, string layer, int color, T3DVector p1, T3DVector p2, int lineType)
        {
            WriteHeader(sb, "LINE", layer, color);
            if (lineType != 0)
                WriteGroup(sb, 6, "DASHED");
            WriteCoords(sb, 0, p1.X, p1.Y, p1.Z);
            WriteCoords(sb, 1, p2.X, p2.Y, p2.Z);
        }

        /// <summary>A 3D POLYLINE with one VERTEX per point and a SEQEND; closed sets bit 1 of group 70.</summary>
        public static void WriteDxfPolyline(StringBuilder sb, string layer, int color, List<T3DVector> pts, bool closed)
        {
            WriteHeader(sb, "POLYLINE", layer, color);
            WriteGroup(sb, 66, 1);
            WriteCoords(sb, 0, 0.0, 0.0, 0.0);
            WriteGroup(sb, 70, closed ? 9 : 8);
            foreach (T3DVector pt in pts)
            {
                WriteGroup(sb, 0, "VERTEX");
                WriteGroup(sb, 8, ValidDxfLayerName(layer));
                WriteCoords(sb, 0, pt.X, pt.Y, pt.Z);
                WriteGroup(sb, 70, 32);
            }
            WriteGroup(sb, 0, "SEQEND");
            WriteGroup(sb, 8, ValidDxfLayerName(layer));
        }

        /// <summary>
        /// A single-line TEXT. bearing is the compass bearing (radians, clockwise from +Y) of the
        /// text's up direction, so the DXF rotation is its negative in degrees. normal is the
        /// text plane's normal (the DXF extrusion); the insertion point is written in the object
        /// coordinate system it defines.
        /// </summary>
        public static void WriteDxfText(StringBuilder sb, string layer, int color, T3DVector pt, string text, double height, double bearing, T3DVector normal)
        {
            WriteHeader(sb, "TEXT", layer, color);
            WriteInsertion(sb, pt, normal);
            WriteGroup(sb, 40, UnitsMgr.Convert(height, UnitType.Length));
            WriteGroup(sb, 1, text);
            WriteGroup(sb, 50, Rotation(bearing));
            WriteExtrusion(sb, normal);
        }

        /// <summary>As WriteDxfText, as an MTEXT whose line breaks become \P.</summary>
        public static void WriteDxfMultiText(StringBuilder sb, string layer, int color, T3DVector pt, string text, double height, double bearing, T3DVector normal)
        {
            WriteHeader(sb, "MTEXT", layer, color);
            WriteCoords(sb, 0, pt.X, pt.Y, pt.Z);
            WriteGroup(sb, 40, UnitsMgr.Convert(height, UnitType.Length));
            WriteGroup(sb, 71, 1);
            WriteGroup(sb, 1, text.Replace("\r\n", "\\P").Replace("\n", "\\P").Replace("\r", "\\P"));
            WriteGroup(sb, 50, Rotation(bearing));
            WriteExtrusion(sb, normal);
        }

        /// <summary>
        /// A TEXT in the XY plane justified about pt: the alignment point (group 11) and the
        /// insertion point are both pt.
        /// </summary>
        public static void WriteDxfTextAligned(StringBuilder sb, string layer, int color, T3DVector pt, string text, float height, double bearing,
            DxfHorizTextAlignment horiz, DxfVertTextAlignment vert)
        {
            WriteHeader(sb, "TEXT", layer, color);
            WriteCoords(sb, 0, pt.X, pt.Y, pt.Z);
            WriteGroup(sb, 40, UnitsMgr.Convert(height, UnitType.Length));
            WriteGroup(sb, 1, text);
            WriteGroup(sb, 50, Rotation(bearing));
            WriteGroup(sb, 72, (int)horiz);
            WriteCoords(sb, 1, pt.X, pt.Y, pt.Z);
            WriteGroup(sb, 73, (int)vert);
        }

        private static double Rotation(double bearing)
        {
            double degrees = -bearing * 180.0 / Math.PI;
            degrees %= 360.0;
            if (degrees < 0)
                degrees += 360.0;
            return degrees;
        }

        private static bool IsWorldZ(T3DVector normal)
        {
            return normal == null || (Math.Abs(normal.X) < 1e-9 && Math.Abs(normal.Y) < 1e-9 && normal.Z > 0);
        }

        private static void WriteExtrusion(StringBuilder sb, T3DVector normal)
        {
            if (IsWorldZ(normal))
                return;
            T3DVector n = normal.Normalized();
            WriteGroup(sb, 210, n.X);
            WriteGroup(sb, 220, n.Y);
            WriteGroup(sb, 230, n.Z);
        }

        /// <summary>The point in the object coordinate system of normal (DXF's arbitrary axis algorithm).</summary>
        private static void WriteInsertion(StringBuilder sb, T3DVector pt, T3DVector normal)
        {
            if (IsWorldZ(normal))
            {
                WriteCoords(sb, 0, pt.X, pt.Y, pt.Z);
                return;
            }
            T3DVector n = normal.Normalized();
            T3DVector ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64)
                ? T3DVector.CrossProduct(new T3DVector(0, 1, 0), n)
                : T3DVector.CrossProduct(new T3DVector(0, 0, 1), n);
            ax.Normalize();
            T3DVector ay = T3DVector.CrossProduct(n, ax);
            ay.Normalize();
            WriteCoords(sb, 0, pt.DotProduct(ax), pt.DotProduct(ay), pt.DotProduct(n));
        }
    }
}
