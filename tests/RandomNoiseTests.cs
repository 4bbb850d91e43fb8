/*
 * Runs the console's random noise test on the loopback once for each measurement mode and result
 * format, then checks what it prints and the result files it writes. Setup rewrites the settings
 * files for the chosen mode, Run starts the console and checks that it finished, and Result finds
 * the single result file. Readers for CSV, the MATLAB layout (Mat) and XML (Doubles) feed the
 * assertions. Near compares values with a relative tolerance. Line and Band give the expected
 * power of 0.1 V white noise per spectral line and per third-octave band.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using NAudio.Wave;
using Xunit;
using static PriraTo.Tests.SettingsXml;

namespace PriraTo.Tests
{
    /// <summary>
    /// Random_Noise_Test through the console program (which runs the Engine's test) on the loopback
    /// stand-in (output n comes back on input n): 1 s of noise at 0.1 V RMS, one test per
    /// measurement mode.
    /// </summary>
    public class RandomNoiseTests
    {
        /// <summary>
        /// Output n plays Level / n, so output 2 plays 0.05 V. FRFIsFlatThroughTheLoopback uses
        /// this to tell the two loops apart.
        /// </summary>
        const double Level = 0.1;

        /// <summary>
        /// Output 1 (and 2 when outputs is 2) plays the noise, inputs 1..outputs are active and
        /// reference "Generator n"; settings are name/value pairs of the test settings.
        /// </summary>
        static Home Setup(string mode, string format, string signal, bool filtered, int outputs, params string[] settings)
        {
            var home = new Home();
            home.SelectDevice();
            Edit(home, "Engine Settings.xml", d => Set(d.Root, "PressEnter", "false"));
            // Output and input channels numbered up to outputs are active, and the rest are
            // switched off.
            Edit(home, "Output Channels.xml", d => Each(d, (n, c) =>
            {
                Set(c, "IsActive", n <= outputs ? "true" : "false");
                Set(c, "SignalType", signal);
                XElement random = c.Element("Random");
                // The invariant culture keeps the decimal point, so "0.05" is written for output
                // 2.
                Set(random, "Level", (Level / n).ToString(CultureInfo.InvariantCulture));
                Set(random, "IsFiltered", filtered ? "true" : "false");
                // The 500 to 5000 Hz band is set on every output but matters only when filtered is
                // true.
                Set(random, "HiPassFrequency", "500");
                Set(random, "LoPassFrequency", "5000");
            }));
            Edit(home, "Input Channels.xml", d => Each(d, (n, c) =>
            {
                Set(c, "IsActive", n <= outputs ? "true" : "false");
                Set(c, "VMax", "3.5");   // as the outputs': the loop's gain is 1
                // Each input references the generator of the same number, which matches the
                // loopback pairing.
                Set(c, "ReferenceChannelName", "Generator " + n);
            }));
            Edit(home, "Random Noise Test Settings.xml", d =>
            {
                Set(d.Root, "MeasurementModeType", mode);
                Set(d.Root, "Duration", "1");
                Set(d.Root, "ResultFileFormatType", format);
                // The settings come in name/value pairs, so an odd count would index past the end.
                for (int i = 0; i < settings.Length; i += 2) Set(d.Root, settings[i], settings[i + 1]);
            });
            return home;
        }

        static string Run(Home home)
        {
            string output = home.Console("Random_Noise_Test");
            Assert.Contains("Random noise test finished.", output);
            // Any exception text in the console output fails the test even if the finish line was
            // printed.
            Assert.DoesNotContain("Exception", output);
            return output;
        }

        static string Result(Home home, string suffix)
        {
            // Single throws unless exactly one file matches, and "dummy" is part of every result
            // name.
            return Directory.GetFiles(home.Data, "Random Noise Test - * - dummy - " + suffix).Single();
        }

        static List<double[]> Csv(string file)
        {
            // Five header lines are skipped, and every remaining cell must parse as a number.
            return File.ReadAllLines(file).Skip(5).Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }

        /// <summary>MATLAB v4 file: each variable's values (real parts, then imaginary parts).</summary>
        static Dictionary<string, double[]> Mat(string file)
        {
            // Variables are read until the end of the stream. A repeated name keeps the last one
            // read.
            var vars = new Dictionary<string, double[]>();
            using (var r = new BinaryReader(File.OpenRead(file)))
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    r.ReadInt32();
                    int rows = r.ReadInt32(), cols = r.ReadInt32(), imag = r.ReadInt32(), nameLength = r.ReadInt32();
                    string name = Encoding.ASCII.GetString(r.ReadBytes(nameLength));
                    // The count is rows × columns, doubled when the imaginary flag is 1, with real
                    // parts first and imaginary parts after.
                    vars[name] = Enumerable.Range(0, rows * cols * (imag + 1)).Select(i => r.ReadDouble()).ToArray();
                }
            return vars;
        }

        static double[] Doubles(XElement e, string name)
        {
            return e.Element(name).Elements("double").Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
        }

        static void Near(double expected, double actual, double tolerance)
        {
            // The tolerance is relative to expected, so with expected 0 only an exact match
            // passes.
            Assert.True(Math.Abs(actual - expected) <= tolerance * Math.Abs(expected), "expected " + expected + ", got " + actual);
        }

        /// <summary>Mean of the values whose frequency lies in [f1, f2].</summary>
        static double Mean(double[] f, double[] values, double f1, double f2)
        {
            // Average throws if no frequency falls in [f1, f2].
            return Enumerable.Range(0, f.Length).Where(i => f[i] >= f1 && f[i] <= f2).Average(i => values[i]);
        }

        /// <summary>An autospectrum line (23.4375 Hz) of white noise up to 48 kHz, Hanning window.</summary>
        static readonly double Line = 1.5 * Level * Level * 23.4375 / 48000;

        /// <summary>Power of white noise in the third-octave band of centre fc.</summary>
        static double Band(double fc)
        {
            // The band spans fc·10^±0.05, a width of 0.2307·fc. At 1 kHz this gives 0.01 × 230.7 /
            // 48000 ≈ 4.8e-5 V².
            return Level * Level * fc * (Math.Pow(10, 0.05) - Math.Pow(10, -0.05)) / 48000;
        }

        [Fact]
        public void SpectraOfWhiteNoiseAreFlatAtItsLevelAndTheLatencyIsSaved()
        {
            Home home = Setup("Spectra", "XML", "White", false, 1, "Recording", "true", "RecordingFileFormatType", "WAV");
            // Input 1 starts with a stale latency of 500, and the run must overwrite it with the
            // measured 0.
            Edit(home, "Input Channels.xml", d => Set(d.Root.Elements().First(), "Latency", "500"));
            string output = Run(home);
            Assert.Contains("Latency for Input Channel 1 / Generator 1 (samples): 0", output);
            Assert.Contains("Current average: 113 / 113", output);
            Assert.Contains("<Latency>0</Latency>", File.ReadAllText(Path.Combine(home.Settings, "Input Channels.xml")));

            var spectra = XDocument.Load(Result(home, "Results.xml")).Root.Elements().ToList();
            Assert.Equal(new[] { "Generator 1", "Input Channel 1" }, spectra.Select(s => s.Element("Name").Value));
            double[] f = Doubles(spectra[1], "Frequencies"), input = Doubles(spectra[1], "Amplitude"), generator = Doubles(spectra[0], "Amplitude");
            // Line is 1.5 × 0.01 × 23.4375 / 48000 ≈ 7.3e-6 V² per line, both inside and above the
            // 500 to 5000 Hz band.
            Near(Line, Mean(f, input, 500, 5000), 0.05);
            Near(Line, Mean(f, input, 5000, 45000), 0.05);
            // Generator and input spectra must agree line by line to 1e-5 relative.
            for (int i = 0; i < f.Length; i++) Near(generator[i], input[i], 1e-5);

            // The user recording: input 1 with the input latency (one buffer) removed.
            using (var wav = new WaveFileReader(Path.Combine(home.Data, "dummy.wav")))
            {
                Assert.Equal(1, wav.WaveFormat.Channels);
                float[] samples = new float[wav.SampleCount];
                wav.ToSampleProvider().Read(samples, 0, samples.Length);
                // The first 1024 samples are skipped, then 96000 samples must have an rms within
                // 1% of 0.1 V.
                Near(Level, Math.Sqrt(samples.Skip(1024).Take(96000).Average(s => s * s)), 0.01);
            }
        }

        [Fact]
        public void PhaseAssignedSpectraOfFilteredPinkNoiseHoldItsPowerInItsBand()
        {
            // Filtered pink noise is used, and the recording is written in the MATLAB format.
            Home home = Setup("PhaseAssignedSpectra", "MATLAB", "Pink", true, 1, "Recording", "true", "RecordingFileFormatType", "MATLAB");
            Run(home);
            Dictionary<string, double[]> mat = Mat(Result(home, "Phase Assigned Spectra.mat"));
            double[] f = mat["frequency"], input = mat["data_Input_Channel_1__Generator_1"], generator = mat["data_Generator_1"];
            // Only lines inside the filter band are written.
            Assert.True(f.First() >= 500 && f.Last() <= 5000, "the band of the filter");
            // The input variable holds all real parts, then all imaginary parts.
            double[] re = input.Take(f.Length).ToArray(), im = input.Skip(f.Length).ToArray();
            Near(Level * Level, re.Sum() / 1.5, 0.05);   // power, phase 0
            for (int i = 0; i < f.Length; i++)
            {
                Near(generator[i], re[i], 1e-5);
                // The imaginary part must stay below 1e-4 of the real part, which means a phase of
                // about zero.
                Assert.True(Math.Abs(im[i]) < 1e-4 * re[i]);
            }
            // This divides the mean level over 500 to 1000 Hz by the mean over 2500 to 5000 Hz.
            double slope = Mean(f, re, 500, 1000) / Mean(f, re, 2500, 5000);
            Assert.True(slope > 2.5 && slope < 8, "pink: -3 dB/octave, got " + slope);   // 1/f: about 4.5

            Assert.InRange(Mat(Path.Combine(home.Data, "dummy.mat"))["dummy"].Length, 90000, 106000);   // about 1 s (whole buffers) and the tail
        }

        [Fact]
        public void FRFIsFlatThroughTheLoopback()
        {
            // Output 2 plays half the level of output 1: its input follows it, not output 1.
            Home home = Setup("FRF", "CSV", "White", false, 2);
            string output = Run(home);
            // Line endings are normalised before the two-line match.
            Assert.Contains("Input Channel 1 / Generator 1\nInput Channel 2 / Generator 2", output.Replace("\r\n", "\n"));
            Assert.Contains("Latency for Input Channel 2 / Generator 2 (samples): 0", output);
            string file = Result(home, "FRFs.csv");
            // Each channel pair takes four columns, which is why amplitudes sit at columns 3 and
            // 7.
            Assert.StartsWith("Name,Input Channel 1 - Generator 1,,,,Input Channel 2 - Generator 2", File.ReadAllText(file));
            foreach (double[] line in Csv(file).Skip(1))
            {
                Near(1, line[3], 1e-4);   // amplitude, input 1 / generator 1
                Assert.True(Math.Abs(line[4]) < 0.01);   // phase (degrees)
                Near(1, line[7], 1e-4);   // input 2 / generator 2
            }
        }

        [Fact]
        public void CPBBandsOfWhiteNoiseGrowWithTheirWidth()
        {
            // Output 1 is equalized by a flat EQ file in the data folder: the bands stay.
            Home home = Setup("CPB", "XML", "White", false, 1, "SkipFiltersSettlingData", "false", "ApplyEqualization", "true");
            // The data folder must exist before eq.xml is saved into it ahead of the run.
            Directory.CreateDirectory(home.Data);
            // There are 2049 points at 23.4375 Hz, covering 0 to 2048 × 23.4375 = 48000 Hz.
            Func<Func<int, double>, IEnumerable<XElement>> lines = v => Enumerable.Range(0, 2049).Select(i => new XElement("double", v(i)));
            new XElement("FRFData", new XElement("Name", "eq"), new XElement("Size", 2049), new XElement("Frequencies", lines(i => i * 23.4375)),
                         new XElement("Real", lines(i => 1)), new XElement("Imaginary", lines(i => 0))).Save(Path.Combine(home.Data, "eq.xml"));
            // The EQ file is named relative to the data folder and applies only to the first
            // output.
            Edit(home, "Output Channels.xml", d => Set(d.Root.Elements().First(), "EQFile", "eq.xml"));
            Run(home);
            var spectra = XDocument.Load(Result(home, "Results.xml")).Root.Elements().ToList();
            double[] f = Doubles(spectra[1], "Frequencies"), input = Doubles(spectra[1], "Amplitude"), generator = Doubles(spectra[0], "Amplitude");
            for (int i = 0; i < f.Length; i++)
            {
                Near(generator[i], input[i], 1e-5);
                // Only bands from 2 to 20 kHz are held to within 20% of Band.
                if (f[i] >= 2000 && f[i] <= 20000) Near(Band(f[i]), input[i], 0.2);
            }
        }

        [Fact]
        public void CPBSynthesisBandsOfWhiteNoiseGrowWithTheirWidth()
        {
            Home home = Setup("CPBSynthesis", "CSV", "White", false, 1);
            Run(home);
            foreach (double[] band in Csv(Result(home, "CPB Synthesis Spectra.csv")))
            {
                Near(band[1], band[2], 1e-5);   // input 1 = generator 1
                // Column 0 is the band centre, and bands from 1 to 40 kHz must be within 15% of
                // Band.
                if (band[0] >= 1000 && band[0] <= 40000) Near(Band(band[0]), band[2], 0.15);
            }
        }

        [Fact]
        public void RefusesAnUpsideDownFilterBandAndOutputsWhoseFiltersDiffer()
        {
            // Two filtered outputs are set up, and each edit below must produce its own refusal.
            Home home = Setup("Spectra", "CSV", "White", true, 2);
            Edit(home, "Output Channels.xml", d => Each(d, (n, c) => { if (n == 2) Set(c, "IsFiltered", "false"); }));
            Assert.Contains("Inconsistency between outputs with the random settings. Please check these settings.\nOperation canceled.",
                            home.Console("Random_Noise_Test").Replace("\r\n", "\n"));
            // The high-pass edge is raised to 5000 Hz on every output, which is the low-pass edge.
            Edit(home, "Output Channels.xml", d => Each(d, (n, c) => Set(c, "HiPassFrequency", "5000")));
            Assert.Contains("At least one active output, with its signal type set to a filtered Pink or White has its high-pass filter frequency higher than its low-pass filter frequency. Operation canceled.",
                            home.Console("Random_Noise_Test"));
            // Neither refusal may leave a file in the data folder.
            Assert.False(Directory.Exists(home.Data) && Directory.GetFiles(home.Data).Any());
        }
    }
}
