/*
 * Turns real time samples into a one-sided complex spectrum through the Ipp.Wrapper FFT class.
 * There are overloads for a Math.NET vector, a Math.NET matrix (one column at a time), a plain
 * array and a 2-D array. Each overload copies the samples into the real parts of a complex buffer,
 * runs a forward transform and disposes the transform object. It then keeps N/2 + 1 bins: bin 0 as
 * computed, and every later bin read from the mirrored slot y[N − i] and doubled. IFFT_Transform
 * reverses exactly this layout.
 */
using MathNet.Numerics.LinearAlgebra;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Numerics;
using Ipp.Wrapper;

namespace SignalProcessing.Library
{
    internal static class FFT_Transform
    {
        public static Vector<Complex> Calculate(Vector<double> time)
        {
            int N = time.Count;

            FFT fft = new FFT(N, FourierNormalizationMode.Positive, HintAlgorithm.Default);
            Ipp64fc[] y = new Ipp64fc[N];
            // Imaginary parts keep the struct default of zero, so only the real parts need filling
            // before the transform.
            Ipp64fc[] x = new Ipp64fc[N];
            var rangePartitioner = Partitioner.Create(0, N);
            // Each partition writes its own index range, so the parallel copy needs no locking.
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    x[i].re = time[i];
            });
            fft.Forward(x, y);
            fft.Dispose();

            // For N = 8 this holds 5 bins: bin 1 comes from y[7], bin 3 from y[5] and bin 4 from
            // y[4]. Only the DC bin stays undoubled; bin N/2 is doubled like the rest.
            Vector<Complex> m_spectrum = Vector<Complex>.Build.Dense(N / 2 + 1);
            m_spectrum[0] = new Complex(y[0].re, y[0].im);
            rangePartitioner = Partitioner.Create(1, N / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    m_spectrum[i] = new Complex(y[N - i].re, y[N - i].im) * 2.0;
            });
            return m_spectrum;
        }

        public static Matrix<Complex> Calculate(Matrix<double> time)
        {
            int N = time.RowCount;
            int J = time.ColumnCount;

            Matrix<Complex> m_spectra = Matrix<Complex>.Build.Dense(N / 2 + 1, J);
            // Each column gets its own transform object and buffers, created and disposed within
            // the iteration, and its bins fill the matching output column.
            for (int j = 0; j < J; j++)
            {
                FFT fft = new FFT(N, FourierNormalizationMode.Positive, HintAlgorithm.Default);
                Ipp64fc[] y = new Ipp64fc[N];
                Ipp64fc[] x = new Ipp64fc[N];
                var rangePartitioner = Partitioner.Create(0, N);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                        x[i].re = time[i, j];
                });
                fft.Forward(x, y);
                fft.Dispose();

                m_spectra[0, j] = new Complex(y[0].re, y[0].im);
                rangePartitioner = Partitioner.Create(1, N / 2 + 1);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                        m_spectra[i, j] = new Complex(y[N - i].re, y[N - i].im) * 2.0;
                });
            }
            return m_spectra;
        }

        public static Complex[] Calculate(double[] time)
        {
            int N = time.Length;

            FFT fft = new FFT(N, FourierNormalizationMode.Positive, HintAlgorithm.Default);
            Ipp64fc[] y = new Ipp64fc[N];
            Ipp64fc[] x = new Ipp64fc[N];
            var rangePartitioner = Partitioner.Create(0, N);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    x[i].re = time[i];
            });
            fft.Forward(x, y);
            fft.Dispose();

            Complex[] m_spectrum = new Complex[N / 2 + 1];
            m_spectrum[0] = new Complex(y[0].re, y[0].im);
            rangePartitioner = Partitioner.Create(1, N / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    m_spectrum[i] = new Complex(y[N - i].re, y[N - i].im) * 2.0;
            });
            return m_spectrum;
        }

        public static Complex[,] Calculate(double[,] time)
        {
            // Goes through the matrix overload, so rows are samples, columns are separate signals,
            // and the bins match that path.
            var m_spectra = FFT_Transform.Calculate(Matrix<double>.Build.DenseOfArray(time));
            return m_spectra.ToArray();
        }

    }
}
