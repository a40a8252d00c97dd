using System;

namespace Galmevo.Utils.IO
{
    public static class MedianFilter
    {
        /// <summary>
        /// Running median: each output is the median of the input values in a window of width
        /// values centred on it; the window is cut short at the two ends.
        /// </summary>
        public static double[] Filter(double[] data, int width)
        {
            double[] result = new double[data.Length];
            int half = Math.Max(width, 1) / 2;
            for (int i = 0; i < data.Length; i++)
            {
                int start = Math.Max(0, i - half);
                int end = Math.Min(data.Length - 1, i + half);
                double[] window = new double[end - start + 1];
                Array.Copy(data, start, window, 0, window.Length);
                Array.Sort(window);
                int n = window.Length;
                result[i] = (n % 2 == 1) ? window[n / 2] : (window[n / 2 - 1] + window[n / 2]) / 2.0;
            }
            return result;
        }
    }
}
