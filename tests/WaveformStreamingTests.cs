/*
 * These tests drive the Waveform_Streaming_Test console program end to end. Each test builds a
 * fresh home with Setup, which writes sine WAV files into it and edits the output, input and test
 * settings XML through Configure and Edit. Run then captures the console text. Result files are
 * found by Result, read back with CsvRow, At or Mat, and checked with Near against a relative
 * tolerance. LatencySaved ties the latency the program prints to the value stored afterwards in
 * Input Channels.xml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using NAudio.Wave;
using Xunit;

namespace PriraTo.Tests
{
    /// <summary>
    /// Waveform_Streaming_Test through the console program: 96 kHz WAV files of a tone are played on
    /// the loopback stand-in (input n records output n), analysed in each measurement mode, and the
    /// results are checked against the tone. Output n streams at 0.1/n V rms; inputs and outputs
    /// share VMax 3.5 V, so the loopback is 1 V/V.
    /// </summary>
    public class WaveformStreamingTests
    {
        // On FFT lines (23.4375 Hz apart); their periods (64 and 32 samples) divide the 1024-sample
        // buffer, so a buffer's shift does not change the phase.
        private const double F1 = 1500, F2 = 3000;

        [Fact]
        public void SpectraCsvWithWavRecording()
        {
            // 96000 samples at 96 kHz make a one-second tone on output 1, streamed at level 0.1.
            Home h = Setup("Spectra", "CSV", "WAV", Wav("tone.wav", F1, 96000, 96000));
            string output = Run(h);
            Assert.Contains("Duration = 1 s (adjusted to the shortest wave file defined)", output);
            double[] row = CsvRow(Result(h, "Spectra.csv"), F1);
            // Spectra values are powers, so 0.1 V rms gives 0.1 squared, which is 0.01.
            Near(0.01, row[0]); // Generator 1: (0.1 V rms)^2
            Near(0.01, row[1]); // Input Channel 1
            LatencySaved(h, output, 1, 1);
            // The recording is written to the data folder as dummy.wav.
            using (var r = new WaveFileReader(Path.Combine(h.Data, "dummy.wav")))
            {
                Assert.Equal(96000, r.WaveFormat.SampleRate);
                var x = new float[(int)r.SampleCount];
                r.ToSampleProvider().Read(x, 0, x.Length);
                // A sine of 0.1 V rms has an rms of 0.1 over whole periods. The 40000 samples
                // after the first 10000 hold whole periods, since 40000 is a multiple of 64.
                Near(0.1, Math.Sqrt(x.Skip(10000).Take(40000).Average(v => v * v))); // V rms
            }
        }

        [Fact]
        public void PhaseAssignedSpectraXml()
        {
            Home h = Setup("PhaseAssignedSpectra", "XML", null, Wav("tone.wav", F1, 96000, 96000));
            Assert.Contains("Input Channel 1 / Generator 1", Run(h));
            var doc = XDocument.Load(Result(h, "Results.xml"));
            // At takes each series' value at the FFT line for F1.
            double gen = At(doc, "Generator 1", "Real", F1), re = At(doc, "Input Channel 1 - Generator 1", "Real", F1);
            Assert.True(gen > 0);
            Near(gen, re); // the loopback's input equals its reference...
            // An imaginary part under 1% of the real part means a phase of about 0.6 degrees at
            // most.
            Assert.True(Math.Abs(At(doc, "Input Channel 1 - Generator 1", "Imaginary", F1)) < 0.01 * re); // ...in phase
        }

        [Fact]
        public void FrfCsvTwoOutputsRunForTheShortestWav()
        {
            // long.wav lasts 1.2 s (115200 samples) and short.wav lasts 1 s, so the program trims
            // the run to 1 s. Output 2 streams at 0.1/2, which is 0.05 V rms.
            Home h = Setup("FRF", "CSV", null, Wav("long.wav", F1, 115200, 96000), Wav("short.wav", F2, 96000, 96000));
            string output = Run(h);
            Assert.Contains("Duration = 1 s (adjusted to the shortest wave file defined)", output);
            string frf = Result(h, "FRFs.csv");
            // Each pair takes four columns. Pair 1 uses indices 0 to 3 and pair 2 uses 4 to 7, so
            // the magnitudes sit at 2 and 6 and the phases at 3 and 7.
            double[] at1 = CsvRow(frf, F1), at2 = CsvRow(frf, F2); // re, im, |H|, phase per pair
            Near(1, at1[2]); Assert.InRange(at1[3], -1, 1);
            Near(1, at2[6]); Assert.InRange(at2[7], -1, 1);
            // Index 1 is the second column after the frequency. Here that is generator 2's
            // spectrum, 0.05 squared.
            Near(0.0025, CsvRow(Result(h, "Spectra.csv"), F2)[1]); // Generator 2: (0.05 V rms)^2
            LatencySaved(h, output, 1, 1);
            LatencySaved(h, output, 2, 2);
        }

        [Fact]
        public void FrfWithOutput1OffAndAnInputReferencedToAnInput()
        {
            // Output 1 off; input 1 references input 2, which references generator 2; input 3 none.
            Home h = Setup("FRF", "CSV", null, null, Wav("tone.wav", F2, 96000, 96000));
            // Only the first three inputs are active. Math.Min clamps the index, so inputs 3 and
            // up get "None".
            Edit(h, "Input Channels.xml", (c, i) =>
            {
                c.Element("IsActive").Value = i < 3 ? "true" : "false";
                c.Element("ReferenceChannelName").Value = new[] { "Input Channel 2", "Generator 2", "None" }[Math.Min(i, 2)];
            });
            string output = Run(h);
            Assert.Contains("Latency for Input Channel 1 / Generator 2", output);
            Assert.Contains("Latency for Input Channel 3 / Generator 2", output);
            string frf = Result(h, "FRFs.csv");
            // ElementAt(4) is the fifth line, the last one of the five header lines that CsvRow
            // skips.
            Assert.StartsWith("Frequency [Hz],Real [V/V]", File.ReadLines(frf).ElementAt(4)); // input 1 / input 2
            // Index 6 is the magnitude of the second pair.
            Near(1, CsvRow(frf, F2)[6]); // input 2 / generator 2
        }

        [Fact]
        public void CpbXml()
        {
            Home h = Setup("CPB", "XML", null, Wav("tone.wav", F1, 96000, 96000));
            Assert.Contains("Calculating Standardized CPBs...", Run(h));
            var doc = XDocument.Load(Result(h, "Results.xml"));
            // Tolerance is widened to 5% for band values. The 1/3-octave band centred at 1600 Hz
            // contains the 1500 Hz tone.
            Near(0.01, At(doc, "Generator 1", "Amplitude", 1600), 0.05); // 1/3 octave around 1600 Hz
            Near(0.01, At(doc, "Input Channel 1", "Amplitude", 1600), 0.05);
        }

        [Fact]
        public void CpbSynthesisMatlabWithMatlabRecording()
        {
            Home h = Setup("CPBSynthesis", "MATLAB", "MATLAB", Wav("tone.wav", F1, 96000, 96000));
            Assert.Contains("Calculating Synthesized CPBs...", Run(h));
            var mat = Mat(Result(h, "CPB Synthesis Spectra.mat"));
            // If 1600 is absent, IndexOf returns -1 and the lookups below throw.
            int band = Array.IndexOf(mat["frequency"], 1600.0);
            Near(0.01, mat["data_Generator_1"][band]);
            Near(0.01, mat["data_Input_Channel_1"][band]);
            // The MATLAB recording holds one variable, named like the file.
            double[] rec = Mat(Path.Combine(h.Data, "dummy.mat"))["dummy"];
            Assert.True(rec.Length > 50000);
            Near(0.1, Math.Sqrt(rec.Skip(10000).Take(40000).Average(v => v * v)));
        }

        [Fact]
        public void RefusesWavsThatAreMissingNotWavOrNot96kHz()
        {
            // One second at 48 kHz, for the sample-rate check.
            Home h = Setup("Spectra", "CSV", null, Wav("tone48k.wav", F1, 48000, 48000));
            string missing = Path.Combine(h.Dir, "none.wav"), text = Path.Combine(h.Dir, "tone.txt");
            File.Copy(Path.Combine(h.Dir, "tone48k.wav"), text);
            // Each case pairs a path with the end of the message expected for it. The .txt file is
            // a byte copy of the WAV, and none.wav is never created.
            foreach (var c in new[] { new[] { Path.Combine(h.Dir, "tone48k.wav"), "must be sampled at 96 kHz." }, new[] { text, "must be a WAV file." }, new[] { missing, "doesn't exist." } })
            {
                Configure(h, "Spectra", "CSV", null, c[0]);
                string output = Run(h);
                Assert.Contains(c[0] + ", associated with Generator 1, " + c[1], output);
                // Without "running on", the measurement did not start.
                Assert.DoesNotContain("running on", output);
            }
            // Passes if the data folder is missing or holds no files.
            Assert.False(Directory.Exists(h.Data) && Directory.GetFiles(h.Data).Length > 0);
        }

        // Each call makes a fresh home; the WAV paths are resolved there by Setup.
        private static Func<Home, string> Wav(string name, double f, int samples, int rate)
        {
            // The path is built only when Setup passes in the new home, so the file lands in that
            // home's Dir.
            return h =>
            {
                string path = Path.Combine(h.Dir, name);
                using (var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, 1)))
                    for (int i = 0; i < samples; i++) w.WriteSample((float)(0.5 * Math.Sin(2 * Math.PI * f * i / rate)));
                return path;
            };
        }

        private static Home Setup(string mode, string format, string recording, params Func<Home, string>[] wavs)
        {
            var h = new Home();
            h.SelectDevice();
            // A null generator stays null, which Configure turns into an inactive output.
            Configure(h, mode, format, recording, wavs.Select(w => w?.Invoke(h)).ToArray());
            return h;
        }

        /// <summary>Output n streams wavs[n-1] (null: off), input n (VMax 3.5) references it; all else off.</summary>
        private static void Configure(Home h, string mode, string format, string recording, params string[] wavs)
        {
            Edit(h, "Output Channels.xml", (c, i) =>
            {
                // The i-th child of the root is output channel i+1. Channels past the array or
                // given null are switched off and left otherwise untouched.
                c.Element("IsActive").Value = i < wavs.Length && wavs[i] != null ? "true" : "false";
                if (i >= wavs.Length || wavs[i] == null) return;
                c.Element("SignalType").Value = "WaveformStreaming";
                c.Element("WaveformStreaming").Element("Filename").Value = wavs[i];
                // Output 1 gets 0.1 and output 2 gets 0.05. Invariant culture keeps the decimal
                // point in the XML.
                c.Element("WaveformStreaming").Element("Level").Value = (0.1 / (i + 1)).ToString(CultureInfo.InvariantCulture);
            });
            Edit(h, "Input Channels.xml", (c, i) =>
            {
                // Inputs follow the array length, not the nulls, so input 1 stays active when
                // output 1 is off unless a test edits it again.
                c.Element("IsActive").Value = i < wavs.Length ? "true" : "false";
                c.Element("VMax").Value = "3.5";
                c.Element("ReferenceChannelName").Value = "Generator " + (i + 1);
            });
            string p = Path.Combine(h.Settings, "Waveform Streaming Test Settings.xml");
            var s = XDocument.Load(p).Root;
            s.Element("MeasurementModeType").Value = mode;
            s.Element("ResultFileFormatType").Value = format;
            s.Element("Recording").Value = recording != null ? "true" : "false";
            // With no recording, the format is still set to WAV while Recording is false.
            s.Element("TimeDataRecordingSettings").Element("RecordingFileFormatType").Value = recording ?? "WAV";
            s.Document.Save(p);
        }

        private static void Edit(Home h, string file, Action<XElement, int> edit)
        {
            string p = Path.Combine(h.Settings, file);
            var d = XDocument.Load(p);
            int i = 0;
            // The callback sees each direct child of the root with its zero-based position, in
            // document order.
            foreach (var c in d.Root.Elements()) edit(c, i++);
            d.Save(p);
        }

        /// <summary>What the test printed, without the progress lines rewritten in place.</summary>
        private static string Run(Home h)
        {
            // Strips every "Time elapsed:" or "Current average:" text up to the end of its line,
            // together with a leading carriage return.
            return Regex.Replace(h.Console("Waveform_Streaming_Test"), "\r?(Time elapsed|Current average):[^\r\n]*", "");
        }

        private static string Result(Home h, string suffix)
        {
            // Single throws unless exactly one file matches, so a missing or duplicated result
            // fails the test.
            return Directory.GetFiles(h.Data, "Waveform Streaming Test - * - dummy - " + suffix).Single();
        }

        private static void LatencySaved(Home h, string output, int input, int generator)
        {
            // Group 1 captures the printed latency in samples.
            var m = Regex.Match(output, "Latency for Input Channel " + input + " / Generator " + generator + @" \(samples\): (\d+)");
            Assert.True(m.Success, output);
            // Channel n is the (n-1)th child, compared as text with the printed number.
            var saved = XDocument.Load(Path.Combine(h.Settings, "Input Channels.xml")).Root.Elements().ElementAt(input - 1).Element("Latency").Value;
            Assert.Equal(m.Groups[1].Value, saved);
        }

        private static void Near(double expected, double actual, double tolerance = 0.02)
        {
            // The bounds are relative. For example, expected 0.01 with tolerance 0.02 accepts
            // 0.0098 to 0.0102.
            Assert.InRange(actual, expected * (1 - tolerance), expected * (1 + tolerance));
        }

        private static double D(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>The values of the CSV row at frequency f (5 header lines, then f,v1,v2,...).</summary>
        private static double[] CsvRow(string file, double f)
        {
            // Frequencies are matched exactly. This works because 1500 and 3000 are 64 and 128
            // times the 23.4375 Hz line spacing. First throws if no row matches.
            return File.ReadLines(file).Skip(5).Select(l => l.Split(',')).First(c => D(c[0]) == f).Skip(1).Select(D).ToArray();
        }

        private static double At(XDocument doc, string name, string values, double f)
        {
            XElement data = doc.Descendants("Name").First(n => n.Value == name).Parent;
            // IndexOf needs an exact match and returns -1 when the frequency is missing.
            int i = data.Element("Frequencies").Elements().Select(x => D(x.Value)).ToList().IndexOf(f);
            return D(data.Element(values).Elements().ElementAt(i).Value);
        }

        /// <summary>MAT level 4 records as Export writes them: type, rows, cols, imag, name length, name, doubles.</summary>
        private static Dictionary<string, double[]> Mat(string file)
        {
            var vars = new Dictionary<string, double[]>();
            using (var b = new BinaryReader(File.OpenRead(file)))
                while (b.BaseStream.Position < b.BaseStream.Length)
                {
                    // The type word is read and ignored, so every value is read as a double.
                    b.ReadInt32();
                    // C# evaluates the operands left to right: rows times columns, doubled when
                    // the imaginary flag is 1, then the name length. For example, 1 x 1024 real
                    // gives 1024 doubles.
                    int n = b.ReadInt32() * b.ReadInt32() * (b.ReadInt32() + 1), len = b.ReadInt32();
                    string name = new string(b.ReadChars(len));
                    // A later record with the same name replaces the earlier one.
                    vars[name] = Enumerable.Range(0, n).Select(_ => b.ReadDouble()).ToArray();
                }
            return vars;
        }
    }
}
