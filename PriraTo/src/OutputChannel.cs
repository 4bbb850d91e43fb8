/*
 * Holds the configuration of one generator output: number and name, activity flag, reference
 * channel, sensitivity and its unit, calibration date, dB reference, maximum voltage, EQ file name
 * and signal type. It also holds one settings object for each of random, fixed sine, sweep sine,
 * step sine and waveform streaming. Both constructors fill identical defaults and differ only in
 * the number. Every settings object is created up front, so those properties are not null unless
 * replaced later.
 */
using System;

namespace PriraTo
{
    public class OutputChannel
    {
        public int Number { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string ReferenceChannelName { get; set; }
        public double Sensitivity { get; set; }
        public string SensitivityUnit { get;set;}
        public DateTime CalibrationDate { get; set; }
        public double dBRef { get; set; }
        public double VMax { get; set; }
        public string EQFile { get;set;}
        public GeneratorSignalType SignalType { get; set; }
        public RandomSettings Random { get; set; }
        public FixedSineSettings FixedSine { get; set; }
        public SweepSineSettings SweepSine { get; set; }
        public StepSineSettings StepSine { get; set; }
        public WaveformStreamingSettings WaveformStreaming { get; set; }

        public OutputChannel()
        {
            Number = -1;
            // Name is built after Number is assigned, so the default channel is named "Generator
            // -1".
            Name = "Generator " + Number.ToString();
            IsActive = true;
            ReferenceChannelName = "None";
            Sensitivity = 1;
            SensitivityUnit = "V/V";
            CalibrationDate = new DateTime(1990, 1, 1);
            dBRef = 1.0;
            VMax = 3.5;
            EQFile = "";
            SignalType = GeneratorSignalType.Sine;
            Random = new RandomSettings();
            FixedSine = new FixedSineSettings();
            SweepSine = new SweepSineSettings();
            StepSine = new StepSineSettings();
            // Waveform streaming starts with no file, channel index 1 and level 0.01, the same
            // values the parameterless WaveformStreamingSettings constructor uses.
            WaveformStreaming = new WaveformStreamingSettings("",1,0.01);
        }
        public OutputChannel(int number)
        {
            Number = number;
            // Number 3, for example, gives the name "Generator 3". The name is not rebuilt if
            // Number changes later.
            Name = "Generator " + number.ToString();
            IsActive = true;
            ReferenceChannelName = "None";
            Sensitivity = 1;
            SensitivityUnit = "V/V";
            CalibrationDate = new DateTime(1990, 1, 1);
            dBRef = 1.0;
            VMax = 3.5;
            EQFile = "";
            SignalType = GeneratorSignalType.Sine;
            Random = new RandomSettings();
            FixedSine = new FixedSineSettings();
            SweepSine = new SweepSineSettings();
            StepSine = new StepSineSettings();
            WaveformStreaming = new WaveformStreamingSettings("", 1, 0.01);
        }
    }
}
