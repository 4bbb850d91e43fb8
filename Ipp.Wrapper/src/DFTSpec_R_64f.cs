/*
 * Wraps one pointer-sized Spec field in sequential layout for native interop.
 */
using System.Runtime.InteropServices;

namespace Ipp.Wrapper
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct DFTSpec_R_64f
    {
        public nint Spec;
    }
}
