/*
 * Designs FIR filters by frequency sampling. A desired response is given at arbitrary frequencies,
 * either as dB magnitude with phase in degrees or as real and imaginary parts. It is linearly
 * interpolated onto an evenly spaced grid from 0 to Nyquist, mirrored into a 2N-bin spectrum and
 * inverse transformed. The time samples are then cut or rotated into taps, optionally windowed,
 * and wrapped in a FIRDirect. The normalizing variants evaluate the design at one frequency with
 * FrequencyResponse and rescale the taps so the gain there meets a target; no state is kept
 * between calls.
 */
using Ipp.Wrapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SignalProcessing.Library
{
    internal static class FIRFilterDesign
    {
        public const int FftLengthFactor = 8;
        /// <summary>
        /// Design a FIRDesign that has symmetrical coefficients and impluse response based on arbitraty magnitude and phase response and then normaizes the filter gain to the reference frequuency using the magnitude vector
        /// </summary>
        /// <param name="filterOrder">filter order 8,9,10,11 etc</param>
        /// <param name="nyquistFrequency">NyquistFrequency 65536 for 8ksample rate etc</param>
        public static FIRDirect<double> CreateFIRSymmetricArbitaryMagnitudePhaseNormalized(int filterOrder, double nyquistFrequency, double[] frequencyVector, double[] magnitudeVector, double[] phaseVector, int vectorLength, int FftOrder, Ipp.Wrapper.WinType windowType)
        {
            FIRDirect<double> ret = CreateFIRSymmetricArbitaryMagnitudePhase(filterOrder, nyquistFrequency, frequencyVector, magnitudeVector, phaseVector , vectorLength, FftOrder, windowType);
            // The reference point is the first entry holding the largest dB value; magnitudes {-3,
            // 6, 6} give index 1.
            double max = magnitudeVector.Max();
            int index = Array.IndexOf(magnitudeVector, max);
            Complex[] result = new Complex[1];
            FrequencyResponse(ret, new double[] { frequencyVector[index] }, result, nyquistFrequency, 1);
            // Target linear gain divided by measured gain: a 6 dB peak is 10^0.3 ≈ 1.995, and if
            // the filter measures 0.5 there the taps are scaled by about 3.99.
            double gain_ref = Math.Pow(10, (max / 20)) / result[0].Magnitude;
            IppWrapper.MulC_I(gain_ref, ret.Taps, ret.TapsLength);
            return new FIRDirect<double>(ret.Taps);

        }
        /// <summary>
        /// Design a FIRDesign that has symmetrical coefficients and impluse response based on arbitraty real and imaginary response and then normaizes the filter gain to the reference frequuency using the gainFrequency
        /// </summary>
        public static FIRDirect<double> CreateFIRSymmetricArbitraryRealImaginaryWithReferenceFrequency(int filterOrder, double nyquistFrequency, double[] frequencyVector, double[] realVector, double[] imagVector, Ipp.Wrapper.WinType windowType, double gainFrequency)
        {
            //needed for frequency responc calculus
            int vectorLength = realVector.Length;
            // All three input vectors must match in length, or the call throws before any design
            // work.
            if (!(frequencyVector.Length == vectorLength && frequencyVector.Length == imagVector.Length && vectorLength == imagVector.Length))
            {
                throw new InvalidOperationException("Vectors must have same length.");
            }

            double[] magnitude = new double[vectorLength];
            double[] phase = new double[vectorLength];
            Complex[] complexVector = new Complex[vectorLength];
            IppWrapper.RealToCplx(realVector, imagVector, complexVector, vectorLength);
            IppWrapper.CartToPolar(complexVector, magnitude, phase, vectorLength);
            double[] dBV = new double[vectorLength];
            RmsTodB(magnitude, dBV, 1);
            //convert phase from radians to degs
            double[] phaseInDegs = new double[vectorLength];
            RadiansToDegrees(phase, phaseInDegs);
            //determine computation length
            int interp_num_points = complexVector.Length;
            int reqTapsLength = filterOrder * FftLengthFactor;
            int FftOrder = (int)Math.Log(reqTapsLength, 2);
            // The first argument is the base-2 logarithm of filterOrder, truncated, which the
            // called overload turns into N = 2^(value-1) and 2N+1 taps. filterOrder 64 gives 6, N
            // = 32 and 65 taps, and filterOrder 100 also gives 6. Values below 4 give less than 2
            // and are rejected by CheckInputArguments.
            FIRDirect<double> filter = FIRFilterDesign.CreateFIRSymmetricArbitaryRealImaginary((int)Math.Log(filterOrder, 2), nyquistFrequency, frequencyVector, realVector, imagVector, interp_num_points, windowType);
            // -1 means no normalization, and the unscaled design is returned.
            if (gainFrequency != -1)
            {
                //set the table entry corresponding to the specified filter order
                int idx = -1;
                // Picks the first frequency at or above gainFrequency in array order: {0, 100,
                // 200} with 150 gives 200. When none qualifies, FirstOrDefault yields 0, which the
                // next check rejects because such a 0 is either absent or below gainFrequency.
                var afreq = frequencyVector.FirstOrDefault(x => x >= gainFrequency);
                if (frequencyVector.Contains(afreq) && afreq >= gainFrequency)
                {
                    idx = Array.IndexOf(frequencyVector, afreq);
                }

                //normalized gain
                if ((0 <= idx) && (idx < frequencyVector.Length))
                {
                    Complex[] result = new Complex[1];
                    FrequencyResponse(filter, new double[] { frequencyVector[idx] }, result, nyquistFrequency, 1);
                    // A zero response at the reference frequency would make the scale infinite, so
                    // that case falls through to the unnormalized filter.
                    if (result[0].Magnitude > 0.0)
                    {
                        // Scaling by the reciprocal brings the gain at the reference frequency to
                        // 1 (0 dB); the factor is passed as a float.
                        double minLinear = 1 / result[0].Magnitude;
                        IppWrapper.MulC_I((float)minLinear, filter.Taps, filter.TapsLength);
                        return new FIRDirect<double>(filter.Taps);
                    }
                }

            }
            //else no normalization
            return filter;
        }
        /// <summary>
        /// Frequency-sampling design from dB magnitude and degree phase. FftOrder sets the grid
        /// size N = 2^FftOrder, and the result keeps filterOrder+1 taps, so filterOrder+1 must not
        /// exceed 2N.
        /// </summary>
        public static FIRDirect<double> CreateFIRSymmetricArbitaryMagnitudePhase(int filterOrder, double nyquistFrequency, double[] frequencyVector, double[] magnitudeVector, double[] phaseVector, int vectorLength, int FftOrder, Ipp.Wrapper.WinType windowType)
        {
            CheckInputArguments(filterOrder, nyquistFrequency, frequencyVector, magnitudeVector, phaseVector, vectorLength);

            int N = (int)Math.Pow(2, (double)FftOrder);
            double FrequencyResponseBase = 0.0;

            double[] tempV1 = new double[N + 1];
            double[] tempV2 = new double[N + 1];
            double[] tempV3 = new double[N + 1];

            for (int i = 0; i < N + 1; i++)
            {
                // Builds N+1 evenly spaced frequencies from 0 to Nyquist inclusive; N = 8 at a
                // Nyquist of 4000 gives steps of 500.
                tempV1[i] = i * nyquistFrequency / (N);
            }
            // Grid points outside the span of frequencyVector get FrequencyResponseBase (0). Only
            // the first N grid points are interpolated, so index N keeps its initial 0.
            LinearInterpolation(frequencyVector, magnitudeVector, tempV1, tempV2, N, FrequencyResponseBase);
            LinearInterpolation(frequencyVector, phaseVector, tempV1, tempV3, N, FrequencyResponseBase);

            double[] interpolatedM = new double[N + 1];
            double[] interpolatedPInRad = new double[N + 1];

            for (int i = 0; i < N + 1; i++)
            {
                // Converts dB to linear amplitude: 0 dB gives 1 and -20 dB gives 0.1.
                interpolatedM[i] = Math.Pow(10, (tempV2[i] / 20.0));
                // Converts degrees to radians and adds a linear phase of -π·filterOrder·i/(2N).
                // This is a delay of filterOrder/2 samples at the normalized frequency π·i/N; at i
                // = N with filterOrder 10 the added term is -5π.
                interpolatedPInRad[i] = (Math.PI * tempV3[i] / 180.0) - (((Math.PI / 2.0) * filterOrder * i) / (N));
            }

            // Holds all 2N bins, of which PolarToCart fills only the lower N+1 (0 to Nyquist).
            Complex[] interpolatedC = new Complex[2 * N];
            IppWrapper.PolarToCart(interpolatedM, interpolatedPInRad, interpolatedC, N + 1);

            Complex[] interpolatedConj = new Complex[N + 1];
            IppWrapper.ConjFlip(interpolatedC, interpolatedConj, N + 1);
            // Bins N+1 to 2N-1 receive N-1 values of the conjugated, flipped lower half, starting
            // at its third element, so the inverse transform can be read as real samples.
            Array.Copy(interpolatedConj, 2, interpolatedC, N + 1, N - 1);

            Fourier ft = new Fourier(2 * N, FourierNormalizationMode.StatisticalUnitaryScalePositiveExponent);
            double[] complex_t = new double[2 * N];
            // The 2N-point inverse goes into a real array, and the Fourier object is disposed at
            // once because it serves only this call.
            ft.Inverse(interpolatedC, complex_t);
            ft.Dispose();
            ft = null;

            // Keeps only the first filterOrder+1 time samples; a larger count than 2N would index
            // past complex_t.
            double[] impulseResponse = new double[filterOrder + 1];

            for (int k = 0; k < impulseResponse.Length; k++)
                impulseResponse[k] = complex_t[k];

            // Windows are applied in place, and any other WinType leaves the samples unwindowed.
            if (windowType == WinType.ippWinHamming)
            {
                IppWrapper.WinHamming_I(impulseResponse, impulseResponse.Length);
            }
            else if (windowType == WinType.ippWinHann)
            {
                IppWrapper.WinHann_I(impulseResponse, impulseResponse.Length);
            }
            else if (windowType == WinType.ippWinBartlett)
            {
                IppWrapper.WinBartlett_I(impulseResponse, impulseResponse.Length);
            }
            else if (windowType == WinType.ippWinBlackman)
            {
                // Derives the Blackman parameter from the tap count L: for L = 9, cos(π/8) ≈ 0.924
                // gives about 0.26. L = 1 would make the cosine argument infinite.
                double asum = (0.5) / (1 + Math.Cos(Math.PI / (impulseResponse.Length - 1)));
                IppWrapper.WinBlackman_I(impulseResponse, impulseResponse.Length, asum);
            }

            double[] windowedImpulseResponse = new double[impulseResponse.Length];
            impulseResponse.CopyTo(windowedImpulseResponse, 0);


            FIRDirect<double> ret = new FIRDirect<double>(windowedImpulseResponse);

            return ret;

        }
        /// <summary>
        /// Selected by a double first argument, this overload sizes the grid as N = floor(Nyquist /
        /// FftResolution); 8000 Hz sampling at 10 Hz resolution gives N = 400 and 800 taps. The
        /// arguments do not go through CheckInputArguments.
        /// </summary>
        public static FIRDirect<double> CreateFIRSymmetricArbitaryRealImaginary(double SamplingFrequency, double[] frequencyVector, double[] realVector, double[] imgVector, int vectorLength,  double FftResolution, Ipp.Wrapper.WinType windowType)
        {
            double NyquistFrequency = SamplingFrequency / 2.0;
            double FrequencyResponseBase = 0.0;
            int N = (int)(NyquistFrequency / FftResolution);

            double[] tempV1 = new double[N + 1];
            double[] tempV2 = new double[N + 1];
            double[] tempV3 = new double[N + 1];

            for (int i = 0; i < N + 1; i++)
            {
                tempV1[i] = i * NyquistFrequency / (N);
            }

            // Real and imaginary parts are interpolated separately; points outside frequencyVector
            // become 0, and the Nyquist point (index N) stays 0.
            LinearInterpolation(frequencyVector, realVector, tempV1, tempV2, N, FrequencyResponseBase);
            LinearInterpolation(frequencyVector, imgVector, tempV1, tempV3, N, FrequencyResponseBase);


            //// the upper half of interplated_c is sample of the desired CTFT over [0, Wn]
            //// These are the precise corresponding samples in frequency domain with FFT
            Complex[] interplated_c = new Complex[2 * N];

            for (int i = 0; i < N + 1; i++)
            {
                // Bins 0 to N take the interpolated parts directly with no delay term, which is
                // why the time samples are rotated afterwards.
                interplated_c[i] = new Complex(tempV2[i], tempV3[i]);
            }

            //// standard trick: doing the conjugate trick, ensuring an even funciton
            Complex[] interpolatedConj = new Complex[N + 1];
            IppWrapper.ConjFlip(interplated_c, interpolatedConj, N + 1);
            Array.Copy(interpolatedConj, 2, interplated_c, N + 1, N - 1);

            // get the corresponding time domain
            Fourier ft = new Fourier(2 * N, FourierNormalizationMode.StatisticalUnitaryScalePositiveExponent);
            double[] complex_t = new double[2 * N];
            ft.Inverse(interplated_c, complex_t);
            ft.Dispose();
            ft = null;

            //// indexing based on matlab-like version:
            //// annoying hack plus concatenate to take zero inserted elements of the time domain to the end of the vector
            //// index starting from 0, not 1
            double[] c_out2 = new double[2 * N];
            // Shifts the samples circularly by N, moving the second half of the inverse transform
            // to the front so time zero lands at index N; with N = 4 the order becomes samples
            // 4..7, then 0..3.
            for (int i = 0; i < N; i++)
            {
                c_out2[i] = complex_t[N + i];
            }
            for (int i = 0; i < N; i++)
            {
                c_out2[N + i] = complex_t[i];
            }

            if (windowType == WinType.ippWinHamming)
            {
                IppWrapper.WinHamming_I(c_out2, c_out2.Length);
            }
            else if (windowType == WinType.ippWinHann)
            {
                IppWrapper.WinHann_I(c_out2, c_out2.Length);
            }
            else if (windowType == WinType.ippWinBartlett)
            {
                IppWrapper.WinBartlett_I(c_out2, c_out2.Length);
            }
            else if (windowType == WinType.ippWinBlackman)
            {
                // Here L is the full 2N length, e.g. 800 for N = 400.
                double asum = (0.5) / (1 + Math.Cos(Math.PI / (c_out2.Length - 1)));
                IppWrapper.WinBlackman_I(c_out2, c_out2.Length, asum);
            }

            double[] impulseResponse = new double[c_out2.Length];
            c_out2.CopyTo(impulseResponse, 0);
            FIRDirect<double> filter = new FIRDirect<double>(impulseResponse);
            return filter;
        }
        /// <summary>
        /// Creates a FIRDesign that has symmetrical coefficients and impluse response based on arbitraty real and imaginary response
        /// </summary>
        public static FIRDirect<double> CreateFIRSymmetricArbitaryRealImaginary(int filterOrder, double nyquistFrequency, double[] frequencyVector, double[] realVector, double[] imagVector, int vectorLength, Ipp.Wrapper.WinType windowType)
        {
            // This overload treats filterOrder as an exponent: N = 2^(filterOrder-1), so
            // filterOrder 6 gives N = 32, a 64-bin transform and 65 taps.
            CheckInputArguments(filterOrder, nyquistFrequency, frequencyVector, realVector, imagVector, vectorLength);
            int N = (int)Math.Pow(2, (double)(filterOrder - 1));
            double FrequencyResponseBase = 0.0;

            double[] tempV1 = new double[N + 1];
            double[] tempV2 = new double[N + 1];
            double[] tempV3 = new double[N + 1];

            for (int i = 0; i < N + 1; i++)
            {
                tempV1[i] = i * nyquistFrequency / (N);
            }

            LinearInterpolation(frequencyVector, realVector, tempV1, tempV2, N, FrequencyResponseBase);
            LinearInterpolation(frequencyVector, imagVector, tempV1, tempV3, N, FrequencyResponseBase);


            //// the upper half of interplated_c is sample of the desired CTFT over [0, Wn]
            //// These are the precise corresponding samples in frequency domain with FFT
            Complex[] interplated_c = new Complex[2 * N];

            for (int i = 0; i < N + 1; i++)
            {
                interplated_c[i] = new Complex(tempV2[i], tempV3[i]);
            }

            //// standard trick: doing the conjugate trick, ensuring an even funciton
            Complex[] interpolatedConj = new Complex[N + 1];
            IppWrapper.ConjFlip(interplated_c, interpolatedConj, N + 1);
            Array.Copy(interpolatedConj, 2, interplated_c, N + 1, N - 1);

            // get the corresponding time domain
            Fourier ft = new Fourier(2 * N, FourierNormalizationMode.StatisticalUnitaryScalePositiveExponent);
            double[] complex_t = new double[2 * N];
            ft.Inverse(interplated_c, complex_t);
            ft.Dispose();
            ft = null;

            //// indexing based on matlab-like version:
            //// annoying hack plus concatenate to take zero inserted elements of the time domain to the end of the vector
            //// index starting from 0, not 1
 
            double[] c_out2 = new double[2 * N + 1];
            for (int i = 0; i < N; i++)
            {
                c_out2[i] = complex_t[N + i];
            }
            for (int i = 0; i < N; i++)
            {
                c_out2[N + i] = complex_t[i];
            }

            if (windowType == WinType.ippWinHamming)
            {
                IppWrapper.WinHamming_I(c_out2, c_out2.Length);
            }
            else if (windowType == WinType.ippWinHann)
            {
                IppWrapper.WinHann_I(c_out2, c_out2.Length);
            }
            else if (windowType == WinType.ippWinBartlett)
            {
                IppWrapper.WinBartlett_I(c_out2, c_out2.Length);
            }
            else if (windowType == WinType.ippWinBlackman)
            {
                // L here is 2N+1, including the trailing zero tap.
                double asum = (0.5) / (1 + Math.Cos(Math.PI / (c_out2.Length - 1)));
                IppWrapper.WinBlackman_I(c_out2, c_out2.Length, asum);
            }

            double[] impulseResponse = new double[c_out2.Length];
            c_out2.CopyTo(impulseResponse, 0);

            FIRDirect<double> filter = new FIRDirect<double>(impulseResponse);

            return filter;
        }
        /// <summary>
        /// Shared by the magnitude/phase and real/imaginary designs, so magnitudeVector and
        /// phaseVector may hold real and imaginary parts. filterOrder 2 passes, and each array must
        /// hold at least vectorLength elements, while longer arrays are accepted.
        /// </summary>
        private static void CheckInputArguments(int filterOrder, double nyquistFrequency, double[] frequencyVector, double[] magnitudeVector, double[] phaseVector, int vectorLength)
        {
            if (filterOrder < 2)
            {
                throw new ArgumentException("filterOrder must be greater than 2.");
            }

            if (nyquistFrequency <= 0)
            {
                throw new ArgumentException("nyquistFrequency must be greater than 0, and e.g. 65536 Hz");
            }

            if (frequencyVector == null)
            {
                throw new ArgumentNullException("frequency vector is null");
            }

            if (magnitudeVector == null)
            {
                throw new ArgumentNullException("magnitudeVector vector is null");
            }

            if (phaseVector == null)
            {
                throw new ArgumentNullException("phaseVector vector is null");
            }

            if (frequencyVector.Length < vectorLength)
            {
                throw new ArgumentOutOfRangeException("frequencyVector length is less than vectorLength.");
            }

            if (magnitudeVector.Length < vectorLength)
            {
                throw new ArgumentOutOfRangeException("manitudeVector length is less than vectorLength.");
            }

            if (phaseVector.Length < vectorLength)
            {
                throw new ArgumentOutOfRangeException("phaseVector length is less than vectorLength.");
            }
        }
        /// <summary>
        /// Evaluates H = Σ num[n]·e^(-jωn) / Σ den[n]·e^(-jωn) at ω = π·f/Nyquist for the first
        /// length entries of frequency. Null coefficient arrays count as empty and contribute 1.
        /// </summary>
        private static void FrequencyResponse(double[] num, double[] den, double[] frequency, Complex[] result, double nyquistFrequency, int length)
        {
            if (num == null) num = new double[0];
            if (den == null) den = new double[0];
            if (frequency == null) throw new ArgumentNullException("frequency");
            if (result == null) throw new ArgumentNullException("result");

            int maxLen = Math.Max(num.Length, den.Length);
            Complex[] complex = new Complex[maxLen];
            double[] x = new double[maxLen];
            double[] im = new double[maxLen];
            double[] re = new double[maxLen];

            // Normalized angular frequency is -pi * f / (fs/2)
            for (int i = 0; i < length; i++)
            {
                // f = 1000 with a Nyquist of 4000 gives ff = 0.25, so ω = π/4 rad per sample.
                double ff = frequency[i] / nyquistFrequency;
                if (ff >= 0 && ff <= 1)
                {
                    // Sets x[n] = -π·ff·n for n = 0..maxLen-1; sines go to im and cosines to re,
                    // so each complex entry is e^(-jωn).
                    IppWrapper.VectorSlope(x, maxLen, 0, 1);
                    IppWrapper.MulC_I(-Math.PI * ff, x, maxLen);
                    IppWrapper.SinCos_A50(x, im, re, maxLen);
                    Complex numResult = new Complex(1, 0);
                    Complex denResult = new Complex(1, 0);
                    IppWrapper.RealToCplx(re, im, complex, maxLen);
                    // Takes the dot product of the real coefficients with the exponentials; an
                    // empty array leaves the value at 1.
                    if (num.Length != 0)
                        IppWrapper.DotProd(num, complex, num.Length, ref numResult);
                    if (den.Length != 0)
                        IppWrapper.DotProd(den, complex, den.Length, ref denResult);

                    result[i] = (numResult) / (denResult);
                }
                else
                {
                    // Frequencies below 0 or above Nyquist yield NaN rather than an exception.
                    result[i] = new Complex(Double.NaN, Double.NaN);
                }
            }
        }
        /// <summary>
        /// FIR case: the taps are the numerator with no denominator, giving the sum of taps
        /// weighted by e^(-jωn).
        /// </summary>
        public static void FrequencyResponse(FIRDirect<double> filter, double[] frequencyArray, Complex[] result, double nyquistFrequency, int length)
        {
            FIRFilterDesign.FrequencyResponse(filter.Taps, null, frequencyArray, result, nyquistFrequency, length);
        }
        /// <summary>
        /// Computes 20·log10(|source/referenceValue|) as a natural log times 8.6858896, which is
        /// 20/ln 10; a ratio of 10 gives 2.302585 × 8.6858896 ≈ 20 dB. destination must hold at
        /// least source.Length values, and empty arrays return unchanged.
        /// </summary>
        public static void RmsTodB(double[] source, double[] destination, double referenceValue)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (destination == null) throw new ArgumentNullException("destination");
            if (referenceValue == 0) throw new ArgumentException("dB reference cannot be 0.0", "referenceValue");
            if (source.Length == 0 || destination.Length == 0) return;

            IppWrapper.DivC(source, referenceValue, destination, source.Length);
            IppWrapper.Abs_I(destination, destination.Length);
            IppWrapper.Ln_I(destination, destination.Length);
            IppWrapper.MulC_I(8.6858896, destination, destination.Length);
        }
        /// <summary>
        /// Multiplies by 180 and then divides by π, so π/2 becomes 90; destination needs at least
        /// source.Length elements.
        /// </summary>
        public static void RadiansToDegrees(double[] source, double[] destination)
        {
            IppWrapper.MulC(source, 180, destination, source.Length);
            IppWrapper.DivC_I(Math.PI, destination, destination.Length);
        }
        /// <summary>
        /// Piecewise-linear interpolation of y over x at the first length points of xi. x must be
        /// ascending and xi non-decreasing, because the segment index k only moves forward. Points
        /// outside [x[0], x[last]] get emptyDataValue.
        /// </summary>
        public static void LinearInterpolation(double[] x, double[] y, double[] xi, double[] yi, int length, double emptyDataValue = double.NaN)
        {
            int k = 1;

            for (int i = 0; i < length; i++)
            {
                if ((xi[i] < x[0]) || (xi[i] > x[x.Length - 1]))
                {
                    yi[i] = emptyDataValue;
                    continue;
                }

                while (k < x.Length)
                {
                    // An exact hit on a breakpoint returns its y directly; xi equal to x[0] is
                    // handled by the next branch with weight a = 1.
                    if (xi[i] == x[k])
                    {
                        yi[i] = y[k];
                        break;
                    }

                    if ((xi[i] >= x[k - 1]) && (xi[i] < x[k]))
                    {
                        // a weights the left point: x = {0, 100}, y = {0, 10} and xi = 25 give a =
                        // 0.75, b = 0.25 and 2.5.
                        double a = (x[k] - xi[i]) / (x[k] - x[k - 1]);
                        double b = 1.0 - a;

                        // The blend is rounded to float precision before being stored.
                        yi[i] = (float)(((a * y[k - 1]) + (b * y[k])));

                        break;
                    }

                    // k is not reset for the next xi, which keeps the scan linear over the whole
                    // grid.
                    k = k + 1;
                }
            }
        }
    }
}
