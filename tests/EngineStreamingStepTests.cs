/*
 * Selects "BKSV Loopback" through SelectEngineDevice and writes a one-second 1500 Hz tone WAV at
 * 96 kHz. It then edits the output, input and test settings XML, runs Waveform_Streaming_Test or
 * Step_Sine_Test through h.Engine, and reads the result files from h.Data. Setup builds this state
 * with Edit and Set. RunTest checks the finish line and the event counts. CsvRow, At and Mat read
 * CSV, XML and MATLAB level 4 results, and Near compares values within a relative tolerance. The
 * expected values follow from the 0.1 V rms level: 0.01 V² at the tone or step frequency, and an
 * FRF magnitude of 1 or of the VMax ratio.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NAudio.Wave;
using Xunit;

namespace PriraTo.Tests
{
    /// <summary>
    /// Waveform_Streaming_Test and Step_Sine_Test through Engine.Execute (a driver in a child mono,
    /// as EngineMeasurementTests, printing Feedback and event counts). Output 1 plays 0.1 V rms (1 s
    /// of 1500 Hz, or 1, 3, 5 kHz steps) to input 1 (reference Generator 1); input 2 is silent.
    /// Input VMax 3.5 V = output VMax: the loopback is 1 V/V (5.32/3.5 at the default VMax).
    /// </summary>
    public class EngineStreamingStepTests
    {
        static string Run(Home h, string command) { return h.Engine(command); }


        /// <summary>"BKSV Loopback" selected, then output 1 and inputs 1-2 set up for the test.</summary>
        static Home Setup(bool wave, string mode, string format, string recording = null, string estimator = "H1", string inVMax = "3.5")
        {
            var h = new Home();
            Directory.CreateDirectory(h.Settings);
            h.SelectEngineDevice();
            string wav = Path.Combine(h.Dir, "tone.wav");
            // The file is mono float, 96000 samples at 96000 Hz, so it lasts 1 s. Its own
            // amplitude of 0.5 is not the expected level: the tests expect 0.1 V rms from the
            // Level set below.
            using (var w = new WaveFileWriter(wav, WaveFormat.CreateIeeeFloatWaveFormat(96000, 1)))
                for (int i = 0; i < 96000; i++) w.WriteSample((float)(0.5 * Math.Sin(2 * Math.PI * 1500 * i / 96000)));
            Edit(h, "Output Channels.xml", (c, i) => // output 2 plays a sine: the waveform test must leave it out
            {
                // Output 1 gets the tested signal and every other output gets Sine. In waveform
                // mode all outputs are active, while in step mode only output 1 is.
                Set(c, "SignalType", i == 0 ? (wave ? "WaveformStreaming" : "Step") : "Sine", "IsActive", i == 0 || wave ? "true" : "false");
                Set(c.Element("WaveformStreaming"), "Filename", wav, "Level", "0.1");
                // The steps are 1000, 3000 and 5000 Hz, three in all, which matches the three
                // FrequencyUpdated events checked in StepSpectraCsv.
                Set(c.Element("StepSine"), "Level", "0.1", "StartFrequency", "1000", "EndFrequency", "5000", "StepIncrement", "2000");
            });
            // Inputs 1 and 2 are active. Only input 1 has a reference, so input 2 shows up as a
            // silent column.
            Edit(h, "Input Channels.xml", (c, i) => Set(c, "IsActive", i < 2 ? "true" : "false", "VMax", inVMax, "ReferenceChannelName", i == 0 ? "Generator 1" : "None"));
            // The file chosen is "Waveform Streaming Test Settings.xml" or "Step Sine Test
            // Settings.xml". Its children are left as they are, and only the root is edited.
            Edit(h, (wave ? "Waveform Streaming" : "Step Sine") + " Test Settings.xml", (c, i) => { }, r =>
            {
                Set(r, "MeasurementModeType", mode, "ResultFileFormatType", format);
                if (!wave) Set(r, "FRFEstimator", estimator, "CalcCrossSpectrum", "true", "CalcOrdinaryCoherence", "true");
                else Set(r, "Recording", recording != null ? "true" : "false");
                // This is set whenever a recording format is given, in either mode.
                if (recording != null) Set(r.Element("TimeDataRecordingSettings"), "RecordingFileFormatType", recording);
            });
            return h;
        }

        /// <summary>
        /// nameValues must alternate names and values, and each named child must already exist. An
        /// odd count or a missing element throws.
        /// </summary>
        static void Set(XElement e, params string[] nameValues) { for (int k = 0; k < nameValues.Length; k += 2) e.Element(nameValues[k]).Value = nameValues[k + 1]; }

        static void Edit(Home h, string file, Action<XElement, int> item, Action<XElement> root = null)
        {
            string p = Path.Combine(h.Settings, file);
            var d = XDocument.Load(p);
            int i = 0;
            // The children are copied with ToList before the callbacks run, and i counts them from
            // 0.
            foreach (var c in d.Root.Elements().ToList()) item(c, i++);
            // The root callback runs after every child has been edited, and then the whole file is
            // saved over the original.
            root?.Invoke(d.Root);
            d.Save(p);
        }

        static string RunTest(Home h, bool wave)
        {
            string output = Run(h, wave ? "Waveform_Streaming_Test" : "Step_Sine_Test");
            // The finish text must be followed directly by the END line.
            Assert.True(output.Contains((wave ? "INFO: Waveform streaming" : "INFO: Step sine") + " test finished.\nEND: Execution Finished."), output);
            Assert.Equal(1, Home.Events(output, "TestResultsAvailable"));
            Assert.True(Home.Events(output, "TimeDataRecorded") > 0);
            return output;
        }

        /// <summary>
        /// Single throws unless exactly one file in h.Data matches the pattern with this suffix.
        /// </summary>
        static string Result(Home h, string suffix) { return Directory.GetFiles(h.Data, "* Test - * - dummy - " + suffix).Single(); }

        /// <summary>
        /// The range is relative: for an expected value of 0.01 and a tolerance of 2 %, actual must
        /// lie in [0.0098, 0.0102].
        /// </summary>
        static void Near(double expected, double actual, double tolerance = 0.02) { Assert.InRange(actual, expected * (1 - tolerance), expected * (1 + tolerance)); }

        static double D(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>The values of the CSV row at frequency f (5 header lines, then f,v1,v2,...).</summary>
        static double[] CsvRow(string file, double f) { return File.ReadLines(file).Skip(5).Select(l => l.Split(',')).First(c => D(c[0]) == f).Skip(1).Select(D).ToArray(); }

        /// <summary>
        /// Finds the first Name element equal to name and reads the values list beside it at the
        /// position of f in Frequencies. The match is exact, so f must equal a listed frequency
        /// such as 1500.
        /// </summary>
        static double At(string file, string name, string values, double f)
        {
            XElement data = XDocument.Load(file).Descendants("Name").First(n => n.Value == name).Parent;
            int i = data.Element("Frequencies").Elements().Select(x => D(x.Value)).ToList().IndexOf(f);
            return D(data.Element(values).Elements().ElementAt(i).Value);
        }

        /// <summary>MAT level 4 records: type, rows, cols, imag, name length, name, doubles.</summary>
        static Dictionary<string, double[]> Mat(string file)
        {
            var vars = new Dictionary<string, double[]>();
            using (var b = new BinaryReader(File.OpenRead(file)))
                while (b.BaseStream.Position < b.BaseStream.Length)
                {
                    // The type word is read and ignored, so every value is read as a double.
                    b.ReadInt32();
                    // C# evaluates operands left to right, so the three reads take rows, columns
                    // and the imaginary flag in file order. A complex 3 × 1 variable gives 3 × 1 ×
                    // 2 = 6 values, real parts first.
                    int n = b.ReadInt32() * b.ReadInt32() * (b.ReadInt32() + 1), len = b.ReadInt32();
                    vars[new string(b.ReadChars(len))] = Enumerable.Range(0, n).Select(_ => b.ReadDouble()).ToArray();
                }
            return vars;
        }

        /// <summary>
        /// Skips the first 10000 samples (about 0.1 s at 96 kHz) and averages the squares of the
        /// next 40000. Average throws if nothing is left after the skip.
        /// </summary>
        static double Rms(IEnumerable<double> x) { return Math.Sqrt(x.Skip(10000).Take(40000).Average(v => v * v)); }

        [Fact]
        public void WaveformSpectraCsvWithWavRecording()
        {
            Home h = Setup(true, "Spectra", "CSV", "WAV");
            string output = RunTest(h, true);
            Assert.Contains("running on input channels 1, 2, with output channels 1:", output); // not the sine on output 2
            // One second is 96000 samples. With 4096-sample blocks and a hop of about 819 samples,
            // (96000 − 4096) / 819 ≈ 112 hops plus the first block gives 113.
            Assert.Equal(113, Home.Events(output, "MultiSIMOFFTProcessingResultsUpdated")); // 1 s of 4096-sample blocks, 80 % overlap
            double[] row = CsvRow(Result(h, "Spectra.csv"), 1500);
            // 0.1 V rms squared is 0.01 V². Column 0 is Generator 1, column 1 input 1, and column
            // 2 the unreferenced silent input 2, which must be exactly 0.
            Near(0.01, row[0]); Near(0.01, row[1]); Assert.Equal(0, row[2]); // Generator 1, inputs 1 and 2: V²
            using (var r = new WaveFileReader(Path.Combine(h.Data, "dummy.wav")))
            {
                // The recording is interleaved over two channels, so the even indices are input 1.
                var x = new float[(int)r.SampleCount * 2];
                r.ToSampleProvider().Read(x, 0, x.Length);
                Near(0.1, Rms(x.Where((v, i) => i % 2 == 0).Select(v => (double)v)));
            }
        }

        [Fact]
        public void WaveformPhaseAssignedSpectraXml()
        {
            Home h = Setup(true, "PhaseAssignedSpectra", "XML");
            RunTest(h, true);
            string file = Result(h, "Results.xml");
            double gen = At(file, "Generator 1", "Real", 1500), re = At(file, "Input Channel 1 - Generator 1", "Real", 1500);
            Assert.True(gen > 0);
            Near(gen, re);
            // An imaginary part under 1 % of the real part keeps the phase of the loopback close
            // to zero.
            Assert.True(Math.Abs(At(file, "Input Channel 1 - Generator 1", "Imaginary", 1500)) < 0.01 * re);
        }

        [Fact]
        public void WaveformFrfCsvFollowsTheVMaxRatio()
        {
            // With input VMax 5.32 against output VMax 3.5, the FRF magnitude is 5.32 / 3.5 ≈ 1.52
            // and the spectrum 0.01 × 1.52² ≈ 0.0231 V².
            Home h = Setup(true, "FRF", "CSV", inVMax: "5.32");
            RunTest(h, true);
            double[] at = CsvRow(Result(h, "FRFs.csv"), 1500); // re, im, |H|, phase
            Near(5.32 / 3.5, at[2]); Assert.InRange(at[3], -1, 1);
            Near(0.01 * 5.32 * 5.32 / 3.5 / 3.5, CsvRow(Result(h, "Spectra.csv"), 1500)[1]);
        }

        [Fact]
        public void WaveformFrfWithOutput1OffAndAnInputReferencedToAnInput()
        {
            // output 2 streams; input 1 references input 2, which references generator 2
            Home h = Setup(true, "FRF", "CSV");
            // Only output 2 (i == 1) is active, and both outputs stream the WAV.
            Edit(h, "Output Channels.xml", (c, i) => { c.Element("IsActive").Value = (i == 1).ToString().ToLower(); c.Element("SignalType").Value = "WaveformStreaming"; });
            Edit(h, "Input Channels.xml", (c, i) => c.Element("ReferenceChannelName").Value = i == 0 ? "Input Channel 2" : "Generator 2");
            // The latency line names Generator 2 for input 1, so the chain input 1 → input 2 →
            // generator 2 is followed to its generator.
            Assert.Contains("RESULT: Latency for Input Channel 1 / Generator 2", RunTest(h, true));
            string frf = Result(h, "FRFs.csv");
            // Line index 4 is the header row of the CSV.
            Assert.StartsWith("Frequency [Hz],Real [V/V]", File.ReadLines(frf).ElementAt(4)); // input 1 / input 2
            // Each FRF takes four columns, so index 6 is the third column of the second FRF: its
            // magnitude.
            Near(1, CsvRow(frf, 1500)[6]); // input 2 / generator 2
        }

        [Fact]
        public void WaveformCpbXml()
        {
            Home h = Setup(true, "CPB", "XML");
            Assert.True(Home.Events(RunTest(h, true), "CPBProcessingResultsUpdated") > 0);
            string file = Result(h, "Results.xml");
            Near(0.01, At(file, "Generator 1", "Amplitude", 1600), 0.05); // 1/3 octave around 1600 Hz
            Near(0.01, At(file, "Input Channel 1", "Amplitude", 1600), 0.05);
        }

        [Fact]
        public void WaveformCpbSynthesisMatlabWithMatlabRecording()
        {
            Home h = Setup(true, "CPBSynthesis", "MATLAB", "MATLAB");
            Assert.Equal(113, Home.Events(RunTest(h, true), "CPBSynthesisProcessingResultsUpdated"));
            var mat = Mat(Result(h, "CPB Synthesis Spectra.mat"));
            // The lookup needs an exact 1600.0; IndexOf returns -1 otherwise, and the indexing
            // then throws.
            int band = Array.IndexOf(mat["frequency"], 1600.0);
            Near(0.01, mat["data_Generator_1"][band]);
            Near(0.01, mat["data_Input_Channel_1"][band]);
            // MAT level 4 stores data column by column, so the values that Rms reads come from the
            // first column.
            Near(0.1, Rms(Mat(Path.Combine(h.Data, "dummy.mat"))["dummy"])); // column 1: input 1
        }

        [Fact]
        public void StepSpectraCsv()
        {
            Home h = Setup(false, "Spectra", "CSV");
            string output = RunTest(h, false);
            Assert.Equal(3, Home.Events(output, "FrequencyUpdated"));
            Assert.Equal(3, Home.Events(output, "HarmonicEstimatorProcessingResultsUpdated"));
            string file = Result(h, "Spectra.csv");
            foreach (double f in new[] { 1000, 3000, 5000 })
            {
                double[] row = CsvRow(file, f);
                Near(0.01, row[0]); Near(0.01, row[1]); Assert.Equal(0, row[2]);
            }
            // Five header lines, then exactly one row per step.
            Assert.Equal(3, File.ReadLines(file).Count() - 5);
        }

        [Fact]
        public void StepPhaseAssignedSpectraXml()
        {
            Home h = Setup(false, "PhaseAssignedSpectra", "XML");
            // Input 1 reads 1 m/s² per V and is integrated twice: its power in m² is the generator's over ω⁴.
            Edit(h, "Input Channels.xml", (c, i) => { if (i == 0) Set(c, "SensitivityUnit", "mV/(m/s²)"); });
            // Only the root child named IntegrateDifferentiate changes; -2 asks for double
            // integration.
            Edit(h, "Engine Settings.xml", (c, i) => { if (c.Name == "IntegrateDifferentiate") c.Value = "-2"; });
            RunTest(h, false);
            string file = Result(h, "Results.xml");
            // At 3000 Hz, ω = 2π × 3000 ≈ 18850 rad/s and ω⁴ ≈ 1.26 × 10¹⁷, which scales the
            // input's power back to the generator's.
            Near(At(file, "Generator 1", "Real", 3000), At(file, "Input Channel 1 - Generator 1", "Real", 3000) * Math.Pow(2 * Math.PI * 3000, 4));
            Assert.Contains("<Comment2>Phase Assigned Spectrum - Power [m^2]</Comment2>", File.ReadAllText(file));
        }

        [Theory]
        [InlineData("H1", "CSV")]
        [InlineData("H2", "MATLAB")]
        public void StepFrfIsFlatWithCoherenceOne(string estimator, string format)
        {
            Home h = Setup(false, "FRF", format, estimator: estimator);
            RunTest(h, false);
            if (format == "CSV")
                foreach (double f in new[] { 1000, 3000, 5000 })
                {
                    double[] frf = CsvRow(Result(h, "FRFs.csv"), f);
                    Near(1, frf[2]); Assert.InRange(frf[3], -1, 1);
                    Near(1, CsvRow(Result(h, "Coherences.csv"), f)[0]);
                }
            else
            {
                // A 3 × 1 complex variable: indices 0 to 2 are real and 3 to 5 imaginary.
                double[] frf = Mat(Result(h, "FRFs.mat"))["data_Input_Channel_1__Generator_1"]; // 3 real, then 3 imaginary
                Assert.All(frf.Take(3), v => Near(1, v));
                // The imaginary parts are checked in absolute terms, within ±0.01.
                Assert.All(frf.Skip(3), v => Assert.InRange(v, -0.01, 0.01));
                Assert.All(Mat(Result(h, "Coherences.mat"))["data_Input_Channel_1__Generator_1"], v => Near(1, v));
                Assert.All(new[] { "Harmonic_1", "Total_Distortion", "THD" }, r => Assert.Contains("data_Input_Channel_1_" + r, Mat(Result(h, "THD Calculation.mat")).Keys));
            }
        }

        [Fact]
        public void RefusesA48kHzWavAndAStepFrfWithoutReference()
        {
            Home h = Setup(true, "Spectra", "CSV");
            string wav = Path.Combine(h.Dir, "tone.wav");
            // The WAV path in the settings is left unchanged, so replacing the file with 1 s of 48
            // kHz silence is enough to trigger the refusal.
            using (var w = new WaveFileWriter(wav, WaveFormat.CreateIeeeFloatWaveFormat(48000, 1))) w.WriteSamples(new float[48000], 0, 48000);
            Assert.Contains("ERROR: " + wav + ", associated with Generator 1, must be sampled at 96 kHz.", Run(h, "Waveform_Streaming_Test"));
            h = Setup(false, "FRF", "CSV");
            Edit(h, "Input Channels.xml", (c, i) => c.Element("ReferenceChannelName").Value = "None");
            Assert.Contains("ERROR: At least one reference channel name must be defined.", Run(h, "Step_Sine_Test"));
            // Both refusals must leave h.Data either missing or empty.
            Assert.False(Directory.Exists(h.Data) && Directory.GetFiles(h.Data).Length > 0);
        }
    }
}
