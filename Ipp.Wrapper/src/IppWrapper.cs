/*
 * Binds a native signal-processing library to managed code in two layers. The first is static
 * extern declarations, each bound to its native entry point by explicit name. The second is
 * managed overloads that pin arrays, ArraySegment views or ref arguments with fixed and pass the
 * pointers on. The overloads stack: an array or segment overload checks len against the managed
 * size where it does so, pins, and calls the matching pointer overload, which makes one native
 * call. FFT, DFT, Hilbert, FIR, IIR and resampling objects live in native handles that the caller
 * creates, sizes, runs and frees through separate calls, in that order. Most imports bind to
 * ipps-8.0.dll; the two SinCos imports bind to ippvm-8.0.dll.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Numerics;

// ReSharper disable InconsistentNaming

namespace Ipp.Wrapper
{
    /// <summary>
    /// Has only static members and no fields, so calls share nothing except the arguments callers
    /// pass and the native handles they hold. Each import names its EntryPoint explicitly, so a C#
    /// method can be renamed without changing which native symbol it binds to. Every managed
    /// overload returns void.
    /// </summary>
    internal sealed class IppWrapper
    {
        #region Ipps

        #region Addition and Support Functions

        /// <summary>
        /// Returns an unmanaged block of len bytes that the garbage collector neither tracks nor
        /// moves, so it needs no pinning but is released through ippsFree rather than by the
        /// runtime. SuppressUnmanagedCodeSecurity, placed on each import here, removes the per-call
        /// unmanaged-code permission stack walk on runtimes that perform one.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMalloc_8u")]
        public static extern unsafe Byte* ippsMalloc_8u(Int32 len);

        /// <summary>
        /// Same allocator typed for doubles: len counts Double elements rather than bytes, so a len
        /// of 8 asks for room for eight values.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMalloc_64f")]
        internal extern static unsafe Double* ippsMalloc_64f(Int32 len);

        /// <summary>
        /// Typed as System.Numerics.Complex, whose two consecutive doubles (real, then imaginary)
        /// match the native double-precision complex layout. Every Complex* parameter in this class
        /// rests on that same layout.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMalloc_64fc")]
        internal extern static unsafe Complex* ippsMalloc_64fc(Int32 len);

        /// <summary>
        /// Takes an untyped pointer, so blocks from each of the three allocators above are released
        /// through this one call.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFree")]
        public static extern unsafe void ippsFree(void* ptr);

        // Copies contents of one vector to another.
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsCopy_64f")]
        internal extern static unsafe Int32 ippsCopy_64f(Double* pSrc, Double* pDst, Int32 len);

        /// <summary>
        /// Returns the native status as a raw Int32 rather than as Status, like its 64f sibling
        /// above, so a caller inspecting the result works with the numeric code.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsCopy_64fc")]
        internal extern static unsafe Int32 ippsCopy_64fc(Complex* pSrc, Complex* pDst, Int32 len);

        #endregion

        #region Fast Fourier Transform Functions

        /// <summary>
        /// The spec handle is passed by ref so the native side can write the newly allocated spec
        /// into the caller's variable. order is the base-two exponent of the transform length, so
        /// order 10 gives 1024 points. flag and hint pass through untouched, and the spec is
        /// released with ippsFFTFree_R_32f.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTInitAlloc_R_32f")]
        public extern static Status ippsFFTInitAlloc_R_32f(ref FFTSpec_R_32f ppFFTSpec, Int32 order, Int32 flag, HintAlgorithm hint);

        /// <summary>
        /// Double-precision counterpart of the real spec setup. The resulting handle feeds
        /// ippsFFTGetBufSize_R_64f and the RToCCS and CCSToR transforms below.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTInitAlloc_R_64f")]
        public extern static Status ippsFFTInitAlloc_R_64f(ref FFTSpec_R_64f ppFFTSpec, Int32 order, Int32 flag, HintAlgorithm hint);

        /// <summary>
        /// Creates a complex-to-complex spec. It pairs with ippsFFTFree_C_64fc and the CToC
        /// transforms, not with the real-input variants.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTInitAlloc_C_64fc")]
        public extern static Status ippsFFTInitAlloc_C_64fc(ref FFTSpec_C_64fc ppFFTSpec, Int32 order, Int32 flag, HintAlgorithm hint);
        
        /// <summary>
        /// Releases a spec created by the matching InitAlloc call. The handle is taken by value, so
        /// the caller's variable still holds the released handle afterwards and should not be used
        /// again.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTFree_R_32f")]
        public extern static Status ippsFFTFree_R_32f(FFTSpec_R_32f fFTSpec);

        /// <summary>
        /// Releases a double-precision real spec; like the other free calls, it takes the handle by
        /// value.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTFree_R_64f")]
        public extern static Status ippsFFTFree_R_64f(FFTSpec_R_64f fFTSpec);

        /// <summary>
        /// Releases a complex spec obtained from ippsFFTInitAlloc_C_64fc.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTFree_C_64fc")]
        public extern static Status ippsFFTFree_C_64fc(FFTSpec_C_64fc pFFTSpec);

        /// <summary>
        /// Writes the size, in bytes, of the work buffer the transforms need into the Int32 at
        /// pBufferSize. The spec must already exist, so this call comes after InitAlloc and before
        /// the first transform.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTGetBufSize_R_32f")]
        public extern static unsafe Status ippsFFTGetBufSize_R_32f(FFTSpec_R_32f fFTSpec, Int32* pBufferSize);

        /// <summary>
        /// Scratch size for a double-precision real spec; the same byte count serves both the
        /// forward and the inverse real transform.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTGetBufSize_R_64f")]
        public extern static unsafe Status ippsFFTGetBufSize_R_64f(FFTSpec_R_64f fFTSpec, Int32* pBufferSize);

        /// <summary>
        /// Scratch size for a complex spec, used by both CToC directions.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTGetBufSize_C_64fc")]
        public extern static unsafe Status ippsFFTGetBufSize_C_64fc(FFTSpec_C_64fc pFFTSpec, Int32* pBufferSize);

        /// <summary>
        /// Forward real-input transform that writes the packed complex result into pDst. pBuffer is
        /// the scratch space sized by ippsFFTGetBufSize_R_64f, and the transform length comes from
        /// the spec rather than from an argument.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTFwd_RToCCS_64f")]
        public extern static unsafe Status ippsFFTFwd_RToCCS_64f(Double* pSrc, Double* pDst, FFTSpec_R_64f fFTSpec, Byte* pBuffer);
        
        /// <summary>
        /// Complex forward transform over Ipp64fc elements. These imports use that struct type
        /// rather than System.Numerics.Complex.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTFwd_CToC_64fc")]
        public extern static unsafe Status ippsFFTFwd_CToC_64fc(Ipp64fc* pSrc, Ipp64fc* pDst, FFTSpec_C_64fc pFFTSpec, Byte* pBuffer);
        
        /// <summary>
        /// Inverse complex transform. It takes the same spec and buffer as the forward call, so one
        /// spec serves both directions.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTInv_CToC_64fc")]
        public extern static unsafe Status ippsFFTInv_CToC_64fc(Ipp64fc* pSrc, Ipp64fc* pDst, FFTSpec_C_64fc pFFTSpec, Byte* pBuffer);

        /// <summary>
        /// Inverse of the packed real transform: it reads the packed complex layout from pSrc and
        /// writes real samples to pDst.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFFTInv_CCSToR_64f")]
        public extern static unsafe Status ippsFFTInv_CCSToR_64f(Double* pSrc, Double* pDst, FFTSpec_R_64f fFTSpec, Byte* pBuffer);
        #endregion

        #region Discreet Fourier Transform

        /// <summary>
        /// DFT specs take the point count directly as length rather than as a power-of-two order,
        /// so a length such as 100 is given as is. The handle is written through the ref and freed
        /// with ippsDFTFree_R_32f.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTInitAlloc_R_32f")]
        public extern static Status ippsDFTInitAlloc_R_32f(ref DFTSpec_R_32f dFTSpec, Int32 length, Int32 flag, HintAlgorithm hint);

        /// <summary>
        /// Double-precision real DFT spec; it pairs with the RToCCS and CCSToR DFT calls below.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTInitAlloc_R_64f")]
        public extern static Status ippsDFTInitAlloc_R_64f(ref DFTSpec_R_64f dFTSpec, Int32 length, Int32 flag, HintAlgorithm hint);

        /// <summary>
        /// Complex DFT spec for the CToC calls.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTInitAlloc_C_64fc")]
        public extern static Status ippsDFTInitAlloc_C_64fc(ref DFTSpec_C_64fc ppDFTSpec, Int32 length, Int32 flag, HintAlgorithm hint);

        /// <summary>
        /// Releases a single-precision real DFT spec; as with the FFT free calls, the handle is
        /// passed by value.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTFree_R_32f")]
        public extern static Status ippsDFTFree_R_32f(DFTSpec_R_32f dFTSpec);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTFree_R_64f")]
        public extern static Status ippsDFTFree_R_64f(DFTSpec_R_64f dFTSpec);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTFree_C_64fc")]
        public extern static Status ippsDFTFree_C_64fc(DFTSpec_C_64fc pDFTSpec);

        /// <summary>
        /// Reports the byte size of the scratch memory that transforms using this spec require.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTGetBufSize_R_32f")]
        public extern static unsafe Status ippsDFTGetBufSize_R_32f(DFTSpec_R_32f dFTSpec, Int32* pSize);

        /// <summary>
        /// Scratch size for the double-precision real DFT calls.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTGetBufSize_R_64f")]
        public extern static unsafe Status ippsDFTGetBufSize_R_64f(DFTSpec_R_64f dFTSpec, Int32* pSize);

        /// <summary>
        /// Scratch size for the complex DFT calls.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTGetBufSize_C_64fc")]
        public extern static unsafe Status ippsDFTGetBufSize_C_64fc(DFTSpec_C_64fc pDFTSpec, Int32* pSize);

        /// <summary>
        /// Forward real DFT into the packed layout. The same spec and scratch buffer can be reused
        /// across calls.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTFwd_RToCCS_64f")]
        public extern static unsafe Status ippsDFTFwd_RToCCS_64f(Double* pSrc, Double* pDst, DFTSpec_R_64f dFTSpec, Byte* pBuffer);

        /// <summary>
        /// Complex forward DFT; the length comes from the spec.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTFwd_CToC_64fc")]
        public extern static unsafe Status ippsDFTFwd_CToC_64fc(Ipp64fc* pSrc, Ipp64fc* pDst, DFTSpec_C_64fc pDFTSpec, Byte* pBuffer);

        /// <summary>
        /// Complex inverse DFT using the same spec as the forward call.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTInv_CToC_64fc")]
        public extern static unsafe Status ippsDFTInv_CToC_64fc(Ipp64fc* pSrc, Ipp64fc* pDst, DFTSpec_C_64fc pDFTSpec, Byte* pBuffer);

        /// <summary>
        /// Inverse real DFT, reading the packed layout and writing real samples.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDFTInv_CCSToR_64f")]
        public extern static unsafe Status ippsDFTInv_CCSToR_64f(Double* pSrc, Double* pDst, DFTSpec_R_64f dFTSpec, Byte* pBuffer);

        #endregion

        #region Hilbert Transform

        /// <summary>
        /// Creates a Hilbert spec for a fixed length of single-precision input. The handle is
        /// written through the ref and later released with ippsHilbertFree_32f32fc.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsHilbertInitAlloc_32f32fc")]
        public extern static Status ippsHilbertInitAlloc_32f32fc(ref HilbertSpec_32f32fc ppSpec, Int32 length, HintAlgorithm hint);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsHilbertFree_32f32fc")]
        public extern static Status ippsHilbertFree_32f32fc(HilbertSpec_32f32fc pSpec);

        /// <summary>
        /// Turns real Single samples into complex output at pDst, with the length taken from the
        /// spec. Unlike the FFT and DFT transforms, it takes no scratch buffer argument.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsHilbert_32f32fc")]
        public extern static unsafe Status ippsHilbert_32f32fc(Ipp32f* pSrc, Ipp32fc* pDst, HilbertSpec_32f32fc pSpec);

        #endregion

        #region Resampling

        #region Up and down sample

        /// <summary>
        /// pDstLen receives the number of values produced, and pPhase is read and then updated.
        /// Both are in/out values that the caller keeps from one block to the next.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsSampleUp_64f")]
        public extern static unsafe Status ippsSampleUp_64f(Double* pSrc, Int32 srcLen, Double* pDst, Int32* pDstLen, Int32 factor, Int32* pPhase);

        /// <summary>
        /// Complex variant with the same length and phase handling.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsSampleUp_64fc")]
        public extern static unsafe Status ippsSampleUp_64fc(Ipp64fc* pSrc, Int32 srcLen, Ipp64fc* pDst, Int32* pDstLen, Int32 factor, Int32* pPhase);

        /// <summary>
        /// Decimates by factor, keeping one sample in each group of factor, starting from the
        /// phase. pDstLen receives the count written, and pPhase carries the offset into the next
        /// block.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsSampleDown_64f")]
        public extern static unsafe Status ippsSampleDown_64f(Double* pSrc, Int32 srcLen, Double* pDst, Int32* pDstLen, Int32 factor, Int32* pPhase);

        /// <summary>
        /// Complex decimation with the same in/out length and phase.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsSampleDown_64fc")]
        public extern static unsafe Status ippsSampleDown_64fc(Ipp64fc* pSrc, Int32 srcLen, Ipp64fc* pDst, Int32* pDstLen, Int32 factor, Int32* pPhase);

        #endregion Up and down sample

        #region FIR 

        /// <summary>
        /// Reports two sizes for single-rate FIR: pSpecSize for the spec memory and pBufSize for
        /// scratch. tapsType tells the native side which tap element type the spec will hold.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRSRGetSize")]
        public extern static unsafe Status ippsFIRSRGetSize(Int32 tapsLen, DataType tapsType, Int32* pSpecSize, Int32* pBufSize);

        /// <summary>
        /// Fills an existing spec rather than allocating one. spec is passed by value, so it must
        /// already refer to memory of at least the spec size from ippsFIRSRGetSize.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRSRInit_64f")]
        public extern static unsafe Status ippsFIRSRInit_64f(Double* pTaps, Int32 tapsLen, AlgType aType, FIRSpec_64f spec);

        /// <summary>
        /// Filters numIters samples with spec. pDlySrc supplies the delay line entering the call
        /// and pDlyDst receives the one leaving it, so feeding that output back as the next input
        /// continues the filter history across blocks.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRSR_64f")]
        public extern static unsafe Status ippsFIRSR_64f(Double* pSrc, Double* pDst, Int32 numIters, FIRSpec_64f spec, Double* pDlySrc, Double* pDlyDst, Byte* pBuf);

        /// <summary>
        /// Allocating FIR setup: the native side writes the new state into the ref after reading
        /// tapsLen taps and the initial delay line from pDlyLine. Release it with ippsFIRFree_64f.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRInitAlloc_64f")]
        public extern static unsafe Status ippsFIRInitAlloc_64f(ref FIRState_64f state, Double* pTaps, Int32 tapsLen, Double* pDlyLine);

        /// <summary>
        /// Complex allocating setup with the same taps and delay-line inputs.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRInitAlloc_64fc")]
        public extern static unsafe Status ippsFIRInitAlloc_64fc(ref FIRState_64fc state, Ipp64fc* pTaps, Int32 tapsLen, Ipp64fc* pDlyLine);

        /// <summary>
        /// Multirate variant: upFactor and downFactor set the resampling ratio, and upPhase and
        /// downPhase choose the starting offsets within each factor.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRMRInitAlloc_64f")]
        public extern static unsafe Status ippsFIRMRInitAlloc_64f(ref FIRState_64f state, Double* pTaps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, Double* pDlyLine);

        /// <summary>
        /// Complex multirate allocating setup.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRMRInitAlloc_64fc")]
        public extern static unsafe Status ippsFIRMRInitAlloc_64fc(ref FIRState_64fc state, Ipp64fc* pTaps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, Ipp64fc* pDlyLine);

        /// <summary>
        /// Releases a double state allocated by ippsFIRInitAlloc_64f or ippsFIRMRInitAlloc_64f; the
        /// state is passed by value.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRFree_64f")]
        public extern static Status ippsFIRFree_64f(FIRState_64f state);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRFree_64fc")]
        public extern static Status ippsFIRFree_64fc(FIRState_64fc state);

        /// <summary>
        /// Non-allocating setup: the state is built inside pBuffer, which the caller sizes with
        /// ippsFIRGetStateSize_64f, and the resulting handle is written through the ref.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRInit_64f")]
        public extern static unsafe Status ippsFIRInit_64f(ref FIRState_64f ppState, Double* pTaps, Int32 tapsLen, Double* pDlyLine, Byte* pBuffer);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRInit_64fc")]
        public extern static unsafe Status ippsFIRInit_64fc(ref FIRState_64fc ppState, Ipp64fc* pTaps, Int32 tapsLen, Ipp64fc* pDlyLine, Byte* pBuffer);

        /// <summary>
        /// Non-allocating multirate setup. Its buffer is sized by ippsFIRMRGetStateSize_64f using
        /// the same tapsLen and factors.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRMRInit_64f")]
        public extern static unsafe Status ippsFIRMRInit_64f(ref FIRState_64f ppState, Double* pTaps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, Double* pDlyLine, Byte* pBuffer);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRMRInit_64fc")]
        public extern static unsafe Status ippsFIRMRInit_64fc(ref FIRState_64fc ppState, Ipp64fc* pTaps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, Ipp64fc* pDlyLine, Byte* pBuffer);

        /// <summary>
        /// Returns in pBufferSize the byte count that ippsFIRInit_64f needs in pBuffer for tapsLen
        /// taps.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRGetStateSize_64f")]
        public extern static unsafe Status ippsFIRGetStateSize_64f(Int32 tapsLen, Int32* pBufferSize);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRGetStateSize_64fc")]
        public extern static unsafe Status ippsFIRGetStateSize_64fc(Int32 tapsLen, Int32* pBufferSize);

        /// <summary>
        /// Multirate state size: it depends on the up and down factors as well as on tapsLen.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRMRGetStateSize_64f")]
        public extern static unsafe Status ippsFIRMRGetStateSize_64f(Int32 tapsLen, Int32 upFactor, Int32 downFactor, Int32* pBufferSize);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRMRGetStateSize_64fc")]
        public extern static unsafe Status ippsFIRMRGetStateSize_64fc(Int32 tapsLen, Int32 upFactor, Int32 downFactor, Int32* pBufferSize);

        /// <summary>
        /// Copies the current taps out of the state into pTaps, which needs room for the state's
        /// full tap count. The state comes first here but last in the SetTaps calls.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRGetTaps_64f")]
        public extern static unsafe Status ippsFIRGetTaps_64f(FIRState_64f state, Double* pTaps);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRGetTaps_64fc")]
        public extern static unsafe Status ippsFIRGetTaps_64fc(FIRState_64fc state, Ipp64fc* pTaps);

        /// <summary>
        /// Replaces the taps inside an existing state. The pointer comes first and the state
        /// second, the reverse of GetTaps.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRSetTaps_64f")]
        public extern static unsafe Status ippsFIRSetTaps_64f(Double* pTaps, FIRState_64f state);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRSetTaps_64fc")]
        public extern static unsafe Status ippsFIRSetTaps_64fc(Ipp64fc* pTaps, FIRState_64fc state);

        /// <summary>
        /// Reads the state's delay line into pDlyLine, for example to save it and later restore it
        /// with ippsFIRSetDlyLine_64f.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRGetDlyLine_64f")]
        public extern static unsafe Status ippsFIRGetDlyLine_64f(FIRState_64f state, Double* pDlyLine);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRGetDlyLine_64fc")]
        public extern static unsafe Status ippsFIRGetDlyLine_64fc(FIRState_64fc state, Ipp64fc* pDlyLine);

        /// <summary>
        /// Overwrites the state's delay line from pDlyLine; the state comes first, as in
        /// GetDlyLine.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRSetDlyLine_64f")]
        public extern static unsafe Status ippsFIRSetDlyLine_64f(FIRState_64f state, Double* pDlyLine);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRSetDlyLine_64fc")]
        public extern static unsafe Status ippsFIRSetDlyLine_64fc(FIRState_64fc state, Ipp64fc* pDlyLine);

        /// <summary>
        /// Filters a single sample: src is passed by value, the one result is written to pDstVal,
        /// and the delay line advances inside the state.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIROne_64f")]
        public extern static unsafe Status ippsFIROne_64f(Double src, Double* pDstVal, FIRState_64f state);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIROne_64fc")]
        public extern static unsafe Status ippsFIROne_64fc(Ipp64fc src, Ipp64fc* pDstVal, FIRState_64fc state);

        /// <summary>
        /// Filters numIters samples from pSrc into pDst through the state.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIR_64f")]
        public extern static unsafe Status ippsFIR_64f(Double* pSrc, Double* pDst, Int32 numIters, FIRState_64f state);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIR_64fc")]
        public extern static unsafe Status ippsFIR_64fc(Ipp64fc* pSrc, Ipp64fc* pDst, Int32 numIters, FIRState_64fc state);

        /// <summary>
        /// In-place form: the same buffer is read and overwritten.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIR_64f_I")]
        public extern static unsafe Status ippsFIR_64f_I(Double* pSrcDst, Int32 numIters, FIRState_64f state);

        /// <summary>
        /// Direct forms take no state object. Taps, the delay line and the running index
        /// pDlyLineIndex are supplied on every call, and the index is read and updated, so the next
        /// call needs the same index value.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIROne_Direct_64f")]
        public extern static unsafe Status ippsFIROne_Direct_64f(Double src, Double* pDstVal, Double* pTaps, Int32 tapsLen, Double* pDlyLine, Int32* pDlyLineIndex);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIROne_Direct_64fc")]
        public extern static unsafe Status ippsFIROne_Direct_64fc(Ipp64fc src, Ipp64fc* pDstVal, Ipp64fc* pTaps, Int32 tapsLen, Ipp64fc* pDlyLine, Int32* pDlyLineIndex);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIROne_Direct_64f_I")]
        public extern static unsafe Status ippsFIROne_Direct_64f_I(Double* pSrcDstVal, Double* pTaps, Int32 tapsLen, Double* pDlyLine, Int32* pDlyLineIndex);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIROne_Direct_64fc_I")]
        public extern static unsafe Status ippsFIROne_Direct_64fc_I(Ipp64fc* pSrcDstVal, Ipp64fc* pTaps, Int32 tapsLen, Ipp64fc* pDlyLine, Int32* pDlyLineIndex);

        /// <summary>
        /// Block direct filtering: numIters samples go through the caller-held taps, delay line and
        /// index.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIR_Direct_64f")]
        public extern static unsafe Status ippsFIR_Direct_64f(Double* pSrc, Double* pDst, Int32 numIters, Double* pTaps, Int32 tapsLen, Double* pDlyLine, Int32* pDlyLineIndex);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIR_Direct_64fc")]
        public extern static unsafe Status ippsFIR_Direct_64fc(Ipp64fc* pSrc, Ipp64fc* pDst, Int32 numIters, Ipp64fc* pTaps, Int32 tapsLen, Ipp64fc* pDlyLine, Int32* pDlyLineIndex);

        /// <summary>
        /// In-place block direct filtering with a caller-held delay line and index.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIR_Direct_64f_I")]
        public extern static unsafe Status ippsFIR_Direct_64f_I(Double* pSrcDst, Int32 numIters, Double* pTaps, Int32 tapsLen, Double* pDlyLine, Int32* pDlyLineIndex);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIR_Direct_64fc_I")]
        public extern static unsafe Status ippsFIR_Direct_64fc_I(Ipp64fc* pSrcDst, Int32 numIters, Ipp64fc* pTaps, Int32 tapsLen, Ipp64fc* pDlyLine, Int32* pDlyLineIndex);

        /// <summary>
        /// The direct multirate calls take no delay-line index, unlike the single-rate direct
        /// forms.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRMR_Direct_64f")]
        public extern static unsafe Status ippsFIRMR_Direct_64f(Double* pSrc, Double* pDst, Int32 numIters, Double* pTaps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, Double* pDlyLine);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRMR_Direct_64fc")]
        public extern static unsafe Status ippsFIRMR_Direct_64fc(Ipp64fc* pSrc, Ipp64fc* pDst, Int32 numIters, Ipp64fc* pTaps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, Ipp64fc* pDlyLine);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRMR_Direct_64f_I")]
        public extern static unsafe Status ippsFIRMR_Direct_64f_I(Double* pSrcDst, Int32 numIters, Double* pTaps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, Double* pDlyLine);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRMR_Direct_64fc_I")]
        public extern static unsafe Status ippsFIRMR_Direct_64fc_I(Ipp64fc* pSrcDst, Int32 numIters, Ipp64fc* pTaps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, Ipp64fc* pDlyLine);

        /// <summary>
        /// Generates tapsLen lowpass taps into taps for cutoff rfreq. winType selects the window
        /// and doNormal controls normalization.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRGenLowpass_64f")]
        public extern static unsafe Status ippsFIRGenLowpass_64f(Double rfreq, Double* taps, Int32 tapsLen, WinType winType, Bool doNormal);

        /// <summary>
        /// Highpass design with the same window and normalization arguments.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRGenHighpass_64f")]
        public extern static unsafe Status ippsFIRGenHighpass_64f(Double rfreq, Double* taps, Int32 tapsLen, WinType winType, Bool doNormal);

        /// <summary>
        /// Bandpass design between rLowFreq and rHighFreq.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRGenBandpass_64f")]
        public extern static unsafe Status ippsFIRGenBandpass_64f(Double rLowFreq, Double rHighFreq, Double* taps, Int32 tapsLen, WinType winType, Bool doNormal);

        /// <summary>
        /// Bandstop design rejecting the band between rLowFreq and rHighFreq.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsFIRGenBandstop_64f")]
        public extern static unsafe Status ippsFIRGenBandstop_64f(Double rLowFreq, Double rHighFreq, Double* taps, Int32 tapsLen, WinType winType, Bool doNormal);

        #endregion

        #region IIR

        /// <summary>
        /// Allocating IIR setup: order sets the filter order and pTaps supplies its coefficients.
        /// The new state is written through the ref and released with ippsIIRFree_64f.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRInitAlloc_64f")]
        public extern static unsafe Status ippsIIRInitAlloc_64f(ref IIRState_64f ppState, Double* pTaps, Int32 order, Double* pDlyLine);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRInitAlloc_64fc")]
        public extern static unsafe Status ippsIIRInitAlloc_64fc(ref IIRState_64fc ppState, Ipp64fc* pTaps, Int32 order, Ipp64fc* pDlyLine);

        /// <summary>
        /// BiQuad form: numBq counts second-order sections, and pTaps holds the coefficients of all
        /// the sections in one contiguous block.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRInitAlloc_BiQuad_64f")]
        public extern static unsafe Status ippsIIRInitAlloc_BiQuad_64f(ref IIRState_64f ppState, Double* pTaps, Int32 numBq, Double* pDlyLine);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRInitAlloc_BiQuad_64fc")]
        public extern static unsafe Status ippsIIRInitAlloc_BiQuad_64fc(ref IIRState_64fc ppState, Ipp64fc* pTaps, Int32 numBq, Ipp64fc* pDlyLine);

        /// <summary>
        /// Releases a state allocated by either ippsIIRInitAlloc_64f or
        /// ippsIIRInitAlloc_BiQuad_64f.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRFree_64f")]
        public extern static Status ippsIIRFree_64f(IIRState_64f state);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRFree_64fc")]
        public extern static Status ippsIIRFree_64fc(IIRState_64fc state);

        /// <summary>
        /// Non-allocating IIR setup inside pBuf, which is sized by ippsIIRGetStateSize_64f for the
        /// same order.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRInit_64f")]
        public extern static unsafe Status ippsIIRInit_64f(ref IIRState_64f ppState, Double* pTaps, Int32 order, Double* pDlyLine, Byte* pBuf);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRInit_64fc")]
        public extern static unsafe Status ippsIIRInit_64fc(ref IIRState_64fc ppState, Ipp64fc* pTaps, Int32 order, Ipp64fc* pDlyLine, Byte* pBuf);

        /// <summary>
        /// Non-allocating BiQuad setup, with pBuf sized by ippsIIRGetStateSize_BiQuad_64f.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRInit_BiQuad_64f")]
        public extern static unsafe Status ippsIIRInit_BiQuad_64f(ref IIRState_64f ppState, Double* pTaps, Int32 numBq, Double* pDlyLine, Byte* pBuf);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRInit_BiQuad_64fc")]
        public extern static unsafe Status ippsIIRInit_BiQuad_64fc(ref IIRState_64fc ppState, Ipp64fc* pTaps, Int32 numBq, Ipp64fc* pDlyLine, Byte* pBuf);

        /// <summary>
        /// Byte size that ippsIIRInit_64f needs for a filter of this order.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRGetStateSize_64f")]
        public extern static unsafe Status ippsIIRGetStateSize_64f(Int32 order, Int32* pBufferSize);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRGetStateSize_64fc")]
        public extern static unsafe Status ippsIIRGetStateSize_64fc(Int32 order, Int32* pBufferSize);

        /// <summary>
        /// Byte size that ippsIIRInit_BiQuad_64f needs for numBq sections.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRGetStateSize_BiQuad_64f")]
        public extern static unsafe Status ippsIIRGetStateSize_BiQuad_64f(Int32 numBq, Int32* pBufferSize);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRGetStateSize_BiQuad_64fc")]
        public extern static unsafe Status ippsIIRGetStateSize_BiQuad_64fc(Int32 numBq, Int32* pBufferSize);

        /// <summary>
        /// Replaces IIR coefficients in an existing state; as with FIR, the pointer comes first and
        /// the state second.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRSetTaps_64f")]
        public extern static unsafe Status ippsIIRSetTaps_64f(Double* pTaps, IIRState_64f state);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRSetTaps_64fc")]
        public extern static unsafe Status ippsIIRSetTaps_64fc(Ipp64fc* pTaps, IIRState_64fc state);

        /// <summary>
        /// Reads the IIR delay line out of the state.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRGetDlyLine_64f")]
        public extern static unsafe Status ippsIIRGetDlyLine_64f(IIRState_64f state, Double* pDlyLine);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRGetDlyLine_64fc")]
        public extern static unsafe Status ippsIIRGetDlyLine_64fc(IIRState_64fc state, Ipp64fc* pDlyLine);

        /// <summary>
        /// Writes a saved delay line back into the state.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRSetDlyLine_64f")]
        public extern static unsafe Status ippsIIRSetDlyLine_64f(IIRState_64f state, Double* pDlyLine);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRSetDlyLine_64fc")]
        public extern static unsafe Status ippsIIRSetDlyLine_64fc(IIRState_64fc state, Ipp64fc* pDlyLine);

        /// <summary>
        /// Filters one sample through the IIR state.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIROne_64f")]
        public extern static unsafe Status ippsIIROne_64f(Double src, Double* pDstVal, IIRState_64f state);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIROne_64fc")]
        public extern static unsafe Status ippsIIROne_64fc(Ipp64fc src, Ipp64fc* pDstVal, IIRState_64fc state);

        /// <summary>
        /// Filters len samples from pSrc to pDst. The count parameter is called len here, not
        /// numIters as in the FIR calls.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIR_64f")]
        public extern static unsafe Status ippsIIR_64f(Double* pSrc, Double* pDst, Int32 len, IIRState_64f state);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIR_64fc")]
        public extern static unsafe Status ippsIIR_64fc(Ipp64fc* pSrc, Ipp64fc* pDst, Int32 len, IIRState_64fc state);

        /// <summary>
        /// In-place IIR over len samples.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIR_64f_I")]
        public extern static unsafe Status ippsIIR_64f_I(Double* pSrcDst, Int32 len, IIRState_64f state);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIR_64fc_I")]
        public extern static unsafe Status ippsIIR_64fc_I(Ipp64fc* pSrcDst, Int32 len, IIRState_64fc state);

        /// <summary>
        /// Designs lowpass coefficients of the given order at cutoff rFreq into pTaps; ripple and
        /// filterType pass through to choose the design.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRGenLowpass_64f")]
        public extern static unsafe Status ippsIIRGenLowpass_64f(Double rFreq, Double ripple, Int32 order, Double* pTaps, IIRFilterType filterType);

        /// <summary>
        /// Highpass counterpart with the same arguments.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsIIRGenHighpass_64f")]
        public extern static unsafe Status ippsIIRGenHighpass_64f(Double rFreq, Double ripple, Int32 order, Double* pTaps, IIRFilterType filterType);

        #endregion

        #region Resampling Polyphase

        /// <summary>
        /// Reports in pSize the byte size of a general polyphase resampler spec for the given
        /// window and nStep.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsResamplePolyphaseGetSize_32f")]
        public extern static unsafe Status ippsResamplePolyphaseGetSize_32f(Single window, Int32 nStep, Int32* pSize, HintAlgorithm hint);

        /// <summary>
        /// Fixed-ratio sizing. From inRate, outRate and the requested filter len, it writes the
        /// spec size to pSize and the filter dimensions to pLen and pHeight.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsResamplePolyphaseFixedGetSize_32f")]
        public extern static unsafe Status ippsResamplePolyphaseFixedGetSize_32f(Int32 inRate, Int32 outRate, Int32 len, Int32* pSize, Int32* pLen, Int32* pHeight, HintAlgorithm hint);

        /// <summary>
        /// Initializes a general resampler spec in place. spec is passed by value, so it must
        /// already refer to memory of the size from ippsResamplePolyphaseGetSize_32f.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsResamplePolyphaseInit_32f")]
        public extern static Status ippsResamplePolyphaseInit_32f(Single window, Int32 nStep, Single rollf, Single alpha, ResamplingPolyphase_32f spec, HintAlgorithm hint);

        /// <summary>
        /// Initializes a fixed-ratio spec in place, in memory sized by
        /// ippsResamplePolyphaseFixedGetSize_32f.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsResamplePolyphaseFixedInit_32f")]
        public extern static Status ippsResamplePolyphaseFixedInit_32f(Int32 inRate, Int32 outRate, Int32 len, Single rollf, Single alpha, ResamplingPolyphaseFixed_32f spec, HintAlgorithm hint);

        /// <summary>
        /// Loads a filter table of height rows, step values apart, into a fixed resampler spec.
        /// ippsResamplePolyphaseGetFixedFilter_32f reads one back in the same shape.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsResamplePolyphaseSetFixedFilter_32f")]
        public extern static unsafe Status ippsResamplePolyphaseSetFixedFilter_32f(Single* pSrc, Int32 step, Int32 height, ResamplingPolyphaseFixed_32f spec);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsResamplePolyphaseGetFixedFilter_32f")]
        public extern static unsafe Status ippsResamplePolyphaseGetFixedFilter_32f(Single* pDst, Int32 step, Int32 height, ResamplingPolyphaseFixed_32f spec);

        /// <summary>
        /// Resamples len input values by factor into pDst, scaled by norm. pTime is an in/out
        /// position in the input, and pOutlen receives the number of outputs written.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsResamplePolyphase_32f")]
        public extern static unsafe Status ippsResamplePolyphase_32f(Single* pSrc, Int32 len, Single* pDst, Double factor, Single norm, Double* pTime, Int32* pOutlen, ResamplingPolyphase_32f state);

        /// <summary>
        /// Fixed-ratio resampling: the ratio lives in the spec, so there is no factor argument.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsResamplePolyphaseFixed_32f")]
        public extern static unsafe Status ippsResamplePolyphaseFixed_32f(Single* pSrc, Int32 len, Single* pDst, Single norm, Double* pTime, Int32* pOutlen, ResamplingPolyphaseFixed_32f state);

        #endregion

        #endregion

        #region Signal Generation Functions

        /// <summary>
        /// Fills len values with a tone of amplitude magn and frequency rFreq. pPhase supplies the
        /// starting phase and receives the phase for the next block, so successive calls join
        /// without a jump.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsTone_Direct_64f")]
        public extern static unsafe Status ippsTone_Direct_64f(Double* pDst, Int32 len, Double magn, Double rFreq, Double* pPhase, HintAlgorithm hint);

        /// <summary>
        /// Fills len values uniformly between low and high. pSeed is read and updated, so passing
        /// the same seed variable again continues the sequence.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsRandUniform_Direct_64f")]
        public extern static unsafe Status ippsRandUniform_Direct_64f(Double* pDst, Int32 len, Double low, Double high, Int32* pSeed);

        /// <summary>
        /// Gaussian counterpart with the given mean and stdev, and the same in/out seed.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsRandGauss_Direct_64f")]
        public extern static unsafe Status ippsRandGauss_Direct_64f(Double* pDst, Int32 len, Double mean, Double stdev, Int32* pSeed);

        /// <summary>
        /// Fills pDst with a line: element i gets offset plus slope times i, so offset 1, slope 0.5
        /// and len 3 yield 1, 1.5, 2.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsVectorSlope_64f")]
        public extern static unsafe Status ippsVectorSlope_64f(Double* pDst, Int32 len, Double offset, Double slope);

        #endregion

        #region Vector Arithmetic Operations

        /// <summary>
        /// Multiplies each of len values by val, writing to pDst.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMulC_64f")]
        public extern static unsafe Status ippsMulC_64f(Double* pSrc, Double val, Double* pDst, Int32 len);

        /// <summary>
        /// The in-place forms take the constant first and the buffer second, the reverse of MulC.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMulC_32f_I")]
        public extern static unsafe Status ippsMulC_32f_I(Single val, Single* pSrcDst, Int32 len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMulC_64f_I")]
        public extern static unsafe Status ippsMulC_64f_I(Double val, Double* pSrcDst, Int32 len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMulC_64fc_I")]
        public extern static unsafe Status ippsMulC_64fc_I(Ipp64fc val, Ipp64fc* pSrcDst, Int32 len);

        /// <summary>
        /// Multiplies pSrcDst element by element by pSrc and keeps the product in pSrcDst.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMul_64f_I")]
        public extern static unsafe Status ippsMul_64f_I(Double* pSrc, Double* pSrcDst, Int32 len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMul_64fc_I")]
        public extern static unsafe Status ippsMul_64fc_I(Ipp64fc* pSrc, Ipp64fc* pSrcDst, Int32 len);
        
        /// <summary>
        /// Constant multiply over buffers declared as System.Numerics.Complex rather than Ipp64fc.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMulC_64fc")]
        public extern static unsafe Status ippsMulC_64fc(Complex* pSrc, Complex val, Complex* pDst, Int32 len);

        /// <summary>
        /// Divides each source value by val, writing to pDst.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDivC_64f")]
        public extern static unsafe Status ippsDivC_64f(Double* pSrc, Double val, Double* pDst, Int32 len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDivC_64f_I")]
        public extern static unsafe Status ippsDivC_64f_I(Double val, Double* pSrcDst, Int32 len);

        #endregion

        #region Vector Mathematical Functions

        /// <summary>
        /// Replaces each of len values with its natural logarithm.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsLn_64f_I")]
        public extern static unsafe Status ippsLn_64f_I(Double* pSrcDst, Int32 len);

        /// <summary>
        /// Replaces each value with its absolute value.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsAbs_64f_I")]
        public extern static unsafe Status ippsAbs_64f_I(Double* pSrcDst, Int32 len);

        #endregion

        #region Vector Dot Product Functions

        /// <summary>
        /// Writes the sum of the len products pSrc1[i]*pSrc2[i] to pDp.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDotProd_64f")]
        public extern static unsafe Status ippsDotProd_64f(Double* pSrc1, Double* pSrc2, Int32 len, Double* pDp);

        /// <summary>
        /// Real-by-complex dot product: each double in pSrc1 scales the matching complex value, and
        /// the complex sum goes to pDp.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsDotProd_64f64fc")]
        public extern static unsafe Status ippsDotProd_64f64fc(Double* pSrc1, Complex* pSrc2, Int32 len, Complex* pDp);

        #endregion

        #region Vector Conversion Functions

        /// <summary>
        /// Widens len floats to doubles.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsConvert_32f64f")]
        public extern static unsafe Status ippsConvert_32f64f(Single* pSrc, Double* pDst, Int32 len);

        /// <summary>
        /// Narrows len doubles to floats, dropping precision beyond single.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsConvert_64f32f")]
        public extern static unsafe Status ippsConvert_64f32f(Double* pSrc, Single* pDst, Int32 len);

        /// <summary>
        /// Splits complex values into separate magnitude and phase arrays of length len.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsCartToPolar_64fc")]
        public extern static unsafe Status ippsCartToPolar_64fc(Complex* pSrc, Double* pDstMagn, Double* pDstPhase, Int32 len);

        /// <summary>
        /// Rebuilds complex values from magnitude and phase arrays.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsPolarToCart_64fc")]
        public extern static unsafe Status ippsPolarToCart_64fc(Double* pSrcMagn, Double* pSrcPhase, Complex* pDst, Int32 len);

        /// <summary>
        /// Builds complex values from separate real and imaginary arrays.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsRealToCplx_64f")]
        public extern static unsafe Status ippsRealToCplx_64f(Double* pSrcRe, Double* pSrcIm, Complex* pDst, Int32 len);

        /// <summary>
        /// Writes the conjugate of the source in reverse order.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsConjFlip_64fc")]
        public extern static unsafe Status ippsConjFlip_64fc(Complex* pSrc, Complex* pDst, Int32 len);

        #endregion

        #region Vector Initialization Functions

        /// <summary>
        /// Fills len elements with val.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsSet_64f")]
        public extern static unsafe Status ippsSet_64f(Double val, Double* pDst, Int32 len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsSet_64fc")]
        public extern static unsafe Status ippsSet_64fc(Complex val, Complex* pDst, Int32 len);

        #endregion

        #region Porting Functions

        /// <summary>
        /// Copies len floats from pSrc to pDst.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMove_32f")]
        public extern static unsafe Status ippsMove_32f(Single* pSrc, Single* pDst, Int32 len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsMove_64f")]
        public extern static unsafe Status ippsMove_64f(Double* pSrc, Double* pDst, Int32 len);

        #endregion
        #endregion
        #region  vm addition 22.01.15
        /// <summary>
        /// Bound to ippvm-8.0.dll, not ipps-8.0.dll, so this import throws at its first call if
        /// that second library cannot be loaded. It reads n doubles from pSrc1 and writes n values
        /// to each of the two outputs.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ippvm-8.0.dll", EntryPoint = "ippsSinCos_64f_A26")]
        public extern static unsafe Status ippsSinCos_64f_A26(double* pSrc1, double* pDst1, double* pDst2, int n);

        /// <summary>
        /// Same shape as the A26 entry point; only the native symbol differs.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ippvm-8.0.dll", EntryPoint = "ippsSinCos_64f_A50")]
        public extern static unsafe Status ippsSinCos_64f_A50(double* pSrc1, double* pDst1, double* pDst2, int n);
        #endregion

        #region Vector Windowing Functions

        /// <summary>
        /// Multiplies the first len values in place by a Bartlett window.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsWinBartlett_32f_I")]
        public extern static unsafe Status ippsWinBartlett_32f_I(Single* pSrcDst, Int32 len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsWinBartlett_64f_I")]
        public extern static unsafe Status ippsWinBartlett_64f_I(Double* pSrcDst, Int32 len);

        /// <summary>
        /// Blackman window whose shape is set by alpha.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsWinBlackman_32f_I")]
        public extern static unsafe Status ippsWinBlackman_32f_I(Single* pSrcDst, Int32 len, Single alpha);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsWinBlackman_64f_I")]
        public extern static unsafe Status ippsWinBlackman_64f_I(Double* pSrcDst, Int32 len, Double alpha);

        /// <summary>
        /// Hamming window applied in place.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsWinHamming_32f_I")]
        public extern static unsafe Status ippsWinHamming_32f_I(Single* pSrcDst, Int32 len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsWinHamming_64f_I")]
        public extern static unsafe Status ippsWinHamming_64f_I(Double* pSrcDst, Int32 len);

        /// <summary>
        /// Hann window applied in place.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsWinHann_32f_I")]
        public extern static unsafe Status ippsWinHann_32f_I(Single* pSrcDst, Int32 len);

        [SuppressUnmanagedCodeSecurity]
        [DllImport("ipps-8.0.dll", EntryPoint = "ippsWinHann_64f_I")]
        public extern static unsafe Status ippsWinHann_64f_I(Double* pSrcDst, Int32 len);

        #endregion

        #region 'Managed' interface functions


        #region Fast Fourier Transform Functions
        /// <summary>
        /// Pins the caller's bufferSize so the native call writes the scratch byte count straight
        /// into it. The caller then allocates a Byte array of that length for the transform
        /// overloads.
        /// </summary>
        public static unsafe void FFTGetBufSize_R(FFTSpec_R_32f fFTSpec, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* bufferSize_ = &bufferSize)
            {
                result = ippsFFTGetBufSize_R_32f(fFTSpec, bufferSize_);
            }
        }

        /// <summary>
        /// Version for the double-precision real spec; the size it reports serves FFTFwd_RToCCS and
        /// FFTInv_CCSToR.
        /// </summary>
        public static unsafe void FFTGetBufSize_R(FFTSpec_R_64f fFTSpec, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* bufferSize_ = &bufferSize)
            {
                result = ippsFFTGetBufSize_R_64f(fFTSpec, bufferSize_);
            }
        }

        /// <summary>
        /// Version for the complex spec, serving FFTFwd_CToC and FFTInv_CToC.
        /// </summary>
        public static unsafe void FFTGetBufSize_C(FFTSpec_C_64fc pFFTSpec, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* pBufferSize_ = &bufferSize)
            {
                result = ippsFFTGetBufSize_C_64fc(pFFTSpec, pBufferSize_);
            }
        }

        /// <summary>
        /// buffer is a ref to the first byte of the caller's scratch array, and pinning that
        /// address hands the native code the whole array. A ref to a lone Byte variable would give
        /// it one byte instead of the byte count that GetBufSize reported.
        /// </summary>
        public static unsafe void FFTFwd_RToCCS(Double* pSrc, Double* pDst, FFTSpec_R_64f fFTSpec, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Byte* buffer_ = &buffer) result = ippsFFTFwd_RToCCS_64f(pSrc, pDst, fFTSpec, buffer_);
        }

        /// <summary>
        /// Pins both arrays and forwards them, with no length checks. Because fixed yields a null
        /// pointer for a null or empty array, such arrays reach the native call as null.
        /// </summary>
        public static unsafe void FFTFwd_RToCCS(Double[] src, Double[] dst, FFTSpec_R_64f fFTSpec, ref Byte buffer)
        {
            fixed (Double* src_ = src, dst_ = dst)
            {
                FFTFwd_RToCCS(src_, dst_, fFTSpec, ref buffer);
            }
        }

        /// <summary>
        /// Same pattern as FFTFwd_RToCCS: the scratch buffer arrives as a ref to its first byte and
        /// is pinned for the call.
        /// </summary>
        public static unsafe void FFTFwd_CToC(Ipp64fc* pSrc, Ipp64fc* pDst, FFTSpec_C_64fc pFFTSpec, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Byte* buffer_ = &buffer) result = ippsFFTFwd_CToC_64fc(pSrc, pDst, pFFTSpec, buffer_);
        }

        /// <summary>
        /// Pins both complex arrays in one fixed statement, which is possible because they share a
        /// type.
        /// </summary>
        public static unsafe void FFTFwd_CToC(Ipp64fc[] src, Ipp64fc[] dst, FFTSpec_C_64fc pFFTSpec, ref Byte buffer)
        {
            fixed (Ipp64fc* src_ = src, dst_ = dst)
            {
                FFTFwd_CToC(src_, dst_, pFFTSpec, ref buffer);
            }
        }

        /// <summary>
        /// Inverse complex transform with the scratch buffer pinned from its first byte.
        /// </summary>
        public static unsafe void FFTInv_CToC(Ipp64fc* pSrc, Ipp64fc* pDst, FFTSpec_C_64fc pFFTSpec, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Byte* buffer_ = &buffer) result = ippsFFTInv_CToC_64fc(pSrc, pDst, pFFTSpec, buffer_);
        }

        /// <summary>
        /// Array front end for the inverse complex transform; lengths are not checked.
        /// </summary>
        public static unsafe void FFTInv_CToC(Ipp64fc[] src, Ipp64fc[] dst, FFTSpec_C_64fc pFFTSpec, ref Byte buffer)
        {
            fixed (Ipp64fc* src_ = src, dst_ = dst)
            {
                FFTInv_CToC(src_, dst_, pFFTSpec, ref buffer);
            }
        }

        /// <summary>
        /// Inverse real transform on raw pointers, with only the scratch byte pinned here.
        /// </summary>
        public static unsafe void FFTInv_CCSToR(Double* pSrc, Double* pDst, FFTSpec_R_64f fFTSpec, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Byte* buffer_ = &buffer) result = ippsFFTInv_CCSToR_64f(pSrc, pDst, fFTSpec, buffer_);
        }

        /// <summary>
        /// Pins each segment's backing array and adds Offset, so the native call starts at the
        /// segment's first element: for an array of 20 with Offset 4, the pointer is to element 4.
        /// Count is not checked. A default segment has a null Array, which pins to a null pointer.
        /// </summary>
        public static unsafe void FFTInv_CCSToR(ArraySegment<Double> src, ArraySegment<Double> dst, FFTSpec_R_64f fFTSpec, ref Byte buffer)
        {
            fixed (Double* src_ = src.Array, dst_ = dst.Array)
            {
                FFTInv_CCSToR(src_ + src.Offset, dst_ + dst.Offset, fFTSpec, ref buffer);
            }
        }
        #endregion

        #region Discreet Fourier Transform Functions

        /// <summary>
        /// Writes the DFT scratch size in bytes into size; the spec must come from
        /// ippsDFTInitAlloc_R_32f.
        /// </summary>
        public static unsafe void DFTGetBufSize_R(DFTSpec_R_32f dFTSpec, ref Int32 size)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* size_ = &size)
            {
                result = ippsDFTGetBufSize_R_32f(dFTSpec, size_);
            }
        }

        /// <summary>
        /// Scratch size for the double real DFT spec, used by DFTFwd_RToCCS and DFTInv_CCSToR.
        /// </summary>
        public static unsafe void DFTGetBufSize_R(DFTSpec_R_64f dFTSpec, ref Int32 size)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* size_ = &size)
            {
                result = ippsDFTGetBufSize_R_64f(dFTSpec, size_);
            }
        }

        /// <summary>
        /// Scratch size for the complex DFT spec.
        /// </summary>
        public static unsafe void DFTGetBufSize_C(DFTSpec_C_64fc pDFTSpec, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* pBufferSize_ = &bufferSize)
            {
                result = ippsDFTGetBufSize_C_64fc(pDFTSpec, pBufferSize_);
            }
        }

        /// <summary>
        /// The scratch buffer is passed as a ref to its first byte; it should be an array of the
        /// size DFTGetBufSize_R reported for this spec.
        /// </summary>
        public static unsafe void DFTFwd_RToCCS(Double* pSrc, Double* pDst, DFTSpec_R_64f dFTSpec, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Byte* pBuffer_ = &buffer) result = ippsDFTFwd_RToCCS_64f(pSrc, pDst, dFTSpec, pBuffer_);
        }

        /// <summary>
        /// Array form with no length checks; the spec's length decides how many values are read and
        /// written.
        /// </summary>
        public static unsafe void DFTFwd_RToCCS(Double[] src, Double[] dst, DFTSpec_R_64f dFTSpec, ref Byte buffer)
        {
            fixed (Double* src_ = src, dst_ = dst)
            {
                DFTFwd_RToCCS(src_, dst_, dFTSpec, ref buffer);
            }
        }

        /// <summary>
        /// Complex forward DFT with the scratch buffer pinned from its first byte.
        /// </summary>
        public static unsafe void DFTFwd_CToC(Ipp64fc* pSrc, Ipp64fc* pDst, DFTSpec_C_64fc pDFTSpec, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Byte* pBuffer_ = &buffer) result = ippsDFTFwd_CToC_64fc(pSrc, pDst, pDFTSpec, pBuffer_);
        }

        /// <summary>
        /// Pins source and destination together and forwards them.
        /// </summary>
        public static unsafe void DFTFwd_CToC(Ipp64fc[] src, Ipp64fc[] dst, DFTSpec_C_64fc pDFTSpec, ref Byte buffer)
        {
            fixed (Ipp64fc* src_ = src, dst_ = dst)
            {
                DFTFwd_CToC(src_, dst_, pDFTSpec, ref buffer);
            }
        }

        /// <summary>
        /// Complex inverse DFT using the same spec and scratch buffer as the forward call.
        /// </summary>
        public static unsafe void DFTInv_CToC(Ipp64fc* pSrc, Ipp64fc* pDst, DFTSpec_C_64fc pDFTSpec, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Byte* pBuffer_ = &buffer) result = ippsDFTInv_CToC_64fc(pSrc, pDst, pDFTSpec, pBuffer_);
        }

        public static unsafe void DFTInv_CToC(Ipp64fc[] src, Ipp64fc[] dst, DFTSpec_C_64fc pDFTSpec, ref Byte buffer)
        {
            fixed (Ipp64fc* src_ = src, dst_ = dst)
            {
                DFTInv_CToC(src_, dst_, pDFTSpec, ref buffer);
            }
        }

        /// <summary>
        /// Inverse real DFT from the packed layout to real samples.
        /// </summary>
        public static unsafe void DFTInv_CCSToR(Double* pSrc, Double* pDst, DFTSpec_R_64f dFTSpec, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Byte* pBuffer_ = &buffer) result = ippsDFTInv_CCSToR_64f(pSrc, pDst, dFTSpec, pBuffer_);
        }

        /// <summary>
        /// Array front end for the inverse real DFT, with no length checks.
        /// </summary>
        public static unsafe void DFTInv_CCSToR(Double[] src, Double[] dst, DFTSpec_R_64f dFTSpec, ref Byte buffer)
        {
            fixed (Double* src_ = src, dst_ = dst)
            {
                DFTInv_CCSToR(src_, dst_, dFTSpec, ref buffer);
            }
        }

        #endregion

        #region Hilbert Transform

        /// <summary>
        /// Takes raw pointers, so nothing needs pinning; the caller keeps them valid for the call.
        /// </summary>
        public static unsafe void Hilbert(Ipp32f* pSrc, Ipp32fc* pDst, HilbertSpec_32f32fc pSpec)
        {
            Status result = Status.StsNoErr;
            result = ippsHilbert_32f32fc(pSrc, pDst, pSpec);
        }

        /// <summary>
        /// Uses two stacked fixed statements because one fixed statement can declare pointers of
        /// only one type, and the input and output types differ.
        /// </summary>
        public static unsafe void Hilbert(Ipp32f[] src, Ipp32fc[] dst, HilbertSpec_32f32fc pSpec)
        {
            fixed (Ipp32f* src_ = src)
            fixed (Ipp32fc* dst_ = dst)
            {
                Hilbert(src_, dst_, pSpec);
            }
        }
        #endregion

        #region Resampling

        #region UpSampler and DownSampler

        /// <summary>
        /// Pins dstLen and phase so the native call can write the output count and the updated
        /// phase back into the caller's variables. With srcLen 4 and factor 3, pDst needs room for
        /// 12 values.
        /// </summary>
        public static unsafe void SampleUp(Double* pSrc, Int32 srcLen, Double* pDst, ref Int32 dstLen, Int32 factor, ref Int32 phase)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* dstLen_ = &dstLen)
            fixed (Int32* phase_ = &phase)
            {
                result = ippsSampleUp_64f(pSrc, srcLen, pDst, dstLen_, factor, phase_);
            }
        }

        /// <summary>
        /// Neither srcLen nor the destination size is checked against the arrays here.
        /// </summary>
        public static unsafe void SampleUp(Double[] src, Int32 srcLen, Double[] dst, ref Int32 dstLen, Int32 factor, ref Int32 phase)
        {
            fixed (Double* src_ = src, dst_ = dst)
            {
                SampleUp(src_, srcLen, dst_, ref dstLen, factor, ref phase);
            }
        }

        /// <summary>
        /// Complex upsampling with the same pinned count and phase.
        /// </summary>
        public static unsafe void SampleUp(Ipp64fc* pSrc, Int32 srcLen, Ipp64fc* pDst, ref Int32 dstLen, Int32 factor, ref Int32 phase)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* dstLen_ = &dstLen)
            fixed (Int32* phase_ = &phase)
            {
                result = ippsSampleUp_64fc(pSrc, srcLen, pDst, dstLen_, factor, phase_);
            }
        }

        public static unsafe void SampleUp(Ipp64fc[] src, Int32 srcLen, Ipp64fc[] dst, ref Int32 dstLen, Int32 factor, ref Int32 phase)
        {
            fixed (Ipp64fc* src_ = src, dst_ = dst)
            {
                SampleUp(src_, srcLen, dst_, ref dstLen, factor, ref phase);
            }
        }

        /// <summary>
        /// As with SampleUp, the output count and phase come back through the pinned refs. Reusing
        /// the same phase variable keeps decimation aligned across blocks.
        /// </summary>
        public static unsafe void SampleDown(Double* pSrc, Int32 srcLen, Double* pDst, ref Int32 dstLen, Int32 factor, ref Int32 phase)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* dstLen_ = &dstLen)
            fixed (Int32* phase_ = &phase)
            {
                result = ippsSampleDown_64f(pSrc, srcLen, pDst, dstLen_, factor, phase_);
            }
        }

        /// <summary>
        /// Array front end; srcLen, not src.Length, sets how much input is read.
        /// </summary>
        public static unsafe void SampleDown(Double[] src, Int32 srcLen, Double[] dst, ref Int32 dstLen, Int32 factor, ref Int32 phase)
        {
            fixed (Double* src_ = src, dst_ = dst)
            {
                SampleDown(src_, srcLen, dst_, ref dstLen, factor, ref phase);
            }
        }

        /// <summary>
        /// Segment form: both pointers are shifted by their Offset, and srcLen rather than Count
        /// controls how much input is read.
        /// </summary>
        public static unsafe void SampleDown(ArraySegment<Double> src, Int32 srcLen, ArraySegment<Double> dst, ref Int32 dstLen, Int32 factor, ref Int32 phase)
        {
            fixed (Double* src_ = src.Array, dst_ = dst.Array)
            {
                SampleDown(src_ + src.Offset, srcLen, dst_ + dst.Offset, ref dstLen, factor, ref phase);
            }
        }

        /// <summary>
        /// Complex decimation with the count and phase pinned in place.
        /// </summary>
        public static unsafe void SampleDown(Ipp64fc* pSrc, Int32 srcLen, Ipp64fc* pDst, ref Int32 dstLen, Int32 factor, ref Int32 phase)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* dstLen_ = &dstLen)
            fixed (Int32* phase_ = &phase)
            {
                result = ippsSampleDown_64fc(pSrc, srcLen, pDst, dstLen_, factor, phase_);
            }
        }

        public static unsafe void SampleDown(Ipp64fc[] src, Int32 srcLen, Ipp64fc[] dst, ref Int32 dstLen, Int32 factor, ref Int32 phase)
        {
            fixed (Ipp64fc* src_ = src, dst_ = dst)
            {
                SampleDown(src_, srcLen, dst_, ref dstLen, factor, ref phase);
            }
        }
        #endregion

        #region FIR

        /// <summary>
        /// Pins both outputs with stacked fixed statements. After the call, specSize and bufSize
        /// hold the byte counts for the spec and scratch memory that FIRSRInit and FIRSR need.
        /// </summary>
        public static unsafe void FIRSRGetSize(Int32 tapsLen, DataType tapsType, ref Int32 specSize, ref Int32 bufSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* specSize_ = &specSize)
            fixed (Int32* bufSize_ = &bufSize)
            {
                result = ippsFIRSRGetSize(tapsLen, tapsType, specSize_, bufSize_);
            }
        }

        /// <summary>
        /// taps must be a ref to element 0 of an array holding tapsLen taps. Pinning that element
        /// exposes the following ones to the native side, because array elements are contiguous.
        /// </summary>
        public static unsafe void FIRSRInit(ref Double taps, Int32 tapsLen, AlgType aType, FIRSpec_64f spec)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            {
                result = ippsFIRSRInit_64f(taps_, tapsLen, aType, spec);
            }
        }

        /// <summary>
        /// Pins the two delay lines and the scratch buffer as refs to their first elements. Passing
        /// the array behind dlyDst as dlySrc on the next call carries the filter history forward.
        /// </summary>
        public static unsafe void FIRSR(Double* pSrc, Double* pDst, Int32 numIters, FIRSpec_64f spec, ref Double dlySrc, ref Double dlyDst, ref Byte buf)
        {
            Status result = Status.StsNoErr;
            fixed (Double* dlySrc_ = &dlySrc)
            fixed (Double* dlyDst_ = &dlyDst)
            fixed (Byte* buf_ = &buf)
            {
                result = ippsFIRSR_64f(pSrc, pDst, numIters, spec, dlySrc_, dlyDst_, buf_);
            }
        }

        /// <summary>
        /// Array front end with no length checks; numIters controls how many samples are read and
        /// written.
        /// </summary>
        public static unsafe void FIRSR(Double[] src, Double[] dst, Int32 numIters, FIRSpec_64f spec, ref Double dlySrc, ref Double dlyDst, ref Byte buf)
        {
            fixed (Double* src_ = src, dst_ = dst)
            {
                FIRSR(src_, dst_, numIters, spec, ref dlySrc, ref dlyDst, ref buf);
            }
        }

        /// <summary>
        /// The state goes by ref straight to the import, which passes it by reference so the native
        /// side can write the new handle back; only taps and dlyLine need fixed.
        /// </summary>
        public static unsafe void FIRInitAlloc(ref FIRState_64f state, ref Double taps, Int32 tapsLen, ref Double dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            {
                result = ippsFIRInitAlloc_64f(ref state, taps_, tapsLen, dlyLine_);
            }
        }

        /// <summary>
        /// Complex allocating setup; taps and dlyLine are refs to the first elements of Ipp64fc
        /// arrays.
        /// </summary>
        public static unsafe void FIRInitAlloc(ref FIRState_64fc state, ref Ipp64fc taps, Int32 tapsLen, ref Ipp64fc dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            {
                result = ippsFIRInitAlloc_64fc(ref state, taps_, tapsLen, dlyLine_);
            }
        }

        /// <summary>
        /// Multirate counterpart; upFactor, upPhase, downFactor and downPhase are forwarded as
        /// given, without range checks.
        /// </summary>
        public static unsafe void FIRMRInitAlloc(ref FIRState_64f state, ref Double taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Double dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            {
                result = ippsFIRMRInitAlloc_64f(ref state, taps_, tapsLen, upFactor, upPhase, downFactor, downPhase, dlyLine_);
            }
        }

        /// <summary>
        /// Complex multirate allocating setup with the same pinning.
        /// </summary>
        public static unsafe void FIRMRInitAlloc(ref FIRState_64fc state, ref Ipp64fc taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Ipp64fc dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            {
                result = ippsFIRMRInitAlloc_64fc(ref state, taps_, tapsLen, upFactor, upPhase, downFactor, downPhase, dlyLine_);
            }
        }

        /// <summary>
        /// Forwards the handle by value, so the caller's variable still holds the released handle
        /// afterwards.
        /// </summary>
        public static void FIRFree(FIRState_64f state)
        {
            Status result = Status.StsNoErr;
            result = ippsFIRFree_64f(state);
        }

        /// <summary>
        /// Releases a complex FIR state allocated by one of the complex InitAlloc overloads.
        /// </summary>
        public static void FIRFree(FIRState_64fc state)
        {
            Status result = Status.StsNoErr;
            result = ippsFIRFree_64fc(state);
        }

        /// <summary>
        /// Builds the state inside the caller's buffer, passed as a ref to its first byte; the
        /// buffer should be at least the size FIRGetStateSize_64f reported.
        /// </summary>
        public static unsafe void FIRInit(ref FIRState_64f ppState, ref Double taps, Int32 tapsLen, ref Double dlyLine, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            fixed (Byte* buffer_ = &buffer)
            {
                result = ippsFIRInit_64f(ref ppState, taps_, tapsLen, dlyLine_, buffer_);
            }
        }

        /// <summary>
        /// Complex non-allocating setup; its buffer is sized by FIRGetStateSize_64fc.
        /// </summary>
        public static unsafe void FIRInit(ref FIRState_64fc ppState, ref Ipp64fc taps, Int32 tapsLen, ref Ipp64fc dlyLine, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            fixed (Byte* buffer_ = &buffer)
            {
                result = ippsFIRInit_64fc(ref ppState, taps_, tapsLen, dlyLine_, buffer_);
            }
        }

        /// <summary>
        /// Multirate non-allocating setup; its buffer is sized by FIRMRGetStateSize_64f for the
        /// same taps and factors.
        /// </summary>
        public static unsafe void FIRMRInit(ref FIRState_64f ppState, ref Double taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Double dlyLine, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            fixed (Byte* buffer_ = &buffer)
            {
                result = ippsFIRMRInit_64f(ref ppState, taps_, tapsLen, upFactor, upPhase, downFactor, downPhase, dlyLine_, buffer_);
            }
        }

        /// <summary>
        /// Complex multirate non-allocating setup, sized by FIRMRGetStateSize_64fc.
        /// </summary>
        public static unsafe void FIRMRInit(ref FIRState_64fc ppState, ref Ipp64fc taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Ipp64fc dlyLine, ref Byte buffer)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            fixed (Byte* buffer_ = &buffer)
            {
                result = ippsFIRMRInit_64fc(ref ppState, taps_, tapsLen, upFactor, upPhase, downFactor, downPhase, dlyLine_, buffer_);
            }
        }

        /// <summary>
        /// Keeps the type suffix in its name because the 64f and 64fc versions take identical
        /// parameters and could not be told apart as overloads.
        /// </summary>
        public static unsafe void FIRGetStateSize_64f(Int32 tapsLen, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* bufferSize_ = &bufferSize)
            {
                result = ippsFIRGetStateSize_64f(tapsLen, bufferSize_);
            }
        }

        /// <summary>
        /// Complex state size for tapsLen taps.
        /// </summary>
        public static unsafe void FIRGetStateSize_64fc(Int32 tapsLen, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* bufferSize_ = &bufferSize)
            {
                result = ippsFIRGetStateSize_64fc(tapsLen, bufferSize_);
            }
        }

        /// <summary>
        /// Multirate state size; the factors as well as tapsLen change the result.
        /// </summary>
        public static unsafe void FIRMRGetStateSize_64f(Int32 tapsLen, Int32 upFactor, Int32 downFactor, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* bufferSize_ = &bufferSize)
            {
                result = ippsFIRMRGetStateSize_64f(tapsLen, upFactor, downFactor, bufferSize_);
            }
        }

        /// <summary>
        /// Complex multirate state size.
        /// </summary>
        public static unsafe void FIRMRGetStateSize_64fc(Int32 tapsLen, Int32 upFactor, Int32 downFactor, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* bufferSize_ = &bufferSize)
            {
                result = ippsFIRMRGetStateSize_64fc(tapsLen, upFactor, downFactor, bufferSize_);
            }
        }

        /// <summary>
        /// Writes the state's taps into the array whose first element is passed as taps; that array
        /// needs room for all of them.
        /// </summary>
        public static unsafe void FIRGetTaps(FIRState_64f state, ref Double taps)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            {
                result = ippsFIRGetTaps_64f(state, taps_);
            }
        }

        /// <summary>
        /// Complex tap readout into an Ipp64fc array.
        /// </summary>
        public static unsafe void FIRGetTaps(FIRState_64fc state, ref Ipp64fc taps)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            {
                result = ippsFIRGetTaps_64fc(state, taps_);
            }
        }

        /// <summary>
        /// Reads the new taps from the array starting at taps. The argument order follows the
        /// native call, with taps first and state last.
        /// </summary>
        public static unsafe void FIRSetTaps(ref Double taps, FIRState_64f state)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            {
                result = ippsFIRSetTaps_64f(taps_, state);
            }
        }

        /// <summary>
        /// Complex tap replacement, with the same argument order.
        /// </summary>
        public static unsafe void FIRSetTaps(ref Ipp64fc taps, FIRState_64fc state)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            {
                result = ippsFIRSetTaps_64fc(taps_, state);
            }
        }

        /// <summary>
        /// Copies the state's delay line into the array beginning at dlyLine.
        /// </summary>
        public static unsafe void FIRGetDlyLine(FIRState_64f state, ref Double dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Double* dlyLine_ = &dlyLine)
            {
                result = ippsFIRGetDlyLine_64f(state, dlyLine_);
            }
        }

        /// <summary>
        /// Complex delay-line readout.
        /// </summary>
        public static unsafe void FIRGetDlyLine(FIRState_64fc state, ref Ipp64fc dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            {
                result = ippsFIRGetDlyLine_64fc(state, dlyLine_);
            }
        }

        /// <summary>
        /// Loads the array beginning at dlyLine into the state's delay line.
        /// </summary>
        public static unsafe void FIRSetDlyLine(FIRState_64f state, ref Double dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Double* dlyLine_ = &dlyLine)
            {
                result = ippsFIRSetDlyLine_64f(state, dlyLine_);
            }
        }

        /// <summary>
        /// Complex delay-line load.
        /// </summary>
        public static unsafe void FIRSetDlyLine(FIRState_64fc state, ref Ipp64fc dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            {
                result = ippsFIRSetDlyLine_64fc(state, dlyLine_);
            }
        }

        /// <summary>
        /// Single-sample filtering through raw pointers; pDstVal must point at writable room for
        /// one value.
        /// </summary>
        public static unsafe void FIROne(Double src, Double* pDstVal, FIRState_64f state)
        {
            Status result = Status.StsNoErr;
            result = ippsFIROne_64f(src, pDstVal, state);
        }

        /// <summary>
        /// Pins dstVal, and the native side writes the result into its first element. A null or
        /// empty array reaches native code as a null pointer.
        /// </summary>
        public static unsafe void FIROne(Double src, Double[] dstVal, FIRState_64f state)
        {
            fixed (Double* pDstVal_ = dstVal) FIROne(src, pDstVal_, state);
        }

        /// <summary>
        /// Complex single-sample filtering; src goes by value.
        /// </summary>
        public static unsafe void FIROne(Ipp64fc src, Ipp64fc* pDstVal, FIRState_64fc state)
        {
            Status result = Status.StsNoErr;
            result = ippsFIROne_64fc(src, pDstVal, state);
        }

        /// <summary>
        /// Writes the complex result into dstVal[0].
        /// </summary>
        public static unsafe void FIROne(Ipp64fc src, Ipp64fc[] dstVal, FIRState_64fc state)
        {
            fixed (Ipp64fc* dstVal_ = dstVal) FIROne(src, dstVal_, state);
        }

        /// <summary>
        /// Filters numIters samples and does no pinning of its own.
        /// </summary>
        public static unsafe void FIR(Double* pSrc, Double* pDst, Int32 numIters, FIRState_64f state)
        {
            Status result = Status.StsNoErr;
            result = ippsFIR_64f(pSrc, pDst, numIters, state);
        }

        /// <summary>
        /// Array form with no length checks against numIters.
        /// </summary>
        public static unsafe void FIR(Double[] src, Double[] dst, Int32 numIters, FIRState_64f state)
        {
            fixed (Double* src_ = src, dst_ = dst)
            {
                FIR(src_, dst_, numIters, state);
            }
        }

        /// <summary>
        /// Complex block filtering through the state.
        /// </summary>
        public static unsafe void FIR(Ipp64fc* pSrc, Ipp64fc* pDst, Int32 numIters, FIRState_64fc state)
        {
            Status result = Status.StsNoErr;
            result = ippsFIR_64fc(pSrc, pDst, numIters, state);
        }

        /// <summary>
        /// Pins both complex arrays and forwards numIters unchanged.
        /// </summary>
        public static unsafe void FIR(Ipp64fc[] src, Ipp64fc[] dst, Int32 numIters, FIRState_64fc state)
        {
            fixed (Ipp64fc* src_ = src, dst_ = dst)
            {
                FIR(src_, dst_, numIters, state);
            }
        }

        /// <summary>
        /// In-place block filtering on a raw pointer.
        /// </summary>
        public static unsafe void FIR_I(Double* pSrcDst, Int32 numIters, FIRState_64f state)
        {
            Status result = Status.StsNoErr;
            result = ippsFIR_64f_I(pSrcDst, numIters, state);
        }

        /// <summary>
        /// Pins the array that is both read and overwritten.
        /// </summary>
        public static unsafe void FIR_I(Double[] srcDst, Int32 numIters, FIRState_64f state)
        {
            fixed (Double* srcDst_ = srcDst) FIR_I(srcDst_, numIters, state);
        }

        /// <summary>
        /// Pins taps, the delay line and its index. Because the index is pinned in place, the
        /// native update lands in the caller's variable, which is then passed to the next call.
        /// </summary>
        public static unsafe void FIROne_Direct(Double src, Double* pDstVal, ref Double taps, Int32 tapsLen, ref Double dlyLine, ref Int32 dlyLineIndex)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            fixed (Int32* dlyLineIndex_ = &dlyLineIndex)
            {
                result = ippsFIROne_Direct_64f(src, pDstVal, taps_, tapsLen, dlyLine_, dlyLineIndex_);
            }
        }

        /// <summary>
        /// Pins dstVal so the single output lands in its first element.
        /// </summary>
        public static unsafe void FIROne_Direct(Double src, Double[] dstVal, ref Double taps, Int32 tapsLen, ref Double dlyLine, ref Int32 dlyLineIndex)
        {
            fixed (Double* dstVal_ = dstVal) FIROne_Direct(src, dstVal_, ref taps, tapsLen, ref dlyLine, ref dlyLineIndex);
        }

        /// <summary>
        /// Declares the status local inside the fixed block rather than before it, which makes no
        /// difference to the call.
        /// </summary>
        public static unsafe void FIROne_Direct(Ipp64fc src, Ipp64fc* pDstVal, ref Ipp64fc taps, Int32 tapsLen, ref Ipp64fc dlyLine, ref Int32 dlyLineIndex)
        {

            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            fixed (Int32* dlyLineIndex_ = &dlyLineIndex)
            {
                Status result = Status.StsNoErr;
                result = ippsFIROne_Direct_64fc(src, pDstVal, taps_, tapsLen, dlyLine_, dlyLineIndex_);
            }
        }

        /// <summary>
        /// Complex front end writing the output into dstVal[0].
        /// </summary>
        public static unsafe void FIROne_Direct(Ipp64fc src, Ipp64fc[] dstVal, ref Ipp64fc taps, Int32 tapsLen, ref Ipp64fc dlyLine, ref Int32 dlyLineIndex)
        {
            fixed (Ipp64fc* dstVal_ = dstVal) FIROne_Direct(src, dstVal_, ref taps, tapsLen, ref dlyLine, ref dlyLineIndex);
        }

        /// <summary>
        /// In-place single-sample direct filtering: the value at pSrcDstVal is read and replaced.
        /// </summary>
        public static unsafe void FIROne_Direct_I(Double* pSrcDstVal, ref Double taps, Int32 tapsLen, ref Double dlyLine, ref Int32 dlyLineIndex)
        {

            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            fixed (Int32* dlyLineIndex_ = &dlyLineIndex)
            {
                Status result = Status.StsNoErr;
                result = ippsFIROne_Direct_64f_I(pSrcDstVal, taps_, tapsLen, dlyLine_, dlyLineIndex_);
            }
        }

        /// <summary>
        /// Uses srcDstVal[0] as both input and output.
        /// </summary>
        public static unsafe void FIROne_Direct_I(Double[] srcDstVal, ref Double taps, Int32 tapsLen, ref Double dlyLine, ref Int32 dlyLineIndex)
        {
            fixed (Double* srcDstVal_ = srcDstVal) FIROne_Direct_I(srcDstVal_, ref taps, tapsLen, ref dlyLine, ref dlyLineIndex);
        }

        /// <summary>
        /// Complex in-place single-sample direct filtering.
        /// </summary>
        public static unsafe void FIROne_Direct_I(Ipp64fc* pSrcDstVal, ref Ipp64fc taps, Int32 tapsLen, ref Ipp64fc dlyLine, ref Int32 dlyLineIndex)
        {

            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            fixed (Int32* dlyLineIndex_ = &dlyLineIndex)
            {
                Status result = Status.StsNoErr;
                result = ippsFIROne_Direct_64fc_I(pSrcDstVal, taps_, tapsLen, dlyLine_, dlyLineIndex_);
            }
        }

        /// <summary>
        /// Uses the first complex element as input and output.
        /// </summary>
        public static unsafe void FIROne_Direct_I(Ipp64fc[] srcDstVal, ref Ipp64fc taps, Int32 tapsLen, ref Ipp64fc dlyLine, ref Int32 dlyLineIndex)
        {
            fixed (Ipp64fc* srcDstVal_ = srcDstVal) FIROne_Direct_I(srcDstVal_, ref taps, tapsLen, ref dlyLine, ref dlyLineIndex);
        }

        /// <summary>
        /// Block direct filtering; the index is pinned so its update reaches the caller.
        /// </summary>
        public static unsafe void FIR_Direct(Double* pSrc, Double* pDst, Int32 numIters, ref Double taps, Int32 tapsLen, ref Double dlyLine, ref Int32 dlyLineIndex)
        {

            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            fixed (Int32* dlyLineIndex_ = &dlyLineIndex)
            {
                Status result = Status.StsNoErr;
                result = ippsFIR_Direct_64f(pSrc, pDst, numIters, taps_, tapsLen, dlyLine_, dlyLineIndex_);
            }
        }

        /// <summary>
        /// Array front end with no length checks against numIters.
        /// </summary>
        public static unsafe void FIR_Direct(Double[] src, Double[] dst, Int32 numIters, ref Double taps, Int32 tapsLen, ref Double dlyLine, ref Int32 dlyLineIndex)
        {
            fixed (Double* src_ = src, dst_ = dst)
            {
                FIR_Direct(src_, dst_, numIters, ref taps, tapsLen, ref dlyLine, ref dlyLineIndex);
            }
        }

        /// <summary>
        /// Complex block direct filtering with caller-held taps, delay line and index.
        /// </summary>
        public static unsafe void FIR_Direct(Ipp64fc* pSrc, Ipp64fc* pDst, Int32 numIters, ref Ipp64fc taps, Int32 tapsLen, ref Ipp64fc dlyLine, ref Int32 dlyLineIndex)
        {

            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            fixed (Int32* dlyLineIndex_ = &dlyLineIndex)
            {
                Status result = Status.StsNoErr;
                result = ippsFIR_Direct_64fc(pSrc, pDst, numIters, taps_, tapsLen, dlyLine_, dlyLineIndex_);
            }
        }

        /// <summary>
        /// Pins both complex arrays and forwards them.
        /// </summary>
        public static unsafe void FIR_Direct(Ipp64fc[] src, Ipp64fc[] dst, Int32 numIters, ref Ipp64fc taps, Int32 tapsLen, ref Ipp64fc dlyLine, ref Int32 dlyLineIndex)
        {
            fixed (Ipp64fc* src_ = src, dst_ = dst)
            {
                FIR_Direct(src_, dst_, numIters, ref taps, tapsLen, ref dlyLine, ref dlyLineIndex);
            }
        }

        /// <summary>
        /// In-place block direct filtering.
        /// </summary>
        public static unsafe void FIR_Direct_I(Double* pSrcDst, Int32 numIters, ref Double taps, Int32 tapsLen, ref Double dlyLine, ref Int32 dlyLineIndex)
        {

            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            fixed (Int32* dlyLineIndex_ = &dlyLineIndex)
            {
                Status result = Status.StsNoErr;
                result = ippsFIR_Direct_64f_I(pSrcDst, numIters, taps_, tapsLen, dlyLine_, dlyLineIndex_);
            }
        }

        /// <summary>
        /// Pins the one array that is both read and written.
        /// </summary>
        public static unsafe void FIR_Direct_I(Double[] srcDst, Int32 numIters, ref Double taps, Int32 tapsLen, ref Double dlyLine, ref Int32 dlyLineIndex)
        {
            fixed (Double* srcDst_ = srcDst) FIR_Direct_I(srcDst_, numIters, ref taps, tapsLen, ref dlyLine, ref dlyLineIndex);
        }

        /// <summary>
        /// Complex in-place block direct filtering.
        /// </summary>
        public static unsafe void FIR_Direct_I(Ipp64fc* pSrcDst, Int32 numIters, ref Ipp64fc taps, Int32 tapsLen, ref Ipp64fc dlyLine, ref Int32 dlyLineIndex)
        {
            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            fixed (Int32* dlyLineIndex_ = &dlyLineIndex)
            {
                Status result = Status.StsNoErr;
                result = ippsFIR_Direct_64fc_I(pSrcDst, numIters, taps_, tapsLen, dlyLine_, dlyLineIndex_);
            }
        }

        /// <summary>
        /// Complex in-place front end.
        /// </summary>
        public static unsafe void FIR_Direct_I(Ipp64fc[] srcDst, Int32 numIters, ref Ipp64fc taps, Int32 tapsLen, ref Ipp64fc dlyLine, ref Int32 dlyLineIndex)
        {
            fixed (Ipp64fc* srcDst_ = srcDst) FIR_Direct_I(srcDst_, numIters, ref taps, tapsLen, ref dlyLine, ref dlyLineIndex);
        }

        /// <summary>
        /// Pins only taps and the delay line, since the multirate direct call carries no separate
        /// index.
        /// </summary>
        public static unsafe void FIRMR_Direct(Double* pSrc, Double* pDst, Int32 numIters, ref Double taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Double dlyLine)
        {

            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            {
                Status result = Status.StsNoErr;
                result = ippsFIRMR_Direct_64f(pSrc, pDst, numIters, taps_, tapsLen, upFactor, upPhase, downFactor, downPhase, dlyLine_);
            }
        }

        /// <summary>
        /// Forwards every argument unchanged after pinning src and dst.
        /// </summary>
        public static unsafe void FIRMR_Direct(Double[] src, Double[] dst, Int32 numIters, ref Double taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Double dlyLine)
        {
            fixed (Double* src_ = src, dst_ = dst)
            {
                FIRMR_Direct(src_, dst_, numIters, ref taps, tapsLen, upFactor, upPhase, downFactor,downPhase, ref dlyLine);
            }
        }

        /// <summary>
        /// Complex multirate direct filtering with taps and delay line pinned.
        /// </summary>
        public static unsafe void FIRMR_Direct(Ipp64fc* pSrc, Ipp64fc* pDst, Int32 numIters, ref Ipp64fc taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Ipp64fc dlyLine)
        {

            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            {
                Status result = Status.StsNoErr;
                result = ippsFIRMR_Direct_64fc(pSrc, pDst, numIters, taps_, tapsLen, upFactor, upPhase, downFactor, downPhase, dlyLine_);
            }
        }

        /// <summary>
        /// Complex array front end; numIters is not checked against the arrays.
        /// </summary>
        public static unsafe void FIRMR_Direct(Ipp64fc[] src, Ipp64fc[] dst, Int32 numIters, ref Ipp64fc taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Ipp64fc dlyLine)
        {
            fixed (Ipp64fc* src_ = src, dst_ = dst)
            {
                FIRMR_Direct(src_, dst_, numIters, ref taps, tapsLen, upFactor, upPhase, downFactor, downPhase, ref dlyLine);
            }
        }

        /// <summary>
        /// In-place multirate direct filtering on a raw pointer.
        /// </summary>
        public static unsafe void FIRMR_Direct_I(Double* pSrcDst, Int32 numIters, ref Double taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Double dlyLine)
        {

            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            {
                Status result = Status.StsNoErr;
                result = ippsFIRMR_Direct_64f_I(pSrcDst, numIters, taps_, tapsLen, upFactor, upPhase, downFactor, downPhase, dlyLine_);
            }
        }

        /// <summary>
        /// Pins the in-place array and forwards the rate arguments unchanged.
        /// </summary>
        public static unsafe void FIRMR_Direct_I(Double[] srcDst, Int32 numIters, ref Double taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Double dlyLine)
        {
            fixed (Double* srcDst_ = srcDst) FIRMR_Direct_I(srcDst_, numIters, ref taps, tapsLen, upFactor, upPhase, downFactor, downPhase, ref dlyLine);
        }

        /// <summary>
        /// Complex in-place multirate direct filtering.
        /// </summary>
        public static unsafe void FIRMR_Direct_I(Ipp64fc* pSrcDst, Int32 numIters, ref Ipp64fc taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Ipp64fc dlyLine)
        {

            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            {
                Status result = Status.StsNoErr;
                result = ippsFIRMR_Direct_64fc_I(pSrcDst, numIters, taps_, tapsLen, upFactor, upPhase, downFactor, downPhase, dlyLine_);
            }
        }

        /// <summary>
        /// Complex in-place front end.
        /// </summary>
        public static unsafe void FIRMR_Direct_I(Ipp64fc[] srcDst, Int32 numIters, ref Ipp64fc taps, Int32 tapsLen, Int32 upFactor, Int32 upPhase, Int32 downFactor, Int32 downPhase, ref Ipp64fc dlyLine)
        {
            fixed (Ipp64fc* srcDst_ = srcDst) FIRMR_Direct_I(srcDst_, numIters, ref taps, tapsLen, upFactor, upPhase, downFactor, downPhase, ref dlyLine);
        }

        /// <summary>
        /// Pins taps as the first element of an array, and the native generator writes tapsLen
        /// coefficients into it.
        /// </summary>
        public static unsafe void FIRGenLowpass(Double rfreq, ref Double taps, Int32 tapsLen, WinType winType, Bool doNormal)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            {
                result = ippsFIRGenLowpass_64f(rfreq, taps_, tapsLen, winType, doNormal);
            }
        }

        /// <summary>
        /// Highpass design into the array beginning at taps.
        /// </summary>
        public static unsafe void FIRGenHighpass(Double rfreq, ref Double taps, Int32 tapsLen, WinType winType, Bool doNormal)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            {
                result = ippsFIRGenHighpass_64f(rfreq, taps_, tapsLen, winType, doNormal);
            }
        }

        /// <summary>
        /// Bandpass design; rLowFreq and rHighFreq are forwarded without ordering checks.
        /// </summary>
        public static unsafe void FIRGenBandpass(Double rLowFreq, Double rHighFreq, ref Double taps, Int32 tapsLen, WinType winType, Bool doNormal)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            {
                result = ippsFIRGenBandpass_64f(rLowFreq, rHighFreq, taps_, tapsLen, winType, doNormal);
            }
        }

        /// <summary>
        /// Bandstop design into the array beginning at taps.
        /// </summary>
        public static unsafe void FIRGenBandstop(Double rLowFreq, Double rHighFreq, ref Double taps, Int32 tapsLen, WinType winType, Bool doNormal)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            {
                result = ippsFIRGenBandstop_64f(rLowFreq, rHighFreq, taps_, tapsLen, winType, doNormal);
            }
        }

        #endregion

        #region IIR

        /// <summary>
        /// As with FIRInitAlloc, the state goes through by ref and the native side writes the new
        /// handle; taps and dlyLine are refs to the first elements of their arrays.
        /// </summary>
        public static unsafe void IIRInitAlloc(ref IIRState_64f ppState, ref Double taps, Int32 order, ref Double dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            {
                result = ippsIIRInitAlloc_64f(ref ppState, taps_, order, dlyLine_);
            }
        }

        /// <summary>
        /// Complex allocating IIR setup.
        /// </summary>
        public static unsafe void IIRInitAlloc(ref IIRState_64fc ppState, ref Ipp64fc taps, Int32 order, ref Ipp64fc dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            {
                result = ippsIIRInitAlloc_64fc(ref ppState, taps_, order, dlyLine_);
            }
        }

        /// <summary>
        /// BiQuad allocating setup; the taps array holds the coefficients of all numBq sections.
        /// </summary>
        public static unsafe void IIRInitAlloc_BiQuad(ref IIRState_64f ppState, ref Double taps, Int32 numBq, ref Double dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            {
                result = ippsIIRInitAlloc_BiQuad_64f(ref ppState, taps_, numBq, dlyLine_);
            }
        }

        /// <summary>
        /// Complex BiQuad allocating setup.
        /// </summary>
        public static unsafe void IIRInitAlloc_BiQuad(ref IIRState_64fc ppState, ref Ipp64fc taps, Int32 numBq, ref Ipp64fc dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            {
                result = ippsIIRInitAlloc_BiQuad_64fc(ref ppState, taps_, numBq, dlyLine_);
            }
        }

        /// <summary>
        /// Releases an allocated double IIR state; the caller's handle variable is not cleared.
        /// </summary>
        public static void IIRFree(IIRState_64f state)
        {
            Status result = Status.StsNoErr;
            result = ippsIIRFree_64f(state);
        }

        /// <summary>
        /// Releases an allocated complex IIR state.
        /// </summary>
        public static void IIRFree(IIRState_64fc state)
        {
            Status result = Status.StsNoErr;
            result = ippsIIRFree_64fc(state);
        }

        /// <summary>
        /// Builds the IIR state inside buf, passed as a ref to its first byte and sized by
        /// IIRGetStateSize_64f.
        /// </summary>
        public static unsafe void IIRInit(ref IIRState_64f ppState, ref Double taps, Int32 order, ref Double dlyLine, ref Byte buf)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            fixed (Byte* buf_ = &buf)
            {
                result = ippsIIRInit_64f(ref ppState, taps_, order, dlyLine_, buf_);
            }
        }

        /// <summary>
        /// Complex non-allocating IIR setup.
        /// </summary>
        public static unsafe void IIRInit(ref IIRState_64fc ppState, ref Ipp64fc taps, Int32 order, ref Ipp64fc dlyLine, ref Byte buf)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            fixed (Byte* buf_ = &buf)
            {
                result = ippsIIRInit_64fc(ref ppState, taps_, order, dlyLine_, buf_);
            }
        }

        /// <summary>
        /// BiQuad non-allocating setup, sized by IIRGetStateSize_BiQuad_64f.
        /// </summary>
        public static unsafe void IIRInit_BiQuad(ref IIRState_64f ppState, ref Double taps, Int32 numBq, ref Double dlyLine, ref Byte buf)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            fixed (Double* dlyLine_ = &dlyLine)
            fixed (Byte* buf_ = &buf)
            {
                result = ippsIIRInit_BiQuad_64f(ref ppState, taps_, numBq, dlyLine_, buf_);
            }
        }

        /// <summary>
        /// Complex BiQuad non-allocating setup.
        /// </summary>
        public static unsafe void IIRInit_BiQuad(ref IIRState_64fc ppState, ref Ipp64fc taps, Int32 numBq, ref Ipp64fc dlyLine, ref Byte buf)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            fixed (Byte* buf_ = &buf)
            {
                result = ippsIIRInit_BiQuad_64fc(ref ppState, taps_, numBq, dlyLine_, buf_);
            }
        }

        /// <summary>
        /// The suffix is kept for the same reason as in FIRGetStateSize_64f: the 64f and 64fc
        /// signatures are identical.
        /// </summary>
        public static unsafe void IIRGetStateSize_64f(Int32 order, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* bufferSize_ = &bufferSize)
            {
                result = ippsIIRGetStateSize_64f(order, bufferSize_);
            }
        }

        /// <summary>
        /// Complex IIR state size for a given order.
        /// </summary>
        public static unsafe void IIRGetStateSize_64fc(Int32 order, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* bufferSize_ = &bufferSize)
            {
                result = ippsIIRGetStateSize_64fc(order, bufferSize_);
            }
        }

        /// <summary>
        /// BiQuad state size for numBq sections.
        /// </summary>
        public static unsafe void IIRGetStateSize_BiQuad_64f(Int32 numBq, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* bufferSize_ = &bufferSize)
            {
                result = ippsIIRGetStateSize_BiQuad_64f(numBq, bufferSize_);
            }
        }

        /// <summary>
        /// Complex BiQuad state size.
        /// </summary>
        public static unsafe void IIRGetStateSize_BiQuad_64fc(Int32 numBq, ref Int32 bufferSize)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* bufferSize_ = &bufferSize)
            {
                result = ippsIIRGetStateSize_BiQuad_64fc(numBq, bufferSize_);
            }
        }

        /// <summary>
        /// Replaces the IIR coefficients from the array starting at taps.
        /// </summary>
        public static unsafe void IIRSetTaps(ref Double taps, IIRState_64f state)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            {
                result = ippsIIRSetTaps_64f(taps_, state);
            }
        }

        /// <summary>
        /// Complex coefficient replacement.
        /// </summary>
        public static unsafe void IIRSetTaps(ref Ipp64fc taps, IIRState_64fc state)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* taps_ = &taps)
            {
                result = ippsIIRSetTaps_64fc(taps_, state);
            }
        }

        /// <summary>
        /// Copies the IIR delay line into the array starting at dlyLine.
        /// </summary>
        public static unsafe void IIRGetDlyLine(IIRState_64f state, ref Double dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Double* dlyLine_ = &dlyLine)
            {
                result = ippsIIRGetDlyLine_64f(state, dlyLine_);
            }
        }

        /// <summary>
        /// Complex delay-line readout.
        /// </summary>
        public static unsafe void IIRGetDlyLine(IIRState_64fc state, ref Ipp64fc dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            {
                result = ippsIIRGetDlyLine_64fc(state, dlyLine_);
            }
        }

        /// <summary>
        /// Loads a saved delay line into the IIR state.
        /// </summary>
        public static unsafe void IIRSetDlyLine(IIRState_64f state, ref Double dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Double* dlyLine_ = &dlyLine)
            {
                result = ippsIIRSetDlyLine_64f(state, dlyLine_);
            }
        }

        /// <summary>
        /// Complex delay-line load.
        /// </summary>
        public static unsafe void IIRSetDlyLine(IIRState_64fc state, ref Ipp64fc dlyLine)
        {
            Status result = Status.StsNoErr;
            fixed (Ipp64fc* dlyLine_ = &dlyLine)
            {
                result = ippsIIRSetDlyLine_64fc(state, dlyLine_);
            }
        }

        /// <summary>
        /// One-sample IIR filtering through raw pointers.
        /// </summary>
        public static unsafe void IIROne(Double src, Double* pDstVal, IIRState_64f state)
        {
            Status result = Status.StsNoErr;
            result = ippsIIROne_64f(src, pDstVal, state);
        }

        /// <summary>
        /// Pins dstVal and writes the result into its first element.
        /// </summary>
        public static unsafe void IIROne(Double src, Double[] dstVal, IIRState_64f state)
        {
            fixed (Double* dstVal_ = dstVal) IIROne(src, dstVal_, state);
        }

        /// <summary>
        /// Complex one-sample IIR filtering.
        /// </summary>
        public static unsafe void IIROne(Ipp64fc src, Ipp64fc* pDstVal, IIRState_64fc state)
        {
            Status result = Status.StsNoErr;
            result = ippsIIROne_64fc(src, pDstVal, state);
        }

        /// <summary>
        /// Writes the complex result into dstVal[0].
        /// </summary>
        public static unsafe void IIROne(Ipp64fc src, Ipp64fc[] dstVal, IIRState_64fc state)
        {
            fixed (Ipp64fc* dstVal_ = dstVal) IIROne(src, dstVal_, state);
        }

        /// <summary>
        /// Block IIR on raw pointers, without checks.
        /// </summary>
        public static unsafe void IIR(Double* pSrc, Double* pDst, Int32 len, IIRState_64f state)
        {
            Status result = Status.StsNoErr;
            result = ippsIIR_64f(pSrc, pDst, len, state);
        }

        /// <summary>
        /// Checks len against both arrays before pinning, throwing with the array's parameter name:
        /// with a src of 8 elements, len 8 passes and len 9 throws for src. A negative len is not
        /// rejected here.
        /// </summary>
        public static unsafe void IIR(Double[] src, Double[] dst, Int32 len, IIRState_64f state)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed (Double* src_ = src, dst_ = dst)
            {
                IIR(src_, dst_, len, state);
            }
        }

        /// <summary>
        /// Checks each segment's Count rather than its Array length, so a segment of Count 5
        /// starting at Offset 10 of a 100-element array still rejects len 6.
        /// </summary>
        public static unsafe void IIR(ArraySegment<Double> src, ArraySegment<Double> dst, Int32 len, IIRState_64f state)
        {
            if (len > src.Count) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Count) throw new ArgumentOutOfRangeException("dst");
            fixed (Double* src_ = src.Array, dst_ = dst.Array)
            {
                IIR(src_ + src.Offset, dst_ + dst.Offset, len, state);
            }
        }

        /// <summary>
        /// Complex block IIR on raw pointers.
        /// </summary>
        public static unsafe void IIR(Ipp64fc* pSrc, Ipp64fc* pDst, Int32 len, IIRState_64fc state)
        {
            Status result = Status.StsNoErr;
            result = ippsIIR_64fc(pSrc, pDst, len, state);
        }

        /// <summary>
        /// Checks src before dst, so when both are too short the exception names src.
        /// </summary>
        public static unsafe void IIR(Ipp64fc[] src, Ipp64fc[] dst, Int32 len, IIRState_64fc state)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed (Ipp64fc* src_ = src, dst_ = dst)
            {
                IIR(src_, dst_, len, state);
            }
        }

        /// <summary>
        /// In-place block IIR on a raw pointer.
        /// </summary>
        public static unsafe void IIR_I(Double* pSrcDst, Int32 len, IIRState_64f state)
        {
            Status result = Status.StsNoErr;
            result = ippsIIR_64f_I(pSrcDst, len, state);
        }

        /// <summary>
        /// Rejects a len longer than the array before pinning it.
        /// </summary>
        public static unsafe void IIR_I(Double[] srcDst, Int32 len, IIRState_64f state)
        {
            if(len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst) IIR_I(srcDst_, len, state);
        }

        /// <summary>
        /// Complex in-place block IIR.
        /// </summary>
        public static unsafe void IIR_I(Ipp64fc* pSrcDst, Int32 len, IIRState_64fc state)
        {
            Status result = Status.StsNoErr;
            result = ippsIIR_64fc_I(pSrcDst, len, state);
        }

        /// <summary>
        /// Complex in-place front end with the same length check.
        /// </summary>
        public static unsafe void IIR_I(Ipp64fc[] srcDst, Int32 len, IIRState_64fc state)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Ipp64fc* srcDst_ = srcDst) IIR_I(srcDst_, len, state);
        }

        /// <summary>
        /// Pins taps, and the native designer writes coefficients for the given order into the
        /// array beginning there.
        /// </summary>
        public static unsafe void IIRGenLowpass(Double rFreq, Double ripple, Int32 order, ref Double taps, IIRFilterType filterType)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            {
                result = ippsIIRGenLowpass_64f(rFreq, ripple, order, taps_, filterType);
            }
        }

        /// <summary>
        /// Highpass design into the array beginning at taps.
        /// </summary>
        public static unsafe void IIRGenHighpass(Double rFreq, Double ripple, Int32 order, ref Double taps, IIRFilterType filterType)
        {
            Status result = Status.StsNoErr;
            fixed (Double* taps_ = &taps)
            {
                result = ippsIIRGenHighpass_64f(rFreq, ripple, order, taps_, filterType);
            }
        }

        #endregion

        #region Resample Polyphase

        /// <summary>
        /// Pins size so the native call writes the spec byte count into it.
        /// </summary>
        public static unsafe void ResamplePolyphaseGetSize_32f(Single window, Int32 nStep, ref Int32 size, HintAlgorithm hint)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* size_ = &size)
            {
                result = ippsResamplePolyphaseGetSize_32f(window, nStep, size_, hint);
            }
        }

        /// <summary>
        /// The input len and the output len1 are separate values. len1 receives the native filter
        /// length and height the native height; SetFixedFilter and GetFixedFilter take a height as
        /// well.
        /// </summary>
        public static unsafe void ResamplePolyphaseFixedGetSize_32f(Int32 inRate, Int32 outRate, Int32 len, ref Int32 size, ref Int32 len1, ref Int32 height, HintAlgorithm hint)
        {
            Status result = Status.StsNoErr;
            fixed (Int32* size_ = &size)
            fixed (Int32* len1_ = &len1)
            fixed (Int32* height_ = &height)
            {
                result = ippsResamplePolyphaseFixedGetSize_32f(inRate, outRate, len, size_, len1_, height_, hint);
            }
        }

        /// <summary>
        /// No pointers are involved, so the spec passes straight through without fixed.
        /// </summary>
        public static void ResamplePolyphaseInit(Single window, Int32 nStep, Single rollf, Single alpha, ResamplingPolyphase_32f spec, HintAlgorithm hint)
        {
            Status result = Status.StsNoErr;
            result = ippsResamplePolyphaseInit_32f(window, nStep, rollf, alpha, spec, hint);
        }

        /// <summary>
        /// Fixed-ratio init; the spec memory must already be sized by
        /// ResamplePolyphaseFixedGetSize_32f.
        /// </summary>
        public static void ResamplePolyphaseFixedInit(Int32 inRate, Int32 outRate, Int32 len, Single rollf, Single alpha, ResamplingPolyphaseFixed_32f spec, HintAlgorithm hint)
        {
            Status result = Status.StsNoErr;
            result = ippsResamplePolyphaseFixedInit_32f(inRate, outRate, len, rollf, alpha, spec, hint);
        }

        /// <summary>
        /// Loads a filter table from a raw pointer into the fixed spec.
        /// </summary>
        public static unsafe void ResamplePolyphaseSetFixedFilter(Single* pSrc, Int32 step, Int32 height, ResamplingPolyphaseFixed_32f spec)
        {
            Status result = Status.StsNoErr;
            result = ippsResamplePolyphaseSetFixedFilter_32f(pSrc, step, height, spec);
        }

        /// <summary>
        /// Pins the filter table array; its size is not checked against step and height.
        /// </summary>
        public static unsafe void ResamplePolyphaseSetFixedFilter(Single[] src, Int32 step, Int32 height, ResamplingPolyphaseFixed_32f spec)
        {
            fixed(Single* src_ = src) ResamplePolyphaseSetFixedFilter(src_, step, height, spec);
        }

        /// <summary>
        /// Reads the spec's filter table into a raw pointer.
        /// </summary>
        public static unsafe void ResamplePolyphaseGetFixedFilter(Single* pDst, Int32 step, Int32 height, ResamplingPolyphaseFixed_32f spec)
        {
            Status result = Status.StsNoErr;
            result = ippsResamplePolyphaseGetFixedFilter_32f(pDst, step, height, spec);
        }

        /// <summary>
        /// Pins the destination array for the table readout, without a size check.
        /// </summary>
        public static unsafe void ResamplePolyphaseGetFixedFilter(Single[] dst, Int32 step, Int32 height, ResamplingPolyphaseFixed_32f spec)
        {
            fixed(Single* dst_ = dst) ResamplePolyphaseGetFixedFilter(dst_, step, height, spec);
        }

        /// <summary>
        /// Pins time and outlen so the native call can read the current position, then write back
        /// the updated position and the number of outputs produced.
        /// </summary>
        public static unsafe void ResamplePolyphase(Single* pSrc, Int32 len, Single* pDst, Double factor, Single norm, ref Double time, ref Int32 outlen, ResamplingPolyphase_32f state)
        {
            Status result = Status.StsNoErr;
            fixed (Double* time_ = &time)
            fixed (Int32* outlen_ = &outlen)
            {
                result = ippsResamplePolyphase_32f(pSrc, len, pDst, factor, norm, time_, outlen_, state);
            }
        }

        /// <summary>
        /// Checks only len against src. dst is not checked here, and the output count becomes known
        /// only once outlen is written.
        /// </summary>
        public static unsafe void ResamplePolyphase(Single[] src, Int32 len, Single[] dst, Double factor, Single norm, ref Double time, ref Int32 outlen, ResamplingPolyphase_32f state)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            fixed (Single* src_ = src, dst_ = dst)
            {
                ResamplePolyphase(src_, len, dst_, factor, norm, ref time, ref outlen, state);
            }
        }

        /// <summary>
        /// Fixed-ratio resampling on raw pointers, with time and outlen pinned as in/out values.
        /// </summary>
        public static unsafe void ResamplePolyphaseFixed(Single* pSrc, Int32 len, Single* pDst, Single norm, ref Double time, ref Int32 outlen, ResamplingPolyphaseFixed_32f state)
        {
            Status result = Status.StsNoErr;
            fixed (Double* time_ = &time)
            fixed (Int32* outlen_ = &outlen)
            {
                result = ippsResamplePolyphaseFixed_32f(pSrc, len, pDst, norm, time_, outlen_, state);
            }
        }

        /// <summary>
        /// Checks len against src only, then pins both arrays.
        /// </summary>
        public static unsafe void ResamplePolyphaseFixed(Single[] src, Int32 len, Single[] dst, Single norm, ref Double time, ref Int32 outlen, ResamplingPolyphaseFixed_32f state)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            fixed (Single* src_ = src, dst_ = dst)
            {
                ResamplePolyphaseFixed(src_, len, dst_, norm, ref time, ref outlen, state);
            }
        }

        /// <summary>
        /// Segment form that shifts both pointers by Offset; only len against src.Count is checked.
        /// </summary>
        public static unsafe void ResamplePolyphaseFixed(ArraySegment<Single> src, Int32 len, ArraySegment<Single> dst, Single norm, ref Double time, ref Int32 outlen, ResamplingPolyphaseFixed_32f state)
        {
            if (len > src.Count) throw new ArgumentOutOfRangeException("src");
            fixed (Single* src_ = src.Array, dst_ = dst.Array)
            {
                ResamplePolyphaseFixed(src_ + src.Offset, len, dst_ + dst.Offset, norm, ref time, ref outlen, state);
            }
        }

        /// <summary>
        /// Double samples are copied into temporary float arrays sized to the segments, resampled
        /// as float, and then outlen values are converted back into dst, so precision drops to single
        /// along the way.
        /// </summary>
        public static unsafe void ResamplePolyphaseFixed(ArraySegment<Double> src, Int32 len, ArraySegment<Double> dst, Single norm, ref Double time, ref Int32 outlen, ResamplingPolyphaseFixed_32f state)
        {
            // Checks len before any allocation, so an oversized len throws without creating the
            // float buffers.
            if (len > src.Count) throw new ArgumentOutOfRangeException("src");
            // The float buffer has src.Count elements and starts at offset 0 of a new array,
            // whatever src.Offset is.
            ArraySegment<Single> fsrc = new ArraySegment<Single>(new Single[src.Count]);
            // Converts only the first len values; the rest of fsrc stays zero, so len 3 with a
            // Count of 5 leaves fsrc[3] and fsrc[4] at 0.
            Convert(src, fsrc, len);

            // The float output buffer matches dst.Count, which caps what the final conversion back
            // to double can accept.
            ArraySegment<Single> fdst = new ArraySegment<Single>(new Single[dst.Count]);
            // Copies dst's current contents into fdst before resampling, so fdst starts with those
            // values rather than zeros.
            Convert(dst, fdst, dst.Count);

            // Pins the new float arrays; a Count of 0 gives an empty array and therefore a null
            // pointer.
            fixed (Single* fsrc_ = fsrc.Array, fdst_ = fdst.Array)
            {
                // time and outlen are the caller's refs, so the native updates reach the caller
                // even though the sample buffers are temporary.
                ResamplePolyphaseFixed(fsrc_, len, fdst_, norm, ref time, ref outlen, state);
            }
            // Converts outlen values back into dst. If outlen exceeds dst.Count, this Convert
            // throws ArgumentOutOfRangeException for src: with a dst.Count of 100, an outlen of
            // 120 throws after the native call has already run.
            Convert(fdst, dst, outlen);
        }

        #endregion

        #endregion

        #region Signal Generation Functions

        /// <summary>
        /// Pins phase so the tone's ending phase comes back to the caller; passing it into the next
        /// call continues the waveform without a discontinuity.
        /// </summary>
        public static unsafe void Tone_Direct(Double* pDst, Int32 len, Double magn, Double rFreq, ref Double phase, HintAlgorithm hint)
        {
            Status result = Status.StsNoErr;
            fixed(Double* phase_ = &phase)
            {
                result = ippsTone_Direct_64f(pDst, len, magn, rFreq, phase_, hint);
            }
        }

        /// <summary>
        /// Throws before pinning if len exceeds dst.
        /// </summary>
        public static unsafe void Tone_Direct(Double[] dst, Int32 len, Double magn, Double rFreq, ref Double phase, HintAlgorithm hint)
        {
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed(Double* dst_ = dst) Tone_Direct(dst_, len, magn, rFreq, ref phase, hint);
        }

        /// <summary>
        /// Pins seed so the generator's updated seed is written back, letting the next call
        /// continue the sequence rather than repeat it.
        /// </summary>
        public static unsafe void RandUniform_Direct(Double* pDst, Int32 len, Double low, Double high, ref Int32 seed)
        {
            Status result = Status.StsNoErr;
            fixed(Int32* seed_ = &seed)
            {
                result = ippsRandUniform_Direct_64f(pDst, len, low, high, seed_);
            }
        }

        /// <summary>
        /// Length-checked front end for uniform noise.
        /// </summary>
        public static unsafe void RandUniform_Direct(Double[] dst, Int32 len, Double low, Double high, ref Int32 seed)
        {
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed(Double* dst_ = dst) RandUniform_Direct(dst_, len, low, high, ref seed);
        }

        /// <summary>
        /// Gaussian noise, with the seed pinned and updated like RandUniform_Direct.
        /// </summary>
        public static unsafe void RandGauss_Direct(Double* pDst, Int32 len, Double mean, Double stdev, ref Int32 seed)
        {
            Status result = Status.StsNoErr;
            fixed(Int32* seed_ = &seed)
            {
                result = ippsRandGauss_Direct_64f(pDst, len, mean, stdev, seed_);
            }
        }

        /// <summary>
        /// Length-checked front end for Gaussian noise.
        /// </summary>
        public static unsafe void RandGauss_Direct(Double[] dst, Int32 len, Double mean, Double stdev, ref Int32 seed)
        {
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed(Double* dst_ = dst) RandGauss_Direct(dst_, len, mean, stdev, ref seed);
        }

        /// <summary>
        /// Forwards to the native line generator: offset 2, slope -1 and len 3 make the buffer 2,
        /// 1, 0.
        /// </summary>
        public static unsafe void VectorSlope(Double* pDst, Int32 len, Double offset, Double slope)
        {
            Status result = Status.StsNoErr;
            result = ippsVectorSlope_64f(pDst, len, offset, slope);
        }

        /// <summary>
        /// Rejects a len longer than dst before pinning it.
        /// </summary>
        public static unsafe void VectorSlope(Double[] dst, Int32 len, Double offset, Double slope)
        {
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed(Double* dst_ = dst) VectorSlope(dst_, len, offset, slope);
        }

        #endregion

        #region Arithmetics

        /// <summary>
        /// Constant multiply on raw pointers, without checks.
        /// </summary>
        public static unsafe void MulC(Double* pSrc, Double val, Double* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsMulC_64f(pSrc, val, pDst, len);
        }

        /// <summary>
        /// Checks len against both arrays, src first, then pins and forwards.
        /// </summary>
        public static unsafe void MulC(Double[] src, Double val, Double[] dst, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed (Double* src_ = src, dst_ = dst)
            {
                MulC(src_, val, dst_, len);
            }
        }

        /// <summary>
        /// Scales len floats in place by val.
        /// </summary>
        public static unsafe void MulC_I(Single val, Single* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsMulC_32f_I(val, pSrcDst, len);
        }

        /// <summary>
        /// Length-checked float in-place scaling.
        /// </summary>
        public static unsafe void MulC_I(Single val, Single[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Single* srcDst_ = srcDst) MulC_I(val, srcDst_, len);
        }

        /// <summary>
        /// Scales len doubles in place by val.
        /// </summary>
        public static unsafe void MulC_I(Double val, Double* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsMulC_64f_I(val, pSrcDst, len);
        }

        /// <summary>
        /// Length-checked double in-place scaling.
        /// </summary>
        public static unsafe void MulC_I(Double val, Double[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed(Double* srcDst_ = srcDst) MulC_I(val, srcDst_, len);
        }

        /// <summary>
        /// Complex in-place scaling by an Ipp64fc constant.
        /// </summary>
        public static unsafe void MulC_I(Ipp64fc val, Ipp64fc* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsMulC_64fc_I(val, pSrcDst, len);
        }

        /// <summary>
        /// Length-checked complex in-place scaling.
        /// </summary>
        public static unsafe void MulC_I(Ipp64fc val, Ipp64fc[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Ipp64fc* srcDst_ = srcDst) MulC_I(val, srcDst_, len);
        }

        /// <summary>
        /// After the call pSrcDst holds the element-wise product: src 2, 3 and srcDst 4, 5 become
        /// 8, 15.
        /// </summary>
        public static unsafe void Mul_I(Double* pSrc, Double* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsMul_64f_I(pSrc, pSrcDst, len);
        }

        /// <summary>
        /// Checks src before srcDst, so when both are too short the exception names src.
        /// </summary>
        public static unsafe void Mul_I(Double[] src, Double[] srcDst, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed(Double* src_ = src, srcDst_ = srcDst) Mul_I(src_, srcDst_, len);
        }

        /// <summary>
        /// Pins both backing arrays in one fixed statement and offsets each pointer by its
        /// segment's Offset.
        /// </summary>
        public static unsafe void Mul_I(ArraySegment<Double> src, ArraySegment<Double> srcDst, Int32 len)
        {
            if (len > src.Count) throw new ArgumentOutOfRangeException("src");
            if (len > srcDst.Count) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* src_ = src.Array, srcDst_ = srcDst.Array)
                Mul_I(src_ + src.Offset, srcDst_ + srcDst.Offset, len);
        }

        /// <summary>
        /// Complex element-wise in-place multiply.
        /// </summary>
        public static unsafe void Mul_I(Ipp64fc* pSrc, Ipp64fc* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsMul_64fc_I(pSrc, pSrcDst, len);
        }

        /// <summary>
        /// Length-checked complex element-wise multiply.
        /// </summary>
        public static unsafe void Mul_I(Ipp64fc[] src, Ipp64fc[] srcDst, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed(Ipp64fc* src_ = src, srcDst_ = srcDst) Mul_I(src_, srcDst_, len);
        }

        /// <summary>
        /// Multiplies by a System.Numerics.Complex constant passed by value.
        /// </summary>
        public static unsafe void MulC(Complex* pSrc, Complex val, Complex* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsMulC_64fc(pSrc, val, pDst, len);
        }

        /// <summary>
        /// Checks both Complex arrays, then pins them together in one fixed statement.
        /// </summary>
        public static unsafe void MulC(Complex[] src, Complex val, Complex[] dst, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed (Complex* src_ = src, dst_ = dst)
            {
                MulC(src_, val, dst_, len);
            }
        }

        /// <summary>
        /// Divides each of len values by val into pDst: src 6, 9 with val 3 gives 2, 3.
        /// </summary>
        public static unsafe void DivC(Double* pSrc, Double val, Double* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsDivC_64f(pSrc, val, pDst, len);
        }

        /// <summary>
        /// Checks src before dst, then pins and forwards.
        /// </summary>
        public static unsafe void DivC(Double[] src, Double val, Double[] dst, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed (Double* src_ = src, dst_ = dst)
            {
                DivC(src_, val, dst_, len);
            }
        }

        /// <summary>
        /// In-place division by a constant.
        /// </summary>
        public static unsafe void DivC_I(Double val, Double* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsDivC_64f_I(val, pSrcDst, len);
        }

        /// <summary>
        /// Length-checked in-place division.
        /// </summary>
        public static unsafe void DivC_I(Double val, Double[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst) DivC_I(val, srcDst_, len);
        }

        /// <summary>
        /// Replaces each value with its natural logarithm, so e becomes 1.
        /// </summary>
        public static unsafe void Ln_I(Double* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsLn_64f_I(pSrcDst, len);
        }

        /// <summary>
        /// Rejects a len beyond the array, then logs in place.
        /// </summary>
        public static unsafe void Ln_I(Double[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst) Ln_I(srcDst_, len);
        }

        /// <summary>
        /// Replaces each value with its magnitude, so -3 becomes 3.
        /// </summary>
        public static unsafe void Abs_I(Double* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsAbs_64f_I(pSrcDst, len);
        }

        /// <summary>
        /// Length-checked in-place absolute value.
        /// </summary>
        public static unsafe void Abs_I(Double[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst) Abs_I(srcDst_, len);
        }
        #endregion

        #region Dotproduct

        /// <summary>
        /// Pins dp so the native sum is written into the caller's variable: src1 1, 2 and src2 3, 4
        /// give 1*3 + 2*4 = 11.
        /// </summary>
        public static unsafe void DotProd(Double* pSrc1, Double* pSrc2, Int32 len, ref Double dp)
        {
            Status result = Status.StsNoErr;
            fixed (Double* dp_ = &dp)
            {
                result = ippsDotProd_64f(pSrc1, pSrc2, len, dp_);
            }
        }

        /// <summary>
        /// Checks len against both arrays before pinning them.
        /// </summary>
        public static unsafe void DotProd(Double[] src1, Double[] src2, Int32 len, ref Double dp)
        {
            if (len > src1.Length) throw new ArgumentOutOfRangeException("src1");
            if (len > src2.Length) throw new ArgumentOutOfRangeException("src2");
            fixed(Double* src1_ = src1, src2_ = src2) DotProd(src1_, src2_, len, ref dp);
        }

        /// <summary>
        /// Segment form: the pointers are shifted by each Offset, and len is checked against each
        /// Count.
        /// </summary>
        public static unsafe void DotProd(ArraySegment<Double> src1, ArraySegment<Double> src2, Int32 len, ref Double dp)
        {
            if (len > src1.Count) throw new ArgumentOutOfRangeException("src1");
			if (len > src2.Count) throw new ArgumentOutOfRangeException("src2");
            fixed (Double* src1_ = src1.Array, src2_ = src2.Array)
                DotProd(src1_ + src1.Offset, src2_ + src2.Offset, len, ref dp);
        }

        /// <summary>
        /// Each double scales its complex partner and the products are summed: src1 2 with src2
        /// 1+1i gives 2+2i.
        /// </summary>
        public static unsafe void DotProd(Double* pSrc1, Complex* pSrc2, Int32 len, ref Complex dp)
        {
            Status result = Status.StsNoErr;
            fixed(Complex* dp_ = &dp)
            {
                result = ippsDotProd_64f64fc(pSrc1, pSrc2, len, dp_);
            }
        }

        /// <summary>
        /// Uses two stacked fixed statements because the arrays hold different element types.
        /// </summary>
        public static unsafe void DotProd(Double[] src1, Complex[] src2, Int32 len, ref Complex dp)
        {
            if (len > src1.Length) throw new ArgumentOutOfRangeException("src1");
            if (len > src2.Length) throw new ArgumentOutOfRangeException("src2");
            fixed (Double* src1_ = src1) fixed (Complex* src2_ = src2) DotProd(src1_, src2_, len, ref dp);
        }
        #endregion

        #region Conversion

        /// <summary>
        /// Widens len floats to doubles; every float value is exactly representable as a double.
        /// </summary>
        public static unsafe void Convert(Single* pSrc, Double* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsConvert_32f64f(pSrc, pDst, len);
        }

        /// <summary>
        /// Checks both arrays, then pins each with its own fixed statement because the types
        /// differ.
        /// </summary>
        public static unsafe void Convert(Single[] src, Double[] dst, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed(Single* src_ = src) fixed(Double* dst_ = dst) Convert(src_, dst_, len);
        }

        /// <summary>
        /// The double ResamplePolyphaseFixed overload uses this to copy resampled floats back into
        /// its double output.
        /// </summary>
        public static unsafe void Convert(ArraySegment<Single> src, ArraySegment<Double> dst, Int32 len)
        {
            if (len > src.Count) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Count) throw new ArgumentOutOfRangeException("dst");
            fixed(Single* src_ = src.Array) fixed(Double* dst_ = dst.Array)
                Convert(src_ + src.Offset, dst_ + dst.Offset, len);
        }

        /// <summary>
        /// Narrows doubles to floats, so 0.1 comes back as the nearest float rather than the exact
        /// double.
        /// </summary>
        public static unsafe void Convert(Double* pSrc, Single* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsConvert_64f32f(pSrc, pDst, len);
        }

        /// <summary>
        /// Length-checked narrowing between arrays.
        /// </summary>
        public static unsafe void Convert(Double[] src, Single[] dst, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed(Double* src_ = src) fixed(Single* dst_ = dst) Convert(src_, dst_, len);
        }

        /// <summary>
        /// The double ResamplePolyphaseFixed overload uses this to move its input and output into
        /// float buffers.
        /// </summary>
        public static unsafe void Convert(ArraySegment<Double> src, ArraySegment<Single> dst, Int32 len)
        {
            if (len > src.Count) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Count) throw new ArgumentOutOfRangeException("dst");
            fixed(Double* src_ = src.Array) fixed(Single* dst_ = dst.Array)
                Convert(src_ + src.Offset, dst_ + dst.Offset, len);
        }

        /// <summary>
        /// Splits each complex value into magnitude and phase: 3+4i gives magnitude 5 and a phase
        /// of about 0.927 radians.
        /// </summary>
        public static unsafe void CartToPolar(Complex* pSrc, Double* pDstMagn, Double* pDstPhase, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsCartToPolar_64fc(pSrc, pDstMagn, pDstPhase, len);
        }

        /// <summary>
        /// Checks len against the source and both output arrays before pinning all three.
        /// </summary>
        public static unsafe void CartToPolar(Complex[] src, Double[] dstMagn, Double[] dstPhase, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dstMagn.Length) throw new ArgumentOutOfRangeException("dstMagn");
            if (len > dstPhase.Length) throw new ArgumentOutOfRangeException("dstPhase");
            fixed (Complex* src_ = src) fixed (Double* dstMagn_ = dstMagn) fixed (Double* dstPhase_ = dstPhase)
                CartToPolar(src_, dstMagn_, dstPhase_, len);
        }

        /// <summary>
        /// Rebuilds complex values from magnitude and phase: magnitude 2 with phase 0 gives 2+0i.
        /// </summary>
        public static unsafe void PolarToCart(Double* pSrcMagn, Double* pSrcPhase, Complex* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsPolarToCart_64fc(pSrcMagn, pSrcPhase, pDst, len);
        }

        /// <summary>
        /// Checks both inputs and the output before pinning.
        /// </summary>
        public static unsafe void PolarToCart(Double[] srcMagn, Double[] srcPhase, Complex[] dst, Int32 len)
        {
            if (len > srcMagn.Length) throw new ArgumentOutOfRangeException("srcMagn");
            if (len > srcPhase.Length) throw new ArgumentOutOfRangeException("srcPhase");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed(Double* srcMagn_ = srcMagn) fixed(Double* srcPhase_ = srcPhase) fixed(Complex* dst_ = dst)
                PolarToCart(srcMagn_, srcPhase_, dst_, len);
        }

        /// <summary>
        /// Pairs real and imaginary arrays into complex values: re 1, 2 and im 3, 4 give 1+3i and
        /// 2+4i.
        /// </summary>
        public static unsafe void RealToCplx(Double* pSrcRe, Double* pSrcIm, Complex* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsRealToCplx_64f(pSrcRe, pSrcIm, pDst, len);
        }

        /// <summary>
        /// Checks the real, imaginary and output arrays in that order.
        /// </summary>
        public static unsafe void RealToCplx(Double[] srcRe, Double[] srcIm, Complex[] dst, Int32 len)
        {
            if (len > srcRe.Length) throw new ArgumentOutOfRangeException("srcRe");
            if (len > srcIm.Length) throw new ArgumentOutOfRangeException("srcIm");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed (Double* srcRe_ = srcRe) fixed (Double* srcIm_ = srcIm) fixed (Complex* dst_ = dst)
                RealToCplx(srcRe_, srcIm_, dst_, len);
        }

        /// <summary>
        /// Writes the conjugates in reverse order: 1+2i, 3+4i becomes 3-4i, 1-2i.
        /// </summary>
        public static unsafe void ConjFlip(Complex* pSrc, Complex* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsConjFlip_64fc(pSrc, pDst, len);
        }

        /// <summary>
        /// Checks both Complex arrays and pins them in one statement.
        /// </summary>
        public static unsafe void ConjFlip(Complex[] src, Complex[] dst, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed(Complex* src_ = src, dst_ = dst) ConjFlip(src_, dst_, len);
        }
        #endregion

        #region Initialize

        /// <summary>
        /// Fills len doubles with val.
        /// </summary>
        public static unsafe void Set(Double val, Double* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsSet_64f(val, pDst, len);
        }

        /// <summary>
        /// Rejects a len beyond dst before filling.
        /// </summary>
        public static unsafe void Set(Double val, Double[] dst, Int32 len)
        {
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed(Double* dst_ = dst) Set(val, dst_, len);
        }

        /// <summary>
        /// Fills len doubles from the segment's Offset, checked against Count.
        /// </summary>
        public static unsafe void Set(Double val, ArraySegment<Double> dst, Int32 len)
        {
            if (len > dst.Count) throw new ArgumentOutOfRangeException("dst");
            fixed(Double* dst_ = dst.Array) Set(val, dst_ + dst.Offset, len);
        }

        /// <summary>
        /// Fills len complex values with val.
        /// </summary>
        public static unsafe void Set(Complex val, Complex* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsSet_64fc(val, pDst, len);
        }

        /// <summary>
        /// Segment form: the pointer is shifted by Offset, and len is checked against Count.
        /// </summary>
        public static unsafe void Set(Complex val, ArraySegment<Complex> dst, Int32 len)
        {
            if (len > dst.Count) throw new ArgumentOutOfRangeException("dst");
            fixed (Complex* dst_ = dst.Array) Set(val, dst_ + dst.Offset, len);
        }

        #endregion

        #region Porting

        /// <summary>
        /// Copies len floats from pSrc to pDst through the native move routine.
        /// </summary>
        public static unsafe void Move(Single* pSrc, Single* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsMove_32f(pSrc, pDst, len);
        }

        /// <summary>
        /// Length-checked float copy between arrays.
        /// </summary>
        public static unsafe void Move(Single[] src, Single[] dst, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed (Single* src_ = src) fixed (Single* dst_ = dst) Move(src_, dst_, len);
        }

        /// <summary>
        /// Segment float copy; each pointer starts at its segment's Offset.
        /// </summary>
        public static unsafe void Move(ArraySegment<Single> src, ArraySegment<Single> dst, Int32 len)
        {
            if (len > src.Count) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Count) throw new ArgumentOutOfRangeException("dst");
            fixed (Single* src_ = src.Array, dst_ = dst.Array)
                Move(src_ + src.Offset, dst_ + dst.Offset, len);
        }

        /// <summary>
        /// Copies len doubles through the native move routine.
        /// </summary>
        public static unsafe void Move(Double* pSrc, Double* pDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsMove_64f(pSrc, pDst, len);
        }

        /// <summary>
        /// Length-checked double copy between arrays.
        /// </summary>
        public static unsafe void Move(Double[] src, Double[] dst, Int32 len)
        {
            if (len > src.Length) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Length) throw new ArgumentOutOfRangeException("dst");
            fixed (Double* src_ = src) fixed (Double* dst_ = dst) Move(src_, dst_, len);
        }

        /// <summary>
        /// Segment double copy, with len checked against both Counts.
        /// </summary>
        public static unsafe void Move(ArraySegment<Double> src, ArraySegment<Double> dst, Int32 len)
        {
            if (len > src.Count) throw new ArgumentOutOfRangeException("src");
            if (len > dst.Count) throw new ArgumentOutOfRangeException("dst");
            fixed (Double* src_ = src.Array, dst_ = dst.Array)
                Move(src_ + src.Offset, dst_ + dst.Offset, len);
        }
        #endregion  
        #region Add Support Functions

        /// <summary>
        /// Forwards to the ippvm import; pDst1 and pDst2 each receive n results.
        /// </summary>
        public static unsafe void SinCos_A26(double* pSrc1, double* pDst1, double* pDst2, int n)
        {
            Status result = Status.StsNoErr;
            result = ippsSinCos_64f_A26(pSrc1, pDst1, pDst2, n);
        }

        /// <summary>
        /// Checks n against all three arrays, input first, before pinning them in one fixed
        /// statement.
        /// </summary>
        public static unsafe void SinCos_A26(double[] src1, double[] dst1, double[] dst2, int n)
        {
            if (n > src1.Length) throw new ArgumentOutOfRangeException("src1");
            if (n > dst1.Length) throw new ArgumentOutOfRangeException("dst1");
            if (n > dst2.Length) throw new ArgumentOutOfRangeException("dst2");
            fixed (double* src1_ = src1, dst1_ = dst1, dst2_ = dst2)
                SinCos_A26(src1_, dst1_, dst2_, n);
        }

        /// <summary>
        /// Same forwarding as SinCos_A26 but to the A50 entry point.
        /// </summary>
        public static unsafe void SinCos_A50(double* pSrc1, double* pDst1, double* pDst2, int n)
        {
            Status result = Status.StsNoErr;
            result = ippsSinCos_64f_A50(pSrc1, pDst1, pDst2, n);
        }

        /// <summary>
        /// Checks all three arrays against n, then pins and forwards.
        /// </summary>
        public static unsafe void SinCos_A50(double[] src1, double[] dst1, double[] dst2, int n)
        {
            if (n > src1.Length) throw new ArgumentOutOfRangeException("src1");
            if (n > dst1.Length) throw new ArgumentOutOfRangeException("dst1");
            if (n > dst2.Length) throw new ArgumentOutOfRangeException("dst2");
            fixed (double* src1_ = src1, dst1_ = dst1, dst2_ = dst2)
                SinCos_A50(src1_, dst1_, dst2_, n);
        }
        #endregion

        #region Windowing

        /// <summary>
        /// Applies a Bartlett window in place to the first len floats; with len 5 the weights are
        /// 0, 0.5, 1, 0.5, 0.
        /// </summary>
        public static unsafe void WinBartlett_I(Single* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsWinBartlett_32f_I(pSrcDst, len);
        }

        /// <summary>
        /// Rejects a len beyond the array before windowing.
        /// </summary>
        public static unsafe void WinBartlett_I(Single[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Single* srcDst_ = srcDst) WinBartlett_I(srcDst_, len);
        }

        /// <summary>
        /// Windows len floats starting at the segment's Offset.
        /// </summary>
        public static unsafe void WinBartlett_I(ArraySegment<Single> srcDst, Int32 len)
        {
            if (len > srcDst.Count) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Single* srcDst_ = srcDst.Array) WinBartlett_I(srcDst_ + srcDst.Offset, len);
        }

        /// <summary>
        /// Double Bartlett window in place.
        /// </summary>
        public static unsafe void WinBartlett_I(Double* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsWinBartlett_64f_I(pSrcDst, len);
        }

        /// <summary>
        /// Length-checked double Bartlett.
        /// </summary>
        public static unsafe void WinBartlett_I(Double[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst) WinBartlett_I(srcDst_, len);
        }

        /// <summary>
        /// Segment double Bartlett, checked against Count.
        /// </summary>
        public static unsafe void WinBartlett_I(ArraySegment<Double> srcDst, Int32 len)
        {
            if (len > srcDst.Count) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst.Array) WinBartlett_I(srcDst_ + srcDst.Offset, len);
        }

        /// <summary>
        /// Applies a Blackman window, shaped by alpha, to the first len floats in place.
        /// </summary>
        public static unsafe void WinBlackman_I(Single* pSrcDst, Int32 len, Single alpha)
        {
            Status result = Status.StsNoErr;
            result = ippsWinBlackman_32f_I(pSrcDst, len, alpha);
        }

        /// <summary>
        /// Length-checked float Blackman.
        /// </summary>
        public static unsafe void WinBlackman_I(Single[] srcDst, Int32 len, Single alpha)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Single* srcDst_ = srcDst) WinBlackman_I(srcDst_, len, alpha);
        }

        /// <summary>
        /// Segment float Blackman starting at Offset.
        /// </summary>
        public static unsafe void WinBlackman_I(ArraySegment<Single> srcDst, Int32 len, Single alpha)
        {
            if (len > srcDst.Count) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Single* srcDst_ = srcDst.Array) WinBlackman_I(srcDst_ + srcDst.Offset, len, alpha);
        }

        /// <summary>
        /// Double Blackman window; alpha is passed through unchanged.
        /// </summary>
        public static unsafe void WinBlackman_I(Double* pSrcDst, Int32 len, Double alpha)
        {
            Status result = Status.StsNoErr;
            result = ippsWinBlackman_64f_I(pSrcDst, len, alpha);
        }

        /// <summary>
        /// Length-checked double Blackman.
        /// </summary>
        public static unsafe void WinBlackman_I(Double[] srcDst, Int32 len, Double alpha)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst) WinBlackman_I(srcDst_, len, alpha);
        }

        /// <summary>
        /// Segment double Blackman.
        /// </summary>
        public static unsafe void WinBlackman_I(ArraySegment<Double> srcDst, Int32 len, Double alpha)
        {
            if (len > srcDst.Count) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst.Array) WinBlackman_I(srcDst_ + srcDst.Offset, len, alpha);
        }

        /// <summary>
        /// Hamming window in place: the end weights are 0.08 rather than 0, and the middle weight
        /// of an odd length is 1.
        /// </summary>
        public static unsafe void WinHamming_I(Single* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsWinHamming_32f_I(pSrcDst, len);
        }

        /// <summary>
        /// Length-checked float Hamming.
        /// </summary>
        public static unsafe void WinHamming_I(Single[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Single* srcDst_ = srcDst) WinHamming_I(srcDst_, len);
        }

        /// <summary>
        /// Segment float Hamming.
        /// </summary>
        public static unsafe void WinHamming_I(ArraySegment<Single> srcDst, Int32 len)
        {
            if (len > srcDst.Count) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Single* srcDst_ = srcDst.Array) WinHamming_I(srcDst_ + srcDst.Offset, len);
        }

        /// <summary>
        /// Double Hamming window in place.
        /// </summary>
        public static unsafe void WinHamming_I(Double* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsWinHamming_64f_I(pSrcDst, len);
        }

        /// <summary>
        /// Length-checked double Hamming.
        /// </summary>
        public static unsafe void WinHamming_I(Double[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst) WinHamming_I(srcDst_, len);
        }

        /// <summary>
        /// Segment double Hamming.
        /// </summary>
        public static unsafe void WinHamming_I(ArraySegment<Double> srcDst, Int32 len)
        {
            if (len > srcDst.Count) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst.Array) WinHamming_I(srcDst_ + srcDst.Offset, len);
        }

        /// <summary>
        /// Hann window in place: with len 5 the weights are 0, 0.5, 1, 0.5, 0, so the first and
        /// last samples are zeroed.
        /// </summary>
        public static unsafe void WinHann_I(Single* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsWinHann_32f_I(pSrcDst, len);
        }

        /// <summary>
        /// Length-checked float Hann.
        /// </summary>
        public static unsafe void WinHann_I(Single[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Single* srcDst_ = srcDst) WinHann_I(srcDst_, len);
        }

        /// <summary>
        /// Segment float Hann starting at Offset.
        /// </summary>
        public static unsafe void WinHann_I(ArraySegment<Single> srcDst, Int32 len)
        {
            if (len > srcDst.Count) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Single* srcDst_ = srcDst.Array) WinHann_I(srcDst_ + srcDst.Offset, len);
        }

        /// <summary>
        /// Double Hann window in place.
        /// </summary>
        public static unsafe void WinHann_I(Double* pSrcDst, Int32 len)
        {
            Status result = Status.StsNoErr;
            result = ippsWinHann_64f_I(pSrcDst, len);
        }

        /// <summary>
        /// Length-checked double Hann.
        /// </summary>
        public static unsafe void WinHann_I(Double[] srcDst, Int32 len)
        {
            if (len > srcDst.Length) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst) WinHann_I(srcDst_, len);
        }

        /// <summary>
        /// Segment double Hann, checked against Count.
        /// </summary>
        public static unsafe void WinHann_I(ArraySegment<Double> srcDst, Int32 len)
        {
            if (len > srcDst.Count) throw new ArgumentOutOfRangeException("srcDst");
            fixed (Double* srcDst_ = srcDst.Array) WinHann_I(srcDst_ + srcDst.Offset, len);
        }
        #endregion
        #endregion
    }
}
