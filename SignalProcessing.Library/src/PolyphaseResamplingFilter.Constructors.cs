/*
 * The constructors of PolyphaseResamplingFilter: one builds the native fixed polyphase state for a
 * rate pair, the other builds it from a cached filter (the taps already computed for that pair).
 */
namespace SignalProcessing.Library
{
    internal sealed unsafe partial class PolyphaseResamplingFilter
    {
        /// <summary>
        /// Queries the native state size for the rate pair, allocates that many bytes, then
        /// initializes the state in that block, so the size query must come first. The factor is
        /// output over input rate, e.g. 48000 to 44100 gives 0.91875.
        /// </summary>
        private PolyphaseResamplingFilter(int inRate, int outRate, int filterLength, float rollFrequency, float alpha, Ipp.Wrapper.HintAlgorithm hint)
        {
            m_filterLength = filterLength;
            m_rollFrequency = rollFrequency;
            m_alpha = alpha;
            m_factor = (float)outRate / inRate;
            int size = 0, length = 0, height = 0;
            Ipp.Wrapper.IppWrapper.ResamplePolyphaseFixedGetSize_32f(inRate, outRate, filterLength, ref size, ref length, ref height, hint);
            m_state.State = (nint)Ipp.Wrapper.IppWrapper.ippsMalloc_8u(size);
            Ipp.Wrapper.IppWrapper.ResamplePolyphaseFixedInit(inRate, outRate, filterLength, rollFrequency, alpha, m_state, hint);
            // History is half the filter length by integer division, e.g. 25 for a length of 51,
            // and the time position starts equal to it.
            m_history = filterLength / 2;
            m_time = m_history;
            m_firstBlock = true;
        }

        /// <summary>
        /// Takes the buffer size from the cached filter instead of querying it, initializes with
        /// fixed roll frequency 0.965, alpha 12.26526 and the Accurate hint, then replaces the taps
        /// with the cached ones; the init call has to come before the set call. The length is
        /// DefaultFilterLength, not one read from the filter.
        /// </summary>
        private PolyphaseResamplingFilter(InputOutputRate rates, ResamplingFilter filter)
        {
            m_filterLength = DefaultFilterLength;
            m_factor = (float)rates.OutputRate / rates.InputRate;
            m_state.State = (nint)Ipp.Wrapper.IppWrapper.ippsMalloc_8u(filter.Size);
            Ipp.Wrapper.IppWrapper.ResamplePolyphaseFixedInit(rates.InputRate, rates.OutputRate, m_filterLength, 0.965F, 12.26526F, m_state, Ipp.Wrapper.HintAlgorithm.Accurate);
            Ipp.Wrapper.IppWrapper.ResamplePolyphaseSetFixedFilter(filter.Filter, filter.Length, filter.Height, m_state);
            m_history = m_filterLength / 2;
            m_time = m_history;
            m_firstBlock = true;
        }
    }
}
