/*
 * Holds defaults for a swept-sine test: spectra mode, duration 10, file "dummy", latency removal
 * on, CSV results, and equalization and recording off. It owns new FFT, CPB, and CPB-synthesis
 * analysis objects and a nested TimeDataRecordingSettings, so every reference property is non-null
 * after construction.
 */
namespace PriraTo
{
    public class SweptSineTestSettings
    {
        #region Properties

        public MeasurementModeTypes MeasurementModeType { get; set; }

        /// <summary>
        /// Duration 10 here is separate from the nested RecordingTime, which also defaults to 10;
        /// changing one does not change the other.
        /// </summary>
        public double Duration { get; set; }

        public string Filename { get; set; }

        public bool MeasureAndRemoveExtraLatency { get; set; }

        public ResultFileFormatTypes ResultFileFormatType { get; set; }

        public bool ApplyEqualization { get; set; }

        public bool Recording { get; set; }

        public SignalProcessing.Library.FFTSettings AnalysisFFTSettings { get; set; }

        public SignalProcessing.Library.CPBSettings AnalysisCPBSettings { get; set; }

        public SignalProcessing.Library.CPBSynthesisSettings AnalysisCPBSynthesisSettings { get; set; }

        public TimeDataRecordingSettings TimeDataRecordingSettings { get; set; }

        #endregion Properties

        #region Constructors

        public SweptSineTestSettings()
        {
            MeasurementModeType = MeasurementModeTypes.Spectra;

            Duration = 10;

            Filename = "dummy";

            MeasureAndRemoveExtraLatency = true;

            ResultFileFormatType = ResultFileFormatTypes.CSV;

            ApplyEqualization = false;

            Recording = false;

            AnalysisFFTSettings = new SignalProcessing.Library.FFTSettings();
            AnalysisCPBSettings = new SignalProcessing.Library.CPBSettings();
            AnalysisCPBSynthesisSettings = new SignalProcessing.Library.CPBSynthesisSettings();

            // The nested settings bring their own file name, trigger, and format defaults, and
            // they are created even while Recording is false.
            TimeDataRecordingSettings = new TimeDataRecordingSettings();
        }

        #endregion Constructors
    }
}
