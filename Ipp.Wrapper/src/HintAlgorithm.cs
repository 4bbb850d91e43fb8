/*
 * Three int-backed hint values from 0 to 2.
 */
namespace Ipp.Wrapper
{
    enum HintAlgorithm : int
    {
        AlgHintNone = 0,
        AlgHintFast = 1,
        AlgHintAccurate = 2,
        /// <summary>
        /// The names from here on are aliases, with None and Default both 0.
        /// </summary>
        None = AlgHintNone,
        Default = AlgHintNone,
        Fast = AlgHintFast,
        Fastest = AlgHintFast,
        Accurate = AlgHintAccurate
    }
}
