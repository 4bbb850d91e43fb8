using System.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Class incapsulates DFT convolution algorithm of SP-Library
    /// </summary>
    internal static class DFT_Convolution
    {
        /// <summary>
        /// Calculate DFT convolution of vectors 'signal' and 'filter'
        /// </summary>
        /// <param name="time">source of vector-column with real data</param>
        /// <param name="filter">source of vector-column with real data</param>
        /// <returns>source of vector-column with real data</returns>
        public static Vector<double> Calculate(Vector<double> time, Vector<double> filter)
        {
            // A full linear convolution has length Count(time) + Count(filter) - 1. For example, 4
            // and 3 samples give 6.
            Vector<double> m_result = Vector<double>.Build.Dense(time.Count + filter.Count - 1);

            Vector<Complex> m_signalSpectrum;
            // The filter is zero-padded to the result length, rounded up to an even count, before its
            // transform, so both spectra come from inputs of equal length.
            Vector<double> m_filterHints = Vector<double>.Build.Dense(m_result.Count + m_result.Count % 2);
            for (int i = 0; i < filter.Count; i++)
            {
                m_filterHints[i] = filter[i];
            }
            Vector<Complex> m_filterSpectrum = DFT_Transform.Calculate(m_filterHints);

            // The signal is zero-padded to the same length as the filter, so that the bins of the
            // two spectra line up.
            Vector<double> m_signalHints = Vector<double>.Build.Dense(m_filterHints.Count);
            for (int i = 0; i < time.Count; i++)
            {
                m_signalHints[i] = time[i];
            }
            m_signalSpectrum = DFT_Transform.Calculate(m_signalHints);

            Vector<Complex> m_spectrumConvolution = Vector<Complex>.Build.Dense(m_signalSpectrum.Count);
            for (int i = 0; i < m_spectrumConvolution.Count; i++)
            {
                // This is the complex product written out by parts: (a + bi)(c + di) = (ac - bd) +
                // (ad + bc)i.
                double re = m_signalSpectrum[i].Real * m_filterSpectrum[i].Real -
                    m_signalSpectrum[i].Imaginary * m_filterSpectrum[i].Imaginary;
                double im = m_signalSpectrum[i].Real * m_filterSpectrum[i].Imaginary +
                    m_signalSpectrum[i].Imaginary * m_filterSpectrum[i].Real;
                m_spectrumConvolution[i] = new Complex(re, im);
            }
            // The inverse treats its input as a one-sided spectrum. With L entries it returns 2 *
            // (L - 1) samples.
            Vector<double> m_convolution = IDFT_Transform.Calculate(m_spectrumConvolution);
            for (int i = 0; i < m_result.Count; i++)
            {
                // The first m_result.Count samples of the inverse output are kept.
                m_result[i] = m_convolution[i];
            }

            return m_result;
        }
    }
}
