using System;
using NAudio.Wave;

namespace PriraTo
{
    /// <summary>
    /// Mono unit-amplitude sine source for the step-sine generator. Setting Frequency starts a
    /// glide: the instantaneous frequency (CurrentPhaseStep, Hz) moves linearly to the new value
    /// over PortamentoTime seconds, and the phase stays continuous across steps.
    /// </summary>
    class SineWaveProvider : ISampleProvider
    {
        private readonly int _sampleRate;
        private double _phase;
        private double _glideStep;

        public SineWaveProvider(double frequency, int sampleRate)
        {
            _sampleRate = sampleRate;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
            Frequency = frequency;
            CurrentPhaseStep = frequency;
        }

        public WaveFormat WaveFormat { get; private set; }

        private double _frequency;
        public double Frequency
        {
            get { return _frequency; }
            set
            {
                _frequency = value;
                double samples = PortamentoTime * _sampleRate;
                _glideStep = samples >= 1 ? (value - CurrentPhaseStep) / samples : double.PositiveInfinity;
            }
        }

        public double CurrentPhaseStep { get; set; }

        public double PortamentoTime { get; set; }

        public int Read(float[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                double remaining = _frequency - CurrentPhaseStep;
                if (Math.Abs(remaining) <= Math.Abs(_glideStep)) CurrentPhaseStep = _frequency;
                else CurrentPhaseStep += _glideStep;
                buffer[offset + i] = (float)Math.Sin(_phase);
                _phase = (_phase + 2 * Math.PI * CurrentPhaseStep / _sampleRate) % (2 * Math.PI);
            }
            return count;
        }
    }
}
