/*
 * Phase-assigned spectrum: the power magnitude of each bin taken from the autospectrum, with the
 * phase of the cross-spectrum (or FRF) against the reference channel, or zero phase without one.
 */
using MathNet.Numerics.LinearAlgebra;
using System;
using System.Numerics;

namespace SignalProcessing.Library
{
    internal static class Utility
    {
        public static Vector<Complex> CalculatePhaseAssignedSpectrum(Vector<double> autoSpectrum)
        {
            return Vector<Complex>.Build.Dense(autoSpectrum.Count, i => new Complex(autoSpectrum[i], 0));
        }

        public static Vector<Complex> CalculatePhaseAssignedSpectrum(Vector<double> autoSpectrum, Vector<Complex> crossSpectrum)
        {
            return Vector<Complex>.Build.Dense(autoSpectrum.Count, i => Complex.FromPolarCoordinates(autoSpectrum[i], crossSpectrum[i].Phase));
        }
    }
}
