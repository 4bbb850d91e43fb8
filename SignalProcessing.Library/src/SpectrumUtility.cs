using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Complex;
using MathNet.Numerics.LinearAlgebra.Single;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.Integration;
using MathNet.Numerics.Statistics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Random;
using MathNet.Numerics.Interpolation;

namespace SignalProcessing.Library
{
    #region Acoustic Weighted Spectrum

    /// <summary>
    /// Every method returns a new container and never writes to its input. Each index is written by
    /// exactly one partition range, so the parallel loops need no locking.
    /// </summary>
    internal static class SpectrumUtility
    {

        #region Acoustic Weighted Spectrum

        /// <summary>
        /// Returns the acoustic weighted spectrum of a vector of autospectrum values
        /// </summary>
        /// <param name="acousticWeighting">Acoustic weighting type</param>
        /// <param name="frequencies">Vector of frequency values</param>
        /// <param name="autospectrum">Vector containing autospectrum values</param>
        /// <returns></returns>
        public static Vector<double> GetAcousticWeightedSpectrum(AcousticWeightingTypes acousticWeighting, Vector<double> frequencies, Vector<double> autospectrum)
        {
            // The weighting is computed once for the whole frequency axis. The frequencies vector
            // must be at least as long as the autospectrum, or the loop below indexes past its
            // end.
            Vector<double> m_weigthing;
            // The bin count comes from the autospectrum, not from the frequencies. Extra frequency
            // values are ignored.
            int m_numfreqbins = autospectrum.Count;
            Vector<double> m_autospectrum = Vector<double>.Build.Dense(m_numfreqbins);

            // Any enum value not listed falls through to linear weighting, the same as Linear.
            switch (acousticWeighting)
            {
                case AcousticWeightingTypes.A:
                    m_weigthing = AWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;

                case AcousticWeightingTypes.B:
                    m_weigthing = BWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;

                case AcousticWeightingTypes.C:
                    m_weigthing = CWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;

                case AcousticWeightingTypes.D:
                    m_weigthing = DWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;

                case AcousticWeightingTypes.Linear:
                    m_weigthing = LinearWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;

                default:
                    m_weigthing = LinearWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;
            }

            // Partitioner.Create throws ArgumentOutOfRangeException when the range is empty, so a
            // zero-length autospectrum throws here instead of returning an empty vector.
            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            // Parallel.ForEach blocks until every range is finished, so the result is complete
            // when it is returned.
            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // The weighting is an amplitude factor. The autospectrum is a squared (power)
                    // quantity, so the factor is applied squared. For example, a weighting of 0.5
                    // on a bin of 4.0 gives 0.25 * 4.0 = 1.0.
                    m_autospectrum[b] = (m_weigthing[b] * m_weigthing[b]) * autospectrum[b];
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Returns the acoustic weighted spectrum of a matrix of autospectrum values
        /// </summary>
        /// <param name="acousticWeighting">Acoustic weighting type</param>
        /// <param name="frequencies">Vector of frequency values</param>
        /// <param name="autospectrum">Matrix containing autospectrum values</param>
        /// <returns></returns>
        public static Matrix<double> GetAcousticWeightedSpectrum(AcousticWeightingTypes acousticWeighting, Vector<double> frequencies, Matrix<double> autospectrum)
        {
            // The same weighting vector is reused for every column. Rows are frequency bins and
            // columns are separate spectra.
            Vector<double> m_weigthing;
            Matrix<double> m_autospectrum = Matrix<double>.Build.Dense(autospectrum.RowCount, autospectrum.ColumnCount);

            switch (acousticWeighting)
            {
                case AcousticWeightingTypes.A:
                    m_weigthing = AWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;

                case AcousticWeightingTypes.B:
                    m_weigthing = BWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;

                case AcousticWeightingTypes.C:
                    m_weigthing = CWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;

                case AcousticWeightingTypes.D:
                    m_weigthing = DWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;

                case AcousticWeightingTypes.Linear:
                    m_weigthing = LinearWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;

                default:
                    m_weigthing = LinearWeightingFrequency.WeightingFunctionReal(frequencies);
                    break;
            }

            // Columns are processed one after another, and only the rows inside each column run in
            // parallel. A matrix with zero rows throws from Partitioner.Create.
            for (int k = 0; k < autospectrum.ColumnCount; k++)
            {
                int m_numfreqbins = autospectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        // Row b uses weighting[b], so the frequencies must have at least RowCount
                        // entries.
                        m_autospectrum[b, k] = (m_weigthing[b] * m_weigthing[b]) * autospectrum[b, k];
                    }
                });
            }

            return m_autospectrum;
        }
        #endregion

        #region RMS Spectrum

        /// <summary>
        /// Converts the autospectrum vector to RMS autospectrum.
        /// </summary>
        /// <param name="autospectrum">Autospectrum vector</param>
        /// <returns></returns>
        public static Vector<double> GetRMSSpectrum(Vector<double> autospectrum)
        {
            int m_numfreqbins = autospectrum.Count;
            Vector<double> m_autospectrum = Vector<double>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Zero bins are skipped and stay at the default 0.0, because Dense starts at
                    // zero. A negative input gives NaN from Math.Sqrt.
                    if (autospectrum[b] != 0.0)
                        m_autospectrum[b] = Math.Sqrt(autospectrum[b]);
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the autospectrum matrix to RMS autospectrum.
        /// </summary>
        /// <param name="autospectrum">Autospectrum matrix</param>
        /// <returns></returns>
        public static Matrix<double> GetRMSSpectrum(Matrix<double> autospectrum)
        {
            Matrix<double> m_autospectrum = Matrix<double>.Build.Dense(autospectrum.RowCount, autospectrum.ColumnCount);

            for (int k = 0; k < autospectrum.ColumnCount; k++)
            {
                int m_numfreqbins = autospectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        // Zero entries keep the zero the matrix was built with.
                        if (autospectrum[b, k] != 0.0)
                            m_autospectrum[b, k] = Math.Sqrt(autospectrum[b, k]);
                    }
                });
            }

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the spectrum vector to RMS value.
        /// </summary>
        /// <param name="spectrum">Spectrum vector</param>
        /// <returns></returns>
        public static Vector<Complex> GetRMSSpectrum(Vector<Complex> spectrum)
        {
            int m_numfreqbins = spectrum.Count;
            Vector<Complex> m_spectrum = Vector<Complex>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Zero bins are skipped and stay Complex.Zero in the output.
                    if (spectrum[b] != Complex.Zero)
                    {
                        // The magnitude is square-rooted and the phase is kept. For example,
                        // magnitude 4 at 0.5 rad becomes magnitude 2 at 0.5 rad.
                        m_spectrum[b] = new Complex(Math.Sqrt(spectrum[b].Magnitude) * Math.Cos(spectrum[b].Phase), Math.Sqrt(spectrum[b].Magnitude) * Math.Sin(spectrum[b].Phase));
                    }
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts the spectrum matrix to RMS value.
        /// </summary>
        /// <param name="spectrum">Spectrum matrix</param>
        /// <returns></returns>
        public static Matrix<Complex> GetRMSSpectrum(Matrix<Complex> spectrum)
        {
            Matrix<Complex> m_spectrum = Matrix<Complex>.Build.Dense(spectrum.RowCount, spectrum.ColumnCount);

            for (int k = 0; k < spectrum.ColumnCount; k++)
            {
                int m_numfreqbins = spectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        if (spectrum[b, k] != Complex.Zero)
                        {
                            // The magnitude is square-rooted and the phase is kept, column by
                            // column.
                            m_spectrum[b, k] = new Complex(Math.Sqrt(spectrum[b, k].Magnitude) * Math.Cos(spectrum[b, k].Phase), Math.Sqrt(spectrum[b, k].Magnitude) * Math.Sin(spectrum[b, k].Phase));
                        }
                    }

                });
            }

            return m_spectrum;
        }
        #endregion

        #region Peak Spectrum

        /// <summary>
        /// Converts the autospectrum vector to peak autospectrum.
        /// </summary>
        /// <param name="autospectrum">Autospectrum vector</param>
        /// <returns></returns>
        public static Vector<double> GetPeakSpectrum(Vector<double> autospectrum)
        {
            int m_numfreqbins = autospectrum.Count;
            Vector<double> m_autospectrum = Vector<double>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Peak is the RMS value times sqrt(2). For example, an autospectrum of 0.5
                    // gives sqrt(1.0) = 1.0, and a zero bin stays 0.0.
                    if (autospectrum[b] != 0.0)
                        m_autospectrum[b] = Math.Sqrt(2.0 * autospectrum[b]);
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the autospectrum matrix to peak autospectrum.
        /// </summary>
        /// <param name="autospectrum">Autospectrum matrix</param>
        /// <returns></returns>
        public static Matrix<double> GetPeakSpectrum(Matrix<double> autospectrum)
        {
            Matrix<double> m_autospectrum = Matrix<double>.Build.Dense(autospectrum.RowCount, autospectrum.ColumnCount);

            for (int k = 0; k < autospectrum.ColumnCount; k++)
            {
                int m_numfreqbins = autospectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        // sqrt(2 * x) equals sqrt(x) * 1.414. A negative input gives NaN.
                        if (autospectrum[b, k] != 0.0)
                            m_autospectrum[b, k] = Math.Sqrt(2.0 * autospectrum[b, k]);
                    }
                });
            }

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the spectrum vector to peak spectrum.
        /// </summary>
        /// <param name="spectrum">Spectrum vector</param>
        /// <returns></returns>
        public static Vector<Complex> GetPeakSpectrum(Vector<Complex> spectrum)
        {
            int m_numfreqbins = spectrum.Count;
            Vector<Complex> m_spectrum = Vector<Complex>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    if (spectrum[b] != Complex.Zero)
                    {
                        // The rooted magnitude is scaled by sqrt(2) and the phase is unchanged.
                        // For example, magnitude 4 gives 2 * 1.414 = 2.83.
                        m_spectrum[b] = new Complex(Math.Sqrt(spectrum[b].Magnitude) * Math.Cos(spectrum[b].Phase), Math.Sqrt(spectrum[b].Magnitude) * Math.Sin(spectrum[b].Phase)) * Math.Sqrt(2.0);
                    }
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts the spectrum matrix to peak spectrum.
        /// </summary>
        /// <param name="spectrum">Spectrum matrix</param>
        /// <returns></returns>
        public static Matrix<Complex> GetPeakSpectrum(Matrix<Complex> spectrum)
        {
            Matrix<Complex> m_spectrum = Matrix<Complex>.Build.Dense(spectrum.RowCount, spectrum.ColumnCount);

            for (int k = 0; k < spectrum.ColumnCount; k++)
            {
                int m_numfreqbins = spectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        if (spectrum[b, k] != Complex.Zero)
                        {
                            // This is the same conversion as the vector form, applied per column.
                            m_spectrum[b, k] = new Complex(Math.Sqrt(spectrum[b, k].Magnitude) * Math.Cos(spectrum[b, k].Phase), Math.Sqrt(spectrum[b, k].Magnitude) * Math.Sin(spectrum[b, k].Phase)) * Math.Sqrt(2.0);
                        }
                    }

                });
            }

            return m_spectrum;
        }
        #endregion

        #region Peak to Peak Spectrum

        /// <summary>
        /// Converts the autospectrum vector to peak-to-peak autospectrum.
        /// </summary>
        /// <param name="autospectrum">Autospectrum vector</param>
        /// <returns></returns>
        public static Vector<double> GetPeakPeakSpectrum(Vector<double> autospectrum)
        {
            int m_numfreqbins = autospectrum.Count;
            Vector<double> m_autospectrum = Vector<double>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    if (autospectrum[b] != 0.0)
                        m_autospectrum[b] = 2.0 * Math.Sqrt(2.0 * autospectrum[b]);
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the autospectrum matrix to peak-to-peak autospectrum.
        /// </summary>
        /// <param name="autospectrum">Autospectrum matrix</param>
        /// <returns></returns>
        public static Matrix<double> GetPeakPeakSpectrum(Matrix<double> autospectrum)
        {
            Matrix<double> m_autospectrum = Matrix<double>.Build.Dense(autospectrum.RowCount, autospectrum.ColumnCount);

            for (int k = 0; k < autospectrum.ColumnCount; k++)
            {
                int m_numfreqbins = autospectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        if (autospectrum[b, k] != 0.0)
                            m_autospectrum[b, k] = 2.0 * Math.Sqrt(2.0 * autospectrum[b, k]);
                    }
                });
            }

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the spectrum vector to peak-to-peak spectrum.
        /// </summary>
        /// <param name="spectrum">Spectrum vector</param>
        /// <returns></returns>
        public static Vector<Complex> GetPeakPeakSpectrum(Vector<Complex> spectrum)
        {
            int m_numfreqbins = spectrum.Count;
            Vector<Complex> m_spectrum = Vector<Complex>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    if (spectrum[b] != Complex.Zero)
                    {
                        // The rooted magnitude is scaled by 2 * sqrt(2), about 2.83, and the phase
                        // is unchanged.
                        m_spectrum[b] = new Complex(Math.Sqrt(spectrum[b].Magnitude) * Math.Cos(spectrum[b].Phase), Math.Sqrt(spectrum[b].Magnitude) * Math.Sin(spectrum[b].Phase)) * 2 * Math.Sqrt(2.0);
                    }
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts the spectrum matrix to peak-to-peak spectrum.
        /// </summary>
        /// <param name="spectrum">Spectrum matrix</param>
        /// <returns></returns>
        public static Matrix<Complex> GetPeakPeakSpectrum(Matrix<Complex> spectrum)
        {
            Matrix<Complex> m_spectrum = Matrix<Complex>.Build.Dense(spectrum.RowCount, spectrum.ColumnCount);

            for (int k = 0; k < spectrum.ColumnCount; k++)
            {
                int m_numfreqbins = spectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        if (spectrum[b, k] != Complex.Zero)
                        {
                            // This is the same conversion as the vector form, applied per column.
                            m_spectrum[b, k] = new Complex(Math.Sqrt(spectrum[b, k].Magnitude) * Math.Cos(spectrum[b, k].Phase), Math.Sqrt(spectrum[b, k].Magnitude) * Math.Sin(spectrum[b, k].Phase)) * 2 * Math.Sqrt(2.0);
                        }
                    }
                });
            }

            return m_spectrum;
        }
        #endregion

        #region Power Spectral Density
        /// <summary>
        /// Converts the autospectrum vector to PSD values.
        /// </summary>
        /// <param name="autospectrum">Autospectrum vector</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <returns>A vector contining the PSD values.</returns>
        public static Vector<double> GetPSDSpectrum(Vector<double> autospectrum, double deltaf, double ENBW)
        {
            int m_numfreqbins = autospectrum.Count;
            Vector<double> m_autospectrum = Vector<double>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Dividing by the bin width times the window's ENBW turns power per bin into
                    // power per hertz. For example, 0.03 / (0.5 * 1.5) = 0.04. A zero deltaf or
                    // ENBW gives Infinity, or NaN for a zero bin.
                    m_autospectrum[b] = (autospectrum[b] / (deltaf * ENBW));
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the autospectrum matrix to PSD values.
        /// </summary>
        /// <param name="autospectrum">Autospectrum matrix</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <returns>A matrix contining the PSD values.</returns>
        public static Matrix<double> GetPSDSpectrum(Matrix<double> autospectrum, double deltaf, double ENBW)
        {
            Matrix<double> m_autospectrum = Matrix<double>.Build.Dense(autospectrum.RowCount, autospectrum.ColumnCount);

            for (int k = 0; k < autospectrum.ColumnCount; k++)
            {
                int m_numfreqbins = autospectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        // The divisor is the same for every bin. It is recomputed on each
                        // iteration, but the result is identical.
                        m_autospectrum[b, k] = (autospectrum[b, k] / (deltaf * ENBW));
                    }
                });
            }

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the spectrum vector to PSD values.
        /// </summary>
        /// <param name="spectrum">Spectrum vector</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <returns>A vector contining the PSD values.</returns>
        public static Vector<Complex> GetPSDSpectrum(Vector<Complex> spectrum, double deltaf, double ENBW)
        {
            int m_numfreqbins = spectrum.Count;
            Vector<Complex> m_spectrum = Vector<Complex>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // The complex value is divided by a real number, so only the magnitude is
                    // scaled and the phase is kept.
                    m_spectrum[b] = (spectrum[b] / (deltaf * ENBW));
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts the spectrum matrix to PSD values.
        /// </summary>
        /// <param name="spectrum">Spectrum matrix</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <returns>A matrix contining the PSD values.</returns>
        public static Matrix<Complex> GetPSDSpectrum(Matrix<Complex> spectrum, double deltaf, double ENBW)
        {
            Matrix<Complex> m_spectrum = Matrix<Complex>.Build.Dense(spectrum.RowCount, spectrum.ColumnCount);

            for (int k = 0; k < spectrum.ColumnCount; k++)
            {
                int m_numfreqbins = spectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        // This divides by the real divisor deltaf * ENBW per column, so the phase
                        // is kept.
                        m_spectrum[b, k] = (spectrum[b, k] / (deltaf * ENBW));
                    }
                });
            }

            return m_spectrum;
        }
        #endregion

        #region Energy Spectral Density

        /// <summary>
        /// Converts the autospectrum vector to ESD values.
        /// </summary>
        /// <param name="autospectrum">Autospectrum vector</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <param name="blocktime">Time length of window in seconds</param>
        /// <returns></returns>
        public static Vector<double> GetESDSpectrum(Vector<double> autospectrum, double deltaf, double ENBW, double blocktime)
        {
            int m_numfreqbins = autospectrum.Count;
            Vector<double> m_autospectrum = Vector<double>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // ESD is PSD times the block duration. For example, 0.03 * 2.0 / (0.5 * 1.5) =
                    // 0.08.
                    m_autospectrum[b] = autospectrum[b] * blocktime / (deltaf * ENBW);
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the autospectrum matrix to ESD values.
        /// </summary>
        /// <param name="autospectrum">Autospectrum matrix</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <param name="blocktime">Time length of window in seconds</param>
        /// <returns></returns>
        public static Matrix<double> GetESDSpectrum(Matrix<double> autospectrum, double deltaf, double ENBW, double blocktime)
        {
            Matrix<double> m_autospectrum = Matrix<double>.Build.Dense(autospectrum.RowCount, autospectrum.ColumnCount);

            for (int k = 0; k < autospectrum.ColumnCount; k++)
            {
                int m_numfreqbins = autospectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        // Multiplication happens before division, left to right, so (x *
                        // blocktime) / (deltaf * ENBW).
                        m_autospectrum[b, k] = autospectrum[b, k] * blocktime / (deltaf * ENBW);
                    }
                });
            }

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the spectrum vector to ESD values.
        /// </summary>
        /// <param name="spectrum">Spectrum vector</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <param name="blocktime">Time length of window in seconds</param>
        /// <returns></returns>
        public static Vector<Complex> GetESDSpectrum(Vector<Complex> spectrum, double deltaf, double ENBW, double blocktime)
        {
            int m_numfreqbins = spectrum.Count;
            Vector<Complex> m_spectrum = Vector<Complex>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // The casts to Complex keep the arithmetic complex. Both factors are real, so
                    // the phase is unchanged.
                    m_spectrum[b] = spectrum[b] * (Complex)blocktime / ((Complex)(deltaf * ENBW));
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts the spectrum matrix to ESD values.
        /// </summary>
        /// <param name="spectrum">Spectrum matrix</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <param name="blocktime">Time length of window in seconds</param>
        /// <returns></returns>
        public static Matrix<Complex> GetESDSpectrum(Matrix<Complex> spectrum, double deltaf, double ENBW, double blocktime)
        {
            Matrix<Complex> m_spectrum = Matrix<Complex>.Build.Dense(spectrum.RowCount, spectrum.ColumnCount);

            for (int k = 0; k < spectrum.ColumnCount; k++)
            {
                int m_numfreqbins = spectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        // This is the same real scaling per column, and the phase is kept.
                        m_spectrum[b, k] = spectrum[b, k] * (Complex)blocktime / ((Complex)(deltaf * ENBW));
                    }
                });
            }

            return m_spectrum;
        }

        /// <summary>
        /// Converts spectrum to amplitude values.
        /// </summary>
        /// <param name="spectrum">A collection of complex values.</param>
        /// <returns>A collection of amplitude values.</returns>
        public static Vector<double> GetAmplitude(Vector<Complex> spectrum)
        {
            int m_numfreqbins = spectrum.Count;
            Vector<double> m_amplitude = Vector<double>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Zero bins are skipped. Their magnitude would be 0.0 anyway, which is the
                    // value the output already holds.
                    if (spectrum[b] != Complex.Zero)
                    {
                        m_amplitude[b] = spectrum[b].Magnitude;
                    }
                }
            });

            return m_amplitude;
        }

        /// <summary>
        /// Converts spectrum to amplitude values.
        /// </summary>
        /// <param name="spectrum">A collection of complex values.</param>
        /// <returns>A collection of amplitude values.</returns>
        public static Matrix<double> GetAmplitude(Matrix<Complex> spectrum)
        {
            Matrix<double> m_amplitude = Matrix<double>.Build.Dense(spectrum.RowCount, spectrum.ColumnCount);

            for (int k = 0; k < spectrum.ColumnCount; k++)
            {
                int m_numfreqbins = spectrum.RowCount;
                var m_orderablePatitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePatitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        if (spectrum[b, k] != Complex.Zero)
                        {
                            // Skipping zero entries leaves 0.0, the same value Magnitude would
                            // give.
                            m_amplitude[b, k] = spectrum[b, k].Magnitude;
                        }
                    }
                });
            }

            return m_amplitude;
        }

        /// <summary>
        /// Converts spectrum to phase values.
        /// </summary>
        /// <param name="spectrum">A collection of complex values.</param>
        /// <returns>A collection of phase values. Resulting values are in degrees.</returns>
        public static Vector<double> GetPhase(Vector<Complex> spectrum)
        {
            int m_numfreqbins = spectrum.Count;
            Vector<double> m_phase = Vector<double>.Build.Dense(m_numfreqbins);

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Zero bins keep phase 0.0 because they are skipped. Complex.Phase of zero is
                    // also 0.
                    if (spectrum[b] != Complex.Zero)
                    {
                        // Complex.Phase is in radians in (-pi, pi], so the result is in (-180,
                        // 180]. For example, pi/2 gives 90.
                        m_phase[b] = spectrum[b].Phase * 180.0 / System.Math.PI;
                    }
                }
            });

            return m_phase;
        }

        /// <summary>
        /// Converts spectrum to phase values.
        /// </summary>
        /// <param name="spectrum">A collection of complex values.</param>
        /// <returns>A collection of phase values. Resulting values are in degrees.</returns>
        public static Matrix<double> GetPhase(Matrix<Complex> spectrum)
        {
            Matrix<double> m_phase = Matrix<double>.Build.Dense(spectrum.RowCount, spectrum.ColumnCount);

            for (int k = 0; k < spectrum.ColumnCount; k++)
            {
                int m_numfreqbins = spectrum.RowCount;
                var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

                Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
                {
                    for (int b = range.Item1; b < range.Item2; ++b)
                    {
                        if (spectrum[b, k] != Complex.Zero)
                        {
                            // The conversion is the same as in the vector form, and zero entries
                            // stay 0.0.
                            m_phase[b, k] = spectrum[b, k].Phase * 180.0 / System.Math.PI;
                        }
                    }
                });
            }

            return m_phase;
        }

        #endregion

        #region double[]


        /// <summary>
        /// Returns the spectrum of a vector of real values weighted by the acoustic weigthing function.
        /// </summary>
        /// <param name="acousticWeighting">Acoustic weighting type</param>
        /// <param name="frequencies">Vector of frequency values</param>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <returns>A collection of real values of the weighted spectrum.</returns>
        public static double[] GetAcousticWeightedSpectrum(AcousticWeightingTypes acousticWeighting, double[] frequencies, double[] autospectrum)
        {
            Vector<double> m_weigthing;
            // The output length comes from the autospectrum. The frequencies array must be at
            // least that long.
            int m_numfreqbins = autospectrum.Length;
            double[] m_autospectrum = new double[m_numfreqbins];

            switch (acousticWeighting)
            {
                case AcousticWeightingTypes.A:
                    // The array is wrapped in a vector only to call the weighting function. The
                    // loop below still writes to a plain array.
                    m_weigthing = AWeightingFrequency.WeightingFunctionReal(Vector<double>.Build.DenseOfArray(frequencies));
                    break;

                case AcousticWeightingTypes.B:
                    m_weigthing = BWeightingFrequency.WeightingFunctionReal(Vector<double>.Build.DenseOfArray(frequencies));
                    break;

                case AcousticWeightingTypes.C:
                    m_weigthing = CWeightingFrequency.WeightingFunctionReal(Vector<double>.Build.DenseOfArray(frequencies));
                    break;

                case AcousticWeightingTypes.D:
                    m_weigthing = DWeightingFrequency.WeightingFunctionReal(Vector<double>.Build.DenseOfArray(frequencies));
                    break;

                case AcousticWeightingTypes.Linear:
                    m_weigthing = LinearWeightingFrequency.WeightingFunctionReal(Vector<double>.Build.DenseOfArray(frequencies));
                    break;

                default:
                    m_weigthing = LinearWeightingFrequency.WeightingFunctionReal(Vector<double>.Build.DenseOfArray(frequencies));
                    break;
            }

            // An empty autospectrum throws ArgumentOutOfRangeException here.
            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // The squared amplitude weighting is applied to the power value, as in the
                    // Vector overload.
                    m_autospectrum[b] = (m_weigthing[b] * m_weigthing[b]) * autospectrum[b];
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Returns the spectrum of a vector of real values weighted by the acoustic weigthing function.
        /// </summary>
        /// <param name="acousticWeighting">Acoustic weighting type</param>
        /// <param name="frequencies">Vector of frequency values</param>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <returns>A collection of real values of the weighted spectrum.</returns>
        public static double[,] GetAcousticWeightedSpectrum(AcousticWeightingTypes acousticWeighting, double[] frequencies, double[,] autospectrum)
        {
            // The work is delegated to the Matrix overload. DenseOfArray keeps the rows as
            // frequency bins, and ToArray returns a new array of the same shape.
            Matrix<double> m_weightedspec = GetAcousticWeightedSpectrum(acousticWeighting, Vector<double>.Build.DenseOfArray(frequencies), Matrix<double>.Build.DenseOfArray(autospectrum));

            return m_weightedspec.ToArray();
        }

        /// <summary>
        /// Converts the autospectrum of a vector of real values to RMS autospectrum.
        /// </summary>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <returns>A collection of real values of the RMS spectrum.</returns>
        public static double[] GetRMSSpectrum(double[] autospectrum)
        {
            int m_numfreqbins = autospectrum.Length;
            double[] m_autospectrum = new double[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Zero bins stay 0.0 in the new array.
                    if (autospectrum[b] != 0)
                        m_autospectrum[b] = Math.Sqrt(autospectrum[b]);
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the autospectrum of a vector of real values to RMS autospectrum.
        /// </summary>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <returns>A collection of real values of the RMS spectrum.</returns>
        public static double[,] GetRMSSpectrum(double[,] autospectrum)
        {
            // The rectangular array goes through the Matrix overload and is turned back into a new
            // array.
            Matrix<double> m_rmsSpec = GetRMSSpectrum(Matrix<double>.Build.DenseOfArray(autospectrum));

            return m_rmsSpec.ToArray();
        }

        /// <summary>
        /// Converts the spectrum of a vector of complex values to RMS spectrum.
        /// </summary>
        /// <param name="spectrum">The collection of complex values.</param>
        /// <returns>A collection of complex values of the RMS spectrum.</returns>
        public static Complex[] GetRMSSpectrum(Complex[] spectrum)
        {
            int m_numfreqbins = spectrum.Length;
            Complex[] m_spectrum = new Complex[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    if (spectrum[b] != Complex.Zero)
                    {
                        // The magnitude is square-rooted with the phase kept, the same as the
                        // Vector<Complex> overload.
                        m_spectrum[b] = new Complex(Math.Sqrt(spectrum[b].Magnitude) * Math.Cos(spectrum[b].Phase), Math.Sqrt(spectrum[b].Magnitude) * Math.Sin(spectrum[b].Phase));
                    }
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts the spectrum of a matrix of complex values to RMS spectrum.
        /// </summary>
        /// <param name="spectrum">The collection of complex values.</param>
        /// <returns>A collection of complex values of the RMS spectrum.</returns>
        public static Complex[,] GetRMSSpectrum(Complex[,] spectrum)
        {
            // This delegates to the Matrix<Complex> overload, so rows are processed in parallel
            // and columns one at a time.
            Matrix<Complex> m_rmsSpec = GetRMSSpectrum(Matrix<Complex>.Build.DenseOfArray(spectrum));

            return m_rmsSpec.ToArray();
        }

        /// <summary>
        /// Converts the autospectrum of a vector of real values to peak spectrum.
        /// </summary>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <returns>A collection of real values of the peak spectrum.</returns>
        public static double[] GetPeakSpectrum(double[] autospectrum)
        {
            int m_numfreqbins = autospectrum.Length;
            double[] m_autospectrum = new double[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Each value is sqrt(2x). Zero stays 0.0 and a negative value gives NaN.
                    if (autospectrum[b] != 0)
                        m_autospectrum[b] = Math.Sqrt(2.0 * autospectrum[b]);
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the autospectrum of a vector of real values to peak spectrum.
        /// </summary>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <returns>A collection of real values of the peak spectrum.</returns>
        public static double[,] GetPeakSpectrum(double[,] autospectrum)
        {
            Matrix<double> m_peakSpec = GetPeakSpectrum(Matrix<double>.Build.DenseOfArray(autospectrum));

            return m_peakSpec.ToArray();
        }

        /// <summary>
        /// Converts the spectrum of a vector of complex values to peak spectrum.
        /// </summary>
        /// <param name="spectrum">The collection of complex values.</param>
        /// <returns>A collection of complex values of the peak spectrum.</returns>
        public static Complex[] GetPeakSpectrum(Complex[] spectrum)
        {
            int m_numfreqbins = spectrum.Length;
            Complex[] m_spectrum = new Complex[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    if (spectrum[b] != Complex.Zero)
                    {
                        // The scaling is sqrt(2) on the rooted magnitude, with the phase
                        // unchanged.
                        m_spectrum[b] = new Complex(Math.Sqrt(spectrum[b].Magnitude) * Math.Cos(spectrum[b].Phase), Math.Sqrt(spectrum[b].Magnitude) * Math.Sin(spectrum[b].Phase)) * Math.Sqrt(2.0);
                    }
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts the spectrum of a matrix of complex values to peak spectrum.
        /// </summary>
        /// <param name="spectrum">The collection of complex values.</param>
        /// <returns>A collection of complex values of the peak spectrum.</returns>
        public static Complex[,] GetPeakSpectrum(Complex[,] spectrum)
        {
            Matrix<Complex> m_peakSpec = GetPeakSpectrum(Matrix<Complex>.Build.DenseOfArray(spectrum));

            return m_peakSpec.ToArray();
        }

        /// <summary>
        /// Converts the autospectrum of a vector of real values to peak-to-peak spectrum.
        /// </summary>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <returns>A collection of real values of the peak-to-peak spectrum.</returns>
        public static double[] GetPeakPeakSpectrum(double[] autospectrum)
        {
            int m_numfreqbins = autospectrum.Length;
            double[] m_autospectrum = new double[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Each value is 2 * sqrt(2x). For example, 0.5 gives 2.0.
                    if (autospectrum[b] != 0)
                        m_autospectrum[b] = 2.0 * Math.Sqrt(2.0 * autospectrum[b]);
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the autospectrum of a vector of real values to peak-to-peak spectrum.
        /// </summary>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <returns>A collection of real values of the peak-to-peak spectrum.</returns>
        public static double[,] GetPeakPeakSpectrum(double[,] autospectrum)
        {
            Matrix<double> m_peakSpec = GetPeakPeakSpectrum(Matrix<double>.Build.DenseOfArray(autospectrum));

            return m_peakSpec.ToArray();
        }

        /// <summary>
        /// Converts the spectrum of a vector of complex values to peak-to-peak spectrum.
        /// </summary>
        /// <param name="spectrum">The collection of complex values.</param>
        /// <returns>A collection of complex values of the peak-to-peak spectrum.</returns>
        public static Complex[] GetPeakPeakSpectrum(Complex[] spectrum)
        {
            int m_numfreqbins = spectrum.Length;
            Complex[] m_spectrum = new Complex[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    if (spectrum[b] != Complex.Zero)
                    {
                        // The scaling is 2 * sqrt(2) on the rooted magnitude, with the phase
                        // unchanged.
                        m_spectrum[b] = new Complex(Math.Sqrt(spectrum[b].Magnitude) * Math.Cos(spectrum[b].Phase), Math.Sqrt(spectrum[b].Magnitude) * Math.Sin(spectrum[b].Phase)) * 2 * Math.Sqrt(2.0);
                    }
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts the spectrum of a matrix of complex values to peak-to-peak spectrum.
        /// </summary>
        /// <param name="spectrum">The collection of complex values.</param>
        /// <returns>A collection of complex values of the peak-to-peak spectrum.</returns>
        public static Complex[,] GetPeakPeakSpectrum(Complex[,] spectrum)
        {
            Matrix<Complex> m_peakSpec = GetPeakPeakSpectrum(Matrix<Complex>.Build.DenseOfArray(spectrum));

            return m_peakSpec.ToArray();
        }
        #endregion

        #region PSD

        /// <summary>
        /// Converts the autospectrum of a vector of real values to PSD values.
        /// </summary>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <returns>A collection of real values of the PSD spectrum.</returns>
        public static double[] GetPSDSpectrum(double[] autospectrum, double deltaf, double ENBW)
        {
            int m_numfreqbins = autospectrum.Length;
            double[] m_autospectrum = new double[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // A zero deltaf or ENBW produces Infinity or NaN rather than throwing.
                    m_autospectrum[b] = autospectrum[b] / (deltaf * ENBW);
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the autospectrum of a vector of real values to PSD values.
        /// </summary>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <returns>A collection of real values of the PSD spectrum.</returns>
        public static double[,] GetPSDSpectrum(double[,] autospectrum, double deltaf, double ENBW)
        {
            Matrix<double> m_psdspec = GetPSDSpectrum(Matrix<double>.Build.DenseOfArray(autospectrum), deltaf, ENBW);

            return m_psdspec.ToArray();
        }

        /// <summary>
        /// Converts the spectrum of a vector of complex values to PSD values.
        /// </summary>
        /// <param name="spectrum">The collection of complex values.</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <returns>A collection of complex values of the PSD spectrum.</returns>
        public static Complex[] GetPSDSpectrum(Complex[] spectrum, double deltaf, double ENBW)
        {
            int m_numfreqbins = spectrum.Length;
            Complex[] m_spectrum = new Complex[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Dividing a Complex by a double scales both parts, so the phase is kept.
                    m_spectrum[b] = spectrum[b] / (deltaf * ENBW);
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts the spectrum of a matrix of complex values to PSD values.
        /// </summary>
        /// <param name="spectrum">The collection of complex values.</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <returns>A collection of complex values of the PSD spectrum.</returns>
        public static Complex[,] GetPSDSpectrum(Complex[,] spectrum, double deltaf, double ENBW)
        {
            Matrix<Complex> m_psdspec = GetPSDSpectrum(Matrix<Complex>.Build.DenseOfArray(spectrum), deltaf, ENBW);

            return m_psdspec.ToArray();
        }
        #endregion

        #region ESD

        /// <summary>
        /// Converts the autospectrum of a vector of real values to ESD values.
        /// </summary>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <param name="blocktime">Time length of window in seconds</param>
        /// <returns>A collection of real values of the ESD spectrum.</returns>
        public static double[] GetESDSpectrum(double[] autospectrum, double deltaf, double ENBW, double blocktime)
        {
            int m_numfreqbins = autospectrum.Length;
            double[] m_autospectrum = new double[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // For example, 0.03 * 2.0 / (0.5 * 1.5) = 0.08.
                    m_autospectrum[b] = autospectrum[b] * blocktime / (deltaf * ENBW);
                }
            });

            return m_autospectrum;
        }

        /// <summary>
        /// Converts the autospectrum of a vector of real values to ESD values.
        /// </summary>
        /// <param name="autospectrum">The collection of real space values.</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <param name="blocktime">Time length of window in seconds</param>
        /// <returns>A collection of real values of the ESD spectrum.</returns>
        public static double[,] GetESDSpectrum(double[,] autospectrum, double deltaf, double ENBW, double blocktime)
        {
            Matrix<double> m_esdspec = GetESDSpectrum(Matrix<double>.Build.DenseOfArray(autospectrum), deltaf, ENBW, blocktime);

            return m_esdspec.ToArray();
        }

        /// <summary>
        /// Converts the spectrum of a vector of complex values to ESD values.
        /// </summary>
        /// <param name="spectrum">The collection of complex values.</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <param name="blocktime">Time length of window in seconds</param>
        /// <returns>A collection of complex values of the ESD spectrum.</returns>
        public static Complex[] GetESDSpectrum(Complex[] spectrum, double deltaf, double ENBW, double blocktime)
        {
            int m_numfreqbins = spectrum.Length;
            Complex[] m_spectrum = new Complex[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // Both scale factors are real, so only the magnitude changes.
                    m_spectrum[b] = spectrum[b] * (Complex)blocktime / (Complex)(deltaf * ENBW);
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts the spectrum of a matrix of complex values to ESD values.
        /// </summary>
        /// <param name="spectrum">The collection of complex values.</param>
        /// <param name="deltaf">Frequency resolution.</param>
        /// <param name="ENBW">Equivalent noise bandwidth.</param>
        /// <param name="blocktime">Time length of window in seconds</param>
        /// <returns>A collection of complex values of the ESD spectrum.</returns>
        public static Complex[,] GetESDSpectrum(Complex[,] spectrum, double deltaf, double ENBW, double blocktime)
        {
            Matrix<Complex> m_esdspec = GetESDSpectrum(Matrix<Complex>.Build.DenseOfArray(spectrum), deltaf, ENBW, blocktime);

            return m_esdspec.ToArray();
        }

        /// <summary>
        /// Converts autospectrum or spectrum to dB values.
        /// </summary>
        /// <param name="spectrum">A collection of real values of autospectrum or sepctrum.</param>
        /// <param name="dbref">Reference of dB values.</param>
        /// <returns>A collection of dB values.</returns>
        public static double[] ConvertTodB(double[] spectrum, double dbref)
        {
            int m_numfreqbins = spectrum.Length;
            double[] m_spectrum = new double[m_numfreqbins];

            var m_orderablePartitioner = Partitioner.Create(0, m_numfreqbins);

            Parallel.ForEach(m_orderablePartitioner, (range, loopState) =>
            {
                for (int b = range.Item1; b < range.Item2; ++b)
                {
                    // 20 * log10 treats the input as an amplitude. For example, 10 with dbref 1
                    // gives 20 dB. Zero gives -Infinity and a negative ratio gives NaN. A power
                    // autospectrum passed here would need 10 * log10 to give power dB.
                    m_spectrum[b] = 20 * Math.Log10(spectrum[b] / dbref);
                }
            });

            return m_spectrum;
        }

        /// <summary>
        /// Converts spectrum to amplitude values.
        /// </summary>
        /// <param name="spectrum">A collection of complex values.</param>
        /// <returns>A collection of amplitude values.</returns>
        public static double[] GetAmplitude(Complex[] spectrum)
        {
            Vector<Complex> m_spectrum = Vector<Complex>.Build.DenseOfArray(spectrum);

            // The array is copied into a vector, processed, and copied back to a new array.
            return GetAmplitude(m_spectrum).ToArray();
        }

        /// <summary>
        /// Converts spectrum to amplitude values.
        /// </summary>
        /// <param name="spectrum">A collection of complex values.</param>
        /// <returns>A collection of amplitude values.</returns>
        public static double[,] GetAmplitude(Complex[,] spectrum)
        {
            Matrix<Complex> m_spectrum = Matrix<Complex>.Build.DenseOfArray(spectrum);

            return GetAmplitude(m_spectrum).ToArray();
        }

        /// <summary>
        /// Converts spectrum to phase values.
        /// </summary>
        /// <param name="spectrum">A collection of complex values.</param>
        /// <returns>A collection of phase values. Resulting values are in degrees.</returns>
        public static double[] GetPhase(Complex[] spectrum)
        {
            Vector<Complex> m_spectrum = Vector<Complex>.Build.DenseOfArray(spectrum);

            // The result is in degrees, and zero bins give 0.0.
            return GetPhase(m_spectrum).ToArray();
        }

        /// <summary>
        /// Converts spectrum to phase values.
        /// </summary>
        /// <param name="spectrum">A collection of complex values.</param>
        /// <returns>A collection of phase values. Resulting values are in degrees.</returns>
        public static double[,] GetPhase(Complex[,] spectrum)
        {
            Matrix<Complex> m_spectrum = Matrix<Complex>.Build.DenseOfArray(spectrum);

            return GetPhase(m_spectrum).ToArray();
        }
        #endregion
    }
    #endregion
}
