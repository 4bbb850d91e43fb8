/*
 * Rebuilds real signals from the one-sided spectra that DFT_Transform produces, for a vector, for
 * each matrix column or for plain arrays. From K entries it derives a length N = 2(K-1) and stores
 * entry 0 unchanged at index 0. It writes each entry i halved to index N-i, then fills indices 1
 * to N/2-1 with the complex conjugates of their mirrors, giving a conjugate-symmetric buffer. An
 * inverse DFT of length N then runs through the Ipp.Wrapper DFT class, and only the real part of
 * each sample is returned.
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
    /// Class incapsulates IDFT transform algorithm of SP-Library
    /// </summary>
    internal static class IDFT_Transform
    {
        /// <summary>
        /// Calculate IDFT transform of vector 'spectrum'
        /// </summary>
        /// <param name="spectrum">source of vector-column with spectrum of signal</param>
        /// <returns>source of vector-column with real data</returns>
        public static Vector<double> Calculate(Vector<Complex> spectrum)
        {
            // The output length is always even and set by the spectrum size alone: 5 entries give
            // 8 samples, and 4 entries give 6, even if they came from a 7-sample signal. At least
            // 3 entries are needed, since with 2 the second Partitioner.Create below gets equal
            // bounds and throws ArgumentOutOfRangeException.
            int N = 2 * (spectrum.Count - 1);
            // Uses the same normalization mode and hint as the forward transform in DFT_Transform,
            // and is disposed right after the inverse pass.
            DFT dft = new DFT(N, FourierNormalizationMode.DivideByN, HintAlgorithm.Fastest);

            Ipp64fc[] m_time_ipp = new Ipp64fc[N];
            // Both buffers start zeroed, and every index from 0 to N-1 of the spectrum buffer is
            // written below before the inverse runs.
            Ipp64fc[] m_spectrum_ipp = new Ipp64fc[N];

            // Bin 0 is stored without halving because DFT_Transform did not double it.
            m_spectrum_ipp[0].re = spectrum[0].Real;
            m_spectrum_ipp[0].im = spectrum[0].Imaginary;
            // Halving entry i and writing it to index N-i undoes the packing in DFT_Transform,
            // which read index N-i and doubled it; with N = 8, entries 1 to 4 land at indices 7,
            // 6, 5 and 4.
            var rangePartitioner = Partitioner.Create(1, N / 2 + 1);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_spectrum_ipp[N - i].re = spectrum[i].Real / 2.0;
                    m_spectrum_ipp[N - i].im = spectrum[i].Imaginary / 2.0;
                }
            });
            // This pass reads the indices the previous pass wrote, so it must run after it, and
            // Parallel.ForEach returning only when all ranges finish ensures this. It stops before
            // N/2, so the middle index keeps its halved value unpaired; with N = 8, indices 1, 2
            // and 3 become the conjugates of indices 7, 6 and 5. Its writes (1 to N/2-1) and reads
            // (N/2+1 to N-1) never overlap, so the ranges can run in parallel.
            rangePartitioner = Partitioner.Create(1, N / 2);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_spectrum_ipp[i].re = m_spectrum_ipp[N - i].re;
                    m_spectrum_ipp[i].im = -m_spectrum_ipp[N - i].im;
                }
            });
            dft.Inverse(m_spectrum_ipp, m_time_ipp);
            dft.Dispose();

            Vector<double> m_time = Vector<double>.Build.Dense(N);
            rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Only real parts are copied; the imaginary parts of the inverse output are
                    // dropped.
                    m_time[i] = m_time_ipp[i].re;
                }
            });

            return m_time;
        }

        /// <summary>
        /// Calculate IDFT transform of matrix 'spectra'
        /// </summary>
        /// <param name="spectra">source of matrix with spectra of signals</param>
        /// <returns>source of matrix with real data</returns>
        public static Matrix<double> Calculate(Matrix<Complex> spectra)
        {
            // Works column by column, as in the vector overload: N = 2(rows-1), giving N rows and
            // the same column count, with a new transform object built and disposed for each
            // column.
            int N = 2 * (spectra.RowCount - 1);
            int M = spectra.ColumnCount;

            Matrix<double> m_time = Matrix<double>.Build.Dense(N, M);
            for (int j = 0; j < M; j++)
            {
                DFT dft = new DFT(N, FourierNormalizationMode.DivideByN, HintAlgorithm.Fastest);

                Ipp64fc[] m_time_ipp = new Ipp64fc[N];
                Ipp64fc[] m_spectrum_ipp = new Ipp64fc[N];

                m_spectrum_ipp[0].re = spectra[0, j].Real;
                m_spectrum_ipp[0].im = spectra[0, j].Imaginary;
                var rangePartitioner = Partitioner.Create(1, N / 2 + 1);
                Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_spectrum_ipp[N - i].re = spectra[i, j].Real / 2.0;
                        m_spectrum_ipp[N - i].im = spectra[i, j].Imaginary / 2.0;
                    }
                });
                rangePartitioner = Partitioner.Create(1, N / 2);
                Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_spectrum_ipp[i].re = m_spectrum_ipp[N - i].re;
                        m_spectrum_ipp[i].im = -m_spectrum_ipp[N - i].im;
                    }
                });
                dft.Inverse(m_spectrum_ipp, m_time_ipp);
                dft.Dispose();

                rangePartitioner = Partitioner.Create(0, N);
                Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        m_time[i, j] = m_time_ipp[i].re;
                    }
                });
            }

            return m_time;
        }

        /// <summary>
        /// Calculate IDFT transform of vector 'spectrum'
        /// </summary>
        /// <param name="spectrum">source of array with spectrum of signal</param>
        /// <returns>source of array with real data</returns>
        public static double[] Calculate(Complex[] spectrum)
        {
            // Same length rule as the vector overload: an array of 5 entries yields 8 real
            // samples, and fewer than 3 entries make a Partitioner.Create call below throw.
            int N = 2 * (spectrum.Length - 1);
            DFT dft = new DFT(N, FourierNormalizationMode.DivideByN, HintAlgorithm.Fastest);

            Ipp64fc[] m_time_ipp = new Ipp64fc[N];
            Ipp64fc[] m_spectrum_ipp = new Ipp64fc[N];

            m_spectrum_ipp[0].re = spectrum[0].Real;
            m_spectrum_ipp[0].im = spectrum[0].Imaginary;
            var rangePartitioner = Partitioner.Create(1, N / 2 + 1);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_spectrum_ipp[N - i].re = spectrum[i].Real / 2.0;
                    m_spectrum_ipp[N - i].im = spectrum[i].Imaginary / 2.0;
                }
            });
            rangePartitioner = Partitioner.Create(1, N / 2);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_spectrum_ipp[i].re = m_spectrum_ipp[N - i].re;
                    m_spectrum_ipp[i].im = -m_spectrum_ipp[N - i].im;
                }
            });
            dft.Inverse(m_spectrum_ipp, m_time_ipp);
            dft.Dispose();

            double[] m_time = new double[N];
            rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (Tuple<int, int> range, ParallelLoopState loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_time[i] = m_time_ipp[i].re;
                }
            });

            return m_time;
        }

        /// <summary>
        /// Calculate IDFT transform of matrix 'spectra'
        /// </summary>
        /// <param name="spectra">source of 2D-array with spectra of signals</param>
        /// <returns>source of 2D-array with real data</returns>
        public static double[,] Calculate(Complex[,] spectra)
        {
            // The 2D array goes through a dense matrix, so each column is treated as one spectrum
            // and the result has 2(rows-1) rows.
            Matrix<double> m_time = Calculate(Matrix<Complex>.Build.DenseOfArray(spectra));

            return m_time.ToArray();
        }
    }
}
