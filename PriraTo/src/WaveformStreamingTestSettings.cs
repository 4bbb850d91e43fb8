/*
 * Holds defaults for a waveform-streaming test: spectra mode, file "dummy", latency removal on,
 * CSV results, and equalization and recording off. It has no Duration property. It owns new FFT,
 * CPB, and CPB-synthesis analysis objects and a nested TimeDataRecordingSettings.
 */
namespace PriraTo
{
    public class WaveformStreamingTestSettings
    {
        #region Properties

        public MeasurementModeTypes MeasurementModeType { get; set; }

        public string Filename { get; set; }

        public bool MeasureAndRemoveExtraLatency { get; set; }

        public ResultFileFormatTypes ResultFileFormatType { get; set; }

        public bool ApplyEqualization { get; set; }

        public bool Recording { get; set; }

        public SignalProcessing.Library.FFTSettings AnalysisFFTSettings { get; set; }

        public SignalProcessing.Library.CPBSettings AnalysisCPBSettings { get; set; }

        public SignalProcessing.Library.CPBSynthesisSettings AnalysisCPBSynthesisSettings { get; set; }

        /// <summary>
        /// This carries its own RecordingTime, which defaults to 10, and it is the only time length
        /// among these settings.
        /// </summary>
        public TimeDataRecordingSettings TimeDataRecordingSettings { get; set; }

        #endregion Properties

        #region Constructors

        public WaveformStreamingTestSettings()
        {
            MeasurementModeType = MeasurementModeTypes.Spectra;

            Filename = "dummy";

            MeasureAndRemoveExtraLatency = true;

            ResultFileFormatType = ResultFileFormatTypes.CSV;

            ApplyEqualization = false;

            Recording = false;

            AnalysisFFTSettings = new SignalProcessing.Library.FFTSettings();
            AnalysisCPBSettings = new SignalProcessing.Library.CPBSettings();
            AnalysisCPBSynthesisSettings = new SignalProcessing.Library.CPBSynthesisSettings();

            // Created even while Recording is false, so code reading the nested settings never
            // meets null after construction; its Filename is separate from this class's Filename.
            TimeDataRecordingSettings = new TimeDataRecordingSettings();
        }

        #endregion Constructors
    }
}
