/*
 * Sets up native state for a complex double-precision FFT of a power-of-two record, and releases
 * that state on disposal. The three shorter constructors all chain into the full one. They fill in
 * ForwardOne normalization and the Fast hint when those are not given. The full constructor
 * validates the size and creates the spec from the power n. It then asks the spec for its
 * work-buffer size and allocates that buffer. Dispose or the finalizer frees both the spec and the
 * buffer.
 */
using Ipp.Wrapper;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Forward real FFT
    /// </summary>
    internal sealed class FFT : System.IDisposable
    {
        /// <summary>
        /// Create a new Forward FFT
        /// </summary>
        /// <param name="recordSize">Must be 2^n</param>
        public FFT(int recordSize) : this(recordSize, FourierNormalizationMode.ForwardOne, HintAlgorithm.Fast) { }

        /// <summary>
        /// Create a new Forward FFT
        /// </summary>
        /// <param name="recordSize">Must be 2^n</param>
        /// <param name="normalization">Normalization option</param>
        public FFT(int recordSize, FourierNormalizationMode normalization) : this(recordSize, normalization, HintAlgorithm.Fast) { }

        /// <summary>
        /// Create a new Forward FFT
        /// </summary>
        /// <param name="recordSize">Must be 2^n</param>
        /// <param name="hint">Speed Accuracy Tradeoff</param>
        public FFT(int recordSize, HintAlgorithm hint) : this(recordSize, FourierNormalizationMode.ForwardOne, hint) { }

        /// <summary>
        /// Create a new Forward FFT
        /// </summary>
        /// <param name="recordSize">Must be 2^n</param>
        /// <param name="normalization">Normalization option</param>
        /// <param name="hint">Speed Accuracy Tradeoff</param>
        public unsafe FFT(int recordSize, FourierNormalizationMode normalization, HintAlgorithm hint)
        {
            m_recordSize = recordSize;
            // The size is checked through its base-2 logarithm. 1024 gives v = 10 and n = 10,
            // which passes. 1000 gives v ≈ 9.97 and n = 9, and the difference of about 0.97
            // exceeds the tolerance, so it throws. The small offset before truncation keeps a log
            // that lands just below a whole number from dropping to the next lower n.
            double v = System.Math.Log(recordSize, 2);
            int n = (int)(v + 0.00001d);
            if (System.Math.Abs(v - n) > 0.00001)
                throw new System.ArgumentException("Record size must be a 2^n value", nameof(recordSize));

            // The spec is created from the exponent n rather than from the record size, so 1024
            // points are requested as order 10. The buffer size is read from that spec, so the
            // spec must exist before the query.
            IppWrapper.ippsFFTInitAlloc_C_64fc(ref m_state, n, (int)normalization, hint);
            int pSizeBuffer = 0;
            IppWrapper.FFTGetBufSize_C(m_state, ref pSizeBuffer);
            m_pBuffer = IppWrapper.ippsMalloc_8u(pSizeBuffer);
        }

        /// <summary>
        /// Forward transform of x into y
        /// </summary>
        public unsafe void Forward(Ipp64fc[] x, Ipp64fc[] y)
        {
            fixed (Ipp64fc* px = x, py = y) IppWrapper.ippsFFTFwd_CToC_64fc(px, py, m_state, m_pBuffer);
        }

        /// <summary>
        /// Inverse transform of x into y
        /// </summary>
        public unsafe void Inverse(Ipp64fc[] x, Ipp64fc[] y)
        {
            fixed (Ipp64fc* px = x, py = y) IppWrapper.ippsFFTInv_CToC_64fc(px, py, m_state, m_pBuffer);
        }

        #region Private Members

        private int m_recordSize;
        private FFTSpec_C_64fc m_state = new FFTSpec_C_64fc();
        private FFTSpec_R_64f m_state2 = new FFTSpec_R_64f();
        private unsafe byte* m_pBuffer;

        #endregion

        #region IDisposable

        private bool m_isDisposed = false;

        /// <summary>
        /// Dispose of this instance of the FFT class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because the native memory has just been released. It
            // exists only to free that memory when Dispose is never called.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of this instance of the FFT class.
        /// </summary>
        ~FFT()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_isDisposed) return;
            // The flag is set before the native frees. A second Dispose call, or the finalizer
            // after a direct Dispose, then returns early and never frees the spec or the buffer
            // twice.
            m_isDisposed = true;

            if (disposing)
            {
            }
            unsafe
            {
                IppWrapper.ippsFFTFree_C_64fc(m_state);
                IppWrapper.ippsFree(m_pBuffer);
            }
        }
        #endregion
    }
}
