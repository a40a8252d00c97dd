using System;

namespace Galmevo.Utils
{
    /// <summary>
    /// The kind of quantity a value is. Lengths (Length, Distance, Tunnel_Dimensions, Meters)
    /// are held in metres, areas in square metres and angles (Angle, Bearing, Degrees) in radians.
    /// </summary>
    public enum UnitType
    {
        Length,
        Distance,
        Tunnel_Dimensions,
        Meters,
        Area,
        Angle,
        Bearing,
        Degrees
    }

    /// <summary>
    /// Converts values between the stored units (metres, radians) and the units shown to the user:
    /// metres or feet, and degrees. Metric by default.
    /// </summary>
    public static class UnitsMgr
    {
        private const double FeetPerMetre = 1.0 / 0.3048;

        /// <summary>Lengths are shown in metres when true, in feet otherwise.</summary>
        public static bool IsMetric { get; set; } = true;

        /// <summary>In imperial units, DisplayStrWithUnits shows lengths as feet and inches.</summary>
        public static bool ImperialFeetAndInches { get; set; }

        private static bool IsLength(UnitType type)
        {
            return type == UnitType.Length || type == UnitType.Distance || type == UnitType.Tunnel_Dimensions
                || type == UnitType.Meters;
        }

        private static bool IsAngle(UnitType type)
        {
            return type == UnitType.Angle || type == UnitType.Bearing || type == UnitType.Degrees;
        }

        /// <summary>The factor from a stored value to a displayed one.</summary>
        private static double Factor(UnitType type)
        {
            if (IsAngle(type))
                return 180.0 / Math.PI;
            if (IsMetric)
                return 1.0;
            if (type == UnitType.Area)
                return FeetPerMetre * FeetPerMetre;
            return FeetPerMetre;
        }

        /// <summary>A stored value in the units shown to the user.</summary>
        public static double Convert(double value, UnitType type)
        {
            return value * Factor(type);
        }

        /// <summary>A value entered in the units shown to the user, back in stored units.</summary>
        public static double ConvertExternal(double value, UnitType type)
        {
            return value / Factor(type);
        }

        /// <summary>The abbreviation of the displayed unit.</summary>
        public static string UnitStr(UnitType type)
        {
            if (IsAngle(type))
                return "°";
            if (type == UnitType.Area)
                return IsMetric ? "m²" : "ft²";
            return IsMetric ? "m" : "ft";
        }

        /// <summary>
        /// The converted value formatted with fmt and followed by its unit; imperial lengths with
        /// ImperialFeetAndInches set come out as feet and inches, e.g. 12' 3.50".
        /// </summary>
        public static string DisplayStrWithUnits(double value, UnitType type, string fmt)
        {
            if (!IsMetric && ImperialFeetAndInches && IsLength(type))
            {
                double feet = Convert(value, type);
                int sign = feet < 0 ? -1 : 1;
                feet = Math.Abs(feet);
                double whole = Math.Floor(feet);
                double inches = (feet - whole) * 12.0;
                if (Math.Round(inches, 6) >= 12.0)
                {
                    whole += 1.0;
                    inches = 0.0;
                }
                return string.Format("{0}{1}' {2}\"", sign < 0 ? "-" : "", whole, inches.ToString(fmt));
            }
            return Convert(value, type).ToString(fmt) + " " + UnitStr(type);
        }

        /// <summary>A bearing in radians brought into the range [0, 2π).</summary>
        public static double BearingAngleRange(double angle)
        {
            return Galmevo.EVLibrary.EVVectorLib.LimitAngleRange2PI(angle);
        }
    }
}
