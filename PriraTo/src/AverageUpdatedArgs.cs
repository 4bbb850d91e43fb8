using System;

namespace PriraTo
{
    /// <summary>
    /// Event Arguments for tracking the averaging progress during evaluation
    /// </summary>
    public class AverageUpdatedArgs : EventArgs
    {
        #region Metadata
        /// <summary>
        /// Current Average Index Number
        /// </summary>
        public readonly int CurrentAverage;
        /// <summary>
        /// Total number of averages planned 
        /// </summary>
        public readonly int TotalAverages;
        /// <summary>
        /// Constructor for an Average Update
        /// </summary>
        /// <param name="currentAverage">Average Index Number</param>
        /// <param name="totalAverages">Total ammount of Averages</param>
        public AverageUpdatedArgs(int currentAverage, int totalAverages)
        {
            this.CurrentAverage = currentAverage;
            this.TotalAverages = totalAverages;
        }

        #endregion
    }
}
