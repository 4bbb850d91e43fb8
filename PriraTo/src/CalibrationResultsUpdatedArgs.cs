using System;

using SignalProcessing.Library;
using PriraTo;
using MathNet.Numerics.LinearAlgebra;

namespace PriraTo
{
    /// <summary>
    /// Calibration progress or result event using single-channel one-dimensional arrays.
    /// </summary>
    public class CalibrationResultsUpdatedArgs : EventArgs
    {
        #region Metadata
        /// <summary>
        /// Current Average Number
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
        public readonly double[] TimeBlock;
        /// <summary>
        /// Response Auto Spectrum
        /// </summary>
        public readonly double[] ResponseAutoSpectrum;
        #endregion

        /// <summary>
        /// Constructor for calibration results updated event args
        /// </summary>
        /// <param name="currentAverageNumber">Current Average Number</param>
        /// <param name="totalAverages">Total Number of Averages</param>
        /// <param name="currentTimeElapsed">Current Elapsed Time</param>
        /// <param name="currentTimeAxis">Time Axis of Processed Data</param>
        /// <param name="currentFrequencyAxis">Frequency Axis of Processed Data</param>
        /// <param name="currentTimeBlock">Time Block of delayed Time Window Data</param>
        /// <param name="currentResponseAutoSpectrum">Response Auto Spectrum</param>
        public CalibrationResultsUpdatedArgs(int currentAverageNumber,
                                                        int totalAverages,
                                                        double currentTimeElapsed,
                                                        double[] currentTimeAxis,
                                                        double[] currentFrequencyAxis,
                                                        double[] currentTimeBlock,
                                                        double[] currentResponseAutoSpectrum)
        {
            // The arrays are kept by reference.
            this.CurrentAverageNumber = currentAverageNumber;
            this.TotalAverages = totalAverages;
            this.CurrentTimeElapsed = currentTimeElapsed;
            this.TimeAxis = currentTimeAxis;
            this.FrequencyAxis = currentFrequencyAxis;
            this.TimeBlock = currentTimeBlock;
            this.ResponseAutoSpectrum = currentResponseAutoSpectrum;
        }
        /// <summary>
        /// Constructor for calibration progress updated event args
        /// </summary>
        public CalibrationResultsUpdatedArgs(int currentAverageNumber,
                                             int totalAverages,
                                             double currentTimeElapsed)
        {
            this.CurrentAverageNumber = currentAverageNumber;
            this.TotalAverages = totalAverages;
            this.CurrentTimeElapsed = currentTimeElapsed;
        }
    }
}
