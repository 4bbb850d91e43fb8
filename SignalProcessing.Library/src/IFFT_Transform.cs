/*
 * Rebuilds real time signals from one-sided spectra in the layout FFT_Transform produces. There
 * are overloads for a Math.NET vector, a Math.NET matrix (column by column), a plain array, a 2-D
 * array and an array segment. Each overload derives the time length as N = 2·(bins − 1), so the
 * result is always even-length; for example, 5 bins give 8 samples. It fills a full complex buffer
 * with DC at slot 0, each bin i halved at slot N − i, and slots 1 to N/2 − 1 as conjugates of
 * their mirrors. It then runs the inverse transform and keeps only the real parts.
 */
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Concurrent;
using Ipp.Wrapper;
using System.Threading.Tasks;
using Complex = System.Numerics.Complex;

namespace SignalProcessing.Library
{
    internal static class IFFT_Transform
    {
        public static Vector<double> Calculate(Vector<Complex> spectrum)
        {
            int N = 2 * (spectrum.Count - 1);

            FFT ifft = new FFT(N, FourierNormalizationMode.Positive, HintAlgorithm.Default);
            Ipp64fc[] y = new Ipp64fc[N];
            Ipp64fc[] x = new Ipp64fc[N];
            // The DC bin is copied unhalved because the forward path never doubled it.
            x[0].re = spectrum[0].Real;
            x[0].im = spectrum[0].Imaginary;
            var rangePartitioner = Partitioner.Create(1, N / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Halving cancels the forward doubling, and slot N − i matches where the
                    // forward path read the bin. For N = 8, bin 1 lands at x[7] and bin 4 at x[4],
                    // the one slot the mirror pass leaves alone.
                    x[N - i].re = spectrum[i].Real / 2;
                    x[N - i].im = spectrum[i].Imaginary / 2;
                }
            });
            // This pass must follow the one above because it reads x[N − i]. The upper bound N/2
            // leaves the Nyquist bin single. With fewer than 3 bins there is nothing to mirror.
            if (N / 2 > 1)
            {
                rangePartitioner = Partitioner.Create(1, N / 2);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // With N = 8, x[1], x[2] and x[3] receive the conjugates of x[7], x[6] and
                        // x[5], making the buffer Hermitian-symmetric.
                        x[i].re = x[N - i].re;
                        x[i].im = -x[N - i].im;
                    }
                });
            }
            // A Hermitian-symmetric input yields a real signal in principle, so any small
            // imaginary residue in y is discarded below.
            ifft.Inverse(x, y);
            ifft.Dispose();

            Vector<double> m_time = Vector<double>.Build.Dense(N);
            rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    m_time[i] = y[i].re;
            });
            return m_time;
        }

        public static Matrix<double> Calculate(Matrix<Complex> spectra)
        {
            int N = 2 * (spectra.RowCount - 1);
            int J = spectra.ColumnCount;

            Matrix<double> m_time = Matrix<double>.Build.Dense(N, J);
            // Columns are handled independently with a fresh transform and fresh buffers each
            // time; output column j is the signal rebuilt from spectrum column j.
            for (int j = 0; j < J; j++)
            {
                FFT ifft = new FFT(N, FourierNormalizationMode.Positive, HintAlgorithm.Default);
                Ipp64fc[] y = new Ipp64fc[N];
                Ipp64fc[] x = new Ipp64fc[N];
                x[0].re = spectra[0, j].Real;
                x[0].im = spectra[0, j].Imaginary;
                var rangePartitioner = Partitioner.Create(1, N / 2 + 1);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        x[N - i].re = spectra[i, j].Real / 2;
                        x[N - i].im = spectra[i, j].Imaginary / 2;
                    }
                });
                // Runs only after the halving pass has written every x[N − i], since
                // Parallel.ForEach returns once all partitions finish.
                rangePartitioner = Partitioner.Create(1, N / 2);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        x[i].re = x[N - i].re;
                        x[i].im = -x[N - i].im;
                    }
                });
                ifft.Inverse(x, y);
                ifft.Dispose();

                rangePartitioner = Partitioner.Create(0, N);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                        m_time[i, j] = y[i].re;
                });
            }
            return m_time;
        }

        public static double[] Calculate(Complex[] spectrum)
        {
            int N = 2 * (spectrum.Length - 1);

            FFT ifft = new FFT(N, FourierNormalizationMode.Positive, HintAlgorithm.Default);
            Ipp64fc[] y = new Ipp64fc[N];
            Ipp64fc[] x = new Ipp64fc[N];
            // Same steps as the vector overload, applied to a plain array and returning a new
            // array of N samples.
            x[0].re = spectrum[0].Real;
            x[0].im = spectrum[0].Imaginary;
            var rangePartitioner = Partitioner.Create(1, N / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    x[N - i].re = spectrum[i].Real / 2;
                    x[N - i].im = spectrum[i].Imaginary / 2;
                }
            });
            rangePartitioner = Partitioner.Create(1, N / 2);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    x[i].re = x[N - i].re;
                    x[i].im = -x[N - i].im;
                }
            });
            ifft.Inverse(x, y);
            ifft.Dispose();
            double[] m_time = new double[N];
            rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    m_time[i] = y[i].re;
            });
            return m_time;
        }

        public static double[,] Calculate(Complex[,] spectra)
        {
            // Goes through the matrix overload, so each column of the 2-D array is treated as one
            // spectrum.
            var m_time = IFFT_Transform.Calculate(Matrix<Complex>.Build.DenseOfArray(spectra));
            return m_time.ToArray();
        }

        public static ArraySegment<double> Calculate(ArraySegment<Complex> spectrum)
        {
            // Length, and every read below, follow the segment's Offset and Count.
            int N = 2 * (spectrum.Count - 1);

            FFT ifft = new FFT(N, FourierNormalizationMode.Positive, HintAlgorithm.Default);
            Ipp64fc[] y = new Ipp64fc[N];
            Ipp64fc[] x = new Ipp64fc[N];
            x[0].re = spectrum.Array[spectrum.Offset].Real;   // DC Component
            x[0].im = spectrum.Array[spectrum.Offset].Imaginary;
            var rangePartitioner = Partitioner.Create(1, N / 2 + 1); // from 1 to midpoint
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    x[N - i].re = spectrum.Array[spectrum.Offset + i].Real / 2;
                    x[N - i].im = spectrum.Array[spectrum.Offset + i].Imaginary / 2;
                }
            });

            // Perform complex conjugate
            rangePartitioner = Partitioner.Create(1, N / 2);
            // Fills the lower half from the upper half just written, leaving x[0] and the Nyquist
            // slot x[N/2] exactly as set earlier.
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    x[i].re = x[N - i].re;
                    x[i].im = -x[N - i].im;
                }
            });

            ifft.Inverse(x, y);
            ifft.Dispose();
            double[] m_time = new double[N];
            rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    m_time[i] = y[i].re;
            });
            // The result wraps a newly allocated array of N samples at offset zero, not a view
            // into the input segment's array.
            return new ArraySegment<double>(m_time);
        }

    }
}
