/*
 * Five window codes from 0 to 4.
 */
namespace Ipp.Wrapper
{
    enum WinType
    {
        WinBartlett = 0,
        WinBlackman = 1,
        WinHamming = 2,
        WinHann = 3,
        WinRect = 4,
        /// <summary>
        /// The short and ipp-prefixed names alias the first four codes, and WinRect has no alias.
        /// </summary>
        Bartlett = WinBartlett,
        Blackman = WinBlackman,
        Hamming = WinHamming,
        Hann = WinHann,
        ippWinBartlett = WinBartlett,
        ippWinBlackman = WinBlackman,
        ippWinHamming = WinHamming,
        ippWinHann = WinHann
    }
}
