using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NAudio.Wave;
using SignalProcessing.Library;
using Xunit;

namespace PriraTo.Tests
{
    /// <summary>
    /// A home of its own for an Engine run in this process. Mono reads XDG_CONFIG_HOME at every
    /// GetFolderPath(ApplicationData) call (HOME is read once at start), so the Engine's settings
    /// folder follows it; the data folder is set in Engine Settings.xml. The registry is a copy of
    /// stubs/registry with a second driver of each prefix (Mono reads MONO_REGISTRY_PATH once).
    /// </summary>
    internal sealed class EngineHome
    {
        public static readonly string Registry = CopyRegistry();
        public readonly Home Home = new Home();
        public readonly Engine Engine = new Engine(Home.Bin);

        public EngineHome(bool settingsFolder = true)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home.Dir, ".config"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            Environment.SetEnvironmentVariable("USB_DEVICES_ROOT", Path.Combine(Home.Stubs, "usb"));
            Home.Env["MONO_REGISTRY_PATH"] = Registry;
            if (!settingsFolder) return;
            Directory.CreateDirectory(Home.Settings);
            Directory.CreateDirectory(Home.Data);
            Engine.SetEngineSettings(new ApplicationSettings { DataFolder = Home.Data, PressEnter = false });
        }

        /// <summary>DetectDevices, then SelectDevice of the named driver; returns its index.</summary>
        public int Select(string driver = "OBLAVEL Loopback")
        {
            int index = Engine.DetectDevices().First(d => d.ASIODriverName == driver).Index;
            Assert.NotNull(Engine.SelectDevice(index, true));
            return index;
        }

        public string File(string name) { return Path.Combine(Home.Settings, name); }

        private static string CopyRegistry()
        {
            // By shell: under MONO_IOMAP this process sees "BKSV Second" and "bksv second" as one.
            string dir = Path.Combine(Path.GetTempPath(), "prirato-tests", "registry-" + Guid.NewGuid().ToString("N"));
            string script = "cp -a \"$0\" \"$1\" && cd \"$1/LocalMachine/software/asio\" && for d in bksv:BKSV oblavel:OBLAVEL; do"
                + " cp -r \"${d%:*} loopback\" \"${d%:*} second\" && ln -s \"${d%:*} second\" \"${d#*:} Second\"; done";
            var psi = new System.Diagnostics.ProcessStartInfo("sh", "-c '" + script + "' \"" + Path.Combine(Home.Stubs, "registry") + "\" \"" + dir + "\"") { UseShellExecute = false };
            using (var p = System.Diagnostics.Process.Start(psi)) { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
            return dir;
        }
    }

    public class EngineApiTests
    {
        [Fact]
        public void DetectDevicesListsTheStandInAndGetDetectedDevicesReadsItBack()
        {
            var h = new EngineHome();
            Device[] found = h.Engine.DetectDevices();
            Assert.Contains(found, d => d.ASIODriverName == "OBLAVEL Loopback" && d.Name == "3670-A-082 (Production Test with 8 Input, 2 Output)");
            Assert.Contains(found, d => d.ASIODriverName == "BKSV Loopback" && d.Name == "BKSV Loopback");
            Assert.Equal(found.Select(d => d.Name), h.Engine.GetDetectedDevices().Select(d => d.Name));
            Assert.True(File.Exists(h.File("Detected Devices.xml")));
        }

        [Fact]
        public void PublicCallsRefuseAMissingSettingsFolder()
        {
            var h = new EngineHome(false);
            Assert.Null(h.Engine.DetectDevices());
            Assert.Equal("Error: " + h.Home.Settings + " doesn't exist.", h.Engine.ErrorMessage);
            Assert.Null(h.Engine.GetInputChannels(false));
            Assert.Equal("Error: " + h.Home.Settings + " doesn't exist.", h.Engine.ErrorMessage);
        }

        [Fact]
        public void SelectDeviceWritesChannelsAndCapabilitiesAndALaterSelectionTakesEffect()
        {
            var h = new EngineHome();
            h.Select();
            Assert.Equal(8, h.Engine.GetInputChannels(false).Length);
            Assert.Equal(2, h.Engine.GetOutputChannels(false).Length);
            DeviceCapabilities caps = h.Engine.GetSelectedDeviceCapabilities();
            Assert.True(caps != null, h.Engine.ErrorMessage);
            Assert.Equal(96000, caps.SampleRate);
            Assert.Equal(1024, caps.BufferSize);
            h.Select("OBLAVEL Second");
            Assert.Equal("OBLAVEL Second", Assert.Single(h.Engine.GetDetectedDevices(), d => d.Selected).ASIODriverName);
        }

        [Fact]
        public void SelectDeviceRefusesADriverWithoutItsPrefix()
        {
            var h = new EngineHome();
            int bksv = h.Engine.DetectDevices().First(d => d.ASIODriverName == "BKSV Loopback").Index;
            Assert.Null(h.Engine.SelectDevice(bksv, true));
            Assert.Equal("Error: Selected device is not allowed.", h.Engine.ErrorMessage);
            Assert.Null(h.Engine.SelectDevice(99, true));
            Assert.Equal("Error: Device with index 99 doesn't exist.", h.Engine.ErrorMessage);
        }

        [Fact]
        public void EngineSettingsAreUpdatedAndReadBack()
        {
            var h = new EngineHome(false);
            Directory.CreateDirectory(h.Home.Settings);
            Assert.Null(h.Engine.SetEngineSettings(h.Home.Data));
            Assert.Equal("Engine Settings.xml doesn't exist in " + h.Home.Settings + ".", h.Engine.ErrorMessage);
            h.Engine.SetEngineSettings(new ApplicationSettings());
            h.Engine.SetEngineSettings(h.Home.Data, 0.5, 1, 0.01);
            ApplicationSettings s = h.Engine.GetEngineSettings();
            Assert.Equal(new object[] { h.Home.Data, 0.5, 1, 0.01 }, new object[] { s.DataFolder, s.SettlingTime, s.IntegrateDifferentiate, s.CalibrationThreshold });
        }

        [Fact]
        public void InputChannelsAreSetAndRead()
        {
            var h = new EngineHome();
            h.Select();
            Assert.NotNull(h.Engine.SetInputChannel(2, "Mic", false, "", 50, "mV/Pa", 2e-5, 3));
            InputChannel mic = h.Engine.GetInputChannel(2);
            Assert.Equal(new object[] { "Mic", false, 50.0, "mV/Pa", 3 }, new object[] { mic.Name, mic.IsActive, mic.Sensitivity, mic.SensitivityUnit, mic.Latency });
            Assert.Equal(7, h.Engine.GetInputChannels(true).Length);
            Assert.Null(h.Engine.SetInputChannel(9, "X", true, "", 1, "mV/Pa", 1));
            Assert.Equal("Error: Input channel with index 9 doesn't exist.", h.Engine.ErrorMessage);
            h.Engine.SetInputChannels(new[] { mic, new InputChannel(5) });
            Assert.Equal(new[] { 2, 5 }, h.Engine.GetInputChannels(false).Select(c => c.Number));
        }

        [Fact]
        public void OutputChannelsAreSetAndRead()
        {
            var h = new EngineHome();
            h.Select();
            Assert.NotNull(h.Engine.SetOutputChannel(2, "Shaker", false, "", 100, "mV/V", 1, GeneratorSignalType.Sweep));
            OutputChannel shaker = h.Engine.GetOutputChannel(2);
            Assert.Equal(new object[] { "Shaker", false, 100.0, GeneratorSignalType.Sweep }, new object[] { shaker.Name, shaker.IsActive, shaker.Sensitivity, shaker.SignalType });
            Assert.Equal(1, Assert.Single(h.Engine.GetOutputChannels(true)).Number);
            Assert.Null(h.Engine.SetOutputChannel(3, "X", true, "", 1, "mV/V", 1, GeneratorSignalType.Sine));
            Assert.Equal("Error: Output channel with index 3 doesn't exist.", h.Engine.ErrorMessage);
            h.Engine.SetOutputChannels(new[] { shaker });
            Assert.Equal("Shaker", Assert.Single(h.Engine.GetOutputChannels(false)).Name);
        }

        [Fact]
        public void OutputSignalSettingsAreStoredPerChannel()
        {
            var h = new EngineHome();
            h.Select();
            Engine e = h.Engine;
            Assert.NotNull(e.SetOutputChannelRandomSettings(1, 0.2, true, 50, 5000, 1, 3));
            Assert.NotNull(e.SetOutputChannelFixedSineSettings(1, 0.3, 250, 2));
            Assert.NotNull(e.SetOutputChannelSweptSineSettings(1, 0.4, 20, 2000, ScanningModeType.Logarithmic, 1.5, 2, 0.5, FadeType.Cosine, 0.1, 0.2));
            Assert.NotNull(e.SetOutputChannelStepSineSettings(1, 0.5, 100, 1000, StepSineResolutionType.R10, 10, 0.1, ScanningModeType.Logarithmic, 1, 5, 100));
            string wav = Path.Combine(h.Home.Dir, "stream.wav"), slow = Path.Combine(h.Home.Dir, "slow.wav");
            foreach (var f in new[] { Tuple.Create(wav, 96000), Tuple.Create(slow, 48000) })
                using (var w = new WaveFileWriter(f.Item1, WaveFormat.CreateIeeeFloatWaveFormat(f.Item2, 1))) w.WriteSamples(new float[960], 0, 960);
            Assert.NotNull(e.SetOutputChannelWaveformStreamingSettings(1, wav, 1, 0.05));
            Assert.Null(e.SetOutputChannelWaveformStreamingSettings(2, slow));
            Assert.Equal("Error: " + slow + " must be sampled at 96 kHz.", e.ErrorMessage);

            OutputChannel o = e.GetOutputChannel(1);
            Assert.Equal(new object[] { 0.2, 50.0, 5000.0, 3.0 }, new object[] { o.Random.Level, o.Random.HiPassFrequency, o.Random.LoPassFrequency, o.Random.Duration });
            Assert.Equal(new object[] { 0.3, 250.0, 2.0 }, new object[] { o.FixedSine.Level, o.FixedSine.Frequency, o.FixedSine.Duration });
            Assert.Equal(new object[] { 20.0, 2000.0, 1.5, 2, FadeType.Cosine }, new object[] { o.SweepSine.StartFrequency, o.SweepSine.EndFrequency, o.SweepSine.SweepTime, o.SweepSine.Repetitions, o.SweepSine.FadeMode });
            Assert.Equal(new object[] { 0.5, 100.0, 1000.0, 5 }, new object[] { o.StepSine.Level, o.StepSine.StartFrequency, o.StepSine.EndFrequency, o.StepSine.SettlingPeriods });
            Assert.Equal(new object[] { wav, 0.05 }, new object[] { o.WaveformStreaming.Filename, o.WaveformStreaming.Level });
            Assert.Equal("", e.GetOutputChannel(2).WaveformStreaming.Filename ?? "");
        }

        [Fact]
        public void OutputEqFrfIsReadFromXmlCsvAndMatlabFiles()
        {
            var h = new EngineHome();
            h.Select();
            double[] f = { 100, 1000, 10000 }, re = { 1, 0.5, -0.25 }, im = { 0, -0.5, 0.125 };
            var frf = new FRFData("Out 1", f, re, im);
            using (var w = new StreamWriter(Path.Combine(h.Home.Data, "eq.xml"))) new XmlSerializer(typeof(FRFData)).Serialize(w, frf);
            File.WriteAllLines(Path.Combine(h.Home.Data, "eq.csv"), new[] { "Name,Out 1", "Comment1,", "Comment2,", "", "Frequency [Hz],Real,Imaginary,Amplitude,Phase" }
                .Concat(f.Select((x, i) => x + "," + re[i] + "," + im[i] + ",0,0")));
            string mat = Path.Combine(h.Home.Data, "eq.mat");
            Export.MatlabBinaryArray(f, "frequency", mat, false);
            Export.MatlabBinaryArray(re, "real", mat, true);
            Export.MatlabBinaryArray(im, "imag", mat, true);

            Assert.Null(h.Engine.GetOutputChannelEQFRF(1));
            Assert.Equal("Error: No EQ FRF defined for output channel 1.", h.Engine.ErrorMessage);
            foreach (string name in new[] { "eq.xml", "eq.csv", "eq.mat" })
            {
                h.Engine.SetOutputChannelEQFRF(1, name);
                Assert.Equal("", h.Engine.ErrorMessage);
                FRFData read = h.Engine.GetOutputChannelEQFRF(1);
                Assert.True(read != null, name + ": " + h.Engine.ErrorMessage);
                Assert.Equal(new[] { f, re, im }, new[] { read.Frequencies, read.Real, read.Imaginary });
            }
            h.Engine.SetOutputChannelEQFRF(2, "none.xml");
            Assert.Equal("Error: none.xml in " + h.Home.Data + " doesn't exist.", h.Engine.ErrorMessage);
        }

        [Fact]
        public void CalibrationEqualizationAndRecordingSettingsAreWrittenAndRead()
        {
            var h = new EngineHome();
            Engine e = h.Engine;
            Assert.Null(e.GetInputCalibrationSettings());
            Assert.Equal("Calibration Settings.xml doesn't exist in " + h.Home.Settings + ".", e.ErrorMessage);
            e.SetInputCalibrationSettings(250, 10, "m/s²", 2, ResultFileFormatTypes.CSV, true, "2,3", 8192);
            e.SetOutputCalibrationSettings(500, 0.1, 1, 4096);
            e.SetOutputEqualizationSettings(20, 20000, ResultFileFormatTypes.MATLAB, 16384, 0.5, 2);
            e.SetTimeDataRecordingSettings("rec", RecordingFileFormatTypes.HDF5, true, 1.5, TriggerTypes.InputChannel, 2, 10);
            CalibrationSettings c = e.GetInputCalibrationSettings();
            Assert.Equal(new object[] { 250.0, 10.0, "m/s²", 2.0, "2,3", 8192 }, new object[] { c.ReferenceFrequency, c.ReferenceLevel, c.ReferenceUnit, c.Duration, c.HarmonicsTHD, c.AnalysisFFTSettings.BlockSize });
            OutputCalibrationSettings oc = e.GetOutputCalibrationSettings();
            Assert.Equal(new object[] { 500.0, 0.1, 1.0, 4096 }, new object[] { oc.Frequency, oc.Level, oc.Duration, oc.AnalysisFFTSettings.BlockSize });
            EqualizationSettings eq = e.GetOutputEqualizationSettings();
            Assert.Equal(new object[] { 20.0, 20000.0, ResultFileFormatTypes.MATLAB, 16384, 0.5, 8193 }, new object[] { eq.FrequencyStart, eq.FrequencyEnd, eq.ResultFileFormatType, eq.AnalysisFFTSettings.BlockSize, eq.AnalysisFFTSettings.Overlap, eq.FilterLength });
            TimeDataRecordingSettings r = e.GetTimeDataRecordingSettings();
            Assert.Equal(new object[] { "rec", RecordingFileFormatTypes.HDF5, true, 1.5, TriggerTypes.InputChannel, 2, 10.0 }, new object[] { r.Filename, r.RecordingFileFormatType, r.AutoIncrementFilename, r.RecordingTime, r.TriggerType, r.TriggerChannel, r.TriggerLevel });
        }

        [Fact]
        public void TestSettingsTakeTheirBuiltAnalysisParts()
        {
            var h = new EngineHome();
            Engine e = h.Engine;
            FFTSettings fft = e.SetFFTSettings(96000, 4096, AveragingTypes.Exponential, 2, 0.5, 0.66, WeightingTypes.Hanning, WeightingTypes.Uniform, FRFEstimatorTypes.H2, true, true);
            CPBSettings cpb = e.SetCPBSettings(96000, BandwidthTypes.Third, 25, 20000, AveragingTypes.Linear, 1, 0.125, AcousticWeightingTypes.A, true);
            CPBSynthesisSettings syn = e.SetCPBSynthesisSettings(96000, 8192, AveragingTypes.Linear, 1, 0.5, 0.5, WeightingTypes.Hanning, BandwidthTypes.Twelfth, AcousticWeightingTypes.C);
            Assert.NotNull(e.SetRandomNoiseTestSettings(MeasurementModeTypes.FRF, "rn", ResultFileFormatTypes.CSV, false, 1.5, true));
            Assert.Equal("Random Noise Test Settings.xml didn't exist in " + h.Home.Settings + ". A new one has been created.", e.ErrorMessage);
            e.SetFFT4RandomNoiseTestSettings(fft); e.SetCPBStand4RandomNoiseTestSettings(cpb); e.SetCPBSynth4RandomNoiseTestSettings(syn);
            e.SetRecording4RandomNoiseTestSettings("rn-rec", RecordingFileFormatTypes.MATLAB, false, 1.5);
            e.SetSweptSineTestSettings(MeasurementModeTypes.Spectra, "ss", ResultFileFormatTypes.XML, true, 2, false);
            e.SetFFT4SweptSineTestSettings(fft); e.SetCPBStand4SweptSineTestSettings(cpb); e.SetCPBSynth4SweptSineTestSettings(syn);
            e.SetRecording4SweptSineTestSettings("ss-rec", RecordingFileFormatTypes.WAV, true, 2);
            e.SetWaveformStreamingTestSettings(MeasurementModeTypes.CPB, "ws", ResultFileFormatTypes.MATLAB, false, true);
            e.SetFFT4WaveformStreamingTestSettings(fft); e.SetCPBStand4WaveformStreamingTestSettings(cpb); e.SetCPBSynth4WaveformStreamingTestSettings(syn);
            e.SetRecording4WaveformStreamingTestSettings("ws-rec", RecordingFileFormatTypes.HDF5, false, 3);
            e.SetStepSineTestSettings(MeasurementModeTypes.FRF, "st", true, ResultFileFormatTypes.CSV, false, FRFEstimatorTypes.H2, true, true);
            e.SetDistortion4StepSineTestSettings(e.SetDistortionAnalysisSettings(true, "2,3,5", true, "10-20"));

            RandomNoiseTestSettings rn = e.GetRandomNoiseTestSettings();
            SweptSineTestSettings ss = e.GetSweptSineTestSettings();
            WaveformStreamingTestSettings ws = e.GetWaveformStreamingTestSettings();
            StepSineTestSettings st = e.GetStepSineTestSettings();
            Assert.Equal(new object[] { MeasurementModeTypes.FRF, "rn", 1.5, true, 4096, FRFEstimatorTypes.H2, BandwidthTypes.Third, 0.125, 8192, "rn-rec", RecordingFileFormatTypes.MATLAB },
                new object[] { rn.MeasurementModeType, rn.Filename, rn.Duration, rn.Recording, rn.AnalysisFFTSettings.BlockSize, rn.AnalysisFFTSettings.FRFEstimator, rn.AnalysisCPBSettings.BandwidthType, rn.AnalysisCPBSettings.Tau, rn.AnalysisCPBSynthesisSettings.BlockSize, rn.TimeDataRecordingSettings.Filename, rn.TimeDataRecordingSettings.RecordingFileFormatType });
            Assert.Equal(new object[] { "ss", 2.0, true, 0.66, AcousticWeightingTypes.A, "ss-rec", true }, new object[] { ss.Filename, ss.Duration, ss.ApplyEqualization, ss.AnalysisFFTSettings.Overlap, ss.AnalysisCPBSettings.AcousticWeightingType, ss.TimeDataRecordingSettings.Filename, ss.TimeDataRecordingSettings.AutoIncrementFilename });
            Assert.Equal(new object[] { MeasurementModeTypes.CPB, "ws", 8192, "ws-rec", 3.0 }, new object[] { ws.MeasurementModeType, ws.Filename, ws.AnalysisCPBSynthesisSettings.BlockSize, ws.TimeDataRecordingSettings.Filename, ws.TimeDataRecordingSettings.RecordingTime });
            Assert.Equal(new object[] { "st", true, FRFEstimatorTypes.H2, true, "2,3,5", "10-20" }, new object[] { st.Filename, st.SettlingTime, st.FRFEstimator, st.CalcOrdinaryCoherence, st.DistortionAnalysisSettings.HarmonicsTHD, st.DistortionAnalysisSettings.HarmonicsRubAndBuzz });
        }
    }
}
