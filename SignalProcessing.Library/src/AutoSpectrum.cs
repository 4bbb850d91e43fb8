using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Provides tools to calculate the auto-spectrum.
    /// </summary>
    internal static class AutoSpectrum
    {

        /// <summary>
        /// Gets the auto-spectrum with the specified spectrum of half the length.
        /// </summary>
        /// <param name="spectrum">The spectrum.</param>
        /// <returns> The auto-spectrum of half length. </returns> 
        public static double Calculate(Complex spectrum)
        {
            //auto Spectrum calc importance
            //https://community.plm.automation.siemens.com/t5/Testing-Knowledge-Base/Autospectrum-Calculations/ta-p/504536
            return 0.5 * (spectrum * Complex.Conjugate(spectrum)).Magnitude;
        }


        /// <summary>
        /// Calculates the auto spectrum split into real and imaginary component. 
        /// </summary>
        /// <param name="harmonicspectrum">The spectrum.</param>
        /// <returns></returns>
        public static double CalculateBasedOnHarmonic(Complex harmonicspectrum)
        {
            //auto Spectrum calc importance
            //https://community.plm.automation.siemens.com/t5/Testing-Knowledge-Base/Autospectrum-Calculations/ta-p/504536
            return 0.5 * (harmonicspectrum * Complex.Conjugate(harmonicspectrum)).Magnitude;
        }

        /// <summary>
        /// Gets the auto-spectrum with the specified complex spectrum where each element is of half magnitude except the spectrum valid for bin index 0.
        /// </summary>
        /// <param name="spectrum">The spectrum.</param>
        /// <returns></returns>
        public static Vector<double> Calculate(Vector<Complex> spectrum)
        {
            // The output has the same length as the input, one power value per frequency bin.
            int m_LengthofVector = spectrum.Count;
            var m_autospectrum = Vector<double>.Build.Dense(m_LengthofVector);
            //auto Spectrum calc importance
            //https://community.plm.automation.siemens.com/t5/Testing-Knowledge-Base/Autospectrum-Calculations/ta-p/504536
            //https://www.siemens.com/global/en/products/testing-inspection-measurement/spectrum-equipment/supplementaryinformation/autospectrum-calculations.html
            m_autospectrum[0] = (spectrum[0] * Complex.Conjugate(spectrum[0])).Magnitude;
            // Bin 0 is already filled above, so the parallel range starts at 1. Each index is
            // written by exactly one range, so the writes into the shared result vector do not
            // overlap and need no lock.
            var rangePartitioner = Partitioner.Create(1, m_LengthofVector);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Multiplying a value by its own conjugate gives a real number equal to the
                    // squared magnitude, so Magnitude here returns |z|². Other bins are halved,
                    // unlike bin 0. For example, 3+4i gives 25, which is stored as 12.5.
                    m_autospectrum[i] = 0.5 * (spectrum[i] * Complex.Conjugate(spectrum[i])).Magnitude;
                }
            });

            // The caller receives a new vector, and the input is not modified.
            return m_autospectrum;
        }
        /// <summary>
        /// Gets the auto-spectrum based on harmonic spectrum splitted into real and imaginary components for each bin.
        /// </summary>
        /// <param name="harmonicspectrum">The harmonic spectrum.</param>
        /// <returns></returns>
        public static Vector<double> CalculateBasedOnHarmonic(Vector<Complex> harmonicspectrum)
        {
            int m_LengthofVector = harmonicspectrum.Count;
            var m_autospectrum = Vector<double>.Build.Dense(m_LengthofVector);
            //auto Spectrum calc importance
            //https://community.plm.automation.siemens.com/t5/Testing-Knowledge-Base/Autospectrum-Calculations/ta-p/504536
            //https://www.siemens.com/global/en/products/testing-inspection-measurement/spectrum-equipment/supplementaryinformation/autospectrum-calculations.html
            var rangePartitioner = Partitioner.Create(0, m_LengthofVector);
            // Every bin is halved, including bin 0, so the range starts at 0. Each range writes
            // only its own indices of the result.
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // |z|² is halved for every bin. For example, 1+1i gives 2, which is stored as
                    // 1.
                    m_autospectrum[i] = 0.5 * (harmonicspectrum[i] * Complex.Conjugate(harmonicspectrum[i])).Magnitude;
                }
            });
            // The caller receives a new vector, and the input is not modified.
            return m_autospectrum;
        }

        /// <summary>
        /// Gets the auto-spectrum with the specified complex spectrum where each element is of half magnitude except the spectrum valid for bin index 0.
        /// </summary>
        /// <param name="spectrum">The spectrum.</param>
        /// <returns></returns>
        public static Matrix<double> Calculate(Matrix<Complex> spectrum)
        {
            // Rows are frequency bins and columns are separate signals. The result keeps the same
            // shape.
            int rows = spectrum.RowCount;
            int cols = spectrum.ColumnCount;
            var m_autospectrum = Matrix<double>.Build.Dense(rows, cols);
            //auto Spectrum calc importance
            //https://community.plm.automation.siemens.com/t5/Testing-Knowledge-Base/Autospectrum-Calculations/ta-p/504536
            //https://www.siemens.com/global/en/products/testing-inspection-measurement/spectrum-equipment/supplementaryinformation/autospectrum-calculations.html
            //collection of groups
            for (int j = 0; j < cols; j++)
            {
                var m_LengthofVector = rows;
                // Only row 0 of each column is left unhalved. This matches the vector overload,
                // applied column by column.
                m_autospectrum[0, j] = (spectrum[0, j] * Complex.Conjugate(spectrum[0, j])).Magnitude;
                var rangePartitioner = Partitioner.Create(1, m_LengthofVector);
                // Columns are processed one after another, and only the rows within a column run
                // in parallel. Each task writes distinct (i, j) cells, so there is no overlap
                // between tasks.
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // This is the same halved squared magnitude as the vector overload. For
                        // example, 0+2i gives 4, which is stored as 2.
                        m_autospectrum[i, j] = 0.5 * (spectrum[i, j] * Complex.Conjugate(spectrum[i, j])).Magnitude;
                    }
                });
            }
            // Only the result matrix is written, and the input matrix is only read.
            return m_autospectrum;
        }


        /// <summary>
        /// Gets the auto-spectrum based on harmonic spectrum splitted into real and imaginary components for each bin.
        /// </summary>
        /// <param name="harmonicspectrum">The harmonic spectrum.</param>
        /// <returns></returns>
        public static Matrix<double> CalculateBasedOnHarmonic(Matrix<Complex> harmonicspectrum)
        {
            int rows = harmonicspectrum.RowCount;
            int cols = harmonicspectrum.ColumnCount;

            var m_autospectrum = Matrix<double>.Build.Dense(rows, cols);
            //auto Spectrum calc importance
            //https://community.plm.automation.siemens.com/t5/Testing-Knowledge-Base/Autospectrum-Calculations/ta-p/504536
            //https://www.siemens.com/global/en/products/testing-inspection-measurement/spectrum-equipment/supplementaryinformation/autospectrum-calculations.html
            //collection of groups
            for (int j = 0; j < cols; j++)
            {
                var m_LengthofVector = rows;
                // Row 0 is included here because harmonic bins are all halved the same way.
                var rangePartitioner = Partitioner.Create(0, m_LengthofVector);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        // Each cell holds half the squared magnitude of its input cell. For
                        // example, 3-4i gives 12.5.
                        m_autospectrum[i, j] = 0.5 * (harmonicspectrum[i, j] * Complex.Conjugate(harmonicspectrum[i, j])).Magnitude;
                    }
                });
            }
            // Only the result matrix is written, and the input matrix is only read.
            return m_autospectrum;
        }

        /// <summary>
        /// Gets the auto-spectrum with the specified spectrum of half the length.
        /// </summary>
        /// <param name="spectrum">The spectrum.</param>
        /// <returns> The auto-spectrum of half length. </returns>       
        public static double[] Calculate(Complex[] spectrum)
        {
            // This is the array form of the vector overload, with the same rule: bin 0 holds the
            // full |z|² and every later bin holds half.
            int m_LengthofVector = spectrum.Length;
            double[] m_autospectrum = new double[m_LengthofVector];
            //auto Spectrum calc importance
            //https://community.plm.automation.siemens.com/t5/Testing-Knowledge-Base/Autospectrum-Calculations/ta-p/504536
            m_autospectrum[0] = (spectrum[0] * Complex.Conjugate(spectrum[0])).Magnitude;
            // The range starts at 1 because bin 0 was written above. Parallel ranges cover
            // disjoint indices of the array.
            var rangePartitioner = Partitioner.Create(1, m_LengthofVector);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // For example, 2+0i gives 4, which is stored as 2.
                    m_autospectrum[i] = 0.5 * (spectrum[i] * Complex.Conjugate(spectrum[i])).Magnitude;
                }
            });
            // This is a new array the same length as the input.
            return m_autospectrum;
        }


        /// <summary>
        /// Gets the auto-spectrum based on the harmonic spectrum, each bin of half magnitude.
        /// </summary>
        /// <param name="harmonicspectrum">The spectrum.</param>
        /// <returns></returns>
        public static double[] CalculateBasedOnHarmonic(Complex[] harmonicspectrum)
        {
            int m_LengthofVector = harmonicspectrum.Length;
            double[] m_autospectrum = new double[m_LengthofVector];
            //auto Spectrum calc importance
            //https://community.plm.automation.siemens.com/t5/Testing-Knowledge-Base/Autospectrum-Calculations/ta-p/504536
            var rangePartitioner = Partitioner.Create(0, m_LengthofVector);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    // Every element holds half the squared magnitude. For example, 0-3i gives 9,
                    // which is stored as 4.5.
                    m_autospectrum[i] = 0.5 * (harmonicspectrum[i] * Complex.Conjugate(harmonicspectrum[i])).Magnitude;
                }
            });
            // This is a new array the same length as the input.
            return m_autospectrum;
        }

        /// <summary>
        /// Gets the auto-spectrum with the specified complex spectrum where each element is of half magnitude except the spectrum valid for bin index 0.
        /// </summary>
        /// <param name="spectrum">The spectrum.</param>
        /// <returns></returns>
        public static double[,] Calculate(Complex[,] spectrum)
        {
            // The 2D array is copied into a dense matrix so that the matrix overload's column rule
            // applies. Rows are bins and columns are signals, and bin 0 of each column is left
            // unhalved.
            var getvalue = Calculate(Matrix<Complex>.Build.DenseOfArray(spectrum));
            // ToArray returns a new rectangular array with the same row and column count as the
            // input.
            return getvalue.ToArray();
        }
        /// <summary>
        /// Gets the auto-spectrum based on harmonic spectrum splitted into real and imaginary components for each bin.
        /// </summary>
        /// <param name="harmonicspectrum">The harmonic spectrum.</param>
        /// <returns></returns>
        public static double[,] CalculateBasedOnHarmonic(Complex[,] harmonicspectrum)
        {
            // This goes through the matrix overload, so every cell, including row 0, is halved.
            var getvalue = CalculateBasedOnHarmonic(Matrix<Complex>.Build.DenseOfArray(harmonicspectrum)); ;
            // The returned array has the same dimensions as the input.
            return getvalue.ToArray();
        }

    }
}
