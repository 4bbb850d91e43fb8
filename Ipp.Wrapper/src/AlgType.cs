/*
 * Int-backed algorithm codes, with AlgMask 0xFF covering the low byte that holds them.
 */
namespace Ipp.Wrapper
{
    enum AlgType : int
    {
        AlgAuto = 0x0,
        AlgDirect = 0x1,
        AlgFFT = 0x2,
        AlgMask = 0xFF,
    }
}
