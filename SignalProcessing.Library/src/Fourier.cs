/*
 * Wraps Intel IPP real transforms for one fixed record length. The constructor uses the fast FFT
 * when the length is an exact power of two and the general DFT otherwise. It then creates the
 * matching spec and a native work buffer sized from that spec. Dispose or the finalizer frees both
 * exactly once, using the same flag to pick which spec to release.
 */
using System;

namespace SignalProcessing.Library
{
    class Fourier : IDisposable
    {
        #region Fourier Wrapper
        int m_recordSize;
        public int RecordSize { get { return m_recordSize; } }

        int m_destinationRecordSize;
        public int SpectrumSize { get { return m_destinationRecordSize; } }

        unsafe byte* m_pBuffer;
        bool m_isFft;
        #endregion

        #region Ipp FFT and DFT code
        Ipp.Wrapper.DFTSpec_R_64f m_dftState = new Ipp.Wrapper.DFTSpec_R_64f();
        Ipp.Wrapper.FFTSpec_R_64f m_fftState = new Ipp.Wrapper.FFTSpec_R_64f();
        bool m_isDisposed = false;

        public Fourier(int recordSize)
            : this(recordSize, Ipp.Wrapper.FourierNormalizationMode.ForwardNoNormalization_and_InvereNormalized, Ipp.Wrapper.HintAlgorithm.Accurate)
        { }

        public Fourier(int recordSize, Ipp.Wrapper.FourierNormalizationMode normalization)
            : this(recordSize, normalization, Ipp.Wrapper.HintAlgorithm.Accurate)
        { }

        public Fourier(int recordSize, Ipp.Wrapper.HintAlgorithm hint)
            : this(recordSize, Ipp.Wrapper.FourierNormalizationMode.ForwardNoNormalization_and_InvereNormalized, hint)
        { }

        public unsafe Fourier(int recordSize, Ipp.Wrapper.FourierNormalizationMode normalization, Ipp.Wrapper.HintAlgorithm hint)
        {
            if (!(recordSize > 0)) throw new ArgumentOutOfRangeException("recordSize", "Must be greater than 0");
            m_recordSize = recordSize;
            // Number of spectrum bins for a real input: for example, 8 samples give 8/2+1 = 5 bins
            // and 7 samples give (7-1)/2+1 = 4.
            if (recordSize % 2 == 0)
                m_destinationRecordSize = recordSize / 2 + 1;
            else
                m_destinationRecordSize = (recordSize - 1) / 2 + 1;

            double log2Size = Math.Log(recordSize, 2);
            int bufferSize = 0;
            // Adding 0.00001 before truncating keeps a log2 such as 9.9999999 for 1024 from
            // becoming 9. For 1000, log2 is about 9.97, which truncates to 9 and fails the
            // tolerance test, so the DFT is used.
            int log2SizeRounded = (int)(log2Size + 0.00001);
            m_isFft = Math.Abs(log2Size - (double)log2SizeRounded) <= 0.00001;
            if (m_isFft)
            {
                Ipp.Wrapper.IppWrapper.ippsFFTInitAlloc_R_64f(ref m_fftState, log2SizeRounded, (int)normalization, hint);
                Ipp.Wrapper.IppWrapper.FFTGetBufSize_R(m_fftState, ref bufferSize);
            }
            else
            {
                Ipp.Wrapper.IppWrapper.ippsDFTInitAlloc_R_64f(ref m_dftState, recordSize, (int)normalization, hint);
                Ipp.Wrapper.IppWrapper.DFTGetBufSize_R(m_dftState, ref bufferSize);
            }

            // Allocated after the spec because the spec supplies the buffer size.
            m_pBuffer = Ipp.Wrapper.IppWrapper.ippsMalloc_8u(bufferSize);
        }


        /// <summary>
        /// Inverse transform of the spectrum (bins 0..RecordSize/2, read in CCS layout) into real
        /// samples.
        /// </summary>
        public unsafe void Inverse(System.Numerics.Complex[] spectrum, double[] time)
        {
            fixed (System.Numerics.Complex* s = spectrum)
            fixed (double* t = time)
            {
                if (m_isFft)
                    Ipp.Wrapper.IppWrapper.ippsFFTInv_CCSToR_64f((double*)s, t, m_fftState, m_pBuffer);
                else
                    Ipp.Wrapper.IppWrapper.ippsDFTInv_CCSToR_64f((double*)s, t, m_dftState, m_pBuffer);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Fourier()
        {
            Dispose(false);
        }

        private unsafe void Dispose(bool disposing)
        {
            if (m_isDisposed)
                return;

            // Set before freeing, so a later Dispose or finalizer call returns early and never
            // frees twice.
            m_isDisposed = true;
            if (disposing)
            {
            }

            if (m_isFft)
                Ipp.Wrapper.IppWrapper.ippsFFTFree_R_64f(m_fftState);
            else
                Ipp.Wrapper.IppWrapper.ippsDFTFree_R_64f(m_dftState);

            Ipp.Wrapper.IppWrapper.ippsFree(m_pBuffer);
        }
        #endregion 
    }
}
