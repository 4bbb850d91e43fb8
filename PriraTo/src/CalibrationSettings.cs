/*
 * Holds defaults for a calibration measurement: reference frequency 1000 at level 1 in unit "V",
 * duration 10, XML results, THD off with harmonics "2,3", and a new FFT settings object.
 */
namespace PriraTo
{
    public class CalibrationSettings
    {
        #region Properties

        public double ReferenceFrequency { get; set; }

        public double ReferenceLevel { get; set; }

        public string ReferenceUnit { get; set; }

        public double Duration { get; set; }

        public ResultFileFormatTypes ResultFileFormatType { get; set; }

        public bool CalculateTHD { get; set; }

        public string HarmonicsTHD { get; set; }

        public SignalProcessing.Library.FFTSettings AnalysisFFTSettings { get; set; }

        #endregion Properties

        public CalibrationSettings()
        {
            ReferenceFrequency = 1000;
            ReferenceLevel = 1;
            ReferenceUnit = "V";

            Duration = 10;

            ResultFileFormatType = ResultFileFormatTypes.XML;

            CalculateTHD = false;
            // Harmonic orders are kept as a comma-separated string and are stored even while
            // CalculateTHD is false.
            HarmonicsTHD = "2,3";

            AnalysisFFTSettings = new SignalProcessing.Library.FFTSettings();
        }
    }
}
