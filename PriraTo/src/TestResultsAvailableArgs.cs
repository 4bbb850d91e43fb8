/*
 * Event data that carries one set of spectral results: the frequency axis, autospectrum, cross
 * spectrum, phase-assigned spectrum, FRF and coherence. The constructor keeps the given arrays by
 * reference. For each of the three complex inputs that is non-null, it precomputes amplitude and
 * phase arrays through SpectrumUtility. A null complex input leaves its amplitude and phase fields
 * null as well.
 */
using System;
using SignalProcessing.Library;

namespace PriraTo
{
    public class TestResultsAvailableArgs : EventArgs 
    {
        /// <summary>
        /// readonly fixes only the references; the array contents are shared with the caller and
        /// can still change.
        /// </summary>
        public readonly double[] FrequencyAxis;
        public readonly double[,] AutoSpectrum;
        public readonly System.Numerics.Complex[,] CrossSpectrum;
        public readonly double[,] CrossSpectrummAmplitude;
        public readonly double[,] CrossSpectrumPhase;
        public readonly System.Numerics.Complex[,] PhaseAssignedSpectrum;
        public readonly double[,] PhaseAssignedSpectrumAmplitude;
        public readonly double[,] PhaseAssignedSpectrumPhase;
        public readonly System.Numerics.Complex[,] Frf;
        public readonly double[,] FrfAmplitude;
        public readonly double[,] FrfPhase;
        public readonly double[,] Coherence;

        public TestResultsAvailableArgs(double[] frequencyAxis, double[,] autoSpectrum, System.Numerics.Complex[,] crossSpectrum, 
            System.Numerics.Complex[,] phaseAssignedSpectrum, System.Numerics.Complex[,] frf, double[,] coherence)
        {
            FrequencyAxis = frequencyAxis;
            AutoSpectrum = autoSpectrum;
            CrossSpectrum = crossSpectrum;
            if (crossSpectrum != null)
            {
                CrossSpectrummAmplitude = SpectrumUtility.GetAmplitude(crossSpectrum);
                CrossSpectrumPhase = SpectrumUtility.GetPhase(crossSpectrum);
            }
            PhaseAssignedSpectrum = phaseAssignedSpectrum;
            if(phaseAssignedSpectrum != null)
            {
                PhaseAssignedSpectrumAmplitude = SpectrumUtility.GetAmplitude(phaseAssignedSpectrum);
                PhaseAssignedSpectrumPhase = SpectrumUtility.GetPhase(phaseAssignedSpectrum);
            }
            Frf = frf;
            if (frf != null)
            {
                FrfAmplitude = SpectrumUtility.GetAmplitude(frf);
                FrfPhase = SpectrumUtility.GetPhase(frf);
            }
            Coherence = coherence;
        }

    }
}
