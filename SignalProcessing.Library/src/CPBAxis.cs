/*
 * Maps between fractional-octave band indices, band numbers and frequencies, with band index 0
 * tied to 1000 Hz and bandwidthDesignator bands per octave. Exact midband frequencies are powers
 * of a base-ten or base-two octave ratio G. The edge and bandwidth functions scale that midband,
 * and the nominal function swaps in rounded values from a one-decade table for 1/1 and 1/3 octave.
 * The reverse direction goes through FrequencyToIndex or FrequencyToBandNumber, whose fractional
 * results the two midpoint-aware rounding helpers turn into integers. Band numbers differ from
 * indices by a fixed offset of ten times the designator, and nothing here holds state beyond two
 * constants.
 */
using System;
using System.Collections.Generic;

namespace SignalProcessing.Library
{
    internal static class CPBAxis
    {
        /// <summary> For getting nearest upper power of two 32-bit</summary>
        public static int NearestUpperPowerOfTwo32Bit(int x)
        {
            // Decrementing first makes an exact power of two map to itself: 1024 becomes 1023, the
            // shifts leave 1023, and the increment restores 1024.
            x--;
            // The shifts copy the highest set bit into every lower bit, so 599 (1001010111 in
            // binary) becomes 1023 and the final increment gives 1024.
            x |= x >> 1;  // handle 2 bit numbers
            x |= x >> 2;  // handle 4 bit numbers
            x |= x >> 4;  // handle 8 bit numbers
            x |= x >> 8;  // handle 16 bit numbers
            x |= x >> 16; // handle 32 bit numbers
            // An input of 0 wraps to -1 and returns 0, and inputs above 2^30 overflow to
            // int.MinValue. Negative inputs other than int.MinValue return 0, because the
            // arithmetic shifts fill every bit with the sign.
            x++;

            return x;
        }

        // Octave frequency ratios

        /// <summary> The octave ratio base ten, 1.99526231496888 </summary>
        private const Double m_baseTenOctaveFrequencyRatio = 1.99526231496888;

        /// <summary> Standard Third-octave spectrum frequencies for 3rd, 4th, 5th, 6th digit </summary>
        static readonly List<int> thirdOctave = new List<int>() { 1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000 };

        // Exact center frequency calculations

        /// <summary>
        /// Calculate the exact center midband frequency for a given band and base ten octave band (assume base ten).
        /// </summary>
        public static double ExactMidbandFrequency(int bandIndex, int bandwidthDesignator)
        {
            return ExactMidbandFrequency(bandIndex, bandwidthDesignator, false);
        }

        /// <summary>
        /// Calculate the exact center midband frequency for a given band and base ten or base two octave band.
        /// </summary>
        public static double ExactMidbandFrequency(int bandIndex, int bandwidthDesignator, bool isBaseTwo)
        {
            // G is the frequency ratio of one octave. Base two replaces the base-ten constant with
            // exactly 2, and the edge, bandwidth and index functions below make the same switch.
            Double octaveFrequencyRatio = m_baseTenOctaveFrequencyRatio;

            if (isBaseTwo)
            {
                octaveFrequencyRatio = 2;
            }

            Double ret = 0.0;

            // For odd bandwidth designators
            if (bandwidthDesignator % 2 == 1)
            {
                // Odd designators centre band x on 1000 · G^(x/b), so band 0 sits at 1000 Hz; with
                // b = 3 and base ten, band 1 is at about 1258.9 Hz.
                ret = 1000 * Math.Pow(octaveFrequencyRatio, (double)bandIndex / (double)bandwidthDesignator);
            }
            // For even bandwidth designators
            else
            {
                // Even designators shift centres by half a band, so 1000 Hz falls on the edge
                // between bands -1 and 0. With b = 6 and base ten, band 0 is centred near 1059.3
                // Hz.
                ret = 1000 * Math.Pow(octaveFrequencyRatio, ((double)2 * bandIndex + 1) / ((double)2 * bandwidthDesignator));
            }

            return ret;
        }

        // Nominal center frequency calculations

        /// <summary>
        /// Find the nominal midband frequency for a given band.
        /// Nominal values are used for 1/1 and 1/3 octave, the exact frequency otherwise.
        /// </summary>
        public static double NominalMidbandFrequency(int bandIndex, int bandwidthDesignator)
        {
            // Only 1/1 and 1/3 octave have nominal values; every other designator falls back to
            // the base-ten exact frequency.
            if (bandwidthDesignator != 3 && bandwidthDesignator != 1)
            {
                return ExactMidbandFrequency(bandIndex, bandwidthDesignator);
            }

            int quotient;
            int nominalBandNumber;

            // For 1/1 octave 3x the bands for frequency lookup in the third-octave table.
            if (bandwidthDesignator == 1)
            {
                // An octave spans three third-octave bands, so octave index 1 becomes table
                // position 3 and yields 2000 Hz.
                bandIndex *= 3;
            }

            // The table covers one decade of ten third-octave bands, and the decade count becomes
            // a power of ten applied to the table entry.
            int xyAxisConstant = 10;

            if (bandIndex < 0)
            {
                // Integer division truncates toward zero, so one is subtracted to get the decade
                // below. For bandIndex -13 the quotient is -2 and the position is 20 - 13 = 7,
                // giving 5000 · 10^-2 = 50 Hz.
                quotient = (bandIndex / xyAxisConstant) - 1;
                nominalBandNumber = (xyAxisConstant * Math.Abs(quotient)) + bandIndex;
                // Multiples of ten land one decade too low: bandIndex -10 gives quotient -2 and
                // position 10, so the quotient becomes -1 and position 0 yields 1000 · 10^-1 = 100
                // Hz.
                if (nominalBandNumber == 10)
                {
                    quotient++;
                }
            }
            else
            {
                // Non-negative indices split directly: bandIndex 13 gives decade 1 and position 3,
                // so 2000 · 10 = 20000 Hz.
                quotient = (bandIndex / xyAxisConstant);
                nominalBandNumber = bandIndex;
            }

            return thirdOctave[nominalBandNumber % 10] * Math.Pow(xyAxisConstant, quotient);
        }

        // Band edge frequency calculations

        /// <summary>
        /// Calculate the lower band edge frequency for a given band and base ten octave band.
        /// </summary>
        public static double LowerBandEdgeFrequency(int bandIndex, int bandwidthDesignator)
        {
            return LowerBandEdgeFrequency(bandIndex, bandwidthDesignator, false);
        }

        /// <summary>
        /// Calculate the lower band edge frequency for a given band and base ten or base two octave band.
        /// </summary>
        public static double LowerBandEdgeFrequency(int bandIndex, int bandwidthDesignator, bool isBaseTwo)
        {
            Double octaveFrequencyRatio = m_baseTenOctaveFrequencyRatio;

            if (isBaseTwo)
            {
                octaveFrequencyRatio = 2d;
            }

            // The lower edge sits half a band below the midband, a factor of G^(-1/(2b)); for band
            // 0 at 1/3 octave base ten that is about 891.25 Hz.
            Double ret = ExactMidbandFrequency(bandIndex, bandwidthDesignator, isBaseTwo) * Math.Pow(octaveFrequencyRatio, -1.0 / (2.0 * (double)bandwidthDesignator));

            return ret;
        }

        /// <summary>
        /// Calculate the upper band edge frequency for a given band and base ten octave band.
        /// </summary>
        public static double UpperBandEdgeFrequency(int bandIndex, int bandwidthDesignator)
        {
            return UpperBandEdgeFrequency(bandIndex, bandwidthDesignator, false);
        }

        /// <summary>
        /// Calculate the upper band edge frequency for a given band and base ten or base two octave band.
        /// </summary>
        public static double UpperBandEdgeFrequency(int bandIndex, int bandwidthDesignator, bool isBaseTwo)
        {
            Double octaveFrequencyRatio = m_baseTenOctaveFrequencyRatio;

            if (isBaseTwo)
            {
                octaveFrequencyRatio = 2d;
            }

            // The upper edge uses the mirror factor G^(1/(2b)), so the edges are geometrically
            // symmetric about the midband; band 0 at 1/3 octave gives about 1122.02 Hz.
            Double ret = ExactMidbandFrequency(bandIndex, bandwidthDesignator, isBaseTwo) * Math.Pow(octaveFrequencyRatio, (double)1 / (2 * (double)bandwidthDesignator));

            return ret;
        }

        /// <summary>
        /// Calculate the bandwidth for a given band and selected base ten octave band.
        /// </summary>
        public static double Bandwidth(int bandIndex, int bandwidthDesignator)
        {
            return Bandwidth(bandIndex, bandwidthDesignator, false);
        }

        /// <summary>
        /// Calculate the bandwidth for a given band and selected base ten or base two octave band.
        /// </summary>
        public static double Bandwidth(int bandIndex, int bandwidthDesignator, bool isBaseTwo)
        {
            Double octaveFrequencyRatio = m_baseTenOctaveFrequencyRatio;

            if (isBaseTwo)
            {
                octaveFrequencyRatio = 2d;
            }

            // One midband call serves both edges, so band 0 at 1/3 octave base ten has a width of
            // about 1122.02 - 891.25 = 230.77 Hz; widths grow in proportion to the midband.
            Double ret = ExactMidbandFrequency(bandIndex, bandwidthDesignator, isBaseTwo) *
                (Math.Pow(octaveFrequencyRatio, (double)1 / (2 * (double)bandwidthDesignator))
                - Math.Pow(octaveFrequencyRatio, (double)-1 / (2 * (double)bandwidthDesignator)));

            return ret;
        }

        // Index from frequency calculations

        /// <summary>
        /// Calculate the band index given a certain Bandwidth and base ten octave band.
        /// </summary>
        public static int BandwidthToIndex(Double bandwidth, int bandwidthDesignator)
        {
            return BandwidthToIndex(bandwidth, bandwidthDesignator, false);
        }

        /// <summary>
        /// Calculate the band index given a certain Bandwidth and base ten or base two octave band.
        /// </summary>
        public static int BandwidthToIndex(Double bandwidth, int bandwidthDesignator, bool isBaseTwo)
        {
            Double octaveFrequencyRatio = m_baseTenOctaveFrequencyRatio;

            if (isBaseTwo)
            {
                octaveFrequencyRatio = 2d;
            }
            // Solve the bandwidth formula for the exact midband frequency.

            int index = 0;

            // The divisor is the same edge-factor difference that Bandwidth multiplies by, about
            // 0.2308 at 1/3 octave base ten, so a 200 Hz width gives a midband near 866.7 Hz.
            double PowVal = bandwidth / ((Math.Pow(octaveFrequencyRatio, (1.0d) / (2 * bandwidthDesignator))
            - Math.Pow(octaveFrequencyRatio, (-1.0d) / (2 * bandwidthDesignator))));

            // The midband is converted to a fractional index; 866.7 Hz at 1/3 octave gives about
            // -0.62.
            double f2i = FrequencyToIndex(PowVal, bandwidthDesignator, isBaseTwo);

            // The cast truncates toward zero, so negative values move up to the next integer,
            // while non-negative values are floored and then raised by one. For example, -0.62
            // becomes 0 and 2.3 becomes 3.
            if (f2i < 0)
            {
                index = (int)f2i;
            }
            else
            {
                index = (int)f2i + 1;
            }

            // The first guess is corrected by at most one band: the band below wins if its width
            // already reaches the request, and the band above wins if this one falls short. For
            // 200 Hz, band -1 is about 183.3 Hz wide and band 0 about 230.8 Hz, so 0 is returned.
            if (Bandwidth(index - 1, bandwidthDesignator, isBaseTwo) >= (double)bandwidth)
            {
                return index - 1;
            }
            else if (Bandwidth(index, bandwidthDesignator, isBaseTwo) < (double)bandwidth)
            {
                return index + 1;
            }
            else return index;
        }

        /// <summary>
        /// Calculate the band index from upper band edge frequency given
        /// the bandwidth designator (3 for 1/3 octave) and assume base ten octave.
        /// </summary>
        public static int UpperBandEdgeToIndex(Double frequency, int bandwidthDesignator)
        {
            return UpperBandEdgeToIndex(frequency, bandwidthDesignator, false);
        }

        /// <summary>
        /// Calculate the band index from upper band edge frequency given
        /// the bandwidth designator (3 for 1/3 octave) and passing in isBaseTwo
        /// to denote whether to use base 2 or base 10 octave.
        /// </summary>
        public static int UpperBandEdgeToIndex(Double frequency, int bandwidthDesignator, bool isBaseTwo)
        {
            // The fractional index is shifted down by one and then rounded with halves going up;
            // 2000 Hz at 1/3 octave base ten gives 3.01, then 2.01, then 2.
            double index = FrequencyToIndex(frequency, bandwidthDesignator, isBaseTwo);

            //Subtract 1 from the frequency index to get the band number
            index--;

            // Adding 0.5 then flooring negative values or truncating non-negative ones rounds
            // halves up: -1.5 becomes -1 and 1.5 becomes 2.
            if (index < 0)
            {
                index = Math.Floor(index + 0.5);
            }
            else
            {
                index = (int)(index + 0.5);
            }

            return (int)index;
        }

        // Commnon functions (same formula, different datatypes and calling functions).

        /// <summary>
        /// Calculate the index from a frequency given the bandwidth
        /// designator (ex: 3rd octave = 3) and whether or not i should use
        /// base 2 or base 10 octave.
        /// </summary>
        private static double FrequencyToIndex(double frequency, int bandwidthDesignator, bool isBaseTwo)
        {
            // 0.3 is log10 of the base-ten octave ratio, so dividing log10(f/1000) by it counts
            // octaves from 1000 Hz and inverts ExactMidbandFrequency. Base two uses log10(2)
            // instead, and a frequency of 0 or below makes Math.Log10 return negative infinity or
            // NaN.
            double frequencyConverter = 0.3;

            if (isBaseTwo)
            {
                frequencyConverter = Math.Log10(2);
            }

            double index = 0;

            // For odd bandwidth designators
            if (bandwidthDesignator % 2 == 1)
            {
                // 1250 Hz at 1/3 octave gives 3 · log10(1.25) / 0.3 ≈ 0.97. The result stays
                // fractional for the caller to round.
                index = (double)bandwidthDesignator * (Math.Log10(frequency / 1000) / frequencyConverter);
            }
            // For even bandwidth designators
            else
            {
                // This undoes the half-band shift of the even midband formula: with b = 6, the
                // band 0 midband of about 1059.3 Hz returns (12 · 0.025 / 0.3 - 1) / 2 = 0.
                index = (((double)2 * bandwidthDesignator * (Math.Log10(frequency / 1000) / frequencyConverter)) - 1) / ((double)2);
            }

            return index;
        }

        /// <summary>
        /// Calculate the band number corresponding with the passed in frequency
        /// </summary>
        private static double FrequencyToBandNumber(double frequency, int bandwidthDesignator, bool isBaseTwo)
        {
            double frequencyConvertor = 0.3;

            if (isBaseTwo)
            {
                frequencyConvertor = Math.Log10(2);
            }

            double index = 0;

            // For odd bandwidth designators
            if (bandwidthDesignator % 2 == 1)
            {
                // This is the FrequencyToIndex formula measured from 1 Hz instead of 1000 Hz.
                // Since log10(1000) / 0.3 = 10, the result exceeds the index by 10 · b, the same
                // offset IndexToBandNumber adds, so 1000 Hz at 1/3 octave gives 30.
                index = bandwidthDesignator * Math.Log10(frequency) / frequencyConvertor;
            }
            // For even bandwidth designators
            else
            {
                index = (((2.0 * bandwidthDesignator) * Math.Log10(frequency) / frequencyConvertor) - 1.0) / 2.0;
            }

            return index;
        }

        // Index calculations

        /// <summary>
        /// Finds the band index corresponding to the closest lower band edge to the specified frequency.
        /// I.e. Tells you which band you are in, corresponding to the band edges.
        /// Returns closest index rounding up from midpoint between two band edges
        /// </summary>
        public static int FrequencyToIndexRoundingUp(double frequency, int bandwidthDesignator)
        {
            return FrequencyToIndexRoundingUp(frequency, bandwidthDesignator, false);
        }

        /// <summary>
        /// Finds the band index corresponding to the closest lower band edge to the specified frequency.
        /// I.e. Tells you which band you are in, corresponding to the band edges.
        /// Returns closest index rounding up from midpoint between two band edges
        /// </summary>
        public static int FrequencyToIndexRoundingUp(double frequency, int bandwidthDesignator, bool isBaseTwo)
        {
            // Band edges fall at half-integer positions of the fractional index, so rounding to
            // nearest picks the band whose edges contain the frequency. A frequency exactly on an
            // edge goes to the higher band.
            return RoundButUpFromMidpoint(FrequencyToIndex(frequency, bandwidthDesignator, isBaseTwo));
        }

        /// <summary>
        /// Finds the band index corresponding to the closest lower band edge to the specified frequency.
        /// I.e. Tells you which band you are in, corresponding to the band edges.
        /// Returns closest index rounding down from midpoint between two band edges.
        /// Assume base ten octave.
        /// </summary>
        public static int FrequencyToIndexRoundingDown(double frequency, int bandwidthDesignator)
        {
            // A frequency exactly on an edge goes to the lower band here: position 0.5 yields 0,
            // not 1.
            return RoundButDownFromMidpoint(FrequencyToIndex(frequency, bandwidthDesignator, false));//default to base 10
        }

        /// <summary>
        /// Finds the band index corresponding to the closest lower band edge to the specified frequency.
        /// I.e. Tells you which band you are in, corresponding to the band edges.
        /// Returns closest index rounding down from midpoint between two band edges
        /// Pass in isBaseTwo to denote whether to use base two or base ten octave.
        /// </summary>
        public static int FrequencyToIndexRoundingDown(double frequency, int bandwidthDesignator, bool isBaseTwo)
        {
            double resultDouble = FrequencyToIndex(frequency, bandwidthDesignator, isBaseTwo);
            int result = RoundButDownFromMidpoint(resultDouble);
            return result;
        }

        /// <summary>
        /// Finds the band number corresponding to the closest lower band edge to the specified frequency.
        /// I.e. Tells you which band you are in, corresponding to the band edges.
        /// Returns closest index rounding up from midpoint between two band edges.
        /// Assume base ten octave.
        /// </summary>
        public static int FrequencyToBandNumberRoundingUp(double frequency)
        {
            // The designator is fixed at 3, so 1000 Hz returns 30.
            return RoundButUpFromMidpoint(FrequencyToBandNumber(frequency, 3, false));
        }

        /// <summary>
        /// Finds the band number corresponding to the closest lower band edge to the specified frequency.
        /// I.e. Tells you which band you are in, corresponding to the band edges.
        /// Returns closest index rounding up from midpoint between two band edges.
        /// Assume base ten octave.
        /// </summary>
        public static int FrequencyToBandNumberRoundingUp(double frequency, int bandwidthDesignator)
        {
            return RoundButUpFromMidpoint(FrequencyToBandNumber(frequency, bandwidthDesignator, false));
        }

        /// <summary>
        /// Finds the band number corresponding to the closest lower band edge to the specified frequency.
        /// I.e. Tells you which band you are in, corresponding to the band edges.
        /// Returns closest index rounding up from midpoint between two band edges.
        /// </summary>
        public static int FrequencyToBandNumberRoundingUp(double frequency, int bandwidthDesignator, bool isBaseTwo)
        {
            return RoundButUpFromMidpoint(FrequencyToBandNumber(frequency, bandwidthDesignator, isBaseTwo));
        }

        /// <summary>
        /// Finds the band number corresponding to the closest lower band edge to the specified frequency.
        /// I.e. Tells you which band you are in, corresponding to the band edges.
        /// Returns closest index rounding down from midpoint between two band edges.
        /// Assume base ten octave.
        /// </summary>
        public static int FrequencyToBandNumberRoundingDown(double frequency)
        {
            return RoundButDownFromMidpoint(FrequencyToBandNumber(frequency, 3, false));
        }

        /// <summary>
        /// Finds the band number corresponding to the closest lower band edge to the specified frequency.
        /// I.e. Tells you which band you are in, corresponding to the band edges.
        /// Returns closest index rounding down from midpoint between two band edges.
        /// Assume base ten octave.
        /// </summary>
        public static int FrequencyToBandNumberRoundingDown(double frequency, int bandwidthDesignator)
        {
            return RoundButDownFromMidpoint(FrequencyToBandNumber(frequency, bandwidthDesignator, false));
        }

        /// <summary>
        /// Finds the band number corresponding to the closest lower band edge to the specified frequency.
        /// I.e. Tells you which band you are in, corresponding to the band edges.
        /// Returns closest index rounding down from midpoint between two band edges.
        /// </summary>
        public static int FrequencyToBandNumberRoundingDown(double frequency, int bandwidthDesignator, bool isBaseTwo)
        {
            return RoundButDownFromMidpoint(FrequencyToBandNumber(frequency, bandwidthDesignator, isBaseTwo));
        }

        /// <summary>
        /// Calculates the band number corresponding to the band index given the base ten octave index.
        /// </summary>
        public static int IndexToBandNumber(int index, int bandwidthDesignator)
        {
            // Only designators 1, 3, 6 and 12 have offsets, and any other designator returns 0
            // whatever the index; index -13 at 1/3 octave gives band number 17.
            int resultInt = 0;
            if (bandwidthDesignator == 1)
            {
                resultInt = 10 + index;
            }
            else if (bandwidthDesignator == 3)
            {
                resultInt = 30 + index;
            }
            else if (bandwidthDesignator == 6)
            {
                resultInt = 60 + index;
            }
            else if (bandwidthDesignator == 12)
            {
                resultInt = 120 + index;
            }

            return resultInt;
        }

        /// <summary>
        /// Calculates the band index corresponding to the given band number.
        /// </summary>
        public static int BandNumberToIndex(int bandNumber, int bandwidthDesignator)
        {
            // This mirrors IndexToBandNumber for the same four designators: band number 17 at 1/3
            // octave gives index -13, and other designators give 0.
            int resultInt = 0;
            if (bandwidthDesignator == 1)
            {
                resultInt = bandNumber - 10;
            }
            else if (bandwidthDesignator == 3)
            {
                resultInt = bandNumber - 30;
            }
            else if (bandwidthDesignator == 6)
            {
                resultInt = bandNumber - 60;
            }
            else if (bandwidthDesignator == 12)
            {
                resultInt = bandNumber - 120;
            }

            return resultInt;
        }

        // MidpointRounding

        /// <summary>
        /// Manages against VB6 "bankers round" error eliminated in .NET's correct Math.Round function.
        /// AwayFromZero is an overload parameter of .NET's Math.Round, which gives us the ability to round "up" opposed to banker's rounding to the nearest even number.
        /// </summary>
        public static int RoundButDownFromMidpoint(double value)
        {
            // The cast truncates toward zero, so the remainder carries the sign of value: 2.5
            // leaves 0.5 and -2.5 leaves -0.5.
            Double valRemainder = value - (int)value;

            int retVal = 0;

            // Remainders within 1e-8 of a half count as exact midpoints, which absorbs error from
            // the logarithms. Positive midpoints truncate, so 2.5 gives 2.
            if (valRemainder < .50000001 && valRemainder > .49999999)
            {
                retVal = (int)value;
            }
            else if (valRemainder < -0.49999999 && valRemainder > -0.50000001)
            {
                // Negative midpoints step one below the truncated value, so -2.5 gives -3, and
                // midpoints of both signs therefore go toward negative infinity.
                retVal = (int)value - 1;
            }
            else
            {
                // Away from a midpoint this is ordinary rounding to nearest: 2.4 gives 2 and 2.6
                // gives 3.
                retVal = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            }

            return retVal;
        }

        /// <summary>
        /// Manages against VB6 "bankers round" error eliminated in .NET's correct Math.Round function.
        /// AwayFromZero is an overload parameter of .NET's Math.Round, which gives us the ability to round "up" opposed to banker's rounding to the nearest even number.
        /// </summary>
        public static int RoundButUpFromMidpoint(double value)
        {
            double valRemainder = value - (int)value;

            int retVal = 0;

            if (valRemainder < .50000001 && valRemainder > .49999999)
            {
                // Positive midpoints step one above the truncated value, so 2.5 gives 3.
                retVal = (int)value + 1;
            }
            else if (valRemainder < -0.49999999 && valRemainder > -0.50000001)
            {
                // Negative midpoints keep the truncated value, so -2.5 gives -2, and midpoints of
                // both signs therefore go toward positive infinity.
                retVal = (int)value;
            }
            else
            {
                retVal = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the sampling frequency given the center frequency so that F1 band edge is just below Nyquist.
        /// </summary>
        public static int GetCorrespondingSamplingFrequency(double centerFrequency)
        {
            // The centre frequency is placed in a base-ten octave band, and a frequency exactly on
            // an edge goes to the higher band; 1000 Hz gives index 0.
            var firstBandIndex = FrequencyToIndexRoundingUp(centerFrequency, 1);
            // That band's upper edge, about 1412.5 Hz for index 0, is the highest frequency the
            // sampling rate must cover.
            var firstBandEdge = UpperBandEdgeFrequency(firstBandIndex, 1);
            // Doubling puts that edge at Nyquist, 2825 Hz in the example. Raising to the next
            // power of two gives 4096, leaving the edge at or below half the rate.
            var resultInt = ((int)Math.Round(firstBandEdge * 2));
            // A doubled edge that rounds below 1 returns 2, the smallest rate this gives.
            if (resultInt < 1)
                return 2;
            else 
                return NearestUpperPowerOfTwo32Bit(resultInt);
        }
    }
}
