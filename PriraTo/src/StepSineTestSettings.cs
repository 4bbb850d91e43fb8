/*
 * Holds defaults for a step-sine test: spectra mode, file "dummy", settling time and latency
 * removal on, CSV results, no equalization, the H1 estimator, and cross spectrum and coherence
 * off. Unlike the other tests, it has no duration or recording settings and carries a nested
 * DistortionAnalysisSettings instead.
 */
namespace PriraTo
{
    public class StepSineTestSettings
    {
        #region Properties

        public MeasurementModeTypes MeasurementModeType { get; set; }

        public string Filename { get; set; }

        /// <summary>
        /// SettlingTime is an on/off switch, not a length of time.
        /// </summary>
        public bool SettlingTime { get; set; }

        public bool MeasureAndRemoveExtraLatency { get; set; }

        public ResultFileFormatTypes ResultFileFormatType { get; set; }

        public bool ApplyEqualization { get; set; }

        public SignalProcessing.Library.FRFEstimatorTypes FRFEstimator { get; set; }

        public bool CalcCrossSpectrum { get; set; }

        public bool CalcOrdinaryCoherence { get; set; }

        public DistortionAnalysisSettings DistortionAnalysisSettings { get; set; }

        #endregion Properties

        #region Constructors

        public StepSineTestSettings()
        {
            MeasurementModeType = MeasurementModeTypes.Spectra;

            Filename = "dummy";

            SettlingTime = true;

            MeasureAndRemoveExtraLatency = true;

            ResultFileFormatType = ResultFileFormatTypes.CSV;

            ApplyEqualization = false;

            FRFEstimator = SignalProcessing.Library.FRFEstimatorTypes.H1;

            CalcCrossSpectrum = false;
            CalcOrdinaryCoherence = false;

            // Each instance gets its own object with THD and rub-and-buzz on; assigning another
            // test's object shares it, while that object's Clone gives an independent copy.
            DistortionAnalysisSettings = new DistortionAnalysisSettings();
        }

        #endregion Constructors
    }
}
