/*
 * Integration tests that run the input and output calibration console commands in a Home
 * environment and check the printed results, the rewritten settings XML and the result files.
 * SetupXml reads and edits settings by regex, and Ready selects the device and shortens both
 * calibration durations before each test. Tests set the loopback's sine through Home.Env, then
 * compare printed sensitivities with values derived from the full-scale voltages.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PriraTo.Tests
{
    /// <summary>Reads and sets the first element of a name in a settings XML file.</summary>
    internal static class SetupXml
    {
        /// <summary>
        /// Only the first matching element is read; when the element is absent, the group value is
        /// the empty string. The text cannot contain '&lt;'.
        /// </summary>
        public static string Get(string file, string element)
        {
            return Regex.Match(File.ReadAllText(file), "<" + element + ">([^<]*)</" + element + ">").Groups[1].Value;
        }

        public static double Number(string file, string element)
        {
            // Invariant culture makes "0.6" parse as 0.6 in any locale; a missing element gives an
            // empty string, which throws FormatException.
            return double.Parse(Get(file, element), CultureInfo.InvariantCulture);
        }

        public static void Set(string file, string element, string value)
        {
            var re = new Regex("<" + element + ">[^<]*</" + element + ">");
            // Asserting the match first makes a misspelled element fail the test instead of
            // silently leaving the file unchanged; the Replace count of 1 edits only the first
            // occurrence.
            Assert.Matches(re, File.ReadAllText(file));
            File.WriteAllText(file, re.Replace(File.ReadAllText(file), "<" + element + ">" + value + "</" + element + ">", 1));
        }
    }

    public class CalibrationTests
    {
        // Stand-in: full scale 1.0 = VMax volts (input 5.32 V, output 3.5 V by default).
        private const double InVMax = 5.32, OutVMax = 3.5;

        private static Home Ready(out string inputs, out string outputs)
        {
            var home = new Home();
            home.SelectDevice();
            inputs = Path.Combine(home.Settings, "Input Channels.xml");
            outputs = Path.Combine(home.Settings, "Output Channels.xml");
            // Both durations become 0.6 s; the input test then expects an elapsed time of 0.5x s.
            SetupXml.Set(Path.Combine(home.Settings, "Calibration Settings.xml"), "Duration", "0.6");
            SetupXml.Set(Path.Combine(home.Settings, "Output Calibration Settings.xml"), "Duration", "0.6");
            return home;
        }

        private static double Printed(string output, string text)
        {
            // Only digits and dots are captured, so a negative or exponent value would not match,
            // and the empty group would throw on parsing.
            return double.Parse(Regex.Match(output, text + @" = ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>The records of a MATLAB level-4 file written by Export: name and number of rows.</summary>
        private static string[] MatRecords(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            var names = new System.Collections.Generic.List<string>();
            // Each record is a 20-byte header (rows at offset 4, columns at 8, name length at 16),
            // then the name, then rows times columns 8-byte values. For example, 2049 rows, 1
            // column and a 10-byte name advance the offset by 20 + 10 + 16392 = 16422. An
            // imaginary part would not be skipped.
            for (int o = 0; o < b.Length;)
            {
                int rows = BitConverter.ToInt32(b, o + 4), cols = BitConverter.ToInt32(b, o + 8), len = BitConverter.ToInt32(b, o + 16);
                names.Add(System.Text.Encoding.ASCII.GetString(b, o + 20, len) + " " + rows);
                o += 20 + len + 8 * rows * cols;
            }
            return names.ToArray();
        }

        [Fact]
        public void InputCalibrationScalesSensitivityWithTheCalibratorLevel()
        {
            var home = Ready(out string inputs, out string outputs);
            string settings = Path.Combine(home.Settings, "Calibration Settings.xml");
            SetupXml.Set(settings, "ReferenceLevel", "2");
            SetupXml.Set(settings, "CalculateTHD", "true");
            home.Env["ASIO_LOOPBACK_SINE_INPUT"] = "1";
            var runs = new[] { Tuple.Create("XML", 0.05, "*Calibration Results.xml"), Tuple.Create("CSV", 0.1, "*.csv"), Tuple.Create("MATLAB", 0.2, "*.mat") };
            // The old sensitivity cancels out of the expected value, which is 1000 · amplitude/√2
            // · 5.32 / 2. That gives about 94.05, 188.1 and 376.2 for the three runs, so each
            // run's result does not depend on the one before it.
            foreach (var run in runs)
            {
                SetupXml.Set(settings, "ResultFileFormatType", run.Item1);
                home.Env["ASIO_LOOPBACK_SINE_AMPLITUDE"] = run.Item2.ToString(CultureInfo.InvariantCulture);
                double old = SetupXml.Number(inputs, "Sensitivity");
                string output = home.Console("Calibrate_Input_Channel", "1");
                Assert.Contains("Reference Frequency = 1000 Hz\nReference Level = 2 V rms\nDuration = 0.6 s\nResult file format = " + run.Item1 + "\nTHD calculated with harmonics 1, 2, 3", output);
                Assert.Matches(@"Time elapsed: 0\.5\d s", output);
                Assert.Contains("THD = 0.00 %", output);
                // measured = RMS · VMax / (old / 1000) V; new = old · measured / reference level
                double expected = old * (run.Item2 / Math.Sqrt(2) * InVMax / (old / 1000)) / 2;
                Assert.InRange(Printed(output, "Input channel 1 calibrated. New sensitivity"), expected * 0.99, expected * 1.01);
                Assert.InRange(SetupXml.Number(inputs, "Sensitivity"), expected * 0.99, expected * 1.01);
                Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), SetupXml.Get(inputs, "CalibrationDate"));
                // An XML run writes one matching file; the CSV and MATLAB runs each expect two,
                // the spectra file and the THD calculation file that the checks below read.
                Assert.Equal(run.Item1 == "XML" ? 1 : 2, Directory.GetFiles(home.Data, run.Item3).Length);
            }
            // These checks run after the loop on files kept from all three runs: the XML result
            // from the first, the CSV files from the second and the MAT files from the third.
            Assert.True(File.Exists(Path.Combine(home.Settings, "Working Data", "Input Channel 1 Calibration Recording.wav")));
            Assert.Equal("Flattop", SetupXml.Get(settings, "ResponseWeightingType"));
            Assert.Contains("<Name>Input Channel 1</Name>", File.ReadAllText(Directory.GetFiles(home.Data, "*.xml")[0]));
            string csv = File.ReadAllText(Directory.GetFiles(home.Data, "*THD Calculation.csv")[0]);
            Assert.Contains("Harmonic 1 Autospectrum - Power [V^2]", csv);
            // The saved spectrum is rescaled to the new sensitivity: the reference level (2 V rms) at 1 kHz.
            double peak = File.ReadAllLines(Directory.GetFiles(home.Data, "*Spectra.csv")[0]).Skip(5).Max(l => double.Parse(l.Split(',')[1], CultureInfo.InvariantCulture));
            // The rescaled peak bin is in power units, (2 V rms)² = 4 V², with 2% tolerance.
            Assert.InRange(peak, 4 * 0.98, 4 * 1.02);
            Assert.Equal(new[] { "frequency 2049", "data_Input_Channel_1 2049" }, MatRecords(Directory.GetFiles(home.Data, "*Spectra.mat")[0]));
            Assert.Equal(new[] { "frequency 1", "data_Input_Channel_1_Harmonic_1 1", "data_Input_Channel_1_Harmonic_2 1", "data_Input_Channel_1_Harmonic_3 1", "data_Input_Channel_1_Total_Distortion 1", "data_Input_Channel_1_THD 1" },
                MatRecords(Directory.GetFiles(home.Data, "*THD Calculation.mat")[0]));
        }

        [Fact]
        public void InputCalibrationWithoutCalibratorKeepsTheSensitivity()
        {
            // This test does not set the loopback input variables. The command must cancel, leave
            // the sensitivity at 1000 and the date unchanged, and write no result files.
            var home = Ready(out string inputs, out string outputs);
            string output = home.Console("Calibrate_Input_Channel", "1");
            Assert.Contains("Calculated sensitivity is too low. Please check the calibrator.\nOperation canceled.", output);
            Assert.Equal("1000", SetupXml.Get(inputs, "Sensitivity"));
            Assert.Equal("1990-01-01T00:00:00", SetupXml.Get(inputs, "CalibrationDate"));
            // The check passes both when the data directory was never created and when it is
            // empty.
            Assert.False(Directory.Exists(home.Data) && Directory.GetFiles(home.Data).Length > 0);
        }

        [Fact]
        public void OutputCalibrationMeasuresTheFixedSineThroughTheLoopback()
        {
            // Worked numbers: 0.05 / 2 / 3.5 · 5.32 / 0.5 = 0.076 V read back through input
            // sensitivity 500 (0.5 V per unit), so the new sensitivity is 2 · 0.076 / 0.05 = 3.04
            // V/V.
            var home = Ready(out string inputs, out string outputs);
            SetupXml.Set(inputs, "Sensitivity", "500");
            SetupXml.Set(outputs, "Sensitivity", "2");
            string settings = Path.Combine(home.Settings, "Output Calibration Settings.xml");
            SetupXml.Set(settings, "Frequency", "2000");
            SetupXml.Set(settings, "Level", "0.05");
            SetupXml.Set(Path.Combine(home.Settings, "Engine Settings.xml"), "SettlingTime", "0.2");
            string output = home.Console("Calibrate_Output_Channel", "1", "1");
            Assert.Contains("Output channel 1 settings:\nSignal Type = Sine\nLevel = 0.05 V rms\nFrequency = 2000 Hz\nDuration = 0.6 s", output);
            // The generator plays Level / old sensitivity volts; input 1 reads it back in V through the loopback.
            double measured = 0.05 / 2 / OutVMax * InVMax / 0.5, expected = 2 * measured / 0.05;
            // The loopback's first two buffers (its latency) are silent and fall into the average: a few % low.
            Assert.InRange(Printed(output, "Output channel 1 calibrated. New sensitivty"), expected * 0.95, expected * 1.02);
            Assert.InRange(SetupXml.Number(outputs, "Sensitivity"), expected * 0.95, expected * 1.02);
            Assert.Equal("V/V", SetupXml.Get(outputs, "SensitivityUnit"));
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), SetupXml.Get(outputs, "CalibrationDate"));
            // The regex needs Level, Frequency and Duration in that order inside FixedSine.
            // Rounding to 9 decimals absorbs float formatting noise in the saved values.
            var sine = Regex.Match(File.ReadAllText(outputs), @"<FixedSine>\s*<Level>(.*)</Level>\s*<Frequency>(.*)</Frequency>\s*<Duration>(.*)</Duration>").Groups;
            Assert.Equal(new[] { 0.05, 2000, 0.6 }, new[] { sine[1], sine[2], sine[3] }.Select(g => Math.Round(double.Parse(g.Value, CultureInfo.InvariantCulture), 9)));
            Assert.True(File.Exists(Path.Combine(home.Settings, "Working Data", "Fixed Sine - Output channel 1.wav")));
        }

        [Fact]
        public void OutputCalibrationNeedsASineOutput()
        {
            var home = Ready(out string inputs, out string outputs);
            SetupXml.Set(outputs, "SignalType", "White");
            Assert.Contains("Signal Type = White not supported for calibration.", home.Console("Calibrate_Output_Channel", "1", "1"));
            // A refused signal type leaves the output sensitivity at its starting value of 1.
            Assert.Equal("1", SetupXml.Get(outputs, "Sensitivity"));
        }

        [Fact]
        public void CalibrationRefusesChannelsOutOfRange()
        {
            var home = Ready(out string inputs, out string outputs);
            // The limits are 1 to 8 for input channels and 1 to 2 for output channels, checked at
            // 9, 0 and 3.
            Assert.Contains("Calibrate_Input_Channel: Second argument must be between 1 and 8.", home.Console("Calibrate_Input_Channel", "9"));
            Assert.Contains("Calibrate_Output_Channel: Second argument (input channel number) must be between 1 and 8.", home.Console("Calibrate_Output_Channel", "0", "1"));
            Assert.Contains("Calibrate_Output_Channel: Third argument (output channel number) must be between 1 and 2.", home.Console("Calibrate_Output_Channel", "1", "3"));
        }
    }
}
