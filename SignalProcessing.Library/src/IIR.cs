/*
 * Wraps a native double-precision IIR state from the IPP wrapper. The constructor starts with a
 * null state pointer, Iir pins both arrays and filters inData into outData, and Free releases the
 * state.
 */
using Ipp.Wrapper;

namespace SignalProcessing.Library
{
    internal class IIR
    {
        private IIRState_64f ippState;
        
        public IIR()
        {
            ippState.State = System.IntPtr.Zero;
        }

        public void Free()
        {
            IppWrapper.ippsIIRFree_64f(ippState);
        }

        public unsafe void Iir(double[] inData, double[] outData)
        {
            fixed (double* inDataPtr = inData)
            fixed (double* outDataPtr = outData)
            {
                IppWrapper.ippsIIR_64f(inDataPtr, outDataPtr, inData.Length, ippState);
            }
        }
    }
}
