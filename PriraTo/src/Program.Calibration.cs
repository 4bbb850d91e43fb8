/*
 * Calibrates one channel of an ASIO audio device by recording it for a set time, averaging its
 * spectrum, and rescaling the channel's sensitivity from the level measured at a reference
 * frequency. The calibration method first forces the FFT settings, saves them as XML, and resets
 * the shared block state (calibSignal, calibIdx, calibRatio, circularBufferIn, timeSignalIn). It
 * then starts a worker thread, and only after that opens the device. The worker takes float
 * buffers from circularBufferIn, scales them to physical units with the current sensitivity, and
 * can write them to a WAV file. It then feeds full FFT blocks to the processor. The main thread
 * busy-waits for the duration, stops the worker and the device, and reads the averaged
 * autospectrum. Input calibration can also fit harmonics for THD and saves results through
 * SaveInputChannelCalibrationResults.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Providers;
using NAudio.Wave;
using SignalProcessing.Library;
using Complex = System.Numerics.Complex;

namespace PriraTo
{
    partial class Program
    {
        #region calibration functions
        /// <summary>
        /// Calibrates input channel inchanidx, which is 1-based because every list access subtracts
        /// one. It returns true after storing the new sensitivity and saving results. harmonicsTHD
        /// is read only when CalculateTHD is set, and then it must be non-null. Its first entry is
        /// treated as the fundamental and the rest as distortion orders.
        /// </summary>
        private static bool InputChannelCalibration(CalibrationSettings calibrationSettings, int inchanidx, List<double> harmonicsTHD = null)
        {
            // The whole recording is averaged into one result. The averaging time is set to the
            // capture duration, linear averaging is used, and there is no overlap. The flattop
            // window is the usual choice when a sine's amplitude must be read accurately from its
            // bin.
            calibrationSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
            calibrationSettings.AnalysisFFTSettings.ResponseWeightingType = WeightingTypes.Flattop;
            calibrationSettings.AnalysisFFTSettings.AveragingType = AveragingTypes.Linear;
            calibrationSettings.AnalysisFFTSettings.Overlap = 0;
            calibrationSettings.AnalysisFFTSettings.AveragingTime = calibrationSettings.Duration;
            calibrationSettings.AnalysisFFTSettings.ExpAveragingTime = calibrationSettings.Duration;

            // The adjusted settings overwrite the previous settings file, because the append flag
            // is false.
            XmlSerializer writer = new XmlSerializer(typeof(CalibrationSettings));
            using (StreamWriter file = new StreamWriter(userAppDataPath + @"\Calibration Settings.xml", false))
                writer.Serialize(file, calibrationSettings);

            // The processor, the block accumulator and the counter are rebuilt here, before the
            // worker thread that uses them is created and started.
            calibrationProcessing = new NISOFFTProcessing(calibrationSettings.AnalysisFFTSettings);
            calibSignal = Vector<double>.Build.Dense(calibrationSettings.AnalysisFFTSettings.BlockSize);
            calibIdx = 0;
            // Integer division gives the number of device buffers per FFT block, for example 8192
            // / 512 = 16. A ratio of 0 or 1 makes the worker hand each buffer straight to the
            // processor, without assembling a block.
            calibRatio = calibrationSettings.AnalysisFFTSettings.BlockSize / deviceCapabilities.BufferSize;

            // Initialize Process Data Thread
            processDataThread = new Thread(() => processInputChannelCalibrationData(inchanidx));
            // These arrays hold exactly one device buffer. The worker thread writes into them on
            // every dequeued buffer, so they must exist before Start.
            timeSignalIn = new double[deviceCapabilities.BufferSize, 1];
            timeSignalInFloat = new float[deviceCapabilities.BufferSize];
            // The queue holds up to 1000 captured buffers that are waiting for the worker thread.
            circularBufferIn = new CircularBuffer<float[]>(1000);

            // Start Process Data Thread
            processDataThreadRunning = true;
            // The worker runs before playback starts, so it is already polling the queue when the
            // first buffers are captured.
            processDataThread.Start();

            // Initialize AsioOutPut
            asioOut = new AsioOut(SelectedDevice);
            // The device uses zero-based channel offsets, so the 1-based channel number is reduced
            // by one. No playback provider is passed to the init call that follows, so the device
            // only records.
            asioOut.InputChannelOffset = inchanidx - 1;

            if (recording)
            {
                // The recording is mono IEEE float at the device rate. The THD step later reopens
                // this same path to read the samples back.
                WaveFormat _formatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 1);
                string _pathIn = userAppDataPath + @"\Working Data\" + @"Input Channel " + InputChannels[inchanidx - 1].Number.ToString() + " Calibration Recording.wav";
                _writerIn = new WaveFileWriter(_pathIn, _formatIn);
            }

            // Initialize Wave Output
            asioOut.InitRecordAndPlayback(null, 1, (int)deviceCapabilities.SampleRate);
            interleavedSamplesIn = new float[deviceCapabilities.BufferSize];

            Stopwatch sw = new Stopwatch();
            // The handler is attached before Play so that no captured buffer is missed. It is
            // detached again before the device is disposed.
            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            asioOut.Play();
            sw.Start();

            // The duration is measured in wall-clock time, not in samples. The loop spins without
            // sleeping and rewrites the same console line using the carriage return.
            do
            {
                Console.Write("\rTime elapsed: " + sw.Elapsed.TotalSeconds.ToString("0.00") + " s");
            }
            while (sw.Elapsed.TotalSeconds < calibrationSettings.Duration);
            Console.WriteLine();

            // Stop Process Data Thread
            processDataThreadRunning = false;
            // Clearing the flag lets the worker leave its loop by itself. The one-second pause
            // gives it time to finish its current buffer before Abort is called.
            Thread.Sleep(1000);
            processDataThread.Abort();

            // Close AsioOutput
            if (asioOut != null)
            {
                if (asioOut.PlaybackState != PlaybackState.Stopped)
                {
                    sw.Stop();
                    asioOut.Stop();
                }

                // The handler is detached before Dispose, and the field is set to null so that the
                // next calibration builds a new device object.
                asioOut.AudioAvailable -= AsioOut_AudioAvailable;
                asioOut.Dispose();
                asioOut = null;
            }

            // Close File
            if (recording)
            {
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }

            Console.WriteLine("Calculating new sensitivity...");

            // Find closest lower and higher frequencies
            double lowFreq = calibrationProcessing.FrequencyAxis.Last<double>(x => x <= calibrationSettings.ReferenceFrequency);
            // The value was taken from this same axis, so an exact IndexOf match finds its bin
            // index.
            int lowFreqIdx = Array.IndexOf(calibrationProcessing.FrequencyAxis.ToArray(), lowFreq);
            double highFreq = calibrationProcessing.FrequencyAxis.First<double>(x => x >= calibrationSettings.ReferenceFrequency);
            int highFreqIdx = Array.IndexOf(calibrationProcessing.FrequencyAxis.ToArray(), highFreq);

            // When the reference frequency sits exactly on a bin, lowFreq and highFreq are equal.
            // The first branch then avoids dividing by zero. Otherwise the level is linearly
            // interpolated. Example: 990 Hz at 0.8 and 1000 Hz at 1.0 give, for 994 Hz, 0.02·994 +
            // (800 − 990)/10 = 0.88.
            double refRMSLevel = 0;
            // Calculate reference RMS level by interpolation
            if (lowFreq == calibrationSettings.ReferenceFrequency)
                refRMSLevel = SpectrumUtility.GetRMSSpectrum(calibrationProcessing.ResponseAutoSpectrum.ToArray())[lowFreqIdx];
            else
            {
                double lowFreqRMSLevel = SpectrumUtility.GetRMSSpectrum(calibrationProcessing.ResponseAutoSpectrum.ToArray())[lowFreqIdx];
                double highFreqRMSLevel = SpectrumUtility.GetRMSSpectrum(calibrationProcessing.ResponseAutoSpectrum.ToArray())[highFreqIdx];
                refRMSLevel = ((highFreqRMSLevel - lowFreqRMSLevel) / (highFreq - lowFreq) * calibrationSettings.ReferenceFrequency + (lowFreqRMSLevel * highFreq - highFreqRMSLevel * lowFreq) / (highFreq - lowFreq));
            }

            // Save previous sensitivity for later calculations
            double oldSensitivity = InputChannels[inchanidx - 1].Sensitivity;

            // Calculate sensitivity
            if (calibrationSettings.ReferenceUnit == "dB")
            {
                // A dB reference level is turned into a linear level as 10^(L/20) times the
                // channel's dBRef. Example: 94 dB with dBRef 2e-5 gives 10^4.7 · 2e-5 ≈ 1.0024.
                double refRMSLevel_mV = Math.Pow(10, calibrationSettings.ReferenceLevel / 20) * InputChannels[inchanidx - 1].dBRef;
                // The worker divided the samples by the old sensitivity, so the measured level
                // grows as the true sensitivity grows relative to the old one. That makes the new
                // sensitivity equal to old × measured / reference. Example: 50 × 1.1 / 1.0 = 55.
                InputChannels[inchanidx - 1].Sensitivity = (InputChannels[inchanidx - 1].Sensitivity * refRMSLevel / refRMSLevel_mV);
            }
            else
                InputChannels[inchanidx - 1].Sensitivity = InputChannels[inchanidx - 1].Sensitivity * refRMSLevel / calibrationSettings.ReferenceLevel;

            // A result below the configured threshold is rejected. The channel gets its previous
            // sensitivity back, no calibration date is set and no results are saved.
            if (InputChannels[inchanidx - 1].Sensitivity < applicationSettings.CalibrationThreshold)
            {
                InputChannels[inchanidx - 1].Sensitivity = oldSensitivity;
                return false;
            }
            else
            {
                // The calibration date is written only when the result passes the threshold.
                InputChannels[inchanidx - 1].CalibrationDate = DateTime.Now;

                #region Save Results
                MixedData mixedData = new MixedData();

                List<double> frequencies = new List<double>();
                // The axis is copied into a list once. The spectrum data and every saved format
                // use that list.
                for (int fidx = 0; fidx < calibrationProcessing.FrequencyAxis.Count; fidx++)
                {
                    frequencies.Add(calibrationProcessing.FrequencyAxis[fidx]);
                }

                AutoSpectrumData[] asds = new AutoSpectrumData[1];
                asds[0] = new AutoSpectrumData(InputChannels[inchanidx - 1].Name, frequencies.ToArray());
                asds[0].Comment1 = "Input Channel Calibration";
                // The unit is derived from the sensitivity unit. The "mV/" prefix is dropped, "²"
                // becomes "^2", and a compound unit is put in parentheses. So "mV/Pa" becomes
                // "Pa^2", and "mV/m/s²" becomes "(m/s^2)^2".
                string unit = InputChannels[inchanidx - 1].SensitivityUnit.Replace("mV/", "");
                unit = unit.Replace("²", "^2");
                if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                    unit = "(" + unit + ")";
                asds[0].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                // The spectrum was averaged using samples scaled by the old sensitivity. Power
                // varies as 1/sensitivity², so it is corrected by (old/new)². Example: 50 → 55
                // gives a factor of about 0.826.
                asds[0].Amplitude = calibrationProcessing.ResponseAutoSpectrum.Multiply(Math.Pow(oldSensitivity / InputChannels[inchanidx - 1].Sensitivity, 2)).ToArray();
                
                mixedData.autoSpectrumDatas = new AutoSpectrumData[asds.Length];
                mixedData.autoSpectrumDatas = asds;

                if (calibrationSettings.CalculateTHD)
                {
                    Console.WriteLine("Calculating Harmonic Spectra and THD Harmonics...");
                    // The samples are read back from the WAV file written during capture. The path
                    // is built the same way as when the file was written.
                    WaveFileReader wfr = new WaveFileReader(userAppDataPath + @"\Working Data\" + @"Input Channel " + InputChannels[inchanidx - 1].Number.ToString() + " Calibration Recording.wav");
                    var stream = wfr.ToSampleProvider();
                    // Only half of the samples are fitted. For example, 96000 recorded samples
                    // give 48000 rows in the least-squares problem.
                    int size = (int)wfr.SampleCount / 2;
                    Vector<double> records = Vector<double>.Build.Dense(size);
                    float[] recordsRawData = new float[size];

                    // take the second half of the signal
                    wfr.Position = wfr.SampleCount - size;
                    stream.Read(recordsRawData, 0, size);
                    for (int i = 0; i < size; i++)
                    {
                        records[i] = recordsRawData[i];
                    }
                    wfr.Close();

                    // The design matrix has one row per sample and two columns, the cosine and
                    // sine at the reference frequency, with time measured as sample index / sample
                    // rate.
                    Matrix<double> solutionSpace_prime = Matrix<double>.Build.Dense(size, 2);
                    Matrix<double> complexAmplitude = Matrix<double>.Build.Dense(2, 1);

                    for (int i = 0; i < size; i++)
                    {
                        solutionSpace_prime[i, 0] = Math.Cos(2 * Math.PI * calibrationSettings.ReferenceFrequency * i / deviceCapabilities.SampleRate);
                        solutionSpace_prime[i, 1] = Math.Sin(2 * Math.PI * calibrationSettings.ReferenceFrequency * i / deviceCapabilities.SampleRate);
                    }

                    // Ax=b --> x=(AT*A)^-1 * (AT *b)
                    complexAmplitude = solutionSpace_prime.Transpose().Multiply(solutionSpace_prime).Inverse().Multiply(solutionSpace_prime.Transpose().Multiply(records.ToColumnMatrix()));

                    // Since we estimated our signal with a sine and cosine decomposition, we've got 2 coefficients. One we need to magnitude, the other to phase.
                    Complex harmonicComponent1 = new Complex(complexAmplitude[0, 0], complexAmplitude[1, 0]);

                    // Check which harmonics is possbile to calculate
                    List<double> harmonicsTHD1 = new List<double>();
                    // Only harmonic orders whose frequency stays at or below SampleRate / 2.4 are
                    // fitted. At 48 kHz the limit is 20000 Hz, so with a 1000 Hz reference, orders
                    // up to 20 are kept.
                    for (int i = 0; i < harmonicsTHD.Count; i++)
                    {
                        if (harmonicsTHD[i] * calibrationSettings.ReferenceFrequency <= deviceCapabilities.SampleRate / 2.4)
                        {
                            harmonicsTHD1.Add(harmonicsTHD[i]);
                        }
                    }

                    // Each kept order gets its own cosine/sine column pair, 2j and 2j+1. All
                    // orders are solved together in one least-squares fit, so each amplitude is
                    // estimated with the other harmonics present in the model.
                    solutionSpace_prime = Matrix<double>.Build.Dense(size, 2 * harmonicsTHD1.Count);
                    complexAmplitude = Matrix<double>.Build.Dense(2 * harmonicsTHD1.Count, 1);

                    for (int i = 0; i < size; i++)
                    {
                        for (int j = 0; j < harmonicsTHD1.Count; j++)
                        {
                            solutionSpace_prime[i, 2 * j] = Math.Cos(2 * Math.PI * harmonicsTHD1[j] * calibrationSettings.ReferenceFrequency * i / deviceCapabilities.SampleRate);
                            solutionSpace_prime[i, 2 * j + 1] = Math.Sin(2 * Math.PI * harmonicsTHD1[j] * calibrationSettings.ReferenceFrequency * i / deviceCapabilities.SampleRate);
                        }
                    }

                    // Ax=b --> x=(AT*A)^-1 * (AT *b)
                    Complex[] harmonicComponent2 = new Complex[harmonicsTHD.Count];
                    complexAmplitude = solutionSpace_prime.Transpose().Multiply(solutionSpace_prime).Inverse().Multiply(solutionSpace_prime.Transpose().Multiply(records.ToColumnMatrix()));
                    // Orders above the frequency limit get a zero component, so they add nothing
                    // to the distortion sum or to the saved harmonic powers.
                    for (int i = 0; i < harmonicsTHD.Count; i++)
                    {
                        if (harmonicsTHD[i] * calibrationSettings.ReferenceFrequency > deviceCapabilities.SampleRate / 2.4)
                        {
                            harmonicComponent2[i] = new Complex(0, 0);
                        }
                        else
                        {
                            harmonicComponent2[i] = new Complex(complexAmplitude[2 * i, 0], complexAmplitude[2 * i + 1, 0]);
                        }
                    }

                    // Create the result
                    double totalDistortion = 0;
                    double THD = 0;
                    // The loop starts at 1 because entry 0 is the fundamental. The powers of the
                    // other orders are summed, and the square root then gives the RMS distortion.
                    for (int i = 1; i < harmonicsTHD.Count; i++)
                    {
                        totalDistortion += AutoSpectrum.CalculateBasedOnHarmonic(harmonicComponent2[i]);
                    }
                    if (totalDistortion != 0) totalDistortion = Math.Sqrt(totalDistortion);

                    // THD is the distortion RMS as a percentage of the combined fundamental and
                    // distortion RMS. Example: fundamental power 1.0 and distortion 0.01 give 100
                    // · 0.01 / √1.0001 ≈ 1.00 %.
                    THD = 100 * totalDistortion / Math.Sqrt(AutoSpectrum.CalculateBasedOnHarmonic(harmonicComponent2[0]) + Math.Pow(totalDistortion, 2));
                    Console.WriteLine("THD = " + THD.ToString("0.00") + " %");

                    // Create a structure for the same frequency bins
                    double[] shortFrequencies = new double[1];
                    shortFrequencies[0] = calibrationSettings.ReferenceFrequency;

                    // The array holds one entry per requested harmonic, then the total distortion,
                    // then THD. Each entry has a single frequency bin at the reference frequency.
                    AutoSpectrumData[] THDHarmonicsAutoSpectrums = new AutoSpectrumData[harmonicsTHD.Count + 2];
                    for (int i = 0; i < harmonicsTHD.Count; i++)
                    {
                        THDHarmonicsAutoSpectrums[i] = new AutoSpectrumData(InputChannels[inchanidx - 1].Name, shortFrequencies.ToArray());
                        THDHarmonicsAutoSpectrums[i].Comment1 = "Input Channel Calibration - THD Calculation";
                        THDHarmonicsAutoSpectrums[i].Comment2 = "Harmonic " + harmonicsTHD[i].ToString() + " Autospectrum - Power [" + unit + "^2]";
                        THDHarmonicsAutoSpectrums[i].Amplitude[0] = AutoSpectrum.CalculateBasedOnHarmonic(harmonicComponent2[i]);
                    }

                    // Total distortion
                    THDHarmonicsAutoSpectrums[harmonicsTHD.Count] = new AutoSpectrumData(InputChannels[inchanidx - 1].Name, shortFrequencies.ToArray());
                    THDHarmonicsAutoSpectrums[harmonicsTHD.Count].Comment1 = "Input Channel Calibration - THD Calculation";
                    // The total distortion is an RMS value, not a power, so its unit is not
                    // squared.
                    THDHarmonicsAutoSpectrums[harmonicsTHD.Count].Comment2 = "Total Distortion [" + unit + "]";
                    THDHarmonicsAutoSpectrums[harmonicsTHD.Count].Amplitude[0] = totalDistortion;

                    // THD
                    THDHarmonicsAutoSpectrums[harmonicsTHD.Count + 1] = new AutoSpectrumData(InputChannels[inchanidx - 1].Name, shortFrequencies.ToArray());
                    THDHarmonicsAutoSpectrums[harmonicsTHD.Count + 1].Comment1 = "Input Channel Calibration - THD Calculation";
                    THDHarmonicsAutoSpectrums[harmonicsTHD.Count + 1].Comment2 = "THD [%]";
                    THDHarmonicsAutoSpectrums[harmonicsTHD.Count + 1].Amplitude[0] = THD;
                    mixedData.THDDatas = THDHarmonicsAutoSpectrums;
                }

                // Save the results
                SaveInputChannelCalibrationResults(applicationSettings.DataFolder, calibrationSettings, mixedData, asds, frequencies);
                #endregion

                return true;
            }
        }

        /// <summary>
        /// Writes the input calibration results (spectrum and, with CalculateTHD, the THD data) to
        /// the data folder in the calibration settings' result file format. Shared by the console
        /// and the Engine.
        /// </summary>
        internal static void SaveInputChannelCalibrationResults(string foldPath, CalibrationSettings calibrationSettings, MixedData mixedData, AutoSpectrumData[] asds, List<double> frequencies)
        {
            XmlSerializer writer;
            // The data folder is created on demand. Every branch below then writes straight into
            // it.
            if (!Directory.Exists(foldPath)) Directory.CreateDirectory(foldPath);

            // The time is read once, so all files written in one save share the same timestamp in
            // their names.
            DateTime now = DateTime.Now;
            switch (calibrationSettings.ResultFileFormatType)
            {
                // XML
                case ResultFileFormatTypes.XML:
                    writer = new XmlSerializer(typeof(MixedData));
                    // The XML branch serializes the whole MixedData into one file, including
                    // THDDatas when it was filled.
                    using (StreamWriter file = new StreamWriter(foldPath + @"\Input Channel Calibration - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + asds[0].Name + " - Calibration Results.xml", false))
                        writer.Serialize(file, mixedData);
                    break;
                // CSV
                case ResultFileFormatTypes.CSV:
                    // Each CSV file has three header rows (Name, Comment1, Comment2), each with
                    // one column per spectrum. A blank line and a units row follow, and then one
                    // row per frequency bin.
                    string line = "";
                    StreamWriter csvFile = new StreamWriter(foldPath + @"\Input Channel Calibration - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + asds[0].Name + " - Calibration Spectra.csv");
                    line = "Name";
                    for (int i = 0; i < asds.Length; i++)
                        line += "," + asds[i].Name;
                    csvFile.WriteLine(line);
                    line = "Comment1";
                    for (int i = 0; i < asds.Length; i++)
                        line += "," + asds[i].Comment1;
                    csvFile.WriteLine(line);
                    line = "Comment2";
                    for (int i = 0; i < asds.Length; i++)
                        line += "," + asds[i].Comment2;
                    csvFile.WriteLine(line);
                    csvFile.WriteLine();
                    line = "Frequency [Hz]";
                    for (int i = 0; i < asds.Length; i++)
                    {
                        // The power-label prefix and the closing bracket are removed. For example,
                        // "Autospectrum - Power [Pa^2]" becomes "Pa^2".
                        string measuredUnit = asds[i].Comment2.Replace("Autospectrum - Power [", "").Replace("Autospectrum - Power [", "").Replace("]", "");
                        line += ",Amplitude [" + measuredUnit + "]";
                    }
                    csvFile.WriteLine(line);
                    // Rows are indexed by the shared frequency list, so every spectrum's Amplitude
                    // needs at least frequencies.Count values.
                    for (int i = 0; i < frequencies.Count; i++)
                    {
                        line = frequencies[i].ToString();
                        for (int j = 0; j < asds.Length; j++)
                            line += "," + asds[j].Amplitude[i].ToString();
                        csvFile.WriteLine(line);
                    }
                    csvFile.Flush();
                    csvFile.Close();
                    csvFile = null;

                    if (calibrationSettings.CalculateTHD)
                    {
                        // The THD results go into a separate CSV file with the same layout,
                        // written only when CalculateTHD is set.
                        csvFile = new StreamWriter(foldPath + @"\Input Channel Calibration - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + asds[0].Name + " - THD Calculation.csv");

                        line = "Name";
                        for (int i = 0; i < mixedData.THDDatas.Length; i++)
                            line += "," + mixedData.THDDatas[i].Name;
                        csvFile.WriteLine(line);
                        line = "Comment1";
                        for (int i = 0; i < mixedData.THDDatas.Length; i++)
                            line += "," + mixedData.THDDatas[i].Comment1;
                        csvFile.WriteLine(line);
                        line = "Comment2";
                        for (int i = 0; i < mixedData.THDDatas.Length; i++)
                            line += "," + mixedData.THDDatas[i].Comment2;
                        csvFile.WriteLine(line);
                        csvFile.WriteLine();
                        line = "Frequency [Hz]";
                        for (int i = 0; i < mixedData.THDDatas.Length; i++)
                        {
                            // The unit is the text between the first '[' and the next ']'. For
                            // example, "THD [%]" gives "%". Every Comment2 built during
                            // calibration contains such brackets.
                            string measuredUnit = mixedData.THDDatas[i].Comment2.Split('[')[1].Split(']')[0];
                            line += ",Amplitude [" + measuredUnit + "]";
                        }
                        csvFile.WriteLine(line);
                        // Each THD entry has the single reference-frequency bin, so this writes
                        // exactly one data row.
                        for (int i = 0; i < mixedData.THDDatas[0].Frequencies.Length; i++)
                        {
                            line = mixedData.THDDatas[0].Frequencies[i].ToString();
                            for (int j = 0; j < mixedData.THDDatas.Length; j++)
                                line += "," + mixedData.THDDatas[j].Amplitude[i].ToString();
                            csvFile.WriteLine(line);
                        }
                        csvFile.Flush();
                        csvFile.Close();
                        csvFile = null;
                    }
                    break;
                // MATLAB
                case ResultFileFormatTypes.MATLAB:
                    // The frequency vector is written first, with the last argument false. Each
                    // spectrum then follows into the same file with true, named "data_" plus its
                    // name with spaces changed to underscores, for example "data_Mic_1".
                    Export.MatlabBinaryArray(frequencies.ToArray(), "frequency", foldPath + @"\Input Channel Calibration - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + asds[0].Name + " - Calibration Spectra.mat", false);
                    for (int i = 0; i < asds.Length; i++)
                        Export.MatlabBinaryArray(asds[i].Amplitude, "data_" + asds[i].Name.Replace(" ", "_"), foldPath + @"\Input Channel Calibration - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + asds[0].Name + " - Calibration Spectra.mat", true);

                    if (calibrationSettings.CalculateTHD)
                    {
                        // The THD file follows the same pattern. Its variable names come from
                        // HarmonicVariableName.
                        Export.MatlabBinaryArray(mixedData.THDDatas[0].Frequencies, "frequency", foldPath + @"\Input Channel Calibration - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + asds[0].Name + " - THD Calculation.mat", false);
                        for (int i = 0; i < mixedData.THDDatas.Length; i++)
                            Export.MatlabBinaryArray(mixedData.THDDatas[i].Amplitude, Export.HarmonicVariableName(mixedData.THDDatas[i]), foldPath + @"\Input Channel Calibration - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + asds[0].Name + " - THD Calculation.mat", true);
                    }
                    break;
            }
        }

        /// <summary>
        /// This is the worker loop for input calibration. selectedchanidx is 1-based. The loop
        /// polls without sleeping while the flag is set and handles one queued buffer per pass.
        /// </summary>
        private static void processInputChannelCalibrationData(int selectedchanidx)
        {
            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    // The dequeued buffer replaces the shared dataIn field. The parallel loop
                    // below reads it.
                    dataIn = circularBufferIn.Dequeue();
                    Vector<double> timedata = Vector<double>.Build.Dense(deviceCapabilities.BufferSize);

                    // The buffer is split into index ranges, and each range is handled by one
                    // task. Every index is written by exactly one task.
                    var rangePartitioner = Partitioner.Create(0, deviceCapabilities.BufferSize);
                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        // Loop over each range element without a delegate invocation.
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            // Each raw sample times VMax gives volts, and dividing by the
                            // sensitivity in V (mV / 1000) gives physical units. Example: 0.5 · 10
                            // V = 5 V, and 5 V / 0.05 = 100.
                            timeSignalIn[i, 0] = dataIn[i] * InputChannels[selectedchanidx - 1].VMax / (InputChannels[selectedchanidx - 1].Sensitivity / 1000);
                            timedata[i] = timeSignalIn[i, 0];
                            // A float copy is kept because the WAV writer takes float samples.
                            timeSignalInFloat[i] = Convert.ToSingle(timeSignalIn[i, 0]);
                        }
                    });

                    if (recording)
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);

                    // calibIdx counts the buffers already stored in calibSignal. With a ratio of
                    // 4, buffers 1–4 fill slots 0–3. The fifth buffer finds calibIdx == 4, so the
                    // full block is processed, the fifth buffer goes into slot 0, and calibIdx
                    // becomes 1.
                    if (calibRatio > 1)
                    {
                        // The block is processed on the buffer after it has been filled, and
                        // that buffer then starts the next block.
                        if (calibIdx == calibRatio)
                        {
                            calibrationProcessing.OnlineProcessing(calibSignal);
                            calibSignal.Clear();
                            calibSignal.SetSubVector(0, deviceCapabilities.BufferSize, timedata);
                            calibIdx = 1;
                        }
                        else
                        {
                            calibSignal.SetSubVector((calibIdx) * deviceCapabilities.BufferSize, deviceCapabilities.BufferSize, timedata);
                            calibIdx++;
                        }
                    }
                    else
                        calibrationProcessing.OnlineProcessing(timedata);
                }
            }
        }

        /// <summary>
        /// Calibrates output channel ouchanidx, measuring it through input channel inchanidx, which
        /// must already be calibrated; both indices are 1-based. The result is a sensitivity in the
        /// input's unit per volt. The method returns false, with the output's sensitivity
        /// unchanged, if the EQ file is missing, the generated peak is too high, or the result is
        /// below the threshold.
        /// </summary>
        private static bool OutputChannelCalibration(OutputCalibrationSettings outputCalibrationSettings, int inchanidx, int ouchanidx)
        {
            // Disable all the other output channels
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                // Exactly one output channel, the one being calibrated, is left active. The active
                // flags are set before PrepareGenerators is called.
                if (i == (ouchanidx - 1))
                    OutputChannels[i].IsActive = true;
                else
                    OutputChannels[i].IsActive = false;
            }

            // Read eqFiles
            GenResult[] genResults = PrepareGenerators(true);

            // Both checks exit before any settings are written or the device is opened. genResults
            // is indexed by output channel position.
            if (!genResults[ouchanidx - 1].eqfound)
            {
                Console.WriteLine("The EQ file for " + OutputChannels[ouchanidx - 1].Name + " doesn't exist.");
                Console.WriteLine("Operation canceled.");
                Console.WriteLine();
                return false;
            }
            if (!genResults[ouchanidx - 1].succeed)
            {
                // The peak is multiplied by VMax to report it in volts. Example: a peak of 1.2
                // with VMax 10 is printed as 12.00 V.
                Console.WriteLine("The output signal maximum peak value is " + (genResults[ouchanidx - 1].peak * OutputChannels[ouchanidx - 1].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[ouchanidx - 1].VMax.ToString() + " V.");
                Console.WriteLine("You should reduce the level of the output signal.");
                Console.WriteLine("Operation canceled.");
                Console.WriteLine();
                return false;
            }

            // Set settings
            outputCalibrationSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
            outputCalibrationSettings.AnalysisFFTSettings.ResponseWeightingType = WeightingTypes.Flattop;
            outputCalibrationSettings.AnalysisFFTSettings.AveragingType = AveragingTypes.Linear;
            outputCalibrationSettings.AnalysisFFTSettings.Overlap = 0;
            outputCalibrationSettings.AnalysisFFTSettings.AveragingTime = outputCalibrationSettings.Duration;
            outputCalibrationSettings.AnalysisFFTSettings.ExpAveragingTime = outputCalibrationSettings.Duration;

            XmlSerializer writer = new XmlSerializer(typeof(OutputCalibrationSettings));
            using (StreamWriter file = new StreamWriter(userAppDataPath + @"\Output Calibration Settings.xml", false))
                writer.Serialize(file, outputCalibrationSettings);

            // Initialization
            outputCalibrationProcessing = new NISOFFTProcessing(outputCalibrationSettings.AnalysisFFTSettings);
            calibSignal = Vector<double>.Build.Dense(outputCalibrationSettings.AnalysisFFTSettings.BlockSize);
            calibIdx = 0;
            calibRatio = outputCalibrationSettings.AnalysisFFTSettings.BlockSize / deviceCapabilities.BufferSize;

            // Initialize Process Data Thread
            processDataThread = new Thread(() => processOutputChannelCalibrationData(inchanidx));
            timeSignalIn = new double[deviceCapabilities.BufferSize, 1];
            timeSignalInFloat = new float[deviceCapabilities.BufferSize];
            circularBufferIn = new CircularBuffer<float[]>(1000);

            // Start Process Data Thread
            processDataThreadRunning = true;
            processDataThread.Start();

            // Initialize AsioOutPut
            asioOut = new AsioOut(SelectedDevice);
            asioOut.InputChannelOffset = inchanidx - 1;
            // Both offsets are zero-based. The generator for this output is played on
            // ChannelOffset while InputChannelOffset is recorded.
            asioOut.ChannelOffset = ouchanidx - 1;

            if (recording)
            {
                WaveFormat _formatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, 1);
                // The file name differs from the input-calibration recording, so the two
                // recordings do not overwrite each other.
                string _pathIn = userAppDataPath + @"\Working Data\" + @"Input Channel " + InputChannels[inchanidx - 1].Number.ToString() + " Output Calibration Recording.wav";
                _writerIn = new WaveFileWriter(_pathIn, _formatIn);
            }

            // Initialize Wave Output
            asioOut.InitRecordAndPlayback(waveProviderGen[ouchanidx - 1], 1, (int)deviceCapabilities.SampleRate);
            interleavedSamplesIn = new float[deviceCapabilities.BufferSize];

            Stopwatch sw = new Stopwatch();
            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            asioOut.Play();
            sw.Start();

            do
            {
                Console.Write("\rTime elapsed: " + sw.Elapsed.TotalSeconds.ToString("0.00") + " s");
            }
            while (sw.Elapsed.TotalSeconds < outputCalibrationSettings.Duration);
            Console.WriteLine();

            // Stop Process Data Thread
            processDataThreadRunning = false;
            Thread.Sleep(1000);
            processDataThread.Abort();

            // Close AsioOutput
            if (asioOut != null)
            {
                if (asioOut.PlaybackState != PlaybackState.Stopped)
                {
                    sw.Stop();
                    asioOut.Stop();
                }

                asioOut.AudioAvailable -= AsioOut_AudioAvailable;
                asioOut.Dispose();
                asioOut = null;
            }

            // Close File
            if (recording)
            {
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }

            Console.WriteLine("Calculating new sensitivity...");

            // Find closest lower and higher frequencies
            double lowFreq = outputCalibrationProcessing.FrequencyAxis.Last<double>(x => x <= outputCalibrationSettings.Frequency);
            int lowFreqIdx = Array.IndexOf(outputCalibrationProcessing.FrequencyAxis.ToArray(), lowFreq);
            double highFreq = outputCalibrationProcessing.FrequencyAxis.First<double>(x => x >= outputCalibrationSettings.Frequency);
            int highFreqIdx = Array.IndexOf(outputCalibrationProcessing.FrequencyAxis.ToArray(), highFreq);

            double refRMSLevel = 0;
            if (lowFreq == outputCalibrationSettings.Frequency)
                refRMSLevel = SpectrumUtility.GetRMSSpectrum(outputCalibrationProcessing.ResponseAutoSpectrum.ToArray())[lowFreqIdx];
            else
            {

                double lowFreqRMSLevel = SpectrumUtility.GetRMSSpectrum(outputCalibrationProcessing.ResponseAutoSpectrum.ToArray())[lowFreqIdx];
                double highFreqRMSLevel = SpectrumUtility.GetRMSSpectrum(outputCalibrationProcessing.ResponseAutoSpectrum.ToArray())[highFreqIdx];
                refRMSLevel = ((highFreqRMSLevel - lowFreqRMSLevel) / (highFreq - lowFreq) * outputCalibrationSettings.Frequency + (lowFreqRMSLevel * highFreq - highFreqRMSLevel * lowFreq) / (highFreq - lowFreq));
            }

            // Calculate sensitivity
            double newSensitivity = OutputChannels[ouchanidx - 1].Sensitivity * refRMSLevel / outputCalibrationSettings.Level;

            // The threshold is checked before anything is assigned. On rejection the output
            // channel keeps its previous sensitivity, unit and date.
            if (newSensitivity < applicationSettings.CalibrationThreshold)
            {
                Console.WriteLine("Calculated sensitivity is too low. Please check the source.");
                Console.WriteLine("Operation canceled.");
                Console.WriteLine();
                return false;
            }
            else
            {
                OutputChannels[ouchanidx - 1].Sensitivity = newSensitivity;
                // The unit is the input channel's unit per volt. For example, "mV/Pa" becomes
                // "Pa/V".
                OutputChannels[ouchanidx - 1].SensitivityUnit = InputChannels[inchanidx-1].SensitivityUnit.Replace("mV/", "") + "/V";
                OutputChannels[ouchanidx - 1].CalibrationDate = DateTime.Now;
                return true;
            }
        }
        /// <summary>
        /// This is the worker loop for output calibration. It matches the input worker in scaling,
        /// recording and block assembly, but feeds outputCalibrationProcessing instead.
        /// selectedchanidx is the 1-based input channel whose VMax and sensitivity convert the
        /// samples.
        /// </summary>
        private static void processOutputChannelCalibrationData(int selectedchanidx)
        {
            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    dataIn = circularBufferIn.Dequeue();
                    Vector<double> timedata = Vector<double>.Build.Dense(deviceCapabilities.BufferSize);

                    var rangePartitioner = Partitioner.Create(0, deviceCapabilities.BufferSize);
                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        // Loop over each range element without a delegate invocation.
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            timeSignalIn[i, 0] = dataIn[i] * InputChannels[selectedchanidx - 1].VMax / (InputChannels[selectedchanidx - 1].Sensitivity / 1000);
                            timedata[i] = timeSignalIn[i, 0];
                            timeSignalInFloat[i] = Convert.ToSingle(timeSignalIn[i, 0]);
                        }
                    });

                    if (recording)
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);

                    // Blocks are assembled exactly as in the input worker. calibIdx counts the
                    // stored buffers, and a full block is processed when the next buffer arrives.
                    if (calibRatio > 1)
                    {
                        if (calibIdx == calibRatio)
                        {
                            outputCalibrationProcessing.OnlineProcessing(calibSignal);
                            calibSignal.Clear();
                            calibSignal.SetSubVector(0, deviceCapabilities.BufferSize, timedata);
                            calibIdx = 1;
                        }
                        else
                        {
                            calibSignal.SetSubVector((calibIdx) * deviceCapabilities.BufferSize, deviceCapabilities.BufferSize, timedata);
                            calibIdx++;
                        }
                    }
                    else
                        outputCalibrationProcessing.OnlineProcessing(timedata);
                }
            }
        }
        #endregion
    }
}
