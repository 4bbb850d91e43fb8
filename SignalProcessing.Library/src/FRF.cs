/*
 * Estimates frequency response functions and coherence from auto- and cross-spectra, one frequency
 * line at a time. The single-channel overloads work element by element: H1 = Gxy / Gxx, H2 = Gyy /
 * Gyx, and coherence = |Gxy|² / (Gxx·Gyy). The Matrix<Complex>[] overloads hold one matrix per
 * frequency line and multiply by a pseudo-inverse. Loops are split into non-overlapping index
 * ranges run with Parallel.ForEach, so each output element is written by one worker only. In the
 * element-wise overloads, a zero divisor leaves that output at its initial zero. The array-based
 * overloads either repeat these loops or convert to Math.NET types, call the matching overload and
 * copy back.
 */
using System;
using System.Numerics;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Complex;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Frequency response functions
    /// </summary>
    // Source: https://en.wikipedia.org/wiki/Frequency_response
    internal static class FRF
    {
        // https://en.wikipedia.org/wiki/Spectral_density
        // https://blog.endaq.com/applications-of-power-spectral-density-part-1
        public static Vector<Complex> Calculate_H1(Vector<Complex> Gxy, Vector<double> Gxx)
        {
            // The length comes from Gxx, so Gxy must be at least as long or its indexer throws.
            // Example: Gxy[i] = 2 + 4i and Gxx[i] = 2 give 1 + 2i, while Gxx[i] = 0 leaves 0.
            int l_size = Gxx.Count;
            var m_frf = Vector<Complex>.Build.Dense(l_size);
            // Partitioner.Create splits 0..l_size into contiguous chunks, so each task runs a
            // plain inner loop instead of making one delegate call per element.
            var rangePartitioner = Partitioner.Create(0, l_size);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // check for div by 0, if 0, leave result at 0
                    if (Gxx[i] != 0)
                        m_frf[i] = Gxy[i] / Gxx[i];
                }
            });
            return m_frf;
        }

        /// <summary>
        /// Every column of Gxy is divided by the same Gxx, indexed by row, so Gxx needs at least
        /// Gxy.RowCount entries. Columns are handled one after another, with rows run in parallel
        /// within each column.
        /// </summary>
        public static Matrix<Complex> Calculate_H1(Matrix<Complex> Gxy, Vector<double> Gxx)
        {
            var m_frf = Matrix<Complex>.Build.Dense(Gxy.RowCount, Gxy.ColumnCount);
            for (int j = 0; j < Gxy.ColumnCount; j++)
            {
                int rows = Gxy.RowCount;
                var rangePartitioner = Partitioner.Create(0, rows);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // check for div by 0, if 0, leave result at 0
                        if (Gxx[i] != 0)
                            m_frf[i, j] = Gxy[i, j] / Gxx[i];
                    }
                });
            }
            return m_frf;
        }

        // https://en.wikipedia.org/wiki/Random_vibration
        // Random Data: Analysis and Measurement Procedures
        public static Matrix<Complex>[] Calculate_H1(Matrix<Complex>[] Gxy, Matrix<Complex>[] Gxx)
        {
            // Entry i is the spectral matrix for frequency line i. That line's result is Gxy[i]
            // times the pseudo-inverse of Gxx[i], so Gxy[i] must have as many columns as Gxx[i].
            // The result has Gxy[i]'s row count and Gxx[i]'s row count as its column count.
            var m_frf = new Matrix<Complex>[Gxy.Length];
            // use concurrent because H1 = G_x1y1 * G_x2x2^-1 where G_x1y1 and G_x2x2 are complex matrices at specified freq and * is a matrix multiplcation not element-by-element. 
            int NumSpectra = Gxy.Length;
            var rangePartitioner = Partitioner.Create(0, NumSpectra);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_frf[i] = Matrix<Complex>.Build.Dense(Gxy[i].RowCount, Gxy[i].ColumnCount);
                    // A pseudo-inverse exists for any matrix, so a singular or non-square Gxx[i]
                    // still yields a product instead of an inversion failure.
                    Matrix<Complex> pseudo_invGxx = Gxx[i].PseudoInverse();
                    m_frf[i] = Gxy[i] * pseudo_invGxx;
                }
            });
            return m_frf;
        }

        // https://en.wikipedia.org/wiki/Spectral_density
        // https://blog.endaq.com/applications-of-power-spectral-density-part-1
        public static Vector<Complex> Calculate_H2(Vector<double> Gyy, Vector<Complex> Gyx)
        {
            // Divides a real Gyy by a complex Gyx element by element, with the length taken from
            // Gyy. Example: Gyy = 10 and Gyx = 3 + 4i give 10(3 − 4i)/25 = 1.2 − 1.6i.
            int l_size = Gyy.Count;
            var m_frf = Vector<Complex>.Build.Dense(l_size);
            var rangePartitioner = Partitioner.Create(0, l_size);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // check for div by 0, if 0, leave result at 0
                    if (Gyx[i] != Complex.Zero)
                        m_frf[i] = Gyy[i] / Gyx[i];
                }
            });
            return m_frf;
        }

        /// <summary>
        /// For each frequency line, multiplies Gyy[i] by the pseudo-inverse of Gyx[i]. Gyy[i] needs
        /// as many columns as Gyx[i], and Gyx needs at least Gyy.Length entries.
        /// </summary>
        public static Matrix<Complex>[] Calculate_H2(Matrix<Complex>[] Gyy, Matrix<Complex>[] Gyx)
        {
            var m_frf = new Matrix<Complex>[Gyy.Length];
            // use concurrent because H1 = G_x1y1 * G_x2x2^-1 where G_x1y1 and G_x2x2 are complex matrices at specified freq and * is a matrix multiplcation not element-by-element. 
            int NumSpectra = Gyy.Length;
            var rangePartitioner = Partitioner.Create(0, NumSpectra);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    m_frf[i] = Matrix<Complex>.Build.Dense(Gyy[i].RowCount, Gyx[i].RowCount);
                    Matrix<Complex> pseudo_invGyx = Gyx[i].PseudoInverse();
                    m_frf[i] = Gyy[i] * pseudo_invGyx;
                }
            });
            return m_frf;
        }

        // https://en.wikipedia.org/wiki/Coherence_(signal_processing)
        // https://en.wikipedia.org/wiki/Spectral_density
        // https://blog.endaq.com/applications-of-power-spectral-density-part-1
        public static Vector<double> Calculate_Coherence(Vector<Complex> Gxy, Vector<double> Gxx, Vector<double> Gyy)
        {
            // Computes magnitude-squared coherence per line. Example: Gxy = 3 + 4i (magnitude 5),
            // Gxx = 5 and Gyy = 10 give 25 / 50 = 0.5. If either auto-spectrum is zero, the line
            // stays 0 rather than becoming NaN or infinity.
            int l_size = Gxx.Count;
            var m_coh = Vector<double>.Build.Dense(l_size);
            var rangePartitioner = Partitioner.Create(0, l_size);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // check for div by 0, if 0, leave result at 0
                    if (Gxx[i] != 0 && Gyy[i] != 0)
                        m_coh[i] = Math.Pow(Gxy[i].Magnitude, 2) / (Gxx[i] * Gyy[i]);
                }
            });
            return m_coh;
        }

        /// <summary>
        /// Gxx is shared by all columns and indexed by row, while Gxy and Gyy are per column. The
        /// output shape follows Gyy, so Gxy must be at least that large.
        /// </summary>
        public static Matrix<double> Calculate_Coherence(Matrix<Complex> Gxy, Vector<double> Gxx, Matrix<double> Gyy)
        {
            var m_coh = Matrix<double>.Build.Dense(Gyy.RowCount, Gyy.ColumnCount);
            for (int j = 0; j < Gyy.ColumnCount; j++)
            {
                int rows = Gyy.RowCount;
                var rangePartitioner = Partitioner.Create(0, rows);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        if (Gxx[i] != 0 && Gyy[i,j] != 0)
                            m_coh[i, j] = Math.Pow(Gxy[i, j].Magnitude, 2) / (Gxx[i] * Gyy[i, j]);
                    }
                });
            }
            return m_coh;
        }

        /// <summary>
        /// Array version of the vector H1 loop with the same zero handling; the length comes from
        /// Gxx.
        /// </summary>
        public static Complex[] Calculate_H1(Complex[] Gxy, double[] Gxx)
        {
            int l_Size = Gxx.Length;
            var m_frf = new Complex[l_Size];
            var rangePartitioner = Partitioner.Create(0, l_Size);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // check for div by 0, if 0, leave result at 0
                    if (Gxx[i] != 0)
                        m_frf[i] = Gxy[i] / Gxx[i];
                }
            });
            return m_frf;
        }

        /// <summary>
        /// Wraps the arrays, runs the matrix-by-vector H1 and copies back, so row i of every column
        /// of Gxy is divided by Gxx[i].
        /// </summary>
        public static Complex[,] Calculate_H1(Complex[,] Gxy, double[] Gxx)
        {
            var m_frf = Calculate_H1(Matrix<Complex>.Build.DenseOfArray(Gxy), Vector<double>.Build.DenseOfArray(Gxx));
            return m_frf.ToArray();
        }

        public static Complex[][,] Calculate_H1(Complex[][,] Gxy, Complex[][,] Gxx)
        {
            var m_Gxy = new Matrix<Complex>[Gxy.Length];
            var m_Gxx = new Matrix<Complex>[Gxx.Length];
            // Both arrays are indexed up to Gxy's length, so Gxx needs at least that many
            // matrices. Each 2D array becomes the matrix for one frequency line.
            for (int i = 0; i < Gxy.Length; i++)
            {
                m_Gxy[i] = Matrix<Complex>.Build.DenseOfArray(Gxy[i]);
                m_Gxx[i] = Matrix<Complex>.Build.DenseOfArray(Gxx[i]);
            }
            var m_frf = Calculate_H1(m_Gxy, m_Gxx);
            var A = new Complex[m_frf.Length][,];
            // Converts each result matrix back to a 2D array, so callers get the same jagged
            // layout they passed in.
            for (int i = 0; i < m_frf.Length; i++)
            {
                A[i] = m_frf[i].ToArray();
            }
            return A;
        }

        /// <summary>
        /// Array version of the vector H2 loop; a zero Gyx leaves that line at 0.
        /// </summary>
        public static Complex[] Calculate_H2(double[] Gyy, Complex[] Gyx)
        {
            int l_size = Gyy.Length;
            var m_frf = new Complex[l_size];
            var rangePartitioner = Partitioner.Create(0, l_size);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // check for div by 0, if 0, leave result at 0
                    if (Gyx[i] != Complex.Zero)
                        m_frf[i] = Gyy[i] / Gyx[i];
                }
            });
            return m_frf;
        }

        /// <summary>
        /// Follows the same pattern as the jagged-array H1: wrap, call the matrix H2, copy back.
        /// Gyx needs at least Gyy.Length entries.
        /// </summary>
        public static Complex[][,] Calculate_H2(Complex[][,] Gyy, Complex[][,] Gyx)
        {
            var m_Gyy = new Matrix<Complex>[Gyy.Length];
            var m_Gyx = new Matrix<Complex>[Gyx.Length];
            for (int i = 0; i < Gyy.Length; i++)
            {
                m_Gyy[i] = Matrix<Complex>.Build.DenseOfArray(Gyy[i]);
                m_Gyx[i] = Matrix<Complex>.Build.DenseOfArray(Gyx[i]);
            }
            var m_frf = Calculate_H2(m_Gyy, m_Gyx);
            var A = new Complex[m_frf.Length][,];
            for (int i = 0; i < m_frf.Length; i++)
            {
                A[i] = m_frf[i].ToArray();
            }
            return A;
        }

        // https://www.e-education.psu.edu/geog480/node/491
        public static Complex[] CalculateBasedOnHarmonic(Complex[] HarmonicSpectrumY, Complex[] HarmonicSpectrumX)
        {
            // Divides the Y harmonic spectrum by the X harmonic spectrum bin by bin, with the
            // length taken from X. Example: Y = 4 + 2i and X = 2 give 2 + i, while X = 0 leaves 0.
            int l_size = HarmonicSpectrumX.Length;
            var m_frf = new Complex[l_size];
            var rangePartitioner = Partitioner.Create(0, l_size);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // check for div by 0, if 0, leave result at 0
                    if (HarmonicSpectrumX[i] != 0)
                        m_frf[i] = HarmonicSpectrumY[i] / HarmonicSpectrumX[i];
                }
            });
            return m_frf;
        }

        // https://en.wikipedia.org/wiki/Coherence_(signal_processing)
        public static double[] Calculate_Coherence(Complex[] Gxy, double[] Gxx, double[] Gyy)
        {
            // Array version of the vector coherence loop with the same zero handling; the length
            // comes from Gxx.
            int l_size = Gxx.Length;
            var m_coh = new double[l_size];
            var rangePartitioner = Partitioner.Create(0, l_size);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // check for div by 0, if 0, leave result at 0
                    if (Gxx[i] != 0 && Gyy[i] != 0)
                        m_coh[i] = Math.Pow(Gxy[i].Magnitude, 2) / (Gxx[i] * Gyy[i]);
                }
            });
            return m_coh;
        }

        /// <summary>
        /// Wraps the inputs, calls the matrix coherence overload and copies back, so the result
        /// shape follows Gyy.
        /// </summary>
        public static double[,] Calculate_Coherence(Complex[,] Gxy, double[] Gxx, double[,] Gyy)
        {
            var m_coh = Calculate_Coherence(Matrix<Complex>.Build.DenseOfArray(Gxy), Vector<double>.Build.DenseOfArray(Gxx), Matrix<double>.Build.DenseOfArray(Gyy));
            return m_coh.ToArray();
        }
    }
}
