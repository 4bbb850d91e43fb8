/*
 * Runs the Engine's measurement commands and checks the physical results: sensitivities, latency,
 * EQ responses and recorded samples. Setup selects a device through Home, shortens the
 * calibrations, and gives each test a fresh Home. The helpers Edit, First and Sensitivity change
 * and read the settings XML directly. Tests change settings before Run and read the files written
 * afterwards. The environment variable ASIO_LOOPBACK_SINE_INPUT picks which input receives the
 * loopback sine, and the expected values are derived from the constants Fs, VIn and Peak.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using NAudio.Wave;
using Xunit;

namespace PriraTo.Tests
{
    // The Engine's measurement commands through Execute on the loopback stand-in, in a child mono
    // through Home.Engine.
    public class EngineMeasurementTests
    {
        /// <summary>
        /// Peak = 0.1 × 5.32 = 0.532 V. Fs is the device rate used to turn sample indexes into
        /// time.
        /// </summary>
        const double Fs = 96000, VIn = 5.32, Peak = 0.1 * VIn; // stand-in sine, 0.1 full scale, in V

        static string Tool(string exe, string args)
        {
            // Standard output is read to the end before WaitForExit, so a child that fills the
            // pipe cannot block both sides.
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
        }

        /// <summary>
        /// All commands given are passed to Home.Engine together, and the output of the whole run
        /// is returned.
        /// </summary>
        static string Run(Home home, params string[] commands) { return home.Engine(commands); }

        // A home with "BKSV Loopback" selected (its index differs between machines), 1 s calibrations.
        static Home Setup()
        {
            var home = new Home();
            Directory.CreateDirectory(home.Settings); // Execute writes Engine Settings.xml there but does not create it
            home.SelectEngineDevice();
            Edit(home, "Calibration Settings.xml", r => r.Element("Duration").Value = "1");
            Edit(home, "Output Calibration Settings.xml", r => r.Element("Duration").Value = "1");
            return home;
        }

        /// <summary>
        /// Loads the file, lets the caller change its root, and saves it back under the same name.
        /// </summary>
        static void Edit(Home home, string file, Action<XElement> edit)
        {
            var d = XDocument.Load(Path.Combine(home.Settings, file));
            edit(d.Root);
            d.Save(Path.Combine(home.Settings, file));
        }

        // Channel 1's element of Input/Output Channels.xml
        static XElement First(Home home, string kind) { return XDocument.Load(Path.Combine(home.Settings, kind + " Channels.xml")).Root.Element(kind + "Channel"); }
        /// <summary>
        /// Reads channel 1's sensitivity as a double.
        /// </summary>
        static double Sensitivity(Home home, string kind) { return double.Parse(First(home, kind).Element("Sensitivity").Value); }

        /// <summary>
        /// Only output channel 1 is changed. All its signal durations are cut to 1 s so the
        /// measurements stay short.
        /// </summary>
        static void SetOutput1(Home home, string signalType, string wav = null)
        {
            Edit(home, "Output Channels.xml", r =>
            {
                var o = r.Element("OutputChannel");
                o.Element("SignalType").Value = signalType;
                o.Element("VMax").Value = VIn.ToString(); // the loopback copies samples: equal VMax makes it 0 dB
                o.Element("Random").Element("Duration").Value = "1";
                o.Element("SweepSine").Element("SweepTime").Value = "1";
                // A step increment of 2000 keeps the number of step sine frequencies small.
                o.Element("StepSine").Element("StepIncrement").Value = "2000";
                if (wav != null) o.Element("WaveformStreaming").Element("Filename").Value = wav;
            });
        }

        [Fact]
        public void CalibrateInputChannelScalesTheSensitivityToTheCalibratorLevel()
        {
            var home = Setup();
            // The sine is fed to input 1, the channel being calibrated.
            home.Env["ASIO_LOOPBACK_SINE_INPUT"] = "1";
            // the 001 tool (ForceSampleRate) rewrites the capabilities without this comment
            File.AppendAllText(Path.Combine(home.Settings, "Selected Device Capabilities.xml"), "<!-- stale -->");
            string output = Run(home, "Calibrate_Input_Channel 1");

            // 1000 mV/V · measured rms (Peak/√2 V) / reference 1 V
            double expected = 1000 * Peak / Math.Sqrt(2), sensitivity = Sensitivity(home, "Input");
            // The expected value traced: 0.532 / √2 ≈ 0.3762 V rms, so about 376.2 mV/V, and the
            // measured value may differ by 1 %.
            Assert.InRange(sensitivity, 0.99 * expected, 1.01 * expected);
            // The printed value must equal the stored one, rounded to three decimals.
            Assert.Contains("RESULT: Input channel 1 calibrated. New sensitivity = " + sensitivity.ToString("0.000") + " mV/V", output);
            // The calibration date must have moved off its default value.
            Assert.NotEqual("1990-01-01T00:00:00", First(home, "Input").Element("CalibrationDate").Value);
            // Exactly one results file is written to the data folder for input 1.
            Assert.Single(Directory.GetFiles(home.Data, "Input Channel Calibration - * - Input Channel 1 - Calibration Results.xml"));
            // The output must carry at least one CalibrationResultsUpdated event.
            Assert.True(Home.Events(output, "CalibrationResultsUpdated") > 0);
            // The marker appended before the run must be gone, so the capabilities file was
            // rewritten.
            Assert.DoesNotContain("stale", File.ReadAllText(Path.Combine(home.Settings, "Selected Device Capabilities.xml")));
        }

        [Fact]
        public void CalibrateInputChannelWithoutCalibratorIsTooLow()
        {
            var home = Setup();
            string output = Run(home, "Calibrate_Input_Channel 1");
            // Without the sine, the measured level is too low and calibration is refused.
            Assert.Contains("ERROR: Calculated sensitivity is too low. Please check the calibrator.", output);
            // The sensitivity stays at its default of 1000 mV/V.
            Assert.Equal(1000, Sensitivity(home, "Input"));
            // No result file may be written: the data folder is either missing or empty.
            Assert.False(Directory.Exists(home.Data) && Directory.EnumerateFiles(home.Data).Any());
        }

        [Fact]
        public void CalibrateOutputChannelMeasuresTheSineThroughTheLoopback()
        {
            var home = Setup();
            // The expected value traced: 5.32 / 3.5 ≈ 1.52 V/V.
            string output = Run(home, "Calibrate_Output_Channel 1 1");
            // 0.01 V rms at 1 V/V and VMax 3.5 is played as 0.01/3.5 of full scale, read back as ·5.32 V
            double expected = VIn / 3.5, sensitivity = Sensitivity(home, "Output");
            // The loopback's first two buffers (its latency) are silent and fall into the average.
            Assert.InRange(sensitivity, 0.95 * expected, 1.01 * expected);
            // The message is matched exactly as the program prints it.
            Assert.Contains("RESULT: Output channel 1 calibrated. New sensitivty = " + sensitivity.ToString("0.000") + " V/V", output);
        }

        [Fact]
        public void CalibrateOutputChannelRefusesOtherSignalTypes()
        {
            var home = Setup();
            SetOutput1(home, "White");
            // Both commands run in one call, so the output holds the refusal from the first and
            // the notice from the second.
            string output = Run(home, "Calibrate_Output_Channel 1 1", "Equalize_Input_Channel 1 1");
            Assert.Contains("SETUP: Signal Type = White not supported for calibration.", output);
            Assert.DoesNotContain("calibrated", output);
            // The output sensitivity keeps its value of 1.
            Assert.Equal(1, Sensitivity(home, "Output"));
            Assert.Contains("INFO: FUTURE DEVELOPMENT.", output);
        }

        // |FRF| within 0.1 dB of 0 dB from 100 Hz to 15 kHz; XML (FRFData) or CSV (5 header lines, then frequency, real, imaginary, ...)
        static void AssertFlat(string file)
        {
            // c holds three arrays: frequency, real part and imaginary part.
            double[][] c;
            if (file.EndsWith(".csv"))
            {
                // Skips the five header lines and keeps each row as numbers. Only the first three
                // columns are used below.
                var rows = File.ReadAllLines(file).Skip(5).Select(l => l.Split(',').Select(double.Parse).ToArray()).ToArray();
                // Turns the rows into columns 0 to 2.
                c = Enumerable.Range(0, 3).Select(j => rows.Select(r => r[j]).ToArray()).ToArray();
            }
            else using (var reader = File.OpenRead(file))
            {
                var frf = (FRFData)new XmlSerializer(typeof(FRFData)).Deserialize(reader);
                c = new[] { frf.Frequencies, frf.Real, frf.Imaginary };
            }
            // Only the points from 100 Hz to 15 kHz are checked, and there must be at least one.
            var band = Enumerable.Range(0, c[0].Length).Where(i => c[0][i] >= 100 && c[0][i] <= 15000).ToArray();
            Assert.NotEmpty(band);
            // 10·log10(re² + im²) is the gain in dB. For example re = 1 and im = 0 gives 0 dB.
            Assert.All(band, i => Assert.InRange(10 * Math.Log10(c[1][i] * c[1][i] + c[2][i] * c[2][i]), -0.1, 0.1));
        }

        [Theory]
        [InlineData("White", "CSV", true)]
        [InlineData("Pink", "XML", false)]
        [InlineData("Sweep", "XML", true)]
        [InlineData("Step", "XML", false)]
        [InlineData("WaveformStreaming", "XML", false)]
        [InlineData("White", "MATLAB", false)] // reading a .mat back (v) needs the real/imag writer of branch eq
        public void EqualizeOutputChannelGivesAFlatFrfThroughTheLoopback(string signal, string format, bool verify)
        {
            var home = Setup();
            // The wave file is only used by the WaveformStreaming case, through SetOutput1.
            string wav = Path.Combine(home.Dir, "noise.wav");
            // A fixed seed makes the noise the same on every run.
            var rnd = new Random(1);
            // One second of mono float noise at 96 kHz, with samples between -0.5 and 0.5.
            using (var w = new WaveFileWriter(wav, WaveFormat.CreateIeeeFloatWaveFormat(96000, 1)))
                w.WriteSamples(Enumerable.Range(0, 96000).Select(_ => (float)(rnd.NextDouble() - 0.5)).ToArray(), 0, 96000);
            SetOutput1(home, signal, wav);
            // The result file format is the only change made to the equalization settings.
            Edit(home, "Equalization Settings.xml", r => r.Element("ResultFileFormatType").Value = format);
            // Execute reads the capabilities before the 001 tool rewrites them: with input latency 0
            // nothing is cut, and the loopback's one-buffer delay is measured as extra latency.
            Edit(home, "Selected Device Capabilities.xml", r => r.Element("InputLatency").Value = "0");
            // The trailing 1 1 gives the output and input channel numbers.
            string output = Run(home, "Equalize_Output_Channel 1 1");

            // a step sine's correlation peak may sit a few samples off; the mirrored lag is N - 1024
            int latency = int.Parse(System.Text.RegularExpressions.Regex.Match(output, @"RESULT: Latency \(samples\): (\d+)").Groups[1].Value);
            // The loopback delay of one 1024-sample buffer, give or take 8 samples.
            Assert.InRange(latency, 1016, 1032);
            // The measured latency is stored on input channel 1.
            Assert.Equal(latency.ToString(), First(home, "Input").Element("Latency").Value);
            string eqFile = First(home, "Output").Element("EQFile").Value, ext = format == "MATLAB" ? ".mat" : "." + format.ToLower();
            // EQFile holds just the file name, and it is the only matching file in the data
            // folder.
            Assert.Equal(Path.GetFileName(Directory.GetFiles(home.Data, "* - Generator 1 - Input Channel 1 - Equalization FRF" + ext).Single()), eqFile);
            Assert.Contains("Output channel 1 equalized. Equalization file is " + eqFile, output);
            // MATLAB results are not read back.
            if (format == "MATLAB") return;
            AssertFlat(Path.Combine(home.Data, eqFile));
            // Only the cases marked to verify run the second pass.
            if (!verify) return;

            // v: the generator applies the EQ file, the new FRF is written but EQFile stays
            output = Run(home, "Equalize_Output_Channel 1 1 v");
            Assert.Contains("Output channel 1 equalized. Equalization file is " + eqFile, output);
            Assert.Equal(eqFile, First(home, "Output").Element("EQFile").Value);
            // The second pass writes a new FRF file next to the first. It is found by name and
            // must also be flat.
            string second = Directory.GetFiles(home.Data, "* - Equalization FRF" + ext).Single(f => Path.GetFileName(f) != eqFile);
            AssertFlat(second);
        }

        static float[][] ReadRecording(Home home, string format)
        {
            // The recording name is rec, with an extension set by the format. The channel setup
            // file is written next to it.
            string file = Path.Combine(home.Data, "rec." + (format == "WAV" ? "wav" : format == "MATLAB" ? "mat" : "h5"));
            Assert.True(File.Exists(file + " - Input Channels Setup.xml"));
            if (format == "WAV")
                using (var reader = new WaveFileReader(file))
                {
                    // SampleCount counts frames. There are 8 interleaved channels, so the buffer
                    // holds frames × 8 floats.
                    var all = new float[reader.SampleCount * 8];
                    reader.ToSampleProvider().Read(all, 0, all.Length);
                    // Deinterleaves: channel c takes every sample at index i with i % 8 == c.
                    return Enumerable.Range(0, 8).Select(c => all.Where((v, i) => i % 8 == c).ToArray()).ToArray();
                }
            if (format == "MATLAB") // v4 record: type, rows, columns, imaginary, name length, name, doubles by column
                using (var reader = new BinaryReader(File.OpenRead(file)))
                {
                    // The type and imaginary fields are read and ignored. Rows and columns set how
                    // many doubles follow.
                    reader.ReadInt32(); int rows = reader.ReadInt32(), columns = reader.ReadInt32(); reader.ReadInt32();
                    Assert.Equal("rec", new string(reader.ReadChars(reader.ReadInt32())));
                    // Reads column by column: one array per column, each holding rows values.
                    return Enumerable.Range(0, columns).Select(c => Enumerable.Range(0, rows).Select(r => (float)reader.ReadDouble()).ToArray()).ToArray();
                }
            // HDF5 keeps one dataset per input, numbered 1 to 8.
            return Enumerable.Range(1, 8).Select(k =>
            {
                string bin = Path.Combine(home.Dir, "input_" + k + ".bin");
                // h5dump writes the dataset as raw little-endian binary to a file, which is read
                // back below.
                Tool("h5dump", "-d /time_data/input_" + k + " -b LE -o \"" + bin + "\" \"" + file + "\"");
                byte[] bytes = File.ReadAllBytes(bin);
                // Each 4 bytes become one float.
                return Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, 4 * i)).ToArray();
            }).ToArray();
        }

        [Theory]
        [InlineData("WAV", false)]
        [InlineData("MATLAB", false)]
        [InlineData("HDF5", false)]
        [InlineData("WAV", true)]
        public void TimeDataRecordingHoldsTheSineOnItsInput(string format, bool trigger)
        {
            // The trigger level in V. It must be below Peak, 0.532 V, or the trigger would never
            // fire.
            const double level = 0.3;
            var home = Setup();
            // With 3 the sine goes to input 3, which is channels[2] in the arrays read back.
            home.Env["ASIO_LOOPBACK_SINE_INPUT"] = "3";
            string[] values = { "rec", format, "0.5", trigger ? "InputChannel" : "FreeRun", "3", level.ToString() }, names = { "Filename", "RecordingFileFormatType", "RecordingTime", "TriggerType", "TriggerChannel", "TriggerLevel" };
            // The six names and values are set in matching order.
            Edit(home, "Time Data Recording Settings.xml", r => { for (int k = 0; k < 6; k++) r.Element(names[k]).Value = values[k]; });
            // Input latency 0 keeps the trigger buffer, which a one-buffer cut would drop.
            if (trigger) Edit(home, "Selected Device Capabilities.xml", r => r.Element("InputLatency").Value = "0");
            string output = Run(home, "Time_Data_Recording");
            Assert.Contains("INFO: Time data recording finished.", output);
            Assert.True(Home.Events(output, "TimeDataRecorded") > 0);

            var channels = ReadRecording(home, format);
            // At least 0.2 × 96000 = 19200 samples out of the 48000 that 0.5 s would give.
            Assert.True(channels[2].Length >= 0.2 * Fs); // of 0.5 s: fewer buffers on a loaded machine
            // Untriggered, the recording starts one 1024-sample buffer into the sine. Triggered,
            // it starts at the first sample at or above the level: 0.532·sin(2π·9/96) ≈ 0.296 is
            // too low, while 0.532·sin(2π·10/96) ≈ 0.324 passes, so the offset is 10. The search
            // covers 96 samples, one full period at 1 kHz.
            int offset = trigger ? Enumerable.Range(0, 96).First(k => Math.Abs(Peak * Math.Sin(2 * Math.PI * 1000 * k / Fs)) >= level) : 1024;
            // Every recorded sample must match the shifted sine within 1e-4 V.
            Assert.True(channels[2].Select((v, k) => Math.Abs(v - Peak * Math.Sin(2 * Math.PI * 1000 * (k + offset) / Fs))).Max() < 1e-4);
            // The seven other inputs must stay exactly zero.
            Assert.All(channels.Where((c, i) => i != 2), c => Assert.All(c, v => Assert.Equal(0f, v)));
        }
    }
}
