/*
 * Holds the parameters of a block-based spectral analysis and keeps the linked frequency and
 * timing values in step. Sample rate, line count, resolution and block size are tied by
 * MaxFrequency = SamplingFrequency / 2, BlockSize = 2 × FrequencyLines and BlockLength = BlockSize
 * / SamplingFrequency. Setting any of these recomputes the others, plus BlockLength and both
 * averaging times. Setting an averaging time or the overlap recomputes the average counts instead.
 * Because each setter works from the current state, the order of assignments matters, as the
 * constructor shows.
 */
using System;
using System.Collections.Generic;

namespace SignalProcessing.Library {
    /// <summary>
    /// <i>Discrete Fourier Transform</i> settings.
    /// </summary>
    internal class DFTSettings {
        /// <summary>
        /// The setters write these backing fields directly rather than through each other's
        /// setters, so one assignment does a single pass of recomputation.
        /// </summary>
        private int _samplingFrequency;
        private int _frequencyLines;
        private double _frequencyResolution;
        private int _blockSize;
        private int _averages;
        private int _expAverages;
        private double _averagingTime;
        private double _expAveragingTime;
        private double _overlap;

        /// <summary>
        /// Sampling frequency (S/s).
        /// </summary>
        public int SamplingFrequency {
            get => _samplingFrequency;
            set {
                _samplingFrequency = value;
                // Period and MaxFrequency (the Nyquist limit) depend on the rate alone, while the
                // line count and block size are kept. For example, 2048 S/s with 16384-sample
                // blocks gives MaxFrequency 1024 Hz, resolution 0.125 Hz and BlockLength 8 s.
                Period = 1.0 / _samplingFrequency;
                MaxFrequency = _samplingFrequency / 2.0;
                // While no line count has been set, _frequencyLines is 0 and this double division
                // gives infinity rather than throwing; the constructor's next assignment replaces
                // it.
                _frequencyResolution = MaxFrequency / _frequencyLines;
                BlockLength = Period * _blockSize;
                // The linear averaging span counts the first block whole and each further block
                // only by its non-overlapping part. For example, 3 blocks of 8 s at 0.5 overlap
                // span (1 + 2 × 0.5) × 8 = 16 s.
                _averagingTime = (1.0 + (_averages - 1) * (1.0 - _overlap)) * BlockLength;
                // The exponential span counts every block by its non-overlapping part only, with
                // no full first block.
                _expAveragingTime = _expAverages * (1.0 - _overlap) * BlockLength;
            }
        }

        /// <summary>
        /// Maximum measured frequency.
        /// </summary>
        public double MaxFrequency { get; private set; }

        /// <summary>
        /// Measurement period.
        /// </summary>
        public double Period { get; private set; }

        /// <summary>
        /// Number of frequency lines.
        /// </summary>
        public int FrequencyLines {
            get => _frequencyLines;
            set {
                _frequencyLines = value;
                _frequencyResolution = MaxFrequency / _frequencyLines;
                // The line count is half the block size, so the block size follows as twice the
                // lines.
                _blockSize = _frequencyLines * 2;
                BlockLength = Period * _blockSize;
                _averagingTime = (1.0 + (_averages - 1) * (1.0 - _overlap)) * BlockLength;
                _expAveragingTime = _expAverages * (1.0 - _overlap) * BlockLength;
            }
        }

        /// <summary>
        /// Frequency resolution (Hz).
        /// </summary>
        public double FrequencyResolution {
            get => _frequencyResolution;
            set {
                _frequencyResolution = value;
                // The line count is truncated while the given resolution is stored unchanged, so
                // FrequencyResolution can differ from MaxFrequency / FrequencyLines. For example,
                // 1024 Hz at 0.3 Hz gives 3413 lines and a 6826-sample block.
                _frequencyLines = (int)(MaxFrequency / _frequencyResolution);
                _blockSize = _frequencyLines * 2;
                BlockLength = Period * _blockSize;
                _averagingTime = (1.0 + (_averages - 1) * (1.0 - _overlap)) * BlockLength;
                _expAveragingTime = _expAverages * (1.0 - _overlap) * BlockLength;
            }
        }

        /// <summary>
        /// Block size.
        /// </summary>
        public int BlockSize {
            get => _blockSize;
            set {
                _blockSize = value;
                // Integer division drops the last sample of an odd block, so 4097 gives 2048
                // lines.
                _frequencyLines = _blockSize / 2;
                _frequencyResolution = MaxFrequency / _frequencyLines;
                BlockLength = Period * _blockSize;
                _averagingTime = (1.0 + (_averages - 1) * (1.0 - _overlap)) * BlockLength;
                _expAveragingTime = _expAverages * (1.0 - _overlap) * BlockLength;
            }
        }

        /// <summary>
        /// Block length (s).
        /// </summary>
        public double BlockLength { get; private set; }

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
                // Only the averaging time follows the new count; the block settings are left
                // unchanged.
                _averagingTime = (1.0 + (_averages - 1) * (1.0 - _overlap)) * BlockLength;
            }
        }

        /// <summary>
        /// Number of exp averages.
        /// </summary>
        public int ExpAverages {
            get => _expAverages;
            set {
                _expAverages = value;
                _expAveragingTime = _expAverages * (1.0 - _overlap) * BlockLength;
            }
        }

        /// <summary>
        /// Averaging time (s).
        /// </summary>
        public double AveragingTime {
            get => _averagingTime;
            set {
                _averagingTime = value;
                // Inverts the span formula and floors the result, giving the largest whole count
                // whose span does not exceed the time. The stored time keeps the given value, so
                // it can be longer than Averages blocks actually cover.
                _averages = (int)Math.Floor((_averagingTime / BlockLength - 1.0) / (1.0 - _overlap) + 1.0);
            }
        }

        /// <summary>
        /// Exp averaging time (s).
        /// </summary>
        public double ExpAveragingTime {
            get => _expAveragingTime;
            set {
                _expAveragingTime = value;
                // The result is floored the same way, so any time beyond a whole number of
                // non-overlapping block parts is not counted.
                _expAverages = (int)Math.Floor(_expAveragingTime / BlockLength / (1.0 - _overlap));
            }
        }

        /// <summary>
        /// Relative overlap ([0.0;1.0[).
        /// </summary>
        public double Overlap {
            get => _overlap;
            set {
                _overlap = value;
                // Overlap keeps both times and recomputes the counts. Each count divides by 1 -
                // Overlap, so the overlap must stay below 1. In the constructor, 400 averages at
                // zero overlap span 3200 s; setting 0.8 turns Averages into 1996 and ExpAverages
                // (3 × 8 s = 24 s) into 15.
                _averages = (int)Math.Floor((_averagingTime / BlockLength - 1.0) / (1.0 - _overlap) + 1.0);
                _expAverages = (int)Math.Floor(_expAveragingTime / BlockLength / (1.0 - _overlap));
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
        /// Calc auto spectrum or not.
        /// </summary>
        public bool CalcAutoSpectrum { get; set; }

        /// <summary>
        /// Calc cross spectrum or not.
        /// </summary>
        public bool CalcCrossSpectrum { get; set; }

        /// <summary>
        /// Calc FRF or not.
        /// </summary>
        public bool CalcFRF { get; set; }

        /// <summary>
        /// Calc ordinary coherence or not.
        /// </summary>
        public bool CalcCoherence { get; set; }

        public int UniqueReferenceSignalIndex { get; set; }

        public List<int> ReferenceSignalIndexes { get; set; }

        /// <summary>
        /// Define a new <i>Discrete Fourier Transform</i> settings.
        /// </summary>
        public DFTSettings() {
            // The rate comes first so BlockSize gets a real period. Averages and ExpAverages are
            // set while the overlap is still 0, so the Overlap line below rescales them to fill
            // the same times.
            SamplingFrequency = 2048;
            BlockSize = 16384;
            Averages = 400;
            ExpAverages = 3;
            Overlap = 0.8;
            AveragingType = AveragingTypes.Linear;
            ReferenceWeightingType = WeightingTypes.Uniform;
            ResponseWeightingType = WeightingTypes.Uniform;
            FRFEstimator = FRFEstimatorTypes.H1;
            CalcAutoSpectrum = true;
            CalcCrossSpectrum = false;
            CalcFRF = false;
            CalcCoherence = false;
            UniqueReferenceSignalIndex = 0;
            ReferenceSignalIndexes = new List<int>();
        }
    }
}
