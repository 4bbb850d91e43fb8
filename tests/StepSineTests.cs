/*
 * Runs the step sine test end to end for one measurement mode and result format at a time, then
 * reads the written result files back to check frequencies, levels, phases and coherence. Setup
 * selects the device and rewrites three settings files through Edit before any run. Run starts the
 * test and checks its console trace. Result finds the one result file for a suffix, and Csv, Mat
 * or the XML queries parse it. Each test builds a new Home, so files from other tests never match
 * Result's pattern. The last test checks that two refusals leave no result files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PriraTo.Tests
{
    /// <summary>
    /// Step_Sine_Test through the console program on the loopback stand-in: both outputs play a
    /// 3-step sine (500, 1000, 2000 Hz, octave steps, 100 periods each) at 0.5 and 0.25 V; input 1
    /// records output 1, input 2 output 2, input 3 silence. Input VMax = output VMax, so the
    /// loopback is 1 V/V.
    /// </summary>
    public class StepSineTests
    {
        /// <summary>
        /// The frequencies expected from the step settings: a start of 500 Hz, an end of 2000 Hz
        /// and a step of one octave give 500, 1000 and 2000 Hz.
        /// </summary>
        static readonly double[] Steps = { 500, 1000, 2000 };
        /// <summary>
        /// A level squared gives its power: 0.5² = 0.25 and 0.25² = 0.0625.
        /// </summary>
        const double P1 = 0.25, P2 = 0.0625; // powers of 0.5 V and 0.25 V RMS

        /// <summary>
        /// SelectDevice runs first because the edits below load settings files from the home.
        /// XDocument.Load throws if a file is not there. Every OutputChannel element is made an
        /// active step output: index 0 gets 0.5 V and any later one gets 0.25 V.
        /// </summary>
        static Home Setup(string mode, string format, string estimator = "H1")
        {
            var h = new Home();
            h.SelectDevice();
            Edit(h, "Output Channels.xml", "OutputChannel", (c, i) =>
            {
                Set(c, "IsActive", "true"); Set(c, "SignalType", "Step");
                var s = c.Element("StepSine");
                Set(s, "Level", i == 0 ? "0.5" : "0.25"); Set(s, "StartFrequency", "500"); Set(s, "EndFrequency", "2000");
                Set(s, "StepMode", "Octaves"); Set(s, "StepIncrement", "1"); Set(s, "SettlingPeriods", "100");
            });
            Edit(h, "Input Channels.xml", "InputChannel", (c, i) =>
            {
                // Only the first three inputs are active. Indexes 0 and 1 take Generator 1 and
                // Generator 2 as references. A different VMax would scale the measured levels, as
                // the swept sine test's VMax of 7 shows with a gain of 2.
                Set(c, "IsActive", i < 3 ? "true" : "false"); Set(c, "VMax", "3.5");
                Set(c, "ReferenceChannelName", i < 2 ? "Generator " + (i + 1) : "None");
            });
            Edit(h, "Step Sine Test Settings.xml", null, (t, i) =>
            {
                Set(t, "MeasurementModeType", mode); Set(t, "ResultFileFormatType", format); Set(t, "FRFEstimator", estimator);
                Set(t, "CalcCrossSpectrum", "true"); Set(t, "CalcOrdinaryCoherence", "true");
            });
            return h;
        }

        /// <summary>
        /// Only the direct child of that name is set. A missing child throws a
        /// NullReferenceException. SettingsXml.Set differs: it sets every descendant of that name.
        /// </summary>
        static void Set(XElement e, string name, string value) { e.Element(name).Value = value; }

        /// <summary>
        /// With item null, edit is called once on the root with index 0. Otherwise it is called on
        /// each child named item, in document order, with a 0-based index. The file is then saved
        /// back over itself.
        /// </summary>
        static void Edit(Home h, string file, string item, Action<XElement, int> edit)
        {
            string path = Path.Combine(h.Settings, file);
            var doc = XDocument.Load(path);
            var items = item == null ? new List<XElement> { doc.Root } : doc.Root.Elements(item).ToList();
            for (int i = 0; i < items.Count; i++) edit(items[i], i);
            doc.Save(path);
        }

        /// <summary>
        /// Reaching "Step 3/3" at 2000 Hz shows that all three steps ran. The latency line shows
        /// the loopback needed no delay.
        /// </summary>
        static string Run(Home h)
        {
            string output = h.Console("Step_Sine_Test");
            Assert.Contains("Frequency: 2000.000 Hz - Step 3/3", output);
            Assert.Contains("Latency for Input Channel 1 / Generator 1 (samples): 0", output);
            Assert.Contains("Step sine test finished.", output);
            return output;
        }

        /// <summary>
        /// The '*' matches the part of the name that varies between runs. Single throws on zero
        /// matches and on more than one.
        /// </summary>
        static string Result(Home h, string suffix)
        {
            return Directory.GetFiles(h.Data, "Step Sine Test - * - dummy - " + suffix).Single();
        }

        /// <summary>
        /// The invariant culture makes "0.25" parse the same under any locale.
        /// </summary>
        static double D(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>CSV result: the numbers of column <paramref name="col"/>, one per step.</summary>
        static double[] Csv(string file, int col)
        {
            // The first five lines are skipped as headers, and each later line gives one number.
            // In FRFs.csv the header puts each couple in four columns: columns 1–4 and 5–8 after
            // frequency.
            return File.ReadAllLines(file).Skip(5).Select(l => D(l.Split(',')[col])).ToArray();
        }

        /// <summary>The records of an exported MATLAB file: name and values (real, then imaginary).</summary>
        static List<KeyValuePair<string, double[]>> Mat(string file)
        {
            var records = new List<KeyValuePair<string, double[]>>();
            using (var r = new BinaryReader(File.OpenRead(file)))
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    r.ReadInt32();
                    // C# evaluates operands left to right, so this reads rows, then columns, then
                    // the imaginary flag. A complex 3×1 record holds 6 doubles.
                    int n = r.ReadInt32() * r.ReadInt32() * (r.ReadInt32() == 1 ? 2 : 1);
                    string name = new string(r.ReadChars(r.ReadInt32()));
                    // ToArray reads the doubles at once, before the loop reads the next record's
                    // header.
                    records.Add(new KeyValuePair<string, double[]>(name, Enumerable.Range(0, n).Select(i => r.ReadDouble()).ToArray()));
                }
            return records;
        }

        /// <summary>
        /// The tolerance is absolute. An empty sequence passes, because nothing is checked.
        /// </summary>
        static void Near(double expected, IEnumerable<double> values, double tol = 1e-6)
        {
            foreach (double v in values) Assert.InRange(v, expected - tol, expected + tol);
        }

        [Fact]
        public void SpectraXmlHaveTheGeneratorLevelsAndNoDistortion()
        {
            var h = Setup("Spectra", "XML");
            Run(h);
            var root = XDocument.Load(Result(h, "Results.xml")).Root;
            Func<XElement, double[]> values = (e) => e.Element("Amplitude").Elements().Select(x => D(x.Value)).ToArray();
            // The entries are keyed by Name, so two entries with the same name would make
            // ToDictionary throw.
            var auto = root.Element("autoSpectrumDatas").Elements().ToDictionary(e => e.Element("Name").Value);
            Assert.Equal(Steps, auto["Generator 1"].Element("Frequencies").Elements().Select(x => D(x.Value)));
            Near(P1, values(auto["Generator 1"])); Near(P1, values(auto["Input Channel 1"]));
            Near(P2, values(auto["Generator 2"])); Near(P2, values(auto["Input Channel 2"]));
            Near(0, values(auto["Input Channel 3"]));
            foreach (string section in new[] { "THDDatas", "RubAndBuzzDatas" })
            {
                // Only entries in percent are kept, and Input Channel 3 is left out. Exactly four
                // must remain, each under 1e-3 for a pure sine.
                var percent = root.Element(section).Elements().Where(e => e.Element("Comment2").Value.EndsWith("[%]")
                    && e.Element("Name").Value != "Input Channel 3").ToList();
                Assert.Equal(4, percent.Count);
                foreach (var e in percent) Near(0, values(e), 1e-3);
            }
        }

        [Fact]
        public void PhaseAssignedSpectraMatlabFollowTheGenerators()
        {
            var h = Setup("PhaseAssignedSpectra", "MATLAB");
            // Input 2 reads 1 m/s² per V and is integrated twice: its power in m² is the generator's over ω⁴.
            Edit(h, "Input Channels.xml", "InputChannel", (c, i) => { if (i == 1) Set(c, "SensitivityUnit", "mV/(m/s²)"); });
            // The -2 goes on the root of Engine Settings.xml and applies to the whole run.
            Edit(h, "Engine Settings.xml", null, (e, i) => Set(e, "IntegrateDifferentiate", "-2"));
            Run(h);
            var pas = Mat(Result(h, "Phase Assigned Spectra.mat")).ToDictionary(r => r.Key, r => r.Value);
            Assert.Equal(Steps, pas["frequency"]);
            // The magnitude convention (RMS or power) belongs to 004's Utility; the loopback gives
            // each input its generator's value, with zero phase.
            for (int k = 1; k <= 2; k++)
            {
                double[] g = pas["data_Generator_" + k], x = pas["data_Input_Channel_" + k + "__Generator_" + k];
                // Each generator value must exceed 0.05. Input 2, scaled back by ω⁴, must match
                // its generator within 1e-6. At 500 Hz, ω⁴ = (2π·500)⁴ ≈ 9.74e13.
                for (int i = 0; i < 3; i++) { Assert.True(g[i] > 0.05); Near(g[i], new[] { x[i] * (k == 2 ? Math.Pow(2 * Math.PI * Steps[i], 4) : 1) }); }
                // The values after the three real parts are the imaginary parts, and they must be
                // zero for zero phase.
                Near(0, x.Skip(3));
            }
            // The generator at 0.5 V must read higher than the one at 0.25 V, whichever magnitude
            // convention is used.
            Assert.True(pas["data_Generator_1"][0] > pas["data_Generator_2"][0]);
            // Each harmonic result of a channel is a variable of its own.
            var thd = Mat(Result(h, "THD Calculation.mat")).ToDictionary(r => r.Key, r => r.Value);
            Near(P1, thd["data_Input_Channel_1_Harmonic_1"]);
            Near(0, thd["data_Input_Channel_1_THD"], 1e-3);
            // Only the presence of the rub and buzz variable is checked, not its values.
            Assert.Contains("data_Input_Channel_1_Rub_and_Buzz", Mat(Result(h, "Rub & Buzz Calculation.mat")).ToDictionary(r => r.Key).Keys);
        }

        [Fact]
        public void FrfH2CsvIsFlatWithFullCoherence()
        {
            var h = Setup("FRF", "CSV", "H2");
            string output = Run(h);
            Assert.Contains("FRF Estimator = H2", output);
            Assert.Contains("Input Channel 2 / Generator 2", output);
            string frf = Result(h, "FRFs.csv");
            Assert.StartsWith("Name,Input Channel 1 - Generator 1,,,,Input Channel 2 - Generator 2", File.ReadAllText(frf));
            Assert.Equal(Steps, Csv(frf, 0));
            foreach (int col in new[] { 3, 7 }) Near(1, Csv(frf, col));    // amplitude, V/V
            foreach (int col in new[] { 4, 8 }) Near(0, Csv(frf, col), 1e-3); // phase, degrees
            // With H2 on a noiseless loop, both couples' coherences must be 1.
            Near(1, Csv(Result(h, "Coherences.csv"), 1)); Near(1, Csv(Result(h, "Coherences.csv"), 2));
            // At unit gain, each cross-spectrum amplitude equals its generator's power: columns 3
            // and 7 give 0.25 and 0.0625.
            Near(P1, Csv(Result(h, "Cross-spectra.csv"), 3)); Near(P2, Csv(Result(h, "Cross-spectra.csv"), 7));
            Near(P2, Csv(Result(h, "Spectra.csv"), 4)); // Input Channel 2
        }

        [Fact]
        public void RefusesDifferingStepOutputsAndNoStepOutput()
        {
            var h = Setup("Spectra", "CSV");
            // Output 2 waits 50 periods while output 1 waits 100, so the step settings of the two
            // active outputs differ.
            Edit(h, "Output Channels.xml", "OutputChannel", (c, i) => { if (i == 1) Set(c.Element("StepSine"), "SettlingPeriods", "50"); });
            string output = h.Console("Step_Sine_Test");
            Assert.Contains("Inconsistency between outputs with the step sine settings. Please check these settings.", output);
            // No "Duration:" line means the test never started.
            Assert.DoesNotContain("Duration:", output);

            // All outputs are switched to Sine, which leaves no step output.
            Edit(h, "Output Channels.xml", "OutputChannel", (c, i) => Set(c, "SignalType", "Sine"));
            output = h.Console("Step_Sine_Test");
            Assert.Contains("At least one output must be active, with its signal type set to Step. Operation canceled.", output);
            // The data folder must either be missing or be empty after both refusals.
            Assert.False(Directory.Exists(h.Data) && Directory.GetFiles(h.Data).Length > 0);
        }
    }
}
