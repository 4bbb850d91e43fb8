/*
 * Reads interleaved ASIO input blocks on a worker thread, converts each sample to engineering
 * units, packs the active channels into a matrix and optionally streams them to a file.
 * AsioOut_AudioAvailable fills circularBufferIn, and processStepSineTestData drains it while
 * processDataThreadRunning is true. The ResultsUpdated and WaitingSettling handlers pass
 * processing progress on to OnAverageUpdated or OnTimeUpdated. Helper methods estimate channel
 * latency from a cross-correlation peak, check a license file against this machine and assembly,
 * invert a linear interpolation and follow chains of reference channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Providers.LinearAlgebra;
using SignalProcessing.Library;
using System.Globalization;
using System.IO;
using System.Management;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Forms;
using NAudio.Wave;
using System.Runtime.InteropServices;
using MathNet.Numerics.LinearAlgebra.Factorization;
using System.Numerics;
using MathNet.Numerics;
using Hdf5DotNetTools;
using HDF.PInvoke;
using MathNet.Numerics.LinearAlgebra.Solvers;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Midi;
using NAudio.Mixer;
namespace PriraTo
{
    public partial class Engine : IDisposable
    {

        private static int seconds = 10;
        
        /// <summary>
        /// LicenseCheck passes this to Decrypt, where its UTF-8 bytes become the AES key, so its
        /// encoded length must be 16, 24 or 32 bytes.
        /// </summary>
        private static string licenseKey = @"REPLACE_WITH_32_CHAR_LICENSE_KEY";



        /// Threads

        /// <summary>
        /// Methods in charge of dealing with buffered data
        /// </summary>

        private void processStepSineTestData()
        {
            // When the queue is empty the loop retries at once; it keeps polling until
            // processDataThreadRunning is cleared.
            while (processDataThreadRunning)
            {
                if (circularBufferIn.Count != 0)
                {
                    // dataIn is interleaved, with the channel index varying fastest inside each
                    // frame.
                    dataIn = circularBufferIn.Dequeue();

                    // Allocated once, with a row per frame and a column per active input, then
                    // overwritten by every later buffer.
                    if (recdata == null) recdata = Matrix<float>.Build.Dense(deviceCapabilities.BufferSize, activeInputs.Count);

                    var numberOfActiveInputs = 0;
                    // j indexes timeSignalInFloat across the whole buffer and, unlike
                    // numberOfActiveInputs, is not reset per frame, so active samples land
                    // interleaved in frame order.
                    int j = 0;                  

                    //process input data
                    for (int i = 0; i < InputChannels.Count * deviceCapabilities.BufferSize; i++)
                    {

                        // With 4 input channels, i = 9 gives channel 1 and frame (row) 2.
                        int channel = i % InputChannels.Count;

                        int colrec = i / InputChannels.Count;

                        // Scales the raw sample by VMax and divides by Sensitivity/1000; for
                        // example sample 0.5, VMax 10 and Sensitivity 100 give 0.5 * 10 / 0.1 =
                        // 50.
                        timeSignalIn[colrec, channel] = dataIn[i] * InputChannels[channel].VMax / (InputChannels[channel].Sensitivity / 1000);

                        if (InputChannels[channel].IsActive)
                        {

                            // numberOfActiveInputs is the column in the active-only matrix,
                            // counting active channels met so far in this frame.
                            recdata[colrec, numberOfActiveInputs] = (float)timeSignalIn[colrec, channel];
                            timeSignalInFloat[j] = (float)timeSignalIn[colrec, channel];
                            numberOfActiveInputs += 1;
                            j += 1;

                        }

                        // Resetting at the last channel of each frame makes the next frame start
                        // again at column 0.
                        if (channel == InputChannels.Count - 1) numberOfActiveInputs = 0;
                    }

                    if (recording)
                    {
                        // The whole array is written, so its length has to match active inputs
                        // times buffer size.
                        _writerIn.WriteSamples(timeSignalInFloat, 0, timeSignalInFloat.Length);
                    }
                }
            }
        }

        //Callback functions
        private void AsioOut_AudioAvailable(object sender, AsioAudioAvailableEventArgs e)
        {
            // Copies the driver's buffer into interleavedSamplesIn, channel-interleaved, and
            // queues it for processStepSineTestData.
            e.GetAsInterleavedSamples(this.interleavedSamplesIn);
            this.circularBufferIn.Enqueue(interleavedSamplesIn);          
        }


        #region Equalization

        /// <summary>
        /// Reports the current average number against the configured total number of averages.
        /// </summary>
        private void EqualizationProcessing_ResultsUpdated(object sender, ResultsUpdatedArgs e)
        {
            this.OnAverageUpdated(e.CurrentAverageNumber, equalizationSettings.AnalysisFFTSettings.Averages);
        }

        #endregion


        #region RandomNoise

        private void RandomnoiseFFTProcessing_ResultsUpdated(object sender, ResultsUpdatedArgs e)
        {

            this.OnAverageUpdated(e.CurrentAverageNumber, randomNoiseTestSettings.AnalysisFFTSettings.Averages);
        }

        private void RandomnoiseCPBSynthesisProcessing_ResultsUpdated(object sender, ResultsUpdatedArgs e)
        {
            this.OnAverageUpdated(e.CurrentAverageNumber, randomNoiseTestSettings.AnalysisCPBSynthesisSettings.Averages);
        }

        private void RandomnoiseCPBProcessing_WaitingSettling(object sender, WaitingSettlingArgs e)
        {
            // The settling message gets the elapsed-time label appended before it is passed to
            // OnTimeUpdated.
            this.OnTimeUpdated(e.CurrentMessage + " - Time elapsed (s): ", e.CurrentTimeElapsed, 0);
        }

        private void RandomnoiseCPBProcessing_ResultsUpdated(object sender, ResultsUpdatedArgs e)
        {
            this.OnTimeUpdated(@"Time elapsed (s): ", e.CurrentTimeElapsed, 0);
        }

        #endregion


        #region SweptSine

        private void SweptsineFFTProcessing_ResultsUpdated(object sender, ResultsUpdatedArgs e)
        {
            this.OnAverageUpdated(e.CurrentAverageNumber, sweptSineTestSettings.AnalysisFFTSettings.Averages);
        }

        private void SweptsineCPBSynthesisProcessing_ResultsUpdated(object sender, ResultsUpdatedArgs e)
        {
            this.OnAverageUpdated(e.CurrentAverageNumber, sweptSineTestSettings.AnalysisCPBSynthesisSettings.Averages);
        }

        private void SweptsineCPBProcessing_WaitingSettling(object sender, WaitingSettlingArgs e)
        {
            this.OnTimeUpdated(e.CurrentMessage + " - Time elapsed (s): ", e.CurrentTimeElapsed, 0);
        }

        private void SweptsineCPBProcessing_ResultsUpdated(object sender, ResultsUpdatedArgs e)
        {
            this.OnTimeUpdated(@"Time elapsed (s): ", e.CurrentTimeElapsed, 0);
        }


        #endregion


        #region WaveformStreaming

        private void WaveformstreamingFFTProcessing_ResultsUpdated(object sender, ResultsUpdatedArgs e)
        {
            this.OnAverageUpdated(e.CurrentAverageNumber, waveformStreamingTestSettings.AnalysisFFTSettings.Averages);

        }

        private void WaveformstreamingCPBSynthesisProcessing_ResultsUpdated(object sender, ResultsUpdatedArgs e)
        {
            this.OnAverageUpdated(e.CurrentAverageNumber, waveformStreamingTestSettings.AnalysisCPBSynthesisSettings.Averages);
        }

        private void WaveformstreamingCPBProcessing_WaitingSettling(object sender, WaitingSettlingArgs e)
        {
            this.OnTimeUpdated(e.CurrentMessage + " - Time elapsed (s): ", e.CurrentTimeElapsed, 0);

        }

        private void WaveformstreamingCPBProcessing_ResultsUpdated(object sender, ResultsUpdatedArgs e)
        {

            this.OnTimeUpdated(@"Time elapsed (s): ", e.CurrentTimeElapsed, 0);

        }

        #endregion



        /// COMMON METHODS

        private void ForceSampleRate(string installDir)
        {

            // An AsioOut is opened on SelectedDevice and disposed at once, so this process no
            // longer holds that driver instance when the helper starts.
            AsioOut asioOut = new AsioOut(SelectedDevice);
            asioOut.Dispose();
            asioOut = null;

            Process process = new Process();

            // Joined with the platform separator: Mono takes the program's folder (where NAudio is
            // looked for) from the path as given, and '\' is no separator there.
            process.StartInfo.FileName = Path.Combine(installDir, "EA Engine Force Sample Rate.exe");
          
            // Quoting keeps a data path that contains spaces as a single argument.
            process.StartInfo.Arguments = "\"" + userAppDataPath + "\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // Blocks the calling thread until the helper process exits.
            process.WaitForExit();
            process.Close();
            process.Dispose();
            process = null;
        }



        /// <summary>
        /// Estimates the lag in samples by circular cross-correlation: DFT both signals, form the
        /// cross spectrum, inverse-transform it and take the first index with the largest absolute
        /// value. For [0.1, -0.9, 0.9, 0.2] the peak magnitude is 0.9 and index 1 is returned.
        /// </summary>
        private int CalculateInputChannelLatency(Vector<double> response, Vector<double> stimulus)
        {

            Vector<Complex> DFTresponse = DFT_Transform.Calculate(response);
            Vector<Complex> DFTstimulus = DFT_Transform.Calculate(stimulus);

            Vector<Complex> crossSpectrum = CrossSpectrum.Calculate(DFTresponse, DFTstimulus);

            Vector<double> crossCorrelation = IDFT_Transform.Calculate(crossSpectrum);

            int latency = 0;
            // The larger of |minimum| and |maximum| is the peak magnitude, so exact equality below
            // is met by at least one element.
            double max = Math.Max(Math.Abs(crossCorrelation.Minimum()), Math.Abs(crossCorrelation.Maximum()));

            for (int i = 0; i < crossCorrelation.Count; i++)
            {

                if (Math.Abs(crossCorrelation[i]) == max)
                {
                    latency = i;
                    break;
                }

            }
            
            return latency;

        }

        /// <summary>
        /// Each column of response is one channel and gets its own latency against the shared
        /// stimulus.
        /// </summary>
        private int[] CalculateInputChannelLatency(Matrix<double> response, Vector<double> stimulus)
        {

            Matrix<Complex> DFTresponse = DFT_Transform.Calculate(response);
            Vector<Complex> DFTstimulus = DFT_Transform.Calculate(stimulus);

            Matrix<Complex> crossSpectrum = CrossSpectrum.Calculate(DFTresponse, DFTstimulus);

            Matrix<double> crossCorrelation = IDFT_Transform.Calculate(crossSpectrum);

            int[] latencies = new int[response.ColumnCount];

            for (int j = 0; j < response.ColumnCount; j++)
            {
                double max = Math.Max(Math.Abs(crossCorrelation.Column(j).Minimum()), Math.Abs(crossCorrelation.Column(j).Maximum()));

                for (int i = 0; i < crossCorrelation.Column(j).Count; i++)
                {

                    // A 1e-7 tolerance picks the peak; a column with no match keeps the default
                    // latency 0.
                    if (Math.Abs(Math.Abs(crossCorrelation.Column(j)[i]) - max) <= 1e-7)
                    {
                        latencies[j] = i;
                        break;
                    }

                }
            }

            return latencies;

        }

        private int CalculateInputChannelLatency(double[] response, double[] stimulus)
        {

            // Wraps the arrays in dense vectors and uses the vector overload.
            int latency = CalculateInputChannelLatency(Vector<double>.Build.DenseOfArray(response), Vector<double>.Build.DenseOfArray(stimulus));

            return latency;

        }

        private int[] CalculateInputChannelLatency(double[,] response, double[] stimulus)
        {

            // Rows of the two-dimensional array become matrix rows, so each column must hold one
            // channel.
            int[] latencies = CalculateInputChannelLatency(Matrix<double>.Build.DenseOfArray(response), Vector<double>.Build.DenseOfArray(stimulus));

            return latencies;

        }


        /// <summary>
        /// Returns "OK" for the first license file that passes every check; otherwise it returns
        /// the message from the last file checked, or the no-file message.
        /// </summary>
        private string LicenseCheck()
        {
            string retstr = "";

            string processorId = "";

            string wmiClass = "Win32_ComputerSystemProduct";

            ManagementObjectSearcher myScope = new ManagementObjectSearcher("select * from " + wmiClass);

            // If the query yields several objects, the UUID of the last one is kept.
            foreach (ManagementObject queryObj in myScope.Get())
            {
                processorId = queryObj["UUID"].ToString();

            };

            DirectoryInfo appDataPath = new DirectoryInfo(userAppDataPath);
            // Only *.lic files directly in the user data folder are considered.
            FileInfo[] licenses = appDataPath.GetFiles("*.lic");


            if (licenses.Length == 0)
            {
                retstr = "No license file found.";
            }
            else
            {
                foreach (FileInfo license in licenses)
                {

                    StreamReader sr = new StreamReader(license.FullName);

                    string cyphertext = sr.ReadToEnd();
                    sr.Close();

                    string plaintext = Decrypt(licenseKey, cyphertext);

                    // Removing '\n' and splitting on '\r' turns CRLF lines into fields; exactly
                    // four are expected (name, version, UUID, expiry date), so a trailing line
                    // break makes a fifth and fails the format check.
                    var licensefile = plaintext.Replace("\n", "").Split('\r');

                    if (licensefile.Length != 4)
                    {
                        retstr = "Invalid license file format.";
                    }
                    else if (licensefile[0] != Assembly.GetExecutingAssembly().GetName().Name.Replace('_', ' '))
                    {
                        // The assembly name is compared with underscores turned into spaces, so
                        // "My_App" matches a license reading "My App".
                        retstr = "License file doesn't correspond to this application.";
                    }
                    else if (licensefile[1] != Assembly.GetExecutingAssembly().GetName().Version.ToString())
                    {
                        retstr = "License file doesn't correspond to this version.";
                    }
                    else if (licensefile[2] != processorId)
                    {
                        retstr = "License file doesn't correspond to this computer.";
                    }
                    else
                    {
                        // ParseExact throws FormatException unless the date is written as
                        // yyyy-MM-dd.
                        DateTime licenseDate = DateTime.ParseExact(licensefile[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        DateTime currentDate = DateTime.Now;

                        // Only dates are compared, so a license stays valid through the whole of
                        // its expiry day.
                        if (licenseDate.Date < currentDate.Date)
                        {
                            retstr = "License file has expired.";
                        }
                        else
                        {
                            retstr = "OK";
                            // The first valid file ends the search; failures from earlier files
                            // are overwritten.
                            break;
                        }

                    }

                }
            }

            return retstr;

        }

        /// <summary>
        /// Base64-decodes the text, decrypts it with AES using the default mode and padding of
        /// Aes.Create, and reads the result as text. Bad Base64 throws FormatException, and a wrong
        /// key usually fails with CryptographicException on padding.
        /// </summary>
        private string Decrypt(string key, string cipherText)
        {
            //Zero vector
            var iv = new byte[16];

            //convert from base64 string to byte array
            byte[] buffer = Convert.FromBase64String(cipherText);

            //Initialize Rijndael with AES

            using (Aes aes = Aes.Create())
            {
                // The key setter throws if the UTF-8 byte count is not a valid AES key size.
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = iv;

                ICryptoTransform decryptTransform = aes.CreateDecryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream(buffer))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptTransform, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(cryptoStream))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Inverse linear interpolation: returns the X at which the line through (X01, Y01) and
        /// (X02, Y02) reaches Y. With X from 100 to 200, Y from 0 to 10 and Y = 5, the result is
        /// 150; equal Y01 and Y02 divide by zero and give infinity or NaN.
        /// </summary>
        private double Interpolate(double X01, double X02, double Y01, double Y02, double Y)
        {

            return (Y - Y01) / (Y02 - Y01) * (X02 - X01) + X01;

        }

      


        /// <summary>
        /// Follows the RespChannelName to RefChannelName links until it reaches a reference that is
        /// not an input channel and returns that channel. For A (input) referenced to B (input)
        /// referenced to G (output), it returns G.
        /// </summary>
        private ActiveChannel RecursiveSearch(List<ActiveChannel> activeChannels, List<CrossChannel> crossChannels, string reference)
        {

            ActiveChannel referenceChannel = null;

            CrossChannel crossChannel = crossChannels.Find(x => x.RespChannelName == reference);

            if (crossChannel != null)
            {
                string referenceOfreference = crossChannels.Find(x => x.RespChannelName == reference).RefChannelName;

                referenceChannel = activeChannels.Find(x => x.ChannelName == referenceOfreference);

                // If the referenced name is missing from activeChannels, Find returns null and
                // this check throws.
                if (referenceChannel.ChannelType == "input")
                {
                    return RecursiveSearch(activeChannels, crossChannels, referenceOfreference);
                }
                else
                {
                    return referenceChannel;
                }
            }
            else
            {
                // A channel that is nobody's response falls back to the first active channel; an
                // empty list throws here.
                referenceChannel = activeChannels[0];
                return referenceChannel;
            }

        }

    }
}
