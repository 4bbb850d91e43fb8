/*
 * Runs a complete step sine measurement. It checks that all active step-sine outputs share one
 * sweep definition, generates the output signals, and plays them through ASIO while a background
 * thread and the AudioAvailable handler collect inputs. After playback it works on WAV files in
 * the Working Data folder: it trims settling time and device latency, optionally measures each
 * input's delay against a generated reference, and interleaves outputs then inputs into one file.
 * It fits sines per frequency step to get complex amplitudes, and from them builds distortion
 * totals, auto-spectra, phase assigned spectra or FRFs, which it exports as XML, CSV or MAT files.
 * Channels, device capabilities, ASIO objects and buffers are static fields of Program, so the
 * order of these steps matters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

using NAudio.Wave;

using SignalProcessing.Library;

using Complex = System.Numerics.Complex;


namespace PriraTo
{
    partial class Program
    {
        /// <summary>
        /// Entry point for one step sine run. harmonicsTHD and harmonicsRubAndBuzz are lists of
        /// harmonic orders that are read only when DistortionAnalysisSettings enables the matching
        /// analysis. Their element 0 is treated as the fundamental when totals are summed. Any
        /// consistency, EQ or peak problem found before playback prints a message and returns
        /// without opening the audio device. After playback each stage reads the WAV file written
        /// by the stage before it, under fixed names in the Working Data folder.
        /// </summary>
        private static void StepSineTest(StepSineTestSettings stepSineTestSettings, List<double> harmonicsTHD = null, List<double> harmonicsRubAndBuzz = null)
        {
            // Holds the sweep definition of the first active Step channel. Every later active Step
            // channel is compared against it, and the settling adjustment and the settling trim
            // below read StartFrequency from it.
            var stepSineSettings = new StepSineSettings();

            // Checking the consistency of the step sine settings between output channels.

            var stepSineSettingsDefined = false;

            // One pass over all output channels. Besides checking consistency, it switches off
            // every channel whose signal type is not Step. That change to the shared
            // OutputChannels list stays after the method returns, including after an early return
            // from a later channel.
            foreach (var outputChannel in OutputChannels)
            {
                switch (outputChannel.SignalType)
                {
                    case GeneratorSignalType.Step:

                        if (outputChannel.IsActive)
                        {
                            // The first active Step channel seeds stepSineSettings, and the flag
                            // stops later channels from overwriting it. Inactive Step channels are
                            // neither copied nor compared.
                            if (stepSineSettingsDefined == false)
                            {
                                stepSineSettings.StartFrequency       = outputChannel.StepSine.StartFrequency;
                                stepSineSettings.EndFrequency         = outputChannel.StepSine.EndFrequency;
                                stepSineSettings.ResolutionType       = outputChannel.StepSine.ResolutionType;
                                stepSineSettings.MinCycles            = outputChannel.StepSine.MinCycles;
                                stepSineSettings.MinDuration          = outputChannel.StepSine.MinDuration;
                                stepSineSettings.StepMode             = outputChannel.StepSine.StepMode;
                                stepSineSettings.StepIncrement        = outputChannel.StepSine.StepIncrement;
                                stepSineSettings.SettlingPeriods      = outputChannel.StepSine.SettlingPeriods;
                                stepSineSettings.TransitionPoints     = outputChannel.StepSine.TransitionPoints;

                                stepSineSettingsDefined = true;
                            }
                            else
                            {
                                // The fields compared depend on the current channel's
                                // ResolutionType. For UserDefined resolution the step layout
                                // (StepMode, StepIncrement, SettlingPeriods) must match; for the
                                // other types the automatic-resolution fields (ResolutionType,
                                // MinCycles, MinDuration) must match. Start frequency, end
                                // frequency and TransitionPoints are compared in both branches.
                                // Example: two UserDefined channels both sweeping 20 to 20000 Hz,
                                // one with StepIncrement 10 and one with 20, cancel the run.
                                if (outputChannel.StepSine.ResolutionType == StepSineResolutionType.UserDefined)
                                {
                                    if
                                    (
                                        (
                                            outputChannel.StepSine.StartFrequency  != stepSineSettings.StartFrequency
                                            ||
                                            outputChannel.StepSine.EndFrequency    != stepSineSettings.EndFrequency
                                            ||
                                            outputChannel.StepSine.StepMode        != stepSineSettings.StepMode
                                            ||
                                            outputChannel.StepSine.StepIncrement   != stepSineSettings.StepIncrement
                                            ||
                                            outputChannel.StepSine.SettlingPeriods != stepSineSettings.SettlingPeriods
                                        )
                                        ||
                                        outputChannel.StepSine.TransitionPoints != stepSineSettings.TransitionPoints
                                    )
                                    {
                                        // Returns before any signal is generated or the device is
                                        // opened, so nothing has to be released at this point.
                                        Console.WriteLine("Inconsistency between outputs with the step sine settings. Please check these settings.");
                                        Console.WriteLine("Operation canceled.");
                                        Console.WriteLine();
                                        return;
                                    }
                                }
                                else
                                {
                                    if
                                    (
                                        (outputChannel.StepSine.StartFrequency != stepSineSettings.StartFrequency)
                                        ||
                                        (outputChannel.StepSine.EndFrequency != stepSineSettings.EndFrequency)
                                        ||
                                        (outputChannel.StepSine.ResolutionType != stepSineSettings.ResolutionType)
                                        ||
                                        (outputChannel.StepSine.MinCycles != stepSineSettings.MinCycles)
                                        ||
                                        (outputChannel.StepSine.MinDuration != stepSineSettings.MinDuration)
                                        ||
                                        (outputChannel.StepSine.TransitionPoints != stepSineSettings.TransitionPoints)
                                    )
                                    {
                                        // Same early exit as the UserDefined branch. Channels
                                        // visited earlier in the loop may already have been
                                        // deactivated by the default case.
                                        Console.WriteLine("Inconsistency between outputs with the step sine settings. Please check these settings.");
                                        Console.WriteLine("Operation canceled.");
                                        Console.WriteLine();
                                        return;
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        // Deactivating non-step signals here means PrepareGenerators and
                        // everything after it only see Step outputs as active.
                        outputChannel.IsActive = false;
                        break;
                }
            }

            // Adjusting the settling time for the lowest / starting frequency if not enough time has been left...
            // 20 periods just to make sure.
            var minSettlingTime = 20.0 / stepSineSettings.StartFrequency;

            // Only ever raises the settling time, and only when the test settings ask for it. The
            // new value is written into the shared applicationSettings and persists. Example:
            // StartFrequency 20 Hz gives minSettlingTime = 20 / 20 = 1 s, so a configured 0.5 s
            // becomes 1 s while 2 s is left alone. When the flag is false the configured value is
            // used even if it is shorter than 20 periods.
            if (applicationSettings.SettlingTime < minSettlingTime && stepSineTestSettings.SettlingTime == true) applicationSettings.SettlingTime = minSettlingTime;

            // Generating signals...
            var generatorSignalResults = PrepareGenerators(stepSineTestSettings.ApplyEqualization);

            // Each entry of generatorSignalResults lines up with OutputChannels by index. result
            // holds the generated WAV path, or is empty when no signal was made; peak is the level
            // relative to VMax; succeed and eqfound are the status flags checked below.
            for (int i = 0; i < OutputChannels.Count; i++)
            {
                // The EQ check applies only to active channels, so an inactive channel with no EQ
                // file passes.
                if (OutputChannels[i].IsActive)
                {
                    // Making sure that EQ Filters are actually existing in case when users decided to apply them...
                    if (generatorSignalResults[i].eqfound == false)
                    {
                        Console.WriteLine("The EQ file for " + OutputChannels[i].Name + " doesn't exist.");
                        Console.WriteLine("Operation canceled.");
                        Console.WriteLine();
                        return;
                    }
                }

                // Failure handling runs for every channel, active or not. A failed result that is
                // still a .wav path means the signal was written but is over range. Otherwise a
                // peak above 1 is also reported as over range, and any other failure prints result
                // as the error text. Each case cancels the run before playback.
                if (generatorSignalResults[i].succeed == false)
                {
                    if (generatorSignalResults[i].result.EndsWith(".wav"))
                    {
                        // The peak is a fraction of VMax, so the product is in volts. Example:
                        // peak 1.25 with VMax 10 prints 12.50 V.
                        Console.WriteLine("The output (Output Channel " + (i+1) + ") signal maximum peak value is " + (generatorSignalResults[i].peak * OutputChannels[i].VMax).ToString("0.00") + " V."
                                           + " It exceeds " + OutputChannels[i].VMax + " V.");
                        Console.WriteLine("You should reduce the level of this output signal and/or check the equalization results.");
                        Console.WriteLine("Operation canceled.");
                        Console.WriteLine();
                        return;
                    }
                    else
                    {
                        if (generatorSignalResults[i].peak > 1)
                        {
                            Console.WriteLine("The output (Output Channel " + (i+1) + ") signal maximum peak value is " + (generatorSignalResults[i].peak * OutputChannels[i].VMax).ToString("0.00") + " V."
                                               + " It exceeds " + OutputChannels[i].VMax + " V.");
                            Console.WriteLine("You should reduce the level of this output signal and/or check the equalization results.");
                            Console.WriteLine("Operation canceled.");
                            Console.WriteLine();
                            return;
                        }
                        else
                        {
                            Console.WriteLine("Error with Output Channel " + (i+1) + ":");
                            Console.WriteLine(generatorSignalResults[i].result);
                            Console.WriteLine("Operation canceled.");
                            Console.WriteLine();
                            return;
                        }
                    }
                }
            }

            // Calculating the duration of the test from the first active output...
            var activeChannel = OutputChannels.FindIndex(i => i.IsActive == true);

            // The duration comes from the first active output only. All active outputs were
            // checked above to share one sweep definition, so their generated files are taken to
            // have the same length.
            var fullStepWavFileReader = new WaveFileReader(generatorSignalResults[activeChannel].result);

            // Playback length in seconds, taken from the number of frames in the generated file.
            var durationStep = fullStepWavFileReader.SampleCount / deviceCapabilities.SampleRate;

            // Adds margin so that the capture outlasts the signal: four device buffers, plus input
            // and output latency given in milliseconds. Example: 480000 frames at 48000 Hz is 10
            // s; BufferSize 512 adds 4 * 512 / 48000 ≈ 0.043 s, and 5 ms + 5 ms of latency adds
            // 0.01 s, for about 10.05 s in total.
            durationStep = durationStep + 4 * (double)deviceCapabilities.BufferSize / deviceCapabilities.SampleRate + deviceCapabilities.InputLatencyTime / 1000.0 + deviceCapabilities.OutputLatencyTime / 1000.0;

            // The reader is released at once because the same file is opened again later for
            // trimming and then replaced on disk.
            fullStepWavFileReader.Close();
            fullStepWavFileReader.Dispose();
            fullStepWavFileReader = null;

            Console.WriteLine("Duration: " + durationStep.ToString("0.00") + " s");

            // The processing thread, its buffers and the run flag are set up before playback so
            // they exist when the first AudioAvailable callback arrives. timeSignalIn is one
            // buffer of rows by all input channels, timeSignalInFloat is an interleaved buffer
            // sized for the active inputs, and circularBufferIn is created with room for 1000
            // float arrays.
            processDataThread = new Thread(processStepSineTestData);
            timeSignalIn = new double[deviceCapabilities.BufferSize, InputChannels.Count];
            timeSignalInFloat = new float[activeInputs.Count * deviceCapabilities.BufferSize];
            circularBufferIn = new CircularBuffer<float[]>(1000);
            processDataThreadRunning = true;
            processDataThread.Start();

            // InputChannelOffset 0 starts at the device's first input. InitRecordAndPlayback below
            // records every input of InputChannels, while the inputs WAV is created with the
            // active input count.
            asioOut = new AsioOut(SelectedDevice);
            asioOut.InputChannelOffset = 0;

            // The inputs WAV is opened only when recording is set. The code after playback reads
            // this Step Sine Test - Inputs.wav file as the raw capture.
            if (recording == true)
            {
                WaveFormat waveFormatIn = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
                string fileNameIn = userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav";
                _writerIn = new WaveFileWriter(fileNameIn, waveFormatIn);
            }

            // Playback comes from multiplexingWaveProvider, which is built outside this method.
            // Recording uses every input of the device at the configured sample rate.
            asioOut.InitRecordAndPlayback(multiplexingWaveProvider, InputChannels.Count, (int)deviceCapabilities.SampleRate);

            // Interleaved scratch buffer for one device buffer across all InputChannels.
            interleavedSamplesIn = new float[InputChannels.Count * deviceCapabilities.BufferSize];

            var timer = new Stopwatch();
            // The handler is attached before Play, so the first buffer of playback is already
            // delivered to it.
            asioOut.AudioAvailable += AsioOut_AudioAvailable;
            asioOut.Play();
            timer.Start();
            // Busy-waits without sleeping until durationStep has passed. The timer starts right
            // after Play, so the wait covers the whole signal plus the margin added above.
            do
            {
                // Pumps pending Windows messages on each pass, and the carriage return keeps the
                // elapsed-time text on a single console line.
                Application.DoEvents();
                Console.Write("\rTime elapsed: " + timer.Elapsed.TotalSeconds.ToString("0.00") + " s");
            }
            while (timer.Elapsed.TotalSeconds < durationStep);
            Console.WriteLine();

            // Clears the run flag so the processing thread can leave its loop, waits one second
            // for it to finish, and then calls Abort.
            processDataThreadRunning = false;
            Thread.Sleep(1000);
            processDataThread.Abort();

            // Releasing audio interface...
            if (asioOut != null)
            {
                // Stop is called only when playback has not already stopped. The handler is
                // detached before Dispose so no callback reaches the released device.
                if (asioOut.PlaybackState != PlaybackState.Stopped)
                {
                    timer.Stop();
                    asioOut.Stop();
                }
                asioOut.AudioAvailable -= AsioOut_AudioAvailable;
                asioOut.Dispose();
                asioOut = null;
            }
            // Closing the writer finalises the WAV header, so the capture can be reopened for
            // reading further down.
            if (recording == true)
            {
                _writerIn.Close();
                _writerIn.Dispose();
                _writerIn = null;
            }

            // Releases the generator readers that fed playback. Each provider is cast to
            // WaveFileReader inside a try block; an element of another type, or one that fails to
            // close, is skipped by the empty catch. The fields are set to null afterwards.
            waveFileReaderGen.Close();
            waveFileReaderGen.Dispose();
            waveFileReaderGen = null;
            for (int i = 0; i < waveProviderGen.Length; i++)
            {
                try
                {
                    var wavSource = (WaveFileReader)waveProviderGen[i];
                    wavSource.Close();
                    wavSource.Dispose();
                }
                catch { }
            }
            waveProviderGen = null;
            multiplexingWaveProvider = null;

            // Removing the settling time from inputs and outputs...
            if (applicationSettings.SettlingTime != 0)
            {
                // The trim is a whole number of periods of the start frequency, so the cut lands
                // on a cycle boundary of the first step. Example: StartFrequency 20 Hz and
                // SettlingTime 1.03 s give ceil(20.6) = 21 cycles.
                int cyclesToRemove = (int)Math.Ceiling(stepSineSettings.StartFrequency * applicationSettings.SettlingTime);
                // Continuing the example: 21 / 20 * 48000 = 50400 samples at 48 kHz. This same
                // count is removed from the start of the inputs and of every generated output, so
                // sample n of an input still matches sample n of each output.
                int numberOfPointsToRemove = (int)Math.Ceiling(cyclesToRemove / stepSineSettings.StartFrequency * deviceCapabilities.SampleRate);

                // The whole input file is loaded into memory: the interleaved float buffer is
                // reshaped into a frames-by-channels matrix, the first numberOfPointsToRemove rows
                // are dropped, and the rest is written to a Reduced file that then takes the place
                // of the inputs file.
                var extraInputsReader = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");

                var extraInputSampleProvider = extraInputsReader.ToSampleProvider();
                int channelNumberExtraInput = extraInputsReader.WaveFormat.Channels;
                // SampleCount is used as a frame count, one per time step across all channels, so
                // the buffer needs channels times that many floats.
                int sampleCountExtraInput = (int)(extraInputsReader.SampleCount);

                float[] buffer = new float[channelNumberExtraInput * sampleCountExtraInput];
                extraInputSampleProvider.Read(buffer, 0, buffer.Length);

                extraInputsReader.Close();
                extraInputsReader.Dispose();
                extraInputsReader = null;

                Matrix<double> data = Matrix<double>.Build.Dense(sampleCountExtraInput, channelNumberExtraInput);

                for (int i = 0; i < buffer.Length; i++)
                {
                    // Interleaved index i maps to row i / channels and column i % channels. With 2
                    // channels, i = 5 is row 2, column 1.
                    int column = (i % channelNumberExtraInput);
                    int row = (int)(i / channelNumberExtraInput);

                    data[row, column] = buffer[i];
                }

                Vector<double>[] vectorsExtraInput = new Vector<double>[channelNumberExtraInput];

                for (int i = 0; i < channelNumberExtraInput; i++)
                {
                    // Each channel keeps sampleCount - numberOfPointsToRemove samples, starting at
                    // index numberOfPointsToRemove. That count must be positive, so the recording
                    // has to be longer than the settling trim.
                    vectorsExtraInput[i] = Vector<double>.Build.Dense(sampleCountExtraInput - numberOfPointsToRemove);

                    data.Column(i).CopySubVectorTo(vectorsExtraInput[i], numberOfPointsToRemove, 0, sampleCountExtraInput - numberOfPointsToRemove);
                }

                // All columns were cut by the same amount, so the first one gives the new frame
                // count for every channel.
                sampleCountExtraInput = vectorsExtraInput[0].Count;

                WaveFormat waveFormatExtraInput = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, channelNumberExtraInput);
                WaveFileWriter writerExtraInput = new WaveFileWriter(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs - Reduced.wav", waveFormatExtraInput);
                buffer = new float[1];

                // Writes frame by frame and channel by channel, restoring the interleaved order
                // that the reader expects.
                for (int i = 0; i < sampleCountExtraInput; i++)
                {
                    for (int j = 0; j < channelNumberExtraInput; j++)
                    {
                        writerExtraInput.WriteSample((float)vectorsExtraInput[j][i]);
                    }
                }

                writerExtraInput.Close();
                writerExtraInput.Dispose();
                writerExtraInput = null;

                // The inputs file is deleted before the move because File.Move does not overwrite
                // an existing file.
                File.Delete(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                File.Move(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs - Reduced.wav", userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");

                // Removing the same number of points from the generated output signals to keep them synchronized with the inputs...
                for (int i = 0; i < generatorSignalResults.Length; i++)
                {
                    if (generatorSignalResults[i].result != "") // In case this is not empty, this means a signal has been generated...
                    {
                        // Unlike the inputs file, the generated file's own channel count is read
                        // and kept. The trimmed copy is always written as IEEE float at the device
                        // sample rate, whatever format the generator used.
                        var extraOutputReader = new WaveFileReader(generatorSignalResults[i].result);

                        var extraOutputSampleProvider = extraOutputReader.ToSampleProvider();
                        int channelNumberExtraOutput = extraOutputReader.WaveFormat.Channels;
                        int sampleCountExtraOutput = (int)(extraOutputReader.SampleCount);

                        float[] bufferExtraOutput = new float[channelNumberExtraOutput * sampleCountExtraOutput];
                        extraOutputSampleProvider.Read(bufferExtraOutput, 0, bufferExtraOutput.Length);

                        extraOutputReader.Close();
                        extraOutputReader.Dispose();
                        extraOutputReader = null;

                        Matrix<double> dataExtraOutput = Matrix<double>.Build.Dense(sampleCountExtraOutput, channelNumberExtraOutput);

                        for (int j = 0; j < bufferExtraOutput.Length; j++)
                        {
                            int column = (j % channelNumberExtraOutput);
                            int row = (int)(j / channelNumberExtraOutput);

                            dataExtraOutput[row, column] = bufferExtraOutput[j];
                        }

                        Vector<double>[] vectorsExtraOutput = new Vector<double>[channelNumberExtraOutput];

                        for (int j = 0; j < channelNumberExtraOutput; j++)
                        {
                            vectorsExtraOutput[j] = Vector<double>.Build.Dense(sampleCountExtraOutput - numberOfPointsToRemove);

                            dataExtraOutput.Column(j).CopySubVectorTo(vectorsExtraOutput[j], numberOfPointsToRemove, 0, sampleCountExtraOutput - numberOfPointsToRemove);
                        }

                        sampleCountExtraOutput = vectorsExtraOutput[0].Count;

                        WaveFormat waveFormatExtraOutput = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, channelNumberExtraOutput);
                        // The temporary name is made by replacing .wav in the path, so the path
                        // has to contain .wav for the temporary name to differ from the file being
                        // read.
                        WaveFileWriter writerExtraOutput = new WaveFileWriter(generatorSignalResults[i].result.Replace(".wav", " - Reduced.wav"), waveFormatExtraOutput);
                        bufferExtraOutput = new float[1];

                        for (int j = 0; j < sampleCountExtraOutput; j++)
                        {
                            for (int k = 0; k < channelNumberExtraOutput; k++)
                            {
                                writerExtraOutput.WriteSample((float)vectorsExtraOutput[k][j]);
                            }
                        }

                        writerExtraOutput.Close();
                        writerExtraOutput.Dispose();
                        writerExtraOutput = null;

                        // Same delete-then-move swap as for the inputs, leaving the trimmed signal
                        // under the path stored in result.
                        File.Delete(generatorSignalResults[i].result);
                        File.Move(generatorSignalResults[i].result.Replace(".wav", " - Reduced.wav"), generatorSignalResults[i].result);
                    }
                }
            }

            // From here on the inputs file is always processed, whether or not the settling time
            // was trimmed.
            Console.WriteLine("Removing input & output latencies (device characteristics) from inputs...");

            var inputsReader = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");

            var inputSampleProvider = inputsReader.ToSampleProvider();
            long sampleCountInputs = inputsReader.SampleCount;

            // Skipping InputLatency + OutputLatency frames removes the device round trip from the
            // start of the capture. The position is in bytes: 4 bytes per float sample times the
            // active input count per frame. Example: 2 inputs with latencies of 256 and 256
            // samples skip 4 * 2 * 512 = 4096 bytes.
            inputsReader.Position = 4 * activeInputs.Count * (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency);

            WaveFormat waveFormatInputs = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeInputs.Count);
            WaveFileWriter writerInputs = new WaveFileWriter(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs - Latencies removed.wav", waveFormatInputs);

            float[] bufferInputs;   // Contains one line i.e. a sample for all inputs...
            bufferInputs = new float[activeInputs.Count];

            // In order to keep the same number of samples between the inputs and the outputs and have something tidy...
            for (int j = 0; j < sampleCountInputs - (deviceCapabilities.InputLatency + deviceCapabilities.OutputLatency); j++)
            {
                // Reads one frame per pass. The loop bound subtracts the skipped frames, so
                // reading stops at the end of the data.
                inputSampleProvider.Read(bufferInputs, 0, activeInputs.Count);

                for (int k = 0; k < activeInputs.Count; k++)
                {
                    writerInputs.WriteSample(bufferInputs[k]);
                }
            }

            // The writer and reader are both closed before the swap, because the files cannot be
            // deleted or moved while they are open.
            writerInputs.Close();
            writerInputs.Dispose();
            writerInputs = null;

            inputsReader.Close();
            inputsReader.Dispose();
            inputsReader = null;

            // After this swap Step Sine Test - Inputs.wav holds the latency-trimmed capture that
            // both branches below read.
            File.Delete(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
            File.Move(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs - Latencies removed.wav", userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");

            // Removing potential input & reference latencies in the time domain (Part 1). Part 2 is after "Surfing" through available data and filling out the inputCorrection table.
            var inputsCorrection = new int[activeInputs.Count];

            // When set, each active input's delay is measured against a reference signal and
            // stored in inputsCorrection (indexed by position among active inputs) and in that
            // input channel's Latency. When not set, the else branch reads each channel's stored
            // Latency instead, so a value measured in an earlier run is reused.
            if (stepSineTestSettings.MeasureAndRemoveExtraLatency == true)
            {
                if (stepSineTestSettings.MeasurementModeType == MeasurementModeTypes.FRF || stepSineTestSettings.MeasurementModeType == MeasurementModeTypes.PhaseAssignedSpectra)
                {
                    Console.WriteLine("Calculating and removing latency between inputs and their associated reference channel");
                    Console.WriteLine("(or the first active output when no reference exists)...");
                }
                else
                {
                    Console.WriteLine("Calculating and removing latency between inputs and the first active output...");
                }

                // One reader and one sample provider serve every channel measured below. Each
                // measurement moves the reader's position before it reads.
                inputsReader = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                inputSampleProvider = inputsReader.ToSampleProvider();

                // counter walks the active inputs in the order they appear in activeChannels. It
                // is the column of that input in the interleaved file, the slot in
                // inputsCorrection and the index into activeInputsString, and it only advances
                // when an input has been measured.
                var counter = 0;

                // Three routes pick the reference: a cross channel whose reference is an output, a
                // cross channel whose reference is an input (resolved through RecursiveSearch),
                // or, with no cross channel for this position or no crossChannels at all, the
                // generated file of the first active output at index activeChannel.
                for (int i = 0; i < activeChannels.Count; i++)
                {
                    if (crossChannels != null)
                    {
                        // Cross channels are matched by Number, which is the position i in
                        // activeChannels.
                        if (crossChannels.Find(c => c.Number == i) != null)
                        {
                            var currentCrossChannel = crossChannels.Find(t => t.Number == i);
                            var currentRespChannelName = currentCrossChannel.RespChannelName;
                            var currentRefChannelName = currentCrossChannel.RefChannelName;

                            var currentResponseChannel = activeChannels.Find(c => c.ChannelName == currentRespChannelName);
                            var currentReferenceChannel = activeChannels.Find(c => c.ChannelName == currentRefChannelName);

                            // Output reference: ChannelNumber is 1-based, so ChannelNumber - 1
                            // indexes generatorSignalResults, which lines up with OutputChannels.
                            // A pair whose response is an output matches neither this branch nor
                            // the input-reference branch, and leaves counter unchanged.
                            if (currentResponseChannel.ChannelType == "input" && currentReferenceChannel.ChannelType == "output")
                            {
                                var outputsReader = new WaveFileReader(generatorSignalResults[currentReferenceChannel.ChannelNumber - 1].result);

                                var outputSampleProvider = outputsReader.ToSampleProvider();
                                // The shorter of the two files sets the usable length, so both
                                // buffers can be filled from data.
                                long sampleCount = Math.Min(inputsReader.SampleCount, outputsReader.SampleCount);
                                float[] bufferIn;
                                float[] bufferOut;

                                // seconds caps the amount of data given to the latency
                                // calculation. When the overlap is longer than seconds, a window
                                // of exactly that length is used; otherwise the whole overlap is
                                // used, trimmed to an even number of frames.
                                if (sampleCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    bufferIn = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    bufferOut = new float[seconds * (int)deviceCapabilities.SampleRate];

                                    // from is the frame where the last seconds-long stretch of the
                                    // generated file begins. Example: 480000 frames at 48000 Hz
                                    // with seconds = 2 gives from = 384000.
                                    long from = outputsReader.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);

                                    long sampleNumberToUseForMeasurement = from;

                                    // If the first active output's StartFrequency is below its
                                    // EndFrequency, the window is taken from the end of both
                                    // files; otherwise both readers start at 0. The same frame
                                    // number serves both files: the inputs offset is scaled by 4
                                    // bytes and the active input count per frame, the output
                                    // offset by 4 bytes per sample.
                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.EndFrequency)
                                    {
                                        inputsReader.Position = 4 * activeInputs.Count * sampleNumberToUseForMeasurement;
                                        outputsReader.Position = 4 * from;
                                    }
                                    else
                                    {
                                        inputsReader.Position = 0;
                                        outputsReader.Position = 0;
                                    }
                                }
                                else
                                {
                                    // In the short case the length is made even, so an overlap of
                                    // 9999 frames becomes 9998.
                                    if (sampleCount % 2 != 0)
                                    {
                                        bufferIn = new float[activeInputs.Count * (sampleCount - 1)];
                                        bufferOut = new float[(sampleCount - 1)];
                                    }
                                    else
                                    {
                                        bufferIn = new float[activeInputs.Count * sampleCount];
                                        bufferOut = new float[sampleCount];
                                    }

                                    inputsReader.Position = 0;
                                    outputsReader.Position = 0;
                                }

                                // The inputs buffer holds every active input interleaved; only
                                // column counter is kept below.
                                inputSampleProvider.Read(bufferIn, 0, bufferIn.Length);
                                outputSampleProvider.Read(bufferOut, 0, bufferOut.Length);

                                outputsReader.Close();
                                outputsReader.Dispose();
                                outputsReader = null;

                                // Extracting the right vector / matrix from the different cases...
                                var xIn = Vector<double>.Build.Dense(bufferOut.Length);
                                var yIn = Vector<double>.Build.Dense(bufferOut.Length);

                                // Copies column counter of the interleaved inputs into xIn. With 3
                                // inputs and counter 1 the values come from indices 1, 4, 7 and so
                                // on, stored at rows 0, 1, 2.
                                for (int j = 0; j < bufferIn.Length; j++)
                                {
                                    var column = j % (activeInputs.Count);
                                    var row = (int)(j / activeInputs.Count);

                                    if (column == counter)
                                        xIn[row] = bufferIn[j];
                                }

                                // yIn is the generated reference signal, sample for sample, at the
                                // same length as xIn.
                                for (int j = 0; j < bufferOut.Length; j++)
                                {
                                    yIn[j] = bufferOut[j];
                                }

                                // CalculateInputChannelLatency takes the recorded input and the
                                // generated reference and returns a sample count. That count
                                // becomes the number of leading samples dropped from this input in
                                // Part 2.
                                inputsCorrection[counter] = CalculateInputChannelLatency(xIn, yIn);

                                // Forces a collection once the large temporary buffers of this
                                // measurement are no longer used.
                                GC.Collect();

                                Console.WriteLine("Latency for " + currentResponseChannel.ChannelName + " / " + currentReferenceChannel.ChannelName + " (samples): " + inputsCorrection[counter]);

                                // activeInputsString lists 1-based input keys separated by commas.
                                // Entry counter names the physical input, so an entry of " 3"
                                // trims to 3 and InputChannels[2] receives the latency.
                                var activeInputKeyResponseChannel = int.Parse(activeInputsString.Split(',')[counter].Trim());
                                InputChannels[activeInputKeyResponseChannel - 1].Latency = inputsCorrection[counter];
                                counter++;
                            }

                            // Input reference: RecursiveSearch is given the reference name, and
                            // the channel it returns replaces the reference. Its Id, rather than
                            // ChannelNumber - 1, then indexes generatorSignalResults. The rest
                            // mirrors the output-reference branch, and the log line reports the
                            // resolved reference's name.
                            if (currentResponseChannel.ChannelType == "input" && currentReferenceChannel.ChannelType == "input")
                            {
                                currentReferenceChannel = RecursiveSearch(activeChannels, crossChannels, currentRefChannelName);
                                currentRefChannelName = currentReferenceChannel.ChannelName;

                                // From here to the end of this branch the window choice, read,
                                // column extraction and storage match the output-reference branch
                                // step for step.
                                var outputsReader = new WaveFileReader(generatorSignalResults[currentReferenceChannel.Id].result);

                                var outputSampleProvider = outputsReader.ToSampleProvider();
                                long sampleCount = Math.Min(inputsReader.SampleCount, outputsReader.SampleCount);
                                float[] bufferIn;
                                float[] bufferOut;

                                if (sampleCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    bufferIn = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    bufferOut = new float[seconds * (int)deviceCapabilities.SampleRate];

                                    long from = outputsReader.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);

                                    long sampleNumberToUseForMeasurement = from;

                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.EndFrequency)
                                    {
                                        inputsReader.Position = 4 * activeInputs.Count * sampleNumberToUseForMeasurement;
                                        outputsReader.Position = 4 * from;
                                    }
                                    else
                                    {
                                        inputsReader.Position = 0;
                                        outputsReader.Position = 0;
                                    }
                                }
                                else
                                {
                                    if (sampleCount % 2 != 0)
                                    {
                                        bufferIn = new float[activeInputs.Count * (sampleCount - 1)];
                                        bufferOut = new float[(sampleCount - 1)];
                                    }
                                    else
                                    {
                                        bufferIn = new float[activeInputs.Count * sampleCount];
                                        bufferOut = new float[sampleCount];
                                    }

                                    inputsReader.Position = 0;
                                    outputsReader.Position = 0;
                                }

                                inputSampleProvider.Read(bufferIn, 0, bufferIn.Length);
                                outputSampleProvider.Read(bufferOut, 0, bufferOut.Length);

                                outputsReader.Close();
                                outputsReader.Dispose();
                                outputsReader = null;

                                // Extracting the right vector / matrix from the different cases...
                                var xIn = Vector<double>.Build.Dense(bufferOut.Length);
                                var yIn = Vector<double>.Build.Dense(bufferOut.Length);

                                for (int j = 0; j < bufferIn.Length; j++)
                                {
                                    var column = j % (activeInputs.Count);
                                    var row = (int)(j / activeInputs.Count);

                                    if (column == counter)
                                        xIn[row] = bufferIn[j];
                                }

                                for (int j = 0; j < bufferOut.Length; j++)
                                {
                                    yIn[j] = bufferOut[j];
                                }

                                // Same measurement as in the output-reference branch, so the
                                // latency is taken relative to the resolved generated signal.
                                inputsCorrection[counter] = CalculateInputChannelLatency(xIn, yIn);

                                GC.Collect();

                                Console.WriteLine("Latency for " + currentResponseChannel.ChannelName + " / " + currentReferenceChannel.ChannelName + " (samples): " + inputsCorrection[counter]);

                                var activeInputKeyResponseChannel = int.Parse(activeInputsString.Split(',')[counter].Trim());
                                InputChannels[activeInputKeyResponseChannel - 1].Latency = inputsCorrection[counter];
                                counter++;
                            }
                        }
                        else
                        {
                            // No cross channel at this position: an input is measured against the
                            // generated file of the first active output, whatever the measurement
                            // mode. Outputs at this position are skipped and leave counter
                            // unchanged.
                            var currentActiveChannel = activeChannels[i];

                            if (currentActiveChannel.ChannelType == "input")
                            {
                                var outputsReader = new WaveFileReader(generatorSignalResults[activeChannel].result);

                                var outputSampleProvider = outputsReader.ToSampleProvider();
                                long sampleCount = Math.Min(inputsReader.SampleCount, outputsReader.SampleCount);
                                float[] bufferIn;
                                float[] bufferOut;

                                if (sampleCount / deviceCapabilities.SampleRate > seconds)
                                {
                                    bufferIn = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                    bufferOut = new float[seconds * (int)deviceCapabilities.SampleRate];

                                    long from = outputsReader.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);

                                    long sampleNumberToUseForMeasurement = from;

                                    if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.EndFrequency)
                                    {
                                        inputsReader.Position = 4 * activeInputs.Count * sampleNumberToUseForMeasurement;
                                        outputsReader.Position = 4 * from;
                                    }
                                    else
                                    {
                                        inputsReader.Position = 0;
                                        outputsReader.Position = 0;
                                    }
                                }
                                else
                                {
                                    if (sampleCount % 2 != 0)
                                    {
                                        bufferIn = new float[activeInputs.Count * (sampleCount - 1)];
                                        bufferOut = new float[(sampleCount - 1)];
                                    }
                                    else
                                    {
                                        bufferIn = new float[activeInputs.Count * sampleCount];
                                        bufferOut = new float[sampleCount];
                                    }

                                    inputsReader.Position = 0;
                                    outputsReader.Position = 0;
                                }

                                inputSampleProvider.Read(bufferIn, 0, bufferIn.Length);
                                outputSampleProvider.Read(bufferOut, 0, bufferOut.Length);

                                outputsReader.Close();
                                outputsReader.Dispose();
                                outputsReader = null;

                                // Extracting the right vector / matrix from the different cases...
                                var xIn = Vector<double>.Build.Dense(bufferOut.Length);
                                var yIn = Vector<double>.Build.Dense(bufferOut.Length);

                                for (int j = 0; j < bufferIn.Length; j++)
                                {
                                    var column = j % (activeInputs.Count);
                                    var row = (int)(j / activeInputs.Count);

                                    if (column == counter)
                                        xIn[row] = bufferIn[j];
                                }

                                for (int j = 0; j < bufferOut.Length; j++)
                                {
                                    yIn[j] = bufferOut[j];
                                }

                                inputsCorrection[counter] = CalculateInputChannelLatency(xIn, yIn);

                                GC.Collect();

                                // The log names activeOutputs.ElementAt(0).Value as the reference,
                                // while the data came from generatorSignalResults[activeChannel].
                                Console.WriteLine("Latency for " + currentActiveChannel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + inputsCorrection[counter]);

                                var activeInputKeyResponseChannel = int.Parse(activeInputsString.Split(',')[counter].Trim());
                                InputChannels[activeInputKeyResponseChannel - 1].Latency = inputsCorrection[counter];
                                counter++;
                            }
                        }
                    }
                    else
                    {
                        // When crossChannels is null, every active input follows this route,
                        // measured against the first active output.
                        var currentActiveChannel = activeChannels[i];

                        if (currentActiveChannel.ChannelType == "input")
                        {
                            var outputsReader = new WaveFileReader(generatorSignalResults[activeChannel].result);

                            var outputSampleProvider = outputsReader.ToSampleProvider();
                            long sampleCount = Math.Min(inputsReader.SampleCount, outputsReader.SampleCount);
                            float[] bufferIn;
                            float[] bufferOut;

                            if (sampleCount / deviceCapabilities.SampleRate > seconds)
                            {
                                bufferIn = new float[activeInputs.Count * seconds * (int)deviceCapabilities.SampleRate];
                                bufferOut = new float[seconds * (int)deviceCapabilities.SampleRate];

                                long from = outputsReader.SampleCount - (long)(deviceCapabilities.SampleRate * seconds);

                                long sampleNumberToUseForMeasurement = from;

                                if (OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.StartFrequency < OutputChannels[activeOutputs.ElementAt(0).Key - 1].StepSine.EndFrequency)
                                {
                                    inputsReader.Position = 4 * activeInputs.Count * sampleNumberToUseForMeasurement;
                                    outputsReader.Position = 4 * from;
                                }
                                else
                                {
                                    inputsReader.Position = 0;
                                    outputsReader.Position = 0;
                                }
                            }
                            else
                            {
                                if (sampleCount % 2 != 0)
                                {
                                    bufferIn = new float[activeInputs.Count * (sampleCount - 1)];
                                    bufferOut = new float[(sampleCount - 1)];
                                }
                                else
                                {
                                    bufferIn = new float[activeInputs.Count * sampleCount];
                                    bufferOut = new float[sampleCount];
                                }

                                inputsReader.Position = 0;
                                outputsReader.Position = 0;
                            }

                            inputSampleProvider.Read(bufferIn, 0, bufferIn.Length);
                            outputSampleProvider.Read(bufferOut, 0, bufferOut.Length);

                            outputsReader.Close();
                            outputsReader.Dispose();
                            outputsReader = null;

                            // Extracting the right vector / matrix from the different cases...
                            var xIn = Vector<double>.Build.Dense(bufferOut.Length);
                            var yIn = Vector<double>.Build.Dense(bufferOut.Length);

                            for (int j = 0; j < bufferIn.Length; j++)
                            {
                                var column = j % (activeInputs.Count);
                                var row = (int)(j / activeInputs.Count);

                                if (column == counter)
                                    xIn[row] = bufferIn[j];
                            }

                            for (int j = 0; j < bufferOut.Length; j++)
                            {
                                yIn[j] = bufferOut[j];
                            }

                            inputsCorrection[counter] = CalculateInputChannelLatency(xIn, yIn);

                            GC.Collect();

                            Console.WriteLine("Latency for " + currentActiveChannel.ChannelName + " / " + activeOutputs.ElementAt(0).Value + " (samples): " + inputsCorrection[counter]);

                            var activeInputKeyResponseChannel = int.Parse(activeInputsString.Split(',')[counter].Trim());
                            InputChannels[activeInputKeyResponseChannel - 1].Latency = inputsCorrection[counter];
                            counter++;
                        }
                    }
                }

                // The shared reader is released after the last measurement, and the file is
                // reopened just below to load it whole for Part 2.
                inputsReader.Close();
                inputsReader.Dispose();
                inputsReader = null;

                Console.WriteLine();

                inputsReader = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                inputSampleProvider = inputsReader.ToSampleProvider();

                // Part 2: the full inputs file becomes a frames-by-inputs matrix so each column
                // can be shifted by its own latency.
                int inputsSampleCount = (int)inputsReader.SampleCount;

                bufferInputs = new float[activeInputs.Count * inputsSampleCount];
                inputSampleProvider.Read(bufferInputs, 0, bufferInputs.Length);

                inputsReader.Close();
                inputsReader.Dispose();
                inputsReader = null;

                Matrix<double> inputMatrix = Matrix<double>.Build.Dense(inputsSampleCount, activeInputs.Count);

                for (int i = 0; i < bufferInputs.Length; i++)
                {
                    var column = i % (activeInputs.Count);
                    var row = (int)(i / activeInputs.Count);

                    inputMatrix[row, column] = bufferInputs[i];
                }

                var inputVector = new Vector<double>[activeInputs.Count];
                for (int i = 0; i < activeInputs.Count; i++)
                {
                    // Input i drops inputsCorrection[i] leading samples, which moves its response
                    // earlier to line up with its reference. Example: 100000 frames and a latency
                    // of 37 keep 99963 samples, starting at frame 37.
                    inputVector[i] = Vector<double>.Build.Dense(inputsSampleCount - inputsCorrection[i]);

                    inputMatrix.Column(i).CopySubVectorTo(inputVector[i], inputsCorrection[i], 0, inputsSampleCount - inputsCorrection[i]);
                }

                // The inputs now differ in length, so the shortest one sets the common frame
                // count.
                sampleCountInputs = inputVector[0].Count;
                for (int i = 1; i < activeInputs.Count; i++)
                {
                    sampleCountInputs = Math.Min(sampleCountInputs, (long)inputVector[i].Count);
                }

                var wavSources = new WaveFileReader[OutputChannels.Count];
                var wavProviders = new ISampleProvider[OutputChannels.Count];

                // Concatenate inputs and all outputs in one wav file...

                Console.WriteLine("Concatenating inputs & outputs in the same file...");


                // Generated outputs are opened in OutputChannels order. The common length also
                // shrinks to the shortest output, so every written frame has data for every
                // channel.
                for (int i = 0; i < generatorSignalResults.Length; i++)
                {
                    if (generatorSignalResults[i].result != "")
                    {
                        wavSources[i] = new WaveFileReader(generatorSignalResults[i].result);
                        wavProviders[i] = wavSources[i].ToSampleProvider();

                        sampleCountInputs = Math.Min(sampleCountInputs, wavSources[i].SampleCount);

                        wavSources[i].Position = 0;
                    }
                }

                // The combined file has activeChannels.Count channels, which matches one column
                // per non-empty generator result plus one per active input, in that order.
                WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                WaveFileWriter writer = new WaveFileWriter(userAppDataPath + "\\Working Data\\Step Sine Test - Concatenation.wav", waveFormat);

                float[] bufferOutput;   // One sample at a time from each output...
                bufferOutput = new float[1];

                // Each frame writes the outputs first, in generator order, then the inputs in
                // active-input order. H, the distortion matrices and every export below rely on
                // this column order.
                for (int i = 0; i < sampleCountInputs; i++)
                {
                    for (int j = 0; j < generatorSignalResults.Length; j++)
                    {
                        if (generatorSignalResults[j].result != "")
                        {
                            wavProviders[j].Read(bufferOutput, 0, 1);
                            // Outputs are scaled from normalised samples to physical units by VMax
                            // times Sensitivity. Example: a sample of 0.5 with VMax 10 and
                            // Sensitivity 2 is written as 10.
                            writer.WriteSample(bufferOutput[0] * (float)(OutputChannels[j].VMax * OutputChannels[j].Sensitivity));
                        }
                    }

                    for (int j = 0; j < activeInputs.Count; j++)
                    {
                        writer.WriteSample((float)inputVector[j][i]);
                    }
                }

                writer.Close();
                writer.Dispose();
                writer = null;

                // Releases every output reader opened for the concatenation; empty results were
                // never opened and are skipped.
                for (int i = 0; i < generatorSignalResults.Length; i++)
                {
                    if (generatorSignalResults[i].result != "")
                    {
                        wavSources[i].Close();
                        wavSources[i].Dispose();
                        wavSources[i] = null;
                    }
                }
                wavSources = null;
            }
            else
            {
                // Without measurement, each input is shifted by the Latency already stored on its
                // InputChannels entry, looked up through activeInputsString in active-input order.
                Console.WriteLine("Reading and removing latency from inputs...");

                var inputsCorrectionFromDeviceCapabilities = new int[activeInputs.Count];

                for (int i = 0; i < activeInputs.Count; i++)
                {
                    var activeInputKey = int.Parse(activeInputsString.Split(',')[i].Trim());
                    // A key of k reads InputChannels[k - 1], the same mapping used when latencies
                    // are measured and stored.
                    inputsCorrectionFromDeviceCapabilities[i] = InputChannels[activeInputKey - 1].Latency;
                }

                inputsReader = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");
                inputSampleProvider = inputsReader.ToSampleProvider();

                int sampleCount = (int)inputsReader.SampleCount;

                bufferInputs = new float[activeInputs.Count * sampleCount];
                inputSampleProvider.Read(bufferInputs, 0, bufferInputs.Length);

                inputsReader.Close();
                inputsReader.Dispose();
                inputsReader = null;

                Matrix<double> inputMatrix = Matrix<double>.Build.Dense(sampleCount, activeInputs.Count);

                for (int i = 0; i < bufferInputs.Length; i++)
                {
                    var column = i % (activeInputs.Count);
                    var row = (int)(i / activeInputs.Count);

                    inputMatrix[row, column] = bufferInputs[i];
                }

                var inputVector = new Vector<double>[activeInputs.Count];
                for (int i = 0; i < activeInputs.Count; i++)
                {
                    // Same per-column shift as the measured branch, using the stored latencies.
                    inputVector[i] = Vector<double>.Build.Dense(sampleCount - inputsCorrectionFromDeviceCapabilities[i]);

                    inputMatrix.Column(i).CopySubVectorTo(inputVector[i], inputsCorrectionFromDeviceCapabilities[i], 0, sampleCount - inputsCorrectionFromDeviceCapabilities[i]);
                }

                // Shortest shifted input sets the common frame count, as in the measured branch.
                sampleCountInputs = inputVector[0].Count;
                for (int i = 1; i < activeInputs.Count; i++)
                {
                    sampleCountInputs = Math.Min(sampleCountInputs, (long)inputVector[i].Count);
                }

                var wavSources = new WaveFileReader[OutputChannels.Count];
                var wavProviders = new ISampleProvider[OutputChannels.Count];

                // Concatenate inputs and all outputs in one wav file...

                Console.WriteLine("Concatenating inputs & outputs in the same file...");

                for (int i = 0; i < generatorSignalResults.Length; i++)
                {
                    if (generatorSignalResults[i].result != "")
                    {
                        wavSources[i] = new WaveFileReader(generatorSignalResults[i].result);
                        wavProviders[i] = wavSources[i].ToSampleProvider();

                        sampleCountInputs = Math.Min(sampleCountInputs, wavSources[i].SampleCount);
                    }
                }

                // Positions are reset in a separate pass; the outcome matches the measured branch,
                // where the reset happens in the opening loop.
                for (int i = 0; i < generatorSignalResults.Length; i++)
                {
                    if (generatorSignalResults[i].result != "")
                    {
                        wavSources[i].Position = 0;
                    }
                }

                WaveFormat waveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)deviceCapabilities.SampleRate, activeChannels.Count);
                WaveFileWriter writer = new WaveFileWriter(userAppDataPath + "\\Working Data\\Step Sine Test - Concatenation.wav", waveFormat);

                float[] bufferOutput;   // One sample at a time from each output...
                bufferOutput = new float[1];

                for (int i = 0; i < sampleCountInputs; i++)
                {
                    for (int j = 0; j < generatorSignalResults.Length; j++)
                    {
                        if (generatorSignalResults[j].result != "")
                        {
                            wavProviders[j].Read(bufferOutput, 0, 1);
                            // Same frame layout as the measured branch: scaled outputs first, then
                            // the shifted inputs.
                            writer.WriteSample(bufferOutput[0] * (float)(OutputChannels[j].VMax * OutputChannels[j].Sensitivity));
                        }
                    }

                    for (int j = 0; j < activeInputs.Count; j++)
                    {
                        writer.WriteSample((float)inputVector[j][i]);
                    }
                }

                writer.Close();
                writer.Dispose();
                writer = null;

                for (int i = 0; i < generatorSignalResults.Length; i++)
                {
                    if (generatorSignalResults[i].result != "")
                    {
                        wavSources[i].Close();
                        wavSources[i].Dispose();
                        wavSources[i] = null;
                    }
                }
            }

            // The separate inputs file is no longer needed. Any Outputs and Inputs file left from
            // an earlier run is deleted so the concatenation can be moved into its place.
            File.Delete(userAppDataPath + "\\Working Data\\Step Sine Test - Inputs.wav");

            File.Delete(userAppDataPath + "\\Working Data\\Step Sine Test - Outputs and Inputs.wav");
            File.Move(userAppDataPath + "\\Working Data\\Step Sine Test - Concatenation.wav", userAppDataPath + "\\Working Data\\Step Sine Test - Outputs and Inputs.wav");

            // The frequency-step analysis reads this combined file. The reader stays open until
            // the distortion totals are computed and is closed before the export.
            var outputReader = new WaveFileReader(userAppDataPath + "\\Working Data\\Step Sine Test - Outputs and Inputs.wav");
            var outputsAndInputsSampleProvider = outputReader.ToSampleProvider();
            long sampleCountIO = outputReader.SampleCount;

            FrequencyProfile fp = null;

            // The frequency profile is stored next to the first active output's generated file,
            // under the name made by replacing .wav with " - Frequency Profile.xml". Its
            // FrequencySteps give each step's frequency and the sample range it occupies. When the
            // file does not exist, fp stays null.
            if (File.Exists(generatorSignalResults[activeChannel].result.Replace(".wav", " - Frequency Profile.xml")))
            {
                var deserializer = new XmlSerializer(typeof(FrequencyProfile));
                using (var textReader = new StreamReader(generatorSignalResults[activeChannel].result.Replace(".wav", " - Frequency Profile.xml")))
                {
                    fp = deserializer.Deserialize(textReader) as FrequencyProfile;
                }
            }

            string textComputingDistortion = "Calculating Harmonic Spectra...";

            // Rub & Buzz alone keeps the plain "Harmonic Spectra" text, since only the THD branch
            // looks at CalculateRubAndBuzz.
            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
            {
                if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
                {
                    textComputingDistortion = "Calculating Harmonic Spectra, THD Harmonics and Rub & Buzz Harmonics...";
                }
                else
                {
                    textComputingDistortion = "Calculating Harmonic Spectra and THD Harmonics...";
                }
            }

            Console.WriteLine(textComputingDistortion);

            // Computing...

            var f = new double[fp.FrequencySteps.Count];
            // H has one complex fundamental amplitude per step (row) and channel (column), with
            // columns in the combined file's order: outputs, then inputs. f receives each step's
            // frequency in the loop below.
            var H = Matrix<Complex>.Build.Dense(fp.FrequencySteps.Count, activeChannels.Count);

            // The distortion arrays stay null unless their analysis is enabled, and every later
            // use of them is guarded by the same flag.
            var HTHD = (Matrix<Complex>[])null;
            var HRubAndBuzz = (Matrix<Complex>[])null;

            var THD = (Matrix<double>)null;
            var THDPrct = (Matrix<double>)null;

            var TotalDistortionRubAndBuzz = (Matrix<double>)null;
            var TotalDistortionPrctRubAndBuzz = (Matrix<double>)null;

            var vectorSum = (Matrix<double>)null;
            var vectorSumRubAndBuzz = (Matrix<double>)null;

            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
            {
                // One matrix per harmonic order, each shaped like H. HTHD[i] holds the amplitudes
                // for order harmonicsTHD[i].
                HTHD = new Matrix<Complex>[harmonicsTHD.Count];

                for (int i = 0; i < harmonicsTHD.Count; i++)
                {
                    HTHD[i] = Matrix<Complex>.Build.Dense(fp.FrequencySteps.Count, activeChannels.Count);
                }

                // THD holds Total Distortion in the amplitude unit, THDPrct the percentage, both
                // steps by channels.
                THD = Matrix<double>.Build.Dense(fp.FrequencySteps.Count, activeChannels.Count);
                THDPrct = Matrix<double>.Build.Dense(fp.FrequencySteps.Count, activeChannels.Count);

                vectorSum = Matrix<double>.Build.Dense(fp.FrequencySteps.Count, activeChannels.Count);
            }

            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
            {
                HRubAndBuzz = new Matrix<Complex>[harmonicsRubAndBuzz.Count];

                for (int i = 0; i < harmonicsRubAndBuzz.Count; i++)
                {
                    HRubAndBuzz[i] = Matrix<Complex>.Build.Dense(fp.FrequencySteps.Count, activeChannels.Count);
                }

                TotalDistortionRubAndBuzz = Matrix<double>.Build.Dense(fp.FrequencySteps.Count, activeChannels.Count);
                TotalDistortionPrctRubAndBuzz = Matrix<double>.Build.Dense(fp.FrequencySteps.Count, activeChannels.Count);
                vectorSumRubAndBuzz = Matrix<double>.Build.Dense(fp.FrequencySteps.Count, activeChannels.Count);
            }

            // For each step, L frames starting at SampleStart are read from the combined file, and
            // sine components are fitted by least squares at the step frequency, and at its
            // harmonics when distortion is requested.
            for (int k = 0; k < fp.FrequencySteps.Count; k++)
            {
                var freqStep = fp.FrequencySteps[k];

                f[k] = freqStep.Frequency;

                // The carriage return and the trailing spaces overwrite the previous progress
                // text, including any longer earlier line.
                Console.Write("\rFrequency: " + f[k].ToString("0.000") + " Hz - Step " + (k + 1) + "/" + fp.FrequencySteps.Count + "                                         ");

                var L = 0;
                if (k == fp.FrequencySteps.Count - 1)
                {
                    // The last step runs to the end of the file minus one period and one sample,
                    // rather than to SampleEnd. Example: 100000 frames, SampleStart 90000,
                    // SampleRate 48000 and f = 1000 Hz give 48 samples per period, so L = 100000 -
                    // 90000 - 48 - 1 = 9951, which the even rule below turns into 9950.
                    L = (int)sampleCountIO - freqStep.SampleStart - (int)(deviceCapabilities.SampleRate / f[k]) - 1;
                }
                else
                {
                    // Other steps use the inclusive range from the profile: SampleStart 1000 and
                    // SampleEnd 1999 give L = 1000.
                    L = freqStep.SampleEnd - freqStep.SampleStart + 1;
                }

                // Making sure that this number of samples is ALWAYS an even one.
                if (L % 2 != 0) L--;

                // A step with no usable samples leaves its row of H, and of every harmonic matrix,
                // at zero.
                if (L > 0)
                {
                    var X = Matrix<double>.Build.Dense(L, activeChannels.Count);
                    var bufferOutput = new float[(int)activeChannels.Count * L];

                    // Byte offset of the step in the combined float file: 4 bytes times the
                    // channel count per frame. Example: 6 channels and SampleStart 1000 give
                    // 24000.
                    outputReader.Position = 4 * activeChannels.Count * freqStep.SampleStart;

                    outputsAndInputsSampleProvider.Read(bufferOutput, 0, (int)activeChannels.Count * L);

                    // Reshapes the interleaved step data into L rows by channel columns, so each
                    // column is one channel's signal for this step.
                    for (int i = 0; i < (int)activeChannels.Count * L; i++)
                    {
                        var column = i % (int)activeChannels.Count;
                        var row = (int)(i / activeChannels.Count);

                        X[row, column] = bufferOutput[i];
                    }

                    // Without distortion analysis only the fundamental is fitted, and the harmonic
                    // matrices stay null.
                    if (!stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD && !stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
                    {
                        var M = Matrix<double>.Build.Dense(L, 2);
                        var A = Matrix<double>.Build.Dense(2, 1);

                        for (int i = 0; i < L; i++)
                        {
                            // M has one cosine and one sine column at f[k]. Time i / SampleRate
                            // restarts at 0 for every step, so each fitted phase is relative to
                            // the step's first sample, and it is the same for every channel.
                            M[i, 0] = Math.Cos(2 * Math.PI * f[k] * i / deviceCapabilities.SampleRate);
                            M[i, 1] = Math.Sin(2 * Math.PI * f[k] * i / deviceCapabilities.SampleRate);
                        }

                        for (int i = 0; i < activeChannels.Count; i++)
                        {
                            // Normal-equation least squares: A = inverse(Mᵀ M) Mᵀ x gives the
                            // cosine weight a and sine weight b that best fit the channel, stored
                            // as H = a + i·b. Example: for x(t) = 2·cos(ωt) + 1·sin(ωt) over whole
                            // periods, A is [2, 1] and H is 2 + 1i.
                            A = M.Transpose().Multiply(M).Inverse().Multiply(M.Transpose().Multiply(X.Column(i).ToColumnMatrix()));
                            H[k, i] = new Complex(A[0, 0], A[1, 0]);
                        }
                    }
                    else
                    {
                        // The distortion path repeats the fundamental fit first, so H is filled
                        // the same way whichever path is taken.
                        var M = Matrix<double>.Build.Dense(L, 2);
                        var A = Matrix<double>.Build.Dense(2, 1);

                        for (int i = 0; i < L; i++)
                        {
                            M[i, 0] = Math.Cos(2 * Math.PI * f[k] * i / deviceCapabilities.SampleRate);
                            M[i, 1] = Math.Sin(2 * Math.PI * f[k] * i / deviceCapabilities.SampleRate);
                        }

                        for (int i = 0; i < activeChannels.Count; i++)
                        {
                            A = M.Transpose().Multiply(M).Inverse().Multiply(M.Transpose().Multiply(X.Column(i).ToColumnMatrix()));
                            H[k, i] = new Complex(A[0, 0], A[1, 0]);
                        }

                        if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
                        {
                            // Only orders at or below SampleRate / 2.4 are fitted. At 48000 Hz
                            // that limit is 20000 Hz, so with f = 5000 Hz the orders 1 to 4 are
                            // kept and 5 is dropped.
                            var nHarm = new List<double>();

                            for (int i = 0; i < harmonicsTHD.Count; i++)
                            {
                                if (harmonicsTHD[i] * f[k] <= deviceCapabilities.SampleRate / 2.4)
                                {
                                    nHarm.Add(harmonicsTHD[i]);
                                }
                            }

                            // M gets one cosine and one sine column per kept order, and all are
                            // fitted together, so each amplitude is estimated with the other
                            // orders in the model.
                            M = Matrix<double>.Build.Dense(L, 2 * nHarm.Count);
                            A = Matrix<double>.Build.Dense(2 * nHarm.Count, 1);

                            for (int i = 0; i < L; i++)
                            {
                                for (int j = 0; j < nHarm.Count; j++)
                                {
                                    M[i, 2 * j] = Math.Cos(2 * Math.PI * nHarm[j] * f[k] * i / deviceCapabilities.SampleRate);
                                    M[i, 2 * j + 1] = Math.Sin(2 * Math.PI * nHarm[j] * f[k] * i / deviceCapabilities.SampleRate);
                                }
                            }

                            for (int i = 0; i < activeChannels.Count; i++)
                            {
                                A = M.Transpose().Multiply(M).Inverse().Multiply(M.Transpose().Multiply(X.Column(i).ToColumnMatrix()));

                                // Orders above the limit get 0. A holds two rows per kept order in
                                // nHarm order and is read at 2*j with j indexing harmonicsTHD;
                                // these line up when the kept orders come first in harmonicsTHD,
                                // as they do in an ascending list.
                                for (int j = 0; j < harmonicsTHD.Count; j++)
                                {
                                    if (harmonicsTHD[j] * f[k] > deviceCapabilities.SampleRate / 2.4)
                                    {
                                        HTHD[j][k, i] = new Complex(0, 0);
                                    }
                                    else
                                    {
                                        HTHD[j][k, i] = new Complex(A[2 * j, 0], A[2 * j + 1, 0]);
                                    }
                                }
                            }
                        }

                        // Same fit for the Rub & Buzz orders, with its own limit check and its own
                        // set of matrices.
                        if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
                        {
                            var nHarm = new List<double>();

                            for (int i = 0; i < harmonicsRubAndBuzz.Count; i++)
                            {
                                if (harmonicsRubAndBuzz[i] * f[k] <= deviceCapabilities.SampleRate / 2.4)
                                {
                                    nHarm.Add(harmonicsRubAndBuzz[i]);
                                }
                            }

                            M = Matrix<double>.Build.Dense(L, 2 * nHarm.Count);
                            A = Matrix<double>.Build.Dense(2 * nHarm.Count, 1);

                            for (int i = 0; i < L; i++)
                            {
                                for (int j = 0; j < nHarm.Count; j++)
                                {
                                    M[i, 2 * j] = Math.Cos(2 * Math.PI * nHarm[j] * f[k] * i / deviceCapabilities.SampleRate);
                                    M[i, 2 * j + 1] = Math.Sin(2 * Math.PI * nHarm[j] * f[k] * i / deviceCapabilities.SampleRate);
                                }
                            }

                            for (int i = 0; i < activeChannels.Count; i++)
                            {
                                A = M.Transpose().Multiply(M).Inverse().Multiply(M.Transpose().Multiply(X.Column(i).ToColumnMatrix()));

                                for (int j = 0; j < harmonicsRubAndBuzz.Count; j++)
                                {
                                    if (harmonicsRubAndBuzz[j] * f[k] > deviceCapabilities.SampleRate / 2.4)
                                    {
                                        HRubAndBuzz[j][k, i] = new Complex(0, 0);
                                    }
                                    else
                                    {
                                        HRubAndBuzz[j][k, i] = new Complex(A[2 * j, 0], A[2 * j + 1, 0]);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Console.WriteLine("");

            // THD per step and channel: the auto-spectrum values of every order except element 0
            // are summed, the square root of that sum is Total Distortion, and the percentage
            // divides it by the square root of the fundamental value plus the sum.
            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
            {
                Console.WriteLine("Calculating THD...");

                for (int i = 0; i < fp.FrequencySteps.Count; i++)
                {
                    for (int j = 0; j < activeChannels.Count; j++)
                    {
                        for (int k = 1; k < harmonicsTHD.Count; k++) // Starting with one in order to skip the fundamental... Begins with one because the array is zero based...
                        {
                            // CalculateBasedOnHarmonic is applied to a whole column and only
                            // element i is kept, so the full column is recomputed for every step
                            // and channel.
                            THD[i, j] = THD[i, j] + AutoSpectrum.CalculateBasedOnHarmonic(HTHD[k].Column(j))[i];
                        }

                        // A zero sum is left as it is, and the square root is taken only for
                        // non-zero sums.
                        if (THD[i, j] != 0)
                            THD[i, j] = Math.Sqrt(THD[i, j]);

                        // Example: a fundamental value of 1 and harmonic values summing to 0.01
                        // give THD = 0.1 and 100 * 0.1 / sqrt(1.01) ≈ 9.95 %.
                        THDPrct[i, j] = 100 * THD[i, j] / Math.Sqrt(AutoSpectrum.CalculateBasedOnHarmonic(HTHD[0].Column(j))[i] + Math.Pow(THD[i, j], 2));
                    }
                }
            }

            // Rub & Buzz totals use the same formulas as THD, applied to the Rub & Buzz orders and
            // matrices.
            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
            {
                Console.WriteLine("Calculating Rub & Buzz...");

                for (int k = 0; k < fp.FrequencySteps.Count; k++)
                {
                    for (int i = 0; i < activeChannels.Count; i++)
                    {
                        for (int j = 1; j < harmonicsRubAndBuzz.Count; j++) // Starting with one in order to skip the fundamental... Begins with one because the array is zero based...
                        {
                            TotalDistortionRubAndBuzz[k, i] = TotalDistortionRubAndBuzz[k, i] + AutoSpectrum.CalculateBasedOnHarmonic(HRubAndBuzz[j].Column(i))[k];
                        }

                        if (TotalDistortionRubAndBuzz[k, i] != 0)
                            TotalDistortionRubAndBuzz[k, i] = Math.Sqrt(TotalDistortionRubAndBuzz[k, i]);

                        // Same percentage formula as THD: Total Distortion over the square root of
                        // the fundamental value plus the squared total.
                        TotalDistortionPrctRubAndBuzz[k, i] = 100 * TotalDistortionRubAndBuzz[k, i] / Math.Sqrt(AutoSpectrum.CalculateBasedOnHarmonic(HRubAndBuzz[0].Column(i))[k] + Math.Pow(TotalDistortionRubAndBuzz[k, i], 2));
                    }
                }
            }

            // Mandatory to close this stream here to be able to read it once again just after to create Auto-spectra, FRFs and so...
            outputReader.Close();
            outputReader.Dispose();
            outputReader = null;

            // 2) Exporting results...
            var responseName = "";
            var sensResp = "";
            var refName = "";
            var sensRef = "";

            // One timestamp names every CSV and MAT file of this run, so the files of one run
            // share the same name prefix.
            var timeStamp = DateTime.Now;

            // MixedData gathers every result set. It is serialised only in the XML cases of the
            // measurement-mode switch below, which is also how THD and Rub & Buzz data reach an
            // XML file.
            var MixedData = new MixedData();

            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateTHD)
            {
                #region THD
                // Layout per active channel: one auto-spectrum per order, then Total Distortion,
                // then THD %, giving harmonicsTHD.Count + 2 entries. With 3 orders and 4 channels
                // the array has 20 entries.
                var autoSpectrumDatasTHD = new AutoSpectrumData[(harmonicsTHD.Count + 2) * activeChannels.Count];

                // counter is the channel's column in HTHD, THD and THDPrct; counterTHD is the next
                // free slot in the export array.
                var counter = 0;
                var counterTHD = 0;

                // Outputs come first, in OutputChannels order, then inputs, matching the column
                // order of the combined file and of H.
                for (int j = 0; j < OutputChannels.Count; j++)
                {
                    if (OutputChannels[j].IsActive == true && OutputChannels[j].SignalType == GeneratorSignalType.Step)
                    {
                        for (int i = 0; i < harmonicsTHD.Count; i++)
                        {
                            autoSpectrumDatasTHD[counterTHD] = new AutoSpectrumData(OutputChannels[j].Name, f.ToArray());
                            autoSpectrumDatasTHD[counterTHD].Comment1 = "Step Sine Test - THD Calculation";
                            // Output unit text: the trailing /V is removed, ² becomes ^2, and a
                            // unit containing a slash is put in brackets. Example: "m/s²/V"
                            // becomes "m/s²", then "m/s^2", then "(m/s^2)", giving the label
                            // [(m/s^2)^2].
                            var e = OutputChannels[j].SensitivityUnit.Replace("/V", "");
                            e = e.Replace("²", "^2");
                            if (e.Contains("/") && !e.StartsWith("(") && !e.EndsWith(")"))
                            {
                                e = "(" + e + ")";
                            }
                            autoSpectrumDatasTHD[counterTHD].Comment2 = "Harmonic " + harmonicsTHD[i] + " Autospectrum - Power [" + e + "^2]";
                            var amplitude = AutoSpectrum.CalculateBasedOnHarmonic(HTHD[i].Column(counter));
                            autoSpectrumDatasTHD[counterTHD].Amplitude = amplitude.ToArray();
                            counterTHD++;
                        }

                        var s = OutputChannels[j].SensitivityUnit.Replace("/V", "");
                        s = s.Replace("²", "^2");
                        if (s.Contains("/") && !s.StartsWith("(") && !s.EndsWith(")"))
                        {
                            s = "(" + s + ")";
                        }
                        autoSpectrumDatasTHD[counterTHD] = new AutoSpectrumData(OutputChannels[j].Name, f.ToArray());
                        autoSpectrumDatasTHD[counterTHD].Comment1 = "Step Sine Test - THD Calculation";
                        autoSpectrumDatasTHD[counterTHD].Comment2 = "Total Distortion [" + s + "]";
                        // Total Distortion carries the amplitude unit, not its square, because the
                        // sum was square-rooted.
                        autoSpectrumDatasTHD[counterTHD].Amplitude = THD.Column(counter).ToArray();
                        counterTHD++;

                        autoSpectrumDatasTHD[counterTHD] = new AutoSpectrumData(OutputChannels[j].Name, f.ToArray());
                        autoSpectrumDatasTHD[counterTHD].Comment1 = "Step Sine Test - THD Calculation";
                        autoSpectrumDatasTHD[counterTHD].Comment2 = "THD [%]";
                        autoSpectrumDatasTHD[counterTHD].Amplitude = THDPrct.Column(counter).ToArray();
                        counterTHD++;

                        counter++;
                    }
                }

                // Inputs follow the outputs, so counter continues from the last output column.
                for (int j = 0; j < InputChannels.Count; j++)
                {
                    if (InputChannels[j].IsActive == true)
                    {
                        for (int i = 0; i < harmonicsTHD.Count; i++)
                        {
                            autoSpectrumDatasTHD[counterTHD] = new AutoSpectrumData(InputChannels[j].Name, f.ToArray());
                            autoSpectrumDatasTHD[counterTHD].Comment1 = "Step Sine Test - THD Calculation";
                            // Input units drop the leading mV/, so "mV/m/s²" also ends up as
                            // "(m/s^2)".
                            var e = InputChannels[j].SensitivityUnit.Replace("mV/", "");
                            e = e.Replace("²", "^2");
                            if (e.Contains("/") && !e.StartsWith("(") && !e.EndsWith(")"))
                            {
                                e = "(" + e + ")";
                            }
                            autoSpectrumDatasTHD[counterTHD].Comment2 = "Harmonic " + harmonicsTHD[i] + " Autospectrum - Power [" + e + "^2]";
                            var amplitude = AutoSpectrum.CalculateBasedOnHarmonic(HTHD[i].Column(counter));
                            autoSpectrumDatasTHD[counterTHD].Amplitude = amplitude.ToArray();
                            counterTHD++;
                        }

                        var s = InputChannels[j].SensitivityUnit.Replace("mV/", "");
                        s = s.Replace("²", "^2");
                        if (s.Contains("/") && !s.StartsWith("(") && !s.EndsWith(")"))
                        {
                            s = "(" + s + ")";
                        }
                        autoSpectrumDatasTHD[counterTHD] = new AutoSpectrumData(InputChannels[j].Name, f.ToArray());
                        autoSpectrumDatasTHD[counterTHD].Comment1 = "Step Sine Test - THD Calculation";
                        autoSpectrumDatasTHD[counterTHD].Comment2 = "Total Distortion [" + s + "]";
                        autoSpectrumDatasTHD[counterTHD].Amplitude = THD.Column(counter).ToArray();
                        counterTHD++;

                        autoSpectrumDatasTHD[counterTHD] = new AutoSpectrumData(InputChannels[j].Name, f.ToArray());
                        autoSpectrumDatasTHD[counterTHD].Comment1 = "Step Sine Test - THD Calculation";
                        autoSpectrumDatasTHD[counterTHD].Comment2 = "THD [%]";
                        autoSpectrumDatasTHD[counterTHD].Amplitude = THDPrct.Column(counter).ToArray();
                        counterTHD++;

                        counter++;
                    }
                }

                // The first assignment is replaced at once by the filled array.
                MixedData.THDDatas = new AutoSpectrumData[autoSpectrumDatasTHD.Length];
                MixedData.THDDatas = autoSpectrumDatasTHD;

                var dataFolder = applicationSettings.DataFolder;
                // The data folder is created when missing, before any result file is written.
                if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);

                switch (stepSineTestSettings.ResultFileFormatType)
                {
                    // Nothing is written for XML here; the THD data reaches Results.xml through
                    // MixedData in the measurement-mode switch.
                    case ResultFileFormatTypes.XML:
                        break;

                    // CSV layout: three header rows (Name, Comment1, Comment2), a blank line, a
                    // units row, then one row per step frequency with one column per export entry.
                    case ResultFileFormatTypes.CSV:
                        var text = "";
                        var tempText = "";

                        var filePath = dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - THD Calculation.csv";
                        var file = new StreamWriter(filePath);

                        tempText = "Name";

                        for (int i = 0; i < autoSpectrumDatasTHD.Length; i++)
                        {
                            tempText = tempText + "," + autoSpectrumDatasTHD[i].Name;
                        }

                        file.WriteLine(tempText);

                        tempText = "Comment1";

                        for (int i = 0; i < autoSpectrumDatasTHD.Length; i++)
                        {
                            tempText = tempText + "," + autoSpectrumDatasTHD[i].Comment1;
                        }

                        file.WriteLine(tempText);

                        tempText = "Comment2";

                        for (int i = 0; i < autoSpectrumDatasTHD.Length; i++)
                        {
                            tempText = tempText + "," + autoSpectrumDatasTHD[i].Comment2;
                        }

                        file.WriteLine(tempText);

                        file.WriteLine();

                        tempText = "Frequency [Hz]";

                        for (int i = 0; i < autoSpectrumDatasTHD.Length; i++)
                        {
                            // The unit is the text inside the first bracket pair of Comment2:
                            // "Harmonic 2 Autospectrum - Power [(m/s^2)^2]" gives "(m/s^2)^2", and
                            // "THD [%]" gives "%".
                            text = autoSpectrumDatasTHD[i].Comment2.Split('[')[1].Split(']')[0];

                            tempText = tempText + ",Amplitude [" + text + "]";
                        }

                        file.WriteLine(tempText);

                        for (int i = 0; i < f.Length; i++)
                        {
                            // Each data row starts with the step frequency, then lists value i of
                            // every entry in array order.
                            tempText = f[i].ToString();

                            for (int j = 0; j < autoSpectrumDatasTHD.Length; j++)
                            {
                                tempText = tempText + "," + autoSpectrumDatasTHD[j].Amplitude[i].ToString();
                            }

                            file.WriteLine(tempText);
                        }

                        file.Flush();
                        file.Close();
                        file = null;
                        break;

                    case ResultFileFormatTypes.MATLAB:
                        // The frequency vector is written first with false, and every entry after
                        // it with true, all into the same THD .mat file.
                        Export.MatlabBinaryArray(f.ToArray(), "frequency", dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - THD Calculation.mat", false);

                        for (int i = 0; i < autoSpectrumDatasTHD.Length; i++)
                        {
                            // Each variable is named after its channel and its result (harmonic,
                            // total distortion or THD), so no result of a channel hides another.
                            Export.MatlabBinaryArray(autoSpectrumDatasTHD[i].Amplitude, Export.HarmonicVariableName(autoSpectrumDatasTHD[i]), dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - THD Calculation.mat", true);
                        }

                        break;
                }
                #endregion THD
            }

            if (stepSineTestSettings.DistortionAnalysisSettings.CalculateRubAndBuzz)
            {
                #region RubAndBuzz
                // Same layout as the THD export: per channel, the order auto-spectra, then Total
                // Distortion, then Rub & Buzz %.
                var autoSpectrumDatasRubAndBuzz = new AutoSpectrumData[(harmonicsRubAndBuzz.Count + 2) * activeChannels.Count];

                var counter = 0;
                var counterRubAndBuzz = 0;

                // Outputs first, then inputs, with counter as the column in the Rub & Buzz
                // matrices, as in the THD export.
                for (int j = 0; j < OutputChannels.Count; j++)
                {
                    if (OutputChannels[j].IsActive == true && OutputChannels[j].SignalType == GeneratorSignalType.Step)
                    {
                        for (int i = 0; i < harmonicsRubAndBuzz.Count; i++)
                        {
                            autoSpectrumDatasRubAndBuzz[counterRubAndBuzz] = new AutoSpectrumData(OutputChannels[j].Name, f.ToArray());
                            autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                            var e = OutputChannels[j].SensitivityUnit.Replace("/V", "");
                            e = e.Replace("²", "^2");
                            if (e.Contains("/") && !e.StartsWith("(") && !e.EndsWith(")"))
                            {
                                e = "(" + e + ")";
                            }
                            autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment2 = "Harmonic " + harmonicsRubAndBuzz[i] + " Autospectrum - Power [" + e + "^2]";
                            var amplitude = AutoSpectrum.CalculateBasedOnHarmonic(HRubAndBuzz[i].Column(counter));
                            autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Amplitude = amplitude.ToArray();
                            counterRubAndBuzz++;
                        }

                        var s = OutputChannels[j].SensitivityUnit.Replace("/V", "");
                        s = s.Replace("²", "^2");
                        if (s.Contains("/") && !s.StartsWith("(") && !s.EndsWith(")"))
                        {
                            s = "(" + s + ")";
                        }
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz] = new AutoSpectrumData(OutputChannels[j].Name, f.ToArray());
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment2 = "Total Distortion [" + s + "]";
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Amplitude = TotalDistortionRubAndBuzz.Column(counter).ToArray();
                        counterRubAndBuzz++;

                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz] = new AutoSpectrumData(OutputChannels[j].Name, f.ToArray());
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment2 = "Rub & Buzz [%]";
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Amplitude = TotalDistortionPrctRubAndBuzz.Column(counter).ToArray();
                        counterRubAndBuzz++;

                        counter++;
                    }
                }

                for (int j = 0; j < InputChannels.Count; j++)
                {
                    if (InputChannels[j].IsActive == true)
                    {
                        for (int i = 0; i < harmonicsRubAndBuzz.Count; i++)
                        {
                            autoSpectrumDatasRubAndBuzz[counterRubAndBuzz] = new AutoSpectrumData(InputChannels[j].Name, f.ToArray());
                            autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                            var e = InputChannels[j].SensitivityUnit.Replace("mV/", "");
                            e = e.Replace("²", "^2");
                            if (e.Contains("/") && !e.StartsWith("(") && !e.EndsWith(")"))
                            {
                                e = "(" + e + ")";
                            }
                            autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment2 = "Harmonic " + harmonicsRubAndBuzz[i] + " Autospectrum - Power [" + e + "^2]";
                            var amplitude = AutoSpectrum.CalculateBasedOnHarmonic(HRubAndBuzz[i].Column(counter));
                            autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Amplitude = amplitude.ToArray();
                            counterRubAndBuzz++;
                        }

                        var s = InputChannels[j].SensitivityUnit.Replace("mV/", "");
                        s = s.Replace("²", "^2");
                        if (s.Contains("/") && !s.StartsWith("(") && !s.EndsWith(")"))
                        {
                            s = "(" + s + ")";
                        }
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz] = new AutoSpectrumData(InputChannels[j].Name, f.ToArray());
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment2 = "Total Distortion [" + s + "]";
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Amplitude = TotalDistortionRubAndBuzz.Column(counter).ToArray();
                        counterRubAndBuzz++;

                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz] = new AutoSpectrumData(InputChannels[j].Name, f.ToArray());
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment1 = "Step Sine Test - Rub & Buzz Calculation";
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Comment2 = "Rub & Buzz [%]";
                        autoSpectrumDatasRubAndBuzz[counterRubAndBuzz].Amplitude = TotalDistortionPrctRubAndBuzz.Column(counter).ToArray();
                        counterRubAndBuzz++;

                        counter++;
                    }
                }

                MixedData.RubAndBuzzDatas = new AutoSpectrumData[autoSpectrumDatasRubAndBuzz.Length];
                MixedData.RubAndBuzzDatas = autoSpectrumDatasRubAndBuzz;

                var dataFolder = applicationSettings.DataFolder;
                if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);

                switch (stepSineTestSettings.ResultFileFormatType)
                {
                    case ResultFileFormatTypes.XML:
                        break;
                    case ResultFileFormatTypes.CSV:
                        var text = "";

                        var tempText = "";

                        // A separate CSV with the same layout as the THD file, named with the Rub
                        // & Buzz Calculation suffix.
                        var filePath = dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Rub & Buzz Calculation.csv";
                        var file = new StreamWriter(filePath);

                        tempText = "Name";

                        for (int i = 0; i < autoSpectrumDatasRubAndBuzz.Length; i++)
                        {
                            tempText = tempText + "," + autoSpectrumDatasRubAndBuzz[i].Name;
                        }

                        file.WriteLine(tempText);

                        tempText = "Comment1";

                        for (int i = 0; i < autoSpectrumDatasRubAndBuzz.Length; i++)
                        {
                            tempText = tempText + "," + autoSpectrumDatasRubAndBuzz[i].Comment1;
                        }

                        file.WriteLine(tempText);

                        tempText = "Comment2";

                        for (int i = 0; i < autoSpectrumDatasRubAndBuzz.Length; i++)
                        {
                            tempText = tempText + "," + autoSpectrumDatasRubAndBuzz[i].Comment2;
                        }

                        file.WriteLine(tempText);

                        file.WriteLine();

                        tempText = "Frequency [Hz]";

                        for (int i = 0; i < autoSpectrumDatasRubAndBuzz.Length; i++)
                        {
                            // Same unit extraction from the first bracket pair, giving "%" for the
                            // "Rub & Buzz [%]" entries.
                            text = autoSpectrumDatasRubAndBuzz[i].Comment2.Split('[')[1].Split(']')[0];

                            tempText = tempText + ",Amplitude [" + text + "]";
                        }

                        file.WriteLine(tempText);

                        for (int i = 0; i < f.Length; i++)
                        {
                            tempText = f[i].ToString();

                            for (int j = 0; j < autoSpectrumDatasRubAndBuzz.Length; j++)
                            {
                                tempText = tempText + "," + autoSpectrumDatasRubAndBuzz[j].Amplitude[i].ToString();
                            }

                            file.WriteLine(tempText);
                        }

                        file.Flush();
                        file.Close();
                        file = null;
                        break;

                    case ResultFileFormatTypes.MATLAB:
                        // A separate .mat file: the frequency vector first with false, then each
                        // entry with true.
                        Export.MatlabBinaryArray(f.ToArray(), "frequency", dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Rub & Buzz Calculation.mat", false);

                        for (int i = 0; i < autoSpectrumDatasRubAndBuzz.Length; i++)
                        {
                            // Variable names come from Export.HarmonicVariableName, as in the THD
                            // file.
                            Export.MatlabBinaryArray(autoSpectrumDatasRubAndBuzz[i].Amplitude, Export.HarmonicVariableName(autoSpectrumDatasRubAndBuzz[i]), dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Rub & Buzz Calculation.mat", true);
                        }
                        break;
                }
                #endregion RubAndBuzz
            }

            // The measurement mode decides which frequency-domain results are built from H; each
            // case fills MixedData and writes files in the chosen format.
            switch (stepSineTestSettings.MeasurementModeType)
            {
                case MeasurementModeTypes.Spectra:
                    {
                        Console.WriteLine("Calculating Spectra...");

                        // Auto-spectrum of every column of H, giving steps by channels in the
                        // combined file's column order.
                        var autoSpectrum = AutoSpectrum.CalculateBasedOnHarmonic(H);

                        // One entry per active channel, filled outputs first and then inputs, so
                        // entry i matches column i of autoSpectrum.
                        var autoSpectrumDatas = new AutoSpectrumData[(int)activeChannels.Count];

                        var counter = 0;
                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            if (OutputChannels[i].IsActive == true && OutputChannels[i].SignalType == GeneratorSignalType.Step)
                            {
                                autoSpectrumDatas[counter] = new AutoSpectrumData(OutputChannels[i].Name, f);
                                autoSpectrumDatas[counter].Comment1 = "Step Sine Test";
                                var s = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                                s = s.Replace("²", "^2");
                                if (s.Contains("/") && !s.StartsWith("(") && !s.EndsWith(")"))
                                {
                                    s = "(" + s + ")";
                                }
                                autoSpectrumDatas[counter].Comment2 = "Autospectrum - Power [" + s + "^2]";

                                counter++;
                            }
                        }

                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (InputChannels[i].IsActive == true)
                            {
                                autoSpectrumDatas[counter] = new AutoSpectrumData(InputChannels[i].Name, f);
                                autoSpectrumDatas[counter].Comment1 = "Step Sine Test";
                                var s = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                                s = s.Replace("²", "^2");
                                if (s.Contains("/") && !s.StartsWith("(") && !s.EndsWith(")"))
                                {
                                    s = "(" + s + ")";
                                }
                                autoSpectrumDatas[counter].Comment2 = "Autospectrum - Power [" + s + "^2]";

                                counter++;
                            }
                        }

                        // IntegrateDifferentiate selects the target quantity: -2 and -1 integrate,
                        // 1 and 2 differentiate, 0 keeps the data. A power spectrum scales by ω²
                        // per integration or differentiation step. Only units recognised by the
                        // exact Comment2 text are converted; any other unit is copied unchanged.
                        for (int i = 0; i < activeChannels.Count; i++)
                        {
                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                // -2 turns acceleration into displacement. Displacement and
                                // velocity spectra are left as measured.
                                case -2:
                                    switch (autoSpectrumDatas[i].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                // Example at f = 100 Hz: ω ≈ 628.3 and ω⁴ ≈ 1.56e11,
                                                // so a value of 1 (m/s^2)^2 becomes about 6.4e-12
                                                // m^2.
                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / Math.Pow(angularFrequency, 4));
                                            }

                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [m^2]";
                                            break;

                                        default:
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;
                                    }
                                    break;

                                // -1 integrates once: velocity to displacement and acceleration to
                                // velocity, each dividing by ω².
                                case -1:
                                    switch (autoSpectrumDatas[i].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                // At 100 Hz ω² ≈ 394784, so a value of 1 (m/s)^2
                                                // becomes about 2.53e-6 m^2.
                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / Math.Pow(angularFrequency, 2));
                                            }

                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [m^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / Math.Pow(angularFrequency, 2));
                                            }

                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            break;

                                        default:
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;
                                    }
                                    break;

                                // 0 copies each spectrum and keeps its measured unit label.
                                case 0:
                                    autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                    break;

                                // +1 differentiates once: displacement to velocity and velocity to
                                // acceleration, each multiplying by ω².
                                case 1:
                                    switch (autoSpectrumDatas[i].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                // At 100 Hz a value of 1e-6 m^2 times ω² ≈ 394784
                                                // gives about 0.39 (m/s)^2.
                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * Math.Pow(angularFrequency, 2);
                                            }
                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * Math.Pow(angularFrequency, 2);
                                            }
                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        default:
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;
                                    }
                                    break;

                                // +2 turns displacement into acceleration by ω⁴. Velocity and
                                // acceleration spectra are left as measured.
                                case 2:
                                    switch (autoSpectrumDatas[i].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                // At 100 Hz ω⁴ ≈ 1.56e11, so 1e-12 m^2 becomes about
                                                // 0.156 (m/s^2)^2.
                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * Math.Pow(angularFrequency, 4);
                                            }
                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        default:
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;
                                    }
                                    break;
                            }
                        }

                        MixedData.autoSpectrumDatas = new AutoSpectrumData[autoSpectrumDatas.Length];
                        MixedData.autoSpectrumDatas = autoSpectrumDatas;

                        var dataFolder = applicationSettings.DataFolder;

                        if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);

                        switch (stepSineTestSettings.ResultFileFormatType)
                        {
                            case ResultFileFormatTypes.XML:
                                // Results.xml receives everything collected in MixedData so far,
                                // including any THD and Rub & Buzz data.
                                var serializer = new XmlSerializer(typeof(MixedData));
                                using (var textWriter = new StreamWriter(dataFolder + "\\Step Sine Test - " + DateTime.Now.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Results.xml", false))
                                {
                                    serializer.Serialize(textWriter, MixedData);
                                }
                                break;

                            case ResultFileFormatTypes.CSV:
                                var text = "";

                                var tempText = "";

                                // Spectra.csv uses the same header layout as the THD file, with
                                // the unit taken by removing the Comment2 prefix.
                                var filePath = dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.csv";
                                var file = new StreamWriter(filePath);

                                tempText = "Name";

                                for (int i = 0; i < autoSpectrumDatas.Length; i++)
                                {
                                    tempText = tempText + "," + autoSpectrumDatas[i].Name;
                                }

                                file.WriteLine(tempText);

                                tempText = "Comment1";

                                for (int i = 0; i < autoSpectrumDatas.Length; i++)
                                {
                                    tempText = tempText + "," + autoSpectrumDatas[i].Comment1;
                                }

                                file.WriteLine(tempText);

                                tempText = "Comment2";

                                for (int i = 0; i < autoSpectrumDatas.Length; i++)
                                {
                                    tempText = tempText + "," + autoSpectrumDatas[i].Comment2;
                                }

                                file.WriteLine(tempText);

                                file.WriteLine();

                                tempText = "Frequency [Hz]";

                                for (int i = 0; i < autoSpectrumDatas.Length; i++)
                                {
                                    // "Autospectrum - Power [(m/s)^2]" becomes "(m/s)^2" once the
                                    // prefix and closing bracket are removed.
                                    text = autoSpectrumDatas[i].Comment2.Replace("Autospectrum - Power [", "");
                                    text = text.Replace("]", "");

                                    tempText = tempText + ",Amplitude [" + text + "]";
                                }

                                file.WriteLine(tempText);

                                for (int i = 0; i < f.Length; i++)
                                {
                                    tempText = f[i].ToString();

                                    for (int j = 0; j < autoSpectrumDatas.Length; j++)
                                    {
                                        tempText = tempText + "," + autoSpectrumDatas[j].Amplitude[i].ToString();
                                    }

                                    file.WriteLine(tempText);
                                }

                                file.Flush();
                                file.Close();
                                file = null;
                                
                                break;

                            case ResultFileFormatTypes.MATLAB:
                                Export.MatlabBinaryArray(f.ToArray(), "frequency", dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.mat", false);
                                for (int i = 0; i < autoSpectrumDatas.Length; i++)
                                {
                                    // MAT variable names are data_ followed by the channel name
                                    // with spaces turned into underscores.
                                    Export.MatlabBinaryArray(autoSpectrumDatas[i].Amplitude, "data_" + autoSpectrumDatas[i].Name.Replace(" ", "_"), dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.mat", true);
                                }
                                break;
                        }

                        break;
                    }

                // Phase assigned spectra: each channel's auto-spectrum is combined with the
                // cross-spectrum of its pair when a cross channel exists at that position, and is
                // used alone otherwise.
                case MeasurementModeTypes.PhaseAssignedSpectra:
                    {
                        Console.WriteLine("Calculating Phase Assigned Spectra...");

                        var autoSpectrum = AutoSpectrum.CalculateBasedOnHarmonic(H);

                        // Column i of Hxy is the cross-spectrum of cross pair i, built from the
                        // fundamental amplitudes in its reference (RefId) and response (RespId)
                        // columns of H.
                        var Hxy = Matrix<Complex>.Build.Dense(fp.FrequencySteps.Count, crossChannels.Count);
                        for (int i = 0; i < crossChannels.Count; i++)
                        {
                            Hxy.SetColumn(i, CrossSpectrum.CalculateBasedOnHarmonic(H.Column(crossChannels[i].RefId), H.Column(crossChannels[i].RespId)));
                        }

                        var PhaseAssignedSpectrum = Matrix<Complex>.Build.Dense(f.Length, activeChannels.Count);

                        for (int i = 0; i < activeChannels.Count; i++)
                        {
                            // Cross channels are matched by Number, the position in
                            // activeChannels; crossChannelId is the pair's index in crossChannels,
                            // which selects its Hxy column.
                            if (crossChannels.Find(c => c.Number == i) != null)
                            {
                                var crossChannelId = crossChannels.FindIndex(c => c.Number == i);
                                var currentRespChannelId = crossChannels.Find(c => c.Number == i).RespId;

                                // The response auto-spectrum is read at RespId, the response's
                                // column in H, and the result is stored at position i.
                                PhaseAssignedSpectrum.SetColumn(i, Utility.CalculatePhaseAssignedSpectrum(autoSpectrum.Column(currentRespChannelId), Hxy.Column(crossChannelId)));
                            }
                            else
                            {
                                // Without a pair the spectrum is built from the channel's own
                                // auto-spectrum only.
                                PhaseAssignedSpectrum.SetColumn(i, Utility.CalculatePhaseAssignedSpectrum(autoSpectrum.Column(i)));
                            }
                        }

                        var phaseAssignedSpectrumDatas = new PhaseAssignedSpectrumData[activeChannels.Count];

                        responseName = "";
                        sensResp = "";
                        refName = "";
                        sensRef = "";

                        for (int i = 0; i < activeChannels.Count; i++)
                        {
                            // Each entry is named after the channel, with " - " and the reference
                            // name appended when a cross pair exists.
                            responseName = activeChannels[i].ChannelName;

                            if (crossChannels.Find(c => c.Number == i) != null)
                            {
                                refName = crossChannels.Find(t => t.Number == i).RefChannelName;
                            }
                            else
                            {
                                refName = "";
                            }

                            // The response unit is looked up by name among outputs, then among
                            // inputs. A name found in both lists takes the input unit, and a name
                            // found in neither keeps the unit left from the previous channel.
                            if (OutputChannels.Find(c => c.Name == responseName) != null)
                            {
                                sensResp = OutputChannels.Find(c => c.Name == responseName).SensitivityUnit.Replace("/V", "");
                            }

                            if (InputChannels.Find(c => c.Name == responseName) != null)
                            {
                                sensResp = InputChannels.Find(c => c.Name == responseName).SensitivityUnit.Replace("mV/", "");
                            }

                            // sensRef is looked up among outputs only, and the label below uses
                            // only the response unit.
                            if (OutputChannels.Find(c => c.Name == refName) != null)
                            {
                                sensRef = OutputChannels.Find(c => c.Name == refName).SensitivityUnit.Replace("/V", "");
                            }

                            // An empty refName, set when no pair exists, gives the bare channel
                            // name.
                            if (refName == "")
                            {
                                phaseAssignedSpectrumDatas[i] = new PhaseAssignedSpectrumData(responseName, f.Length);
                            }
                            else
                            {
                                phaseAssignedSpectrumDatas[i] = new PhaseAssignedSpectrumData(responseName + " - " + refName, f.Length);
                            }

                            var e = sensResp;
                            e = e.Replace("²", "^2");
                            if (e.Contains("/") && !e.StartsWith("(") && !e.EndsWith(")"))
                            {
                                e = "(" + e + ")";
                            }

                            phaseAssignedSpectrumDatas[i].Comment1 = "Step Sine Test";
                            phaseAssignedSpectrumDatas[i].Frequencies = f.ToArray();

                            // The unit conversion sits inside a per-frequency loop. Each pass
                            // starts again from the measured unit and redoes the conversion from
                            // PhaseAssignedSpectrum, so the result is the same as a single pass.
                            for (int j = 0; j < f.Length; j++)
                            {
                                phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [" + e + "^2]";
                                // Unlike the auto-spectra, these complex values are scaled by
                                // powers of jω. Dividing by (jω)² gives -1/ω², so a velocity value
                                // of 1 + 0i becomes about -2.53e-6 + 0i in displacement at 100 Hz.
                                switch (applicationSettings.IntegrateDifferentiate)
                                {
                                    case -2:
                                        switch (phaseAssignedSpectrumDatas[i].Comment2)
                                        {
                                            case "Phase Assigned Spectrum - Power [m^2]":
                                                phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                                phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                                break;

                                            case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                                phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                                break;

                                            case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                for (int k = 0; k < f.Length; k++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[k];
                                                    phaseAssignedSpectrumDatas[i].Real[k] = PhaseAssignedSpectrum.Column(i).Real()[k];
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = PhaseAssignedSpectrum.Column(i).Imaginary()[k];
                                                    var temp = new Complex(phaseAssignedSpectrumDatas[i].Real[k], phaseAssignedSpectrumDatas[i].Imaginary[k]);
                                                    // (jω)⁴ = ω⁴, so the four divisions scale each value
                                                    // by 1/ω⁴ and leave its phase unchanged.
                                                    temp = temp / new Complex(0, angularFrequency) / new Complex(0, angularFrequency) / new Complex(0, angularFrequency) / new Complex(0, angularFrequency);
                                                    phaseAssignedSpectrumDatas[i].Real[k] = temp.Real;
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = temp.Imaginary;
                                                }
                                                phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                                break;

                                            default:
                                                phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                                phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                                break;
                                        }
                                        break;

                                    case -1:
                                        switch (phaseAssignedSpectrumDatas[i].Comment2)
                                        {
                                            case "Phase Assigned Spectrum - Power [m^2]":
                                                phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                                phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                                break;

                                            case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                for (int k = 0; k < f.Length; k++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[k];
                                                    phaseAssignedSpectrumDatas[i].Real[k] = PhaseAssignedSpectrum.Column(i).Real()[k];
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = PhaseAssignedSpectrum.Column(i).Imaginary()[k];
                                                    var temp = new Complex(phaseAssignedSpectrumDatas[i].Real[k], phaseAssignedSpectrumDatas[i].Imaginary[k]);
                                                    // Dividing by (jω)² equals multiplying by -1/ω², so
                                                    // both parts change sign as well as scale.
                                                    temp = temp / new Complex(0, angularFrequency) / new Complex(0, angularFrequency);
                                                    phaseAssignedSpectrumDatas[i].Real[k] = temp.Real;
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = temp.Imaginary;
                                                }
                                                phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [m^2]";
                                                break;

                                            case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                for (int k = 0; k < f.Length; k++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[k];
                                                    phaseAssignedSpectrumDatas[i].Real[k] = PhaseAssignedSpectrum.Column(i).Real()[k];
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = PhaseAssignedSpectrum.Column(i).Imaginary()[k];
                                                    var temp = new Complex(phaseAssignedSpectrumDatas[i].Real[k], phaseAssignedSpectrumDatas[i].Imaginary[k]);
                                                    temp = temp / new Complex(0, angularFrequency) / new Complex(0, angularFrequency);
                                                    phaseAssignedSpectrumDatas[i].Real[k] = temp.Real;
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = temp.Imaginary;
                                                }
                                                phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                                break;

                                            default:
                                                phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                                phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                                break;
                                        }
                                        break;

                                    case 0:
                                        phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                        phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                        break;

                                    case 1:
                                        switch (phaseAssignedSpectrumDatas[i].Comment2)
                                        {
                                            case "Phase Assigned Spectrum - Power [m^2]":
                                                for (int k = 0; k < f.Length; k++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[k];
                                                    phaseAssignedSpectrumDatas[i].Real[k] = PhaseAssignedSpectrum.Column(i).Real()[k];
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = PhaseAssignedSpectrum.Column(i).Imaginary()[k];
                                                    var temp = new Complex(phaseAssignedSpectrumDatas[i].Real[k], phaseAssignedSpectrumDatas[i].Imaginary[k]);
                                                    // Multiplying by (jω)² equals multiplying by -ω², so
                                                    // both parts change sign and grow by ω².
                                                    temp = temp * new Complex(0, angularFrequency) * new Complex(0, angularFrequency);
                                                    phaseAssignedSpectrumDatas[i].Real[k] = temp.Real;
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = temp.Imaginary;
                                                }
                                                phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s)^2]";
                                                break;
                                            case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                for (int k = 0; k < f.Length; k++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[k];
                                                    phaseAssignedSpectrumDatas[i].Real[k] = PhaseAssignedSpectrum.Column(i).Real()[k];
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = PhaseAssignedSpectrum.Column(i).Imaginary()[k];
                                                    var temp = new Complex(phaseAssignedSpectrumDatas[i].Real[k], phaseAssignedSpectrumDatas[i].Imaginary[k]);
                                                    temp = temp * new Complex(0, angularFrequency) * new Complex(0, angularFrequency);
                                                    phaseAssignedSpectrumDatas[i].Real[k] = temp.Real;
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = temp.Imaginary;
                                                }
                                                phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                                break;
                                            case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                                phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                                break;
                                            default:
                                                phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                                phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                                break;
                                        }
                                        break;

                                    case 2:
                                        switch (phaseAssignedSpectrumDatas[i].Comment2)
                                        {
                                            case "Phase Assigned Spectrum - Power [m^2]":
                                                for (int k = 0; k < f.Length; k++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[k];
                                                    phaseAssignedSpectrumDatas[i].Real[k] = PhaseAssignedSpectrum.Column(i).Real()[k];
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = PhaseAssignedSpectrum.Column(i).Imaginary()[k];
                                                    var temp = new Complex(phaseAssignedSpectrumDatas[i].Real[k], phaseAssignedSpectrumDatas[i].Imaginary[k]);
                                                    // (jω)⁴ = ω⁴, so displacement becomes acceleration
                                                    // with the same phase and ω⁴ times the size.
                                                    temp = temp * new Complex(0, angularFrequency) * new Complex(0, angularFrequency) * new Complex(0, angularFrequency) * new Complex(0, angularFrequency);
                                                    phaseAssignedSpectrumDatas[i].Real[k] = temp.Real;
                                                    phaseAssignedSpectrumDatas[i].Imaginary[k] = temp.Imaginary;
                                                }
                                                phaseAssignedSpectrumDatas[i].Comment2 = "Phase Assigned Spectrum - Power [(m/s^2)^2]";
                                                break;

                                            case "Phase Assigned Spectrum - Power [(m/s)^2]":
                                                phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                                phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                                break;

                                            case "Phase Assigned Spectrum - Power [(m/s^2)^2]":
                                                phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                                phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                                break;

                                            default:
                                                phaseAssignedSpectrumDatas[i].Real = PhaseAssignedSpectrum.Column(i).Real().ToArray();
                                                phaseAssignedSpectrumDatas[i].Imaginary = PhaseAssignedSpectrum.Column(i).Imaginary().ToArray();
                                                break;
                                        }
                                        break;
                                }
                            }
                        }

                        MixedData.phaseAssignedSpectrumDatas = new PhaseAssignedSpectrumData[phaseAssignedSpectrumDatas.Length];
                        MixedData.phaseAssignedSpectrumDatas = phaseAssignedSpectrumDatas;

                        var dataFolder = applicationSettings.DataFolder;

                        if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);

                        string text;

                        switch (stepSineTestSettings.ResultFileFormatType)
                        {
                            case ResultFileFormatTypes.XML:
                                var serializer = new XmlSerializer(typeof(MixedData));
                                using (var textWriter = new StreamWriter(dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Results.xml", false))
                                {
                                    serializer.Serialize(textWriter, MixedData);
                                }
                                break;

                            case ResultFileFormatTypes.CSV:
                                var tempText = "";

                                // Complex data takes four columns per entry (real, imaginary,
                                // amplitude, phase in degrees).
                                var filePath = dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Phase Assigned Spectra.csv";
                                var file = new StreamWriter(filePath);

                                tempText = "Name";

                                for (int i = 0; i < phaseAssignedSpectrumDatas.Length; i++)
                                {
                                    // Each name is followed by three empty fields so it stays
                                    // above the first of its four data columns.
                                    tempText = tempText + "," + phaseAssignedSpectrumDatas[i].Name + ",,,";
                                }

                                file.WriteLine(tempText);

                                tempText = "Comment1";

                                for (int i = 0; i < phaseAssignedSpectrumDatas.Length; i++)
                                {
                                    tempText = tempText + "," + phaseAssignedSpectrumDatas[i].Comment1 + ",,,";
                                }

                                file.WriteLine(tempText);

                                tempText = "Comment2";

                                for (int i = 0; i < phaseAssignedSpectrumDatas.Length; i++)
                                {
                                    tempText = tempText + "," + phaseAssignedSpectrumDatas[i].Comment2 + ",,,";
                                }

                                file.WriteLine(tempText);

                                file.WriteLine();

                                tempText = "Frequency [Hz]";

                                for (int i = 0; i < phaseAssignedSpectrumDatas.Length; i++)
                                {
                                    text = phaseAssignedSpectrumDatas[i].Comment2.Replace("Phase Assigned Spectrum - Power [", "");
                                    text = text.Replace("]", "");

                                    tempText = tempText + ",Real [" + text + "]";
                                    tempText = tempText + ",Imaginary [" + text + "]";
                                    tempText = tempText + ",Amplitude [" + text + "]";
                                    tempText = tempText + ",Phase [degrees]";
                                }

                                file.WriteLine(tempText);

                                for (int i = 0; i < f.Length; i++)
                                {
                                    tempText = f[i].ToString();

                                    for (int j = 0; j < phaseAssignedSpectrumDatas.Length; j++)
                                    {
                                        tempText = tempText + "," + phaseAssignedSpectrumDatas[j].Real[i].ToString();
                                        tempText = tempText + "," + phaseAssignedSpectrumDatas[j].Imaginary[i].ToString();
                                        tempText = tempText + "," + phaseAssignedSpectrumDatas[j].GetAmplitude(i).ToString();
                                        // GetPhase is called with true, matching the "Phase
                                        // [degrees]" header.
                                        tempText = tempText + "," + phaseAssignedSpectrumDatas[j].GetPhase(i, true).ToString();
                                    }

                                    file.WriteLine(tempText);
                                }

                                file.Flush();
                                file.Close();
                                file = null;
                                
                                break;

                            case ResultFileFormatTypes.MATLAB:
                                // Complex MAT variables are rebuilt from the stored real and
                                // imaginary parts, so they carry the unit conversion done above.
                                Export.MatlabBinaryArray(f.ToArray(), "frequency", dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Phase Assigned Spectra.mat", false);
                                for (int i = 0; i < phaseAssignedSpectrumDatas.Length; i++)
                                {
                                    var data = Vector<Complex>.Build.Dense(f.Length);
                                    for (int j = 0; j < f.Length; j++)
                                    {
                                        data[j] = new Complex(phaseAssignedSpectrumDatas[i].Real[j], phaseAssignedSpectrumDatas[i].Imaginary[j]);
                                    }

                                    Export.MatlabBinaryArray(data, "data_" + phaseAssignedSpectrumDatas[i].Name.Replace(" ", "_"), dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Phase Assigned Spectra.mat", true);
                                }
                                break;
                        }
                        break;
                    }
                
                // FRF mode: auto-spectra are built and converted as in Spectra mode, then
                // cross-spectra, FRFs from the chosen estimator and, when requested, coherence,
                // one of each per cross pair.
                case MeasurementModeTypes.FRF:
                    {
                        Console.WriteLine("Calculating FRFs...");

                        var autoSpectrum = AutoSpectrum.CalculateBasedOnHarmonic(H);

                        var autoSpectrumDatas = new AutoSpectrumData[(int)activeChannels.Count];

                        var counter = 0;
                        for (int i = 0; i < OutputChannels.Count; i++)
                        {
                            if (OutputChannels[i].IsActive == true && OutputChannels[i].SignalType == GeneratorSignalType.Step)
                            {
                                autoSpectrumDatas[counter] = new AutoSpectrumData(OutputChannels[i].Name, f.ToArray());
                                autoSpectrumDatas[counter].Comment1 = "Step Sine Test";
                                var s = OutputChannels[i].SensitivityUnit.Replace("/V", "");
                                s = s.Replace("²", "^2");
                                if (s.Contains("/") && !s.StartsWith("(") && !s.EndsWith(")"))
                                {
                                    s = "(" + s + ")";
                                }
                                autoSpectrumDatas[counter].Comment2 = "Autospectrum - Power [" + s + "^2]";

                                counter++;
                            }
                        }

                        for (int i = 0; i < InputChannels.Count; i++)
                        {
                            if (InputChannels[i].IsActive == true)
                            {
                                autoSpectrumDatas[counter] = new AutoSpectrumData(InputChannels[i].Name, f.ToArray());
                                autoSpectrumDatas[counter].Comment1 = "Step Sine Test";
                                var s = InputChannels[i].SensitivityUnit.Replace("mV/", "");
                                s = s.Replace("²", "^2");
                                if (s.Contains("/") && !s.StartsWith("(") && !s.EndsWith(")"))
                                {
                                    s = "(" + s + ")";
                                }
                                autoSpectrumDatas[counter].Comment2 = "Autospectrum - Power [" + s + "^2]";

                                counter++;
                            }
                        }

                        // Same unit conversion rules as in the Spectra case, keyed by the exact
                        // Comment2 text.
                        for (int i = 0; i < activeChannels.Count; i++)
                        {
                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                case -2:
                                    switch (autoSpectrumDatas[i].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / Math.Pow(angularFrequency, 4));
                                            }

                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [m^2]";
                                            break;

                                        default:
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;
                                    }
                                    break;

                                case -1:
                                    switch (autoSpectrumDatas[i].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / Math.Pow(angularFrequency, 2));
                                            }

                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [m^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * (1 / Math.Pow(angularFrequency, 2));
                                            }

                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            break;

                                        default:
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;
                                    }
                                    break;

                                case 0:
                                    autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                    break;

                                case 1:
                                    switch (autoSpectrumDatas[i].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * Math.Pow(angularFrequency, 2);
                                            }
                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [(m/s)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * Math.Pow(angularFrequency, 2);
                                            }
                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        default:
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;
                                    }
                                    break;

                                case 2:
                                    switch (autoSpectrumDatas[i].Comment2)
                                    {
                                        case "Autospectrum - Power [m^2]":
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];

                                                autoSpectrumDatas[i].Amplitude[j] = autoSpectrum.Column(i)[j] * Math.Pow(angularFrequency, 4);
                                            }
                                            autoSpectrumDatas[i].Comment2 = "Autospectrum - Power [(m/s^2)^2]";
                                            break;

                                        case "Autospectrum - Power [(m/s)^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        case "Autospectrum - Power [(m/s^2)^2]":
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;

                                        default:
                                            autoSpectrumDatas[i].Amplitude = autoSpectrum.Column(i).ToArray();
                                            break;
                                    }
                                    break;
                            }
                        }

                        // Column i of Hxy is the cross-spectrum of pair i from the reference and
                        // response columns of H; it uses H, not the unit-converted auto-spectra.
                        var Hxy = Matrix<Complex>.Build.Dense(fp.FrequencySteps.Count, crossChannels.Count);
                        for (int i = 0; i < crossChannels.Count; i++)
                        {
                            Hxy.SetColumn(i, CrossSpectrum.CalculateBasedOnHarmonic(H.Column(crossChannels[i].RefId), H.Column(crossChannels[i].RespId)));
                        }

                        // refCrossSpectrum is the conjugate of Hxy and is only used by the H2
                        // estimator.
                        var refCrossSpectrum = CrossSpectrum.Conjugate(Hxy);

                        var respFrf = Matrix<Complex>.Build.Dense(f.Length, crossChannels.Count);

                        switch (stepSineTestSettings.FRFEstimator)
                        {
                            // H1 is given the pair's cross-spectrum and the auto-spectrum of its
                            // reference channel.
                            case SignalProcessing.Library.FRFEstimatorTypes.H1:
                                for (int i = 0; i < crossChannels.Count; i++)
                                {
                                    respFrf.SetColumn(i, FRF.Calculate_H1(Hxy.Column(i), autoSpectrum.Column(crossChannels[i].RefId)));
                                }
                                break;

                            case SignalProcessing.Library.FRFEstimatorTypes.H2:
                                {
                                    // Partitioner.Create splits 0 to crossChannels.Count into
                                    // index ranges processed in parallel; each range sets only its
                                    // own columns of respFrf.
                                    var tuples = Partitioner.Create(0, crossChannels.Count);

                                    // H2 = Gyy / Gyx over every column of each range (Gyx = conj(Gxy)).
                                    Parallel.ForEach(tuples, (tuple, loopState) =>
                                    {
                                        for (int i = tuple.Item1; i < tuple.Item2; i++)
                                            respFrf.SetColumn(i, FRF.Calculate_H2(autoSpectrum.Column(crossChannels[i].RespId), refCrossSpectrum.Column(i)));
                                    });
                                }
                                break;

                            // Any other estimator value uses the H1 inputs.
                            default:
                                for (int i = 0; i < crossChannels.Count; i++)
                                {
                                    respFrf.SetColumn(i, FRF.Calculate_H1(Hxy.Column(i), autoSpectrum.Column(crossChannels[i].RefId)));
                                }
                                break;
                        }

                        // The array is allocated even when cross-spectra are off; it is only
                        // filled and stored when CalcCrossSpectrum is set.
                        var crossSpectrumDatas = new CrossSpectrumData[crossChannels.Count];
                        
                        if (stepSineTestSettings.CalcCrossSpectrum == true)
                        {
                            responseName = "";
                            sensResp = "";
                            refName = "";
                            sensRef = "";

                            // Unit lookup as for phase assigned spectra, except that the reference
                            // is also checked among inputs. A name missing from both lists keeps
                            // the unit left from the previous pair.
                            for (int i = 0; i < crossChannels.Count; i++)
                            {
                                responseName = crossChannels[i].RespChannelName;
                                refName = crossChannels[i].RefChannelName;

                                if (OutputChannels.Find(c => c.Name == responseName) != null)
                                {
                                    sensResp = OutputChannels.Find(c => c.Name == responseName).SensitivityUnit.Replace("/V", "");
                                }

                                if (InputChannels.Find(c => c.Name == responseName) != null)
                                {
                                    sensResp = InputChannels.Find(c => c.Name == responseName).SensitivityUnit.Replace("mV/", "");
                                }

                                if (OutputChannels.Find(c => c.Name == refName) != null)
                                {
                                    sensRef = OutputChannels.Find(c => c.Name == refName).SensitivityUnit.Replace("/V", "");
                                }

                                // A reference found among both outputs and inputs takes the input
                                // unit, since this check runs last.
                                if (InputChannels.Find(c => c.Name == refName) != null)
                                {
                                    sensRef = InputChannels.Find(c => c.Name == refName).SensitivityUnit.Replace("mV/", "");
                                }

                                crossSpectrumDatas[i] = new CrossSpectrumData(responseName + " - " + refName, f.Length);
                                crossSpectrumDatas[i].Comment1 = "Step Sine Test";

                                var a = sensResp.Replace("²", "^2");
                                if (a.Contains("/") && !a.StartsWith("(") && !a.EndsWith(")"))
                                {
                                    a = "(" + a + ")";
                                }
                                var b = sensRef.Replace("²", "^2");
                                if (b.Contains("/") && !b.StartsWith("(") && !b.EndsWith(")"))
                                {
                                    b = "(" + b + ")";
                                }
                                // The label joins response and reference units with a dot: a
                                // velocity response with an acceleration reference gives
                                // "Cross-spectrum - [(m/s).(m/s^2)]".
                                crossSpectrumDatas[i].Comment2 = "Cross-spectrum - [" + a + "." + b + "]";

                                crossSpectrumDatas[i].Frequencies = f.ToArray();
                                crossSpectrumDatas[i].Real = Hxy.Column(i).Real().ToArray();
                                crossSpectrumDatas[i].Imaginary = Hxy.Column(i).Imaginary().ToArray();

                                // angularFrequencyFactor starts at 1 for every frequency and
                                // collects each jω factor needed by the reference and response
                                // conversions; the cross-spectrum is multiplied by it once
                                // afterwards.
                                var angularFrequencyFactor = Vector<Complex>.Build.Dense(f.Length, new Complex(1, 0));

                                var newSensRef = b;
                                var newSensResp = a;

                                switch (applicationSettings.IntegrateDifferentiate)
                                {
                                    // -2 turns acceleration into displacement on either side, each
                                    // conversion dividing by (jω)². When both sides are
                                    // acceleration the factor becomes 1/(jω)⁴ = 1/ω⁴.
                                    case -2:
                                        switch (b)
                                        {
                                            case "m":
                                                break;
                                            case "(m/s)":
                                                break;
                                            case "(m/s^2)":
                                                newSensRef = "m";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    // Each side converted here contributes 1/(jω)² =
                                                    // -1/ω² to the shared factor.
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency) / new Complex(0, angularFrequency);
                                                }
                                                break;
                                            default:
                                                break;
                                        }

                                        switch (a)
                                        {
                                            case "m":
                                                break;
                                            case "(m/s)":
                                                break;
                                            case "(m/s^2)":
                                                newSensResp = "m";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency) / new Complex(0, angularFrequency);
                                                }
                                                break;
                                            default:
                                                break;
                                        }

                                        for (int j = 0; j < f.Length; j++)
                                        {
                                            Complex temp = new Complex(crossSpectrumDatas[i].Real[j], crossSpectrumDatas[i].Imaginary[j]);
                                            temp = temp * angularFrequencyFactor[j];
                                            crossSpectrumDatas[i].Real[j] = temp.Real;
                                            crossSpectrumDatas[i].Imaginary[j] = temp.Imaginary;
                                        }
                                        crossSpectrumDatas[i].Comment2 = "Cross-spectrum - [" + newSensResp + "." + newSensRef + "]";
                                        break;
                                    // -1: each integrated side divides by jω. A velocity reference
                                    // with an acceleration response gives 1/(jω)² = -1/ω² in
                                    // total.
                                    case -1:
                                        switch (b)
                                        {
                                            case "m":
                                                break;
                                            case "(m/s)":
                                                newSensRef = "m";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency);
                                                }
                                                break;
                                            case "(m/s^2)":
                                                newSensRef = "(m/s)";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency);
                                                }
                                                break;
                                            default:
                                                break;
                                        }

                                        switch (a)
                                        {
                                            case "m":
                                                break;
                                            case "(m/s)":
                                                newSensResp = "m";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency);
                                                }
                                                break;
                                            case "(m/s^2)":
                                                newSensResp = "(m/s)";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency);
                                                }
                                                break;
                                            default:
                                                break;
                                        }

                                        for (int j = 0; j < f.Length; j++)
                                        {
                                            Complex temp = new Complex(crossSpectrumDatas[i].Real[j], crossSpectrumDatas[i].Imaginary[j]);
                                            temp = temp * angularFrequencyFactor[j];
                                            crossSpectrumDatas[i].Real[j] = temp.Real;
                                            crossSpectrumDatas[i].Imaginary[j] = temp.Imaginary;
                                        }
                                        crossSpectrumDatas[i].Comment2 = "Cross-spectrum - [" + newSensResp + "." + newSensRef + "]";
                                        break;

                                    // 0 reloads the unscaled Hxy and keeps the measured-unit
                                    // label.
                                    case 0:
                                        crossSpectrumDatas[i].Real = Hxy.Column(i).Real().ToArray();
                                        crossSpectrumDatas[i].Imaginary = Hxy.Column(i).Imaginary().ToArray();
                                        break;

                                    // +1: each differentiated side multiplies by jω; a side
                                    // already in acceleration is left alone.
                                    case 1:
                                        switch (b)
                                        {
                                            case "m":
                                                newSensRef = "(m/s)";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency);
                                                }
                                                break;
                                            case "(m/s)":
                                                newSensRef = "(m/s^2)";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency);
                                                }
                                                break;
                                            case "(m/s^2)":
                                                break;
                                            default:
                                                break;
                                        }

                                        switch (a)
                                        {
                                            case "m":
                                                newSensResp = "(m/s)";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency);
                                                }
                                                break;
                                            case "(m/s)":
                                                newSensResp = "(m/s^2)";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency);
                                                }
                                                break;
                                            case "(m/s^2)":
                                                break;
                                            default:
                                                break;
                                        }

                                        for (int j = 0; j < f.Length; j++)
                                        {
                                            Complex temp = new Complex(crossSpectrumDatas[i].Real[j], crossSpectrumDatas[i].Imaginary[j]);
                                            temp = temp * angularFrequencyFactor[j];
                                            crossSpectrumDatas[i].Real[j] = temp.Real;
                                            crossSpectrumDatas[i].Imaginary[j] = temp.Imaginary;
                                        }
                                        crossSpectrumDatas[i].Comment2 = "Cross-spectrum - [" + newSensResp + "." + newSensRef + "]";
                                        break;

                                    // +2: displacement on either side becomes acceleration through
                                    // (jω)²; velocity and acceleration are left alone.
                                    case 2:
                                        switch (b)
                                        {
                                            case "m":
                                                newSensRef = "(m/s^2)";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency) * new Complex(0, angularFrequency);
                                                }
                                                break;
                                            case "(m/s)":
                                                break;
                                            case "(m/s^2)":
                                                break;
                                            default:
                                                break;
                                        }

                                        switch (a)
                                        {
                                            case "m":
                                                newSensResp = "(m/s^2)";
                                                for (int j = 0; j < f.Length; j++)
                                                {
                                                    var angularFrequency = 2 * Math.PI * f[j];
                                                    angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency) * new Complex(0, angularFrequency);
                                                }
                                                break;
                                            case "(m/s)":
                                                break;
                                            case "(m/s^2)":
                                                break;
                                            default:
                                                break;
                                        }

                                        for (int j = 0; j < f.Length; j++)
                                        {
                                            Complex temp = new Complex(crossSpectrumDatas[i].Real[j], crossSpectrumDatas[i].Imaginary[j]);
                                            temp = temp * angularFrequencyFactor[j];
                                            crossSpectrumDatas[i].Real[j] = temp.Real;
                                            crossSpectrumDatas[i].Imaginary[j] = temp.Imaginary;
                                        }
                                        crossSpectrumDatas[i].Comment2 = "Cross-spectrum - [" + newSensResp + "." + newSensRef + "]";
                                        break;
                                }
                            }
                        }

                        // One FRF per cross pair, named "response - reference" like the
                        // cross-spectra.
                        var frfDatas = new FRFData[crossChannels.Count];

                        responseName = "";
                        sensResp = "";
                        refName = "";
                        sensRef = "";

                        for (int i = 0; i < crossChannels.Count; i++)
                        {
                            responseName = crossChannels[i].RespChannelName;
                            refName = crossChannels[i].RefChannelName;

                            if (OutputChannels.Find(c => c.Name == responseName) != null)
                            {
                                sensResp = OutputChannels.Find(c => c.Name == responseName).SensitivityUnit.Replace("/V", "");
                            }

                            if (InputChannels.Find(c => c.Name == responseName) != null)
                            {
                                sensResp = InputChannels.Find(c => c.Name == responseName).SensitivityUnit.Replace("mV/", "");
                            }

                            if (OutputChannels.Find(c => c.Name == refName) != null)
                            {
                                sensRef = OutputChannels.Find(c => c.Name == refName).SensitivityUnit.Replace("/V", "");
                            }

                            // Same precedence as for the cross-spectra: when a name exists in both
                            // lists the input unit wins.
                            if (InputChannels.Find(c => c.Name == refName) != null)
                            {
                                sensRef = InputChannels.Find(c => c.Name == refName).SensitivityUnit.Replace("mV/", "");
                            }

                            frfDatas[i] = new FRFData(responseName + " - " + refName, f.Length);
                            frfDatas[i].Comment1 = "Step Sine Test";

                            var a = sensResp.Replace("²", "^2");
                            if (a.Contains("/") && !a.StartsWith("(") && !a.EndsWith(")"))
                            {
                                a = "(" + a + ")";
                            }
                            var b = sensRef.Replace("²", "^2");
                            if (b.Contains("/") && !b.StartsWith("(") && !b.EndsWith(")"))
                            {
                                b = "(" + b + ")";
                            }

                            // The FRF label is response unit over reference unit, for example "FRF
                            // - [(m/s)/(m/s^2)]".
                            frfDatas[i].Comment2 = "FRF - [" + a + "/" + b + "]";

                            frfDatas[i].Frequencies = f.ToArray(); ;
                            frfDatas[i].Real = respFrf.Column(i).Real().ToArray();
                            frfDatas[i].Imaginary = respFrf.Column(i).Imaginary().ToArray();

                            // The reference sits in the denominator, so converting it applies the
                            // inverse of the response factor: integrating the response divides by
                            // jω, integrating the reference multiplies by jω.
                            var angularFrequencyFactor = Vector<Complex>.Build.Dense(f.Length, new Complex(1, 0));

                            var newSensRef = b;
                            var newSensResp = a;

                            switch (applicationSettings.IntegrateDifferentiate)
                            {
                                // Example for -2 with both sides in acceleration: the response
                                // divides by (jω)² and the reference multiplies by (jω)², the
                                // factors cancel, and only the label changes to [m/m].
                                case -2:
                                    switch (a)
                                    {
                                        case "m":
                                            break;
                                        case "(m/s)":
                                            break;
                                        case "(m/s^2)":
                                            newSensResp = "m";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency) / new Complex(0, angularFrequency);
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                    switch (b)
                                    {
                                        case "m":
                                            break;
                                        case "(m/s)":
                                            break;
                                        case "(m/s^2)":
                                            newSensRef = "m";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                // Multiplying by (jω)² here is the reference-side
                                                // counterpart of the response's division.
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency) * new Complex(0, angularFrequency);
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                    for (int j = 0; j < f.Length; j++)
                                    {
                                        Complex temp = new Complex(frfDatas[i].Real[j], frfDatas[i].Imaginary[j]);
                                        temp = temp * angularFrequencyFactor[j];
                                        frfDatas[i].Real[j] = temp.Real;
                                        frfDatas[i].Imaginary[j] = temp.Imaginary;
                                    }
                                    frfDatas[i].Comment2 = "FRF - [" + newSensResp + "/" + newSensRef + "]";
                                    break;
                                // -1: the response divides by jω per integration step, and the
                                // reference multiplies by jω.
                                case -1:
                                    switch (a)
                                    {
                                        case "m":
                                            break;
                                        case "(m/s)":
                                            newSensResp = "m";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            newSensResp = "(m/s)";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency);
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                    switch (b)
                                    {
                                        case "m":
                                            break;
                                        case "(m/s)":
                                            newSensRef = "m";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            newSensRef = "(m/s)";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency);
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                    for (int j = 0; j < f.Length; j++)
                                    {
                                        Complex temp = new Complex(frfDatas[i].Real[j], frfDatas[i].Imaginary[j]);
                                        temp = temp * angularFrequencyFactor[j];
                                        frfDatas[i].Real[j] = temp.Real;
                                        frfDatas[i].Imaginary[j] = temp.Imaginary;
                                    }
                                    frfDatas[i].Comment2 = "FRF - [" + newSensResp + "/" + newSensRef + "]";
                                    break;

                                // 0 reloads the unscaled FRF and keeps the measured-unit label.
                                case 0:
                                    frfDatas[i].Real = respFrf.Column(i).Real().ToArray();
                                    frfDatas[i].Imaginary = respFrf.Column(i).Imaginary().ToArray();
                                    break;

                                // +1: the response multiplies by jω, and the reference divides by
                                // jω. Example: displacement over displacement becomes velocity
                                // over velocity with a net factor of 1.
                                case 1:
                                    switch (a)
                                    {
                                        case "m":
                                            newSensResp = "(m/s)";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency);
                                            }
                                            break;
                                        case "(m/s)":
                                            newSensResp = "(m/s^2)";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            break;
                                        default:
                                            break;
                                    }

                                    switch (b)
                                    {
                                        case "m":
                                            newSensRef = "(m/s)";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency);
                                            }
                                            break;
                                        case "(m/s)":
                                            newSensRef = "(m/s^2)";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency);
                                            }
                                            break;
                                        case "(m/s^2)":
                                            break;
                                        default:
                                            break;
                                    }

                                    for (int j = 0; j < f.Length; j++)
                                    {
                                        Complex temp = new Complex(frfDatas[i].Real[j], frfDatas[i].Imaginary[j]);
                                        temp = temp * angularFrequencyFactor[j];
                                        frfDatas[i].Real[j] = temp.Real;
                                        frfDatas[i].Imaginary[j] = temp.Imaginary;
                                    }
                                    frfDatas[i].Comment2 = "FRF - [" + newSensResp + "/" + newSensRef + "]";
                                    break;

                                // +2: a displacement response multiplies by (jω)², and a
                                // displacement reference divides by (jω)².
                                case 2:
                                    switch (a)
                                    {
                                        case "m":
                                            newSensResp = "(m/s^2)";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] * new Complex(0, angularFrequency) * new Complex(0, angularFrequency);
                                            }
                                            break;
                                        case "(m/s)":
                                            break;
                                        case "(m/s^2)":
                                            break;
                                        default:
                                            break;
                                    }

                                    switch (b)
                                    {
                                        case "m":
                                            newSensRef = "(m/s^2)";
                                            for (int j = 0; j < f.Length; j++)
                                            {
                                                var angularFrequency = 2 * Math.PI * f[j];
                                                angularFrequencyFactor[j] = angularFrequencyFactor[j] / new Complex(0, angularFrequency) / new Complex(0, angularFrequency);
                                            }
                                            break;
                                        case "(m/s)":
                                            break;
                                        case "(m/s^2)":
                                            // A reference already in acceleration keeps factor 1;
                                            // its unit text is set to the same value it had.
                                            newSensRef = "(m/s^2)";
                                            break;
                                        default:
                                            break;
                                    }

                                    for (int j = 0; j < f.Length; j++)
                                    {
                                        Complex temp = new Complex(frfDatas[i].Real[j], frfDatas[i].Imaginary[j]);
                                        temp = temp * angularFrequencyFactor[j];
                                        frfDatas[i].Real[j] = temp.Real;
                                        frfDatas[i].Imaginary[j] = temp.Imaginary;
                                    }
                                    frfDatas[i].Comment2 = "FRF - [" + newSensResp + "/" + newSensRef + "]";
                                    break;

                            }
                        }

                        // The array is allocated even when coherence is off and is only filled
                        // when CalcOrdinaryCoherence is set.
                        var coherenceDatas = new CoherenceData[crossChannels.Count];
                        if (stepSineTestSettings.CalcOrdinaryCoherence == true)
                        {
                            var gamma = Matrix<double>.Build.Dense(f.Length, crossChannels.Count);
                            for (int i = 0; i < crossChannels.Count; i++)
                            {
                                // Coherence for pair i takes Hxy with the reference and response
                                // auto-spectra read at RefId and RespId, all before any unit
                                // conversion.
                                gamma.SetColumn(i, FRF.Calculate_Coherence(Hxy.Column(i), autoSpectrum.Column(crossChannels[i].RefId), autoSpectrum.Column(crossChannels[i].RespId)));
                            }

                            responseName = "";
                            refName = "";
                            for (int i = 0; i < crossChannels.Count; i++)
                            {
                                responseName = crossChannels[i].RespChannelName;
                                refName = crossChannels[i].RefChannelName;

                                coherenceDatas[i] = new CoherenceData(responseName + " - " + refName, f.Length);
                                coherenceDatas[i].Comment1 = "Step Sine Test";
                                // Coherence carries no unit, so the label has empty brackets,
                                // which the CSV header turns into "Value []".
                                coherenceDatas[i].Comment2 = "Coherence - []";
                                coherenceDatas[i].Frequencies = f.ToArray(); ;
                                coherenceDatas[i].Value = gamma.Column(i).ToArray();
                            }
                        }

                        // Results go into MixedData; cross-spectra and coherence are stored only
                        // when they were computed.
                        MixedData.autoSpectrumDatas = new AutoSpectrumData[autoSpectrumDatas.Length];
                        MixedData.autoSpectrumDatas = autoSpectrumDatas;

                        if (stepSineTestSettings.CalcCrossSpectrum == true)
                        {
                            MixedData.crossSpectrumDatas = new CrossSpectrumData[crossSpectrumDatas.Length];
                            MixedData.crossSpectrumDatas = crossSpectrumDatas;
                        }

                        MixedData.frfDatas = new FRFData[frfDatas.Length];
                        MixedData.frfDatas = frfDatas;

                        if (stepSineTestSettings.CalcOrdinaryCoherence == true)
                        {
                            MixedData.coherenceDatas = new CoherenceData[coherenceDatas.Length];
                            MixedData.coherenceDatas = coherenceDatas;
                        }

                        var dataFolder = applicationSettings.DataFolder;

                        if (!Directory.Exists(dataFolder)) Directory.CreateDirectory(dataFolder);

                        string text;

                        switch (stepSineTestSettings.ResultFileFormatType)
                        {
                            case ResultFileFormatTypes.XML:
                                var serializer = new XmlSerializer(typeof(MixedData));
                                using (var textWriter = new StreamWriter(dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Results.xml", false))
                                {
                                    serializer.Serialize(textWriter, MixedData);
                                }
                                break;
                                
                            case ResultFileFormatTypes.CSV:
                                
                                var tempText = "";

                                // In FRF mode the auto-spectra go to a Spectra.csv with the same
                                // layout as in Spectra mode.
                                var filePath = dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.csv";
                                var file = new StreamWriter(filePath);

                                tempText = "Name";

                                for (int i = 0; i < autoSpectrumDatas.Length; i++)
                                {
                                    tempText = tempText + "," + autoSpectrumDatas[i].Name;
                                }

                                file.WriteLine(tempText);

                                tempText = "Comment1";

                                for (int i = 0; i < autoSpectrumDatas.Length; i++)
                                {
                                    tempText = tempText + "," + autoSpectrumDatas[i].Comment1;
                                }

                                file.WriteLine(tempText);

                                tempText = "Comment2";

                                for (int i = 0; i < autoSpectrumDatas.Length; i++)
                                {
                                    tempText = tempText + "," + autoSpectrumDatas[i].Comment2;
                                }

                                file.WriteLine(tempText);

                                file.WriteLine();

                                tempText = "Frequency [Hz]";

                                for (int i = 0; i < autoSpectrumDatas.Length; i++)
                                {
                                    text = autoSpectrumDatas[i].Comment2.Replace("Autospectrum - Power [", "");
                                    text = text.Replace("]", "");

                                    tempText = tempText + ",Amplitude [" + text + "]";
                                }

                                file.WriteLine(tempText);

                                for (int i = 0; i < f.Length; i++)
                                {
                                    tempText = f[i].ToString();

                                    for (int j = 0; j < autoSpectrumDatas.Length; j++)
                                    {
                                        tempText = tempText + "," + autoSpectrumDatas[j].Amplitude[i].ToString();
                                    }

                                    file.WriteLine(tempText);
                                }

                                file.Flush();
                                file.Close();
                                file = null;

                                if (stepSineTestSettings.CalcCrossSpectrum == true)
                                {
                                    // Cross-spectra get their own CSV, with four columns per pair
                                    // as in the phase assigned spectra file.
                                    filePath = dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Cross-spectra.csv";
                                    file = new StreamWriter(filePath);

                                    tempText = "Name";

                                    for (int i = 0; i < crossSpectrumDatas.Length; i++)
                                    {
                                        // The three trailing commas keep each pair's name above
                                        // the first of its four data columns.
                                        tempText = tempText + "," + crossSpectrumDatas[i].Name + ",,,";
                                    }

                                    file.WriteLine(tempText);

                                    tempText = "Comment1";

                                    for (int i = 0; i < crossSpectrumDatas.Length; i++)
                                    {
                                        tempText = tempText + "," + crossSpectrumDatas[i].Comment1 + ",,,";
                                    }

                                    file.WriteLine(tempText);

                                    tempText = "Comment2";

                                    for (int i = 0; i < crossSpectrumDatas.Length; i++)
                                    {
                                        tempText = tempText + "," + crossSpectrumDatas[i].Comment2 + ",,,";
                                    }

                                    file.WriteLine(tempText);

                                    file.WriteLine();

                                    tempText = "Frequency [Hz]";

                                    for (int i = 0; i < crossSpectrumDatas.Length; i++)
                                    {
                                        text = crossSpectrumDatas[i].Comment2.Replace("Cross-spectrum - [", "");
                                        text = text.Replace("]", "");

                                        tempText = tempText + ",Real [" + text + "]";
                                        tempText = tempText + ",Imaginary [" + text + "]";
                                        tempText = tempText + ",Amplitude [" + text + "]";
                                        tempText = tempText + ",Phase [degrees]";
                                    }

                                    file.WriteLine(tempText);

                                    for (int i = 0; i < f.Length; i++)
                                    {
                                        tempText = f[i].ToString();

                                        for (int j = 0; j < crossSpectrumDatas.Length; j++)
                                        {
                                            tempText = tempText + "," + crossSpectrumDatas[j].Real[i].ToString();
                                            tempText = tempText + "," + crossSpectrumDatas[j].Imaginary[i].ToString();
                                            tempText = tempText + "," + crossSpectrumDatas[j].GetAmplitude(i).ToString();
                                            tempText = tempText + "," + crossSpectrumDatas[j].GetPhase(i, true).ToString();
                                        }

                                        file.WriteLine(tempText);
                                    }

                                    file.Flush();
                                    file.Close();
                                    file = null;
                                }

                                // The FRF CSV uses the same four-column layout: real, imaginary,
                                // amplitude, and phase in degrees.
                                filePath = dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - FRFs.csv";
                                file = new StreamWriter(filePath);

                                tempText = "Name";

                                for (int i = 0; i < frfDatas.Length; i++)
                                {
                                    tempText = tempText + "," + frfDatas[i].Name + ",,,";
                                }

                                file.WriteLine(tempText);

                                tempText = "Comment1";

                                for (int i = 0; i < frfDatas.Length; i++)
                                {
                                    tempText = tempText + "," + frfDatas[i].Comment1 + ",,,";
                                }

                                file.WriteLine(tempText);

                                tempText = "Comment2";

                                for (int i = 0; i < frfDatas.Length; i++)
                                {
                                    tempText = tempText + "," + frfDatas[i].Comment2 + ",,,";
                                }

                                file.WriteLine(tempText);

                                file.WriteLine();

                                tempText = "Frequency [Hz]";

                                for (int i = 0; i < frfDatas.Length; i++)
                                {
                                    text = frfDatas[i].Comment2.Replace("FRF - [", "");
                                    text = text.Replace("]", "");

                                    tempText = tempText + ",Real [" + text + "]";
                                    tempText = tempText + ",Imaginary [" + text + "]";
                                    tempText = tempText + ",Amplitude [" + text + "]";
                                    tempText = tempText + ",Phase [degrees]";
                                }

                                file.WriteLine(tempText);

                                for (int i = 0; i < f.Length; i++)
                                {
                                    tempText = f[i].ToString();

                                    for (int j = 0; j < frfDatas.Length; j++)
                                    {
                                        tempText = tempText + "," + frfDatas[j].Real[i].ToString();
                                        tempText = tempText + "," + frfDatas[j].Imaginary[i].ToString();
                                        tempText = tempText + "," + frfDatas[j].GetAmplitude(i).ToString();
                                        tempText = tempText + "," + frfDatas[j].GetPhase(i, true).ToString();
                                    }

                                    file.WriteLine(tempText);
                                }

                                file.Flush();
                                file.Close();
                                file = null;

                                if (stepSineTestSettings.CalcOrdinaryCoherence == true)
                                {
                                    // Coherence is real, so each pair has a single Value column
                                    // and no padding commas.
                                    filePath = dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Coherences.csv";
                                    file = new StreamWriter(filePath);

                                    tempText = "Name";

                                    for (int i = 0; i < coherenceDatas.Length; i++)
                                    {
                                        tempText = tempText + "," + coherenceDatas[i].Name;
                                    }

                                    file.WriteLine(tempText);

                                    tempText = "Comment1";

                                    for (int i = 0; i < coherenceDatas.Length; i++)
                                    {
                                        tempText = tempText + "," + coherenceDatas[i].Comment1;
                                    }

                                    file.WriteLine(tempText);

                                    tempText = "Comment2";

                                    for (int i = 0; i < coherenceDatas.Length; i++)
                                    {
                                        tempText = tempText + "," + coherenceDatas[i].Comment2;
                                    }

                                    file.WriteLine(tempText);

                                    file.WriteLine();

                                    tempText = "Frequency [Hz]";

                                    for (int i = 0; i < coherenceDatas.Length; i++)
                                    {
                                        text = coherenceDatas[i].Comment2.Replace("Coherence - [", "");
                                        text = text.Replace("]", "");

                                        tempText = tempText + ",Value [" + text + "]";
                                    }

                                    file.WriteLine(tempText);

                                    for (int i = 0; i < f.Length; i++)
                                    {
                                        tempText = f[i].ToString();

                                        for (int j = 0; j < coherenceDatas.Length; j++)
                                        {
                                            tempText = tempText + "," + coherenceDatas[j].Value[i].ToString();
                                        }

                                        file.WriteLine(tempText);
                                    }

                                    file.Flush();
                                    file.Close();
                                    file = null;
                                }
                                
                                break;
                            
                            // Each result set gets its own .mat file, each starting with a
                            // frequency vector written with false, followed by one variable per
                            // entry written with true.
                            case ResultFileFormatTypes.MATLAB:
                                Export.MatlabBinaryArray(f.ToArray(), "frequency", dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.mat", false);
                                for (int i = 0; i < autoSpectrumDatas.Length; i++)
                                {
                                    Export.MatlabBinaryArray(autoSpectrumDatas[i].Amplitude, "data_" + autoSpectrumDatas[i].Name.Replace(" ", "_"), dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Spectra.mat", true);
                                }

                                if (stepSineTestSettings.CalcCrossSpectrum == true)
                                {
                                    Export.MatlabBinaryArray(f.ToArray(), "frequency", dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Cross-spectra.mat", false);
                                    for (int i = 0; i < crossSpectrumDatas.Length; i++)
                                    {
                                        var data = Vector<Complex>.Build.Dense(f.Length);
                                        for (int j = 0; j < f.Length; j++)
                                        {
                                            data[j] = new Complex(crossSpectrumDatas[i].Real[j], crossSpectrumDatas[i].Imaginary[j]);
                                        }

                                        Export.MatlabBinaryArray(data, "data_" + crossSpectrumDatas[i].Name.Replace(" ", "_"), dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Cross-spectra.mat", true);
                                    }
                                }

                                Export.MatlabBinaryArray(f.ToArray(), "frequency", dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - FRFs.mat", false);
                                for (int i = 0; i < frfDatas.Length; i++)
                                {
                                    var data = Vector<Complex>.Build.Dense(f.Length);
                                    for (int j = 0; j < f.Length; j++)
                                    {
                                        data[j] = new Complex(frfDatas[i].Real[j], frfDatas[i].Imaginary[j]);
                                    }

                                    Export.MatlabBinaryArray(data, "data_" + frfDatas[i].Name.Replace(" ", "_"), dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - FRFs.mat", true);
                                }

                                if (stepSineTestSettings.CalcOrdinaryCoherence == true)
                                {
                                    Export.MatlabBinaryArray(f.ToArray(), "frequency", dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Coherences.mat", false);
                                    for (int i = 0; i < coherenceDatas.Length; i++)
                                    {
                                        Export.MatlabBinaryArray(coherenceDatas[i].Value, "data_" + coherenceDatas[i].Name.Replace(" ", "_"), dataFolder + "\\Step Sine Test - " + timeStamp.ToString("yyyy.MM.dd - HH.mm.ss") + " - " + stepSineTestSettings.Filename + " - Coherences.mat", true);
                                    }
                                }
                                break;
                        }

                        break;
                    }
            }
            // Ends the run's console output with a blank line after the last result file is
            // written.
            Console.WriteLine();
        }
    }
}
