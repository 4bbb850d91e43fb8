/*
 * Turns a live stream or a stored record of measured samples into an averaged auto spectrum over
 * BlockSize/2 + 1 frequency bins. The constructor fixes the time and frequency axes from Settings
 * once. Both processing paths then run the same chain for each block: choose the window from
 * ResponseWeightingType, transform it, form the auto spectrum and fold it into
 * ResponseAutoSpectrum with the rule chosen by AveragingType. OnlineProcessing keeps state between
 * calls, namely the running average count and how far a partly gathered block has been filled.
 * OfflineProcessing slices a whole record itself and uses a local counter. After every processed
 * block, ResultsUpdated is raised with the average number and an elapsed time.
 */
using System;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Holds one channel's running result in ResponseAutoSpectrum. Each processing call reads the
    /// previous spectrum and replaces it with the new average, so results build up across calls on
    /// the same instance.
    /// </summary>
    internal class NISOFFTProcessing
    {
        #region -- Private members data --

        // FFT settings
        FFTSettings _settings;

        // Actual average number
        int _currentAverageNumber;

        // Identification counter
        int _idx;

        #endregion -- --------------------------------------

        #region -- Public Events --

        // Function expression
        public delegate void ResultsUpdatedEventHandler(object sender, ResultsUpdatedArgs e);

        // References
        public event ResultsUpdatedEventHandler ResultsUpdated;

        /// <summary>
        /// Raised once per processed block, synchronously on the thread that called the processing
        /// method, so a slow handler delays the next block.
        /// </summary>
        protected void OnResultsUpdated(int currentAverageNumber, double currentTimeElapsed, double currentTimeStart)
        {
            // Builds the event arguments only when at least one handler is subscribed.
            if (ResultsUpdated != null)
            {
                // The third argument, a start time, is passed as 0 by every caller in this class.
                ResultsUpdated(this, new ResultsUpdatedArgs(currentAverageNumber, currentTimeElapsed, currentTimeStart));
            }
        }

        #endregion -- ----------------------

        #region -- Public members ------------------------------

        // Settings
        public FFTSettings Settings
        {
            // Returns the settings held since construction. The axes and the result length were
            // derived from them once and are not rebuilt when processing runs.
            get { return _settings; }
        }

        // Actual average number
        public int CurrentAverageNumber
        {
            // Starts at 1 and is advanced only by OnlineProcessing, after the event for that block
            // has been raised. The offline path keeps its own counter and leaves this value alone.
            get { return _currentAverageNumber; }
            // The setter body is empty, so the count changes only through the backing field.
            private set { }
        }

        // Output parameters
        public Vector<double> TimeAxis { get; set; }            // [s]

        /// <summary>
        /// Filled once in the constructor with BlockSize/2 + 1 bins, the same length that
        /// ResponseAutoSpectrum is given.
        /// </summary>
        public Vector<double> FrequencyAxis { get; set; }       // [Hz]

        /// <summary>
        /// Holds the latest block before windowing. In the accumulating online path it is also the
        /// buffer that incoming chunks are written into.
        /// </summary>
        public Vector<double> TimeBlock { get; set; }           // [Pa] or [m/s˛]

        // Response channel
        public Vector<double> ResponseAutoSpectrum { get; set; }        // [Pa˛/Hz] or [m˛/s˛/Hz]
        #endregion -- ----------------------

        #region -- Settings -----------------------------------

        // Constructor
        public NISOFFTProcessing(FFTSettings Settings)
        {
            // Settings
            _settings = Settings;

            // Actual average number
            _currentAverageNumber = 1;

            // Initialise Time Axis
            TimeAxis = Vector<double>.Build.Dense(_settings.BlockSize);
            // Also serves as the fill buffer when OnlineProcessing receives chunks smaller than a
            // block, so it has to exist before the first call.
            TimeBlock = Vector<double>.Build.Dense(_settings.BlockSize);

            // Index initialisation
            _idx = 0;

            // Sample n lies at n/fs seconds. With BlockSize 2048 and SamplingFrequency 51200, the
            // last point is 2047/51200, about 39.98 ms, one sample short of the 40 ms block.
            for (var n = 0; n < _settings.BlockSize; n++)
                TimeAxis[n] = (double)n / _settings.SamplingFrequency;

            // Initialise Frequency Axis
            FrequencyAxis = Vector<double>.Build.Dense((_settings.BlockSize / 2) + 1);

            // Bin k lies at k·fs/N. With fs 51200 and N 2048 the spacing is 25 Hz, and the 1025
            // bins run from 0 to 25600 Hz. The cast to double makes the division floating point,
            // so fractional frequencies are kept.
            for (int k = 0; k < _settings.BlockSize / 2 + 1; k++)
                FrequencyAxis[k] = (double)_settings.SamplingFrequency * k / _settings.BlockSize;

            // Allocating results variables
            ResponseAutoSpectrum = Vector<double>.Build.Dense(_settings.BlockSize / 2 + 1);
        }

        #endregion -- --------------------

        #region -- Online processing -----------------------------------------------

        // To be used inside of a loop
        // This function will be call every timeDt, which is the time that needs 
        // to be acquired according to the size and sampling frequency
        // Example: BlockSize = 2048; SamplingFrequency = 51200;
        // timeDT = 2048/51200 = 40 ms
        // So, approximetely this function should be called each 40 ms,
        // should be used with timer or thread.
        public void OnlineProcessing(Vector<double> TimeData)
        {
            // Algorithm only works if the process is full filled
            if (TimeData.Count == _settings.BlockSize)
            {
                // Clone to make sure the input array is not overriden
                TimeBlock = TimeData.Clone();

                // Only a chunk of exactly BlockSize samples reaches this switch, and it is
                // processed at once as one block. The event fires before the counter is increased,
                // so a handler reading CurrentAverageNumber sees the same number as in its
                // arguments.
                switch (_settings.AveragingType)
                {
                    // Each averaging case runs the same window, FFT and auto spectrum steps. The
                    // cases differ only in the averaging call.
                    case AveragingTypes.Linear:

                        // Apply window function
                        Vector<double> xWin;

                        // The xWin declared above is also used by the later case sections, because
                        // all sections of one switch share a scope. Each window switch ends in a
                        // default, so xWin is always assigned before the FFT.
                        switch (_settings.ResponseWeightingType)
                        {
                            case WeightingTypes.Uniform:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;

                            case WeightingTypes.Hanning:

                                xWin = Time_Windowing.Hanning(TimeBlock);

                                break;

                            case WeightingTypes.KaiserBessel:

                                xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                break;

                            case WeightingTypes.Flattop:

                                xWin = Time_Windowing.Flattop(TimeBlock);

                                break;

                            // Any weighting value not listed falls back to the Uniform window.
                            default:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;
                        }

                        // Fast Fourier Transform
                        var xFFT = FFT_Transform.Calculate(xWin);

                        // Auto Spectrum
                        var xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                        // Averaging form
                        ResponseAutoSpectrum = Averaging.Linear(_currentAverageNumber, ResponseAutoSpectrum, xAutoSpectrum);

                        // Elapsed time is (1 + (n − 1)(1 − Overlap))·BlockLength: the first block
                        // counts in full and each later one adds only its non-overlapped share.
                        // With BlockLength 0.04 s and Overlap 0.5, n = 3 gives (1 + 2·0.5)·0.04 =
                        // 0.08 s.
                        OnResultsUpdated(_currentAverageNumber,
                        (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                        // Increase Counter
                        _currentAverageNumber++;

                        break;

                    // Exponential averaging is given ExpAverages rather than the running count, so
                    // how a new block is weighted does not depend on how many blocks came before.
                    case AveragingTypes.Exponential:

                        // Apply window function
                        switch (_settings.ResponseWeightingType)
                        {
                            case WeightingTypes.Uniform:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;

                            case WeightingTypes.Hanning:

                                xWin = Time_Windowing.Hanning(TimeBlock);

                                break;

                            case WeightingTypes.KaiserBessel:

                                xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                break;

                            case WeightingTypes.Flattop:

                                xWin = Time_Windowing.Flattop(TimeBlock);

                                break;

                            default:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;
                        }

                        // Fast Fourier Transform
                        xFFT = FFT_Transform.Calculate(xWin);

                        // Auto Spectrum
                        xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                        // Averaging form
                        ResponseAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseAutoSpectrum, xAutoSpectrum);

                        // Elapsed time uses the same formula as the linear and max-hold cases.
                        OnResultsUpdated(_currentAverageNumber,
                        (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                        // Increase Counter
                        _currentAverageNumber++;

                        break;

                    // Max hold is given the running count, as the linear case is, and its elapsed
                    // time uses the linear formula.
                    case AveragingTypes.MaxHold:

                        // Apply window function
                        switch (_settings.ResponseWeightingType)
                        {
                            case WeightingTypes.Uniform:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;

                            case WeightingTypes.Hanning:

                                xWin = Time_Windowing.Hanning(TimeBlock);

                                break;

                            case WeightingTypes.KaiserBessel:

                                xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                break;

                            case WeightingTypes.Flattop:

                                xWin = Time_Windowing.Flattop(TimeBlock);

                                break;

                            default:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;
                        }

                        // Fast Fourier Transform
                        xFFT = FFT_Transform.Calculate(xWin);

                        // Auto Spectrum
                        xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                        // Averaging form
                        ResponseAutoSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseAutoSpectrum, xAutoSpectrum);

                        OnResultsUpdated(_currentAverageNumber,
                        (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                        // Increase Counter
                        _currentAverageNumber++;

                        break;
                }
            }

            // When the block size is not enough it is necessary to accumulate it
            // there are two cases, when it is greater than one (unlikely behaviour)
            // of when it is less than one
            else
            {
                // Integer division gives the number of whole chunks that fit in one block.
                // BlockSize 2048 with 512-sample chunks gives 4. A chunk longer than the block
                // gives 0 and goes to the else branch below. An empty chunk makes this division
                // throw DivideByZeroException.
                int interval = _settings.BlockSize / TimeData.Count;

                // accumulate when at least one chunk fits in a block
                if (interval >= 1)
                {
                    // Writes the chunk at offset _idx, the number of samples already in the block.
                    // With 512-sample chunks, four calls fill 0–511, 512–1023, 1024–1535 and
                    // 1536–2047 in that order, so the offsets line up only when chunks arrive in
                    // time order.
                    int count = Math.Min(TimeData.Count, _settings.BlockSize - _idx);
                    TimeBlock.SetSubVector(_idx, count, TimeData);
                    // _idx persists between calls and is the only record of how far the current
                    // block has been filled.
                    _idx += count;

                    // The block is processed only on the call that writes its last sample. Earlier
                    // calls return without averaging or raising the event.
                    if (_idx == _settings.BlockSize)
                    {
                        // Reset before processing; samples beyond the block are carried into the
                        // next block afterwards.
                        _idx = 0;

                        // From here the steps match the full-block path, working on the assembled
                        // TimeBlock.
                        switch (_settings.AveragingType)
                        {
                            case AveragingTypes.Linear:

                                // Apply window function
                                Vector<double> xWin;

                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;

                                    case WeightingTypes.Hanning:

                                        xWin = Time_Windowing.Hanning(TimeBlock);

                                        break;

                                    case WeightingTypes.KaiserBessel:

                                        xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                        break;

                                    case WeightingTypes.Flattop:

                                        xWin = Time_Windowing.Flattop(TimeBlock);

                                        break;

                                    default:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;
                                }

                                // Fast Fourier Transform
                                var xFFT = FFT_Transform.Calculate(xWin);

                                // Auto Spectrum
                                var xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                                // Averaging form
                                ResponseAutoSpectrum = Averaging.Linear(_currentAverageNumber, ResponseAutoSpectrum, xAutoSpectrum);

                                // Same elapsed-time rule as the full-block path. The count and the
                                // time refer to whole blocks, not to the chunks that built them.
                                OnResultsUpdated(_currentAverageNumber,
                                (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                                // Increase Counter
                                _currentAverageNumber++;

                                break;

                            case AveragingTypes.Exponential:

                                // Apply window function
                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;

                                    case WeightingTypes.Hanning:

                                        xWin = Time_Windowing.Hanning(TimeBlock);

                                        break;

                                    case WeightingTypes.KaiserBessel:

                                        xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                        break;

                                    case WeightingTypes.Flattop:

                                        xWin = Time_Windowing.Flattop(TimeBlock);

                                        break;

                                    default:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;
                                }

                                // Fast Fourier Transform
                                xFFT = FFT_Transform.Calculate(xWin);

                                // Auto Spectrum
                                xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                                // Averaging form
                                ResponseAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseAutoSpectrum, xAutoSpectrum);

                                // Same elapsed-time formula as the full-block path.
                                OnResultsUpdated(_currentAverageNumber,
                                (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                                // Increase Counter
                                _currentAverageNumber++;

                                break;

                            case AveragingTypes.MaxHold:

                                // Apply window function
                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;

                                    case WeightingTypes.Hanning:

                                        xWin = Time_Windowing.Hanning(TimeBlock);

                                        break;

                                    case WeightingTypes.KaiserBessel:

                                        xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                        break;

                                    case WeightingTypes.Flattop:

                                        xWin = Time_Windowing.Flattop(TimeBlock);

                                        break;

                                    default:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;
                                }

                                // Fast Fourier Transform
                                xFFT = FFT_Transform.Calculate(xWin);

                                // Auto Spectrum
                                xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                                // Averaging form
                                ResponseAutoSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseAutoSpectrum, xAutoSpectrum);

                                // Max-hold progress is reported with the linear time formula.
                                OnResultsUpdated(_currentAverageNumber,
                                (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                                // Increase Counter
                                _currentAverageNumber++;

                                break;
                        }

                        // Samples beyond the end of the block start the next one.
                        _idx = TimeData.Count - count;
                        if (_idx > 0)
                            TimeBlock.SetSubVector(0, _idx, TimeData.SubVector(count, _idx));
                    }
                }
                else
                {
                    // Reached with a chunk longer than BlockSize (interval 0). Integer division
                    // gives the number of whole blocks: 5000 samples with BlockSize 2048 give 2.
                    int iterations = TimeData.Count / _settings.BlockSize;

                    // Blocks are taken back to back without overlap. With 5000 samples they start
                    // at 0 and 2048, and the last 904 samples are not used or carried into the
                    // next call.
                    for (int i = 0; i < iterations; i++)
                    {
                        // Each slice replaces TimeBlock, so after the loop it holds the last whole
                        // block of the chunk.
                        TimeBlock = TimeData.SubVector(i * _settings.BlockSize, _settings.BlockSize);

                        // Every whole block raises its own event and advances the count, so one
                        // call can report several averages.
                        switch (_settings.AveragingType)
                        {
                            case AveragingTypes.Linear:

                                // Apply window function
                                Vector<double> xWin;

                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;

                                    case WeightingTypes.Hanning:

                                        xWin = Time_Windowing.Hanning(TimeBlock);

                                        break;

                                    case WeightingTypes.KaiserBessel:

                                        xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                        break;

                                    case WeightingTypes.Flattop:

                                        xWin = Time_Windowing.Flattop(TimeBlock);

                                        break;

                                    default:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;
                                }

                                // Fast Fourier Transform
                                var xFFT = FFT_Transform.Calculate(xWin);

                                // Auto Spectrum
                                var xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                                // Averaging form
                                ResponseAutoSpectrum = Averaging.Linear(_currentAverageNumber, ResponseAutoSpectrum, xAutoSpectrum);

                                // The linear time formula is driven by the shared running count.
                                OnResultsUpdated(_currentAverageNumber,
                                (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                                // Increase Counter
                                _currentAverageNumber++;

                                break;

                            case AveragingTypes.Exponential:

                                // Apply window function
                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;

                                    case WeightingTypes.Hanning:

                                        xWin = Time_Windowing.Hanning(TimeBlock);

                                        break;

                                    case WeightingTypes.KaiserBessel:

                                        xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                        break;

                                    case WeightingTypes.Flattop:

                                        xWin = Time_Windowing.Flattop(TimeBlock);

                                        break;

                                    default:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;
                                }

                                // Fast Fourier Transform
                                xFFT = FFT_Transform.Calculate(xWin);

                                // Auto Spectrum
                                xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                                // Averaging form
                                ResponseAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseAutoSpectrum, xAutoSpectrum);

                                // The elapsed-time formula is driven by the shared running
                                // count.
                                OnResultsUpdated(_currentAverageNumber,
                                (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                                // Increase Counter
                                _currentAverageNumber++;

                                break;

                            case AveragingTypes.MaxHold:

                                // Apply window function
                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;

                                    case WeightingTypes.Hanning:

                                        xWin = Time_Windowing.Hanning(TimeBlock);

                                        break;

                                    case WeightingTypes.KaiserBessel:

                                        xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                        break;

                                    case WeightingTypes.Flattop:

                                        xWin = Time_Windowing.Flattop(TimeBlock);

                                        break;

                                    default:

                                        xWin = Time_Windowing.Uniform(TimeBlock);

                                        break;
                                }

                                // Fast Fourier Transform
                                xFFT = FFT_Transform.Calculate(xWin);

                                // Auto Spectrum
                                xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                                // Averaging form
                                ResponseAutoSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseAutoSpectrum, xAutoSpectrum);

                                // Max hold also reports with the linear time formula here.
                                OnResultsUpdated(_currentAverageNumber,
                                (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);

                                // Increase Counter
                                _currentAverageNumber++;

                                break;
                        }
                    }
                }
            }
        }

        // To be used inside a loop
        public void OnlineProcessing(double[] TimeData)
        {
            // Vectors
            Vector<double> V_TimeData = Vector<double>.Build.DenseOfArray(TimeData);

            // The array overload only builds a dense vector; the vector overload does all
            // counting, buffering and averaging.
            OnlineProcessing(V_TimeData);
        }

        #endregion -- ---------------------------------------------

        #region -- Offline processing -----------------------------

        /// <summary>
        /// Processes a whole recorded signal in one call, taking Settings.Averages blocks at
        /// offsets from Overlaping.Calculate_Offset. SubVector throws if a block would run past the
        /// end of TimeData, so the record has to cover the last block's offset plus BlockSize.
        /// </summary>
        public void OfflineProcessing(Vector<double> TimeData)
        {
            // An AveragingType with no case here leaves ResponseAutoSpectrum untouched and raises
            // no event.
            switch (_settings.AveragingType)
            {
                case AveragingTypes.Linear:

                    // The counter is local and starts at 1 on every call. _currentAverageNumber is
                    // neither read nor advanced, so CurrentAverageNumber stays where the online
                    // path left it.
                    for (int currentAverage = 1; currentAverage <= _settings.Averages; currentAverage++)
                    {
                        // Overlap offset
                        var offset = Overlaping.Calculate_Offset(currentAverage, _settings.BlockSize, _settings.Overlap);

                        // Signal in each block
                        TimeBlock = TimeData.SubVector(offset, _settings.BlockSize);

                        // Apply window function
                        Vector<double> xWin;

                        switch (_settings.ResponseWeightingType)
                        {
                            case WeightingTypes.Uniform:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;

                            case WeightingTypes.Hanning:

                                xWin = Time_Windowing.Hanning(TimeBlock);

                                break;

                            case WeightingTypes.KaiserBessel:

                                xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                break;

                            case WeightingTypes.Flattop:

                                xWin = Time_Windowing.Flattop(TimeBlock);

                                break;

                            default:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;
                        }

                        // Fast Fourier Transform
                        var xFFT = FFT_Transform.Calculate(xWin);

                        // Auto Spectrum
                        var xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                        // Averaging form
                        ResponseAutoSpectrum = Averaging.Linear(currentAverage, ResponseAutoSpectrum, xAutoSpectrum);

                        // Same elapsed-time formula as online, driven by the loop counter. With
                        // Averages 10, Overlap 0.5 and BlockLength 0.04 s, the last event reports
                        // (1 + 9·0.5)·0.04 = 0.22 s.
                        OnResultsUpdated(currentAverage,
                        (1 + (currentAverage - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);
                    }

                    break;

                // The offsets and slicing match the linear case; only the averaging call
                // differs.
                case AveragingTypes.Exponential:

                    for (int currentAverage = 1; currentAverage <= _settings.Averages; currentAverage++)
                    {
                        // Overlap offset
                        var offset = Overlaping.Calculate_Offset(currentAverage, _settings.BlockSize, _settings.Overlap);

                        // Signal in each block
                        TimeBlock = TimeData.SubVector(offset, _settings.BlockSize);

                        // Apply window function
                        Vector<double> xWin;

                        switch (_settings.ResponseWeightingType)
                        {
                            case WeightingTypes.Uniform:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;

                            case WeightingTypes.Hanning:

                                xWin = Time_Windowing.Hanning(TimeBlock);

                                break;

                            case WeightingTypes.KaiserBessel:

                                xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                break;

                            case WeightingTypes.Flattop:

                                xWin = Time_Windowing.Flattop(TimeBlock);

                                break;

                            default:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;
                        }

                        // Fast Fourier Transform
                        var xFFT = FFT_Transform.Calculate(xWin);

                        // Auto Spectrum
                        var xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                        // Averaging form
                        ResponseAutoSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseAutoSpectrum, xAutoSpectrum);

                        // With Averages 10, Overlap 0.5 and BlockLength 0.04 s, the last event
                        // reports (1 + 9·0.5)·0.04 = 0.22 s, as in the linear case.
                        OnResultsUpdated(currentAverage,
                        (1 + (currentAverage - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);
                    }

                    break;

                case AveragingTypes.MaxHold:

                    // Max hold passes the loop counter to Averaging.MaxHold, as the linear case
                    // does with Averaging.Linear.
                    for (int currentAverage = 1; currentAverage <= _settings.Averages; currentAverage++)
                    {
                        // Overlap offset
                        var offset = Overlaping.Calculate_Offset(currentAverage, _settings.BlockSize, _settings.Overlap);

                        // Signal in each block
                        TimeBlock = TimeData.SubVector(offset, _settings.BlockSize);

                        // Apply window function
                        Vector<double> xWin;

                        switch (_settings.ResponseWeightingType)
                        {
                            case WeightingTypes.Uniform:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;

                            case WeightingTypes.Hanning:

                                xWin = Time_Windowing.Hanning(TimeBlock);

                                break;

                            case WeightingTypes.KaiserBessel:

                                xWin = Time_Windowing.KaiserBessel(TimeBlock);

                                break;

                            case WeightingTypes.Flattop:

                                xWin = Time_Windowing.Flattop(TimeBlock);

                                break;

                            default:

                                xWin = Time_Windowing.Uniform(TimeBlock);

                                break;
                        }

                        // Fast Fourier Transform
                        var xFFT = FFT_Transform.Calculate(xWin);

                        // Auto Spectrum
                        var xAutoSpectrum = AutoSpectrum.Calculate(xFFT);

                        // Averaging form
                        ResponseAutoSpectrum = Averaging.MaxHold(currentAverage, ResponseAutoSpectrum, xAutoSpectrum);

                        // Max-hold progress uses the linear time formula, so its last event
                        // matches the linear case.
                        OnResultsUpdated(currentAverage,
                        (1 + (currentAverage - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0);
                    }

                    break;
            }
        }

        /// <summary>
        /// The array overload builds a dense vector and runs the vector version, so the same length
        /// requirement on the record applies.
        /// </summary>
        public void OfflineProcessing(double[] TimeData)
        {
            // Vectors
            Vector<double> V_TimeData = Vector<double>.Build.DenseOfArray(TimeData);

            OfflineProcessing(V_TimeData);
        }

        #endregion -- ----------------------------------------
    }
}
