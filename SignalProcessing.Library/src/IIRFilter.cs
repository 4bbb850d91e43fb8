/*
 * Holds a native double-precision IIR filter, in direct form or as cascaded biquad sections,
 * together with a managed copy of its coefficients. Every creation path, including the
 * CreateFilter overloads and the low- and high-pass designers, ends in the main constructor. That
 * constructor validates the tap count against the chosen form, copies the taps and allocates the
 * native state, with an optional preloaded delay line. The Filter overloads all run samples
 * through that one state object. DelayLine and Taps read or replace it in place, and Dispose or
 * the finalizer frees it once.
 */
using System.Linq;
using Ipp.Wrapper;
using System;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Represents an IIR filter
    /// </summary>
    internal sealed class IIRFilter : System.IDisposable
    {
        #region Public members

        /// <summary>
        /// Create an IIR filter 
        /// Note that the taps are copied beware large arrays
        /// </summary>
        /// <param name="taps">Must be in ipps form, order</param>
        /// <param name="biQuads">True if the taps are referring to a bi-quad IIR filter</param>
        /// <exception cref="ArgumentNullException">Thrown if taps is null</exception>
        /// <exception cref="ArgumentException">Thrown if taps/delayLine are incorrectly dimensioned</exception>
        public IIRFilter(double[] taps, bool biQuads) : this(taps, null, biQuads)
        { }

        /// <summary>
        /// Create an IIR filter 
        /// </summary>
        /// <param name="taps">Must be in ipps form, order</param>
        /// <param name="delayLine">Required if the taps are preloaded with coefficients, set to null otherwise</param>
        /// <param name="biQuads">True if the taps are referring to a bi-quad IIR filter</param>
        /// <exception cref="ArgumentNullException">Thrown if taps is null</exception>
        /// <exception cref="ArgumentException">Thrown if taps/delayLine are incorrectly dimensioned</exception>
        public IIRFilter(double[] taps, double[] delayLine, bool biQuads)
        {
            if (taps == null)
                throw new ArgumentNullException(nameof(taps));
            // TapsLength and IsBiquads are set here. They later decide DelayLineLength and the
            // length the Taps setter requires.
            TapsLength = taps.Length;

            m_taps = new double[TapsLength];

            IsBiquads = biQuads;

            // The managed copy only backs the Taps getter and setter. The native state below is
            // initialized from the caller's array while that array is pinned.
            Array.Copy(taps, m_taps, TapsLength);

            if (biQuads)
            {
                // Each biquad section holds six taps, so 12 taps give TapsLength / 6 = 2 sections,
                // while 10 taps throw.
                if (TapsLength % 6 != 0)
                    throw new ArgumentException("Biquads require 6 taps per biquad", nameof(taps));

                if (delayLine != null)
                {
                    // Two delay values per six taps means the delay line is one third of the taps.
                    // 12 taps need 4 values, since 4 * 3 == 12 passes, while 3 or 5 values throw.
                    if (!(delayLine.Length * 3 == TapsLength))
                        throw new ArgumentException("Biquads require 2 delay line items per biquad", nameof(delayLine));
                }

                unsafe
                {
                    var status = Status.NoErr;
                    fixed (double* pTp = taps)
                    {
                        // Fixing a null array gives a null pointer, so a null delayLine reaches
                        // the native init as a null pointer rather than failing here.
                        fixed (double* pDL = delayLine)
                        {
                            status = IppWrapper.ippsIIRInitAlloc_BiQuad_64f(ref m_state, pTp, TapsLength / 6, pDL);
                        }
                    }
                    if (status < Status.NoErr)
                    {
                        m_isDisposed = true;
                        throw new ArgumentException("Biquad IIR initialization failed: " + status.ToString(), nameof(taps));
                    }
                }
            }

            else // not biquads
            {
                // A direct filter of order N has N + 1 numerator and N + 1 denominator taps, 2(N +
                // 1) in all. The count must therefore be even and at least 2, and 6 taps mean
                // order 2.
                if (TapsLength % 2 != 0 || TapsLength < 2)
                    throw new ArgumentException("IIR filters require 2 taps plus 2 per order", nameof(taps));

                if (delayLine != null)
                {
                    // The delay line holds one value per order. With 6 taps (order 2), a 2-element
                    // delay line gives (2 + 1) * 2 == 6 and passes.
                    if (!((delayLine.Length + 1) * 2 == TapsLength))
                        throw new ArgumentException("IIR require 1 delay line items per order");
                }

                unsafe
                {
                    var status = Status.NoErr;
                    fixed (double* pTp = taps)
                    {
                        fixed (double* pDL = delayLine)
                        {
                            // The order passed on is TapsLength / 2 - 1, the inverse of the 2(N +
                            // 1) tap count, so 6 taps give order 2.
                            status = IppWrapper.ippsIIRInitAlloc_64f(ref m_state, pTp, TapsLength / 2 - 1, pDL);
                        }
                    }
                    if (status < Status.NoErr)
                    {
                        m_isDisposed = true;
                        throw new ArgumentException("IIR initialization failed: " + status.ToString(), nameof(taps));
                    }
                }
            }
        }

        /// <summary>
        /// Create an IIR filter from a filter structure
        /// </summary>
        /// <param name="filterStructure">A direct properly scaled picket fence filter</param>
        /// <exception cref="ArgumentNullException">Thrown if taps is null</exception>
        /// <exception cref="ArgumentException">Thrown if taps/delayLine are incorrectly dimensioned</exception>
        public static IIRFilter CreateFilter(IIRDirect<double> filterStructure)
        {
            // The CreateFilter factories only forward the structure's Taps with the matching form
            // flag. All null checks, length validation and copying happen in the constructor.
            return new IIRFilter(filterStructure.Taps, false);
        }

        /// <summary>
        /// Create an IIR filter from a filter structure
        /// </summary>
        /// <param name="filterStructure">A direct properly scaled picket fence filter</param>
        /// <param name="delayLine">Preloaded delay line</param>
        /// <exception cref="ArgumentNullException">Thrown if taps is null</exception>
        /// <exception cref="ArgumentException">Thrown if taps/delayLine are incorrectly dimensioned</exception>
        public static IIRFilter CreateFilter(IIRDirect<double> filterStructure, double[] delayLine)
        {
            return new IIRFilter(filterStructure.Taps, delayLine, false);
        }

        /// <summary>
        /// Create an IIR filter from a filter structure
        /// </summary>
        /// <param name="filterStructure">A biquad direct properly scaled picket fence filter</param>
        /// <exception cref="ArgumentNullException">Thrown if taps is null</exception>
        /// <exception cref="ArgumentException">Thrown if taps/delayLine are incorrectly dimensioned</exception>
        public static IIRFilter CreateFilter(IIRBiQuadSections<double> filterStructure)
        {
            // IIRBiQuadSections and IIRBiQuad are both treated as biquad taps, so each must supply
            // a multiple of six.
            return new IIRFilter(filterStructure.Taps, true);
        }

        /// <summary>
        /// Create an IIR filter from a filter structure
        /// </summary>
        /// <param name="filterStructure">A biquad direct properly scaled picket fence filter</param>
        /// <param name="delayLine">Preloaded delay line</param>
        /// <exception cref="ArgumentNullException">Thrown if taps is null</exception>
        /// <exception cref="ArgumentException">Thrown if taps/delayLine are incorrectly dimensioned</exception>
        public static IIRFilter CreateFilter(IIRBiQuadSections<double> filterStructure, double[] delayLine)
        {
            return new IIRFilter(filterStructure.Taps, delayLine, true);
        }

        /// <summary>
        /// Create an IIR filter from a filter structure
        /// </summary>
        /// <param name="filterStructure">A biquad direct properly scaled picket fence filter</param>
        /// <exception cref="ArgumentNullException">Thrown if taps is null</exception>
        /// <exception cref="ArgumentException">Thrown if taps/delayLine are incorrectly dimensioned</exception>
        public static IIRFilter CreateFilter(IIRBiQuad<double> filterStructure)
        {
            return new IIRFilter(filterStructure.Taps, true);
        }

        /// <summary>
        /// Create an IIR filter from a filter structure
        /// </summary>
        /// <param name="filterStructure">A biquad properly scaled picket fence filter</param>
        /// <param name="delayLine">Preloaded delay line</param>
        /// <exception cref="ArgumentNullException">Thrown if taps is null</exception>
        /// <exception cref="ArgumentException">Thrown if taps/delayLine are incorrectly dimensioned</exception>
        public static IIRFilter CreateFilter(IIRBiQuad<double> filterStructure, double[] delayLine)
        {
            return new IIRFilter(filterStructure.Taps, delayLine, true);
        }

        /// <summary>
        /// Create a picket fence low pass filter
        /// Note, warnings regarding the coefficients particularly when using butterworth
        /// In many cases these can be ignored for an example of reworked filter refer to FIRMR class
        /// </summary>
        /// <param name="relCutOffFreq">Normalized cutoff frequency (0..0.5)</param>
        /// <param name="ripple">Maximum passband ripple one of { PassBandRipple, PassBandLoss, Butterworth }</param>
        /// <param name="order">filter order (2..2^n-1)</param>
        /// <param name="filterType">IIR Filter type</param>
        /// <returns></returns>
        public static IIRFilter CreateLowPassFilter(double relCutOffFreq, double ripple, int order, IIRFilterType filterType)
        {
            // The designer writes 2(order + 1) coefficients, so order 4 needs a 10-element array.
            // The array is handed over by reference to its first element, the constructor then
            // copies it, and the result is always built as a direct filter, never as biquads.
            int l = 2 * (order + 1);
            double[] adblTaps = new double[l];

            IppWrapper.IIRGenLowpass(relCutOffFreq, ripple, order, ref adblTaps[0], filterType);

            return new IIRFilter(adblTaps, false);
        }

        /// <summary>
        /// Create a picket fence high pass filter
        /// Note, warnings regarding the coefficients particularly when using butterworth
        /// In many cases these can be ignored for an example of reworked filter refer to FIRMR class
        /// </summary>
        /// <param name="relCutOffFreq">Normalized cutoff frequency (0..0.5)</param>
        /// <param name="ripple">Maximum passband ripple one of { PassBandRipple, PassBandLoss, Butterworth }</param>
        /// <param name="order">filter order (2..2^n-1) </param>
        /// <param name="filterType">IIR Filter type</param>
        /// <returns></returns>
        public static IIRFilter CreateHighPassFilter(double relCutOffFreq, double ripple, int order, IIRFilterType filterType)
        {
            // Sized the same way as the low-pass designer: order 3 gives 8 taps, which the
            // direct-form constructor accepts as order 3.
            int l = 2 * (order + 1);
            double[] adblTaps = new double[l];

            IppWrapper.IIRGenHighpass(relCutOffFreq, ripple, order, ref adblTaps[0], filterType);

            return new IIRFilter(adblTaps, false);
        }

        /// <summary>
        /// Perform filtering operation
        /// </summary>
        /// <param name="input">Input buffer/array</param>
        /// <param name="output">Output buffer/array</param>
        /// <param name="iterations">Number of points to process</param>
        /// <exception cref="ObjectDisposedException">Thrown if disposed</exception>
        /// <exception cref="ArgumentNullException">Thrown if any parameters are null</exception>
        /// <exception cref="ArgumentException">Thrown if any parameters are too short</exception>
        public void Filter(double[] input, double[] output, int iterations)
        {
            // All length checks compare against iterations. Longer arrays are therefore accepted,
            // and only their first iterations elements are read and written.
            if (m_isDisposed)
                throw new ObjectDisposedException("The IIRFilter has been disposed");

            if (input == null)
                throw new ArgumentNullException(nameof(input));

            if (input.Length < iterations)
                throw new ArgumentException("Input array too short");

            if (output == null)
                throw new ArgumentNullException(nameof(output));

            if (output.Length < iterations)
                throw new ArgumentException("Output array too short");

            // Blocks of fewer than four samples go through the single-sample Filter one at a time,
            // and larger blocks use one native block call. Both paths pass the same m_state. A
            // zero or negative count passes the length checks, and the loop then does nothing.
            if (iterations < 4)
            {
                unsafe
                {
                    for (int i = 0; i < iterations; i++)
                    {
                        output[i] = Filter(input[i]);
                    }
                }
            }
            else
            {
                unsafe
                {
                    IppWrapper.IIR(input, output, iterations, m_state);
                }
            }
        }

        /// <summary>
        /// Perform filtering operation
        /// </summary>
        /// <param name="input">Input buffer/array</param>
        /// <param name="output">Output buffer/array</param>
        /// <param name="iterations">Number of points to process</param>
        /// <exception cref="ObjectDisposedException">Thrown if disposed</exception>
        /// <exception cref="ArgumentException">Thrown if any array segments are too small</exception>
        public void Filter(ArraySegment<double> input, ArraySegment<double> output, int iterations)
        {
            if (m_isDisposed)
                throw new ObjectDisposedException("The IIRFilter has been disposed");

            // Segment bounds are checked through Count. The short-block loop indexes the
            // underlying Array starting at Offset, so it only touches elements inside each
            // segment.
            if (input.Count < iterations)
                throw new ArgumentException("Input ArraySegment is too small");

            if (output.Count < iterations)
                throw new ArgumentException("Output ArraySegment is too small");

            if (iterations < 4)
            {
                unsafe
                {
                    for (int i = 0; i < iterations; i++)
                    {
                        output.Array[output.Offset + i] = Filter(input.Array[input.Offset + i]);
                    }
                }
            }
            else
            {
                unsafe
                {
                    IppWrapper.IIR(input, output, iterations, m_state);
                }
            }
        }

        /// <summary>
        /// Perform filtering operation
        /// </summary>
        /// <param name="inputOutput">Input and output buffer/array</param>
        /// <param name="iterations">Number of points to process</param>
        /// <exception cref="ObjectDisposedException">Thrown if disposed</exception>
        /// <exception cref="ArgumentException">Thrown if any array segments are too small</exception>
        public void Filter(double[] inputOutput, int iterations)
        {
            if (m_isDisposed)
                throw new ObjectDisposedException("The IIRFilter has been disposed");

            if (inputOutput == null)
                throw new ArgumentNullException(nameof(inputOutput));

            if (inputOutput.Length < iterations || inputOutput.Length < iterations)
                throw new ArgumentException("InputOutput array is too short");

            if (iterations < 4)
            {
                unsafe
                {
                    // This works in place: each element is read before it is overwritten, so no
                    // second buffer is needed. The long path uses the in-place native variant.
                    for (int i = 0; i < iterations; i++)
                    {
                        inputOutput[i] = Filter(inputOutput[i]);
                    }
                }
            }
            else
            {
                unsafe
                {
                    IppWrapper.IIR_I(inputOutput, iterations, m_state);
                }
            }
        }

        /// <summary>
        /// Filter a single point
        /// </summary>
        /// <param name="input">Input filter sample</param>
        /// <returns>Output autput filter sample</returns>
        public double Filter(double input)
        {
            if (m_isDisposed)
                throw new ObjectDisposedException("The IIRFilter has been disposed");

            double output;
            unsafe
            {
                // The native call writes the result through a pointer to the local output, which
                // is why an unsafe block is needed. It uses the same m_state as the block
                // overloads.
                IppWrapper.IIROne(input, &output, m_state);
            }
            return output;
        }

        /// <summary>
        /// Get/Set filter delay line
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if disposed</exception>
        /// <exception cref="ArgumentNullException">Thrown if value is null</exception>
        /// <exception cref="ArgumentException">Thrown if value is too small</exception>
        public double[] DelayLine
        {
            get
            {
                if (m_isDisposed)
                    throw new ObjectDisposedException("The IIRFilter has been disposed");

                // A fresh array of DelayLineLength is allocated on every read and filled from its
                // first element by the native state. Changing the returned array has no effect on
                // the filter until it is assigned back.
                var delayLine = new double[DelayLineLength];

                unsafe
                {
                    IppWrapper.IIRGetDlyLine(m_state, ref delayLine[0]);
                }
                return delayLine;
            }
            set
            {
                if (m_isDisposed)
                    throw new ObjectDisposedException("The IIRFilter has been disposed");

                if (value == null)
                    throw new ArgumentNullException(nameof(value), "Delay line array must not be null");

                // The length must match exactly: 2 values for a direct filter with 6 taps, and 4
                // values for two biquad sections.
                if (!(value.Length == DelayLineLength))
                    throw new ArgumentException("Delay line array length is wrong, " + DelayLineLength.ToString(System.Globalization.CultureInfo.InvariantCulture) + "was expected");

                unsafe
                {
                    IppWrapper.IIRSetDlyLine(m_state, ref value[0]);
                }
            }
        }

        /// <summary>
        /// Get/Set Filter coefficient
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown if disposed</exception>
        /// <exception cref="ArgumentNullException">Thrown if value is null</exception>
        /// <exception cref="ArgumentException">Thrown if value is too small</exception>
        public double[] Taps
        {
            get
            {
                if (m_isDisposed)
                    throw new ObjectDisposedException("The IIRFilter has been disposed");

                // A copy is returned so callers cannot change m_taps without going through the
                // setter.
                var taps = new double[TapsLength];
                Array.Copy(m_taps, taps, TapsLength);
                return taps;
            }

            set
            {
                if (m_isDisposed)
                    throw new ObjectDisposedException("The IIRFilter has been disposed");

                if (value == null)
                    throw new ArgumentNullException(nameof(value));

                // Only same-length replacements are accepted, so the order or the number of
                // sections never changes after construction.
                if (!(value.Length == TapsLength))
                    throw new ArgumentException("Taps array length is wrong, should be " + TapsLength.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // The new values are stored in m_taps first and then passed to the native state
                // from its first element. The managed copy therefore matches what was last sent.
                Array.Copy(value, m_taps, TapsLength);

                unsafe
                {
                    IppWrapper.IIRSetTaps(ref m_taps[0], m_state);
                }
            }
        }

        /// <summary>
        /// Get the delay line length 
        /// </summary>
        public int DelayLineLength
        {
            get
            {
                // Biquads keep two delay values per six taps, so 12 taps give 12 / 3 = 4. Direct
                // form keeps one per order, so 6 taps give 6 / 2 - 1 = 2.
                if (IsBiquads)
                    return TapsLength / 3;
                else
                    return TapsLength / 2 - 1;
            }
        }

        /// <summary>
        /// Get the length of the taps array
        /// </summary>
        public int TapsLength { get; set; }

        /// <summary>
        /// True if the taps represent a biquad filter
        /// </summary>
        public bool IsBiquads { get; set; }
        #endregion

        #region Private members

        /// <summary>
        /// Managed copy of the coefficients, in the same layout as the constructor's taps argument.
        /// </summary>
        private double[] m_taps;
        private IIRState_64f m_state = new IIRState_64f();

        #endregion

        #region IDisposable

        private bool m_isDisposed = false;

        /// <summary>
        /// Dispose of this instance of the IIRFilter class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the native state has just been freed. It only
            // runs to free that state when Dispose is never called.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of this instance of the IIRFilter class.
        /// </summary>
        ~IIRFilter()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_isDisposed) return;
            // The flag is set before the native free, so a repeated Dispose or the finalizer
            // returns early and the state is released once. The Filter overloads and properties
            // that check the flag then throw ObjectDisposedException.
            m_isDisposed = true;

            if (disposing)
            {
            }
            unsafe
            {
                IppWrapper.ippsIIRFree_64f(m_state);
            }
        }
        #endregion
    }
}
