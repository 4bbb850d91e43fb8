using System;

namespace PriraTo
{
    /// <summary>
    /// Carries per-average synthesis results. All arrays are shared with the sender, not copied.
    /// </summary>
    public class CPBSynthesisProcessingResultsUpdatedArgs : EventArgs
    {
        //Meta Data
        public readonly int CurrentAverageNumber;
        public readonly int TotalAverages;
        public readonly double CurrentTimeElapsed;
        public readonly double CurrentTimeStart;
        //General Data
        public readonly double[] TimeAxis;
        public readonly double[] FrequencyAxis;
        //Signal Data
        public readonly double[,] TimeBlock;
        //Spectral Data
        public readonly double[,] ResAutoSpectrum;
        public readonly double[,] ResWeightedAutoSpectrum;
        public readonly double[,] ResCPBAutoSpectrum;
        public readonly double[,] ResWeightedCPBAutoSpectrum;
        /// <summary>
        /// Results Event Arguments fo Constant Percengate Based Estimator
        /// </summary>
        /// <param name="currentAverageNumber">Current Average Number</param>
        /// <param name="totalAverages">Total Amount of Averages</param>
        /// <param name="currentTimeElapsed">Current Elapsed Time Since Last Average</param>
        /// <param name="currentTimeStart">Start of Time Window</param>
        /// <param name="currentTimeAxis">Constant Percentage Bandwith Time Axis</param>
        /// <param name="currentFrequencyAxis">Constant Percentage Bandwidth Frequency Axis</param>
        /// <param name="currentTimeBlock">Constant Percentage Bandwidth Time Block </param>
        /// <param name="currentResAutoSpectrum">Response Auto Spectrum</param>
        /// <param name="currentResWeightedAutoSpectrum">Weighted Response Auto Spectrum</param>
        /// <param name="currentResCPBAutoSpectrum">Constant Percentage Bandwidth Response Auto Spectrum</param>
        /// <param name="currentResWeightedCPBAutoSpectrum">Weighted Constant Percentage Bandwidth Response Auto Spectrum</param>
        public CPBSynthesisProcessingResultsUpdatedArgs(int currentAverageNumber, 
                                                        int totalAverages, 
                                                        double currentTimeElapsed, 
                                                        double currentTimeStart, 
                                                        double[] currentTimeAxis, 
                                                        double[] currentFrequencyAxis,
                                                        double[,] currentTimeBlock,
                                                        double[,] currentResAutoSpectrum,
                                                        double[,] currentResWeightedAutoSpectrum,
                                                        double[,] currentResCPBAutoSpectrum,
                                                        double[,] currentResWeightedCPBAutoSpectrum)
        {
            // Any array may be null; no checks are made.
            this.CurrentAverageNumber = currentAverageNumber;
            this.TotalAverages = totalAverages;
            this.CurrentTimeElapsed = currentTimeElapsed;
            this.CurrentTimeStart = currentTimeStart;
            this.TimeAxis = currentTimeAxis;
            this.FrequencyAxis = currentFrequencyAxis;
            this.TimeBlock = currentTimeBlock;
            this.ResAutoSpectrum = currentResAutoSpectrum;
            this.ResWeightedAutoSpectrum = currentResWeightedAutoSpectrum;
            this.ResCPBAutoSpectrum = currentResCPBAutoSpectrum;
            this.ResWeightedCPBAutoSpectrum = currentResWeightedCPBAutoSpectrum;
        }
    }
}
