/*
 * Holds the switches and harmonic lists for THD and rub-and-buzz analysis, with both analyses
 * enabled by default. Harmonic orders are comma-separated strings: THD uses 2 and 3, and rub and
 * buzz uses 10 through 15.
 */
namespace PriraTo
{
    public class DistortionAnalysisSettings
    {
        #region Properties

        public bool CalculateTHD { get; set; }
        public string HarmonicsTHD { get; set; }

        public bool CalculateRubAndBuzz { get; set; }
        public string HarmonicsRubAndBuzz { get; set; }

        #endregion Properties

        #region Constructors

        public DistortionAnalysisSettings()
        {
            CalculateTHD = true;
            CalculateRubAndBuzz = true;
            HarmonicsTHD = "2,3";
            HarmonicsRubAndBuzz = "10,11,12,13,14,15";
        }

        #endregion Constructors

        #region Functions

        /// <summary>
        /// Copies all four values into a new instance. The fields are bools and immutable strings,
        /// so changing the copy never changes the original.
        /// </summary>
        public DistortionAnalysisSettings Clone()
        {
            DistortionAnalysisSettings copy = new DistortionAnalysisSettings();

            copy.CalculateTHD = CalculateTHD;
            copy.CalculateRubAndBuzz = CalculateRubAndBuzz;
            copy.HarmonicsTHD = HarmonicsTHD;
            copy.HarmonicsRubAndBuzz = HarmonicsRubAndBuzz;

            return copy;
        }

        #endregion Functions
    }
}
