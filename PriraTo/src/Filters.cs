using System.Numerics;

namespace PriraTo
{
    /// <summary>
    /// Signal processing library for multi-channel test engine
    /// </summary>
    public static partial class Filters
    {
    }
}
