/*
 * Runs a step sine measurement on an ASIO device and turns the recording into harmonic results. It
 * first checks that all active step outputs share one sweep setup. It then prepares generator
 * files and plays them, recording through the AudioAvailable handler. The recorded input file is
 * rewritten to drop settling time and latencies, then joined with the generator signals. Each
 * frequency step of the stored profile is fitted by least squares to complex harmonic amplitudes,
 * which yield THD, rub and buzz, spectra, phase assigned spectra or FRFs that are sent to
 * listeners and saved as XML, CSV or MATLAB files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using MathNet.Numerics.LinearAlgebra;
using NAudio.Wave;
using SignalProcessing.Library;
using Complex = System.Numerics.Complex;

namespace PriraTo
{
    public partial class Engine : IDisposable
    {
        #region Methods

        /// <summary>
        /// Takes the harmonic orders for THD and for rub and buzz as lists. Each list is needed
        /// only when its flag in DistortionAnalysisSettings is set, because its Count is read
        /// without a null check then. Entry 0 of each list is treated as the reference order: it is
        /// left out of the distortion sum and used only in the denominator of the percentage. The
        /// early returns in the checks below all come before the processing thread and the ASIO
        /// device are started.
        /// </summary>
        private void StepSineTest(StepSineTestSettings stepSineTestSettings, List<double> harmonicsTHD = null, List<double> harmonicsRubAndBuzz = null)
        {
            #region Define Required Variables

            // Holds the sweep parameters of the first active step output. Only StartFrequency is
            // read again below, for the settling limit and the settling cut; the other fields
            // exist for the consistency check against the later outputs.
            StepSineSettings stepSineSettings = new StepSineSettings();

            // dataIn is a scratch buffer reallocated at several sizes below: one float for
            // single-sample reads in the concatenation loops, one frame of all active inputs in
            // the device latency copy. inputData and outputData hold the interleaved windows of
            // the latency estimates and, later, the whole input file.
            float[] dataIn = null;
            float[] inputData = null;
            float[] outputData = null;

            #endregion

            #region Get Step Sine Settings and Verify Consistency

            // isFirst turns true once the first active step output has seeded stepSineSettings, so
            // every later active step output is compared against that first one rather than
            // against its neighbour in the list.
            bool isFirst = false;
            // Outputs whose signal type is not Step are switched off here, so from this point on
            // IsActive on an output means an active step output; the index x, the result labelling
            // loops and the channel order all rely on that.
            foreach (OutputChannel outputChannel in OutputChannels)
            {
                if (outputChannel.SignalType == GeneratorSignalType.Step)
                {
                    if (outputChannel.IsActive)
                    {
                        if (!isFirst)
                        {
                            // Copies all nine sweep fields; which of them are compared below
                            // depends on the resolution type of each later channel, so the
                            // reference keeps the full set either way.
                            stepSineSettings.StartFrequency = outputChannel.StepSine.StartFrequency;
                            stepSineSettings.EndFrequency = outputChannel.StepSine.EndFrequency;
                            stepSineSettings.ResolutionType = outputChannel.StepSine.ResolutionType;
                            stepSineSettings.MinCycles = outputChannel.StepSine.MinCycles;
                            stepSineSettings.MinDuration = outputChannel.StepSine.MinDuration;
                            stepSineSettings.StepMode = outputChannel.StepSine.StepMode;
                            stepSineSettings.StepIncrement = outputChannel.StepSine.StepIncrement;
                            stepSineSettings.SettlingPeriods = outputChannel.StepSine.SettlingPeriods;
                            stepSineSettings.TransitionPoints = outputChannel.StepSine.TransitionPoints;
                            isFirst = true;
                        }
                        else
                        {
                            // For a user defined resolution the step layout is compared: start,
                            // end, step mode, step increment, settling periods and transition
                            // points must all equal those of the first channel. Minimum cycles,
                            // minimum duration and the first channel's resolution type are not
                            // compared on this path.
                            if (outputChannel.StepSine.ResolutionType == StepSineResolutionType.UserDefined)
                            {
                                if ((outputChannel.StepSine.StartFrequency != stepSineSettings.StartFrequency) ||
                                (outputChannel.StepSine.EndFrequency != stepSineSettings.EndFrequency) ||
                                (outputChannel.StepSine.StepMode != stepSineSettings.StepMode) ||
                                (outputChannel.StepSine.StepIncrement != stepSineSettings.StepIncrement) ||
                                (outputChannel.StepSine.SettlingPeriods != stepSineSettings.SettlingPeriods) ||
                                (outputChannel.StepSine.TransitionPoints != stepSineSettings.TransitionPoints))
                                {
                                    // A single mismatch stops the whole test with two ERROR
                                    // feedback lines; no generator file has been prepared yet at
                                    // this point.
                                    OnFeedback("ERROR", "Inconsistency between outputs with the step sine settings. Please check these settings.");
                                    OnFeedback("ERROR", "Operation canceled.");
                                    return;
                                }
                            }
                            else
                            {
                                // For the other resolution types the timing rules are compared
                                // instead: start, end, resolution type, minimum cycles, minimum
                                // duration and transition points. Step mode, step increment and
                                // settling periods are not read on this path, so a difference
                                // there passes.
                                if ((outputChannel.StepSine.StartFrequency != stepSineSettings.StartFrequency) ||
                                (outputChannel.StepSine.EndFrequency != stepSineSettings.EndFrequency) ||
                                (outputChannel.StepSine.ResolutionType != stepSineSettings.ResolutionType) ||
                                (outputChannel.StepSine.MinCycles != stepSineSettings.MinCycles) ||
                                (outputChannel.StepSine.MinDuration != stepSineSettings.MinDuration) ||
                                (outputChannel.StepSine.TransitionPoints != stepSineSettings.TransitionPoints))
                                {
                                    OnFeedback("ERROR", "Inconsistency between outputs with the step sine settings. Please check these settings.");
                                    OnFeedback("ERROR", "Operation canceled.");
                                    return;
                                }
                            }
                        }
                    }
                }
                else
                {
                    outputChannel.IsActive = false;
                }
            }

            #endregion

            #region Adjust Settling Time According to Lowest Frequency

            // The lower bound is twenty periods of the start frequency: a sweep from 20 Hz gives
            // 20 / 20 = 1.0 s, one from 100 Hz gives 0.2 s. Because 20.0 is a double, a start
            // frequency of zero yields infinity rather than an exception.
            double minSettlingTime = 20.0 / stepSineSettings.StartFrequency;
            if (applicationSettings.SettlingTime < minSettlingTime)
            {
                // The shared application setting is raised only when the test asks for it;
                // otherwise a shorter configured settling time is kept. The raised value stays in
                // applicationSettings after this run and is also what the settling cut further
                // down uses.
                if (stepSineTestSettings.SettlingTime)
                    applicationSettings.SettlingTime = minSettlingTime;
            }

            #endregion

            #region Prepare Generators

            // Returns one GenResult per entry of OutputChannels, in the same order, so
            // genResult[i] always pairs with OutputChannels[i]. result holds the path of the
            // generated wave file; entries whose result is an empty string are skipped by the file
            // loops below.
            GenResult[] genResult = PrepareGenerators(stepSineTestSettings.ApplyEqualization);

            #endregion

            #region Verify if Equalization Was Applied correctly

            // Walks every output, active or not: the EQ file check applies only to active outputs,
            // but a failed generation on any output cancels the run.
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                if (OutputChannels[i].IsActive)
                {
                    if (!genResult[i].eqfound)
                    {
                        // The run stops at the first active output whose EQ file is missing,
                        // before any later output is examined.
                        OnFeedback("ERROR", "The EQ file for " + OutputChannels[i].Name + " doesn't exist.");
                        OnFeedback("ERROR", "Operation canceled.");
                        return;
                    }
                }

                if (!genResult[i].succeed)
                {
                    // A failed result that still names a .wav file is reported as an over-range
                    // signal. The voltage printed is peak times VMax: a peak of 1.2 on an output
                    // with VMax 10 prints 12.00 V against the 10 V limit.
                    if (genResult[i].result.EndsWith(".wav"))
                    {
                        OnFeedback("ERROR", "The output (Output Channel " + (i + 1).ToString() + ") signal maximum peak value is " +
                            (genResult[i].peak * OutputChannels[i].VMax).ToString("0.00") +
                            " V. It exceeds " + OutputChannels[i].VMax.ToString() + " V.");
                        OnFeedback("ERROR", "You should reduce the level of this output signal and/or check the equalization results.");
                        OnFeedback("ERROR", "Operation canceled.");
                        return;
                    }

                    // Without a file name, a peak above 1.0 (full scale) gets the same over-range
                    // message; any other failure prints the text held in result after the channel
                    // number.
                    if (genResult[i].peak > 1.0f)
                    {
                        OnFeedback("ERROR", "The output (Output Channel " + (i + 1).ToString() + ") signal maximum peak value is " +
                            (genResult[i].peak * OutputChannels[i].VMax).ToString("0.00") +
                            " V. It exceeds " + OutputChannels[i].VMax.ToString() + " V.");
                        OnFeedback("ERROR", "You should reduce the level of this output signal and/or check the equalization results.");
                        OnFeedback("ERROR", "Operation canceled.");
                    }
                    else
                    {
                        OnFeedback("ERROR", "Error with Output Channel " + (i + 1).ToString() + ":");
                        OnFeedback("ERROR", genResult[i].result);
                        OnFeedback("ERROR", "Operation canceled.");
                    }
                    // Both failure branches above end here, so once one output has failed no
                    // further output is looked at.
                    return;
                }
            }

            #endregion

            #region Calculate Stop Recording Time

            // x is the index of the first active output. Its generated file sets the recording
            // length, the name of the frequency profile read later, and the signal used as latency
            // reference for inputs without a reference pair. FindIndex gives -1 when no output is
            // active.
            int x = OutputChannels.FindIndex(j => j.IsActive == true);

            // Opened only to read the generator length and closed straight after.
            WaveFileReader waveFileReaderTemp = new WaveFileReader(genResult[x].result);

            // Playback time is the generator length in seconds: 480000 samples at 48000 Hz give 10
            // s.
            double stopRecordingTime = waveFileReaderTemp.SampleCount / deviceCapabilities.SampleRate;
            // Adds four device buffers plus the input and output latency times, which are given in
            // milliseconds: with a 512-sample buffer at 48000 Hz and 5 ms each way, 10 s becomes
            // about 10 + 0.043 + 0.005 + 0.005 = 10.053 s.
            stopRecordingTime += (4.0 * deviceCapabilities.BufferSize / deviceCapabilities.SampleRate) + (deviceCapabilities.InputLatencyTime / 1000.0) + (deviceCapabilities.OutputLatencyTime / 1000.0);

            waveFileReaderTemp.Close();
            waveFileReaderTemp.Dispose();
            waveFileReaderTemp = null;

            // Reports the padded duration, which is also the time the elapsed-time loop below
            // waits for.
            OnFeedback("SETUP", "Duration: " + stopRecordingTime.ToString("0.00") + " s");

            #endregion

            #region Prepare Execution Thread and Data

            // Thread
            processDataThread = new Thread(processStepSineTestData);

            // Data
            timeSignalIn = new double[deviceCapabilities.BufferSize, InputChannels.Count];
            // timeSignalIn has one column per input channel of the device, while this flat buffer
            // holds one device buffer of the active inputs only; both are sized for a single
            // buffer.
            timeSignalInFloat = new float[activeInputs.Count * deviceCapabilities.BufferSize];

            // Circular Buffer
            circularBufferIn = new CircularBuffer<float[]>(1000);

            // Start Execution
            processDataThreadRunning = true;
            // The processing thread starts before the ASIO device is created and runs until
            // processDataThreadRunning is cleared after the recording loop.
            processDataThread.Start();

            #endregion

            #region Initialize ASIO Out

            // ASIO Out
            asioOut = new AsioOut(SelectedDevice);
            // Recording starts at the device's first input, so the InputChannels.Count channels
            // passed to InitRecordAndPlayback are the first ones on the device.
            asioOut.InputChannelOffset = 0;

            // The input file writer is created only when recording is set. Every later section
            // reads this same working file back by path, so they need it to have been written
            // during playback.
            if (recording)
            {
                // Writer In and Out
                WaveFormat waveFormatIn = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                // This is the working input file that the settling, device latency and
                // concatenation steps below replace in turn through delete and move under the same
                // name.
                string writerStringIn = userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav";
                _writerIn = new WaveFileWriter(writerStringIn, waveFormatIn);
            }

            // Playback comes from multiplexingWaveProvider; recording covers every input channel
            // in InputChannels, not just the active ones, at the device sample rate cast to int.
            asioOut.InitRecordAndPlayback(multiplexingWaveProvider, InputChannels.Count, (int)deviceCapabilities.SampleRate);

            // Sized for one device buffer of all recorded channels, matching the channel count
            // given to InitRecordAndPlayback.
            interleavedSamplesIn = new float[InputChannels.Count * deviceCapabilities.BufferSize];

            // Stopwatch
            Stopwatch sw = new Stopwatch();

            // Add event handler and start playing
            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            // The handler is attached before Play, so the first recorded buffer already reaches
            // it.
            asioOut.Play();

            // Start Stopwatch
            sw.Start();

            // Show feedback on elapsed time
            do
            {
                // This loop spins without sleeping, raising time updates until the stopwatch
                // passes the padded duration; audio arrives meanwhile through the ASIO callback
                // and the processing thread.
                OnTimeUpdated("Time elapsed (s): ", sw.Elapsed.TotalSeconds, stopRecordingTime);

                // recdata is copied with ToArray before it is raised, so listeners get a snapshot
                // array rather than the collection that keeps changing.
                if (recdata != null) OnTimeDataRecorded(recdata.ToArray());
            }
            while (sw.Elapsed.TotalSeconds < stopRecordingTime);

            // Put state to false to stop thread
            processDataThreadRunning = false;

            // Wait just a little more to end thread
            Thread.Sleep(1000);

            // Abort Thread
            processDataThread.Abort();

            // Confirm exiting
            OnTimeUpdated("Time elapsed (s): ", stopRecordingTime, stopRecordingTime);

            // AsioOut
            if (asioOut != null)
            {
                // Playback is stopped only if it is still running; the stopwatch is stopped in the
                // same branch.
                if (asioOut.PlaybackState != PlaybackState.Stopped)
                {
                    sw.Stop();
                    asioOut.Stop();
                }

                // The handler is detached before the device is disposed, and the field is cleared
                // so the next run creates a new device.
                asioOut.AudioAvailable -= AsioOut_AudioAvailable;
                asioOut.Dispose();
                asioOut = null;
            }

            // Writer In and Out
            if (recording)
            {
                // Closing the writer completes the wave header with the data length, which the
                // readers below need to see the full recording.
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }
            #endregion

            #region Dispose Temporary Objects

            // Releases the generator reader field; from here on the generator files are opened
            // again by path through genResult.
            waveFileReaderGen.Close();
            waveFileReaderGen.Dispose();
            waveFileReaderGen = null;

            // Each provider is cast to WaveFileReader inside a try block; entries of another type
            // fail the cast and null entries fail at Close, and both are skipped silently, so only
            // file readers get closed.
            for (int i = 0; i < waveProviderGen.Length; i++)
            {
                try
                {
                    WaveFileReader waveProviderTemp = (WaveFileReader)waveProviderGen[i];
                    waveProviderTemp.Close();
                    waveProviderTemp.Dispose();
                }
                catch
                {
                }
            }
            waveProviderGen = null;

            // Cleared once the device no longer plays from it.
            multiplexingWaveProvider = null;

            #endregion

            #region Remove Settling Time

            // Skipped when the settling time is zero; the recorded and generated files then keep
            // their full length.
            if (applicationSettings.SettlingTime != 0)
            {
                // Calculate Settling Time in Samples
                int settlingTimeInSamples = (int)Math.Ceiling(stepSineSettings.StartFrequency * applicationSettings.SettlingTime);
                // The rounded period count is turned back into samples and rounded up again: 21
                // periods / 20 Hz × 48000 Hz = 50400 samples, so the cut lies at, or just after, a
                // whole number of start-frequency periods.
                int sampleOffset = (int)Math.Ceiling((double)settlingTimeInSamples / stepSineSettings.StartFrequency * deviceCapabilities.SampleRate);

                // Read Input Data
                WaveFileReader waveFileReaderIn = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                ISampleProvider sampleProviderIn = waveFileReaderIn.ToSampleProvider();
                int inputChannCount = waveFileReaderIn.WaveFormat.Channels;
                int sampleCountIn = (int)waveFileReaderIn.SampleCount;
                // The file is read whole into one interleaved buffer of channels × frames floats
                // and closed before anything replaces it.
                float[] inputData_Interleaved = new float[inputChannCount * sampleCountIn];
                sampleProviderIn.Read(inputData_Interleaved, 0, inputData_Interleaved.Length);
                waveFileReaderIn.Close();
                waveFileReaderIn.Dispose();
                waveFileReaderIn = null;

                // Deinterleave Input Data
                Matrix<double> inputData_Matrix = Matrix<double>.Build.Dense(sampleCountIn, inputChannCount);

                // Splits the interleaved buffer into one matrix column per channel: with two
                // channels, index 5 lands in row 2, column 1.
                for (int i = 0; i < inputData_Interleaved.Length; i++)
                {
                    int x1 = i % inputChannCount;
                    int y1 = i / inputChannCount;
                    inputData_Matrix[y1, x1] = inputData_Interleaved[i];
                }

                Vector<double>[] inputData_Vector = new Vector<double>[inputChannCount];


                for (int i = 0; i < inputChannCount; i++)
                {
                    // Each channel vector starts at frame sampleOffset and runs to the end, so
                    // every channel loses the same number of leading frames and stays aligned with
                    // the others.
                    inputData_Vector[i] = Vector<double>.Build.Dense(sampleCountIn - sampleOffset);
                    inputData_Matrix.Column(i).CopySubVectorTo(inputData_Vector[i], sampleOffset, 0, sampleCountIn - sampleOffset);
                }

                // All channels share one length after the cut, so channel 0 gives the new frame
                // count.
                sampleCountIn = inputData_Vector[0].Count;

                // Write New Input File
                WaveFormat waveFormatIn = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, inputChannCount);
                // The trimmed data goes to a separate Reduced file, which then replaces the
                // working file under its original name.
                WaveFileWriter writerFileIn = new WaveFileWriter(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs - Reduced.wav", waveFormatIn);

                dataIn = new float[1];

                for (int i = 0; i < sampleCountIn; i++)
                {
                    for (int j = 0; j < inputChannCount; j++)
                    {
                        // Writes frame by frame, all channels of one frame before the next, which
                        // rebuilds the interleaved layout the later readers expect.
                        writerFileIn.WriteSample((float)inputData_Vector[j][i]);
                    }
                }
                writerFileIn.Close();
                writerFileIn.Dispose();
                writerFileIn = null;

                // Replace Files
                File.Delete(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                // The old file is deleted first because the two-argument File.Move fails when the
                // destination already exists.
                File.Move(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs - Reduced.wav", userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");

                // Trim Output Files
                for (int i = 0; i < genResult.Length; i++)
                {
                    // Generator files are trimmed by the same sampleOffset so outputs and inputs
                    // keep the same time base; outputs with an empty result have no file and are
                    // skipped.
                    if (genResult[i].result != "")
                    {
                        // Read Output Data
                        WaveFileReader waveFileReaderOut = new WaveFileReader(genResult[i].result);
                        ISampleProvider sampleProviderOut = waveFileReaderOut.ToSampleProvider();
                        int outputChannCount = waveFileReaderOut.WaveFormat.Channels;
                        int sampleCountOut = (int)waveFileReaderOut.SampleCount;
                        float[] outputData_Interleaved = new float[outputChannCount * sampleCountOut];
                        sampleProviderOut.Read(outputData_Interleaved, 0, outputData_Interleaved.Length);
                        waveFileReaderOut.Close();
                        waveFileReaderOut.Dispose();
                        waveFileReaderOut = null;

                        // Deinterleave Output Data
                        Matrix<double> outputData_Matrix = Matrix<double>.Build.Dense(sampleCountOut, outputChannCount);

                        // Same deinterleaving as for the inputs, using the generator file's own
                        // channel count.
                        for (int j = 0; j < outputData_Interleaved.Length; j++)
                        {
                            int x1 = j % outputChannCount;
                            int y1 = j / outputChannCount;
                            outputData_Matrix[y1, x1] = outputData_Interleaved[j];
                        }

                        Vector<double>[] outputData_Vector = new Vector<double>[outputChannCount];


                        for (int j = 0; j < outputChannCount; j++)
                        {
                            outputData_Vector[j] = Vector<double>.Build.Dense(sampleCountOut - sampleOffset);
                            outputData_Matrix.Column(j).CopySubVectorTo(outputData_Vector[j], sampleOffset, 0, sampleCountOut - sampleOffset);
                        }

                        sampleCountOut = outputData_Vector[0].Count;

                        // Write New Output File
                        WaveFormat waveFormatOut = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, outputChannCount);
                        // The reduced name inserts " - Reduced" before the extension, so "Out
                        // 1.wav" becomes "Out 1 - Reduced.wav".
                        WaveFileWriter writerFileOut = new WaveFileWriter(genResult[i].result.Replace(".wav", " - Reduced.wav"), waveFormatOut);

                        dataIn = new float[1];

                        for (int j = 0; j < sampleCountOut; j++)
                        {
                            for (int k = 0; k < outputChannCount; k++)
                            {
                                writerFileOut.WriteSample((float)outputData_Vector[k][j]);
                            }
                        }
                        writerFileOut.Close();
                        writerFileOut.Dispose();
                        writerFileOut = null;

                        // Replace Files
                        File.Delete(genResult[i].result);
                        // The trimmed generator file takes over its original path, so genResult
                        // keeps pointing at the shorter data for all later steps.
                        File.Move(genResult[i].result.Replace(".wav", " - Reduced.wav"), genResult[i].result);
                    }
                }
            }

            #endregion

            #region Remove Extra Latency Associated with the Device

            // Device latency is removed from the inputs only; the generator files keep their first
            // frame.
            OnFeedback("INFO", "Removing input & output latencies (device characteristics) from inputs...");

            WaveFileReader waveFileReaderIn_1 = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
            ISampleProvider sampleProviderIn_1 = waveFileReaderIn_1.ToSampleProvider();
            long sampleCountIn_1 = waveFileReaderIn_1.SampleCount;
            // Position counts bytes from the start of the wave data: 4 bytes per float sample
            // times the active input count times the latency frames. With two inputs and 256 + 256
            // frames this skips 4 × 2 × 512 = 4096 bytes. The factor 4 matches the IEEE float
            // format the file was written in.
            waveFileReaderIn_1.Position = 4 * activeInputs.Count * (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency);

            WaveFormat waveFormatIn_1 = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
            WaveFileWriter writerFileIn_1 = new WaveFileWriter(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs - Latencies removed.wav", waveFormatIn_1);

            dataIn = new float[activeInputs.Count];

            // Copies the remaining frames one at a time, so the new file is shorter by exactly
            // InputLatency + OutputLatency frames.
            for (int i = 0; i < sampleCountIn_1 - (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency); i++)
            {
                // Each read returns one frame: one value per active input, in channel order.
                sampleProviderIn_1.Read(dataIn, 0, activeInputs.Count);

                for (int j = 0; j < activeInputs.Count; j++)
                {
                    writerFileIn_1.WriteSample(dataIn[j]);
                }
            }

            writerFileIn_1.Close();
            writerFileIn_1.Dispose();
            writerFileIn_1 = null;

            waveFileReaderIn_1.Close();
            waveFileReaderIn_1.Dispose();
            waveFileReaderIn_1 = null;

            // The latency-free file replaces the working file under its usual name, which the next
            // section opens.
            File.Delete(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
            File.Move(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs - Latencies removed.wav", userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");

            #endregion

            #region Remove Extra Latency Associated with the Systems Under Test

            // Array of Latencies
            int[] latencies = new int[activeInputs.Count];
            
            // With the flag set, each active input gets a fresh latency estimate by comparing it
            // with a generator signal; without it, the latencies stored on the input channels by
            // an earlier run are used. Both branches end by writing the Outputs and Inputs file
            // read by the estimation.
            if (stepSineTestSettings.MeasureAndRemoveExtraLatency)
            {
                // Only the wording of the progress message depends on the measurement mode; the
                // estimation below uses the reference pairs whenever crossChannels exists.
                if (stepSineTestSettings.MeasurementModeType == MeasurementModeTypes.FRF || 
                    stepSineTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra)
                {
                    OnFeedback("INFO", "Calculating and removing latency between inputs and their associated reference channel");
                    OnFeedback("INFO", "(or the first active output when no reference exists)...");
                }
                else
                {
                    OnFeedback("INFO", "Calculating and removing latency between inputs and the first active output...");
                }

                // Read Input File
                WaveFileReader waveFileReaderIn_2 = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                // This reader stays open across all channel passes; each pass sets its Position
                // before reading, so earlier reads do not shift later windows.
                ISampleProvider sampleProviderIn_2 = waveFileReaderIn_2.ToSampleProvider();

                // Get Latencies
                int g = 0;
                // i walks activeChannels, which also lists outputs, while g counts only the inputs
                // handled so far. g is the column taken from the interleaved input data and the
                // index into latencies and activeInputsString, so inputs must appear in
                // activeChannels in the same order as in the input file.
                for (int i = 0; i < activeChannels.Count; i++)
                {
                    // With reference pairs, an input that is the response of a pair is compared
                    // with its reference's signal; an input with no pair falls back to the first
                    // active output.
                    if (crossChannels != null)
                    {
                        // A pair matches when its RespId equals the position i in activeChannels.
                        if (crossChannels.Find(j => j.RespId == i) != null)
                        {
                            string response;
                            string reference;

                            response = crossChannels.Find(j => j.RespId == i).RespChannelName;
                            reference = crossChannels.Find(j => j.RespId == i).RefChannelName;

                            // Both channels are found by name, so the names stored in
                            // crossChannels must match those in activeChannels exactly.
                            ActiveChannel firstChannel = activeChannels.Find(j => j.ChannelName == response);
                            ActiveChannel secondChannel = activeChannels.Find(j => j.ChannelName == reference);

                            // Direct case: the reference is an output, so its generator file is
                            // the comparison signal.
                            if (firstChannel.ChannelType == "input" && secondChannel.ChannelType == "output")
                            {
                                // ChannelNumber is 1-based here, so output channel 1 reads
                                // genResult[0].
                                WaveFileReader waveFileReaderOut = new WaveFileReader(genResult[secondChannel.ChannelNumber - 1].result);
                                ISampleProvider sampleProviderOut = waveFileReaderOut.ToSampleProvider();

                                // Only frames present in both files are considered.
                                long minSampleCount = Math.Min(waveFileReaderIn_2.SampleCount, waveFileReaderOut.SampleCount);

                                // When the common length exceeds the seconds field, only a window
                                // of that length is read: 3 s at 48000 Hz reads 144000 output
                                // frames and 144000 frames of every active input.
                                if (minSampleCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    inputData = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    outputData = new float[seconds * (int)deviceCapabilities.SampleRate];

                                    // The window is the last stretch of the generator file: 480000
                                    // frames minus 144000 starts at frame 336000. The same frame
                                    // number is used in the input file, so both windows cover the
                                    // same span of time.
                                    long firstSample = waveFileReaderOut.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                    long firstSampleOffset = firstSample;

                                    // The window follows the sweep direction of the first entry of
                                    // activeOutputs: a rising sweep (start below end) reads the
                                    // final window, a falling or flat one reads the first window
                                    // from frame 0.
                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.StartFrequency <
                                        OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.EndFrequency)
                                    {
                                        // Input positions count bytes over all active inputs,
                                        // while the generator file is addressed as one channel: 4
                                        // bytes per float times channels times frames.
                                        waveFileReaderIn_2.Position = 4 * activeInputs.Count * firstSampleOffset;
                                        waveFileReaderOut.Position = 4 * firstSample;
                                    }
                                    else
                                    {
                                        waveFileReaderIn_2.Position = 0;
                                        waveFileReaderOut.Position = 0;
                                    }
                                }
                                else
                                {
                                    // Recordings shorter than the window are read whole from frame
                                    // 0, trimmed to an even frame count: 48001 common frames
                                    // become 48000.
                                    if (minSampleCount % 2 != 0)
                                    {
                                        inputData = new float[activeInputs.Count * (minSampleCount - 1)];
                                        outputData = new float[minSampleCount - 1];
                                    }
                                    else
                                    {
                                        inputData = new float[activeInputs.Count * minSampleCount];
                                        outputData = new float[minSampleCount];
                                    }

                                    waveFileReaderIn_2.Position = 0;
                                    waveFileReaderOut.Position = 0;
                                }

                                // Each read fills its whole buffer from the positions set above;
                                // inputData holds all active inputs interleaved, outputData the
                                // one generator channel.
                                sampleProviderIn_2.Read(inputData, 0, inputData.Length);
                                sampleProviderOut.Read(outputData, 0, outputData.Length);

                                waveFileReaderOut.Close();
                                waveFileReaderOut.Dispose();
                                waveFileReaderOut = null;

                                // Deinterleave Input Data
                                Vector<double> inputDataDeInt0 = Vector<double>.Build.Dense(outputData.Length);
                                Vector<double> outputDataDeInt0 = Vector<double>.Build.Dense(outputData.Length);

                                // Picks column g from the interleaved inputs: with three active
                                // inputs and g = 1, entries 1, 4, 7 fill rows 0, 1, 2. inputData
                                // holds exactly channels × outputData.Length values, so y1 stays
                                // inside the vector.
                                for (int j = 0; j < inputData.Length; j++)
                                {
                                    int x1 = j % activeInputs.Count;
                                    int y1 = j / activeInputs.Count;

                                    if (x1 == g) inputDataDeInt0[y1] = inputData[j];
                                }

                                for (int j = 0; j < outputData.Length; j++)
                                {
                                    outputDataDeInt0[j] = outputData[j];
                                }

                                // Get Latency
                                latencies[g] = CalculateInputChannelLatency(inputDataDeInt0, outputDataDeInt0);
                                // A full garbage collection runs after each estimate, once per
                                // processed input.
                                GC.Collect();

                                // The latency is reported in samples together with the response
                                // and reference names of the pair.
                                OnFeedback("RESULT", "Latency for " + response + " / " + reference + " (samples): " + latencies[g].ToString());

                                // Save Latency Value to Individual Input Channel
                                int channel = int.Parse(activeInputsString.Split(',')[g].Trim());

                                // activeInputsString is a comma-separated list of 1-based input
                                // numbers; its g-th entry picks the InputChannels slot that keeps
                                // the latency. With "2, 5" and g = 1, input 5 at index 4 receives
                                // it. The stored value is what the non-measuring branch reads on a
                                // later run.
                                InputChannels[channel - 1].Latency = latencies[g];

                                // g advances only when an input was processed, keeping it in step
                                // with the input columns of the file.
                                g++;
                            }
                            // Chained case: the reference is itself an input, so RecursiveSearch
                            // follows the pairs from that reference, and reference is renamed so
                            // the report shows the channel actually used.
                            if (firstChannel.ChannelType == "input" && secondChannel.ChannelType == "input")
                            {
                                secondChannel = RecursiveSearch(activeChannels, crossChannels, reference);
                                reference = secondChannel.ChannelName;

                                // Here the generator index is taken from the channel number of
                                // the output found by the search. ChannelNumber is 1-based.
                                WaveFileReader waveFileReaderOut = new WaveFileReader(genResult[secondChannel.ChannelNumber - 1].result);
                                ISampleProvider sampleProviderOut = waveFileReaderOut.ToSampleProvider();

                                long minSampleCount = Math.Min(waveFileReaderIn_2.SampleCount, waveFileReaderOut.SampleCount);

                                // Windowing, reading and estimation follow the same steps as the
                                // direct case above, with the searched channel's generator file as
                                // the signal.
                                if (minSampleCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    inputData = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    outputData = new float[seconds * (int)deviceCapabilities.SampleRate];

                                    long firstSample = waveFileReaderOut.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                    long firstSampleOffset = firstSample;

                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.StartFrequency <
                                        OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.EndFrequency)
                                    {
                                        waveFileReaderIn_2.Position = 4 * activeInputs.Count * firstSampleOffset;
                                        waveFileReaderOut.Position = 4 * firstSample;
                                    }
                                    else
                                    {
                                        waveFileReaderIn_2.Position = 0;
                                        waveFileReaderOut.Position = 0;
                                    }
                                }
                                else
                                {
                                    if (minSampleCount % 2 != 0)
                                    {
                                        inputData = new float[activeInputs.Count * (minSampleCount - 1)];
                                        outputData = new float[minSampleCount - 1];
                                    }
                                    else
                                    {
                                        inputData = new float[activeInputs.Count * minSampleCount];
                                        outputData = new float[minSampleCount];
                                    }

                                    waveFileReaderIn_2.Position = 0;
                                    waveFileReaderOut.Position = 0;
                                }

                                sampleProviderIn_2.Read(inputData, 0, inputData.Length);
                                sampleProviderOut.Read(outputData, 0, outputData.Length);

                                waveFileReaderOut.Close();
                                waveFileReaderOut.Dispose();
                                waveFileReaderOut = null;

                                // Deinterleave Input Data
                                Vector<double> inputDataDeInt1 = Vector<double>.Build.Dense(outputData.Length);
                                Vector<double> outputDataDeInt1 = Vector<double>.Build.Dense(outputData.Length);

                                for (int j = 0; j < inputData.Length; j++)
                                {
                                    int x1 = j % activeInputs.Count;
                                    int y1 = j / activeInputs.Count;

                                    if (x1 == g) inputDataDeInt1[y1] = inputData[j];
                                }

                                for (int j = 0; j < outputData.Length; j++)
                                {
                                    outputDataDeInt1[j] = outputData[j];
                                }

                                // Get Latency
                                latencies[g] = CalculateInputChannelLatency(inputDataDeInt1, outputDataDeInt1);
                                GC.Collect();

                                // The name printed after the slash is the channel found by the
                                // search, not the pair's own reference.
                                OnFeedback("RESULT", "Latency for " + response + " / " + reference + " (samples): " + latencies[g].ToString());

                                // Save Latency Value
                                int channel = int.Parse(activeInputsString.Split(',')[g].Trim());

                                InputChannels[channel - 1].Latency = latencies[g];

                                g++;
                            }
                        }
                        else
                        {
                            // Channels without a pair: inputs are compared with the generator at
                            // index x, while outputs are passed over without advancing g.
                            ActiveChannel firstChannel = activeChannels[i];
                            if (firstChannel.ChannelType == "input")
                            {
                                // Read Output File
                                WaveFileReader waveFileReaderOut = new WaveFileReader(genResult[x].result);
                                ISampleProvider sampleProviderOut = waveFileReaderOut.ToSampleProvider();

                                long minSampleCount = Math.Min(waveFileReaderIn_2.SampleCount, waveFileReaderOut.SampleCount);

                                // Same window rules as in the paired cases.
                                if (minSampleCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    inputData = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    outputData = new float[seconds * (int)deviceCapabilities.SampleRate];

                                    long firstSample = waveFileReaderOut.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                    long firstSampleOffset = firstSample;

                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.StartFrequency <
                                        OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.EndFrequency)
                                    {
                                        waveFileReaderIn_2.Position = 4 * activeInputs.Count * firstSampleOffset;
                                        waveFileReaderOut.Position = 4 * firstSample;
                                    }
                                    else
                                    {
                                        waveFileReaderIn_2.Position = 0;
                                        waveFileReaderOut.Position = 0;
                                    }
                                }
                                else
                                {
                                    if (minSampleCount % 2 != 0)
                                    {
                                        inputData = new float[activeInputs.Count * (minSampleCount - 1)];
                                        outputData = new float[minSampleCount - 1];
                                    }
                                    else
                                    {
                                        inputData = new float[activeInputs.Count * minSampleCount];
                                        outputData = new float[minSampleCount];
                                    }

                                    waveFileReaderIn_2.Position = 0;
                                    waveFileReaderOut.Position = 0;
                                }

                                sampleProviderIn_2.Read(inputData, 0, inputData.Length);
                                sampleProviderOut.Read(outputData, 0, outputData.Length);

                                waveFileReaderOut.Close();
                                waveFileReaderOut.Dispose();
                                waveFileReaderOut = null;

                                // Deinterleave Input Data
                                Vector<double> inputDataDeInt2 = Vector<double>.Build.Dense(outputData.Length);
                                Vector<double> outputDataDeInt2 = Vector<double>.Build.Dense(outputData.Length);

                                for (int j = 0; j < inputData.Length; j++)
                                {
                                    int x1 = j % activeInputs.Count;
                                    int y1 = j / activeInputs.Count;

                                    if (x1 == g) inputDataDeInt2[y1] = inputData[j];
                                }

                                for (int j = 0; j < outputData.Length; j++)
                                {
                                    outputDataDeInt2[j] = outputData[j];
                                }

                                // Get Latency
                                latencies[g] = CalculateInputChannelLatency(inputDataDeInt2, outputDataDeInt2);
                                GC.Collect();

                                // The reference name printed comes from the first entry of
                                // activeOutputs, while the signal itself came from genResult[x].
                                OnFeedback("RESULT", "Latency for " + firstChannel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + latencies[g].ToString());

                                // Save Latency Value
                                int channel = int.Parse(activeInputsString.Split(',')[g].Trim());

                                InputChannels[channel - 1].Latency = latencies[g];

                                g++;
                            }
                        }
                    }
                    else
                    {
                        // Without any reference pairs every input is measured against
                        // genResult[x]; this block follows the no-pair case above step for step.
                        var firstChannel = activeChannels[i];
                        if (firstChannel.ChannelType == "input")
                        {
                            // Read Output File
                            WaveFileReader waveFileReaderOut = new WaveFileReader(genResult[x].result);
                            ISampleProvider sampleProviderOut = waveFileReaderOut.ToSampleProvider();

                            long minSampleCount = Math.Min(waveFileReaderIn_2.SampleCount, waveFileReaderOut.SampleCount);

                            if (minSampleCount / deviceCapabilities.SampleRate > seconds)
                            {
                                inputData = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                outputData = new float[seconds * (int)deviceCapabilities.SampleRate];

                                long firstSample = waveFileReaderOut.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);
                                long firstSampleOffset = firstSample;

                                if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.StartFrequency <
                                    OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.EndFrequency)
                                {
                                    waveFileReaderIn_2.Position = 4 * activeInputs.Count * firstSampleOffset;
                                    waveFileReaderOut.Position = 4 * firstSample;
                                }
                                else
                                {
                                    waveFileReaderIn_2.Position = 0;
                                    waveFileReaderOut.Position = 0;
                                }
                            }
                            else
                            {
                                if (minSampleCount % 2 != 0)
                                {
                                    inputData = new float[activeInputs.Count * (minSampleCount - 1)];
                                    outputData = new float[minSampleCount - 1];
                                }
                                else
                                {
                                    inputData = new float[activeInputs.Count * minSampleCount];
                                    outputData = new float[minSampleCount];
                                }

                                waveFileReaderIn_2.Position = 0;
                                waveFileReaderOut.Position = 0;
                            }

                            sampleProviderIn_2.Read(inputData, 0, inputData.Length);
                            sampleProviderOut.Read(outputData, 0, outputData.Length);

                            waveFileReaderOut.Close();
                            waveFileReaderOut.Dispose();
                            waveFileReaderOut = null;

                            // Deinterleave Input Data
                            Vector<double> inputDataDeInt2 = Vector<double>.Build.Dense(outputData.Length);
                            Vector<double> outputDataDeInt2 = Vector<double>.Build.Dense(outputData.Length);

                            for (int j = 0; j < inputData.Length; j++)
                            {
                                int x1 = j % activeInputs.Count;
                                int y1 = j / activeInputs.Count;

                                if (x1 == g) inputDataDeInt2[y1] = inputData[j];
                            }

                            for (int j = 0; j < outputData.Length; j++)
                            {
                                outputDataDeInt2[j] = outputData[j];
                            }

                            // Get Latency
                            latencies[g] = CalculateInputChannelLatency(inputDataDeInt2, outputDataDeInt2);
                            GC.Collect();

                            OnFeedback("RESULT", "Latency for " + firstChannel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + latencies[g].ToString());

                            // Save Latency Value
                            int channel = int.Parse(activeInputsString.Split(',')[g].Trim());

                            InputChannels[channel - 1].Latency = latencies[g];

                            g++;
                        }
                    }
                }

                // The shared reader is released before the whole input file is loaded again for
                // the per-input cut.
                waveFileReaderIn_2.Close();
                waveFileReaderIn_2.Dispose();
                waveFileReaderIn_2 = null;

                // The file now starts after the device latency; it is read whole, all active
                // inputs interleaved.
                WaveFileReader waveFileReaderTemp_1 = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                ISampleProvider sampleProviderTemp_1 = waveFileReaderTemp_1.ToSampleProvider();
                int sampleCountTemp_1 = (int)waveFileReaderTemp_1.SampleCount;
                inputData = new float[activeInputs.Count * sampleCountTemp_1];

                sampleProviderTemp_1.Read(inputData, 0, inputData.Length);
                waveFileReaderTemp_1.Close();
                waveFileReaderTemp_1.Dispose();
                waveFileReaderTemp_1 = null;

                // Deinterleave Input Data
                Matrix<double> inputDataMatrix = Matrix<double>.Build.Dense(sampleCountTemp_1, activeInputs.Count);

                // Same deinterleaving as before, one column per active input.
                for (int i = 0; i < inputData.Length; i++)
                {
                    int x1 = i % activeInputs.Count;
                    int y1 = i / activeInputs.Count;
                    inputDataMatrix[y1, x1] = inputData[i];
                }

                Vector<double>[] inputDataVector = new Vector<double>[activeInputs.Count];


                for (int i = 0; i < activeInputs.Count; i++)
                {
                    // Each input drops its own latency from the front, moving its signal earlier
                    // in time: with 48000 frames and a latency of 120, 47880 frames remain.
                    inputDataVector[i] = Vector<double>.Build.Dense(sampleCountTemp_1 - latencies[i]);
                    inputDataMatrix.Column(i).CopySubVectorTo(inputDataVector[i], latencies[i], 0, sampleCountTemp_1 - latencies[i]);
                }

                // Inputs with different latencies end at different lengths; the shortest one sets
                // how many frames can be written.
                long sampleCount = inputDataVector[0].Count;

                for (int i = 1; i < activeInputs.Count; i++)
                {
                    sampleCount = Math.Min(sampleCount, inputDataVector[i].Count);
                }

                // Sized by OutputChannels so genResult indices address the readers directly; slots
                // without a file stay null.
                WaveFileReader[] waveReadersGen = new WaveFileReader[OutputChannels.Count];
                ISampleProvider[] sampleReadersGen = new ISampleProvider[OutputChannels.Count];

                OnFeedback("INFO", "Concatenating inputs & outputs in the same file...");

                for (int i = 0; i < genResult.Length; i++)
                {
                    if (genResult[i].result != "")
                    {
                        waveReadersGen[i] = new WaveFileReader(genResult[i].result);
                        sampleReadersGen[i] = waveReadersGen[i].ToSampleProvider();

                        // The shortest generator file also limits the frame count, so every
                        // channel of the joined file has data in every frame.
                        sampleCount = Math.Min(sampleCount, waveReadersGen[i].SampleCount);
                        // Generators are read from their first frame; no latency is cut on the
                        // output side.
                        waveReadersGen[i].Position = 0;
                    }
                }

                // Final Writing
                WaveFormat waveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                // One float channel per active channel, generators first and inputs after. This
                // order becomes the column order of every spectrum matrix below, so it has to
                // match the order of activeChannels.
                WaveFileWriter writerFile = new WaveFileWriter(userAppDataPath + "\\Working Data\\Step Sine Test - Concatenation.wav", waveFormat);

                // One-float buffer for reading generator samples one at a time.
                dataIn = new float[1];

                // SAMPLE WRITING
                for (int i = 0; i < sampleCount; i++)
                {
                    // OUTPUT SAMPLE
                    for (int j = 0; j < genResult.Length; j++)
                    {
                        if (genResult[j].result != "")
                        {
                            // Reads the next sample of each generator file in turn, once per
                            // frame.
                            sampleReadersGen[j].Read(dataIn, 0, 1);
                            // Generator values are fractions of full scale; multiplying by VMax
                            // and the output's sensitivity gives the output's unit: 0.5 × 10 V × 2
                            // N/V = 10 N.
                            writerFile.WriteSample(dataIn[0] * (float)(OutputChannels[j].VMax * OutputChannels[j].Sensitivity));
                        }
                    }

                    // INPUT SAMPLE
                    for (int j = 0; j < activeInputs.Count; j++)
                    {
                        // Inputs follow the outputs in each frame; frame i of an input holds
                        // recorded frame latency + i.
                        writerFile.WriteSample((float)inputDataVector[j][i]);
                    }
                }

                // Closing completes the joined file's header before it is moved into place.
                writerFile.Close();
                writerFile.Dispose();
                writerFile = null;

                // Cleaning
                for (int i = 0; i < genResult.Length; i++)
                {
                    // Closes each reader opened above, using the same empty-result test that
                    // decided whether it was opened.
                    if (genResult[i].result != "")
                    {
                        waveReadersGen[i].Close();
                        waveReadersGen[i].Dispose();
                        waveReadersGen[i] = null;
                    }
                }
                waveReadersGen = null;

                // The joined file becomes Outputs and Inputs; the working input file and any
                // result of an earlier run are deleted first, since the two-argument File.Move
                // refuses an existing destination.
                File.Delete(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                File.Delete(userAppDataPath + "\\Working Data\\Step Sine Test - Outputs and Inputs.wav");
                File.Move(userAppDataPath + "\\Working Data\\Step Sine Test - Concatenation.wav", userAppDataPath + "\\Working Data\\Step Sine Test - Outputs and Inputs.wav");
            }
            else
            {
                // OLD LATENCIES
                OnFeedback("INFO", "Reading and removing latency from inputs...");

                // Without measuring, each input's latency is taken from its channel settings,
                // where a previous measuring run stored it; a channel never measured uses whatever
                // value it holds.
                int[] newLatencies = new int[activeInputs.Count];

                for (int i = 0; i < activeInputs.Count; i++)
                {
                    // activeInputsString maps position i to a 1-based input number, as in the
                    // measuring branch.
                    int channel = int.Parse(activeInputsString.Split(',')[i].Trim());
                    
                    newLatencies[i] = InputChannels[channel - 1].Latency;
                }

                // From here the steps match the measuring branch: read the input file, cut each
                // input by its latency, and join it with the generators.
                WaveFileReader waveFileReaderTemp_2 = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                ISampleProvider sampleProviderTemp_2 = waveFileReaderTemp_2.ToSampleProvider();
                int sampleCountTemp_2 = (int)waveFileReaderTemp_2.SampleCount;
                inputData = new float[activeInputs.Count * sampleCountTemp_2];

                sampleProviderTemp_2.Read(inputData, 0, inputData.Length);
                waveFileReaderTemp_2.Close();
                waveFileReaderTemp_2.Dispose();
                waveFileReaderTemp_2 = null;

                // Deinterleave Input Data
                Matrix<double> inputDataMatrix = Matrix<double>.Build.Dense(sampleCountTemp_2, activeInputs.Count);

                for (int i = 0; i < inputData.Length; i++)
                {
                    int x1 = i % activeInputs.Count;
                    int y1 = i / activeInputs.Count;
                    inputDataMatrix[y1, x1] = inputData[i];
                }

                Vector<double>[] inputDataVector = new Vector<double>[activeInputs.Count];


                for (int i = 0; i < activeInputs.Count; i++)
                {
                    // Same per-input cut as in the measuring branch, using the stored latencies.
                    inputDataVector[i] = Vector<double>.Build.Dense(sampleCountTemp_2 - newLatencies[i]);
                    inputDataMatrix.Column(i).CopySubVectorTo(inputDataVector[i], newLatencies[i], 0, sampleCountTemp_2 - newLatencies[i]);
                }

                long sampleCount = inputDataVector[0].Count;

                for (int i = 1; i < activeInputs.Count; i++)
                {
                    sampleCount = Math.Min(sampleCount, inputDataVector[i].Count);
                }

                WaveFileReader[] waveReadersGen = new WaveFileReader[OutputChannels.Count];
                ISampleProvider[] sampleReadersGen = new ISampleProvider[OutputChannels.Count];

                OnFeedback("INFO", "Concatenating inputs & outputs in the same file...");


                // Readers are opened and the shortest length found in one pass, then every
                // position is reset to the first frame in a second pass.
                for (int i = 0; i < genResult.Length; i++)
                {
                    if (genResult[i].result != "")
                    {
                        waveReadersGen[i] = new WaveFileReader(genResult[i].result);
                        sampleReadersGen[i] = waveReadersGen[i].ToSampleProvider();

                        sampleCount = Math.Min(sampleCount, waveReadersGen[i].SampleCount);
                    }
                }

                for (int i = 0; i < genResult.Length; i++)
                {
                    if (genResult[i].result != "")
                    {
                        waveReadersGen[i].Position = 0;
                    }
                }

                // Final Writing
                WaveFormat waveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                WaveFileWriter writerFile = new WaveFileWriter(userAppDataPath + "\\Working Data\\Step Sine Test - Concatenation.wav", waveFormat);

                dataIn = new float[1];

                // SAMPLE WRITING
                for (int i = 0; i < sampleCount; i++)
                {
                    // OUTPUT SAMPLE
                    for (int j = 0; j < genResult.Length; j++)
                    {
                        if (genResult[j].result != "")
                        {
                            sampleReadersGen[j].Read(dataIn, 0, 1);
                            // Same scaling as in the measuring branch: full-scale value × VMax ×
                            // sensitivity.
                            writerFile.WriteSample(dataIn[0] * (float)(OutputChannels[j].VMax * OutputChannels[j].Sensitivity));
                        }
                    }

                    // INPUT SAMPLE
                    for (int j = 0; j < activeInputs.Count; j++)
                    {
                        writerFile.WriteSample((float)inputDataVector[j][i]);
                    }
                }

                writerFile.Close();
                writerFile.Dispose();
                writerFile = null;

                // Cleaning
                for (int i = 0; i < genResult.Length; i++)
                {
                    if (genResult[i].result != "")
                    {
                        waveReadersGen[i].Close();
                        waveReadersGen[i].Dispose();
                        waveReadersGen[i] = null;
                    }
                }

                // Same file swap as in the measuring branch.
                File.Delete(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                File.Delete(userAppDataPath + "\\Working Data\\Step Sine Test - Outputs and Inputs.wav");
                File.Move(userAppDataPath + "\\Working Data\\Step Sine Test - Concatenation.wav", userAppDataPath + "\\Working Data\\Step Sine Test - Outputs and Inputs.wav");
            }



            #endregion

            #region Read Input & Output File and Frequency Profile

            // Finalization
            WaveFileReader waveFileReader = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Outputs and Inputs.wav");
            // The joined file is read through one float sample provider for every frequency step;
            // the position is set anew for each step.
            ISampleProvider sampleProvider = waveFileReader.ToSampleProvider();

            // Total frame count of the joined file, used only to size the final step.
            long sampleCount_ = waveFileReader.SampleCount;

            // Read Frequency Profile
            FrequencyProfile freqProfile = null;
            // The profile sits next to the first active output's generator file, named by
            // replacing .wav with " - Frequency Profile.xml". If no such file exists, freqProfile
            // stays null.
            if (File.Exists(genResult[x].result.Replace(".wav", " - Frequency Profile.xml")))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(FrequencyProfile));
                // DTD processing is prohibited and no resolver is set, so the reader does not load
                // external entities while the profile is parsed.
                XmlReaderSettings xmlReaderSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (StreamReader streamReader = new StreamReader(genResult[x].result.Replace(".wav", " - Frequency Profile.xml")))
                using (XmlReader xmlReader = XmlReader.Create(streamReader, xmlReaderSettings))
                {
                    freqProfile = xmlSerializer.Deserialize(xmlReader) as FrequencyProfile;
                }
            }

            #endregion

            #region Define Output Data Structure and Initialize Calculation

            // Calculate Harmonic Spectra
            string calculationString = "Calculating Harmonic Spectra...";
            // The progress text is chosen from the THD flag first; rub and buzz is named in it
            // only when THD is also on.
            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
            {
                if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
                {
                    calculationString = "Calculating Harmonic Spectra, THD Harmonics and Rub & Buzz Harmonics...";
                }
                else
                {
                    calculationString = "Calculating Harmonic Spectra and THD Harmonics...";
                }
            }
            OnFeedback("PROCESS", calculationString);

            // Create Matrix to Hold the Harmonic Spectra
            double[] xIntervals = new double[freqProfile.FrequencySteps.Count];
            // One row per frequency step and one column per active channel, in the joined file's
            // order; each cell receives the complex amplitude at the step frequency. Rows of steps
            // skipped below stay zero.
            Matrix<Complex> harmonicSpectra = Matrix<Complex>.Build.Dense(freqProfile.FrequencySteps.Count, activeChannels.Count);

            // Create Matrix to Hold THD Harmonic Spectra
            Matrix<Complex>[] thdHarmonicSpectra = null;
            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
            {
                // One matrix per THD harmonic order with the same layout as harmonicSpectra;
                // matrix k belongs to harmonicsTHD[k].
                thdHarmonicSpectra = new Matrix<Complex>[harmonicsTHD.Count];

                for (int j = 0; j < harmonicsTHD.Count; j++)
                {
                    thdHarmonicSpectra[j] = Matrix<Complex>.Build.Dense(freqProfile.FrequencySteps.Count, activeChannels.Count);
                }
            }

            // Create Matrix to Hold R&B Harmonic Spectra
            Matrix<Complex>[] rbHarmonicSpectra = null;
            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
            {
                // One matrix per rub and buzz order, same layout; matrix k belongs to
                // harmonicsRubAndBuzz[k].
                rbHarmonicSpectra = new Matrix<Complex>[harmonicsRubAndBuzz.Count];

                for (int j = 0; j < harmonicsRubAndBuzz.Count; j++)
                {
                    rbHarmonicSpectra[j] = Matrix<Complex>.Build.Dense(freqProfile.FrequencySteps.Count, activeChannels.Count);
                }
            }

            // THD
            Matrix<double> autoSpecTot = null;
            // autoSpecTot receives the summed distortion amplitude and pwrSpecTot the THD
            // percentage for each step and channel.
            Matrix<double> pwrSpecTot = null;
            Matrix<double> thd = null;

            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
            {
                // Create Matrix to Hold Autospectra and THD
                autoSpecTot = Matrix<double>.Build.Dense(freqProfile.FrequencySteps.Count, activeChannels.Count);
                pwrSpecTot = Matrix<double>.Build.Dense(freqProfile.FrequencySteps.Count, activeChannels.Count);
                thd = Matrix<double>.Build.Dense(freqProfile.FrequencySteps.Count, activeChannels.Count);
            }

            // Rub & Buzz
            Matrix<double> autoSpecRB = null;
            // Same trio for rub and buzz: summed amplitude in autoSpecRB, percentage in pwrSpecRB.
            Matrix<double> pwrSpecRB = null;
            Matrix<double> rb = null;

            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
            {
                // Create Matrix to Hold Autospectra and Rub & Buzz
                autoSpecRB = Matrix<double>.Build.Dense(freqProfile.FrequencySteps.Count, activeChannels.Count);
                pwrSpecRB = Matrix<double>.Build.Dense(freqProfile.FrequencySteps.Count, activeChannels.Count);
                rb = Matrix<double>.Build.Dense(freqProfile.FrequencySteps.Count, activeChannels.Count);
            }

            #endregion

            #region Estimate Harmonics

            // Calculate Harmonic Spectra
            for (int i = 0; i < freqProfile.FrequencySteps.Count; i++)
            {
                // Get Frequency Step from Profile
                FrequencyStep freqStep = (FrequencyStep)freqProfile.FrequencySteps[i];
                // xIntervals collects the step frequencies; it becomes the x axis of every result
                // and file written later.
                xIntervals[i] = freqStep.Frequency;

                // Update Progress
                OnFrequencyUpdated(xIntervals[i], i + 1, freqProfile.FrequencySteps.Count);

                // Select Piece
                int samplesPerPeriod = 0;

                // The final step is measured to the end of the file minus one period of its
                // frequency and one frame, rather than to its stored end.
                if (i == freqProfile.FrequencySteps.Count - 1)
                {
                    // Example: 100000 frames, start 95000, 1000 Hz at 48000 Hz gives 48 frames per
                    // period, so 100000 − 95000 − 48 − 1 = 4951 frames.
                    samplesPerPeriod = (int)sampleCount_ - freqStep.SampleStart - (int)(deviceCapabilities.SampleRate / xIntervals[i]) - 1;
                }
                else
                {
                    // Other steps use the inclusive range from SampleStart to SampleEnd: 1000 to
                    // 1999 gives 1000 frames. samplesPerPeriod here holds the frame count of the
                    // whole step segment.
                    samplesPerPeriod = freqStep.SampleEnd - freqStep.SampleStart + 1;
                }

                // Odd lengths lose one frame, so 4951 becomes 4950.
                if ((samplesPerPeriod % 2) != 0) samplesPerPeriod -= 1;

                // A step with no frames left is skipped, and its row stays zero in every matrix.
                if (samplesPerPeriod > 0)
                {
                    Matrix<double> dataToAnalyse = Matrix<double>.Build.Dense(samplesPerPeriod, activeChannels.Count);

                    // Holds the step's frames for all channels, interleaved as in the file.
                    float[] readBuffer = new float[activeChannels.Count * samplesPerPeriod];

                    // Byte position of the step's first frame across all channels: 4 bytes ×
                    // channels × SampleStart.
                    waveFileReader.Position = 4 * activeChannels.Count * freqStep.SampleStart;
                    sampleProvider.Read(readBuffer, 0, activeChannels.Count * samplesPerPeriod);

                    for (int j = 0; j < activeChannels.Count * samplesPerPeriod; j++)
                    {
                        // Rows are frames and columns channels, the same split as in the earlier
                        // sections.
                        int posColumn = j % activeChannels.Count;
                        int posRow = j / activeChannels.Count;
                        dataToAnalyse[posRow, posColumn] = readBuffer[j];
                    }

                    // With neither distortion measure requested only the step frequency is fitted;
                    // otherwise the same fit runs first and the harmonic fits follow.
                    if (!stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD &&
                        !stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
                    {
                        // Regular Harmonic Estimation
                        Matrix<double> generalHarmonicsMatrix = Matrix<double>.Build.Dense(samplesPerPeriod, 2);
                        Matrix<double> generalHarmonicsOutputMatrix = Matrix<double>.Build.Dense(2, 1);

                        // Create General Harmonics Matrix

                        for (int j = 0; j < samplesPerPeriod; j++)
                        {
                            // Design matrix of a cosine and a sine at the step frequency, with
                            // time counted from the segment's first frame, so phases refer to that
                            // frame.
                            generalHarmonicsMatrix[j, 0] = Math.Cos(2 * Math.PI * xIntervals[i] * j / deviceCapabilities.SampleRate);
                            generalHarmonicsMatrix[j, 1] = Math.Sin(2 * Math.PI * xIntervals[i] * j / deviceCapabilities.SampleRate);
                        }

                        for (int j = 0; j < activeChannels.Count; j++)
                        {
                            // Least-squares fit through the normal equations, (AᵀA)⁻¹Aᵀy, for each
                            // channel column. A recorded 0.5·cos(2πfn/fs) returns 0.5 for the
                            // cosine and about 0 for the sine.
                            generalHarmonicsOutputMatrix = (generalHarmonicsMatrix.Transpose() * generalHarmonicsMatrix).Inverse() * (generalHarmonicsMatrix.Transpose() * dataToAnalyse.Column(j).ToColumnMatrix());
                            // The cosine coefficient becomes the real part and the sine
                            // coefficient the imaginary part of the channel's complex amplitude.
                            harmonicSpectra[i, j] = new Complex(generalHarmonicsOutputMatrix[0, 0], generalHarmonicsOutputMatrix[1, 0]);
                        }
                    }
                    else
                    {
                        // General Harmonic Estimation
                        Matrix<double> generalHarmonicsMatrix = Matrix<double>.Build.Dense(samplesPerPeriod, 2);
                        Matrix<double> generalHarmonicsOutputMatrix = Matrix<double>.Build.Dense(2, 1);

                        // Create General Harmonics Matrix

                        for (int j = 0; j < samplesPerPeriod; j++)
                        {
                            generalHarmonicsMatrix[j, 0] = Math.Cos(2 * Math.PI * xIntervals[i] * j / deviceCapabilities.SampleRate);
                            generalHarmonicsMatrix[j, 1] = Math.Sin(2 * Math.PI * xIntervals[i] * j / deviceCapabilities.SampleRate);
                        }

                        for (int j = 0; j < activeChannels.Count; j++)
                        {
                            // Same fit as on the plain path, so harmonicSpectra holds the same
                            // values whether or not distortion is computed.
                            generalHarmonicsOutputMatrix = (generalHarmonicsMatrix.Transpose() * generalHarmonicsMatrix).Inverse() * (generalHarmonicsMatrix.Transpose() * dataToAnalyse.Column(j).ToColumnMatrix());
                            harmonicSpectra[i, j] = new Complex(generalHarmonicsOutputMatrix[0, 0], generalHarmonicsOutputMatrix[1, 0]);
                        }

                        // THD Harmonic Estimation
                        if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
                        {
                            // Keeps only the orders whose frequency stays at or below SampleRate /
                            // 2.4: at 48000 Hz the limit is 20000 Hz, so a 5 kHz step keeps orders
                            // up to 4 and drops order 5 at 25 kHz.
                            List<double> harmonicL = new List<double>();

                            for (int j = 0; j < harmonicsTHD.Count; j++)
                            {
                                if ((harmonicsTHD[j] * xIntervals[i]) <= (deviceCapabilities.SampleRate / 2.4))
                                {
                                    harmonicL.Add(harmonicsTHD[j]);
                                }
                            }

                            // Two columns per kept order, cosine then sine, so all kept orders are
                            // estimated together in one fit.
                            Matrix<double> thdHarmonicsMatrix = Matrix<double>.Build.Dense(samplesPerPeriod, 2 * harmonicL.Count);
                            Matrix<double> thdHarmonicsOutputMatrix = Matrix<double>.Build.Dense(2 * harmonicL.Count, 1);

                            // Create THD Harmonics Matrix

                            for (int j = 0; j < samplesPerPeriod; j++)
                            {
                                for (int k = 0; k < harmonicL.Count; k++)
                                {
                                    // Column pair for order h is cos and sin of 2π·h·f·n/fs: order
                                    // 2 on a 1 kHz step oscillates at 2 kHz.
                                    thdHarmonicsMatrix[j, 2 * k] = Math.Cos(2 * Math.PI * harmonicL[k] * xIntervals[i] * j / deviceCapabilities.SampleRate);
                                    thdHarmonicsMatrix[j, 2 * k + 1] = Math.Sin(2 * Math.PI * harmonicL[k] * xIntervals[i] * j / deviceCapabilities.SampleRate);
                                }
                            }

                            for (int j = 0; j < activeChannels.Count; j++)
                            {
                                // One joint least-squares fit per channel over all kept orders.
                                thdHarmonicsOutputMatrix = (thdHarmonicsMatrix.Transpose() * thdHarmonicsMatrix).Inverse() * (thdHarmonicsMatrix.Transpose() * dataToAnalyse.Column(j).ToColumnMatrix());

                                // Fill Matrix
                                for (int k = 0; k < harmonicsTHD.Count; k++)
                                {
                                    // Orders above the limit get zero. The kept ones read
                                    // coefficients 2k and 2k+1 by their position k in
                                    // harmonicsTHD; with an ascending order list the dropped
                                    // orders are the last ones, so these positions match the
                                    // columns built from harmonicL.
                                    if ((harmonicsTHD[k] * xIntervals[i]) > (deviceCapabilities.SampleRate / 2.4))
                                    {
                                        thdHarmonicSpectra[k][i, j] = new Complex(0.0, 0.0);
                                    }
                                    else
                                    {
                                        thdHarmonicSpectra[k][i, j] = new Complex(thdHarmonicsOutputMatrix[2 * k, 0], thdHarmonicsOutputMatrix[2 * k + 1, 0]);
                                    }
                                }
                            }
                        }

                        // Rub & Buzz Harmonic Estimation
                        if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
                        {
                            // Rub and buzz repeats the THD fit with its own order list and the
                            // same SampleRate / 2.4 limit.
                            List<double> harmonicL = new List<double>();

                            for (int j = 0; j < harmonicsRubAndBuzz.Count; j++)
                            {
                                if ((harmonicsRubAndBuzz[j] * xIntervals[i]) <= (deviceCapabilities.SampleRate / 2.4))
                                {
                                    harmonicL.Add(harmonicsRubAndBuzz[j]);
                                }
                            }

                            Matrix<double> rbHarmonicsMatrix = Matrix<double>.Build.Dense(samplesPerPeriod, 2 * harmonicL.Count);
                            Matrix<double> rbHarmonicsOutputMatrix = Matrix<double>.Build.Dense(2 * harmonicL.Count, 1);

                            // Create R&B Harmonics Matrix

                            for (int j = 0; j < samplesPerPeriod; j++)
                            {
                                for (int k = 0; k < harmonicL.Count; k++)
                                {
                                    rbHarmonicsMatrix[j, 2 * k] = Math.Cos(2 * Math.PI * harmonicL[k] * xIntervals[i] * j / deviceCapabilities.SampleRate);
                                    rbHarmonicsMatrix[j, 2 * k + 1] = Math.Sin(2 * Math.PI * harmonicL[k] * xIntervals[i] * j / deviceCapabilities.SampleRate);
                                }
                            }

                            for (int j = 0; j < activeChannels.Count; j++)
                            {
                                // One joint least-squares fit per channel over the kept rub and
                                // buzz orders.
                                rbHarmonicsOutputMatrix = (rbHarmonicsMatrix.Transpose() * rbHarmonicsMatrix).Inverse() * (rbHarmonicsMatrix.Transpose() * dataToAnalyse.Column(j).ToColumnMatrix());

                                // Fill Matrix
                                for (int k = 0; k < harmonicsRubAndBuzz.Count; k++)
                                {
                                    // Same zeroing and coefficient positions as in the THD fill.
                                    if ((harmonicsRubAndBuzz[k] * xIntervals[i]) > (deviceCapabilities.SampleRate / 2.4))
                                    {
                                        rbHarmonicSpectra[k][i, j] = new Complex(0.0, 0.0);
                                    }
                                    else
                                    {
                                        rbHarmonicSpectra[k][i, j] = new Complex(rbHarmonicsOutputMatrix[2 * k, 0], rbHarmonicsOutputMatrix[2 * k + 1, 0]);
                                    }
                                }
                            }
                        }
                    }

                    // Update and Fire Event (Intermediate -> Step Sine Test only)
                    OnHarmonicEstimatorProcessingResultsUpdated(xIntervals, harmonicSpectra.ToArray());
                }
            }

            #endregion

            #region Calculate Results

            // Calculate THD
            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
            {
                // Distortion is computed per step and channel from the fitted harmonic matrices.
                OnFeedback("PROCESS", "Calculating THD...");

                // Calculate THD (based on harmonics)
                for (int i = 0; i < freqProfile.FrequencySteps.Count; i++)
                {
                    for (int j = 0; j < activeChannels.Count; j++)
                    {
                        // Orders from index 1 on are summed as powers; index 0 is the reference
                        // order and enters only the denominator below.
                        for (int k = 1; k < harmonicsTHD.Count; k++)
                        {
                            // CalculateBasedOnHarmonic runs on the whole column of order k, and
                            // only step i is taken from it.
                            autoSpecTot[i, j] += AutoSpectrum.CalculateBasedOnHarmonic(thdHarmonicSpectra[k].Column(j))[i];
                        }

                        // Tratar e recuperar a amplitude nao a potencia
                        if (autoSpecTot[i, j] != 0) autoSpecTot[i, j] = Math.Sqrt(autoSpecTot[i, j]);

                        // THD in percent = 100 × distortion amplitude / √(reference power +
                        // distortion power). With a reference power of 1 and summed distortion
                        // power 0.01, the amplitude is 0.1 and THD = 100 × 0.1 / √1.01 ≈ 9.95 %.
                        pwrSpecTot[i, j] = (100 * autoSpecTot[i, j]) / Math.Sqrt((AutoSpectrum.CalculateBasedOnHarmonic(thdHarmonicSpectra[0].Column(j))[i]) + (Math.Pow(autoSpecTot[i, j], 2)));
                    }
                }
            }

            // Calculate Rub & Buzz
            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
            {
                OnFeedback("PROCESS", "Calculating Rub & Buzz...");

                // Calculate Rub & Buzz (based on harmonics)
                for (int i = 0; i < freqProfile.FrequencySteps.Count; i++)
                {
                    for (int j = 0; j < activeChannels.Count; j++)
                    {
                        for (int k = 1; k < harmonicsRubAndBuzz.Count; k++)
                        {
                            autoSpecRB[i, j] += AutoSpectrum.CalculateBasedOnHarmonic(rbHarmonicSpectra[k].Column(j))[i];
                        }

                        // Tratar e recuperar a amplitude nao a potencia
                        if (autoSpecRB[i, j] != 0) autoSpecRB[i, j] = Math.Sqrt(autoSpecRB[i, j]);

                        // Same formula as THD, over the rub and buzz orders.
                        pwrSpecRB[i, j] = (100 * autoSpecRB[i, j]) / Math.Sqrt((AutoSpectrum.CalculateBasedOnHarmonic(rbHarmonicSpectra[0].Column(j))[i]) + (Math.Pow(autoSpecRB[i, j], 2)));
                    }
                }
            }

            // Close Input & Output File
            waveFileReader.Close();
            // The joined file is no longer read once all steps are estimated.
            waveFileReader.Dispose();
            waveFileReader = null;

            #endregion

            #region Write Output Files

            // Result Data
            string s1 = "";
            // s1 to s4 are name and unit scratch strings reused by the phase assigned and FRF
            // sections.
            string s2 = "";
            string s3 = "";
            string s4 = "";
            string lastFolder = "";
            // Taken once, so every file named with dateTime below carries the same time stamp.
            DateTime dateTime = DateTime.Now;
            // evalData gathers the result arrays; the XML branches serialize it whole.
            MixedData evalData = new MixedData();
            Matrix<double> autoSpectrum = null;

            #region THD Calculation

            // Write Output File (THD)
            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
            {
                // Calculate Autospectra
                AutoSpectrumData[] autoSpectrumTHD = new AutoSpectrumData[(harmonicsTHD.Count + 2) * activeChannels.Count];

                // h is the column in the harmonic matrices and advances once per channel; l is the
                // slot in autoSpectrumTHD and advances once per entry. The array holds (orders +
                // 2) × channels entries: with 3 orders and 4 channels, 20.
                int h = 0;
                int l = 0;
                // Outputs come first and inputs second, the same order as the columns of the
                // joined file, so h follows the matrix columns.
                for (int i = 0; i < OutputChannels.Count; i++)
                {
                    if (OutputChannels[i].IsActive && (OutputChannels[i].SignalType == GeneratorSignalType.Step))
                    {
                        for (int j = 0; j < harmonicsTHD.Count; j++)
                        {
                            // Each entry gets its own copy of the frequencies through ToArray.
                            autoSpectrumTHD[l] = new AutoSpectrumData(OutputChannels[i].Name, ((double[])xIntervals).ToArray());
                            autoSpectrumTHD[l].Comment1 = "Step Sine Test - THD Calculation";

                            // SENSITIVITY TREATMENT
                            string unit = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                            unit = unit.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                            // A compound unit is bracketed unless it already starts or ends with a
                            // bracket: "m/s^2" becomes "(m/s^2)", so the ^2 added later squares
                            // the whole unit.
                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            // Label example: order 2 on an output with unit "N/V" reads "Harmonic
                            // 2 Autospectrum - Power [N^2]".
                            autoSpectrumTHD[l].Comment2 = "Harmonic " + harmonicsTHD[j].ToString() + " Autospectrum - Power [" + unit + "^2]";

                            // GET X VALUE ARRAY
                            Vector<double> tempY;

                            // Power of this order over all steps for the channel's column.
                            tempY = AutoSpectrum.CalculateBasedOnHarmonic(thdHarmonicSpectra[j].Column(h));
                            autoSpectrumTHD[l].Amplitude = tempY.ToArray();

                            l++;
                        }

                        // TOTAL DISTORTION (FOR CHANNEL i)
                        string unit2 = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                        unit2 = unit2.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR
                        if (unit2.Contains("/") && !unit2.StartsWith("(") && !unit2.EndsWith(")"))
                        {
                            unit2 = "(" + unit2 + ")";
                        }

                        autoSpectrumTHD[l] = new AutoSpectrumData(OutputChannels[i].Name, ((double[])xIntervals).ToArray());
                        autoSpectrumTHD[l].Comment1 = "Step Sine Test - THD Calculation";
                        autoSpectrumTHD[l].Comment2 = "Total Distortion [" + unit2 + "]";

                        // Summed distortion amplitude of this channel from autoSpecTot.
                        autoSpectrumTHD[l].Amplitude = autoSpecTot.Column(h).ToArray();
                        l++;

                        // THD (FOR CHANNEL i)
                        autoSpectrumTHD[l] = new AutoSpectrumData(OutputChannels[i].Name, ((double[])xIntervals).ToArray());
                        autoSpectrumTHD[l].Comment1 = "Step Sine Test - THD Calculation";
                        autoSpectrumTHD[l].Comment2 = "THD [%]";

                        // THD percentage of this channel from pwrSpecTot.
                        autoSpectrumTHD[l].Amplitude = pwrSpecTot.Column(h).ToArray();
                        l++;

                        h++;
                    }
                }

                // Calculate Autospectra
                for (int i = 0; i < InputChannels.Count; i++)
                {
                    // Active inputs follow, continuing l and h from where the outputs left them.
                    if (InputChannels[i].IsActive)
                    {
                        for (int j = 0; j < harmonicsTHD.Count; j++)
                        {
                            autoSpectrumTHD[l] = new AutoSpectrumData(InputChannels[i].Name, ((double[])xIntervals).ToArray());
                            autoSpectrumTHD[l].Comment1 = "Step Sine Test - THD Calculation";
                            // Input units drop the "mV/" prefix: "mV/m/s^2" becomes "m/s^2" and
                            // then "(m/s^2)".
                            string unit = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                            unit = unit.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            autoSpectrumTHD[l].Comment2 = "Harmonic " + harmonicsTHD[j].ToString() + " Autospectrum - Power [" + unit + "^2]";

                            // GET X VALUE ARRAY
                            Vector<double> tempY;

                            tempY = AutoSpectrum.CalculateBasedOnHarmonic(thdHarmonicSpectra[j].Column(h));
                            autoSpectrumTHD[l].Amplitude = tempY.ToArray();

                            l++;
                        }

                        // TOTAL DISTORTION (FOR CHANNEL i)
                        string unit2 = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                        unit2 = unit2.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR
                        if (unit2.Contains("/") && !unit2.StartsWith("(") && !unit2.EndsWith(")"))
                        {
                            unit2 = "(" + unit2 + ")";
                        }

                        autoSpectrumTHD[l] = new AutoSpectrumData(InputChannels[i].Name, ((double[])xIntervals).ToArray());
                        autoSpectrumTHD[l].Comment1 = "Step Sine Test - THD Calculation";
                        autoSpectrumTHD[l].Comment2 = "Total Distortion [" + unit2 + "]";

                        autoSpectrumTHD[l].Amplitude = autoSpecTot.Column(h).ToArray();
                        l++;

                        // THD (FOR CHANNEL i)
                        autoSpectrumTHD[l] = new AutoSpectrumData(InputChannels[i].Name, ((double[])xIntervals).ToArray());
                        autoSpectrumTHD[l].Comment1 = "Step Sine Test - THD Calculation";
                        autoSpectrumTHD[l].Comment2 = "THD [%]";

                        autoSpectrumTHD[l].Amplitude = pwrSpecTot.Column(h).ToArray();
                        l++;

                        h++;
                    }
                }

                // Create Structure with all Auto Spectrum Data Types - MixedData
                evalData.THDDatas = new AutoSpectrumData[autoSpectrumTHD.Length];
                evalData.THDDatas = autoSpectrumTHD;

                // Gravar os ficheiros com os resultados
                lastFolder = applicationSettings.DataFolder;
                // Results go to applicationSettings.DataFolder, which is created when missing.
                if (!Directory.Exists(lastFolder)) Directory.CreateDirectory(lastFolder);

                switch (stepSineTestSettings.ResultFileFormatType)
                {
                    // No THD file is written for XML here; evalData, now holding THDDatas, is
                    // serialized by the measurement-mode section further down.
                    case ResultFileFormatTypes.XML:
                        break;

                    case ResultFileFormatTypes.CSV:
                        string axUnits = "";
                        string xlHeader = "";
                        // File name: DataFolder, then "Step Sine Test - ", the time stamp as
                        // yyyy.MM.dd - HH.mm.ss, the configured Filename and " - THD
                        // Calculation.csv".
                        TextWriter txtWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - THD Calculation.csv");

                        // Write Header
                        xlHeader = "Name";
                        // Three header rows give the name, Comment1 and Comment2 of each column,
                        // followed by a blank line.
                        for (int i = 0; i < autoSpectrumTHD.Length; i++)
                        {
                            xlHeader += "," + autoSpectrumTHD[i].Name;
                        }
                        txtWriter.WriteLine(xlHeader);

                        xlHeader = "Comment1";
                        for (int i = 0; i < autoSpectrumTHD.Length; i++)
                        {
                            xlHeader += "," + autoSpectrumTHD[i].Comment1;
                        }
                        txtWriter.WriteLine(xlHeader);

                        xlHeader = "Comment2";
                        for (int i = 0; i < autoSpectrumTHD.Length; i++)
                        {
                            xlHeader += "," + autoSpectrumTHD[i].Comment2;
                        }
                        txtWriter.WriteLine(xlHeader);

                        txtWriter.WriteLine();

                        xlHeader = "Frequency [Hz]";

                        for (int i = 0; i < autoSpectrumTHD.Length; i++)
                        {
                            // The unit is the text between the first [ and the next ]: "Harmonic 2
                            // Autospectrum - Power [(m/s^2)^2]" yields "(m/s^2)^2", "THD [%]"
                            // yields "%".
                            axUnits = autoSpectrumTHD[i].Comment2.Split(new char[] { '[' })[1].Split(new char[] { ']' })[0];
                            xlHeader += ",Amplitude [" + axUnits + "]";
                        }

                        txtWriter.WriteLine(xlHeader);

                        // Write Data
                        for (int i = 0; i < xIntervals.Length; i++)
                        {
                            // One row per step: frequency, then one value per entry. ToString uses
                            // the current culture, so the decimal mark follows the machine's
                            // settings.
                            xlHeader = xIntervals[i].ToString();

                            for (int j = 0; j < autoSpectrumTHD.Length; j++)
                            {
                                xlHeader += "," + autoSpectrumTHD[j].Amplitude[i].ToString();
                            }

                            txtWriter.WriteLine(xlHeader);
                        }

                        // Flushing and closing complete the CSV file.
                        txtWriter.Flush();
                        txtWriter.Close();
                        txtWriter = null;
                        break;

                    case ResultFileFormatTypes.MATLAB:
                        // The frequency vector is written first with the last argument false, then
                        // each result with true, all into the same .mat file.
                        Export.MatlabBinaryArray(((double[])xIntervals).ToArray(), "frequency", lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - THD Calculation.mat", false);

                        for (int i = 0; i < autoSpectrumTHD.Length; i++)
                        {
                            // Each variable is named after its channel and its result (harmonic,
                            // total distortion or THD), so no result of a channel hides another.
                            Export.MatlabBinaryArray(autoSpectrumTHD[i].Amplitude, Export.HarmonicVariableName(autoSpectrumTHD[i]), lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - THD Calculation.mat", true);
                        }
                        break;
                }
            }

            #endregion

            #region Rub & Buzz Calculation

            // Write Output File (Rub & Buzz)
            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
            {
                // Calculate Autospectra
                AutoSpectrumData[] autoSpectrumRB = new AutoSpectrumData[(harmonicsRubAndBuzz.Count + 2) * activeChannels.Count];

                // Same layout as the THD section: per channel one entry per order, then total
                // distortion and the percentage, (orders + 2) × channels entries in all.
                int h = 0;
                int l = 0;
                for (int i = 0; i < OutputChannels.Count; i++)
                {
                    if (OutputChannels[i].IsActive && (OutputChannels[i].SignalType == GeneratorSignalType.Step))
                    {
                        for (int j = 0; j < harmonicsRubAndBuzz.Count; j++)
                        {
                            autoSpectrumRB[l] = new AutoSpectrumData(OutputChannels[i].Name, ((double[])xIntervals).ToArray());
                            autoSpectrumRB[l].Comment1 = "Step Sine Test - Rub & Buzz Calculation";

                            // SENSITIVITY TREATMENT
                            string unit = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                            unit = unit.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            autoSpectrumRB[l].Comment2 = "Harmonic " + harmonicsRubAndBuzz[j].ToString() + " Autospectrum - Power [" + unit + "^2]";

                            // GET X VALUE ARRAY
                            Vector<double> tempY;

                            // Power of this rub and buzz order over all steps for the channel's
                            // column.
                            tempY = AutoSpectrum.CalculateBasedOnHarmonic(rbHarmonicSpectra[j].Column(h));
                            autoSpectrumRB[l].Amplitude = tempY.ToArray();

                            l++;
                        }

                        // TOTAL DISTORTION (FOR CHANNEL i)
                        string unit2 = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                        unit2 = unit2.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR
                        if (unit2.Contains("/") && !unit2.StartsWith("(") && !unit2.EndsWith(")"))
                        {
                            unit2 = "(" + unit2 + ")";
                        }

                        autoSpectrumRB[l] = new AutoSpectrumData(OutputChannels[i].Name, ((double[])xIntervals).ToArray());
                        autoSpectrumRB[l].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                        autoSpectrumRB[l].Comment2 = "Total Distortion [" + unit2 + "]";

                        // Summed rub and buzz amplitude of this channel.
                        autoSpectrumRB[l].Amplitude = autoSpecRB.Column(h).ToArray();
                        l++;

                        // RUB & BUZZ (FOR CHANNEL i)
                        autoSpectrumRB[l] = new AutoSpectrumData(OutputChannels[i].Name, ((double[])xIntervals).ToArray());
                        autoSpectrumRB[l].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                        autoSpectrumRB[l].Comment2 = "Rub & Buzz [%]";

                        // Rub and buzz percentage of this channel.
                        autoSpectrumRB[l].Amplitude = pwrSpecRB.Column(h).ToArray();
                        l++;

                        h++;
                    }
                }

                // Calculate Autospectra
                for (int i = 0; i < InputChannels.Count; i++)
                {
                    if (InputChannels[i].IsActive)
                    {
                        for (int j = 0; j < harmonicsRubAndBuzz.Count; j++)
                        {
                            autoSpectrumRB[l] = new AutoSpectrumData(InputChannels[i].Name, ((double[])xIntervals).ToArray());
                            autoSpectrumRB[l].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                            // Same unit handling as the THD inputs: the "mV/" prefix is dropped.
                            string unit = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                            unit = unit.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            autoSpectrumRB[l].Comment2 = "Harmonic " + harmonicsRubAndBuzz[j].ToString() + " Autospectrum - Power [" + unit + "^2]";

                            // GET X VALUE ARRAY
                            Vector<double> tempY;

                            tempY = AutoSpectrum.CalculateBasedOnHarmonic(rbHarmonicSpectra[j].Column(h));
                            autoSpectrumRB[l].Amplitude = tempY.ToArray();

                            l++;
                        }

                        // TOTAL DISTORTION (FOR CHANNEL i)
                        string unit2 = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                        unit2 = unit2.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR
                        if (unit2.Contains("/") && !unit2.StartsWith("(") && !unit2.EndsWith(")"))
                        {
                            unit2 = "(" + unit2 + ")";
                        }

                        autoSpectrumRB[l] = new AutoSpectrumData(InputChannels[i].Name, ((double[])xIntervals).ToArray());
                        autoSpectrumRB[l].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                        autoSpectrumRB[l].Comment2 = "Total Distortion [" + unit2 + "]";

                        autoSpectrumRB[l].Amplitude = autoSpecRB.Column(h).ToArray();
                        l++;

                        // RUB & BUZZ (FOR CHANNEL i)
                        autoSpectrumRB[l] = new AutoSpectrumData(InputChannels[i].Name, ((double[])xIntervals).ToArray());
                        autoSpectrumRB[l].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                        autoSpectrumRB[l].Comment2 = "Rub & Buzz [%]";

                        autoSpectrumRB[l].Amplitude = pwrSpecRB.Column(h).ToArray();
                        l++;

                        h++;
                    }
                }

                // Create Structure with all Auto Spectrum Data Types - Evaluation Data
                evalData.RubAndBuzzDatas = new AutoSpectrumData[autoSpectrumRB.Length];
                evalData.RubAndBuzzDatas = autoSpectrumRB;

                // Gravar os ficheiros com os resultados
                lastFolder = applicationSettings.DataFolder;
                // Same result folder as the THD files.
                if (!Directory.Exists(lastFolder)) Directory.CreateDirectory(lastFolder);

                switch (stepSineTestSettings.ResultFileFormatType)
                {
                    // No rub and buzz file is written for XML here; RubAndBuzzDatas travels in
                    // evalData to the XML writer below.
                    case ResultFileFormatTypes.XML:
                        break;

                    case ResultFileFormatTypes.CSV:
                        string axUnits = "";
                        string xlHeader = "";
                        // Same naming as the THD file, ending in " - Rub & Buzz Calculation.csv".
                        TextWriter txtWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Rub & Buzz Calculation.csv");

                        // Write Header
                        xlHeader = "Name";
                        for (int i = 0; i < autoSpectrumRB.Length; i++)
                        {
                            xlHeader += "," + autoSpectrumRB[i].Name;
                        }
                        txtWriter.WriteLine(xlHeader);

                        xlHeader = "Comment1";
                        for (int i = 0; i < autoSpectrumRB.Length; i++)
                        {
                            xlHeader += "," + autoSpectrumRB[i].Comment1;
                        }
                        txtWriter.WriteLine(xlHeader);

                        xlHeader = "Comment2";
                        for (int i = 0; i < autoSpectrumRB.Length; i++)
                        {
                            xlHeader += "," + autoSpectrumRB[i].Comment2;
                        }
                        txtWriter.WriteLine(xlHeader);

                        txtWriter.WriteLine();

                        xlHeader = "Frequency [Hz]";

                        for (int i = 0; i < autoSpectrumRB.Length; i++)
                        {
                            // Same unit extraction between the first [ and ].
                            axUnits = autoSpectrumRB[i].Comment2.Split(new char[] { '[' })[1].Split(new char[] { ']' })[0];
                            xlHeader += ",Amplitude [" + axUnits + "]";
                        }

                        txtWriter.WriteLine(xlHeader);

                        // Write Data
                        for (int i = 0; i < xIntervals.Length; i++)
                        {
                            xlHeader = xIntervals[i].ToString();

                            for (int j = 0; j < autoSpectrumRB.Length; j++)
                            {
                                xlHeader += "," + autoSpectrumRB[j].Amplitude[i].ToString();
                            }

                            txtWriter.WriteLine(xlHeader);
                        }

                        txtWriter.Flush();
                        txtWriter.Close();
                        txtWriter = null;
                        break;

                    case ResultFileFormatTypes.MATLAB:
                        // Frequency vector first with false, then each result with true, into the
                        // rub and buzz .mat file.
                        Export.MatlabBinaryArray(((double[])xIntervals).ToArray(), "frequency", lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Rub & Buzz Calculation.mat", false);

                        for (int i = 0; i < autoSpectrumRB.Length; i++)
                        {
                            Export.MatlabBinaryArray(autoSpectrumRB[i].Amplitude, Export.HarmonicVariableName(autoSpectrumRB[i]), lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Rub & Buzz Calculation.mat", true);
                        }
                        break;
                }
            }

            #endregion

            // Calculate Results and Write Output File
            switch (stepSineTestSettings.MeasurementModeType)
            {
                // Spectra mode: power autospectra of the fitted amplitudes for every active
                // channel, optionally integrated or differentiated according to the unit label.
                case MeasurementModeTypes.Spectra:
                    #region Spectra

                    OnFeedback("PROCESS", "Calculating Spectra...");

                    // Calculate Autospectra
                    autoSpectrum = AutoSpectrum.CalculateBasedOnHarmonic(harmonicSpectra);

                    // One entry per active channel, outputs first, matching the column order of
                    // harmonicSpectra.
                    AutoSpectrumData[] autoSpectrumData = new AutoSpectrumData[activeChannels.Count];

                    int spectrumIndex = 0;
                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        if (OutputChannels[i].IsActive && (OutputChannels[i].SignalType == GeneratorSignalType.Step))
                        {
                            autoSpectrumData[spectrumIndex] = new AutoSpectrumData(OutputChannels[i].Name, xIntervals);
                            autoSpectrumData[spectrumIndex].Comment1 = "Step Sine Test";

                            // SENSITIVITY TREATMENT
                            string unit = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                            unit = unit.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                            // Same bracket rule as before: a compound unit without brackets gets
                            // wrapped.
                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            // For a unit "m/s^2" the label reads "Autospectrum - Power
                            // [(m/s^2)^2]"; the conversion switch below matches these exact
                            // labels.
                            autoSpectrumData[spectrumIndex].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                            spectrumIndex++;
                        }
                    }

                    for (int i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            autoSpectrumData[spectrumIndex] = new AutoSpectrumData(InputChannels[i].Name, xIntervals);
                            autoSpectrumData[spectrumIndex].Comment1 = "Step Sine Test";
                            string unit = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                            unit = unit.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            autoSpectrumData[spectrumIndex].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                            spectrumIndex++;
                        }
                    }

                    // IntegrateDifferentiate chooses the conversion: negative values integrate,
                    // positive ones differentiate, 0 copies unchanged. Only labels for m, (m/s)
                    // and (m/s^2) are converted; other units are copied as they are. A value
                    // outside −2 to 2 matches no case and assigns nothing.
                    for (int i = 0; i < activeChannels.Count; i++)
                    {
                        // GET X VALUE ARRAY
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            case -2:
                                switch (autoSpectrumData[i].Comment2)
                                {
                                    // Already displacement or velocity: double integration leaves
                                    // these unchanged.
                                    case "Autospectrum - Power [m^2]":
                                        autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    // Acceleration power to displacement power divides by ω⁴ with
                                    // ω = 2πf: at 100 Hz ω ≈ 628.3 and ω⁴ ≈ 1.56 × 10¹¹.
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        // DOUBLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            // Writes in place into the entry's Amplitude array,
                                            // step by step; the label changes only after the loop.
                                            autoSpectrumData[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / (Math.Pow(partial, 4)));
                                        }
                                        autoSpectrumData[i].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    default:
                                        autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            case -1:
                                switch (autoSpectrumData[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    // One integration divides power by ω²: at 100 Hz by about
                                    // 394784, and the label moves down one level.
                                    case "Autospectrum - Power [(m/s)^2]":
                                        // SINGLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / (Math.Pow(partial, 2)));
                                        }
                                        autoSpectrumData[i].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    // Acceleration to velocity is also a single integration, by
                                    // ω², ending at a (m/s)^2 label.
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        // SINGLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / (Math.Pow(partial, 2)));
                                        }
                                        autoSpectrumData[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    default:
                                        autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            case 0:
                                // NEUTRAL - NO CHANGES
                                autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                break;
                            case 1:
                                switch (autoSpectrumData[i].Comment2)
                                {
                                    // One differentiation multiplies power by ω² and moves the
                                    // label up one level; acceleration has no level above it and
                                    // is copied unchanged.
                                    case "Autospectrum - Power [m^2]":
                                        // SINGLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (Math.Pow(partial, 2));
                                        }
                                        autoSpectrumData[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        // SINGLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (Math.Pow(partial, 2));
                                        }
                                        autoSpectrumData[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    default:
                                        autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            case 2:
                                switch (autoSpectrumData[i].Comment2)
                                {
                                    // Double differentiation converts only displacement,
                                    // multiplying by ω⁴; velocity and acceleration are copied
                                    // unchanged.
                                    case "Autospectrum - Power [m^2]":
                                        // DOUBLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (Math.Pow(partial, 4));
                                        }
                                        autoSpectrumData[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    default:
                                        autoSpectrumData[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                        }
                    }

                    // Create Structure with all Auto Spectrum Data Types - MixedData
                    evalData.autoSpectrumDatas = new AutoSpectrumData[autoSpectrumData.Length];
                    evalData.autoSpectrumDatas = autoSpectrumData;

                    // Results are laid out frequency by channel for the listeners: row j is step
                    // j, column i is channel i.
                    double[,] outAS = new double[xIntervals.Length, autoSpectrumData.Length];

                    for (int i = 0; i < autoSpectrumData.Length; i++)
                    {
                        for (int j = 0; j < xIntervals.Length; j++)
                        {
                            outAS[j, i] = autoSpectrumData[i].Amplitude[j];
                        }
                    }

                    // Send Results for UI Plotting
                    OnTestResultsAvailable(xIntervals, outAS, null, null, null, null);

                    // Gravar os ficheiros com os resultados
                    // Directoria onde vai ser gravado o ficheiro
                    lastFolder = applicationSettings.DataFolder;
                    if (!Directory.Exists(lastFolder)) Directory.CreateDirectory(lastFolder);

                    // Gravar o ficheiro de acordo com o formato mais apropriado
                    switch (stepSineTestSettings.ResultFileFormatType)
                    {
                        // XML writes the whole evalData, including any THD or rub and buzz arrays
                        // set above, into one Results file.
                        case ResultFileFormatTypes.XML:
                            // Gravar no formato XML
                            // Write data
                            XmlSerializer xmlSerial = new XmlSerializer(typeof(MixedData));
                            using (TextWriter xmlWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + DateTime.Now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Results.xml", false)) xmlSerial.Serialize(xmlWriter, evalData);
                            break;

                        case ResultFileFormatTypes.CSV:
                            // Gravar no formato CSV
                            string axUnits = "";
                            string xlHeader = "";
                            // Autospectra are written to a file ending " - Spectra.csv" with the
                            // same header rows as the distortion files.
                            TextWriter txtWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.csv");

                            // Write Header
                            xlHeader = "Name";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                xlHeader += "," + autoSpectrumData[i].Name;
                            }
                            txtWriter.WriteLine(xlHeader);

                            xlHeader = "Comment1";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                xlHeader += "," + autoSpectrumData[i].Comment1;
                            }
                            txtWriter.WriteLine(xlHeader);

                            xlHeader = "Comment2";
                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                xlHeader += "," + autoSpectrumData[i].Comment2;
                            }
                            txtWriter.WriteLine(xlHeader);

                            txtWriter.WriteLine();

                            xlHeader = "Frequency [Hz]";

                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                // The unit is the label without its prefix and closing bracket:
                                // "Autospectrum - Power [N^2]" gives "N^2".
                                axUnits = autoSpectrumData[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                xlHeader += ",Amplitude [" + axUnits + "]";
                            }

                            txtWriter.WriteLine(xlHeader);

                            // Write Data
                            for (int i = 0; i < xIntervals.Length; i++)
                            {
                                xlHeader = xIntervals[i].ToString();

                                for (int j = 0; j < autoSpectrumData.Length; j++)
                                {
                                    xlHeader += "," + autoSpectrumData[j].Amplitude[i].ToString();
                                }

                                txtWriter.WriteLine(xlHeader);
                            }

                            txtWriter.Flush();
                            txtWriter.Close();
                            txtWriter = null;
                            break;

                        case ResultFileFormatTypes.MATLAB:
                            // Gravar no formato MatLab
                            Export.MatlabBinaryArray(((double[])xIntervals).ToArray(), "frequency", lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.mat", false);

                            for (int i = 0; i < autoSpectrumData.Length; i++)
                            {
                                // Each channel becomes a variable named data_ plus its name with
                                // spaces turned into underscores, e.g. "Input 1" gives
                                // data_Input_1.
                                Export.MatlabBinaryArray(autoSpectrumData[i].Amplitude, "data_" + autoSpectrumData[i].Name.Replace(" ", "_"), lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.mat", true);
                            }
                            break;
                    }

                    #endregion
                    break;

                // This mode needs crossChannels to be set, since its Count sizes the
                // cross-spectrum matrix and each channel is looked up in it.
                case MeasurementModeTypes.PhaseAssignedSpectra:
                    #region Phase Assigned Spectra

                    OnFeedback("PROCESS", "Calculating Phase Assigned Spectra...");

                    // Calculate Autospectra
                    autoSpectrum = AutoSpectrum.CalculateBasedOnHarmonic(harmonicSpectra);

                    // One cross-spectrum column per pair, from the fitted amplitudes of the
                    // reference and response columns.
                    Matrix<Complex> csdMatrix = Matrix<Complex>.Build.Dense(freqProfile.FrequencySteps.Count, crossChannels.Count);

                    for (int i = 0; i < crossChannels.Count; i++)
                    {
                        // RefId and RespId are column indices into harmonicSpectra, i.e. positions
                        // in activeChannels.
                        csdMatrix.SetColumn(i, CrossSpectrum.CalculateBasedOnHarmonic(harmonicSpectra.Column(crossChannels[i].RefId), harmonicSpectra.Column(crossChannels[i].RespId)));
                    }

                    Matrix<Complex> phaseSpectrumMatrix = Matrix<Complex>.Build.Dense(xIntervals.Length, activeChannels.Count);

                    for (int i = 0; i < activeChannels.Count; i++)
                    {
                        // A channel that is the response of a pair gets a phase from that pair's
                        // cross-spectrum. Any other channel gets a spectrum from its autospectrum
                        // alone.
                        if (crossChannels.Find(l => l.RespId == i) != null)
                        {
                            // position is the pair's column in csdMatrix; respId equals i by the
                            // match condition.
                            int position = crossChannels.FindIndex(l => l.RespId == i);
                            int respId = crossChannels.Find(l => l.RespId == i).RespId;
                            phaseSpectrumMatrix.SetColumn(i, Utility.CalculatePhaseAssignedSpectrum(autoSpectrum.Column(respId), csdMatrix.Column(position)));
                        }
                        else
                        {
                            phaseSpectrumMatrix.SetColumn(i, Utility.CalculatePhaseAssignedSpectrum(autoSpectrum.Column(i)));
                        }
                    }

                    // One data set per active channel, in column order.
                    PhaseAssignedSpectrumData[] phaseAssignedSpectrumData = new PhaseAssignedSpectrumData[activeChannels.Count];

                    s1 = "";
                    s2 = "";
                    s3 = "";
                    s4 = "";

                    for (int i = 0; i < activeChannels.Count; i++)
                    {
                        // s1 is the channel's name; s3 becomes the name of its reference, or empty
                        // when it belongs to no pair.
                        s1 = activeChannels[i].ChannelName;

                        if (crossChannels.Find(j => j.RespChannelName == s1) != null)
                        {
                            s3 = crossChannels.Find(j => j.RespChannelName == s1).RefChannelName;
                        }
                        else
                        {
                            s3 = "";
                        }

                        // The unit is looked up by name among the outputs and then among the
                        // inputs, so an input of the same name overrides an output.
                        if (OutputChannels.Find(j => j.Name == s1) != null)
                        {
                            s2 = OutputChannels.Find(j => j.Name == s1).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(j => j.Name == s1) != null)
                        {
                            s2 = InputChannels.Find(j => j.Name == s1).SensitivityUnit.Replace("mV/", "");
                        }


                        if (OutputChannels.Find(j => j.Name == s3) != null)
                        {
                            s4 = OutputChannels.Find(j => j.Name == s3).SensitivityUnit.Replace("/V", "");
                        }

                        // Paired channels are named "response - reference"; channels without a
                        // pair keep their own name.
                        if (s3 == "")
                        {
                            phaseAssignedSpectrumData[i] = new PhaseAssignedSpectrumData(s1, xIntervals.Length);
                        }
                        else
                        {
                            phaseAssignedSpectrumData[i] = new PhaseAssignedSpectrumData(s1 + " - " + s3, xIntervals.Length);
                        }

                        // SENSITIVITY TREATMENT
                        s2 = s2.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                        // Same bracket rule as in the other sections.
                        if (s2.Contains("/") && !s2.StartsWith("(") && !s2.EndsWith(")"))
                        {
                            s2 = "(" + s2 + ")";
                        }

                        phaseAssignedSpectrumData[i].Comment1 = "Step Sine Test";
                        // Each data set gets its own copy of the frequencies.
                        phaseAssignedSpectrumData[i].Frequencies = ((double[])xIntervals).ToArray();

                        // GET X VALUE ARRAY
                        // Each pass starts again from the measured unit, so a converted label is
                        // not converted back on the next pass.
                        for (int j = 0; j < xIntervals.Length; j++)
                        {
                            phaseAssignedSpectrumData[i].Comment2 = "Phase Assigned Spectrum - Power [" + s2 + "^2]";
                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                // These conversions act on complex values, so each integration
                                // divides by jω and each differentiation multiplies by jω; the
                                // number of factors follows the power label, two per unit level.
                                case -2:
                                    switch (phaseAssignedSpectrumData[i].Comment2)
                                    {
                                        case "Phase Assigned Spectrum - Power [m^2]":
                                            phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                            phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                            break;
                                        case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                            phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                            phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                            break;
                                        // Four divisions by jω give 1/(jω)⁴ = 1/ω⁴, a positive
                                        // real factor, so the phase is kept and only the level
                                        // falls: at 100 Hz by about 1.56 × 10¹¹.
                                        case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                            // DOUBLE INTEGRATION
                                            for (int k = 0; k < xIntervals.Length; k++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[k];

                                                // Real and Imaginary are filled from the matrix
                                                // first, then overwritten with the converted value
                                                // of the same step.
                                                phaseAssignedSpectrumData[i].Real[k] = phaseSpectrumMatrix.Column(i).Real()[k];
                                                phaseAssignedSpectrumData[i].Imaginary[k] = phaseSpectrumMatrix.Column(i).Imaginary()[k];

                                                Complex complexFRF = new Complex(phaseAssignedSpectrumData[i].Real[k], phaseAssignedSpectrumData[i].Imaginary[k]);

                                                complexFRF /= new Complex(0.0, partial);
                                                complexFRF /= new Complex(0.0, partial);
                                                complexFRF /= new Complex(0.0, partial);
                                                complexFRF /= new Complex(0.0, partial);

                                                phaseAssignedSpectrumData[i].Real[k] = complexFRF.Real;
                                                phaseAssignedSpectrumData[i].Imaginary[k] = complexFRF.Imaginary;
                                            }
                                            phaseAssignedSpectrumData[i].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                            break;
                                        default:
                                            phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                            phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                            break;
                                    }
                                    break;
                                case -1:
                                    switch (phaseAssignedSpectrumData[i].Comment2)
                                    {
                                        case "Phase Assigned Spectrum - Power [m^2]":
                                            phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                            phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                            break;
                                        // Two divisions by jω give 1/(jω)² = −1/ω²: the level
                                        // drops by ω² and the sign flips, a phase change of 180
                                        // degrees.
                                        case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                            // SINGLE INTEGRATION
                                            for (int k = 0; k < xIntervals.Length; k++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[k];

                                                phaseAssignedSpectrumData[i].Real[k] = phaseSpectrumMatrix.Column(i).Real()[k];
                                                phaseAssignedSpectrumData[i].Imaginary[k] = phaseSpectrumMatrix.Column(i).Imaginary()[k];

                                                Complex complexFRF = new Complex(phaseAssignedSpectrumData[i].Real[k], phaseAssignedSpectrumData[i].Imaginary[k]);

                                                complexFRF /= new Complex(0.0, partial);
                                                complexFRF /= new Complex(0.0, partial);

                                                phaseAssignedSpectrumData[i].Real[k] = complexFRF.Real;
                                                phaseAssignedSpectrumData[i].Imaginary[k] = complexFRF.Imaginary;
                                            }
                                            phaseAssignedSpectrumData[i].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                            break;
                                        // Acceleration to velocity uses the same two divisions,
                                        // ending at a (m/s)^2 label.
                                        case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                            // SINGLE INTEGRATION
                                            for (int k = 0; k < xIntervals.Length; k++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[k];

                                                phaseAssignedSpectrumData[i].Real[k] = phaseSpectrumMatrix.Column(i).Real()[k];
                                                phaseAssignedSpectrumData[i].Imaginary[k] = phaseSpectrumMatrix.Column(i).Imaginary()[k];

                                                Complex complexFRF = new Complex(phaseAssignedSpectrumData[i].Real[k], phaseAssignedSpectrumData[i].Imaginary[k]);

                                                complexFRF /= new Complex(0.0, partial);
                                                complexFRF /= new Complex(0.0, partial);

                                                phaseAssignedSpectrumData[i].Real[k] = complexFRF.Real;
                                                phaseAssignedSpectrumData[i].Imaginary[k] = complexFRF.Imaginary;
                                            }
                                            phaseAssignedSpectrumData[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                            break;
                                        default:
                                            phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                            phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                            break;
                                    }
                                    break;
                                case 0:
                                    // NEUTRAL - NO CHANGES
                                    phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                    phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                    break;
                                case 1:
                                    switch (phaseAssignedSpectrumData[i].Comment2)
                                    {
                                        // Two multiplications by jω give (jω)² = −ω²: the level
                                        // rises by ω² and the sign flips.
                                        case "Phase Assigned Spectrum - Power [m^2]":
                                            // SINGLE DIFFERENTIATION
                                            for (int k = 0; k < xIntervals.Length; k++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[k];

                                                phaseAssignedSpectrumData[i].Real[k] = phaseSpectrumMatrix.Column(i).Real()[k];
                                                phaseAssignedSpectrumData[i].Imaginary[k] = phaseSpectrumMatrix.Column(i).Imaginary()[k];

                                                Complex complexFRF = new Complex(phaseAssignedSpectrumData[i].Real[k], phaseAssignedSpectrumData[i].Imaginary[k]);

                                                complexFRF *= new Complex(0.0, partial);
                                                complexFRF *= new Complex(0.0, partial);

                                                phaseAssignedSpectrumData[i].Real[k] = complexFRF.Real;
                                                phaseAssignedSpectrumData[i].Imaginary[k] = complexFRF.Imaginary;
                                            }
                                            phaseAssignedSpectrumData[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                            break;
                                        case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                            // SINGLE DIFFERENTIATION
                                            for (int k = 0; k < xIntervals.Length; k++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[k];

                                                phaseAssignedSpectrumData[i].Real[k] = phaseSpectrumMatrix.Column(i).Real()[k];
                                                phaseAssignedSpectrumData[i].Imaginary[k] = phaseSpectrumMatrix.Column(i).Imaginary()[k];

                                                Complex complexFRF = new Complex(phaseAssignedSpectrumData[i].Real[k], phaseAssignedSpectrumData[i].Imaginary[k]);

                                                complexFRF *= new Complex(0.0, partial);
                                                complexFRF *= new Complex(0.0, partial);

                                                phaseAssignedSpectrumData[i].Real[k] = complexFRF.Real;
                                                phaseAssignedSpectrumData[i].Imaginary[k] = complexFRF.Imaginary;
                                            }
                                            phaseAssignedSpectrumData[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                            break;
                                        case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                            phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                            phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                            break;
                                        default:
                                            phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                            phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                            break;
                                    }
                                    break;
                                case 2:
                                    switch (phaseAssignedSpectrumData[i].Comment2)
                                    {
                                        // Four multiplications by jω give (jω)⁴ = ω⁴, a positive
                                        // real factor that keeps the phase.
                                        case "Phase Assigned Spectrum - Power [m^2]":
                                            // DOUBLE DIFFERENTIATION
                                            for (int k = 0; k < xIntervals.Length; k++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[k];

                                                phaseAssignedSpectrumData[i].Real[k] = phaseSpectrumMatrix.Column(i).Real()[k];
                                                phaseAssignedSpectrumData[i].Imaginary[k] = phaseSpectrumMatrix.Column(i).Imaginary()[k];

                                                Complex complexFRF = new Complex(phaseAssignedSpectrumData[i].Real[k], phaseAssignedSpectrumData[i].Imaginary[k]);

                                                complexFRF *= new Complex(0.0, partial);
                                                complexFRF *= new Complex(0.0, partial);
                                                complexFRF *= new Complex(0.0, partial);
                                                complexFRF *= new Complex(0.0, partial);

                                                phaseAssignedSpectrumData[i].Real[k] = complexFRF.Real;
                                                phaseAssignedSpectrumData[i].Imaginary[k] = complexFRF.Imaginary;
                                            }
                                            phaseAssignedSpectrumData[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                            break;
                                        case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                            phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                            phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                            break;
                                        case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                            phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                            phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                            break;
                                        default:
                                            phaseAssignedSpectrumData[i].Real = phaseSpectrumMatrix.Column(i).Real().ToArray();
                                            phaseAssignedSpectrumData[i].Imaginary = phaseSpectrumMatrix.Column(i).Imaginary().ToArray();
                                            break;
                                    }
                                    break;
                            }
                        }
                    }

                    // Create Structure with all Phase Assigned Spectrum Data Types - MixedData
                    evalData.phaseAssignedSpectrumDatas = new PhaseAssignedSpectrumData[phaseAssignedSpectrumData.Length];
                    evalData.phaseAssignedSpectrumDatas = phaseAssignedSpectrumData;

                    // Join Results
                    Complex[,] outPAS = new Complex[xIntervals.Length, phaseAssignedSpectrumData.Length];

                    // Packs the results as complex values, frequency by channel, for the
                    // listeners.
                    for (int j = 0; j < phaseAssignedSpectrumData.Length; j++)
                    {
                        for (int i = 0; i < xIntervals.Length; i++)
                        {
                            outPAS[i, j] = new Complex(phaseAssignedSpectrumData[j].Real[i], phaseAssignedSpectrumData[j].Imaginary[i]);
                        }
                    }

                    // Send Results for UI Plotting
                    OnTestResultsAvailable(xIntervals, null, null, outPAS, null, null);

                    // Gravar os ficheiros com os resultados
                    // Directoria onde vai ser gravado o ficheiro
                    lastFolder = applicationSettings.DataFolder;
                    if (!Directory.Exists(lastFolder)) Directory.CreateDirectory(lastFolder);

                    // Gravar o ficheiro de acordo com o formato mais apropriado
                    switch (stepSineTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            // Gravar no formato XML
                            // Write data
                            XmlSerializer xmlSerial = new XmlSerializer(typeof(MixedData));
                            // XML holds evalData with the phase assigned spectra and any
                            // distortion arrays, stamped with dateTime.
                            using (TextWriter xmlWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Results.xml", false)) xmlSerial.Serialize(xmlWriter, evalData);
                            break;

                        case ResultFileFormatTypes.CSV:
                            // Gravar no formato CSV
                            string axUnits = "";
                            string xlHeader = "";
                            TextWriter txtWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Phase Assigned Spectra.csv");

                            // Write Header
                            xlHeader = "Name";
                            for (int i = 0; i < phaseAssignedSpectrumData.Length; i++)
                            {
                                // Each channel spans four CSV columns (real, imaginary, amplitude,
                                // phase), so each header cell is padded with three empty fields.
                                xlHeader += "," + phaseAssignedSpectrumData[i].Name + ",,,";
                            }
                            txtWriter.WriteLine(xlHeader);

                            xlHeader = "Comment1";
                            for (int i = 0; i < phaseAssignedSpectrumData.Length; i++)
                            {
                                xlHeader += "," + phaseAssignedSpectrumData[i].Comment1 + ",,,";
                            }
                            txtWriter.WriteLine(xlHeader);

                            xlHeader = "Comment2";
                            for (int i = 0; i < phaseAssignedSpectrumData.Length; i++)
                            {
                                xlHeader += "," + phaseAssignedSpectrumData[i].Comment2 + ",,,";
                            }
                            txtWriter.WriteLine(xlHeader);

                            txtWriter.WriteLine();

                            xlHeader = "Frequency [Hz]";

                            for (int i = 0; i < phaseAssignedSpectrumData.Length; i++)
                            {
                                // Unit taken by stripping the label prefix and the closing
                                // bracket.
                                axUnits = phaseAssignedSpectrumData[i].Comment2.Replace("Phase Assigned Spectrum - Power [", "").Replace("]", "");
                                xlHeader += ",Real [" + axUnits + "]";
                                xlHeader += ",Imaginary [" + axUnits + "]";
                                xlHeader += ",Amplitude [" + axUnits + "]";
                                xlHeader += ",Phase [degrees]";
                            }

                            txtWriter.WriteLine(xlHeader);

                            // Write Data
                            for (int i = 0; i < xIntervals.Length; i++)
                            {
                                xlHeader = xIntervals[i].ToString();

                                for (int j = 0; j < phaseAssignedSpectrumData.Length; j++)
                                {
                                    xlHeader += "," + phaseAssignedSpectrumData[j].Real[i].ToString();
                                    xlHeader += "," + phaseAssignedSpectrumData[j].Imaginary[i].ToString();
                                    // Amplitude and phase are computed by the data set; GetPhase
                                    // gets true, matching the header that labels phase in degrees.
                                    xlHeader += "," + phaseAssignedSpectrumData[j].GetAmplitude(i).ToString();
                                    xlHeader += "," + phaseAssignedSpectrumData[j].GetPhase(i, true).ToString();
                                }

                                txtWriter.WriteLine(xlHeader);
                            }

                            txtWriter.Flush();
                            txtWriter.Close();
                            txtWriter = null;
                            break;

                        case ResultFileFormatTypes.MATLAB:
                            // Gravar no formato MatLab
                            Export.MatlabBinaryArray(((double[])xIntervals).ToArray(), "frequency", lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Phase Assigned Spectra.mat", false);

                            for (int i = 0; i < phaseAssignedSpectrumData.Length; i++)
                            {
                                // MATLAB receives one complex vector per channel, rebuilt from the
                                // stored real and imaginary parts.
                                Vector<Complex> tempDataComplex = Vector<Complex>.Build.Dense(xIntervals.Length);

                                for (int j = 0; j < xIntervals.Length; j++)
                                {
                                    tempDataComplex[j] = new Complex(phaseAssignedSpectrumData[i].Real[j], phaseAssignedSpectrumData[i].Imaginary[j]);
                                }
                                Export.MatlabBinaryArray(tempDataComplex, "data_" + phaseAssignedSpectrumData[i].Name.Replace(" ", "_"), lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Phase Assigned Spectra.mat", true);
                            }
                            break;
                    }

                    #endregion
                    break;

                // FRF mode: autospectra as in Spectra mode, then one cross-spectrum, FRF and
                // optional coherence for each reference pair.
                case MeasurementModeTypes.FRF:
                    #region FRF

                    OnFeedback("PROCESS", "Calculating FRFs...");

                    // Calculate Autospectra
                    autoSpectrum = AutoSpectrum.CalculateBasedOnHarmonic(harmonicSpectra);

                    // Built exactly as in Spectra mode: one entry per active channel, outputs
                    // first.
                    AutoSpectrumData[] autoSpectrumData_ = new AutoSpectrumData[activeChannels.Count];

                    int k_ = 0;
                    for (int i = 0; i < OutputChannels.Count; i++)
                    {
                        if (OutputChannels[i].IsActive && (OutputChannels[i].SignalType == GeneratorSignalType.Step))
                        {
                            autoSpectrumData_[k_] = new AutoSpectrumData(OutputChannels[i].Name, xIntervals);
                            autoSpectrumData_[k_].Comment1 = "Step Sine Test";

                            // SENSITIVITY TREATMENT
                            string unit = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                            unit = unit.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            autoSpectrumData_[k_].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                            k_++;
                        }
                    }

                    for (int i = 0; i < InputChannels.Count; i++)
                    {
                        if (InputChannels[i].IsActive)
                        {
                            autoSpectrumData_[k_] = new AutoSpectrumData(InputChannels[i].Name, xIntervals);
                            autoSpectrumData_[k_].Comment1 = "Step Sine Test";
                            string unit = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                            unit = unit.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                            if (unit.Contains("/") && !unit.StartsWith("(") && !unit.EndsWith(")"))
                            {
                                unit = "(" + unit + ")";
                            }

                            autoSpectrumData_[k_].Comment2 = "Autospectrum - Power [" + unit + "^2]";
                            k_++;
                        }
                    }

                    // Same unit conversion of the autospectra as in Spectra mode.
                    for (int i = 0; i < activeChannels.Count; i++)
                    {
                        // GET X VALUE ARRAY
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            case -2:
                                switch (autoSpectrumData_[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        // DOUBLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData_[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / (Math.Pow(partial, 4)));
                                        }
                                        autoSpectrumData_[i].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    default:
                                        autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            case -1:
                                switch (autoSpectrumData_[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        // SINGLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData_[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / (Math.Pow(partial, 2)));
                                        }
                                        autoSpectrumData_[i].Comment2 = "Autospectrum - Power [m^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        // SINGLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData_[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / (Math.Pow(partial, 2)));
                                        }
                                        autoSpectrumData_[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    default:
                                        autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            case 0:
                                // NEUTRAL - NO CHANGES
                                autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                break;
                            case 1:
                                switch (autoSpectrumData_[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        // SINGLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData_[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (Math.Pow(partial, 2));
                                        }
                                        autoSpectrumData_[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        // SINGLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData_[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (Math.Pow(partial, 2));
                                        }
                                        autoSpectrumData_[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    default:
                                        autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                            case 2:
                                switch (autoSpectrumData_[i].Comment2)
                                {
                                    case "Autospectrum - Power [m^2]":
                                        // DOUBLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            autoSpectrumData_[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (Math.Pow(partial, 4));
                                        }
                                        autoSpectrumData_[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                        break;
                                    case "Autospectrum - Power [(m/s)^2]":
                                        autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    case "Autospectrum - Power [(m/s^2)^2]":
                                        autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                    default:
                                        autoSpectrumData_[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                        break;
                                }
                                break;
                        }
                    }

                    // Create Cross-spectra Matrix
                    Matrix<Complex> csdMatrix_ = Matrix<Complex>.Build.Dense(freqProfile.FrequencySteps.Count, crossChannels.Count);

                    // One cross-spectrum column per pair, from the fitted reference and response
                    // amplitudes.
                    for (int i = 0; i < crossChannels.Count; i++)
                    {
                        csdMatrix_.SetColumn(i, CrossSpectrum.CalculateBasedOnHarmonic(harmonicSpectra.Column(crossChannels[i].RefId), harmonicSpectra.Column(crossChannels[i].RespId)));
                    }

                    // Create 1/Gxx Matrix
                    Matrix<Complex> refCrossSpectrum = CrossSpectrum.Conjugate(csdMatrix_);

                    // Create FRF Matrix
                    Matrix<Complex> respFrf = Matrix<Complex>.Build.Dense(xIntervals.Length, crossChannels.Count);

                    // FRFEstimator picks the estimator: H1 uses the pair's cross-spectrum and the
                    // reference autospectrum, H2 the response autospectrum and the conjugated
                    // cross-spectrum; any other value falls back to H1.
                    switch (stepSineTestSettings.FRFEstimator)
                    {
                        case FRFEstimatorTypes.H1:
                            for (int i = 0; i < crossChannels.Count; i++)
                            {
                                respFrf.SetColumn(i, FRF.Calculate_H1(csdMatrix_.Column(i), autoSpectrum.Column(crossChannels[i].RefId)));
                            }
                            break;
                        case FRFEstimatorTypes.H2:
                            // H2 = Gyy / Gyx (Gyx = conj(Gxy)) on every column.
                            var rangePartitioner = Partitioner.Create(0, crossChannels.Count);
                            // Pairs are split into index ranges run in parallel; each range writes
                            // only its own columns of respFrf.
                            Parallel.ForEach(rangePartitioner, (range, loopState) =>
                            {
                                for (int i = range.Item1; i < range.Item2; i++)
                                {
                                    respFrf.SetColumn(i, FRF.Calculate_H2(autoSpectrum.Column(crossChannels[i].RespId), refCrossSpectrum.Column(i)));
                                }
                            });
                            break;
                        default:
                            for (int i = 0; i < crossChannels.Count; i++)
                            {
                                respFrf.SetColumn(i, FRF.Calculate_H1(csdMatrix_.Column(i), autoSpectrum.Column(crossChannels[i].RefId)));
                            }
                            break;
                    }

                    // Create Cross-spectrum and FRF Data Structure
                    CrossSpectrumData[] crossSpectrumData = new CrossSpectrumData[crossChannels.Count];

                    // Cross-spectra are built only when requested; otherwise crossSpectrumData
                    // stays an array of nulls and is kept out of evalData, the listeners and the
                    // files.
                    if (stepSineTestSettings.CalcCrossSpectrum)
                    {
                        s1 = "";
                        s2 = "";
                        s3 = "";
                        s4 = "";

                        for (int i = 0; i < crossChannels.Count; i++)
                        {
                            // s1 is the response and s3 the reference; both units are looked up by
                            // name, inputs overriding outputs of the same name.
                            s1 = crossChannels[i].RespChannelName;
                            s3 = crossChannels[i].RefChannelName;

                            if (OutputChannels.Find(j => j.Name == s1) != null)
                            {
                                s2 = OutputChannels.Find(j => j.Name == s1).SensitivityUnit.Replace("/V", "");
                            }
                            if (InputChannels.Find(j => j.Name == s1) != null)
                            {
                                s2 = InputChannels.Find(j => j.Name == s1).SensitivityUnit.Replace("mV/", "");
                            }


                            if (OutputChannels.Find(j => j.Name == s3) != null)
                            {
                                s4 = OutputChannels.Find(j => j.Name == s3).SensitivityUnit.Replace("/V", "");
                            }
                            if (InputChannels.Find(j => j.Name == s3) != null)
                            {
                                s4 = InputChannels.Find(j => j.Name == s3).SensitivityUnit.Replace("mV/", "");
                            }

                            // Named "response - reference", one data set per pair.
                            crossSpectrumData[i] = new CrossSpectrumData(s1 + " - " + s3, xIntervals.Length);

                            crossSpectrumData[i].Comment1 = "Step Sine Test";

                            // SENSITIVITY TREATMENT
                            s2 = s2.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR
                            s4 = s4.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                            if (s2.Contains("/") && !s2.StartsWith("(") && !s2.EndsWith(")"))
                            {
                                s2 = "(" + s2 + ")";
                            }
                            if (s4.Contains("/") && !s4.StartsWith("(") && !s4.EndsWith(")"))
                            {
                                s4 = "(" + s4 + ")";
                            }

                            // The label joins both units with a dot, e.g. "Cross-spectrum -
                            // [(m/s^2).N]".
                            crossSpectrumData[i].Comment2 = "Cross-spectrum - [" + s2 + "." + s4 + "]";
                            crossSpectrumData[i].Frequencies = ((double[])xIntervals).ToArray();
                            crossSpectrumData[i].Real = csdMatrix_.Column(i).Real().ToArray();
                            crossSpectrumData[i].Imaginary = csdMatrix_.Column(i).Imaginary().ToArray();

                            // GET X VALUE ARRAY
                            Vector<Complex> tempYComplexCsd = Vector<Complex>.Build.Dense(xIntervals.Length, new Complex(1.0, 0.0));

                            // tempYComplexCsd starts at 1 for every step and collects the
                            // conversion factor of both units, which is multiplied into the
                            // cross-spectrum once afterwards.
                            string csdComment2 = s2;
                            string csdComment3 = s4;

                            // Both units enter the cross-spectrum as a product, so integrating
                            // either one divides the factor by jω and differentiating either one
                            // multiplies by it.
                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                case -2:
                                    switch (s2)
                                    {
                                        case "m":
                                            csdComment2 = "m";
                                            break;
                                        case "(m/s)":
                                            csdComment2 = "(m/s)";
                                            break;
                                        // Acceleration to displacement: two divisions by jω, a
                                        // factor of −1/ω².
                                        case "(m/s^2)":
                                            csdComment2 = "m";
                                            // DOUBLE INTEGRATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] /= new Complex(0.0, partial);
                                                tempYComplexCsd[j] /= new Complex(0.0, partial);
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                    switch (s4)
                                    {
                                        case "m":
                                            csdComment3 = "m";
                                            break;
                                        case "(m/s)":
                                            csdComment3 = "(m/s)";
                                            break;
                                        case "(m/s^2)":
                                            csdComment3 = "m";
                                            // DOUBLE INTEGRATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] /= new Complex(0.0, partial);
                                                tempYComplexCsd[j] /= new Complex(0.0, partial);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    // Applies the collected factor of both units to each step.
                                    for (int j = 0; j < xIntervals.Length; j++)
                                    {
                                        Complex complexCSD = new Complex(crossSpectrumData[i].Real[j], crossSpectrumData[i].Imaginary[j]);

                                        complexCSD *= tempYComplexCsd[j];

                                        crossSpectrumData[i].Real[j] = complexCSD.Real;
                                        crossSpectrumData[i].Imaginary[j] = complexCSD.Imaginary;
                                    }
                                    crossSpectrumData[i].Comment2 = "Cross-spectrum - [" + csdComment2 + "." + csdComment3 + "]";
                                    break;
                                case -1:
                                    switch (s2)
                                    {
                                        case "m":
                                            csdComment2 = "m";
                                            break;
                                        // Velocity to displacement: one division by jω, a factor
                                        // −j/ω, i.e. a 90 degree lag and a level reduced by ω.
                                        case "(m/s)":
                                            csdComment2 = "m";
                                            // SINGLE INTEGRATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] /= new Complex(0.0, partial);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            csdComment2 = "(m/s)";
                                            // SINGLE INTEGRATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] /= new Complex(0.0, partial);
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                    switch (s4)
                                    {
                                        case "m":
                                            csdComment3 = "m";
                                            break;
                                        case "(m/s)":
                                            csdComment3 = "m";
                                            // SINGLE INTEGRATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] /= new Complex(0.0, partial);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            csdComment3 = "(m/s)";
                                            // SINGLE INTEGRATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] /= new Complex(0.0, partial);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    for (int j = 0; j < xIntervals.Length; j++)
                                    {
                                        Complex complexCSD = new Complex(crossSpectrumData[i].Real[j], crossSpectrumData[i].Imaginary[j]);

                                        complexCSD *= tempYComplexCsd[j];

                                        crossSpectrumData[i].Real[j] = complexCSD.Real;
                                        crossSpectrumData[i].Imaginary[j] = complexCSD.Imaginary;
                                    }
                                    crossSpectrumData[i].Comment2 = "Cross-spectrum - [" + csdComment2 + "." + csdComment3 + "]";
                                    break;
                                // Neutral copies the raw cross-spectrum again and keeps the label
                                // built above.
                                case 0:
                                    // NEUTRAL - NO CHANGES
                                    crossSpectrumData[i].Real = csdMatrix_.Column(i).Real().ToArray();
                                    crossSpectrumData[i].Imaginary = csdMatrix_.Column(i).Imaginary().ToArray();
                                    break;
                                case 1:
                                    switch (s2)
                                    {
                                        // Displacement to velocity: one multiplication by jω.
                                        case "m":
                                            csdComment2 = "(m/s)";
                                            // SINGLE DIFFERENTIATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] *= new Complex(0.0, partial);
                                            }
                                            break;
                                        case "(m/s)":
                                            csdComment2 = "(m/s^2)";
                                            // SINGLE DIFFERENTIATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] *= new Complex(0.0, partial);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            csdComment2 = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }

                                    switch (s4)
                                    {
                                        case "m":
                                            csdComment3 = "(m/s)";
                                            // SINGLE DIFFERENTIATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] *= new Complex(0.0, partial);
                                            }
                                            break;
                                        case "(m/s)":
                                            csdComment3 = "(m/s^2)";
                                            // SINGLE DIFFERENTIATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] *= new Complex(0.0, partial);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            csdComment3 = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }
                                    for (int j = 0; j < xIntervals.Length; j++)
                                    {
                                        Complex complexCSD = new Complex(crossSpectrumData[i].Real[j], crossSpectrumData[i].Imaginary[j]);

                                        complexCSD *= tempYComplexCsd[j];

                                        crossSpectrumData[i].Real[j] = complexCSD.Real;
                                        crossSpectrumData[i].Imaginary[j] = complexCSD.Imaginary;
                                    }
                                    crossSpectrumData[i].Comment2 = "Cross-spectrum - [" + csdComment2 + "." + csdComment3 + "]";
                                    break;
                                // Double differentiation converts only displacement, by (jω)² =
                                // −ω²; velocity and acceleration stay as they are.
                                case 2:
                                    switch (s2)
                                    {
                                        case "m":
                                            csdComment2 = "(m/s^2)";
                                            // DOUBLE DIFFERENTIATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] *= new Complex(0.0, partial);
                                                tempYComplexCsd[j] *= new Complex(0.0, partial);
                                            }
                                            break;
                                        case "(m/s)":
                                            csdComment2 = "(m/s)";
                                            break;
                                        case "(m/s^2)":
                                            csdComment2 = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }

                                    // This switch has no default; any other unit leaves
                                    // csdComment3 and the factor unchanged.
                                    switch (s4)
                                    {
                                        case "m":
                                            csdComment3 = "(m/s^2)";
                                            // DOUBLE DIFFERENTIATION
                                            for (int j = 0; j < xIntervals.Length; j++)
                                            {
                                                double partial = 2 * Math.PI * xIntervals[j];
                                                tempYComplexCsd[j] *= new Complex(0.0, partial);
                                                tempYComplexCsd[j] *= new Complex(0.0, partial);
                                            }
                                            break;
                                        case "(m/s)":
                                            csdComment3 = "(m/s)";
                                            break;
                                        case "(m/s^2)":
                                            csdComment3 = "(m/s^2)";
                                            break;
                                    }
                                    for (int j = 0; j < xIntervals.Length; j++)
                                    {
                                        Complex complexCSD = new Complex(crossSpectrumData[i].Real[j], crossSpectrumData[i].Imaginary[j]);

                                        complexCSD *= tempYComplexCsd[j];

                                        crossSpectrumData[i].Real[j] = complexCSD.Real;
                                        crossSpectrumData[i].Imaginary[j] = complexCSD.Imaginary;
                                    }
                                    crossSpectrumData[i].Comment2 = "Cross-spectrum - [" + csdComment2 + "." + csdComment3 + "]";
                                    break;
                            }
                        }
                    }

                    // One FRF data set per reference pair.
                    FRFData[] frfData = new FRFData[crossChannels.Count];

                    s1 = "";
                    s2 = "";
                    s3 = "";
                    s4 = "";

                    for (int i = 0; i < crossChannels.Count; i++)
                    {
                        // Response and reference names; their units are looked up as for the
                        // cross-spectra.
                        s1 = crossChannels[i].RespChannelName;
                        s3 = crossChannels[i].RefChannelName;


                        if (OutputChannels.Find(j => j.Name == s1) != null)
                        {
                            s2 = OutputChannels.Find(j => j.Name == s1).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(j => j.Name == s1) != null)
                        {
                            s2 = InputChannels.Find(j => j.Name == s1).SensitivityUnit.Replace("mV/", "");
                        }


                        if (OutputChannels.Find(j => j.Name == s3) != null)
                        {
                            s4 = OutputChannels.Find(j => j.Name == s3).SensitivityUnit.Replace("/V", "");
                        }
                        if (InputChannels.Find(j => j.Name == s3) != null)
                        {
                            s4 = InputChannels.Find(j => j.Name == s3).SensitivityUnit.Replace("mV/", "");
                        }

                        // Named "response - reference".
                        frfData[i] = new FRFData(s1 + " - " + s3, xIntervals.Length);

                        frfData[i].Comment1 = "Step Sine Test";

                        // SENSITIVITY TREATMENT
                        s2 = s2.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR
                        s4 = s4.Replace("²", "^2"); // REMOVE OLD COMPILER ERROR

                        if (s2.Contains("/") && !s2.StartsWith("(") && !s2.EndsWith(")"))
                        {
                            s2 = "(" + s2 + ")";
                        }
                        if (s4.Contains("/") && !s4.StartsWith("(") && !s4.EndsWith(")"))
                        {
                            s4 = "(" + s4 + ")";
                        }

                        // FRF - [Response/Reference]

                        frfData[i].Comment2 = "FRF - [" + s2 + "/" + s4 + "]";
                        // Frequencies refers to the xIntervals array itself, while the other data
                        // sets get a copy.
                        frfData[i].Frequencies = xIntervals;

                        // Raw FRF values of this pair before any unit conversion.
                        frfData[i].Real = respFrf.Column(i).Real().ToArray();
                        frfData[i].Imaginary = respFrf.Column(i).Imaginary().ToArray();

                        // GET X VALUE ARRAY
                        Vector<Complex> tempYComplex = Vector<Complex>.Build.Dense(xIntervals.Length, new Complex(1.0, 0.0));

                        // comment2 and comment3 carry the response and reference unit labels as
                        // converted.
                        string comment2 = s2;
                        string comment3 = s4;

                        // An FRF is response over reference, so the two units scale it in opposite
                        // directions: integrating the response divides by jω, integrating the
                        // reference multiplies by jω.
                        switch (applicationSettings.IntegrateDifferentiate)
                        {
                            case -2:
                                switch (s2)
                                {
                                    case "m":
                                        comment2 = "m";
                                        break;
                                    case "(m/s)":
                                        comment2 = "(m/s)";
                                        break;
                                    // Response acceleration to displacement: divide by (jω)² =
                                    // −ω².
                                    case "(m/s^2)":
                                        comment2 = "m";
                                        // DOUBLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] /= new Complex(0.0, partial);
                                            tempYComplex[j] /= new Complex(0.0, partial);
                                        }
                                        break;
                                    default:
                                        break;
                                }

                                switch (s4)
                                {
                                    case "m":
                                        comment3 = "m";
                                        break;
                                    case "(m/s)":
                                        comment3 = "(m/s)";
                                        break;
                                    // Reference acceleration to displacement: the reference
                                    // becomes a/(jω)², and since it sits in the denominator the
                                    // FRF is multiplied by (jω)²; at ω = 100 the factor is −10000.
                                    case "(m/s^2)":
                                        comment3 = "m";
                                        // DOUBLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] *= new Complex(0.0, partial);
                                            tempYComplex[j] *= new Complex(0.0, partial);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                // Applies the collected factor of both units to each step.
                                for (int j = 0; j < xIntervals.Length; j++)
                                {
                                    Complex complexFRF = new Complex(frfData[i].Real[j], frfData[i].Imaginary[j]);

                                    complexFRF *= tempYComplex[j];

                                    frfData[i].Real[j] = complexFRF.Real;
                                    frfData[i].Imaginary[j] = complexFRF.Imaginary;
                                }
                                frfData[i].Comment2 = "FRF - [" + comment2 + "/" + comment3 + "]";
                                break;
                            case -1:
                                switch (s2)
                                {
                                    case "m":
                                        comment2 = "m";
                                        break;
                                    // Response velocity to displacement: one division by jω.
                                    case "(m/s)":
                                        comment2 = "m";
                                        // SINGLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] /= new Complex(0.0, partial);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        comment2 = "(m/s)";
                                        // SINGLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] /= new Complex(0.0, partial);
                                        }
                                        break;
                                    default:
                                        break;
                                }

                                switch (s4)
                                {
                                    case "m":
                                        comment3 = "m";
                                        break;
                                    // Reference velocity to displacement: one multiplication by
                                    // jω, because the reference is in the denominator.
                                    case "(m/s)":
                                        comment3 = "m";
                                        // SINGLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] *= new Complex(0.0, partial);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        comment3 = "(m/s)";
                                        // SINGLE INTEGRATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] *= new Complex(0.0, partial);
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                for (int j = 0; j < xIntervals.Length; j++)
                                {
                                    Complex complexFRF = new Complex(frfData[i].Real[j], frfData[i].Imaginary[j]);

                                    complexFRF *= tempYComplex[j];

                                    frfData[i].Real[j] = complexFRF.Real;
                                    frfData[i].Imaginary[j] = complexFRF.Imaginary;
                                }
                                frfData[i].Comment2 = "FRF - [" + comment2 + "/" + comment3 + "]";
                                break;
                            // Neutral copies the raw FRF again and keeps the label built above.
                            case 0:
                                // NEUTRAL - NO CHANGES
                                frfData[i].Real = respFrf.Column(i).Real().ToArray();
                                frfData[i].Imaginary = respFrf.Column(i).Imaginary().ToArray();
                                break;
                            case 1:
                                switch (s2)
                                {
                                    // Response displacement to velocity: one multiplication by jω.
                                    case "m":
                                        comment2 = "(m/s)";
                                        // SINGLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] *= new Complex(0.0, partial);
                                        }
                                        break;
                                    case "(m/s)":
                                        comment2 = "(m/s^2)";
                                        // SINGLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] *= new Complex(0.0, partial);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        comment2 = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }

                                switch (s4)
                                {
                                    // Reference displacement to velocity: the denominator gains
                                    // jω, so the FRF is divided by it.
                                    case "m":
                                        comment3 = "(m/s)";
                                        // SINGLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] /= new Complex(0.0, partial);
                                        }
                                        break;
                                    case "(m/s)":
                                        comment3 = "(m/s^2)";
                                        // SINGLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] /= new Complex(0.0, partial);
                                        }
                                        break;
                                    case "(m/s^2)":
                                        comment3 = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }
                                for (int j = 0; j < xIntervals.Length; j++)
                                {
                                    Complex complexFRF = new Complex(frfData[i].Real[j], frfData[i].Imaginary[j]);

                                    complexFRF *= tempYComplex[j];

                                    frfData[i].Real[j] = complexFRF.Real;
                                    frfData[i].Imaginary[j] = complexFRF.Imaginary;
                                }
                                frfData[i].Comment2 = "FRF - [" + comment2 + "/" + comment3 + "]";
                                break;
                            case 2:
                                switch (s2)
                                {
                                    // Response displacement to acceleration: two multiplications
                                    // by jω, a factor −ω².
                                    case "m":
                                        comment2 = "(m/s^2)";
                                        // DOUBLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] *= new Complex(0.0, partial);
                                            tempYComplex[j] *= new Complex(0.0, partial);
                                        }
                                        break;
                                    case "(m/s)":
                                        comment2 = "(m/s)";
                                        break;
                                    case "(m/s^2)":
                                        comment2 = "(m/s^2)";
                                        break;
                                    default:
                                        break;
                                }

                                switch (s4)
                                {
                                    // Reference displacement to acceleration divides by (jω)²,
                                    // since it sits in the denominator; this switch has no
                                    // default.
                                    case "m":
                                        comment3 = "(m/s^2)";
                                        // DOUBLE DIFFERENTIATION
                                        for (int j = 0; j < xIntervals.Length; j++)
                                        {
                                            double partial = 2 * Math.PI * xIntervals[j];
                                            tempYComplex[j] /= new Complex(0.0, partial);
                                            tempYComplex[j] /= new Complex(0.0, partial);
                                        }
                                        break;
                                    case "(m/s)":
                                        comment3 = "(m/s)";
                                        break;
                                    case "(m/s^2)":
                                        comment3 = "(m/s^2)";
                                        break;
                                }
                                // Applies the collected factor of both units to each step.
                                for (int j = 0; j < xIntervals.Length; j++)
                                {
                                    Complex complexFRF = new Complex(frfData[i].Real[j], frfData[i].Imaginary[j]);

                                    complexFRF *= tempYComplex[j];

                                    frfData[i].Real[j] = complexFRF.Real;
                                    frfData[i].Imaginary[j] = complexFRF.Imaginary;
                                }
                                frfData[i].Comment2 = "FRF - [" + comment2 + "/" + comment3 + "]";
                                break;
                        }
                    }

                    // Create Coherence Data Structure
                    CoherenceData[] coherenceData = new CoherenceData[crossChannels.Count];

                    // Coherence is built only when requested; otherwise coherenceData stays an
                    // array of nulls.
                    if (stepSineTestSettings.CalcOrdinaryCoherence)
                    {
                        Matrix<double> cohMatrix = Matrix<double>.Build.Dense(xIntervals.Length, crossChannels.Count);

                        for (int i = 0; i < crossChannels.Count; i++)
                        {
                            // Coherence per pair from the cross-spectrum and both autospectra,
                            // reference first.
                            cohMatrix.SetColumn(i, FRF.Calculate_Coherence(csdMatrix_.Column(i), autoSpectrum.Column(crossChannels[i].RefId), autoSpectrum.Column(crossChannels[i].RespId)));
                        }

                        s1 = "";
                        s3 = "";

                        for (int i = 0; i < crossChannels.Count; i++)
                        {
                            s1 = crossChannels[i].RespChannelName;
                            s3 = crossChannels[i].RefChannelName;

                            coherenceData[i] = new CoherenceData(s1 + " - " + s3, xIntervals.Length);

                            coherenceData[i].Comment1 = "Step Sine Test";

                            // Coherence has no unit, so the bracket stays empty and the CSV header
                            // reads "Value []".
                            coherenceData[i].Comment2 = "Coherence - [" + "" + "]";
                            coherenceData[i].Frequencies = ((double[])xIntervals).ToArray();

                            coherenceData[i].Value = cohMatrix.Column(i).ToArray();
                        }
                    }

                    // Create Structure with all Data Types - MixedData
                    evalData.autoSpectrumDatas = new AutoSpectrumData[autoSpectrumData_.Length];
                    evalData.autoSpectrumDatas = autoSpectrumData_;

                    if (stepSineTestSettings.CalcCrossSpectrum)
                    {
                        evalData.crossSpectrumDatas = new CrossSpectrumData[crossSpectrumData.Length];
                        evalData.crossSpectrumDatas = crossSpectrumData;
                    }

                    // FRFs are always part of the results in this mode.
                    evalData.frfDatas = new FRFData[frfData.Length];
                    evalData.frfDatas = frfData;

                    if (stepSineTestSettings.CalcOrdinaryCoherence)
                    {
                        evalData.coherenceDatas = new CoherenceData[coherenceData.Length];
                        evalData.coherenceDatas = coherenceData;
                    }

                    // Join Results
                    double[,] outAS_ = new double[xIntervals.Length, autoSpectrumData_.Length];
                    // outCS and outC are sized by the pair count even when not computed; they are
                    // filled and sent only when their flag is set.
                    Complex[,] outCS = new Complex[xIntervals.Length, crossSpectrumData.Length];
                    Complex[,] outFRF = new Complex[xIntervals.Length, frfData.Length];
                    double[,] outC = new double[xIntervals.Length, coherenceData.Length];

                    for (int i = 0; i < autoSpectrumData_.Length; i++)
                    {
                        for (int j = 0; j < xIntervals.Length; j++)
                        {
                            outAS_[j, i] = autoSpectrumData_[i].Amplitude[j];
                        }
                    }
                    if (stepSineTestSettings.CalcCrossSpectrum)
                    {
                        for (int i = 0; i < crossSpectrumData.Length; i++)
                        {
                            for (int j = 0; j < xIntervals.Length; j++)
                            {
                                outCS[j, i] = new Complex(crossSpectrumData[i].Real[j], crossSpectrumData[i].Imaginary[j]);
                            }
                        }
                    }
                    for (int i = 0; i < frfData.Length; i++)
                    {
                        for (int j = 0; j < xIntervals.Length; j++)
                        {
                            outFRF[j, i] = new Complex(frfData[i].Real[j], frfData[i].Imaginary[j]);
                        }
                    }
                    if (stepSineTestSettings.CalcOrdinaryCoherence)
                    {
                        for (int i = 0; i < coherenceData.Length; i++)
                        {
                            for (int j = 0; j < xIntervals.Length; j++)
                            {
                                outC[j, i] = coherenceData[i].Value[j];
                            }
                        }
                    }

                    // Send Results for UI Plotting
                    if (!stepSineTestSettings.CalcCrossSpectrum && !stepSineTestSettings.CalcOrdinaryCoherence)
                    {
                        // Exactly one of these four calls runs, chosen by the two flags; the slots
                        // of results not computed get null.
                        OnTestResultsAvailable(((double[])xIntervals).ToArray(), outAS_, null, null, outFRF, null);
                    }
                    if (stepSineTestSettings.CalcCrossSpectrum && !stepSineTestSettings.CalcOrdinaryCoherence)
                    {
                        OnTestResultsAvailable(((double[])xIntervals).ToArray(), outAS_, outCS, null, outFRF, null);
                    }
                    if (!stepSineTestSettings.CalcCrossSpectrum && stepSineTestSettings.CalcOrdinaryCoherence)
                    {
                        OnTestResultsAvailable(((double[])xIntervals).ToArray(), outAS_, null, null, outFRF, outC);
                    }
                    if (stepSineTestSettings.CalcCrossSpectrum && stepSineTestSettings.CalcOrdinaryCoherence)
                    {
                        OnTestResultsAvailable(((double[])xIntervals).ToArray(), outAS_, outCS, null, outFRF, outC);
                    }

                    // Directoria onde vai ser gravado o ficheiro
                    lastFolder = applicationSettings.DataFolder;
                    // Same result folder as the other sections.
                    if (!Directory.Exists(lastFolder)) Directory.CreateDirectory(lastFolder);

                    // Gravar o ficheiro de acordo com o formato mais apropriado
                    switch (stepSineTestSettings.ResultFileFormatType)
                    {
                        case ResultFileFormatTypes.XML:
                            // Gravar no formato XML
                            // Write data
                            XmlSerializer xmlSerial = new XmlSerializer(typeof(MixedData));
                            // XML writes evalData with autospectra, FRFs and whichever optional
                            // arrays were built.
                            using (TextWriter xmlWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Results.xml", false)) xmlSerial.Serialize(xmlWriter, evalData);
                            break;

                        case ResultFileFormatTypes.CSV:
                            // Gravar no formato CSV
                            string axUnits = "";
                            string xlHeader = "";
                            // In FRF mode the autospectra still go to a file ending " -
                            // Spectra.csv"; cross-spectra, FRFs and coherences get files of their
                            // own.
                            TextWriter txtWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.csv");

                            // Write Header
                            xlHeader = "Name";
                            for (int i = 0; i < autoSpectrumData_.Length; i++)
                            {
                                xlHeader += "," + autoSpectrumData_[i].Name;
                            }
                            txtWriter.WriteLine(xlHeader);

                            xlHeader = "Comment1";
                            for (int i = 0; i < autoSpectrumData_.Length; i++)
                            {
                                xlHeader += "," + autoSpectrumData_[i].Comment1;
                            }
                            txtWriter.WriteLine(xlHeader);

                            xlHeader = "Comment2";
                            for (int i = 0; i < autoSpectrumData_.Length; i++)
                            {
                                xlHeader += "," + autoSpectrumData_[i].Comment2;
                            }
                            txtWriter.WriteLine(xlHeader);

                            txtWriter.WriteLine();

                            xlHeader = "Frequency [Hz]";

                            for (int i = 0; i < autoSpectrumData_.Length; i++)
                            {
                                axUnits = autoSpectrumData_[i].Comment2.Replace("Autospectrum - Power [", "").Replace("]", "");
                                xlHeader += ",Amplitude [" + axUnits + "]";
                            }

                            txtWriter.WriteLine(xlHeader);

                            // Write Data
                            for (int i = 0; i < xIntervals.Length; i++)
                            {
                                xlHeader = xIntervals[i].ToString();

                                for (int j = 0; j < autoSpectrumData_.Length; j++)
                                {
                                    xlHeader += "," + autoSpectrumData_[j].Amplitude[i].ToString();
                                }

                                txtWriter.WriteLine(xlHeader);
                            }

                            txtWriter.Flush();
                            txtWriter.Close();
                            txtWriter = null;
                            // The cross-spectra file is written only when they were built.
                            if (stepSineTestSettings.CalcCrossSpectrum)
                            {
                                txtWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Cross-spectra.csv");

                                // Write Header
                                xlHeader = "Name";
                                for (int i = 0; i < crossSpectrumData.Length; i++)
                                {
                                    // Four columns per pair, so each header cell is padded with
                                    // three empty fields.
                                    xlHeader += "," + crossSpectrumData[i].Name + ",,,";
                                }
                                txtWriter.WriteLine(xlHeader);

                                xlHeader = "Comment1";
                                for (int i = 0; i < crossSpectrumData.Length; i++)
                                {
                                    xlHeader += "," + crossSpectrumData[i].Comment1 + ",,,";
                                }
                                txtWriter.WriteLine(xlHeader);

                                xlHeader = "Comment2";
                                for (int i = 0; i < crossSpectrumData.Length; i++)
                                {
                                    xlHeader += "," + crossSpectrumData[i].Comment2 + ",,,";
                                }
                                txtWriter.WriteLine(xlHeader);

                                txtWriter.WriteLine();

                                xlHeader = "Frequency [Hz]";

                                for (int i = 0; i < crossSpectrumData.Length; i++)
                                {
                                    axUnits = crossSpectrumData[i].Comment2.Replace("Cross-spectrum - [", "").Replace("]", "");
                                    xlHeader += ",Real [" + axUnits + "]";
                                    xlHeader += ",Imaginary [" + axUnits + "]";
                                    xlHeader += ",Amplitude [" + axUnits + "]";
                                    xlHeader += ",Phase [degrees]";
                                }

                                txtWriter.WriteLine(xlHeader);

                                // Write Data
                                for (int i = 0; i < xIntervals.Length; i++)
                                {
                                    xlHeader = xIntervals[i].ToString();

                                    for (int j = 0; j < crossSpectrumData.Length; j++)
                                    {
                                        xlHeader += "," + crossSpectrumData[j].Real[i].ToString();
                                        xlHeader += "," + crossSpectrumData[j].Imaginary[i].ToString();
                                        xlHeader += "," + crossSpectrumData[j].GetAmplitude(i).ToString();
                                        xlHeader += "," + crossSpectrumData[j].GetPhase(i, true).ToString();
                                    }

                                    txtWriter.WriteLine(xlHeader);
                                }

                                txtWriter.Flush();
                                txtWriter.Close();
                                txtWriter = null;
                            }

                            // The FRF file is always written in CSV mode.
                            txtWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - FRFs.csv");

                            // Write Header
                            xlHeader = "Name";
                            for (int i = 0; i < frfData.Length; i++)
                            {
                                xlHeader += "," + frfData[i].Name + ",,,";
                            }
                            txtWriter.WriteLine(xlHeader);

                            xlHeader = "Comment1";
                            for (int i = 0; i < frfData.Length; i++)
                            {
                                xlHeader += "," + frfData[i].Comment1 + ",,,";
                            }
                            txtWriter.WriteLine(xlHeader);

                            xlHeader = "Comment2";
                            for (int i = 0; i < frfData.Length; i++)
                            {
                                xlHeader += "," + frfData[i].Comment2 + ",,,";
                            }
                            txtWriter.WriteLine(xlHeader);

                            txtWriter.WriteLine();

                            xlHeader = "Frequency [Hz]";

                            for (int i = 0; i < frfData.Length; i++)
                            {
                                // FRF units read response over reference: "FRF - [(m/s^2)/N]"
                                // gives "(m/s^2)/N".
                                axUnits = frfData[i].Comment2.Replace("FRF - [", "").Replace("]", "");
                                xlHeader += ",Real [" + axUnits + "]";
                                xlHeader += ",Imaginary [" + axUnits + "]";
                                xlHeader += ",Amplitude [" + axUnits + "]";
                                xlHeader += ",Phase [degrees]";
                            }

                            txtWriter.WriteLine(xlHeader);

                            // Write Data
                            for (int i = 0; i < xIntervals.Length; i++)
                            {
                                xlHeader = xIntervals[i].ToString();

                                for (int j = 0; j < frfData.Length; j++)
                                {
                                    xlHeader += "," + frfData[j].Real[i].ToString();
                                    xlHeader += "," + frfData[j].Imaginary[i].ToString();
                                    xlHeader += "," + frfData[j].GetAmplitude(i).ToString();
                                    xlHeader += "," + frfData[j].GetPhase(i, true).ToString();
                                }

                                txtWriter.WriteLine(xlHeader);
                            }

                            txtWriter.Flush();
                            txtWriter.Close();
                            txtWriter = null;


                            // The coherence file is written only when coherence was built.
                            if (stepSineTestSettings.CalcOrdinaryCoherence)
                            {
                                txtWriter = new StreamWriter(lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Coherences.csv");

                                // Write Header
                                xlHeader = "Name";
                                for (int i = 0; i < coherenceData.Length; i++)
                                {
                                    xlHeader += "," + coherenceData[i].Name;
                                }
                                txtWriter.WriteLine(xlHeader);

                                xlHeader = "Comment1";
                                for (int i = 0; i < coherenceData.Length; i++)
                                {
                                    xlHeader += "," + coherenceData[i].Comment1;
                                }
                                txtWriter.WriteLine(xlHeader);

                                xlHeader = "Comment2";
                                for (int i = 0; i < coherenceData.Length; i++)
                                {
                                    xlHeader += "," + coherenceData[i].Comment2;
                                }
                                txtWriter.WriteLine(xlHeader);

                                txtWriter.WriteLine();

                                xlHeader = "Frequency [Hz]";

                                for (int i = 0; i < coherenceData.Length; i++)
                                {
                                    axUnits = coherenceData[i].Comment2.Replace("Coherence - [", "").Replace("]", "");
                                    xlHeader += ",Value [" + axUnits + "]";
                                }

                                txtWriter.WriteLine(xlHeader);

                                // Write Data
                                for (int i = 0; i < xIntervals.Length; i++)
                                {
                                    xlHeader = xIntervals[i].ToString();

                                    for (int j = 0; j < coherenceData.Length; j++)
                                    {
                                        xlHeader += "," + coherenceData[j].Value[i].ToString();
                                    }

                                    txtWriter.WriteLine(xlHeader);
                                }

                                txtWriter.Flush();
                                txtWriter.Close();
                                txtWriter = null;
                            }
                            break;

                        case ResultFileFormatTypes.MATLAB:
                            // Gravar no formato MatLab
                            Export.MatlabBinaryArray(((double[])xIntervals).ToArray(), "frequency", lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.mat", false);

                            // MATLAB writes up to four files, each starting with its own frequency
                            // vector: Spectra, Cross-spectra when requested, FRFs, and Coherences
                            // when requested.
                            for (int i = 0; i < autoSpectrumData_.Length; i++)
                            {
                                Export.MatlabBinaryArray(autoSpectrumData_[i].Amplitude, "data_" + autoSpectrumData_[i].Name.Replace(" ", "_"), lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.mat", true);
                            }

                            if (stepSineTestSettings.CalcCrossSpectrum)
                            {
                                // The cross-spectra file starts with its frequency vector written
                                // with false, like the others.
                                Export.MatlabBinaryArray(((double[])xIntervals).ToArray(), "frequency", lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Cross-spectra.mat", false);

                                for (int i = 0; i < crossSpectrumData.Length; i++)
                                {
                                    Vector<Complex> tempDataComplex = Vector<Complex>.Build.Dense(xIntervals.Length);

                                    for (int j = 0; j < xIntervals.Length; j++)
                                    {
                                        tempDataComplex[j] = new Complex(crossSpectrumData[i].Real[j], crossSpectrumData[i].Imaginary[j]);
                                    }
                                    Export.MatlabBinaryArray(tempDataComplex, "data_" + crossSpectrumData[i].Name.Replace(" ", "_"), lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Cross-spectra.mat", true);
                                }
                            }

                            // The FRF file is always written in MATLAB mode, with one complex
                            // vector per pair.
                            Export.MatlabBinaryArray(((double[])xIntervals).ToArray(), "frequency", lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - FRFs.mat", false);

                            for (int i = 0; i < frfData.Length; i++)
                            {
                                Vector<Complex> tempDataComplex = Vector<Complex>.Build.Dense(xIntervals.Length);

                                for (int j = 0; j < xIntervals.Length; j++)
                                {
                                    tempDataComplex[j] = new Complex(frfData[i].Real[j], frfData[i].Imaginary[j]);
                                }
                                Export.MatlabBinaryArray(tempDataComplex, "data_" + frfData[i].Name.Replace(" ", "_"), lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - FRFs.mat", true);
                            }

                            if (stepSineTestSettings.CalcOrdinaryCoherence)
                            {
                                // Coherences are stored as real vectors, one per pair.
                                Export.MatlabBinaryArray(((double[])xIntervals).ToArray(), "frequency", lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Coherences.mat", false);

                                for (int i = 0; i < coherenceData.Length; i++)
                                {
                                    Export.MatlabBinaryArray(coherenceData[i].Value, "data_" + coherenceData[i].Name.Replace(" ", "_"), lastFolder + "\\Step Sine Test - " + dateTime.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Coherences.mat", true);
                                }
                            }
                            break;
                    }

                    #endregion
                    break;
            }

            #endregion
        }

        #endregion
    }
}
