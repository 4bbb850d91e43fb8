using System;
using System.Collections.Generic;
using System.Linq;

namespace SignalProcessing.Library
{
    /// <summary>
    /// PsychoAcoustics - Critical-Band Level Meter - Constant Percentage-Bandwidth filter bank
    /// </summary>
    internal class CPBFilterBank
    {
        public BandwidthTypes CPBFilterType { set; get; }
        public int FilterOrder { set; get; }
        public double LowFrequency { set; get; }
        public double HighFrequency { set; get; }
        public double SamplingFrequency { set; get; }
        public int LowFrequencyIndex { set; get; }
        public int HighFrequencyIndex { set; get; }
        public int NbFilters { set; get; }
        public ButterworthFilter[] Filters { set; get; }
        public bool SkipFiltersSettlingData { set; get; }


        /// <summary>
        /// Nominal labels; index i matches the i-th computed centre only because the lowest
        /// computed centre works out to about 8 Hz for octaves and 4 Hz for thirds.
        /// </summary>
        public static readonly double[] OctaveNominalCenterFrequencies = new double[] { 8, 16, 31.5, 63, 125, 250, 500,
            1000, 2000, 4000, 8000, 16000, 31500};
        public static readonly double[] ThirdOctaveNominalCenterFrequencies = new double[] {  4, 5, 6.3, 8, 10, 12.5, 16, 20, 25, 31.5,
            40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150,
            4000, 5000, 6300, 8000, 10000, 12500, 16000, 20000, 25000, 31500, 40000};
        /// <summary>
        /// 10^0.3 is about 1.9953, so a base-ten octave is slightly narrower than a ratio of 2.
        /// </summary>
        private static readonly double G10 = Math.Pow(10, 0.3);      // Base-ten octave frequency ratio
        /// <summary>
        /// Held per instance, so each bank keeps the list its own constructor computed.
        /// </summary>
        private List<double> CF;

        /// <summary>
        /// MaskMin and MaskMax each hold 19 entries, one per point returned by GetMaskFreqVector.
        /// </summary>
        public static readonly double[] MaskMin = new double[] { -1E6, -1E6, -1E6, -1E6, -5, -5, -1.3, -0.6, -0.4, -0.3, -0.4,
            -0.6, -1.3, -5, -5, -1E6, -1E6, -1E6, -1E6 };
        public static readonly double[] MaskMax = new double[] { -70, -61, -42, -17.5, -2, 0.3, 0.3, 0.3, 0.3, 0.3, 0.3,
            0.3, 0.3, 0.3, -2, -17.5, -42, -61, -70 };


        /// <summary>
        /// - The minimum frequency to cover was 4 Hz.
        /// - The maximum frequency to cover was 40000 Hz. However, due to the filter's performance, the last filter 
        ///     centered at 31500 Hz and has its cut-off frequency equal to 39689.9 Hz. This will create a warning about
        ///     the analog bandwidth of the filter's design.
        /// - Selecting the minimum low frequency and high frequency might result in narrower CPB filtering.
        /// - For optimal filter performance for octave, third-octave and fractional-octaves analysis, the filter should 
        /// process the settling time data so that the results are discarded.
        /// </summary>
        /// <param name="filterType"></param>
        /// <param name="filterOrder"></param>
        /// <param name="lowFrequency"></param>
        /// <param name="highFrequency"></param>
        /// <param name="samplingFrequency"></param>
        public CPBFilterBank(BandwidthTypes filterType, int filterOrder, double lowFrequency, double highFrequency, double samplingFrequency, bool skipFilterSettlingData = true)
        {
            CPBFilterType = filterType;
            FilterOrder = filterOrder;
            LowFrequency = lowFrequency;
            HighFrequency = highFrequency;
            SamplingFrequency = samplingFrequency;
            SkipFiltersSettlingData = skipFilterSettlingData;

            // Bandwidth designator: one band per 1/b octave. Unknown types fall back to
            // third-octave.
            int b = 0;
            switch (CPBFilterType)
            {
                case BandwidthTypes.One:
                    b = 1;
                    break;
                case BandwidthTypes.Third:
                    b = 3;
                    break;
                case BandwidthTypes.Sixth:
                    b = 6;
                    break;
                case BandwidthTypes.Twelfth:
                    b = 12;
                    break;
                case BandwidthTypes.TwentyFourth:
                    b = 24;
                    break;
                default:
                    b = 3;
                    break;
            }

            // The first centre is always added, so CF never comes back empty.
            CF = GetANSICenterFrequencies(b, SamplingFrequency);

            // NOTE: The GetANSICenterFrequencies returns the center frequencies up to (sampling-frequency/2)!
            // Any values beyond Fs/2 are removed!

            // Find the frequency values CF, that are the closest to the desired LowFrequency and HighFrequency

            // Low Frequency
            double mindifflow = double.MaxValue;        // set to an arbitrarily large value
            double closestvallow = double.MaxValue;     // set to an arbitrarily large value
            // The strict < keeps the first of two equally close centres, which is the lower one.
            for (int i = 0; i < CF.Count; i++)
            {
                if (Math.Abs(LowFrequency - CF[i]) < mindifflow)
                {
                    mindifflow = Math.Abs(LowFrequency - CF[i]);
                    closestvallow = CF[i];
                }
            }
            // The exact equality match works because closestvallow was copied from CF itself.
            LowFrequencyIndex = CF.FindIndex(x => (x == closestvallow));


            // High Frequency
            double mindiffhigh = double.MaxValue;        // set to an arbitrarily large value
            double closestvalhigh = double.MaxValue;     // set to an arbitrarily large value
            for (int i = 0; i < CF.Count; i++)
            {
                if (Math.Abs(HighFrequency - CF[i]) < mindiffhigh)
                {
                    mindiffhigh = Math.Abs(HighFrequency - CF[i]);
                    closestvalhigh = CF[i];
                }
            }
            HighFrequencyIndex = CF.FindIndex(x => (x == closestvalhigh));

            // If HighFrequency snaps to a lower centre than LowFrequency, this becomes zero or
            // negative, and a negative size throws on the next line.
            NbFilters = HighFrequencyIndex - LowFrequencyIndex + 1;

            Filters = new ButterworthFilter[NbFilters];


            // Fd = Fe / G10^(1/2B),       Fu = Fe*G10^(1/2B)
            //
            // Fd and Fu are the cutoff frequencies associated with the band whose center frequency is Fe
            //
            // From https://www.engineeringtoolbox.com/fractional-octave-bands-d_1783.html
            // Lower band-edge frequency : 		f1 = f0 * 10 ^ (-3/(10*2*Bn))
            // Center band frequency 	 : 		    f0
            // Upper band-edge frequency : 		f2 = f0 * 10 ^ (3/(10*2*Bn))
            //
            // where
            // f0 = center band frequency (Hz) - see table below
            // Bn = n (n = 1/1 for octave bands, 1/3 for third-octave bands)

            for (int j = 0; j < NbFilters; j++)
            {
                double fe = CF[(LowFrequencyIndex + j)];
                // Example with b = 3 and fe = 1000: G10^(1/6) is about 1.122, so the edges are
                // about 891 Hz and 1122 Hz.
                double fdD = fe / Math.Pow(G10, 1.0 / (2 * b));
                // Dividing by a negative power is the same as multiplying, which gives the upper
                // edge Fu.
                double fuD = fe / Math.Pow(G10, -1.0 / (2 * b));
                                 
                Filters[j] = new ButterworthFilter(FilterTypes.Bandpass, FilterOrder, fdD, fuD, SamplingFrequency);
            }

        }


        /// <summary>
        /// Applies to every filter, in the same order as Filters.
        /// </summary>
        public void Init()
        {
            for (int i = 0; i < Filters.Length; i++)
            {
                Filters[i].Init();
            }
        }

        /// <summary>
        /// The same array reference is handed to every filter in the bank.
        /// </summary>
        public double[] Input
        {
            set
            {
                for (int i = 0; i < Filters.Length; i++)
                {
                    Filters[i].Input = value;
                }
            }
        }

        public void Compute()
        {
            for (int i = 0; i < Filters.Length; i++)
            {
                Filters[i].Compute();
            }
        }

        public void Free()
        {
            for (int i = 0; i < Filters.Length; i++)
            {
                Filters[i].Free();
            }
        }

        /// <summary>
        /// Centre frequencies follow the base-ten formulas. Odd B puts k = 30 on 1000 Hz; even B
        /// offsets the bands by half a step so that 1000 Hz falls on a band edge.
        /// </summary>
        private List<double> GetANSICenterFrequencies(int bandwidthDesignator, double samplingFrequency)
        {
            int B = bandwidthDesignator;
            // Lowest band edge allowed, in Hz.
            double l = 3.0;
            double fmax = samplingFrequency / 2;
            // Lowest centre whose lower edge is at least l, i.e. l·G10^(1/2B).
            double fd = l / Math.Pow(G10, -1.0 / (2 * B));
            // Highest centre whose upper edge stays at or below Fs/2.
            double fu = fmax / Math.Pow(G10, 1.0 / (2 * B));

            int k;

            List<double> centerFreqs = new List<double>();

            if (bandwidthDesignator % 2 == 0)
            {
                // Ceiling picks the first k whose centre is at or above fd.
                k = (int)Math.Ceiling(((10.0 / 3) * B) * Math.Log10(fd / 1000.0) + 29.5);
                centerFreqs.Add((Math.Pow(G10, (2 * k - 59) / (2.0 * B)) * 1000));
            }
            else
            {
                // Example with B = 3 and Fs = 48000: fd is about 3.37 Hz, k = ceil(5.27) = 6, and
                // the first centre is 1000·10^(-2.4), about 3.98 Hz.
                k = (int)Math.Ceiling(((10.0 / 3) * B) * Math.Log10(fd / 1000.0) + 30.0);
                // This first centre is added without being checked against fu.
                centerFreqs.Add((Math.Pow(G10, (k - 30) / ((double)B)) * 1000));
            }


            // continue k for fu 
            while (true)
            {
                k++;

                double cf;

                if (bandwidthDesignator % 2 == 0)
                {
                    cf = (Math.Pow(G10, (2 * k - 59.0) / (2.0 * B)) * 1000);
                }
                else
                {
                    cf = (Math.Pow(G10, (k - 30.0) / ((double)B)) * 1000);
                }

                // Centres rise strictly with k, so the first one above fu ends the list.
                if (cf > fu)
                {
                    break;
                }
                else
                {
                    centerFreqs.Add(cf);
                }

            }

            return centerFreqs;
        }


        /// <summary>
        /// The standardized values of fr differ from the formula defining fr. The standardized values are used to 
        /// simplify the specification of frequency response as a function of frequency.The band relative to the u = 1 
        /// and u = -1 give rise to the masking functions, which force the mask to be zero at, and to the left of, the 
        /// spectral component.
        /// </summary>
        public List<double> GetMaskFreqVector(BandwidthTypes filterType, double centerFrequency)
        {
            // Same designator mapping as the constructor, but taken from the argument rather than
            // CPBFilterType.
            int B = 0;
            switch (filterType)
            {
                case BandwidthTypes.One:
                    B = 1;
                    break;
                case BandwidthTypes.Third:
                    B = 3;
                    break;
                case BandwidthTypes.Sixth:
                    B = 6;
                    break;
                case BandwidthTypes.Twelfth:
                    B = 12;
                    break;
                case BandwidthTypes.TwentyFourth:
                    B = 24;
                    break;
                default:
                    B = 3;
                    break;
            }

            // 0.5 appears twice on purpose. It yields two identical points at the band edge, so
            // the mask can step there.
            double[] uVals = { 0.0, 0.125, 0.25, 0.375, 0.5, 0.5, 1.0, 2.0, 3.0, 4.0 };
            double[] frVals = new double[uVals.Length];
            double[] ratios = new double[uVals.Length - 1];

            for (int i = 0; i < uVals.Length; i++)
            {
                // At u = 0 fr is 1, the centre itself. At u = 0.5 the expression reduces to
                // G10^(1/2B), the band edge. fr grows with u.
                frVals[i] = 1 + (Math.Pow(G10, 1.0 / (2.0 * B)) - 1.0) / (Math.Pow(G10, 0.5) - 1.0) * (Math.Pow(G10, uVals[i]) - 1.0);
            }

            for (int i = 0; i < uVals.Length - 1; i++)// We don't include 0 because it's in fr
            {
                // The reciprocals of fr taken from the top down, skipping fr[0] = 1, give the 9
                // points below the centre in ascending order.
                ratios[i] = 1 / frVals[frVals.Length - 1 - i];
            }

            List<double> freqVector = new List<double>();
            for (int i = 0; i < ratios.Length; i++)
                freqVector.Add(centerFrequency * ratios[i]);

            //%Taking just the fr values gives the vector just centered on the nominalfrequency, fF.
            //%So we need to add an exception for the '0' case, since our norminalfreq.vector already 
            //%has this added to the end. There are no ' + uVals(find(uVals == 0))' for this reason. 
            for (int i = 0; i < frVals.Length; i++)
                freqVector.Add(centerFrequency * frVals[i]);

            return freqVector;
        }

        /// <summary>
        /// Find filter bandwidth
        /// </summary>
        /// <returns></returns>
        public double[] FiltersBW()
        {
            double[] bWs = new double[NbFilters];

            int b = 0;
            switch (CPBFilterType)
            {
                case BandwidthTypes.One:
                    b = 1;
                    break;
                case BandwidthTypes.Third:
                    b = 3;
                    break;
                case BandwidthTypes.Sixth:
                    b = 6;
                    break;
                case BandwidthTypes.Twelfth:
                    b = 12;
                    break;
                case BandwidthTypes.TwentyFourth:
                    b = 24;
                    break;
                default:
                    b = 3;
                    break;
            }

            for (int i = 0; i < NbFilters; i++)
            {
                // Base-2 bandwidth formula. Example with b = 3: (2^(1/3) − 1) / 2^(1/6) is about
                // 0.2316, so fc = 1000 gives about 231.6.
                bWs[i] = Filters[i].fc * (Math.Pow(2, 1.0 / b) - 1) / Math.Pow(2, 1.0 / (2.0 * b));
            }

            return bWs;
        }


        /// <summary>
        /// Determines each filter's settling time, where the settling time is equal to 4*tau, 
        /// where tau is the filter's bandwidth time constant.
        /// </summary>
        /// <returns></returns>
        public double[] FiltersSettlingTime()
        {
            double[] settleT = new double[NbFilters];
            double[] bWs = FiltersBW();

            for (int i = 0; i < NbFilters; i++)
            {
                // Settling time is 4 divided by the bandwidth. Example: 4 / 231.6 is about 0.0173
                // when the bandwidth is in Hz.
                settleT[i] = 4.0 / bWs[i];
            }

            return settleT;
        }


        /// <summary>
        /// Gets the nominal center frequency associated with the filter index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public double NominalCenterFrequency(int index)
        {
            // Octave and third-octave types return the rounded standard label. Other types return
            // the computed centre.
            switch (CPBFilterType)
            {
                case BandwidthTypes.One:
                    // The index can run past the table when Fs/2 allows more bands than the table
                    // holds; such bands return the computed centre.
                    if (index + LowFrequencyIndex < OctaveNominalCenterFrequencies.Length)
                        return OctaveNominalCenterFrequencies[index + LowFrequencyIndex];
                    break;
                case BandwidthTypes.Third:
                    if (index + LowFrequencyIndex < ThirdOctaveNominalCenterFrequencies.Length)
                        return ThirdOctaveNominalCenterFrequencies[index + LowFrequencyIndex];
                    break;
                default:
                    break;
            }

            // Computed Center frequency
            return CF[index + LowFrequencyIndex];
        }

    }
}
