/*
 * Runs the step-sine capture loop, prints progress for several test types, estimates channel
 * delays and validates a license file. An ASIO input callback queues interleaved sample buffers
 * into circularBufferIn, and processStepSineTestData drains that queue on its own loop, scaling
 * samples per channel and writing active channels while recording is set. Most of the event
 * handlers only rewrite one console line, and the CPB handlers share the firstTime flag.
 * Post-processing reads WAV files, turns both signals into instantaneous-frequency tracks through
 * a band-pass filter, a Hilbert transform and Unwrap, and then aligns the tracks with
 * CalculateDelay. The latency helpers and CalculateDelay both take the peak of an inverse DFT of a
 * cross spectrum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Management;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Globalization;

using NAudio.Wave.Asio;
using NAudio.Wave;

using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

using SignalProcessing.Library;
using System.Xml.Serialization;


namespace PriraTo
{
    partial class Program
    {
        private static int seconds = 10;

        /// <summary>
        /// Decrypt turns this string's UTF-8 bytes into the AES key, so its byte length must be a
        /// valid AES key size (16, 24 or 32 bytes).
        /// </summary>
        private static string licenseKey = "REPLACE_WITH_32_CHAR_LICENSE_KEY";

        /// <summary>
        /// Consumer side of circularBufferIn: it loops while processDataThreadRunning is true and
        /// checks the queue again as soon as it finds it empty. Each dequeued buffer is scaled and
        /// copied into timeSignalIn, and its active-channel samples are copied into
        /// timeSignalInFloat.
        /// </summary>
        private static void processStepSineTestData()
        {
            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    // The buffer is interleaved, so index i holds sample i / channelCount of
                    // channel i % channelCount.
                    dataIn = circularBufferIn.Dequeue();

                    Matrix<float> AVGdataIN = Matrix<float>.Build.Dense(deviceCapabilities.BufferSize, InputChannels.Count);
                    int n = 0;
                    for (int i = 0; i < InputChannels.Count * deviceCapabilities.BufferSize; i++)
                    {
                        // Example with 3 input channels: i = 7 gives channel 1 and sample 2.
                        int chanIdx = i % InputChannels.Count;
                        int smplIdx = i / InputChannels.Count;
                        // Scales the raw sample by VMax and divides by Sensitivity / 1000; for
                        // example 0.5 with VMax 10 and Sensitivity 100 gives 0.5 * 10 / 0.1 = 50.
                        timeSignalIn[smplIdx, chanIdx] = dataIn[i] * InputChannels[chanIdx].VMax / (InputChannels[chanIdx].Sensitivity / 1000.0); AVGdataIN[smplIdx, chanIdx] = Convert.ToSingle(timeSignalIn[smplIdx, chanIdx]);
                        // n advances only for active channels, so timeSignalInFloat holds active
                        // channels packed in the same sample-major interleaved order with inactive
                        // ones skipped.
                        if (InputChannels[chanIdx].IsActive == true)
                        {
                            timeSignalInFloat[n] = Convert.ToSingle(timeSignalIn[smplIdx, chanIdx]);
                            n = n + 1;
                        }
                    }


                    // Samples reach the input writer only while recording is true; otherwise the
                    // scaled buffer is only kept in timeSignalIn.
                    if (recording == true)
                    {
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }

                }
            }
        }

        /// <summary>
        /// Producer side: the ASIO driver calls this for each buffer, and it copies the interleaved
        /// input into interleavedSamplesIn before handing that array to the queue read by
        /// processStepSineTestData.
        /// </summary>
        static void AsioOut_AudioAvailable(object sender, AsioAudioAvailableEventArgs e)
        {
            e.GetAsInterleavedSamples(interleavedSamplesIn);
            circularBufferIn.Enqueue(interleavedSamplesIn);
        }

        private static void EqualizationProcessing_ResultsUpdated(object sender, SignalProcessing.Library.ResultsUpdatedArgs e)
        {
            // The leading carriage return moves the cursor to the start of the line, so each
            // update overwrites the previous average count instead of adding lines.
            Console.Write("\rCurrent average: " + e.CurrentAverageNumber + " / " + equalizationSettings.AnalysisFFTSettings.Averages);
        }

        private static void RandomnoiseFFTProcessing_ResultsUpdated(object sender, SignalProcessing.Library.ResultsUpdatedArgs e)
        {
            Console.Write("\rCurrent average: " + e.CurrentAverageNumber + " / " + randomNoiseTestSettings.AnalysisFFTSettings.Averages);
        }

        private static void RandomnoiseCPBSynthesisProcessing_ResultsUpdated(object sender, SignalProcessing.Library.ResultsUpdatedArgs e)
        {
            Console.Write("\rCurrent average: " + e.CurrentAverageNumber + " / " + randomNoiseTestSettings.AnalysisCPBSynthesisSettings.Averages);
        }

        private static void RandomnoiseCPBProcessing_WaitingSettling(object sender, SignalProcessing.Library.WaitingSettlingArgs e)
        {
            // Settling progress uses the same carriage-return overwrite as the average counters.
            Console.Write("\r" + e.CurrentMessage + " - Time elapsed (s): " + e.CurrentTimeElapsed);
        }

        private static void RandomnoiseCPBProcessing_ResultsUpdated(object sender, SignalProcessing.Library.ResultsUpdatedArgs e)
        {
            // firstTime is one shared field, read by this handler and the swept-sine and
            // waveform-streaming CPB handlers. The first call moves off the settling line with a
            // new line, and later calls overwrite the elapsed time in place.
            if (firstTime == true)
            {
                firstTime = false;
                Console.WriteLine("");
                Console.Write("Time elapsed (s): " + e.CurrentTimeElapsed);
            }
            else
                Console.Write("\rTime elapsed (s): " + e.CurrentTimeElapsed);
        }

        private static void SweptsineFFTProcessing_ResultsUpdated(object sender, SignalProcessing.Library.ResultsUpdatedArgs e)
        {
            Console.Write("\rCurrent average: " + e.CurrentAverageNumber + " / " + sweptSineTestSettings.AnalysisFFTSettings.Averages);
        }

        private static void SweptsineCPBSynthesisProcessing_ResultsUpdated(object sender, SignalProcessing.Library.ResultsUpdatedArgs e)
        {
            Console.Write("\rCurrent average: " + e.CurrentAverageNumber + " / " + sweptSineTestSettings.AnalysisCPBSynthesisSettings.Averages);
        }

        private static void SweptsineCPBProcessing_WaitingSettling(object sender, SignalProcessing.Library.WaitingSettlingArgs e)
        {
            Console.Write("\r" + e.CurrentMessage + " - Time elapsed (s): " + e.CurrentTimeElapsed);
        }

        private static void SweptsineCPBProcessing_ResultsUpdated(object sender, SignalProcessing.Library.ResultsUpdatedArgs e)
        {
            if (firstTime == true)
            {
                firstTime = false;
                Console.WriteLine("");
                Console.Write("Time elapsed (s): " + e.CurrentTimeElapsed);
            }
            else
                Console.Write("\rTime elapsed (s): " + e.CurrentTimeElapsed);
        }

        private static void WaveformstreamingFFTProcessing_ResultsUpdated(object sender, SignalProcessing.Library.ResultsUpdatedArgs e)
        {
            Console.Write("\rCurrent average: " + e.CurrentAverageNumber + " / " + waveformStreamingTestSettings.AnalysisFFTSettings.Averages);
        }

        private static void WaveformstreamingCPBSynthesisProcessing_ResultsUpdated(object sender, SignalProcessing.Library.ResultsUpdatedArgs e)
        {
            Console.Write("\rCurrent average: " + e.CurrentAverageNumber + " / " + waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Averages);
        }

        private static void WaveformstreamingCPBProcessing_WaitingSettling(object sender, SignalProcessing.Library.WaitingSettlingArgs e)
        {
            Console.Write("\r" + e.CurrentMessage + " - Time elapsed (s): " + e.CurrentTimeElapsed);
        }

        private static void WaveformstreamingCPBProcessing_ResultsUpdated(object sender, SignalProcessing.Library.ResultsUpdatedArgs e)
        {
            if (firstTime == true)
            {
                firstTime = false;
                Console.WriteLine("");
                Console.Write("Time elapsed (s): " + e.CurrentTimeElapsed);
            }
            else
                Console.Write("\rTime elapsed (s): " + e.CurrentTimeElapsed);
        }

        /// <summary>
        /// Requests 96000 Hz from the selected device and stores the rate the driver then reports
        /// in deviceCapabilities.SampleRate. List.Find returns null when no device is marked
        /// Selected, so the name lookup then throws.
        /// </summary>
        private static void ForceSampleRate()
        {
            driver = AsioDriver.GetAsioDriverByName(Devices.Find(x => x.Selected).ASIODriverName);
            driverExt = new AsioDriverExt(driver);
            driver.SetSampleRate(96000.0);

            // A new AsioDriverExt is built after SetSampleRate so its Capabilities reflect the
            // rate the driver accepted, which may differ from the one requested.
            driverExt = new AsioDriverExt(driver);
            deviceCapabilities.SampleRate = driverExt.Capabilities.SampleRate;

            // The wrapper is released before the COM driver it wraps, and both fields are cleared.
            driverExt.ReleaseDriver();
            driverExt = null;
            driver.ReleaseComAsioDriver();
            driver = null;
        }
        /// <summary>
        /// Estimates a lag in samples: the inverse DFT of the cross spectrum between response and
        /// stimulus gives a correlation sequence, and the index of its largest magnitude is
        /// returned. A peak at index 240 returns 240, and no index is mapped to a negative lag
        /// here.
        /// </summary>
        private static int CalculateInputChannelLatency(Vector<double> response, Vector<double> stimulus)
        {
            Vector<Complex> dftResponse = DFT_Transform.Calculate(response);
            Vector<Complex> dftStimulus = DFT_Transform.Calculate(stimulus);

            Vector<Complex> crossSpectrumBetweenOutRef = CrossSpectrum.Calculate(dftResponse, dftStimulus);

            Vector<double> ir = IDFT_Transform.Calculate(crossSpectrumBetweenOutRef);

            int polarity = 0;
            // The largest magnitude is taken from whichever extreme is bigger, so a negative peak
            // (inverted channel) counts as much as a positive one.
            double maxvalue = Math.Max(Math.Abs(ir.Minimum()), Math.Abs(ir.Maximum()));

            for (int temp = 0; temp < ir.Count; temp++)
            {
                // Exact equality is enough because maxvalue was taken from these same values, and
                // the loop returns the first index that reaches it.
                if (Math.Abs(ir[temp]) == maxvalue)
                {
                    polarity = temp;
                    break;
                }
            }
            return polarity;
        }

        /// <summary>
        /// Per-channel version: each response column is correlated with the one stimulus, and the
        /// peak index of each column goes into the returned array in column order.
        /// </summary>
        private static int[] CalculateInputChannelLatency(Matrix<double> response, Vector<double> stimulus)
        {
            Matrix<Complex> dftResponse = DFT_Transform.Calculate(response);
            Vector<Complex> dftStimulus = DFT_Transform.Calculate(stimulus);

            Matrix<Complex> crossSpectrumBetweenOutRef = CrossSpectrum.Calculate(dftResponse, dftStimulus);

            Matrix<double> ir = IDFT_Transform.Calculate(crossSpectrumBetweenOutRef);

            int[] polarity = new int[response.ColumnCount];
            for (int j = 0; j < response.ColumnCount; j++)
            {
                double maxvalue = Math.Max(Math.Abs(ir.Column(j).Minimum()), Math.Abs(ir.Column(j).Maximum()));

                for (int temp = 0; temp < ir.Column(j).Count; temp++)
                {
                    // Compares with a 1e-7 tolerance instead of exact equality, and the first
                    // matching index wins.
                    if (Math.Abs(Math.Abs(ir.Column(j)[temp]) - maxvalue) <= 0.0000001)
                    {
                        polarity[j] = temp;
                        break;
                    }
                }
            }
            return polarity;
        }

        /// <summary>
        /// Wraps plain arrays as MathNet vectors and delegates to the vector overload.
        /// </summary>
        private static int CalculateInputChannelLatency(double[] response, double[] stimulus)
        {
            int polarity = CalculateInputChannelLatency(Vector<double>.Build.DenseOfArray(response), Vector<double>.Build.DenseOfArray(stimulus));
            return polarity;
        }

        /// <summary>
        /// The 2D array's first index becomes the matrix row, so rows are samples and columns are
        /// channels, the layout the matrix overload expects.
        /// </summary>
        private static int[] CalculateInputChannelLatency(double[,] response, double[] stimulus)
        {
            int[] polarity = CalculateInputChannelLatency(Matrix<double>.Build.DenseOfArray(response), Vector<double>.Build.DenseOfArray(stimulus));
            return polarity;
        }

        /// <summary>
        /// Returns "OK" as soon as any .lic file in userAppDataPath passes every check; otherwise
        /// it returns the message from the last file tried, or the no-file message. Bad Base64, a
        /// failed decryption or an unparsable date throws instead of returning a message.
        /// </summary>
        private static string LicenseCheck()
        {
            string result = "";
            string UUID = "";

            string wmiClass = "Win32_ComputerSystemProduct";
            ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from " + wmiClass);
            // If the query returns several objects, the UUID of the last one is kept.
            foreach (ManagementObject mo in mos.Get())
            {
                UUID = mo["UUID"].ToString();
            }

            DirectoryInfo di = new DirectoryInfo(userAppDataPath);
            FileInfo[] fi = di.GetFiles("*.lic");
            if (fi.Length == 0)
            {
                result = "No license file found.";
                return result;
            }
            else
            {
                foreach (FileInfo licFile in fi)
                {
                    System.IO.StreamReader licStream = new System.IO.StreamReader(licFile.FullName);
                    string cipherText = licStream.ReadToEnd();
                    licStream.Close();
                    string lic = Decrypt(licenseKey, cipherText);
                    // Line feeds are removed and the text is split on carriage returns, so a file
                    // with CRLF or CR line endings and no final line break yields the four fields.
                    // A trailing line break adds an empty fifth field and fails the count check.
                    string[] content = lic.Replace("\n", "").Split('\r');
                    if (content.Length != 4)
                    {
                        result = "Invalid license file format.";
                    }
                    else
                    {
                        // Fields are checked in order: product name, product version, machine
                        // UUID, then expiry date, and the first mismatch sets the message.
                        if (content[0] != Application.ProductName)
                        {
                            result = "License file doesn't correspond to this application.";
                        }
                        else
                        {
                            if (content[1] != Application.ProductVersion)
                            {
                                result = "License file doesn't correspond to this version.";
                            }
                            else
                            {
                                if (content[2] != UUID)
                                {
                                    result = "License file doesn't correspond to this computer.";
                                }
                                else
                                {
                                    DateTime licenseDate = DateTime.ParseExact(content[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                                    DateTime todaysDate = DateTime.Now;
                                    // Only calendar dates are compared, so a license stays valid
                                    // through its expiry date itself.
                                    if (licenseDate.Date < todaysDate.Date)
                                    {
                                        result = "License file has expired.";
                                    }
                                    else
                                    {
                                        result = "OK";
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Decodes the Base64 text and decrypts it with AES, using the default mode and padding of
        /// Aes.Create. The IV is a 16-byte array, the AES block size. The plaintext is read back as
        /// text by a StreamReader over the CryptoStream.
        /// </summary>
        private static string Decrypt(string key, string cipherText)
        {
            byte[] iv = new byte[16];
            byte[] buffer = Convert.FromBase64String(cipherText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = System.Text.Encoding.UTF8.GetBytes(key);
                aes.IV = iv;
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream(buffer))
                {
                    using (CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader((Stream)cryptoStream))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inverse linear interpolation: returns the X at which the line through (X01, Y01) and
        /// (X02, Y02) reaches Y. For example, X 100 to 200 with Y 0 to 10 and Y = 5 gives 150.
        /// Equal Y01 and Y02 divides by zero, giving infinity or NaN.
        /// </summary>
        private static double Interpolate(double X01, double X02, double Y01, double Y02, double Y)
        {
            double result;

            result = (Y - Y01) / (Y02 - Y01) * (X02 - X01) + X01;
            return result;
        }

        /// <summary>
        /// Follows reference links until it reaches a channel that is not an input. For example, if
        /// A's reference is input B and B's reference is output C, it returns C. A channel with no
        /// cross-channel entry falls back to the first active channel, and a reference name missing
        /// from activeChannels throws on the null result.
        /// </summary>
        private static ActiveChannel RecursiveSearch(List<ActiveChannel> activeChannels, List<CrossChannel> crossChannels, string reference)
        {
            ActiveChannel activeReferenceChannel = null;
            if (crossChannels.Find(x => x.RespChannelName == reference) is CrossChannel)
            {
                string referenceOfreference = crossChannels.Find(x => x.RespChannelName == reference).RefChannelName;
                activeReferenceChannel = activeChannels.Find(x => x.ChannelName == referenceOfreference);
                if (activeReferenceChannel.ChannelType == "input")
                {
                    return RecursiveSearch(activeChannels, crossChannels, referenceOfreference);
                }
                else
                {
                    return activeReferenceChannel;
                }
            }
            else
            {
                activeReferenceChannel = activeChannels[0];
                return activeReferenceChannel;
            }
        }

        /// <summary>
        /// Reads the output channel idxOut and input channel idxIn from two WAV files and turns
        /// each into an instantaneous-frequency track. The input track is smoothed, and both tracks
        /// are exported as MAT files. The delay between the tracks is estimated, and then the
        /// frequency profile XML is loaded; if the file is missing, the method prints a message and
        /// returns.
        /// </summary>
        private static void StepSinePostProcessing(string wavOut, int idxOut, string frequencyProfilePath, string wavIn, int idxIn, int movAvgNumber)
        {
            // get the data from wave file: output and input
            WaveFileReader reader = new WaveFileReader(wavOut);
            ISampleProvider sp = reader.ToSampleProvider();
            int nChannels = reader.WaveFormat.Channels;
            // SampleCount counts frames, one sample per channel, so the interleaved float buffer
            // needs nChannels times that length.
            int sampleCount = (int)reader.SampleCount;
            float[] Out = new float[nChannels * sampleCount];
            sp.Read(Out, 0, Out.Length);
            reader.Close();
            reader.Dispose();
            reader = null;
            Vector<double> dataOut = Vector<double>.Build.Dense(sampleCount);
            // Keeps only the samples of channel idxOut; an index at or beyond the channel count
            // leaves dataOut all zeros.
            for (int n = 0; n < Out.Length; n++)
            {
                int chanIdx = n % nChannels;
                int sampleIdx = n / nChannels;
                if (chanIdx == idxOut) dataOut[sampleIdx] = Out[n];
            }

            reader = new WaveFileReader(wavIn);
            sp = reader.ToSampleProvider();
            nChannels = reader.WaveFormat.Channels;
            sampleCount = (int)reader.SampleCount;
            float[] In = new float[nChannels * sampleCount];
            sp.Read(In, 0, In.Length);
            reader.Close();
            reader.Dispose();
            reader = null;
            Vector<double> dataIn = Vector<double>.Build.Dense(sampleCount);
            for (int n = 0; n < In.Length; n++)
            {
                int chanIdx = n % nChannels;
                int sampleIdx = n / nChannels;
                if (chanIdx == idxIn) dataIn[sampleIdx] = In[n];
            }

            // Both signals get the same filter parameters, and the filter is disposed after each
            // call before being used again.
            Vector<double> dataOutFilt = SignalProcessing.Library.Filtering.FIRBandPassFilter(dataOut, 1.0 / 1200.0, 1.0 / 8, 1024);
            SignalProcessing.Library.Filtering.DisposeFIRBandPassFilter();
            Vector<double> dataInFilt = SignalProcessing.Library.Filtering.FIRBandPassFilter(dataIn, 1.0 / 1200.0, 1.0 / 8, 1024);
            SignalProcessing.Library.Filtering.DisposeFIRBandPassFilter();

            // The analytic signal from the Hilbert transform gives each sample a phase, which
            // Atan2 returns wrapped to the range -π to π.
            Vector<Complex> dataOutFiltCX = Hilbert_Transform.Calculate(dataOutFilt, Ipp.Wrapper.HintAlgorithm.Fast);
            Vector<Complex> dataInFiltCX = Hilbert_Transform.Calculate(dataInFilt, Ipp.Wrapper.HintAlgorithm.Fast);

            Vector<double> AngleOut = Vector<double>.Build.Dense(dataOutFiltCX.Count);
            for (int n = 0; n < dataOutFiltCX.Count; n++)
            {
                AngleOut[n] = Math.Atan2(dataOutFiltCX[n].Imaginary, dataOutFiltCX[n].Real);
            }
            Vector<double> AngleIn = Vector<double>.Build.Dense(dataInFiltCX.Count);
            for (int n = 0; n < dataInFiltCX.Count; n++)
            {
                AngleIn[n] = Math.Atan2(dataInFiltCX[n].Imaginary, dataInFiltCX[n].Real);
            }

            // Unwrapping removes the 2π jumps so consecutive phase differences give the true phase
            // advance per sample.
            Vector<double> unwrapAngleOut = Unwrap(AngleOut);
            Vector<double> unwrapAngleIn = Unwrap(AngleIn);

            // Instantaneous frequency is the phase step divided by 2π times the sample period,
            // with 96000 Hz fixed here to match ForceSampleRate. A step of π/48 per sample gives
            // 1000 Hz, and each track is one value shorter than its phase.
            Vector<double> fOut = Vector<double>.Build.Dense(unwrapAngleOut.Count - 1);
            Vector<double> fInMean = Vector<double>.Build.Dense(unwrapAngleIn.Count - 1);
            for (int n = 0; n < fOut.Count; n++)
            {
                fOut[n] = 1 / (2 * Math.PI * (1.0 / 96000.0)) * (unwrapAngleOut[n + 1] - unwrapAngleOut[n]);
            }
            for (int n = 0; n < fInMean.Count; n++)
            {
                fInMean[n] = 1 / (2 * Math.PI * (1.0 / 96000.0)) * (unwrapAngleIn[n + 1] - unwrapAngleIn[n]);
            }

            Vector<double> fInMeanfilt = Vector<double>.Build.Dense(fInMean.Count);
            // Centered moving average over 2 * halfRange + 1 points, so an even movAvgNumber acts
            // like the next odd number below it. With 5, halfRange is 2, and the first point
            // averages indices 0 to 2 only because points outside the track are skipped. A
            // movAvgNumber of 1 or 2 leaves the track unchanged.
            int halfRange = (movAvgNumber - 1) / 2;
            for (int n = 0; n < fInMeanfilt.Count; n++)
            {
                fInMeanfilt[n] = 0;
                int index = 0;
                for (int j = -halfRange; j < halfRange + 1; j++)
                {
                    if (n + j >= 0 && n + j < fInMeanfilt.Count)
                    {
                        fInMeanfilt[n] += fInMean[n + j];
                        index++;
                    }
                }
                fInMeanfilt[n] = fInMeanfilt[n] / index;
            }

            Export.MatlabBinaryArray(fOut, "fOut", Path.Combine(userAppDataPath, "fOut.mat"), false);
            Export.MatlabBinaryArray(fInMeanfilt, "fInMean", Path.Combine(userAppDataPath, "fInMean.mat"), false);

            // Lag in samples between the output frequency track and the smoothed input track,
            // found by CalculateDelay.
            int delay = CalculateDelay(fOut, fInMeanfilt);

            FrequencyProfile frequencyProfile = null;
            if (File.Exists(frequencyProfilePath) == true)
            {
                XmlSerializer fpMemorySerializer = new XmlSerializer(typeof(FrequencyProfile));

                using (StreamReader reader2 = new StreamReader(frequencyProfilePath))
                {
                    // The as cast yields null instead of throwing if the deserialized object is
                    // not a FrequencyProfile.
                    frequencyProfile = fpMemorySerializer.Deserialize(reader2) as FrequencyProfile;
                }
            }
            else
            {
                Console.WriteLine(frequencyProfilePath + " doesn't exist.");
                return;
            }
            double[] rmsOut = new double[frequencyProfile.FrequencySteps.Count];
            Matrix<Complex> fftIn = Matrix<Complex>.Build.Dense(frequencyProfile.FrequencySteps.Count, activeChannels.Count);
        }

        /// <summary>
        /// Phase unwrapping: each step larger than π in magnitude is rounded to a whole number of
        /// turns, and the running total of turns is subtracted from later samples. For example,
        /// [3.0, -3.0] has step -6.0, which is -0.955 turns and rounds to -1, so the second value
        /// becomes -3.0 + 2π = 3.283. The input needs at least two values.
        /// </summary>
        private static Vector<double> Unwrap(Vector<double> x)
        {
            double Cutoff = Math.PI;

            Vector<double> dp = Vector<double>.Build.Dense(x.Count - 1);
            for (int n = 0; n < dp.Count; n++)
            {
                dp[n] = x[n + 1] - x[n];
            }
            Vector<double> dpadj = dp.Divide(2 * Math.PI);
            for (int n = 0; n < dpadj.Count; n++)
            {
                // Steps within half a turn truncate to zero, so a value of exactly ±0.5 never
                // reaches Math.Round, which would round it to the even number.
                if (Math.Abs(dpadj[n]) <= 0.5)
                {
                    if (dpadj[n] >= 0)
                    {
                        dpadj[n] = Math.Floor(dpadj[n]);
                    }
                    else
                    {
                        dpadj[n] = Math.Ceiling(dpadj[n]);
                    }
                }
                dpadj[n] = Math.Round(dpadj[n]);
                // Steps smaller than π in magnitude are always zeroed, whatever the rounding gave.
                if (Math.Abs(dp[n]) < Cutoff)
                {
                    dpadj[n] = 0;
                }
            }

            Vector<double> cumsumdpadj = Vector<double>.Build.Dense(dpadj.Count);
            cumsumdpadj[0] = dpadj[0];
            for (int n = 1; n < dpadj.Count; n++)
            {
                cumsumdpadj[n] = cumsumdpadj[n - 1] + dpadj[n];
            }

            Vector<double> p = Vector<double>.Build.Dense(x.Count);
            p[0] = x[0];
            for (int n = 1; n < x.Count; n++)
            {
                // Sample n is corrected by the turns accumulated through step n - 1, and the first
                // sample is left unchanged.
                p[n] = x[n] - 2 * Math.PI * cumsumdpadj[n - 1];
            }

            return p;
        }

        /// <summary>
        /// Returns the signed circular lag in samples that best aligns y with x. Both are cut to
        /// their common length, rounded down to even, and correlated through the cross spectrum.
        /// The index of the largest magnitude is taken, with the minimum chosen on a tie. Indices
        /// past half the length become negative lags, so with length 1000 a peak at 990 returns
        /// -10.
        /// </summary>
        private static int CalculateDelay(Vector<double> x, Vector<double> y)
        {
            int minLength = Math.Min(x.Count, y.Count);
            if (minLength % 2 == 1)
            {
                minLength = minLength - 1;
            }
            Vector<double> RefSignal = Vector<double>.Build.Dense(minLength);
            Vector<double> RespSignal = Vector<double>.Build.Dense(minLength);
            for (int n = 0; n < minLength; n++)
            {
                RefSignal[n] = x[n];
            }
            for (int n = 0; n < minLength; n++)
            {
                RespSignal[n] = y[n];
            }

            Vector<Complex> dftRefSignal = DFT_Transform.Calculate(RefSignal);
            Vector<Complex> dftRespSignal = DFT_Transform.Calculate(RespSignal);
            Vector<Complex> crossdftSignals = CrossSpectrum.Calculate(dftRefSignal, dftRespSignal);
            Vector<double> ir = IDFT_Transform.Calculate(crossdftSignals);
            int delay = 0;
            double max = Math.Max(Math.Abs(ir.Minimum()), Math.Abs(ir.Maximum()));
            if (max == Math.Abs(ir.Minimum()))
            {
                delay = ir.MinimumIndex();
            }
            else
            {
                delay = ir.MaximumIndex();
            }
            if (delay > minLength / 2)
            {
                delay = delay - minLength;
            }
            return delay;
        }
    }
}
