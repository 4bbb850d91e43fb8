using System;

namespace PriraTo
{
    /// <summary>
    /// Event Arguments for updateing the Measurements progress about the current frequency results during a sweept sine measurement
    /// </summary>
    public class FrequencyUpdatedArgs : EventArgs
    {
        #region Metadata
        /// <summary>
        /// Frequency currently generated in the sweep.
        /// </summary>
        public readonly double CurrentFrequency;
        /// <summary>
        /// Current Step in task
        /// </summary>
        public readonly int CurrentStep;
        /// <summary>
        /// Total Number of Steps in task
        /// </summary>
        public readonly int TotalSteps;

        /// <summary>
        /// Constructor for a singular frequency update event
        /// </summary>
        /// <param name="currentFrequency">Current frequency of the sweep</param>
        /// <param name="currentStep">Index of the current Step</param>
        /// <param name="totalSteps">Total Number of Steps</param>
        public FrequencyUpdatedArgs(double currentFrequency, int currentStep, int totalSteps)
        {
            // No range check is made between step and total.
            this.CurrentFrequency = currentFrequency;
            this.CurrentStep = currentStep;
            this.TotalSteps = totalSteps;
        }
        #endregion
    }
}
