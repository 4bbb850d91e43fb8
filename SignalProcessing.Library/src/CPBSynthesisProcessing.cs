/*
 * Builds per-channel spectra from multichannel time blocks. Each block is windowed, sent through
 * an FFT, turned into an auto spectrum, merged into a running average, optionally
 * acoustic-weighted, and then synthesized into fractional-octave bands whose centre frequencies
 * are worked out once in the constructor. The constructor fixes the block geometry from the
 * settings: the time axis, the FFT bin axis, the band axis and the result matrix shapes. Online
 * calls take packets of any length and either process them directly, collect them across calls in
 * TimeBlock until a block is full, or cut them into whole blocks. Offline calls walk a finished
 * recording at overlap-derived offsets for a fixed number of averages. The averaged matrices, the
 * block counter and the packet index are kept on the instance between calls, and ResultsUpdated is
 * raised synchronously after every processed block.
 */
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Numerics;

namespace SignalProcessing.Library
{
    /// <summary>
    ///	 Class defining Constant Percent Bandwidth Synthesis Processing object. Processing can be performed offline
    ///  or online.
    /// </summary>
    internal class CPBSynthesisProcessing
    {
        #region Private variables

        /// <summary>
        /// Read again on every block for block size, averaging type, window, bandwidth, band
        /// indices, overlap and acoustic weighting. The axes and the result matrix sizes, however,
        /// are derived from it only once, in the constructor.
        /// </summary>
        private CPBSynthesisSettings _settings;
        /// <summary>
        /// Number of columns taken from each incoming block. In the direct and split paths, the
        /// SubMatrix calls keep only the first _nbChannels columns, so the input needs at least
        /// that many.
        /// </summary>
        private int _nbChannels;
        /// <summary>
        /// One-based number of the next block to be processed online. It starts at 1 and is
        /// incremented only after ResultsUpdated has been raised for a block, so it is always the
        /// count of completed online blocks plus one. Linear and max-hold averaging receive it with
        /// each block. Offline processing uses its own loop counter and never changes it.
        /// </summary>
        private int _currentAverageNumber;
        /// <summary>
        /// Slot index into TimeBlock while short online packets are being collected. Slot k starts
        /// at row k times the packet length. It goes back to 0 once packetCount packets have been
        /// written, and only the accumulation branch of OnlineProcessing reads or changes it.
        /// </summary>
        private int _idx;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the measurement settings.
        /// </summary>
        public CPBSynthesisSettings Settings
        {
            get { return _settings; }
        }

        /// <summary>
        /// Gets the number of channels.
        /// </summary>
        public int NbChannels
        {
            get { return _nbChannels; }
        }

        /// <summary>
        /// Gets the time axis
        /// </summary>
        public Vector<double> TimeAxis { get; set; }

        /// <summary>
        /// Gets the frequency axis.
        /// </summary>
        public Vector<double> FrequencyAxis { get; set; }

        /// <summary>
        /// Gets the current average number.
        /// </summary>
        public int CurrentAverageNumber
        {
            // Read after a processing call, this already points at the next block, so it is one
            // more than the number of online blocks done. Inside a ResultsUpdated handler it still
            // equals the number of the block just reported. It stays at 1 when only offline
            // processing is used.
            get { return _currentAverageNumber; }
        }

        /// <summary>
        /// Gets the time block.
        /// </summary>
        public Matrix<double> TimeBlock { get; set; }

        /// <summary>
        /// Spectrum is the average result from the averagings.
        /// </summary>
        public Matrix<double> ResAutoSpectrum { get; set; }

        /// <summary>
        /// Gets the weighted auto spectrum.
        /// </summary>
        public Matrix<double> ResWeightedAutoSpectrum { get; set; }

        /// <summary>
        /// Gets the CPB auto spectrum.
        /// </summary>
        public Matrix<double> ResCPBAutoSpectrum { get; set; }

        /// <summary>
        /// Gets the weighted CPB auto spectrum.
        /// </summary>
        public Matrix<double> ResWeightedCPBAutoSpectrum { get; set; }

        #endregion

        /// <summary>
        /// Nominal centre frequencies of the synthesized bands. There is one entry per row of
        /// ResCPBAutoSpectrum and ResWeightedCPBAutoSpectrum, filled in the constructor from
        /// LowerBandIndex upward.
        /// </summary>
        public Vector<double> CPBFrequencyAxis { get; set; }

        #region Event definitions

        /// <summary>
        /// Called when the results are updated.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">A <see cref="ResultsUpdatedArgs"/> that contains the event data.</param>
        public delegate void ResultsUpdatedEventHandler(object sender, ResultsUpdatedArgs e);

        /// <summary>
        /// Called when the results are updated.
        /// </summary>
        public event ResultsUpdatedEventHandler ResultsUpdated;

        /// <summary>
        /// Occurs when the results are updated.
        /// </summary>
        /// <param name="currentAverageNumber">Current average number</param>
        /// <param name="currentTimeElapsed">The current time elapsed</param>
        /// <param name="currentTimeStart">The current time start</param>
        protected void OnResultsUpdated(int currentAverageNumber, double currentTimeElapsed, double currentTimeStart)
        {
            // With no subscribers the null-conditional call does nothing, so processing runs the
            // same whether or not anything listens. Subscribed handlers run on the calling thread
            // before the next block starts, so a slow handler delays the rest of the packet or
            // recording.
            ResultsUpdated?.Invoke(this, new ResultsUpdatedArgs(currentAverageNumber, currentTimeElapsed, currentTimeStart));
        }

        #endregion

        #region Constructor

        /// <summary>
        ///	 Initializes a new instance of the <see cref="CPBSynthesisProcessing"/> class.
        /// </summary>
        /// <param name="Settings">The measurement settings to be used.</param>
        /// <param name="NbChannels">The number of acquisition channels to be used.</param>
        /// <exception cref="ArgumentException"> is thrown if there are no channel defined.</exception>
        public CPBSynthesisProcessing(CPBSynthesisSettings Settings, int NbChannels)
        {
            // Only the channel count is validated. Block size, sampling frequency and band indices
            // are taken from the settings as given, so any problem with them shows up later, when
            // the axes and matrices are built.
            if (NbChannels < 1)
            {
                throw new ArgumentException("At least one channel must be defined.", nameof(NbChannels));
            }

            // Store measurement Settings and number of channels
            _settings = Settings;
            _nbChannels = NbChannels;

            /* Initialize AverageCount and idx */
            _currentAverageNumber = 1;

            /* Initialize axes */
            TimeAxis = Vector<double>.Build.Dense(_settings.BlockSize);
            // Buffer for one full block, with BlockSize rows and one column per channel,
            // zero-filled by Dense. Short online packets are copied into it slot by slot. The
            // direct, split and offline paths replace it with a freshly extracted block, so
            // afterwards it always exposes the most recent block that was analysed or collected.
            TimeBlock = Matrix<double>.Build.Dense(_settings.BlockSize, _nbChannels);
            // Packet collection starts at the first slot, so rows 0 onward of TimeBlock are
            // written first.
            _idx = 0;

            // Generate time domain axis
            for (int i = 0; i < _settings.BlockSize; i++)
            {
                // Sample times in seconds run from 0 to (BlockSize − 1) / fs. With fs = 48000 and
                // BlockSize = 1024, the last entry is 1023 / 48000 ≈ 0.0213 s. Casting i to double
                // makes the division floating-point whatever numeric type SamplingFrequency has.
                TimeAxis[i] = (double)i / _settings.SamplingFrequency;
            }

            // The real spectrum of BlockSize samples has BlockSize / 2 + 1 non-negative frequency
            // bins, so 1024 samples give 513 bins. Integer division means an odd size of 1023
            // gives 512. ResAutoSpectrum below is allocated with the same row count, and
            // FrequencyAxis is later passed alongside it to the acoustic weighting.
            FrequencyAxis = Vector<double>.Build.Dense((_settings.BlockSize / 2) + 1);
            // Generate frequency domain axis
            for (int i = 0; i < (_settings.BlockSize / 2) + 1; i++)
            {
                // Bin i lies at i × fs / BlockSize. With fs = 48000 and BlockSize = 1024, the
                // spacing is 46.875 Hz and bin 512 sits at 24000 Hz. The multiplication happens
                // first and on a double, so the integer quotient fs / BlockSize is never formed
                // and truncated.
                FrequencyAxis[i] = (double)_settings.SamplingFrequency * i / _settings.BlockSize;
            }

            // Band count minus one: the span between the two band indices, taken as an absolute
            // value so swapping LowerBandIndex and UpperBandIndex does not change the count. For
            // LowerBandIndex = −10 and UpperBandIndex = 10 this gives 20, and therefore 21 bands.
            // Every processing branch recomputes the same expression and passes arraySize + 1 to
            // the synthesis.
            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);

            // One entry per band, for indices LowerBandIndex through LowerBandIndex + arraySize.
            // Even when LowerBandIndex is the larger of the two settings, the loops below still
            // count upward from it.
            CPBFrequencyAxis = Vector<double>.Build.Dense(arraySize + 1);

            // The bandwidth setting selects the fraction passed to NominalMidbandFrequency: 1 for
            // One, 3 for Third, 6 for Sixth and 12 for Twelfth. Every processing branch repeats
            // this mapping for CPBSynthesis.Calculate. Both places have to stay in step, or the
            // axis would not describe the rows of the band spectra.
            switch (_settings.Bandwidth)
            {
                // Octave bands: entry bo holds the nominal centre for band index LowerBandIndex +
                // bo with fraction 1. With LowerBandIndex = −3, entry 0 uses index −3, entry 1
                // uses index −2, and so on.
                case BandwidthTypes.One:
                    {
                        // Band octave index
                        for (int bo = 0; bo < arraySize + 1; bo++)
                        {
                            // Calculate band octave center frequency
                            CPBFrequencyAxis[bo] = CPBAxis.NominalMidbandFrequency(_settings.LowerBandIndex + bo, 1);
                        }
                        break;
                    }
                // Third-octave bands use fraction 3 with the same indexing, so arraySize + 1
                // consecutive third-octave indices are covered.
                case BandwidthTypes.Third:
                    {
                        for (int bo = 0; bo < arraySize + 1; bo++)
                        {
                            CPBFrequencyAxis[bo] = CPBAxis.NominalMidbandFrequency(_settings.LowerBandIndex + bo, 3);
                        }
                        break;
                    }
                // Sixth-octave bands use fraction 6. The number of bands still comes only from the
                // index span, not from the fraction.
                case BandwidthTypes.Sixth:
                    {
                        for (int bo = 0; bo < arraySize + 1; bo++)
                        {
                            CPBFrequencyAxis[bo] = CPBAxis.NominalMidbandFrequency(_settings.LowerBandIndex + bo, 6);
                        }
                        break;
                    }
                // Twelfth-octave bands use fraction 12 over the same index span.
                case BandwidthTypes.Twelfth:
                    {
                        for (int bo = 0; bo < arraySize + 1; bo++)
                        {
                            CPBFrequencyAxis[bo] = CPBAxis.NominalMidbandFrequency(_settings.LowerBandIndex + bo, 12);
                        }
                        break;
                    }
                // Any bandwidth value outside the four listed gets third-octave centres. The
                // synthesis switches also fall back to fraction 3, so the axis and the data stay
                // aligned even for such values.
                default:
                    {
                        for (int bo = 0; bo < arraySize + 1; bo++)
                        {
                            CPBFrequencyAxis[bo] = CPBAxis.NominalMidbandFrequency(_settings.LowerBandIndex + bo, 3);
                        }
                        break;
                    }
            }
            // Starts as all zeros, with one row per FFT bin and one column per channel. The first
            // averaging call receives this matrix as the previous result. Each processing step
            // then replaces the property with the matrix the averaging call returns.
            ResAutoSpectrum = Matrix<double>.Build.Dense((_settings.BlockSize / 2) + 1, _nbChannels);
            // One row per band from LowerBandIndex upward. It is replaced by the result of
            // CPBSynthesis.Calculate after every block, so before the first block it reads as
            // zeros.
            ResCPBAutoSpectrum = Matrix<double>.Build.Dense(arraySize + 1, _nbChannels);
            // The weighted matrices are only allocated for a non-linear acoustic weighting. With
            // linear weighting, ResWeightedCPBAutoSpectrum is never assigned anywhere in this
            // class and stays null. ResWeightedAutoSpectrum stays null only until the first block
            // sets it from the unweighted spectrum.
            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
            {
                // Same shape as ResAutoSpectrum, from which the weighted narrowband spectrum is
                // rebuilt after every block.
                ResWeightedAutoSpectrum = Matrix<double>.Build.Dense((_settings.BlockSize / 2) + 1, _nbChannels);
                ResWeightedCPBAutoSpectrum = Matrix<double>.Build.Dense(arraySize + 1, _nbChannels);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Called for online processing
        /// </summary>
        /// <param name="TimeData">The time data.</param>
        public void OnlineProcessing(Matrix<double> TimeData)
        {
            //	If Data BlockSize measured.
            if (TimeData.RowCount == _settings.BlockSize)
            {
                // OnlineProcessing separates three cases by packet length. A packet of exactly
                // BlockSize rows is processed here at once. Fewer rows are collected in TimeBlock
                // across calls until a block is full. More rows are cut into consecutive whole
                // blocks. In this case the packet already is one block, so it becomes TimeBlock
                // with only its first _nbChannels columns.
                TimeBlock = TimeData.SubMatrix(0, (int)_settings.BlockSize, 0, _nbChannels);

                //	Processing depends on the selected averaging type - Linear|Exponential|MaxHold.
                switch (_settings.AveragingType)
                {
                    // Linear averaging runs the full chain in a fixed order: window, FFT, auto
                    // spectrum, averaging with the running block number, acoustic weighting, band
                    // synthesis, progress event and counter increment. Each step uses the previous
                    // step's result, so the order cannot be changed.
                    case AveragingTypes.Linear:
                        {
                            //	Call calculations methods for Time_Analyser.
                            Matrix<double> TimeBlockData = TimeBlock.SubMatrix(0, (int)_settings.BlockSize, 0, _nbChannels);
                            // Declared without a value and assigned in every case of the switch,
                            // default included. That guarantees it has a value when it reaches the
                            // FFT call.
                            Matrix<double> TimeWindowed;
                            // The window type chooses one of four window functions, applied to all
                            // channels of the block. The same WeightingType is also passed to
                            // CPBSynthesis.Calculate below, so changing the window affects both
                            // the narrowband and the band results.
                            switch (_settings.WeightingType)
                            {
                                case WeightingTypes.Uniform:
                                    TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                    break;
                                case WeightingTypes.Hanning:
                                    TimeWindowed = Time_Windowing.Hanning(TimeBlockData);
                                    break;
                                case WeightingTypes.KaiserBessel:
                                    TimeWindowed = Time_Windowing.KaiserBessel(TimeBlockData);
                                    break;
                                case WeightingTypes.Flattop:
                                    TimeWindowed = Time_Windowing.Flattop(TimeBlockData);
                                    break;
                                // Window values not listed fall back to Uniform, so every block is
                                // windowed by one of the four functions before the FFT.
                                default:
                                    TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                    break;
                            }
                            // The FFT result is complex and is only used to form this block's auto
                            // spectrum on the next line. It is not stored on the instance.
                            Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                            // The single-block auto spectrum. ResAutoSpectrum was allocated with
                            // BlockSize / 2 + 1 rows, and the averaging call combines it with this
                            // matrix.
                            Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                            // The averaged result replaces ResAutoSpectrum. _currentAverageNumber
                            // still holds this block's number here, because it is incremented only
                            // after the event. Moving the increment above this call would number
                            // every block one higher.
                            ResAutoSpectrum = Averaging.Linear(_currentAverageNumber, ResAutoSpectrum, Mag_Transform);
                            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                            {
                                // The weighted spectrum is recomputed from the whole averaged
                                // spectrum on every block rather than accumulated, so it always
                                // reflects the current average across FrequencyAxis.
                                ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                            }
                            else
                            {
                                // With linear weighting the weighted property gets its own copy of
                                // the averaged spectrum. The two properties are therefore separate
                                // matrix objects here, and a change to one does not show in the
                                // other.
                                ResWeightedAutoSpectrum = ResAutoSpectrum.Clone();
                            }

                            // Recomputed from the settings on each block. arraySize + 1 is the
                            // band count handed to the synthesis, and it equals the length of
                            // CPBFrequencyAxis as long as the band indices in the settings are
                            // unchanged.
                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);
                            // The bandwidth maps to fractions 1, 3, 6 and 12 as in the
                            // constructor, with 3 as the fallback. The unweighted band spectrum is
                            // always synthesized; the weighted one only for a non-linear acoustic
                            // weighting.
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        // Octave bands are synthesized from the averaged
                                        // narrowband spectrum. The call receives the frequency
                                        // resolution, the window type, the first band index,
                                        // fraction 1 and the band count. Because the input is the
                                        // current average, the bands follow the averaging instead
                                        // of being averaged on their own.
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            // The weighted band spectrum is synthesized with the
                                            // same arguments from the weighted narrowband
                                            // spectrum, so both band results always come from the
                                            // same averaging state.
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        // Third-octave synthesis, with fraction 3 and the same
                                        // band count as the axis.
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                // Unknown bandwidth values use third-octave synthesis, matching
                                // the constructor's fallback for the axis.
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            // Elapsed time for linear averaging: the first block covers one full
                            // BlockLength, and each later block adds the non-overlapped share (1 −
                            // Overlap) of one. With BlockLength = 1 s and Overlap = 0.5, block 1
                            // reports 1 s and block 3 reports (1 + 2 × 0.5) × 1 = 2 s. The
                            // start-time argument is always 0.
                            OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                            // Incremented only after the event, so handlers receive, and can read
                            // through CurrentAverageNumber, the number of the block just merged.
                            _currentAverageNumber++;
                            break;
                        }
                    // Exponential averaging differs from linear in two places. Its averaging call
                    // takes ExpAverages from the settings instead of the block number, and its
                    // elapsed-time formula leaves out the first full block.
                    case AveragingTypes.Exponential:
                        {
                            //	Call calculations methods for Time_Analyser.
                            Matrix<double> TimeBlockData = TimeBlock.SubMatrix(0, (int)_settings.BlockSize, 0, _nbChannels);
                            Matrix<double> TimeWindowed;
                            switch (_settings.WeightingType)
                            {
                                case WeightingTypes.Uniform:
                                    TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                    break;
                                case WeightingTypes.Hanning:
                                    TimeWindowed = Time_Windowing.Hanning(TimeBlockData);
                                    break;
                                case WeightingTypes.KaiserBessel:
                                    TimeWindowed = Time_Windowing.KaiserBessel(TimeBlockData);
                                    break;
                                case WeightingTypes.Flattop:
                                    TimeWindowed = Time_Windowing.Flattop(TimeBlockData);
                                    break;
                                default:
                                    TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                    break;
                            }
                            Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                            Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                            // The averaging call receives ExpAverages, the previous result and the
                            // new auto spectrum, but no block counter. The counter is still
                            // incremented below and numbers the progress events.
                            ResAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResAutoSpectrum, Mag_Transform);
                            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                            {
                                ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                            }
                            else
                            {
                                // Without acoustic weighting, the weighted property is set to the
                                // same matrix object as ResAutoSpectrum, not a copy. The weighted
                                // band spectrum is not computed in this case.
                                ResWeightedAutoSpectrum = ResAutoSpectrum;
                            }

                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);

                            // Band synthesis for exponential averaging uses the same fraction
                            // mapping and fallback as the other averaging types.
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            // Exponential elapsed time is n × (1 − Overlap) × BlockLength. With
                            // BlockLength = 1 s and Overlap = 0.5, block 3 reports 1.5 s, where
                            // the linear formula gives 2 s for the same block.
                            OnResultsUpdated(_currentAverageNumber, (_currentAverageNumber * (1 - _settings.Overlap) * _settings.BlockLength), 0);

                            // Advances the block number for the next event, even though this
                            // averaging does not use it.
                            _currentAverageNumber++;
                            break;
                        }
                    // Max-hold follows the linear chain. The block number is passed to
                    // Averaging.MaxHold together with the previous result and the new auto
                    // spectrum.
                    case AveragingTypes.MaxHold:
                        {
                            // A new matrix taken from TimeBlock, which was just set from TimeData.
                            // The window functions work on this extraction, not on TimeBlock
                            // itself.
                            Matrix<double> TimeBlockData = TimeBlock.SubMatrix(0, (int)_settings.BlockSize, 0, _nbChannels);
                            Matrix<double> TimeWindowed;
                            switch (_settings.WeightingType)
                            {
                                case WeightingTypes.Uniform:
                                    TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                    break;
                                case WeightingTypes.Hanning:
                                    TimeWindowed = Time_Windowing.Hanning(TimeBlockData);
                                    break;
                                case WeightingTypes.KaiserBessel:
                                    TimeWindowed = Time_Windowing.KaiserBessel(TimeBlockData);
                                    break;
                                case WeightingTypes.Flattop:
                                    TimeWindowed = Time_Windowing.Flattop(TimeBlockData);
                                    break;
                                default:
                                    TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                    break;
                            }
                            Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                            Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                            // On the first online block, _currentAverageNumber = 1 and the
                            // previous result is the zero matrix from the constructor. From then
                            // on, each bin holds whatever the max-hold call returns from the
                            // previous and new values.
                            ResAutoSpectrum = Averaging.MaxHold(_currentAverageNumber, ResAutoSpectrum, Mag_Transform);
                            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                            {
                                ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                            }
                            else
                            {
                                // Reference assignment, as in the exponential branch: both
                                // properties point at one matrix until the next block replaces
                                // ResAutoSpectrum.
                                ResWeightedAutoSpectrum = ResAutoSpectrum;
                            }

                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);

                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            // Max-hold reports elapsed time with the linear formula, one full
                            // block plus (1 − Overlap) of a block for each later one.
                            OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                            // Numbers the next max-hold block and keeps CurrentAverageNumber one
                            // ahead of the completed count.
                            _currentAverageNumber++;
                            break;
                        }
                }

            }
            else //	If TimeData != BlockSize measured.
            {
                //	Calculate how many TimeData packets is needed to create one block.
                int packetCount = (int)_settings.BlockSize / TimeData.RowCount;

                //	If the packet is shorter than a block...
                if (TimeData.RowCount < (int)_settings.BlockSize)
                {
                    //	Copy packet into TimeBlock starting at a position dependent on a current idx.
                    TimeBlock.SetSubMatrix(_idx * TimeData.RowCount, TimeData.RowCount, 0, _nbChannels, TimeData.SubMatrix(0, TimeData.RowCount, 0, _nbChannels));

                    //	Increment and check idx counter, if idx==PacketNumber (all data packets are gathered) then start analyzing.
                    _idx++;
                    // Reached once packetCount packets of TimeData.RowCount rows sit in
                    // consecutive slots of TimeBlock. With BlockSize = 1024 and 256-row packets,
                    // packetCount = 4, so every fourth call produces a result. If the packet
                    // length does not divide BlockSize, as with 300 rows giving packetCount = 3,
                    // only rows 0–899 are refreshed and the rest keep earlier content. _idx
                    // persists across calls, so packets must arrive in order and with one length.
                    if (_idx == packetCount)
                    {
                        //	Reset idx.
                        _idx = 0;

                        //	Processing depends on the selected averaging type - Linear|Exponential|MaxHold.
                        switch (_settings.AveragingType)
                        {
                            // The collected TimeBlock now goes through the same linear chain as a
                            // full-size packet, and the calls that do not reach this point produce
                            // no event.
                            case AveragingTypes.Linear:
                                {
                                    //	Call calculations methods for Time_Analyser.
                                    Matrix<double> TimeBlockData = TimeBlock.SubMatrix(0, (int)_settings.BlockSize, 0, _nbChannels);
                                    Matrix<double> TimeWindowed;
                                    switch (_settings.WeightingType)
                                    {
                                        case WeightingTypes.Uniform:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                        case WeightingTypes.Hanning:
                                            TimeWindowed = Time_Windowing.Hanning(TimeBlockData);
                                            break;
                                        case WeightingTypes.KaiserBessel:
                                            TimeWindowed = Time_Windowing.KaiserBessel(TimeBlockData);
                                            break;
                                        case WeightingTypes.Flattop:
                                            TimeWindowed = Time_Windowing.Flattop(TimeBlockData);
                                            break;
                                        default:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                    }
                                    Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                                    Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                                    // The block number passed here counts completed blocks, not
                                    // packets, so four 256-row packets add only one to the
                                    // average.
                                    ResAutoSpectrum = Averaging.Linear(_currentAverageNumber, ResAutoSpectrum, Mag_Transform);
                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                                    }
                                    else
                                    {
                                        // A separate copy, so the weighted and unweighted
                                        // narrowband properties are independent objects after a
                                        // collected block with linear weighting.
                                        ResWeightedAutoSpectrum = ResAutoSpectrum.Clone();
                                    }

                            // Band count for the collected block, the same span as the
                            // constructor's axis.
                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            // Same linear elapsed-time formula as for a full-size packet. The
                            // reported time advances once per completed block, not once per
                            // packet.
                            OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                            // Incremented once per completed block, after the event, so handlers
                            // see the block just processed.
                            _currentAverageNumber++;
                                    break;
                                }
                            // Exponential averaging of a collected block. It takes ExpAverages
                            // instead of the block number, as for a full-size packet.
                            case AveragingTypes.Exponential:
                                {
                                    //	Call calculations methods for Time_Analyser.
                                    Matrix<double> TimeBlockData = TimeBlock.SubMatrix(0, (int)_settings.BlockSize, 0, _nbChannels);
                                    Matrix<double> TimeWindowed;
                                    switch (_settings.WeightingType)
                                    {
                                        case WeightingTypes.Uniform:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                        case WeightingTypes.Hanning:
                                            TimeWindowed = Time_Windowing.Hanning(TimeBlockData);
                                            break;
                                        case WeightingTypes.KaiserBessel:
                                            TimeWindowed = Time_Windowing.KaiserBessel(TimeBlockData);
                                            break;
                                        case WeightingTypes.Flattop:
                                            TimeWindowed = Time_Windowing.Flattop(TimeBlockData);
                                            break;
                                        default:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                    }
                                    Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                                    Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                                    // The previous ResAutoSpectrum is carried over from whichever
                                    // path produced the last block, so direct, collected and split
                                    // blocks feed the same running average.
                                    ResAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResAutoSpectrum, Mag_Transform);
                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                                    }
                                    else
                                    {
                                        // Shares the matrix object with ResAutoSpectrum when no
                                        // acoustic weighting is selected.
                                        ResWeightedAutoSpectrum = ResAutoSpectrum;
                                    }

                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            // Exponential elapsed time for a collected block: n × (1 − Overlap) ×
                            // BlockLength, evaluated with the current block number.
                            OnResultsUpdated(_currentAverageNumber, (_currentAverageNumber * (1 - _settings.Overlap) * _settings.BlockLength), 0);

                            _currentAverageNumber++;
                                    break;
                                }
                            // Max-hold for a collected block, with the running block number passed
                            // to the averaging call.
                            case AveragingTypes.MaxHold:
                                {
                                    //	Call calculations methods for Time_Analyser.
                                    Matrix<double> TimeBlockData = TimeBlock.SubMatrix(0, (int)_settings.BlockSize, 0, _nbChannels);
                                    Matrix<double> TimeWindowed;
                                    switch (_settings.WeightingType)
                                    {
                                        case WeightingTypes.Uniform:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                        case WeightingTypes.Hanning:
                                            TimeWindowed = Time_Windowing.Hanning(TimeBlockData);
                                            break;
                                        case WeightingTypes.KaiserBessel:
                                            TimeWindowed = Time_Windowing.KaiserBessel(TimeBlockData);
                                            break;
                                        case WeightingTypes.Flattop:
                                            TimeWindowed = Time_Windowing.Flattop(TimeBlockData);
                                            break;
                                        default:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                    }
                                    Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                                    Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                                    // Combines the new auto spectrum with the held result using
                                    // the current block number.
                                    ResAutoSpectrum = Averaging.MaxHold(_currentAverageNumber, ResAutoSpectrum, Mag_Transform);
                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                                    }
                                    else
                                    {
                                        // Reference assignment: the weighted property refers to
                                        // the held spectrum itself.
                                        ResWeightedAutoSpectrum = ResAutoSpectrum;
                                    }

                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            // Linear elapsed-time formula, reported once per completed block.
                            OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                            _currentAverageNumber++;
                                    break;
                                }
                        }
                    }
                }
                else //	If TimeData >= Block Size.
                {
                    //	Split data packet into smaller blocks.
                    for (int packet = TimeData.RowCount / (int)_settings.BlockSize, packetIndex = 0; packetIndex < packet; packetIndex++)
                    {
                        //	Copy the whole packet into TimeBlock starting at a position of BlockSize.
                        TimeBlock = TimeData.SubMatrix(packetIndex * (int)_settings.BlockSize, (int)_settings.BlockSize, 0, _nbChannels);

                        //	Processing depends on the selected averaging type - Linear|Exponential|MaxHold.
                        switch (_settings.AveragingType)
                        {
                            // Each iteration handles one whole block cut at row packetIndex ×
                            // BlockSize, with no overlap between blocks. Rows after the last whole
                            // block are dropped: 2500 rows with BlockSize = 1024 give two blocks
                            // and 452 leftover rows. Packets shorter than one block are collected
                            // in TimeBlock instead and never reach this path. This path does not
                            // change _idx.
                            case AveragingTypes.Linear:
                                {
                                    //	Call calculations methods for Time_Analyser.
                                    Matrix<double> TimeBlockData = TimeBlock.SubMatrix(0, (int)_settings.BlockSize, 0, _nbChannels);
                                    Matrix<double> TimeWindowed;
                                    switch (_settings.WeightingType)
                                    {
                                        case WeightingTypes.Uniform:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                        case WeightingTypes.Hanning:
                                            TimeWindowed = Time_Windowing.Hanning(TimeBlockData);
                                            break;
                                        case WeightingTypes.KaiserBessel:
                                            TimeWindowed = Time_Windowing.KaiserBessel(TimeBlockData);
                                            break;
                                        case WeightingTypes.Flattop:
                                            TimeWindowed = Time_Windowing.Flattop(TimeBlockData);
                                            break;
                                        default:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                    }
                                    Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                                    Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                                    // Each block cut from the packet is merged into the linear
                                    // average in turn, with the counter rising by one per block,
                                    // so a three-block packet raises three events.
                                    ResAutoSpectrum = Averaging.Linear(_currentAverageNumber, ResAutoSpectrum, Mag_Transform);
                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                                    }
                                    else
                                    {
                                        // Copy of the averaged spectrum for linear weighting, made
                                        // anew for each block.
                                        ResWeightedAutoSpectrum = ResAutoSpectrum.Clone();
                                    }

                            // Band count, recomputed on each block of the packet.
                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            // Reported time uses the per-block counter, so consecutive blocks of
                            // one packet report times that are (1 − Overlap) × BlockLength apart,
                            // even though these blocks are cut without overlap.
                            OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                            // Incremented inside the loop, so the next block of the same packet
                            // gets the next number.
                            _currentAverageNumber++;
                                    break;
                                }
                            // Exponential averaging applied block by block across the packet, each
                            // time with ExpAverages.
                            case AveragingTypes.Exponential:
                                {
                                    //	Call calculations methods for Time_Analyser.
                                    Matrix<double> TimeBlockData = TimeBlock.SubMatrix(0, (int)_settings.BlockSize, 0, _nbChannels);
                                    Matrix<double> TimeWindowed;
                                    switch (_settings.WeightingType)
                                    {
                                        case WeightingTypes.Uniform:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                        case WeightingTypes.Hanning:
                                            TimeWindowed = Time_Windowing.Hanning(TimeBlockData);
                                            break;
                                        case WeightingTypes.KaiserBessel:
                                            TimeWindowed = Time_Windowing.KaiserBessel(TimeBlockData);
                                            break;
                                        case WeightingTypes.Flattop:
                                            TimeWindowed = Time_Windowing.Flattop(TimeBlockData);
                                            break;
                                        default:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                    }
                                    Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                                    Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                                    // Each block of the packet updates the exponential average
                                    // before the next block is cut, so the order of blocks within
                                    // the packet matters.
                                    ResAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResAutoSpectrum, Mag_Transform);
                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                                    }
                                    else
                                    {
                                        // The weighted property points at the same matrix as the
                                        // averaged spectrum.
                                        ResWeightedAutoSpectrum = ResAutoSpectrum;
                                    }

                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            // Exponential elapsed-time formula, evaluated once for each block of
                            // the packet.
                            OnResultsUpdated(_currentAverageNumber, (_currentAverageNumber * (1 - _settings.Overlap) * _settings.BlockLength), 0);

                            _currentAverageNumber++;
                                    break;
                                }
                            // Max-hold applied to each whole block cut from the packet.
                            case AveragingTypes.MaxHold:
                                {
                                    //	Call calculations methods for Time_Analyser.
                                    Matrix<double> TimeBlockData = TimeBlock.SubMatrix(0, (int)_settings.BlockSize, 0, _nbChannels);
                                    Matrix<double> TimeWindowed;
                                    switch (_settings.WeightingType)
                                    {
                                        case WeightingTypes.Uniform:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                        case WeightingTypes.Hanning:
                                            TimeWindowed = Time_Windowing.Hanning(TimeBlockData);
                                            break;
                                        case WeightingTypes.KaiserBessel:
                                            TimeWindowed = Time_Windowing.KaiserBessel(TimeBlockData);
                                            break;
                                        case WeightingTypes.Flattop:
                                            TimeWindowed = Time_Windowing.Flattop(TimeBlockData);
                                            break;
                                        default:
                                            TimeWindowed = Time_Windowing.Uniform(TimeBlockData);
                                            break;
                                    }
                                    Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                                    Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                                    // The held spectrum is updated once per block, with the block
                                    // number rising inside the loop.
                                    ResAutoSpectrum = Averaging.MaxHold(_currentAverageNumber, ResAutoSpectrum, Mag_Transform);
                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                                    }
                                    else
                                    {
                                        // Shares the held matrix with the weighted property when
                                        // no acoustic weighting is selected.
                                        ResWeightedAutoSpectrum = ResAutoSpectrum;
                                    }

                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            // Linear elapsed-time formula for each max-hold block of the packet.
                            OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                            // Moves to the next block number before the next iteration of the
                            // split loop.
                            _currentAverageNumber++;
                                    break;
                                }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called for online processing
        /// </summary>
        /// <param name="TimeData">The time data.</param>
        public void OnlineProcessing(double[,] TimeData)
        {
            // Builds a dense matrix from a 2-D array, indexed [sample, channel], and runs the
            // matrix overload. The collection state in _idx and TimeBlock is shared with calls
            // that pass a matrix.
            Matrix<double> TimeDataMatrix = Matrix<double>.Build.DenseOfArray(TimeData);
            // Both overloads of OnlineProcessing drive the same instance state, so the two can be
            // mixed between calls.
            OnlineProcessing(TimeDataMatrix);
        }

        /// <summary>
        /// Called for offline processing
        /// </summary>
        /// <param name="TimeData">The time data.</param>		
        public void OfflineProcessing(Matrix<double> TimeData)
        {
            //	Processing depends on the selected averaging type - Linear|Exponential|MaxHold.
            switch (_settings.AveragingType)
            {
                // Offline processing reads _settings.Averages blocks from one finished recording,
                // using the loop counter average, starting at 1, as the block number. It neither
                // reads nor changes _currentAverageNumber or _idx. The current ResAutoSpectrum is
                // passed to the averaging on the first iteration just as on later ones.
                case AveragingTypes.Linear:
                    {
                        //	Calculate linear over all needed averages.
                        int averageOffset;
                        // The block count comes from Averages. Each block's start row comes from
                        // Overlaping.Calculate_Offset with the block number, block size and
                        // overlap. TimeData must have enough rows for the last offset plus
                        // BlockSize, or the SubMatrix call fails.
                        for (int average = 1; average <= _settings.Averages; average++)
                        {
                            //	Calculate offset for a block inside TimeData.
                            averageOffset = Overlaping.Calculate_Offset(average, (int)_settings.BlockSize, _settings.Overlap);
                            // The block actually analysed. Extra columns in TimeData beyond
                            // _nbChannels are left out.
                            Matrix<double> Time_Data_Temp = TimeData.SubMatrix(averageOffset, (int)_settings.BlockSize, 0, _nbChannels);
                            // TimeBlock gets an identical second extraction, so after the loop it
                            // exposes the last block analysed. The windowing works only on
                            // Time_Data_Temp.
                            TimeBlock = TimeData.SubMatrix(averageOffset, (int)_settings.BlockSize, 0, _nbChannels);

                            //	Call calculations methods for Time_Analyser.
                            Matrix<double> TimeWindowed;
                            // Same window selection as online, with Uniform as the fallback for
                            // unlisted values.
                            switch (_settings.WeightingType)
                            {
                                case WeightingTypes.Uniform:
                                    TimeWindowed = Time_Windowing.Uniform(Time_Data_Temp);
                                    break;
                                case WeightingTypes.Hanning:
                                    TimeWindowed = Time_Windowing.Hanning(Time_Data_Temp);
                                    break;
                                case WeightingTypes.KaiserBessel:
                                    TimeWindowed = Time_Windowing.KaiserBessel(Time_Data_Temp);
                                    break;
                                case WeightingTypes.Flattop:
                                    TimeWindowed = Time_Windowing.Flattop(Time_Data_Temp);
                                    break;
                                default:
                                    TimeWindowed = Time_Windowing.Uniform(Time_Data_Temp);
                                    break;
                            }
                            // FFT of the windowed offline block, used only to form this block's
                            // auto spectrum.
                            Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                            Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                            // The loop counter is the block number for linear averaging here, so
                            // offline runs number their blocks from 1 regardless of earlier online
                            // calls.
                            ResAutoSpectrum = Averaging.Linear(average, ResAutoSpectrum, Mag_Transform);

                            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                            {
                                ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                            }
                            else
                            {
                                // Without acoustic weighting, both properties refer to the same
                                // averaged matrix.
                                ResWeightedAutoSpectrum = ResAutoSpectrum;
                            }
                            // Band count from the setting span, equal to the length of
                            // CPBFrequencyAxis.
                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        // Octave synthesis after every offline block, so the band
                                        // result is available and current at each progress event,
                                        // not only at the end.
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            //	Call ResultsUpdated event caller.
                            OnResultsUpdated(average, (1 + (average - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);
                        }

                        // Leaves the switch after all Averages blocks, so ResAutoSpectrum and the
                        // band spectra hold the result of the final block.
                        break;
                    }
                // Averages sets how many blocks are read, while ExpAverages is what the averaging
                // call receives. They are separate settings and need not be equal.
                case AveragingTypes.Exponential:
                    {
                        //	Calculate exponential over all needed averages.
                        int averageOffset;
                        // The same offset walk as the linear case, driven by the loop counter.
                        for (int average = 1; average <= _settings.Averages; average++)
                        {
                            //	Calculate offset for a block inside TimeData.
                            averageOffset = Overlaping.Calculate_Offset(average, (int)_settings.BlockSize, _settings.Overlap);
                            Matrix<double> Time_Data_Temp = TimeData.SubMatrix(averageOffset, (int)_settings.BlockSize, 0, _nbChannels);
                            TimeBlock = TimeData.SubMatrix(averageOffset, (int)_settings.BlockSize, 0, _nbChannels);

                            //	Call calculations methods for Time_Analyser.
                            Matrix<double> TimeWindowed;
                            switch (_settings.WeightingType)
                            {
                                case WeightingTypes.Uniform:
                                    TimeWindowed = Time_Windowing.Uniform(Time_Data_Temp);
                                    break;
                                case WeightingTypes.Hanning:
                                    TimeWindowed = Time_Windowing.Hanning(Time_Data_Temp);
                                    break;
                                case WeightingTypes.KaiserBessel:
                                    TimeWindowed = Time_Windowing.KaiserBessel(Time_Data_Temp);
                                    break;
                                case WeightingTypes.Flattop:
                                    TimeWindowed = Time_Windowing.Flattop(Time_Data_Temp);
                                    break;
                                default:
                                    TimeWindowed = Time_Windowing.Uniform(Time_Data_Temp);
                                    break;
                            }
                            Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                            Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                            // Each offline block updates the exponential average with ExpAverages,
                            // the previous result and the new auto spectrum.
                            ResAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResAutoSpectrum, Mag_Transform);

                            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                            {
                                ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                            }
                            else
                            {
                                // Here the unweighted case stores a copy, so the two narrowband
                                // properties are separate objects.
                                ResWeightedAutoSpectrum = ResAutoSpectrum.Clone();
                            }

                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            //	Call ResultsUpdated event caller.
                            OnResultsUpdated(average, (average * (1 - _settings.Overlap) * _settings.BlockLength), 0);
                        }

                        // The exponential result after the last block stays in the result
                        // properties until the next processing call replaces it.
                        break;
                    }
                // Max-hold over the recording, using the loop counter as the block number.
                case AveragingTypes.MaxHold:
                    {
                        //	Calculate max hold over all needed averages.
                        int averageOffset;
                        // Block starts come from the same offset calculation as the other
                        // averaging types.
                        for (int average = 1; average <= _settings.Averages; average++)
                        {
                            //	Calculate offset for a block inside TimeData.
                            averageOffset = Overlaping.Calculate_Offset(average, (int)_settings.BlockSize, _settings.Overlap);
                            Matrix<double> Time_Data_Temp = TimeData.SubMatrix(averageOffset, (int)_settings.BlockSize, 0, _nbChannels);
                            TimeBlock = TimeData.SubMatrix(averageOffset, (int)_settings.BlockSize, 0, _nbChannels);

                            //	Call calculations methods for Time_Analyser.
                            Matrix<double> TimeWindowed;
                            switch (_settings.WeightingType)
                            {
                                case WeightingTypes.Uniform:
                                    TimeWindowed = Time_Windowing.Uniform(Time_Data_Temp);
                                    break;
                                case WeightingTypes.Hanning:
                                    TimeWindowed = Time_Windowing.Hanning(Time_Data_Temp);
                                    break;
                                case WeightingTypes.KaiserBessel:
                                    TimeWindowed = Time_Windowing.KaiserBessel(Time_Data_Temp);
                                    break;
                                case WeightingTypes.Flattop:
                                    TimeWindowed = Time_Windowing.Flattop(Time_Data_Temp);
                                    break;
                                default:
                                    TimeWindowed = Time_Windowing.Uniform(Time_Data_Temp);
                                    break;
                            }
                            Matrix<Complex> FreqCombined = FFT_Transform.Calculate(TimeWindowed);
                            Matrix<double> Mag_Transform = AutoSpectrum.Calculate(FreqCombined);
                            // Merges the new auto spectrum into the held result with the offline
                            // block number.
                            ResAutoSpectrum = Averaging.MaxHold(average, ResAutoSpectrum, Mag_Transform);

                            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                            {
                                ResWeightedAutoSpectrum = SpectrumUtility.GetAcousticWeightedSpectrum(_settings.AcousticWeightingType, FrequencyAxis, ResAutoSpectrum);
                            }
                            else
                            {
                                // Reference assignment when no acoustic weighting is set.
                                ResWeightedAutoSpectrum = ResAutoSpectrum;
                            }

                            int arraySize = Math.Abs(_settings.LowerBandIndex - _settings.UpperBandIndex);
                            switch (_settings.Bandwidth)
                            {
                                case BandwidthTypes.One:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 1, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Third:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Sixth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 6, arraySize + 1);
                                        }
                                        break;
                                    }
                                case BandwidthTypes.Twelfth:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 12, arraySize + 1);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        ResCPBAutoSpectrum = CPBSynthesis.Calculate(ResAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                        {
                                            ResWeightedCPBAutoSpectrum = CPBSynthesis.Calculate(ResWeightedAutoSpectrum, _settings.FrequencyResolution, _settings.WeightingType, _settings.LowerBandIndex, 3, arraySize + 1);
                                        }
                                        break;
                                    }
                            }

                            //	Call ResultsUpdated event caller.
                            OnResultsUpdated(average, (1 + (average - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                        }

                        // After the loop, the held spectrum covers all Averages blocks read from
                        // TimeData.
                        break;
                    }
            }
        }

        /// <summary>
        /// Called for offline processing
        /// </summary>
        /// <param name="TimeData">The time data.</param>		
        public void OfflineProcessing(double[,] TimeData)
        {
            // Converts the [sample, channel] array to a dense matrix so the array overload runs
            // the same offline path.
            Matrix<double> TimeDataMatrix = Matrix<double>.Build.DenseOfArray(TimeData);
            // Raises the same per-block progress events as the matrix overload.
            OfflineProcessing(TimeDataMatrix);
        }

        #endregion
    }
}
