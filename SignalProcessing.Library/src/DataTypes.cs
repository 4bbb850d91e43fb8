using System;
using System.Numerics;

namespace SignalProcessing.Library
{
    #region Real IIR Datatype
    /// <summary>
    /// Numerator and denominator share one array of twice the longer length, each half zero-padded
    /// (default(T)) past its own length. Example: numerator length 3 and denominator length 5 give
    /// 10 taps, the numerator at 0..2 and the denominator at 5..9.
    /// </summary>
    internal class IIRDirect<T>
    {
        #region Constructors
        /// <summary>
        /// Constructor for the IIR direct form filter generic structure.
        /// The <paramref name="numerator">numerator</paramref> and <paramref name="denominator">denominator</paramref> taps are stored in one new single vector (<see cref="Taps"/>) as following:
        /// { <paramref name="numerator">numerator</paramref>, <paramref name="denominator">denominator</paramref> }
        /// </summary>
        /// <param name="numerator">the numerator filter taps b0, b1, ..., bm</param>
        /// <param name="denominator">the denominator filter taps 1, a1, ..., an</param>
        public IIRDirect(T[] numerator, T[] denominator)
        {
            // The denominator is checked before the numerator, so when both are null the exception
            // names "denominator".
            if (denominator == null) throw new ArgumentNullException("denominator");
            if (numerator == null) throw new ArgumentNullException("numerator");

            if (numerator.Length < 1) throw new ArgumentOutOfRangeException("numerator", "Length is 0");
            if (denominator.Length < 1) throw new ArgumentOutOfRangeException("denominator", "Length is 0");

            numeratorLength = numerator.Length;
            denominatorLength = denominator.Length;

            //2 times because both taps vectors are stored in one array. taps length = 2 * max(numerator, denominator)
            int maxLength = Math.Max(numeratorLength, denominatorLength);
            // Sizing from the longer part keeps the denominator offset at exactly half the array,
            // which Order and Denominator both rely on.
            m_Taps = new T[2 * maxLength];

            //Copy the taps of the numerator and denominator to new array. Offset for the denominator is half of the taps array
            Array.Copy(numerator, m_Taps, numeratorLength);
            // The denominator starts at maxLength, not at numeratorLength, so any gap between the
            // two parts stays default(T).
            Array.Copy(denominator, 0, m_Taps, maxLength, denominatorLength);
        }

        #endregion

        #region Properties
        /// <summary>
        /// Get the IIR taps array. The number of taps is 2 times (order + 1). 
        /// First half of the <see cref="Taps"/> array stores 
        /// the numerator taps, the second half the denominator taps {<see cref="Numerator"/>, <see cref="Denominator"/>}.
        /// <seealso cref="Numerator"/> 
        /// <seealso cref="Denominator"/>
        /// </summary>
        public T[] Taps => m_Taps;

        /// <summary>
        /// Filter taps length - Integer. 
        /// </summary>
        public int TapsLength => m_Taps.Length;

        /// <summary>
        /// IIR order. The taps length is 2 times (order + 1). Get the filter order (Read only)
        /// </summary>
        public int Order => m_Taps.Length / 2 - 1;

        /// <summary>
        /// Get <see cref="Numerator"/> filter taps array. This array is seperated from the filter taps array: {<see cref="Numerator"/>, <see cref="Denominator"/>}
        /// </summary>
        public T[] Numerator
        {
            // A new array is returned on each read; writes to it do not reach Taps, unlike writes
            // through Taps itself.
            get
            {
                T[] res = new T[numeratorLength];
                Array.Copy(m_Taps, res, numeratorLength);
                return res;
            }
        }

        /// <summary>
        /// Get <see cref="Denominator"/> filter taps array. This array is seperated from the filter taps array: {<see cref="Numerator"/>, <see cref="Denominator"/>}
        /// </summary>
        public T[] Denominator
        {
            get
            {
                T[] res = new T[denominatorLength];
                // Length / 2 equals the maxLength offset used in the constructor, since the array
                // length is always even.
                Array.Copy(m_Taps, m_Taps.Length / 2, res, 0, denominatorLength);
                return res;
            }
        }

        #endregion

        #region Members

        private T[] m_Taps;
        /// <summary>
        /// These lengths keep the unpadded sizes so Numerator and Denominator return exactly what
        /// was passed in, without the zero padding.
        /// </summary>
        private int numeratorLength, denominatorLength;
        #endregion

        #region Overriden functions

        /// <summary>
        /// Gets hash code of object instnce. See <see cref="Object.GetHashCode()"/> for more information
        /// </summary>
        /// <returns>Hash code of <see cref="Taps"/> collection</returns>
        public override int GetHashCode()
        {
            // The hash comes from the array reference, not its contents, so two instances with
            // equal taps usually hash differently.
            return m_Taps.GetHashCode();
        }

        /// <summary>
        /// Converts IIRDirect structure into string. See <see cref="Object.ToString()"/> for more information
        /// </summary>
        /// <returns>String presentation of the filter taps</returns>
        public override string ToString()
        {
            // Array.ToString gives the type name, not the coefficient values.
            return m_Taps.ToString();
        }
        #endregion
    }
    #endregion

    #region Biquad IIR Datatype
    /// <summary>
    /// Class that holds the IIR taps length 6, numerator[3] followed by denominator[3]
    /// The taps array given to the constructor is copied.
    /// </summary>
    internal class IIRBiQuad<T> where T : struct
    {
        #region Constructors
        /// <summary>
        /// Constructor for IIRbiquad
        /// Will copy the numerator and denominator coefficients to and array of 6 elements (<see cref="Taps"/>): numerator followed by denominator    
        /// </summary>
        /// <param name="numerator">IIR Biquad numerator'coefficients. Must contain 3 elements</param>
        /// <param name="denominator">IIR Biquad denominator'coefficients. Must contain 3 elements</param>
        public IIRBiQuad(T[] numerator, T[] denominator)
        {
            if (denominator == null) throw new ArgumentNullException("denominator");
            if (numerator == null) throw new ArgumentNullException("numerator");

            // Exactly 3 per part is required so the fixed offset 3 in Denominator and the
            // 6-element layout hold.
            if (denominator.Length != 3) throw new ArgumentOutOfRangeException("denominator", "denominator Array must contain 3 elements");
            if (numerator.Length != 3) throw new ArgumentOutOfRangeException("numerator", "numerator Array must contain 3 elements");

            //prealocate the taps and copy the data
            m_taps = new T[6];
            // The arrays are copied, so later edits to the caller's arrays do not change this
            // section.
            Array.Copy(numerator, 0, m_taps, 0, 3);
            Array.Copy(denominator, 0, m_taps, 3, 3);
        }

        /// <summary>
        /// Constructor for the IIR BioQuad section given the taps array.
        /// </summary>
        /// <param name="taps">IIR Biquad taps. Must contains 6 elements</param>
        public IIRBiQuad(T[] taps)
        {
            if (taps == null) throw new ArgumentNullException("taps");
            if (taps.Length != 6) throw new ArgumentOutOfRangeException("taps", "Array must contain 6 coefficients");

            // Clone keeps this instance independent of the caller's array; Taps still hands out
            // the internal array itself.
            m_taps = (T[])taps.Clone();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Get the IIR taps array (6 coefficients): numerator (3) followed by denominator (3). 
        /// </summary>
        public T[] Taps => m_taps;

        /// <summary>
        /// Get filter taps length (Read only)
        /// </summary>
        public int TapsLength => m_taps.Length;

        /// <summary>
        /// Generate new array containing the numerator coefficients {B0, B1, B2}
        /// </summary>
        public T[] Numerator
        {
            get
            {
                T[] num = new T[3];
                Array.Copy(m_taps, num, 3);
                return num;
            }
        }

        /// <summary>
        /// Generate new array containing the denominator coefficients {A0, A1, A2}
        /// </summary>
        public T[] Denominator
        {
            get
            {
                T[] den = new T[3];
                Array.Copy(m_taps, 3, den, 0, 3);
                return den;
            }
        }

        /// <summary>
        /// IIR order. There are 6 filter taps so the order will be 6/2 - 1 = 2
        /// </summary>
        public int Order => m_taps.Length / 2 - 1;
        #endregion

        #region Members
        /// <summary>
        /// Stores the biquad's taps (6 coefficients) by order: numerator then denominator
        /// </summary>
        private readonly T[] m_taps;

        #endregion

        #region Overriden functions

        /// <summary>
        /// Determines whether two IIRBiQuad instances are equal
        /// </summary>
        /// <param name="obj">The object to compare with current IIRBiQuad object</param>
        /// <returns>Returns true if all taps of the object instance are equal to the taps of the current object</returns>
        public override bool Equals(object obj)
        {
            // The exact runtime type must match, so a derived type never equals a base instance
            // even with equal taps.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // No length check is needed here because every instance holds exactly 6 taps.
            for (int cnt = 0; cnt < m_taps.Length; cnt++)
            {
                if (!m_taps[cnt].Equals(((IIRBiQuad<T>)obj).Taps[cnt]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gets hash code of object instnce. See <see cref="Object.GetHashCode()"/> for more information
        /// </summary>
        /// <returns>Hash code of <see cref="Taps"/> collection</returns>
        public override int GetHashCode()
        {
            // Hash is built from the tap values, so sections equal under Equals give equal hash
            // codes.
            unchecked
            {
                int hash = 17;
                for (int cnt = 0; cnt < m_taps.Length; cnt++)
                    hash = hash * 31 + m_taps[cnt].GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// Converts IIRBiQuad struct into string. See <see cref="Object.ToString()"/> for more information
        /// </summary>
        /// <returns>String presentation of the filter biquad taps</returns>
        public override string ToString()
        {
            return m_taps.ToString();
        }

        #endregion
    }

    /// <summary>
    /// Biquad section class containing biquad taps (6 - num, den) array.
    /// The taps array given to the constructor is copied.
    /// </summary>
    internal class IIRBiQuadSections<T> where T : struct
    {
        #region Constructors

        /// <summary>
        /// Constructor for the IIR BioQuad section given the taps array. 
        /// Taps array length must be divideable by 6 since each biquad is stored : {num, den}
        /// </summary>
        /// <param name="taps">IIR Biquad sections filter taps. </param>
        public IIRBiQuadSections(T[] taps)
        {
            if (taps == null) throw new ArgumentNullException("taps");
            // Any length that is a multiple of 6 passes, including 0, which yields an instance
            // with no sections.
            if (taps.Length != 6 * (taps.Length / 6)) throw new ArgumentOutOfRangeException("taps", "Array length must be divideable by 6");

            this.m_taps = (T[])taps.Clone();
        }

        /// <summary>
        /// Constructor for the IIR BioQuad sections given array of IIR biquad's.
        /// </summary>
        /// <param name="biquads">Array of IIR Biquads that will be stored in one data structure</param>
        public IIRBiQuadSections(IIRBiQuad<T>[] biquads)
        {
            if (biquads == null) throw new ArgumentNullException("biquads");
            // An empty biquad array is rejected here, unlike an empty taps array in the other
            // constructor.
            if (biquads.Length < 1) throw new ArgumentOutOfRangeException("biquads", "Length is 0");

            //Prealocate array containing all the biaquad taps.
            m_taps = new T[biquads.Length * 6];
            for (int cnt = 0; cnt < biquads.Length; cnt++)
            {
                // Section cnt occupies elements cnt*6 to cnt*6+5: numerator then denominator.
                Array.Copy(biquads[cnt].Taps, 0, m_taps, cnt * 6, 6);
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Get the taps array containing all of the BioQuads stored by biquad {num, den}
        /// </summary>
        public T[] Taps => m_taps;

        /// <summary>
        /// Get the taps array length
        /// </summary>
        public int TapsLength => m_taps.Length;

        /// <summary>
        /// Function that generates biquad section and returns it
        /// </summary>
        /// <param name="index">Biquad index in the biquad array</param>
        /// <returns>Biquad section</returns>
        public IIRBiQuad<T> GetBiQuadSection(int index)
        {
            // An out-of-range index returns null instead of throwing, so callers must check the
            // result.
            if (index < 0 || index >= NumberOfBiQuads)
                return null;

            //Generate new section and return it seperately
            T[] sectionTaps = new T[6];
            // The section is copied out; changing the returned biquad does not change this
            // cascade.
            Array.Copy(m_taps, index * 6, sectionTaps, 0, 6);

            return new IIRBiQuad<T>(sectionTaps);
        }

        /// <summary>
        /// Function that scales the transfer function by scale factor and returns new object containing the scaled IIR filter
        /// </summary>
        /// <param name="scaleFactor">Scale factor applied to the numerator coefficients of the first section. Factor of multiplication</param>
        /// <returns>New scaled IIRBiQuadSections</returns>
        public IIRBiQuadSections<T> Scale(T scaleFactor)
        {
            // An empty cascade (built from a zero-length taps array) has nothing to scale, so null
            // is returned.
            if (0 >= NumberOfBiQuads)
                return null;

            //Generate new scaled taps array vector 
            T[] scaledTaps = new T[6 * NumberOfBiQuads];
            Array.Copy(m_taps, 0, scaledTaps, 0, scaledTaps.Length);

            //Fill the new scaled vector at the first section.
            for (int cnt = 0; cnt < 3; cnt++)
            {
                // Only b0..b2 of the first section are multiplied; scaling one section's numerator
                // scales the whole cascade's gain. Example: factor 0.5 on {1, 2, 1, ...} gives
                // {0.5, 1, 0.5, ...}.
                scaledTaps[cnt] = Multiply(scaledTaps[cnt], scaleFactor); //The remainder of the array stays the same
            }

            // The constructor clones scaledTaps again, so the original instance stays unchanged.
            return new IIRBiQuadSections<T>(scaledTaps);
        }

        private T Multiply(T op1, T op2)
        {
            // T is boxed to object and unboxed to the concrete type because C# generics have no
            // multiply operator; any other T throws InvalidOperationException.
            if (typeof(T) == typeof(double))
                return (T)((object)((double)((object)op1) * (double)(object)op2));
            else
                if (typeof(T) == typeof(float))
                return (T)((object)((float)((object)op1) * (float)(object)op2));
            else
                if (typeof(T) == typeof(Complex))
                return (T)((object)((Complex)((object)op1) * (Complex)(object)op2));
            else
                if (typeof(T) == typeof(int))
                return (T)((object)((int)((object)op1) * (int)(object)op2));
            else
                throw new InvalidOperationException("Invalid type for multiplication - must be int, float, double, Complex or ComplexSingle");
        }

        /// <summary>
        /// Get number of BioQuad second order sections {Taps.Length / 6}
        /// </summary>
        public int NumberOfBiQuads => m_taps.Length / 6;

        /// <summary>
        /// IIR order. In the biquad each section is of order 2
        /// </summary>
        public int Order => 2 * NumberOfBiQuads;
        #endregion

        #region Members
        /// <summary>
        /// Biquad sections taps array containing all of the taps from all the biquads {num1, den1, num2, den2, ..., numl, denl}
        /// </summary>
        private T[] m_taps;

        #endregion

        #region Overriden functions

        /// <summary>
        /// Determines whether two IIRBiQuadSections instances are equal
        /// </summary>
        /// <param name="obj">The object to compare with current IIRBiQuadSections object</param>
        /// <returns>Returns true if all taps of the object instance are equal to the taps of the current object</returns>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            // Lengths are compared first so the loop never indexes past the shorter array.
            if (((IIRBiQuadSections<T>)obj).Taps.Length != m_taps.Length)
                return false;
            for (int cnt = 0; cnt < m_taps.Length; cnt++)
            {
                if (!m_taps[cnt].Equals(((IIRBiQuadSections<T>)obj).Taps[cnt]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gets hash code of object instnce. See <see cref="Object.GetHashCode()"/> for more information
        /// </summary>
        /// <returns>Hash code of <see cref="Taps"/> collection</returns>
        public override int GetHashCode()
        {
            // Hash is built from the tap values, so it agrees with Equals for separate instances
            // with equal taps.
            unchecked
            {
                int hash = 17;
                for (int cnt = 0; cnt < m_taps.Length; cnt++)
                    hash = hash * 31 + m_taps[cnt].GetHashCode();
                return hash;
            }
        }
        #endregion
    }
    #endregion
}
