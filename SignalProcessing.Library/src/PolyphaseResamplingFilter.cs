/*
 * Resamples blocks of float samples between two integer rates with a native fixed polyphase filter
 * whose state is held in m_state. The factories turn a rate pair, which may be given as doubles,
 * into an instance. Filter taps built for a pair go into a static dictionary shared by all
 * instances, so later instances for the same pair reuse them. ResampleFirstBlock prepends zeroed
 * history and clears the first-block flag, and Resample handles later blocks. Both advance the
 * fractional input position m_time and report, through ref arguments, how many input samples were
 * consumed and how many outputs were produced. Dispose or the finalizer frees the native state
 * once.
 */
using System;
using System.Collections.Generic;

namespace SignalProcessing.Library
{
    internal sealed unsafe partial class PolyphaseResamplingFilter
        : IDisposable
    {
        /// <summary>
        /// Runs only inside the lock in the int factory and only when the pair is not cached yet,
        /// so the Add below cannot meet a duplicate key.
        /// </summary>
        private PolyphaseResamplingFilter(int inRate, int outRate)
            : this(inRate, outRate, DefaultFilterLength, 0.965F, 12.26526F, Ipp.Wrapper.HintAlgorithm.Accurate)
        {
            // Add filter to cache by making a dummy filter of our factory code
            int s = 0;
            int l = 0;
            int h = 0;
            // Fills s, l and h by reference with the native state size and the filter dimensions
            // for this rate pair and length.
            Ipp.Wrapper.IppWrapper.ResamplePolyphaseFixedGetSize_32f(inRate, outRate, m_filterLength, ref s, ref l, ref h, Ipp.Wrapper.HintAlgorithm.Accurate);
            float[] filter = new float[l * h];
            // Copies the taps out of the native state into a managed array of l*h floats so they
            // can be cached.
            Ipp.Wrapper.IppWrapper.ResamplePolyphaseGetFixedFilter(filter, l, h, m_state);
            InputOutputRate filterMap = new InputOutputRate(inRate, outRate);
            ResamplingFilter newFilter = new ResamplingFilter(s, l, h, filter);
            m_filterCache.Add(filterMap, newFilter);
        }

        public static PolyphaseResamplingFilter CreatePolyphaseResamplingFilter(int inRate, int outRate, int filterLength, float rollFrequency, float alpha, Ipp.Wrapper.HintAlgorithm hint)
        {
            return new PolyphaseResamplingFilter(inRate, outRate, filterLength, rollFrequency, alpha, hint);
        }

        /// <summary>
        /// The scale is chosen from the fractional parts of both rates. For example, 8000 and 11025.5
        /// give a fraction of 0.5, so the scale is 10 and the rates become 80000 and 110255, which
        /// keeps their ratio.
        /// </summary>
        public static PolyphaseResamplingFilter CreatePolyphaseResamplingFilter(double inRate, double outRate)
        {
            // IPP filter only uses ints for now, we will use doubles, because at some point in the future they might
            // hopefully add this feature, so we can make our code future proof. Apart from that, we fix some
            // problems with the rate conversion that are not acceptable for us. To perform sample rate conversion
            // we scale the sampling rates to ints afterwards.
            int inRateInt = (int)inRate;
            int outRateInt = (int)outRate;

            // To remain downwards compatible to older code there might be a chance we receive loats as sampling
            // rates. In that case we need to kind of scale the rate upwards, because we need ints. We multiply by
            // 10 or 100, so that we have 5 or 6 significant digits for our factor.
            double outRateDiff = outRate - (int)outRate;
            double inRateDiff = inRate - (int)inRate;
            if (outRateDiff != 0 || inRateDiff != 0)
            {
                int scale;
                if ((outRateDiff != 0 && outRateDiff < 0.1) || (inRateDiff != 0 && inRateDiff < 0.1))
                    // We need more significant digits than 5 that's why we take 0.1 rather than 0.01.
                    scale = 100;
                else
                    scale = 10;

                // Scale both rates the same, so we don't mess with their ratio.
                inRateInt = (int)(inRate * scale);
                outRateInt = (int)(outRate * scale);
            }
            else
            {
                // We have ints, use them.
                inRateInt = (int)inRate;
                outRateInt = (int)outRate;
            }

            // The int overload performs the cache lookup.
            return CreatePolyphaseResamplingFilter(inRateInt, outRateInt);
        }

        public static PolyphaseResamplingFilter CreatePolyphaseResamplingFilter(int inRate, int outRate)
        {
            // Locking the shared dictionary keeps the check and the insert in the constructor
            // atomic across threads.
            lock (m_filterCache)
            {
                InputOutputRate filterKey = new InputOutputRate(inRate, outRate);
                if (m_filterCache.ContainsKey(filterKey))
                    return new PolyphaseResamplingFilter(filterKey, m_filterCache[filterKey]);
                else
                    return new PolyphaseResamplingFilter(inRate, outRate);
            }
        }

        // input size must be at least m_history + m_time
        // however, input is left unchanged
        public void ResampleFirstBlock(float[] input, float[] output, ref int iterations, ref int produced)
        {
            if (m_isDisposed)
                throw new ObjectDisposedException("The ResamplePolyphase has been disposed");

            if (input == null)
                throw new ArgumentNullException("input");

            if (output == null)
                throw new ArgumentNullException("output");

            if (input.Length < m_history + m_time)
                throw new ArgumentException("Input array too short");

            // Builds a copy with m_history leading zeros followed by the first iterations input
            // samples, so the filter sees silence as its history.
            int inputLength = iterations + m_history;
            float[] input2 = new float[inputLength];
            for (int i = 0; i < iterations; i++)
            {
                input2[m_history + i] = input[i];
            }

            // The length passed works out to iterations minus the whole part of m_time. The call
            // advances m_time and sets produced by reference.
            Ipp.Wrapper.IppWrapper.ResamplePolyphaseFixed(input2, inputLength - m_history - (int)m_time, output, 1,
                ref m_time, ref produced, m_state);

            // attempt to resolve float rounding error (0.999999 -> 1.000000)
            if (m_time - (int)m_time > 0.999999)
                m_time = (int)m_time + 1;

            // The extra m_history subtracted here stands for the zero prefix that was never in the
            // caller's array. With a history of 32 and an ending m_time of 1100.3, this reports
            // 1036 samples consumed and rebases m_time to 32.3.
            iterations = (int)(m_time - m_history) - m_history;
            m_time -= (int)(m_time - m_history);

            m_firstBlock = false;
        }

        // input size must be at least m_history + iterations
        // at the end of the function time is set to point at the last input array element
        public void Resample(float[] input, float[] output, ref int iterations, ref int produced)
        {
            if (m_isDisposed)
                throw new ObjectDisposedException("The ResamplePolyphase has been disposed");

            if (input == null)
                throw new ArgumentNullException("input");

            if (output == null)
                throw new ArgumentNullException("output");

            if (input.Length < m_history + m_time)
                throw new ArgumentException("Input array too short");

            // Unlike the first block, the caller's array is used directly and must already begin
            // with the history kept from the previous block.
            Ipp.Wrapper.IppWrapper.ResamplePolyphaseFixed(input, iterations - m_history - (int)m_time, output, 1,
                ref m_time, ref produced, m_state);

            // attempt to resolve float rounding error (0.999999 -> 1.000000)
            if (m_time - (int)m_time > 0.999999)
                m_time = (int)m_time + 1;

            iterations = (int)(m_time - m_history);
            m_time -= iterations;
        }

        public int FilterLength
        {
            get
            {
                return m_filterLength;
            }
        }

        public static int DefaultFilterLength
        {
            get
            {
                return defaultFilterLength;
            }
        }

        public bool FirstBlock
        {
            get
            {
                return m_firstBlock;
            }
        }

        public int MinimumInputLength
        {
            get
            {
                // Rounds the current read position and adds one. With a history of 32 and m_time
                // of 32.6, 64.6 rounds to 65, so 66 samples are needed.
                return (int)Math.Round(m_history + m_time) + 1;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PolyphaseResamplingFilter()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls, or the finalizer after Dispose, a no-op.
            if (m_isDisposed)
                return;

            m_isDisposed = true;

            if (disposing)
            {
                // dispose managed resources
            }

            // The native state is unmanaged, so it is freed on both the Dispose and the finalizer
            // path.
            Ipp.Wrapper.IppWrapper.ippsFree((void*)m_state.State);
        }

        /// <summary>
        /// Dictionary key. Default struct equality compares both rates, so 48000 to 44100 and 44100
        /// to 48000 are separate entries.
        /// </summary>
        private struct InputOutputRate
        {
            public InputOutputRate(int inputRate, int outputRate)
                : this()
            {
                InputRate = inputRate;
                OutputRate = outputRate;
            }

            public int InputRate { get; private set; }

            public int OutputRate { get; private set; }
        }

        /// <summary>
        /// Holds the state size, filter length, filter height and tap array from the native size
        /// query, so a cached pair skips rebuilding the taps.
        /// </summary>
        private class ResamplingFilter
        {
            public ResamplingFilter(int size, int length, int height, float[] filter)
            {
                Size = size;
                Length = length;
                Height = height;
                Filter = filter;
            }

            public int Size { get; private set; }

            public int Length { get; private set; }

            public int Height { get; private set; }

            public float[] Filter { get; private set; }
        }

        /// <summary>
        /// Static and shared by every instance. Access in the factory is serialized by locking this
        /// object.
        /// </summary>
        private static Dictionary<InputOutputRate, ResamplingFilter>
            m_filterCache = new Dictionary<InputOutputRate, ResamplingFilter>();

        private const int defaultFilterLength = 64;

        int m_history;
        int m_filterLength;
        /// <summary>
        /// Fractional input position, read and updated by reference on each native resample call.
        /// </summary>
        double m_time;
        float m_factor;
        float m_rollFrequency;
        float m_alpha;
        Ipp.Wrapper.ResamplingPolyphaseFixed_32f m_state;
        bool m_firstBlock;
        bool m_isDisposed;
    }
}
