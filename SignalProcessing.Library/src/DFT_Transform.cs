/*
 * Computes one-sided spectra of real signals, given as a MathNet vector, as matrix columns or as
 * plain arrays, through the Ipp.Wrapper DFT class. Each overload copies the samples into the real
 * parts of a complex buffer and runs a forward transform of the full length N. It then disposes
 * the transform object and packs bins 0 to N/2 into N/2+1 entries. Bin 0 is kept as computed,
 * while each later entry i is read from buffer index N-i and doubled. IDFT_Transform undoes this
 * packing, and DFT_Convolution multiplies two such spectra.
 */
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Threading.Tasks;
using Ipp.Wrapper;
using MathNet.Numerics.LinearAlgebra;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Class incapsulates DFT transform algorithm of SP-Library
    /// </summary>
    internal static class DFT_Transform
    {
        /// <summary>
        /// Calculate DFT transform of real vector 'signal'
        /// </summary>
        /// <param name="time">source of vector-column with real data</param>
        /// <returns>source of vector-column with spectrum of signal</returns>
        public static Vector<Complex> Calculate(Vector<double> time)
        {
            int N = time.Count;
            // A new transform object is built on each call, with the divide-by-N normalization
            // mode and the Fastest hint, and is disposed right after the forward pass.
            DFT dft = new DFT(N, FourierNormalizationMode.DivideByN, HintAlgorithm.Fastest);

            // Both buffers are freshly allocated and therefore zeroed, so every imaginary part of
            // the input stays zero and only the real parts are filled below.
            Ipp64fc[] m_spectrum_ipp = new Ipp64fc[N];
            Ipp64fc[] m_signal_ipp = new Ipp64fc[N];

            var rangePartitioner = Partitioner.Create(0, N);
            // Each partition range covers its own indices, so the parallel writes never hit the
            // same element. Parallel.ForEach returns only after all ranges finish, so the buffer
            // is complete before Forward runs.
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_signal_ipp[i].re = time[i];
                }
            });
            dft.Forward(m_signal_ipp, m_spectrum_ipp);
            dft.Dispose();

            // Only N/2+1 bins are kept: N = 8 gives 5 entries (bins 0 to 4), and N = 7 gives 4
            // entries (bins 0 to 3).
            Vector<Complex> m_spectrum = Vector<Complex>.Build.Dense(N / 2 + 1);
            m_spectrum[0] = new Complex(m_spectrum_ipp[0].re, m_spectrum_ipp[0].im);
            // Partitioner.Create throws ArgumentOutOfRangeException when the upper bound does not
            // exceed the lower, so an input of length 1 fails here and at least two samples are
            // needed.
            rangePartitioner = Partitioner.Create(1, N / 2 + 1);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Entry i is read from the mirrored index N-i, which for a real input holds
                    // the complex conjugate of bin i, and is doubled; with N = 8, entry 1 is twice
                    // buffer[7] and entry 4 is twice buffer[4].
                    m_spectrum[i] = new Complex(m_spectrum_ipp[N - i].re, m_spectrum_ipp[N - i].im) * 2.0;
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Calculate DFT transform of real matrix 'signals'
        /// </summary>
        /// <param name="time">source of matrix with real data</param>
        /// <returns>source of matrix with spectra of signals</returns>
        public static Matrix<Complex> Calculate(Matrix<double> time)
        {
            // Each column is transformed on its own, with the row count as the length, so the
            // result has N/2+1 rows and the same column count; a fresh transform object is built
            // per column.
            int N = time.RowCount;
            int M = time.ColumnCount;

            Matrix<Complex> m_spectra = Matrix<Complex>.Build.Dense(N / 2 + 1, M);
            for (int j = 0; j < M; j++)
            {
                DFT dft = new DFT(N, FourierNormalizationMode.DivideByN, HintAlgorithm.Fastest);

                Ipp64fc[] m_spectrum_ipp = new Ipp64fc[N];
                Ipp64fc[] m_signal_ipp = new Ipp64fc[N];

                var rangePartitioner = Partitioner.Create(0, N);
                Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_signal_ipp[i].re = time[i, j];
                    }
                });
                dft.Forward(m_signal_ipp, m_spectrum_ipp);
                dft.Dispose();

                // Row 0 of each column gets bin 0 unscaled, as in the vector overload.
                m_spectra[0, j] = new Complex(m_spectrum_ipp[0].re, m_spectrum_ipp[0].im);
                rangePartitioner = Partitioner.Create(1, N / 2 + 1);
                Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_spectra[i, j] = new Complex(m_spectrum_ipp[N - i].re, m_spectrum_ipp[N - i].im) * 2.0;
                    }
                });
            }

            return m_spectra;
        }

        /// <summary>
        /// Calculate DFT transform of real vector 'signal'
        /// </summary>
        /// <param name="time">source of array with real data</param>
        /// <returns>source of array wit spectrum of signal</returns>
        public static Complex[] Calculate(double[] time)
        {
            int N = time.Length;
            DFT dft = new DFT(N, FourierNormalizationMode.DivideByN, HintAlgorithm.Fastest);

            Ipp64fc[] m_spectrum_ipp = new Ipp64fc[N];
            Ipp64fc[] m_signal_ipp = new Ipp64fc[N];

            var rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_signal_ipp[i].re = time[i];
                }
            });
            dft.Forward(m_signal_ipp, m_spectrum_ipp);
            dft.Dispose();

            Complex[] m_spectrum = new Complex[N / 2 + 1];
            m_spectrum[0] = new Complex(m_spectrum_ipp[0].re, m_spectrum_ipp[0].im);
            rangePartitioner = Partitioner.Create(1, N / 2 + 1);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_spectrum[i] = new Complex(m_spectrum_ipp[N - i].re, m_spectrum_ipp[N - i].im) * 2.0;
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Calculate DFT transform of real 2D-array 'signals'
        /// </summary>
        /// <param name="time">source of 2D-array of real data</param>
        /// <returns>source of 2D-array with spectra of signals</returns>
        public static Complex[,] Calculate(double[,] time)
        {
            // The 2D array goes through a dense matrix and back, so each column is treated as one
            // signal, as in the matrix overload.
            Matrix<Complex> m_spectra = Calculate(Matrix<double>.Build.DenseOfArray(time));

            return m_spectra.ToArray();
        }
    }
}
