/*
 * Runs the swept sine test for each measurement mode on the loopback device and checks the results
 * against the power a linear sweep puts into a frequency line or band. Setup selects the device
 * and writes the engine, channel and test settings through SettingsXml. SetInput changes one input
 * afterwards. Run, Result and the CSV, MATLAB and XML readers then check the output. The expected
 * values come from Line, the power in one 23.4375 Hz line, and Band, the power in one third-octave
 * band. Both are checked with a relative tolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;
using static PriraTo.Tests.SettingsXml;

namespace PriraTo.Tests
{
    /// <summary>
    /// Swept_Sine_Test through the console program on the loopback stand-in (output n comes back
    /// on input n): 1 s linear sweeps 20 Hz to 20 kHz, one test per measurement mode.
    /// </summary>
    public class SweptSineTests
    {
        /// <summary>
        /// The span is 20000 − 20 = 19980 Hz.
        /// </summary>
        const double Level = 0.05, Span = 19980; // sweep level (V RMS) and range (Hz)

        /// <summary>Selects the device and sets outputs 1..outputs to sweeps, inputs 1 and 2 active.</summary>
        static Home Setup(string mode, string format, int outputs, params string[] settings)
        {
            var home = new Home();
            home.SelectDevice();
            // PressEnter is set to false before any run of this home.
            Edit(home, "Engine Settings.xml", d => Set(d.Root, "PressEnter", "false"));
            Edit(home, "Output Channels.xml", d => Each(d, (n, c) =>
            {
                // Every output is made a sweep at Level, and only the first `outputs` are active.
                // A later switch-off therefore leaves the channel's sweep settings in place.
                Set(c, "IsActive", n <= outputs ? "true" : "false");
                Set(c, "SignalType", "Sweep");
                Set(c.Element("SweepSine"), "Level", Level.ToString(CultureInfo.InvariantCulture));
            }));
            // Only inputs 1 and 2 are active. Each records the output with the same number.
            Edit(home, "Input Channels.xml", d => Each(d, (n, c) => { Set(c, "IsActive", n <= 2 ? "true" : "false"); Set(c, "VMax", "3.5"); }));
            Edit(home, "Swept Sine Test Settings.xml", d =>
            {
                Set(d.Root, "MeasurementModeType", mode);
                Set(d.Root, "Duration", "1");
                Set(d.Root, "ResultFileFormatType", format);
                // The extra settings come in name/value pairs. An odd count throws at settings[i +
                // 1].
                for (int i = 0; i < settings.Length; i += 2) Set(d.Root, settings[i], settings[i + 1]);
            });
            return home;
        }

        static void SetInput(Home home, int number, string name, string value)
        {
            // The number is 1-based, as Each counts. Every element of that name below the channel
            // is set.
            Edit(home, "Input Channels.xml", d => Each(d, (n, c) => { if (n == number) Set(c, name, value); }));
        }

        static string Run(Home home)
        {
            string output = home.Console("Swept_Sine_Test");
            Assert.Contains("Swept sine test finished.", output);
            return output;
        }

        static string Result(Home home, string suffix)
        {
            return Directory.GetFiles(home.Data, "Swept Sine Test - * - dummy - " + suffix).Single();
        }

        /// <summary>CSV result: frequency, then the columns of every channel, per line.</summary>
        static List<double[]> Csv(string file)
        {
            // Every field of every line after the first five is parsed, so an empty field throws.
            // Index 0 is the frequency.
            return File.ReadAllLines(file).Skip(5).Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }

        /// <summary>MATLAB v4 result: each variable's real parts.</summary>
        static Dictionary<string, double[]> Mat(string file)
        {
            // The factor imag + 1 reads the imaginary half of a complex record so the stream stays
            // aligned. Only the first rows·cols doubles, the real parts, are kept. A repeated name
            // overwrites the earlier one.
            var vars = new Dictionary<string, double[]>();
            using (var r = new BinaryReader(File.OpenRead(file)))
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    r.ReadInt32();
                    int rows = r.ReadInt32(), cols = r.ReadInt32(), imag = r.ReadInt32(), nameLength = r.ReadInt32();
                    string name = Encoding.ASCII.GetString(r.ReadBytes(nameLength));
                    double[] values = Enumerable.Range(0, rows * cols * (imag + 1)).Select(i => r.ReadDouble()).ToArray();
                    vars[name] = values.Take(rows * cols).ToArray();
                }
            return vars;
        }

        static double[] Doubles(XElement e, string name)
        {
            return e.Element(name).Elements("double").Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Autospectrum line of a linear sweep in 23.4375 Hz lines: its power shared by the lines of
        /// the span, times 1.5 for the Hanning window.
        /// </summary>
        static readonly double Line = 1.5 * Level * Level * 23.4375 / Span;

        static void Near(double expected, double actual, double tolerance)
        {
            // The tolerance is relative to expected, so an expected value of 0 demands an exact
            // match.
            Assert.True(Math.Abs(actual - expected) <= tolerance * Math.Abs(expected), "expected " + expected + ", got " + actual);
        }

        [Fact]
        public void SpectraFollowTheSweepLevelAndTheUserRecordingIsWritten()
        {
            Home home = Setup("Spectra", "XML", 1, "Recording", "true", "RecordingFileFormatType", "HDF5");
            // Latency is set to 500 so the run can be seen to replace it: it reports 0 and writes
            // 0 back to the file.
            SetInput(home, 1, "Latency", "500");
            string output = Run(home);
            Assert.Contains("Latency for Input Channel 1 / Generator 1 (samples): 0", output);
            Assert.Contains("<Latency>0</Latency>", File.ReadAllText(Path.Combine(home.Settings, "Input Channels.xml")));

            var spectra = XDocument.Load(Result(home, "Results.xml")).Root.Elements().ToList();
            Assert.Equal(new[] { "Generator 1", "Input Channel 1", "Input Channel 2" }, spectra.Select(s => s.Element("Name").Value));
            double[] f = Doubles(spectra[1], "Frequencies"), input = Doubles(spectra[1], "Amplitude"), generator = Doubles(spectra[0], "Amplitude");
            // Only lines from 1 to 19 kHz are checked against Line = 1.5·0.05²·23.4375/19980 ≈
            // 4.40e-6. The ends of the span are left out.
            for (int i = 0; i < f.Length; i++)
                if (f[i] >= 1000 && f[i] <= 19000)
                {
                    Near(Line, input[i], 0.08);
                    Near(generator[i], input[i], 1e-6);
                }
            // Output 2 is off in this setup, so input 2 must be exactly zero.
            Assert.All(Doubles(spectra[2], "Amplitude"), a => Assert.Equal(0, a));

            byte[] h5 = File.ReadAllBytes(Path.Combine(home.Data, "dummy.h5"));
            Assert.Equal("HDF", Encoding.ASCII.GetString(h5, 1, 3));
        }

        [Fact]
        public void FRFH2IsFlatAtTheGainOfEachLoop()
        {
            // Input 2 reads the loop of output 2 with twice the output's VMax: +6 dB.
            Home home = Setup("FRF", "CSV", 2, "FRFEstimator", "H2");
            SetInput(home, 1, "ReferenceChannelName", "Generator 1");
            SetInput(home, 2, "ReferenceChannelName", "Generator 2");
            // 7 V is twice the 3.5 V of output 2, so the loop gain of input 2 becomes 2.
            SetInput(home, 2, "VMax", "7");
            string output = Run(home);
            Assert.Contains("Input Channel 2 / Generator 2", output);
            Assert.StartsWith("Name,Input Channel 1 - Generator 1,,,,Input Channel 2 - Generator 2", File.ReadAllText(Result(home, "FRFs.csv")));
            // Only lines at or above 100 Hz are checked, within 1e-4 relative.
            foreach (double[] line in Csv(Result(home, "FRFs.csv")).Where(l => l[0] >= 100))
            {
                Near(1, line[3], 1e-4);   // amplitude, input 1 / generator 1
                Assert.True(Math.Abs(line[4]) < 0.01);   // phase (degrees)
                Near(2, line[7], 1e-4);   // input 2 / generator 2
            }
        }

        [Fact]
        public void PhaseAssignedSpectraTakeTheirOwnCouple()
        {
            // One couple, input 2 / generator 2: the couple's cross-spectrum is column 0. Output 1
            // is a sweep too, but off.
            Home home = Setup("PhaseAssignedSpectra", "XML", 2);
            // Output 1, made active by Setup, is switched off again. Only the couple of input 2
            // and Generator 2 remains.
            Edit(home, "Output Channels.xml", d => Each(d, (n, c) => { if (n == 1) Set(c, "IsActive", "false"); }));
            SetInput(home, 2, "ReferenceChannelName", "Generator 2");
            Run(home);
            XElement pas = XDocument.Load(Result(home, "Results.xml")).Root.Elements().Single(e => e.Element("Name").Value == "Input Channel 2 - Generator 2");
            double[] f = Doubles(pas, "Frequencies"), re = Doubles(pas, "Real"), im = Doubles(pas, "Imaginary");
            for (int i = 0; i < f.Length; i++)
                if (f[i] >= 1000 && f[i] <= 19000)
                {
                    Near(Line, re[i], 0.08);   // power, phase 0
                    // The imaginary part must stay below 1e-3 of the real part, which means zero
                    // phase.
                    Assert.True(Math.Abs(im[i]) < 1e-3 * re[i]);
                }
        }

        /// <summary>Power of a linear sweep in the third-octave band fc (base 10).</summary>
        static double Band(double fc)
        {
            // The band edges are fc·10^±0.05, so the band is about 0.2308·fc wide. At 1 kHz,
            // 0.05²·230.77/19980 ≈ 2.89e-5.
            return Level * Level * fc * (Math.Pow(10, 0.05) - Math.Pow(10, -0.05)) / Span;
        }

        [Fact]
        public void CPBAWeightsEachPascalInputWithItsOwnFilter()
        {
            // Both outputs play the same sweep, so inputs 1 and 2 carry the same signal.
            Home home = Setup("CPB", "CSV", 2, "AcousticWeightingType", "A", "SkipFiltersSettlingData", "false");
            SetInput(home, 1, "SensitivityUnit", "mV/Pa");
            SetInput(home, 2, "SensitivityUnit", "mV/Pa");
            Run(home);
            string file = Result(home, "CPB Standardized Spectra.csv");
            Assert.Contains("CPB Standardized Spectrum - Power [Pa^2] - A weighted", File.ReadAllText(file));
            // Columns: frequency, generator 1, generator 2, input 1, input 2.
            foreach (double[] band in Csv(file))
            {
                // Columns 3 and 4 are inputs 1 and 2. They record the same sweep, so they must
                // agree within 1e-6.
                Near(band[3], band[4], 1e-6);
                if (band[0] >= 1000 && band[0] <= 10000) Near(Band(band[0]), band[1], 0.1);
            }
            // Single with == picks the rows whose frequency is exactly 1000 and 40 Hz. Either row
            // missing throws.
            double[] at1k = Csv(file).Single(b => b[0] == 1000), at40 = Csv(file).Single(b => b[0] == 40);
            Near(at1k[1], at1k[3], 0.02);                     // A(1 kHz) = 0 dB
            // −34.6 dB is a power factor of 10^−3.46 ≈ 3.47e-4, checked within 20%.
            Near(at40[1] * Math.Pow(10, -3.46), at40[3], 0.2); // A(40 Hz) = -34.6 dB

            // With input 1 off, the first input column is input 2, weighted by its own unit.
            foreach (string old in Directory.GetFiles(home.Data)) File.Delete(old);
            SetInput(home, 1, "IsActive", "false");
            // Input 1 moves to mV/V while it is off. Column 3 keeps the −34.6 dB factor only if
            // the weighting follows the channel in that column.
            SetInput(home, 1, "SensitivityUnit", "mV/V");
            Run(home);
            at40 = Csv(Result(home, "CPB Standardized Spectra.csv")).Single(b => b[0] == 40);
            Near(at40[2] * Math.Pow(10, -3.46), at40[3], 0.2);
        }

        [Fact]
        public void CPBSynthesisBandsFollowTheSweepLevel()
        {
            Home home = Setup("CPBSynthesis", "MATLAB", 1);
            Run(home);
            Dictionary<string, double[]> mat = Mat(Result(home, "CPB Synthesis Spectra.mat"));
            double[] f = mat["frequency"], generator = mat["data_Generator_1"], input = mat["data_Input_Channel_1"];
            Assert.Equal(40000, f.Last());   // the top band wholly below 48 kHz
            // No band of input 1 may be NaN, including bands outside the checked range.
            Assert.All(input, v => Assert.False(double.IsNaN(v)));
            for (int i = 0; i < f.Length; i++)
                if (f[i] >= 1000 && f[i] <= 16000)
                {
                    Near(Band(f[i]), input[i], 0.1);
                    Near(generator[i], input[i], 1e-6);
                }
        }

        [Fact]
        public void RefusesSweepsThatDifferOrNoSweepOutput()
        {
            Home home = Setup("Spectra", "CSV", 2);
            // Output 2 gets a start frequency of 50 Hz. SettingsXml.Set changes every
            // StartFrequency element in that channel.
            Edit(home, "Output Channels.xml", d => Each(d, (n, c) => { if (n == 2) Set(c, "StartFrequency", "50"); }));
            Assert.Contains("Inconsistency between outputs with the sweep sine settings. Please check these settings.", home.Console("Swept_Sine_Test"));
            Edit(home, "Output Channels.xml", d => Each(d, (n, c) => Set(c, "SignalType", "Sine")));
            Assert.Contains("At least one output must be active, with its signal type set to Sweep. Operation canceled.", home.Console("Swept_Sine_Test"));
            // The data folder must either be missing or be empty after both refusals.
            Assert.False(Directory.Exists(home.Data) && Directory.GetFiles(home.Data).Any());
        }
    }
}
