/*
 * Multiplies a sampled signal element by element by a uniform window or by a one-, three- or
 * four-term cosine-sum window, and returns the product in a new container. The input itself is
 * left unchanged. Each 1D overload first fills a window of Length + 1 points in parallel, then
 * multiplies the first Length points into the result in a second parallel loop that starts once
 * the first has finished. The matrix overloads apply the same window down every column. The 2D
 * array overloads convert to a matrix, call the matrix overload and convert back.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Every method allocates its own window and result, so concurrent calls share no state.
    /// </summary>
    internal static class Time_Windowing
    {
        /// <summary>
        /// Because every window point is 1.0, the result holds the input's values in a newly built
        /// vector; for example, [3, -2] gives [3, -2].
        /// </summary>
        public static Vector<double> Uniform(Vector<double> time)
        {
            var Length = time.Count;
            Vector<double> m_time = Vector<double>.Build.Dense(Length);
            // An empty input returns an empty vector at once, and the cosine windows use the same
            // guard so that Length is never zero as a divisor.
            if (Length == 0) return m_time;
            // The window has one point more than the signal; index Length is filled but never
            // read, because the multiply loop stops at m_time.Count.
            Vector<double> w = Vector<double>.Build.Dense(Length + 1);

            // Partitioner.Create(0, n) splits [0, n) into disjoint index ranges, so each element
            // of w is written by exactly one task and no locking is needed.
            var rangePartitioner = Partitioner.Create(0, w.Count);
            // Parallel.ForEach returns only after every range has been processed, which guarantees
            // w is complete before the second loop reads it.
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    w[i] = 1.0;
                }
            });

            // The second partitioner covers only the signal length, so w[Length] is skipped.
            rangePartitioner = Partitioner.Create(0, m_time.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_time[i] = time[i] * w[i];
                }
            });

            return m_time;
        }

        /// <summary>
        /// Windows each column independently with the same window, since the window depends only on
        /// RowCount; a 3 x 2 input has each of its two columns scaled by the same 3 points.
        /// </summary>
        public static Matrix<double> Uniform(Matrix<double> time)
        {
            int ncol = time.ColumnCount;
            Matrix<double> m_time = Matrix<double>.Build.Dense(time.RowCount, ncol);
            // Zero rows returns an empty RowCount x ncol matrix; zero columns passes this check
            // and the column loop simply never runs.
            if (time.RowCount == 0) return m_time;

            // Columns are processed one after another; only the rows inside a column are split
            // across tasks, and each task writes only its own m_time[i, n] cells.
            for (int n = 0; n < ncol; n++)
            {
                var Length = time.RowCount;
                // A new window is allocated for each column, so nothing carries over between
                // columns.
                Vector<double> w = Vector<double>.Build.Dense(Length + 1);

                var rangePartitioner = Partitioner.Create(0, w.Count);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        w[i] = 1.0;
                    }
                });

                rangePartitioner = Partitioner.Create(0, m_time.RowCount);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_time[i, n] = time[i, n] * w[i];
                    }
                });
            }
            return m_time;
        }

        /// <summary>
        /// The window is w[i] = 1 - cos(2πi/Length), ranging from 0 to 2; with Length = 4 the
        /// points read are 0, 1, 2, 1, while w[4] = 0 is computed but unused.
        /// </summary>
        public static Vector<double> Hanning(Vector<double> time)
        {
            var Length = time.Count;
            Vector<double> m_time = Vector<double>.Build.Dense(Length);
            if (Length == 0) return m_time;
            Vector<double> w = Vector<double>.Build.Dense(Length + 1);

            var rangePartitioner = Partitioner.Create(0, w.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Length is never 0 here, because an empty input returns the empty result
                    // before the window is built.
                    w[i] = 1.0 - 1 * Math.Cos(2 * Math.PI * i / Length);
                }
            });

            rangePartitioner = Partitioner.Create(0, m_time.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_time[i] = time[i] * w[i];
                }
            });

            return m_time;
        }

        /// <summary>
        /// Uses the same one-term cosine window as the vector overload, built once per column from
        /// RowCount and applied down column n.
        /// </summary>
        public static Matrix<double> Hanning(Matrix<double> time)
        {
            int ncol = time.ColumnCount;
            Matrix<double> m_time = Matrix<double>.Build.Dense(time.RowCount, ncol);
            if (time.RowCount == 0) return m_time;

            for (int n = 0; n < ncol; n++)
            {
                var Length = time.RowCount;
                Vector<double> w = Vector<double>.Build.Dense(Length + 1);

                var rangePartitioner = Partitioner.Create(0, w.Count);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // The expression is evaluated in double because Math.PI is a double, so i
                        // / Length is never an integer division; for i = 1 and Length = 4 the
                        // argument is π/2.
                        w[i] = 1.0 - 1 * Math.Cos(2 * Math.PI * i / Length);
                    }
                });

                rangePartitioner = Partitioner.Create(0, m_time.RowCount);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_time[i, n] = time[i, n] * w[i];
                    }
                });
            }
            return m_time;
        }

        /// <summary>
        /// Three-term cosine sum with alternating signs; at i = 0 it evaluates to 1 - 1.23741757 +
        /// 0.24343057 - 0.00304230 ≈ 0.00297, and at i = Length/2, where the cosines are -1, 1, -1,
        /// it peaks at about 2.48389.
        /// </summary>
        public static Vector<double> KaiserBessel(Vector<double> time)
        {
            var Length = time.Count;
            Vector<double> m_time = Vector<double>.Build.Dense(Length);
            if (Length == 0) return m_time;
            Vector<double> w = Vector<double>.Build.Dense(Length + 1);

            var rangePartitioner = Partitioner.Create(0, w.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Each cosine runs at a whole multiple of 2πi/Length, so the window is
                    // symmetric, w[i] = w[Length - i], and w[Length] repeats w[0].
                    w[i] = 1.0 - 1.23741757 * Math.Cos(2 * Math.PI * i / Length) + 0.24343057 * Math.Cos(4 * Math.PI *
                    i / Length) - 0.00304230 * Math.Cos(6 * Math.PI * i / Length);
                }
            });

            rangePartitioner = Partitioner.Create(0, m_time.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_time[i] = time[i] * w[i];
                }
            });

            return m_time;
        }

        /// <summary>
        /// Applies the three-term window of the vector overload down every column, building an
        /// identical window for each column.
        /// </summary>
        public static Matrix<double> KaiserBessel(Matrix<double> time)
        {
            int ncol = time.ColumnCount;
            Matrix<double> m_time = Matrix<double>.Build.Dense(time.RowCount, ncol);
            if (time.RowCount == 0) return m_time;

            for (int n = 0; n < ncol; n++)
            {
                var Length = time.RowCount;
                Vector<double> w = Vector<double>.Build.Dense(Length + 1);

                var rangePartitioner = Partitioner.Create(0, w.Count);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        w[i] = 1.0 - 1.23741757 * Math.Cos(2 * Math.PI * i / Length) + 0.24343057 * Math.Cos(4 * Math.PI *
                        i / Length) - 0.00304230 * Math.Cos(6 * Math.PI * i / Length);
                    }
                });

                rangePartitioner = Partitioner.Create(0, m_time.RowCount);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_time[i, n] = time[i, n] * w[i];
                    }
                });
            }
            return m_time;
        }

        /// <summary>
        /// Four-term cosine sum; at i = 0 the terms give about -0.00195, so the first output sample
        /// is scaled by a small negative factor, and at i = Length/2 the sum reaches about 4.63867.
        /// </summary>
        public static Vector<double> Flattop(Vector<double> time)
        {
            var Length = time.Count;
            Vector<double> m_time = Vector<double>.Build.Dense(Length);
            if (Length == 0) return m_time;
            Vector<double> w = Vector<double>.Build.Dense(Length + 1);

            var rangePartitioner = Partitioner.Create(0, w.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // With harmonics 1 to 4 of 2πi/Length this window is symmetric too; with
                    // Length = 2, w[1] = 1 + 1.93261719 + 1.28613281 + 0.38769531 + 0.03222656.
                    w[i] = 1.0 - 1.93261719 * Math.Cos(2 * Math.PI * i / Length) + 1.28613281 * Math.Cos(4 * Math.PI *
                    i / Length) - 0.38769531 * Math.Cos(6 * Math.PI * i / Length) + 0.03222656 * Math.Cos(8 *
                    Math.PI * i / Length);
                }
            });

            rangePartitioner = Partitioner.Create(0, m_time.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_time[i] = time[i] * w[i];
                }
            });

            return m_time;
        }

        /// <summary>
        /// Matrix form of the four-term window, in which every column is scaled by the same
        /// RowCount-point factors.
        /// </summary>
        public static Matrix<double> Flattop(Matrix<double> time)
        {
            int ncol = time.ColumnCount;
            Matrix<double> m_time = Matrix<double>.Build.Dense(time.RowCount, ncol);
            if (time.RowCount == 0) return m_time;

            for (int n = 0; n < ncol; n++)
            {
                var Length = time.RowCount;
                Vector<double> w = Vector<double>.Build.Dense(Length + 1);

                var rangePartitioner = Partitioner.Create(0, w.Count);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        w[i] = 1.0 - 1.93261719 * Math.Cos(2 * Math.PI * i / Length) + 1.28613281 * Math.Cos(4 * Math.PI *
                        i / Length) - 0.38769531 * Math.Cos(6 * Math.PI * i / Length) + 0.03222656 * Math.Cos(8 *
                        Math.PI * i / Length);
                    }
                });

                rangePartitioner = Partitioner.Create(0, m_time.RowCount);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_time[i, n] = time[i, n] * w[i];
                    }
                });
            }
            return m_time;
        }

        //----------------------------------------------------------------------------------
        // Same functions but for double[] and double[,] arrays instead of Vector<double>
        //----------------------------------------------------------------------------------

        public static double[] Uniform(double[] time)
        {
            // Mirrors the vector overload with plain arrays for input and output, while still
            // building the window as a MathNet vector; a null array throws at time.Length before
            // anything is allocated.
            int Length = time.Length;
            double[] m_time = new double[Length];
            if (Length == 0) return m_time;
            Vector<double> w = Vector<double>.Build.Dense(Length + 1);

            var rangePartitioner = Partitioner.Create(0, w.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    w[i] = 1.0;
                }
            });

            rangePartitioner = Partitioner.Create(0, m_time.Length);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Only the first Length window points are read, so the extra point at
                    // w[Length] never reaches the result.
                    m_time[i] = time[i] * w[i];
                }
            });

            return m_time;
        }

        /// <summary>
        /// DenseOfArray builds a matrix from the array, the matrix overload windows each column,
        /// and ToArray returns a rectangular array of the same shape.
        /// </summary>
        public static double[,] Uniform(double[,] time)
        {
            Matrix<double> m_time = Uniform(Matrix<double>.Build.DenseOfArray(time));
            return m_time.ToArray();
        }

        /// <summary>
        /// Array counterpart of the one-term cosine window; with Length = 2 the points read are
        /// w[0] = 0 and w[1] = 2, so [5, 5] becomes [0, 10].
        /// </summary>
        public static double[] Hanning(double[] time)
        {
            int Length = time.Length;
            double[] m_time = new double[Length];
            if (Length == 0) return m_time;
            Vector<double> w = Vector<double>.Build.Dense(Length + 1);

            var rangePartitioner = Partitioner.Create(0, w.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // The early return above keeps Length, the divisor here, at least 1.
                    w[i] = 1.0 - 1 * Math.Cos(2 * Math.PI * i / Length);
                }
            });

            rangePartitioner = Partitioner.Create(0, m_time.Length);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_time[i] = time[i] * w[i];
                }
            });

            return m_time;
        }

        /// <summary>
        /// Columns of the 2D array are treated as separate signals, each scaled by the same
        /// one-term cosine window in the matrix overload.
        /// </summary>
        public static double[,] Hanning(double[,] time)
        {
            Matrix<double> m_time = Hanning(Matrix<double>.Build.DenseOfArray(time));
            return m_time.ToArray();
        }

        /// <summary>
        /// Array counterpart of the three-term window; with Length = 1 only w[0] ≈ 0.00297 is read,
        /// so a single sample is scaled almost to zero.
        /// </summary>
        public static double[] KaiserBessel(double[] time)
        {
            int Length = time.Length;
            double[] m_time = new double[Length];
            if (Length == 0) return m_time;
            Vector<double> w = Vector<double>.Build.Dense(Length + 1);

            var rangePartitioner = Partitioner.Create(0, w.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    w[i] = 1.0 - 1.23741757 * Math.Cos(2 * Math.PI * i / Length) + 0.24343057 * Math.Cos(4 * Math.PI *
                    i / Length) - 0.00304230 * Math.Cos(6 * Math.PI * i / Length);
                }
            });

            rangePartitioner = Partitioner.Create(0, m_time.Length);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_time[i] = time[i] * w[i];
                }
            });

            return m_time;
        }

        /// <summary>
        /// Converts to a matrix and back, so the columns of the array are windowed one at a time.
        /// </summary>
        public static double[,] KaiserBessel(double[,] time)
        {
            Matrix<double> m_time = KaiserBessel(Matrix<double>.Build.DenseOfArray(time));
            return m_time.ToArray();
        }

        /// <summary>
        /// Array counterpart of the four-term window; with Length = 1 only w[0] ≈ -0.00195 is read,
        /// so a lone sample comes back greatly reduced and with its sign flipped.
        /// </summary>
        public static double[] Flattop(double[] time)
        {
            int Length = time.Length;
            double[] m_time = new double[Length];
            if (Length == 0) return m_time;
            Vector<double> w = Vector<double>.Build.Dense(Length + 1);

            var rangePartitioner = Partitioner.Create(0, w.Count);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    w[i] = 1.0 - 1.93261719 * Math.Cos(2 * Math.PI * i / Length) + 1.28613281 * Math.Cos(4 * Math.PI *
                    i / Length) - 0.38769531 * Math.Cos(6 * Math.PI * i / Length) + 0.03222656 * Math.Cos(8 *
                    Math.PI * i / Length);
                }
            });

            rangePartitioner = Partitioner.Create(0, m_time.Length);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_time[i] = time[i] * w[i];
                }
            });

            return m_time;

        }

        /// <summary>
        /// Same matrix round trip as the other 2D overloads, applying the four-term window down
        /// each column.
        /// </summary>
        public static double[,] Flattop(double[,] time)
        {
            Matrix<double> m_time = Flattop(Matrix<double>.Build.DenseOfArray(time));
            return m_time.ToArray();
        }

    }
}
