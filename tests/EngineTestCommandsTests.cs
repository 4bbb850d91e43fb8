/*
 * Runs Random_Noise_Test and Swept_Sine_Test through h.Engine on the loopback device and checks
 * the result files against levels derived from the generator settings. Setup selects the device
 * and writes the channel and test settings through Edit and Set. Test checks the finish text, the
 * zero latencies and the saved Latency. Result, Csv, Mat and Col read the results, and Density and
 * Line turn the RMS levels into the expected power per line or band. Because each output returns
 * on the matching input, most tests compare input 1 with Generator 1 value by value.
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

namespace PriraTo.Tests
{
    /// <summary>
    /// Random_Noise_Test and Swept_Sine_Test through Engine.Execute on the loopback stand-in (output n
    /// comes back on input n), in a child mono: Home.Engine prints the Feedback events and how
    /// often each other event was raised.
    /// </summary>
    public class EngineTestCommandsTests
    {
        const double Noise = 0.1, Sweep = 0.05, Span = 19980; // levels (V RMS), sweep range (Hz)

        static string Run(Home home, string command) { return home.Engine(command); }

        /// <summary>
        /// "BKSV Loopback" selected; outputs 1..outputs active with the test's signal (output n at 1/n of
        /// the level), inputs 1 and 2 active and referenced to generator n; settings: name/value pairs.
        /// </summary>
        static Home Setup(bool noise, string mode, string format, int outputs, params string[] settings)
        {
            var home = new Home();
            home.SelectEngineDevice();
            // n counts channels from 1.
            Edit(home, "Output Channels.xml", (n, c) =>
            {
                Set(c, "IsActive", n <= outputs);
                Set(c, "SignalType", noise ? "White" : "Sweep");
                // Output n plays the level divided by n, so output 2 has 0.05 V noise or 0.025 V
                // sweep.
                Set(c.Element("Random"), "Level", Noise / n);
                Set(c, "IsFiltered", false);
                Set(c.Element("SweepSine"), "Level", Sweep / n);
            });
            // Input n references Generator n; only inputs 1 and 2 are active.
            Edit(home, "Input Channels.xml", (n, c) => { Set(c, "IsActive", n <= 2); Set(c, "VMax", 3.5); Set(c, "ReferenceChannelName", "Generator " + n); });
            // The caller's pairs come after the defaults, and Set runs in order, so a caller pair
            // overrides a default of the same name.
            settings = new[] { "MeasurementModeType", mode, "Duration", "1", "ResultFileFormatType", format }.Concat(settings).ToArray();
            Edit(home, (noise ? "Random Noise" : "Swept Sine") + " Test Settings.xml", (n, r) => { for (int i = 0; i < settings.Length; i += 2) Set(r, settings[i], settings[i + 1]); });
            return home;
        }

        /// <summary>Edits each channel (numbered from 1) of a list file, or the root of a settings file.</summary>
        static void Edit(Home home, string file, Action<int, XElement> edit)
        {
            string path = Path.Combine(home.Settings, file);
            XDocument doc = XDocument.Load(path);
            // A file name containing "Channels" is edited child by child. Any other file gets one
            // call on its root with n = 0.
            if (file.Contains("Channels")) { int n = 0; foreach (XElement c in doc.Root.Elements()) edit(++n, c); }
            else edit(0, doc.Root);
            doc.Save(path);
        }

        /// <summary>
        /// Every element of that name in the subtree is set, at any depth. If none matches, nothing
        /// changes. Bools are written as "true" or "false", and numbers in invariant culture, so
        /// 0.05 is written "0.05".
        /// </summary>
        static void Set(XElement e, string name, object value) { foreach (XElement x in e.DescendantsAndSelf(name).ToList()) x.Value = value is bool ? value.ToString().ToLower() : Convert.ToString(value, CultureInfo.InvariantCulture); }

        /// <summary>Runs the test; checks its end and the latencies found and saved.</summary>
        static string Test(Home home, bool noise)
        {
            string output = Run(home, noise ? "Random_Noise_Test" : "Swept_Sine_Test");
            Assert.DoesNotContain("Exception", output);
            Assert.Contains("INFO: " + (noise ? "Random noise" : "Swept sine") + " test finished.\nEND: Execution Finished.", output);
            // At least one latency line reads 0, and the next check allows none starting with a
            // nonzero digit.
            Assert.Contains(" (samples): 0\n", output);
            Assert.DoesNotMatch(@"\(samples\): [1-9]", output);
            // Even after a test writes Latency 500 beforehand, the run must save 0 into the input
            // settings.
            Assert.Contains("<Latency>0</Latency>", File.ReadAllText(Path.Combine(home.Settings, "Input Channels.xml")));
            Assert.Contains("EVENT TimeUpdated ", output);
            return output;
        }

        static string Result(Home home, string suffix) { return Directory.GetFiles(home.Data, "* Test - * - dummy - " + suffix).Single(); }

        /// <summary>
        /// Skips the five header lines and parses every field as a number.
        /// </summary>
        static List<double[]> Csv(string file) { return File.ReadAllLines(file).Skip(5).Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList(); }

        /// <summary>MATLAB v4 file: each variable's values (real parts, then imaginary parts).</summary>
        static Dictionary<string, double[]> Mat(string file)
        {
            var vars = new Dictionary<string, double[]>();
            using (var r = new BinaryReader(File.OpenRead(file)))
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    int[] h = Enumerable.Range(0, 5).Select(i => r.ReadInt32()).ToArray(); // type, rows, columns, imaginary, name length
                    // The name is trimmed of trailing NUL characters before it is used as a key.
                    string name = Encoding.ASCII.GetString(r.ReadBytes(h[4])).TrimEnd('\0');
                    vars[name] = Enumerable.Range(0, h[1] * h[2] * (h[3] + 1)).Select(i => r.ReadDouble()).ToArray();
                }
            return vars;
        }

        /// <summary>A channel's Frequencies, Amplitude, Real or Imaginary values from an XML or CSV result.</summary>
        static double[] Col(string file, string name, string value)
        {
            if (file.EndsWith(".xml"))
                return XDocument.Load(file).Descendants("Name").First(e => e.Value == name).Parent.Element(value).Elements("double").Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
            // For CSV files the column is found through the header: the index of name in the first
            // line, plus 1 for Imaginary. Frequencies is always column 0.
            int c = value == "Frequencies" ? 0 : Array.IndexOf(File.ReadLines(file).First().Split(','), name) + (value == "Imaginary" ? 1 : 0);
            return Csv(file).Select(l => l[c]).ToArray();
        }

        /// <summary>
        /// The tolerance is relative to |expected|, so an expected 0 passes only when actual is
        /// exactly 0.
        /// </summary>
        static void Near(double expected, double actual, double tolerance) { Assert.True(Math.Abs(actual - expected) <= tolerance * Math.Abs(expected), "expected " + expected + ", got " + actual); }

        /// <summary>Mean of the values whose frequency lies in [f1, f2].</summary>
        static double Mean(double[] f, double[] v, double f1, double f2) { return Enumerable.Range(0, f.Length).Where(i => f[i] >= f1 && f[i] <= f2).Average(i => v[i]); }

        /// <summary>Power per Hz: white noise up to 48 kHz, the sweep over its span.</summary>
        static double Density(bool noise) { return noise ? Noise * Noise / 48000 : Sweep * Sweep / Span; }

        /// <summary>A 23.4375 Hz line (Hanning window).</summary>
        static double Line(bool noise) { return 1.5 * 23.4375 * Density(noise); }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SpectraFollowTheGeneratorAndTheUserRecordingIsWritten(bool noise)
        {
            Home home = Setup(noise, "Spectra", noise ? "XML" : "CSV", 1, "Recording", "true", "RecordingFileFormatType", noise ? "WAV" : "MATLAB");
            Edit(home, "Input Channels.xml", (n, c) => Set(c, "Latency", "500"));
            string output = Test(home, noise);
            // Each run must give 113 averages and processing results and one result event,
            // followed by time data recording.
            Assert.Contains("EVENT AverageUpdated 113\nEVENT MultiSIMOFFTProcessingResultsUpdated 113\nEVENT TestResultsAvailable 1\nEVENT TimeDataRecorded ", output);

            string file = Result(home, noise ? "Results.xml" : "Spectra.csv");
            double[] f = Col(file, "Input Channel 1", "Frequencies"), input = Col(file, "Input Channel 1", "Amplitude"), generator = Col(file, "Generator 1", "Amplitude");
            Assert.All(Col(file, "Input Channel 2", "Amplitude"), v => Assert.Equal(0, v));
            Near(Line(noise), Mean(f, input, 1000, noise ? 45000 : 19000), 0.05);
            // The loopback returns the generator unchanged, so each line matches within 10⁻⁵ of
            // its value.
            for (int i = 0; i < f.Length; i++) Near(generator[i], input[i], 1e-5);

            // inputs 1 and 2 (MATLAB: by column), the input latency (one buffer) not removed
            double[] one = noise ? null : Mat(Path.Combine(home.Data, "dummy.mat"))["dummy"];
            if (noise) using (var wav = new WaveFileReader(Path.Combine(home.Data, "dummy.wav")))
                { var all = new float[wav.SampleCount * 2]; wav.ToSampleProvider().Read(all, 0, all.Length); one = all.Where((v, i) => i % 2 == 0).Select(v => (double)v).ToArray(); }
            // For WAV, only input 1 is kept, which is about 1 s of samples. The MATLAB variable
            // holds both columns, hence twice the length.
            Assert.InRange(one.Length, (noise ? 1 : 2) * 96000, (noise ? 1 : 2) * 106000);
            // The first 2048 samples are skipped, and the next 90000 must reach the set level
            // within 3 %.
            Near(noise ? Noise : Sweep, Math.Sqrt(one.Skip(2048).Take(90000).Average(v => v * v)), 0.03);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PhaseAssignedSpectraOfAnOutputOnItsOwnAndOfAnInputReferencedToAnInput(bool noise)
        {
            // Output 1 off: input 1 is silent and references input 2, whose generator (output 2) is found by number.
            Home home = Setup(noise, "PhaseAssignedSpectra", noise ? "CSV" : "XML", 2);
            // Only output 2 is active, so input 1 gets no signal of its own.
            Edit(home, "Output Channels.xml", (n, c) => Set(c, "IsActive", n == 2));
            Edit(home, "Input Channels.xml", (n, c) => { if (n == 1) Set(c, "ReferenceChannelName", "Input Channel 2"); });
            string output = Test(home, noise);
            Assert.Contains("RESULT: Latency for Input Channel 1 / Generator 2 (samples): 0", output);
            Assert.Contains("EVENT MultiSIMOFFTProcessingResultsUpdated 113", output);

            string file = Result(home, noise ? "Phase Assigned Spectra.csv" : "Results.xml");
            string pas = "Input Channel 2 - Generator 2";
            double[] f = Col(file, pas, "Frequencies"), re = Col(file, pas, "Real"), im = Col(file, pas, "Imaginary"), silent = Col(file, "Input Channel 1 - Input Channel 2", "Real");
            // Output 2 plays half the level, so its power is a quarter of a full-level line.
            Near(Line(noise) / 4, Mean(f, re, 1000, 19000), 0.05);   // power at half the level, phase 0
            Assert.All(im, v => Assert.True(Math.Abs(v) < 1e-3 * Line(noise)));
            // Silent input 1 against input 2 must give exactly 0.
            Assert.All(silent, v => Assert.Equal(0, v));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FRFIsFlatThroughTheLoopbackAndFollowsTheLevels(bool noise)
        {
            // Each input references its own generator; with sweeps (the same on both outputs, output 2
            // at half the level) input 2 references input 1: 0.5.
            Home home = Setup(noise, "FRF", "MATLAB", 2, "CalcOrdinaryCoherence", "true", "Recording", "true", "RecordingFileFormatType", "HDF5");
            if (!noise) Edit(home, "Input Channels.xml", (n, c) => { if (n == 2) Set(c, "ReferenceChannelName", "Input Channel 1"); });
            string output = Test(home, noise);
            // The SETUP line must name the reference actually used for input 2.
            Assert.Contains("SETUP: Input Channel 2 / " + (noise ? "Generator 2" : "Input Channel 1"), output);

            var frf = Mat(Result(home, "FRFs.mat"));
            double[] f = frf["frequency"], one = frf["data_Input_Channel_1__Generator_1"], two = frf[noise ? "data_Input_Channel_2__Generator_2" : "data_Input_Channel_2__Input_Channel_1"];
            for (int i = 0; i < f.Length; i++)
            {
                Near(1, one[i], 1e-4);
                // The imaginary part of line i is stored at index f.Length + i.
                Assert.True(Math.Abs(one[f.Length + i]) < 1e-4);   // imaginary parts follow the real ones
                Near(noise ? 1 : 0.5, two[i], 1e-4);
            }
            Assert.All(Mat(Result(home, "Coherences.mat"))["data_Input_Channel_1__Generator_1"], c => Near(1, c, 1e-4));
            // These calls only check that exactly one Spectra and one Cross-spectra file exist.
            Result(home, "Spectra.mat"); Result(home, "Cross-spectra.mat");
            // An HDF5 file starts with a byte followed by "HDF", so bytes 1 to 3 are compared.
            Assert.Equal("HDF", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(home.Data, "dummy.h5")), 1, 3));
        }

        [Theory]
        [InlineData(true, "CPB", "XML")]
        [InlineData(false, "CPB", "CSV")]
        [InlineData(true, "CPBSynthesis", "CSV")]
        [InlineData(false, "CPBSynthesis", "XML")]
        public void CPBBandsFollowTheGeneratorLevel(bool noise, string mode, string format)
        {
            Home home = Setup(noise, mode, format, 1, "SkipFiltersSettlingData", "false");
            // The number of CPB events is not fixed, while CPBSynthesis must report 113.
            Assert.Contains(mode == "CPB" ? "EVENT CPBProcessingResultsUpdated " : "EVENT CPBSynthesisProcessingResultsUpdated 113", Test(home, noise));
            string file = Result(home, format == "XML" ? "Results.xml" : mode == "CPB" ? "CPB Standardized Spectra.csv" : "CPB Synthesis Spectra.csv");
            double[] f = Col(file, "Input Channel 1", "Frequencies"), input = Col(file, "Input Channel 1", "Amplitude"), generator = Col(file, "Generator 1", "Amplitude");
            for (int i = 0; i < f.Length; i++)
            {
                Near(generator[i], input[i], 1e-5);
                // A third-octave band is f × (10^0.05 − 10^−0.05) ≈ 0.231 f wide. At 4000 Hz with
                // noise, that gives 923 Hz × 2.08 × 10⁻⁷ V²/Hz ≈ 1.92 × 10⁻⁴ V², within 15 %.
                if (f[i] >= (noise ? 4000 : 1000) && f[i] <= 16000) Near(Density(noise) * f[i] * (Math.Pow(10, 0.05) - Math.Pow(10, -0.05)), input[i], 0.15); // the third-octave's power (noise: bands wide enough for 1 s to hold it within a few %)
            }
        }

        [Fact]
        public void RefusesWithoutAReferenceOrAnOutputOfItsSignal()
        {
            Home home = Setup(true, "FRF", "CSV", 1);
            Edit(home, "Input Channels.xml", (n, c) => Set(c, "ReferenceChannelName", "None"));
            // With every reference set to "None", the FRF random noise test is refused.
            Assert.Contains("ERROR: At least one reference channel name must be defined. The selected reference channel (input or output) must be active.", Run(home, "Random_Noise_Test"));
            // The same home has signal type White, so the swept sine test finds no output set to
            // Sweep.
            Assert.Contains("ERROR: At least one output must be active, with its signal type set to Sweep. Operation canceled.", Run(home, "Swept_Sine_Test"));
            // Neither refused run may leave result files.
            Assert.False(Directory.Exists(home.Data) && Directory.GetFiles(home.Data).Any());
        }
    }
}
