using System;
using System.Timers;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Complex;
using SignalProcessing.Library;

namespace PriraTo
{
    /// <summary>
    /// Multi-channel test engine library for software defined audio hardware
    /// </summary>
    public partial class Engine : IDisposable
    {
        /// <summary>
        /// Data handler for time data recorded event
        /// </summary>
        public delegate void TimeDataRecordedEventHandler(object sender, TimeDataRecordedArgs e);

        /// <summary>
        /// Data handler for time updated event
        /// </summary>
        public delegate void TimeUpdatedEventHandler(object sender, TimeUpdatedArgs e);

        /// <summary>
        /// Data handler for frequency updated event
        /// </summary>
        public delegate void FrequencyUpdatedEventHandler(object sender, FrequencyUpdatedArgs e);

        /// <summary>
        /// Data handler for average updated event
        /// </summary>
        public delegate void AverageUpdatedEventHandler(object sender, AverageUpdatedArgs e);

        /// <summary>
        /// Data handler for feedback event
        /// </summary>
        public delegate void FeedbackEventHandler(object sender, FeedbackdArgs e);

        /// <summary>
        /// Data handler for test results available event.
        /// </summary>
        public delegate void TestResultsAvailableEventHandler(object sender, TestResultsAvailableArgs e);

        /// <summary>
        /// Data handler for CPB Processing results updated event.
        /// </summary>
        public delegate void CPBProcessingResultsUpdatedEventHandler(object sender, CPBProcessingResultsUpdatedArgs e);

        /// <summary>
        /// Data handler for CPB Synthesis Processing results updated event.
        /// </summary>
        public delegate void CPBSynthesisProcessingResultsUpdatedEventHandler(object sender, CPBSynthesisProcessingResultsUpdatedArgs e);

        /// <summary>
        /// Data handler for HarmonicEstimator Processing results updated event.
        /// </summary>
        public delegate void HarmonicEstimatorProcessingResultsUpdatedEventHandler(object sender, HarmonicEstimatorProcessingResultsUpdatedArgs e);

        /// <summary>
        /// Data handler for MultiSIMO FFT Processing results updated event.
        /// </summary>
        public delegate void MultiSIMOFFTProcessingResultsUpdatedEventHandler(object sender, MultiSIMOFFTProcessingResultsUpdatedArgs e);

        /// <summary>
        /// Data handler for calibration Processing results updated event.
        /// </summary>
        public delegate void CalibrationResultsUpdatedEventHandler(object sender, CalibrationResultsUpdatedArgs e);

    }
}
