/*
 * Holds the parameters of a block-based FFT analysis: sampling rate, block and line count,
 * resolution, averaging and overlap, window types, and which cross-channel results to compute. The
 * frequency and timing setters keep the linked quantities in step through the same relations, each
 * working from the current state. A second group of setters keeps the result flags consistent: the
 * cross spectrum is on whenever the phase-assigned spectrum, FRF or principal force is on, and FRF
 * is on whenever coherence is. Clone rebuilds a copy through those setters and copies both index
 * arrays, so the copy shares no array with the source.
 */
using System;

namespace SignalProcessing.Library {
    /// <summary>
    /// <i>Fast Fourier Transform</i> settings.
    /// </summary>
    public class FFTSettings {
        /// <summary>
        /// Period, MaxFrequency and BlockLength have no public setter and change only as side
        /// effects of the rate and block setters.
        /// </summary>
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
        private double _overlap;
        private bool _calcCrossSpectrum;
        private bool _calcPhaseAssignedSpectrum;
        private bool _calcFRF;
        private bool _calcOrdinaryCoherence;
        private bool _calcPrincipalForce;

        /// <summary>
        /// Sampling frequency (S/s).
        /// </summary>
        public int SamplingFrequency {
            get => _samplingFrequency;
            set {
                _samplingFrequency = value;
                // The default 96000 S/s gives MaxFrequency 48000 Hz. With 4096-sample blocks, the
                // resolution is 23.4375 Hz and BlockLength is 4096 / 96000 ≈ 0.0427 s.
                _period = 1.0 / _samplingFrequency;
                _maxFrequency = _samplingFrequency / 2.0;
                // While _frequencyLines is still 0, this double division yields infinity rather
                // than throwing; the constructor's BlockSize assignment replaces it.
                _frequencyResolution = _maxFrequency / _frequencyLines;
                _blockLength = _period * _blockSize;
                // Both averaging times follow the kept counts, so a rate change stretches or
                // shrinks them.
                _averagingTime = (1.0 + (_averages - 1) * (1.0 - _overlap)) * _blockLength;
                _expAveragingTime = _expAverages * (1.0 - _overlap) * _blockLength;
            }
        }

        /// <summary>
        /// Maximum measured frequency.
        /// </summary>
        public double MaxFrequency { get => _maxFrequency; }

        /// <summary>
        /// Measurement period.
        /// </summary>
        public double Period { get => _period; }

        /// <summary>
        /// Number of frequency lines.
        /// </summary>
        public int FrequencyLines {
            get => _frequencyLines;
            set {
                _frequencyLines = value;
                _frequencyResolution = _maxFrequency / _frequencyLines;
                // The block size is always twice the line count.
                _blockSize = _frequencyLines * 2;
                _blockLength = _period * _blockSize;
                _averagingTime = (1.0 + (_averages - 1) * (1.0 - _overlap)) * _blockLength;
                _expAveragingTime = _expAverages * (1.0 - _overlap) * _blockLength;
            }
        }

        /// <summary>
        /// Frequency resolution (Hz).
        /// </summary>
        public double FrequencyResolution {
            get => _frequencyResolution;
            set {
                _frequencyResolution = value;
                // The line count is truncated and the given resolution kept. For example, 48000 Hz
                // at 25 Hz gives 1920 lines and a 3840-sample block.
                _frequencyLines = (int)(_maxFrequency / _frequencyResolution);
                _blockSize = _frequencyLines * 2;
                _blockLength = _period * _blockSize;
                _averagingTime = (1.0 + (_averages - 1) * (1.0 - _overlap)) * _blockLength;
                _expAveragingTime = _expAverages * (1.0 - _overlap) * _blockLength;
            }
        }

        /// <summary>
        /// Block size.
        /// </summary>
        public int BlockSize {
            get => _blockSize;
            set {
                _blockSize = value;
                // Integer division drops the last sample of an odd block size.
                _frequencyLines = _blockSize / 2;
                _frequencyResolution = _maxFrequency / _frequencyLines;
                _blockLength = _period * _blockSize;
                _averagingTime = (1.0 + (_averages - 1) * (1.0 - _overlap)) * _blockLength;
                _expAveragingTime = _expAverages * (1.0 - _overlap) * _blockLength;
            }
        }

        /// <summary>
        /// Block length (s).
        /// </summary>
        public double BlockLength { get => _blockLength;}

        /// <summary>
        /// Averaging type.
        /// </summary>
        public AveragingTypes AveragingType { get; set; }

        /// <summary>
        /// Number of averages.
        /// </summary>
        public int Averages {
            get => _averages;
            set {
                _averages = value;
                // Only the time follows the count; block settings and overlap stay as they are.
                _averagingTime = (1.0 + (_averages - 1) * (1.0 - _overlap)) * _blockLength;
            }
        }

        /// <summary>
        /// Number of exp averages.
        /// </summary>
        public int ExpAverages {
            get => _expAverages;
            set {
                _expAverages = value;
                _expAveragingTime = _expAverages * (1.0 - _overlap) * _blockLength;
            }
        }

        /// <summary>
        /// Averaging time (s).
        /// </summary>
        public double AveragingTime {
            get => _averagingTime;
            set {
                _averagingTime = value;
                // Inverts the span formula and floors it to the largest count whose span fits the
                // time; the time itself is stored as given. In the constructor, 30 s over 0.0427 s
                // blocks at zero overlap is about 703.1, giving 703.
                _averages = (int)Math.Floor((_averagingTime / _blockLength - 1.0) / (1.0 - _overlap) + 1.0);
            }
        }

        /// <summary>
        /// Exp averaging time (s).
        /// </summary>
        public double ExpAveragingTime {
            get => _expAveragingTime;
            set {
                _expAveragingTime = value;
                // The result is floored the same way. In the constructor, 10 s gives about 234.4
                // blocks and so 234.
                _expAverages = (int)Math.Floor(_expAveragingTime / _blockLength / (1.0 - _overlap));
            }
        }

        /// <summary>
        /// Relative overlap ([0.0;1.0[).
        /// </summary>
        public double Overlap {
            get => _overlap;
            set {
                _overlap = value;
                // The times are kept and the counts recomputed, dividing by 1 - Overlap, so the
                // overlap must stay below 1. The constructor's 0.8 turns 703 and 234 into 3511 and
                // 1171, while the times stay 30 s and 10 s.
                _averages = (int)Math.Floor((_averagingTime / _blockLength - 1.0) / (1.0 - _overlap) + 1.0);
                _expAverages = (int)Math.Floor(_expAveragingTime / _blockLength / (1.0 - _overlap));
            }
        }

        /// <summary>
        /// FRF estimator.
        /// </summary>
        public FRFEstimatorTypes FRFEstimator { get; set; }

        /// <summary>
        /// Reference signal weighting.
        /// </summary>
        public WeightingTypes ReferenceWeightingType { get; set; }

        /// <summary>
        /// Response/s signal weighting.
        /// </summary>
        public WeightingTypes ResponseWeightingType { get; set; }

        /// <summary>
        /// Calc cross spectrum or not.
        /// </summary>
        public bool CalcCrossSpectrum {
            get => _calcCrossSpectrum;
            set {
                _calcCrossSpectrum = value;
                // Turning the cross spectrum off clears every result built on it. CalcFRF = false
                // clears coherence again, and no setter called with false turns anything back on,
                // so the chain ends. Turning it on leaves the other flags unchanged.
                if (!_calcCrossSpectrum) {
                    CalcPhaseAssignedSpectrum = false;
                    CalcFRF = false;
                    CalcOrdinaryCoherence = false;
                    CalcPrincipalForce = false;
                }
            }
        }

        /// <summary>
        /// Calc phase spectrum or not.
        /// </summary>
        public bool CalcPhaseAssignedSpectrum {
            get => _calcPhaseAssignedSpectrum;
            set {
                _calcPhaseAssignedSpectrum = value;
                // A phase-assigned spectrum needs the cross spectrum, so enabling it switches that
                // on.
                if (_calcPhaseAssignedSpectrum) {
                    CalcCrossSpectrum = true;
                }
            }
        }

        /// <summary>
        /// Calc FRF or not.
        /// </summary>
        public bool CalcFRF {
            get => _calcFRF;
            set {
                _calcFRF = value;
                // FRF needs the cross spectrum, and coherence needs FRF, so disabling FRF also
                // clears coherence.
                if (_calcFRF) {
                    CalcCrossSpectrum = true;
                } else {
                    CalcOrdinaryCoherence = false;
                }
            }
        }

        /// <summary>
        /// Calc ordinary coherence or not.
        /// </summary>
        public bool CalcOrdinaryCoherence {
            get => _calcOrdinaryCoherence;
            set {
                _calcOrdinaryCoherence = value;
                if (_calcOrdinaryCoherence) {
                    // Goes through CalcFRF, so the cross spectrum is switched on too: coherence
                    // on, then FRF on, then cross on.
                    CalcFRF = true;
                }
            }
        }

        /// <summary>
        /// Calc principal force or not.
        /// </summary>
        public bool CalcPrincipalForce {
            get => _calcPrincipalForce;
            set {
                _calcPrincipalForce = value;
                if (_calcPrincipalForce) {
                    // Principal force needs the cross spectrum, so enabling it switches that on.
                    CalcCrossSpectrum = true;
                }
            }
        }

        public int[] ReferenceSignalsIndexes { get; set; }

        public (int responseIndex, int referenceIndex)[] RespRefCouples { get; set; }

        /// <summary>
        /// Define a new <i>Fast Fourier Transform</i> settings.
        /// </summary>
        public FFTSettings() {
            // The rate is set first so that BlockSize gets a real period. The averaging times are
            // set while the overlap is 0, and the Overlap line then rescales the counts to those
            // times.
            SamplingFrequency = 96000;
            BlockSize = 4096;
            AveragingType = AveragingTypes.Linear;
            AveragingTime = 30.0;
            ExpAveragingTime = 10.0;
            Overlap = 0.8;
            ReferenceWeightingType = WeightingTypes.Hanning;
            ResponseWeightingType = WeightingTypes.Hanning;
            FRFEstimator = FRFEstimatorTypes.H1;
            // The flags are cleared with the cross spectrum first; assigning false never switches
            // another flag on.
            CalcCrossSpectrum = false;
            CalcPhaseAssignedSpectrum = false;
            CalcFRF = false;
            CalcOrdinaryCoherence = false;
            CalcPrincipalForce = false;
            // Null stands for no indexes set, and Clone keeps it null.
            ReferenceSignalsIndexes = null;
            RespRefCouples = null;
        }

        public FFTSettings Clone() {
            // The initializer runs the setters in order on a fresh instance. The averaging counts
            // are recomputed from the copied times and overlap rather than copied. While
            // AveragingTime is assigned, the copy still has the constructor's 0.8 overlap; the
            // later Overlap assignment redoes the counts. CalcCrossSpectrum is assigned before the
            // flags that would force it on, so their settings rebuild the same state.
            FFTSettings c = new FFTSettings {
                SamplingFrequency = SamplingFrequency,
                BlockSize = BlockSize,
                AveragingType = AveragingType,
                AveragingTime = AveragingTime,
                ExpAveragingTime = ExpAveragingTime,
                Overlap = Overlap,
                ReferenceWeightingType = ReferenceWeightingType,
                ResponseWeightingType = ResponseWeightingType,
                FRFEstimator = FRFEstimator,
                CalcCrossSpectrum = CalcCrossSpectrum,
                CalcPhaseAssignedSpectrum = CalcPhaseAssignedSpectrum,
                CalcFRF = CalcFRF,
                CalcOrdinaryCoherence = CalcOrdinaryCoherence,
                CalcPrincipalForce = CalcPrincipalForce,
                ReferenceSignalsIndexes = null
            };
            if (ReferenceSignalsIndexes != null) {
                // Array Clone is shallow, but the elements are ints, so the copy is independent of
                // the source array.
                c.ReferenceSignalsIndexes = (int[])ReferenceSignalsIndexes.Clone();
            }
            c.RespRefCouples = null;
            if (RespRefCouples != null) {
                // The tuples are value types, so the cloned array holds its own copies of each
                // pair.
                c.RespRefCouples = (ValueTuple<int, int>[])RespRefCouples.Clone();
            }
            return c;
        }
    }
}
