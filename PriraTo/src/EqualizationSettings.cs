/*
 * Holds defaults for an equalization measurement: a 20 to 20000 band, filter length 8193,
 * extra-latency removal on, XML results, and a new FFT settings object.
 */
namespace PriraTo
{
    public class EqualizationSettings
    {
        #region Properties

        public double ReferenceFrequency { get; set; }

        public double FrequencyStart { get; set; }

        public double FrequencyEnd { get; set; }

        public int FilterLength { get; set; }

        public bool MeasureAndRemoveExtraLatency { get; set; }

        public ResultFileFormatTypes ResultFileFormatType { get; set; }

        public SignalProcessing.Library.FFTSettings AnalysisFFTSettings { get; set; }

        #endregion Properties

        public EqualizationSettings()
        {
            // Defaults to -1, which lies outside the 20 to 20000 band set below.
            ReferenceFrequency = -1;
            FrequencyStart = 20;
            FrequencyEnd = 20000;
            FilterLength = 8193;
            MeasureAndRemoveExtraLatency = true;
            ResultFileFormatType = ResultFileFormatTypes.XML;
            AnalysisFFTSettings = new SignalProcessing.Library.FFTSettings();
        }
    }
}
