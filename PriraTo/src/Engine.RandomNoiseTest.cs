/*
 * Runs a complete random-noise measurement from start to finish. It first checks that all active
 * White and Pink outputs share the same filter settings and that their generated signals are
 * usable. It then plays those signals through an ASIO device while recording every input. Next it
 * trims settling time and device latencies from the recorded and generated files, and interleaves
 * outputs and inputs into one working WAV file. That file is cut into blocks and fed to an FFT,
 * CPB-synthesis or standardized CPB processor, chosen by the measurement mode. The results are
 * converted between displacement, velocity and acceleration units when asked, raised through
 * OnTestResultsAvailable and saved as XML, CSV or MATLAB files. Steps hand data to each other
 * mainly through files under the Working Data folder and through Engine fields, so each step
 * relies on the files the previous one left behind.
 */
using HDF.PInvoke;
using Hdf5DotNetTools;
using MathNet.Numerics.LinearAlgebra;
using NAudio.Wave;
using SignalProcessing.Library;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PriraTo
{
    public partial class Engine
    {
        #region Methods

        #region Measurements

        /// <summary>
        /// The console program's Random_Noise_Test: this test, run on the settings, device and
        /// channels that the console loaded and checked.
        /// </summary>
        internal void RandomNoiseTest(RandomNoiseTestSettings settings, ApplicationSettings appSettings, DeviceCapabilities capabilities, string selectedDevice, string appDataPath,
                                      List<InputChannel> inputs, List<OutputChannel> outputs, IDictionary<int, string> inputsActive, IDictionary<int, string> outputsActive,
                                      string inputsActiveString, List<ActiveChannel> channels, List<CrossChannel> cross, EqualizationSettings eqSettings)
        {
            // Every argument is copied into an Engine field before anything else runs. The private
            // overload and the audio callbacks read the device, the channel lists and the settings
            // from these fields, not from parameters. A second call therefore replaces the whole
            // state of the previous run.
            applicationSettings = appSettings;
            deviceCapabilities = capabilities;
            SelectedDevice = selectedDevice;
            userAppDataPath = appDataPath;
            InputChannels = inputs;
            OutputChannels = outputs;
            activeInputs = inputsActive;
            activeOutputs = outputsActive;
            activeInputsString = inputsActiveString;
            activeChannels = channels;
            crossChannels = cross;
            equalizationSettings = eqSettings;
            // The same settings object is stored in a field and also passed on below. Changes made
            // during the run (durations, analysis flags, averaging time) are made on this shared
            // instance, so the caller sees them afterwards.
            randomNoiseTestSettings = settings;
            // recording is forced to true, so the input-only working file under Working Data is
            // always opened. The settling, latency and concatenation steps later depend on that
            // file existing.
            recording = true;
            // Hands over to the private overload. That overload can return early on validation
            // errors, in which case no device is opened and no file is written.
            RandomNoiseTest(settings);
        }

        /// <summary>
        /// Runs the test in a fixed order: output validation, signal generation, playback and
        /// capture, trimming of settling time and latency, optional latency measurement,
        /// concatenation, analysis and saving. Every validation failure is reported through
        /// OnFeedback as "ERROR" lines ending with "Operation canceled." and returns before the
        /// device starts. After that point no step returns early except the CPB settling check.
        /// </summary>
        private void RandomNoiseTest(RandomNoiseTestSettings randomNoiseTestSettings)
        {
            // Holds the filter settings of the first active noise output. Each later active noise
            // output is compared against these values.
            RandomSettings randomSettingsOutput = new RandomSettings();

            // Stays false until the first active White or Pink output has been seen. That output
            // then becomes the reference for all later ones, whatever its position in the list.
            bool firstRandomSettings = false;

            // Walks every output once, in list order. Order matters only because the first active
            // noise output sets the reference filter values.
            for (int ch = 0; ch < OutputChannels.Count; ch++)
            {
                switch (OutputChannels[ch].SignalType)
                {
                    // White and Pink are the only signal types this test accepts. Both share the
                    // same handling, so a mix of white and pink outputs is allowed as long as
                    // their filter settings agree.
                    case GeneratorSignalType.White:
                    case GeneratorSignalType.Pink:

                        // Inactive noise outputs are left untouched and take no part in the
                        // consistency check.
                        if (OutputChannels[ch].IsActive)
                        {
                            // Each active noise output receives the test duration, so all
                            // generated signals are requested with the same length in time.
                            OutputChannels[ch].Random.Duration = randomNoiseTestSettings.Duration;

                            // First active noise output: its filter flag and both cut-off
                            // frequencies are copied as the reference. No comparison is made for
                            // this one.
                            if (!firstRandomSettings)
                            {
                                randomSettingsOutput.IsFiltered = OutputChannels[ch].Random.IsFiltered;
                                randomSettingsOutput.HiPassFrequency = OutputChannels[ch].Random.HiPassFrequency;
                                randomSettingsOutput.LoPassFrequency = OutputChannels[ch].Random.LoPassFrequency;

                                firstRandomSettings = true;
                            }
                            else
                            {
                                // Every later active noise output must match the reference
                                // exactly: the same IsFiltered value and, when filtered, the same
                                // high-pass and low-pass frequencies. Any difference cancels the
                                // whole test.
                                if (OutputChannels[ch].Random.IsFiltered)
                                {
                                    // A filtered output that follows an unfiltered reference is
                                    // rejected, even if its cut-offs would cover the full band.
                                    if (!randomSettingsOutput.IsFiltered)
                                    {
                                        OnFeedback("ERROR", "Inconsistency between outputs with the random settings. Please check these settings.");
                                        OnFeedback("ERROR", "Operation canceled.");

                                        return;
                                    }
                                    else
                                    {
                                        // Both outputs are filtered, so the cut-offs are compared
                                        // value for value. A reference of 20 Hz / 2000 Hz accepts
                                        // another 20 Hz / 2000 Hz but rejects 20 Hz / 5000 Hz. The
                                        // later analysis trims every result to one band, so a
                                        // single pair of limits has to apply to all outputs.
                                        if (OutputChannels[ch].Random.HiPassFrequency != randomSettingsOutput.HiPassFrequency ||
                                            OutputChannels[ch].Random.LoPassFrequency != randomSettingsOutput.LoPassFrequency)
                                        {
                                            OnFeedback("ERROR", "Inconsistency between outputs with the random settings. Please check these settings.");
                                            OnFeedback("ERROR", "Operation canceled.");

                                            return;
                                        }
                                    }
                                }
                                else
                                {
                                    // An unfiltered output that follows a filtered reference is
                                    // rejected too. The test proceeds only when all active noise
                                    // outputs agree.
                                    if (randomSettingsOutput.IsFiltered)
                                    {
                                        OnFeedback("ERROR", "Inconsistency between outputs with the random settings. Please check these settings.");
                                        OnFeedback("ERROR", "Operation canceled.");

                                        return;
                                    }
                                }
                            }
                        }

                        break;

                    default:

                        // Any other signal type is switched off here. The generator step and every
                        // later IsActive check therefore ignore it, and it gets no column in the
                        // combined file.
                        OutputChannels[ch].IsActive = false;

                        break;
                }
            }

            // PrepareGenerators returns one GenResult per entry of OutputChannels, in the same
            // order. That is why genResults is indexed by output position throughout this method.
            // The flag passed in chooses whether equalization is applied to the generated signals.
            GenResult[] genResults = PrepareGenerators(randomNoiseTestSettings.ApplyEqualization);

            // Only active outputs are checked. Entries for inactive outputs are never inspected
            // here, and later loops skip them by their empty result string.
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                if (OutputChannels[i].IsActive)
                {
                    // A missing equalization file stops the test before the signal checks for that
                    // output. Outputs after it in the list are not checked at all.
                    if (!genResults[i].eqfound)
                    {
                        OnFeedback("ERROR", "The EQ file for " + OutputChannels[i].Name + " doesn't exist.");
                        OnFeedback("ERROR", "Operation canceled.");
                        
                        return;
                    }

                    // A failed generator result is classified by its result text and its peak
                    // value. All three outcomes below end the test.
                    if (!genResults[i].succeed)
                    {
                        // A failed result that still names a .wav file is reported as a peak
                        // overload. The peak is a fraction of full scale, so it is multiplied by
                        // VMax to print volts: a peak of 1.2 with VMax 10 prints "12.00 V. It
                        // exceeds 10 V."
                        if (genResults[i].result.EndsWith(".wav"))
                        {
                            OnFeedback("ERROR", "The output (Output Channel " + (i + 1).ToString() + ") signal maximum peak value is " + (genResults[i].peak * OutputChannels[i].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[i].VMax.ToString() + " V.");
                            OnFeedback("ERROR", "You should reduce the level of this output signal and/or check the equalization results.");
                            OnFeedback("ERROR", "Operation canceled.");
                            
                            return;
                        }
                        else
                        {
                            // Without a .wav path, a peak above 1 (full scale) is still reported
                            // as an overload. Otherwise the result string itself is shown as the
                            // error text, prefixed by the 1-based output channel number.
                            if (genResults[i].peak > 1)
                            {
                                OnFeedback("ERROR", "The output (Output Channel " + (i + 1).ToString() + ") signal maximum peak value is " + (genResults[i].peak * OutputChannels[i].VMax).ToString("0.00") + " V. It exceeds " + OutputChannels[i].VMax.ToString() + " V.");
                                OnFeedback("ERROR", "You should reduce the level of this output signal and/or check the equalization results.");
                                OnFeedback("ERROR", "Operation canceled.");
                            }
                            else
                            {
                                OnFeedback("ERROR", "Error with Output Channel " + (i + 1).ToString() + ":");
                                OnFeedback("ERROR", genResults[i].result);
                                OnFeedback("ERROR", "Operation canceled.");
                            }

                            // Both sub-cases share this return, so no device or file is opened
                            // after any generator error.
                            return;
                        }
                    }
                }
            }

            double duration;

            long length;

            // The first active output serves as the reference for the run time, for the filter
            // band used in every analysis mode, and as the default latency reference. At least one
            // output must be active: with none, FindIndex gives -1 and the next line cannot index
            // genResults.
            int outputIndex = OutputChannels.FindIndex(x => x.IsActive);

            // The generated file of that output is opened only to read its length in frames.
            WaveFileReader waveFileReader = new WaveFileReader(genResults[outputIndex].result);

            // Base duration in seconds from the generated frame count, for example 480000 frames
            // at 48000 Hz gives 10 s. The run therefore follows the first active output's file
            // length, not the settings' duration directly.
            duration = waveFileReader.SampleCount / deviceCapabilities.SampleRate;

            // Extra run time covers four device buffers plus the input and output latencies, which
            // are given in milliseconds, hence the division by 1000. The tail of the signal can
            // then still reach the inputs before capture stops. For example, 5 ms each adds 0.01 s
            // on top of the buffer term.
            duration = duration + 4 * deviceCapabilities.BufferSize / deviceCapabilities.SampleRate +
                deviceCapabilities.InputLatencyTime / 1000.0 + deviceCapabilities.OutputLatencyTime / 1000.0;

            // The reader is closed and released before playback, so the same file can be opened
            // again later for trimming and concatenation.
            waveFileReader.Close();
            waveFileReader.Dispose();
            waveFileReader = null;

            // The processing thread and the buffers it uses are created before the device starts.
            // The thread is running when the first captured block arrives and is stopped only
            // after the timing loop ends.
            processDataThread = new Thread(processRandomNoiseTestData);
            // Scratch matrix for one device buffer of every input channel: buffer length rows by
            // total input count columns, active or not.
            timeSignalIn = new double[deviceCapabilities.BufferSize, InputChannels.Count];
            // Interleaved float buffer that holds one device buffer for the active inputs only.
            // Its size differs from interleavedSamplesIn, which covers all inputs.
            timeSignalInFloat = new float[activeInputs.Count * deviceCapabilities.BufferSize];
            // Queue between the audio callback side and the processing thread. It holds at most
            // 1000 buffers.
            circularBufferIn = new CircularBuffer<float[]>(1000);
            // The flag is set before Start, so the thread sees itself as running from its first
            // check. It is cleared after the timing loop.
            processDataThreadRunning = true;
            processDataThread.Start();

            // Opens the ASIO driver by the selected device name. With InputChannelOffset 0, inputs
            // are counted from the first device input.
            asioOut = new AsioOut(SelectedDevice);
            asioOut.InputChannelOffset = 0;

            // Open new recording file writer (only input signals)
            if (recording)
            {
                // Format of the input working file: 32-bit IEEE float with one channel per active
                // input, so each frame takes 4 bytes per channel. The byte offsets used later for
                // seeking rely on this 4-byte sample size.
                WaveFormat recordingFormatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);

                // Fixed working path under the user data folder. The settling, latency and
                // concatenation steps below all read, rewrite and finally delete this same file.
                string fileRecordingIn = userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav";
                _writerIn = new WaveFileWriter(fileRecordingIn, recordingFormatIn);
            }

            string directoryData = "";
            string fileData = "";

            // Optional user time-data recording, separate from the working file. The three format
            // cases differ only in the extension they search for and build. In every format the
            // capture itself is a temporary WAV file.
            if (randomNoiseTestSettings.Recording)
            {
                switch (randomNoiseTestSettings.TimeDataRecordingSettings.RecordingFileFormatType)
                {
                    case RecordingFileFormatTypes.WAV:

                        // Recordings go into the configured data folder, which is created if it is
                        // missing.
                        directoryData = applicationSettings.DataFolder;

                        if (!Directory.Exists(directoryData))
                            Directory.CreateDirectory(directoryData);

                        // Auto increment picks a number one higher than the highest numeric suffix
                        // among the existing files, so a new recording never overwrites an older
                        // numbered one.
                        if (randomNoiseTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            int max = 0;

                            // Only names of the form Filename_*.wav in the top level of the folder
                            // are considered; subfolders are ignored.
                            var files = Directory.EnumerateFiles(directoryData, randomNoiseTestSettings.TimeDataRecordingSettings.Filename + "_*.wav", SearchOption.TopDirectoryOnly);

                            foreach (var fileName in files)
                            {
                                // The suffix is the text after the last underscore of the full
                                // path, with the extension removed. Underscores earlier in the
                                // folder or file name therefore do not disturb it.
                                string[] words = fileName.Split('_');

                                string num = words[words.GetLength(0) - 1].Replace(".wav", "");

                                // A suffix that is not a number leaves currentNumber at 0. That
                                // still raises max to at least 1 whenever any matching file
                                // exists.
                                int.TryParse(num, out int currentNumber);

                                // For example, existing Test_3.wav and Test_7.wav give max 8, so
                                // the new file is Test_8.wav. With no matching files max stays 0
                                // and Test_0.wav is used.
                                if (currentNumber >= max)
                                    max = currentNumber + 1;
                            }

                            // Without auto increment the plain name is used, which replaces any
                            // earlier recording of the same name once the final copy is made.
                            fileData = directoryData + "\\" + randomNoiseTestSettings.TimeDataRecordingSettings.Filename + "_" + max.ToString() + ".wav";
                        }
                        else
                        {
                            fileData = directoryData + "\\" + randomNoiseTestSettings.TimeDataRecordingSettings.Filename + ".wav";
                        }

                        // Capture goes to a _temp file first, so Test_8.wav becomes
                        // Test_8_temp.wav. The latency step after the run rewrites it and only
                        // then copies it to the final name.
                        fileData = fileData.Replace(".wav", "_temp.wav");

                        break;


                    case RecordingFileFormatTypes.HDF5:

                        // The HDF5 case uses the same folder rule as the WAV case.
                        directoryData = applicationSettings.DataFolder;

                        if (!Directory.Exists(directoryData))
                            Directory.CreateDirectory(directoryData);

                        if (randomNoiseTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            int max = 0;

                            // Same search as in the WAV case, but on .h5 names, so numbering
                            // continues from existing HDF5 files rather than WAV files.
                            var files = Directory.EnumerateFiles(directoryData, randomNoiseTestSettings.TimeDataRecordingSettings.Filename + "_*.h5", SearchOption.TopDirectoryOnly);

                            foreach (var fileName in files)
                            {
                                string[] words = fileName.Split('_');

                                string num = words[words.GetLength(0) - 1].Replace(".h5", "");

                                int.TryParse(num, out int currentNumber);

                                if (currentNumber >= max)
                                    max = currentNumber + 1;
                            }

                            fileData = directoryData + "\\" + randomNoiseTestSettings.TimeDataRecordingSettings.Filename + "_" + max.ToString() + ".h5";
                        }
                        else
                        {
                            fileData = directoryData + "\\" + randomNoiseTestSettings.TimeDataRecordingSettings.Filename + ".h5";
                        }

                        // The capture is always WAV, so the .h5 name is turned into a _temp.wav
                        // name: Test_2.h5 becomes Test_2_temp.wav. The HDF5 file is built from
                        // this WAV after the run, and the WAV is then deleted.
                        fileData = fileData.Replace(".h5", "_temp.wav");

                        break;


                    case RecordingFileFormatTypes.MATLAB:

                        directoryData = applicationSettings.DataFolder;

                        if (!Directory.Exists(directoryData))
                            Directory.CreateDirectory(directoryData);

                        if (randomNoiseTestSettings.TimeDataRecordingSettings.AutoIncrementFilename)
                        {
                            int max = 0;

                            // Same numbering rule, applied to existing .mat files in the data
                            // folder.
                            var files = Directory.EnumerateFiles(directoryData, randomNoiseTestSettings.TimeDataRecordingSettings.Filename + "_*.mat", SearchOption.TopDirectoryOnly);

                            foreach (var fileName in files)
                            {
                                string[] words = fileName.Split('_');

                                string num = words[words.GetLength(0) - 1].Replace(".mat", "");

                                int.TryParse(num, out int currentNumber);

                                if (currentNumber >= max)
                                    max = currentNumber + 1;
                            }

                            fileData = directoryData + "\\" + randomNoiseTestSettings.TimeDataRecordingSettings.Filename + "_" + max.ToString() + ".mat";
                        }
                        else
                        {
                            fileData = directoryData + "\\" + randomNoiseTestSettings.TimeDataRecordingSettings.Filename + ".mat";
                        }

                        // As for HDF5, the capture is a temporary WAV that is converted to a .mat
                        // file after the run.
                        fileData = fileData.Replace(".mat", "_temp.wav");

                        break;
                }

                // Same float format as the working input file: one channel per active input at the
                // device rate.
                WaveFormat fileFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);

                // The writer is created before the device starts, so the first captured block has
                // somewhere to go.
                recordingWriterIn = new WaveFileWriter(fileData, fileFormat);
            }

            // Sets up simultaneous playback of multiplexingWaveProvider and recording of every
            // device input at the device rate. That provider field must be ready before this call;
            // it is cleared in the cleanup below.
            asioOut.InitRecordAndPlayback(multiplexingWaveProvider, InputChannels.Count, (int)deviceCapabilities.SampleRate);

            // Interleaved scratch buffer for all device inputs, not only the active ones, one
            // device buffer long.
            interleavedSamplesIn = new float[InputChannels.Count * deviceCapabilities.BufferSize];

            // Events.
            Stopwatch stopWatch = new Stopwatch();

            // The handler receives each captured block during the run. It is detached again after
            // playback stops, so no block arrives while files are being closed.
            asioOut.AudioAvailable += new EventHandler<AsioAudioAvailableEventArgs>(AsioOut_AudioAvailable);

            // Start processing.
            asioOut.Play();

            // Start the clock.
            stopWatch.Start();

            // Busy loop on the calling thread that keeps reporting elapsed time and any recorded
            // data until the computed duration has passed. The stopwatch decides when the run
            // ends, not the end of the generated file, and the loop never waits between
            // iterations.
            do
            {
                OnTimeUpdated("Time elapsed (s): ", stopWatch.Elapsed.TotalSeconds, duration);
                
                // recdata is forwarded only when present. ToArray hands listeners a new array
                // rather than the live list.
                if (recdata != null) OnTimeDataRecorded(recdata.ToArray());
            }

            while (stopWatch.Elapsed.TotalSeconds < duration);

            // Asks the processing thread to finish, waits one second so it can work through what
            // is queued, and then aborts it in case it is still running.
            processDataThreadRunning = false;

            Thread.Sleep(1000);

            processDataThread.Abort();

            // The final update reports exactly the full duration, so a progress display ends at
            // its end value even if the loop stopped slightly past it.
            OnTimeUpdated("Time elapsed (s): ", duration, duration);

            // The device is stopped only if it is still playing, then the handler is removed and
            // the device disposed. After this no more audio blocks arrive, so the writers below
            // can be closed without losing data or racing the callback.
            if (asioOut != null)
            {
                if (asioOut.PlaybackState != PlaybackState.Stopped)
                {
                    // Stop the clock.
                    stopWatch.Stop();

                    asioOut.Stop();
                }

                asioOut.AudioAvailable -= AsioOut_AudioAvailable;

                // Dispose it.
                asioOut.Dispose();
                asioOut = null;
            }

            // Close playback recording files writer (only input signals)
            if (recording)
            {
                // Closing finalizes the WAV header of the working input file. This must happen
                // before the file is reopened by the settling and latency steps.
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }

            // The generator reader and each per-output provider are closed so the generated files
            // can be opened again and replaced by the trimming steps.
            waveFileReaderGen.Close();
            waveFileReaderGen.Dispose();
            waveFileReaderGen = null;

            // Each provider is cast to WaveFileReader inside a try. Entries of any other type fail
            // the cast and are skipped by the empty catch.
            for (int i = 0; i < waveProviderGen.Length; i++)
            {
                try
                {
                    WaveFileReader waveFileReader1 = (WaveFileReader)waveProviderGen[i];

                    waveFileReader1.Close();
                    waveFileReader1.Dispose();
                }
                catch
                {
                    // do nothing...
                }
            }

            // The provider references are cleared after their files are released, so a later run
            // starts without them.
            waveProviderGen = null;
            multiplexingWaveProvider = null;

            // The user recording writer exists only when recording was requested above, so it is
            // closed only in that case.
            if (randomNoiseTestSettings.Recording)
            {
                recordingWriterIn.Close();
                recordingWriterIn.Dispose();
                recordingWriterIn = null;
            }

            // Settling-time trimming runs only for a non-zero setting. It cuts the same number of
            // leading frames from the input file and from every generated output file, so outputs
            // and inputs stay aligned frame for frame.
            if (applicationSettings.SettlingTime != 0)
            {
                // Removing input start settling time

                int samplesSettlingTime = (int)Math.Ceiling(applicationSettings.SettlingTime * deviceCapabilities.SampleRate);

                // samplesSettlingTime, computed just above, rounds up to whole frames: 0.5 s at
                // 48000 Hz drops 24000 frames, and 0.0001 s at 44100 Hz (4.41 frames) drops 5. The
                // input working file is read completely into memory next.
                WaveFileReader waveFileReaderInputs = new WaveFileReader(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");

                ISampleProvider sampleProviderInputs = waveFileReaderInputs.ToSampleProvider();

                int channelsI = waveFileReaderInputs.WaveFormat.Channels;
                int samplesI = (int)waveFileReaderInputs.SampleCount;

                // The whole file is read at once: channel count times frame count floats,
                // interleaved frame by frame.
                float[] leavingAudioInputs = new float[channelsI * samplesI];

                sampleProviderInputs.Read(leavingAudioInputs, 0, leavingAudioInputs.Length);

                waveFileReaderInputs.Close();
                waveFileReaderInputs.Dispose();
                waveFileReaderInputs = null;

                Matrix<double> inputsMatrix = Matrix<double>.Build.Dense(samplesI, channelsI);

                // De-interleaving maps index i to channel i % channels and frame i / channels.
                // With 2 channels, i = 5 is channel 1 of frame 2.
                for (int i = 0; i < leavingAudioInputs.Length; i++)
                {
                    int channel = i % channelsI;
                    int sample = i / channelsI;

                    inputsMatrix[sample, channel] = leavingAudioInputs[i];
                }

                Vector<double>[] inputsSignals = new Vector<double>[channelsI];

                for (int i = 0; i < channelsI; i++)
                {
                    // Inputs signals
                    inputsSignals[i] = Vector<double>.Build.Dense(samplesI - samplesSettlingTime);

                    // Copies from frame samplesSettlingTime to the end into a shorter vector, so
                    // 480000 frames minus 24000 leaves 456000. The settling length must stay below
                    // the file length, or the vector size becomes zero or negative.
                    inputsMatrix.Column(i).CopySubVectorTo(inputsSignals[i], samplesSettlingTime, 0, samplesI - samplesSettlingTime);
                }

                // All columns have the same trimmed length, so the first one gives the new frame
                // count.
                samplesI = inputsSignals[0].Count;

                // The trimmed file is written with the same float format and the same channel
                // count as the original.
                WaveFormat outputFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, channelsI);

                WaveFileWriter waveWriter = new WaveFileWriter(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs - Reduced.wav", outputFormat);

                float[] sampleFloats = new float[1];

                // Frames are written one channel after another in column order, which restores the
                // interleaved layout.
                for (int i = 0; i < samplesI; i++)
                {
                    for (int ch = 0; ch < channelsI; ch++)
                    {
                        waveWriter.WriteSample((float)inputsSignals[ch][i]);
                    }
                }

                waveWriter.Close();
                waveWriter.Dispose();
                waveWriter = null;

                // Swap files
                File.Delete(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");
                // The trimmed file takes over the original name, so every later step keeps using
                // the same working path.
                File.Move(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs - Reduced.wav", userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");

                // Removing outputs start settling time

                for (int ch = 0; ch < genResults.Length; ch++)
                {
                    // An empty result string marks an output without a generated file. Those
                    // outputs are skipped here and in every later loop over genResults.
                    if (genResults[ch].result != "")
                    {
                        // Each generated file is trimmed exactly like the inputs and with the same
                        // settling frame count, so output frame k and input frame k still describe
                        // the same moment.
                        WaveFileReader waveFileReaderOutputs = new WaveFileReader(genResults[ch].result);

                        ISampleProvider sampleProviderOutputs = waveFileReaderOutputs.ToSampleProvider();

                        int channelsO = waveFileReaderOutputs.WaveFormat.Channels;
                        int samplesO = (int)waveFileReaderOutputs.SampleCount;

                        float[] leavingAudioOutputs = new float[channelsO * samplesO];

                        sampleProviderOutputs.Read(leavingAudioOutputs, 0, leavingAudioOutputs.Length);

                        waveFileReaderOutputs.Close();
                        waveFileReaderOutputs.Dispose();
                        waveFileReaderOutputs = null;

                        Matrix<double> outputsMatrix = Matrix<double>.Build.Dense(samplesO, channelsO);

                        for (int i = 0; i < leavingAudioOutputs.Length; i++)
                        {
                            int channel = i % channelsO;
                            int sample = i / channelsO;

                            outputsMatrix[sample, channel] = leavingAudioOutputs[i];
                        }

                        Vector<double>[] outputsSignals = new Vector<double>[channelsO];

                        for (int i = 0; i < channelsO; i++)
                        {
                            // Outputs signals
                            outputsSignals[i] = Vector<double>.Build.Dense(samplesO - samplesSettlingTime);

                            // Same cut as for the inputs: frames from samplesSettlingTime onward
                            // are kept for each channel of the generated file.
                            outputsMatrix.Column(i).CopySubVectorTo(outputsSignals[i], samplesSettlingTime, 0, samplesO - samplesSettlingTime);
                        }

                        samplesO = outputsSignals[0].Count;

                        WaveFormat outputFormat1 = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, channelsO);

                        // The trimmed copy is written next to the original with " - Reduced.wav"
                        // in place of ".wav", and is then swapped in.
                        WaveFileWriter waveWriter1 = new WaveFileWriter(genResults[ch].result.Replace(".wav", " - Reduced.wav"), outputFormat1);

                        float[] sampleFloats1 = new float[1];

                        for (int i = 0; i < samplesO; i++)
                        {
                            for (int ch1 = 0; ch1 < channelsO; ch1++)
                            {
                                waveWriter1.WriteSample((float)outputsSignals[ch1][i]);
                            }
                        }

                        waveWriter1.Close();
                        waveWriter1.Dispose();
                        waveWriter1 = null;

                        // Swap files
                        File.Delete(genResults[ch].result);
                        // The generated file path is reused, so every later reader of
                        // genResults[ch].result sees the trimmed signal.
                        File.Move(genResults[ch].result.Replace(".wav", " - Reduced.wav"), genResults[ch].result);
                    }
                }
            }

            // The user recording has only the input latency removed. The working file below has
            // both input and output latency removed, because it has to line up with the generated
            // outputs.
            if (randomNoiseTestSettings.Recording)
            {
                OnFeedback("INFO", "Removing input latency (device characteristics) from inputs (time data recording)...");

                waveFileReader = new WaveFileReader(fileData);

                // Frames kept are the total frame count minus InputLatency frames.
                int samples = (int)waveFileReader.SampleCount - deviceCapabilities.InputLatency;

                ISampleProvider sampleProvider = waveFileReader.ToSampleProvider();

                // Skips InputLatency frames by seeking in bytes: 4 bytes per float times the
                // channel count per frame. With 2 active inputs and a latency of 256 frames that
                // is 2048 bytes.
                waveFileReader.Position = 4 * activeInputs.Count * deviceCapabilities.InputLatency;

                WaveFormat fileFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);

                // The trimmed data goes to a _temp2.wav sibling, for example Test_8_temp2.wav, and
                // then replaces the _temp file.
                WaveFileWriter recordingWriterIn_temp2 = new WaveFileWriter(fileData.Replace("_temp.wav", "_temp2.wav"), fileFormat);

                float[] sampleFloats2 = new float[activeInputs.Count];

                // Each iteration reads one frame (one float per active input) and writes it back
                // in the same channel order.
                for (int i = 0; i < samples; i++)
                {
                    sampleProvider.Read(sampleFloats2, 0, activeInputs.Count);

                    for (int j = 0; j < activeInputs.Count; j++)
                    {
                        recordingWriterIn_temp2.WriteSample(sampleFloats2[j]);
                    }
                }

                recordingWriterIn_temp2.Close();
                recordingWriterIn_temp2.Dispose();
                recordingWriterIn_temp2 = null;

                waveFileReader.Close();
                waveFileReader.Dispose();
                waveFileReader = null;

                // The original temp file is deleted, the trimmed copy is copied into its place,
                // and the _temp2 file is then removed.
                File.Delete(fileData);
                File.Copy(fileData.Replace("_temp.wav", "_temp2.wav"), fileData, true);
                File.Delete(fileData.Replace("_temp.wav", "_temp2.wav"));

                // For WAV the temp file only needs renaming: it is copied to the final name,
                // replacing any existing file, and then deleted. fileData then holds the final
                // name.
                if (randomNoiseTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.WAV)
                {
                    // Copy data to the file

                    File.Copy(fileData, fileData.Replace("_temp.wav", ".wav"), true);
                    File.Delete(fileData);
                    
                    fileData = fileData.Replace("_temp.wav", ".wav");
                }

                // HDF5: the whole trimmed capture is loaded into a frames-by-channels matrix
                // before anything is written to the new file.
                if (randomNoiseTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.HDF5)
                {
                    // Copy file format to HDF5

                    WaveFileReader dataReader = new WaveFileReader(fileData);

                    samples = (int)dataReader.SampleCount;
                    
                    sampleProvider = dataReader.ToSampleProvider();
                    
                    Matrix<float> inputSignals = Matrix<float>.Build.Dense(samples, activeInputs.Count);

                    sampleFloats2 = new float[activeInputs.Count];

                    for (int i = 0; i < samples; i++)
                    {
                        sampleProvider.Read(sampleFloats2, 0, activeInputs.Count);

                        for (int ch = 0; ch < activeInputs.Count; ch++)
                        {
                            inputSignals[i, ch] = sampleFloats2[ch];
                        }
                    }

                    // Opens the HDF5 library, then creates the .h5 file (truncating any existing
                    // one) and a "time_data" group. The group carries the sampling frequency as an
                    // attribute.
                    H5.open();

                    h5fileId = H5F.create(fileData.Replace("_temp.wav", ".h5"), H5F.ACC_TRUNC);

                    h5datagroupId = H5G.create(h5fileId, "time_data", H5P.DEFAULT, H5P.DEFAULT, H5P.DEFAULT);

                    Hdf5.WriteAttribute(h5datagroupId, "sampling_frequency", deviceCapabilities.SampleRate, null);

                    // One-dimensional datasets, one per input, each as long as the frame count.
                    // The chunk size equals the full length, so each dataset is stored as a single
                    // chunk.
                    rank = 1;

                    currentDims = new ulong[rank];
                    maxDims = new ulong[rank];

                    currentDims[0] = (ulong)samples;
                    maxDims[0] = currentDims[0];

                    // The same dataspace and creation property list serve every dataset created
                    // below.
                    h5spaceId = H5S.create_simple(rank, currentDims, maxDims);

                    h5propId = H5P.create(H5P.DATASET_CREATE);

                    int status = H5P.set_chunk(h5propId, rank, currentDims);

                    // index counts active inputs and selects the matrix column. The active entries
                    // of InputChannels, in list order, must therefore match the column order of
                    // the recording.
                    int index = 0;

                    for (int i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            // Datasets are named input_1, input_2 and so on by active position,
                            // not by device channel number, and are stored as native 32-bit
                            // floats.
                            h5datasetId = H5D.create(h5datagroupId, "input_" + (index + 1).ToString(), H5T.NATIVE_FLOAT, h5spaceId, H5P.DEFAULT, h5propId);

                            // The column is copied to an array and pinned so its address stays
                            // fixed while the native write reads it. The handle is freed right
                            // after the write.
                            GCHandle dataHandle = GCHandle.Alloc(inputSignals.Column(index).ToArray(), GCHandleType.Pinned);

                            status = H5D.write(h5datasetId, H5T.NATIVE_FLOAT, H5S.ALL, H5S.ALL, H5P.DEFAULT, dataHandle.AddrOfPinnedObject());

                            dataHandle.Free();

                            // Channel metadata (name, sensitivity, unit, calibration date, dB
                            // reference) is attached as attributes named for the dataset and
                            // written on the group.
                            Hdf5.WriteAttribute(h5datagroupId, "input_name", InputChannels[i].Name, "input_" + (index + 1).ToString());

                            Hdf5.WriteAttribute(h5datagroupId, "sensitivity", InputChannels[i].Sensitivity, "input_" + (index + 1).ToString());

                            Hdf5.WriteAttribute(h5datagroupId, "sensitivity_unit", InputChannels[i].SensitivityUnit, "input_" + (index + 1).ToString());

                            Hdf5.WriteAttribute(h5datagroupId, "calibration_date", InputChannels[i].CalibrationDate.ToString(), "input_" + (index + 1).ToString());

                            Hdf5.WriteAttribute(h5datagroupId, "dB_ref", InputChannels[i].dBRef, "input_" + (index + 1).ToString());

                            H5D.close(h5datasetId);

                            index++;
                        }
                    }

                    // Closes group, file and library in reverse order of opening, before the
                    // temporary WAV is deleted.
                    H5G.close(h5datagroupId);

                    H5F.close(h5fileId);

                    H5.close();

                    dataReader.Close();
                    dataReader.Dispose();
                    dataReader = null;

                    File.Delete(fileData);

                    // fileData now names the final .h5 file instead of the temporary WAV.
                    fileData = fileData.Replace("_temp.wav", ".h5");
                }

                // MATLAB: the same load into a frames-by-channels matrix, then the matrix is
                // written to a .mat file.
                if (randomNoiseTestSettings.TimeDataRecordingSettings.RecordingFileFormatType == RecordingFileFormatTypes.MATLAB)
                {
                    // Copy file format to MATLAB (.mat)

                    WaveFileReader dataReader = new WaveFileReader(fileData);

                    samples = (int)dataReader.SampleCount;
                    
                    sampleProvider = dataReader.ToSampleProvider();
                    
                    Matrix<float> inputSignals = Matrix<float>.Build.Dense(samples, activeInputs.Count);

                    sampleFloats2 = new float[activeInputs.Count];

                    for (int i = 0; i < samples; i++)
                    {
                        sampleProvider.Read(sampleFloats2, 0, activeInputs.Count);

                        for (int ch = 0; ch < activeInputs.Count; ch++)
                        {
                            inputSignals[i, ch] = sampleFloats2[ch];
                        }
                    }

                    // The variable name is the file name without "_temp.wav", so Test_8_temp.wav
                    // stores a matrix named Test_8 in Test_8.mat.
                    FileInfo file = new FileInfo(fileData);

                    // MATLAB binary format
                    Export.MatlabBinaryMatrix(inputSignals, file.Name.Replace("_temp.wav", ""), fileData.Replace("_temp.wav", ".mat"), false);

                    dataReader.Close();
                    dataReader.Dispose();
                    dataReader = null;

                    // The temporary WAV is removed and fileData points at the .mat file.
                    File.Delete(fileData);

                    fileData = fileData.Replace("_temp.wav", ".mat");
                }
            }

            // The working input file is now trimmed by both device latencies, so that input frame
            // k lines up with generated frame k when the files are combined.
            OnFeedback("INFO", "Removing input & output latencies (device characteristics) from inputs...");

            WaveFileReader waveFileReader1inputs = new WaveFileReader(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");

            ISampleProvider iSampleProviderInputsSignals = waveFileReader1inputs.ToSampleProvider();

            long samples1inputs = waveFileReader1inputs.SampleCount;

            // Reading starts after InputLatency plus OutputLatency frames. With 2 inputs and 256 +
            // 256 frames that is 4 * 2 * 512 = 4096 bytes.
            waveFileReader1inputs.Position = 4 * activeInputs.Count * (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency);

            WaveFormat fileFormat1inputs = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);

            WaveFileWriter recordingWriter_temp2inputs = new WaveFileWriter(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs - Latencies removed.wav", fileFormat1inputs);

            float[] sampleFloats1inputs = new float[activeInputs.Count];

            // Copies the remaining frames one at a time, so the new file is exactly the two
            // latencies shorter.
            for (int i = 0; i < samples1inputs - (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency); i++)
            {
                iSampleProviderInputsSignals.Read(sampleFloats1inputs, 0, activeInputs.Count);

                for (int j = 0; j < activeInputs.Count; j++)
                {
                    recordingWriter_temp2inputs.WriteSample(sampleFloats1inputs[j]);
                }
            }

            recordingWriter_temp2inputs.Close();
            recordingWriter_temp2inputs.Dispose();
            recordingWriter_temp2inputs = null;

            waveFileReader1inputs.Close();
            waveFileReader1inputs.Dispose();
            waveFileReader1inputs = null;

            File.Delete(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");
            // The trimmed file takes the working name again, replacing the untrimmed one.
            File.Move(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs - Latencies removed.wav", userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");

            // Remove any additional delay included between inputs and outputs (device characteristics) in order to allign inputs and outputs signals

            if (randomNoiseTestSettings.MeasureAndRemoveExtraLatency)
            {
                // Only the message differs by mode; the measurement below is the same for every
                // mode.
                if (randomNoiseTestSettings.MeasurementModeType == MeasurementModeTypes.FRF || randomNoiseTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra)
                {
                    OnFeedback("INFO", "Calculating and removing latency between inputs and their associated reference channel");
                    OnFeedback("INFO", "(or the first active output when no reference exists)...");
                }
                else
                {
                    OnFeedback("INFO", "Calculating and removing latency between inputs and the first active output...");
                }

                // Reused for every response/reference pair: firstInputs holds an excerpt of all
                // active inputs interleaved, and firstOutputs one reference channel.
                float[] firstInputs, firstOutputs;

                // This reader is shared by every pair and is rewound before each excerpt is read.
                WaveFileReader waveFileReaderInputs = new WaveFileReader(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");

                ISampleProvider sampleProviderInputs = waveFileReaderInputs.ToSampleProvider();

                // One latency in frames per active input, in the column order of the input working
                // file.
                int[] outputsLatencies = new int[activeInputs.Count];

                // Counts the inputs handled so far. It serves as the input column used, as the
                // slot in outputsLatencies, and as the index into activeInputsString.
                int inputCount = 0;

                // Each active channel is treated as a response. Channels named in crossChannels
                // use their own reference, and the others fall back to the first active output.
                for (int i = 0; i < activeChannels.Count; i++)
                {
                    if (crossChannels != null)
                    {
                        // A cross definition exists for this channel when some entry's RespId
                        // equals its Id. The response and reference names are then taken from that
                        // entry.
                        if (crossChannels.Find(x => x.RespId == activeChannels[i].Id) != null)
                        {
                            string response = crossChannels.Find(x => x.RespId == activeChannels[i].Id).RespChannelName;

                            string reference = crossChannels.Find(x => x.RespId == activeChannels[i].Id).RefChannelName;

                            ActiveChannel respChannel = activeChannels.Find(x => x.ChannelName == response);

                            ActiveChannel refChannel = activeChannels.Find(x => x.ChannelName == reference);

                            // Input response with an output reference: the input is compared
                            // against that output's generated file.
                            if (respChannel.ChannelType == "input" && refChannel.ChannelType == "output")
                            {
                                // ChannelNumber is 1-based, so channel number 1 selects
                                // genResults[0].
                                WaveFileReader waveFileReaderOutputs = new WaveFileReader(genResults[refChannel.ChannelNumber - 1].result);

                                ISampleProvider sampleProviderOutputs = waveFileReaderOutputs.ToSampleProvider();

                                // Only the overlap of the two files can be compared, so the
                                // shorter length is used.
                                length = Math.Min(waveFileReaderInputs.SampleCount, waveFileReaderOutputs.SampleCount);

                                // seconds caps the excerpt: longer recordings are cut to seconds
                                // times the sampling rate frames. The input excerpt is that many
                                // frames for every active input.
                                if (length / deviceCapabilities.SampleRate > seconds)
                                {
                                    firstInputs = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    firstOutputs = new float[seconds * (int)deviceCapabilities.SampleRate];
                                }
                                else
                                {
                                    // Shorter excerpts are made even by dropping one frame, so
                                    // 100001 frames become 100000 and an already even length is
                                    // kept.
                                    if (length % 2 != 0)
                                    {
                                        firstInputs = new float[activeInputs.Count * (length - 1)];
                                        firstOutputs = new float[length - 1];
                                    }
                                    else
                                    {
                                        firstInputs = new float[activeInputs.Count * length];
                                        firstOutputs = new float[length];
                                    }
                                }

                                // Both excerpts start at frame 0. The input reader is rewound
                                // because the previous pair moved it forward.
                                waveFileReaderInputs.Position = 0;

                                sampleProviderInputs.Read(firstInputs, 0, firstInputs.Length);
                                sampleProviderOutputs.Read(firstOutputs, 0, firstOutputs.Length);

                                waveFileReaderOutputs.Close();
                                waveFileReaderOutputs.Dispose();
                                waveFileReaderOutputs = null;

                                // Both vectors have the excerpt length in frames, taken from the
                                // reference excerpt.
                                Vector<double> firstInput = Vector<double>.Build.Dense(firstOutputs.Length);
                                Vector<double> firstOutput = Vector<double>.Build.Dense(firstOutputs.Length);

                                // Keeps only column inputCount of the interleaved excerpt. With 3
                                // inputs and inputCount 1, indices 1, 4, 7 and so on are used.
                                for (int i1 = 0; i1 < firstInputs.Length; i1++)
                                {
                                    int channel = i1 % activeInputs.Count;
                                    int sample = i1 / activeInputs.Count;

                                    if (channel == inputCount)
                                        firstInput[sample] = firstInputs[i1];
                                }

                                for (int i1 = 0; i1 < firstOutputs.Length; i1++)
                                {
                                    firstOutput[i1] = firstOutputs[i1];
                                }

                                // CalculateInputChannelLatency receives the input and the
                                // reference excerpt of equal length, and its integer result is
                                // stored as this input's latency in frames.
                                outputsLatencies[inputCount] = CalculateInputChannelLatency(firstInput, firstOutput);

                                // A full collection runs after each pair, releasing the large
                                // excerpt arrays before the next pair allocates new ones.
                                GC.Collect();

                                OnFeedback("RESULT", "Latency for " + response + " / " + reference + " (samples): " + outputsLatencies[inputCount].ToString());

                                // Maps the column position to a device channel: with
                                // activeInputsString "1, 3, 4" and inputCount 1, ichannel is 3 and
                                // InputChannels[2] receives the latency.
                                int ichannel = int.Parse(activeInputsString.Split(',')[inputCount].Trim());

                                // Stored on the channel, so a later run without measurement uses
                                // it through the else branch further down.
                                InputChannels[ichannel - 1].Latency = outputsLatencies[inputCount];

                                inputCount++;
                            }

                            // Input response with an input reference: the reference is replaced by
                            // the channel that RecursiveSearch returns for the reference name, and
                            // the message uses that channel's name.
                            if (respChannel.ChannelType == "input" && refChannel.ChannelType == "input")
                            {
                                refChannel = RecursiveSearch(activeChannels, crossChannels, reference);

                                reference = refChannel.ChannelName;

                                // The resolved channel's 1-based ChannelNumber selects a generated
                                // file, and the input is aligned against that file.
                                WaveFileReader waveFileReaderInputsReference = new WaveFileReader(genResults[refChannel.ChannelNumber - 1].result);

                                ISampleProvider sampleProviderInputsReference = waveFileReaderInputsReference.ToSampleProvider();

                                // Same excerpt rules as in the output-reference case: limited to
                                // the shorter file, capped at seconds, and made even when shorter.
                                length = Math.Min(waveFileReaderInputs.SampleCount, waveFileReaderInputsReference.SampleCount);

                                if (length / deviceCapabilities.SampleRate > seconds)
                                {
                                    firstInputs = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    firstOutputs = new float[seconds * (int)deviceCapabilities.SampleRate];
                                }
                                else
                                {
                                    if (length % 2 != 0)
                                    {
                                        firstInputs = new float[activeInputs.Count * (length - 1)];
                                        firstOutputs = new float[length - 1];
                                    }
                                    else
                                    {
                                        firstInputs = new float[activeInputs.Count * length];
                                        firstOutputs = new float[length];
                                    }
                                }

                                waveFileReaderInputs.Position = 0;

                                sampleProviderInputs.Read(firstInputs, 0, firstInputs.Length);
                                sampleProviderInputsReference.Read(firstOutputs, 0, firstOutputs.Length);

                                waveFileReaderInputsReference.Close();
                                waveFileReaderInputsReference.Dispose();
                                waveFileReaderInputsReference = null;

                                Vector<double> firstInput = Vector<double>.Build.Dense(firstOutputs.Length);
                                Vector<double> firstOutput = Vector<double>.Build.Dense(firstOutputs.Length);

                                for (int i1 = 0; i1 < firstInputs.Length; i1++)
                                {
                                    int channel = i1 % activeInputs.Count;
                                    int sample = i1 / activeInputs.Count;

                                    if (channel == inputCount)
                                        firstInput[sample] = firstInputs[i1];
                                }

                                for (int i1 = 0; i1 < firstOutputs.Length; i1++)
                                {
                                    firstOutput[i1] = firstOutputs[i1];
                                }

                                // As above, the resulting frame delay is stored for the current
                                // input column and then on its device channel.
                                outputsLatencies[inputCount] = CalculateInputChannelLatency(firstInput, firstOutput);

                                GC.Collect();

                                OnFeedback("RESULT", "Latency for " + response + " / " + reference + " (samples): " + outputsLatencies[inputCount].ToString());

                                int ichannel = int.Parse(activeInputsString.Split(',')[inputCount].Trim());

                                InputChannels[ichannel - 1].Latency = outputsLatencies[inputCount];

                                inputCount++;
                            }

                            // Output against output needs no alignment. inputCount is not
                            // advanced, because no input column is involved.
                            if (respChannel.ChannelType == "output" && refChannel.ChannelType == "output")
                            {
                                // no need to calculate
                            }
                        }
                        else
                        {
                            // No cross definition exists for this channel, so an input response is
                            // aligned against the first active output.
                            ActiveChannel respChannel = activeChannels[i];

                            if (respChannel.ChannelType == "input")
                            {
                                // outputIndex is the first active output found before playback.
                                WaveFileReader waveFileReaderOutputs = new WaveFileReader(genResults[outputIndex].result);

                                ISampleProvider sampleProviderOutputs = waveFileReaderOutputs.ToSampleProvider();

                                length = Math.Min(waveFileReaderInputs.SampleCount, waveFileReaderOutputs.SampleCount);

                                if (length / deviceCapabilities.SampleRate > seconds)
                                {
                                    firstInputs = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    firstOutputs = new float[seconds * (int)deviceCapabilities.SampleRate];
                                }
                                else
                                {
                                    if (length % 2 != 0)
                                    {
                                        firstInputs = new float[activeInputs.Count * (length - 1)];
                                        firstOutputs = new float[length - 1];
                                    }
                                    else
                                    {
                                        firstInputs = new float[activeInputs.Count * length];
                                        firstOutputs = new float[length];
                                    }
                                }

                                waveFileReaderInputs.Position = 0;

                                sampleProviderInputs.Read(firstInputs, 0, firstInputs.Length);
                                sampleProviderOutputs.Read(firstOutputs, 0, firstOutputs.Length);

                                waveFileReaderOutputs.Close();
                                waveFileReaderOutputs.Dispose();
                                waveFileReaderOutputs = null;

                                Vector<double> firstInput = Vector<double>.Build.Dense(firstOutputs.Length);
                                Vector<double> firstOutput = Vector<double>.Build.Dense(firstOutputs.Length);

                                for (int i1 = 0; i1 < firstInputs.Length; i1++)
                                {
                                    int channel = i1 % activeInputs.Count;
                                    int sample = i1 / activeInputs.Count;

                                    if (channel == inputCount)
                                        firstInput[sample] = firstInputs[i1];
                                }

                                for (int i1 = 0; i1 < firstOutputs.Length; i1++)
                                {
                                    firstOutput[i1] = firstOutputs[i1];
                                }

                                outputsLatencies[inputCount] = CalculateInputChannelLatency(firstInput, firstOutput);

                                GC.Collect();

                                // The message names the first entry of activeOutputs as the
                                // reference.
                                OnFeedback("RESULT", "Latency for " + respChannel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + outputsLatencies[inputCount].ToString());

                                int ichannel = int.Parse(activeInputsString.Split(',')[inputCount].Trim());

                                InputChannels[ichannel - 1].Latency = outputsLatencies[inputCount];

                                inputCount++;
                            }

                            // Outputs without a cross definition are left as they are and do not
                            // use up an input column.
                            if (respChannel.ChannelType == "output")
                            {
                                // no need to calculate
                            }
                        }
                    }
                    else
                    {
                        // With no cross definitions at all, every input is aligned against the
                        // first active output, exactly as in the fallback above.
                        ActiveChannel respChannel = activeChannels[i];

                        if (respChannel.ChannelType == "input")
                        {
                            // The same first active output file is reopened for each input,
                            // because each read consumes it from the start.
                            WaveFileReader waveFileReaderOutputs = new WaveFileReader(genResults[outputIndex].result);

                            ISampleProvider sampleProviderOutputs = waveFileReaderOutputs.ToSampleProvider();

                            length = Math.Min(waveFileReaderInputs.SampleCount, waveFileReaderOutputs.SampleCount);

                            if (length / deviceCapabilities.SampleRate > seconds)
                            {
                                firstInputs = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                firstOutputs = new float[seconds * (int)deviceCapabilities.SampleRate];
                            }
                            else
                            {
                                if (length % 2 != 0)
                                {
                                    firstInputs = new float[activeInputs.Count * (length - 1)];
                                    firstOutputs = new float[length - 1];
                                }
                                else
                                {
                                    firstInputs = new float[activeInputs.Count * length];
                                    firstOutputs = new float[length];
                                }
                            }

                            waveFileReaderInputs.Position = 0;

                            sampleProviderInputs.Read(firstInputs, 0, firstInputs.Length);
                            sampleProviderOutputs.Read(firstOutputs, 0, firstOutputs.Length);

                            waveFileReaderOutputs.Close();
                            waveFileReaderOutputs.Dispose();
                            waveFileReaderOutputs = null;

                            Vector<double> firstInput = Vector<double>.Build.Dense(firstOutputs.Length);
                            Vector<double> firstOutput = Vector<double>.Build.Dense(firstOutputs.Length);

                            for (int i1 = 0; i1 < firstInputs.Length; i1++)
                            {
                                int channel = i1 % activeInputs.Count;
                                int sample = i1 / activeInputs.Count;

                                if (channel == inputCount)
                                    firstInput[sample] = firstInputs[i1];
                            }

                            for (int i1 = 0; i1 < firstOutputs.Length; i1++)
                            {
                                firstOutput[i1] = firstOutputs[i1];
                            }

                            outputsLatencies[inputCount] = CalculateInputChannelLatency(firstInput, firstOutput);

                            GC.Collect();

                            OnFeedback("RESULT", "Latency for " + respChannel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + outputsLatencies[inputCount].ToString());

                            int ichannel = int.Parse(activeInputsString.Split(',')[inputCount].Trim());

                            InputChannels[ichannel - 1].Latency = outputsLatencies[inputCount];

                            inputCount++;
                        }

                        if (respChannel.ChannelType == "output")
                        {
                            // no need to calculate
                        }
                    }
                }

                // The shared input reader is closed once every pair has been handled.
                waveFileReaderInputs.Close();
                waveFileReaderInputs.Dispose();
                waveFileReaderInputs = null;

                // Latency compensation

                waveFileReaderInputs = new WaveFileReader(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");

                // The full working input file is reloaded for compensation, this time completely
                // rather than as an excerpt.
                sampleProviderInputs = waveFileReaderInputs.ToSampleProvider();

                // Frame count of the whole file; each column loses its own latency from this count
                // below.
                int inputLength = (int)waveFileReaderInputs.SampleCount;

                firstInputs = new float[activeInputs.Count * inputLength];

                sampleProviderInputs.Read(firstInputs, 0, firstInputs.Length);

                waveFileReaderInputs.Close();
                waveFileReaderInputs.Dispose();
                waveFileReaderInputs = null;

                // Frames-by-active-inputs matrix, filled by de-interleaving with the same i %
                // channels rule.
                Matrix<double> inputSignals1 = Matrix<double>.Build.Dense(inputLength, activeInputs.Count);

                for (int i = 0; i < firstInputs.Length; i++)
                {
                    int channel = i % activeInputs.Count;
                    int sample = i / activeInputs.Count;

                    inputSignals1[sample, channel] = firstInputs[i];
                }

                Vector<double>[] outputsSignals = new Vector<double>[activeInputs.Count];

                for (int i = 0; i < activeInputs.Count; i++)
                {
                    // Inputs signals
                    outputsSignals[i] = Vector<double>.Build.Dense(inputLength - outputsLatencies[i]);

                    // Each input column drops its own latency from the start. For example,
                    // latencies of 10 and 25 frames on 48000 frames leave columns of 47990 and
                    // 47975.
                    inputSignals1.Column(i).CopySubVectorTo(outputsSignals[i], outputsLatencies[i], 0, inputLength - outputsLatencies[i]);
                }

                // The common length is the shortest trimmed column (47975 in that example), so
                // every frame written has a value in every input column.
                length = outputsSignals[0].Count;

                for (int i = 1; i < activeInputs.Count; i++)
                {
                    length = Math.Min(length, outputsSignals[i].Count);
                }

                // Concatenate samples

                WaveFileReader[] waveFileReaderOutputs1 = new WaveFileReader[OutputChannels.Count];
                // One reader and one sample provider per output position. Entries for outputs
                // without a file stay null and are never read.
                ISampleProvider[] sampleProvidersOutputs = new ISampleProvider[OutputChannels.Count];

                OnFeedback("INFO", "Concatenating inputs & outputs in the same file...");

                // If outputs are shorter than inputs, lengths are equalized.

                for (int i = 0; i < genResults.Length; i++)
                {
                    if (genResults[i].result != "")
                    {
                        waveFileReaderOutputs1[i] = new WaveFileReader(genResults[i].result);

                        sampleProvidersOutputs[i] = waveFileReaderOutputs1[i].ToSampleProvider();

                        // The length is also limited by the shortest generated file, so no output
                        // runs out of samples while frames are written.
                        length = Math.Min(length, waveFileReaderOutputs1[i].SampleCount);

                        waveFileReaderOutputs1[i].Position = 0;
                    }
                }

                // Combined file format: one float channel per active channel, outputs first and
                // inputs after them. activeChannels.Count must equal the number of generated files
                // plus the active inputs, or the frames will not match the declared channel count.
                WaveFormat outputFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);

                WaveFileWriter waveWriter = new WaveFileWriter(userAppDataPath + "\\Working Data\\Random Noise Test - Concatenation.wav", outputFormat);

                float[] sampleFloats = new float[1];

                // Writes length frames. Each frame holds the next sample of every generated output
                // in output order, then every input column at the same index.
                for (int i = 0; i < length; i++)
                {
                    // Outputs
                    for (int ch = 0; ch < genResults.Length; ch++)
                    {
                        if (genResults[ch].result != "")
                        {
                            sampleProvidersOutputs[ch].Read(sampleFloats, 0, 1);

                            // Generated samples are in full-scale units. Multiplying by VMax gives
                            // volts, and multiplying by Sensitivity gives the physical unit: 0.5
                            // with VMax 10 and Sensitivity 2 writes 10.
                            waveWriter.WriteSample(sampleFloats[0] * (float)(OutputChannels[ch].VMax * OutputChannels[ch].Sensitivity));
                        }
                    }
                    // Inputs
                    for (int ch = 0; ch < activeInputs.Count; ch++)
                    {
                        // Inputs come from their latency-trimmed vectors at the same frame index
                        // as the outputs.
                        waveWriter.WriteSample((float)outputsSignals[ch][i]);
                    }
                }

                waveWriter.Close();
                waveWriter.Dispose();
                waveWriter = null;

                for (int ch = 0; ch < genResults.Length; ch++)
                {
                    if (genResults[ch].result != "")
                    {
                        waveFileReaderOutputs1[ch].Close();
                        waveFileReaderOutputs1[ch].Dispose();
                        waveFileReaderOutputs1[ch] = null;
                    }
                }

                waveFileReaderOutputs1 = null;

                // The input working file and any older combined file are deleted. The
                // concatenation then takes the combined name that the analysis reads.
                File.Delete(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");
                File.Delete(userAppDataPath + "\\Working Data\\Random Noise Test - Outputs and Inputs.wav");

                File.Move(userAppDataPath + "\\Working Data\\Random Noise Test - Concatenation.wav", userAppDataPath + "\\Working Data\\Random Noise Test - Outputs and Inputs.wav");
            }
            else
            {
                // Latency compensation

                OnFeedback("INFO", "Reading and removing latency from inputs...");

                // Without measurement, the latency already stored on each input channel is
                // applied; it is 0 unless it was set earlier, for example by a previous measuring
                // run.
                int[] outputsLatencies = new int[activeInputs.Count];

                for (int i = 0; i < activeInputs.Count; i++)
                {
                    // Same mapping from column position to 1-based device channel as in the
                    // measuring branch: "1, 3, 4" at position 2 gives channel 4.
                    int ichannel = int.Parse(activeInputsString.Split(',')[i].Trim());

                    outputsLatencies[i] = InputChannels[ichannel - 1].Latency;
                }

                // From here on this branch repeats the compensation and concatenation of the
                // measuring branch, but with the stored latencies.
                WaveFileReader waveFileReaderInputs = new WaveFileReader(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");

                ISampleProvider sampleProviderInputs = waveFileReaderInputs.ToSampleProvider();

                int inputLength = (int)waveFileReaderInputs.SampleCount;

                float[] inputs1 = new float[activeInputs.Count * inputLength];

                sampleProviderInputs.Read(inputs1, 0, inputs1.Length);

                waveFileReaderInputs.Close();
                waveFileReaderInputs.Dispose();
                waveFileReaderInputs = null;

                Matrix<double> inputSignals1 = Matrix<double>.Build.Dense(inputLength, activeInputs.Count);

                for (int i = 0; i < inputs1.Length; i++)
                {
                    int channel = i % activeInputs.Count;
                    int sample = i / activeInputs.Count;

                    inputSignals1[sample, channel] = inputs1[i];
                }

                Vector<double>[] outputsSignals = new Vector<double>[activeInputs.Count];

                for (int i = 0; i < activeInputs.Count; i++)
                {
                    // Inputs signals
                    outputsSignals[i] = Vector<double>.Build.Dense(inputLength - outputsLatencies[i]);

                    // Each column drops its stored latency. A latency larger than the file length
                    // would give a negative vector size.
                    inputSignals1.Column(i).CopySubVectorTo(outputsSignals[i], outputsLatencies[i], 0, inputLength - outputsLatencies[i]);
                }

                length = outputsSignals[0].Count;

                for (int i = 1; i < activeInputs.Count; i++)
                {
                    length = Math.Min(length, outputsSignals[i].Count);
                }

                // Concatenate samples

                WaveFileReader[] waveFileReaderOutputs1 = new WaveFileReader[OutputChannels.Count];
                ISampleProvider[] sampleProvidersOutputs = new ISampleProvider[OutputChannels.Count];

                OnFeedback("INFO", "Concatenating inputs & outputs in the same file...");

                // If outputs are shorter than inputs, lengths are equalized.

                for (int i = 0; i < genResults.Length; i++)
                {
                    if (genResults[i].result != "")
                    {
                        waveFileReaderOutputs1[i] = new WaveFileReader(genResults[i].result);

                        sampleProvidersOutputs[i] = waveFileReaderOutputs1[i].ToSampleProvider();

                        // As above, the length is limited by every generated file.
                        length = Math.Min(length, waveFileReaderOutputs1[i].SampleCount);
                    }
                }

                // Readers are rewound to the start in a separate pass, after all lengths are
                // known.
                for (int ch = 0; ch < genResults.Length; ch++)
                {
                    if (genResults[ch].result != "")
                    {
                        waveFileReaderOutputs1[ch].Position = 0;
                    }
                }

                WaveFormat outputFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);

                WaveFileWriter waveWriter = new WaveFileWriter(userAppDataPath + "\\Working Data\\Random Noise Test - Concatenation.wav", outputFormat);

                float[] sampleFloats = new float[1];

                for (int i = 0; i < length; i++)
                {
                    // Outputs
                    for (int ch = 0; ch < genResults.Length; ch++)
                    {
                        if (genResults[ch].result != "")
                        {
                            sampleProvidersOutputs[ch].Read(sampleFloats, 0, 1);

                            // Same scaling of generated samples to physical units as in the
                            // measuring branch.
                            waveWriter.WriteSample(sampleFloats[0] * (float)(OutputChannels[ch].VMax * OutputChannels[ch].Sensitivity));
                        }
                    }
                    // Inputs
                    for (int ch = 0; ch < activeInputs.Count; ch++)
                    {
                        waveWriter.WriteSample((float)outputsSignals[ch][i]);
                    }
                }

                waveWriter.Close();
                waveWriter.Dispose();
                waveWriter = null;

                for (int ch = 0; ch < genResults.Length; ch++)
                {
                    if (genResults[ch].result != "")
                    {
                        waveFileReaderOutputs1[ch].Close();
                        waveFileReaderOutputs1[ch].Dispose();
                        waveFileReaderOutputs1[ch] = null;
                    }
                }

                File.Delete(userAppDataPath + "\\Working Data\\Random Noise Test - Inputs.wav");
                File.Delete(userAppDataPath + "\\Working Data\\Random Noise Test - Outputs and Inputs.wav");

                // Same swap as above, producing the combined working file that the analysis reads.
                File.Move(userAppDataPath + "\\Working Data\\Random Noise Test - Concatenation.wav", userAppDataPath + "\\Working Data\\Random Noise Test - Outputs and Inputs.wav");
            }

            // Calculate

            WaveFileReader waveFileReader2 = new WaveFileReader(userAppDataPath + "\\Working Data\\Random Noise Test - Outputs and Inputs.wav");

            // The analysis reads the combined file. Its columns are noise outputs first and then
            // inputs, matching the order of activeChannels.
            ISampleProvider iSampleProviderOutputsSignals = waveFileReader2.ToSampleProvider();

            // Frame count of the combined file, used to set the averaging time in the FFT and CPB
            // synthesis modes.
            length = waveFileReader2.SampleCount;

            string respUnit = "";
            string respName = "";
            string refUnit = "";
            string refName = "";

            // Each mode configures its processor, feeds it blocks from the combined file, builds
            // labelled results, raises them and saves them. Only one mode runs per test.
            switch (randomNoiseTestSettings.MeasurementModeType)
            {
                // Spectra mode computes autospectra only.
                case MeasurementModeTypes.Spectra:

                    OnFeedback("PROCESS", "Calculating Spectra...");

                    // The analysis runs at the device rate and over the whole file: 470000 frames
                    // at 48000 Hz gives about 9.79 s of averaging time.
                    randomNoiseTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    randomNoiseTestSettings.AnalysisFFTSettings.AveragingTime = length / (double)randomNoiseTestSettings.AnalysisFFTSettings.SamplingFrequency;

                    // Cross spectra, phase-assigned spectra, FRFs, coherence and principal force
                    // are all switched off, and the pair lists are cleared, so only AutoSpectrum
                    // is produced.
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum = false;
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = false;
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcFRF = false;
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence = false;
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    randomNoiseTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    randomNoiseTestSettings.AnalysisFFTSettings.RespRefCouples = null;

                    // The adjusted settings are written to "Random Noise Test Settings.xml" in the
                    // user data folder before processing, replacing any earlier copy.
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(RandomNoiseTestSettings));

                    using (var writer = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
                    {
                        xmlSerializer.Serialize(writer, randomNoiseTestSettings);
                    }

                    // The processor is sized for all active channels. totalAverages is taken from
                    // the processor's own settings for progress reporting.
                    randomnoiseFFTProcessing = new MultiSIMOFFTProcessing(randomNoiseTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    totalAverages = randomnoiseFFTProcessing.Settings.Averages;

                    // The results handler is attached only for the duration of the block loop.
                    randomnoiseFFTProcessing.ResultsUpdated += RandomnoiseFFTProcessing_ResultsUpdated;

                    Matrix<double> timeBlock1 = Matrix<double>.Build.Dense(randomNoiseTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);

                    // Averages are numbered from 1 to Averages. Each one gets its block start from
                    // Overlaping.Calculate_Offset, so overlap decides how far apart the blocks
                    // are.
                    for (int av = 1; av <= randomNoiseTestSettings.AnalysisFFTSettings.Averages; av++)
                    {
                        int offset = Overlaping.Calculate_Offset(av, randomNoiseTestSettings.AnalysisFFTSettings.BlockSize, randomNoiseTestSettings.AnalysisFFTSettings.Overlap);

                        float[] timeSignalOUT = new float[activeChannels.Count * randomNoiseTestSettings.AnalysisFFTSettings.BlockSize];

                        // Seeks to the block start in bytes: 4 bytes per float times the channels
                        // per frame times the frame offset. With 3 channels and an offset of 1024
                        // frames that is 12288 bytes.
                        waveFileReader2.Position = 4 * activeChannels.Count * offset;

                        // Reads one block of interleaved frames covering every active channel.
                        iSampleProviderOutputsSignals.Read(timeSignalOUT, 0, activeChannels.Count * randomNoiseTestSettings.AnalysisFFTSettings.BlockSize);

                        // Inputs and outputs
                        for (int i = 0; i < activeChannels.Count * randomNoiseTestSettings.AnalysisFFTSettings.BlockSize; i++)
                        {
                            // De-interleaving into the block matrix: channel = i % channels, frame
                            // = i / channels.
                            int channel = i % activeChannels.Count;
                            int sample = i / activeChannels.Count;

                            timeBlock1[sample, channel] = timeSignalOUT[i];
                        }

                        // Each call hands one block to the processor, which keeps the running
                        // averages between calls.
                        randomnoiseFFTProcessing.Processing(timeBlock1);

                        // Progress event carrying the block's start time in seconds (offset
                        // divided by the rate) together with the current axes, block and
                        // autospectrum.
                        OnMultiSIMOFFTProcessingResultsUpdated(av, randomNoiseTestSettings.AnalysisFFTSettings.Averages, offset / deviceCapabilities.SampleRate, 0,
                                                               randomnoiseFFTProcessing.TimeAxis.ToArray(), randomnoiseFFTProcessing.FrequencyAxis.ToArray(), randomnoiseFFTProcessing.TimeBlock.ToArray(),
                                                               randomnoiseFFTProcessing.AutoSpectrum.ToArray(), null, null, null, null, null);
                    }

                    // The handler is removed before the final results are read.
                    randomnoiseFFTProcessing.ResultsUpdated -= RandomnoiseFFTProcessing_ResultsUpdated;

                    waveFileReader2.Close();
                    waveFileReader2.Dispose();
                    waveFileReader2 = null;

                    List<double> frequencyOUT = new List<double>();

                    // With a filtered noise signal, only bins between the high-pass and low-pass
                    // frequencies (both limits inclusive) are kept, so results cover the excited
                    // band only. Unfiltered signals keep the whole axis.
                    if (OutputChannels[outputIndex].Random.IsFiltered)
                    {
                        for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if (randomnoiseFFTProcessing.FrequencyAxis[i] >= OutputChannels[outputIndex].Random.HiPassFrequency &&
                                randomnoiseFFTProcessing.FrequencyAxis[i] <= OutputChannels[outputIndex].Random.LoPassFrequency)
                            {
                                frequencyOUT.Add(randomnoiseFFTProcessing.FrequencyAxis[i]);
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            frequencyOUT.Add(randomnoiseFFTProcessing.FrequencyAxis[i]);
                        }
                    }

                    // One entry per active channel, in the same order as the combined file: noise
                    // outputs first, then inputs.
                    AutoSpectrumData[] autoSpectrums = new AutoSpectrumData[activeChannels.Count];

                    int overallCount = 0;

                    for (int ch = 0; ch < OutputChannels.Count; ch++)
                    {
                        // Only active White or Pink outputs get entries; other output types were
                        // deactivated at the start and have no column.
                        if (OutputChannels[ch].IsActive && (OutputChannels[ch].SignalType == GeneratorSignalType.White || OutputChannels[ch].SignalType == GeneratorSignalType.Pink))
                        {
                            autoSpectrums[overallCount] = new AutoSpectrumData(OutputChannels[ch].Name, frequencyOUT.ToArray());

                            autoSpectrums[overallCount].Comment1 = "Random Noise Test";

                            // Builds the power unit from the output sensitivity unit: "m/s²/V"
                            // becomes "m/s²", then "m/s^2", then "(m/s^2)", giving "Autospectrum -
                            // Power [(m/s^2)^2]".
                            string unit = OutputChannels[ch].SensitivityUnit.Replace("/V", "");

                            unit = unit.Replace("²", "^2");

                            // Brackets are added only to compound units that are not already
                            // bracketed on either side; a plain unit such as "m" stays as it is.
                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            autoSpectrums[overallCount].Comment2 = "Autospectrum - Power [" + unit + "^2]";

                            overallCount++;
                        }
                    }

                    // Inputs follow the outputs, keeping the entry index equal to the column index
                    // of the combined file.
                    for (int ch = 0; ch < InputChannels.Count; ch++)
                    {
                        if (InputChannels[ch].IsActive)
                        {
                            autoSpectrums[overallCount] = new AutoSpectrumData(InputChannels[ch].Name, frequencyOUT.ToArray());

                            autoSpectrums[overallCount].Comment1 = "Random Noise Test";

                            // For inputs the "mV/" prefix is removed instead: "mV/Pa" gives "Pa"
                            // and the label "[Pa^2]".
                            string unit = InputChannels[ch].SensitivityUnit.Replace("mV/", "");

                            unit = unit.Replace("²", "^2");

                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            autoSpectrums[overallCount].Comment2 = "Autospectrum - Power [" + unit + "^2]";

                            overallCount++;
                        }
                    }

                    // Filtered case: every bin of the full axis is visited, and only those inside
                    // the band are written, at compact position count.
                    if (OutputChannels[outputIndex].Random.IsFiltered)
                    {
                        int count = 0;

                        for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if (randomnoiseFFTProcessing.FrequencyAxis[i] >= OutputChannels[outputIndex].Random.HiPassFrequency &&
                                randomnoiseFFTProcessing.FrequencyAxis[i] <= OutputChannels[outputIndex].Random.LoPassFrequency)
                            {
                                // Angular frequency of this bin: 100 Hz gives about 628.3 rad/s.
                                double omega = 2 * Math.PI * randomnoiseFFTProcessing.FrequencyAxis[i];

                                for (int ch = 0; ch < activeChannels.Count; ch++)
                                {
                                    // IntegrateDifferentiate selects the conversion, and each
                                    // channel's current label selects which case of it applies.
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        // -2 converts acceleration power to displacement power by
                                        // dividing by omega to the fourth power. Displacement and
                                        // velocity channels are copied unchanged.
                                        case -2: // acceleration
                                            switch (autoSpectrums[ch].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                case "Autospectrum - Power [(m/s)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    // At 100 Hz omega^4 is about 1.56e11, so 1 (m/s^2)^2
                                                    // becomes about 6.4e-12 m^2. Higher frequencies
                                                    // shrink further.
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 4));
                                                    // The label is changed only at the last band bin,
                                                    // because this switch reads it for every bin.
                                                    // Changing it earlier would send the later bins to
                                                    // the m^2 case without conversion.
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;

                                                // Labels outside the three known units, such as Pa,
                                                // pass through unchanged.
                                                default:
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;
                                            }

                                            break;


                                        // -1 integrates once: velocity power becomes displacement
                                        // power and acceleration power becomes velocity power,
                                        // each by dividing by omega squared.
                                        case -1: // velocity

                                            switch (autoSpectrums[ch].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                case "Autospectrum - Power [(m/s)^2]":
                                                    // At 100 Hz omega^2 is about 3.95e5, so a velocity
                                                    // power of 1 becomes about 2.5e-6 m^2.
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 2));
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;

                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    // Acceleration only drops one level here, to
                                                    // (m/s)^2; the label changes at the last bin for the
                                                    // same reason as above.
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 2));
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;

                                                default:
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;
                                            }

                                            break;


                                        // 0 leaves every channel unchanged, whatever its unit.
                                        case 0: // displacement

                                            autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];

                                            break;


                                        // +1 differentiates once: displacement power becomes
                                        // velocity power and velocity power becomes acceleration
                                        // power, each multiplied by omega squared. Acceleration
                                        // stays as it is.
                                        case 1: // velocity

                                            switch (autoSpectrums[ch].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    // At 100 Hz a displacement power of 1e-6 m^2 becomes
                                                    // about 0.39 (m/s)^2.
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 2);
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;

                                                case "Autospectrum - Power [(m/s)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 2);
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;

                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                default:
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;
                                            }

                                            break;


                                        // +2 differentiates twice, and only for displacement
                                        // channels, multiplying by omega to the fourth power;
                                        // velocity and acceleration channels keep their values.
                                        case 2: // acceleration

                                            switch (autoSpectrums[ch].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 4);
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;

                                                case "Autospectrum - Power [(m/s)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                default:
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;
                                            }

                                            break;
                                    }
                                }

                                count++;
                            }
                        }
                    }
                    else
                    {
                        // Unfiltered: frequencyOUT is the full axis, so bin i and output index i
                        // coincide, and labels can be changed once after each loop.
                        for (int ch = 0; ch < activeChannels.Count; ch++)
                        {
                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                // Same rule as in the filtered case, applied to whole columns.
                                case -2: // acceleration
                                    switch (autoSpectrums[ch].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            // Channels that need no conversion copy the whole
                                            // processor column at once.
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            // Converted channels write into the Amplitude array
                                            // the entry already holds, bin by bin over
                                            // frequencyOUT.
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 4));
                                            }

                                            // The label is changed once, after every bin has been
                                            // converted.
                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [m^2]";
                                            break;

                                        default:
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;
                                    }

                                    break;


                                // Velocity and acceleration each drop one level, as in the
                                // filtered branch.
                                case -1: // velocity

                                    switch (autoSpectrums[ch].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 2));
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [m^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            // Acceleration drops to velocity here, not to
                                            // displacement, since -1 integrates only once.
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 2));
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            break;

                                        default:
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;
                                    }

                                    break;


                                case 0: // displacement

                                    // No conversion: every channel copies its column.
                                    autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();

                                    break;


                                case 1: // velocity

                                    switch (autoSpectrums[ch].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            // Displacement to velocity: each bin multiplied by
                                            // omega squared.
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 2);
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 2);
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        default:
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;
                                    }

                                    break;


                                case 2: // acceleration

                                    switch (autoSpectrums[ch].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            // Displacement to acceleration: each bin multiplied by
                                            // omega to the fourth power.
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 4);
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        default:
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;
                                    }

                                    break;
                            }
                        }
                    }

                    // Frequency-by-channel matrix of the final amplitudes for the results event.
                    double[,] spectraMatrix = new double[frequencyOUT.Count, autoSpectrums.Length];

                    for (int ch = 0; ch < autoSpectrums.Length; ch++)
                    {
                        int freq = 0;

                        while (freq < frequencyOUT.Count)
                        {
                            spectraMatrix[freq, ch] = autoSpectrums[ch].Amplitude[freq];

                            freq += 1;
                        }
                    }

                    // Only the autospectrum slot of the event is filled in Spectra mode; the
                    // others are null.
                    OnTestResultsAvailable(frequencyOUT.ToArray(), spectraMatrix, null, null, null, null);

                    // SAVE RESULTS

                    directoryData = applicationSettings.DataFolder;

                    if (!Directory.Exists(directoryData))
                        Directory.CreateDirectory(directoryData);

                    // One timestamp is shared by every file of this result set, so their names
                    // match.
                    DateTime now = DateTime.Now;

                    // The file format setting selects XML, CSV or MATLAB output; each path uses
                    // the same name pattern.
                    switch (randomNoiseTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:

                            // Serialize Results data

                            xmlSerializer = new XmlSerializer(typeof(AutoSpectrumData[]));

                            // Name pattern: "Random Noise Test - <timestamp> - <Filename> -
                            // Results.xml", with the timestamp formatted as yyyy.MM.dd - HH.mm.ss.
                            // The whole array is serialized as one document.
                            using (var writer = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Results.xml", false))
                            {
                                xmlSerializer.Serialize(writer, autoSpectrums);
                            }

                            break;


                        case ResultFileFormatTypes.CSV:

                            string unitStr = "";
                            string rowStr = "";

                            // CSV layout: three header rows (Name, Comment1, Comment2), an empty
                            // line, a column heading row, then one row per frequency.
                            var resultsWriter = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Spectra.csv");

                            rowStr = "Name";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Name;
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment1";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Comment1;
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment2";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Comment2;
                            }

                            resultsWriter.WriteLine(rowStr);

                            resultsWriter.WriteLine();

                            rowStr = "Frequency [Hz]";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                // The column heading unit is taken from the label, so
                                // "Autospectrum - Power [m^2]" gives "Amplitude [m^2]".
                                unitStr = autoSpectrums[ch].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");

                                rowStr = rowStr + ",Amplitude [" + unitStr + "]";
                            }

                            resultsWriter.WriteLine(rowStr);

                            // Each row starts with the frequency, followed by one amplitude per
                            // channel in entry order.
                            for (int i = 0; i < frequencyOUT.Count; i++)
                            {
                                rowStr = frequencyOUT[i].ToString();

                                for (int ch = 0; ch < autoSpectrums.Length; ch++)
                                {
                                    rowStr = rowStr + "," + autoSpectrums[ch].Amplitude[i].ToString();
                                }

                                resultsWriter.WriteLine(rowStr);
                            }

                            // The writer is flushed and closed explicitly, since it is not in a
                            // using block.
                            resultsWriter.Flush();
                            resultsWriter.Close();
                            resultsWriter = null;

                            break;


                        case ResultFileFormatTypes.MATLAB:
                            
                            // The frequency vector is written first with false, and each channel
                            // follows with true, all into the same .mat file.
                            Export.MatlabBinaryArray(frequencyOUT.ToArray(), "frequency", directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Spectra.mat", false);

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                // Variable names replace spaces with underscores, so a channel
                                // named "Input 1" is stored as data_Input_1.
                                Export.MatlabBinaryArray(autoSpectrums[ch].Amplitude, "data_" + autoSpectrums[ch].Name.Replace(" ", "_"), directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Spectra.mat", true);
                            }

                            break;
                    }

                    break;


                // Phase-assigned spectra mode: the cross spectra are needed as well, so both flags
                // are set.
                case MeasurementModeTypes.PhaseAssignedSpectra:

                    OnFeedback("PROCESS", "Calculating Phase Assigned Spectra...");

                    randomNoiseTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    randomNoiseTestSettings.AnalysisFFTSettings.AveragingTime = length / (double)randomNoiseTestSettings.AnalysisFFTSettings.SamplingFrequency;

                    randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum = true;
                    // FRF, coherence and principal force are switched off for this mode.
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = true;
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcFRF = false;
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence = false;
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    randomNoiseTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    // Each cross definition becomes one (response Id, reference Id) pair handed to
                    // the processor.
                    randomNoiseTestSettings.AnalysisFFTSettings.RespRefCouples = new (int, int)[crossChannels.Count];

                    for (int i = 0; i < crossChannels.Count; i++)
                    {
                        randomNoiseTestSettings.AnalysisFFTSettings.RespRefCouples[i] = (crossChannels[i].RespId, crossChannels[i].RefId);
                    }

                    xmlSerializer = new XmlSerializer(typeof(RandomNoiseTestSettings));

                    using (var writer = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
                    {
                        xmlSerializer.Serialize(writer, randomNoiseTestSettings);
                    }

                    randomnoiseFFTProcessing = new MultiSIMOFFTProcessing(randomNoiseTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    totalAverages = randomnoiseFFTProcessing.Settings.Averages;

                    randomnoiseFFTProcessing.ResultsUpdated += RandomnoiseFFTProcessing_ResultsUpdated;

                    Matrix<double> timeBlock2 = Matrix<double>.Build.Dense(randomNoiseTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);

                    // Same block loop as in Spectra mode: an offset from the overlap rule, a byte
                    // seek, a read and de-interleaving.
                    for (int av = 1; av <= randomNoiseTestSettings.AnalysisFFTSettings.Averages; av++)
                    {
                        int offset = Overlaping.Calculate_Offset(av, randomNoiseTestSettings.AnalysisFFTSettings.BlockSize, randomNoiseTestSettings.AnalysisFFTSettings.Overlap);

                        float[] timeSignalOUT = new float[activeChannels.Count * randomNoiseTestSettings.AnalysisFFTSettings.BlockSize];

                        waveFileReader2.Position = 4 * activeChannels.Count * offset;

                        iSampleProviderOutputsSignals.Read(timeSignalOUT, 0, activeChannels.Count * randomNoiseTestSettings.AnalysisFFTSettings.BlockSize);

                        // Inputs and outputs
                        for (int i = 0; i < activeChannels.Count * randomNoiseTestSettings.AnalysisFFTSettings.BlockSize; i++)
                        {
                            int channel = i % activeChannels.Count;
                            int sample = i / activeChannels.Count;

                            timeBlock2[sample, channel] = timeSignalOUT[i];
                        }

                        randomnoiseFFTProcessing.Processing(timeBlock2);

                        // The phase-assigned spectrum is passed to listeners alongside the
                        // autospectrum for each block.
                        OnMultiSIMOFFTProcessingResultsUpdated(av, randomNoiseTestSettings.AnalysisFFTSettings.Averages, offset / deviceCapabilities.SampleRate, 0,
                                                               randomnoiseFFTProcessing.TimeAxis.ToArray(), randomnoiseFFTProcessing.FrequencyAxis.ToArray(), randomnoiseFFTProcessing.TimeBlock.ToArray(),
                                                               randomnoiseFFTProcessing.AutoSpectrum.ToArray(), null, null, randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.ToArray(), null, null);
                    }

                    randomnoiseFFTProcessing.ResultsUpdated -= RandomnoiseFFTProcessing_ResultsUpdated;

                    waveFileReader2.Close();
                    waveFileReader2.Dispose();
                    waveFileReader2 = null;

                    // The same band trimming rule as in Spectra mode builds the result axis.
                    frequencyOUT = new List<double>();

                    if (OutputChannels[outputIndex].Random.IsFiltered)
                    {
                        for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if (randomnoiseFFTProcessing.FrequencyAxis[i] >= OutputChannels[outputIndex].Random.HiPassFrequency &&
                                randomnoiseFFTProcessing.FrequencyAxis[i] <= OutputChannels[outputIndex].Random.LoPassFrequency)
                            {
                                frequencyOUT.Add(randomnoiseFFTProcessing.FrequencyAxis[i]);
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            frequencyOUT.Add(randomnoiseFFTProcessing.FrequencyAxis[i]);
                        }
                    }

                    // One entry per active channel, named "response - reference" when a cross
                    // definition exists for it.
                    PhaseAssignedSpectrumData[] phaseAssignedSpectra = new PhaseAssignedSpectrumData[activeChannels.Count];

                    respName = "";
                    respUnit = "";
                    refName = "";
                    refUnit = "";

                    for (int ch = 0; ch < activeChannels.Count; ch++)
                    {
                        respName = activeChannels[ch].ChannelName;

                        // The reference is looked up by the response channel's name; channels
                        // without one are named on their own.
                        if (crossChannels.Find(x => x.RespChannelName == respName) != null)
                        {
                            refName = crossChannels.Find(x => x.RespChannelName == respName).RefChannelName;
                        }
                        else
                        {
                            refName = "";
                        }

                        // The unit comes from the output list or the input list, whichever holds
                        // the name. If neither holds it, respUnit keeps its value from the
                        // previous channel.
                        if (OutputChannels.Find(x => x.Name == respName) != null)
                        {
                            respUnit = OutputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("/V", "");
                        }

                        // When both lists hold the name, the input unit wins because it is
                        // assigned last.
                        if (InputChannels.Find(x => x.Name == respName) != null)
                        {
                            respUnit = InputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("mV/", "");
                        }

                        if (OutputChannels.Find(x => x.Name == refName) != null)
                        {
                            refUnit = OutputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("/V", "");
                        }

                        // An empty reference name leaves the entry named after the response only.
                        if (refName == "")
                        {
                            phaseAssignedSpectra[ch] = new PhaseAssignedSpectrumData(respName, frequencyOUT.Count);
                        }
                        else
                        {
                            phaseAssignedSpectra[ch] = new PhaseAssignedSpectrumData(respName + " - " + refName, frequencyOUT.Count);
                        }

                        // Same "²" replacement and bracket rule as for the autospectra.
                        respUnit = respUnit.Replace("²", "^2");

                        if (respUnit.Contains("/") && !respUnit.StartsWith("(") && !respUnit.EndsWith(")"))
                        {
                            respUnit = "(" + respUnit + ")";
                        }

                        phaseAssignedSpectra[ch].Comment1 = "Random Noise Test";

                        phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [" + respUnit + "^2]";

                        // Frequencies are set here explicitly, since the constructor only receives
                        // the count.
                        phaseAssignedSpectra[ch].Frequencies = frequencyOUT.ToArray();

                        // Filtered case: only band bins are copied, at compact index count.
                        if (OutputChannels[outputIndex].Random.IsFiltered)
                        {
                            int count = 0;

                            for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                            {
                                if (randomnoiseFFTProcessing.FrequencyAxis[i] >= OutputChannels[outputIndex].Random.HiPassFrequency &&
                                    randomnoiseFFTProcessing.FrequencyAxis[i] <= OutputChannels[outputIndex].Random.LoPassFrequency)
                                {
                                    // Conversion works on complex values, so the phase follows the
                                    // operation: each division by j·omega divides the magnitude by
                                    // omega and subtracts 90 degrees.
                                    double omega = 2 * Math.PI * randomnoiseFFTProcessing.FrequencyAxis[i];

                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case -2: // acceleration
                                            switch (phaseAssignedSpectra[ch].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];
                                                    break;

                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];
                                                    break;

                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                    Complex response = new Complex(phaseAssignedSpectra[ch].Real[count], phaseAssignedSpectra[ch].Imaginary[count]);

                                                    // Four divisions by j·omega: (j·omega)^4 equals
                                                    // omega^4, so the value is divided by omega^4 with
                                                    // no net phase change. At 100 Hz that is about
                                                    // 1.56e11.
                                                    response /= new Complex(0, omega);
                                                    response /= new Complex(0, omega);
                                                    response /= new Complex(0, omega);
                                                    response /= new Complex(0, omega);

                                                    phaseAssignedSpectra[ch].Real[count] = response.Real;
                                                    phaseAssignedSpectra[ch].Imaginary[count] = response.Imaginary;

                                                    // The label is set only at the last band bin, since
                                                    // this switch depends on it for every bin.
                                                    if (count == frequencyOUT.Count - 1) phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                                    break;

                                                default:
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];
                                                    break;
                                            }

                                            break;


                                        case -1: // velocity

                                            switch (phaseAssignedSpectra[ch].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];
                                                    break;

                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                    Complex response = new Complex(phaseAssignedSpectra[ch].Real[count], phaseAssignedSpectra[ch].Imaginary[count]);

                                                    // Two divisions by j·omega equal multiplying by
                                                    // -1/omega^2: the magnitude is divided by omega^2
                                                    // and the phase shifts by 180 degrees.
                                                    response /= new Complex(0, omega);
                                                    response /= new Complex(0, omega);

                                                    phaseAssignedSpectra[ch].Real[count] = response.Real;
                                                    phaseAssignedSpectra[ch].Imaginary[count] = response.Imaginary;

                                                    if (count == frequencyOUT.Count - 1) phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                                    break;

                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                    response = new Complex(phaseAssignedSpectra[ch].Real[count], phaseAssignedSpectra[ch].Imaginary[count]);

                                                    // Acceleration drops one level, to (m/s)^2, with the
                                                    // same factor.
                                                    response /= new Complex(0, omega);
                                                    response /= new Complex(0, omega);

                                                    phaseAssignedSpectra[ch].Real[count] = response.Real;
                                                    phaseAssignedSpectra[ch].Imaginary[count] = response.Imaginary;

                                                    if (count == frequencyOUT.Count - 1) phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                                    break;

                                                default:
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];
                                                    break;
                                            }

                                            break;


                                        case 0: // displacement

                                            phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                            phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                            break;


                                        case 1: // velocity

                                            switch (phaseAssignedSpectra[ch].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                    Complex response = new Complex(phaseAssignedSpectra[ch].Real[count], phaseAssignedSpectra[ch].Imaginary[count]);

                                                    // Two multiplications by j·omega equal multiplying
                                                    // by -omega^2: the magnitude grows by omega^2 and
                                                    // the phase shifts by 180 degrees.
                                                    response *= new Complex(0, omega);
                                                    response *= new Complex(0, omega);

                                                    phaseAssignedSpectra[ch].Real[count] = response.Real;
                                                    phaseAssignedSpectra[ch].Imaginary[count] = response.Imaginary;

                                                    if (count == frequencyOUT.Count - 1) phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                                    break;

                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                    response = new Complex(phaseAssignedSpectra[ch].Real[count], phaseAssignedSpectra[ch].Imaginary[count]);

                                                    // Velocity rises to acceleration with the same
                                                    // factor.
                                                    response *= new Complex(0, omega);
                                                    response *= new Complex(0, omega);

                                                    phaseAssignedSpectra[ch].Real[count] = response.Real;
                                                    phaseAssignedSpectra[ch].Imaginary[count] = response.Imaginary;

                                                    if (count == frequencyOUT.Count - 1) phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                                    break;

                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];
                                                    break;

                                                default:
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];
                                                    break;
                                            }

                                            break;


                                        case 2: // acceleration

                                            switch (phaseAssignedSpectra[ch].Comment2)
                                            {
                                                case "Phase Assigned Spectrum - Power [m^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                    Complex response = new Complex(phaseAssignedSpectra[ch].Real[count], phaseAssignedSpectra[ch].Imaginary[count]);

                                                    // Four multiplications by j·omega: the value is
                                                    // multiplied by omega^4 with the phase unchanged.
                                                    response *= new Complex(0, omega);
                                                    response *= new Complex(0, omega);
                                                    response *= new Complex(0, omega);
                                                    response *= new Complex(0, omega);

                                                    phaseAssignedSpectra[ch].Real[count] = response.Real;
                                                    phaseAssignedSpectra[ch].Imaginary[count] = response.Imaginary;

                                                    if (count == frequencyOUT.Count - 1) phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                                    break;

                                                case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];
                                                    break;

                                                case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];
                                                    break;

                                                default:
                                                    phaseAssignedSpectra[ch].Real[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                    phaseAssignedSpectra[ch].Imaginary[count] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];
                                                    break;
                                            }

                                            break;
                                    }

                                    count++;
                                }
                            }
                        }
                        else
                        {
                            // Unfiltered: whole-column copies or in-place conversion bin by bin,
                            // with the label changed once after each loop.
                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                case -2: // acceleration
                                    switch (phaseAssignedSpectra[ch].Comment2)
                                    {
                                        case "Phase Assigned Spectrum - Power [m^2]":
                                            phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                            phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();
                                            break;

                                        case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                            phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                            phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();
                                            break;

                                        // Each bin is read from the processor, divided four times
                                        // by j·omega and written back in place.
                                        case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                phaseAssignedSpectra[ch].Real[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                phaseAssignedSpectra[ch].Imaginary[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                Complex response = new Complex(phaseAssignedSpectra[ch].Real[i], phaseAssignedSpectra[ch].Imaginary[i]);

                                                response /= new Complex(0, omega);
                                                response /= new Complex(0, omega);
                                                response /= new Complex(0, omega);
                                                response /= new Complex(0, omega);

                                                phaseAssignedSpectra[ch].Real[i] = response.Real;
                                                phaseAssignedSpectra[ch].Imaginary[i] = response.Imaginary;
                                            }

                                            // Label changed after all bins have been converted.
                                            phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                            break;

                                        default:
                                            phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                            phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();
                                            break;
                                    }

                                    break;


                                case -1: // velocity

                                    switch (phaseAssignedSpectra[ch].Comment2)
                                    {
                                        case "Phase Assigned Spectrum - Power [m^2]":
                                            phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                            phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();
                                            break;

                                        case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                            // Velocity to displacement: two divisions by j·omega
                                            // per bin.
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                phaseAssignedSpectra[ch].Real[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                phaseAssignedSpectra[ch].Imaginary[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                Complex response = new Complex(phaseAssignedSpectra[ch].Real[i], phaseAssignedSpectra[ch].Imaginary[i]);

                                                response /= new Complex(0, omega);
                                                response /= new Complex(0, omega);

                                                phaseAssignedSpectra[ch].Real[i] = response.Real;
                                                phaseAssignedSpectra[ch].Imaginary[i] = response.Imaginary;
                                            }

                                            phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                            break;

                                        case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                phaseAssignedSpectra[ch].Real[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                phaseAssignedSpectra[ch].Imaginary[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                Complex response = new Complex(phaseAssignedSpectra[ch].Real[i], phaseAssignedSpectra[ch].Imaginary[i]);

                                                response /= new Complex(0, omega);
                                                response /= new Complex(0, omega);

                                                phaseAssignedSpectra[ch].Real[i] = response.Real;
                                                phaseAssignedSpectra[ch].Imaginary[i] = response.Imaginary;
                                            }

                                            phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                            break;

                                        default:
                                            phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                            phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();
                                            break;
                                    }

                                    break;


                                case 0: // displacement

                                    phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                    phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();

                                    break;


                                case 1: // velocity

                                    switch (phaseAssignedSpectra[ch].Comment2)
                                    {
                                        case "Phase Assigned Spectrum - Power [m^2]":
                                            // Displacement to velocity: two multiplications by
                                            // j·omega per bin.
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                phaseAssignedSpectra[ch].Real[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                phaseAssignedSpectra[ch].Imaginary[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                Complex response = new Complex(phaseAssignedSpectra[ch].Real[i], phaseAssignedSpectra[ch].Imaginary[i]);

                                                response *= new Complex(0, omega);
                                                response *= new Complex(0, omega);

                                                phaseAssignedSpectra[ch].Real[i] = response.Real;
                                                phaseAssignedSpectra[ch].Imaginary[i] = response.Imaginary;
                                            }

                                            phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                            break;

                                        case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                phaseAssignedSpectra[ch].Real[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                phaseAssignedSpectra[ch].Imaginary[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                Complex response = new Complex(phaseAssignedSpectra[ch].Real[i], phaseAssignedSpectra[ch].Imaginary[i]);

                                                response *= new Complex(0, omega);
                                                response *= new Complex(0, omega);

                                                phaseAssignedSpectra[ch].Real[i] = response.Real;
                                                phaseAssignedSpectra[ch].Imaginary[i] = response.Imaginary;
                                            }

                                            phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                            break;

                                        case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                            phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                            phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();
                                            break;

                                        default:
                                            phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                            phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();
                                            break;
                                    }

                                    break;


                                case 2: // acceleration

                                    switch (phaseAssignedSpectra[ch].Comment2)
                                    {
                                        case "Phase Assigned Spectrum - Power [m^2]":
                                            // Displacement to acceleration: four multiplications
                                            // by j·omega per bin.
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                phaseAssignedSpectra[ch].Real[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real()[i];
                                                phaseAssignedSpectra[ch].Imaginary[i] = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary()[i];

                                                Complex response = new Complex(phaseAssignedSpectra[ch].Real[i], phaseAssignedSpectra[ch].Imaginary[i]);

                                                response *= new Complex(0, omega);
                                                response *= new Complex(0, omega);
                                                response *= new Complex(0, omega);
                                                response *= new Complex(0, omega);

                                                phaseAssignedSpectra[ch].Real[i] = response.Real;
                                                phaseAssignedSpectra[ch].Imaginary[i] = response.Imaginary;
                                            }

                                            phaseAssignedSpectra[ch].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                            break;

                                        case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                            phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                            phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();
                                            break;

                                        case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                            phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                            phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();
                                            break;

                                        default:
                                            phaseAssignedSpectra[ch].Real = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Real().ToArray();
                                            phaseAssignedSpectra[ch].Imaginary = randomnoiseFFTProcessing.ResponsePhaseAssignedSpectrum.Column(ch).Imaginary().ToArray();
                                            break;
                                    }

                                    break;
                            }
                        }
                    }

                    // Frequency-by-channel complex matrix, passed in the fourth slot of the
                    // results event.
                    Complex[,] complexResults = new Complex[frequencyOUT.Count, phaseAssignedSpectra.Length];

                    for (int ch = 0; ch < phaseAssignedSpectra.Length; ch++)
                    {
                        for (int freq = 0; freq < frequencyOUT.Count; freq++)
                        {
                            complexResults[freq, ch] = new Complex(phaseAssignedSpectra[ch].Real[freq], phaseAssignedSpectra[ch].Imaginary[freq]);
                        }
                    }

                    // Only the phase-assigned slot is filled; autospectra are not passed in this
                    // mode.
                    OnTestResultsAvailable(frequencyOUT.ToArray(), null, null, complexResults, null, null);

                    // SAVE RESULTS

                    directoryData = applicationSettings.DataFolder;

                    if (!Directory.Exists(directoryData))
                        Directory.CreateDirectory(directoryData);

                    now = DateTime.Now;

                    // The file format setting chooses the output, with the same name pattern as in
                    // Spectra mode.
                    switch (randomNoiseTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:

                            // Serialize Results data

                            xmlSerializer = new XmlSerializer(typeof(PhaseAssignedSpectrumData[]));

                            // The whole array is serialized into one Results.xml file.
                            using (var writer = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Results.xml", false))
                            {
                                xmlSerializer.Serialize(writer, phaseAssignedSpectra);
                            }

                            break;


                        case ResultFileFormatTypes.CSV:

                            string unitStr = "";
                            string rowStr = "";

                            var resultsWriter = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Phase Assigned Spectra.csv");

                            rowStr = "Name";

                            for (int ch = 0; ch < phaseAssignedSpectra.Length; ch++)
                            {
                                // Each name is followed by three empty cells, so it heads its four
                                // columns: real, imaginary, amplitude and phase.
                                rowStr = rowStr + "," + phaseAssignedSpectra[ch].Name + ",,,";
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment1";

                            for (int ch = 0; ch < phaseAssignedSpectra.Length; ch++)
                            {
                                rowStr = rowStr + "," + phaseAssignedSpectra[ch].Comment1 + ",,,";
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment2";

                            for (int ch = 0; ch < phaseAssignedSpectra.Length; ch++)
                            {
                                rowStr = rowStr + "," + phaseAssignedSpectra[ch].Comment2 + ",,,";
                            }

                            resultsWriter.WriteLine(rowStr);

                            resultsWriter.WriteLine();

                            rowStr = "Frequency [Hz]";

                            for (int ch = 0; ch < phaseAssignedSpectra.Length; ch++)
                            {
                                // The unit is taken from the label between "Power [" and "]".
                                unitStr = phaseAssignedSpectra[ch].Comment2.Replace("Phase Assigned Spectrum - Power [", "").Replace("]", "");

                                rowStr = rowStr + ",Real [" + unitStr + "]";
                                rowStr = rowStr + ",Imaginary [" + unitStr + "]";
                                rowStr = rowStr + ",Amplitude [" + unitStr + "]";
                                
                                rowStr = rowStr + ",Phase [degrees]";
                            }

                            resultsWriter.WriteLine(rowStr);

                            for (int i = 0; i < frequencyOUT.Count; i++)
                            {
                                rowStr = frequencyOUT[i].ToString();

                                for (int ch = 0; ch < phaseAssignedSpectra.Length; ch++)
                                {
                                    rowStr = rowStr + "," + phaseAssignedSpectra[ch].Real[i].ToString();
                                    rowStr = rowStr + "," + phaseAssignedSpectra[ch].Imaginary[i].ToString();
                                    // Amplitude and phase come from the data object, with the
                                    // phase requested in degrees.
                                    rowStr = rowStr + "," + phaseAssignedSpectra[ch].GetAmplitude(i).ToString();
                                    rowStr = rowStr + "," + phaseAssignedSpectra[ch].GetPhase(i, true).ToString();
                                }

                                resultsWriter.WriteLine(rowStr);
                            }

                            resultsWriter.Flush();
                            resultsWriter.Close();
                            resultsWriter = null;

                            break;

                        case ResultFileFormatTypes.MATLAB:

                            Export.MatlabBinaryArray(frequencyOUT.ToArray(), "frequency", directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Phase Assigned Spectra.mat", false);

                            for (int ch = 0; ch < phaseAssignedSpectra.Length; ch++)
                            {
                                // Real and imaginary parts are rejoined into a complex vector for
                                // the .mat file.
                                Vector<Complex> responsePhaseAssignedSpectrum = Vector<Complex>.Build.Dense(frequencyOUT.Count);

                                for (int i = 0; i < frequencyOUT.Count; i++)
                                {
                                    responsePhaseAssignedSpectrum[i] = new Complex(phaseAssignedSpectra[ch].Real[i], phaseAssignedSpectra[ch].Imaginary[i]);
                                }

                                // Each channel is appended to the same file after the frequency
                                // vector.
                                Export.MatlabBinaryArray(responsePhaseAssignedSpectrum, "data_" + phaseAssignedSpectra[ch].Name.Replace(" ", "_"), directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Phase Assigned Spectra.mat", true);
                            }

                            break;
                    }

                    break;


                // FRF mode: FRFs are always computed. Cross spectra and coherence are computed
                // only if already enabled in the settings, since those two flags are not changed
                // here.
                case MeasurementModeTypes.FRF:

                    OnFeedback("PROCESS", "Calculating FRFs...");

                    randomNoiseTestSettings.AnalysisFFTSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    randomNoiseTestSettings.AnalysisFFTSettings.AveragingTime = length / (double)randomNoiseTestSettings.AnalysisFFTSettings.SamplingFrequency;

                    // Phase-assigned spectra and principal force are switched off; CalcFRF is
                    // switched on.
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcPhaseAssignedSpectrum = false;
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcFRF = true;
                    randomNoiseTestSettings.AnalysisFFTSettings.CalcPrincipalForce = false;
                    randomNoiseTestSettings.AnalysisFFTSettings.ReferenceSignalsIndexes = null;
                    // Each cross definition gives one response/reference pair and therefore one
                    // FRF column.
                    randomNoiseTestSettings.AnalysisFFTSettings.RespRefCouples = new (int, int)[crossChannels.Count];

                    for (int i = 0; i < crossChannels.Count; i++)
                    {
                        randomNoiseTestSettings.AnalysisFFTSettings.RespRefCouples[i] = (crossChannels[i].RespId, crossChannels[i].RefId);
                    }

                    xmlSerializer = new XmlSerializer(typeof(RandomNoiseTestSettings));

                    using (var writer = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
                    {
                        xmlSerializer.Serialize(writer, randomNoiseTestSettings);
                    }

                    // Same processor and block loop as the other FFT modes.
                    randomnoiseFFTProcessing = new MultiSIMOFFTProcessing(randomNoiseTestSettings.AnalysisFFTSettings, activeChannels.Count);
                    totalAverages = randomnoiseFFTProcessing.Settings.Averages;

                    randomnoiseFFTProcessing.ResultsUpdated += RandomnoiseFFTProcessing_ResultsUpdated;

                    Matrix<double> timeBlock3 = Matrix<double>.Build.Dense(randomNoiseTestSettings.AnalysisFFTSettings.BlockSize, activeChannels.Count);

                    for (int av = 1; av <= randomNoiseTestSettings.AnalysisFFTSettings.Averages; av++)
                    {
                        int offset = Overlaping.Calculate_Offset(av, randomNoiseTestSettings.AnalysisFFTSettings.BlockSize, randomNoiseTestSettings.AnalysisFFTSettings.Overlap);

                        float[] timeSignalOUT = new float[activeChannels.Count * randomNoiseTestSettings.AnalysisFFTSettings.BlockSize];

                        waveFileReader2.Position = 4 * activeChannels.Count * offset;

                        iSampleProviderOutputsSignals.Read(timeSignalOUT, 0, activeChannels.Count * randomNoiseTestSettings.AnalysisFFTSettings.BlockSize);

                        // Inputs and outputs
                        for (int i = 0; i < activeChannels.Count * randomNoiseTestSettings.AnalysisFFTSettings.BlockSize; i++)
                        {
                            int channel = i % activeChannels.Count;
                            int sample = i / activeChannels.Count;

                            timeBlock3[sample, channel] = timeSignalOUT[i];
                        }

                        randomnoiseFFTProcessing.Processing(timeBlock3);

                        // The FRF is passed to listeners along with the autospectrum for each
                        // block.
                        OnMultiSIMOFFTProcessingResultsUpdated(av, randomNoiseTestSettings.AnalysisFFTSettings.Averages, offset / deviceCapabilities.SampleRate, 0,
                                                               randomnoiseFFTProcessing.TimeAxis.ToArray(), randomnoiseFFTProcessing.FrequencyAxis.ToArray(), randomnoiseFFTProcessing.TimeBlock.ToArray(),
                                                               randomnoiseFFTProcessing.AutoSpectrum.ToArray(), null, null, null, randomnoiseFFTProcessing.Frf.ToArray(), null);
                    }

                    randomnoiseFFTProcessing.ResultsUpdated -= RandomnoiseFFTProcessing_ResultsUpdated;

                    waveFileReader2.Close();
                    waveFileReader2.Dispose();
                    waveFileReader2 = null;

                    frequencyOUT = new List<double>();

                    // Same band trimming rule for the result axis.
                    if (OutputChannels[outputIndex].Random.IsFiltered)
                    {
                        for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if (randomnoiseFFTProcessing.FrequencyAxis[i] >= OutputChannels[outputIndex].Random.HiPassFrequency &&
                                randomnoiseFFTProcessing.FrequencyAxis[i] <= OutputChannels[outputIndex].Random.LoPassFrequency)
                            {
                                frequencyOUT.Add(randomnoiseFFTProcessing.FrequencyAxis[i]);
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            frequencyOUT.Add(randomnoiseFFTProcessing.FrequencyAxis[i]);
                        }
                    }

                    // The autospectra are labelled and converted exactly as in Spectra mode, with
                    // outputs first and then inputs.
                    autoSpectrums = new AutoSpectrumData[activeChannels.Count];

                    overallCount = 0;

                    for (int ch = 0; ch < OutputChannels.Count; ch++)
                    {
                        if (OutputChannels[ch].IsActive && (OutputChannels[ch].SignalType == GeneratorSignalType.White || OutputChannels[ch].SignalType == GeneratorSignalType.Pink))
                        {
                            autoSpectrums[overallCount] = new AutoSpectrumData(OutputChannels[ch].Name, frequencyOUT.ToArray());

                            autoSpectrums[overallCount].Comment1 = "Random Noise Test";

                            string unit = OutputChannels[ch].SensitivityUnit.Replace("/V", "");

                            unit = unit.Replace("²", "^2");

                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            autoSpectrums[overallCount].Comment2 = "Autospectrum - Power [" + unit + "^2]";

                            overallCount++;
                        }
                    }

                    for (int ch = 0; ch < InputChannels.Count; ch++)
                    {
                        if (InputChannels[ch].IsActive)
                        {
                            autoSpectrums[overallCount] = new AutoSpectrumData(InputChannels[ch].Name, frequencyOUT.ToArray());

                            autoSpectrums[overallCount].Comment1 = "Random Noise Test";

                            string unit = InputChannels[ch].SensitivityUnit.Replace("mV/", "");

                            unit = unit.Replace("²", "^2");

                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            autoSpectrums[overallCount].Comment2 = "Autospectrum - Power [" + unit + "^2]";

                            overallCount++;
                        }
                    }

                    // Filtered autospectra: the same per-bin conversion rules, with labels
                    // switched at the last band bin.
                    if (OutputChannels[outputIndex].Random.IsFiltered)
                    {
                        int count = 0;

                        for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                        {
                            if (randomnoiseFFTProcessing.FrequencyAxis[i] >= OutputChannels[outputIndex].Random.HiPassFrequency &&
                                randomnoiseFFTProcessing.FrequencyAxis[i] <= OutputChannels[outputIndex].Random.LoPassFrequency)
                            {
                                double omega = 2 * Math.PI * randomnoiseFFTProcessing.FrequencyAxis[i];

                                for (int ch = 0; ch < activeChannels.Count; ch++)
                                {
                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        case -2: // acceleration
                                            switch (autoSpectrums[ch].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                case "Autospectrum - Power [(m/s)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 4));
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;

                                                default:
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;
                                            }

                                            break;


                                        case -1: // velocity

                                            switch (autoSpectrums[ch].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                case "Autospectrum - Power [(m/s)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 2));
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [m^2]";
                                                    break;

                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 2));
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;

                                                default:
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;
                                            }

                                            break;


                                        case 0: // displacement

                                            autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];

                                            break;


                                        case 1: // velocity

                                            switch (autoSpectrums[ch].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 2);
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                                    break;

                                                case "Autospectrum - Power [(m/s)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 2);
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;

                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                default:
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;
                                            }

                                            break;


                                        case 2: // acceleration

                                            switch (autoSpectrums[ch].Comment2)
                                            {
                                                case "Autospectrum - Power [m^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 4);
                                                    if (count == frequencyOUT.Count - 1) autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                                    break;

                                                case "Autospectrum - Power [(m/s)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                case "Autospectrum - Power [(m/s^2)^2]":
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;

                                                default:
                                                    autoSpectrums[ch].Amplitude[count] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i];
                                                    break;
                                            }

                                            break;
                                    }
                                }

                                count++;
                            }
                        }
                    }
                    else
                    {
                        for (int ch = 0; ch < activeChannels.Count; ch++)
                        {
                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                // Unfiltered autospectra: the same column-wise conversion rules as
                                // in Spectra mode.
                                case -2: // acceleration
                                    switch (autoSpectrums[ch].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 4));
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [m^2]";
                                            break;

                                        default:
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;
                                    }

                                    break;


                                case -1: // velocity

                                    switch (autoSpectrums[ch].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 2));
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [m^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * (1 / Math.Pow(omega, 2));
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            break;

                                        default:
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;
                                    }

                                    break;


                                case 0: // displacement

                                    autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();

                                    break;


                                case 1: // velocity

                                    switch (autoSpectrums[ch].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 2);
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 2);
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        default:
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;
                                    }

                                    break;


                                case 2: // acceleration

                                    switch (autoSpectrums[ch].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                autoSpectrums[ch].Amplitude[i] = randomnoiseFFTProcessing.AutoSpectrum.Column(ch)[i] * Math.Pow(omega, 4);
                                            }

                                            autoSpectrums[ch].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;

                                        default:
                                            autoSpectrums[ch].Amplitude = randomnoiseFFTProcessing.AutoSpectrum.Column(ch).ToArray();
                                            break;
                                    }

                                    break;
                            }
                        }
                    }

                    // The array is sized for every pair but filled only when cross spectra are
                    // enabled; otherwise its entries stay null.
                    CrossSpectrumData[] crossSpectrums = new CrossSpectrumData[crossChannels.Count];

                    // Cross spectra are labelled and converted only when enabled.
                    if (randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                    {
                        respName = "";
                        respUnit = "";
                        refName = "";
                        refUnit = "";

                        for (int coup = 0; coup < crossChannels.Count; coup++)
                        {
                            respName = crossChannels[coup].RespChannelName;

                            refName = crossChannels[coup].RefChannelName;

                            // The reference unit comes from whichever list holds the name. An
                            // input unit overrides an output unit when both match, and a name
                            // found in neither keeps the previous pair's unit.
                            if (OutputChannels.Find(x => x.Name == refName) != null)
                            {
                                refUnit = OutputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("/V", "");
                            }

                            if (InputChannels.Find(x => x.Name == refName) != null)
                            {
                                refUnit = InputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("mV/", "");
                            }

                            if (OutputChannels.Find(x => x.Name == respName) != null)
                            {
                                respUnit = OutputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("/V", "");
                            }

                            if (InputChannels.Find(x => x.Name == respName) != null)
                            {
                                respUnit = InputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("mV/", "");
                            }

                            // Named "response - reference". The unit label lists the reference
                            // first and then the response.
                            crossSpectrums[coup] = new CrossSpectrumData(respName + " - " + refName, frequencyOUT.Count);

                            crossSpectrums[coup].Comment1 = "Random Noise Test";

                            refUnit = refUnit.Replace("²", "^2");

                            if (refUnit.Contains("/") && !refUnit.StartsWith("(") && !refUnit.EndsWith(")"))
                            {
                                refUnit = "(" + refUnit + ")";
                            }

                            respUnit = respUnit.Replace("²", "^2");

                            if (respUnit.Contains("/") && !respUnit.StartsWith("(") && !respUnit.EndsWith(")"))
                            {
                                respUnit = "(" + respUnit + ")";
                            }

                            // For example, reference "(m/s^2)" and response "m" give
                            // "Cross-spectrum - [(m/s^2).m]".
                            crossSpectrums[coup].Comment2 = "Cross-spectrum - [" + refUnit + "." + respUnit + "]";

                            crossSpectrums[coup].Frequencies = frequencyOUT.ToArray();

                            if (OutputChannels[outputIndex].Random.IsFiltered)
                            {
                                int count = 0;

                                for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                                {
                                    if (randomnoiseFFTProcessing.FrequencyAxis[i] >= OutputChannels[outputIndex].Random.HiPassFrequency &&
                                        randomnoiseFFTProcessing.FrequencyAxis[i] <= OutputChannels[outputIndex].Random.LoPassFrequency)
                                    {
                                        double omega = 2 * Math.PI * randomnoiseFFTProcessing.FrequencyAxis[i];

                                        crossSpectrums[coup].Real[count] = randomnoiseFFTProcessing.ResponseCrossSpectrum.Column(coup).Real()[i];
                                        crossSpectrums[coup].Imaginary[count] = randomnoiseFFTProcessing.ResponseCrossSpectrum.Column(coup).Imaginary()[i];

                                        // A cross spectrum carries both channels' units, so the
                                        // multiplier collects one factor per side.
                                        Complex response = new Complex(crossSpectrums[coup].Real[count], crossSpectrums[coup].Imaginary[count]);

                                        // Starts at 1, so a side that needs no conversion leaves
                                        // the value unchanged.
                                        Complex multiplier = new Complex(1, 0);

                                        string unit1 = refUnit;
                                        string unit2 = respUnit;

                                        // The switches on refUnit and respUnit match only the
                                        // exact strings "m", "(m/s)" and "(m/s^2)". Any other unit
                                        // keeps factor 1 and its own name.
                                        switch (applicationSettings.IntegrateDifferentiate)
                                        {
                                            // -2: each acceleration side is divided by (j·omega)^2
                                            // and relabelled m; displacement and velocity sides
                                            // keep their units.
                                            case -2: // acceleration

                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        unit1 = "m";
                                                        break;

                                                    case "(m/s)":
                                                        unit1 = "(m/s)";
                                                        break;

                                                    case "(m/s^2)":
                                                        unit1 = "m";
                                                        // (j·omega)^2 equals -omega^2, so the two divisions
                                                        // together multiply by -1/omega^2.
                                                        multiplier /= new Complex(0, omega);
                                                        multiplier /= new Complex(0, omega);
                                                        break;
                                                }

                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        unit2 = "m";
                                                        break;

                                                    case "(m/s)":
                                                        unit2 = "(m/s)";
                                                        break;

                                                    case "(m/s^2)":
                                                        unit2 = "m";
                                                        multiplier /= new Complex(0, omega);
                                                        multiplier /= new Complex(0, omega);
                                                        break;
                                                }

                                                // A single multiplication applies both sides'
                                                // factors. With both sides in acceleration at 100
                                                // Hz, the value is divided by about 1.56e11.
                                                response *= multiplier;

                                                crossSpectrums[coup].Real[count] = response.Real;
                                                crossSpectrums[coup].Imaginary[count] = response.Imaginary;

                                                // The label is built from the converted units and
                                                // set at the last band bin.
                                                if (count == frequencyOUT.Count - 1) crossSpectrums[coup].Comment2 = "Cross-spectrum - [" + unit1 + "." + unit2 + "]";

                                                break;


                                            // -1: velocity becomes displacement and acceleration
                                            // becomes velocity, with one j·omega division for each
                                            // converted side.
                                            case -1: // velocity

                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        unit1 = "m";
                                                        break;

                                                    case "(m/s)":
                                                        unit1 = "m";
                                                        // One division by j·omega: the magnitude is divided
                                                        // by omega and the phase shifts by -90 degrees.
                                                        multiplier /= new Complex(0, omega);
                                                        break;

                                                    case "(m/s^2)":
                                                        unit1 = "(m/s)";
                                                        multiplier /= new Complex(0, omega);
                                                        break;
                                                }

                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        unit2 = "m";
                                                        break;

                                                    case "(m/s)":
                                                        unit2 = "m";
                                                        multiplier /= new Complex(0, omega);
                                                        break;

                                                    case "(m/s^2)":
                                                        unit2 = "(m/s)";
                                                        multiplier /= new Complex(0, omega);
                                                        break;
                                                }

                                                response *= multiplier;

                                                crossSpectrums[coup].Real[count] = response.Real;
                                                crossSpectrums[coup].Imaginary[count] = response.Imaginary;

                                                if (count == frequencyOUT.Count - 1) crossSpectrums[coup].Comment2 = "Cross-spectrum - [" + unit1 + "." + unit2 + "]";

                                                break;


                                            // 0: the bin is copied unchanged.
                                            case 0: // displacement

                                                crossSpectrums[coup].Real[count] = randomnoiseFFTProcessing.ResponseCrossSpectrum.Column(coup).Real()[i];
                                                crossSpectrums[coup].Imaginary[count] = randomnoiseFFTProcessing.ResponseCrossSpectrum.Column(coup).Imaginary()[i];

                                                break;


                                            // +1: displacement becomes velocity and velocity
                                            // becomes acceleration, with one j·omega
                                            // multiplication for each converted side; acceleration
                                            // stays as it is.
                                            case 1: // velocity

                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        unit1 = "(m/s)";
                                                        // One multiplication by j·omega: the magnitude is
                                                        // multiplied by omega and the phase shifts by +90
                                                        // degrees.
                                                        multiplier *= new Complex(0, omega);
                                                        break;

                                                    case "(m/s)":
                                                        unit1 = "(m/s^2)";
                                                        multiplier *= new Complex(0, omega);
                                                        break;

                                                    case "(m/s^2)":
                                                        unit1 = "(m/s^2)";
                                                        break;
                                                }

                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        unit2 = "(m/s)";
                                                        multiplier *= new Complex(0, omega);
                                                        break;

                                                    case "(m/s)":
                                                        unit2 = "(m/s^2)";
                                                        multiplier *= new Complex(0, omega);
                                                        break;

                                                    case "(m/s^2)":
                                                        unit2 = "(m/s^2)";
                                                        break;
                                                }

                                                response *= multiplier;

                                                crossSpectrums[coup].Real[count] = response.Real;
                                                crossSpectrums[coup].Imaginary[count] = response.Imaginary;

                                                if (count == frequencyOUT.Count - 1) crossSpectrums[coup].Comment2 = "Cross-spectrum - [" + unit1 + "." + unit2 + "]";

                                                break;


                                            // +2: only displacement sides are differentiated
                                            // twice, by multiplying by (j·omega)^2.
                                            case 2: // acceleration

                                                switch (refUnit)
                                                {
                                                    case "m":
                                                        unit1 = "(m/s^2)";
                                                        // Two multiplications give -omega^2, so at 100 Hz
                                                        // the factor is about -3.95e5.
                                                        multiplier *= new Complex(0, omega);
                                                        multiplier *= new Complex(0, omega);
                                                        break;

                                                    case "(m/s)":
                                                        unit1 = "(m/s)";
                                                        break;

                                                    case "(m/s^2)":
                                                        unit1 = "(m/s^2)";
                                                        break;
                                                }

                                                switch (respUnit)
                                                {
                                                    case "m":
                                                        unit2 = "(m/s^2)";
                                                        multiplier *= new Complex(0, omega);
                                                        multiplier *= new Complex(0, omega);
                                                        break;

                                                    case "(m/s)":
                                                        unit2 = "(m/s)";
                                                        break;

                                                    case "(m/s^2)":
                                                        unit2 = "(m/s^2)";
                                                        break;
                                                }

                                                response *= multiplier;

                                                crossSpectrums[coup].Real[count] = response.Real;
                                                crossSpectrums[coup].Imaginary[count] = response.Imaginary;

                                                if (count == frequencyOUT.Count - 1) crossSpectrums[coup].Comment2 = "Cross-spectrum - [" + unit1 + "." + unit2 + "]";

                                                break;
                                        }

                                        count++;
                                    }
                                }
                            }
                            else
                            {
                                // Unfiltered: whole columns are copied first, then a multiplier
                                // per bin is built and applied in one pass.
                                crossSpectrums[coup].Real = randomnoiseFFTProcessing.ResponseCrossSpectrum.Column(coup).Real().ToArray();
                                crossSpectrums[coup].Imaginary = randomnoiseFFTProcessing.ResponseCrossSpectrum.Column(coup).Imaginary().ToArray();

                                // Every bin starts at 1, so sides that need no conversion leave
                                // the values unchanged.
                                Vector<Complex> multipliers = Vector<Complex>.Build.Dense(frequencyOUT.Count, new Complex(1, 0));

                                string unit1 = refUnit;
                                string unit2 = respUnit;

                                // Same unit rules as in the filtered case, applied to the per-bin
                                // multipliers.
                                switch (applicationSettings.IntegrateDifferentiate)
                                {
                                    case -2: // acceleration

                                        switch (refUnit)
                                        {
                                            case "m":
                                                unit1 = "m";
                                                break;

                                            case "(m/s)":
                                                unit1 = "(m/s)";
                                                break;

                                            case "(m/s^2)":
                                                unit1 = "m";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    // Each bin's multiplier is divided twice by j·omega
                                                    // for an acceleration side.
                                                    multipliers[i] /= new Complex(0, omega);
                                                    multipliers[i] /= new Complex(0, omega);
                                                }

                                                break;
                                        }

                                        switch (respUnit)
                                        {
                                            case "m":
                                                unit2 = "m";
                                                break;

                                            case "(m/s)":
                                                unit2 = "(m/s)";
                                                break;

                                            case "(m/s^2)":
                                                unit2 = "m";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] /= new Complex(0, omega);
                                                    multipliers[i] /= new Complex(0, omega);
                                                }

                                                break;
                                        }

                                        // The collected multipliers are applied bin by bin, and
                                        // the label is set once afterwards.
                                        for (int i = 0; i < frequencyOUT.Count; i++)
                                        {
                                            Complex response = new Complex(crossSpectrums[coup].Real[i], crossSpectrums[coup].Imaginary[i]);

                                            response *= multipliers[i];

                                            crossSpectrums[coup].Real[i] = response.Real;
                                            crossSpectrums[coup].Imaginary[i] = response.Imaginary;
                                        }

                                        // For example, both sides in (m/s^2) give the label
                                        // "[m.m]".
                                        crossSpectrums[coup].Comment2 = "Cross-spectrum - [" + unit1 + "." + unit2 + "]";

                                        break;


                                    // -1: one j·omega division per converted side, per bin.
                                    case -1: // velocity

                                        switch (refUnit)
                                        {
                                            case "m":
                                                unit1 = "m";
                                                break;

                                            case "(m/s)":
                                                unit1 = "m";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] /= new Complex(0, omega);
                                                }

                                                break;

                                            case "(m/s^2)":
                                                unit1 = "(m/s)";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] /= new Complex(0, omega);
                                                }

                                                break;
                                        }

                                        switch (respUnit)
                                        {
                                            case "m":
                                                unit2 = "m";
                                                break;

                                            case "(m/s)":
                                                unit2 = "m";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] /= new Complex(0, omega);
                                                }

                                                break;

                                            case "(m/s^2)":
                                                unit2 = "(m/s)";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] /= new Complex(0, omega);
                                                }

                                                break;
                                        }

                                        for (int i = 0; i < frequencyOUT.Count; i++)
                                        {
                                            Complex response = new Complex(crossSpectrums[coup].Real[i], crossSpectrums[coup].Imaginary[i]);

                                            response *= multipliers[i];

                                            crossSpectrums[coup].Real[i] = response.Real;
                                            crossSpectrums[coup].Imaginary[i] = response.Imaginary;
                                        }

                                        crossSpectrums[coup].Comment2 = "Cross-spectrum - [" + unit1 + "." + unit2 + "]";

                                        break;


                                    // 0: the columns are copied again with no conversion.
                                    case 0: // displacement

                                        crossSpectrums[coup].Real = randomnoiseFFTProcessing.ResponseCrossSpectrum.Column(coup).Real().ToArray();
                                        crossSpectrums[coup].Imaginary = randomnoiseFFTProcessing.ResponseCrossSpectrum.Column(coup).Imaginary().ToArray();

                                        break;


                                    // +1: one j·omega multiplication per converted side, per bin.
                                    case 1: // velocity

                                        switch (refUnit)
                                        {
                                            case "m":
                                                unit1 = "(m/s)";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] *= new Complex(0, omega);
                                                }

                                                break;

                                            case "(m/s)":
                                                unit1 = "(m/s^2)";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] *= new Complex(0, omega);
                                                }

                                                break;

                                            case "(m/s^2)":
                                                unit1 = "(m/s^2)";
                                                break;
                                        }

                                        switch (respUnit)
                                        {
                                            case "m":
                                                unit2 = "(m/s)";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] *= new Complex(0, omega);
                                                }

                                                break;

                                            case "(m/s)":
                                                unit2 = "(m/s^2)";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] *= new Complex(0, omega);
                                                }

                                                break;

                                            case "(m/s^2)":
                                                unit2 = "(m/s^2)";
                                                break;
                                        }

                                        for (int i = 0; i < frequencyOUT.Count; i++)
                                        {
                                            Complex response = new Complex(crossSpectrums[coup].Real[i], crossSpectrums[coup].Imaginary[i]);

                                            response *= multipliers[i];

                                            crossSpectrums[coup].Real[i] = response.Real;
                                            crossSpectrums[coup].Imaginary[i] = response.Imaginary;
                                        }

                                        crossSpectrums[coup].Comment2 = "Cross-spectrum - [" + unit1 + "." + unit2 + "]";

                                        break;


                                    // +2: two j·omega multiplications for each displacement side,
                                    // per bin.
                                    case 2: // acceleration

                                        switch (refUnit)
                                        {
                                            case "m":
                                                unit1 = "(m/s^2)";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] *= new Complex(0, omega);
                                                    multipliers[i] *= new Complex(0, omega);
                                                }

                                                break;

                                            case "(m/s)":
                                                unit1 = "(m/s)";
                                                break;

                                            case "(m/s^2)":
                                                unit1 = "(m/s^2)";
                                                break;
                                        }

                                        switch (respUnit)
                                        {
                                            case "m":
                                                unit2 = "(m/s^2)";

                                                for (int i = 0; i < frequencyOUT.Count; i++)
                                                {
                                                    double omega = 2 * Math.PI * frequencyOUT[i];

                                                    multipliers[i] *= new Complex(0, omega);
                                                    multipliers[i] *= new Complex(0, omega);
                                                }

                                                break;

                                            case "(m/s)":
                                                unit2 = "(m/s)";
                                                break;

                                            case "(m/s^2)":
                                                unit2 = "(m/s^2)";
                                                break;
                                        }

                                        for (int i = 0; i < frequencyOUT.Count; i++)
                                        {
                                            Complex response = new Complex(crossSpectrums[coup].Real[i], crossSpectrums[coup].Imaginary[i]);

                                            response *= multipliers[i];

                                            crossSpectrums[coup].Real[i] = response.Real;
                                            crossSpectrums[coup].Imaginary[i] = response.Imaginary;
                                        }

                                        crossSpectrums[coup].Comment2 = "Cross-spectrum - [" + unit1 + "." + unit2 + "]";

                                        break;
                                }
                            }
                        }
                    }

                    // One FRF per cross pair, always computed in this mode.
                    FRFData[] frfs = new FRFData[crossChannels.Count];

                    respName = "";
                    respUnit = "";
                    refName = "";
                    refUnit = "";

                    for (int coup = 0; coup < crossChannels.Count; coup++)
                    {
                        respName = crossChannels[coup].RespChannelName;

                        refName = crossChannels[coup].RefChannelName;

                        // Same unit lookup as for the cross spectra.
                        if (OutputChannels.Find(x => x.Name == refName) != null)
                        {
                            refUnit = OutputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("/V", "");
                        }

                        if (InputChannels.Find(x => x.Name == refName) != null)
                        {
                            refUnit = InputChannels.Find(x => x.Name == refName).SensitivityUnit.Replace("mV/", "");
                        }

                        if (OutputChannels.Find(x => x.Name == respName) != null)
                        {
                            respUnit = OutputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("/V", "");
                        }

                        if (InputChannels.Find(x => x.Name == respName) != null)
                        {
                            respUnit = InputChannels.Find(x => x.Name == respName).SensitivityUnit.Replace("mV/", "");
                        }

                        frfs[coup] = new FRFData(respName + " - " + refName, frequencyOUT.Count);

                        frfs[coup].Comment1 = "Random Noise Test";

                        refUnit = refUnit.Replace("²", "^2");

                        if (refUnit.Contains("/") && !refUnit.StartsWith("(") && !refUnit.EndsWith(")"))
                        {
                            refUnit = "(" + refUnit + ")";
                        }

                        respUnit = respUnit.Replace("²", "^2");

                        if (respUnit.Contains("/") && !respUnit.StartsWith("(") && !respUnit.EndsWith(")"))
                        {
                            respUnit = "(" + respUnit + ")";
                        }

                        // The FRF label is response over reference, for example "FRF -
                        // [(m/s^2)/(m/s^2)]".
                        frfs[coup].Comment2 = "FRF - [" + respUnit + "/" + refUnit + "]";

                        frfs[coup].Frequencies = frequencyOUT.ToArray();

                        if (OutputChannels[outputIndex].Random.IsFiltered)
                        {
                            int count = 0;

                            for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                            {
                                if (randomnoiseFFTProcessing.FrequencyAxis[i] >= OutputChannels[outputIndex].Random.HiPassFrequency &&
                                    randomnoiseFFTProcessing.FrequencyAxis[i] <= OutputChannels[outputIndex].Random.LoPassFrequency)
                                {
                                    double omega = 2 * Math.PI * randomnoiseFFTProcessing.FrequencyAxis[i];

                                    frfs[coup].Real[count] = randomnoiseFFTProcessing.Frf.Column(coup).Real()[i];
                                    frfs[coup].Imaginary[count] = randomnoiseFFTProcessing.Frf.Column(coup).Imaginary()[i];

                                    // An FRF is response divided by reference, so the response
                                    // side converts like a spectrum and the reference side gets
                                    // the inverse factor.
                                    Complex response = new Complex(frfs[coup].Real[count], frfs[coup].Imaginary[count]);

                                    Complex multiplier = new Complex(1, 0);

                                    // unit1 is the response unit and unit2 the reference unit, the
                                    // reverse of the cross-spectrum order.
                                    string unit1 = respUnit;
                                    string unit2 = refUnit;

                                    switch (applicationSettings.IntegrateDifferentiate)
                                    {
                                        // -2: an acceleration response is divided by (j·omega)^2
                                        // and an acceleration reference is multiplied by it. When
                                        // both are acceleration the net factor is 1 and the label
                                        // becomes "[m/m]".
                                        case -2: // acceleration

                                            switch (respUnit)
                                            {
                                                case "m":
                                                    unit1 = "m";
                                                    break;

                                                case "(m/s)":
                                                    unit1 = "(m/s)";
                                                    break;

                                                case "(m/s^2)":
                                                    unit1 = "m";
                                                    multiplier /= new Complex(0, omega);
                                                    multiplier /= new Complex(0, omega);
                                                    break;
                                            }

                                            switch (refUnit)
                                            {
                                                case "m":
                                                    unit2 = "m";
                                                    break;

                                                case "(m/s)":
                                                    unit2 = "(m/s)";
                                                    break;

                                                case "(m/s^2)":
                                                    unit2 = "m";
                                                    // The reference side multiplies, because dividing
                                                    // the denominator by (j·omega)^2 equals multiplying
                                                    // the ratio by it.
                                                    multiplier *= new Complex(0, omega);
                                                    multiplier *= new Complex(0, omega);
                                                    break;
                                            }

                                            // The combined factor is applied once per bin.
                                            response *= multiplier;

                                            frfs[coup].Real[count] = response.Real;
                                            frfs[coup].Imaginary[count] = response.Imaginary;

                                            if (count == frequencyOUT.Count - 1) frfs[coup].Comment2 = "FRF - [" + unit1 + "/" + unit2 + "]";

                                            break;


                                        // -1: the response is divided by j·omega and the reference
                                        // multiplied by j·omega, once for each converted side.
                                        case -1: // velocity

                                            switch (respUnit)
                                            {
                                                case "m":
                                                    unit1 = "m";
                                                    break;

                                                case "(m/s)":
                                                    unit1 = "m";
                                                    multiplier /= new Complex(0, omega);
                                                    break;

                                                case "(m/s^2)":
                                                    unit1 = "(m/s)";
                                                    multiplier /= new Complex(0, omega);
                                                    break;
                                            }

                                            switch (refUnit)
                                            {
                                                case "m":
                                                    unit2 = "m";
                                                    break;

                                                case "(m/s)":
                                                    unit2 = "m";
                                                    // The reference side is inverted again: a velocity
                                                    // reference turned into displacement multiplies by
                                                    // j·omega.
                                                    multiplier *= new Complex(0, omega);
                                                    break;

                                                case "(m/s^2)":
                                                    unit2 = "(m/s)";
                                                    multiplier *= new Complex(0, omega);
                                                    break;
                                            }

                                            response *= multiplier;

                                            frfs[coup].Real[count] = response.Real;
                                            frfs[coup].Imaginary[count] = response.Imaginary;

                                            if (count == frequencyOUT.Count - 1) frfs[coup].Comment2 = "FRF - [" + unit1 + "/" + unit2 + "]";

                                            break;


                                        // 0: the bin is copied unchanged.
                                        case 0: // displacement

                                            frfs[coup].Real[count] = randomnoiseFFTProcessing.Frf.Column(coup).Real()[i];
                                            frfs[coup].Imaginary[count] = randomnoiseFFTProcessing.Frf.Column(coup).Imaginary()[i];

                                            break;


                                        // +1: the response is multiplied by j·omega and the
                                        // reference divided by it.
                                        case 1: // velocity

                                            switch (respUnit)
                                            {
                                                case "m":
                                                    unit1 = "(m/s)";
                                                    multiplier *= new Complex(0, omega);
                                                    break;

                                                case "(m/s)":
                                                    unit1 = "(m/s^2)";
                                                    multiplier *= new Complex(0, omega);
                                                    break;

                                                case "(m/s^2)":
                                                    unit1 = "(m/s^2)";
                                                    break;
                                            }

                                            switch (refUnit)
                                            {
                                                case "m":
                                                    unit2 = "(m/s)";
                                                    // Dividing here raises the reference to the next
                                                    // derivative in the denominator.
                                                    multiplier /= new Complex(0, omega);
                                                    break;

                                                case "(m/s)":
                                                    unit2 = "(m/s^2)";
                                                    multiplier /= new Complex(0, omega);
                                                    break;

                                                case "(m/s^2)":
                                                    unit2 = "(m/s^2)";
                                                    break;
                                            }

                                            response *= multiplier;

                                            frfs[coup].Real[count] = response.Real;
                                            frfs[coup].Imaginary[count] = response.Imaginary;

                                            if (count == frequencyOUT.Count - 1) frfs[coup].Comment2 = "FRF - [" + unit1 + "/" + unit2 + "]";

                                            break;


                                        // +2: a displacement response is multiplied by (j·omega)^2
                                        // and a displacement reference divided by it.
                                        case 2: // acceleration

                                            switch (respUnit)
                                            {
                                                case "m":
                                                    unit1 = "(m/s^2)";
                                                    multiplier *= new Complex(0, omega);
                                                    multiplier *= new Complex(0, omega);
                                                    break;

                                                case "(m/s)":
                                                    unit1 = "(m/s)";
                                                    break;

                                                case "(m/s^2)":
                                                    unit1 = "(m/s^2)";
                                                    break;
                                            }

                                            switch (refUnit)
                                            {
                                                case "m":
                                                    unit2 = "(m/s^2)";
                                                    // The two divisions are the inverse of the
                                                    // response-side multiplication.
                                                    multiplier /= new Complex(0, omega);
                                                    multiplier /= new Complex(0, omega);
                                                    break;

                                                case "(m/s)":
                                                    unit2 = "(m/s)";
                                                    break;

                                                case "(m/s^2)":
                                                    unit2 = "(m/s^2)";
                                                    break;
                                            }

                                            response *= multiplier;

                                            frfs[coup].Real[count] = response.Real;
                                            frfs[coup].Imaginary[count] = response.Imaginary;

                                            if (count == frequencyOUT.Count - 1) frfs[coup].Comment2 = "FRF - [" + unit1 + "/" + unit2 + "]";

                                            break;
                                    }

                                    count++;
                                }
                            }
                        }
                        else
                        {
                            // Unfiltered FRFs: whole columns are copied, then scaled by per-bin
                            // multipliers.
                            frfs[coup].Real = randomnoiseFFTProcessing.Frf.Column(coup).Real().ToArray();
                            frfs[coup].Imaginary = randomnoiseFFTProcessing.Frf.Column(coup).Imaginary().ToArray();

                            // Multipliers are built as for the cross spectra, but with the
                            // reference side inverted.
                            Vector<Complex> multipliers = Vector<Complex>.Build.Dense(frequencyOUT.Count, new Complex(1, 0));

                            string unit1 = respUnit;
                            string unit2 = refUnit;

                            // Same rules as in the filtered FRF case, applied across every bin.
                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                case -2: // acceleration

                                    switch (respUnit)
                                    {
                                        case "m":
                                            unit1 = "m";
                                            break;

                                        case "(m/s)":
                                            unit1 = "(m/s)";
                                            break;

                                        case "(m/s^2)":
                                            unit1 = "m";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] /= new Complex(0, omega);
                                                multipliers[i] /= new Complex(0, omega);
                                            }

                                            break;
                                    }

                                    switch (refUnit)
                                    {
                                        case "m":
                                            unit2 = "m";
                                            break;

                                        case "(m/s)":
                                            unit2 = "(m/s)";
                                            break;

                                        case "(m/s^2)":
                                            unit2 = "m";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                // An acceleration reference multiplies the bin by
                                                // (j·omega)^2 twice over the loop, which is the
                                                // inverse of the response side's division.
                                                multipliers[i] *= new Complex(0, omega);
                                                multipliers[i] *= new Complex(0, omega);
                                            }

                                            break;
                                    }

                                    // The multipliers are applied in place and the label is set
                                    // once afterwards.
                                    for (int i = 0; i < frequencyOUT.Count; i++)
                                    {
                                        Complex response = new Complex(frfs[coup].Real[i], frfs[coup].Imaginary[i]);

                                        response *= multipliers[i];

                                        frfs[coup].Real[i] = response.Real;
                                        frfs[coup].Imaginary[i] = response.Imaginary;
                                    }

                                    // The label shows the converted response over the converted
                                    // reference.
                                    frfs[coup].Comment2 = "FRF - [" + unit1 + "/" + unit2 + "]";

                                    break;


                                case -1: // velocity

                                    switch (respUnit)
                                    {
                                        case "m":
                                            unit1 = "m";
                                            break;

                                        case "(m/s)":
                                            unit1 = "m";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] /= new Complex(0, omega);
                                            }

                                            break;

                                        case "(m/s^2)":
                                            unit1 = "(m/s)";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] /= new Complex(0, omega);
                                            }

                                            break;
                                    }

                                    switch (refUnit)
                                    {
                                        case "m":
                                            unit2 = "m";
                                            break;

                                        case "(m/s)":
                                            unit2 = "m";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] *= new Complex(0, omega);
                                            }

                                            break;

                                        case "(m/s^2)":
                                            unit2 = "(m/s)";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] *= new Complex(0, omega);
                                            }

                                            break;
                                    }

                                    for (int i = 0; i < frequencyOUT.Count; i++)
                                    {
                                        Complex response = new Complex(frfs[coup].Real[i], frfs[coup].Imaginary[i]);

                                        response *= multipliers[i];

                                        frfs[coup].Real[i] = response.Real;
                                        frfs[coup].Imaginary[i] = response.Imaginary;
                                    }

                                    frfs[coup].Comment2 = "FRF - [" + unit1 + "/" + unit2 + "]";

                                    break;


                                // 0: the columns are copied unchanged.
                                case 0: // displacement

                                    frfs[coup].Real = randomnoiseFFTProcessing.Frf.Column(coup).Real().ToArray();
                                    frfs[coup].Imaginary = randomnoiseFFTProcessing.Frf.Column(coup).Imaginary().ToArray();

                                    break;


                                // +1: the response multiplies by j·omega and the reference divides
                                // by it, per bin.
                                case 1: // velocity

                                    switch (respUnit)
                                    {
                                        case "m":
                                            unit1 = "(m/s)";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] *= new Complex(0, omega);
                                            }

                                            break;

                                        case "(m/s)":
                                            unit1 = "(m/s^2)";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] *= new Complex(0, omega);
                                            }

                                            break;

                                        case "(m/s^2)":
                                            unit1 = "(m/s^2)";
                                            break;
                                    }

                                    switch (refUnit)
                                    {
                                        case "m":
                                            unit2 = "(m/s)";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] /= new Complex(0, omega);
                                            }

                                            break;

                                        case "(m/s)":
                                            unit2 = "(m/s^2)";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] /= new Complex(0, omega);
                                            }

                                            break;

                                        case "(m/s^2)":
                                            unit2 = "(m/s^2)";
                                            break;
                                    }

                                    for (int i = 0; i < frequencyOUT.Count; i++)
                                    {
                                        Complex response = new Complex(frfs[coup].Real[i], frfs[coup].Imaginary[i]);

                                        response *= multipliers[i];

                                        frfs[coup].Real[i] = response.Real;
                                        frfs[coup].Imaginary[i] = response.Imaginary;
                                    }

                                    frfs[coup].Comment2 = "FRF - [" + unit1 + "/" + unit2 + "]";

                                    break;


                                // +2: a displacement response times (j·omega)^2, a displacement
                                // reference divided by it, per bin.
                                case 2: // acceleration

                                    switch (respUnit)
                                    {
                                        case "m":
                                            unit1 = "(m/s^2)";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] *= new Complex(0, omega);
                                                multipliers[i] *= new Complex(0, omega);
                                            }

                                            break;

                                        case "(m/s)":
                                            unit1 = "(m/s)";
                                            break;

                                        case "(m/s^2)":
                                            unit1 = "(m/s^2)";
                                            break;
                                    }

                                    switch (refUnit)
                                    {
                                        case "m":
                                            unit2 = "(m/s^2)";

                                            for (int i = 0; i < frequencyOUT.Count; i++)
                                            {
                                                double omega = 2 * Math.PI * frequencyOUT[i];

                                                multipliers[i] /= new Complex(0, omega);
                                                multipliers[i] /= new Complex(0, omega);
                                            }

                                            break;

                                        case "(m/s)":
                                            unit2 = "(m/s)";
                                            break;

                                        case "(m/s^2)":
                                            unit2 = "(m/s^2)";
                                            break;
                                    }

                                    for (int i = 0; i < frequencyOUT.Count; i++)
                                    {
                                        Complex response = new Complex(frfs[coup].Real[i], frfs[coup].Imaginary[i]);

                                        response *= multipliers[i];

                                        frfs[coup].Real[i] = response.Real;
                                        frfs[coup].Imaginary[i] = response.Imaginary;
                                    }

                                    frfs[coup].Comment2 = "FRF - [" + unit1 + "/" + unit2 + "]";

                                    break;
                            }
                        }
                    }

                    // The array is sized for every pair but filled only when coherence is enabled.
                    CoherenceData[] coherences = new CoherenceData[crossChannels.Count];

                    // Coherence is copied only when it was enabled in the settings.
                    if (randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                    {
                        respName = "";
                        refName = "";

                        for (int coup = 0; coup < crossChannels.Count; coup++)
                        {
                            respName = crossChannels[coup].RespChannelName;

                            refName = crossChannels[coup].RefChannelName;

                            coherences[coup] = new CoherenceData(respName + " - " + refName, frequencyOUT.Count);

                            coherences[coup].Comment1 = "Random Noise Test";

                            // Coherence has no unit, hence the empty brackets. It is never
                            // converted by IntegrateDifferentiate.
                            coherences[coup].Comment2 = "Coherence - []";

                            coherences[coup].Frequencies = frequencyOUT.ToArray();

                            if (OutputChannels[outputIndex].Random.IsFiltered)
                            {
                                int count = 0;

                                for (int i = 0; i < randomnoiseFFTProcessing.FrequencyAxis.Count; i++)
                                {
                                    if (randomnoiseFFTProcessing.FrequencyAxis[i] >= OutputChannels[outputIndex].Random.HiPassFrequency &&
                                        randomnoiseFFTProcessing.FrequencyAxis[i] <= OutputChannels[outputIndex].Random.LoPassFrequency)
                                    {
                                        // Filtered: only band bins are copied, at compact index
                                        // count.
                                        coherences[coup].Value[count] = randomnoiseFFTProcessing.Coherence.Column(coup)[i];

                                        count++;
                                    }
                                }
                            }
                            else
                            {
                                // Unfiltered: the whole column is copied.
                                coherences[coup].Value = randomnoiseFFTProcessing.Coherence.Column(coup).ToArray();
                            }
                        }
                    }

                    // All result matrices are allocated; the cross and coherence matrices stay
                    // filled with default values when their flags are off.
                    double[,] spectraMatrix1 = new double[frequencyOUT.Count, autoSpectrums.Length];
                    Complex[,] complexResults1 = new Complex[frequencyOUT.Count, crossSpectrums.Length];
                    Complex[,] complexResults2 = new Complex[frequencyOUT.Count, frfs.Length];
                    double[,] coherenceResults = new double[frequencyOUT.Count, coherences.Length];

                    for (int ch = 0; ch < autoSpectrums.Length; ch++)
                    {
                        int freq = 0;

                        while (freq < frequencyOUT.Count)
                        {
                            spectraMatrix1[freq, ch] = autoSpectrums[ch].Amplitude[freq];

                            freq += 1;
                        }
                    }

                    // Cross-spectrum values are copied only when they were computed.
                    if (randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                    {
                        for (int ch = 0; ch < crossSpectrums.Length; ch++)
                        {
                            int freq = 0;

                            while (freq < frequencyOUT.Count)
                            {
                                complexResults1[freq, ch] = new Complex(crossSpectrums[ch].Real[freq], crossSpectrums[ch].Imaginary[freq]);

                                freq += 1;
                            }
                        }
                    }

                    for (int ch = 0; ch < frfs.Length; ch++)
                    {
                        int freq = 0;

                        while (freq < frequencyOUT.Count)
                        {
                            complexResults2[freq, ch] = new Complex(frfs[ch].Real[freq], frfs[ch].Imaginary[freq]);

                            freq += 1;
                        }
                    }

                    if (randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                    {
                        for (int ch = 0; ch < coherences.Length; ch++)
                        {
                            int freq = 0;

                            while (freq < frequencyOUT.Count)
                            {
                                coherenceResults[freq, ch] = coherences[ch].Value[freq];

                                freq += 1;
                            }
                        }
                    }

                    // The four branches cover the four combinations of the two flags, so exactly
                    // one event is raised, with null in the slots for disabled results.
                    if (!randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && !randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                    {
                        OnTestResultsAvailable(frequencyOUT.ToArray(), spectraMatrix1, null, null, complexResults2, null);
                    }

                    if (randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && !randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                    {
                        OnTestResultsAvailable(frequencyOUT.ToArray(), spectraMatrix1, complexResults1, null, complexResults2, null);
                    }

                    if (!randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                    {
                        OnTestResultsAvailable(frequencyOUT.ToArray(), spectraMatrix1, null, null, complexResults2, coherenceResults);
                    }

                    if (randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                    {
                        OnTestResultsAvailable(frequencyOUT.ToArray(), spectraMatrix1, complexResults1, null, complexResults2, coherenceResults);
                    }

                    // SAVE RESULTS

                    directoryData = applicationSettings.DataFolder;

                    if (!Directory.Exists(directoryData))
                        Directory.CreateDirectory(directoryData);

                    now = DateTime.Now;

                    switch (randomNoiseTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:

                            // Name lists for the XML container. The cross and coherence lists keep
                            // null entries when those results are disabled.
                            string[] autoSpectraNames = new string[autoSpectrums.Length];

                            for (int i = 0; i < autoSpectrums.Length; i++)
                            {
                                autoSpectraNames[i] = autoSpectrums[i].Name;
                            }

                            // Sized by the array length even when cross spectra are off, so it
                            // then holds nulls.
                            string[] crossSpectraNames = new string[crossSpectrums.Length];

                            if (randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                for (int i = 0; i < crossSpectrums.Length; i++)
                                {
                                    crossSpectraNames[i] = crossSpectrums[i].Name;
                                }
                            }

                            string[] frfNames = new string[frfs.Length];

                            for (int i = 0; i < frfs.Length; i++)
                            {
                                frfNames[i] = frfs[i].Name;
                            }
                            
                            string[] coherenceNames = new string[coherences.Length];

                            if (randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                for (int i = 0; i < coherences.Length; i++)
                                {
                                    coherenceNames[i] = coherences[i].Name;
                                }
                            }

                            // Serialize Results data

                            MixedData mixedData = null;

                            // MixedData receives, for each group, the count, the names and the
                            // size of the first element, with zeros and null for groups left out.
                            // autoSpectrums[0] and frfs[0] must exist, so at least one active
                            // channel and one cross pair are required.
                            if (!randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && !randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedData = new MixedData(autoSpectrums.Length, autoSpectraNames, autoSpectrums[0].Size, 0, null, 0,
                                                             frfs.Length, frfNames, frfs[0].Size, 0, null, 0, 0, null, 0);

                                for (int i = 0; i < autoSpectrums.Length; i++)
                                {
                                    mixedData.autoSpectrumDatas[i] = autoSpectrums[i];
                                }

                                for (int i = 0; i < frfs.Length; i++)
                                {
                                    mixedData.frfDatas[i] = frfs[i];
                                }
                            }

                            if (randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && !randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                // With cross spectra on, crossSpectrums[0] must exist too.
                                mixedData = new MixedData(autoSpectrums.Length, autoSpectraNames, autoSpectrums[0].Size, crossSpectrums.Length, crossSpectraNames, crossSpectrums[0].Size,
                                                             frfs.Length, frfNames, frfs[0].Size, 0, null, 0, 0, null, 0);

                                for (int i = 0; i < autoSpectrums.Length; i++)
                                {
                                    mixedData.autoSpectrumDatas[i] = autoSpectrums[i];
                                }

                                for (int i = 0; i < crossSpectrums.Length; i++)
                                {
                                    mixedData.crossSpectrumDatas[i] = crossSpectrums[i];
                                }

                                for (int i = 0; i < frfs.Length; i++)
                                {
                                    mixedData.frfDatas[i] = frfs[i];
                                }
                            }

                            if (!randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedData = new MixedData(autoSpectrums.Length, autoSpectraNames, autoSpectrums[0].Size, 0, null, 0,
                                                             frfs.Length, frfNames, frfs[0].Size, coherences.Length, coherenceNames, coherences[0].Size, 0, null, 0);

                                for (int i = 0; i < autoSpectrums.Length; i++)
                                {
                                    mixedData.autoSpectrumDatas[i] = autoSpectrums[i];
                                }

                                for (int i = 0; i < frfs.Length; i++)
                                {
                                    mixedData.frfDatas[i] = frfs[i];
                                }

                                for (int i = 0; i < coherences.Length; i++)
                                {
                                    mixedData.coherenceDatas[i] = coherences[i];
                                }
                            }

                            if (randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum && randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                mixedData = new MixedData(autoSpectrums.Length, autoSpectraNames, autoSpectrums[0].Size, crossSpectrums.Length, crossSpectraNames, crossSpectrums[0].Size,
                                                             frfs.Length, frfNames, frfs[0].Size, coherences.Length, coherenceNames, coherences[0].Size, 0, null, 0);

                                for (int i = 0; i < autoSpectrums.Length; i++)
                                {
                                    mixedData.autoSpectrumDatas[i] = autoSpectrums[i];
                                }

                                for (int i = 0; i < crossSpectrums.Length; i++)
                                {
                                    mixedData.crossSpectrumDatas[i] = crossSpectrums[i];
                                }

                                for (int i = 0; i < frfs.Length; i++)
                                {
                                    mixedData.frfDatas[i] = frfs[i];
                                }

                                for (int i = 0; i < coherences.Length; i++)
                                {
                                    mixedData.coherenceDatas[i] = coherences[i];
                                }
                            }

                            // A single XML file holds every result group of this mode.
                            xmlSerializer = new XmlSerializer(typeof(MixedData));

                            using (var writer = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Results.xml", false))
                            {
                                xmlSerializer.Serialize(writer, mixedData);
                            }

                            break;


                        case ResultFileFormatTypes.CSV:

                            string unitStr = "";
                            string rowStr = "";

                            // CSV output: one file each for spectra and FRFs, plus cross-spectra
                            // and coherence files when enabled, all sharing the same timestamp.
                            var resultsWriter = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Spectra.csv");

                            rowStr = "Name";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Name;
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment1";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Comment1;
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment2";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Comment2;
                            }

                            resultsWriter.WriteLine(rowStr);

                            resultsWriter.WriteLine();

                            rowStr = "Frequency [Hz]";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                unitStr = autoSpectrums[ch].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");

                                rowStr = rowStr + ",Amplitude [" + unitStr + "]";
                            }

                            resultsWriter.WriteLine(rowStr);

                            for (int i = 0; i < frequencyOUT.Count; i++)
                            {
                                rowStr = frequencyOUT[i].ToString();

                                for (int ch = 0; ch < autoSpectrums.Length; ch++)
                                {
                                    rowStr = rowStr + "," + autoSpectrums[ch].Amplitude[i].ToString();
                                }

                                resultsWriter.WriteLine(rowStr);
                            }

                            resultsWriter.Flush();
                            resultsWriter.Close();
                            resultsWriter = null;

                            // The cross-spectra file is written only when they were computed.
                            if (randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                resultsWriter = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Cross-spectra.csv");

                                rowStr = "Name";
    
                                for (int ch = 0; ch < crossSpectrums.Length; ch++)
                                {
                                    // Each name spans four columns, as in the phase-assigned CSV.
                                    rowStr = rowStr + "," + crossSpectrums[ch].Name + ",,,";
                                }
    
                                resultsWriter.WriteLine(rowStr);
    
                                rowStr = "Comment1";
    
                                for (int ch = 0; ch < crossSpectrums.Length; ch++)
                                {
                                    rowStr = rowStr + "," + crossSpectrums[ch].Comment1 + ",,,";
                                }
    
                                resultsWriter.WriteLine(rowStr);
    
                                rowStr = "Comment2";
    
                                for (int ch = 0; ch < crossSpectrums.Length; ch++)
                                {
                                    rowStr = rowStr + "," + crossSpectrums[ch].Comment2 + ",,,";
                                }
    
                                resultsWriter.WriteLine(rowStr);
    
                                resultsWriter.WriteLine();
    
                                rowStr = "Frequency [Hz]";
    
                                for (int ch = 0; ch < crossSpectrums.Length; ch++)
                                {
                                    unitStr = crossSpectrums[ch].Comment2.Replace("Cross-spectrum - [", "").Replace("]", "");
    
                                    rowStr = rowStr + ",Real [" + unitStr + "]";
                                    rowStr = rowStr + ",Imaginary [" + unitStr + "]";
                                    rowStr = rowStr + ",Amplitude [" + unitStr + "]";
                                    
                                    rowStr = rowStr + ",Phase [degrees]";
                                }
    
                                resultsWriter.WriteLine(rowStr);
    
                                for (int i = 0; i < frequencyOUT.Count; i++)
                                {
                                    rowStr = frequencyOUT[i].ToString();
    
                                    for (int ch = 0; ch < crossSpectrums.Length; ch++)
                                    {
                                        rowStr = rowStr + "," + crossSpectrums[ch].Real[i].ToString();
                                        rowStr = rowStr + "," + crossSpectrums[ch].Imaginary[i].ToString();
                                        rowStr = rowStr + "," + crossSpectrums[ch].GetAmplitude(i).ToString();
                                        rowStr = rowStr + "," + crossSpectrums[ch].GetPhase(i, true).ToString();
                                    }
    
                                    resultsWriter.WriteLine(rowStr);
                                }
    
                                resultsWriter.Flush();
                                resultsWriter.Close();
                                resultsWriter = null;
                            }
                            
                            // The FRF file is always written in this mode.
                            resultsWriter = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - FRFs.csv");

                            rowStr = "Name";

                            for (int ch = 0; ch < frfs.Length; ch++)
                            {
                                rowStr = rowStr + "," + frfs[ch].Name + ",,,";
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment1";

                            for (int ch = 0; ch < frfs.Length; ch++)
                            {
                                rowStr = rowStr + "," + frfs[ch].Comment1 + ",,,";
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment2";

                            for (int ch = 0; ch < frfs.Length; ch++)
                            {
                                rowStr = rowStr + "," + frfs[ch].Comment2 + ",,,";
                            }

                            resultsWriter.WriteLine(rowStr);

                            resultsWriter.WriteLine();

                            rowStr = "Frequency [Hz]";

                            for (int ch = 0; ch < frfs.Length; ch++)
                            {
                                unitStr = frfs[ch].Comment2.Replace("FRF - [", "").Replace("]", "");

                                rowStr = rowStr + ",Real [" + unitStr + "]";
                                rowStr = rowStr + ",Imaginary [" + unitStr + "]";
                                rowStr = rowStr + ",Amplitude [" + unitStr + "]";

                                rowStr = rowStr + ",Phase [degrees]";
                            }

                            resultsWriter.WriteLine(rowStr);

                            for (int i = 0; i < frequencyOUT.Count; i++)
                            {
                                rowStr = frequencyOUT[i].ToString();

                                for (int ch = 0; ch < frfs.Length; ch++)
                                {
                                    rowStr = rowStr + "," + frfs[ch].Real[i].ToString();
                                    rowStr = rowStr + "," + frfs[ch].Imaginary[i].ToString();
                                    rowStr = rowStr + "," + frfs[ch].GetAmplitude(i).ToString();
                                    rowStr = rowStr + "," + frfs[ch].GetPhase(i, true).ToString();
                                }

                                resultsWriter.WriteLine(rowStr);
                            }

                            resultsWriter.Flush();
                            resultsWriter.Close();
                            resultsWriter = null;

                            // The coherence file is written only when enabled.
                            if (randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                resultsWriter = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Coherences.csv");

                                rowStr = "Name";
    
                                for (int ch = 0; ch < coherences.Length; ch++)
                                {
                                    rowStr = rowStr + "," + coherences[ch].Name;
                                }
    
                                resultsWriter.WriteLine(rowStr);
    
                                rowStr = "Comment1";
    
                                for (int ch = 0; ch < coherences.Length; ch++)
                                {
                                    rowStr = rowStr + "," + coherences[ch].Comment1;
                                }
    
                                resultsWriter.WriteLine(rowStr);
    
                                rowStr = "Comment2";
    
                                for (int ch = 0; ch < coherences.Length; ch++)
                                {
                                    rowStr = rowStr + "," + coherences[ch].Comment2;
                                }
    
                                resultsWriter.WriteLine(rowStr);
    
                                resultsWriter.WriteLine();

                                rowStr = "Frequency [Hz]";

                                for (int ch = 0; ch < coherences.Length; ch++)
                                {
                                    unitStr = coherences[ch].Comment2.Replace("Coherence - [", "").Replace("]", "");

                                    // The heading reads "Value []", since the coherence unit is
                                    // empty.
                                    rowStr = rowStr + ",Value [" + unitStr + "]";
                                }

                                resultsWriter.WriteLine(rowStr);

                                for (int i = 0; i < frequencyOUT.Count; i++)
                                {
                                    rowStr = frequencyOUT[i].ToString();

                                    for (int ch = 0; ch < coherences.Length; ch++)
                                    {
                                        rowStr = rowStr + "," + coherences[ch].Value[i].ToString();
                                    }

                                    resultsWriter.WriteLine(rowStr);
                                }

                                resultsWriter.Flush();
                                resultsWriter.Close();
                                resultsWriter = null;
                            }

                            break;


                        case ResultFileFormatTypes.MATLAB:
                            
                            // MATLAB output: separate .mat files for spectra and FRFs and, when
                            // enabled, for cross spectra and coherence, each starting with its own
                            // frequency vector.
                            Export.MatlabBinaryArray(frequencyOUT.ToArray(), "frequency", directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Spectra.mat", false);

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                Export.MatlabBinaryArray(autoSpectrums[ch].Amplitude, "data_" + autoSpectrums[ch].Name.Replace(" ", "_"), directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Spectra.mat", true);
                            }

                            if (randomNoiseTestSettings.AnalysisFFTSettings.CalcCrossSpectrum)
                            {
                                // Cross spectra go to their own file, written only when enabled.
                                Export.MatlabBinaryArray(frequencyOUT.ToArray(), "frequency", directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Cross-spectra.mat", false);

                                for (int ch = 0; ch < crossSpectrums.Length; ch++)
                                {
                                    Vector<Complex> crossSpectrumMatlab = Vector<Complex>.Build.Dense(frequencyOUT.Count);

                                    for (int i = 0; i < frequencyOUT.Count; i++)
                                    {
                                        crossSpectrumMatlab[i] = new Complex(crossSpectrums[ch].Real[i], crossSpectrums[ch].Imaginary[i]);
                                    }

                                    Export.MatlabBinaryArray(crossSpectrumMatlab, "data_" + crossSpectrums[ch].Name.Replace(" ", "_"), directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Cross-spectra.mat", true);
                                }
                            }

                            // The FRFs always get their own file.
                            Export.MatlabBinaryArray(frequencyOUT.ToArray(), "frequency", directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - FRFs.mat", false);

                            for (int ch = 0; ch < frfs.Length; ch++)
                            {
                                Vector<Complex> frfMatlab = Vector<Complex>.Build.Dense(frequencyOUT.Count);

                                for (int i = 0; i < frequencyOUT.Count; i++)
                                {
                                    frfMatlab[i] = new Complex(frfs[ch].Real[i], frfs[ch].Imaginary[i]);
                                }

                                Export.MatlabBinaryArray(frfMatlab, "data_" + frfs[ch].Name.Replace(" ", "_"), directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - FRFs.mat", true);
                            }

                            if (randomNoiseTestSettings.AnalysisFFTSettings.CalcOrdinaryCoherence)
                            {
                                Export.MatlabBinaryArray(frequencyOUT.ToArray(), "frequency", directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Coherences.mat", false);

                                for (int ch = 0; ch < coherences.Length; ch++)
                                {
                                    Export.MatlabBinaryArray(coherences[ch].Value, "data_" + coherences[ch].Name.Replace(" ", "_"), directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Coherences.mat", true);
                                }
                            }

                            break;
                    }

                    break;


                // CPB synthesis mode: constant-percentage bands are produced by
                // CPBSynthesisProcessing from the blocks.
                case MeasurementModeTypes.CPBSynthesis:

                    OnFeedback("PROCESS", "Calculating Synthesized CPBs...");

                    // The sampling frequency and the averaging time come from the device rate and
                    // the combined file length, as in the FFT modes.
                    randomNoiseTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency = (int)deviceCapabilities.SampleRate;
                    randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AveragingTime = length / (double)randomNoiseTestSettings.AnalysisCPBSynthesisSettings.SamplingFrequency;

                    xmlSerializer = new XmlSerializer(typeof(RandomNoiseTestSettings));

                    using (var writer = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
                    {
                        xmlSerializer.Serialize(writer, randomNoiseTestSettings);
                    }

                    // The processor is sized for all active channels, and its own average count
                    // drives progress.
                    randomnoiseCPBSynthesisProcessing = new CPBSynthesisProcessing(randomNoiseTestSettings.AnalysisCPBSynthesisSettings, activeChannels.Count);
                    totalAverages = randomnoiseCPBSynthesisProcessing.Settings.Averages;

                    randomnoiseCPBSynthesisProcessing.ResultsUpdated += RandomnoiseCPBSynthesisProcessing_ResultsUpdated;

                    Matrix<double> timeBlock4 = Matrix<double>.Build.Dense(randomNoiseTestSettings.AnalysisCPBSynthesisSettings.BlockSize, activeChannels.Count);

                    for (int av = 1; av <= randomNoiseTestSettings.AnalysisCPBSynthesisSettings.Averages; av++)
                    {
                        // The same overlap-based block offsets and byte seek as the FFT modes.
                        int offset = Overlaping.Calculate_Offset(av, randomNoiseTestSettings.AnalysisCPBSynthesisSettings.BlockSize, randomNoiseTestSettings.AnalysisCPBSynthesisSettings.Overlap);

                        float[] timeSignalOUT = new float[activeChannels.Count * randomNoiseTestSettings.AnalysisCPBSynthesisSettings.BlockSize];

                        waveFileReader2.Position = 4 * activeChannels.Count * offset;

                        iSampleProviderOutputsSignals.Read(timeSignalOUT, 0, activeChannels.Count * randomNoiseTestSettings.AnalysisCPBSynthesisSettings.BlockSize);

                        // Inputs and outputs
                        for (int i = 0; i < activeChannels.Count * randomNoiseTestSettings.AnalysisCPBSynthesisSettings.BlockSize; i++)
                        {
                            int channel = i % activeChannels.Count;
                            int sample = i / activeChannels.Count;

                            timeBlock4[sample, channel] = timeSignalOUT[i];
                        }

                        // OnlineProcessing is called per block here, rather than Processing.
                        randomnoiseCPBSynthesisProcessing.OnlineProcessing(timeBlock4);

                        // The weighted CPB result is passed with a null-conditional, so when it is
                        // missing the event receives null.
                        OnCPBSynthesisProcessingResultsUpdated(av, randomNoiseTestSettings.AnalysisCPBSynthesisSettings.Averages, offset / deviceCapabilities.SampleRate, 0,
                                                               randomnoiseCPBSynthesisProcessing.TimeAxis.ToArray(), randomnoiseCPBSynthesisProcessing.CPBFrequencyAxis.ToArray(), randomnoiseCPBSynthesisProcessing.TimeBlock.ToArray(),
                                                               randomnoiseCPBSynthesisProcessing.ResAutoSpectrum.ToArray(), randomnoiseCPBSynthesisProcessing.ResWeightedAutoSpectrum.ToArray(),
                                                               randomnoiseCPBSynthesisProcessing.ResCPBAutoSpectrum.ToArray(), randomnoiseCPBSynthesisProcessing.ResWeightedCPBAutoSpectrum?.ToArray());
                    }

                    randomnoiseCPBSynthesisProcessing.ResultsUpdated -= RandomnoiseCPBSynthesisProcessing_ResultsUpdated;

                    waveFileReader2.Close();
                    waveFileReader2.Dispose();
                    waveFileReader2 = null;

                    frequencyOUT = new List<double>();

                    // The result axis is the CPB band axis, used as is, with no trimming to the
                    // noise band.
                    for (int i = 0; i < randomnoiseCPBSynthesisProcessing.CPBFrequencyAxis.Count; i++)
                    {
                        frequencyOUT.Add(randomnoiseCPBSynthesisProcessing.CPBFrequencyAxis[i]);
                    }

                    // Label suffix for the chosen acoustic weighting; it stays empty for any other
                    // weighting value.
                    string weighting = "";

                    switch (randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            weighting = " - L";
                            break;

                        case AcousticWeightingTypes.A:
                            weighting = " - A weighted";
                            break;

                        case AcousticWeightingTypes.B:
                            weighting = " - B weighted";
                            break;

                        case AcousticWeightingTypes.C:
                            weighting = " - C weighted";
                            break;

                        case AcousticWeightingTypes.D:
                            weighting = " - D weighted";
                            break;
                    }

                    // One entry per active channel, outputs first and then inputs, matching the
                    // block columns.
                    autoSpectrums = new AutoSpectrumData[activeChannels.Count];

                    overallCount = 0;

                    for (int ch = 0; ch < OutputChannels.Count; ch++)
                    {
                        if (OutputChannels[ch].IsActive && (OutputChannels[ch].SignalType == GeneratorSignalType.White || OutputChannels[ch].SignalType == GeneratorSignalType.Pink))
                        {
                            autoSpectrums[overallCount] = new AutoSpectrumData(OutputChannels[ch].Name, frequencyOUT.ToArray());

                            autoSpectrums[overallCount].Comment1 = "Random Noise Test";

                            // Outputs always get the linear " - L" suffix, whatever weighting is
                            // chosen.
                            autoSpectrums[overallCount].Comment2 = "CPB Synthesis Spectrum - Power [" + OutputChannels[ch].SensitivityUnit.Replace("/V", "") + "^2] - L";

                            overallCount++;
                        }
                    }

                    for (int ch = 0; ch < InputChannels.Count; ch++)
                    {
                        if (InputChannels[ch].IsActive)
                        {
                            autoSpectrums[overallCount] = new AutoSpectrumData(InputChannels[ch].Name, frequencyOUT.ToArray());

                            autoSpectrums[overallCount].Comment1 = "Random Noise Test";

                            // Only inputs whose unit without "mV/" is exactly "Pa" carry the
                            // weighting suffix; every other input is marked linear.
                            if (InputChannels[ch].SensitivityUnit.Replace("mV/", "") == "Pa")
                            {
                                autoSpectrums[overallCount].Comment2 = "CPB Synthesis Spectrum - Power [" + InputChannels[ch].SensitivityUnit.Replace("mV/", "") + "^2]" + weighting;
                            }
                            else
                            {
                                autoSpectrums[overallCount].Comment2 = "CPB Synthesis Spectrum - Power [" + InputChannels[ch].SensitivityUnit.Replace("mV/", "") + "^2] - L";
                            }

                            overallCount++;
                        }
                    }

                    // For any weighting other than linear, channels labelled [Pa^2] take the
                    // weighted CPB spectrum and all others the unweighted one.
                    if (randomNoiseTestSettings.AnalysisCPBSynthesisSettings.AcousticWeightingType == AcousticWeightingTypes.Linear)
                    {
                        for (int ch = 0; ch < activeChannels.Count; ch++)
                        {
                            autoSpectrums[ch].Amplitude = randomnoiseCPBSynthesisProcessing.ResCPBAutoSpectrum.Column(ch).ToArray();
                        }
                    }
                    else
                    {
                        for (int ch = 0; ch < activeChannels.Count; ch++)
                        {
                            // The check looks at the label, so it matches the "Pa" rule used when
                            // the labels were built.
                            if (autoSpectrums[ch].Comment2.Contains("[Pa^2]"))
                            {
                                autoSpectrums[ch].Amplitude = randomnoiseCPBSynthesisProcessing.ResWeightedCPBAutoSpectrum.Column(ch).ToArray();
                            }
                            else
                            {
                                autoSpectrums[ch].Amplitude = randomnoiseCPBSynthesisProcessing.ResCPBAutoSpectrum.Column(ch).ToArray();
                            }
                        }
                    }

                    // Frequency-by-channel matrix for the results event, as in the other
                    // autospectrum modes.
                    double[,] spectraMatrix2 = new double[frequencyOUT.Count, autoSpectrums.Length];

                    for (int ch = 0; ch < autoSpectrums.Length; ch++)
                    {
                        int freq = 0;

                        while (freq < frequencyOUT.Count)
                        {
                            spectraMatrix2[freq, ch] = autoSpectrums[ch].Amplitude[freq];

                            freq += 1;
                        }
                    }

                    // Only the spectrum slot is filled in this mode.
                    OnTestResultsAvailable(frequencyOUT.ToArray(), spectraMatrix2, null, null, null, null);

                    // SAVE RESULTS

                    directoryData = applicationSettings.DataFolder;

                    if (!Directory.Exists(directoryData))
                        Directory.CreateDirectory(directoryData);

                    now = DateTime.Now;

                    switch (randomNoiseTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:

                            // Serialize Results data

                            xmlSerializer = new XmlSerializer(typeof(AutoSpectrumData[]));

                            using (var writer = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Results.xml", false))
                            {
                                xmlSerializer.Serialize(writer, autoSpectrums);
                            }

                            break;


                        case ResultFileFormatTypes.CSV:

                            string unitStr = "";
                            string rowStr = "";

                            var resultsWriter = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - CPB Synthesis Spectra.csv");

                            rowStr = "Name";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Name;
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment1";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Comment1;
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment2";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Comment2;
                            }

                            resultsWriter.WriteLine(rowStr);

                            resultsWriter.WriteLine();

                            rowStr = "Frequency [Hz]";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                // Strips the prefix and either suffix: "CPB Synthesis Spectrum -
                                // Power [Pa^2] - A weighted" gives "Pa^2".
                                unitStr = autoSpectrums[ch].Comment2.Replace("CPB Synthesis Spectrum - Power [", "").Replace("] - L", "").Replace("]" + weighting, "");

                                rowStr = rowStr + ",Amplitude [" + unitStr + "]";
                            }

                            resultsWriter.WriteLine(rowStr);

                            for (int i = 0; i < frequencyOUT.Count; i++)
                            {
                                rowStr = frequencyOUT[i].ToString();

                                for (int ch = 0; ch < autoSpectrums.Length; ch++)
                                {
                                    rowStr = rowStr + "," + autoSpectrums[ch].Amplitude[i].ToString();
                                }

                                resultsWriter.WriteLine(rowStr);
                            }

                            resultsWriter.Flush();
                            resultsWriter.Close();
                            resultsWriter = null;

                            break;


                        case ResultFileFormatTypes.MATLAB:
                            
                            // The MATLAB file takes the same frequency-then-channels layout as the
                            // other modes.
                            Export.MatlabBinaryArray(frequencyOUT.ToArray(), "frequency", directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - CPB Synthesis Spectra.mat", false);

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                Export.MatlabBinaryArray(autoSpectrums[ch].Amplitude, "data_" + autoSpectrums[ch].Name.Replace(" ", "_"), directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - CPB Synthesis Spectra.mat", true);
                            }

                            break;
                    }

                    break;


                // Standardized CPB mode: the time data pass through band filters block by block.
                case MeasurementModeTypes.CPB:

                    OnFeedback("PROCESS", "Calculating Standardized CPBs...");

                    // Uses the sampling frequency stored in the CPB settings, not the device rate.
                    // The computed time is correct only when the two agree.
                    randomNoiseTestSettings.AnalysisCPBSettings.AveragingTime = length / (double)randomNoiseTestSettings.AnalysisCPBSettings.SamplingFrequency;

                    xmlSerializer = new XmlSerializer(typeof(RandomNoiseTestSettings));

                    using (var writer = new StreamWriter(userAppDataPath + "\\Random Noise Test Settings.xml", false))
                    {
                        xmlSerializer.Serialize(writer, randomNoiseTestSettings);
                    }

                    // The processor is created before the settling check, because that check reads
                    // its filter settling times.
                    randomnoiseCPBProcessing = new CPBProcessing(randomNoiseTestSettings.AnalysisCPBSettings, activeChannels.Count);

                    // When settling data are skipped, the test must be long enough for the first
                    // band's filter to settle.
                    if (randomNoiseTestSettings.AnalysisCPBSettings.SkipFiltersSettlingData)
                    {
                        // The first band is checked alone; only when it is too slow are the other
                        // bands searched.
                        if (randomnoiseCPBProcessing.FiltersSettlingTime[0] > randomNoiseTestSettings.AnalysisCPBSettings.AveragingTime)
                        {
                            int firstValidBand = -1;

                            for (int bd = 0; bd < randomnoiseCPBProcessing.FiltersSettlingTime.Length; bd++)
                            {
                                // A band qualifies when its settling time plus one 4096-frame
                                // block fits in the averaging time. At 48000 Hz one block is about
                                // 0.085 s.
                                if (randomnoiseCPBProcessing.FiltersSettlingTime[bd] + 4096.0 / randomNoiseTestSettings.AnalysisCPBSettings.SamplingFrequency <= randomNoiseTestSettings.AnalysisCPBSettings.AveragingTime)
                                {
                                    firstValidBand = bd;
                                    break;
                                }
                            }

                            // -1 means no band qualifies. Otherwise the message suggests raising
                            // the lower frequency to the first qualifying band.
                            if (firstValidBand == -1)
                            {
                                OnFeedback("ERROR", "The test duration is too short to settle the nth octave band filters.");
                                OnFeedback("ERROR", "You should increase the test duration or include the filters settling data in the calculation.");
                            }
                            else
                            {
                                OnFeedback("ERROR", "The test duration is too short to settle the first nth octave band filter.");
                                // The suggested frequency is taken from the processor's frequency
                                // axis at that band.
                                OnFeedback("ERROR", "You should increase the test duration, or increase the low frequency value to " + randomnoiseCPBProcessing.FrequencyAxis[firstValidBand].ToString() + " Hz or include the filters settling data in the calculation.");
                            }

                            OnFeedback("ERROR", "Operation canceled.");

                            // The processor and the combined-file reader are released before
                            // leaving.
                            randomnoiseCPBProcessing.Free();

                            waveFileReader2.Close();
                            waveFileReader2.Dispose();
                            waveFileReader2 = null;

                            // Leaves the mode switch, so nothing is processed, raised or saved
                            // after this error.
                            break;
                        }
                    }

                    // Both handlers stay attached only for the block loop below.
                    randomnoiseCPBProcessing.ResultsUpdated += RandomnoiseCPBProcessing_ResultsUpdated;
                    randomnoiseCPBProcessing.WaitingSettling += RandomnoiseCPBProcessing_WaitingSettling;

                    // A fixed block of 4096 frames is used, independent of any block size in the
                    // settings.
                    int blockSize = 4096;

                    // Only whole blocks are processed: 480000 frames give 117 blocks, and the last
                    // 768 frames are not used.
                    int averages = (int)(length / blockSize);

                    // One block matrix, reused and overwritten for every block.
                    Matrix<double> timeBlock5 = Matrix<double>.Build.Dense(blockSize, activeChannels.Count);

                    for (int av = 0; av < averages; av++)
                    {
                        float[] timeSignalOUT = new float[activeChannels.Count * blockSize];

                        // Reads follow each other with no seeking, so blocks are consecutive and
                        // do not overlap.
                        iSampleProviderOutputsSignals.Read(timeSignalOUT, 0, activeChannels.Count * blockSize);

                        // Inputs and outputs
                        for (int i = 0; i < activeChannels.Count * blockSize; i++)
                        {
                            int channel = i % activeChannels.Count;
                            int sample = i / activeChannels.Count;

                            timeBlock5[sample, channel] = timeSignalOUT[i];
                        }

                        // Apply acoustic weighting to pressure channels

                        var timeBlock5Modified = timeBlock5.Clone();

                        // Weighting is applied to a copy of the block. Linear weighting leaves the
                        // copy as it is.
                        switch (randomNoiseTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                        {
                            case AcousticWeightingTypes.Linear:
                                break;


                            case AcousticWeightingTypes.A:

                                // Columns from activeOutputs.Count onward are inputs. Subtracting
                                // the output count gives the position in activeInputs, whose key is
                                // the 1-based InputChannels number.
                                for (int ch = activeOutputs.Count; ch < activeChannels.Count; ch++)
                                {
                                    // Only inputs whose sensitivity unit contains "Pa" are
                                    // weighted; outputs and other inputs pass through.
                                    if (InputChannels[activeInputs.ElementAt(ch - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        // The flag is true only for the first block, and the
                                        // filtered column replaces the original column in the
                                        // copy.
                                        MathNet.Numerics.LinearAlgebra.Vector<double> tempVector = AcousticWeigthing.AWeighting(timeBlock5Modified.Column(ch), (av == 0), randomNoiseTestSettings.AnalysisCPBSettings.SamplingFrequency);

                                        // The weighted column goes back to the same position, so
                                        // the column order is preserved.
                                        timeBlock5Modified.SetColumn(ch, tempVector);
                                    }
                                }

                                break;


                            case AcousticWeightingTypes.B:

                                // Same selection of pressure inputs for B weighting.
                                for (int ch = activeOutputs.Count; ch < activeChannels.Count; ch++)
                                {
                                    if (InputChannels[activeInputs.ElementAt(ch - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        MathNet.Numerics.LinearAlgebra.Vector<double> tempVector = AcousticWeigthing.BWeighting(timeBlock5Modified.Column(ch), (av == 0), randomNoiseTestSettings.AnalysisCPBSettings.SamplingFrequency);

                                        timeBlock5Modified.SetColumn(ch, tempVector);
                                    }
                                }

                                break;


                            case AcousticWeightingTypes.C:

                                for (int ch = activeOutputs.Count; ch < activeChannels.Count; ch++)
                                {
                                    if (InputChannels[activeInputs.ElementAt(ch - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        MathNet.Numerics.LinearAlgebra.Vector<double> tempVector = AcousticWeigthing.CWeighting(timeBlock5Modified.Column(ch), (av == 0), randomNoiseTestSettings.AnalysisCPBSettings.SamplingFrequency);

                                        timeBlock5Modified.SetColumn(ch, tempVector);
                                    }
                                }

                                break;


                            case AcousticWeightingTypes.D:

                                for (int ch = activeOutputs.Count; ch < activeChannels.Count; ch++)
                                {
                                    if (InputChannels[activeInputs.ElementAt(ch - activeOutputs.Count).Key - 1].SensitivityUnit.Contains("Pa"))
                                    {
                                        MathNet.Numerics.LinearAlgebra.Vector<double> tempVector = AcousticWeigthing.DWeighting(timeBlock5Modified.Column(ch), (av == 0), randomNoiseTestSettings.AnalysisCPBSettings.SamplingFrequency);

                                        timeBlock5Modified.SetColumn(ch, tempVector);
                                    }
                                }

                                break;
                        }

                        // The processor receives the weighted copy, not the raw block.
                        randomnoiseCPBProcessing.Processing(timeBlock5Modified);

                        // Progress uses the processor's own average counter, and the band spectrum
                        // is sent after every block.
                        OnCPBProcessingResultsUpdated(randomnoiseCPBProcessing.CurrentAverageNumber, 0, 0, 0,
                                                        randomnoiseCPBProcessing.FrequencyAxis.ToArray(), randomnoiseCPBProcessing.ResponseCPBSpectrum.ToArray());
                    }

                    randomnoiseCPBProcessing.WaitingSettling -= RandomnoiseCPBProcessing_WaitingSettling;
                    randomnoiseCPBProcessing.ResultsUpdated -= RandomnoiseCPBProcessing_ResultsUpdated;

                    // The weighting filter used during the loop is disposed once, after the last
                    // block.
                    switch (randomNoiseTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.A:

                            AcousticWeigthing.DisposeIIRAWeightingFilter();

                            break;


                        case AcousticWeightingTypes.B:

                            AcousticWeigthing.DisposeIIRBWeightingFilter();

                            break;


                        case AcousticWeightingTypes.C:

                            AcousticWeigthing.DisposeIIRCWeightingFilter();

                            break;


                        case AcousticWeightingTypes.D:

                            AcousticWeigthing.DisposeIIRDWeightingFilter();

                            break;
                    }

                    // The processor is freed and the combined file closed before the results are
                    // labelled.
                    randomnoiseCPBProcessing.Free();

                    waveFileReader2.Close();
                    waveFileReader2.Dispose();
                    waveFileReader2 = null;

                    frequencyOUT = new List<double>();

                    // The result axis is the processor's band frequency axis.
                    for (int i = 0; i < randomnoiseCPBProcessing.FrequencyAxis.Count; i++)
                    {
                        frequencyOUT.Add(randomnoiseCPBProcessing.FrequencyAxis[i]);
                    }

                    // Same weighting suffix rule as in CPB synthesis mode.
                    weighting = "";

                    switch (randomNoiseTestSettings.AnalysisCPBSettings.AcousticWeightingType)
                    {
                        case AcousticWeightingTypes.Linear:
                            weighting = " - L";
                            break;

                        case AcousticWeightingTypes.A:
                            weighting = " - A weighted";
                            break;

                        case AcousticWeightingTypes.B:
                            weighting = " - B weighted";
                            break;

                        case AcousticWeightingTypes.C:
                            weighting = " - C weighted";
                            break;

                        case AcousticWeightingTypes.D:
                            weighting = " - D weighted";
                            break;
                    }

                    // One entry per active channel, outputs first and then inputs.
                    autoSpectrums = new AutoSpectrumData[activeChannels.Count];

                    overallCount = 0;

                    for (int ch = 0; ch < OutputChannels.Count; ch++)
                    {
                        if (OutputChannels[ch].IsActive && (OutputChannels[ch].SignalType == GeneratorSignalType.White || OutputChannels[ch].SignalType == GeneratorSignalType.Pink))
                        {
                            autoSpectrums[overallCount] = new AutoSpectrumData(OutputChannels[ch].Name, frequencyOUT.ToArray());

                            autoSpectrums[overallCount].Comment1 = "Random Noise Test";

                            // Outputs are always marked linear.
                            autoSpectrums[overallCount].Comment2 = "CPB Standardized Spectrum - Power [" + OutputChannels[ch].SensitivityUnit.Replace("/V", "") + "^2] - L";

                            overallCount++;
                        }
                    }

                    for (int ch = 0; ch < InputChannels.Count; ch++)
                    {
                        if (InputChannels[ch].IsActive)
                        {
                            autoSpectrums[overallCount] = new AutoSpectrumData(InputChannels[ch].Name, frequencyOUT.ToArray());

                            autoSpectrums[overallCount].Comment1 = "Random Noise Test";

                            // Only inputs with the exact unit "Pa" carry the weighting suffix.
                            if (InputChannels[ch].SensitivityUnit.Replace("mV/", "") == "Pa")
                            {
                                autoSpectrums[overallCount].Comment2 = "CPB Standardized Spectrum - Power [" + InputChannels[ch].SensitivityUnit.Replace("mV/", "") + "^2]" + weighting;
                            }
                            else
                            {
                                autoSpectrums[overallCount].Comment2 = "CPB Standardized Spectrum - Power [" + InputChannels[ch].SensitivityUnit.Replace("mV/", "") + "^2] - L";
                            }

                            overallCount++;
                        }
                    }

                    for (int ch = 0; ch < activeChannels.Count; ch++)
                    {
                        // Each channel takes its column of the band spectrum directly, since
                        // weighting was already applied to the time data.
                        autoSpectrums[ch].Amplitude = randomnoiseCPBProcessing.ResponseCPBSpectrum.Column(ch).ToArray();
                    }

                    double[,] spectraMatrix3 = new double[frequencyOUT.Count, autoSpectrums.Length];

                    for (int ch = 0; ch < autoSpectrums.Length; ch++)
                    {
                        int freq = 0;

                        while (freq < frequencyOUT.Count)
                        {
                            spectraMatrix3[freq, ch] = autoSpectrums[ch].Amplitude[freq];

                            freq += 1;
                        }
                    }

                    // Only the spectrum slot of the results event is filled.
                    OnTestResultsAvailable(frequencyOUT.ToArray(), spectraMatrix3, null, null, null, null);

                    // SAVE RESULTS

                    directoryData = applicationSettings.DataFolder;

                    if (!Directory.Exists(directoryData))
                        Directory.CreateDirectory(directoryData);

                    now = DateTime.Now;

                    // The same three file formats as in the other modes, with "CPB Standardized
                    // Spectra" in the CSV and MATLAB names.
                    switch (randomNoiseTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:

                            // Serialize Results data

                            xmlSerializer = new XmlSerializer(typeof(AutoSpectrumData[]));

                            using (var writer = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - Results.xml", false))
                            {
                                xmlSerializer.Serialize(writer, autoSpectrums);
                            }

                            break;


                        case ResultFileFormatTypes.CSV:

                            string unitStr = "";
                            string rowStr = "";

                            var resultsWriter = new StreamWriter(directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - CPB Standardized Spectra.csv");

                            rowStr = "Name";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Name;
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment1";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Comment1;
                            }

                            resultsWriter.WriteLine(rowStr);

                            rowStr = "Comment2";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                rowStr = rowStr + "," + autoSpectrums[ch].Comment2;
                            }

                            resultsWriter.WriteLine(rowStr);

                            resultsWriter.WriteLine();

                            rowStr = "Frequency [Hz]";

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                // Strips the label prefix and either suffix, leaving the power
                                // unit for the column heading.
                                unitStr = autoSpectrums[ch].Comment2.Replace("CPB Standardized Spectrum - Power [", "").Replace("] - L", "").Replace("]" + weighting, "");

                                rowStr = rowStr + ",Amplitude [" + unitStr + "]";
                            }

                            resultsWriter.WriteLine(rowStr);

                            for (int i = 0; i < frequencyOUT.Count; i++)
                            {
                                rowStr = frequencyOUT[i].ToString();

                                for (int ch = 0; ch < autoSpectrums.Length; ch++)
                                {
                                    rowStr = rowStr + "," + autoSpectrums[ch].Amplitude[i].ToString();
                                }

                                resultsWriter.WriteLine(rowStr);
                            }

                            resultsWriter.Flush();
                            resultsWriter.Close();
                            resultsWriter = null;

                            break;


                        case ResultFileFormatTypes.MATLAB:
                            
                            // The frequency vector is written first and each channel appended
                            // after it, as in the other modes.
                            Export.MatlabBinaryArray(frequencyOUT.ToArray(), "frequency", directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - CPB Standardized Spectra.mat", false);

                            for (int ch = 0; ch < autoSpectrums.Length; ch++)
                            {
                                Export.MatlabBinaryArray(autoSpectrums[ch].Amplitude, "data_" + autoSpectrums[ch].Name.Replace(" ", "_"), directoryData + "\\Random Noise Test - " + now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + randomNoiseTestSettings.Filename + " - CPB Standardized Spectra.mat", true);
                            }

                            break;
                    }

                    break;
            }
        }

        #endregion

        #endregion
    }
}
