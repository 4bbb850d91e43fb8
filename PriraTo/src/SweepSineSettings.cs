using System;

namespace PriraTo
{
    /// <summary>
    /// Settings for one swept-sine generator output; the parameterless constructor uses 0.001 s
    /// fades while the other constructor defaults fades to 1.
    /// </summary>
    public class SweepSineSettings
    {
        private double _startfrequency;
        private double _endfrequency;
        public double Level { get; set; }
        public double StartFrequency 
        { 
            get
            {
                return _startfrequency;
            }
            set
            {
                _startfrequency = value;
            }
        }
        public double EndFrequency 
        { 
            get
            {
                return _endfrequency;
            }
            // A value equal to the current start frequency is silently ignored, so EndFrequency
            // keeps its previous value. Set StartFrequency first, because the check compares
            // against whatever start is stored at that moment.
            set
            {
                if (value != _startfrequency)
                {
                    _endfrequency = value;
                }
            }
        }
        public ScanningModeType SweepMode { get; set; }
        public double SweepTime { get; set; }
        public int Repetitions {get;set;}
        public double Silence {get;set;}
        public FadeType FadeMode {get;set;}
        public double FadeIn {get;set;}
        public double FadeOut {get;set;}
        
        /// <summary>
        /// The defaults are 0.01 level, 20 Hz to 20 kHz linear over 60 s, no repetitions, no
        /// silence, and 1 ms cosine fades.
        /// </summary>
        public SweepSineSettings()
        {
            this.Level = 0.01;
            // Start must be assigned before end, because the EndFrequency setter compares against
            // the stored start.
            this.StartFrequency=20;
            this.EndFrequency=20000;
            this.SweepMode = ScanningModeType.Linear;
            this.SweepTime=60;
            this.Repetitions=0;
            this.Silence=0;
            this.FadeMode=FadeType.Cosine;
            this.FadeIn = 0.001;
            this.FadeOut = 0.001;
        }
        /// <summary>
        /// Sweepsine settings constructor
        /// </summary>
        /// <param name="level">Level in Volt eg. 1V</param>
        /// <param name="startfrequency">Start Frequency of the sweep in Hz</param>
        /// <param name="endfrequency">End Frequency of the sweep in Hz</param>
        /// <param name="sweepmode">Sweep Mode Type, either Linear of Exponential</param>
        /// <param name="sweeptime">Duration of the swipe in seconds</param>
        /// <param name="repetitions">Number of repitions for the sweep</param>
        /// <param name="silence">Additional Silence in seconds at the end of the sweep</param>
        /// <param name="fademode">Fade Mode Type, either Linear or Cosine</param>
        /// <param name="fadein">Duration of fade in at start of sweep in seconds</param>
        /// <param name="fadeout">Duration of fade out at end of the sweep in seconds</param>
        public SweepSineSettings(double level=0.01,
                                 double startfrequency=20,
                                 double endfrequency =20000, 
                                 ScanningModeType sweepmode = ScanningModeType.Linear, 
                                 double sweeptime=60, 
                                 int repetitions=0, 
                                 double silence=0, 
                                 FadeType fademode = FadeType.Cosine, 
                                 double fadein=1, 
                                 double fadeout=1)
        {
            this.Level = level;
            // Start is assigned before end for the same reason; passing endfrequency equal to
            // startfrequency leaves EndFrequency at 0.
            this.StartFrequency = startfrequency;
            this.EndFrequency = endfrequency;
            this.SweepMode = sweepmode;
            this.SweepTime = sweeptime;
            this.Repetitions = repetitions;
            this.Silence = silence;
            this.FadeMode = fademode;
            this.FadeIn = fadein;
            this.FadeOut = fadeout;
        }
    }
}
