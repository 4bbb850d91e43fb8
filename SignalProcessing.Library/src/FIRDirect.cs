using System;
namespace SignalProcessing.Library
{
    /// <summary>
    /// Properties for the filter taps stored in direct form.
    /// </summary>
    /// <typeparam name="T">Type of the filter taps array</typeparam>
    internal class FIRDirect<T>
    {
        #region Constructors
        /// <summary>
        /// The taps are cloned so the caller's array can change without affecting this filter; at
        /// least one tap is required.
        /// </summary>
        public FIRDirect(T[] taps)
        {
            if (taps == null) throw new ArgumentNullException("taps");
            if (taps.Length < 1) throw new ArgumentOutOfRangeException("taps", "Length is 0");

            m_taps = (T[])taps.Clone();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Return the array containing all the filter <see cref="Taps"/>.
        /// </summary>
        public T[] Taps => m_taps;

        /// <summary>
        /// Get the length of the array containing all the filter taps.
        /// </summary>
        public int TapsLength => m_taps.Length;

        /// <summary>
        /// Function that returns the filter order. Indicates the number of the delay stages in the filter.
        /// </summary>
        /// <returns>Returns the filter order = Length of Taps - 1</returns>
        public int Order => m_taps.Length - 1;
        #endregion

        #region Members
        /// <summary>
        /// Stores the fileter taps
        /// </summary>
        private T[] m_taps;
        #endregion

        #region Overriden functions

        /// <summary>
        /// Gets hash code of object instnce. See <see cref="Object.GetHashCode()"/> for more information
        /// </summary>
        /// <returns>Hash code of <see cref="Taps"/> collection</returns>
        public override int GetHashCode()
        {
            // The hash comes from the array reference, so two filters with the same taps usually
            // hash differently.
            return m_taps.GetHashCode();
        }

        /// <summary>
        /// Converts FIRDirect structure into string with the filter taps. See <see cref="Object.ToString()"/> for more information
        /// </summary>
        /// <returns>String presentation of the filter taps as given from the array inside</returns>
        public override string ToString()
        {
            // Each tap is converted to text and the values are joined in array order.
            return string.Join(", ", m_taps);
        }
        #endregion
    }

    /// <summary>
    /// Properties for the symmetric filter taps stored in direct form.
    /// </summary>
    /// <typeparam name="T">Type of the filter taps array</typeparam>
    internal class FIRSymmetricDirect<T> : FIRDirect<T>
    {
        #region Constructors
        public FIRSymmetricDirect(T[] taps) : base(taps)
        {
        }
        #endregion

        #region Properties

        /// <summary>
        /// Get the filter delay. The delay is equal to half the filter order. 
        /// </summary>

        public double Delay => (0.5 * Order);

        /// <summary>
        /// Is the filter length odd? 
        /// </summary>
        /// <returns>true if the filter length is odd, false if the filter length is even</returns>
        public bool IsOddLength
        {
            get
            {
                // Tap count is always at least 1, so the remainder is 0 or 1 and never negative.
                if ((TapsLength % 2) == 1)
                    return true;
                return false;
            }
        }
        #endregion

    }
}
