/*
 * Wraps native state that turns a real single-precision signal into its complex analytic signal,
 * for records of a fixed length. The constructor allocates the spec for that length, using
 * HintAlgorithm.None when no hint is given. Calculate checks that the instance is live and that
 * both arrays are long enough. It then hands the arrays and the spec to the native transform.
 * Dispose or the finalizer releases the spec exactly once.
 */
using System.Linq;
using Ipp.Wrapper;

namespace SignalProcessing.Library
{
    /// <summary>
    /// Hilbert transform class
    /// </summary>
    internal sealed class Hilbert : System.IDisposable
    {
        #region Constructors

        /// <summary>
        /// Construct a new Hilbert transformer
        /// </summary>
        /// <param name="length">Maximum array length vector to be processed</param>
        public Hilbert(int length) : this(length, HintAlgorithm.None)
        {
        }

        /// <summary>
        /// Construct a new Hilbert 
        /// </summary>
        /// <param name="length">Maximum array length to be processed</param>
        /// <param name="hint">Internal algorithm option</param>
        public Hilbert(int length, HintAlgorithm hint)
        {
            m_length = length;
            // The length given here is fixed for the life of the spec, and Calculate uses the same
            // value as the minimum array size.
            IppWrapper.ippsHilbertInitAlloc_32f32fc(ref m_state, length, hint);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Calculate the analytic signal from the given signal.
        /// </summary>
        /// <param name="source">Input signal </param>
        /// <param name="destination">Array to receive analytic signal result</param>
        public void Calculate(Ipp32f[] source, Ipp32fc[] destination)
        {
            if (m_isDisposed)
                throw new System.ObjectDisposedException("The Hilbert has been disposed");

            // Arrays longer than the record are accepted and only shorter ones are rejected. With
            // length 512, a 600-element source passes while a 500-element source throws.
            if (source.Length < m_length)
                throw new System.ArgumentOutOfRangeException(nameof(source), "Too small to contain a record");

            if (destination.Length < m_length)
                throw new System.ArgumentOutOfRangeException(nameof(destination), "Too small to contain result, must be at least " + m_length.ToString());

            unsafe
            {
                IppWrapper.Hilbert(source, destination, m_state);
            }
        }
        #endregion

        #region Private members

        private int m_length;
        private HilbertSpec_32f32fc m_state = new HilbertSpec_32f32fc();

        #endregion

        #region IDisposable

        private bool m_isDisposed = false;

        /// <summary>
        /// Dispose of this instance of the Hilbert class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of this instance of the Hilbert class.
        /// </summary>
        ~Hilbert()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_isDisposed) return;
            // The flag is set before freeing. Repeated Dispose calls and the later finalizer then
            // return at once, and Calculate afterwards throws ObjectDisposedException.
            m_isDisposed = true;

            if (disposing)
            {
            }
            unsafe
            {
                IppWrapper.ippsHilbertFree_32f32fc(m_state);
            }
        }
        #endregion
    }

}
