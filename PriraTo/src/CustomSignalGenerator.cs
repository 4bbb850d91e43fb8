/*
 * Produces an endless IEEE-float audio stream for NAudio. Each sample is white noise, pink noise,
 * a fixed sine or a repeating linear or logarithmic sine sweep, chosen by GenSignalType. Read
 * computes one value per frame from the public settings and copies it to all channels. The counter
 * nSample persists between Read calls and is shared by the sine and sweep modes, so switching mode
 * mid-stream continues from the count already reached.
 */
using NAudio.Wave;
using MathNet.Numerics.Distributions;
using System;

namespace PriraTo
{
    internal class CustomSignalGenerator : ISampleProvider
    {

        private readonly WaveFormat waveFormat;

        public WaveFormat WaveFormat => waveFormat;

        private const double TwoPi = 2 * Math.PI;

        public GeneratorSignalType GenSignalType 
        { 
            get; 
            set; 
        
        }
  
        public ScanningModeType ScanModeType
        {
            get;
            set;

        }

        public double Frequency
        {
            get;
            set;
        }

        public double FrequencyStart
        {
            get;
            set;
        }

        /// <summary>
        /// Math.Log gives -Infinity for 0 and NaN for negatives, so logarithmic sweeps need
        /// FrequencyStart and FrequencyEnd above zero.
        /// </summary>
        public double FrequencyStartLog
        {
            get
            {
                return Math.Log(FrequencyStart);
            }
        }

        public double FrequencyEnd
        {
            get;
            set;
        }

        public double FrequencyEndLog
        {
            get
            {
                return Math.Log(FrequencyEnd);
            }
        }

        public double SweepLengthSecs
        {
            get;
            set;
        }

        public double Gain
        {
            get;
            set;
        }

        /// <summary>
        /// Reports the instantaneous sweep frequency f, which only changes in Sweep mode; the
        /// setter discards its value.
        /// </summary>
        public double CurrentFrequency
        {
            get
            {
                return f;
            }
            private set
            {

            }
        }

        private double f;

        private readonly Normal normalDist = new Normal(0, 1);
        /// <summary>
        /// Pink filter state: slots 0 to 5 hold filter outputs and slot 6 holds a scaled copy of
        /// the previous white sample.
        /// </summary>
        private readonly double[] pinkNoiseBuffer = new double[7];

        private int nSample;
        private double phi;


        /// <summary>
        /// Starts as a 1000 Hz sine at unit gain; sweep start, end and length stay 0 and must be
        /// set before Sweep is used.
        /// </summary>
        public CustomSignalGenerator(int sampleRate, int channelsNumber)
        {
            waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channelsNumber);
            GenSignalType = GeneratorSignalType.Sine;
            Frequency = 1000;
            Gain = 1;
        }

        public CustomSignalGenerator()
            : this(96000, 1)
        {
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int outIndex = offset;
            double cyclicFrequency;
            double nextSampleFull;

            // count is in floats, so count / Channels frames are produced; for example, 960 floats
            // in stereo give 480 frames.
            for (int n = 0; n < count / waveFormat.Channels; n++)
            {

                switch (GenSignalType)
                {
                    case GeneratorSignalType.White:
                        {
                            // Standard normal samples are unbounded, so even at Gain 1 some values
                            // fall outside ±1.
                            nextSampleFull = Gain * normalDist.Sample();
                            break;
                        }

                    case GeneratorSignalType.Pink:
                        {
                            double white = normalDist.Sample();
                            pinkNoiseBuffer[0] = 0.99886 * pinkNoiseBuffer[0] + white * 0.0555179;
                            pinkNoiseBuffer[1] = 0.99332 * pinkNoiseBuffer[1] + white * 0.0750759;
                            pinkNoiseBuffer[2] = 0.96900 * pinkNoiseBuffer[2] + white * 0.1538520;
                            pinkNoiseBuffer[3] = 0.86650 * pinkNoiseBuffer[3] + white * 0.3104856;
                            pinkNoiseBuffer[4] = 0.55000 * pinkNoiseBuffer[4] + white * 0.5329522;
                            pinkNoiseBuffer[5] = -0.7616 * pinkNoiseBuffer[5] - white * 0.0168980;
                            // Adds the six filter outputs, the term delayed from the previous
                            // sample and a direct white term; the division by 5 then lowers the
                            // level.
                            double pink = pinkNoiseBuffer[0] + pinkNoiseBuffer[1] + pinkNoiseBuffer[2] + pinkNoiseBuffer[3] + pinkNoiseBuffer[4] + pinkNoiseBuffer[5] + pinkNoiseBuffer[6] + white * 0.5362;
                            pinkNoiseBuffer[6] = white * 0.115926;
                            nextSampleFull = Gain * (pink / 5);
                            break;
                        }


                    case GeneratorSignalType.Sine:
                        {
                            // The phase is recomputed from nSample on each sample; a 1000 Hz tone
                            // at 96000 Hz advances 2π·1000/96000 ≈ 0.0654 rad per sample, which is
                            // 96 samples per cycle.
                            cyclicFrequency = TwoPi * Frequency / waveFormat.SampleRate;
                            nextSampleFull = Gain * Math.Sin(nSample * cyclicFrequency);
                            nSample++;
                            break;
                        }

                    case GeneratorSignalType.Sweep:
                        {
                            switch (ScanModeType)
                            {
                                case ScanningModeType.Linear:
                                    // For a 20 to 20000 Hz sweep over 1 s at 96000 Hz, f rises by
                                    // 19980/96000 ≈ 0.208 Hz per sample.
                                    f = FrequencyStart + nSample * (FrequencyEnd - FrequencyStart) / (SweepLengthSecs * waveFormat.SampleRate);
                                    break;
                                case ScanningModeType.Logarithmic:
                                    // Interpolates in log space; with the same settings, nSample
                                    // 48000 gives √(20·20000) ≈ 632 Hz.
                                    f = Math.Exp(FrequencyStartLog + nSample * (FrequencyEndLog - FrequencyStartLog) / (SweepLengthSecs * waveFormat.SampleRate));
                                    break;
                                default:
                                    f = Math.Exp(FrequencyStartLog + nSample * (FrequencyEndLog - FrequencyStartLog) / (SweepLengthSecs * waveFormat.SampleRate));
                                    break;                                    
                            }                                
                            cyclicFrequency = TwoPi * f / waveFormat.SampleRate;   
                            // The phase is accumulated step by step, so the waveform stays
                            // continuous while f changes every sample.
                            phi = phi + cyclicFrequency;                            
                            nextSampleFull = Gain * Math.Sin(phi);                            
                            nSample++;
                            // Once the count passes the sweep length, the counter and phase return
                            // to 0 and the sweep restarts at FrequencyStart.
                            if (nSample > SweepLengthSecs * waveFormat.SampleRate)
                            {
                                nSample = 0;
                                phi = 0;
                            }
                            break;
                        }

                    default:
                        nextSampleFull = 0;
                        break;
                }
                
                for (int ch = 0; ch < waveFormat.Channels; ch++)
                {
                    buffer[outIndex++] = (float)nextSampleFull;                    
                }
            }
            // Always reports the full count as read, so the stream never signals its end.
            return count;
        }      
    
    }
}
