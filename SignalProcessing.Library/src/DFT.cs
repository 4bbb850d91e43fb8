/*
 * Sets up native state for a complex double-precision DFT of any even record length, and frees it
 * on disposal. The shorter constructors chain into the full one, supplying ForwardOne
 * normalization and the Accurate hint by default. The full constructor checks the length and
 * creates the spec for exactly that many points. It then asks the spec for the size of its work
 * buffer and allocates that buffer. Dispose or the finalizer releases both.
 */
using Ipp.Wrapper;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Forward complex DFT
    /// </summary>
    internal sealed class DFT : System.IDisposable
    {
        /// <summary>
        /// Create a new Forward complex DFT
        /// </summary>
        /// <param name="recordSize">Must be even</param>
        public DFT(int recordSize) : this(recordSize, FourierNormalizationMode.ForwardOne, HintAlgorithm.Accurate) { }

        /// <summary>
        /// Create a new Forward complex DFT
        /// </summary>
        /// <param name="recordSize">Must be even</param>
        /// <param name="normalization">Normalization option</param>
        public DFT(int recordSize, FourierNormalizationMode normalization) : this(recordSize, normalization, HintAlgorithm.Accurate) { }

        /// <summary>
        /// Create a new Forward complex DFT
        /// </summary>
        /// <param name="recordSize">Must be even</param>
        /// <param name="hint">Speed Accuracy Tradeoff</param>
        public DFT(int recordSize, HintAlgorithm hint) : this(recordSize, FourierNormalizationMode.ForwardOne, hint) { }

        /// <summary>
        /// Create a new Forward complex DFT
        /// </summary>
        /// <param name="recordSize">Must be even</param>
        /// <param name="normalization">Normalization option</param>
        /// <param name="hint">Speed Accuracy Tradeoff</param>
        public unsafe DFT(int recordSize, FourierNormalizationMode normalization, HintAlgorithm hint)
        {
            // Only odd sizes are rejected, unlike the power-of-two rule of the FFT, so 1000 passes
            // while 1001 throws.
            if (recordSize % 2 != 0)
                throw new System.ArgumentException("Record size must be an even value", nameof(recordSize));

            m_recordSize = recordSize;

            // The spec is created from the point count itself rather than a base-2 exponent. It
            // must exist before its buffer size can be queried.
            IppWrapper.ippsDFTInitAlloc_C_64fc(ref m_state, recordSize, (int)normalization, hint);
            int pSizeBuffer = 0;
            IppWrapper.DFTGetBufSize_C(m_state, ref pSizeBuffer);
            m_pBuffer = IppWrapper.ippsMalloc_8u(pSizeBuffer);
        }

        /// <summary>
        /// Forward transform of x into y
        /// </summary>
        public unsafe void Forward(Ipp64fc[] x, Ipp64fc[] y)
        {
            fixed (Ipp64fc* px = x, py = y) IppWrapper.ippsDFTFwd_CToC_64fc(px, py, m_state, m_pBuffer);
        }

        /// <summary>
        /// Inverse transform of x into y
        /// </summary>
        public unsafe void Inverse(Ipp64fc[] x, Ipp64fc[] y)
        {
            fixed (Ipp64fc* px = x, py = y) IppWrapper.ippsDFTInv_CToC_64fc(px, py, m_state, m_pBuffer);
        }

        #region Private Members

        private DFTSpec_C_64fc m_state = new DFTSpec_C_64fc();
        private int m_recordSize;
        private unsafe byte* m_pBuffer;

        #endregion

        #region IDisposable

        private bool m_isDisposed = false;

        /// <summary>
        /// Dispose of this instance of the DFT class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed after the free because nothing native remains for it to
            // release.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of this instance of the DFT class.
        /// </summary>
        ~DFT()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_isDisposed) return;
            // The flag is set before freeing, so the spec and buffer are released once even if
            // Dispose is called again or the finalizer runs later.
            m_isDisposed = true;

            if (disposing)
            {
            }
            unsafe
            {
                IppWrapper.ippsDFTFree_C_64fc(m_state);
                IppWrapper.ippsFree(m_pBuffer);
            }
        }
        #endregion
    }
}
