/*
 * Holds defaults for a random-noise test: spectra mode, duration 10, file "dummy", latency removal
 * on, CSV results, and equalization and recording off. It owns new FFT, CPB, and CPB-synthesis
 * analysis objects plus a nested TimeDataRecordingSettings, which is created even while Recording
 * is false.
 */
namespace PriraTo
{
    public class RandomNoiseTestSettings
    {
        #region Properties

        public MeasurementModeTypes MeasurementModeType { get; set; }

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

        public RandomNoiseTestSettings()
        {
            MeasurementModeType = MeasurementModeTypes.Spectra;

            Duration = 10;

            Filename = "dummy";

            MeasureAndRemoveExtraLatency = true;

            ResultFileFormatType = ResultFileFormatTypes.CSV;

            ApplyEqualization = false;

            Recording = false;

            // Each analysis object is created here, so all three are non-null after construction
            // unless a caller assigns null.
            AnalysisFFTSettings = new SignalProcessing.Library.FFTSettings();
            AnalysisCPBSettings = new SignalProcessing.Library.CPBSettings();
            AnalysisCPBSynthesisSettings = new SignalProcessing.Library.CPBSynthesisSettings();

            // The nested recording settings keep their own Filename, which is separate from this
            // class's Filename; both start as "dummy".
            TimeDataRecordingSettings = new TimeDataRecordingSettings();
        }

        #endregion Constructors
    }
}
