/*
 * Holds the settings for a constant-percentage-band synthesis and keeps the interdependent FFT
 * quantities consistent. Each setter stores its value and recomputes the derived fields from the
 * values already stored, so the order of assignment changes the result, as the constructor and
 * Clone show. The band index and frequency range comes from CPBAxis and is recomputed only by the
 * Bandwidth and MinimumLinesCriterion setters. CustomComplex supplies minimal complex arithmetic
 * with operators mixing complex and double operands.
 */
using NMath = System.Math;

namespace SignalProcessing.Library
{
    #region Classes

    /// <summary>
    /// Setting SamplingFrequency, FrequencyLines, FrequencyResolution or BlockSize does not refresh
    /// the band range. After changing any of them, set Bandwidth or MinimumLinesCriterion again so
    /// the band indices follow the new resolution.
    /// </summary>
    public class CPBSynthesisSettings
    {
        #region Fields

        private int _samplingFrequency;
        private double _period;

        private double _maxFrequency;

        private int _frequencyLines;
        private double _frequencyResolution;

        private double _blockLength;
        private int _blockSize;

        private int _averages;
        private int _expAverages;

        private double _averagingTime;
        private double _expAveragingTime;

        /// <summary>
        /// Overlap is a fraction of a block. The averaging-count formulas divide by 1 - overlap, so
        /// a value of 1 leaves them undefined.
        /// </summary>
        private double _overlap;

        private BandwidthTypes _bandwidth;
        private int _minimumLinesCriterion;

        private int _lowerBandIndex;
        private int _upperBandIndex;

        private double _lowerBandFrequency;
        private double _upperBandFrequency;

        #endregion Fields

        #region Properties

        public int SamplingFrequency
        {
            get => _samplingFrequency;
            set
            {
                _samplingFrequency = value;
                _period = 1.0 / _samplingFrequency;

                // Integer division, so an odd rate is truncated: 44101 gives 22050. While the line
                // count is still 0, as in the constructor before BlockSize is set, the resolution
                // becomes infinity.
                _maxFrequency = _samplingFrequency / 2;

                _frequencyResolution = _maxFrequency / _frequencyLines;

                _blockLength = _period * _blockSize;

                // N blocks, each starting (1 - overlap) of a block after the previous one, span (1
                // + (N - 1)(1 - overlap)) block lengths. For example, 3 averages at 0.5 overlap
                // span 2 block lengths.
                _averagingTime = (1 + (_averages - 1) * (1 - _overlap)) * _blockLength;
                _expAveragingTime = _expAverages * (1 - _overlap) * _blockLength;
            }
        }

        public double MaxFrequency => _maxFrequency;

        public double Period => _period;

        public int FrequencyLines
        {
            get => _frequencyLines;
            set
            {
                _frequencyLines = value;

                _frequencyResolution = _maxFrequency / _frequencyLines;

                // The block holds two samples per frequency line, so 2048 lines give a 4096-sample
                // block.
                _blockSize = _frequencyLines * 2;

                _blockLength = _period * _blockSize;

                _averagingTime = (1 + (_averages - 1) * (1 - _overlap)) * _blockLength;
                _expAveragingTime = _expAverages * (1 - _overlap) * _blockLength;
            }
        }

        public double FrequencyResolution
        {
            get => _frequencyResolution;
            set
            {
                _frequencyResolution = value;

                // The line count is truncated: 48000 / 25 = 1920 lines, a 3840-sample block. The
                // stored resolution keeps the value that was set and is not recomputed from the
                // truncated count.
                _frequencyLines = (int)(_maxFrequency / _frequencyResolution);

                _blockSize = _frequencyLines * 2;

                _blockLength = _period * _blockSize;

                _averagingTime = (1 + (_averages - 1) * (1 - _overlap)) * _blockLength;
                _expAveragingTime = _expAverages * (1 - _overlap) * _blockLength;
            }
        }

        public int BlockSize
        {
            get => _blockSize;
            set
            {
                _blockSize = value;

                _frequencyLines = _blockSize / 2;

                _frequencyResolution = _maxFrequency / _frequencyLines;

                _blockLength = _period * _blockSize;

                _averagingTime = (1 + (_averages - 1) * (1 - _overlap)) * _blockLength;
                _expAveragingTime = _expAverages * (1 - _overlap) * _blockLength;
            }
        }

        public double BlockLength => _blockLength;

        public AveragingTypes AveragingType { get; set; }

        public int Averages
        {
            get => _averages;
            set
            {
                _averages = value;

                _averagingTime = (1 + (_averages - 1) * (1 - _overlap)) * _blockLength;
            }
        }

        public int ExpAverages
        {
            get => _expAverages;
            set
            {
                _expAverages = value;

                _expAveragingTime = _expAverages * (1 - _overlap) * _blockLength;
            }
        }

        /// <summary>
        /// This inverts the averaging-time formula and floors the result. At 96000 Hz with
        /// 4096-sample blocks, 30 s at zero overlap gives floor(703.125 - 1 + 1) = 703 averages.
        /// </summary>
        public double AveragingTime
        {
            get => _averagingTime;
            set
            {
                _averagingTime = value;

                _averages = (int)NMath.Floor((_averagingTime / _blockLength - 1) / (1 - _overlap) + 1);
            }
        }

        public double ExpAveragingTime
        {
            get => _expAveragingTime;
            set
            {
                _expAveragingTime = value;

                _expAverages = (int)NMath.Floor(_expAveragingTime / _blockLength / (1 - _overlap));
            }
        }

        /// <summary>
        /// Setting the overlap keeps both averaging times and recomputes both counts. Setting
        /// Averages or ExpAverages does the reverse and keeps the count while recomputing the time.
        /// </summary>
        public double Overlap
        {
            get => _overlap;
            set
            {
                _overlap = value;

                _averages = (int)NMath.Floor((_averagingTime / _blockLength - 1) / (1 - _overlap) + 1);
                _expAverages = (int)NMath.Floor(_expAveragingTime / _blockLength / (1 - _overlap));
            }
        }

        public WeightingTypes WeightingType { get; set; }

        /// <summary>
        /// The lowest band is the larger of two indices: the one CPBAxis.BandwidthToIndex returns
        /// for the width spanned by MinimumLinesCriterion lines, (criterion - 1) × resolution, and
        /// the one for 0 Hz. The band edge frequencies are then read from those indices. A
        /// Bandwidth value not in the switch leaves the previous range in place.
        /// </summary>
        internal BandwidthTypes Bandwidth
        {
            get => _bandwidth;
            set
            {
                _bandwidth = value;
                switch (_bandwidth)
                {
                    case BandwidthTypes.One:
                        int i_1_min = NMath.Max(CPBAxis.BandwidthToIndex((_minimumLinesCriterion - 1) * FrequencyResolution, 1),
                                                CPBAxis.FrequencyToIndexRoundingUp(0, 1));
                        _lowerBandIndex = i_1_min;
                        // The band below the one that holds the Nyquist frequency is the top band
                        // wholly at or below it.
                        _upperBandIndex = CPBAxis.FrequencyToIndexRoundingUp(_maxFrequency, 1) - 1;

                        _lowerBandFrequency = CPBAxis.LowerBandEdgeFrequency(LowerBandIndex, 1);
                        _upperBandFrequency = CPBAxis.UpperBandEdgeFrequency(UpperBandIndex, 1);

                        break;

                    case BandwidthTypes.Third:
                        int i_3_min = NMath.Max(CPBAxis.BandwidthToIndex((_minimumLinesCriterion - 1) * FrequencyResolution, 3),
                                                CPBAxis.FrequencyToIndexRoundingUp(0, 3));
                        _lowerBandIndex = i_3_min;
                        _upperBandIndex = CPBAxis.FrequencyToIndexRoundingUp(_maxFrequency, 3) - 1;

                        _lowerBandFrequency = CPBAxis.LowerBandEdgeFrequency(LowerBandIndex, 3);
                        _upperBandFrequency = CPBAxis.UpperBandEdgeFrequency(UpperBandIndex, 3);

                        break;

                    case BandwidthTypes.Sixth:
                        int i_6_min = NMath.Max(CPBAxis.BandwidthToIndex((_minimumLinesCriterion - 1) * FrequencyResolution, 6),
                                                CPBAxis.FrequencyToIndexRoundingUp(0, 6));
                        _lowerBandIndex = i_6_min;
                        _upperBandIndex = CPBAxis.FrequencyToIndexRoundingUp(_maxFrequency, 6) - 1;

                        _lowerBandFrequency = CPBAxis.LowerBandEdgeFrequency(LowerBandIndex, 6);
                        _upperBandFrequency = CPBAxis.UpperBandEdgeFrequency(UpperBandIndex, 6);

                        break;

                    case BandwidthTypes.Twelfth:
                        int i_12_min = NMath.Max(CPBAxis.BandwidthToIndex((_minimumLinesCriterion - 1) * FrequencyResolution, 12),
                                                 CPBAxis.FrequencyToIndexRoundingUp(0, 12));
                        _lowerBandIndex = i_12_min;
                        _upperBandIndex = CPBAxis.FrequencyToIndexRoundingUp(_maxFrequency, 12) - 1;

                        _lowerBandFrequency = CPBAxis.LowerBandEdgeFrequency(LowerBandIndex, 12);
                        _upperBandFrequency = CPBAxis.UpperBandEdgeFrequency(UpperBandIndex, 12);

                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Only Bandwidth and this setter recompute the band range, using the current bandwidth and
        /// FrequencyResolution. With the constructor's defaults, criterion 3 and a resolution of
        /// 23.4375 Hz pass a width of 46.875 Hz.
        /// </summary>
        public int MinimumLinesCriterion
        {
            get => _minimumLinesCriterion;
            set
            {
                _minimumLinesCriterion = value;
                switch (_bandwidth)
                {
                    case BandwidthTypes.One:
                        int i_1_min = NMath.Max(CPBAxis.BandwidthToIndex((_minimumLinesCriterion - 1) * FrequencyResolution, 1),
                                                CPBAxis.FrequencyToIndexRoundingUp(0, 1));
                        _lowerBandIndex = i_1_min;

                        _upperBandIndex = CPBAxis.FrequencyToIndexRoundingUp(_maxFrequency, 1) - 1;

                        _lowerBandFrequency = CPBAxis.LowerBandEdgeFrequency(LowerBandIndex, 1);
                        _upperBandFrequency = CPBAxis.UpperBandEdgeFrequency(UpperBandIndex, 1);

                        break;

                    case BandwidthTypes.Third:
                        int i_3_min = NMath.Max(CPBAxis.BandwidthToIndex((_minimumLinesCriterion - 1) * FrequencyResolution, 3),
                                                CPBAxis.FrequencyToIndexRoundingUp(0, 3));
                        _lowerBandIndex = i_3_min;

                        _upperBandIndex = CPBAxis.FrequencyToIndexRoundingUp(_maxFrequency, 3) - 1;

                        _lowerBandFrequency = CPBAxis.LowerBandEdgeFrequency(LowerBandIndex, 3);
                        _upperBandFrequency = CPBAxis.UpperBandEdgeFrequency(UpperBandIndex, 3);

                        break;

                    case BandwidthTypes.Sixth:
                        int i_6_min = NMath.Max(CPBAxis.BandwidthToIndex((_minimumLinesCriterion - 1) * FrequencyResolution, 6),
                                                CPBAxis.FrequencyToIndexRoundingUp(0, 6));
                        _lowerBandIndex = i_6_min;

                        _upperBandIndex = CPBAxis.FrequencyToIndexRoundingUp(_maxFrequency, 6) - 1;

                        _lowerBandFrequency = CPBAxis.LowerBandEdgeFrequency(LowerBandIndex, 6);
                        _upperBandFrequency = CPBAxis.UpperBandEdgeFrequency(UpperBandIndex, 6);

                        break;

                    case BandwidthTypes.Twelfth:
                        int i_12_min = NMath.Max(CPBAxis.BandwidthToIndex((_minimumLinesCriterion - 1) * FrequencyResolution, 12),
                                                 CPBAxis.FrequencyToIndexRoundingUp(0, 12));
                        _lowerBandIndex = i_12_min;

                        _upperBandIndex = CPBAxis.FrequencyToIndexRoundingUp(_maxFrequency, 12) - 1;

                        _lowerBandFrequency = CPBAxis.LowerBandEdgeFrequency(LowerBandIndex, 12);
                        _upperBandFrequency = CPBAxis.UpperBandEdgeFrequency(UpperBandIndex, 12);

                        break;

                    default:
                        break;
                }
            }
        }

        public int LowerBandIndex => _lowerBandIndex;

        public int UpperBandIndex => _upperBandIndex;

        public double LowerBandFrequency => _lowerBandFrequency;

        public double UpperBandFrequency => _upperBandFrequency;

        public AcousticWeightingTypes AcousticWeightingType { get; set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Trace of these steps: BlockSize gives 2048 lines, 23.4375 Hz and 0.0426667 s blocks. The
        /// times 30 s and 10 s give 703 and 234 averages at zero overlap. Overlap 0.8 then changes
        /// them to floor(3511.625) = 3511 and floor(1171.875) = 1171. Bandwidth is set while the
        /// criterion is still 0, and the criterion then recomputes the range.
        /// </summary>
        public CPBSynthesisSettings()
        {
            SamplingFrequency = 96000;
            BlockSize = 4096;
            AveragingType = AveragingTypes.Linear;
            AveragingTime = 30;
            ExpAveragingTime = 10;
            Overlap = 0.8;
            WeightingType = WeightingTypes.Hanning;
            Bandwidth = BandwidthTypes.Third;
            MinimumLinesCriterion = 3;
            AcousticWeightingType = AcousticWeightingTypes.Linear;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// The copy is rebuilt through the setters in the constructor's order, so its derived
        /// fields, counts and band range are recomputed from the copied inputs rather than copied
        /// directly.
        /// </summary>
        public CPBSynthesisSettings Clone()
        {
            CPBSynthesisSettings settings = new CPBSynthesisSettings();

            settings.SamplingFrequency = SamplingFrequency;
            settings.BlockSize = BlockSize;
            settings.AveragingType = AveragingType;
            settings.AveragingTime = AveragingTime;
            settings.ExpAveragingTime = ExpAveragingTime;
            settings.Overlap = Overlap;
            settings.WeightingType = WeightingType;
            settings.Bandwidth = Bandwidth;
            settings.MinimumLinesCriterion = MinimumLinesCriterion;
            settings.AcousticWeightingType = AcousticWeightingType;

            return settings;
        }

        #endregion Methods
    }

    #endregion Classes

    #region Structs

    /// <summary>
    /// A plain value pair of real and imaginary parts. Every operator returns a new value and
    /// leaves the operands unchanged.
    /// </summary>
    internal struct CustomComplex
    {
        #region Fields

        public double re, im;

        #endregion Fields

        #region Constructors

        public CustomComplex(double re, double im)
        {
            this.re = re;
            this.im = im;
        }

        #endregion Constructors

        #region Methods

        public static CustomComplex Conjugate(CustomComplex c)
        {
            return new CustomComplex(c.re, -c.im);
        }

        /// <summary>
        /// This is the squared magnitude, re² + im², with no square root taken.
        /// </summary>
        public static double AbsSqr(CustomComplex c)
        {
            return c.re * c.re + c.im * c.im;
        }

        #region Operator overloading

        // Addition
        public static CustomComplex operator +(CustomComplex c1, CustomComplex c2)
        {
            return new CustomComplex(c1.re + c2.re, c1.im + c2.im);
        }

        public static CustomComplex operator +(double d, CustomComplex c)
        {
            return new CustomComplex(d, 0) + c;
        }

        public static CustomComplex operator +(CustomComplex c, double d)
        {
            return d + c;
        }

        // Subtraction
        public static CustomComplex operator -(CustomComplex c1, CustomComplex c2)
        {
            return new CustomComplex(c1.re - c2.re, c1.im - c2.im);
        }

        public static CustomComplex operator -(double d, CustomComplex c)
        {
            return new CustomComplex(d, 0) - c;
        }

        public static CustomComplex operator -(CustomComplex c, double d)
        {
            return c - new CustomComplex(d, 0);
        }

        public static CustomComplex operator -(CustomComplex c)
        {
            return new CustomComplex(-c.re, -c.im);
        }

        // Multiplication
        public static CustomComplex operator *(CustomComplex c1, CustomComplex c2)
        {
            return new CustomComplex(c1.re * c2.re - c1.im * c2.im, c1.re * c2.im + c1.im * c2.re);
        }

        public static CustomComplex operator *(double d, CustomComplex c)
        {
            return new CustomComplex(c.re * d, c.im * d);
        }

        public static CustomComplex operator *(CustomComplex c, double d)
        {
            return new CustomComplex(c.re * d, c.im * d);
        }

        // Division
        public static CustomComplex operator /(CustomComplex c1, CustomComplex c2)
        {
            // Division multiplies by the conjugate and divides by |c2|². For example,
            // (1+2i)/(3+4i) = (11+2i)/25 = 0.44+0.08i. A zero divisor gives NaN parts.
            CustomComplex temp = c1 * Conjugate(c2);
            return temp / (c2.re * c2.re + c2.im * c2.im);
        }

        public static CustomComplex operator /(double d, CustomComplex c)
        {
            // A real number divided by c equals d × conj(c) / |c|². For example, 2/(0+1i) = -2i.
            return (Conjugate(c) * d) / (c.re * c.re + c.im * c.im);
        }

        public static CustomComplex operator /(CustomComplex c, double d)
        {
            return new CustomComplex(c.re / d, c.im / d);
        }

        #endregion Operator overloading

        #endregion Methods
    }

    #endregion Structs
}
