/*
 * Wraps a native Intel IPP double-precision FIR filter state in a managed object that owns it from
 * construction until disposal. The constructors pin the caller's taps and optional delay line and
 * pass them to a single-rate or multi-rate init call, which fills m_state. The static factories
 * generate windowed low-pass, high-pass, band-pass or band-stop taps. They either build a filter
 * at once or return the taps in an FIRDirect<Double>, which a CreateFilter overload turns into a
 * filter later. Filtering and all coefficient and history access go through m_state, and the up
 * and down factors stored at construction size every buffer those calls need. Dispose or the
 * finalizer frees the native state exactly once.
 */
using System;
using System.Linq;
using Ipp.Wrapper;

namespace SignalProcessing.Library
{
    internal sealed class FIRFilter : IDisposable
    {
        /// <summary>
        /// Tap count, fixed at construction. It sizes the Taps get and set buffers and feeds the
        /// delay line length calculation.
        /// </summary>
        Int32 m_filterLength;
        /// <summary>
        /// Handle to the native filter state. The init call fills it, every filtering and accessor
        /// call passes it, and Dispose(bool) releases it.
        /// </summary>
        FIRState_64f m_state = new FIRState_64f();
        /// <summary>
        /// Both factors default to 1, so a filter built by the single-rate constructor stays
        /// single-rate. Its delay line length then equals the tap count, and Filter(Double) accepts
        /// it.
        /// </summary>
        Int32 m_up = 1,m_down=1;
        /// <summary>
        /// Set before the native state is freed, so a second Dispose or a later finalizer run does
        /// not free it again. The filtering methods and property accessors check it.
        /// </summary>
        bool m_isDisposed = false;

        /// <summary>
        /// Single-rate constructor. The delay line is either null or exactly as long as the taps,
        /// which matches GetDelayLineLength when m_up is 1. For example, 31 taps require a
        /// 31-element delay line.
        /// </summary>
        public FIRFilter(Double[] taps, Double[] delayLine)
        {
            if (taps == null) throw new ArgumentNullException("taps");
            if ((delayLine != null) && (delayLine.Length != taps.Length)) throw new ArgumentException("delayLine must contain same number of elements as taps");
            m_filterLength = taps.Length;
            Ipp.Wrapper.Status ret = Status.NoError;
            unsafe
            {
                // The fixed blocks pin both arrays so the garbage collector cannot move them
                // during the native call. A null delayLine yields a null pointer, which is passed
                // through as is.
                fixed (Double* ptrTaps = taps)
                {
                    fixed (Double* ptrDelayLine = delayLine)
                    {
                        // Passed by ref so the state written by the init call lands in m_state,
                        // which all later calls depend on.
                        ret = Ipp.Wrapper.IppWrapper.ippsFIRInitAlloc_64f(ref m_state, ptrTaps, m_filterLength, ptrDelayLine);
                    }
                }
            }
            if (ret != Status.NoError)
            {
                m_isDisposed = true;
                GC.SuppressFinalize(this);
                throw new InvalidOperationException("FIR filter initialization failed: " + ret.ToString());
            }
        }

        /// <summary>
        /// Single-rate filter with no initial delay line contents supplied.
        /// </summary>
        public FIRFilter(Double[] taps)
            : this(taps, null)
        {
        }

        /// <summary>
        /// Multi-rate filter with no initial delay line contents supplied.
        /// </summary>
        public FIRFilter(Double[] taps, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase)
            : this(taps, upFactor, upPhase, downFactor, downPhase, null)
        {
        }

        /// <summary>
        /// Multi-rate constructor. Each phase must be strictly below its factor, so upFactor 3
        /// accepts upPhase 0 to 2 and rejects 3.
        /// </summary>
        public FIRFilter(Double[] taps, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, Double[] delayLine)
        {
            if (taps == null) throw new ArgumentNullException("taps");
            if (upPhase >= upFactor) throw new ArgumentOutOfRangeException("upPhase", "Phase must be lower than Factor");
            if (downPhase >= downFactor) throw new ArgumentOutOfRangeException("downPhase", "Phase must be lower than Factor");
            // These three fields must be assigned before the delay line check, because
            // GetDelayLineLength reads them. For example, 10 taps with upFactor 3 expect (10 + 2)
            // / 3 = 4 delay elements.
            m_filterLength = taps.Length;
            m_up = upFactor;
            m_down = downFactor;
            if (delayLine != null && delayLine.Length != GetDelayLineLength()) throw new ArgumentException("delayLine must contain (taps.Length + upFactor - 1) / upFactor");
            Status ret = Status.NoError;
            unsafe
            {
                fixed (Double* ptrTaps = taps)
                {
                    fixed (Double* ptrDelayLine = delayLine)
                    {
                        ret = Ipp.Wrapper.IppWrapper.ippsFIRMRInitAlloc_64f(ref m_state, ptrTaps, m_filterLength, upFactor, upPhase, downFactor, downPhase, ptrDelayLine);
                    }
                }
            }
            if (ret != Status.NoError)
            {
                m_isDisposed = true;
                GC.SuppressFinalize(this);
                throw new InvalidOperationException("FIR filter initialization failed: " + ret.ToString());
            }
        }

        /// <summary>
        /// Allocates a tap array of the requested length and lets the native generator fill it. It
        /// passes taps[0] by ref so the generator writes from the first element onward. A
        /// tapsLength of 0 makes taps[0] throw IndexOutOfRangeException before any native call.
        /// </summary>
        public static FIRFilter CreateLowpassFilter(double cutOffFrequency, Int32 tapsLength, WinType weightingWindow, bool normalize)
        {
            CheckCreateParameters(cutOffFrequency, tapsLength, weightingWindow);
            Double[] taps = new Double[tapsLength];
            // The managed bool is mapped to the wrapper's Bool type expected by the generator.
            Bool doNormalize = normalize ? Bool.True : Bool.False;
            Ipp.Wrapper.IppWrapper.FIRGenLowpass(cutOffFrequency, ref taps[0], tapsLength, weightingWindow, doNormalize);
            return CreateFilter(taps);
        }

        public static FIRFilter CreateHighpassFilter(double cutOffFrequency, Int32 tapsLength, WinType weightingWindow, bool normalize)
        {
            // Rejects a cutoff outside the open range 0 to 0.5, fewer than 5 taps, or a window
            // other than the four allowed types, before any array is allocated.
            CheckCreateParameters(cutOffFrequency, tapsLength, weightingWindow);
            Double[] taps = new Double[tapsLength];
            Bool doNormalize = normalize ? Bool.True : Bool.False;
            Ipp.Wrapper.IppWrapper.FIRGenHighpass(cutOffFrequency, ref taps[0], tapsLength, weightingWindow, doNormalize);
            return CreateFilter(taps);
        }

        public static FIRFilter CreateBandPassFilter(double lowCutoffFrequency, double highCutoffFrequency, Int32 tapsLength, WinType weightingWindow, bool normalize)
        {
            // Checks that both cutoffs lie in the open range 0 to 0.5 and that the high cutoff is
            // not below the low one.
            CheckCreateParameters(lowCutoffFrequency, highCutoffFrequency, tapsLength, weightingWindow);
            Double[] taps = new Double[tapsLength];
            Bool doNormalize = normalize ? Bool.True : Bool.False;
            Ipp.Wrapper.IppWrapper.FIRGenBandpass(lowCutoffFrequency, highCutoffFrequency, ref taps[0], tapsLength, weightingWindow, doNormalize);
            return CreateFilter(taps);
        }

        public static FIRFilter CreateBandStopFilter(double lowCutoffFrequency, double highCutoffFrequency, Int32 tapsLength, WinType weightingWindow, bool normalize)
        {
            CheckCreateParameters(lowCutoffFrequency, highCutoffFrequency, tapsLength, weightingWindow);
            Double[] taps = new Double[tapsLength];
            Bool doNormalize = normalize ? Bool.True : Bool.False;
            Ipp.Wrapper.IppWrapper.FIRGenBandstop(lowCutoffFrequency, highCutoffFrequency, ref taps[0], tapsLength, weightingWindow, doNormalize);
            return CreateFilter(taps);
        }

        /// <summary>
        /// Same tap generation as the filter factories, but returns the taps in an
        /// FIRDirect&lt;Double&gt; with no native state allocated. The result can later be passed
        /// to a CreateFilter overload, optionally with resampling factors or a delay line.
        /// </summary>
        public static FIRDirect<Double> CreateLowpassFilterStructure(double cutOffFrequency, Int32 tapsLength, WinType weightingWindow, bool normalize)
        {
            CheckCreateParameters(cutOffFrequency, tapsLength, weightingWindow);
            Double[] taps = new Double[tapsLength];
            Bool doNormalize = normalize ? Bool.True : Bool.False;
            Ipp.Wrapper.IppWrapper.FIRGenLowpass(cutOffFrequency, ref taps[0], tapsLength, weightingWindow, doNormalize);
            return new FIRDirect<Double>(taps);
        }

        public static FIRDirect<Double> CreateHighpassFilterStructure(double cutOffFrequency, Int32 tapsLength, WinType weightingWindow, bool normalize)
        {
            CheckCreateParameters(cutOffFrequency, tapsLength, weightingWindow);
            Double[] taps = new Double[tapsLength];
            Bool doNormalize = normalize ? Bool.True : Bool.False;
            Ipp.Wrapper.IppWrapper.FIRGenHighpass(cutOffFrequency, ref taps[0], tapsLength, weightingWindow, doNormalize);
            return new FIRDirect<Double>(taps);
        }

        public static FIRDirect<Double> CreateBandpassFilterStructure(double lowCutoffFrequency, double highCutoffFrequency, Int32 tapsLength, WinType weightingWindow, bool normalize)
        {
            CheckCreateParameters(lowCutoffFrequency, highCutoffFrequency, tapsLength, weightingWindow);
            Double[] taps = new Double[tapsLength];
            float[] faltaps = new float[tapsLength];
            Bool doNormalize = normalize ? Bool.True : Bool.False;
            Ipp.Wrapper.IppWrapper.FIRGenBandpass(lowCutoffFrequency, highCutoffFrequency, ref taps[0], tapsLength, weightingWindow, doNormalize);
            return new FIRDirect<Double>(taps);
        }

        public static FIRDirect<Double> CreateBandstopFilterStructure(double lowCutoffFrequency, double highCutoffFrequency, Int32 tapsLength, WinType weightingWindow, bool normalize)
        {
            CheckCreateParameters(lowCutoffFrequency, highCutoffFrequency, tapsLength, weightingWindow);
            Double[] taps = new Double[tapsLength];
            Bool doNormalize = normalize ? Bool.True : Bool.False;
            Ipp.Wrapper.IppWrapper.FIRGenBandstop(lowCutoffFrequency, highCutoffFrequency, ref taps[0], tapsLength, weightingWindow, doNormalize);
            return new FIRDirect<Double>(taps);
        }

        /// <summary>
        /// Reads the stored taps and builds a single-rate filter with no initial delay line.
        /// </summary>
        public static FIRFilter CreateFilter(FIRDirect<Double> filterStructure)
        {
            return CreateFilter(filterStructure.Taps);
        }
        
        public static FIRFilter CreateFilter(FIRDirect<Double> filterStructure, Double[] delayLine)
        {
            return new FIRFilter(filterStructure.Taps, delayLine);
        }

        /// <summary>
        /// Builds a multi-rate filter from stored taps, so the phase checks of the multi-rate
        /// constructor apply here.
        /// </summary>
        public static FIRFilter CreateFilter(FIRDirect<Double> filterStructure, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase)
        {
            return new FIRFilter(filterStructure.Taps, upFactor, upPhase, downFactor, downPhase);
        }

        public static FIRFilter CreateFilter(FIRDirect<Double> filterStructure, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, Double[] delayLine)
        {
            return new FIRFilter(filterStructure.Taps, upFactor, upPhase, downFactor, downPhase, delayLine);
        }

        /// <summary>
        /// Each iteration consumes m_down input samples and produces m_up output samples. With up
        /// 2, down 3 and 100 iterations, input needs at least 300 elements and output at least 200.
        /// A single-rate filter needs at least iterations elements in each.
        /// </summary>
        public void Filter(double [] input, double [] output, Int32 iterations)
        {
            if (m_isDisposed) throw new ObjectDisposedException("The FirFilter has been disposed");
            if (input == null) throw new ArgumentNullException("input");
            if (output == null) throw new ArgumentNullException("output");
            if (input.Length < iterations * m_down) throw new ArgumentException("Input array too short");
            if (output.Length < iterations * m_up) throw new ArgumentException("Output array too short");
            Ipp.Wrapper.IppWrapper.FIR(input, output, iterations, m_state);
        }

        /// <summary>
        /// Works in place, so the one array must satisfy both the input and the output requirement,
        /// that is, the larger of the two. With up 4, down 1 and 50 iterations, it must hold at
        /// least 200 elements.
        /// </summary>
        public void Filter(double[] inputOutput, Int32 iterations)
        {
            if (m_isDisposed) throw new ObjectDisposedException("The FIRFilter has been disposed");
            if (inputOutput == null) throw new ArgumentNullException("inputOutput");
            if (inputOutput.Length < (iterations * m_down) || inputOutput.Length < (iterations * m_up)) 
                throw new ArgumentException("InputOutput array is too short");
            Ipp.Wrapper.IppWrapper.FIR_I(inputOutput, iterations, m_state);
        }

        /// <summary>
        /// Single-sample filtering produces exactly one output per input, which only a filter with
        /// both factors equal to 1 does. The native call writes the result through a pointer to the
        /// local variable.
        /// </summary>
        public unsafe Double Filter(Double input)
        {
            if (m_isDisposed) throw new ObjectDisposedException("The FIRFilter has been disposed");
            if (m_up != 1 || m_down != 1) throw new InvalidOperationException("This method can only be used on a single-rate filter");
            double output;
            Ipp.Wrapper.IppWrapper.FIROne(input, &output, m_state);
            return output;
        }

        public Double[] DelayLine
        {
            get
            {
                if (m_isDisposed) throw new ObjectDisposedException("The FIRFilter has been disposed");
                // Returns a new array sized by GetDelayLineLength and filled from the native
                // state. Editing it has no effect until it is assigned back through the setter.
                Double[] dly = new double[GetDelayLineLength()];
                Ipp.Wrapper.IppWrapper.FIRGetDlyLine(m_state, ref dly[0]);
                return dly;
            }
            set
            {
                if (m_isDisposed) throw new ObjectDisposedException("The FIRFilter has been disposed");
                if (value == null) throw new ArgumentNullException("value", "DelayLine cannot be set to null");
                // The setter requires the exact length that the getter returns, so a value read
                // from DelayLine can be written back unchanged.
                if (value.Length != GetDelayLineLength()) throw new ArgumentException("Delay line array length is wrong, " + GetDelayLineLength().ToString() + "was expected");
                Ipp.Wrapper.IppWrapper.FIRSetDlyLine(m_state, ref value[0]);
            }
        }

        public Int32 DelayLineLength
        {
            get { return GetDelayLineLength(); }
        }

        public Double[] Taps
        {
            get
            {
                if (m_isDisposed) throw new ObjectDisposedException("The FIRFilter has been disposed");
                // The tap count cannot change after construction. The getter always returns
                // m_filterLength elements, and the setter accepts only that many.
                Double[] taps = new Double[m_filterLength];
                Ipp.Wrapper.IppWrapper.FIRGetTaps(m_state, ref taps[0]);
                return taps;
            }
            set
            {
                if (m_isDisposed) throw new ObjectDisposedException("The FIRFilter has been disposed");
                if (value == null) throw new ArgumentNullException("value");
                if (value.Length != m_filterLength) throw new ArgumentException("Taps array length is wrong, should be " + m_filterLength.ToString());
                // The new coefficients are handed to the native state, and later filtering calls
                // use them.
                Ipp.Wrapper.IppWrapper.FIRSetTaps(ref value[0], m_state);
            }
        }

        public Int32 TapsLength
        {
            get
            {
                return m_filterLength;
            }
        }
        #region Private helper methods

        /// <summary>
        /// Integer ceiling of the tap count divided by the up factor. For example, 10 taps with up
        /// 3 give (10 + 2) / 3 = 4, and with up 1 give 10.
        /// </summary>
        private Int32 GetDelayLineLength()
        {
            return (m_filterLength + m_up - 1) / m_up;
        }

        private static void CheckCreateParameters(double cutoffFrequency, Int32 tapsLength, WinType weightingWindow)
        {
            // Both bounds are exclusive, so a cutoff of exactly 0.0 or 0.5 is rejected.
            if (cutoffFrequency <= 0.0 || cutoffFrequency >= 0.5) throw new ArgumentOutOfRangeException("cutoffFrequency", "Must be in range 0.0 to 0.5");
            // A tapsLength below 5 is rejected here, which also keeps the factories' taps[0]
            // access in range.
            if (tapsLength < 5) throw new ArgumentOutOfRangeException("tapsLength", "Must be 5 or higher");
            if (weightingWindow != WinType.Bartlett &&
                weightingWindow != WinType.Blackman &&
                weightingWindow != WinType.Hamming &&
                weightingWindow != WinType.Hann)
                throw new ArgumentOutOfRangeException("weightingWindow", "Only Bartlett, Blackman, Hamming and Hanning are valid window types");

        }
        private static void CheckCreateParameters(double lowCutoffFrequency, double highCutoffFrequency, Int32 tapsLength, WinType weightingWindow)
        {
            if (lowCutoffFrequency <= 0.0 || lowCutoffFrequency >= 0.5) throw new ArgumentOutOfRangeException("lowCutoffFrequency", "Must be in range 0.0 to 0.5");
            if (highCutoffFrequency <= 0.0 || highCutoffFrequency >= 0.5) throw new ArgumentOutOfRangeException("highCutoffFrequency", "Must be in range 0.0 to 0.5");
            // Only a high cutoff strictly below the low one is rejected, so equal cutoffs pass.
            if (highCutoffFrequency < lowCutoffFrequency) throw new ArgumentException("highCutoffFrequency must be higher than lowCutoffFrequency");
            if (tapsLength < 5) throw new ArgumentOutOfRangeException("tapsLength", "Must be 5 or higher");
            if (weightingWindow != WinType.Bartlett &&
                weightingWindow != WinType.Blackman &&
                weightingWindow != WinType.Hamming &&
                weightingWindow != WinType.Hann)
                throw new ArgumentOutOfRangeException("weightingWindow", "Only Bartlett, Blackman, Hamming and Hanning are valid window types");

        }
        /// <summary>
        /// Private single-rate helper shared by the filter factories and the
        /// CreateFilter(FIRDirect&lt;Double&gt;) overload.
        /// </summary>
        private static FIRFilter CreateFilter(Double[] taps)
        {
            return new FIRFilter(taps);
        }
        #endregion
        #region Idisposable interface and Finalizer 
        public void Dispose()
        {
            // Frees the native state, then removes the object from the finalization queue so the
            // finalizer does not run afterwards.
            Dispose(true);
            // This object will be cleaned up by the Dispose method. 
            // Therefore, you should call GC.SupressFinalize to 
            // take this object off the finalization queue 
            // and prevent finalization code for this object 
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Use C# destructor syntax for finalization code. 
        // This destructor will run only if the Dispose method 
        // does not get called. 
        ~FIRFilter()
        {
            // Do not re-create Dispose clean-up code here. 
            // Calling Dispose(false) is optimal for readability and maintainability.
            Dispose(false);
        }

        // the bulk of the clean-up code is implemented in Dispose(bool)
        void Dispose(bool disposing)
        {
            // This guard makes repeated Dispose calls, and a finalizer run after Dispose, leave
            // the already freed native state untouched.
            if (!m_isDisposed)
            {
                // Indicate that the instance has been disposed.
                m_isDisposed = true;

                if (disposing)
                {
                }

                // Dispose unmanaged resources here.
                Ipp.Wrapper.IppWrapper.ippsFIRFree_64f(m_state);
            }
        }
        #endregion

    }
}
