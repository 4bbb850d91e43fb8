using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Threading.Tasks;
using Ipp.Wrapper;
using MathNet.Numerics.LinearAlgebra;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Class incapsulates Hilbert transform algorithm of SP-Library
    /// </summary>
    internal static class Hilbert_Transform
    {
        /// <summary>
        /// Calculate analytic signal of large real vector 'signal'
        /// </summary>
        /// <param name="time">source of vector-column with real data</param>
        /// <param name="hint">source of HintAlgorithm in Fastest / Accurate mode</param>
        /// <returns>source of vector-column with complex data</returns>
        public static Vector<Complex> Calculate(Vector<double> time, HintAlgorithm hint)
        {
            // A Hilbert object is built for length N with the given hint, used once, and then
            // disposed.
            int N = time.Count;
            Hilbert hilbert = new Hilbert(N, hint);
            // The native buffers are single precision. Input values are narrowed from double to
            // float, so precision beyond float is lost.
            Ipp32fc[] m_analytic_signal_ipp = new Ipp32fc[N];
            Ipp32f[] m_signal_ipp = new Ipp32f[N];

            var rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Only the real field of each float element is written, and the native call
                    // receives the whole array.
                    m_signal_ipp[i].re = (float)time[i];
                }
            });
            // Calculate must run after the parallel fill has completed. Parallel.ForEach returns
            // only when all partitions are done.
            hilbert.Calculate(m_signal_ipp, m_analytic_signal_ipp);
            hilbert.Dispose();

            Vector<Complex> m_analyticSignal = Vector<Complex>.Build.Dense(N);
            rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Each float pair is widened back to a double-precision Complex. The output
                    // has the same length N as the input.
                    m_analyticSignal[i] = new Complex(m_analytic_signal_ipp[i].re, m_analytic_signal_ipp[i].im);
                }
            });
            
            return m_analyticSignal;
        }

        /// <summary>
        /// Calculate analytic signal of large real matrix 'signals'
        /// </summary>
        /// <param name="time">source of matrix with real data</param>
        /// <param name="hint">source of HintAlgorithm in Fastest / Accurate mode</param>
        /// <returns>source of matrix with complex data</returns>
        public static Matrix<Complex> Calculate(Matrix<double> time, HintAlgorithm hint)
        {
            // Each column is one signal. The output keeps the input shape N × M.
            int N = time.RowCount;
            int M = time.ColumnCount;
            Matrix<Complex> m_analyticSignals = Matrix<Complex>.Build.Dense(N, M);

            for (int j = 0; j < M; j++)
            {
                // A new Hilbert object is created per column and disposed before the next column
                // starts.
                Hilbert hilbert = new Hilbert(N, hint);
                Ipp32fc[] m_analytic_signal_ipp = new Ipp32fc[N];
                Ipp32f[] m_signal_ipp = new Ipp32f[N];

                var rangePartitioner = Partitioner.Create(0, N);
                Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // The narrowing to float applies here just as in the vector overload.
                        m_signal_ipp[i].re = (float)time[i, j];
                    }
                });
                hilbert.Calculate(m_signal_ipp, m_analytic_signal_ipp);
                hilbert.Dispose();

                rangePartitioner = Partitioner.Create(0, N);
                Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // Each partition writes its own rows of column j, so no locking is needed.
                        m_analyticSignals[i, j] = new Complex(m_analytic_signal_ipp[i].re, m_analytic_signal_ipp[i].im);
                    }
                });
            }

            return m_analyticSignals;
        }

        /// <summary>
        /// Calculate analytic signal of large real vector 'signal'
        /// </summary>
        /// <param name="time">source of array with real data</param>
        /// <param name="hint">source of HintAlgorithm in Fastest / Accurate mode</param>
        /// <returns>source of array with complex data</returns>
        public static Complex[] Calculate(double[] time, HintAlgorithm hint)
        {
            // This is the array form of the vector overload. Input and output both have length N.
            int N = time.Length;
            Hilbert hilbert = new Hilbert(N, hint);
            Ipp32fc[] m_analytic_signal_ipp = new Ipp32fc[N];
            Ipp32f[] m_signal_ipp = new Ipp32f[N];

            var rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_signal_ipp[i].re = (float)time[i];
                }
            });
            hilbert.Calculate(m_signal_ipp, m_analytic_signal_ipp);
            hilbert.Dispose();

            Complex[] m_analyticSignal = new Complex[N];
            rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_analyticSignal[i] = new Complex(m_analytic_signal_ipp[i].re, m_analytic_signal_ipp[i].im);
                }
            });

            return m_analyticSignal;
        }

        /// <summary>
        /// Calculate analytic signal of large real vector 'signal'
        /// </summary>
        /// <param name="time">source of 2D-array of real data</param>
        /// <param name="hint">source of HintAlgorithm in Fastest / Accurate mode</param>
        /// <returns>source of 2D-array of complex data</returns>
        public static Complex[,] Calculate(double[,] time, HintAlgorithm hint)
        {
            // The 2D array is copied into a dense matrix, processed column by column, and then
            // copied back out by ToArray.
            Matrix<Complex> m_analyticSignals = Calculate(Matrix<double>.Build.DenseOfArray(time), hint);
            
            return m_analyticSignals.ToArray();
        }
    }
}
