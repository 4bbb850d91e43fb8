/*
 * Holds defaults for an output calibration: frequency 1000, level 0.01, and duration 5.
 */
namespace PriraTo
{
    public class OutputCalibrationSettings
    {
        #region Properties

        public double Frequency { get; set; }

        public double Level { get; set; }

        public double Duration { get; set; }

        public SignalProcessing.Library.FFTSettings AnalysisFFTSettings { get; set; }

        #endregion Properties

        #region Constructors

        public OutputCalibrationSettings()
        {
            Frequency = 1000;
            Level = 0.01;
            Duration = 5;

            // Each instance gets its own FFT settings object, so editing one instance's analysis
            // settings never changes another's.
            AnalysisFFTSettings = new SignalProcessing.Library.FFTSettings();
        }

        #endregion Constructors
    }
}
