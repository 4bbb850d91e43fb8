/*
 * Records the time data of the inputs to WAV, HDF5 or MATLAB files on the loopback device, then
 * decodes each file and compares it with the expected sine and silence. Setup writes the recording
 * settings and input channels, and sets two environment variables that put a sine of the chosen
 * frequency on input 3. Home passes these variables to each later process. ReadWav, h5dump and a
 * BinaryReader each decode one format into per-channel float arrays. SineError compares an array
 * with the sine, shifted by the cut latency.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NAudio.Wave;
using Xunit;
using static PriraTo.Tests.SettingsXml;

namespace PriraTo.Tests
{
    /// <summary>
    /// Time_Data_Recording through the console program on the loopback stand-in. Nothing is played,
    /// so every input records zeros except input 3, which carries the stand-in's sine (0.1 full
    /// scale). The files hold sample·VMax/(Sensitivity/1000), with the first 1024 frames (the input
    /// latency) cut off.
    /// </summary>
    public class TimeDataRecordingTests
    {
        const double Fs = 96000, Amp = 0.1, VMax = 5.32;
        /// <summary>
        /// The number of frames cut from the start of each file. Sample 0 in a file is sample 1024
        /// of the stream.
        /// </summary>
        const int Latency = 1024;

        /// <summary>A home with the device selected, recording settings and input channels set.</summary>
        static Home Setup(string format, double sensitivity3 = 1000, int[] active = null, double frequency = 1000,
            string trigger = "FreeRun", double level = 1, bool autoIncrement = false)
        {
            var home = new Home();
            home.SelectDevice();
            // The variables are set after SelectDevice, so only the recording runs receive them.
            home.Env["ASIO_LOOPBACK_SINE_INPUT"] = "3";
            // ToString uses the current culture. The whole values used here contain no separator.
            home.Env["ASIO_LOOPBACK_SINE_FREQUENCY"] = frequency.ToString();
            Edit(home, "Time Data Recording Settings.xml", d =>
            {
                d.Root.Element("Filename").Value = "rec";
                d.Root.Element("RecordingFileFormatType").Value = format;
                d.Root.Element("AutoIncrementFilename").Value = autoIncrement ? "true" : "false";
                d.Root.Element("TriggerType").Value = trigger;
                // The trigger channel is always 3, the input that carries the sine.
                d.Root.Element("TriggerChannel").Value = "3";
                d.Root.Element("TriggerLevel").Value = level.ToString();
                d.Root.Element("RecordingTime").Value = "0.5";
            });
            Edit(home, "Input Channels.xml", d =>
            {
                foreach (var c in d.Root.Elements("InputChannel"))
                {
                    int n = int.Parse(c.Element("Number").Value);
                    // With active null, every input is active. Otherwise only the listed numbers
                    // are.
                    c.Element("IsActive").Value = active == null || active.Contains(n) ? "true" : "false";
                    if (n == 3) c.Element("Sensitivity").Value = sensitivity3.ToString();
                }
            });
            return home;
        }

        /// <summary>Largest deviation of x from the stand-in's sine, scaled, starting offset frames into the stream.</summary>
        static double SineError(float[] x, double scale, int offset, double frequency = 1000)
        {
            // Sample k is compared with Amp·scale·sin(2πf(k + offset)/Fs). For an unweighted input
            // at sensitivity 1000, scale is VMax. An empty array makes Max throw.
            return x.Select((v, k) => Math.Abs(v - Amp * scale * Math.Sin(2 * Math.PI * frequency * (k + offset) / Fs))).Max();
        }

        static float[][] ReadWav(string path)
        {
            using (var reader = new WaveFileReader(path))
            {
                // The file must hold 32-bit float samples at 96 kHz, with any channel count.
                Assert.Equal(WaveFormat.CreateIeeeFloatWaveFormat(96000, reader.WaveFormat.Channels), reader.WaveFormat);
                var all = new float[reader.SampleCount * reader.WaveFormat.Channels];
                // The samples are read in one call. A short read fails the test.
                Assert.Equal(all.Length, reader.ToSampleProvider().Read(all, 0, all.Length));
                int ch = reader.WaveFormat.Channels;
                // The samples are interleaved, so with 8 channels sample i belongs to channel i %
                // 8.
                return Enumerable.Range(0, ch).Select(c => all.Where((v, i) => i % ch == c).ToArray()).ToArray();
            }
        }

        static string H5dump(params string[] args)
        {
            // Each argument is quoted, and the tool's output is returned. Its exit code is not
            // checked.
            var psi = new ProcessStartInfo("h5dump", string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void WavHoldsEveryInputScaledWithoutLatency()
        {
            var home = Setup("WAV");
            string output = home.Console("Time_Data_Recording");
            Assert.Contains("Time data recording running on input channels 1, 2, 3, 4, 5, 6, 7, 8:", output);
            Assert.Contains("Time data recording finished.", output);

            var channels = ReadWav(Path.Combine(home.Data, "rec.wav"));
            Assert.Equal(8, channels.Length);
            // The file must hold at least 0.4·96000 = 38400 frames, in whole blocks of 1024.
            Assert.True(channels[0].Length >= 0.4 * Fs && channels[0].Length % 1024 == 0, "frames: " + channels[0].Length);
            // Index 2 is input 3, at sensitivity 1000, so its scale is VMax.
            Assert.True(SineError(channels[2], VMax, Latency) < 1e-5);
            Assert.All(channels.Where((c, i) => i != 2), c => Assert.All(c, v => Assert.Equal(0f, v)));
            Assert.True(File.Exists(Path.Combine(home.Data, "rec.wav - Input Channels Setup.xml")));
            // The temporary file must be gone once the recording is done.
            Assert.False(File.Exists(Path.Combine(home.Data, "rec_temp.wav")));
        }

        [Fact]
        public void Hdf5HasADatasetPerActiveInputWithItsAttributes()
        {
            var home = Setup("HDF5", sensitivity3: 50, active: new[] { 2, 3 });
            Assert.Contains("Time data recording finished.", home.Console("Time_Data_Recording"));

            string file = Path.Combine(home.Data, "rec.h5");
            string attributes = H5dump("-a", "/time_data/sampling_frequency", "-a", "/time_data/input_2/input_name",
                "-a", "/time_data/input_2/sensitivity", "-a", "/time_data/input_2/sensitivity_unit", "-a", "/time_data/input_2/dB_ref", file);
            // Dataset input_2 belongs to Input Channel 3. The datasets are numbered by position
            // among the active inputs, not by channel number.
            foreach (string value in new[] { "(0): 96000", "(0): \"Input Channel 3\"", "(0): 50", "(0): \"mV/V\"", "(0): 1" })
                Assert.Contains(value, attributes);
            string contents = H5dump("-n", file);
            Assert.Contains("/time_data/input_2", contents);
            Assert.DoesNotContain("input_3", contents);

            var data = new float[2][];
            for (int k = 0; k < 2; k++)
            {
                string bin = Path.Combine(home.Dir, "input_" + (k + 1) + ".bin");
                // Each dataset is written out as little-endian binary in the home folder, 4 bytes
                // per float.
                H5dump("-d", "/time_data/input_" + (k + 1), "-b", "LE", "-o", bin, file);
                byte[] bytes = File.ReadAllBytes(bin);
                data[k] = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, 4 * i)).ToArray();
            }
            Assert.True(data[0].Length >= 0.4 * Fs && data[0].Length == data[1].Length);
            Assert.All(data[0], v => Assert.Equal(0f, v));
            // At sensitivity 50, the scale is 5.32/0.05 = 106.4, giving a peak of 10.64.
            Assert.True(SineError(data[1], VMax / 0.05, Latency) < 1e-4);
            Assert.True(File.Exists(file + " - Input Channels Setup.xml"));
        }

        [Fact]
        public void MatlabNumbersTheNextFileAndHoldsAColumnPerInput()
        {
            var home = Setup("MATLAB", autoIncrement: true);
            Directory.CreateDirectory(home.Data);
            // An empty rec_4.mat makes auto-increment choose rec_5. The later check shows that
            // rec_4.mat was left untouched.
            File.WriteAllText(Path.Combine(home.Data, "rec_4.mat"), "");
            Assert.Contains("Time data recording finished.", home.Console("Time_Data_Recording"));

            Assert.Equal("", File.ReadAllText(Path.Combine(home.Data, "rec_4.mat")));
            Assert.True(File.Exists(Path.Combine(home.Data, "rec_5.mat - Input Channels Setup.xml")));
            // MATLAB v4 record as Export writes it: type, rows, columns, imaginary flag, name
            // length, the name, then the doubles column by column.
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(home.Data, "rec_5.mat"))))
            {
                int type = reader.ReadInt32(), rows = reader.ReadInt32(), columns = reader.ReadInt32(), imaginary = reader.ReadInt32();
                // Type 0, eight columns (one per input) and no imaginary part.
                Assert.Equal(new[] { 0, 8, 0 }, new[] { type, columns, imaginary });
                Assert.Equal("rec_5", new string(reader.ReadChars(reader.ReadInt32())));
                var data = Enumerable.Range(0, columns).Select(c => Enumerable.Range(0, rows).Select(r => (float)reader.ReadDouble()).ToArray()).ToArray();
                // The read must end exactly at the end of the stream, so the file holds a single
                // record.
                Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
                Assert.True(rows >= 0.4 * Fs);
                Assert.True(SineError(data[2], VMax, Latency) < 1e-5);
                Assert.All(data.Where((c, i) => i != 2), c => Assert.All(c, v => Assert.Equal(0f, v)));
            }
        }

        [Fact]
        public void InputChannelTriggerStartsWhereTheScaledSampleReachesTheLevel()
        {
            // Peak 0.1·5.32/0.05 = 10.64; level 10 is compared with the scaled sample, not as a %.
            const double frequency = 100, scale = VMax / 0.05, level = 10;
            var home = Setup("WAV", sensitivity3: 50, frequency: frequency, trigger: "InputChannel", level: level);
            string output = home.Console("Time_Data_Recording");
            Assert.Contains("Trigger Channel = 3", output);
            Assert.Contains("Waiting for trigger...", output);

            // The trigger fires at the first k where |10.64·sin(2π·100·k/96000)| ≥ 10. This is
            // near k = 187, so the file starts at stream sample 187 + 1024.
            int trigger = Enumerable.Range(0, 1024).First(k => Math.Abs(Amp * scale * Math.Sin(2 * Math.PI * frequency * k / Fs)) >= level);
            var channels = ReadWav(Path.Combine(home.Data, "rec.wav"));
            Assert.True(SineError(channels[2], scale, trigger + Latency, frequency) < 1e-4);
            Assert.All(channels[0], v => Assert.Equal(0f, v));
        }

        [Theory]
        [InlineData("duplicate", "At least two input channels have the same name.")]
        [InlineData("none", "At least one input must be active. Operation canceled.")]
        [InlineData("trigger", "The trigger channel is inactive. Operation canceled.")]
        public void RefusesWithItsMessage(string fault, string message)
        {
            // "none" makes every input inactive. "trigger" keeps only inputs 1 and 2, while the
            // trigger stays on channel 3.
            var home = Setup("WAV", active: fault == "none" ? new int[0] : fault == "trigger" ? new[] { 1, 2 } : null,
                trigger: fault == "trigger" ? "InputChannel" : "FreeRun");
            if (fault == "duplicate")
                Edit(home, "Input Channels.xml", d => d.Root.Elements("InputChannel").ElementAt(4).Element("Name").Value = "Input Channel 2");
            string output = home.Console("Time_Data_Recording");
            Assert.Contains(message, output);
            Assert.DoesNotContain("Time data recording running", output);
            // The data folder must either be missing or be empty after the refusal.
            Assert.False(Directory.Exists(home.Data) && Directory.EnumerateFileSystemEntries(home.Data).Any());
        }
    }
}
