/*
 * Turns blocks of multichannel time samples into fractional-octave band spectra, with one row per
 * band and one column per channel. The constructor builds one filter bank per channel from the
 * settings, and takes the band centre frequencies and settling times from the first bank. Each
 * Processing call filters every column through its own channel's bank. It reduces each band's
 * output to the block's mean square value, then folds that value into ResponseCPBSpectrum with
 * linear or exponential averaging. State carried between calls is the filter banks, the sample
 * count and the average number; Free releases the banks.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using MathNet.Numerics.LinearAlgebra;


namespace SignalProcessing.Library
{

    // CPB PROCESSING CLASS

    class CPBProcessing
    {
        // CLASS PROTECTED FIELDS //
        private CPBSettings _settings;
        /// <summary>
        /// Fixed at construction; sets how many filter banks and spectrum columns exist.
        /// </summary>
        private int _nbChannels;
        /// <summary>
        /// Starts at 1 and goes up by one after each block that counted as an average; it is the
        /// count given to the linear spectrum average.
        /// </summary>
        private int _currentAverageNumber;
        private CPBFilterBank[] _cpbFilterBank;
        /// <summary>
        /// Taken from channel 0's bank only, and Processing compares elapsed time against element 0
        /// alone.
        /// </summary>
        private double[] _filtersSettlingTime;
        /// <summary>
        /// Samples per channel seen since construction, advanced once per block; divided by the
        /// sampling frequency it gives elapsed seconds.
        /// </summary>
        private int _processedSamples;

        // CLASS DYNAMIC TEMPORARY FIELD //
        private bool _Increment;

        // CLASS PROPERTIES //

        public CPBSettings Settings
        { get { return _settings; } }

        public int NbChannels
        { get { return _nbChannels; } }

        public int CurrentAverageNumber
        { get { return _currentAverageNumber; } }

        public double[] FiltersSettlingTime
        { get { return _filtersSettlingTime; } }

        /// <summary>
        /// One nominal centre frequency per band, in the same order as the rows of
        /// ResponseCPBSpectrum.
        /// </summary>
        public Vector<Double> FrequencyAxis
        { get; set; }

        /// <summary>
        /// Zero until the first averaged block; entry [band, channel] holds the averaged mean
        /// square filter output.
        /// </summary>
        public Matrix<Double> ResponseCPBSpectrum
        { get; set; }

        // EVENT //

        public delegate void ResultsUpdatedEventHandler(object sender, ResultsUpdatedArgs e);
        public event ResultsUpdatedEventHandler ResultsUpdated;

        protected void OnResultsUpdated(int currentAverageNumber, double currentTimeElapsed, double currentTimeStart)
        {
            // Raised once per block that counted as an average, with start time always 0.0.
            ResultsUpdated?.Invoke(this, new ResultsUpdatedArgs(currentAverageNumber, currentTimeElapsed, currentTimeStart));
        }

        public delegate void WaitingSettlingEventHandler(object sender, WaitingSettlingArgs e);
        /// <summary>
        /// Raised instead of ResultsUpdated while blocks are still discarded for settling.
        /// </summary>
        public event WaitingSettlingEventHandler WaitingSettling;

        protected void OnWaitingSettling(double currentTimeElapsed, string currentMessage)
        {
            WaitingSettling?.Invoke(this, new WaitingSettlingArgs(currentTimeElapsed, currentMessage));
        }

        // CLASS CONSTRUCTOR //

        public CPBProcessing(CPBSettings Settings, int NbChannels)
        {
            // Rejects zero or negative counts, since element 0 of the banks is read right after.
            if (NbChannels < 1) { throw new System.ArgumentException("At least one channel must be defined.", "NbChannels"); }

            _settings = Settings;
            _nbChannels = NbChannels;

            // CPB PROCESSING VARIABLES' INITIALIZATION //
            _currentAverageNumber = 1;
            // When settling data is skipped, blocks do not count until the settling time has
            // passed, and Processing sets _Increment to true at that point. Nothing shown ever
            // sets it back to false, so after that every block counts.
            if (_settings.SkipFiltersSettlingData == true)
            {
                _Increment = false;
            }
            else
            {
                _Increment = true;
            }

            // CPB FILTERBANKS' AND CPB FILTERS'INITIALIZATION //
            _cpbFilterBank = new CPBFilterBank[NbChannels];

            for (int ChannelIndex = 0; ChannelIndex < NbChannels; ChannelIndex++)
            {
                // Every channel gets its own bank with identical band settings, so filter state
                // carries over between blocks per channel. The 6 and true arguments are passed
                // through unchanged.
                this._cpbFilterBank[ChannelIndex] = new CPBFilterBank(_settings.BandwidthType, 6, _settings.LowFrequency, _settings.HighFrequency, _settings.SamplingFrequency, true);
                this._cpbFilterBank[ChannelIndex].SkipFiltersSettlingData = _settings.SkipFiltersSettlingData;
                // Init runs after SkipFiltersSettlingData is assigned, so the bank is initialised
                // with that flag already set.
                this._cpbFilterBank[ChannelIndex].Init();
            }

            // SETTLING TIME //
            _filtersSettlingTime = _cpbFilterBank[0].FiltersSettlingTime();
            // All banks are built alike, so channel 0's band count and frequencies stand for every
            // channel.
            FrequencyAxis = Vector<Double>.Build.Dense(_cpbFilterBank[0].NbFilters);

            // SPECTRA //
            for (int FilterIndex = 0; FilterIndex < _cpbFilterBank[0].NbFilters; FilterIndex++)
            {
                FrequencyAxis[FilterIndex] = _cpbFilterBank[0].NominalCenterFrequency(FilterIndex);
            }
            ResponseCPBSpectrum = Matrix<Double>.Build.Dense(_cpbFilterBank[0].NbFilters, NbChannels);

            // CPB PROCESSING VARIABLES' INITIALIZATION //
            _processedSamples = 0;
        }

        // CLASS METHODS //

        public void Processing(Matrix<double> TimeData)
        {
            // The column count of the block drives the loops, and column i always feeds bank i.
            int NbChannels = TimeData.ColumnCount;
            // Splits the channel range into chunks for the parallel exponential branch; the linear
            // branch does not use it.
            var rangePartitioner = Partitioner.Create(0, NbChannels);

            switch (_settings.AveragingType)
            {
                case AveragingTypes.Linear:

                    for (int ChannelIndex = 0; ChannelIndex < NbChannels; ChannelIndex++)
                    {
                        _cpbFilterBank[ChannelIndex].Input = TimeData.Column(ChannelIndex).ToArray();
                        _cpbFilterBank[ChannelIndex].Compute();
                        // Counted only on channel 0, so the count grows by the block length, not
                        // by channels times length. Example: two 1024-row blocks give 2048
                        // samples, which is 0.0427 s at 48000 Hz.
                        if (ChannelIndex == 0) { _processedSamples = _processedSamples + TimeData.RowCount; }

                        // Checking whether the filters' settling period has elapsed or not //
                        double[] SquaredFilterOutput = new double[_cpbFilterBank[ChannelIndex].NbFilters];

                        for (int FilterIndex = 0; FilterIndex < _cpbFilterBank[ChannelIndex].NbFilters; FilterIndex++)
                        {
                            double[] FilterOutput = _cpbFilterBank[ChannelIndex].Filters[FilterIndex].Output;

                            if (_cpbFilterBank[ChannelIndex].SkipFiltersSettlingData == true)
                            {
                                // Elapsed time already includes the current block, so the block
                                // whose end crosses the settling time is averaged in whole.
                                if ((double)_processedSamples / _settings.SamplingFrequency >= _filtersSettlingTime[0])
                                {
                                    _Increment = true;
                                    for (int SampleIndex = 0; SampleIndex < FilterOutput.Length; SampleIndex++)
                                    {
                                        // The squared samples are passed with counts 1 to N, so
                                        // each band's block collapses to one linear mean square
                                        // value.
                                        SquaredFilterOutput[FilterIndex] = Averaging.Linear(SampleIndex + 1, SquaredFilterOutput[FilterIndex], Math.Pow(FilterOutput[SampleIndex], 2.0));
                                    }

                                    // The block value then joins the spectrum, with
                                    // _currentAverageNumber as the count of blocks averaged so
                                    // far.
                                    ResponseCPBSpectrum[FilterIndex, ChannelIndex] = Averaging.Linear(_currentAverageNumber, ResponseCPBSpectrum[FilterIndex, ChannelIndex], SquaredFilterOutput[FilterIndex]);
                                }
                            }
                            else
                            {
                                // Without skipping, every block enters the average from the first
                                // one on.
                                for (int SampleIndex = 0; SampleIndex < FilterOutput.Length; SampleIndex++)
                                {
                                    SquaredFilterOutput[FilterIndex] = Averaging.Linear(SampleIndex + 1, SquaredFilterOutput[FilterIndex], Math.Pow(FilterOutput[SampleIndex], 2.0));
                                }

                                ResponseCPBSpectrum[FilterIndex, ChannelIndex] = Averaging.Linear(_currentAverageNumber, ResponseCPBSpectrum[FilterIndex, ChannelIndex], SquaredFilterOutput[FilterIndex]);
                            }
                        }
                    }

                    // Increment
                    if (_Increment == true)
                    {
                        // The reported time counts only averaged blocks: average number times
                        // block length over sampling frequency. Example: the third average of
                        // 1024-row blocks at 48 kHz gives 0.064 s. The number is incremented after
                        // the event, so handlers see this block's number.
                        OnResultsUpdated(_currentAverageNumber, ((double)_currentAverageNumber * TimeData.RowCount) / _settings.SamplingFrequency, 0.0);
                        _currentAverageNumber = _currentAverageNumber + 1;
                    }
                    else
                    {
                        // This time includes the discarded settling blocks.
                        OnWaitingSettling((double)_processedSamples / _settings.SamplingFrequency, "Waiting for filter settling");
                    }

                    break;

                case AveragingTypes.Exponential:

                    // Each channel uses its own bank, its own SquaredFilterOutput array and its
                    // own spectrum column.
                    int processedSamplesAtBlockEnd = _processedSamples + TimeData.RowCount;
                    Parallel.ForEach(rangePartitioner, (range, loopState) => // use of the parallel ForEach to increase computational efficiency
                    {
                        for (int ChannelIndex = range.Item1; ChannelIndex < range.Item2; ChannelIndex++)
                        {
                            _cpbFilterBank[ChannelIndex].Input = TimeData.Column(ChannelIndex).ToArray();
                            _cpbFilterBank[ChannelIndex].Compute();
                            if (ChannelIndex == 0) { _processedSamples = _processedSamples + TimeData.RowCount; }

                            // Checking whether the filters' settling period has elapsed or not //
                            double[] SquaredFilterOutput = new double[_cpbFilterBank[ChannelIndex].NbFilters];

                            for (int FilterIndex = 0; FilterIndex < _cpbFilterBank[ChannelIndex].NbFilters; FilterIndex++)
                            {
                                double[] FilterOutput = _cpbFilterBank[ChannelIndex].Filters[FilterIndex].Output;

                                if (_cpbFilterBank[ChannelIndex].SkipFiltersSettlingData == true)
                                {
                                    if ((double)processedSamplesAtBlockEnd / _settings.SamplingFrequency >= _filtersSettlingTime[0])
                                    {
                                        _Increment = true;
                                        for (int SampleIndex = 0; SampleIndex < FilterOutput.Length; SampleIndex++)
                                        {
                                            SquaredFilterOutput[FilterIndex] = Averaging.Linear(SampleIndex + 1, SquaredFilterOutput[FilterIndex], Math.Pow(FilterOutput[SampleIndex], 2.0));
                                        }

                                        // Takes the block's mean square, a time step of one block
                                        // duration and the configured AveragingTime, and is applied
                                        // once per block.
                                        ResponseCPBSpectrum[FilterIndex, ChannelIndex] = Averaging.Exponential(((double)TimeData.RowCount / _settings.SamplingFrequency), _settings.AveragingTime, ResponseCPBSpectrum[FilterIndex, ChannelIndex], SquaredFilterOutput[FilterIndex]);
                                    }
                                }
                                else
                                {
                                    for (int SampleIndex = 0; SampleIndex < FilterOutput.Length; SampleIndex++)
                                    {
                                        SquaredFilterOutput[FilterIndex] = Averaging.Linear(SampleIndex + 1, SquaredFilterOutput[FilterIndex], Math.Pow(FilterOutput[SampleIndex], 2.0));
                                    }

                                    ResponseCPBSpectrum[FilterIndex, ChannelIndex] = Averaging.Exponential(((double)TimeData.RowCount / _settings.SamplingFrequency), _settings.AveragingTime, ResponseCPBSpectrum[FilterIndex, ChannelIndex], SquaredFilterOutput[FilterIndex]);
                                }
                            }
                        }
                    });

                    // Increment
                    if (_Increment == true)
                    {
                        // Done after the parallel loop ends, so the event fires once per block
                        // with every channel updated.
                        OnResultsUpdated(_currentAverageNumber, ((double)_currentAverageNumber * TimeData.RowCount) / _settings.SamplingFrequency, 0.0);
                        _currentAverageNumber = _currentAverageNumber + 1;
                    }
                    else
                    {
                        OnWaitingSettling((double)_processedSamples / _settings.SamplingFrequency, "Waiting for filter settling");
                    }

                    break;
            }
        }

        /// <summary>
        /// Convenience overload: rows are samples and columns are channels. It is wrapped in a
        /// dense matrix and processed the same way.
        /// </summary>
        public void Processing(double[,] TimeData)
        {
            Matrix<Double> Temporary = Matrix<Double>.Build.DenseOfArray(TimeData);
            this.Processing(Temporary);
        }

        public void Free()
        {
            // Loops over the channel count fixed at construction and calls Free on each bank.
            for (int ChannelIndex = 0; ChannelIndex < this.NbChannels; ChannelIndex++)
            {
                this._cpbFilterBank[ChannelIndex].Free();
            }
        }

    }

}
