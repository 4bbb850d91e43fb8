using System;

namespace PriraTo
{
    /// <summary>
    /// Results Event Arguments for Constant Percentage Based Estimator
    /// </summary>
    public class CPBProcessingResultsUpdatedArgs : EventArgs
    {
        #region Metadata
        /// <summary>
        /// Current Average Number
        /// </summary>
        public readonly int CurrentAverageNumber;
        /// <summary>
        /// Total Number of Averages
        /// </summary>
        public readonly int TotalAverages;
        /// <summary>
        /// Elapsed Time 
        /// </summary>
        public readonly double CurrentTimeElapsed;
        /// <summary>
        /// Start of Time
        /// </summary>
        public readonly double CurrentTimeStart;
        #endregion

        #region Data
        /// <summary>
        /// Constant Percentage Bandwidth Frequency Axis
        /// </summary>
        public readonly double[] FrequencyAxis;
        /// <summary>
        /// Constant Percentage Bandwidth  Response Spectrum
        /// </summary>
        public readonly double[,] ResponseCPBSpectrum;
        #endregion

        /// <summary>
        /// Constructor to update Constant Percentage Bandwidth results immediately after an average is computed 
        /// </summary>
        /// <param name="currentAverageNumber">Current Average Number</param>
        /// <param name="totalAverages">Total Number of Averages</param>
        /// <param name="currentTimeElapsed">Current Time elapsed between averages</param>
        /// <param name="currentTimeStart">Start of time</param>
        /// <param name="currentFrequencyAxis">Constant Percentage Bandwdith Axis</param>
        /// <param name="currentResponseCPBSpectrum">Constatn Percentage Bandwidth Spectrum</param>
        public CPBProcessingResultsUpdatedArgs(int currentAverageNumber, int totalAverages, double currentTimeElapsed, double currentTimeStart, double[] currentFrequencyAxis, double[,] currentResponseCPBSpectrum)
        {
            // The values are stored unchecked; the arrays are not copied.
            this.CurrentAverageNumber = currentAverageNumber;
            this.TotalAverages = totalAverages;
            this.CurrentTimeElapsed = currentTimeElapsed;
            this.CurrentTimeStart = currentTimeStart;
            this.FrequencyAxis = currentFrequencyAxis;
            this.ResponseCPBSpectrum = currentResponseCPBSpectrum;
        }

    }
}
