/*
 * Two filter kinds, where Chebyshev is an alias equal to Chebyshev1, 1.
 */
namespace Ipp.Wrapper
{
    enum IIRFilterType
    {
        Butterworth = 0,
        Chebyshev1 = 1,
        Chebyshev = Chebyshev1
    }
}
