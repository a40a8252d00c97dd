using System;
using System.Drawing;

namespace Galmevo.Utils
{
    public static class Utilities
    {
        /// <summary>
        /// A "nice" number near x: 1, 2 or 5 (or 10) times a power of ten. With round the nearest
        /// such number is taken, otherwise the smallest one not below x.
        /// </summary>
        public static double NiceNum(float x, bool round)
        {
            double exponent = Math.Floor(Math.Log10(x));
            double power = Math.Pow(10.0, exponent);
            double fraction = x / power;
            double nice;
            if (round)
            {
                if (fraction < 1.5) nice = 1.0;
                else if (fraction < 3.0) nice = 2.0;
                else if (fraction < 7.0) nice = 5.0;
                else nice = 10.0;
            }
            else
            {
                if (fraction <= 1.0) nice = 1.0;
                else if (fraction <= 2.0) nice = 2.0;
                else if (fraction <= 5.0) nice = 5.0;
                else nice = 10.0;
            }
            return nice * power;
        }

        /// <summary>
        /// Picks a nice axis step for the data range min..max with about maxDivisions steps:
        /// minRange is min rounded down to a multiple of spacing, divisions the number of steps
        /// that cover max, and digits the decimals a label at that step needs.
        /// </summary>
        public static void ScaleData(double min, double max, int maxDivisions, out double minRange, out double spacing, out int divisions, out int digits)
        {
            double range = NiceNum((float)(max - min), false);
            spacing = NiceNum((float)(range / Math.Max(maxDivisions - 1, 1)), true);
            double first = Math.Floor(min / spacing);
            minRange = first * spacing;
            divisions = (int)(Math.Ceiling(max / spacing) - first);
            digits = (int)Math.Max(-Math.Floor(Math.Log10(spacing)), 0.0);
        }

        /// <summary>The grey of the same brightness (luma), keeping the alpha.</summary>
        public static Color ColorToGray(Color color)
        {
            int grey = (int)Math.Round(0.299 * color.R + 0.587 * color.G + 0.114 * color.B);
            if (grey > 255) grey = 255;
            return Color.FromArgb(color.A, grey, grey, grey);
        }
    }
}
