/*
 * Holds mutable settings for a band-filter analysis: sampling rate, band type and frequency range,
 * averaging, acoustic weighting, and whether filter settling data is skipped. The constructor
 * supplies defaults, and Clone produces an independent copy.
 */
using MathNet.Numerics;
using MathNet.Numerics.Statistics;
using System.Numerics;
using System.Xml.Serialization;

namespace SignalProcessing.Library
{
    public class CPBSettings
    {
        #region CPB Settings

        public int SamplingFrequency { get; set; }
        public BandwidthTypes BandwidthType { get; set; }
        public double LowFrequency { get; set; }
        public double HighFrequency { get; set; }

        #endregion

        #region Averaging Settings

        public AveragingTypes AveragingType { get; set; }
        public double AveragingTime { get; set; }

        /// <summary>
        /// Setting this also sets Tau to half the value, so 0.25 gives a Tau of 0.125.
        /// </summary>
        public double ExpAveragingTime
        {
            get => _expAveragingTime;
            set { _expAveragingTime = value; _tau = _expAveragingTime / 2.0; }
        }

        private double _expAveragingTime;

        /// <summary>
        /// This is the inverse of ExpAveragingTime: setting Tau also sets ExpAveragingTime to twice
        /// the value. Either setter therefore keeps both fields in step.
        /// </summary>
        public double Tau
        {
            get => _tau;
            set { _tau = value; _expAveragingTime = _tau * 2.0; }
        }

        private double _tau;

        #endregion

        #region Weighting Settings

        public AcousticWeightingTypes AcousticWeightingType { get; set; }

        public bool SkipFiltersSettlingData { get; set; }

        public CPBSettings()
        {
            SamplingFrequency = 96000;
            BandwidthType = BandwidthTypes.Third;
            LowFrequency = 20.0;
            HighFrequency = 20000.0;
            AveragingType = AveragingTypes.Linear;
            AveragingTime = 30.0;
            // Setting Tau to 0.125 also makes ExpAveragingTime 0.25.
            Tau = 0.125;
            AcousticWeightingType = AcousticWeightingTypes.Linear;
            SkipFiltersSettlingData = true;
        }

        public CPBSettings Clone()
        {
            // Every property is a value or enum type, so the copy shares no state with the
            // original. ExpAveragingTime is restored indirectly through the Tau setter.
            CPBSettings cPBSettings = new CPBSettings
            {
                SamplingFrequency = SamplingFrequency,
                BandwidthType = BandwidthType,
                LowFrequency = LowFrequency,
                HighFrequency = HighFrequency,
                AveragingType = AveragingType,
                AveragingTime = AveragingTime,
                Tau = Tau,
                AcousticWeightingType = AcousticWeightingType,
                SkipFiltersSettlingData = SkipFiltersSettlingData,
            };

            return cPBSettings;
        }

        #endregion
    }
}
