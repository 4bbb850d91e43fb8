/*
 * Integrates, or takes the peak of, a uniformly spaced spectrum between two frequencies.
 * SliceSupport turns a centre/width pair into start and stop, and Slice.FrequencySlice maps those
 * onto line indices with CPBAxis's midpoint-aware rounding. Line i sits at frequencyFirstPin +
 * i·deltaF and covers half a spacing on each side, so sums weight the partly covered end lines by
 * the fraction inside the slice.
 */
using System;

namespace SignalProcessing.Library
{
    /// <summary> Manages SliceDefinition and Type </summary>
    internal static class SliceSupport
    {
        public static double Start(double center, double width)
        {
            return center - (width / 2.0);
        }

        public static double Stop(double center, double width)
        {
            return center + (width / 2.0);
        }

        public static double Center(double start, double stop)
        {
            return (start + stop) / 2.0;
        }

        public static double Width(double start, double stop)
        {
            return stop - start;
        }

        /// <summary>
        /// StartStop passes both arguments through, while CenterWidth reads them as centre and
        /// width, so 1000 and 100 become 950 and 1050.
        /// </summary>
        public static void ConvertToStartStop(double argument1, double argument2,
            SliceDefinitionType sliceDefinitionType, out double start, out double stop)
        {
            start = argument1;
            stop = argument2;

            if (sliceDefinitionType == SliceDefinitionType.CenterWidth)
            {
                start = Start(argument1, argument2);
                stop = Stop(argument1, argument2);
            }
        }

        public enum SliceDefinitionType
        {
            StartStop,
            CenterWidth
        }

        public enum SliceType
        {
            Sum,
            Max
        }
    }

    internal static class Slice
    {
        public static double FrequencySlice(double[] sourceSpectrum, double[] sourcePsdSpectrum, double frequencyFirstPin, double deltaF,
            double argument1, double argument2, SliceSupport.SliceDefinitionType sliceDefinitionType, SliceSupport.SliceType sliceType)
        {
            // Either array may be null. The first non-null one, preferring sourceSpectrum, sets
            // the line count, and whichever array the slice type needs is checked later.
            double[] spectrum = sourceSpectrum == null ? sourcePsdSpectrum : sourceSpectrum;

            double start, stop;
            SliceSupport.ConvertToStartStop(argument1, argument2, sliceDefinitionType, out start, out stop);

            // The start index is rounded up and the stop index rounded down at exact half-line
            // positions, so a slice edge lying on a line boundary leaves out the line beyond it.
            double frequencyLastPin = frequencyFirstPin + deltaF * (spectrum.Length - 1);

            // This is used to make sure we capture enough of the spectrum line
            // to not lose half of it if the outside edge of a line is right on the
            // slice edge.
            double halfPinValue = deltaF / 2.0;

            // Calculate index of the the first pin.
            int iStart = CPBAxis.RoundButUpFromMidpoint(((start - frequencyFirstPin) / deltaF));

            // Calculate index of the the last pin.
            int iStop = CPBAxis.RoundButDownFromMidpoint(((stop - frequencyFirstPin) / deltaF));

            // NaN for both arguments selects the whole spectrum and widens start and stop to the
            // outer edges of the first and last lines.
            if (Double.IsNaN(argument1) && Double.IsNaN(argument2))
            {
                iStart = 0;
                iStop = spectrum.Length - 1;

                start = frequencyFirstPin - (deltaF / 2.0);
                stop = frequencyLastPin + (deltaF / 2.0);
            }

            // This test verifies that the algorithim does not allow the sum to be returned if
            // all of the sum is outside the spectrum slice. i.e. we don't want the sum returned
            // in this case.
            if (stop < frequencyFirstPin - halfPinValue || start > frequencyLastPin + halfPinValue || stop <= start)
            {
                // NaN marks a slice that is empty, reversed, or lies wholly outside the spectrum.
                return Double.NaN;
            }

            // Adjust out of bounds cases.
            if (iStop < 0)
            {
                iStop = 0;
            }

            // Take care of the bandwith that is only partly contained within the line
            if (iStart >= spectrum.Length)
            {
                iStart = spectrum.Length - 1;
            }

            // Fractions of the first and last lines covered by the slice.
            double roStart = ((frequencyFirstPin + (iStart * deltaF)) + halfPinValue - start) / deltaF;
            // roStart is the share of line iStart from start up to that line's upper edge, and
            // roStop is the share of line iStop from its lower edge up to stop. With firstPin 0,
            // deltaF 1, start 2.2 and stop 5.9, iStart is 2 with roStart 0.3, and iStop is 6 with
            // roStop 0.4.
            double roStop = (stop - (frequencyFirstPin + (iStop * deltaF) - halfPinValue)) / deltaF;

            // Start overrun
            if (start < frequencyFirstPin - halfPinValue)
            {
                // A slice reaching more than half a line past either end of the spectrum is
                // rejected rather than clipped.
                return Double.NaN;
            }

            // Stop overrun
            if (frequencyLastPin + halfPinValue < stop)
            {
                return Double.NaN;
            }

            if (sliceType == SliceSupport.SliceType.Max)
            {
                if (sourceSpectrum == null)
                {
                    throw new ArgumentNullException("Source spectrum is null.");
                }

                // The peak is taken over whole lines iStart to iStop of sourceSpectrum, with no
                // fractional weighting of the end lines.
                iStop = iStop < sourceSpectrum.Length ? iStop : sourceSpectrum.Length - 1;
                iStart = 0 < iStart ? iStart : 0;

                double max = double.MinValue;
                for (int i = iStart; i <= iStop; i++)
                {
                    max = Math.Max(max, sourceSpectrum[i]);
                }

                return max;
            }

            if (sourcePsdSpectrum == null)
            {
                throw new ArgumentNullException("Source (PSD) spectrum is null.");
            }

            double ret;

            // This taps in the case when the slice is truly inside one bin.
            if (iStart == iStop)
            {
                // Used math manipulation to calculate the overlap - if the True Spectrum
                // bin has a width of deltaF, and the distance from the center of the True Spectrum
                // to the left edge is roStart (ring out factor), and the distance from
                // the center to the right edge is roStop, then we can see how the area is
                // effectively reduced by (1 - roStart) + (1 - roStop)...
                double area = 1.0 - ((1.0 - roStart) + (1.0 - roStop));

                // ...this means that if we just multiply the True Spectrum by this
                // area, we'll get the approriate slice.
                return deltaF * area * sourcePsdSpectrum[iStart];
            }

            // The end lines count by their covered fractions and the inner lines count whole, each
            // scaled by deltaF. The example gives deltaF · (0.3·p[2] + 0.4·p[6] + p[3] + p[4] +
            // p[5]).
            ret = deltaF * ((roStart * sourcePsdSpectrum[iStart]) + (roStop * sourcePsdSpectrum[iStop]));

            for (int i = iStart + 1; i < iStop; i++)
            {
                ret += deltaF * sourcePsdSpectrum[i];
            }

            return ret;
        }
    }
}
