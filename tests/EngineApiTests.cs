/*
 * Calls the Engine API in the test process and checks what its setters store and its getters read
 * back. EngineHome builds a fresh Home and Engine for each test and points process-wide
 * environment variables at that Home's folders. By default it also creates the settings and data
 * folders and writes Engine Settings.xml, so the public calls find their files. Most tests select
 * a device through EngineHome.Select and then set and get one kind of setting. When a call fails
 * it returns null and leaves its reason in Engine.ErrorMessage, which the tests compare with exact
 * strings.
 */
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
    /// A home for an Engine in this process: its settings folder follows XDG_CONFIG_HOME (read by
    /// Mono at every call; HOME only at start), its data folder is set in Engine Settings.xml. Mono
    /// reads the registry path once: all use the copy with a second driver of each prefix.
    /// </summary>
    internal sealed class EngineHome
    {
        /// <summary>
        /// Static, so the registry copy is made once per test process and every EngineHome points
        /// at the same folder.
        /// </summary>
        public static readonly string Registry = EngineSetupTests.CopyRegistry();
        public readonly Home Home = new Home();
        /// <summary>
        /// A field initializer cannot use the instance field Home, so Home.Bin here is a static
        /// member of the Home type.
        /// </summary>
        public readonly Engine Engine = new Engine(Home.Bin);

        public EngineHome(bool settingsFolder = true)
        {
            // These are process-wide variables, so each new EngineHome overwrites what an earlier
            // one set.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home.Dir, ".config"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            Environment.SetEnvironmentVariable("USB_DEVICES_ROOT", Path.Combine(Home.Stubs, "usb"));
            // With false the settings folder is never created, which is what the missing-folder
            // test needs.
            if (!settingsFolder) return;
            Directory.CreateDirectory(Home.Settings);
            Directory.CreateDirectory(Home.Data);
            // Writing the engine settings points the Engine's data folder at this Home. PressEnter
            // is turned off.
            Engine.SetEngineSettings(new ApplicationSettings { DataFolder = Home.Data, PressEnter = false });
        }

        /// <summary>DetectDevices, then SelectDevice of the named driver.</summary>
        public void Select(string driver = "OBLAVEL Loopback")
        {
            // This uses the index from a fresh detection. First throws if no device has this
            // driver name, which fails the test. A null result means the selection was refused.
            Assert.NotNull(Engine.SelectDevice(Engine.DetectDevices().First(d => d.ASIODriverName == driver).Index, true));
        }

        /// <summary>
        /// Builds the path of a file in the settings folder.
        /// </summary>
        public string File(string name) { return Path.Combine(Home.Settings, name); }
    }

    public class EngineApiTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own EngineHome and
        /// folders.
        /// </summary>
        private readonly EngineHome h = new EngineHome();
        private Engine e { get { return h.Engine; } }

        /// <summary>
        /// params packs the actual values into an object array, and xUnit compares the two arrays
        /// item by item. A boxed int therefore does not equal a boxed double: 96000.0 must be
        /// written for a double property and 1024 for an int one.
        /// </summary>
        private static void Same(object[] expected, params object[] actual) { Assert.Equal(expected, actual); }

        [Fact]
        public void DetectDevicesListsTheStandInAndGetDetectedDevicesReadsItBack()
        {
            var found = e.DetectDevices();
            // The accepted driver must be listed with the full device description as its name.
            Assert.Contains(found, d => d.ASIODriverName == "OBLAVEL Loopback" && d.Name == "3670-A-082 (Production Test with 8 Input, 2 Output)");
            // GetDetectedDevices reads back the list written by DetectDevices, in the same order.
            Assert.Equal(found.Select(d => d.Name), e.GetDetectedDevices().Select(d => d.Name));
        }

        [Fact]
        public void PublicCallsRefuseAMissingSettingsFolder()
        {
            var bare = new EngineHome(false);
            // With no settings folder, even detection returns null.
            Assert.Null(bare.Engine.DetectDevices());
            Assert.Equal("Error: " + bare.Home.Settings + " doesn't exist.", bare.Engine.ErrorMessage);
        }

        [Fact]
        public void SelectDeviceWritesChannelsAndCapabilitiesAndALaterOneTakesEffect()
        {
            h.Select();
            // Both lists are read with false, which gives every channel: 8 inputs and 2 outputs.
            Same(new object[] { 8, 2 }, e.GetInputChannels(false).Length, e.GetOutputChannels(false).Length);
            var caps = e.GetSelectedDeviceCapabilities();
            Assert.True(caps != null, e.ErrorMessage);
            // The sample rate is compared as a double and the buffer size as an int.
            Same(new object[] { 96000.0, 1024 }, caps.SampleRate, caps.BufferSize);
            h.Select("OBLAVEL Second");
            // After the second selection exactly one device is marked selected, and it is the
            // second driver.
            Assert.Equal("OBLAVEL Second", Assert.Single(e.GetDetectedDevices(), d => d.Selected).ASIODriverName);
        }

        [Fact]
        public void SelectDeviceRefusesADriverWithoutItsPrefixAndAnUnknownIndex()
        {
            // This driver name lacks the accepted prefix. It is detected but cannot be selected.
            Assert.Null(e.SelectDevice(e.DetectDevices().First(d => d.ASIODriverName == "BKSV Loopback").Index, true));
            Assert.Equal("Error: Selected device is not allowed.", e.ErrorMessage);
            // 99 is not among the detected indexes.
            Assert.Null(e.SelectDevice(99, true));
            Assert.Equal("Error: Device with index 99 doesn't exist.", e.ErrorMessage);
        }

        [Fact]
        public void EngineSettingsAreUpdatedAndReadBack()
        {
            // The file written by the constructor is removed, so the update overload has nothing
            // to change.
            File.Delete(h.File("Engine Settings.xml"));
            // Updating only the data folder needs an existing file, so the call returns null.
            Assert.Null(e.SetEngineSettings(h.Home.Data));
            Assert.Equal("Engine Settings.xml doesn't exist in " + h.Home.Settings + ".", e.ErrorMessage);
            // Saving a whole settings object recreates the file, which lets the update on the next
            // line succeed.
            e.SetEngineSettings(new ApplicationSettings());
            e.SetEngineSettings(h.Home.Data, 0.5, 1, 0.01);
            var s = e.GetEngineSettings();
            // Each of the four values passed in comes back unchanged.
            Same(new object[] { h.Home.Data, 0.5, 1, 0.01 }, s.DataFolder, s.SettlingTime, s.IntegrateDifferentiate, s.CalibrationThreshold);
        }

        [Fact]
        public void InputChannelsAreSetAndRead()
        {
            h.Select();
            // The call returns non-null on success. Channel 2 is renamed and switched off.
            Assert.NotNull(e.SetInputChannel(2, "Mic", false, "", 50, "mV/Pa", 2e-5, 3));
            var mic = e.GetInputChannel(2);
            // The final 7 is GetInputChannels(true): only the active channels, so 8 minus the one
            // switched off.
            Same(new object[] { "Mic", false, 50.0, "mV/Pa", 3, 7 }, mic.Name, mic.IsActive, mic.Sensitivity, mic.SensitivityUnit, mic.Latency, e.GetInputChannels(true).Length);
            // There are only 8 inputs, so number 9 fails.
            Assert.Null(e.SetInputChannel(9, "X", true, "", 1, "mV/Pa", 1));
            Assert.Equal("Error: Input channel with index 9 doesn't exist.", e.ErrorMessage);
            // The list is replaced as a whole: afterwards only channels 2 and 5 remain, in the
            // order given.
            e.SetInputChannels(new[] { mic, new InputChannel(5) });
            Assert.Equal(new[] { 2, 5 }, e.GetInputChannels(false).Select(c => c.Number));
        }

        [Fact]
        public void OutputChannelsAreSetAndRead()
        {
            h.Select();
            // Output 2 is switched off and given a sweep signal type.
            Assert.NotNull(e.SetOutputChannel(2, "Shaker", false, "", 100, "mV/V", 1, GeneratorSignalType.Sweep));
            var shaker = e.GetOutputChannel(2);
            // With output 2 off, GetOutputChannels(true) returns only output 1.
            Same(new object[] { "Shaker", false, 100.0, GeneratorSignalType.Sweep, 1 }, shaker.Name, shaker.IsActive, shaker.Sensitivity, shaker.SignalType, Assert.Single(e.GetOutputChannels(true)).Number);
            // There are only 2 outputs, so number 3 fails.
            Assert.Null(e.SetOutputChannel(3, "X", true, "", 1, "mV/V", 1, GeneratorSignalType.Sine));
            Assert.Equal("Error: Output channel with index 3 doesn't exist.", e.ErrorMessage);
            // Replacing the list with a single channel leaves just that one.
            e.SetOutputChannels(new[] { shaker });
            Assert.Equal("Shaker", Assert.Single(e.GetOutputChannels(false)).Name);
        }

        [Fact]
        public void OutputSignalSettingsAreStoredPerChannel()
        {
            h.Select();
            // Each signal type's settings go into its own part of output channel 1, so the later
            // calls do not overwrite the earlier ones.
            Assert.NotNull(e.SetOutputChannelRandomSettings(1, 0.2, true, 50, 5000, 1, 3));
            Assert.NotNull(e.SetOutputChannelFixedSineSettings(1, 0.3, 250, 2));
            Assert.NotNull(e.SetOutputChannelSweptSineSettings(1, 0.4, 20, 2000, ScanningModeType.Logarithmic, 1.5, 2, 0.5, FadeType.Cosine, 0.1, 0.2));
            Assert.NotNull(e.SetOutputChannelStepSineSettings(1, 0.5, 100, 1000, StepSineResolutionType.R10, 10, 0.1, ScanningModeType.Logarithmic, 1, 5, 100));
            // Both wave paths are built now. The files are written by the loop below.
            string wav = h.Home.Dir + "/96000.wav", slow = h.Home.Dir + "/48000.wav";
            foreach (int fs in new[] { 96000, 48000 })
                using (var w = new WaveFileWriter(h.Home.Dir + "/" + fs + ".wav", WaveFormat.CreateIeeeFloatWaveFormat(fs, 1))) w.WriteSamples(new float[960], 0, 960);
            Assert.NotNull(e.SetOutputChannelWaveformStreamingSettings(1, wav, 1, 0.05));
            // The 48 kHz file is refused because streaming needs 96 kHz audio.
            Assert.Null(e.SetOutputChannelWaveformStreamingSettings(2, slow));
            Assert.Equal("Error: " + slow + " must be sampled at 96 kHz.", e.ErrorMessage);

            var o = e.GetOutputChannel(1);
            // One value is read back from each of the five signal parts of output 1.
            Same(new object[] { 5000.0, 3.0, 250.0, 2.0, 2000.0, 1.5, 100.0, 5, wav, 0.05 }, o.Random.LoPassFrequency, o.Random.Duration, o.FixedSine.Frequency, o.FixedSine.Duration,
                o.SweepSine.EndFrequency, o.SweepSine.SweepTime, o.StepSine.StartFrequency, o.StepSine.SettlingPeriods, o.WaveformStreaming.Filename, o.WaveformStreaming.Level);
        }

        [Fact]
        public void OutputEqFrfIsReadFromXmlCsvAndMatlabFiles()
        {
            h.Select();
            // Three points with real and imaginary parts. The same data goes into all three file
            // formats.
            double[] f = { 100, 1000, 10000 }, re = { 1, 0.5, -0.25 }, im = { 0, -0.5, 0.125 };
            string data = h.Home.Data + "/", mat = data + "eq.mat";
            using (var w = new StreamWriter(data + "eq.xml")) new XmlSerializer(typeof(FRFData)).Serialize(w, new FRFData("Out 1", f, re, im));
            // The CSV has five header lines before the data rows. The last two columns, amplitude
            // and phase, are written as 0.
            File.WriteAllLines(data + "eq.csv", new[] { "Name,Out 1", "Comment1,", "Comment2,", "", "Frequency [Hz],Real,Imaginary,Amplitude,Phase" }
                .Concat(f.Select((x, i) => x + "," + re[i] + "," + im[i] + ",0,0")));
            // The first array starts the MAT file (false). The other two are added to the same
            // file (true), so the frequency, real and imaginary arrays end up together.
            Export.MatlabBinaryArray(f, "frequency", mat, false);
            Export.MatlabBinaryArray(re, "real", mat, true);
            Export.MatlabBinaryArray(im, "imag", mat, true);

            // No EQ file has been set yet for output 1, so reading it fails.
            Assert.Null(e.GetOutputChannelEQFRF(1));
            Assert.Equal("Error: No EQ FRF defined for output channel 1.", e.ErrorMessage);
            foreach (string name in new[] { "eq.xml", "eq.csv", "eq.mat" })
            {
                // The name is relative: the file is looked up in the data folder, as the error for
                // none.xml below shows.
                e.SetOutputChannelEQFRF(1, name);
                var read = e.GetOutputChannelEQFRF(1);
                // The error message goes into the assertion text, so a failure shows which format
                // broke and why.
                Assert.True(read != null, name + ": " + e.ErrorMessage);
                Assert.Equal(new[] { f, re, im }, new[] { read.Frequencies, read.Real, read.Imaginary });
            }
            // A missing file is reported with its name and the data folder it was looked for in.
            e.SetOutputChannelEQFRF(2, "none.xml");
            Assert.Equal("Error: none.xml in " + h.Home.Data + " doesn't exist.", e.ErrorMessage);
        }

        [Fact]
        public void CalibrationEqualizationAndRecordingSettingsAreWrittenAndRead()
        {
            // No device was selected in this test, so the calibration settings file has not been
            // written yet.
            Assert.Null(e.GetInputCalibrationSettings());
            Assert.Equal("Calibration Settings.xml doesn't exist in " + h.Home.Settings + ".", e.ErrorMessage);
            // Each setter is called without first checking that its file exists. The getters
            // afterwards show the values were stored.
            e.SetInputCalibrationSettings(250, 10, "m/s²", 2, ResultFileFormatTypes.CSV, true, "2,3", 8192);
            e.SetOutputCalibrationSettings(500, 0.1, 1, 4096);
            e.SetOutputEqualizationSettings(20, 20000, ResultFileFormatTypes.MATLAB, 16384, 0.5, 2);
            e.SetTimeDataRecordingSettings("rec", RecordingFileFormatTypes.HDF5, true, 1.5, TriggerTypes.InputChannel, 2, 10);
            var c = e.GetInputCalibrationSettings();
            var oc = e.GetOutputCalibrationSettings();
            var eq = e.GetOutputEqualizationSettings();
            var r = e.GetTimeDataRecordingSettings();
            Same(new object[] { 250.0, "m/s²", "2,3", 8192, 500.0, 4096 }, c.ReferenceFrequency, c.ReferenceUnit, c.HarmonicsTHD, c.AnalysisFFTSettings.BlockSize, oc.Frequency, oc.AnalysisFFTSettings.BlockSize);
            // The stored filter length, 8193, is half the block size plus one: 16384 / 2 + 1.
            Same(new object[] { 20000.0, ResultFileFormatTypes.MATLAB, 16384, 0.5, 8193 }, eq.FrequencyEnd, eq.ResultFileFormatType, eq.AnalysisFFTSettings.BlockSize, eq.AnalysisFFTSettings.Overlap, eq.FilterLength);
            Same(new object[] { "rec", RecordingFileFormatTypes.HDF5, 1.5, TriggerTypes.InputChannel, 2, 10.0 }, r.Filename, r.RecordingFileFormatType, r.RecordingTime, r.TriggerType, r.TriggerChannel, r.TriggerLevel);
        }

        [Fact]
        public void TestSettingsTakeTheirBuiltAnalysisParts()
        {
            // These setters build and return analysis parts that are then passed into the test
            // settings below. The one FFT, CPB and synthesis part is shared by three tests.
            var fft = e.SetFFTSettings(96000, 4096, AveragingTypes.Exponential, 2, 0.5, 0.66, WeightingTypes.Hanning, WeightingTypes.Uniform, FRFEstimatorTypes.H2, true, true);
            var cpb = e.SetCPBSettings(96000, BandwidthTypes.Third, 25, 20000, AveragingTypes.Linear, 1, 0.125, AcousticWeightingTypes.A, true);
            var syn = e.SetCPBSynthesisSettings(96000, 8192, AveragingTypes.Linear, 1, 0.5, 0.5, WeightingTypes.Hanning, BandwidthTypes.Twelfth, AcousticWeightingTypes.C);
            // The call returns non-null even though its file was missing.
            Assert.NotNull(e.SetRandomNoiseTestSettings(MeasurementModeTypes.FRF, "rn", ResultFileFormatTypes.CSV, false, 1.5, true));
            // The message goes into ErrorMessage after a successful call, telling that the file
            // was created.
            Assert.Equal("Random Noise Test Settings.xml didn't exist in " + h.Home.Settings + ". A new one has been created.", e.ErrorMessage);
            e.SetFFT4RandomNoiseTestSettings(fft); e.SetCPBStand4RandomNoiseTestSettings(cpb); e.SetCPBSynth4RandomNoiseTestSettings(syn);
            e.SetRecording4RandomNoiseTestSettings("rn-rec", RecordingFileFormatTypes.MATLAB, false, 1.5);
            e.SetSweptSineTestSettings(MeasurementModeTypes.Spectra, "ss", ResultFileFormatTypes.XML, true, 2, false);
            e.SetFFT4SweptSineTestSettings(fft); e.SetCPBStand4SweptSineTestSettings(cpb); e.SetCPBSynth4SweptSineTestSettings(syn);
            e.SetRecording4SweptSineTestSettings("ss-rec", RecordingFileFormatTypes.WAV, true, 2);
            e.SetWaveformStreamingTestSettings(MeasurementModeTypes.CPB, "ws", ResultFileFormatTypes.MATLAB, false, true);
            e.SetFFT4WaveformStreamingTestSettings(fft); e.SetCPBStand4WaveformStreamingTestSettings(cpb); e.SetCPBSynth4WaveformStreamingTestSettings(syn);
            e.SetRecording4WaveformStreamingTestSettings("ws-rec", RecordingFileFormatTypes.HDF5, false, 3);
            e.SetStepSineTestSettings(MeasurementModeTypes.FRF, "st", false, ResultFileFormatTypes.CSV, false, FRFEstimatorTypes.H2, true, true);
            // The distortion part is built inline and attached to the step sine settings only.
            e.SetDistortion4StepSineTestSettings(e.SetDistortionAnalysisSettings(true, "2,3,5", true, "10-20"));

            var rn = e.GetRandomNoiseTestSettings();
            var ss = e.GetSweptSineTestSettings();
            var ws = e.GetWaveformStreamingTestSettings();
            var st = e.GetStepSineTestSettings();
            // Each test's settings keep their own file name and recording name, while the analysis
            // values come from the shared parts.
            Same(new object[] { "rn", 1.5, 4096, 0.125, 8192, "rn-rec" }, rn.Filename, rn.Duration, rn.AnalysisFFTSettings.BlockSize, rn.AnalysisCPBSettings.Tau, rn.AnalysisCPBSynthesisSettings.BlockSize, rn.TimeDataRecordingSettings.Filename);
            Same(new object[] { "ss", 0.66, AcousticWeightingTypes.A, "ss-rec" }, ss.Filename, ss.AnalysisFFTSettings.Overlap, ss.AnalysisCPBSettings.AcousticWeightingType, ss.TimeDataRecordingSettings.Filename);
            Same(new object[] { MeasurementModeTypes.CPB, 8192, "ws-rec" }, ws.MeasurementModeType, ws.AnalysisCPBSynthesisSettings.BlockSize, ws.TimeDataRecordingSettings.Filename);
            Same(new object[] { "st", false, FRFEstimatorTypes.H2, "2,3,5" }, st.Filename, st.SettlingTime, st.FRFEstimator, st.DistortionAnalysisSettings.HarmonicsTHD);
        }
    }
}
