/*
 * Solves a square linear system by Gaussian elimination with partial pivoting, working on copies
 * so the stored matrix and the caller's b stay unchanged. Rows are filled with SetRow before
 * SolveWith is called.
 */
using System;

namespace Galmevo.Utils
{
    /// <summary>
    /// A dense matrix of doubles with a linear solve.
    /// </summary>
    public class MatrixOfDouble
    {
        private readonly double[,] _Values;

        public MatrixOfDouble(int rows, int columns)
        {
            _Values = new double[rows, columns];
        }

        public void SetRow(int row, double[] values)
        {
            for (int c = 0; c < _Values.GetLength(1); c++)
                _Values[row, c] = values[c];
        }

        /// <summary>
        /// Solves this * x = b for x (a square matrix of b's size), by Gaussian elimination with partial pivoting.
        /// Throws InvalidOperationException when the matrix is singular.
        /// </summary>
        public double[] SolveWith(double[] b)
        {
            int n = b.Length;
            // The matrix and b are cloned, so the same matrix can be solved again with another
            // right-hand side.
            double[,] a = (double[,])_Values.Clone();
            double[] x = (double[])b.Clone();
            for (int col = 0; col < n; col++)
            {
                // Picks the row with the largest absolute entry in this column to limit rounding
                // growth.
                int pivot = col;
                for (int r = col + 1; r < n; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                        pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-300)
                    throw new InvalidOperationException("The matrix is singular");
                if (pivot != col)
                {
                    for (int c = 0; c < n; c++)
                    {
                        double t = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = t;
                    }
                    // The right-hand side is swapped with its row so each equation stays paired.
                    double tb = x[col]; x[col] = x[pivot]; x[pivot] = tb;
                }
                for (int r = col + 1; r < n; r++)
                {
                    // Example: a[r,col]=6 and pivot 2 give f=3, and subtracting 3 times the pivot
                    // row zeros a[r,col].
                    double f = a[r, col] / a[col, col];
                    if (f == 0)
                        continue;
                    for (int c = col; c < n; c++)
                        a[r, c] -= f * a[col, c];
                    x[r] -= f * x[col];
                }
            }
            // Back substitution on the upper triangle, from the last row upwards.
            for (int r = n - 1; r >= 0; r--)
            {
                double sum = x[r];
                for (int c = r + 1; c < n; c++)
                    sum -= a[r, c] * x[c];
                x[r] = sum / a[r, r];
            }
            return x;
        }
    }
}
