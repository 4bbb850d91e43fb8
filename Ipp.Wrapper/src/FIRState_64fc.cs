/*
 * Wraps one pointer-sized State field in sequential layout for native interop.
 */
using System.Runtime.InteropServices;

namespace Ipp.Wrapper
{
    [StructLayout(LayoutKind.Sequential)]
    unsafe struct FIRState_64fc
    {
        public nint State;
    }
}
