/*
 * Folds one new measurement into a running result, for scalars, vectors and matrices of real or
 * complex values, in MathNet form or as plain arrays. Three rules are offered: a linear running
 * mean weighted by the measurement count, an exponential update whose weight comes from a time
 * ratio or a count, and a max hold that keeps the larger value per element. The class holds no
 * state, so the caller keeps the last returned buffer and passes it back as previousavg on the
 * next call, with the count advanced as needed. Element-wise overloads split the index range with
 * Partitioner and fill a freshly built output in parallel, while the 2D array overloads convert to
 * MathNet matrices and delegate to the matrix overloads.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace SignalProcessing.Library
{
    /// <summary>
    /// The shown overloads only read previousavg and newitem and write to an output they build
    /// themselves. In the parallel loops each index falls in exactly one range, so no two workers
    /// write the same element and no locking is used.
    /// </summary>
    internal static class Averaging
    {
        #region Linear function

        /// <summary>
        /// Weights the old mean by (n-1)/n and the new value by 1/n, which turns the mean of n-1
        /// items into the mean of n. For n=4, previousavg=10 and newitem=2, the result is 0.75*10 +
        /// 2/4 = 8. With n=1 the old mean gets weight 0 and the result is newitem, so the first
        /// call does not depend on previousavg.
        /// </summary>
        public static double Linear(int nextavgsnumber, double previousavg, double newitem)
        {
            // This is linear average function, nextavg is calculated
            // as and avg of previousavg (vector) and new item (item)
            // it keeps virtualy constant contribution of both nextavgsnumber-1
            // old avg, and new vector (item added in the quation)

            double nextavg = ((nextavgsnumber - 1) / (double)nextavgsnumber) *
                 previousavg + (newitem / nextavgsnumber);

            return nextavg;
        }

        /// <summary>
        /// Applies the same (n-1)/n and 1/n weights element by element. The output length comes
        /// from previousavg, and newitem is read at the same indices, so it needs at least that
        /// many elements.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Vector<double> Linear(
            int nextavgsnumber,
            MathNet.Numerics.LinearAlgebra.Vector<double> previousavg,
            MathNet.Numerics.LinearAlgebra.Vector<double> newitem)
        {
            int bufsize = previousavg.Count;

            MathNet.Numerics.LinearAlgebra.Vector<double> nextavg = 
                MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(bufsize);

            // Partitioner.Create(0, bufsize) splits [0, bufsize) into contiguous index ranges, so
            // each worker runs a plain loop over its chunk instead of invoking a delegate per
            // element. A zero-length buffer makes Create throw ArgumentOutOfRangeException.
            var rangePartitioner = Partitioner.Create(0, bufsize);

            // Parallel.ForEach returns only after every range is done, so nextavg is complete when
            // returned; an exception thrown inside any range surfaces as an AggregateException.
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                // Item1 is the inclusive start and Item2 the exclusive end of this worker's range.
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // The (double) cast keeps the weight fractional; without it (n-1)/n would be
                    // integer division and give 0 for every n above 1, leaving only newitem/n.
                    nextavg[i] =((nextavgsnumber - 1) / (double)nextavgsnumber) *
                                previousavg[i] + (newitem[i] / nextavgsnumber);
                }
            });

            return nextavg;
        }

        /// <summary>
        /// Works one column at a time and fills the rows of that column in parallel. The output
        /// shape comes from previousavg and the row range from newitem, so both matrices are
        /// expected to share a shape. With zero columns the loop body never runs and a zero-filled
        /// matrix of that shape is returned.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Matrix<double> Linear(
            int nextavgsnumber,
            MathNet.Numerics.LinearAlgebra.Matrix<double> previousavg,
            MathNet.Numerics.LinearAlgebra.Matrix<double> newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<double> nextavg =
                MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(
                    previousavg.RowCount, previousavg.ColumnCount);
            
            // Here r is the column index. Each column's Parallel.ForEach finishes before the next
            // column starts, so parallel work happens only within one column at a time.
            for (int r = 0; r < previousavg.ColumnCount; r++)
            {
                int bufsize = newitem.RowCount;

                var rangePartitioner = Partitioner.Create(0, bufsize);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // The lambda captures the loop variable r; it sees the right column
                        // because Parallel.ForEach blocks until this column is finished, before r
                        // is incremented.
                        nextavg[i, r] = ((nextavgsnumber - 1) / (double)nextavgsnumber) *
                                previousavg[i, r] + (newitem[i, r] / nextavgsnumber);
                    }
                });
            }

            return nextavg;
        }

        /// <summary>
        /// Same running mean for complex elements. The weight is built as Complex(n,0) minus 1,
        /// divided by n, which is (n-1)/n with a zero imaginary part, so real and imaginary parts
        /// are averaged independently. For n=2, previous 2+2i and new 4 give 0.5*(2+2i) + 4/2 =
        /// 3+1i.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> Linear(
            int nextavgsnumber,
            MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> previousavg,
            MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> newitem)
        {
            int bufsize = previousavg.Count;

            MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> nextavg =
                MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex>.Build.Dense(bufsize);

            var rangePartitioner = Partitioner.Create(0, bufsize);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Because the arithmetic is in Complex, subtracting 1 and dividing by the int
                    // nextavgsnumber are done as floating operations, so no cast is needed to
                    // avoid integer division.
                    nextavg[i] = ((new System.Numerics.Complex(nextavgsnumber, 0) - 1) /
                        nextavgsnumber) * previousavg[i] + newitem[i] / nextavgsnumber;
                }
            });

            return nextavg;
        }

        /// <summary>
        /// Column-by-column version of the complex vector update, with rows of each column filled
        /// in parallel; shapes follow the same rules as the Matrix&lt;double&gt; overload.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> Linear(
            int nextavgsnumber,
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> previousavg,
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> nextavg =
                MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex>.Build.Dense(
                    previousavg.RowCount, previousavg.ColumnCount);

            for (int r = 0; r < previousavg.ColumnCount; r++)
            {
                int bufsize = newitem.RowCount;

                var rangePartitioner = Partitioner.Create(0, bufsize);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        nextavg[i, r] = ((new System.Numerics.Complex(nextavgsnumber, 0) - 1) /
                            nextavgsnumber) * previousavg[i, r] + newitem[i, r] / nextavgsnumber;
                    }
                });
            }

            return nextavg;
        }

        /// <summary>
        /// Plain double array form of the vector update; the result is a new array of
        /// previousavg.Length, and newitem must have at least that many elements.
        /// </summary>
        public static double[] Linear(
            int nextavgsnumber,
            double[] previousavg,
            double[] newitem)
        {
            int bufsize = previousavg.Length;

            double[] nextavg = new double[bufsize];

            var rangePartitioner = Partitioner.Create(0, bufsize);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    nextavg[i] = ((nextavgsnumber - 1) / (double)nextavgsnumber) *
                                previousavg[i] + (newitem[i] / nextavgsnumber);
                }
            });

            return nextavg;
        }

        /// <summary>
        /// Builds MathNet matrices from both arrays, runs the Matrix&lt;double&gt; overload and
        /// turns its result back into a 2D array, so element values match that overload exactly.
        /// </summary>
        public static double[,] Linear(
            int nextavgsnumber,
            double[,] previousavg,
            double[,] newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<double> nextavg =
                Averaging.Linear(nextavgsnumber,
                MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(previousavg),
                MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(newitem));

            return nextavg.ToArray();
        }

        /// <summary>
        /// Plain complex array form of the running mean, using the same complex weights as the
        /// complex vector overload.
        /// </summary>
        public static System.Numerics.Complex[] Linear(
            int nextavgsnumber,
            System.Numerics.Complex[] previousavg,
            System.Numerics.Complex[] newitem)
        {
            int bufsize = previousavg.Length;

            System.Numerics.Complex[] nextavg = new System.Numerics.Complex[bufsize];

            var rangePartitioner = Partitioner.Create(0, bufsize);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    nextavg[i] = ((new System.Numerics.Complex(nextavgsnumber, 0) - 1) /
                                    nextavgsnumber) * previousavg[i] +
                                    newitem[i] / nextavgsnumber;
                }
            });

            return nextavg;
        }

        /// <summary>
        /// Converts both complex 2D arrays to MathNet matrices, delegates to the complex matrix
        /// overload and returns its result as a new 2D array.
        /// </summary>
        public static System.Numerics.Complex[,] Linear(
            int nextavgsnumber,
            System.Numerics.Complex[,] previousavg,
            System.Numerics.Complex[,] newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> nextavg =
                Averaging.Linear(nextavgsnumber,
                MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex>.Build.
                    DenseOfArray(previousavg),
                MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex>.Build.
                    DenseOfArray(newitem));

            return nextavg.ToArray();
        }
        #endregion

        #region Exponential function

        /// <summary>
        /// The old value is weighted by alpha = 1 - 2*deltat/avgtime and the new one by 1 - alpha.
        /// For deltat=0.1 and avgtime=1, alpha is 0.8, so previous 10 and new 0 give 8. Alpha stays
        /// within 0 to 1 only while deltat is at most half of avgtime; at exactly half, alpha is 0
        /// and the result is newitem.
        /// </summary>
        public static double Exponential(double deltat, double avgtime, double previousavg, double newitem)
        {
            // Exponential averaging, previousavg is the average up to
            // the previous measurment, and newitem is the value for the present measurment
            // Old contribution falls exponentialy and include time information

            double nextavg;

            double alpha = 1 - ((2 * deltat) / avgtime);

            nextavg = alpha * previousavg + (1 - alpha) * newitem;

            return nextavg;
        }

        /// <summary>
        /// Weights the old value by alpha = exp(-2/avgsnumber) and the new one by 1 - alpha, so a
        /// larger count keeps more of the past. For avgsnumber=10, alpha is about 0.819 and
        /// previous 10 with new 0 gives about 8.19; for avgsnumber=2, alpha is about 0.368. Unlike
        /// Linear, each step keeps the fixed fraction alpha of the previous result rather than
        /// converging to an equal-weight mean.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Vector<double> Exponential(
            int avgsnumber,
            MathNet.Numerics.LinearAlgebra.Vector<double> previousavg,
            MathNet.Numerics.LinearAlgebra.Vector<double> newitem)
        {
            int bufsize = previousavg.Count;

            MathNet.Numerics.LinearAlgebra.Vector<double> nextavg =
                MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(bufsize);

            // Alpha is computed once, outside the parallel loop, and only read by the workers. The
            // -2.0 literal makes the division floating point; avgsnumber of 0 gives exp of
            // negative infinity, so alpha is 0 and the output equals newitem.
            double alpha = Math.Exp(-2.0 / avgsnumber);

            var rangePartitioner = Partitioner.Create(0, bufsize);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    nextavg[i] = alpha * previousavg[i] + (1 - alpha) * newitem[i];
                }
            });

            return nextavg;
        }

        /// <summary>
        /// Column-by-column exponential update with rows filled in parallel; output shape comes
        /// from previousavg and the row range from newitem.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Matrix<double> Exponential(
            int avgsnumber,
            MathNet.Numerics.LinearAlgebra.Matrix<double> previousavg,
            MathNet.Numerics.LinearAlgebra.Matrix<double> newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<double> nextavg =
                MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(
                previousavg.RowCount, previousavg.ColumnCount);
            
            for (int col = 0; col < previousavg.ColumnCount; col++)
            {
                int bufsize = newitem.RowCount;

                // Recomputed for every column, but the value depends only on avgsnumber, so every
                // column uses the same weight.
                double alpha = Math.Exp(-2.0 / avgsnumber);

                var rangePartitioner = Partitioner.Create(0, bufsize);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // The lambda captures col; it reads the right column because this
                        // Parallel.ForEach completes before col advances.
                        nextavg[i, col] = alpha * previousavg[i, col] + (1 - alpha) * newitem[i, col];
                    }
                });
            }

            return nextavg;
        }

        /// <summary>
        /// Alpha is a Complex with zero imaginary part, so both weights scale the real and
        /// imaginary parts equally, and 1 - alpha is formed in Complex as well.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> Exponential(
            int avgsnumber,
            MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> previousavg,
            MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> newitem)
        {
            int bufsize = previousavg.Count;

            MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> nextavg =
                MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex>.Build.Dense(bufsize);

            System.Numerics.Complex alpha = new System.Numerics.Complex(Math.Exp(-2.0 / avgsnumber), 0);

            var rangePartitioner = Partitioner.Create(0, bufsize);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    nextavg[i] = alpha * previousavg[i] + (new System.Numerics.Complex(1, 0) - alpha) * newitem[i];
                }
            });

            return nextavg;
        }

        /// <summary>
        /// Complex matrix form of the exponential update, one column at a time, with rows of each
        /// column filled in parallel.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> Exponential(
            int avgsnumber,
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> previousavg,
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> nextavg =
                MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex>.Build.Dense(
                previousavg.RowCount, previousavg.ColumnCount);

            for (int col = 0; col < previousavg.ColumnCount; col++)
            {
                int bufsize = newitem.RowCount;

                System.Numerics.Complex alpha = new System.Numerics.Complex(Math.Exp(-2.0 / avgsnumber), 0);

                var rangePartitioner = Partitioner.Create(0, bufsize);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        nextavg[i, col] = alpha * previousavg[i, col] + 
                                         (new System.Numerics.Complex(1, 0) - alpha) * newitem[i, col];
                    }
                });
            }

            return nextavg;
        }

        /// <summary>
        /// Plain double array form of the count-based exponential update; the output length follows
        /// previousavg.
        /// </summary>
        public static double[] Exponential(
            int avgsnumber,
            double[] previousavg,
            double[] newitem)
        {
            int bufsize = previousavg.Length;

            double[] nextavg = new double[bufsize];

            double alpha = Math.Exp(-2.0 / avgsnumber);
            
            var rangePartitioner = Partitioner.Create(0, bufsize);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    nextavg[i] = alpha * previousavg[i] + (1 - alpha) * newitem[i];
                }
            });

            return nextavg;
        }

        /// <summary>
        /// Converts both arrays to MathNet matrices, reuses the Matrix&lt;double&gt; exponential
        /// overload and returns a new 2D array.
        /// </summary>
        public static double[,] Exponential(
            int avgsnumber,
            double[,] previousavg,
            double[,] newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<double> nextavg = 
                Averaging.Exponential(avgsnumber,
                MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(previousavg),
                MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(newitem));

            return nextavg.ToArray();
        }

        /// <summary>
        /// Complex array form of the exponential update, with a real-valued Complex alpha shared by
        /// all workers.
        /// </summary>
        public static System.Numerics.Complex[] Exponential(
            int avgsnumber,
            System.Numerics.Complex[] previousavg,
            System.Numerics.Complex[] newitem)
        {
            int bufsize = previousavg.Length;

            System.Numerics.Complex[] nextavg = new System.Numerics.Complex[bufsize];

            System.Numerics.Complex alpha = new System.Numerics.Complex(Math.Exp(-2.0 / avgsnumber), 0);

            var rangePartitioner = Partitioner.Create(0, bufsize);

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    nextavg[i] = alpha * previousavg[i] + 
                                (new System.Numerics.Complex(1, 0) - alpha) * newitem[i];
                }
            });

            return nextavg;
        }

        /// <summary>
        /// Converts both complex 2D arrays to matrices, delegates to the complex matrix exponential
        /// overload and converts the result back.
        /// </summary>
        public static System.Numerics.Complex[,] Exponential(
            int avgsnumber,
            System.Numerics.Complex[,] previousavg,
            System.Numerics.Complex[,] newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> nextavg =
                Averaging.Exponential(avgsnumber,
                MathNet.Numerics.LinearAlgebra.Matrix
                    <System.Numerics.Complex>.Build.DenseOfArray(previousavg),
                MathNet.Numerics.LinearAlgebra.Matrix
                    <System.Numerics.Complex>.Build.DenseOfArray(newitem));

            return nextavg.ToArray();
        }
        #endregion

        #region MaxHold function

        /// <summary>
        /// Keeps, per element, the larger of the held value and the new one. A count of exactly 1
        /// starts a fresh hold: the result is a copy of newitem and previousavg is ignored, so the
        /// first measurement is not compared against whatever the previous buffer held. Any other
        /// count, including 0 or a negative number, takes the element-wise maximum.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Vector<double> MaxHold(
            int nextavgsnumber,
            MathNet.Numerics.LinearAlgebra.Vector<double> previousavg,
            MathNet.Numerics.LinearAlgebra.Vector<double> newitem)
        {
            int bufsize = previousavg.Count;
            
            MathNet.Numerics.LinearAlgebra.Vector<double> nextavg =
                MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(bufsize);

            if (nextavgsnumber == 1)
            {
                // The clone replaces the dense vector allocated above, so the returned vector is a
                // separate object from newitem.
                nextavg = newitem.Clone();
            }
            else
            {
                var rangePartitioner = Partitioner.Create(0, bufsize);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // For previous [1, 5] and new [3, 2] the held result is [3, 5].
                        nextavg[i] = Math.Max(previousavg[i], newitem[i]);
                    }
                });
            }

            return nextavg;
        }

        /// <summary>
        /// Matrix form of max hold: a count of 1 returns a clone of newitem, otherwise each
        /// column's rows are compared in parallel, one column after another.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Matrix<double> MaxHold(
            int nextavgsnumber,
            MathNet.Numerics.LinearAlgebra.Matrix<double> previousavg,
            MathNet.Numerics.LinearAlgebra.Matrix<double> newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<double> nextavg =
                MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(
                previousavg.RowCount, previousavg.ColumnCount);

            if (nextavgsnumber == 1)
            {
                nextavg = newitem.Clone();
            }
            else
            {
                for (int col = 0; col < previousavg.ColumnCount; col++)
                {
                    int bufsize = newitem.RowCount;

                    var rangePartitioner = Partitioner.Create(0, bufsize);

                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            // The lambda captures col, which stays fixed while this column's
                            // Parallel.ForEach runs because the call blocks until it finishes.
                            nextavg[i, col] = Math.Max(previousavg[i, col], newitem[i, col]);
                        }
                    });
                }
            }

            return nextavg;
        }

        /// <summary>
        /// Complex values are ranked by Magnitude, and the whole winning value is kept, so its
        /// phase goes with it. Only a strictly larger magnitude replaces the held value; on a tie
        /// the previous one stays. Held 3+4i (magnitude 5) against new -5 keeps 3+4i, while new 6
        /// replaces it.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> MaxHold(
            int nextavgsnumber,
            MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> previousavg,
            MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> newitem)
        {
            int bufsize = previousavg.Count;

            MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> nextavg =
                MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex>.Build.Dense(bufsize);
            
            if (nextavgsnumber == 1)
            {
                nextavg = newitem.Clone();
            }
            else
            {
                var rangePartitioner = Partitioner.Create(0, bufsize);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        if (newitem[i].Magnitude > previousavg[i].Magnitude)
                        {
                            nextavg[i] = newitem[i];
                        }
                        else
                        {
                            nextavg[i] = previousavg[i];
                        }
                    }
                });
            }

            return nextavg;
        }

        /// <summary>
        /// Complex matrix form of max hold, comparing magnitudes element by element, column by
        /// column, with the same count-of-1 restart.
        /// </summary>
        public static MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> MaxHold(
            int nextavgsnumber,
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> previousavg,
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> nextavg =
                MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex>.Build.Dense(
                    previousavg.RowCount, previousavg.ColumnCount);

            if (nextavgsnumber == 1)
            {
                nextavg = newitem.Clone();
            }
            else
            {
                for (int col = 0; col < previousavg.ColumnCount; col++)
                {
                    int bufsize = newitem.RowCount;

                    var rangePartitioner = Partitioner.Create(0, bufsize);

                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            if (newitem[i, col].Magnitude > previousavg[i, col].Magnitude)
                            {
                                nextavg[i, col] = newitem[i, col];
                            }
                            else
                            {
                                nextavg[i, col] = previousavg[i, col];
                            }
                        }
                    });
                }
            }

            return nextavg;
        }

        /// <summary>
        /// Array form of max hold; the output length comes from previousavg.
        /// </summary>
        public static double[] MaxHold(
            int nextavgsnumber,
            double[] previousavg,
            double[] newitem)
        {
            int bufsize = previousavg.Length;

            double[] nextavg = new double[bufsize];

            if (nextavgsnumber == 1)
            {
                // With a count of 1 the new values are copied into the fresh array starting at
                // index 0, so newitem has to fit within previousavg's length.
                newitem.CopyTo(nextavg, 0);
            }
            else
            {
                var rangePartitioner = Partitioner.Create(0, bufsize);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // Math.Max picks the larger real value per index; earlier maxima persist
                        // until a larger value arrives.
                        nextavg[i] = Math.Max(previousavg[i], newitem[i]);
                    }
                });
            }

            return nextavg;
        }

        /// <summary>
        /// Converts both arrays to MathNet matrices, runs the Matrix&lt;double&gt; max hold and
        /// returns the result as a new 2D array.
        /// </summary>
        public static double[,] MaxHold(
            int nextavgsnumber,
            double[,] previousavg,
            double[,] newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<double> nextavg =
                Averaging.MaxHold(nextavgsnumber,
                MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(previousavg),
                MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(newitem));

            return nextavg.ToArray();
        }

        /// <summary>
        /// Complex array form of max hold: magnitudes decide, a tie keeps the held value, and a
        /// count of 1 copies newitem.
        /// </summary>
        public static System.Numerics.Complex[] MaxHold(
            int nextavgsnumber,
            System.Numerics.Complex[] previousavg,
            System.Numerics.Complex[] newitem)
        {
            int bufsize = previousavg.Length;

            System.Numerics.Complex[] nextavg = new System.Numerics.Complex[bufsize];

            if (nextavgsnumber == 1)
            {
                newitem.CopyTo(nextavg, 0);
            }
            else
            {
                var rangePartitioner = Partitioner.Create(0, bufsize);

                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // The comparison uses magnitudes, but the stored value is the full complex
                        // number from whichever side wins.
                        if (newitem[i].Magnitude > previousavg[i].Magnitude)
                        {
                            nextavg[i] = newitem[i];
                        }
                        else
                        {
                            nextavg[i] = previousavg[i];
                        }
                    }
                });
            }

            return nextavg;
        }

        /// <summary>
        /// Converts both complex 2D arrays to matrices, delegates to the complex matrix max hold
        /// and converts the result back to an array.
        /// </summary>
        public static System.Numerics.Complex[,] MaxHold(
            int nextavgsnumber,
            System.Numerics.Complex[,] previousavg,
            System.Numerics.Complex[,] newitem)
        {
            MathNet.Numerics.LinearAlgebra.Matrix<System.Numerics.Complex> nextavg =
                Averaging.MaxHold(nextavgsnumber,
                MathNet.Numerics.LinearAlgebra.Matrix
                    <System.Numerics.Complex>.Build.DenseOfArray(previousavg),
                MathNet.Numerics.LinearAlgebra.Matrix
                    <System.Numerics.Complex>.Build.DenseOfArray(newitem));

            return nextavg.ToArray();
        }
        #endregion
    }
}
