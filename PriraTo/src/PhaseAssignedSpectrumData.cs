/*
 * Holds one phase-assigned spectrum as separate real and imaginary arrays on a frequency axis,
 * with a name, two comment fields and a Reference flag that every constructor sets to false.
 * Magnitude and phase are computed on demand from each bin's real and imaginary parts, for one bin
 * or for all bins. ToVector turns the bins into a dense Math.NET complex vector. The four-argument
 * constructor stores the caller's arrays as given and takes Size from the frequency array, so the
 * real and imaginary arrays must be at least that long.
 */
using System;

namespace PriraTo
{
    public class PhaseAssignedSpectrumData
    {
        public string Name { get; set; }
        public string Comment1 { get; set; }
        public string Comment2 { get; set; }
        public bool Reference { get; set; }
        public int Size { get; set; }
        public double[] Frequencies { get; set; }
        public double[] Real { get; set; }
        public double[] Imaginary { get; set; }

        public PhaseAssignedSpectrumData()
        {
            Name = "";
            Comment1 = "";
            Comment2 = "";
            Reference = false;
            Size = 0;
            Frequencies = null;
            Real = null;
            Imaginary = null;
        }
        /// <summary>
        /// Allocates all three arrays at the given size with every bin zero, so amplitude and phase
        /// read 0 until the arrays are filled.
        /// </summary>
        public PhaseAssignedSpectrumData(string name, int size)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Reference = false;
            Size = size;
            Frequencies = new double[size];
            Real = new double[size];
            Imaginary = new double[size];
        }
        public PhaseAssignedSpectrumData(string name, double[] frequencies, double[] real, double[] imaginary)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Reference = false;
            Frequencies = frequencies;
            Real = real;
            Imaginary = imaginary;
            // A null frequencies argument throws NullReferenceException here when Length is read.
            Size = Frequencies.Length;
        }


        public double GetAmplitude(int i)
        {
            double dAmplitude;
            // Both parts exactly 0 short-circuit to 0. Otherwise the magnitude is sqrt(re² + im²),
            // so re -6 and im 8 give 10.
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
        public double[] GetAmplitude()
        {
            double[] dAmplitude = new double[Size];

            // Loops to Size rather than the arrays' lengths. Entries skipped by the zero test keep
            // the array's default of 0.
            for (int i = 0; i < this.Size; i++)
            {
                if (Real[i] != 0 || Imaginary[i] != 0)
                {
                    System.Numerics.Complex c = new System.Numerics.Complex(this.Real[i], this.Imaginary[i]);
                    dAmplitude[i] = c.Magnitude;
                }
            }
            return dAmplitude;
        }
        public double GetPhase(int i, bool InDegrees)
        {
            double dPhase;
            if (Real[i] != 0 || Imaginary[i] != 0)
            {
                System.Numerics.Complex c = new System.Numerics.Complex(this.Real[i], this.Imaginary[i]);
                if (InDegrees)
                {
                    // Converts radians to degrees. Complex.Phase lies between -π and π, so re -1
                    // and im 0 give π radians, or 180 degrees.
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
        public double[] GetPhase(bool InDegrees)
        {
            double[] dPhase = new double[Size];

            for (int i = 0; i < this.Size; i++)
            {
                // Bins with both parts 0 keep a phase of 0 instead of an angle computed for a zero
                // value.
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
        /// Convert the Real and Imaginary fields to a Complex Vector Object
        /// </summary>
        internal MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> ToVector()
        {
            // Each bin becomes one Complex(Real[i], Imaginary[i]), and the Math.NET builder wraps
            // the filled array as a dense vector of length Size.
            System.Numerics.Complex[] cData2 = new System.Numerics.Complex[Size];
            for (int i = 0; i < Size; i++)
            {
                cData2[i] = new System.Numerics.Complex(Real[i], Imaginary[i]);
            }

            return MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex>.Build.Dense(cData2);
        }
    }
    
}
