using System;
using System.Numerics;

using SignalProcessing.Library;
using PriraTo;
using MathNet.Numerics.LinearAlgebra;

namespace PriraTo
{
    /// <summary>
    /// Event Arguments for Multi SIMO FFT Processor
    /// </summary>
    public class MultiSIMOFFTProcessingResultsUpdatedArgs : EventArgs
    {
        #region Metadata
        /// <summary>
        /// Number of Averages
        /// </summary>
        public readonly int CurrentAverageNumber;
        /// <summary>
        /// Total Number of Avereages
        /// </summary>
        public readonly int TotalAverages;
        /// <summary>
        /// Elapsed Time Between Average and Previous Average
        /// </summary>
        public readonly double CurrentTimeElapsed;
        /// <summary>
        /// Start of Time
        /// </summary>
        public readonly double CurrentTimeStart;
        #endregion

        #region Data
        /// <summary>
        /// Time Axis
        /// </summary>
        public readonly double[] TimeAxis;
        /// <summary>
        /// Frequency Axis
        /// </summary>
        public readonly double[] FrequencyAxis;
        /// <summary>
        /// Time Block
        /// </summary>
        public readonly double[,] TimeBlock;
        /// <summary>
        /// Response Auto Spectrum
        /// </summary>
        public readonly double[,] AutoSpectrum;
        /// <summary>
        /// Response Cross Spectrum
        /// </summary>
        public readonly Complex[,] ResponseCrossSpectrum;
        /// <summary>
        /// Reference Cross Spectrum
        /// </summary>
        public readonly Complex[,] ReferenceCrossSpectrum;
        /// <summary>
        /// Response Phase Assigned Spectrum
        /// </summary>
        public readonly Complex[,] ResponsePhaseAssignedSpectrum;
        /// <summary>
        /// Response Phase Assigned Spectrum Amplitude
        /// </summary>
        public readonly double[,] ResponsePhaseAssignedSpectrumAmplitude;
        /// <summary>
        /// Response Phase Assigned Spectum Phase
        /// </summary>
        public readonly double[,] ResponsePhaseAssignedSpectrumPhase;
        /// <summary>
        /// Response Frequency Response Function
        /// </summary>
        public readonly Complex[,] Frf;
        /// <summary>
        /// Frequency Response Function Amplitude 
        /// </summary>
        public readonly double[,] FrfAmplitude;
        /// <summary>
        /// Frequency Response Function Phase
        /// </summary>
        public readonly double[,] FrfPhase;
        /// <summary>
        /// Response Coherence
        /// </summary>
        public readonly double[,] Coherence;
        #endregion

        /// <summary>
        /// Constructor for Multi SIMO FFT processor results updated event args
        /// </summary>
        /// <param name="currentAverageNumber">Current Average Number</param>
        /// <param name="totalAverages">Total Number of Averages</param>
        /// <param name="currentTimeElapsed">Current Elapsed Time</param>
        /// <param name="currentTimeStart">Start of Time Window</param>
        /// <param name="currentTimeAxis">Time Axis of Processed Data</param>
        /// <param name="currentFrequencyAxis">Frequency Axis of Processed Data</param>
        /// <param name="currentTimeBlock">Time Block of delayed Time Window Data</param>
        /// <param name="currentAutoSpectrum">Response Auto Spectrum</param>
        /// <param name="currentResponseCrossSpectrum">Response Cross Spectrum</param>
        /// <param name="currentReferenceCrossSpectrum">Reference Cross Spectrum</param>
        /// <param name="currentResponsePhaseAssignedSpectrum">Response Phase Assigned Spectrum</param>
        /// <param name="currentFrf">Response Frequency Response Function</param>
        /// <param name="currentCoherence">Response Coherence</param>
        public MultiSIMOFFTProcessingResultsUpdatedArgs(int currentAverageNumber, 
                                                        int totalAverages, 
                                                        double currentTimeElapsed, 
                                                        double currentTimeStart,
                                                        double[] currentTimeAxis,
                                                        double[] currentFrequencyAxis,
                                                        double[,] currentTimeBlock,
                                                        double[,] currentAutoSpectrum,
                                                        Complex[,] currentResponseCrossSpectrum,
                                                        Complex[,] currentReferenceCrossSpectrum,
                                                        Complex[,] currentResponsePhaseAssignedSpectrum,
                                                        Complex[,] currentFrf,
                                                        double[,] currentCoherence)
        {
            this.CurrentAverageNumber = currentAverageNumber;
            this.TotalAverages = totalAverages;
            this.CurrentTimeElapsed = currentTimeElapsed;
            this.CurrentTimeStart = currentTimeStart;
            this.TimeAxis = currentTimeAxis;
            this.FrequencyAxis = currentFrequencyAxis;
            this.TimeBlock = currentTimeBlock;
            this.AutoSpectrum = currentAutoSpectrum;
            this.ResponseCrossSpectrum = currentResponseCrossSpectrum;
            this.ReferenceCrossSpectrum = currentReferenceCrossSpectrum;
            this.ResponsePhaseAssignedSpectrum = currentResponsePhaseAssignedSpectrum;
            // The derived amplitude and phase exist only when the phase-assigned spectrum is
            // given; otherwise they stay null.
            if (currentResponsePhaseAssignedSpectrum != null)
            {
                this.ResponsePhaseAssignedSpectrumAmplitude = SpectrumUtility.GetAmplitude(currentResponsePhaseAssignedSpectrum);
                this.ResponsePhaseAssignedSpectrumPhase = SpectrumUtility.GetPhase(currentResponsePhaseAssignedSpectrum);
            }
            this.Frf = currentFrf;
            // FrfAmplitude and FrfPhase are null when no FRF is supplied.
            if (currentFrf != null)
            {
                this.FrfAmplitude = SpectrumUtility.GetAmplitude(currentFrf);
                this.FrfPhase = SpectrumUtility.GetPhase(currentFrf);
            }
            this.Coherence = currentCoherence;
        }
        /// <summary>
        /// Constructor for time evaluation only
        /// </summary>
        /// <param name="currentAverageNumber">Current Average Number</param>
        /// <param name="totalAverages">Total Number of Averages</param>
        /// <param name="currentTimeElapsed">Current Elapsed Time</param>
        /// <param name="currentTimeStart">Start of Time Window</param>
        public MultiSIMOFFTProcessingResultsUpdatedArgs(int currentAverageNumber,
                                                        int totalAverages,
                                                        double currentTimeElapsed,
                                                        double currentTimeStart)
        {
            this.CurrentAverageNumber = currentAverageNumber;
            this.TotalAverages = totalAverages;
            this.CurrentTimeElapsed = currentTimeElapsed;
            this.CurrentTimeStart = currentTimeStart;
        }
    }
}
