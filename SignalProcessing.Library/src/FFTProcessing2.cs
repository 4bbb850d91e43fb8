/*
 * Turns successive blocks of multichannel time samples into running averages of spectral matrices,
 * plus results derived from them. The constructor checks the settings and splits the channels into
 * references and responses. It then builds the time and frequency axes and allocates one matrix
 * per frequency bin for each requested quantity. Each Run call separates the reference columns
 * from the response columns, windows and transforms them, and forms this block's cross spectra. It
 * folds those into the stored averages, recomputes FRFs, coherences and principal forces from the
 * averages, and raises ResultsUpdated. The accessor methods copy one entry per bin out of the
 * stored arrays, so they reflect every block Run has processed so far.
 */
#region Using directives

using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using MathNet.Numerics.LinearAlgebra.Complex;
using System.Numerics;
using System;
using System.Collections.Concurrent; //Partitioner
using System.Threading.Tasks; //Parallel


#endregion

namespace SignalProcessing.Library
{
    /// <summary>
    /// Instance state carries across Run calls: the stored spectral averages and the block counter
    /// persist, so one instance accumulates one measurement, and a fresh instance is needed to
    /// restart averaging from block 1.
    /// </summary>
    internal class FFTProcessing2
    {
        #region Private fields

        private readonly FFTSettings _settings;
        private readonly int _nbChannels;
        /// <summary>
        /// Count of reference channels, taken from the length of ReferenceSignalsIndexes, or 0 when
        /// that array is null; it decides which spectral arrays exist and which branches of Run
        /// execute.
        /// </summary>
        private readonly int _nbRefs;
        /// <summary>
        /// Every channel not listed as a reference is a response, so with 6 channels and references
        /// {1, 2} there are 4 responses, kept in their original column order.
        /// </summary>
        private readonly int _nbResps;

        /// <summary>
        /// One-based number of the block the next Run call will process; it starts at 1, is passed
        /// to linear and max-hold averaging as the block count, and rises by one at the end of
        /// every Run.
        /// </summary>
        private int _currentAverageNumber;

        #endregion

        #region Private, auxiliary, internal fields

        //Averaged spectral density matrices (from 0 Hz to Fs/2, so, on Nfft/2+1 frequency points)
        private Matrix<Complex>[] _Gxx;
        /// <summary>
        /// Per-bin matrix shapes: _Gxx is references by references, _Gxy responses by references,
        /// _Gyy responses by responses and _Gyx references by responses. Without references only
        /// _Gyy exists and the other three stay null.
        /// </summary>
        private Matrix<Complex>[] _Gxy;
        private Matrix<Complex>[] _Gyy;
        private Matrix<Complex>[] _Gyx;

        //FRFs (2D matrix: rows = responses; columns = references) (from 0 Hz to Fs/2, so, on Nfft/2+1 frequency points)
        private Matrix<Complex>[] _FRF;

        //Ordinary coherences (2D matrix) (from 0 Hz to Fs/2, so, on Nfft/2+1 frequency points)
        private Matrix<double>[] _COH;

        //Principal forces (one vector of references per frequency point) (from 0 Hz to Fs/2, so, on Nfft/2+1 frequency points)
        private Vector<Complex>[] _PrincipalForces;

        #endregion

        #region Public fields, properties and events

        public FFTSettings Settings
        {
            get { return _settings; }
        }
        public int NbChannels
        {
            get { return _nbChannels; }
        }
        public int NbRefs
        {
            get { return _nbRefs; }
        }
        public int NbResps
        {
            get { return _nbResps; }
        }

        /// <summary>
        /// Equals the number the next Run call will use, so inside a ResultsUpdated handler it
        /// still matches the block just reported, because the increment comes after the event.
        /// </summary>
        public int CurrentAverageNumber
        {
            get { return _currentAverageNumber; }
        }

        //Time axis (column vector)
        public Vector<double> TimeAxis { get; private set; }

        //Frequency axis (column vector)
        public Vector<double> FrequencyAxis { get; private set; }

        //Time block
        public Matrix<double> TimeBlock { get; private set; }

        //Reference autospectrum
        public Vector<double> ReferenceAutoSpectrum(int refindex)
        {
            // Builds one value per frequency bin from this reference's diagonal entry of the
            // averaged _Gxx; refindex is one-based, so reference 1 reads row and column 0.
            Vector<double> refAutoSpectrum = Vector<double>.Build.Dense(_settings.BlockSize / 2 + 1);
            refAutoSpectrum[0] = _Gxx[0][refindex - 1, refindex - 1].Magnitude; //factor 1
            // The partitioned range starts at 1 and its exclusive upper bound BlockSize/2 + 1 takes
            // in the last bin; bins in it are halved, so a stored magnitude of 4 becomes 2 there
            // while bin 0 keeps 4.
            // Each bin is written by exactly one partition, so the parallel writes never overlap.
            var rangePartitioner = Partitioner.Create(1, _settings.BlockSize / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    refAutoSpectrum[i] = _Gxx[i][refindex - 1, refindex - 1].Magnitude * 0.5;
            });

            return refAutoSpectrum;
        }

        //Response autospectrum
        public Vector<double> ResponseAutoSpectrum(int respindex)
        {
            // Same scheme as ReferenceAutoSpectrum, read from the diagonal of the averaged
            // response matrix _Gyy, which is allocated whether or not references are configured.
            Vector<double> respAutoSpectrum = Vector<double>.Build.Dense(_settings.BlockSize / 2 + 1);
            respAutoSpectrum[0] = _Gyy[0][respindex - 1, respindex - 1].Magnitude; //factor 1
            var rangePartitioner = Partitioner.Create(1, _settings.BlockSize / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    respAutoSpectrum[i] = _Gyy[i][respindex - 1, respindex - 1].Magnitude * 0.5;
            });

            return respAutoSpectrum;
        }

        //Reference cross-spectrum
        public Vector<Complex> ReferenceCrossSpectrum(int refindex1, int refindex2)
        {
            // Equal indices return null rather than an autospectrum, so callers must check for
            // null; both indices are one-based reference numbers into _Gxx.
            if (refindex1 != refindex2)
            {
                Vector<Complex> refCrossSpectrum = Vector<Complex>.Build.Dense(_settings.BlockSize / 2 + 1);
                // Keeps the complex off-diagonal value, so the relative phase between the two
                // references is preserved; the later bins are halved like the autospectra.
                refCrossSpectrum[0] = _Gxx[0][refindex1 - 1, refindex2 - 1];
                var rangePartitioner = Partitioner.Create(1, _settings.BlockSize / 2 + 1);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                        refCrossSpectrum[i] = _Gxx[i][refindex1 - 1, refindex2 - 1] * 0.5;
                });
                return refCrossSpectrum;
            }
            else
                return null;
        }

        //Response cross-spectrum
        public Vector<Complex> ResponseCrossSpectrum(int respindex, int refindex)
        {
            Vector<Complex> respCrossSpectrum = Vector<Complex>.Build.Dense(_settings.BlockSize / 2 + 1);
            respCrossSpectrum[0] = _Gxy[0][respindex - 1, refindex - 1];
            var rangePartitioner = Partitioner.Create(1, _settings.BlockSize / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    respCrossSpectrum[i] = _Gxy[i][respindex - 1, refindex - 1] * 0.5;
            });
            return respCrossSpectrum;
        }

        //Reference phase-assigned spectrum
        public Vector<Complex> ReferencePhaseAssignedSpectrum(int refindex1, int refindex2)
        {
            // Equal indices return null. The result takes its magnitude from reference refindex1's
            // autospectrum and its phase from the cross-spectrum between the two references.
            if (refindex1 != refindex2)
            {
                Vector<Complex> refPhaseAssignedSpectrum = Vector<Complex>.Build.Dense(_settings.BlockSize / 2 + 1);
                double Mag11 = _Gxx[0][refindex1 - 1, refindex1 - 1].Magnitude;
                double Phase12 = _Gxx[0][refindex1 - 1, refindex2 - 1].Phase;
                // Rebuilds a complex number from polar form: a magnitude of 2 with a phase of π/2
                // gives (0, 2).
                refPhaseAssignedSpectrum[0] = new Complex(Mag11 * Math.Cos(Phase12), Mag11 * Math.Sin(Phase12));
                var rangePartitioner = Partitioner.Create(1, _settings.BlockSize / 2 + 1);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        double Mag11b = _Gxx[i][refindex1 - 1, refindex1 - 1].Magnitude * 0.5;
                        // Scaling by a positive real factor leaves the phase unchanged, so this
                        // phase matches that of the stored cross-spectrum and only Mag11b carries
                        // the 0.5 scaling.
                        double Phase12b = (_Gxx[i][refindex1 - 1, refindex2 - 1] * 0.5).Phase;
                        refPhaseAssignedSpectrum[i] = new Complex(Mag11b * Math.Cos(Phase12b), Mag11b * Math.Sin(Phase12b));
                    }
                });
                return refPhaseAssignedSpectrum;
            }
            else
                return null;
        }

        //Response phase-assigned spectrum
        public Vector<Complex> ResponsePhaseAssignedSpectrum(int respindex, int refindex)
        {
            // Magnitude comes from the response's autospectrum in _Gyy and phase from the
            // response-by-reference entry of _Gxy. _Gxy is only updated when CalcCrossSpectrum is
            // set, and a zero entry has phase 0, which gives a purely real result.
            Vector<Complex> respPhaseAssignedSpectrum = Vector<Complex>.Build.Dense(_settings.BlockSize / 2 + 1);
            double Mag22 = _Gyy[0][respindex - 1, respindex - 1].Magnitude;
            double Phase12 = _Gxy[0][respindex - 1, refindex - 1].Phase;
            respPhaseAssignedSpectrum[0] = new Complex(Mag22 * Math.Cos(Phase12), Mag22 * Math.Sin(Phase12));
            var rangePartitioner = Partitioner.Create(1, _settings.BlockSize / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    double Mag22b = _Gyy[i][respindex - 1, respindex - 1].Magnitude * 0.5;
                    double Phase12b = (_Gxy[i][respindex - 1, refindex - 1] * 0.5).Phase;
                    respPhaseAssignedSpectrum[i] = new Complex(Mag22b * Math.Cos(Phase12b), Mag22b * Math.Sin(Phase12b));
                }
            });
            return respPhaseAssignedSpectrum;
        }

        //FRF
        public Vector<Complex> Frf(int respindex, int refindex)
        {
            // respindex and refindex index the matrix directly, so they are zero-based here; every
            // bin, DC and Fs/2 included, is copied without scaling. _FRF is null unless CalcFRF
            // was set.
            Vector<Complex> frf = Vector<Complex>.Build.Dense(_settings.BlockSize / 2 + 1);
            var rangePartitioner = Partitioner.Create(0, _settings.BlockSize / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    frf[i] = _FRF[i][respindex, refindex];
            });
            return frf;
        }

        //Ordinary coherence
        public Vector<double> OrdinaryCoherence(int index1, int index2)
        {
            // Indices are one-based. With one reference, index1 picks the response and index2 must
            // be 1; with several references both pick references, matching the shape the
            // constructor gave _COH.
            Vector<double> ordinaryCoherence = Vector<double>.Build.Dense(_settings.BlockSize / 2 + 1);
            var rangePartitioner = Partitioner.Create(0, _settings.BlockSize / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    ordinaryCoherence[i] = _COH[i][index1 - 1, index2 - 1];
            });
            return ordinaryCoherence;
        }

        //Principal force
        public Vector<Complex> PrincipalForce(int refindex)
        {
            // refindex is zero-based and selects the position in each bin's vector of singular
            // values, which are held in descending order, so 0 gives the largest principal force.
            Vector<Complex> principalForce = Vector<Complex>.Build.Dense(_settings.BlockSize / 2 + 1);
            var rangePartitioner = Partitioner.Create(0, _settings.BlockSize / 2 + 1);
            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    principalForce[i] = _PrincipalForces[i][refindex];
            });
            return principalForce;
        }

        //Delegate: for event management
        public delegate void ResultsUpdatedEventHandler(object sender, ResultsUpdatedArgs e);

        //Event: announcement
        public event ResultsUpdatedEventHandler ResultsUpdated;

        //Protected Method: to raise the event
        protected void OnResultsUpdated(int currentAverageNumber, double currentTimeElapsed, double currentTimeStart)
        {
            // Copying the delegate to a local means a handler that unsubscribes on another thread
            // between the check and the call cannot cause a null invocation.
            ResultsUpdatedEventHandler handler = ResultsUpdated;
            handler?.Invoke(this, new ResultsUpdatedArgs(currentAverageNumber, currentTimeElapsed, currentTimeStart));
        }

        #endregion

        #region	Constructors
        /// <summary>
        /// Validates before allocating. With no reference list, any reference-dependent calculation
        /// throws; with a list, every index must be at least 1. Arrays for disabled results are
        /// left null, so each accessor works only when its calculation flag was set.
        /// </summary>
        public FFTProcessing2(FFTSettings Settings, int NbChannels)
        {
            _settings = Settings;
            _nbChannels = NbChannels;

            if (_settings.ReferenceSignalsIndexes == null)
            {
                if (_settings.CalcCrossSpectrum || _settings.CalcPhaseAssignedSpectrum || _settings.CalcFRF || _settings.CalcOrdinaryCoherence || _settings.CalcPrincipalForce)
                    throw new ArgumentException("For cross-spectrum, phase assigned spectra, FRF, coherence or principal forces calculation, at least one reference channel must be selected (index starts at 1 for first channel).", "_settings.ReferenceSignalsIndexes");
            }
            else
            {
                for (int i = 0; i < _settings.ReferenceSignalsIndexes.Length; i++)
                {
                    if (_settings.ReferenceSignalsIndexes[i] < 1)
                        throw new ArgumentException("The reference channel index starts at 1 for first channel.", "_settings.ReferenceSignalsIndexes");
                }
            }

            if (_nbChannels < 1)
                throw new ArgumentException("At least one channel must be defined.", "NbChannels");

            #region Declaración de _nbRefs, _nbResps
            if (_settings.ReferenceSignalsIndexes == null)
                _nbRefs = 0;
            else
                _nbRefs = _settings.ReferenceSignalsIndexes.Length;
            _nbResps = _nbChannels - _nbRefs;
            #endregion

            // Linear and max-hold averaging receive this value as the block number, so the first
            // Run passes 1.
            _currentAverageNumber = 1;

            #region Declaración, dimensionamiento de variables (objetos) de clase FFTProcessing2: _timeAxis, _frequencyAxis, _timeBlock, _Gxx, _Gxy, _Gyy, _Gyx, _FRF, _COH, _principalForces
            TimeAxis = Vector<double>.Build.Dense(_settings.BlockSize);
            TimeBlock = Matrix<double>.Build.Dense(_settings.BlockSize, _nbChannels);
            // Sample times start at 0 with a spacing of 1/Fs: at Fs = 1024 Hz and 1024 samples the
            // axis runs from 0 to 1023/1024 s.
            for (int i = 0; i < _settings.BlockSize; i++)
                TimeAxis[i] = ((double)i) / _settings.SamplingFrequency;
            FrequencyAxis = Vector<double>.Build.Dense(_settings.BlockSize / 2 + 1);
            // Bin i sits at i·Fs/BlockSize: with Fs = 2048 Hz and BlockSize = 1024 that gives 513
            // points 2 Hz apart, ending at 1024 Hz, half the sampling rate.
            for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                FrequencyAxis[i] = (double)_settings.SamplingFrequency * i / _settings.BlockSize;

            if (Settings.CalcPrincipalForce)
            {
                // Principal forces come from a singular value decomposition of the reference
                // matrix, and fewer than two references throws here.
                if (_nbRefs > 1)
                {
                    _PrincipalForces = new Vector<Complex>[_settings.BlockSize / 2 + 1];
                    for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                        _PrincipalForces[i] = Vector<Complex>.Build.Dense(_nbRefs);
                }
                else
                {
                    throw new ArgumentException("For principal forces calculation, at least two reference channels must be selected (index starts at 1 for first channel).", "_settings.ReferenceSignalsIndexes");
                }
            }
            else
            {
                _PrincipalForces = null;
            }


            if (_settings.CalcOrdinaryCoherence)
            {
                // With a single reference, coherence is stored per response against that reference
                // (responses by 1). With several references, the matrix holds coherence between
                // each pair of references and covers no responses.
                if (_nbRefs == 1)
                {
                    _COH = new Matrix<double>[_settings.BlockSize / 2 + 1];
                    for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                        _COH[i] = Matrix<double>.Build.Dense(_nbResps, _nbRefs);
                }
                else
                {
                    _COH = new Matrix<double>[_settings.BlockSize / 2 + 1];
                    for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                        _COH[i] = Matrix<double>.Build.Dense(_nbRefs, _nbRefs);
                }
            }
            else
            {
                _COH = null;
            }

            if (_settings.CalcFRF)
            {
                // Each bin's FRF matrix has one row per response and one column per reference; Run
                // replaces this whole array with the estimator's result.
                _FRF = new Matrix<Complex>[_settings.BlockSize / 2 + 1];
                for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    _FRF[i] = Matrix<Complex>.Build.Dense(_nbResps, _nbRefs);
            }
            else
            {
                _FRF = null;
            }

            // Without references only the response autospectra exist and _Gxx, _Gxy and _Gyx stay
            // null, which is why every use of them in Run is guarded by a reference count check.
            if (_nbRefs == 0)
            {
                _Gxx = null;
                _Gxy = null;
                _Gyy = new Matrix<Complex>[_settings.BlockSize / 2 + 1];
                for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    _Gyy[i] = Matrix<Complex>.Build.Dense(_nbResps, _nbResps);
                _Gyx = null;
            }
            else
            {
                _Gxx = new Matrix<Complex>[_settings.BlockSize / 2 + 1];
                for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    _Gxx[i] = Matrix<Complex>.Build.Dense(_nbRefs, _nbRefs);
                _Gxy = new Matrix<Complex>[_settings.BlockSize / 2 + 1];
                for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    _Gxy[i] = Matrix<Complex>.Build.Dense(_nbResps, _nbRefs);
                _Gyy = new Matrix<Complex>[_settings.BlockSize / 2 + 1];
                for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    _Gyy[i] = Matrix<Complex>.Build.Dense(_nbResps, _nbResps);
                _Gyx = new Matrix<Complex>[_settings.BlockSize / 2 + 1];
                for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    _Gyx[i] = Matrix<Complex>.Build.Dense(_nbRefs, _nbResps);
            }
            #endregion

        }
        #endregion

        #region Public theoretical and applied methods
        /// <summary>
        /// Processes one block, which needs one column per channel; the reference columns use its
        /// first BlockSize samples. Each call updates the running averages, so blocks must be
        /// passed in order, once each.
        /// </summary>
        public void Run(Matrix<double> TimeData)
        {
            TimeBlock = TimeData.Clone(); //ensures that input time blocks will be unaltered after calling Run()

            #region Declaración, dimensionamiento de variables locales del método Run()
            Matrix<double> ReferenceTimeData = null;
            Matrix<double> ResponseTimeData = null;
            Matrix<double> ReferenceTimeDataWindowed = null;
            Matrix<double> ResponseTimeDataWindowed = null;

            Matrix<Complex>[] ReferenceCrossSpectralDensityMatrix = null;
            Matrix<Complex>[] ResponseCrossSpectralDensityMatrix = null;
            Matrix<Complex>[] ResponseSpectralDensityMatrix = null;

            Matrix<Complex> ReferenceFrequencyDataMatrix = null;
            Matrix<Complex> ResponseFrequencyDataMatrix = null;
            Matrix<Complex>[] Gyy = null; // auto CSD 

            if (_nbRefs == 0)
            {
                Gyy = new Matrix<Complex>[_settings.BlockSize / 2 + 1];

                var rangePartitioner = Partitioner.Create(0, _settings.BlockSize / 2);
                Parallel.ForEach(rangePartitioner, (range, loopState) =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                        Gyy[i] = Matrix<Complex>.Build.Dense(_nbResps, _nbResps);
                });
            }
            else
            {
                ReferenceTimeData = Matrix<double>.Build.Dense(_settings.BlockSize, _nbRefs);
                ReferenceCrossSpectralDensityMatrix = new Matrix<Complex>[_settings.BlockSize / 2 + 1];
                for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    ReferenceCrossSpectralDensityMatrix[i] = Matrix<Complex>.Build.Dense(_nbRefs, _nbRefs);

                ResponseCrossSpectralDensityMatrix = new Matrix<Complex>[_settings.BlockSize / 2 + 1];
                for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    ResponseCrossSpectralDensityMatrix[i] = Matrix<Complex>.Build.Dense(_nbResps, _nbRefs);

                Gyy = new Matrix<Complex>[_settings.BlockSize / 2 + 1];
                for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    Gyy[i] = Matrix<Complex>.Build.Dense(_nbResps, _nbResps);

                ResponseSpectralDensityMatrix = new Matrix<Complex>[_settings.BlockSize / 2 + 1];
                for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    ResponseSpectralDensityMatrix[i] = Matrix<Complex>.Build.Dense(_nbRefs, _nbResps);
            }

            // Starts from every channel; the loop below removes the reference columns so that only
            // responses remain.
            ResponseTimeData = TimeBlock.Clone();
            #endregion

            #region Código del método Run()
            if (_nbRefs != 0)
            {
                // Walks the reference list backwards so each removal leaves the lower column
                // positions still to be removed unchanged. With references {1, 3} on 4 channels,
                // column 2 goes first and then column 0, leaving channels 2 and 4. This holds when
                // the indices are listed in ascending order. Reference column j receives channel
                // ReferenceSignalsIndexes[j].
                for (int j = _settings.ReferenceSignalsIndexes.Length - 1; j >= 0; j--)
                {
                    ReferenceTimeData.SetColumn(
                        j,
                        0,
                        _settings.BlockSize,
                        TimeBlock.Column(_settings.ReferenceSignalsIndexes[j] - 1).SubVector(0, _settings.BlockSize));
                    // RemoveColumn returns a new matrix, so the result is assigned back each time.
                    ResponseTimeData = ResponseTimeData.RemoveColumn(_settings.ReferenceSignalsIndexes[j] - 1);
                }
            }

            #region Tipo de Time_Windowing
            if (_nbRefs != 0)
            {
                // Any weighting type not listed falls back to the uniform window; references and
                // responses may use different windows.
                switch (_settings.ReferenceWeightingType)
                {
                    case WeightingTypes.Uniform:
                        ReferenceTimeDataWindowed = Time_Windowing.Uniform(ReferenceTimeData);
                        break;
                    case WeightingTypes.Hanning:
                        ReferenceTimeDataWindowed = Time_Windowing.Hanning(ReferenceTimeData);
                        break;
                    case WeightingTypes.KaiserBessel:
                        ReferenceTimeDataWindowed = Time_Windowing.KaiserBessel(ReferenceTimeData);
                        break;
                    case WeightingTypes.Flattop:
                        ReferenceTimeDataWindowed = Time_Windowing.Flattop(ReferenceTimeData);
                        break;
                    default:
                        ReferenceTimeDataWindowed = Time_Windowing.Uniform(ReferenceTimeData);
                        break;
                }
            }
            switch (_settings.ResponseWeightingType)
            {
                case WeightingTypes.Uniform:
                    ResponseTimeDataWindowed = Time_Windowing.Uniform(ResponseTimeData);
                    break;
                case WeightingTypes.Hanning:
                    ResponseTimeDataWindowed = Time_Windowing.Hanning(ResponseTimeData);
                    break;
                case WeightingTypes.KaiserBessel:
                    ResponseTimeDataWindowed = Time_Windowing.KaiserBessel(ResponseTimeData);
                    break;
                case WeightingTypes.Flattop:
                    ResponseTimeDataWindowed = Time_Windowing.Flattop(ResponseTimeData);
                    break;
                default:
                    ResponseTimeDataWindowed = Time_Windowing.Uniform(ResponseTimeData);
                    break;
            }

            //FFT 
            ResponseFrequencyDataMatrix = FFT_Transform.Calculate(ResponseTimeDataWindowed);
            Gyy = CrossSpectrum.Calculate(ResponseFrequencyDataMatrix, ResponseFrequencyDataMatrix); //returns two-sided autospectra Gyy
            if (_nbRefs != 0)
            {
                ReferenceFrequencyDataMatrix = FFT_Transform.Calculate(ReferenceTimeDataWindowed);
                ReferenceCrossSpectralDensityMatrix = CrossSpectrum.Calculate(ReferenceFrequencyDataMatrix, ReferenceFrequencyDataMatrix); //returns two-sided autospectra Gxx
                // Argument order sets the orientation: responses paired with references give the
                // responses-by-references shape averaged into _Gxy, and the reverse order gives
                // the references-by-responses shape averaged into _Gyx.
                ResponseCrossSpectralDensityMatrix = CrossSpectrum.Calculate(ResponseFrequencyDataMatrix, ReferenceFrequencyDataMatrix);
                ResponseSpectralDensityMatrix = CrossSpectrum.Calculate(ReferenceFrequencyDataMatrix, ResponseFrequencyDataMatrix);
            }
            #endregion

            #region Cálculo de _Gxx, _Gxy, _Gyy, _Gyx

            //Reference cross-spectral density matrix
            if (_nbRefs != 0)
            {
                // At each bin the stored average is combined with this block's matrix. Linear and
                // max-hold pass the block count, while exponential passes ExpAverages instead. An
                // averaging type outside these three leaves the averages unchanged.
                switch (_settings.AveragingType)
                {
                    case AveragingTypes.Linear:
                        for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                            _Gxx[i] = Averaging.Linear(_currentAverageNumber, _Gxx[i], ReferenceCrossSpectralDensityMatrix[i]);
                        break;
                    case AveragingTypes.Exponential:
                        for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                            _Gxx[i] = Averaging.Exponential(_settings.ExpAverages, _Gxx[i], ReferenceCrossSpectralDensityMatrix[i]);
                        break;
                    case AveragingTypes.MaxHold:
                        for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                            _Gxx[i] = Averaging.MaxHold(_currentAverageNumber, _Gxx[i], ReferenceCrossSpectralDensityMatrix[i]);
                        break;
                }
            }

            switch (_settings.AveragingType)
            {
                case AveragingTypes.Linear:
                    // Bins are independent, so the linear update of _Gyy is spread over
                    // partitions, each writing only its own array slots.
                    var rangePartitioner = Partitioner.Create(0, _settings.BlockSize / 2 + 1);
                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        for (int i = range.Item1; i < range.Item2; i++)
                            _Gyy[i] = Averaging.Linear(_currentAverageNumber, _Gyy[i], Gyy[i]);
                    });
                    break;
                case AveragingTypes.Exponential:
                    for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                        _Gyy[i] = Averaging.Exponential(_settings.ExpAverages, _Gyy[i], Gyy[i]);
                    break;
                case AveragingTypes.MaxHold:
                    for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                        _Gyy[i] = Averaging.MaxHold(_currentAverageNumber, _Gyy[i], Gyy[i]);
                    break;
            }

            //Response cross-spectral density matrix
            if (_settings.CalcCrossSpectrum)
            {
                // _Gxy and _Gyx are averaged only when CalcCrossSpectrum is set. The H1 and H2
                // estimators and ResponsePhaseAssignedSpectrum read them, so those results depend
                // on this flag too.
                if (_nbRefs != 0)
                {
                    switch (_settings.AveragingType)
                    {
                        case AveragingTypes.Linear:
                            for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                            {
                                _Gxy[i] = Averaging.Linear(_currentAverageNumber, _Gxy[i], ResponseCrossSpectralDensityMatrix[i]);
                                _Gyx[i] = Averaging.Linear(_currentAverageNumber, _Gyx[i], ResponseSpectralDensityMatrix[i]);
                            }
                            break;
                        case AveragingTypes.Exponential:
                            for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                            {
                                _Gxy[i] = Averaging.Exponential(_settings.ExpAverages, _Gxy[i], ResponseCrossSpectralDensityMatrix[i]);
                                _Gyx[i] = Averaging.Exponential(_settings.ExpAverages, _Gyx[i], ResponseSpectralDensityMatrix[i]);
                            }
                            break;
                        case AveragingTypes.MaxHold:
                            for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                            {
                                _Gxy[i] = Averaging.MaxHold(_currentAverageNumber, _Gxy[i], ResponseCrossSpectralDensityMatrix[i]);
                                _Gyx[i] = Averaging.MaxHold(_currentAverageNumber, _Gyx[i], ResponseSpectralDensityMatrix[i]);
                            }
                            break;
                    }
                }
            }
            #endregion

            #region Cálculo de _FRF, _COH, _PrincipalForces (a lo largo de los BlockSize / 2 + 1 puntos frecuenciales)

            // FRFs are recomputed from the running averages after each block rather than averaged
            // themselves, so they always reflect every block so far.
            if (_settings.CalcFRF)
            {
                if (_nbRefs != 0)
                {
                    switch (_settings.FRFEstimator)
                    {
                        // H1 combines the response-reference cross spectra with the reference
                        // matrix, and H2 combines the response matrix with the reference-response
                        // cross spectra. Unknown estimator values fall back to H1.
                        case FRFEstimatorTypes.H1:
                            _FRF = FRF.Calculate_H1(_Gxy, _Gxx);
                            break;

                        case FRFEstimatorTypes.H2:
                            _FRF = FRF.Calculate_H2(_Gyy, _Gyx);
                            break;

                        default:
                            _FRF = FRF.Calculate_H1(_Gxy, _Gxx);
                            break;
                    }
                }
            }
            if (_settings.CalcOrdinaryCoherence)
            {
                if (_nbRefs != 0)
                {
                    // With one reference, coherence is |Gxy|² divided by the product of the two
                    // autospectra: |Gxy| = 2, Gxx = 1 and Gyy = 5 give 0.8. A bin where an
                    // autospectrum is zero yields NaN or infinity from the double division.
                    if (_nbRefs == 1)
                    {
                        for (int i = 0; i < _nbRefs; i++)
                            for (int j = 0; j < _nbResps; j++)
                                for (int k = 0; k < _settings.BlockSize / 2 + 1; k++)
                                    _COH[k][j, i] = Math.Pow(_Gxy[k][j, i].Magnitude, 2) / (_Gxx[k][i, i].Magnitude * _Gyy[k][j, j].Magnitude);
                    }
                    else
                    { //Ordinary coherence between reference channels
                        // Between references i and j the same ratio uses the off-diagonal
                        // reference entry, so the diagonal i = j gives 1 wherever that
                        // autospectrum is non-zero.
                        for (int i = 0; i < _nbRefs; i++)
                            for (int j = 0; j < _nbRefs; j++)
                                for (int k = 0; k < _settings.BlockSize / 2 + 1; k++)
                                    _COH[k][j, i] = Math.Pow(_Gxx[k][j, i].Magnitude, 2) / (_Gxx[k][j, j].Magnitude * _Gxx[k][i, i].Magnitude);
                    }
                }
            }
            if (_settings.CalcPrincipalForce)
            {
                if (_nbRefs > 1)
                {
                    for (int i = 0; i < _settings.BlockSize / 2 + 1; i++)
                    {
                        // Decomposes each bin's averaged reference matrix; only the singular
                        // values S are used, and they come in descending order.
                        var SVD = _Gxx[i].Svd(true);
                        var S = SVD.S;

                        // Placing S on a diagonal and reading the diagonal back stores each
                        // singular value as a principal force, so entry j holds the j-th singular
                        // value as a complex number with zero imaginary part.
                        Matrix<Complex> W = new DiagonalMatrix(_nbRefs, _nbRefs, S.ToArray());
                        for (int j = 0; j < _nbRefs; j++)
                            _PrincipalForces[i][j] = W[j, j];
                    }
                }
            }

            #endregion

            #region Emisión de OnResultsUpdated(_currentAverageNumber, _currentTimeElapsed, _currentTimeStart)
            // Elapsed time assumes each new block advances by (1 − Overlap) of BlockLength. Linear
            // and max-hold count the first block whole: block 3 with Overlap 0.5 and BlockLength 1
            // s gives (1 + 2·0.5)·1 = 2 s. Exponential gives 3·0.5·1 = 1.5 s. The start time is
            // always 0, and other averaging types raise no event.
            switch (_settings.AveragingType)
            {
                case AveragingTypes.Linear:
                case AveragingTypes.MaxHold:
                    OnResultsUpdated(_currentAverageNumber, (1 + (_currentAverageNumber - 1) * (1 - _settings.Overlap)) * _settings.BlockLength, 0); //_currentTimeElapsed (hasta el final de _currentAverageNumber), 0.0 _currentTimeStart
                    break;
                case AveragingTypes.Exponential:
                    OnResultsUpdated(_currentAverageNumber, _currentAverageNumber * (1 - _settings.Overlap) * _settings.BlockLength, 0);
                    break;
            }
            #endregion
            #endregion
            #region Increment _currentAverageNumber
            // Incremented last, after the event, so the next block is averaged with the next
            // count.
            _currentAverageNumber++;
            #endregion
        }
        #endregion

    }
}
