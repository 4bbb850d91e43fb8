using System.Runtime.InteropServices;

namespace Ipp.Wrapper
{
    /// <summary>
    /// Native double complex: real then imaginary part, 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Ipp64fc
    {
        public double re;
        public double im;
    }

    /// <summary>
    /// Native float complex: real then imaginary part, 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Ipp32fc
    {
        public float re;
        public float im;
    }

    /// <summary>
    /// Native float, 4 bytes, so an array of it pins as a float pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Ipp32f
    {
        public float re;
    }
}
