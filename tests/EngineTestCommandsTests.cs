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
    /// comes back on input n), as the example program runs it, in a child mono: a driver compiled
    /// once with mcs prints the Feedback events ("TYPE: message") and, at the end, how often each
    /// data event was raised. 1 s tests, inputs 1 and 2 active with the outputs' VMax (gain 1).
    /// </summary>
    public class EngineTestCommandsTests
    {
        const double Noise = 0.1, Sweep = 0.05, Span = 19980; // levels (V RMS), sweep range (Hz)

        const string DriverSource = @"class EngineTestDriver { static void Main(string[] a) {
    var e = new PriraTo.Engine(a[0]); var n = new System.Collections.Generic.SortedDictionary<string, int>();
    System.Action<string> c = k => { int v; n.TryGetValue(k, out v); n[k] = v + 1; };
    e.Feedback += (s, x) => System.Console.WriteLine(x.MessageType + "": "" + x.Message);
    e.TimeUpdated += (s, x) => c(""TimeUpdated""); e.AverageUpdated += (s, x) => c(""AverageUpdated"");
    e.TestResultsAvailable += (s, x) => c(""TestResultsAvailable""); e.TimeDataRecorded += (s, x) => c(""TimeDataRecorded"");
    e.MultiSIMOFFTProcessingResultsUpdated += (s, x) => c(""MultiSIMOFFT""); e.CPBProcessingResultsUpdated += (s, x) => c(""CPB"");
    e.CPBSynthesisProcessingResultsUpdated += (s, x) => c(""CPBSynthesis"");
    for (int i = 1; i < a.Length; i++) e.Execute(a[i]);
    foreach (var k in n) System.Console.WriteLine(""EVENT "" + k.Key + "" "" + k.Value);
} }";

        static readonly Lazy<string> Driver = new Lazy<string>(() =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "prirato-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "EngineTestDriver.cs"), DriverSource);
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mcs", "-out:" + dir + "/EngineTestDriver.exe \"-r:" + Home.Bin + "/PriraTo.exe\" " + dir + "/EngineTestDriver.cs") { UseShellExecute = false }))
            { p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
            return Path.Combine(dir, "EngineTestDriver.exe");
        });

        static string Run(Home home, string command) { return home.Mono(Driver.Value, Home.Bin, command); }

        /// <summary>
        /// "BKSV Loopback" selected; outputs 1..outputs active with the test's signal, inputs 1 and 2
        /// active and referenced to the generator of their number; settings are name/value pairs of
        /// the test settings.
        /// </summary>
        static Home Setup(bool noise, string mode, string format, int outputs, params string[] settings)
        {
            var home = new Home();
            home.Env["MONO_PATH"] = Home.Bin;
            Run(home, "Detect_Devices");
            string index = XDocument.Load(Path.Combine(home.Settings, "Detected Devices.xml")).Root.Elements("Device")
                .First(d => d.Element("ASIODriverName").Value == "BKSV Loopback").Element("Index").Value;
            Assert.Contains("END: Execution Finished.", Run(home, "Select_Device " + index + " true"));
            Edit(home, "Output Channels.xml", (n, c) =>
            {
                Set(c, "IsActive", n <= outputs ? "true" : "false");
                Set(c, "SignalType", noise ? "White" : "Sweep");
                Set(c.Element("Random"), "Level", Noise.ToString(CultureInfo.InvariantCulture));
                Set(c, "IsFiltered", "false");
                Set(c.Element("SweepSine"), "Level", Sweep.ToString(CultureInfo.InvariantCulture));
            });
            Edit(home, "Input Channels.xml", (n, c) => { Set(c, "IsActive", n <= 2 ? "true" : "false"); Set(c, "VMax", "3.5"); Set(c, "ReferenceChannelName", "Generator " + n); });
            Edit(home, (noise ? "Random Noise" : "Swept Sine") + " Test Settings.xml", (n, r) =>
            {
                Set(r, "MeasurementModeType", mode);
                Set(r, "Duration", "1");
                Set(r, "ResultFileFormatType", format);
                for (int i = 0; i < settings.Length; i += 2) Set(r, settings[i], settings[i + 1]);
            });
            return home;
        }

        /// <summary>Edits each channel (numbered from 1) of a list file, or the root of a settings file.</summary>
        static void Edit(Home home, string file, Action<int, XElement> edit)
        {
            string path = Path.Combine(home.Settings, file);
            XDocument doc = XDocument.Load(path);
            if (file.Contains("Channels")) { int n = 0; foreach (XElement c in doc.Root.Elements()) edit(++n, c); }
            else edit(0, doc.Root);
            doc.Save(path);
        }

        static void Set(XElement e, string name, string value)
        {
            foreach (XElement x in e.DescendantsAndSelf(name).ToList()) x.Value = value;
        }

        /// <summary>Runs the test; checks its end, the latencies found and saved; returns its output.</summary>
        static string Test(Home home, bool noise)
        {
            string output = Run(home, noise ? "Random_Noise_Test" : "Swept_Sine_Test");
            Assert.DoesNotContain("Exception", output);
            Assert.Contains("INFO: " + (noise ? "Random noise" : "Swept sine") + " test finished.\nEND: Execution Finished.", output);
            Assert.Contains(" (samples): 0\n", output);
            Assert.DoesNotContain(" (samples): 1", output);
            Assert.Contains("<Latency>0</Latency>", File.ReadAllText(Path.Combine(home.Settings, "Input Channels.xml")));
            Assert.Contains("EVENT TimeUpdated ", output);
            return output;
        }

        static string Result(Home home, string suffix) { return Directory.GetFiles(home.Data, "* Test - * - dummy - " + suffix).Single(); }

        /// <summary>CSV result: frequency, then the columns of every channel, per line.</summary>
        static List<double[]> Csv(string file)
        {
            return File.ReadAllLines(file).Skip(5).Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }

        /// <summary>MATLAB v4 file: each variable's values (real parts, then imaginary parts).</summary>
        static Dictionary<string, double[]> Mat(string file)
        {
            var vars = new Dictionary<string, double[]>();
            using (var r = new BinaryReader(File.OpenRead(file)))
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    r.ReadInt32();
                    int rows = r.ReadInt32(), cols = r.ReadInt32(), imag = r.ReadInt32(), nameLength = r.ReadInt32();
                    string name = Encoding.ASCII.GetString(r.ReadBytes(nameLength)).TrimEnd('\0');
                    vars[name] = Enumerable.Range(0, rows * cols * (imag + 1)).Select(i => r.ReadDouble()).ToArray();
                }
            return vars;
        }

        /// <summary>XML result: the named element's double array of the entry called name.</summary>
        static double[] Xml(string file, string name, string values)
        {
            return XDocument.Load(file).Descendants("Name").First(e => e.Value == name).Parent.Element(values).Elements("double")
                .Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
        }

        static void Near(double expected, double actual, double tolerance)
        {
            Assert.True(Math.Abs(actual - expected) <= tolerance * Math.Abs(expected), "expected " + expected + ", got " + actual);
        }

        /// <summary>Mean of the values whose frequency lies in [f1, f2].</summary>
        static double Mean(double[] f, double[] v, double f1, double f2) { return Enumerable.Range(0, f.Length).Where(i => f[i] >= f1 && f[i] <= f2).Average(i => v[i]); }

        /// <summary>A 23.4375 Hz line of white noise up to 48 kHz or of the sweep over its span (Hanning window).</summary>
        static double Line(bool noise) { return noise ? 1.5 * Noise * Noise * 23.4375 / 48000 : 1.5 * Sweep * Sweep * 23.4375 / Span; }

        /// <summary>Power in the third-octave band of centre fc.</summary>
        static double Band(bool noise, double fc) { return (noise ? Noise * Noise / 48000 : Sweep * Sweep / Span) * fc * (Math.Pow(10, 0.05) - Math.Pow(10, -0.05)); }

        static float[] Wav(string file, int channel)
        {
            using (var wav = new WaveFileReader(file))
            {
                var all = new float[wav.SampleCount * wav.WaveFormat.Channels];
                wav.ToSampleProvider().Read(all, 0, all.Length);
                return all.Where((v, i) => i % wav.WaveFormat.Channels == channel).ToArray();
            }
        }

        static double Rms(IEnumerable<float> s) { return Math.Sqrt(s.Average(v => (double)v * v)); }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SpectraFollowTheGeneratorAndTheUserRecordingIsWritten(bool noise)
        {
            Home home = Setup(noise, "Spectra", noise ? "XML" : "CSV", 1, "Recording", "true", "RecordingFileFormatType", noise ? "WAV" : "MATLAB");
            Edit(home, "Input Channels.xml", (n, c) => Set(c, "Latency", "500"));
            string output = Test(home, noise);
            Assert.Contains("EVENT AverageUpdated 113\nEVENT MultiSIMOFFT 113\nEVENT TestResultsAvailable 1\nEVENT TimeDataRecorded ", output);

            double[] f, generator, input, silent;
            if (noise)
            {
                string file = Result(home, "Results.xml");
                f = Xml(file, "Input Channel 1", "Frequencies"); generator = Xml(file, "Generator 1", "Amplitude");
                input = Xml(file, "Input Channel 1", "Amplitude"); silent = Xml(file, "Input Channel 2", "Amplitude");
            }
            else
            {
                var lines = Csv(Result(home, "Spectra.csv"));
                f = lines.Select(l => l[0]).ToArray(); generator = lines.Select(l => l[1]).ToArray();
                input = lines.Select(l => l[2]).ToArray(); silent = lines.Select(l => l[3]).ToArray();
            }
            Near(Line(noise), Mean(f, input, 1000, noise ? 45000 : 19000), 0.05);
            for (int i = 0; i < f.Length; i++) Near(generator[i], input[i], 1e-5);
            Assert.All(silent, v => Assert.Equal(0, v));

            // inputs 1 and 2, the input latency (one buffer) not removed
            float[] one = noise ? Wav(Path.Combine(home.Data, "dummy.wav"), 0) : Mat(Path.Combine(home.Data, "dummy.mat"))["dummy"].Select(v => (float)v).ToArray();
            Assert.InRange(one.Length, noise ? 96000 : 2 * 96000, noise ? 106000 : 2 * 106000);
            Near(noise ? Noise : Sweep, Rms(one.Skip(2048).Take(90000)), 0.03);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PhaseAssignedSpectraOfAnOutputOnItsOwnAndOfAnInputReferencedToAnInput(bool noise)
        {
            // Output 1 is off: input 1 is silent and references input 2, whose generator (output 2) is
            // found by its channel number.
            Home home = Setup(noise, "PhaseAssignedSpectra", noise ? "CSV" : "XML", 2);
            Edit(home, "Output Channels.xml", (n, c) => Set(c, "IsActive", n == 2 ? "true" : "false"));
            Edit(home, "Input Channels.xml", (n, c) => { if (n == 1) Set(c, "ReferenceChannelName", "Input Channel 2"); });
            string output = Test(home, noise);
            Assert.Contains("RESULT: Latency for Input Channel 1 / Generator 2 (samples): 0", output);
            Assert.Contains("EVENT MultiSIMOFFT 113", output);

            double[] f, re, im, silent;
            if (noise)
            {
                var lines = Csv(Result(home, "Phase Assigned Spectra.csv"));
                Assert.StartsWith("Name,Generator 2,,,,Input Channel 1 - Input Channel 2,,,,Input Channel 2 - Generator 2", File.ReadAllText(Result(home, "Phase Assigned Spectra.csv")));
                f = lines.Select(l => l[0]).ToArray(); silent = lines.Select(l => l[7]).ToArray();
                re = lines.Select(l => l[9]).ToArray(); im = lines.Select(l => l[10]).ToArray();
            }
            else
            {
                string file = Result(home, "Results.xml");
                f = Xml(file, "Input Channel 2 - Generator 2", "Frequencies"); silent = Xml(file, "Input Channel 1 - Input Channel 2", "Real");
                re = Xml(file, "Input Channel 2 - Generator 2", "Real"); im = Xml(file, "Input Channel 2 - Generator 2", "Imaginary");
            }
            Near(Line(noise), Mean(f, re, 1000, 19000), 0.05);   // power, phase 0
            Assert.All(im, v => Assert.True(Math.Abs(v) < 1e-3 * Line(noise)));
            Assert.All(silent, v => Assert.Equal(0, v));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FRFIsFlatThroughTheLoopbackAndFollowsTheLevels(bool noise)
        {
            // Output 2 plays half the level of output 1; each input references its own generator,
            // and with sweeps (the same on both outputs) input 2 references input 1: 0.5.
            Home home = Setup(noise, "FRF", "MATLAB", 2, "CalcOrdinaryCoherence", "true", "Recording", "true", "RecordingFileFormatType", "HDF5");
            Edit(home, "Output Channels.xml", (n, c) => { if (n == 2) { Set(c.Element("Random"), "Level", (Noise / 2).ToString(CultureInfo.InvariantCulture)); Set(c.Element("SweepSine"), "Level", (Sweep / 2).ToString(CultureInfo.InvariantCulture)); } });
            if (!noise) Edit(home, "Input Channels.xml", (n, c) => { if (n == 2) Set(c, "ReferenceChannelName", "Input Channel 1"); });
            string output = Test(home, noise);
            Assert.Contains("SETUP: Input Channel 2 / " + (noise ? "Generator 2" : "Input Channel 1"), output);

            var frf = Mat(Result(home, "FRFs.mat"));
            double[] f = frf["frequency"], one = frf["data_Input_Channel_1__Generator_1"], two = frf[noise ? "data_Input_Channel_2__Generator_2" : "data_Input_Channel_2__Input_Channel_1"];
            Assert.Equal(2 * f.Length, one.Length);   // real, then imaginary parts
            for (int i = 0; i < f.Length; i++)
            {
                Near(1, one[i], 1e-4);
                Assert.True(Math.Abs(one[f.Length + i]) < 1e-4);
                Near(noise ? 1 : 0.5, two[i], 1e-4);
            }
            Assert.All(Mat(Result(home, "Coherences.mat"))["data_Input_Channel_1__Generator_1"], c => Near(1, c, 1e-4));
            Assert.True(File.Exists(Result(home, "Spectra.mat")) && File.Exists(Result(home, "Cross-spectra.mat")));
            Assert.Equal("HDF", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(home.Data, "dummy.h5")), 1, 3));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CPBBandsFollowTheGeneratorLevel(bool noise)
        {
            Home home = Setup(noise, "CPB", noise ? "XML" : "CSV", 1, "SkipFiltersSettlingData", "false");
            string output = Test(home, noise);
            Assert.Contains("EVENT CPB ", output);
            double[] f, generator, input;
            if (noise)
            {
                string file = Result(home, "Results.xml");
                f = Xml(file, "Input Channel 1", "Frequencies"); generator = Xml(file, "Generator 1", "Amplitude"); input = Xml(file, "Input Channel 1", "Amplitude");
            }
            else
            {
                var bands = Csv(Result(home, "CPB Standardized Spectra.csv"));
                f = bands.Select(b => b[0]).ToArray(); generator = bands.Select(b => b[1]).ToArray(); input = bands.Select(b => b[2]).ToArray();
            }
            for (int i = 0; i < f.Length; i++)
            {
                Near(generator[i], input[i], 1e-5);
                if (f[i] >= 2000 && f[i] <= 10000) Near(Band(noise, f[i]), input[i], 0.2);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CPBSynthesisBandsFollowTheGeneratorLevel(bool noise)
        {
            Home home = Setup(noise, "CPBSynthesis", noise ? "CSV" : "XML", 1);
            string output = Test(home, noise);
            Assert.Contains("EVENT CPBSynthesis 113", output);
            double[] f, generator, input;
            if (noise)
            {
                var bands = Csv(Result(home, "CPB Synthesis Spectra.csv"));
                f = bands.Select(b => b[0]).ToArray(); generator = bands.Select(b => b[1]).ToArray(); input = bands.Select(b => b[2]).ToArray();
            }
            else
            {
                string file = Result(home, "Results.xml");
                f = Xml(file, "Input Channel 1", "Frequencies"); generator = Xml(file, "Generator 1", "Amplitude"); input = Xml(file, "Input Channel 1", "Amplitude");
            }
            for (int i = 0; i < f.Length; i++)
            {
                Near(generator[i], input[i], 1e-5);
                if (f[i] >= 1000 && f[i] <= 16000) Near(Band(noise, f[i]), input[i], 0.15);
            }
        }

        [Fact]
        public void RefusesWithoutAnOutputOfItsSignalOrAReference()
        {
            Home home = Setup(true, "FRF", "CSV", 1);
            Edit(home, "Input Channels.xml", (n, c) => Set(c, "ReferenceChannelName", "None"));
            Assert.Contains("ERROR: At least one reference channel name must be defined. The selected reference channel (input or output) must be active.", Run(home, "Random_Noise_Test"));
            Assert.Contains("ERROR: At least one output must be active, with its signal type set to Sweep. Operation canceled.", Run(home, "Swept_Sine_Test"));
            Edit(home, "Output Channels.xml", (n, c) => Set(c, "SignalType", "Sweep"));
            Assert.Contains("ERROR: At least one output must be active, with its signal type set to Pink or White. Operation canceled.", Run(home, "Random_Noise_Test"));
            Assert.False(Directory.Exists(home.Data) && Directory.GetFiles(home.Data).Any());
        }
    }
}
