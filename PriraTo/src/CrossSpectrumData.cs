/*
 * Holds one complex cross spectrum as parallel real and imaginary arrays over a frequency axis,
 * with a name, two comment fields and a Reference flag that every constructor sets to false.
 * GetAmplitude and GetPhase build a System.Numerics.Complex per bin and return its magnitude or
 * phase, either for one bin or for the whole array. ToVector packs the bins into a Math.NET
 * complex vector. All of them index bins 0 to Size - 1, so Size must not exceed the lengths of
 * Real and Imaginary.
 */
using System;
using System.Numerics;

namespace PriraTo
{
    public class CrossSpectrumData
    {
        public string Name { get; set; }
        public string Comment1 { get; set; }
        public string Comment2 { get; set; }
        public bool Reference { get; set; }
        public int Size { get; set; }
        public double[] Frequencies { get; set; }
        public double[] Real { get; set; }
        public double[] Imaginary { get; set; }

        public CrossSpectrumData()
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
        public CrossSpectrumData(string name, int size)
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
        public CrossSpectrumData(string name, double[] frequencies, double[] real, double[] imaginary)
        {
            Name = name;
            Comment1 = "";
            Comment2 = "";
            Reference = false;
            Frequencies = frequencies;
            Real = real;
            Imaginary = imaginary;
            Size = Frequencies.Length;
        }
        /// <summary>
        /// Returns the magnitude sqrt(Real² + Imaginary²) of bin i, so parts 3 and 4 give 5. A bin
        /// with both parts exactly 0 returns 0 without building a Complex.
        /// </summary>
        public double GetAmplitude(int i)
        {
            double dAmplitude;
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
            // The new array starts at 0, so bins with both parts 0 are skipped and stay 0,
            // matching the single-bin overload.
            double[] dAmplitude = new double[Size];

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
        /// <summary>
        /// Phase comes from Complex.Phase, an angle in radians between -π and π. With InDegrees it
        /// is scaled by 180/π, so real 0 and imaginary 1 give π/2 radians or 90 degrees. A bin with
        /// both parts 0 returns 0.
        /// </summary>
        public double GetPhase(int i, bool InDegrees)
        {
            double dPhase;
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
        public double[] GetPhase(bool InDegrees)
        {
            // Unset entries default to 0, which gives zero bins a phase of 0 without a separate
            // else branch.
            double[] dPhase = new double[Size];

            for (int i = 0; i < this.Size; i++)
            {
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
        internal MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex> ToVector()
        {
            // Fills a complex array first and hands it to the Math.NET builder, which returns a
            // dense vector of length Size.
            System.Numerics.Complex[] cData2 = new System.Numerics.Complex[Size];
            for (int i = 0; i < Size; i++)
            {
                cData2[i] = new System.Numerics.Complex(Real[i], Imaginary[i]);
            }

            return MathNet.Numerics.LinearAlgebra.Vector<System.Numerics.Complex>.Build.Dense(cData2);
        }
    }
}
