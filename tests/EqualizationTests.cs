/*
 * Runs output-channel equalization through the console on the loopback device for each signal type
 * and result format, and checks what the run prints, the settings files it rewrites and the FRF
 * file it writes. Each test builds a fresh home with Setup, runs the console and passes the output
 * to CheckRun. CheckRun checks the latency lines and the EQFile entry, then reads the FRF through
 * Frf, which parses XML, CSV or the MATLAB layout via Mat. AssertFlat then checks that FRF. Rms
 * compares a generator WAV before and after verify mode.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NAudio.Wave;
using Xunit;
using static PriraTo.Tests.SettingsXml;

namespace PriraTo.Tests
{
    /// <summary>
    /// Equalize_Output_Channel 2 2 [v] through the console on the loopback (output 2 comes back on
    /// input 2). The device is told it has 1024 + 524 samples of latency while the loopback takes
    /// 2048, so the run must find 500 extra samples. The loopback copies the normalised samples,
    /// so the EQ FRF (output volts over input volts) is VMax out / VMax in of the default channels
    /// at every frequency, with zero phase.
    /// </summary>
    public class EqualizationTests
    {
        /// <summary>
        /// About 0.658, the expected FRF magnitude at every frequency. The assertions divide
        /// measured magnitudes by it and expect 1, so any change to the default channel VMax values
        /// breaks every test here.
        /// </summary>
        const double Flat = 3.5 / 5.32;

        [Fact]
        public void WhiteNoiseXmlFindsLatencyFlatFrfAndLevels()
        {
            // measureLatency keeps its default "true", so the console measures the extra latency
            // itself.
            Home home = Setup("White", "XML");
            string output = home.Console("Equalize_Output_Channel", "2", "2");
            // The expected value comes from 2048 − 1024 − 524 = 500 samples.
            string eqFile = CheckRun(home, output, "XML", 500);
            // Index 0 is output channel 1, and the saved settings must show it inactive after the
            // run.
            Assert.Equal("false", Channel(home, "Output Channels.xml", 0).Element("IsActive").Value);
            // Power sums of the two autospectra: 0.01 V rms played, 0.01 / Flat V rms recorded.
            var spectra = XDocument.Load(Path.Combine(home.Data, eqFile.Replace("FRF.xml", "Spectra.xml"))).Root.Elements().ToList();
            Assert.Equal(new[] { "Generator 2", "Input Channel 2" }, spectra.Select(s => s.Element("Name").Value));
            // Summing the autospectrum lines gives each signal's total power, and its square root
            // is the rms in volts.
            double[] power = spectra.Select(s => s.Element("Amplitude").Elements().Sum(x => (double)x)).ToArray();
            Assert.InRange(Math.Sqrt(power[0]), 0.0099, 0.0101);
            // The recorded level is 0.01 / 0.658 ≈ 0.0152 V, so multiplying by Flat brings it back
            // to the 0.01 V played.
            Assert.InRange(Math.Sqrt(power[1]) * Flat, 0.0099, 0.0101);
        }

        [Fact]
        public void PinkNoiseCsvTakesTheLatencyOfTheChannel()
        {
            // With latency measurement off, the console reads the latency stored for the input
            // channel instead of measuring it.
            Home home = Setup("Pink", "CSV", "false");
            // Index 1 is input channel 2. CheckRun later requires this 500 to still be there.
            Edit(home, "Input Channels.xml", d => d.Root.Elements().ElementAt(1).Element("Latency").Value = "500");
            string output = home.Console("Equalize_Output_Channel", "2", "2");
            Assert.Contains("Reading and removing latency between input and output...", output);
            // -1 skips the printed-latency check because nothing is measured.
            CheckRun(home, output, "CSV", -1);
        }

        [Fact]
        public void SweepMatlab() { Home home = Setup("Sweep", "MATLAB"); CheckRun(home, home.Console("Equalize_Output_Channel", "2", "2"), "MATLAB", 500); }

        [Fact]
        public void StepSineXml()
        {
            Home home = Setup("Step", "XML");
            // Row 0 of Frf holds the frequencies. Three decades at three steps each give 9
            // intervals, so there are 10 points counting both ends.
            string eqFile = CheckRun(home, home.Console("Equalize_Output_Channel", "2", "2"), "XML", 500);
            // 3 steps a decade from 20 Hz to 20 kHz.
            Assert.Equal(10, Frf(home, eqFile)[0].Length);
        }

        [Fact]
        public void WaveformStreamingXml()
        {
            Home home = Setup("WaveformStreaming", "XML");
            // The generator streams the 96 kHz noise WAV written by Setup.
            CheckRun(home, home.Console("Equalize_Output_Channel", "2", "2"), "XML", 500);
        }

        [Theory]
        [InlineData("XML")]
        [InlineData("CSV")]
        [InlineData("MATLAB")]
        public void VerifyModePlaysTheEqualizedSignal(string format)
        {
            Home home = Setup("Sweep", format);
            string eqFile = CheckRun(home, home.Console("Equalize_Output_Channel", "2", "2"), format, 500);
            // The console rewrites this working file on each run, so its rms before and after
            // verify mode can be compared.
            string generator = Path.Combine(home.Settings, "Working Data", "Sweep Sine - Output channel 2.wav");
            double plain = Rms(generator);
            // The normalised sample rms times 3.5 must give the 0.01 V level.
            Assert.InRange(plain * 3.5, 0.0099, 0.0101);

            // The trailing "v" selects verify mode.
            string output = home.Console("Equalize_Output_Channel", "2", "2", "v");
            // Verify mode must report the same EQ file name that the first run saved.
            Assert.Equal(eqFile, CheckRun(home, output, format, 500));
            // The sweep went through the EQ filter: its level is scaled by the FRF.
            Assert.InRange(Rms(generator) / plain / Flat, 0.99, 1.01);
            // Verify mode writes a second FRF file. Single picks the one that differs from eqFile,
            // and it must be flat as well.
            AssertFlat(Frf(home, Directory.GetFiles(home.Data, "*Equalization FRF.*").Select(Path.GetFileName).Single(f => f != eqFile)));
        }

        [Fact]
        public void RefusalsAndMessages()
        {
            Home home = Setup("Sine", "XML");
            // Input-channel equalization is refused with this message and takes no channel
            // arguments.
            Assert.Contains("FUTURE DEVELOPMENT.", home.Console("Equalize_Input_Channel"));
            Assert.Contains("Signal Type = Sine not supported for equalization.", home.Console("Equalize_Output_Channel", "2", "2"));

            // The signal type is switched to Sweep so the run gets past the type check and fails
            // on the missing EQ file in verify mode.
            Edit(home, "Output Channels.xml", d => { XElement c = d.Root.Elements().ElementAt(1); c.Element("SignalType").Value = "Sweep"; c.Element("EQFile").Value = "missing.xml"; });
            string output = home.Console("Equalize_Output_Channel", "2", "2", "v");
            Assert.Contains("The EQ file for Generator 2 doesn't exist.\nOperation canceled.", output);

            string wav = Path.Combine(home.Dir, "48k.wav");
            // A one-sample mono WAV at 48 kHz triggers the sample-rate refusal.
            using (var writer = new WaveFileWriter(wav, new WaveFormat(48000, 16, 1))) writer.WriteSample(0f);
            Edit(home, "Output Channels.xml", d => d.Root.Elements().ElementAt(1).Element("SignalType").Value = "WaveformStreaming");
            Edit(home, "Output Channels.xml", d => d.Root.Elements().ElementAt(1).Element("WaveformStreaming").Element("Filename").Value = wav);
            Assert.Contains(wav + ", associated with Generator 2, must be sampled at 96 kHz.", home.Console("Equalize_Output_Channel", "2", "2"));
            // The data folder may never be created, and none of the three refusals may leave a
            // file in it.
            Assert.Empty(Directory.Exists(home.Data) ? Directory.GetFiles(home.Data) : new string[0]);
        }

        static Home Setup(string type, string format, string measureLatency = "true")
        {
            var home = new Home();
            home.SelectDevice();
            // 1024 + 524 latency is declared against the loopback's 2048, which leaves the 500
            // samples that the runs must find.
            Edit(home, "Selected Device Capabilities.xml", d => d.Root.Element("OutputLatency").Value = "524");
            Edit(home, "Equalization Settings.xml", d =>
            {
                d.Root.Element("ResultFileFormatType").Value = format;
                d.Root.Element("MeasureAndRemoveExtraLatency").Value = measureLatency;
            });
            string wav = Path.Combine(home.Dir, "noise.wav");
            // The fixed seed makes the noise file identical on every run.
            var random = new Random(1);
            using (var writer = new WaveFileWriter(wav, new WaveFormat(96000, 16, 1)))
                for (int n = 0; n < 96000; n++) writer.WriteSample((float)(random.NextDouble() - 0.5));
            Edit(home, "Output Channels.xml", d =>
            {
                // Index 1 is output channel 2, the channel every test equalizes.
                XElement c = d.Root.Elements().ElementAt(1);
                c.Element("SignalType").Value = type;
                c.Element("Random").Element("Duration").Value = "1";
                c.Element("SweepSine").Element("SweepTime").Value = "1";
                c.Element("StepSine").Element("StepMode").Value = "Logarithmic";
                c.Element("StepSine").Element("StepIncrement").Value = "3";
                c.Element("WaveformStreaming").Element("Filename").Value = wav;
            });
            return home;
        }

        /// <summary>Checks the printed latency (-1: none measured), the saved one, the EQFile and its flat FRF.</summary>
        static string CheckRun(Home home, string output, string format, int latency)
        {
            // The trailing "\n" makes the match end at the number, so "5000" cannot pass for 500.
            if (latency >= 0) Assert.Contains("Latency (samples): " + latency + "\n", output);
            // Whether measured or read, input channel 2 must end with a saved latency of 500.
            Assert.Equal("500", Channel(home, "Input Channels.xml", 1).Element("Latency").Value);
            // If the line is missing, Groups[1].Value is empty, and the next assertion fails.
            string eqFile = Regex.Match(output, @"Output channel 2 equalized\. Equalization file is (.+)\n").Groups[1].Value;
            Assert.Equal(eqFile, Channel(home, "Output Channels.xml", 1).Element("EQFile").Value);
            // The two arrays are parallel, so "MATLAB" at index 2 maps to "mat". An unknown format
            // gives index -1 and throws.
            Assert.EndsWith(" - Generator 2 - Input Channel 2 - Equalization FRF." + new[] { "xml", "csv", "mat" }[new[] { "XML", "CSV", "MATLAB" }.ToList().IndexOf(format)], eqFile);
            AssertFlat(Frf(home, eqFile));
            return eqFile;
        }

        static void AssertFlat(double[][] frf)
        {
            Assert.True(frf[0].Length >= 10);
            for (int k = 0; k < frf[0].Length; k++)
            {
                // Only points from 20 Hz to 20 kHz are checked.
                if (frf[0][k] < 20 || frf[0][k] > 20000) continue;
                // The magnitude must be within 0.1% of Flat.
                Assert.InRange(Math.Sqrt(frf[1][k] * frf[1][k] + frf[2][k] * frf[2][k]) / Flat, 0.999, 1.001);
                // The phase must be within 1 milliradian of zero.
                Assert.InRange(Math.Atan2(frf[2][k], frf[1][k]), -0.001, 0.001);
            }
        }

        /// <summary>Frequencies, real and imaginary parts of an EQ FRF file, as the generators read it.</summary>
        static double[][] Frf(Home home, string eqFile)
        {
            string file = Path.Combine(home.Data, eqFile);
            if (file.EndsWith(".xml"))
            {
                XElement root = XDocument.Load(file).Root;
                return new[] { "Frequencies", "Real", "Imaginary" }.Select(n => root.Element(n).Elements().Select(x => (double)x).ToArray()).ToArray();
            }
            if (file.EndsWith(".csv"))
            {
                // The first five lines are header. Columns 0 to 2 hold frequency, real and
                // imaginary parts.
                string[][] rows = File.ReadAllLines(file).Skip(5).Select(l => l.Split(',')).ToArray();
                return Enumerable.Range(0, 3).Select(i => rows.Select(r => double.Parse(r[i], CultureInfo.InvariantCulture)).ToArray()).ToArray();
            }
            // Any name that is neither .xml nor .csv is read as the MATLAB binary layout.
            return new[] { "frequency", "real", "imag" }.Select(n => Mat(file, n)).ToArray();
        }

        /// <summary>A variable of the program's own MATLAB binary layout (Export.MatlabBinaryArray).</summary>
        static double[] Mat(string file, string name)
        {
            using (var reader = new BinaryReader(File.OpenRead(file)))
                while (true)
                {
                    // The first header integer is read and ignored.
                    reader.ReadInt32();
                    int rows = reader.ReadInt32(), columns = reader.ReadInt32(), imaginary = reader.ReadInt32();
                    // The name length is read first, then that many characters.
                    string variable = new string(reader.ReadChars(reader.ReadInt32()));
                    // The count is rows × columns, doubled when the imaginary flag is 1, so real
                    // parts come before imaginary parts.
                    double[] values = Enumerable.Range(0, rows * columns * (1 + imaginary)).Select(i => reader.ReadDouble()).ToArray();
                    // There is no end-of-file check: reading continues until the name matches, and
                    // a missing name makes BinaryReader throw EndOfStreamException.
                    if (variable == name) return values;
                }
        }

        static double Rms(string wav)
        {
            using (var reader = new WaveFileReader(wav))
            {
                var samples = new float[reader.SampleCount];
                // ToSampleProvider converts the samples to floats in [-1, 1], so the rms is in
                // normalised units.
                reader.ToSampleProvider().Read(samples, 0, samples.Length);
                return Math.Sqrt(samples.Average(s => (double)s * s));
            }
        }

        /// <summary>
        /// The index is zero-based, so index 1 is channel 2.
        /// </summary>
        static XElement Channel(Home home, string file, int index) { return XDocument.Load(Path.Combine(home.Settings, file)).Root.Elements().ElementAt(index); }
    }
}
