/*
 * Turns fixed-size multi-channel sample blocks into running averaged spectra for one configuration
 * fixed at construction. The constructor checks the settings, builds the time and frequency axes,
 * and splits channel indices into reference and response lists from the response/reference
 * couples. It also allocates only the result matrices that the enabled options need. Processing
 * accepts rows as samples and columns as channels, arriving as one whole block, as smaller chunks
 * gathered across calls, or as several blocks in one matrix. Each block is windowed per channel
 * role, transformed, and folded into the averages, from which coherence, FRF and phase-assigned
 * results are recomputed. ResultsUpdated fires once per block, just before the block counter
 * advances.
 */
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Holds all state that lives between calls: settings, channel count, block counter, chunk
    /// index, axes and result matrices. No member takes a lock, so every call to Processing shares
    /// the counter, the chunk index and the matrices. The only parallel work is the H2 FRF loop,
    /// which finishes inside a single call. Processing reassigns AutoSpectrum,
    /// ResponseCrossSpectrum and ReferenceCrossSpectrum from the return value of each averaging
    /// call, so a consumer should read these properties again after each ResultsUpdated instead of
    /// keeping an earlier reference.
    /// </summary>
    internal class MultiSIMOFFTProcessing
    {
        // Settings
        private FFTSettings _settings;

        // Definitions
        private int _nbChannels;
        /// <summary>
        /// One-based number of the block to be processed next. It starts at 1 and is handed to the
        /// Linear and MaxHold averaging calls and to ResultsUpdated for the current block. It is
        /// incremented only after the event, so a handler for the third block sees 3. Exponential
        /// averaging passes ExpAverages instead and uses this counter only for the event's number
        /// and elapsed time. Only the constructor sets it and only Processing increments it;
        /// nothing lowers it again.
        /// </summary>
        private int _currentAverageNumber;
        /// <summary>
        /// Number of short chunks already copied into TimeBlock for the block being assembled. Only
        /// the chunked path of Processing reads or changes it. It grows by one per chunk and
        /// returns to 0 when it reaches BlockSize divided by the chunk's row count. The whole-block
        /// and multi-block paths leave it unchanged. A chunk arriving after those paths therefore
        /// continues at the row offset where the last chunked call stopped.
        /// </summary>
        private int _idx;

        /// <summary>
        /// FFT processing settings
        /// </summary>
        public FFTSettings Settings => _settings;

        /// <summary>
        /// Number of acquired channels
        /// </summary>
        public int NbChannels => _nbChannels;

        /// <summary>
        /// Current number of averagings
        /// </summary>
        public int CurrentAverageNumber => _currentAverageNumber;

        /// <summary>
        /// Time axis data
        /// </summary>
        public Vector<double> TimeAxis { get; set; }

        /// <summary>
        /// Frequency axis data
        /// </summary>
        public Vector<double> FrequencyAxis { get; set; }

        /// <summary>
        /// Channels raw time block data
        /// </summary>
        public Matrix<double> TimeBlock { get; set; }

        /// <summary>
        /// Autospectrum
        /// </summary>
        public Matrix<double> AutoSpectrum { get; set; }

        /// <summary>
        /// Response cross-spectrum
        /// </summary>
        public Matrix<Complex> ResponseCrossSpectrum { get; set; }

        /// <summary>
        /// Reference cross-spectrum
        /// </summary>
        public Matrix<Complex> ReferenceCrossSpectrum { get; set; }

        /// <summary>
        /// Response phase-assigned spectrum
        /// </summary>
        public Matrix<Complex> ResponsePhaseAssignedSpectrum { get; set; }

        /// <summary>
        /// Channels FRFs
        /// </summary>
        public Matrix<Complex> Frf { get; set; }

        /// <summary>
        /// Coherence
        /// </summary>
        public Matrix<double> Coherence { get; set; }

        /// <summary>
        /// On results updated event handler
        /// </summary>
        public event ResultsUpdatedEventHandler ResultsUpdated;

        // Other elements
        private List<int> respList;
        /// <summary>
        /// refList holds the distinct reference channel indices taken from the couples, in
        /// first-seen order. respList holds the response indices followed by every remaining
        /// channel index. Both lists are filled once in the constructor and only read afterwards.
        /// refList is empty exactly when no couples are given. Processing uses that to choose
        /// between the full cross-spectral branch and the autospectrum-only branch.
        /// </summary>
        private List<int> refList;

        // Events methods
        /// <summary>
        /// OnResults updated event
        /// </summary>
        protected void OnResultsUpdated(int currentAverageNumber, double currentTimeElapsed, double currentTimeStart)
        {
            // Raises ResultsUpdated synchronously on the thread that called Processing; with no
            // subscriber the null-conditional call does nothing. Every call site passes 0.0 as the
            // start time. Handlers run after all averaging for the block and before the counter is
            // incremented, so during a handler the result properties already include the block
            // being reported.
            ResultsUpdated?.Invoke(this, new ResultsUpdatedArgs(currentAverageNumber, currentTimeElapsed, currentTimeStart));
        }

        /// <summary>
        /// Initialization
        /// </summary>
        /// <param name="Settings">FFT processing settings</param>
        /// <param name="NbChannels">Number of acquired channels</param>
        public MultiSIMOFFTProcessing(FFTSettings Settings, int NbChannels)
        {
            // Exceptions
            if (Settings.RespRefCouples == null)
            {
                // A null couple array is accepted only when none of the four couple-based outputs
                // is enabled. In that case refList stays empty and Processing averages autospectra
                // alone. Otherwise construction fails here before any field is assigned, so no
                // half-built instance is left behind.
                if (Settings.CalcCrossSpectrum || Settings.CalcPhaseAssignedSpectrum || Settings.CalcFRF || Settings.CalcOrdinaryCoherence)
                {
                    throw new ArgumentException("For cross-spectrum, phase assigned spectrum, FRF and coherence calculation, at least one couple response-reference must be defined.", "Settings.RespRefCouples");
                }
            }
            else
            {
                // An empty array is treated exactly like null. With any of cross-spectrum,
                // phase-assigned spectrum, FRF or coherence enabled it throws, because those
                // results are sized by the number of couples and need at least one column.
                if (Settings.RespRefCouples.Length == 0)
                {
                    if (Settings.CalcCrossSpectrum || Settings.CalcPhaseAssignedSpectrum || Settings.CalcFRF || Settings.CalcOrdinaryCoherence)
                    {
                        throw new ArgumentException("For cross-spectrum, phase assigned spectrum, FRF and coherence calculation, at least one couple response-reference must be defined.", "Settings.RespRefCouples");
                    }
                }
            }
            // This check runs after the couple test, so when both are wrong the couple error is
            // the one reported. Channel indices inside the couples are not compared with this
            // count here; an index outside 0 … NbChannels − 1 makes a later Column call in
            // Processing fail instead.
            if (NbChannels < 1)
            {
                throw new ArgumentException("At least one channel must be defined.", "NbChannels");
            }

            // Definition
            _settings = Settings;
            _nbChannels = NbChannels;
            // Counting starts at 1 so the first block is passed to the averaging calls and to the
            // event as average number 1. A start of 0 would change the count seen by Linear and
            // MaxHold and the elapsed time reported for every block.
            _currentAverageNumber = 1;

            // Calculate time axis
            TimeAxis = Vector<double>.Build.Dense(_settings.BlockSize);
            // Allocated zero-filled up front because the chunked path of Processing writes
            // sub-ranges into it in place. The other two paths replace it with a fresh SubMatrix
            // of the input. Rows are samples and columns are channels, matching the layout
            // Processing expects.
            TimeBlock = Matrix<double>.Build.Dense(_settings.BlockSize, _nbChannels);
            // The chunked path counts filled chunks from this value. The first chunk after
            // construction therefore lands at row 0.
            _idx = 0;
            for (int i = 0; i < _settings.BlockSize; i++)
            {
                // Sample i sits at i / SamplingFrequency seconds. With BlockSize 1024 and
                // SamplingFrequency 2048 the axis runs 0, 0.00049, … up to 1023/2048 ≈ 0.4995 s,
                // one sample period short of the block length. The cast to double keeps the
                // division from being an integer one.
                TimeAxis[i] = (double)i / _settings.SamplingFrequency;
            }

            // Calculate frequency axis
            FrequencyAxis = Vector<double>.Build.Dense(_settings.BlockSize / 2 + 1);
            // Only the non-negative half of the spectrum is kept: BlockSize / 2 + 1 bins. This is
            // the row count used for every spectral matrix below and in Processing. With integer
            // division, BlockSize 1024 gives 513 bins and an odd BlockSize of 7 gives 4.
            for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
            {
                // Bin spacing is SamplingFrequency / BlockSize. For 2048 Hz and 1024 samples the
                // bins are 0, 2, 4, … 1024 Hz, so the last bin of an even block lies at half the
                // sampling frequency. The product is formed in double before dividing, so no
                // precision is lost to integer arithmetic.
                FrequencyAxis[i] = (double)i * _settings.SamplingFrequency / _settings.BlockSize;
            }

            // Response and reference lists
            respList = new List<int>();
            refList = new List<int>();

            // Derives the channel roles from the couples. Each couple's Item1 is the response
            // channel and Item2 the reference channel, which is how the cross-spectrum and FRF
            // code in Processing reads them. With couples (1,0) and (2,0) and three channels, this
            // loop yields respList [1, 2] and refList [0].
            if (_settings.RespRefCouples != null)
            {
                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                {
                    if (respList.Contains(_settings.RespRefCouples[i].Item1) == false)
                    {
                        // Duplicates are skipped, so a response channel paired with several
                        // references appears once. Its position reflects the first couple that
                        // names it.
                        respList.Add(_settings.RespRefCouples[i].Item1);
                    }
                    if (refList.Contains(_settings.RespRefCouples[i].Item2) == false)
                    {
                        refList.Add(_settings.RespRefCouples[i].Item2);

                        // A channel already collected as a response that later turns up as a
                        // reference is taken out of respList. For couples (0,1) then (2,0): after
                        // the first couple respList is [0] and refList [1]. The second couple adds
                        // 2 to respList, adds 0 to refList and removes 0 from respList, leaving
                        // [2] and [1, 0]. The removal runs only when the reference is seen for the
                        // first time.
                        if (respList.Contains(_settings.RespRefCouples[i].Item2))
                        {
                            respList.Remove(_settings.RespRefCouples[i].Item2);
                        }
                    }
                }
            }

            // Appends every channel index not yet in respList, in ascending order. Afterwards each
            // index from 0 to NbChannels − 1 appears in respList exactly once. Continuing the
            // examples, [1, 2] becomes [1, 2, 0] and [2] becomes [2, 0, 1]. Without couples
            // respList is simply 0 … NbChannels − 1, which lets the autospectrum-only branch of
            // Processing window every channel through this list.
            for (int i = 0; i < _nbChannels; i++)
            {
                if (respList.Contains(i) == false)
                {
                    respList.Add(i);
                }
            }

            // The autospectrum is always allocated, one column per channel, because every branch
            // of Processing averages it regardless of which options are set.
            AutoSpectrum = Matrix<double>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels);

            if (_settings.CalcOrdinaryCoherence)
            {
                if (AutoSpectrum == null) AutoSpectrum = Matrix<double>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels);
                // Coherence and the response cross-spectrum hold one column per couple, with
                // column i belonging to RespRefCouples[i]. The checks at the top guarantee that
                // the couple array is non-null and non-empty whenever this flag is set, so reading
                // Length here cannot fail.
                ResponseCrossSpectrum = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _settings.RespRefCouples.Length);
                Coherence = Matrix<double>.Build.Dense(_settings.BlockSize / 2 + 1, _settings.RespRefCouples.Length);
            }

            if (_settings.CalcFRF)
            {
                if (AutoSpectrum == null) AutoSpectrum = Matrix<double>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels);
                // Each option allocates ResponseCrossSpectrum only if an earlier option has not
                // already done so. FRF, coherence, cross-spectrum and phase-assigned spectrum
                // therefore share one matrix and one running average. Processing makes sure that
                // average is updated once per block.
                if (ResponseCrossSpectrum == null) ResponseCrossSpectrum = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _settings.RespRefCouples.Length);
                
                // In case of H2, a reference cross-spectrum has to be proceed
                if(_settings.FRFEstimator == FRFEstimatorTypes.H2) ReferenceCrossSpectrum = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _settings.RespRefCouples.Length);
                // Frf column i holds the estimate for couple i. The reference cross-spectrum just
                // above is allocated only for the H2 estimator, and Processing touches it only in
                // its H2 case.
                Frf = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _settings.RespRefCouples.Length);
            }

            if (_settings.CalcCrossSpectrum)
            {
                // With cross-spectrum output alone, no FRF or coherence matrices exist. Processing
                // then averages this matrix in its trailing step rather than inside the coherence
                // or FRF steps.
                if (ResponseCrossSpectrum == null) ResponseCrossSpectrum = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _settings.RespRefCouples.Length);
            }

            if (_settings.CalcPhaseAssignedSpectrum)
            {
                if (AutoSpectrum == null) AutoSpectrum = Matrix<double>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels);
                if (ResponseCrossSpectrum == null) ResponseCrossSpectrum = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _settings.RespRefCouples.Length);
                // Phase-assigned results are indexed by channel, not by couple. Column c belongs
                // to channel c, and reference and response channels alike get a column.
                if (ResponsePhaseAssignedSpectrum == null) ResponsePhaseAssignedSpectrum = Matrix<Complex>.Build.Dense(_settings.BlockSize / 2 + 1, _nbChannels);
            }
        }

        /// <summary>
        /// Processing of the time data buffer
        /// </summary>
        /// <param name="TimeData">Samples matrix</param>
        public void Processing(Matrix<double> TimeData)
        {
            // Case of  full block contribution
            if (TimeData.RowCount == _settings.BlockSize)
            {
                // Chooses between three input shapes by row count. Exactly BlockSize rows form one
                // block, processed here. At most half a block of rows is gathered over several
                // calls. Any other count is cut into as many whole blocks as fit. In this path
                // TimeBlock is replaced by the first BlockSize rows and the first NbChannels
                // columns, so extra columns are ignored and the public TimeBlock keeps the raw,
                // unwindowed samples of the latest block.
                TimeBlock = TimeData.SubMatrix(0, _settings.BlockSize, 0, _nbChannels);

                // Window temporal evolution with the chosen window type
                var TimeBlockWindowed = TimeBlock.Clone();
                // Per-block scratch matrices with one column per couple; they stay null when there
                // are no couples. Because refList is filled only from couples, the branch below
                // that writes into Xresp runs only when these matrices were allocated.
                Matrix<Complex> Xresp = null;
                Matrix<Complex> Xref = null;
                if (_settings.RespRefCouples != null)
                {
                    if (_settings.RespRefCouples.Length > 0)
                    {
                        Xresp = Matrix<Complex>.Build.Dense((_settings.BlockSize / 2 + 1), _settings.RespRefCouples.Length);
                        Xref = Matrix<Complex>.Build.Dense((_settings.BlockSize / 2 + 1), _settings.RespRefCouples.Length);
                    }
                }

                // Processing
                switch (_settings.AveragingType)
                {
                    // Linear
                    case AveragingTypes.Linear:
                        // With at least one reference channel, this full path computes per-block
                        // cross-spectra and any enabled coherence, FRF and phase-assigned results.
                        // Otherwise only the autospectrum is averaged. Both paths meet at the same
                        // event and counter increment after the if/else.
                        if (refList.Count > 0)
                        {
                            for (int i = 0; i < refList.Count; i++)
                            {
                                // Each reference column is windowed from the raw TimeBlock and
                                // written into the copy. TimeBlock itself stays unwindowed, and a
                                // window is never applied on top of another one.
                                switch (_settings.ReferenceWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                        break;

                                    // Any WeightingTypes value without its own case falls back to
                                    // the uniform window rather than throwing.
                                    default:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;
                                }
                            }
                            // Response channels use ResponseWeightingType, chosen independently of
                            // the reference window. Like the reference loop, each call reads the
                            // raw column and replaces the matching column of the copy.
                            for (int i = 0; i < respList.Count; i++)
                            {
                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                        break;

                                    default:
                                        // Same fallback as for references: an unhandled response
                                        // weighting type gives the uniform window.
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;
                                }
                            }

                            // Window the time evolution to avoid bias errors
                            var X = FFT_Transform.Calculate(TimeBlockWindowed);

                            // Calcul the DFT autospectrum
                            var XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);

                            // Calculate mutual signals cross-spectrum
                            for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                            {
                                // Column i of the per-block cross-spectrum belongs to couple i.
                                // The reference spectrum (Item2) is passed first and the response
                                // spectrum (Item1) second, with X indexed by channel number.
                                // Coherence, H1 and the conjugate below all read this matrix, so
                                // they depend on this argument order.
                                Xresp.SetColumn(i, CrossSpectrum.Calculate(X.Column(_settings.RespRefCouples[i].Item2), X.Column(_settings.RespRefCouples[i].Item1)));
                            }
                            // The block's reference cross-spectrum is taken as the conjugate of
                            // the response one instead of calling CrossSpectrum.Calculate a second
                            // time with the arguments swapped. It is consumed only by the H2
                            // estimator.
                            Xref = CrossSpectrum.Conjugate(Xresp);

                            if (_settings.CalcOrdinaryCoherence)
                            {
                                // When coherence is enabled, this is the step that folds XAuto and
                                // Xresp into the running averages for the block. The FRF and
                                // trailing steps test this flag so that each block enters each
                                // average only once.
                                AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                ResponseCrossSpectrum = Averaging.Linear(_currentAverageNumber, ResponseCrossSpectrum, Xresp);


                                // Calculate complex coherence
                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                {
                                    // Coherence for couple i comes from the averaged
                                    // cross-spectrum column i, the averaged reference autospectrum
                                    // (Item2) and the averaged response autospectrum (Item1). It
                                    // is rebuilt in full from the averages on every block, not
                                    // averaged itself.
                                    Coherence.SetColumn(i, FRF.Calculate_Coherence(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2), AutoSpectrum.Column(_settings.RespRefCouples[i].Item1)));
                                }
                            }

                            if (_settings.CalcFRF)
                            {
                                // These guards skip the averaging when coherence already did it
                                // for this block. Without them the same block would reach
                                // Averaging twice with the same count.
                                if (!_settings.CalcOrdinaryCoherence) AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                if (!_settings.CalcOrdinaryCoherence) ResponseCrossSpectrum = Averaging.Linear(_currentAverageNumber, ResponseCrossSpectrum, Xresp);

                                // Calculate FRF
                                switch (_settings.FRFEstimator)
                                {
                                    case FRFEstimatorTypes.H1:
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            // H1 for couple i is formed from the averaged
                                            // cross-spectrum column i and the averaged
                                            // autospectrum of its reference channel. Only couples
                                            // are visited, so Frf has no columns for channels
                                            // outside them.
                                            Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                        }
                                        break;

                                    // H2 keeps its own average of the reference cross-spectrum,
                                    // updated only in this case. Under H1 or the default estimator
                                    // ReferenceCrossSpectrum is therefore never read or written.
                                    case FRFEstimatorTypes.H2:
                                        // Calculate reference cross-spectrum and average
                                        ReferenceCrossSpectrum = Averaging.Linear(_currentAverageNumber, ReferenceCrossSpectrum, Xref);
                                        // Range partitioner over couple indices 0 … Length − 1.
                                        // Each worker receives a contiguous range rather than one
                                        // delegate call per couple, which keeps overhead low when
                                        // there are many couples. Length is at least 1 here
                                        // because this branch requires a reference channel.
                                        var dataparallels = Partitioner.Create(0, _settings.RespRefCouples.Length);
                                        // Each iteration writes a different Frf column and only
                                        // reads AutoSpectrum and ReferenceCrossSpectrum, which are
                                        // not reassigned while the loop runs. Parallel.ForEach
                                        // returns only after every range is finished, so the event
                                        // below always sees a complete Frf.
                                        Parallel.ForEach(dataparallels, (range, loopState) =>
                                        {
                                            for (int j = range.Item1; j < range.Item2; j++)
                                            {
                                                // H2 for couple j takes the averaged autospectrum of
                                                // the response channel (Item1) and column j of the
                                                // averaged reference cross-spectrum.
                                                Frf.SetColumn(j, FRF.Calculate_H2(AutoSpectrum.Column(_settings.RespRefCouples[j].Item1), ReferenceCrossSpectrum.Column(j)));
                                            }
                                        });

                                        break;

                                    default:
                                        // Any other FRFEstimator value falls back to the H1
                                        // computation, so it produces the same Frf as the H1 case.
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                        }
                                        break;
                                }
                            }

                            if (!_settings.CalcCrossSpectrum)
                            {
                                // With neither coherence nor FRF enabled, nothing above has
                                // averaged the autospectrum, so it is done here. The two if blocks
                                // on CalcCrossSpectrum are mutually exclusive, so exactly one of
                                // the two autospectrum lines can run.
                                if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                            }
                            if (_settings.CalcCrossSpectrum)
                            {
                                // Same autospectrum update as in the preceding block, but for the
                                // case where cross-spectrum output is requested. The response
                                // cross-spectrum follows on the next line.
                                if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                // The response cross-spectrum is averaged here only when
                                // cross-spectrum output is wanted and no earlier step averaged it
                                // for this block.
                                if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.Linear(_currentAverageNumber, ResponseCrossSpectrum, Xresp);
                            }
                            // Phase-assigned spectra are rebuilt from the averages after all
                            // averaging for the block is finished. Running this earlier would
                            // combine this block's autospectrum with a cross-spectrum that has not
                            // yet received the block.
                            if (_settings.CalcPhaseAssignedSpectrum)
                            {
                                for (int i = 0; i < refList.Count; i++)
                                {
                                    // Reference channels use the single-argument overload, fed
                                    // only with their averaged autospectrum, and are stored in
                                    // their own channel column.
                                    ResponsePhaseAssignedSpectrum.SetColumn(refList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(refList[i])));
                                }

                                for (int i = 0; i < respList.Count; i++)
                                {
                                    // Searches the couples in array order for the first one whose
                                    // response is this channel. index_ref stays −1 when none
                                    // matches. The break makes the earliest couple win when a
                                    // response appears in several couples.
                                    bool is_in_couples = false;
                                    int index_ref = -1;
                                    for (int j = 0; j < _settings.RespRefCouples.Length; j++)
                                    {
                                        if (_settings.RespRefCouples[j].Item1 == respList[i])
                                        {
                                            is_in_couples = true;
                                            index_ref = j;
                                            break;
                                        }
                                    }

                                    if (is_in_couples)
                                    {
                                        // Response channels that belong to a couple also receive
                                        // cross-spectral data chosen through their first matching
                                        // couple, via the two-argument overload.
                                        ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i]), ResponseCrossSpectrum.Column(index_ref)));
                                    }
                                    else
                                    {
                                        // Channels that never appear as a response in a couple,
                                        // including those appended at the end of respList by the
                                        // constructor, get the autospectrum-only overload, like
                                        // the references.
                                        ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i])));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without couples refList is empty, so this reference loop runs zero
                            // times. respList then holds every channel, so the following loop
                            // windows all channels with the response window.
                            for (int i = 0; i < refList.Count; i++)
                            {
                                switch (_settings.ReferenceWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                        break;

                                    default:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;
                                }
                            }
                            // In this branch every channel is treated as a response, so
                            // ResponseWeightingType alone decides the window for the whole block.
                            for (int i = 0; i < respList.Count; i++)
                            {
                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                        break;

                                    default:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;
                                }
                            }

                            // Window the time evolution to avoid bias errors
                            var X = FFT_Transform.Calculate(TimeBlockWindowed);

                            // Calcul the DFT autospectrum
                            var XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);
                            // Only the autospectrum exists to average in this branch. Xresp and
                            // Xref stay null and are never touched.
                            AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                        }
                        // Linear averaging reports elapsed time as (1 + (n − 1)(1 − Overlap)) ×
                        // BlockLength. With n = 3, Overlap 0.5 and BlockLength 0.5 s this gives (1
                        // + 2 × 0.5) × 0.5 = 1.0 s; with Overlap 0 it reduces to n × BlockLength.
                        // Overlap enters only this figure; the input rows are used as given.
                        OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
                        // Incremented after the event, so the next block is averaged with n + 1.
                        // If any step above throws, this line is not reached and the same number
                        // is used again on the next call.
                        _currentAverageNumber++;
                        break;

                    // Exponential
                    case AveragingTypes.Exponential:
                        // Exponential averaging shares the windowing, transform and derived-result
                        // steps with Linear. Only the averaging calls differ: they pass the fixed
                        // ExpAverages setting instead of the block counter.
                        if (refList.Count > 0)
                        {
                            for (int i = 0; i < refList.Count; i++)
                            {
                                switch (_settings.ReferenceWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                        break;

                                    default:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;
                                }
                            }
                            for (int i = 0; i < respList.Count; i++)
                            {
                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                        break;

                                    default:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;
                                }
                            }

                            // Window the time evolution to avoid bias errors
                            var X = FFT_Transform.Calculate(TimeBlockWindowed);

                            // Calcul the DFT autospectrum
                            var XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);

                            // Calculate mutual signals cross-spectrum
                            for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                            {
                                // Same per-couple cross-spectrum as in the Linear case: reference
                                // spectrum first, response spectrum second, one column per couple.
                                Xresp.SetColumn(i, CrossSpectrum.Calculate(X.Column(_settings.RespRefCouples[i].Item2), X.Column(_settings.RespRefCouples[i].Item1)));
                            }
                            Xref = CrossSpectrum.Conjugate(Xresp);

                            if (_settings.CalcOrdinaryCoherence)
                            {
                                // Each exponential update receives ExpAverages, not
                                // _currentAverageNumber, so the number of blocks seen so far does
                                // not enter these averages.
                                AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, Xresp);


                                // Calculate complex coherence
                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                {
                                    // Coherence is recomputed from the exponentially averaged
                                    // spectra, so it follows whatever weighting those averages
                                    // carry.
                                    Coherence.SetColumn(i, FRF.Calculate_Coherence(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2), AutoSpectrum.Column(_settings.RespRefCouples[i].Item1)));
                                }
                            }

                            if (_settings.CalcFRF)
                            {
                                // As in the Linear branch, FRF averages only when coherence has
                                // not, which keeps one update per block for each matrix.
                                if (!_settings.CalcOrdinaryCoherence) AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                if (!_settings.CalcOrdinaryCoherence) ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, Xresp);

                                // Calculate FRF
                                switch (_settings.FRFEstimator)
                                {
                                    case FRFEstimatorTypes.H1:
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                        }
                                        break;

                                    case FRFEstimatorTypes.H2:
                                        // Calculate reference cross-spectrum and average
                                        ReferenceCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ReferenceCrossSpectrum, Xref);
                                        // Same range-partitioned H2 loop as in the Linear case.
                                        // The reference cross-spectrum it reads was just updated
                                        // with ExpAverages.
                                        var dataparallels = Partitioner.Create(0, _settings.RespRefCouples.Length);
                                        Parallel.ForEach(dataparallels, (range, loopState) =>
                                        {
                                            for (int j = range.Item1; j < range.Item2; j++)
                                            {
                                                Frf.SetColumn(j, FRF.Calculate_H2(AutoSpectrum.Column(_settings.RespRefCouples[j].Item1), ReferenceCrossSpectrum.Column(j)));
                                            }
                                        });

                                        break;

                                    default:
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                        }
                                        break;
                                }
                            }

                            if (!_settings.CalcCrossSpectrum)
                            {
                                // Autospectrum-only update for configurations without coherence or
                                // FRF, again weighted by ExpAverages.
                                if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                            }
                            if (_settings.CalcCrossSpectrum)
                            {
                                // Mirrors the Linear trailing block. When cross-spectrum output is
                                // on and neither coherence nor FRF ran, both matrices are updated
                                // here, each exactly once.
                                if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, Xresp);
                            }
                            // Phase-assigned results here come from exponentially averaged
                            // spectra; otherwise the steps match the Linear branch.
                            if (_settings.CalcPhaseAssignedSpectrum)
                            {
                                for (int i = 0; i < refList.Count; i++)
                                {
                                    ResponsePhaseAssignedSpectrum.SetColumn(refList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(refList[i])));
                                }

                                for (int i = 0; i < respList.Count; i++)
                                {
                                    bool is_in_couples = false;
                                    int index_ref = -1;
                                    for (int j = 0; j < _settings.RespRefCouples.Length; j++)
                                    {
                                        if (_settings.RespRefCouples[j].Item1 == respList[i])
                                        {
                                            is_in_couples = true;
                                            index_ref = j;
                                            break;
                                        }
                                    }

                                    if (is_in_couples)
                                    {
                                        // Same first-matching-couple choice as in the Linear
                                        // branch; only the averages feeding it differ.
                                        ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i]), ResponseCrossSpectrum.Column(index_ref)));
                                    }
                                    else
                                    {
                                        ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i])));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // No-couple branch under exponential averaging: the reference loop
                            // runs zero times and every channel is windowed as a response.
                            for (int i = 0; i < refList.Count; i++)
                            {
                                switch (_settings.ReferenceWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                        break;

                                    default:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;
                                }
                            }
                            for (int i = 0; i < respList.Count; i++)
                            {
                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                        break;

                                    default:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;
                                }
                            }

                            // Window the time evolution to avoid bias errors
                            var X = FFT_Transform.Calculate(TimeBlockWindowed);

                            // Calcul the DFT autospectrum
                            var XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);
                            // In the no-couple branch only the autospectrum is updated, with the
                            // same ExpAverages weight.
                            AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                        }
                        // Exponential averaging reports elapsed time as n × (1 − Overlap) ×
                        // BlockLength, without the leading full block used by Linear and MaxHold.
                        // For n = 1, Overlap 0.5 and BlockLength 0.5 s it reports 0.25 s, where
                        // Linear would report 0.5 s.
                        OnResultsUpdated(_currentAverageNumber, _currentAverageNumber * (1 - _settings.Overlap) * _settings.BlockLength, 0.0);
                        // The counter still advances under exponential averaging. It feeds only
                        // the event here, not the averages.
                        _currentAverageNumber++;
                        break;

                    // Max hold
                    case AveragingTypes.MaxHold:
                        // MaxHold passes the block counter to Averaging.MaxHold, as Linear does.
                        // The windowing, transform and derived-result steps match the other
                        // averaging types.
                        if (refList.Count > 0)
                        {
                            for (int i = 0; i < refList.Count; i++)
                            {
                                switch (_settings.ReferenceWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                        break;

                                    default:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;
                                }
                            }
                            for (int i = 0; i < respList.Count; i++)
                            {
                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                        break;

                                    default:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;
                                }
                            }

                            // Window the time evolution to avoid bias errors
                            var X = FFT_Transform.Calculate(TimeBlockWindowed);

                            // Calcul the DFT autospectrum
                            var XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);

                            // Calculate mutual signals cross-spectrum
                            for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                            {
                                // Per-couple cross-spectrum for this block, built the same way as
                                // under Linear and Exponential, before any MaxHold update.
                                Xresp.SetColumn(i, CrossSpectrum.Calculate(X.Column(_settings.RespRefCouples[i].Item2), X.Column(_settings.RespRefCouples[i].Item1)));
                            }
                            Xref = CrossSpectrum.Conjugate(Xresp);

                            if (_settings.CalcOrdinaryCoherence)
                            {
                                // Both coherence inputs are updated through MaxHold with the
                                // current block number before coherence is recomputed from them.
                                AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                                ResponseCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseCrossSpectrum, Xresp);


                                // Calculate complex coherence
                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                {
                                    Coherence.SetColumn(i, FRF.Calculate_Coherence(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2), AutoSpectrum.Column(_settings.RespRefCouples[i].Item1)));
                                }
                            }

                            if (_settings.CalcFRF)
                            {
                                if (!_settings.CalcOrdinaryCoherence) AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                                // FRF updates the cross-spectrum only when the coherence step has
                                // not already done so for this block.
                                if (!_settings.CalcOrdinaryCoherence) ResponseCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseCrossSpectrum, Xresp);

                                // Calculate FRF
                                switch (_settings.FRFEstimator)
                                {
                                    case FRFEstimatorTypes.H1:
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                        }
                                        break;

                                    case FRFEstimatorTypes.H2:
                                        // Calculate reference cross-spectrum and average
                                        ReferenceCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ReferenceCrossSpectrum, Xref);
                                        // Same partitioned H2 computation; ReferenceCrossSpectrum
                                        // here was just updated through MaxHold.
                                        var dataparallels = Partitioner.Create(0, _settings.RespRefCouples.Length);
                                        Parallel.ForEach(dataparallels, (range, loopState) =>
                                        {
                                            for (int j = range.Item1; j < range.Item2; j++)
                                            {
                                                Frf.SetColumn(j, FRF.Calculate_H2(AutoSpectrum.Column(_settings.RespRefCouples[j].Item1), ReferenceCrossSpectrum.Column(j)));
                                            }
                                        });

                                        break;

                                    default:
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                        }
                                        break;
                                }
                            }

                            // MaxHold folds the two trailing autospectrum checks of the other
                            // branches into one condition with the same effect: the autospectrum
                            // is updated here only when neither coherence nor FRF did it.
                            if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                            if (_settings.CalcCrossSpectrum)
                            {
                                // The cross-spectrum is updated here only when cross-spectrum
                                // output is the sole reason it exists in this block's updates.
                                if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseCrossSpectrum, Xresp);
                            }
                            // Phase-assigned results are rebuilt from the MaxHold results once all
                            // updates for the block are in place.
                            if (_settings.CalcPhaseAssignedSpectrum)
                            {
                                for (int i = 0; i < refList.Count; i++)
                                {
                                    ResponsePhaseAssignedSpectrum.SetColumn(refList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(refList[i])));
                                }

                                for (int i = 0; i < respList.Count; i++)
                                {
                                    bool is_in_couples = false;
                                    int index_ref = -1;
                                    for (int j = 0; j < _settings.RespRefCouples.Length; j++)
                                    {
                                        if (_settings.RespRefCouples[j].Item1 == respList[i])
                                        {
                                            is_in_couples = true;
                                            index_ref = j;
                                            break;
                                        }
                                    }

                                    if (is_in_couples)
                                    {
                                        ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i]), ResponseCrossSpectrum.Column(index_ref)));
                                    }
                                    else
                                    {
                                        ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i])));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // No-couple MaxHold branch: refList is empty, so only the response
                            // loop windows channels.
                            for (int i = 0; i < refList.Count; i++)
                            {
                                switch (_settings.ReferenceWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                        break;

                                    default:
                                        TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                        break;
                                }
                            }
                            for (int i = 0; i < respList.Count; i++)
                            {
                                switch (_settings.ResponseWeightingType)
                                {
                                    case WeightingTypes.Uniform:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Hanning:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.KaiserBessel:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                        break;

                                    case WeightingTypes.Flattop:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                        break;

                                    default:
                                        TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                        break;
                                }
                            }

                            // Window the time evolution to avoid bias errors
                            var X = FFT_Transform.Calculate(TimeBlockWindowed);

                            // Calcul the DFT autospectrum
                            var XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);
                            // Only the autospectrum goes through MaxHold when there are no
                            // couples.
                            AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                        }
                        // MaxHold reports elapsed time with the same formula as Linear. For n = 1
                        // that is exactly one BlockLength, whatever the overlap.
                        OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
                        // Advances the block counter, which the next MaxHold update receives.
                        _currentAverageNumber++;
                        break;
                }
            }
            else
            {
                // Integer number of incoming chunks per block. BlockSize 1024 with 256-row chunks
                // gives 4. 300-row chunks give 3, filling rows 0–899 and leaving rows 900–1023 as
                // they were. 600 rows give 1 and 2048 rows give 0, and both take the multi-block
                // path. A matrix with zero rows makes this integer division throw
                // DivideByZeroException.
                int block_filling = _settings.BlockSize / TimeData.RowCount;
                // Chunk gathering applies only when at least two chunks fit in a block, that is
                // when RowCount ≤ BlockSize / 2.
                if (block_filling > 1)
                {
                    // Copies the chunk, all of its columns, into rows starting at _idx × RowCount.
                    // With 256-row chunks, the fourth call (_idx 3) lands at rows 768–1023. The
                    // offset uses this call's row count, so chunk sizes must stay the same while a
                    // block is being assembled.
                    TimeBlock.SetSubMatrix(_idx * TimeData.RowCount, TimeData.RowCount, 0, TimeData.ColumnCount, TimeData);
                    // After this chunk is counted, processing happens only on the call whose chunk
                    // completes the block; earlier calls return without an event. _idx is reset
                    // before the processing work, so even if that work throws, the next chunk
                    // starts a new block at row 0.
                    _idx++;

                    // Full algorithm
                    if (_idx == block_filling)
                    {
                        // Reset the buffer index
                        _idx = 0;

                        // Window temporal evolution with the chosen window type
                        var TimeBlockWindowed = TimeBlock.Clone();
                        // X and XAuto are declared once for all averaging cases and are assigned
                        // in each branch before they are used.
                        Matrix<Complex> X;
                        Matrix<double> XAuto;
                        Matrix<Complex> Xresp = null;
                        Matrix<Complex> Xref = null;
                        // Allocated once per completed block. As in the whole-block path, they
                        // stay null without couples and are then never read.
                        if (_settings.RespRefCouples != null)
                        {
                            if (_settings.RespRefCouples.Length > 0)
                            {
                                Xresp = Matrix<Complex>.Build.Dense((_settings.BlockSize / 2 + 1), _settings.RespRefCouples.Length);
                                Xref = Matrix<Complex>.Build.Dense((_settings.BlockSize / 2 + 1), _settings.RespRefCouples.Length);
                            }
                        }

                        // Processing
                        switch (_settings.AveragingType)
                        {
                            // Linear
                            case AveragingTypes.Linear:
                                // From here the assembled block follows the same structure as a
                                // block delivered whole: windowing per channel role, one
                                // transform, then averaging and derived results.
                                if (refList.Count > 0)
                                {
                                    // Windows are taken from the assembled TimeBlock, which keeps
                                    // the raw chunk data. Only the clone is modified.
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    // Response windowing for the assembled block, with the same
                                    // uniform fallback for unhandled types.
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);

                                    // Calculate mutual signals cross-spectrum
                                    for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                    {
                                        // Xresp is non-null here because this branch requires a
                                        // reference channel, which exists only when couples were
                                        // given.
                                        Xresp.SetColumn(i, CrossSpectrum.Calculate(X.Column(_settings.RespRefCouples[i].Item2), X.Column(_settings.RespRefCouples[i].Item1)));
                                    }
                                    // Conjugated copy for the H2 estimator, rebuilt for every
                                    // assembled block.
                                    Xref = CrossSpectrum.Conjugate(Xresp);

                                    if (_settings.CalcOrdinaryCoherence)
                                    {
                                        // With coherence enabled, this step alone updates both
                                        // averages for the assembled block, using the current
                                        // block number.
                                        AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                        ResponseCrossSpectrum = Averaging.Linear(_currentAverageNumber, ResponseCrossSpectrum, Xresp);


                                        // Calculate complex coherence
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            // Coherence for couple i is rebuilt from the updated
                                            // averages, with reference autospectrum and response
                                            // autospectrum as its second and third inputs.
                                            Coherence.SetColumn(i, FRF.Calculate_Coherence(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2), AutoSpectrum.Column(_settings.RespRefCouples[i].Item1)));
                                        }
                                    }

                                    if (_settings.CalcFRF)
                                    {
                                        // Guarded averaging, so a block already folded in by the
                                        // coherence step is not folded in again.
                                        if (!_settings.CalcOrdinaryCoherence) AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                        if (!_settings.CalcOrdinaryCoherence) ResponseCrossSpectrum = Averaging.Linear(_currentAverageNumber, ResponseCrossSpectrum, Xresp);

                                        // Calculate FRF
                                        switch (_settings.FRFEstimator)
                                        {
                                            case FRFEstimatorTypes.H1:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;

                                            case FRFEstimatorTypes.H2:
                                                // Calculate reference cross-spectrum and average
                                                ReferenceCrossSpectrum = Averaging.Linear(_currentAverageNumber, ReferenceCrossSpectrum, Xref);
                                                // Partitioned H2 loop over couples. Each worker
                                                // writes only its own Frf columns, and the call
                                                // returns once all columns are written.
                                                var dataparallels = Partitioner.Create(0, _settings.RespRefCouples.Length);
                                                Parallel.ForEach(dataparallels, (range, loopState) =>
                                                {
                                                    for (int j = range.Item1; j < range.Item2; j++)
                                                    {
                                                        // H2 inputs for couple j: the response channel's
                                                        // autospectrum and the averaged reference
                                                        // cross-spectrum column j.
                                                        Frf.SetColumn(j, FRF.Calculate_H2(AutoSpectrum.Column(_settings.RespRefCouples[j].Item1), ReferenceCrossSpectrum.Column(j)));
                                                    }
                                                });

                                                break;

                                            default:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;
                                        }
                                    }

                                    // Trailing updates for configurations where neither coherence
                                    // nor FRF has already averaged this block.
                                    if (!_settings.CalcCrossSpectrum)
                                    {
                                        if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                    }
                                    if (_settings.CalcCrossSpectrum)
                                    {
                                        if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                        // The cross-spectrum is averaged here only when
                                        // cross-spectrum output is requested on its own.
                                        if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.Linear(_currentAverageNumber, ResponseCrossSpectrum, Xresp);
                                    }
                                    // Phase-assigned results for the assembled block, computed
                                    // after all averaging.
                                    if (_settings.CalcPhaseAssignedSpectrum)
                                    {
                                        for (int i = 0; i < refList.Count; i++)
                                        {
                                            ResponsePhaseAssignedSpectrum.SetColumn(refList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(refList[i])));
                                        }

                                        // Per-response lookup of the first couple naming the
                                        // channel; unmatched channels fall back to the
                                        // autospectrum-only overload.
                                        for (int i = 0; i < respList.Count; i++)
                                        {
                                            bool is_in_couples = false;
                                            int index_ref = -1;
                                            for (int j = 0; j < _settings.RespRefCouples.Length; j++)
                                            {
                                                if (_settings.RespRefCouples[j].Item1 == respList[i])
                                                {
                                                    is_in_couples = true;
                                                    index_ref = j;
                                                    break;
                                                }
                                            }

                                            if (is_in_couples)
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i]), ResponseCrossSpectrum.Column(index_ref)));
                                            }
                                            else
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i])));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // No-couple branch for an assembled block: only the response
                                    // loop does work, covering every channel.
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);
                                    // Autospectrum-only Linear update for the assembled block.
                                    AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                }
                                // The event fires once per completed block, so with 256-row chunks
                                // and BlockSize 1024 it fires on every fourth call. TimeBlock
                                // keeps the finished block until the next chunk begins overwriting
                                // it.
                                OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
                                // Counts completed blocks, not chunks. The three intermediate
                                // calls leave it unchanged.
                                _currentAverageNumber++;
                                break;

                            // Exponential
                            case AveragingTypes.Exponential:
                                // Exponential case for an assembled block; averaging calls receive
                                // ExpAverages rather than the counter.
                                if (refList.Count > 0)
                                {
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);

                                    // Calculate mutual signals cross-spectrum
                                    for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                    {
                                        Xresp.SetColumn(i, CrossSpectrum.Calculate(X.Column(_settings.RespRefCouples[i].Item2), X.Column(_settings.RespRefCouples[i].Item1)));
                                    }
                                    Xref = CrossSpectrum.Conjugate(Xresp);

                                    if (_settings.CalcOrdinaryCoherence)
                                    {
                                        // Coherence inputs updated exponentially for the assembled
                                        // block.
                                        AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                        ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, Xresp);


                                        // Calculate complex coherence
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            Coherence.SetColumn(i, FRF.Calculate_Coherence(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2), AutoSpectrum.Column(_settings.RespRefCouples[i].Item1)));
                                        }
                                    }

                                    if (_settings.CalcFRF)
                                    {
                                        // FRF-side exponential updates run only when coherence has
                                        // not already performed them.
                                        if (!_settings.CalcOrdinaryCoherence) AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                        if (!_settings.CalcOrdinaryCoherence) ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, Xresp);

                                        // Calculate FRF
                                        switch (_settings.FRFEstimator)
                                        {
                                            case FRFEstimatorTypes.H1:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;

                                            case FRFEstimatorTypes.H2:
                                                // Calculate reference cross-spectrum and average
                                                ReferenceCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ReferenceCrossSpectrum, Xref);
                                                // Partitioned H2 loop reading the exponentially
                                                // updated reference cross-spectrum.
                                                var dataparallels = Partitioner.Create(0, _settings.RespRefCouples.Length);
                                                Parallel.ForEach(dataparallels, (range, loopState) =>
                                                {
                                                    for (int j = range.Item1; j < range.Item2; j++)
                                                    {
                                                        Frf.SetColumn(j, FRF.Calculate_H2(AutoSpectrum.Column(_settings.RespRefCouples[j].Item1), ReferenceCrossSpectrum.Column(j)));
                                                    }
                                                });

                                                break;

                                            default:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;
                                        }
                                    }

                                    if (!_settings.CalcCrossSpectrum)
                                    {
                                        // Autospectrum-only exponential update, reached when
                                        // neither coherence nor FRF is enabled.
                                        if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                    }
                                    if (_settings.CalcCrossSpectrum)
                                    {
                                        if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                        if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, Xresp);
                                    }
                                    // Phase-assigned spectra rebuilt from the exponential averages
                                    // of the assembled block.
                                    if (_settings.CalcPhaseAssignedSpectrum)
                                    {
                                        for (int i = 0; i < refList.Count; i++)
                                        {
                                            ResponsePhaseAssignedSpectrum.SetColumn(refList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(refList[i])));
                                        }

                                        for (int i = 0; i < respList.Count; i++)
                                        {
                                            bool is_in_couples = false;
                                            int index_ref = -1;
                                            for (int j = 0; j < _settings.RespRefCouples.Length; j++)
                                            {
                                                if (_settings.RespRefCouples[j].Item1 == respList[i])
                                                {
                                                    is_in_couples = true;
                                                    index_ref = j;
                                                    break;
                                                }
                                            }

                                            if (is_in_couples)
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i]), ResponseCrossSpectrum.Column(index_ref)));
                                            }
                                            else
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i])));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // No-couple exponential branch: all channels are windowed as
                                    // responses.
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);
                                    // Only the autospectrum is updated, with weight ExpAverages.
                                    AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                }
                                // Same exponential elapsed-time formula as for a block delivered
                                // whole: n × (1 − Overlap) × BlockLength.
                                OnResultsUpdated(_currentAverageNumber, _currentAverageNumber * (1 - _settings.Overlap) * _settings.BlockLength, 0.0);
                                _currentAverageNumber++;
                                break;

                            // Max hold
                            case AveragingTypes.MaxHold:
                                // MaxHold case for an assembled block, passing the block counter
                                // to each update.
                                if (refList.Count > 0)
                                {
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);

                                    // Calculate mutual signals cross-spectrum
                                    for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                    {
                                        Xresp.SetColumn(i, CrossSpectrum.Calculate(X.Column(_settings.RespRefCouples[i].Item2), X.Column(_settings.RespRefCouples[i].Item1)));
                                    }
                                    Xref = CrossSpectrum.Conjugate(Xresp);

                                    if (_settings.CalcOrdinaryCoherence)
                                    {
                                        // Both coherence inputs go through MaxHold before
                                        // coherence is recomputed.
                                        AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                                        ResponseCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseCrossSpectrum, Xresp);


                                        // Calculate complex coherence
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            Coherence.SetColumn(i, FRF.Calculate_Coherence(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2), AutoSpectrum.Column(_settings.RespRefCouples[i].Item1)));
                                        }
                                    }

                                    if (_settings.CalcFRF)
                                    {
                                        // Skipped when the coherence step already updated these
                                        // matrices for this block.
                                        if (!_settings.CalcOrdinaryCoherence) AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                                        if (!_settings.CalcOrdinaryCoherence) ResponseCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseCrossSpectrum, Xresp);

                                        // Calculate FRF
                                        switch (_settings.FRFEstimator)
                                        {
                                            case FRFEstimatorTypes.H1:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;

                                            case FRFEstimatorTypes.H2:
                                                // Calculate reference cross-spectrum and average
                                                ReferenceCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ReferenceCrossSpectrum, Xref);
                                                // Same parallel H2 computation; the range
                                                // partitioner splits couple indices into contiguous
                                                // spans.
                                                var dataparallels = Partitioner.Create(0, _settings.RespRefCouples.Length);
                                                Parallel.ForEach(dataparallels, (range, loopState) =>
                                                {
                                                    for (int j = range.Item1; j < range.Item2; j++)
                                                    {
                                                        Frf.SetColumn(j, FRF.Calculate_H2(AutoSpectrum.Column(_settings.RespRefCouples[j].Item1), ReferenceCrossSpectrum.Column(j)));
                                                    }
                                                });

                                                break;

                                            default:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;
                                        }
                                    }

                                    // The single MaxHold trailing check: the autospectrum is
                                    // updated here only if coherence and FRF are both off.
                                    if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                                    if (_settings.CalcCrossSpectrum)
                                    {
                                        if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseCrossSpectrum, Xresp);
                                    }
                                    // Phase-assigned results from the MaxHold results, after every
                                    // update for the block.
                                    if (_settings.CalcPhaseAssignedSpectrum)
                                    {
                                        for (int i = 0; i < refList.Count; i++)
                                        {
                                            ResponsePhaseAssignedSpectrum.SetColumn(refList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(refList[i])));
                                        }

                                        for (int i = 0; i < respList.Count; i++)
                                        {
                                            bool is_in_couples = false;
                                            int index_ref = -1;
                                            for (int j = 0; j < _settings.RespRefCouples.Length; j++)
                                            {
                                                if (_settings.RespRefCouples[j].Item1 == respList[i])
                                                {
                                                    is_in_couples = true;
                                                    index_ref = j;
                                                    break;
                                                }
                                            }

                                            if (is_in_couples)
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i]), ResponseCrossSpectrum.Column(index_ref)));
                                            }
                                            else
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i])));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // No-couple MaxHold branch for an assembled block.
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);
                                    // Autospectrum-only MaxHold update.
                                    AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                                }
                                // Elapsed time uses the same formula as Linear.
                                OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
                                // Advances the block counter after the event.
                                _currentAverageNumber++;
                                break;
                        }
                    }
                }
                else
                {
                    // Number of whole blocks that fit in the input. 2500 rows with BlockSize 1024
                    // give 2 blocks, rows 0–1023 and 1024–2047, and the last 452 rows are dropped
                    // rather than kept for the next call. Inputs with more than BlockSize / 2 but
                    // fewer than BlockSize rows give 0 and produce no result and no event.
                    int block_maxi = TimeData.RowCount / _settings.BlockSize;
                    // Blocks are cut back to back without overlap and processed in input order,
                    // each going through the full averaging step before the next.
                    for (int block = 0; block < block_maxi; block++)
                    {
                        // Each block replaces TimeBlock with its own rows and the first NbChannels
                        // columns. After the loop, TimeBlock holds the last block of the input.
                        TimeBlock = TimeData.SubMatrix(block * _settings.BlockSize, _settings.BlockSize, 0, _nbChannels);

                        // Window temporal evolution with the chosen window type
                        Matrix<double> TimeBlockWindowed = TimeBlock.Clone();
                        // Fresh scratch matrices are declared per block, so per-block
                        // cross-spectra never carry over; only the averaged properties link
                        // consecutive blocks.
                        Matrix<Complex> X;
                        Matrix<double> XAuto;
                        Matrix<Complex> Xresp = null;
                        Matrix<Complex> Xref = null;
                        // Same guard as in the other paths: per-block cross-spectrum storage
                        // exists only when couples were given.
                        if (_settings.RespRefCouples != null)
                        {
                            if (_settings.RespRefCouples.Length > 0)
                            {
                                Xresp = Matrix<Complex>.Build.Dense((_settings.BlockSize / 2 + 1), _settings.RespRefCouples.Length);
                                Xref = Matrix<Complex>.Build.Dense((_settings.BlockSize / 2 + 1), _settings.RespRefCouples.Length);
                            }
                        }

                        // Processing
                        switch (_settings.AveragingType)
                        {
                            // Linear
                            case AveragingTypes.Linear:
                                // Each block from a long input follows the same Linear steps as a
                                // block delivered whole, with the counter rising by one per block.
                                if (refList.Count > 0)
                                {
                                    // Reference windowing for this block of the long input, read
                                    // from the raw block.
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);

                                    // Calculate mutual signals cross-spectrum
                                    for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                    {
                                        // Per-block cross-spectrum for couple i, reference first
                                        // and response second.
                                        Xresp.SetColumn(i, CrossSpectrum.Calculate(X.Column(_settings.RespRefCouples[i].Item2), X.Column(_settings.RespRefCouples[i].Item1)));
                                    }
                                    // Conjugate kept for the H2 estimator only.
                                    Xref = CrossSpectrum.Conjugate(Xresp);

                                    if (_settings.CalcOrdinaryCoherence)
                                    {
                                        // Coherence step updates both averages with the running
                                        // block number.
                                        AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                        ResponseCrossSpectrum = Averaging.Linear(_currentAverageNumber, ResponseCrossSpectrum, Xresp);


                                        // Calculate complex coherence
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            // Coherence for each couple is rebuilt from the
                                            // updated averages after every block of the input.
                                            Coherence.SetColumn(i, FRF.Calculate_Coherence(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2), AutoSpectrum.Column(_settings.RespRefCouples[i].Item1)));
                                        }
                                    }

                                    if (_settings.CalcFRF)
                                    {
                                        if (!_settings.CalcOrdinaryCoherence) AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                        // Guarded so a block of a long input enters the
                                        // cross-spectrum average once.
                                        if (!_settings.CalcOrdinaryCoherence) ResponseCrossSpectrum = Averaging.Linear(_currentAverageNumber, ResponseCrossSpectrum, Xresp);

                                        // Calculate FRF
                                        switch (_settings.FRFEstimator)
                                        {
                                            case FRFEstimatorTypes.H1:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;

                                            case FRFEstimatorTypes.H2:
                                                // Calculate reference cross-spectrum and average
                                                ReferenceCrossSpectrum = Averaging.Linear(_currentAverageNumber, ReferenceCrossSpectrum, Xref);
                                                // Partitioned H2 loop, run once per block of the
                                                // input.
                                                var dataparallels = Partitioner.Create(0, _settings.RespRefCouples.Length);
                                                // Parallel.ForEach completes before the next block
                                                // starts, so blocks never overlap in time.
                                                Parallel.ForEach(dataparallels, (range, loopState) =>
                                                {
                                                    for (int j = range.Item1; j < range.Item2; j++)
                                                    {
                                                        Frf.SetColumn(j, FRF.Calculate_H2(AutoSpectrum.Column(_settings.RespRefCouples[j].Item1), ReferenceCrossSpectrum.Column(j)));
                                                    }
                                                });

                                                break;

                                            default:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;
                                        }
                                    }

                                    // Autospectrum update when neither coherence nor FRF performed
                                    // it, in the merged single-condition form.
                                    if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                    if (_settings.CalcCrossSpectrum)
                                    {
                                        // Cross-spectrum update reached only when cross-spectrum
                                        // output is requested on its own.
                                        if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.Linear(_currentAverageNumber, ResponseCrossSpectrum, Xresp);
                                    }
                                    // Phase-assigned results refreshed after every block of the
                                    // input, not only after the last one.
                                    if (_settings.CalcPhaseAssignedSpectrum)
                                    {
                                        for (int i = 0; i < refList.Count; i++)
                                        {
                                            ResponsePhaseAssignedSpectrum.SetColumn(refList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(refList[i])));
                                        }

                                        for (int i = 0; i < respList.Count; i++)
                                        {
                                            bool is_in_couples = false;
                                            int index_ref = -1;
                                            for (int j = 0; j < _settings.RespRefCouples.Length; j++)
                                            {
                                                if (_settings.RespRefCouples[j].Item1 == respList[i])
                                                {
                                                    is_in_couples = true;
                                                    index_ref = j;
                                                    break;
                                                }
                                            }

                                            if (is_in_couples)
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i]), ResponseCrossSpectrum.Column(index_ref)));
                                            }
                                            else
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i])));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // No-couple Linear branch for each block of a long input.
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);
                                    // Autospectrum-only Linear update for this block.
                                    AutoSpectrum = Averaging.Linear(_currentAverageNumber, AutoSpectrum, XAuto);
                                }
                                // One event per block inside this loop, all on the same call. A
                                // 2500-row input with BlockSize 1024 raises two events with
                                // consecutive average numbers before Processing returns.
                                OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
                                // The counter rises inside the loop, so the second block of the
                                // same input is averaged with the next number.
                                _currentAverageNumber++;
                                break;

                            // Exponential
                            case AveragingTypes.Exponential:
                                // Exponential case for each block of a long input.
                                if (refList.Count > 0)
                                {
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);

                                    // Calculate mutual signals cross-spectrum
                                    for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                    {
                                        Xresp.SetColumn(i, CrossSpectrum.Calculate(X.Column(_settings.RespRefCouples[i].Item2), X.Column(_settings.RespRefCouples[i].Item1)));
                                    }
                                    Xref = CrossSpectrum.Conjugate(Xresp);

                                    if (_settings.CalcOrdinaryCoherence)
                                    {
                                        // Coherence inputs updated with ExpAverages for this
                                        // block.
                                        AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                        ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, Xresp);


                                        // Calculate complex coherence
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            Coherence.SetColumn(i, FRF.Calculate_Coherence(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2), AutoSpectrum.Column(_settings.RespRefCouples[i].Item1)));
                                        }
                                    }

                                    if (_settings.CalcFRF)
                                    {
                                        if (!_settings.CalcOrdinaryCoherence) AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                        if (!_settings.CalcOrdinaryCoherence) ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, Xresp);

                                        // Calculate FRF
                                        switch (_settings.FRFEstimator)
                                        {
                                            case FRFEstimatorTypes.H1:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;

                                            case FRFEstimatorTypes.H2:
                                                // Calculate reference cross-spectrum and average
                                                ReferenceCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ReferenceCrossSpectrum, Xref);
                                                // Partitioned H2 loop over couples, run after the
                                                // exponential update of the reference
                                                // cross-spectrum.
                                                var dataparallels = Partitioner.Create(0, _settings.RespRefCouples.Length);
                                                Parallel.ForEach(dataparallels, (range, loopState) =>
                                                {
                                                    for (int j = range.Item1; j < range.Item2; j++)
                                                    {
                                                        Frf.SetColumn(j, FRF.Calculate_H2(AutoSpectrum.Column(_settings.RespRefCouples[j].Item1), ReferenceCrossSpectrum.Column(j)));
                                                    }
                                                });

                                                break;

                                            default:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;
                                        }
                                    }

                                    // Autospectrum-only exponential update when coherence and FRF
                                    // are off.
                                    if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                    if (_settings.CalcCrossSpectrum)
                                    {
                                        if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.Exponential(_settings.ExpAverages, ResponseCrossSpectrum, Xresp);
                                    }
                                    // Phase-assigned results from the exponential averages,
                                    // refreshed per block.
                                    if (_settings.CalcPhaseAssignedSpectrum)
                                    {
                                        for (int i = 0; i < refList.Count; i++)
                                        {
                                            ResponsePhaseAssignedSpectrum.SetColumn(refList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(refList[i])));
                                        }

                                        for (int i = 0; i < respList.Count; i++)
                                        {
                                            bool is_in_couples = false;
                                            int index_ref = -1;
                                            for (int j = 0; j < _settings.RespRefCouples.Length; j++)
                                            {
                                                if (_settings.RespRefCouples[j].Item1 == respList[i])
                                                {
                                                    is_in_couples = true;
                                                    index_ref = j;
                                                    break;
                                                }
                                            }

                                            if (is_in_couples)
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i]), ResponseCrossSpectrum.Column(index_ref)));
                                            }
                                            else
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i])));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // No-couple exponential branch for a block of a long input.
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);
                                    // Only the autospectrum is updated, weighted by ExpAverages.
                                    AutoSpectrum = Averaging.Exponential(_settings.ExpAverages, AutoSpectrum, XAuto);
                                }
                                // Exponential elapsed time for this block, using the counter value
                                // before it is incremented.
                                OnResultsUpdated(_currentAverageNumber, _currentAverageNumber * (1 - _settings.Overlap) * _settings.BlockLength, 0.0);
                                _currentAverageNumber++;
                                break;

                            // Max hold
                            case AveragingTypes.MaxHold:
                                // MaxHold case for each block of a long input.
                                if (refList.Count > 0)
                                {
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);

                                    // Calculate mutual signals cross-spectrum
                                    for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                    {
                                        Xresp.SetColumn(i, CrossSpectrum.Calculate(X.Column(_settings.RespRefCouples[i].Item2), X.Column(_settings.RespRefCouples[i].Item1)));
                                    }
                                    Xref = CrossSpectrum.Conjugate(Xresp);

                                    if (_settings.CalcOrdinaryCoherence)
                                    {
                                        // Both coherence inputs go through MaxHold with the
                                        // running block number.
                                        AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                                        ResponseCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseCrossSpectrum, Xresp);


                                        // Calculate complex coherence
                                        for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                        {
                                            Coherence.SetColumn(i, FRF.Calculate_Coherence(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2), AutoSpectrum.Column(_settings.RespRefCouples[i].Item1)));
                                        }
                                    }

                                    if (_settings.CalcFRF)
                                    {
                                        if (!_settings.CalcOrdinaryCoherence) AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                                        if (!_settings.CalcOrdinaryCoherence) ResponseCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseCrossSpectrum, Xresp);

                                        // Calculate FRF
                                        switch (_settings.FRFEstimator)
                                        {
                                            case FRFEstimatorTypes.H1:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;

                                            case FRFEstimatorTypes.H2:
                                                // Calculate reference cross-spectrum and average
                                                ReferenceCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ReferenceCrossSpectrum, Xref);
                                                // Partitioned H2 loop over couples using the MaxHold
                                                // reference cross-spectrum.
                                                var dataparallels = Partitioner.Create(0, _settings.RespRefCouples.Length);
                                                Parallel.ForEach(dataparallels, (range, loopState) =>
                                                {
                                                    for (int j = range.Item1; j < range.Item2; j++)
                                                    {
                                                        Frf.SetColumn(j, FRF.Calculate_H2(AutoSpectrum.Column(_settings.RespRefCouples[j].Item1), ReferenceCrossSpectrum.Column(j)));
                                                    }
                                                });

                                                break;

                                            default:
                                                for (int i = 0; i < _settings.RespRefCouples.Length; i++)
                                                {
                                                    Frf.SetColumn(i, FRF.Calculate_H1(ResponseCrossSpectrum.Column(i), AutoSpectrum.Column(_settings.RespRefCouples[i].Item2)));
                                                }
                                                break;
                                        }
                                    }

                                    // Merged trailing autospectrum update for configurations
                                    // without coherence or FRF.
                                    if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                                    if (_settings.CalcCrossSpectrum)
                                    {
                                        if (!_settings.CalcOrdinaryCoherence && !_settings.CalcFRF) ResponseCrossSpectrum = Averaging.MaxHold(_currentAverageNumber, ResponseCrossSpectrum, Xresp);
                                    }
                                    // Phase-assigned results from the MaxHold results, per block.
                                    if (_settings.CalcPhaseAssignedSpectrum)
                                    {
                                        for (int i = 0; i < refList.Count; i++)
                                        {
                                            ResponsePhaseAssignedSpectrum.SetColumn(refList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(refList[i])));
                                        }

                                        for (int i = 0; i < respList.Count; i++)
                                        {
                                            bool is_in_couples = false;
                                            int index_ref = -1;
                                            for (int j = 0; j < _settings.RespRefCouples.Length; j++)
                                            {
                                                if (_settings.RespRefCouples[j].Item1 == respList[i])
                                                {
                                                    is_in_couples = true;
                                                    index_ref = j;
                                                    break;
                                                }
                                            }

                                            if (is_in_couples)
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i]), ResponseCrossSpectrum.Column(index_ref)));
                                            }
                                            else
                                            {
                                                ResponsePhaseAssignedSpectrum.SetColumn(respList[i], Utility.CalculatePhaseAssignedSpectrum(AutoSpectrum.Column(respList[i])));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // No-couple MaxHold branch for a block of a long input.
                                    for (int i = 0; i < refList.Count; i++)
                                    {
                                        switch (_settings.ReferenceWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Hanning(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(refList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Flattop(TimeBlock.Column(refList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(refList[i], Time_Windowing.Uniform(TimeBlock.Column(refList[i])));
                                                break;
                                        }
                                    }
                                    for (int i = 0; i < respList.Count; i++)
                                    {
                                        switch (_settings.ResponseWeightingType)
                                        {
                                            case WeightingTypes.Uniform:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Hanning:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Hanning(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.KaiserBessel:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.KaiserBessel(TimeBlock.Column(respList[i])));
                                                break;

                                            case WeightingTypes.Flattop:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Flattop(TimeBlock.Column(respList[i])));
                                                break;

                                            default:
                                                TimeBlockWindowed.SetColumn(respList[i], Time_Windowing.Uniform(TimeBlock.Column(respList[i])));
                                                break;
                                        }
                                    }

                                    // Window the time evolution to avoid bias errors
                                    X = FFT_Transform.Calculate(TimeBlockWindowed);

                                    // Calcul the DFT autospectrum
                                    XAuto = SignalProcessing.Library.AutoSpectrum.Calculate(X);
                                    // Autospectrum-only MaxHold update.
                                    AutoSpectrum = Averaging.MaxHold(_currentAverageNumber, AutoSpectrum, XAuto);
                                }
                                // Elapsed time with the Linear-style formula.
                                OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0.0);
                                // Advances the counter before the next block of this input.
                                _currentAverageNumber++;
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processing of the time data buffer
        /// </summary>
        /// <param name="TimeData">Samples matrix</param>
        public void Processing(double[,] TimeData)
        {
            // Builds a dense matrix whose rows come from the array's first dimension (samples) and
            // whose columns come from its second (channels). The same row-count rules then apply
            // as for a matrix input.
            Matrix<double> TimeData_ = Matrix<double>.Build.DenseOfArray(TimeData);
            // Delegates to the matrix overload, so all three input paths, the counter and the
            // event behave identically for array input.
            Processing(TimeData_);
        }

        /// <summary>
        /// Signature of ResultsUpdated handlers: the processor instance as sender and arguments
        /// built from the average number, elapsed time and start time passed to OnResultsUpdated.
        /// </summary>
        public delegate void ResultsUpdatedEventHandler(object sender, ResultsUpdatedArgs e);
    }
}
