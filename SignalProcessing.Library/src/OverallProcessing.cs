/*
 * Turns blocks of multichannel samples into one RMS value per channel, with one column per channel
 * and one row per sample, and can do the same for a weighted copy of the samples. The online and
 * offline paths follow the same steps. Each derives the sample step from the settings and weights
 * the block if asked. It then splits the channels across threads with a range partitioner, folds
 * each channel's squared samples through Averaging.Exponential or Averaging.Linear, and takes the
 * square root. ResOverall and ResWeightedOverall carry over from call to call, and the online path
 * also keeps running time, a sample count and a row buffer between blocks. Each completed pass
 * ends by raising ResultsUpdated.
 */
using MathNet.Numerics.LinearAlgebra;

using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace SignalProcessing.Library
{

    /// <summary>
    /// A C# class that handles the overall calculations.
    /// </summary>

    internal class OverallProcessing
    {
        /// <summary>
        /// Every call reads these settings, and the LinearAll branches write AveragingInterval back
        /// into them, so after those branches it holds elapsed time rather than the configured
        /// interval.
        /// </summary>
        private OverallSettings _settings;
        private int _nbChannels;
        /// <summary>
        /// Seconds summed over the online blocks seen so far. Only the online Exponential and
        /// LinearAll branches use it, and nothing in this class resets it.
        /// </summary>
        private double _totalTime;
        /// <summary>
        /// Number of sample rows already folded into the online LinearAll average, so the next
        /// block's rows continue the count instead of restarting at 1.
        /// </summary>
        private int _totalAverages;
        /// <summary>
        /// Row buffers used only by the online Linear branch. They stay null until the first block
        /// arrives, then grow block by block until they hold one averaging interval of rows. The
        /// weighted buffer is filled only when a weighting other than Linear is set.
        /// </summary>
        private Matrix<double> TimeDataBuffer, WeightedTimeDataBuffer;
        public OverallSettings Settings { get { return _settings; } }
        public int NbChannels { get { return _nbChannels; } }
        /// <summary>
        /// One RMS value per channel, starting at zero. Every processing call updates this same
        /// vector in place.
        /// </summary>
        public Vector<double> ResOverall { get; set; }
        /// <summary>
        /// Weighted counterpart of ResOverall. It is created only when a weighting other than
        /// Linear is chosen and otherwise stays null.
        /// </summary>
        public Vector<double> ResWeightedOverall { get; set; }
        public delegate void ResultsUpdatedEventHandler(object sender, ResultsUpdatedArgs e);
        public event ResultsUpdatedEventHandler ResultsUpdated;
        /// <summary>
        /// Every call in this class passes -1 as the average number and 0 as the start time. The
        /// elapsed time is the running total, the averaging interval or the record length,
        /// depending on the branch.
        /// </summary>
        protected void OnResultsUpdated(int currentAverageNumber, double currentTimeElapsed, double currentTimeStart)
        {
            ResultsUpdated?.Invoke(this, new ResultsUpdatedArgs(currentAverageNumber, currentTimeElapsed, currentTimeStart));
        }

        /// <summary>
        /// ----------------------------------------------------------------------------
        /// 
        /// Class constructor
        /// 
        /// ----------------------------------------------------------------------------
        /// </summary>

        public OverallProcessing(OverallSettings Settings, int NbChannels)
        {
            // Both the result vectors and the partitioner range are sized from this count, so it
            // must be at least one.
            if (NbChannels < 1) { throw new ArgumentException("At least one channel must be defined.", "NbChannels"); }

            _settings = Settings;
            _nbChannels = NbChannels;
            _totalTime = 0;
            _totalAverages = 0;
            TimeDataBuffer = null;
            WeightedTimeDataBuffer = null;
            ResOverall = Vector<double>.Build.Dense(_nbChannels);
            // Allocated only when weighting is on. The loops below touch it only under the same
            // condition, so they never meet a null vector.
            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { ResWeightedOverall = Vector<double>.Build.Dense(_nbChannels); }
        }
      
        /// <summary>
        /// ----------------------------------------------------------------------------
        /// 
        /// On-line calculation of the overall results 
        /// 
        /// Inputs:
        ///         TimeData    - matrix containing the time block data
        ///         FirstBlock  - #TRUE if it is the first block of the foam sample
        ///                       #FALSE. if it is another block
        /// 
        /// ----------------------------------------------------------------------------
        /// </summary>

        public void OnlineProcessing(Matrix<double> TimeData, bool FirstBlock)
        {
            // The sampling rate is taken as twice the frequency span. With a span of 500 that
            // gives fs = 1000 and deltat = 0.001 s.
            int fs = _settings.FrequencySpan * 2;
            double deltat = 1.0 / fs;
            Matrix<double> WeightedTimeData = null;

            // The block and the FirstBlock flag are passed on to the chosen weighting routine.
            // WeightedTimeData stays null for Linear.
            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
            {
                switch (_settings.AcousticWeightingType)
                {
                    case AcousticWeightingTypes.A:
                        WeightedTimeData = AcousticWeigthing.AWeighting(TimeData, FirstBlock, fs); break;
                    case AcousticWeightingTypes.B:
                        WeightedTimeData = AcousticWeigthing.BWeighting(TimeData, FirstBlock, fs); break;
                    case AcousticWeightingTypes.C:
                        WeightedTimeData = AcousticWeigthing.CWeighting(TimeData, FirstBlock, fs); break;
                    case AcousticWeightingTypes.D:
                        WeightedTimeData = AcousticWeigthing.DWeighting(TimeData, FirstBlock, fs); break;
                    default:
                        break;
                }
            }

            // Each partition is a disjoint range of channel indices, so the parallel bodies write
            // to different vector entries and never share one.
            OrderablePartitioner<Tuple<int, int>> partitioner;
            switch (_settings.AveragingType)
            {
                case OverallAveragingTypes.Exponential:
                    // A block of N rows spans N - 1 sample steps, so 1024 rows at deltat = 0.001
                    // adds 1.023 s.
                    _totalTime += deltat * (TimeData.RowCount - 1);
                    partitioner = Partitioner.Create(0, _nbChannels);
                    Parallel.ForEach(partitioner,
                        (range, loopState) =>
                        {
                            for (int chCpt = range.Item1; chCpt < range.Item2; chCpt++)
                            {
                                ResOverall[chCpt] = ResOverall[chCpt] * ResOverall[chCpt];
                                if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { ResWeightedOverall[chCpt] = ResWeightedOverall[chCpt] * ResWeightedOverall[chCpt]; }
                                for (int rowCpt = 0; rowCpt < TimeData.RowCount; rowCpt++)
                                {
                                    // Each squared sample is folded in turn into the running
                                    // value, using the sample step and the averaging time from the
                                    // settings. Row order matters because each update starts from
                                    // the previous value.
                                    ResOverall[chCpt] = Averaging.Exponential(deltat, _settings.ExpAveragingTime, ResOverall[chCpt], Math.Pow(TimeData[rowCpt, chCpt], 2));

                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedOverall[chCpt] = Averaging.Exponential(deltat, _settings.ExpAveragingTime, ResWeightedOverall[chCpt], Math.Pow(WeightedTimeData[rowCpt, chCpt], 2));
                                    }
                                }

                                // After the last row the value is replaced by its square root, and
                                // the next block squares it again before folding in its samples.
                                ResOverall[chCpt] = Math.Sqrt(ResOverall[chCpt]);
                                if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { ResWeightedOverall[chCpt] = Math.Sqrt(ResWeightedOverall[chCpt]); }
                            }
                        }
                    );
                    OnResultsUpdated(-1, _totalTime, 0);
                    break;
                case OverallAveragingTypes.Linear:
                    // Number of rows in one averaging interval. An interval of 1.0 s with deltat =
                    // 0.001 gives maxidx = 1000 rows.
                    int maxidx = (int)Math.Floor(_settings.AveragingInterval / deltat);
                    // On the first block the buffer starts as a copy, so later changes to the
                    // caller's matrix don't reach it.
                    if (TimeDataBuffer == null)
                    {
                        TimeDataBuffer = TimeData.Clone();
                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { WeightedTimeDataBuffer = WeightedTimeData.Clone(); } // To avoid numbers null exceptions for the parallel loop
                        // A first block that is already as long as the interval is averaged at
                        // once, and rows past maxidx are ignored.
                        if (TimeDataBuffer.RowCount >= maxidx)
                        {
                            partitioner = Partitioner.Create(0, _nbChannels);
                            Parallel.ForEach(partitioner,
                                (range, loopState) =>
                                {
                                    for (int chCpt = range.Item1; chCpt < range.Item2; chCpt++)
                                    {
                                        for (int rowCpt = 0; rowCpt < maxidx; rowCpt++)
                                        {
                                            // The count rowCpt + 1 is passed with each squared
                                            // sample, numbering the rows 1 to maxidx within the
                                            // interval.
                                            ResOverall[chCpt] = Averaging.Linear(rowCpt + 1, ResOverall[chCpt], Math.Pow(TimeDataBuffer[rowCpt, chCpt], 2));
                                            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                            {
                                                ResWeightedOverall[chCpt] = Averaging.Linear(rowCpt + 1, ResWeightedOverall[chCpt], Math.Pow(WeightedTimeDataBuffer[rowCpt, chCpt], 2));
                                            }
                                        }

                                        ResOverall[chCpt] = Math.Sqrt(ResOverall[chCpt]);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { ResWeightedOverall[chCpt] = Math.Sqrt(ResWeightedOverall[chCpt]); }
                                    }
                                }
                            );
                            // Reports the configured interval as the elapsed time, not the length
                            // actually buffered.
                            OnResultsUpdated(-1, _settings.AveragingInterval, 0);
                            TimeDataBuffer = null;
                            WeightedTimeDataBuffer = null;
                        }
                    }
                    else
                    {
                        // While the buffer is shorter than the interval, each incoming block is
                        // appended whole. Once the buffer reaches maxidx rows it is averaged and
                        // cleared, so the next block starts a new interval.
                        if (TimeDataBuffer.RowCount < maxidx)
                        {
                            // The loop walks the rows of the incoming block, not channels, copying
                            // each row to the end of the buffer.
                            for (int chCpt = 0; chCpt < TimeData.RowCount; chCpt++)
                            {
                                // InsertRow returns a new matrix, so the buffer is reassigned for
                                // every row.
                                TimeDataBuffer = TimeDataBuffer.InsertRow(TimeDataBuffer.RowCount, TimeData.Row(chCpt));
                                if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                {
                                    WeightedTimeDataBuffer = WeightedTimeDataBuffer.InsertRow(WeightedTimeDataBuffer.RowCount, WeightedTimeData.Row(chCpt));
                                }
                            }
                        }
                        if (TimeDataBuffer.RowCount >= maxidx)
                        {
                            // Once the buffer is full, the first maxidx buffered rows are
                            // averaged.
                            partitioner = Partitioner.Create(0, _nbChannels);
                            Parallel.ForEach(partitioner,
                                (range, loopState) =>
                                {
                                    for (int chCpt = range.Item1; chCpt < range.Item2; chCpt++)
                                    {
                                        for (int rowCpt = 0; rowCpt < maxidx; rowCpt++)
                                        {
                                            ResOverall[chCpt] = Averaging.Linear(rowCpt + 1, ResOverall[chCpt], Math.Pow(TimeDataBuffer[rowCpt, chCpt], 2));
                                            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                            {
                                                ResWeightedOverall[chCpt] = Averaging.Linear(rowCpt + 1, ResWeightedOverall[chCpt], Math.Pow(WeightedTimeDataBuffer[rowCpt, chCpt], 2));
                                            }
                                        }

                                        ResOverall[chCpt] = Math.Sqrt(ResOverall[chCpt]);
                                        if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { ResWeightedOverall[chCpt] = Math.Sqrt(ResWeightedOverall[chCpt]); }
                                    }
                                }
                            );
                            OnResultsUpdated(-1, _settings.AveragingInterval, 0);
                            TimeDataBuffer = null;
                            WeightedTimeDataBuffer = null;
                        }
                    }
                    break;
                case OverallAveragingTypes.LinearAll:
                    // Same elapsed-time rule as the exponential branch: N rows add N - 1 steps.
                    _totalTime += deltat * (TimeData.RowCount - 1);
                    // The interval in the settings is overwritten with the time covered so far,
                    // which is also the time reported in the event.
                    _settings.AveragingInterval = _totalTime;
  
                    partitioner = Partitioner.Create(0, _nbChannels);
                    Parallel.ForEach(partitioner,
                        (range, loopState) =>
                        {
                            for (int chCpt = range.Item1; chCpt < range.Item2; chCpt++)
                            {
                                ResOverall[chCpt] = ResOverall[chCpt] * ResOverall[chCpt];
                                if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { ResWeightedOverall[chCpt] = ResWeightedOverall[chCpt] * ResWeightedOverall[chCpt]; }
                                for (int rowCpt = 0; rowCpt < TimeData.RowCount; rowCpt++)
                                {
                                    // The count continues from _totalAverages, so sample numbering
                                    // runs across blocks. After two blocks of 1024 rows, the first
                                    // row of the third block is passed count 2049.
                                    ResOverall[chCpt] = Averaging.Linear(_totalAverages + rowCpt + 1, ResOverall[chCpt], Math.Pow(TimeData[rowCpt, chCpt], 2));
                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedOverall[chCpt] = Averaging.Linear(_totalAverages + rowCpt + 1, ResWeightedOverall[chCpt], Math.Pow(WeightedTimeData[rowCpt, chCpt], 2));
                                    }
                                }

                                ResOverall[chCpt] = Math.Sqrt(ResOverall[chCpt]);
                                if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { ResWeightedOverall[chCpt] = Math.Sqrt(ResWeightedOverall[chCpt]); }
                            }
                        }
                    );
                    // Updated only after the parallel loop, because every channel must use the
                    // same base count while the loop runs.
                    _totalAverages += TimeData.RowCount;
                    // Reports the accumulated time across all blocks seen so far.
                    OnResultsUpdated(-1, _totalTime, 0);
                    break;
                default:
                    break;
            }

        }

        public void OnlineProcessing(double[,] TimeData, bool FirstBlock)
        {
            // Copies the array into a dense matrix. The first index is the sample row and the
            // second is the channel, matching the indexing in the processing loops.
            Matrix<double> data = Matrix<double>.Build.DenseOfArray(TimeData);
            OnlineProcessing(data, FirstBlock);
        }


        /// <summary>
        /// ----------------------------------------------------------------------------
        /// 
        /// Off-line calculation of the the overall results 
        /// 
        /// Inputs:
        ///         TimeData    - matrix containing the time block data
        /// 
        /// ----------------------------------------------------------------------------
        /// </summary>

        public void OfflineProcessing(Matrix<double> TimeData)
        {
            // Same sample-step derivation as the online path, with fs taken as twice the frequency
            // span.
            int fs = _settings.FrequencySpan * 2;
            double deltat = 1.0 / fs;
            Matrix<double> WeightedTimeData = null;

            if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
            {
                switch (_settings.AcousticWeightingType)
                {
                    case AcousticWeightingTypes.A:
                        // The whole record is one block, so FirstBlock is always true here.
                        WeightedTimeData = AcousticWeigthing.AWeighting(TimeData, true, fs); break;
                    case AcousticWeightingTypes.B:
                        WeightedTimeData = AcousticWeigthing.BWeighting(TimeData, true, fs); break;
                    case AcousticWeightingTypes.C:
                        WeightedTimeData = AcousticWeigthing.CWeighting(TimeData, true, fs); break;
                    case AcousticWeightingTypes.D:
                        WeightedTimeData = AcousticWeigthing.DWeighting(TimeData, true, fs); break;
                    default:
                        break;
                }
            }

            OrderablePartitioner<Tuple<int, int>> partitioner;
            switch (_settings.AveragingType)
            {
                case OverallAveragingTypes.Exponential:
                    // Elapsed time of this record only. Unlike the online path, it is not added to
                    // _totalTime.
                    double time = deltat * (TimeData.RowCount - 1);

  
                    partitioner = Partitioner.Create(0, _nbChannels);
                    Parallel.ForEach(partitioner,
                        (range, loopState) =>
                        {
                            for (int chCpt = range.Item1; chCpt < range.Item2; chCpt++)
                            {
                                for (int rowCpt = 0; rowCpt < TimeData.RowCount; rowCpt++)
                                {
                                    // Starts from whatever ResOverall already holds, so a second
                                    // offline call continues from the previous result instead of
                                    // from zero.
                                    ResOverall[chCpt] = Averaging.Exponential(deltat, _settings.ExpAveragingTime, ResOverall[chCpt], Math.Pow(TimeData[rowCpt, chCpt], 2));
                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedOverall[chCpt] = Averaging.Exponential(deltat, _settings.ExpAveragingTime, ResWeightedOverall[chCpt], Math.Pow(WeightedTimeData[rowCpt, chCpt], 2));
                                    }
                                }

                                ResOverall[chCpt] = Math.Sqrt(ResOverall[chCpt]);
                                if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { ResWeightedOverall[chCpt] = Math.Sqrt(ResWeightedOverall[chCpt]); }
                            }
                        }
                    );
                    OnResultsUpdated(-1, time, 0);
                    break;
                case OverallAveragingTypes.Linear:
                    // Only the first maxidx rows are used, or the whole record when it is shorter
                    // than the averaging interval.
                    int maxidx = Math.Min((int)Math.Floor(_settings.AveragingInterval / deltat), TimeData.RowCount);

                    partitioner = Partitioner.Create(0, _nbChannels);
                    Parallel.ForEach(partitioner,
                        (range, loopState) =>
                        {
                            for (int chCpt = range.Item1; chCpt < range.Item2; chCpt++)
                            {
                                for (int rowCpt = 0; rowCpt < maxidx; rowCpt++)
                                {
                                    ResOverall[chCpt] = Averaging.Linear(rowCpt + 1, ResOverall[chCpt], Math.Pow(TimeData[rowCpt, chCpt], 2));
                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedOverall[chCpt] = Averaging.Linear(rowCpt + 1, ResWeightedOverall[chCpt], Math.Pow(WeightedTimeData[rowCpt, chCpt], 2));
                                    }
                                }

                                ResOverall[chCpt] = Math.Sqrt(ResOverall[chCpt]);
                                if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { ResWeightedOverall[chCpt] = Math.Sqrt(ResWeightedOverall[chCpt]); }
                            }
                        }
                    );
                    OnResultsUpdated(-1, _settings.AveragingInterval, 0);
                    break;
                case OverallAveragingTypes.LinearAll:
                    // The record length, taken as N - 1 steps, is written into the settings so the
                    // event reports it.
                    _settings.AveragingInterval = deltat * (TimeData.RowCount - 1);

                    partitioner = Partitioner.Create(0, _nbChannels);
                    Parallel.ForEach(partitioner,
                        (range, loopState) =>
                        {
                            for (int chCpt = range.Item1; chCpt < range.Item2; chCpt++)
                            {
                                for (int rowCpt = 0; rowCpt < TimeData.RowCount; rowCpt++)
                                {
                                    // Counts restart at 1 for each record, unlike the online
                                    // LinearAll branch, which continues from _totalAverages.
                                    ResOverall[chCpt] = Averaging.Linear(rowCpt + 1, ResOverall[chCpt], Math.Pow(TimeData[rowCpt, chCpt], 2));
                                    if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear)
                                    {
                                        ResWeightedOverall[chCpt] = Averaging.Linear(rowCpt + 1, ResWeightedOverall[chCpt], Math.Pow(WeightedTimeData[rowCpt, chCpt], 2));
                                    }
                                }

                                ResOverall[chCpt] = Math.Sqrt(ResOverall[chCpt]);
                                if (_settings.AcousticWeightingType != AcousticWeightingTypes.Linear) { ResWeightedOverall[chCpt] = Math.Sqrt(ResWeightedOverall[chCpt]); }
                            }
                        }
                    );
                    OnResultsUpdated(-1, _settings.AveragingInterval, 0);
                    break;
                default:
                    break;
            }
        }

        public void OfflineProcessing(double[,] TimeData)
        {
            // Same array-to-matrix conversion as the online overload: rows are samples and columns
            // are channels.
            Matrix<double> data = Matrix<double>.Build.DenseOfArray(TimeData);
            OfflineProcessing(data);
        }
    }
}
