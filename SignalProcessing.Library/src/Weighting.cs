/*
 * Evaluates the A, B, C and D weighting curves and a flat curve as linear gain factors for a
 * vector of frequencies. Each weighting class has a scalar function of one frequency, and its two
 * vector functions apply it element by element into a new vector. One vector holds real values and
 * the other complex values with zero imaginary part, so the results are neither decibels nor carry
 * any phase.
 */
using System;
using System.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace SignalProcessing.Library
{
    internal static class AWeightingFrequency
    {
        /// A-Weighting per ANSI S1.4-1983 with corrections from ANSI S1.42-2001
        private static Double AWeighting(Double freq)
        {
            Double ret, den;

            Double f2 = freq * freq;
            Double f4 = f2 * f2;

            den = f2 + 11599.29;        // square part 1
            den *= (f2 + 544496.41);    // square part 2
            den = Math.Sqrt(den);       // sqrt complete
            den *= (f2 + 1.4884E8);     // multiply section 3
            den *= (f2 + 424.36);       // multiply section 4

            // The gain is 0 at 0 Hz and rises as f^4 at low frequencies, because the denominator
            // tends to a constant. At high frequencies it falls as 1/f^2, because the denominator
            // grows as f^6.
            ret = 1.87374174E8 * f4;
            ret /= den;

            return ret;
        }

        /// <summary>
        /// A new dense vector of the same length is returned, and frequencies is only read.
        /// </summary>
        public static Vector<double> WeightingFunctionReal(Vector<double> frequencies)
        {
            var numOfElements = frequencies.Count;
            var ret = Vector<double>.Build.Dense(numOfElements);
            for (int i = 0; i < numOfElements; i++)
            {
                ret[i] = AWeighting(frequencies[i]);
            }
            return ret;
        }

        /// <summary>
        /// The values match WeightingFunctionReal, placed in the real parts.
        /// </summary>
        public static Vector<Complex> WeightingFunctionComplex(Vector<double> frequencies)
        {
            var numOfElements = frequencies.Count;
            var ret = Vector<Complex>.Build.Dense(numOfElements);
            for (int i = 0; i < numOfElements; i++)
            {
                ret[i] = new Complex(AWeighting(frequencies[i]), 0);
            }
            return ret;
        }
    }

    internal static class BWeightingFrequency
    {
        /// B-Weighting per ANSI S1.4-1983 with corrections from ANSI S1.42-2001
        public static Double BWeighting(Double freq)
        {
            Double ret, den;

            Double f2 = freq * freq;
            Double f3 = f2 * freq;

            den = f2 + 25122.25;              // square part 1
            den = Math.Sqrt(den);             // sqrt complete
            den *= (f2 + 1.4884E8);           // multiply section 2
            den *= (f2 + 424.36);             // multiply section 3

            // Only one factor sits under the square root, so the gain rises as f^3 at low
            // frequencies and falls as 1/f^2 at high ones; 0 Hz gives 0.
            ret = 1.51774864E8 * f3;          // Actual numerator
            ret /= den;

            return ret;
        }

        public static Vector<double> WeightingFunctionReal(Vector<double> frequencies)
        {
            var numOfElements = frequencies.Count;
            var ret = Vector<double>.Build.Dense(numOfElements);
            for (int i = 0; i < numOfElements; i++)
            {
                ret[i] = BWeighting(frequencies[i]);
            }
            return ret;
        }

        public static Vector<Complex> WeightingFunctionComplex(Vector<double> frequencies)
        {
            var numOfElements = frequencies.Count;
            var ret = Vector<Complex>.Build.Dense(numOfElements);
            for (int i = 0; i < numOfElements; i++)
            {
                ret[i] = new Complex(BWeighting(frequencies[i]), 0);
            }
            return ret;
        }
    }

    internal static class CWeightingFrequency
    {
        /// C-Weighting per ANSI S1.4-1983 with corrections from ANSI S1.42-2001
        public static Double CWeighting(Double freq)
        {
            Double ret, den;

            Double f2 = freq * freq;

            den = f2 + 1.4884E8;              // square part 1
            den *= (f2 + 424.36);             // multiply section 2

            // With no square-root factor the gain rises as f^2 near 0 Hz and falls as 1/f^2 at
            // high frequencies.
            ret = 1.49903586E8 * f2;          // Actual numerator
            ret /= den;

            return ret;
        }

        public static Vector<double> WeightingFunctionReal(Vector<double> frequencies)
        {
            var numOfElements = frequencies.Count;
            var ret = Vector<double>.Build.Dense(numOfElements);
            for (int i = 0; i < numOfElements; i++)
            {
                ret[i] = CWeighting(frequencies[i]);
            }

            return ret;
        }

        public static Vector<Complex> WeightingFunctionComplex(Vector<double> frequencies)
        {
            var numOfElements = frequencies.Count;
            var ret = Vector<Complex>.Build.Dense(numOfElements);
            for (int i = 0; i < numOfElements; i++)
            {
                ret[i] = new Complex(CWeighting(frequencies[i]), 0);
            }
            return ret;
        }
    }

    internal static class DWeightingFrequency
    {
        /// D-Weighting per ANSI S1.4-1983 with corrections from ANSI S1.42-2001

        public static Double DWeighting(Double freq)
        {
            Double ret, den, nums, denm1, denm2;

            Double f2 = freq * freq;

            // denm1 builds the square root of two shifted quadratics times two f^2 terms. den and
            // ret build the numerator's square-root factor, and den is then reused for the final
            // ratio.
            denm1 = freq - 2628.0;
            denm1 *= denm1;
            denm1 += 2930944.0;

            denm2 = freq + 2628.0;
            denm2 *= denm2;
            denm2 += 2930944.0;

            denm1 *= denm2;
            denm1 *= (f2 + 79919.29);
            denm1 *= (f2 + 1345600.0);
            denm1 = Math.Sqrt(denm1);

            // The result is 14499.7117 · f times the numerator root, divided by denm1. It
            // therefore rises as f near 0 Hz and falls as 1/f at high frequencies.
            nums = 14499.7117 * freq;

            den = freq - 876.2;
            den *= den;
            den += 270192.04;

            ret = freq + 876.2;
            ret *= ret;
            ret += 270192.04;

            den *= ret;
            den = Math.Sqrt(den);

            nums *= den;
            den = nums;
            den /= denm1;

            return den;
        }

        public static Vector<double> WeightingFunctionReal(Vector<double> frequencies)
        {
            var numOfElements = frequencies.Count;
            var ret = Vector<double>.Build.Dense(numOfElements);
            for (int i = 0; i < numOfElements; i++)
            {
                ret[i] = DWeighting(frequencies[i]);
            }
            return ret;
        }

        public static Vector<Complex> WeightingFunctionComplex(Vector<double> frequencies)
        {
            var numOfElements = frequencies.Count;
            var ret = Vector<Complex>.Build.Dense(numOfElements);
            for (int i = 0; i < numOfElements; i++)
            {
                ret[i] = new Complex(DWeighting(frequencies[i]), 0);
            }
            return ret;
        }
    }

    internal static class LinearWeightingFrequency
    {
        /// <summary>
        /// Every element is 1 whatever the frequency, and only the length of frequencies is used.
        /// </summary>
        public static Vector<double> WeightingFunctionReal(Vector<double> frequencies)
        {
            var numOfElements = frequencies.Count;
            var ret = Vector<double>.Build.Dense(numOfElements);
            for (int i = 0; i < numOfElements; i++)
            {
                ret[i] = 1;
            }
            return ret;
        }

        public static Vector<Complex> WeightingFunctionComplex(Vector<double> frequencies)
        {
            var numOfElements = frequencies.Count;
            var ret = Vector<Complex>.Build.Dense(numOfElements);
            for (int i = 0; i < numOfElements; i++)
            {
                ret[i] = new Complex(1, 0);
            }
            return ret;
        }
    }
}
