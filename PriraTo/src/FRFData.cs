using System;
using System.Linq;
using System.Numerics;

namespace PriraTo
{
    /// <summary>
    /// Frequency Response Function Data Class
    /// </summary>
    public class FRFData
    {
        //Data Members
        public string Name { get; set; }
        public string Comment1 { get; set; }
        public string Comment2 { get; set; }
        /// <summary>
        /// Size should equal the length of Frequencies, Real and Imaginary; the methods index the
        /// arrays up to Size without checking.
        /// </summary>
        public int Size { get; set; }
        public double[] Frequencies { get; set; }
        public double[] Real { get; set; }
        public double[] Imaginary { get; set; }

        /// <summary>
        /// Default FRFData Constructor
        /// </summary>
        public FRFData()
        {
            // The arrays are null, so the per-bin methods throw until arrays are assigned, while
            // the array methods return empty results.
            Name = "";
            Comment1 = "";
            Comment2 = "";
            Size = 0;
            Frequencies = null;
            Real = null;
            Imaginary = null;
        }
        /// <summary>
        /// Constructor of an number of frequency bins structure
        /// </summary>
        /// <param name="name">Name of the FRFData Object</param>
        /// <param name="size">Number of frequency bins</param>
        public FRFData(string name, int size)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Size = size;
            Frequencies = new double[size];
            Real = new double[size];
            Imaginary = new double[size];
        }
        /// <summary>
        /// Constructor of an Frequency Response Function structure
        /// </summary>
        /// <param name="name">Name of the FRFData Object</param>
        /// <param name="frequencies">double[] Frequency Array</param>
        /// <param name="real">double[] Real Array</param>
        /// <param name="imaginary">double[] Imaginary Array</param>
        public FRFData(string name, double[] frequencies, double[] real, double[] imaginary)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Frequencies = frequencies;
            Real = real;
            Imaginary = imaginary;
            // Size is set from frequencies only; real and imaginary must be at least as long, or
            // the accessors throw.
            Size = Frequencies.Length;

        }

        /// <summary>
        /// Compute the amplitude from the Real and Imaginary data at frequency bin
        /// </summary>
        /// <param name="i">Frequency Bin index</param>
        /// <returns>Magnitude of Real and Imaginary Part</returns>
        public double GetAmplitude(int i)
        {
            double dAmplitude;
            // When both parts are zero the result is 0 without constructing a Complex.
            if (Real[i] != 0 || Imaginary[i] != 0)
            {
                System.Numerics.Complex c = new System.Numerics.Complex(this.Real[i], this.Imaginary[i]);
                dAmplitude = c.Magnitude;
            }
            else
            {
                dAmplitude = 0;
            }

            return dAmplitude;
        }
        /// <summary>
        /// Compute the amplitude from the Real and Imaginary data of FRF
        /// </summary>
        /// <returns>double[] Amplitude</returns>
        public double[] GetAmplitude()
        {
            double[] dAmplitude = new double[Size];

            for (int i = 0; i < this.Size; i++)
            {
                // Zero bins are skipped and keep 0. Example: -1 + 0i gives magnitude 1.
                if (Real[i] != 0 || Imaginary[i] != 0)
                {
                    System.Numerics.Complex c = new System.Numerics.Complex(this.Real[i], this.Imaginary[i]);
                    dAmplitude[i] = c.Magnitude;
                }
            }
            return dAmplitude;
        }
        /// <summary>
        /// Compute the phase from the Real and Imaginary data at frequency bin
        /// </summary>
        /// <param name="i">Frequency Bin</param>
        /// <param name="InDegrees">Flag if phase should be computed in degreee (boolean)</param>
        /// <returns>Phase of Real Imaginary data</returns>
        public double GetPhase(int i, bool InDegrees)
        {
            double dPhase;
            // A zero bin returns phase 0 even though its phase is undefined. Example: -1 + 0i
            // gives π, or 180 in degrees.
            if (Real[i] != 0 || Imaginary[i] != 0)
            {
                System.Numerics.Complex c = new System.Numerics.Complex(this.Real[i], this.Imaginary[i]);
                if (InDegrees)
                {
                    dPhase = c.Phase * 180.0 / Math.PI;
                }
                else
                {
                    dPhase = c.Phase;
                }
            }
            else
            {
                dPhase = 0;
            }

            return dPhase;
        }
        /// <summary>
        /// Comput the phase of the Real and Imaginary Data of FRF
        /// </summary>
        /// <param name="InDegrees">Flag if phase should be computed in degreee (boolean)</param>
        /// <returns>Phase of Real Imaginary Data array </returns>
        public double[] GetPhase(bool InDegrees)
        {
            double[] dPhase = new double[Size];

            for (int i = 0; i < this.Size; i++)
            {
                // The phase of a zero bin is left at 0; every other bin lies in -π to π, or ±180
                // in degrees.
                if (Real[i] != 0 || Imaginary[i] != 0)
                {
                    System.Numerics.Complex c = new System.Numerics.Complex(this.Real[i], this.Imaginary[i]);
                    if (InDegrees)
                    {
                        dPhase[i] = c.Phase * 180.0 / Math.PI;
                    }
                    else
                    {
                        dPhase[i] = c.Phase;
                    }
                }
            }
            return dPhase;
        }
        /// <summary>
        /// Convert to Complex Vector
        /// </summary>
        /// <returns>Complex Vector</returns>
        internal MathNet.Numerics.LinearAlgebra.Vector<Complex> ToVector()
        {
            // The copy holds Size elements and does not alias the Real or Imaginary arrays.
            System.Numerics.Complex[] cData2 = new System.Numerics.Complex[Size];
            for (int i = 0; i < Size; i++)
            {
                cData2[i] = new System.Numerics.Complex(Real[i], Imaginary[i]);
            }

            return MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex>.Build.Dense(cData2);
        }
    }
}
