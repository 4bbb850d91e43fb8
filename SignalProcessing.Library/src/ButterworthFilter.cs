/*
 * Digital Butterworth band-pass filter of one CPB band, designed by the bilinear transform: an
 * analog low-pass prototype of order/2 poles is shifted onto the pre-warped band edges, which gives
 * order poles, cascaded as order/2 second-order sections with zeros at DC and Nyquist. Each section
 * is scaled to unit gain at the band centre. The section states carry over between Compute calls,
 * so a signal can be filtered block by block.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace SignalProcessing.Library
{
    internal class ButterworthFilter
    {
        private readonly List<BiQuad> _sections = new List<BiQuad>();
        private double[,] _state;

        /// <summary>
        /// Centre frequency of the band (Hz): the geometric mean of its edges.
        /// </summary>
        public double fc { get; private set; }
        public double[] Input { set; get; }
        public double[] Output { get; private set; }

        public ButterworthFilter(FilterTypes filterType, int order, double fLow, double fHigh, double fs)
        {
            if (filterType != FilterTypes.Bandpass)
                throw new NotSupportedException("Only the band-pass Butterworth filter is available.");
            fc = Math.Sqrt(fLow * fHigh);
            double w1 = 2 * fs * Math.Tan(Math.PI * fLow / fs);
            double w2 = 2 * fs * Math.Tan(Math.PI * fHigh / fs);
            double w0 = Math.Sqrt(w1 * w2), bw = w2 - w1;
            Complex z0 = Complex.FromPolarCoordinates(1, 2 * Math.Atan(w0 / (2 * fs)));
            int n = Math.Max(1, order / 2);
            for (int k = 0; k < n; k++)
            {
                Complex p = Complex.FromPolarCoordinates(1, Math.PI * (2 * k + n + 1) / (2.0 * n));
                if (p.Imaginary < -1e-12) continue;
                Complex h = p * bw / 2, r = Complex.Sqrt(h * h - w0 * w0);
                if (Math.Abs(p.Imaginary) <= 1e-12) AddSection(Bilinear(h + r, fs), z0);
                else
                {
                    AddSection(Bilinear(h + r, fs), z0);
                    AddSection(Bilinear(h - r, fs), z0);
                }
            }
        }

        private static Complex Bilinear(Complex s, double fs) { return (2 * fs + s) / (2 * fs - s); }

        // One section: zeros at z = 1 and z = -1, the pole pz and its conjugate, unit gain at z0.
        private void AddSection(Complex pz, Complex z0)
        {
            double a1 = -2 * pz.Real, a2 = pz.Magnitude * pz.Magnitude;
            Complex zi = 1 / z0;
            double g = 1 / ((1 - zi * zi) / (1 + a1 * zi + a2 * zi * zi)).Magnitude;
            _sections.Add(new BiQuad(0, -1, a1, a2) { b0 = g, b2 = -g });
        }

        public void Init()
        {
            _state = new double[_sections.Count, 2];
        }

        /// <summary>
        /// Filters Input into Output (transposed direct form II, sections in cascade).
        /// </summary>
        public void Compute()
        {
            if (_state == null) Init();
            double[] y = (double[])Input.Clone();
            for (int s = 0; s < _sections.Count; s++)
            {
                BiQuad q = _sections[s];
                double d1 = _state[s, 0], d2 = _state[s, 1];
                for (int i = 0; i < y.Length; i++)
                {
                    double x = y[i], o = q.b0 * x + d1;
                    d1 = q.b1 * x - q.a1 * o + d2;
                    d2 = q.b2 * x - q.a2 * o;
                    y[i] = o;
                }
                _state[s, 0] = d1;
                _state[s, 1] = d2;
            }
            Output = y;
        }

        public void Free()
        {
            _state = null;
            Output = null;
        }
    }
}
