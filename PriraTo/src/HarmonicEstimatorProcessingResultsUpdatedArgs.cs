using System;
using System.Numerics;

using SignalProcessing.Library;
using PriraTo;


namespace PriraTo
{
    /// <summary>
    /// Harmonic Spectrum Estimator
    /// </summary>
    public class HarmonicEstimatorProcessingResultsUpdatedArgs : EventArgs
    {
        #region Data
        public readonly double[] FrequencyAxis;
        /// <summary>
        /// Harmonic Spectrum
        /// </summary>
        public readonly System.Numerics.Complex[,] Spectrum;
        /// <summary>
        /// Harmonic Spectrum Amplitude
        /// </summary>
        public readonly double[,] SpectrumAmplitude;
        /// <summary>
        /// Harmonic Spectrum Phase
        /// </summary>
        public readonly double[,] SpectrumPhase;
        #endregion

        /// <summary>
        /// Constructor for harmonic Spectrum results event
        /// </summary>
        /// <param name="currentFrequencyAxis">Frequency axis of the spectrum</param>
        /// <param name="currentSpectrum">CurrentHarmonc complex spectrum</param>
        public HarmonicEstimatorProcessingResultsUpdatedArgs(double[] currentFrequencyAxis, System.Numerics.Complex[,] currentSpectrum)
        {
            // Amplitude and phase are derived once here. When the spectrum is null they stay null
            // as well.
            this.FrequencyAxis = currentFrequencyAxis;
            this.Spectrum = currentSpectrum;

            // Without this check the spectrum helpers would receive null.
            if (currentSpectrum != null)
            {
                this.SpectrumAmplitude = SpectrumUtility.GetAmplitude(currentSpectrum);
                this.SpectrumPhase = SpectrumUtility.GetPhase(currentSpectrum);
            }
        }
    }
}
